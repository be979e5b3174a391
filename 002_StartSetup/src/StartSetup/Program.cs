/*
 * Entry point of the setup tool. It finds CorelDRAW suites, shows them in SetupForm, and on
 * request copies the files beside the executable into each chosen suite's Addons\Start folder.
 * LoadRows builds the list from the registry and suites.json. Install walks that list, downloads
 * and hash-checks ticked suites through Download, then runs CopyAddin, and returns the log text it
 * gathered. Each log line goes both into that text and into StartSetup.log in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: InternalsVisibleTo("Start.Tests")]

namespace StartSetup
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new SetupForm(AppDomain.CurrentDomain.BaseDirectory));
        }

        /// <summary>
        /// Public so the form can show where the log file is.
        /// </summary>
        public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "StartSetup.log");

        static void Log(StringBuilder sb, string line)
        {
            sb.AppendLine(line);
            // If writing the file fails, the line is still kept in sb.
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine); } catch { }
        }

        // Installed suites from Software\Corel\CorelDRAW\<major>.0, then the ones listed in suites.json: installed when
        // their Dir already holds CorelDRW.exe (downloaded by an earlier run), else downloadable.
        public static List<VersionRow> LoadRows(string baseDir)
        {
            var rows = new List<VersionRow>();
            // LocalMachine is read first, so a version registered in both hives takes its row from
            // LocalMachine.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (RegistryKey root = hive.OpenSubKey(@"Software\Corel\CorelDRAW"))
                {
                    if (root == null) continue;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        int major;
                        // A key named 24.0 gives major 24; names that do not start with a number,
                        // and majors already listed, are skipped.
                        if (!int.TryParse(name.Split('.')[0], out major) || rows.Any(r => r.Major == major)) continue;
                        using (RegistryKey k = root.OpenSubKey(name))
                        {
                            string programs = Convert.ToString(k.GetValue("ProgramsDir", ""));
                            // Without ProgramsDir, the folder falls back to
                            // Destination\Programs64.
                            if (programs.Length == 0 && Convert.ToString(k.GetValue("Destination", "")).Length > 0)
                                programs = Path.Combine(k.GetValue("Destination").ToString(), "Programs64");
                            // A version is listed only if its executable actually exists on disk.
                            if (File.Exists(Path.Combine(programs, "CorelDRW.exe")))
                                rows.Add(new VersionRow { Major = major, Name = "CorelDRAW " + name, Path = programs, Badge = "installed" });
                        }
                    }
                }
            }
            string json = Path.Combine(baseDir, "suites.json");
            if (File.Exists(json))
            {
                foreach (Suite s in new JavaScriptSerializer().Deserialize<List<Suite>>(File.ReadAllText(json)))
                {
                    int major;
                    // Suites whose major was already found in the registry are ignored; a missing
                    // Version becomes an empty string and fails the parse.
                    if (int.TryParse((s.Version ?? "").Split('.')[0], out major) && !rows.Any(r => r.Major == major))
                    {
                        // A Dir that exists but holds no CorelDRW.exe anywhere below it still
                        // counts as downloadable.
                        string exe = Directory.Exists(s.Dir) ? Directory.GetFiles(s.Dir, "CorelDRW.exe", SearchOption.AllDirectories).FirstOrDefault() : null;
                        rows.Add(new VersionRow { Major = major, Name = s.Product ?? "CorelDRAW " + s.Version, Path = exe == null ? "" : Path.GetDirectoryName(exe), Badge = exe == null ? "downloadable" : "installed", Suite = s });
                    }
                }
            }
            return rows.OrderBy(r => r.Major).ToList();
        }

        // Downloads and unpacks each ticked suite, copies the add-in into every suite's Addons\Start, then adds the proxy bypass.
        public static string Install(IEnumerable<VersionRow> rows, string baseDir)
        {
            var sb = new StringBuilder();
            Log(sb, "开始安装，来源 " + baseDir);
            foreach (VersionRow row in rows)
            {
                try
                {
                    string addons;
                    // Installed rows always get the add-in, ticked or not; downloadable rows get
                    // it only when Selected and the download passes its hash check.
                    if (row.Badge == "installed")
                        addons = Path.Combine(row.Path, "Addons");
                    else if (row.Selected && (addons = Download(row.Suite, sb)) != null)
                    {
                        // Updating the row lets the form repaint it as installed after the run.
                        row.Badge = "installed";
                        row.Path = Path.GetDirectoryName(addons);
                    }
                    else
                        continue;
                    string dst = Path.Combine(addons, "Start");
                    CopyAddin(baseDir, dst);
                    Log(sb, row.Name + "：已安装到 " + dst);
                }
                catch (Exception ex)
                {
                    // Any exception from downloading, extracting or copying is logged for this row
                    // only, and the loop goes on with the next suite.
                    Log(sb, row.Name + "：失败 " + ex.Message);
                }
            }
            // This runs once after all rows, whatever happened to them.
            Log(sb, "代理绕过：" + Start.ProxyBypass.EnsureCorelBypass());
            return sb.ToString();
        }

        static string Download(Suite s, StringBuilder sb)
        {
            string zip = Path.Combine(Path.GetTempPath(), "StartSetup_" + s.Version + ".zip");
            Log(sb, "下载 " + s.Source);
            using (var wc = new WebClient()) wc.DownloadFile(s.Source, zip);
            string hash;
            using (var sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(zip))
                hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            // The hash is formatted as hex without dashes and compared ignoring case; on a
            // mismatch the zip is deleted and the suite is skipped by returning null.
            if (!string.Equals(hash, s.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zip);
                Log(sb, (s.Product ?? s.Version) + "：SHA-256 不符，已拒绝（" + hash + "）");
                return null;
            }
            ZipFile.ExtractToDirectory(zip, s.Dir);
            File.Delete(zip);
            // First() throws if the archive held no CorelDRW.exe, which Install logs as a failure
            // for this row.
            s.Exe = Directory.GetFiles(s.Dir, "CorelDRW.exe", SearchOption.AllDirectories).First();
            s.Addons = Path.Combine(Path.GetDirectoryName(s.Exe), "Addons");
            Log(sb, "已解压 " + s);
            return s.Addons;
        }

        // Everything the build put beside StartSetup.exe except the setup's own files.
        static void CopyAddin(string baseDir, string dst)
        {
            foreach (string f in Directory.GetFiles(baseDir, "*", SearchOption.AllDirectories))
            {
                // rel is the path under baseDir: a base of C:\a\ and a file C:\a\x\y.dll give
                // x\y.dll. Trimming the separator first makes this work with or without a trailing
                // one.
                string rel = f.Substring(baseDir.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
                // Paths starting with StartSetup. and a top-level suites.json are left out;
                // everything else is copied, keeping subfolders.
                if (rel.StartsWith("StartSetup.", StringComparison.OrdinalIgnoreCase) || rel == "suites.json") continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dst, rel)));
                File.Copy(f, Path.Combine(dst, rel), true);
            }
        }
    }
}
