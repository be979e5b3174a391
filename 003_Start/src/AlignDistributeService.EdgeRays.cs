/*
 * Finds where a shape's outline crosses the vertical line through a reference box's centre X, and
 * keeps the nearest crossing beyond that box. ActualEdgeY turns each segment of every subpath into
 * points with SampleSegment, then tests each consecutive pair against the line with RayV; RayH
 * does the same against a horizontal line.
 */
using Corel.Interop.VGCore;

namespace Start
{
    public partial class AlignDistributeService
    {
        #region Helpers

        private double RayV(double[] p1, double[] p2, double x0)
        {
            double x1 = p1[0], y1 = p1[1], x2 = p2[0], y2 = p2[1];
            // A crossing counts once: an end exactly on x0 counts on the greater side only, and a
            // vertical segment gives NaN; this also keeps x2 - x1 from being zero below.
            if ((x1 <= x0) == (x2 <= x0))
                return double.NaN;
            // t is the fraction along the segment at which x reaches x0; for example, x1=0, x2=4
            // and x0=1 give t=0.25, so the result lies a quarter of the way from y1 to y2.
            double t = (x0 - x1) / (x2 - x1);
            return y1 + t * (y2 - y1);
        }

        private double RayH(double[] p1, double[] p2, double y0)
        {
            double x1 = p1[0], y1 = p1[1], x2 = p2[0], y2 = p2[1];
            // The same half-open rule as RayV, applied to y, which also keeps y2 - y1 from being
            // zero.
            if ((y1 <= y0) == (y2 <= y0))
                return double.NaN;
            double t = (y0 - y1) / (y2 - y1);
            return x1 + t * (x2 - x1);
        }

        private double ActualEdgeY(dynamic shape, Box bs, int dir)
        {
            try
            {
                Box sv = new Box((Shape)shape);
                // If the shape's horizontal extent misses the box's centre X, the scan line cannot
                // cross it.
                if (sv.R < bs.Cx || sv.L > bs.Cx) return double.NaN;

                dynamic curve = shape.Curve;
                if (curve == null) return double.NaN;

                // Starting at the infinity on the search side lets any valid crossing replace it,
                // so a value left at infinity means no hit.
                double hit = dir > 0 ? double.PositiveInfinity : double.NegativeInfinity;
                double scanX = bs.Cx;

                dynamic subpaths = curve.Subpaths;
                for (int pIdx = 1; pIdx <= subpaths.Count; pIdx++)
                {
                    var subpath = subpaths[pIdx];
                    dynamic segments = subpath.Segments;
                    for (int sIdx = 1; sIdx <= segments.Count; sIdx++)
                    {
                        dynamic pts = SampleSegment(segments[sIdx]);
                        for (int j = 0; j + 1 < pts.Count; j++)
                        {
                            double candidate = RayV(pts[j], pts[j + 1], scanX);
                            if (!double.IsNaN(candidate))
                            {
                                // With dir > 0 the smallest crossing greater than bs.B is kept;
                                // with dir < 0 the largest crossing less than bs.T is kept.
                                if (dir > 0 && candidate > bs.B && candidate < hit)
                                    hit = candidate;
                                if (dir < 0 && candidate < bs.T && candidate > hit)
                                    hit = candidate;
                            }
                        }
                    }
                }
                return double.IsInfinity(hit) ? double.NaN : hit;
            }
            catch { return double.NaN; }
        }
        #endregion
    }
}
