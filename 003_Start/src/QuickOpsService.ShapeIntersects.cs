using System.Drawing;
using System.Linq;
using System.Windows;
using SkiaSharp; 

namespace Start
{
    public partial class QuickOpsService
    {
        private bool ShapeIntersects(dynamic a, dynamic b, dynamic dcA, dynamic dcB, double ax, double ay, double bx, double by)
        {
            // Try sub-path aware hit-test when available.
            if (dcA != null && dcB != null)
            {
                // Fast path: direct intersection test when available
                try { if ((bool)dcA.IntersectsWith(dcB)) return true; } catch { }

                // Point-in-path checks in both directions
                try { if ((bool)dcA.IsPointInside(bx, by)) return true; } catch { }
                try { if ((bool)dcB.IsPointInside(ax, ay)) return true; } catch { }
                try { if (PointInAnySubPath(dcA, bx, by) || PointInAnySubPath(dcB, ax, ay)) return true; } catch { }
                // A miss here is final; with both hit-test objects present, the Intersect fallback
                // is never tried.
                return false;
            }

            // Fallback: intersect the shapes and check for a non-empty result
            try
            {
                var inter = a.Intersect(b);
                // Zero width or height, as when shapes only touch, counts as no overlap.
                bool notEmpty = inter != null && inter.SizeWidth > 0 && inter.SizeHeight > 0;
                // Size is read first; a failing Delete leaves the result unchanged.
                try { inter.Delete(); } catch { }
                return notEmpty;
            }
            catch
            {
                return false;
            }
        }
    }
}
