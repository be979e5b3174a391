/*
 * Helpers compute bounding boxes for a nest layout and for the shapes on a document's active page,
 * parse a six-digit hex colour, and write diagnostic log lines. TryGetResultBounds sizes each
 * sheet block with BlockW and BlockH, places the blocks through NestOutput.SheetOffset, and widens
 * the box to cover legend text when that option is on. TryGetPageBounds reads each shape's box
 * through BBoxOf, skips shapes it cannot read, and converts the rest from millimetres. Every
 * helper catches its own exceptions and returns false, zeros or "?" instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Corel.Interop.VGCore;
using CorelApp = Corel.Interop.VGCore.Application;
using CorelShape = Corel.Interop.VGCore.Shape;

namespace Start
{
    internal sealed partial class NestService
    {
        /// <summary>
        /// v2 sonucundan bbox.
        /// </summary>
        private static bool TryGetResultBounds(NestResult result,
                                                        NestOutputOptions output,
                                                        int rotate,
                                                        out double minX, out double minY,
                                                        out double maxX, out double maxY)
        {
            // The extremes start inverted, so a box that nothing widens fails the final check and
            // the method returns false.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            if (result == null || result.Sheet == null) return false;

            double w = BlockW(result, rotate);
            double h = BlockH(result, rotate);
            if (w <= 0 || h <= 0) return false;

            // A SheetCount of zero or less is still treated as one sheet block.
            int sc = Math.Max(1, result.SheetCount);
            for (int i = 0; i < sc; i++)
            {
                double ox, oy;
                NestOutput.SheetOffset(output, i, w, h, out ox, out oy);
                minX = Math.Min(minX, ox);
                minY = Math.Min(minY, oy);
                maxX = Math.Max(maxX, ox + w);
                maxY = Math.Max(maxY, oy + h);
                if (output != null && output.Legend)
                {
                    // The font size is floored at 4 and converted from points to millimetres. For
                    // example, 12 pt gives 4.233 mm, a line height of 8.02, and a legend block
                    // 13.53 high above the sheet.
                    double fs = Math.Max(4.0, output.LegendFontSize);
                    double mm = fs * 25.4 / 72.0;
                    double lh = mm * 0.95 + 4.0;
                    double blockH2 = lh + mm * 1.3;
                    // The legend sits below the block's origin, so only minY grows downward. maxX
                    // grows to at least 28 font heights so the legend width fits even on narrow
                    // sheets.
                    minY = Math.Min(minY, oy - blockH2);
                    maxX = Math.Max(maxX, ox + Math.Max(w, mm * 28.0));
                }
            }
            // The result is true only if at least one sheet block produced a box with positive
            // width and height.
            return maxX > minX && maxY > minY;
        }

        /// <summary>
        /// Doc aktif sayfadaki şekillerin bbox'larını toplayıp ortak bbox döndürür.
        /// </summary>
        private static bool TryGetPageBounds(
            dynamic doc,
            out double minX, out double minY,
            out double maxX, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            try
            {
                dynamic page = doc.ActivePage;
                dynamic shapes = page.Shapes;
                int n = (int)shapes.Count;
                // The shape collection is 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= n; i++)
                {
                    double[] b;
                    try
                    {
                        dynamic s = shapes[i];
                        b = BBoxOf(s);
                    }
                    catch { continue; }
                    if (b == null) continue;
                    // BBoxOf returns all zeros when reading fails, so shapes with zero width and
                    // height are skipped rather than pulling the box toward the origin.
                    if (Math.Abs(b[2]) < 1e-9 && Math.Abs(b[3]) < 1e-9) continue;
                    double x1, y1, x2, y2;
                    try
                    {
                        x1 = doc.FromUnits(b[0], Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                        y1 = doc.FromUnits(b[1], Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                        x2 = doc.FromUnits(b[0] + b[2], Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                        y2 = doc.FromUnits(b[1] + b[3], Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                    }
                    catch { continue; }
                    // Converted corners can come out reversed, so they are swapped to keep x1 ≤ x2
                    // and y1 ≤ y2.
                    if (x1 > x2) { var t = x1; x1 = x2; x2 = t; }
                    if (y1 > y2) { var t = y1; y1 = y2; y2 = t; }
                    minX = Math.Min(minX, x1);
                    minY = Math.Min(minY, y1);
                    maxX = Math.Max(maxX, x2);
                    maxY = Math.Max(maxY, y2);
                }
            }
            catch { }
            return maxX > minX && maxY > minY;
        }

        // ── RENK PARSE ────────────────────────────────────────────────────────────
        private static bool TryParseHexColor(string text, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (string.IsNullOrEmpty(text)) return false;
            // Surrounding spaces and any leading '#' characters are dropped. For example,
            // "#FF8000" gives r=255, g=128, b=0.
            string t = text.Trim().TrimStart('#');
            // Only exactly six hex digits are accepted. Three-digit or alpha forms return false
            // with all channels left at zero.
            if (t.Length != 6) return false;
            try
            {
                r = Convert.ToByte(t.Substring(0, 2), 16);
                g = Convert.ToByte(t.Substring(2, 2), 16);
                b = Convert.ToByte(t.Substring(4, 2), 16);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shape'in bbox'u: {x, y, genişlik, yükseklik}. Hata olursa sıfırlar döner.
        /// </summary>
        private static double[] BBoxOf(object shape)
        {
            double x = 0, y = 0, w = 0, h = 0;
            try
            {
                ((CorelShape)shape).GetBoundingBox(out x, out y, out w, out h, false);
            }
            catch { }
            // The array is always {x, y, width, height}. It holds zeros when the cast or the call
            // fails.
            return new[] { x, y, w, h };
        }

        /// <summary>
        /// Dosyaya log yaz (TEMP%/ecns_apply.log).
        /// </summary>
        private static void ALog(string s)
        {
            try
            {
                // Each call appends a time-stamped line to a file in the temp folder. Any IO error
                // is ignored so that logging never interrupts the operation.
                string p = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ecns_apply.log");
                System.IO.File.AppendAllText(p,
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\r\n");
            }
            catch { }
        }

        /// <summary>Log için shape Type integer'ı (dynamic Type Convert).</summary>
        private static string ShapeTypeOf(object s)
        {
            try { return ((int)((dynamic)s).Type).ToString(); } catch { return "?"; }
        }

        /// <summary>Log için aktif sayfanın layer sayısı.</summary>
        private static string DocLayers(object doc)
        {
            try { return ((int)((dynamic)doc).ActivePage.Layers.Count).ToString(); }
            catch { return "?"; }
        }

        /// <summary>Döndürmeye göre blok genişliği.</summary>
        private static double BlockW(NestResult r, int rotate)
        {
            // Only 90 and 270 swap the dimensions. For example, a 1000×500 sheet at rotate 90
            // gives a block width of 500. Any other angle, including 180 or -90, keeps the sheet's
            // own width.
            switch (rotate)
            {
                case 90:
                case 270:
                    return r.Sheet.Height;
            }
            return r.Sheet.Width;
        }

        /// <summary>Döndürmeye göre blok yüksekliği.</summary>
        private static double BlockH(NestResult r, int rotate)
        {
            switch (rotate)
            {
                case 90:
                case 270:
                    return r.Sheet.Width;
            }
            return r.Sheet.Height;
        }
    }
}
