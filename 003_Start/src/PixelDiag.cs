/*
 * Writes diagnostic output only while the diagnostic folder exists. DumpRgb walks every tile of a
 * dynamically accessed image and paints its pixels into four full-size ARGB buffers. Each buffer
 * uses a different guess about the vertical origin and about which tile edge a row counts from. It
 * then saves each buffer as a PNG through SavePng and logs per-tile metrics to a text file. Note
 * appends free text to a notes file. Tile property reads and file writes swallow their failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Start
{
    internal static class PixelDiag
    {
        // 常驻诊断开关：tools/diag 存在即工作。
        private const string Dir = @"D:\Start\tools\diag";
        /// <summary>
        /// Checked afresh on every access, so creating or deleting the folder switches diagnostics
        /// on or off without a restart; any exception counts as disabled.
        /// </summary>
        public static bool Enabled { get { try { return System.IO.Directory.Exists(Dir); } catch { return false; } } }

        public static void DumpRgb(object image, int w, int h)
        {
            // Zero or negative sizes return early, before any buffer or bitmap is sized from them.
            if (!Enabled || w <= 0 || h <= 0) { return; }
            var log = new List<string>();
            log.Add("image " + w + " x " + h);
            // 四种 “tile→flat” 映射，全部落图再目检
            string[] map = { "A_yUp_rowTop", "B_yUp_rowBottom", "C_yDown_rowTop", "D_yDown_rowBottom" };
            // One flat row-major buffer per mapping, indexed fr * w + gx; -1 marks pixels no tile
            // wrote, which is all bits set and so saves as opaque white.
            int[][] flats = new int[4][];
            for (int m = 0; m < 4; m++)
            {
                flats[m] = new int[w * h];
                for (int i = 0; i < flats[m].Length; i++) { flats[m][i] = -1; }
            }

            // Tiles and Count are read without a guard, so a failure here propagates to the
            // caller, unlike the per-tile reads below.
            object tiles = ((dynamic)image).Tiles;
            int tileCount = (int)(dynamic)((dynamic)tiles).Count;
            log.Add("tiles " + tileCount);

            // The collection is walked from index 1 through Count.
            for (int t = 1; t <= tileCount; t++)
            {
                var tile = ((dynamic)tiles).Item(t);
                // Each member is read through Safe, so a missing or failing property logs as 0
                // instead of aborting the dump; zero width or height simply writes no pixels.
                int tl = Safe(() => (int)(dynamic)tile.Left);
                int tt = Safe(() => (int)(dynamic)tile.Top);
                int tr = Safe(() => (int)(dynamic)tile.Right);
                int tb = Safe(() => (int)(dynamic)tile.Bottom);
                int tw = Safe(() => (int)(dynamic)tile.Width);
                int th = Safe(() => (int)(dynamic)tile.Height);
                int bpl = Safe(() => (int)(dynamic)tile.BytesPerLine);
                int bpp = Safe(() => (int)(dynamic)tile.BytesPerPixel);
                byte[] px = SafeBytes(() => (byte[])(dynamic)tile.PixelData);
                log.Add(string.Format("tile#{0}: L={1} T={2} R={3} B={4} W={5} H={6} bpl={7} bpp={8} bytes={9}",
                    t, tl, tt, tr, tb, tw, th, bpl, bpp, px == null ? 0 : px.Length));
                // Tiles without pixel data are still logged but contribute nothing to the images.
                if (px == null || px.Length == 0) { continue; }

                for (int row = 0; row < th; row++)
                {
                    // 四种原点/方向假设下，本行对应的整图行
                    int[] frows = new int[4];
                    // Example with h = 100 and Top = 60: row 0 maps to 39 and row 1 to 40,
                    // treating Top as counted upward from the bottom; with Bottom = 20, the second
                    // mapping gives 79 then 78.
                    frows[0] = (h - 1) - (tt - row);   // yUp+rowTop
                    frows[1] = (h - 1) - (tb + row);   // yUp+rowBottom
                    frows[2] = tt + row;               // yDown+rowTop
                    frows[3] = tb + row;               // yDown+rowBottom
                    // BytesPerLine is the source stride, which may exceed tw * bpp, so it is used
                    // instead of the pixel width.
                    int rowStart = row * bpl;
                    for (int m = 0; m < 4; m++)
                    {
                        int fr = frows[m];
                        // A row that falls outside the image under one mapping is dropped only for
                        // that mapping, so a wrong guess shows up as a shifted or partial picture.
                        if (fr < 0 || fr >= h) { continue; }
                        for (int col = 0; col < tw; col++)
                        {
                            int gx = tl + col;
                            if (gx < 0 || gx >= w) { continue; }
                            int p = rowStart + col * bpp;
                            // Skips a pixel whose last byte would run past the buffer, e.g. bpp 3
                            // at p = 9 in a 10-byte array.
                            if (p + bpp - 1 >= px.Length) { continue; }
                            int r1, g1, b1;
                            // Three or more bytes are read as B, G, R, ignoring any fourth byte;
                            // narrower pixels repeat the first byte as grey.
                            if (bpp >= 3) { b1 = px[p]; g1 = px[p + 1]; r1 = px[p + 2]; }
                            else { byte g = px[p]; r1 = g1 = b1 = g; }
                            // BGRA8888（与 SkiaSharp / WPF 同序）
                            flats[m][fr * w + gx] = unchecked((int)0xFF000000 | (r1 << 16) | (g1 << 8) | b1);
                        }
                    }
                }
            }

            for (int m = 0; m < 4; m++)
            {
                // Each mapping becomes one PNG named after its map entry, replacing any file from
                // an earlier dump.
                SavePng(System.IO.Path.Combine(Dir, map[m] + ".png"), w, h, flats[m]);
            }
            try { File.WriteAllLines(System.IO.Path.Combine(Dir, "tiles.txt"), log.ToArray()); } catch { }
        }

        public static void Note(string text)
        {
            if (!Enabled) { return; }
            // Each call adds one line; write errors are ignored.
            try { File.AppendAllText(System.IO.Path.Combine(Dir, "notes.txt"), text + Environment.NewLine); } catch { }
        }

        /// <summary>
        /// 0 is the fallback value, so logs cannot tell a failed read from a real zero.
        /// </summary>
        private static int Safe(Func<int> f) { try { return f(); } catch { return 0; } }
        private static byte[] SafeBytes(Func<byte[]> f) { try { return f(); } catch { return null; } }

        /// <summary>
        /// Expects w * h row-major ints. Each int is split low byte first into B, G, R, A, which
        /// matches the in-memory order of Format32bppArgb, e.g. 0xFF102030 becomes bytes 30, 20,
        /// 10, FF. Rows are copied at Scan0 + y * Stride, following the bitmap's own stride. The
        /// bits are unlocked before Save, and any error leaves no file without throwing.
        /// </summary>
        internal static void SavePng(string path, int w, int h, int[] pixels)
        {
            try
            {
                using (var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    try
                    {
                        byte[] row = new byte[w * 4];
                        for (int y = 0; y < h; y++)
                        {
                            for (int x = 0; x < w; x++)
                            {
                                int v = pixels[y * w + x];
                                row[x * 4] = (byte)(v & 0xFF);
                                row[x * 4 + 1] = (byte)((v >> 8) & 0xFF);
                                row[x * 4 + 2] = (byte)((v >> 16) & 0xFF);
                                row[x * 4 + 3] = (byte)((v >> 24) & 0xFF);
                            }
                            System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                        }
                    }
                    finally { bmp.UnlockBits(data); }
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch { }
        }
    }
}
