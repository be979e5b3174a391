/*
 * Loads and saves width-and-height presets with an optional note, one "W|H|note" line each, in a
 * file beside the favorites file. Numbers are written and parsed with the invariant culture. The
 * note is escaped so '|' and line breaks can't break the line format. Save refuses to overwrite
 * the file after a failed Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Start
{
    /// <summary>尺寸预设：宽×高及备注。</summary>
    public class SizePreset
    {
        public double W, H;
        public string Note = "";
        public SizePreset() { }
        public SizePreset(double w, double h, string note) { W = w; H = h; Note = note ?? ""; }
        /// <summary>
        /// Puts " × " between the formatted width and height. The note follows after three spaces,
        /// but only if it is non-empty.
        /// </summary>
        public string Display
        {
            get { return UniformSizeService.Fmt(W) + " × " + UniformSizeService.Fmt(H)
                       + (string.IsNullOrEmpty(Note) ? "" : "   " + Note); }
        }
    }

    public static class SizePresetStore
    {
        private static string FilePath { get { return Path.Combine(FavoritesStore.Dir, "size_presets.txt"); } }
        /// <summary>
        /// Set by Load when reading throws. A missing file is not a failure and leaves the flag
        /// false.
        /// </summary>
        private static bool _loadFailed;

        public static List<SizePreset> Load()
        {
            var list = new List<SizePreset>();
            _loadFailed = false;
            try
            {
                if (!File.Exists(FilePath)) return list;
                foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    string[] p = raw.Split('|');
                    if (p.Length < 2) continue;
                    // A field that is not a number loads as 0 rather than skipping the line.
                    double w = Parse(p[0]), h = Parse(p[1]);
                    string note = p.Length >= 3 ? Unescape(p[2]) : "";
                    list.Add(new SizePreset(w, h, note));
                }
            }
            catch { _loadFailed = true; }
            return list;
        }

        public static void Save(List<SizePreset> list)
        {
            var sb = new StringBuilder();
            foreach (SizePreset s in list)
            {
                // The "0.###" format keeps at most three decimals, so 12.34567 is written as
                // "12.346".
                sb.Append(s.W.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append('|');
                sb.Append(s.H.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append('|');
                sb.Append(Escape(s.Note)).Append('\n');
            }
            // Unlike the other stores, this one throws, so the caller learns that nothing was
            // saved.
            if (_loadFailed && File.Exists(FilePath))
                throw new IOException("The preset file could not be read, so it is not overwritten.");
            File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
        }

        private static double Parse(string s)
        {
            double v; return double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        /// <summary>
        /// Backslashes are doubled first so the later escapes are not doubled again. For example,
        /// "a|b" followed by a newline and "c" becomes "a\pb\nc".
        /// </summary>
        private static string Escape(string s)
        { return string.IsNullOrEmpty(s) ? "" :
            s.Replace("\\", "\\\\").Replace("|", "\\p").Replace("\r", "").Replace("\n", "\\n"); }
        /// <summary>
        /// Any backslash plus one character becomes that character, except that \n becomes a
        /// newline and \p becomes '|'. So "\\" turns back into a single backslash.
        /// </summary>
        private static string Unescape(string s)
        { return System.Text.RegularExpressions.Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "p" ? "|" : m.Groups[1].Value); }
    }
}
