/*
 * Stores one rectangle per panel tag in a pipe-separated text file under the favorites directory.
 * Save reads every line into a dictionary through LoadAll, replaces the entry for the tag and
 * rewrites the whole file, while TryGet scans the lines for the first match. Both swallow all
 * exceptions, so a failure shows only as a false return or a position that is not saved.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;

namespace Start;

/// <summary>
/// 浮动面板上次位置持久化（panelpos.txt，每行: tag|x|y|w|h）。
/// </summary>
public static class PanelPositionStore
{
    static string FilePath => Path.Combine(FavoritesStore.Dir, "panelpos.txt");

    public static bool TryGet(string tag, out Rect rect)
    {
        rect = default;
        try
        {
            if (!File.Exists(FilePath)) return false;
            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                var parts = line.Split('|');
                if (parts.Length != 5 || parts[0] != tag) continue;
                var x = Parse(parts[1]); var y = Parse(parts[2]);
                var w = Parse(parts[3]); var h = Parse(parts[4]);
                // A position that fails to parse counts as absent, but a bad size does not,
                // because NaN compared with 50 is false.
                if (double.IsNaN(x) || double.IsNaN(y)) return false;
                // Sizes of 50 or less fall back to 300 by 340; for example "p|10|20|40|0" gives a
                // 300×340 rect at (10,20).
                rect = new Rect(x, y, w > 50 ? w : 300, h > 50 ? h : 340);
                return true;
            }
        }
        catch { }
        return false;
    }

    public static void Save(string tag, Rect rect)
    {
        try
        {
            var dict = LoadAll();
            // Each tag keeps one line after saving; if the file held duplicate tags, the last one
            // read wins.
            dict[tag] = rect;
            var sb = new StringBuilder();
            var ci = CultureInfo.InvariantCulture;
            foreach (var kv in dict)
                sb.AppendLine($"{kv.Key}|{kv.Value.X.ToString("0.###", ci)}|{kv.Value.Y.ToString("0.###", ci)}|{kv.Value.Width.ToString("0.###", ci)}|{kv.Value.Height.ToString("0.###", ci)}");
            File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Has no catch of its own, so read errors reach the catch in Save.
    /// </summary>
    static Dictionary<string, Rect> LoadAll()
    {
        var d = new Dictionary<string, Rect>();
        if (!File.Exists(FilePath)) return d;
        foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
        {
            var parts = line.Split('|');
            if (parts.Length != 5) continue;
            d[parts[0]] = new Rect(Parse(parts[1]), Parse(parts[2]), Parse(parts[3]), Parse(parts[4]));
        }
        return d;
    }

    /// <summary>
    /// Unparseable text becomes NaN instead of throwing.
    /// </summary>
    static double Parse(string s) => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
}
