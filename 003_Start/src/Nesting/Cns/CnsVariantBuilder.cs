/*
 * Precomputes each part's form at every allowed angle: the shape rotated and moved so its bounding
 * box starts at the origin, a convex hull of its first contour, and a copy inflated by half the
 * gap. Sizes are kept with and without inflation, along with the offset removed by the move. The
 * result is indexed [part][angle], with one column per angle from Angles.
 */
using Clipper2Lib;

namespace Start.Nesting.Cns
{
    internal static class CnsVariantBuilder
    {
        public static CnsVariant[][] Build(CnsProblem problem, CnsSettings settings, double gapMm)
        {
            var angles = settings.Angles();
            var result = new CnsVariant[problem.Parts.Count][];
            // Keys start at 1 and run across all parts and angles, e.g. 3 parts × 2 angles give
            // keys 1 to 6.
            int nextKey = 1;
            for (int p = 0; p < problem.Parts.Count; p++)
            {
                var part = problem.Parts[p];
                result[p] = new CnsVariant[angles.Count];
                for (int a = 0; a < angles.Count; a++)
                {
                    var rot = CnsGeom.Rotate(part.Shape, angles[a]);
                    var rect = CnsGeom.Bounds(rot);
                    // MinX and MinY below keep the offset removed here.
                    var loc = CnsGeom.Translate(rot, -rect.left, -rect.top);
                    var c = new Paths64();
                    c.Add(loc.Count > 0 ? loc[0] : new Path64());
                    // Only the first contour feeds the hull; one with fewer than 3 points gives an
                    // empty hull.
                    var hull = c.Count > 0 && c[0].Count >= 3 ? CnsGeom.ConvexHull(c[0]) : new Path64();
                    // 四周膨胀 gap/2，使 NFP 天然包含零件间距
                    double half = gapMm * 0.5;
                    var infl = CnsGeom.Inflate(loc, half);
                    var irect = CnsGeom.Bounds(infl);
                    result[p][a] = new CnsVariant
                    {
                        Part = part,
                        Angle = angles[a],
                        Local = loc,
                        Hull = hull,
                        Inflated = infl,
                        BoundsW = rect.right - rect.left,
                        BoundsH = rect.bottom - rect.top,
                        InflatedW = irect.right - irect.left,
                        InflatedH = irect.bottom - irect.top,
                        MinX = rect.left,
                        MinY = rect.top,
                        AreaMm2 = part.AreaMm2,
                        Key = nextKey++
                    };
                }
            }
            return result;
        }
    }
}
