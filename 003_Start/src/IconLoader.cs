using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace Start
{
    /// <summary>
    /// 图标：插件目录下 icons\&lt;light|dark&gt;\名称.png；定制图标放 icons\custom\（优先），
    /// 内置功能的定制图标放 icons\custom\features\&lt;tag&gt;\。"@feature:&lt;tag&gt;" 先找定制目录，再找主题目录里的 tag。
    /// </summary>
    public static class IconLoader
    {
        private static readonly string[] Exts = { ".png", ".ico", ".jpg", ".bmp" };
        private static readonly Dictionary<string, BitmapImage> Cache = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);

        public static string IconRoot
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(IconLoader).Assembly.Location) ?? "", "icons"); }
        }

        public static string CustomDir { get { return Path.Combine(IconRoot, "custom"); } }

        public static BitmapImage Load(string name, string themeFolder)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var dirs = new List<string>();
            if (name.StartsWith("@feature:", StringComparison.Ordinal))
            {
                name = name.Substring("@feature:".Length);
                dirs.Add(Path.Combine(CustomDir, "features", name));
            }
            dirs.Add(CustomDir);
            if (!string.IsNullOrEmpty(themeFolder)) dirs.Add(Path.Combine(IconRoot, themeFolder));
            dirs.Add(IconRoot);
            foreach (var dir in dirs)
                foreach (var ext in Exts)
                {
                    string file = Path.Combine(dir, name + ext);
                    if (!File.Exists(file)) continue;
                    lock (Cache)
                    {
                        BitmapImage bmp;
                        if (Cache.TryGetValue(file, out bmp)) return bmp;
                        try
                        {
                            bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.UriSource = new Uri(file);
                            bmp.EndInit();
                            bmp.Freeze();
                        }
                        catch { return null; }
                        Cache[file] = bmp;
                        return bmp;
                    }
                }
            return null;
        }

        public static void EnsureCustomDirs()
        {
            Directory.CreateDirectory(Path.Combine(CustomDir, "features"));
        }

        public static void EnsureFeatureCustomDir(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return;
            Directory.CreateDirectory(Path.Combine(CustomDir, "features", tag));
        }
    }
}
