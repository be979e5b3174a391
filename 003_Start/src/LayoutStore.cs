/*
 * Stores up to three named layout snapshots, A, B and C, in one sectioned file next to the
 * favorites file. Each section body is text in the FavoritesStore.Serialize format. Every public
 * call rereads the whole file through ReadAll. Save changes one slot and rewrites all three
 * sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Start
{
    /// <summary>
    /// 布局快照 A/B/C：每个槽保存一套分组。
    /// </summary>
    public static class LayoutStore
    {
        private static string FilePath { get { return Path.Combine(FavoritesStore.Dir, "layouts.txt"); } }

        /// <summary>
        /// Does a read-modify-write. If the file could not be read, it returns without writing, so
        /// the other slots already on disk are not overwritten with an empty set.
        /// </summary>
        public static void Save(char slot, List<FavGroup> groups)
        {
            bool readOk;
            Dictionary<char, string> dict = ReadAll(out readOk);
            if (!readOk) return;
            // Slot letters are upper-cased, so 'a' and 'A' name the same snapshot.
            dict[char.ToUpper(slot)] = FavoritesStore.Serialize(groups);
            WriteAll(dict);
        }

        /// <summary>空槽（或损坏）返回 null。</summary>
        public static List<FavGroup> Load(char slot)
        {
            Dictionary<char, string> dict = ReadAll();
            string raw;
            // Returns null for a missing slot or a slot whose body is only whitespace, as in the
            // empty sections WriteAll writes.
            if (!dict.TryGetValue(char.ToUpper(slot), out raw) || string.IsNullOrWhiteSpace(raw)) return null;
            List<FavGroup> groups = FavoritesStore.Parse(raw);
            // Adds the default group the same way FavoritesStore.Load does, so a loaded snapshot
            // always has it.
            if (groups.Find(g => g.Id == FavoritesStore.DefaultGroupId) == null)
                groups.Insert(0, new FavGroup(FavoritesStore.DefaultGroupId, FavoritesStore.DefaultGroupName));
            return groups;
        }

        public static bool Exists(char slot)
        {
            string raw;
            return ReadAll().TryGetValue(char.ToUpper(slot), out raw) && !string.IsNullOrWhiteSpace(raw);
        }

        // 文件格式：分段，每段 "[A]" 标记起头，后面是 Serialize 文本。
        private static Dictionary<char, string> ReadAll()
        {
            bool ok;
            return ReadAll(out ok);
        }

        /// <summary>
        /// A header is a line of exactly three characters such as "[B]". Lines before the first
        /// header, including the comment line WriteAll puts at the top, are dropped. If a letter
        /// appears twice, its later section wins.
        /// </summary>
        private static Dictionary<char, string> ReadAll(out bool ok)
        {
            ok = true;
            var dict = new Dictionary<char, string>();
            try
            {
                if (!File.Exists(FilePath)) return dict;
                char cur = '\0';
                var buf = new StringBuilder();
                foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    string line = raw.TrimEnd();
                    if (line.StartsWith("[") && line.EndsWith("]") && line.Length == 3)
                    {
                        if (cur != '\0') dict[cur] = buf.ToString();
                        cur = char.ToUpper(line[1]);
                        buf.Clear();
                    }
                    else if (cur != '\0') buf.AppendLine(line);
                }
                // Stores the last section, which has no following header to flush it.
                if (cur != '\0') dict[cur] = buf.ToString();
            }
            catch { ok = false; }
            return dict;
        }

        /// <summary>
        /// Writes A, B and C in that order, with an empty body for a missing slot. Any other letter
        /// read from the file is not written back.
        /// </summary>
        private static void WriteAll(Dictionary<char, string> dict)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# Start 布局快照 A/B/C，请勿手工改错段标记");
                foreach (char slot in new char[] { 'A', 'B', 'C' })
                {
                    sb.AppendLine("[" + slot + "]");
                    string body;
                    if (dict.TryGetValue(slot, out body)) sb.Append(body);
                }
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
