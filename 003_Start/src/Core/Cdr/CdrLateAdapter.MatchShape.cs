/*
 * Checks whether a shape meets a set of match criteria by running each enabled test in turn (type,
 * fill, outline, size) and rejecting at the first mismatch, so a shape passes only when every
 * enabled test passes.
 */
using System;

namespace Start.Core.Cdr
{
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        private bool MatchShape(dynamic sh, CdrMatchCriteria c)
        {
            // Any exception while reading shape properties makes the shape a non-match instead of
            // propagating.
            try
            {
                if (c.MatchType)
                {
                    if ((int)sh.Type != c.ShapeType) return false;
                }

                if (c.MatchFillColor)
                {
                    dynamic fill = GetFillInfo(sh);
                    // When MatchNoFill is set, FillColor is ignored; otherwise only uniform fills
                    // can match.
                    if (c.MatchNoFill)
                    {
                        if (fill.Kind != CdrFillKind.None) return false;
                    }
                    else
                    {
                        if (fill.Kind != CdrFillKind.Uniform) return false;
                        if (!SameColor(fill.Color, c.FillColor)) return false;
                    }
                }

                if (c.MatchOutlineColor)
                {
                    dynamic ol = GetOutlineInfo(sh);
                    if (c.MatchNoOutline)
                    {
                        if (ol.HasOutline) return false;
                    }
                    else
                    {
                        if (!ol.HasOutline) return false;
                        if (!SameColor(ol.Color, c.OutlineColor)) return false;
                    }
                }

                // MatchWidth also turns on the height check.
                if (c.MatchWidth)
                {
                    double w = (double)sh.SizeWidth;
                    double h = (double)sh.SizeHeight;
                    // Each size must lie within 0.001 of its target, e.g. 10.0005 matches 10 but
                    // 10.002 does not.
                    if (Math.Abs(w - c.Width) > 0.001) return false;
                    if (Math.Abs(h - c.Height) > 0.001) return false;
                }

                return true;
            }
            catch { return false; }
        }
    }
}
