/*
 * Stateless planar geometry helpers for the nesting models: shoelace area and winding, even-odd
 * point-in-ring tests, Douglas-Peucker simplification with a vertex-cap fallback, grouping of
 * rings into outer/hole sets, Clipper2 unions on integer coordinates, a monotone-chain convex
 * hull, and rotation of points and part bounds. LimitVertices drives Simplify, which uses Rdp and
 * Perpendicular. Classify ranks rings by their cached Area and tests containment with PointInRing,
 * so the rings it receives must have had RecalcBounds called. Union and ConvexHull build their
 * output rings with RecalcBounds already applied.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Clipper2Lib;

namespace Start
{
    internal static class NestGeometry
    {
        /// <summary>
        /// Converts double coordinates to Clipper2 integers and back, keeping three decimal places;
        /// for example, 12.3456 becomes 12346 and returns as 12.346.
        /// </summary>
        public const double Scale = 1000.0;

        /// <summary>
        /// Shoelace formula: positive for counter-clockwise order in a y-up frame and negative for
        /// clockwise. The unit square (0,0),(1,0),(1,1),(0,1) sums to 0+1+1+0 = 2 and gives 1.
        /// Fewer than 3 points give 0.
        /// </summary>
        public static double SignedArea(List<NestPoint> pts)
        {
            if (pts == null || pts.Count < 3) return 0.0;
            double a = 0.0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                NestPoint p0 = pts[i];
                // The modulo joins the last vertex back to the first, so the ring is closed
                // without storing a repeated vertex.
                NestPoint p1 = pts[(i + 1) % n];
                a += p0.X * p1.Y - p1.X * p0.Y;
            }
            return a * 0.5;
        }

        public static double Distance(NestPoint a, NestPoint b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Even-odd ray cast toward +x: each edge crossing to the right of the point flips the
        /// result, and points lying exactly on an edge can land either way.
        /// </summary>
        public static bool PointInRing(double x, double y, List<NestPoint> ring)
        {
            if (ring == null || ring.Count < 3) return false;
            bool inside = false;
            int n = ring.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                NestPoint a = ring[i], b = ring[j];
                // Comparing both ends with a strict > counts a vertex lying exactly at y for only
                // one of its two edges. It also skips horizontal edges, so the division below
                // never has a zero denominator.
                if ((a.Y > y) != (b.Y > y))
                {
                    // X coordinate where this edge crosses the horizontal line through the query
                    // point.
                    double atY = (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X;
                    if (x < atY) inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// The corners run counter-clockwise in a y-up frame, with the minimum corner at the
        /// origin. Bounds and area are computed before returning.
        /// </summary>
        public static NestRing MakeBox(double width, double height)
        {
            NestRing r = new NestRing();
            r.Points.Add(new NestPoint(0.0, 0.0));
            r.Points.Add(new NestPoint(width, 0.0));
            r.Points.Add(new NestPoint(width, height));
            r.Points.Add(new NestPoint(0.0, height));
            r.RecalcBounds();
            return r;
        }

        /// <summary>
        /// Reverses the list in place when its winding differs from the one requested. Rings with
        /// near-zero area are left alone because their orientation has no meaning.
        /// </summary>
        public static void EnsureWinding(List<NestPoint> pts, bool counterClockwise)
        {
            if (pts == null || pts.Count < 3) return;
            double area = SignedArea(pts);
            if (Math.Abs(area) < 1e-9) return;
            bool isCCW = area > 0.0;
            if (isCCW != counterClockwise) pts.Reverse();
        }

        /// <summary>
        /// Douglas-Peucker on a closed ring.
        /// </summary>
        public static NestRing Simplify(NestRing ring, double tolerance)
        {
            // Every early exit returns the same instance passed in, not a copy. Rings with fewer
            // than 4 points are not simplified.
            if (ring == null || ring.Points.Count < 4 || tolerance <= 0.0) return ring;
            List<NestPoint> pts = new List<NestPoint>(ring.Points);
            // Drops a closing vertex that duplicates the first one, so the two anchors below
            // cannot coincide.
            if (pts.Count > 1 && Distance(pts[0], pts[pts.Count - 1]) < 1e-6)
                pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return ring;

            // The two farthest-apart vertices, found by an O(n²) pair search, split the closed
            // ring into two open chains for Rdp.
            int anchorA = 0, anchorB = 0;
            double maxD = -1.0;
            for (int i = 0; i < pts.Count; i++)
                for (int j = i + 1; j < pts.Count; j++)
                {
                    double d = Distance(pts[i], pts[j]);
                    if (d > maxD) { maxD = d; anchorA = i; anchorB = j; }
                }
            // A ring whose widest span is within twice the tolerance is returned unchanged rather
            // than collapsed.
            if (maxD <= tolerance * 2.0) return ring;

            bool[] keep = new bool[pts.Count];
            keep[anchorA] = true;
            keep[anchorB] = true;
            // The second call runs from anchorB forward past the end of the list and back to
            // anchorA, covering the wrap-around chain.
            Rdp(pts, anchorA, anchorB, tolerance, keep);
            Rdp(pts, anchorB, anchorA, tolerance, keep);

            List<NestPoint> outPts = new List<NestPoint>();
            for (int i = 0; i < pts.Count; i++)
                if (keep[i]) outPts.Add(pts[i]);
            if (outPts.Count < 3) return ring;

            NestRing outRing = new NestRing();
            outRing.Points = outPts;
            outRing.RecalcBounds();
            // Rejects a result that loses more than 45% of the area; for example, an original area
            // of 100 simplified to 50 returns the original ring.
            if (outRing.Area < ring.Area * 0.55) return ring;
            return outRing;
        }

        /// <summary>
        /// Indices may run past the list end and are mapped back with modulo. When last &lt; first
        /// it is unwrapped: with 10 points, first 7 and last 2 becomes last 12, and the loop
        /// inspects 8, 9, 0 and 1.
        /// </summary>
        private static void Rdp(List<NestPoint> pts, int first, int last, double tolerance, bool[] keep)
        {
            if (last < first) last += pts.Count;
            if (last - first < 2) return;
            double maxD = -1.0;
            int index = -1;
            NestPoint a = pts[first % pts.Count];
            NestPoint b = pts[last % pts.Count];
            for (int i = first + 1; i < last; i++)
            {
                double d = Perpendicular(pts[i % pts.Count], a, b);
                if (d > maxD) { maxD = d; index = i; }
            }
            // Keeps the farthest interior point only when it exceeds the tolerance, then recurses
            // on both halves split at that point.
            if (maxD > tolerance && index >= 0)
            {
                keep[index % pts.Count] = true;
                Rdp(pts, first, index, tolerance, keep);
                Rdp(pts, index, last, tolerance, keep);
            }
        }

        /// <summary>
        /// Distance from p to segment ab: t is the projection parameter, values outside 0..1 clamp
        /// to the nearer endpoint, and a zero-length segment falls back to point distance.
        /// </summary>
        private static double Perpendicular(NestPoint p, NestPoint a, NestPoint b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-12) return Distance(p, a);
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0.0) return Distance(p, a);
            if (t > 1.0) return Distance(p, b);
            double x = a.X + t * dx, y = a.Y + t * dy;
            return Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
        }

        /// <summary>
        /// Ensures worker geometry never exceeds the requested per-ring vertex cap.
        /// First tries stronger Douglas-Peucker, then falls back to deterministic index
        /// decimation.
        /// </summary>
        public static NestRing LimitVertices(NestRing ring, int maxPoints, double startTolerance = 0.15)
        {
            // Caps below 8 are not enforced; the ring is returned unchanged.
            if (ring == null || ring.Points.Count <= maxPoints || maxPoints < 8) return ring;

            double tolerance = startTolerance;
            NestRing simplified = ring;
            // Each pass restarts from the original ring with a doubled tolerance (0.15, 0.3, 0.6 …
            // 19.2 with the default). Simplify can return the original when too much area is lost,
            // so a pass may not reduce the count.
            for (int pass = 0; pass < 8 && simplified.Points.Count > maxPoints; pass++)
            {
                simplified = Simplify(ring, tolerance);
                tolerance *= 2.0;
            }
            if (simplified.Points.Count <= maxPoints) return simplified;

            List<NestPoint> pts = ring.Points;
            NestRing decimated = new NestRing();
            decimated.Points.Capacity = maxPoints;
            // Samples evenly by index. For 100 points and a cap of 40, step is 2.5, and
            // Math.Round's round-half-to-even picks 0, 2, 5, 8, 10 and so on.
            double step = pts.Count / (double)maxPoints;
            for (int i = 0; i < maxPoints; i++)
            {
                int src = (int)Math.Round(i * step);
                // Clamp for the last index in case rounding reaches the list count.
                if (src >= pts.Count) src = pts.Count - 1;
                decimated.Points.Add(pts[src]);
            }
            decimated.RecalcBounds();
            if (decimated.Points.Count < 3) return ring;
            return decimated;
        }

        /// <summary>
        /// Sorts rings by descending area. A ring's parent is the smallest strictly larger ring
        /// that contains its vertex average, which is not the area centroid. Depth counts
        /// ancestors. Even-depth rings become outers with their odd-depth children as holes, so an
        /// island inside a hole forms its own group at depth 2.
        /// </summary>
        public static List<NestRingGroup> Classify(List<NestRing> rings)
        {
            List<NestRingGroup> groups = new List<NestRingGroup>();
            if (rings == null || rings.Count == 0) return groups;

            List<NestRing> sorted = new List<NestRing>(rings);
            sorted.Sort(delegate(NestRing x, NestRing y) { return y.Area.CompareTo(x.Area); });
            int n = sorted.Count;
            int[] parent = new int[n];
            int[] depth = new int[n];
            for (int i = 0; i < n; i++) parent[i] = -1;
            for (int i = 0; i < n; i++)
            {
                NestRing r = sorted[i];
                // Marker -2 excludes rings with fewer than 3 points from every group.
                if (r.Points == null || r.Points.Count < 3) { parent[i] = -2; continue; }
                double cx = 0.0, cy = 0.0;
                for (int k = 0; k < r.Points.Count; k++) { cx += r.Points[k].X; cy += r.Points[k].Y; }
                cx /= r.Points.Count; cy /= r.Points.Count;
                int best = -1;
                for (int j = 0; j < i; j++)
                {
                    // The 1.000001 factor keeps equal-area duplicates from parenting each other.
                    if (sorted[j].Area <= r.Area * 1.000001) continue;
                    if (!PointInRing(cx, cy, sorted[j].Points)) continue;
                    if (best < 0 || sorted[j].Area < sorted[best].Area) best = j;
                }
                parent[i] = best;
            }
            for (int i = 0; i < n; i++)
            {
                if (parent[i] == -2) { depth[i] = -1; continue; }
                int d = 0, cur = i;
                // A parent always has a lower sorted index, so the chain ends; the walk is also
                // bounded at 32 levels.
                while (parent[cur] >= 0 && d < 32) { cur = parent[cur]; d++; }
                depth[i] = d;
            }
            for (int i = 0; i < n; i++)
            {
                if (depth[i] < 0 || (depth[i] % 2) != 0) continue;
                NestRingGroup g = new NestRingGroup();
                g.Outer = sorted[i];
                for (int h = 0; h < n; h++)
                    if (parent[h] == i && depth[h] == depth[i] + 1) g.Holes.Add(sorted[h]);
                groups.Add(g);
            }
            return groups;
        }

        /// <summary>
        /// Returns outer and hole contours from the union as one flat list, so ownership is lost.
        /// Pass the result through Classify to regroup it.
        /// </summary>
        public static List<NestRing> Union(List<NestRing> rings)
        {
            List<NestRing> result = new List<NestRing>();
            if (rings == null || rings.Count == 0) return result;
            Paths64 subject = new Paths64();
            for (int i = 0; i < rings.Count; i++)
            {
                NestRing r = rings[i];
                if (r == null || r.Points.Count < 3) continue;
                Path64 p = new Path64(r.Points.Count);
                for (int j = 0; j < r.Points.Count; j++)
                {
                    // Rounds to the nearest integer at Scale, so vertices closer than 0.001 can
                    // merge.
                    p.Add(new Point64(
                        (long)Math.Round(r.Points[j].X * Scale),
                        (long)Math.Round(r.Points[j].Y * Scale)));
                }
                subject.Add(p);
            }
            // 單環也必須經由 Clipper2 union 收斂成同一條可 trace 的輪廓。
            if (subject.Count == 0) return result;
            Clipper64 clipper = new Clipper64();
            clipper.AddSubject(subject);
            Paths64 union = new Paths64();
            // NonZero merges overlapping rings wound the same way; a ring wound the other way inside
            // another cuts a hole. A failed Execute returns an empty list.
            if (!clipper.Execute(ClipType.Union, FillRule.NonZero, union)) return result;
            for (int i = 0; i < union.Count; i++)
            {
                Path64 p = union[i];
                if (p.Count < 3) continue;
                NestRing ring = new NestRing();
                ring.Points.Capacity = p.Count;
                for (int j = 0; j < p.Count; j++)
                    ring.Points.Add(new NestPoint(p[j].X / Scale, p[j].Y / Scale));
                ring.RecalcBounds();
                // Drops sliver rings under 0.01 square units that remain after integer rounding.
                if (ring.Area < 0.01) continue;
                result.Add(ring);
            }
            return result;
        }

        /// <summary>
        /// Andrew's monotone chain over every vertex of every ring. The points are sorted by x and
        /// then y, and the forward and backward passes build the two halves of the hull.
        /// </summary>
        public static NestRing ConvexHull(List<NestRing> rings)
        {
            List<NestPoint> pts = new List<NestPoint>();
            for (int i = 0; i < rings.Count; i++)
                if (rings[i] != null) pts.AddRange(rings[i].Points);
            if (pts.Count < 3) return null;
            pts.Sort(delegate(NestPoint a, NestPoint b)
            {
                return a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
            });
            List<NestPoint> hull = new List<NestPoint>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                for (int i = 0; i < pts.Count; i++)
                {
                    NestPoint p = pts[pass == 0 ? i : pts.Count - 1 - i];
                    while (hull.Count >= start + 2)
                    {
                        NestPoint a = hull[hull.Count - 2];
                        NestPoint b = hull[hull.Count - 1];
                        double cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
                        // Pops only on a strict left turn, so collinear points are kept and the
                        // hull comes out clockwise in a y-up frame.
                        if (cross <= 0.0) break;
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                // The last point of each pass is the first point of the next pass, so it is
                // removed to avoid duplicates.
                hull.RemoveAt(hull.Count - 1);
            }
            if (hull.Count < 3) return null;
            NestRing r = new NestRing();
            r.Points = hull;
            r.RecalcBounds();
            return r;
        }

        /// <summary>
        /// Angle is in degrees, counter-clockwise in a y-up frame, about the origin; (1,0) at 90°
        /// gives about (0,1). A new point is returned even for a zero angle.
        /// </summary>
        public static NestPoint Rotate(NestPoint p, double angleDeg)
        {
            if (Math.Abs(angleDeg) < 1e-9) return new NestPoint(p.X, p.Y);
            double rad = angleDeg * Math.PI / 180.0;
            double c = Math.Cos(rad), s = Math.Sin(rad);
            return new NestPoint(p.X * c - p.Y * s, p.X * s + p.Y * c);
        }

        /// <summary>
        /// Bounds of the rotated outer ring only, rotated about the part's local origin. If Outer
        /// is empty, the outputs stay at MaxValue/MinValue.
        /// </summary>
        public static void RotatedBounds(NestPart part, double angleDeg,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = double.MaxValue; minY = double.MaxValue;
            maxX = double.MinValue; maxY = double.MinValue;
            for (int i = 0; i < part.Outer.Count; i++)
            {
                NestPoint p = Rotate(part.Outer[i], angleDeg);
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
        }
    }
}
