/*
 * Copies a bitmap shape's pixels into a managed ARGB array by walking the image's tiles and
 * placing each tile's bytes at its offset. The array can then be written out as a PNG through
 * PixelDiag.
 */
using System;

namespace Start
{
    /// <summary>位图对象的像素：ARGB，顶行在前。</summary>
    internal sealed class BitmapPixels
    {
        public int[] Pixels;
        public int Width, Height;
        public bool HasAlpha;

        /// <summary>从位图对象的 Bitmap.Image 逐个 Tile 读出像素（每像素 B、G、R[、A] 字节）。</summary>
        public static BitmapPixels FromShape(object shape)
        {
            dynamic img = ((dynamic)shape).Bitmap.Image;
            int w = (int)img.Width, h = (int)img.Height;
            if (w <= 0 || h <= 0) throw new Exception("位图尺寸无效。");
            var px = new BitmapPixels { Width = w, Height = h, Pixels = new int[w * h] };
            dynamic tiles = img.Tiles;
            for (int t = 1; t <= (int)tiles.Count; t++)
            {
                dynamic tile = tiles.Item(t);
                int tl = (int)tile.Left, tt = (int)tile.Top, tw = (int)tile.Width, th = (int)tile.Height;
                int bpl = (int)tile.BytesPerLine, bpp = (int)tile.BytesPerPixel;
                byte[] data = (byte[])tile.PixelData;
                for (int row = 0; row < th; row++)
                {
                    int y = tt + row;
                    if (y < 0 || y >= h) continue;
                    for (int col = 0; col < tw; col++)
                    {
                        int x = tl + col, p = row * bpl + col * bpp;
                        // Pixels outside the image, or past the end of the tile's data, are
                        // skipped and stay 0.
                        if (x < 0 || x >= w || p + bpp > data.Length) continue;
                        int a = bpp >= 4 ? data[p + 3] : 255;
                        // With fewer than 3 bytes per pixel, the first byte is used as grey for R,
                        // G and B, and alpha is 255 unless there are at least 4 bytes. For
                        // example, a 1-byte value of 0x80 becomes 0xFF808080.
                        int r = bpp >= 3 ? data[p + 2] : data[p], g = bpp >= 3 ? data[p + 1] : data[p], b = data[p];
                        // HasAlpha becomes true as soon as any pixel is below full opacity.
                        if (a < 255) px.HasAlpha = true;
                        px.Pixels[y * w + x] = (a << 24) | (r << 16) | (g << 8) | b;
                    }
                }
            }
            return px;
        }

        /// <summary>存为 PNG；keepAlpha 为 false 时按不透明写出。</summary>
        public void SavePng(string path, bool keepAlpha)
        {
            // ORing in 0xFF000000 forces alpha to 255 and leaves RGB unchanged; the stored Pixels
            // array itself is not modified.
            var pixels = keepAlpha ? Pixels : Array.ConvertAll(Pixels, p => p | unchecked((int)0xFF000000));
            PixelDiag.SavePng(path, Width, Height, pixels);
        }
    }
}
