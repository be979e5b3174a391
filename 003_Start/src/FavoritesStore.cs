/*
 * Keeps the user's favorite groups in a UTF-8 text file under the roaming application data folder,
 * one group per line. Load reads and parses the file, and Save serializes and writes it back. Load
 * records whether reading failed, and Save checks that flag, so Load must run before Save for that
 * check to mean anything. Both Load and LayoutStore.Load make sure a group with the id "default"
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Start
{
    // 常用功能分组 ----------------------------------------------------------

    public class FavGroup
    {
        public string Id;
        public string Name;
        /// <summary>
        /// Tag strings for the group, in file order. Parse never adds blank entries.
        /// </summary>
        public List<string> Tags = new List<string>();

        public FavGroup() { }
        public FavGroup(string id, string name) { Id = id; Name = name; }
        /// <summary>
        /// Copies the tag list, so adding or removing tags on the copy leaves the original group's
        /// list unchanged.
        /// </summary>
        public FavGroup Clone()
        {
            var g = new FavGroup(Id, Name);
            g.Tags.AddRange(Tags);
            return g;
        }
    }

    public static class FavoritesStore
    {
        public const string DefaultGroupId = "default";
        public const string DefaultGroupName = "常用功能";

        public static string Dir
        {
            get
            {
                // The folder is created on every read of this property if it is missing, so
                // callers can write into it straight away.
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Start");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }
        private static string FilePath { get { return Path.Combine(Dir, "favorites.txt"); } }
        /// <summary>
        /// Set by each Load call and read by the next Save. It stays false until a read or parse
        /// throws.
        /// </summary>
        private static bool _loadFailed;

        /// <summary>读取分组；文件不存在则返回一个空的"常用功能"默认组。</summary>
        public static List<FavGroup> Load()
        {
            List<FavGroup> groups;
            // Any read or parse failure falls back to an empty list and never stops loading. Save
            // then leaves the file as it is, so its groups are not lost.
            _loadFailed = false;
            try
            {
                groups = File.Exists(FilePath)
                    ? Parse(File.ReadAllText(FilePath, Encoding.UTF8))
                    : new List<FavGroup>();
            }
            catch { groups = new List<FavGroup>(); _loadFailed = true; }

            // A missing default group is put at index 0, before any parsed groups. This happens
            // even when the file was empty or unreadable.
            if (groups.Find(g => g.Id == DefaultGroupId) == null)
                groups.Insert(0, new FavGroup(DefaultGroupId, DefaultGroupName));
            return groups;
        }

        public static void Save(List<FavGroup> groups)
        {
            // Skips the save when the last Load failed on a file that still exists.
            if (_loadFailed && File.Exists(FilePath)) return;
            // Write errors are swallowed, so callers get no signal that nothing was saved.
            try { File.WriteAllText(FilePath, Serialize(groups), Encoding.UTF8); }
            catch { }
        }

        // 文本格式：每行一组 "id|name|tag1,tag2"
        public static string Serialize(List<FavGroup> groups)
        {
            var sb = new StringBuilder();
            foreach (FavGroup g in groups)
            {
                // For example, id "default", name "常用功能" and tags a and b give the line
                // "default|常用功能|a,b".
                sb.Append(g.Id).Append('|').Append(g.Name).Append('|');
                sb.AppendLine(string.Join(",", g.Tags));
            }
            return sb.ToString();
        }

        public static List<FavGroup> Parse(string text)
        {
            var list = new List<FavGroup>();
            if (string.IsNullOrEmpty(text)) return list;
            // Splitting on '\n' alone works for CRLF text as well, because Trim removes the
            // leftover '\r'.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split('|');
                // A line with no '|' is skipped. Any fields after the third are ignored.
                if (parts.Length < 2) continue;
                var g = new FavGroup(parts[0].Trim(), parts[1].Trim());
                if (parts.Length >= 3)
                    foreach (string t in parts[2].Split(','))
                        if (!string.IsNullOrWhiteSpace(t)) g.Tags.Add(t.Trim());
                list.Add(g);
            }
            return list;
        }
    }
}
