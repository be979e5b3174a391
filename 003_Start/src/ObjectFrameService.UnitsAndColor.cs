/*
 * Late-bound helpers convert lengths to active-document units and build host color objects, trying
 * CMYK when requested and otherwise falling back to RGB.
 */
using System.Windows;
using SkiaSharp;

namespace Start
{
    public static partial class ObjectFrameService
    {
        private static double ToDoc(dynamic app, double mm) => (double)app.ActiveDocument.ToUnits(mm, 3);
        private static object Rgb(dynamic app, System.Drawing.Color c) => app.CreateRGBColor(c.R, c.G, c.B);

        private static object MakeColor(dynamic app, System.Drawing.Color c, bool isCmyk, double cc, double mm, double yy, double kk)
        {
            // Any exception from CMYK creation is swallowed, so the RGB values of c are used
            // instead.
            if (isCmyk) { try { return app.CreateCMYKColor(cc, mm, yy, kk); } catch { } }
            return Rgb(app, c);
        }
    }
}
