/*
 * Persists per-panel key=value settings as named sections of one text file beside the favorites.
 * Load, Get and Save each reread the whole file, and Save rewrites it in full with one panel's
 * section replaced. The file holds "[panel]" header lines, each followed by "key=value" lines.
 * Blank lines are dropped, and empty sections are not written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Start
{
    /// <summary>每个面板「下次进来还原上次用的」—— 一个面板对应一串节式配置，
    /// 存在同一个文件里，互不串台。文件与收藏同目录。</summary>
    public static class PanelSettingsStore
    {
        static string FilePath => Path.Combine(FavoritesStore.Dir, "panel_settings.txt");

        /// <summary>把单个面板的键值对（键 → 值）覆盖写一遍。</summary>
        public static void Save(string panel, IDictionary<string, string> kv)
        {
            try
            {
                // A file that exists but cannot be read throws here, so the save is skipped
                // rather than rewriting the file without the other panels.
                var all = ReadAll(true);
                var sb = new StringBuilder();
                // The section is replaced, not merged: keys missing from kv are dropped from the
                // stored panel.
                foreach (var kvp in kv) sb.Append(kvp.Key).Append('=').Append(kvp.Value).Append('\n');
                all[panel] = sb.ToString();
                WriteAll(all);
            }
            catch { }
        }

        /// <summary>读单个面板的键值对，读不到就返回空字典，
        /// 所以调用方不必再判「有没有」。throwOnError 时文件在却读不出则抛出。</summary>
        public static Dictionary<string, string> Load(string panel, bool throwOnError = false)
        {
            var all = ReadAll(throwOnError);
            var dict = new Dictionary<string, string>();
            string sec;
            if (!all.TryGetValue(panel, out sec) || string.IsNullOrWhiteSpace(sec)) return dict;
            foreach (string raw in sec.Split('\n'))
            {
                string ln = raw.TrimEnd('\r');
                int eq = ln.IndexOf('=');
                // Splits on the first '=', so "size=3=4" gives key "size" and value "3=4". Lines
                // with no '=' or an empty key are skipped, and a repeated key keeps its last
                // value.
                if (eq > 0 && ln.Substring(0, eq) != "") dict[ln.Substring(0, eq)] = ln.Substring(eq + 1);
            }
            return dict;
        }

        public static string Get(string panel, string key, string def = "")
        {
            string v;
            // Each lookup rereads and parses the file, so calling Get for many keys costs one file
            // read per key.
            return Load(panel).TryGetValue(key, out v) ? v : def;
        }

        static Dictionary<string, string> ReadAll(bool throwOnError)
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(FilePath)) return d;
                string cur = null;
                var sb = new StringBuilder();
                foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // Trailing whitespace is trimmed, so stored values lose trailing spaces when
                    // read back.
                    string line = raw.TrimEnd();
                    // Lines before the first header are ignored, and a header repeated later in
                    // the file overwrites the earlier section's content.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        if (cur != null) d[cur] = sb.ToString();
                        cur = line.Substring(1, line.Length - 2);
                        sb.Clear();
                    }
                    else if (cur != null && line != "") sb.Append(line).Append('\n');
                }
                if (cur != null) d[cur] = sb.ToString();
            }
            catch { if (throwOnError) throw; }
            // Without throwOnError, a read failure returns an empty dictionary.
            return d;
        }

        static void WriteAll(Dictionary<string, string> dict)
        {
            try
            {
                Directory.CreateDirectory(FavoritesStore.Dir);
                var sb = new StringBuilder();
                foreach (var kv in dict)
                {
                    // A panel whose section is whitespace-only is left out, which is how Save with
                    // an empty dictionary removes a panel.
                    if (string.IsNullOrWhiteSpace(kv.Value)) continue; // 空串不落盘
                    sb.Append('[').Append(kv.Key).Append("]\n").Append(kv.Value).Append('\n');
                }
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
