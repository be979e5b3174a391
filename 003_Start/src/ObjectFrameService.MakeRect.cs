/*
 * Builds a rectangle on a drawing layer through late-bound dynamic calls, then styles its corners,
 * fill and outline from FrameOptions. Each styling step tries a chain of alternative calls, moving
 * to the next only when one throws, and swallows every failure so a shape is still returned.
 */
using System.Drawing;

namespace Start
{
    /// <summary>
    /// Infrastructure Service
    /// Pure object frame functions with NO UI dependencies.
    /// </summary>
    public static partial class ObjectFrameService
    {
        /// <summary>
        /// Create a rectangle frame on a layer with color + size + corner options.
        /// </summary>
        private static dynamic MakeRect(dynamic app, dynamic layer,
            double l, double b, double r, double t,
            dynamic corner, double radius,
            Color outline, Color fill, FrameOptions o)
        {
            // Arguments are left and bottom plus width r - l and height t - b, so l=10, r=50 gives
            // width 40; the same radius goes to all four corners.
            dynamic rect = layer.CreateRectangle2(l, b, r - l, t - b,
                radius, radius, radius, radius);

            // Rounded corners
            if (radius > 0.0001)
            {
                try
                {
                    dynamic cp = rect.Rectangle;
                    cp.CornerType = corner;
                }
                catch { }
            }

            // Fill color
            if (o.NoFill)
            {
                try { rect.Fill.ApplyNoFill(); } catch { }
            }
            else if (o.FillIsCmyk)
            {
                // CMYK values are applied directly, without an RGB->CMYK conversion.
                try
                {
                    rect.Fill.ApplyUniformFill(app.CreateCMYKColor(o.FillC, o.FillM, o.FillY, o.FillK));
                }
                catch
                {
                    // If building a CMYK color throws, CMYK is assigned in place, and as a last
                    // resort the RGB fill color is used.
                    try { rect.Fill.UniformColor.CMYKAssign(o.FillC, o.FillM, o.FillY, o.FillK); } catch
                    {
                        try { rect.Fill.UniformColor.RGBAssign(fill.R, fill.G, fill.B); } catch { }
                    }
                }
            }
            else
            {
                // Tries in-place RGB assignment first, then applying a freshly created RGB uniform
                // fill.
                try { rect.Fill.UniformColor.RGBAssign(fill.R, fill.G, fill.B); } catch
                {
                    try { rect.Fill.ApplyUniformFill(app.CreateRGBColor(fill.R, fill.G, fill.B)); } catch { }
                }
            }

            // Outline color
            if (o.NoOutline)
            {
                try { rect.Outline.SetNoOutline(); } catch { }
            }
            else
            {
                // The outline color object is created once, before any attempt, from either the
                // CMYK options or the outline color's RGB.
                dynamic outlineColor = o.OutlineIsCmyk
                    ? app.CreateCMYKColor(o.OutlineC, o.OutlineM, o.OutlineY, o.OutlineK)
                    : app.CreateRGBColor(outline.R, outline.G, outline.B);

                // Later fallbacks run only when every earlier attempt threw.
                bool outlineOk = false;
                try { rect.Outline.Color = outlineColor; outlineOk = true; } catch { }
                if (!outlineOk)
                {
                    try { rect.Outline.Color.CopyAssign(outlineColor); outlineOk = true; } catch { }
                }
                if (!outlineOk)
                {
                    try
                    {
                        // The final attempt assigns components in place, chosen by the same
                        // OutlineIsCmyk flag.
                        if (o.OutlineIsCmyk)
                            rect.Outline.Color.CMYKAssign(o.OutlineC, o.OutlineM, o.OutlineY, o.OutlineK);
                        else
                            rect.Outline.Color.RGBAssign(outline.R, outline.G, outline.B);
                    }
                    catch { }
                }
            }

            // Returned even when any styling step failed.
            return rect;
        }
    }
}
