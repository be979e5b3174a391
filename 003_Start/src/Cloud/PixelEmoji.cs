/*
 * Maps a fixed set of emoji strings to images for rich chat text. IndexOfChar finds the earliest
 * supported emoji in a string and returns its index, and Get turns that index into an ImageSource.
 * Get loads the matching embedded PNG through LoadPng, and uses a circle drawn by BuildFallback
 * when the load yields null. The frozen result is cached per index under a shared lock, so each
 * index is built at most once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Start.Cloud
{
    /// <summary>
    /// 全彩像素表情：从内嵌资源加载 PNG，用于渲染富聊天文本里的 emoji。
    /// 缺失则用原色圆点兜底。
    /// </summary>
    public static class PixelEmoji
    {
        /// <summary>支持的表情串，顺序与 Codes 一一对应。</summary>
        public static readonly string[] Chars =
        {
            "\U0001F600", "\U0001F603", "\U0001F604", "\U0001F601", "\U0001F606", "\U0001F605",
            "\U0001F602", "\U0001F642", "\U0001F609", "\U0001F60A", "\U0001F60B", "\U0001F60E",
            "\U0001F60D", "\U0001F970", "\U0001F618", "\U0001F61C", "\U0001F92A", "\U0001F917",
            "\U0001F914", "\U0001F634"
        };

        /// <summary>
        /// Codes[i] is the lowercase hex code point of Chars[i] and forms the resource name, so
        /// both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] Codes =
        {
            "1f600", "1f603", "1f604", "1f601", "1f606", "1f605",
            "1f602", "1f642", "1f609", "1f60a", "1f60b", "1f60e",
            "1f60d", "1f970", "1f618", "1f61c", "1f92a", "1f917",
            "1f914", "1f634"
        };

        private static readonly Dictionary<int, ImageSource> _cache = new Dictionary<int, ImageSource>();
        private static readonly object _lock = new object();

        /// <summary>取某个表情的图（失败则用原色圆点）。已冻结缓存，跨线程安全。</summary>
        public static ImageSource Get(int index)
        {
            // Out-of-range indexes, including -1 from IndexOfChar, map to index 0 instead of
            // throwing.
            if (index < 0 || index >= Chars.Length) index = 0;
            lock (_lock)
            {
                ImageSource img;
                if (_cache.TryGetValue(index, out img)) return img;
                // A failed load is cached as its fallback, so a missing resource is not looked up
                // again.
                img = LoadPng(index) ?? BuildFallback();
                _cache[index] = img;
                return img;
            }
        }

        /// <summary>富文本里找最早出现的表情，返回其在 Chars 中的序号；length 为出现位置相对 start 的偏移。</summary>
        public static int IndexOfChar(string text, int start, out int length)
        {
            length = 0;
            if (string.IsNullOrEmpty(text) || start >= text.Length) return -1;
            int best = -1, bestIndex = -1;
            // Every entry is searched, and a later entry replaces the best match only at a
            // strictly smaller position, so on a tie the lower index wins. For "ab😀" from start 0
            // this returns 0 with length 2; the emoji's own char count is Chars[index].Length.
            for (int i = 0; i < Chars.Length; i++)
            {
                int p = text.IndexOf(Chars[i], start, StringComparison.Ordinal);
                if (p < 0) continue;
                if (best < 0 || p < best) { best = p; bestIndex = i; }
            }
            if (bestIndex < 0) return -1;
            length = best - start;
            return bestIndex;
        }

        /// <summary>从嵌入资源加载 Start.Assets.emoji.&lt;code&gt;.png。</summary>
        private static ImageSource LoadPng(int index)
        {
            try
            {
                string resName = "Start.Assets.emoji." + Codes[index] + ".png";
                using (var stream = typeof(PixelEmoji).Assembly.GetManifestResourceStream(resName))
                {
                    if (stream == null) return null;
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = stream;
                    // OnLoad 把 PNG 立即解码进内存，释放流后不再依赖它
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    // Freezing makes the bitmap read-only, so the single cached instance can be
                    // used from threads other than the one that loaded it.
                    bi.Freeze();
                    return bi;
                }
            }
            catch { return null; }
        }

        private static ImageSource BuildFallback()
        {
            // A filled circle of radius 31 centred at (36, 36) with a 2-unit outline; the
            // DrawingImage takes its size from these bounds.
            DrawingGroup g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromRgb(0xFF, 0xD1, 0x3D)),
                new Pen(new SolidColorBrush(Color.FromRgb(0xE8, 0x9A, 0x16)), 2),
                new EllipseGeometry(new Point(36, 36), 31, 31)));
            DrawingImage di = new DrawingImage(g);
            di.Freeze();
            return di;
        }
    }
}
