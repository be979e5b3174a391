/*
 * Converts between millimetres and the integer coordinates used with Clipper2, and provides the
 * shape operations the nesting code builds on: rotation about the origin, translation, copies,
 * union, bounds, area, offsetting, vertex thinning, convex hulls, point containment and overlap
 * tests. Every transform returns new path lists. Areas are converted back to mm² by dividing by
 * Scale squared. VertexLimit and CacheLimit are read by the NFP code to bound the size of results
 * and of the cache.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Start.Nesting.Cns
{
    /// <summary>Clipper geometri yardımcıları. Koordinat: uzunluk 0,1 µm birimli tam sayı.</summary>
    static class CnsGeom
    {
        /// <summary>
        /// Integer units per millimetre: 1 mm is 10000 units, so one unit is 0.1 µm.
        /// </summary>
        public const double Scale = 10000.0;                  // 0,1 µm
        public const long VertexLimit = 25000;
        public const long CacheLimit = 20000000;              // NFP önbellek vertex toplamı

        /// <summary>
        /// Example: U(1.23456789) rounds 12345.6789 to 12346, and Mm(12346) returns 1.2346 mm;
        /// halves round away from zero, so U(-0.00005) gives -1.
        /// </summary>
        public static long U(double mm) => (long)Math.Round(mm * Scale, MidpointRounding.AwayFromZero);
        public static double Mm(long u) => u / Scale;

        /// <summary>Orijine göre döndür (CCW).</summary>
        public static Paths64 Rotate(Paths64 shape, double angleDeg)
        {
            // An angle within 1e-12 degrees of zero returns a copy, so callers always get new
            // paths they can modify.
            if (Math.Abs(angleDeg) < 1e-12) return Clone(shape);
            double rad = angleDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            var res = new Paths64(shape.Count);
            for (int i = 0; i < shape.Count; i++)
            {
                var src = shape[i];
                var dst = new Path64(src.Count);
                for (int j = 0; j < src.Count; j++)
                {
                    long x = src[j].X, y = src[j].Y;
                    // Each vertex is rotated counterclockwise about (0,0) and rounded to the
                    // nearest unit, so rotating a result again compounds the rounding rather than
                    // matching one combined rotation.
                    dst.Add(new Point64(
                        (long)Math.Round(x * cos - y * sin, MidpointRounding.AwayFromZero),
                        (long)Math.Round(x * sin + y * cos, MidpointRounding.AwayFromZero)));
                }
                res.Add(dst);
            }
            return res;
        }

        public static Paths64 Translate(Paths64 shape, long dx, long dy)
        {
            var res = new Paths64(shape.Count);
            for (int i = 0; i < shape.Count; i++)
            {
                var src = shape[i];
                var dst = new Path64(src.Count);
                for (int j = 0; j < src.Count; j++) dst.Add(new Point64(src[j].X + dx, src[j].Y + dy));
                res.Add(dst);
            }
            return res;
        }

        public static Paths64 Clone(Paths64 shape)
        {
            var res = new Paths64(shape.Count);
            for (int i = 0; i < shape.Count; i++) res.Add(new Path64(shape[i]));
            return res;
        }

        /// <summary>Çokgen birleşimi.</summary>
        public static Paths64 UnionAll(Paths64 shape, FillRule rule = FillRule.EvenOdd)
        {
            var clipper = new Clipper64();
            clipper.AddSubject(shape);
            var result = new Paths64();
            clipper.Execute(ClipType.Union, rule, result);
            return result;
        }

        public static Rect64 Bounds(Paths64 shape)
        {
            long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
            for (int i = 0; i < shape.Count; i++)
            {
                for (int j = 0; j < shape[i].Count; j++)
                {
                    var p = shape[i][j];
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y > maxY) maxY = p.Y;
                }
            }
            // An empty shape, or one with only empty paths, leaves the sentinels untouched, so a
            // default Rect64 is returned instead of an inverted one.
            if (minX == long.MaxValue) return new Rect64();
            return new Rect64(minX, minY, maxX, maxY);
        }

        /// <summary>Mm² cinsinden alan.</summary>
        public static double Area(Paths64 shape) => Math.Abs(Clipper.Area(shape)) / (Scale * Scale);

        public static double IntersectAreaMm2(Paths64 a, Paths64 b)
        {
            // NonZero fill is used here, unlike Overlaps; a 10 mm square overlap is 100000 units
            // on a side, 1e10 units², which divided by 1e8 gives 100 mm².
            Paths64 isect = Clipper.Intersect(a, b, FillRule.NonZero);
            if (isect.Count == 0) return 0;
            return Math.Abs(Clipper.Area(isect)) / (Scale * Scale);
        }

        /// <summary>Mm cinsinden şişir/aşındır. Başarısız olursa girdinin kopyasını döndürür.</summary>
        public static Paths64 Inflate(Paths64 shape, double deltaMm)
        {
            if (Math.Abs(deltaMm) < 1e-9) return Clone(shape);
            // The offset is converted to units, corners are mitred with a limit of 2, and paths
            // are treated as closed polygons; a negative delta shrinks the shape.
            var infl = Clipper.InflatePaths(shape, U(deltaMm), JoinType.Miter, EndType.Polygon, 2.0);
            // If offsetting erases the shape, for example when shrinking a 1 mm strip by 1 mm, the
            // unchanged input is copied back.
            if (infl.Count == 0) return Clone(shape);
            return infl;
        }

        /// <summary>Vertex sayısını limit altına indir — her ikinci vertex'i at.</summary>
        public static Paths64 CapVertices(Paths64 shape, long limit)
        {
            long total = 0;
            for (int i = 0; i < shape.Count; i++) total += shape[i].Count;
            // At or below the limit the input instance itself is returned, not a copy.
            if (total <= limit) return shape;
            var res = Clone(shape);
            while (total > limit)
            {
                long dropped = 0;
                for (int i = 0; i < res.Count; i++)
                {
                    var p = res[i];
                    // Paths of four or fewer points are never thinned; a 9-point path keeps
                    // indices 0, 2, 4, 6 and 8 and loses 4 points per pass.
                    if (p.Count <= 4) continue;
                    var np = new Path64();
                    long removed = 0;
                    for (int j = 0; j < p.Count; j++)
                    {
                        if ((j & 1) == 0) np.Add(p[j]); else removed++;
                    }
                    if (np.Count >= 3) { res[i] = np; total -= removed; dropped += removed; }
                }
                // If no path could be thinned in a pass the loop ends, so the result may still
                // exceed the limit.
                if (dropped == 0) break;
            }
            return res;
        }

        public static Path64 ConvexHull(Path64 path)
        {
            var pts = new List<Point64>(path);
            // Andrew's monotone chain: points are sorted by X then Y, then the lower and upper
            // hulls are built in two passes.
            pts.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
            if (pts.Count < 3) return new Path64(pts);
            var hull = new List<Point64>();
            for (int half = 0; half < 2; half++)
            {
                int start = hull.Count;
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pts[half == 0 ? i : pts.Count - 1 - i];
                    // A cross product ≤ 0 means a clockwise turn or a collinear point, so that
                    // point is popped; the hull comes out counterclockwise in y-up terms, with no
                    // collinear vertices.
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                // The last point of each half is the first point of the other half, so it is
                // removed to avoid a duplicate.
                hull.RemoveAt(hull.Count - 1);
            }
            return new Path64(hull);
        }

        static long Cross(Point64 o, Point64 a, Point64 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        public static bool Contains(Paths64 shape, long x, long y)
        {
            bool inside = false;
            for (int i = 0; i < shape.Count; i++)
            {
                var res = Clipper.PointInPolygon(new Point64(x, y), shape[i]);
                // Each ring that strictly contains the point flips the flag, which is even-odd
                // parity: a point inside an outer ring and its hole flips twice and ends up
                // outside. A point on any ring's edge counts as inside at once.
                if (res == PointInPolygonResult.IsInside) inside = !inside;
                else if (res == PointInPolygonResult.IsOn) return true;
            }
            return inside;
        }

        /// <summary>Kesin çakışma: kesişim alanı &gt; 0 (sınıra değme sayılmaz).</summary>
        public static bool Overlaps(Paths64 a, Paths64 b)
        {
            var clipper = new Clipper64();
            clipper.AddSubject(a);
            clipper.AddClip(b);
            var res = new Paths64();
            clipper.Execute(ClipType.Intersection, FillRule.EvenOdd, res);
            if (res.Count == 0) return false;
            // The threshold is 1 unit², that is 1e-8 mm², so edge contact or rounding slivers do
            // not count as an overlap.
            return Clipper.Area(res) > 1.0;   // 1 birim²'den küçük temas çakışma sayılmaz
        }
    }
}
