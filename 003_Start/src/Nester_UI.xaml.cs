/*
 * Keeps named nesting presets in INI files under a shared data folder, each preset being a
 * case-insensitive map of string settings. Load fills the presets and then reads the selected
 * index from a second file. Current resolves the selected preset, and the typed getters and Set
 * all work through it. Names holds the order while Values is keyed by name, so adding, removing
 * and renaming must keep both in step. Save rewrites both files, and errors during Load or Save
 * are caught without being reported.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SkiaSharp;
using Paths = System.Collections.Generic.List<System.Collections.Generic.List<System.Drawing.PointF>>;
using Path = System.Collections.Generic.List<System.Drawing.PointF>;
using System.Web.Script.Serialization;

namespace Start
{
    internal sealed class NestPresetStore
    {
        /// <summary>
        /// Names gives the display order that SelectedIndex points into, and Values is
        /// case-insensitive, so "Sheet" and "sheet" are the same preset.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Names = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Values =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public int SelectedIndex;

        private static string Dir
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // An empty common data path falls back to the temp folder, so both files still
                // resolve to a location.
                if (string.IsNullOrEmpty(root)) root = System.IO.Path.GetTempPath();
                return System.IO.Path.Combine(root, "Start", "Nesting");
            }
        }
        private static string PresetPath { get { return System.IO.Path.Combine(Dir, "preset.ini"); } }
        private static string ConfigPath { get { return System.IO.Path.Combine(Dir, "config.ini"); } }

        private static Encoding IniEncoding
        {
            // Uses a fixed code page when the platform provides it, otherwise the default
            // encoding; Save writes with this same encoding.
            get { try { return Encoding.GetEncoding(936); } catch { return Encoding.Default; } }
        }
        // Files with a UTF-8 byte order mark are read as UTF-8, all others with the INI code page.
        private static string[] ReadIniLines(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return Encoding.UTF8.GetString(b, 3, b.Length - 3).Replace("\r\n", "\n").Split('\n');
            return IniEncoding.GetString(b).Replace("\r\n", "\n").Split('\n');
        }

        public void Load()
        {
            Names.Clear();
            Values.Clear();
            SelectedIndex = 0;
            try
            {
                if (File.Exists(PresetPath))
                {
                    string current = null;
                    foreach (string raw in ReadIniLines(PresetPath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            // An empty header such as "[ ]" sets current to null, so the keys
                            // after it are dropped until the next valid section. A repeated
                            // section name, in any case, merges into the first one.
                            current = line.Substring(1, line.Length - 2).Trim();
                            if (current.Length == 0) current = null;
                            else if (!Values.ContainsKey(current))
                            {
                                Values[current] = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                Names.Add(current);
                            }
                        }
                        else if (current != null)
                        {
                            int eq = line.IndexOf('=');
                            // Because eq must be greater than 0, lines with no '=' or with an
                            // empty key are ignored, and a later duplicate key overwrites the
                            // earlier one.
                            if (eq > 0) Values[current][line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                        }
                    }
                }
            }
            catch { }
            // Makes sure at least one preset exists even when the file is missing, empty or
            // unreadable.
            if (Names.Count == 0)
            {
                Names.Add("Preset #1");
                Values["Preset #1"] = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            try
            {
                if (File.Exists(ConfigPath))
                {
                    foreach (string raw in ReadIniLines(ConfigPath))
                    {
                        string line = raw.Trim();
                        // Matches the key in any section, and the last parseable line wins. The
                        // index is clamped, so 7 with three presets becomes 2 and -4 becomes 0.
                        if (!line.StartsWith("preset_CB", StringComparison.OrdinalIgnoreCase)) continue;
                        int eq = line.IndexOf('=');
                        if (eq >= 0 && int.TryParse(line.Substring(eq + 1).Trim(), out int index))
                            SelectedIndex = Math.Max(0, Math.Min(Names.Count - 1, index));
                    }
                }
            }
            catch { }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var p = new StringBuilder();
                foreach (string name in Names)
                {
                    p.AppendLine("[" + name + "]");
                    var values = Values.ContainsKey(name) ? Values[name] : null;
                    if (values != null)
                        foreach (var kv in values) p.AppendLine(kv.Key + "=" + kv.Value);
                    p.AppendLine();
                }
                File.WriteAllText(PresetPath, p.ToString(), IniEncoding);
                // The config file is overwritten completely and holds only this one entry.
                File.WriteAllText(ConfigPath, "[Form]\r\npreset_CB=" + SelectedIndex.ToString() + "\r\n", IniEncoding);
            }
            catch { }
        }

        public System.Collections.Generic.Dictionary<string, string> Current
        {
            get
            {
                // Repairs state before use. An empty Names gets a default name, an out-of-range
                // index resets to 0, and a name with no map gets an empty map, so the getter never
                // throws on these cases.
                if (Names.Count == 0) Names.Add("Preset #1");
                if (SelectedIndex < 0 || SelectedIndex >= Names.Count) SelectedIndex = 0;
                string key = Names[SelectedIndex];
                if (!Values.ContainsKey(key)) Values[key] = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                return Values[key];
            }
        }
        public string Get(string key, string fallback)
        {
            string value;
            return Current.TryGetValue(key, out value) ? value : fallback;
        }
        public double GetDouble(string key, double fallback)
        {
            double value;
            // A missing key gives "", which fails to parse, so the fallback is returned. Parsing
            // uses the current culture.
            return double.TryParse(Get(key, ""), out value) ? value : fallback;
        }
        public int GetInt(string key, int fallback)
        {
            int value;
            return int.TryParse(Get(key, ""), out value) ? value : fallback;
        }
        public bool GetBool(string key, bool fallback)
        {
            bool value;
            return bool.TryParse(Get(key, ""), out value) ? value : fallback;
        }
        /// <summary>
        /// Changes only the selected preset in memory; nothing reaches disk until Save.
        /// </summary>
        public void Set(string key, string value) { Current[key] = value; }

        public void AddProfile(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            // An existing name, in any case, is selected instead of being duplicated.
            for (int i = 0; i < Names.Count; i++)
                if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) { SelectedIndex = i; return; }
            Names.Add(name);
            // Current is read while SelectedIndex still points at the old preset, so the new
            // preset starts as a copy of the previously selected one's values.
            var current = Current;
            Values[name] = new System.Collections.Generic.Dictionary<string, string>(current, StringComparer.OrdinalIgnoreCase);
            SelectedIndex = Names.Count - 1;
        }

        public bool RemoveProfile(int index)
        {
            // Refuses to remove the only remaining preset.
            if (Names.Count <= 1 || index < 0 || index >= Names.Count) return false;
            Values.Remove(Names[index]);
            Names.RemoveAt(index);
            // Keeps the same preset selected: removing index 1 while 3 is selected moves the
            // selection to 2. Removing the selected last entry selects the new last one.
            if (index < SelectedIndex) SelectedIndex--;
            if (SelectedIndex >= Names.Count) SelectedIndex = Names.Count - 1;
            return true;
        }

        public bool RenameProfile(int index, string name)
        {
            name = (name ?? "").Trim();
            if (index < 0 || index >= Names.Count || name.Length == 0) return false;
            // Rejects a name used by another preset, but allows a case-only rename of the preset
            // itself.
            for (int i = 0; i < Names.Count; i++)
                if (i != index && string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) return false;
            string oldName = Names[index];
            var values = Values[oldName];
            Names[index] = name;
            // The old key is removed before the map is stored. For a case-only rename both names
            // are the same dictionary key, so doing it the other way round would delete the entry
            // just written.
            Values.Remove(oldName);
            Values[name] = values;
            return true;
        }
    }
}
