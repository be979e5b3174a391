/*
 * Finds a shape's left, bottom, right and top edges through late-bound calls: first from
 * GetBoundingBox as an origin plus width and height, otherwise from a centre position and size. If
 * both attempts throw, all four edges stay zero.
 */
#nullable disable

using System.Windows;
using TextBox = System.Windows.Controls.TextBox;

namespace Start;

public partial class ControlUI : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
{
    private static void GetBBox(dynamic sh, out double l, out double b, out double r, out double t)
    {
        l = b = r = t = 0;
        try
        {
            double x=0, y=0, w=0, h=0;
            sh.GetBoundingBox(out x, out y, out w, out h);
            l = x; b = y; r = x + w; t = y + h;
        }
        catch
        {
            try
            {
                double cx = (double)sh.PositionX;
                double cy = (double)sh.PositionY;
                double w = (double)sh.SizeWidth;
                double h = (double)sh.SizeHeight;
                // The fallback treats the position as the centre. For example, centre (10, 4) with
                // size 6 by 2 gives l=7, b=3, r=13, t=5.
                l = cx - w / 2.0;
                b = cy - h / 2.0;
                r = cx + w / 2.0;
                t = cy + h / 2.0;
            }
            catch { /* swallow */ }
        }
    }
}
