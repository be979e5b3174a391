/*
 * Tests StartSetup's suite detection, its add-in install and its proxy bypass against the real
 * current-user registry and temp folders. Feed builds a local suite feed: a zipped suite for major
 * 98 with a chosen or computed SHA-256, a registry entry pointing at an installed major 97, and
 * the add-in's files beside a setup exe. Each test uses its own temp folder. Dispose deletes the
 * test Corel key and restores the ProxyOverride value read by the constructor.
 */
extern alias setup;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using StartSetup;
using Xunit;

namespace Start.Tests
{
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Major 97 sits under the current user's key, and Dispose deletes it after each test.
        /// </summary>
        const string CorelKey = @"Software\Corel\CorelDRAW\97.0";
        const string InetKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "setup_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the ProxyOverride value as it was before the test, or null if it was absent, so
        /// that Dispose can put it back.
        /// </summary>
        readonly object _proxy;

        public SetupTests()
        {
            Directory.CreateDirectory(_dir);
            using (var k = Registry.CurrentUser.CreateSubKey(InetKey)) _proxy = k.GetValue("ProxyOverride");
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(CorelKey, false);
            // If the value was absent before the test, it is deleted again; otherwise it is
            // restored.
            using (var k = Registry.CurrentUser.CreateSubKey(InetKey))
                if (_proxy == null) k.DeleteValue("ProxyOverride", false); else k.SetValue("ProxyOverride", _proxy);
            // Deletes the temp folder recursively, including any suite folders unpacked into it.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Creates name\Programs64 with an empty CorelDRW.exe in it and returns that folder, which
        /// Feed registers as ProgramsDir.
        /// </summary>
        string Programs(string name)
        {
            string p = Path.Combine(_dir, name, "Programs64");
            Directory.CreateDirectory(p);
            File.WriteAllText(Path.Combine(p, "CorelDRW.exe"), "");
            return p;
        }

        // suites.json beside the exe: a zip of a suite for major 98 (correct or wrong hash) and one for the installed 97.
        string Feed(string sha)
        {
            string src = Path.Combine(_dir, "dl");
            string zip = Path.Combine(_dir, "suite98.zip");
            Directory.CreateDirectory(Path.Combine(src, "Programs64"));
            File.WriteAllText(Path.Combine(src, "Programs64", "CorelDRW.exe"), "");
            ZipFile.CreateFromDirectory(src, zip);
            // When sha is null, the zip's real hash is used as uppercase hex without dashes;
            // otherwise the given value stays.
            using (var s = SHA256.Create()) sha = sha ?? BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
            string exe = Path.Combine(_dir, "exe");
            Directory.CreateDirectory(Path.Combine(exe, "x64"));
            File.WriteAllText(Path.Combine(exe, "Start.dll"), "dll");
            File.WriteAllText(Path.Combine(exe, "AppUI.xslt"), "xslt");
            File.WriteAllText(Path.Combine(exe, "x64", "libSkiaSharp.dll"), "native");
            File.WriteAllText(Path.Combine(exe, "StartSetup.exe"), "setup");
            // The 98 entry points at the zip by file URI and unpacks into _dir\suite98. The 97
            // entry uses "x" in every field and is found only through the registry.
            File.WriteAllText(Path.Combine(exe, "suites.json"), "[" +
                "{\"Version\":\"98.0\",\"Product\":\"CorelDRAW 98\",\"Source\":\"" + new Uri(zip).AbsoluteUri + "\",\"Sha256\":\"" + sha + "\",\"Dir\":" + Json(Path.Combine(_dir, "suite98")) + "}," +
                "{\"Version\":\"97.0\",\"Product\":\"CorelDRAW 97\",\"Source\":\"x\",\"Sha256\":\"x\",\"Dir\":\"x\"}]");
            using (var k = Registry.CurrentUser.CreateSubKey(CorelKey)) k.SetValue("ProgramsDir", Programs("suite97"));
            return exe;
        }

        /// <summary>
        /// Escapes only backslashes, which is enough for the temp paths written into this JSON.
        /// </summary>
        static string Json(string s) { return "\"" + s.Replace("\\", "\\\\") + "\""; }

        [Fact]
        public void Detects_registered_and_downloadable_suites_then_installs_into_both()
        {
            string exe = Feed(null);
            // Rows below major 97 are filtered out, because LoadRows may also report suites
            // installed on the machine.
            var rows = Program.LoadRows(exe).Where(r => r.Major >= 97).ToList();
            Assert.Equal(new[] { "97:installed", "98:downloadable" }, rows.Select(r => r.Major + ":" + r.Badge));
            Assert.Equal(Path.Combine(_dir, "suite97", "Programs64"), rows[0].Path);
            // The downloadable suite's row starts out selected.
            Assert.True(rows[1].Selected);

            string log = Program.Install(rows, exe);
            Assert.Equal("installed", rows[1].Badge);
            foreach (string suite in new[] { "suite97", "suite98" })
            {
                string start = Path.Combine(_dir, suite, "Programs64", "Addons", "Start");
                Assert.Equal("xslt", File.ReadAllText(Path.Combine(start, "AppUI.xslt")));
                Assert.True(File.Exists(Path.Combine(start, "Start.dll")) && File.Exists(Path.Combine(start, "x64", "libSkiaSharp.dll")), log);
                // Only the add-in's files are copied; the setup exe and suites.json are left out.
                Assert.False(File.Exists(Path.Combine(start, "StartSetup.exe")) || File.Exists(Path.Combine(start, "suites.json")));
            }

            // a second run finds suite98 where the first unpacked it and installs a newer add-in into both without a download
            File.WriteAllText(Path.Combine(exe, "AppUI.xslt"), "xslt2");
            rows = Program.LoadRows(exe).Where(r => r.Major >= 97).ToList();
            Assert.Equal(new[] { "97:installed", "98:installed" }, rows.Select(r => r.Major + ":" + r.Badge));
            log = Program.Install(rows, exe);
            // The second log contains neither the download text nor the failure text.
            Assert.DoesNotContain("下载", log);
            Assert.DoesNotContain("失败", log);
            foreach (string suite in new[] { "suite97", "suite98" })
                Assert.Equal("xslt2", File.ReadAllText(Path.Combine(_dir, suite, "Programs64", "Addons", "Start", "AppUI.xslt")));
        }

        [Fact]
        public void A_zip_with_the_wrong_sha256_is_refused()
        {
            // Sixty-four zeros never match the zip's real hash.
            string exe = Feed(new string('0', 64));
            string log = Program.Install(Program.LoadRows(exe).Where(r => r.Major == 98), exe);
            Assert.Contains("SHA-256 不符", log);
            // A refused zip is never unpacked, so no suite98 folder appears.
            Assert.False(Directory.Exists(Path.Combine(_dir, "suite98")));
        }

        [Fact]
        public void ProxyBypass_adds_the_corel_entries_once_and_keeps_the_rest()
        {
            // Starts from a list holding a blank entry and an entry in another letter case.
            using (var k = Registry.CurrentUser.CreateSubKey(InetKey)) k.SetValue("ProxyOverride", "localhost; ;Corel.com;<local>");
            // The setup:: alias reaches the setup assembly's Start namespace, apart from the
            // add-in's own Start namespace. The first call reports that it appended an entry.
            Assert.StartsWith("已追加", setup::Start.ProxyBypass.EnsureCorelBypass());
            // The second call finds the entry and adds nothing.
            Assert.StartsWith("Corel 代理绕过已存在", setup::Start.ProxyBypass.EnsureCorelBypass());
            // The blank entry is dropped, the existing entries keep their order and case, and
            // *.corel.com is appended once.
            using (var k = Registry.CurrentUser.OpenSubKey(InetKey))
                Assert.Equal("localhost;Corel.com;<local>;*.corel.com", k.GetValue("ProxyOverride"));
        }
    }
}
