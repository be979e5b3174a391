/*
 * Reads every entry of a zip package into memory and drops those under font/ and color/. It then
 * rewrites two entries and writes the result as a new zip. content/riffData.cdr is rebuilt as a
 * fresh RIFF holding only its large cmpr LIST chunks behind fixed headers, and
 * metadata/metadata.xml gets literal text substitutions. Any exception, including a RIFF entry
 * with no usable cmpr chunk, becomes a false return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Start
{
    /// <summary>
    /// CDR X5 转 X4 转换器
    /// </summary>
    public static class CdrX4Converter
    {
        public static bool ConvertX5ToX4(string x5Path, string x4Path)
        {
            try
            {
                var entries = new List<ZipEntryData>();
                
                using (var zip5 = ZipFile.OpenRead(x5Path))
                {
                    foreach (var entry in zip5.Entries)
                    {
                        if (entry.FullName.StartsWith("font/") || entry.FullName.StartsWith("color/"))
                            continue;
                        
                        // Each entry is buffered whole, so memory use grows with the package's
                        // uncompressed size.
                        using (var stream = entry.Open())
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            entries.Add(new ZipEntryData { Name = entry.FullName, Data = ms.ToArray() });
                        }
                    }
                }
                
                // Both conversions run before the output file is created, so a failure here leaves
                // any existing file at x4Path untouched.
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i].Name == "content/riffData.cdr")
                    {
                        entries[i].Data = ConvertRiffData(entries[i].Data);
                    }
                    else if (entries[i].Name == "metadata/metadata.xml")
                    {
                        entries[i].Data = ConvertMetadata(entries[i].Data);
                    }
                }
                
                // An existing x4Path is replaced.
                using (var zip4 = new ZipArchive(File.Create(x4Path), ZipArchiveMode.Create))
                {
                    // Only the first entry named mimetype is written here, uncompressed and as the
                    // archive's first entry; the Where below skips every mimetype entry, so
                    // duplicates are dropped.
                    var mimetype = entries.FirstOrDefault(e => e.Name == "mimetype");
                    if (mimetype != null)
                    {
                        var entry = zip4.CreateEntry("mimetype", CompressionLevel.NoCompression);
                        using (var stream = entry.Open())
                        {
                            stream.Write(mimetype.Data, 0, mimetype.Data.Length);
                        }
                    }
                    
                    // The remaining entries keep their original order.
                    foreach (var data in entries.Where(e => e.Name != "mimetype"))
                    {
                        var entry = zip4.CreateEntry(data.Name, CompressionLevel.Optimal);
                        using (var stream = entry.Open())
                        {
                            stream.Write(data.Data, 0, data.Data.Length);
                        }
                    }
                }
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        private static byte[] ConvertRiffData(byte[] riffData)
        {
            var cmprBlocks = new List<byte[]>();
            // 12 skips the RIFF header: the id, the size and the form type.
            int offset = 12;
            
            // A full 8-byte chunk header must remain; a negative size or one past the buffer ends
            // the scan, keeping the blocks found so far.
            while (offset < riffData.Length - 8)
            {
                var chunkId = Encoding.ASCII.GetString(riffData, offset, 4);
                int chunkSize = BitConverter.ToInt32(riffData, offset + 4);
                if (chunkSize < 0 || chunkSize > riffData.Length - offset - 8)
                    break;
                
                if (chunkId == "LIST" && Encoding.ASCII.GetString(riffData, offset + 8, 4) == "cmpr")
                {
                    // Only cmpr lists whose size exceeds 100 bytes are kept.
                    if (chunkSize > 100)
                    {
                        // A block holds the 8-byte header, the payload and the pad byte of an odd
                        // size: chunkSize 201 gives 8 + 201 + 1 = 210 bytes.
                        int blockSize = 8 + chunkSize;
                        if (chunkSize % 2 == 1) blockSize++;
                        byte[] cmprBlock = new byte[blockSize];
                        Array.Copy(riffData, offset, cmprBlock, 0, blockSize);
                        cmprBlocks.Add(cmprBlock);
                    }
                }
                
                // Skipping the pad byte after odd sizes keeps offset even, so every chunk id is
                // read at a RIFF word boundary.
                offset += 8 + chunkSize;
                if (chunkSize % 2 == 1) offset++;
            }
            
            if (cmprBlocks.Count == 0)
            {
                // Caught by ConvertX5ToX4, which then returns false.
                throw new Exception("未找到cmpr块");
            }
            
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output))
            {
                writer.Write(Encoding.ASCII.GetBytes("vrsn"));
                writer.Write(0x00000002);
                writer.Write((short)1400);
                writer.Write(Encoding.ASCII.GetBytes("LIST"));
                writer.Write(4);
                writer.Write(Encoding.ASCII.GetBytes("iccp"));
                
                foreach (var cmpr in cmprBlocks)
                {
                    writer.Write(cmpr);
                }
                
                byte[] iccpData = output.ToArray();
                
                using (var harfbuzzOutput = new MemoryStream())
                using (var harfbuzzWriter = new BinaryWriter(harfbuzzOutput))
                {
                    harfbuzzWriter.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // A RIFF size counts the form type and everything after it, which is the
                    // output length minus the 8-byte RIFF header.
                    int payloadSize = iccpData.Length + 4;
                    harfbuzzWriter.Write(payloadSize);
                    harfbuzzWriter.Write(Encoding.ASCII.GetBytes("CDRE"));
                    harfbuzzWriter.Write(iccpData);
                    
                    return harfbuzzOutput.ToArray();
                }
            }
        }
        
        /// <summary>
        /// Swaps exact element texts without parsing the XML, so an element written with other
        /// whitespace or with attributes passes through unchanged; every matching occurrence is
        /// replaced.
        /// </summary>
        private static byte[] ConvertMetadata(byte[] xmlData)
        {
            var xml = Encoding.UTF8.GetString(xmlData);
            
            xml = xml.Replace("<CoreVersion>1500</CoreVersion>", "<CoreVersion>1400</CoreVersion>");
            xml = xml.Replace("<AppVersion>2600</AppVersion>", "<AppVersion>1400</AppVersion>");
            xml = xml.Replace("<ProductName>CorelDRAW</ProductName>", "<ProductName>CorelDRAW X4</ProductName>");
            
            if (xml.Contains("<PowerClip>0</PowerClip>"))
            {
                xml = xml.Replace("<PowerClip>0</PowerClip>", "<PowerClip>1</PowerClip>");
            }
            
            return Encoding.UTF8.GetBytes(xml);
        }
        
        /// <summary>
        /// Mutable so the conversion loop can replace Data in place while keeping each entry's name
        /// and position.
        /// </summary>
        private class ZipEntryData
        {
            public string Name;
            public byte[] Data;
        }
    }
}
