/*
 * Tests the converter that rewrites a packed drawing file into the older X4 layout. MakeX5 builds
 * a small zip in memory: a mimetype entry, a RIFF body made of Chunk blocks, a metadata entry
 * carrying 1500/2600 version marks, and a font entry. The first test converts onto an existing
 * file and checks the zip entries, the metadata, the RIFF header and the kept cmpr block. The
 * second test checks that input without a cmpr block is refused.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Start;
using Xunit;

// The tests share the user's settings folder, the registry and %TEMP%\StartSetup.log: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Start.Tests
{
    public class ConvertToX4Tests
    {
        /// <summary>
        /// Builds one RIFF LIST block: a 4-byte id, a 32-bit little-endian size that counts the
        /// type plus the body, the 4-byte type, then a body of zeros. For example, Chunk("LIST",
        /// "doc ", 20) is 32 bytes long and its size field holds 24.
        /// </summary>
        static byte[] Chunk(string id, string type, int bodyLength)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes(id));
            w.Write(4 + bodyLength);
            w.Write(Encoding.ASCII.GetBytes(type));
            w.Write(new byte[bodyLength]);
            return ms.ToArray();
        }

        static string MakeX5(string dir, bool withCmpr)
        {
            var riff = new MemoryStream();
            var w = new BinaryWriter(riff);
            // The RIFF size is written as 0, so the size check in the first test can only pass if
            // the converter computes the size itself.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("CDRF"));
            w.Write(Chunk("LIST", "doc ", 20));
            // The cmpr block is optional so that one helper serves both tests; the refusal test
            // leaves it out.
            if (withCmpr) w.Write(Chunk("LIST", "cmpr", 200));
            string path = Path.Combine(dir, "x5.cdr");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Each entry's stream is disposed before the next entry is created, which a zip
                // opened in Create mode needs.
                void Add(string name, byte[] data) { using (var s = zip.CreateEntry(name).Open()) s.Write(data, 0, data.Length); }
                Add("mimetype", Encoding.ASCII.GetBytes("application/vnd.corel-draw"));
                Add("content/riffData.cdr", riff.ToArray());
                Add("metadata/metadata.xml", Encoding.UTF8.GetBytes("<CoreVersion>1500</CoreVersion><AppVersion>2600</AppVersion><ProductName>CorelDRAW</ProductName>"));
                // A font entry is added so the test can check that font/ entries are dropped.
                Add("font/a.ttf", new byte[3]);
            }
            return path;
        }

        [Fact]
        public void ConvertX5ToX4_rewrites_version_marks_and_keeps_the_cmpr_block_replacing_an_existing_file()
        {
            // Each run gets its own folder under %TEMP%, so runs cannot see each other's output.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "x4-" + Guid.NewGuid().ToString("N"))).FullName;
            string x4 = Path.Combine(dir, "x4.cdr");
            // A 5000-byte file already sits at the target path, so this run also shows that an
            // existing file is replaced.
            File.WriteAllBytes(x4, new byte[5000]);
            Assert.True(CdrX4Converter.ConvertX5ToX4(MakeX5(dir, true), x4));
            using (var zip = ZipFile.OpenRead(x4))
            {
                // The mimetype entry has to stay first in the converted zip.
                Assert.Equal("mimetype", zip.Entries[0].FullName);
                Assert.DoesNotContain(zip.Entries, e => e.FullName.StartsWith("font/"));
                string meta = new StreamReader(zip.GetEntry("metadata/metadata.xml").Open()).ReadToEnd();
                // Both version numbers become 1400, and the product name gains the X4 suffix.
                Assert.Equal("<CoreVersion>1400</CoreVersion><AppVersion>1400</AppVersion><ProductName>CorelDRAW X4</ProductName>", meta);
                var ms = new MemoryStream(); zip.GetEntry("content/riffData.cdr").Open().CopyTo(ms);
                byte[] riff = ms.ToArray();
                // The RIFF form type at offset 8 changes from CDRF to CDRE.
                Assert.Equal("CDRE", Encoding.ASCII.GetString(riff, 8, 4));
                Assert.Equal("vrsn", Encoding.ASCII.GetString(riff, 12, 4));
                // A vrsn block now starts at offset 12. Its id and size take 8 bytes, so its
                // 16-bit value begins at offset 20.
                Assert.Equal(1400, BitConverter.ToInt16(riff, 20));
                // The RIFF size field must equal the whole body less the 8-byte RIFF header.
                Assert.Equal(riff.Length - 8, BitConverter.ToInt32(riff, 4));
                Assert.Contains("cmpr", Encoding.ASCII.GetString(riff));
            }
        }

        [Fact]
        public void ConvertX5ToX4_refuses_a_file_without_cmpr_block()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "x4-" + Guid.NewGuid().ToString("N"))).FullName;
            // Without a cmpr block the converter returns false, and the test expects no exception.
            Assert.False(CdrX4Converter.ConvertX5ToX4(MakeX5(dir, false), Path.Combine(dir, "x4.cdr")));
        }
    }
}
