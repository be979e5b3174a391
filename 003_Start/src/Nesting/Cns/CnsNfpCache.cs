/*
 * Computes no-fit polygons for pairs of part variants and caches them. CnsNfpCache.Get looks up a
 * pair by variant keys and gap. On a miss it calls CnsNfp.Compute, which takes the convex pieces
 * of each variant's inflated outline, forms the Minkowski sum of every piece of a with every
 * negated piece of b, and unions those sums. Convex pieces come from cutting the largest ring
 * along interior diagonals at reflex vertices, with the convex hull as the fallback. The static
 * HullOnly flag switches every computation to the hulls of the largest rings.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Start.Nesting.Cns
{
    /// <summary>Varyant çiftleri için NFP önbelleği.</summary>
    sealed class CnsNfpCache
    {
        /// <summary>
        /// Keyed by (a.Key, b.Key, gap in 1e-6 mm); order matters, so (a, b) and (b, a) are
        /// separate entries.
        /// </summary>
        readonly Dictionary<(int, int, long), Paths64> _map = new Dictionary<(int, int, long), Paths64>();
        long _entries;

        public long Entries => _entries;

        public void Clear()
        {
            _map.Clear();
            _entries = 0;
        }

        /// <summary>a ve b varyantlarının NFP'sini döndürür. <paramref name="gapMm"/> cache anahtarı için.</summary>
        public Paths64 Get(CnsVariant a, CnsVariant b, double gapMm)
        {
            // Example: a gap of 0.25 mm gives key 250000, so gaps closer than about 5e-7 mm share
            // an entry.
            long gapKey = (long)Math.Round(gapMm * 1e6);
            var key = (a.Key, b.Key, gapKey);
            // On a hit the stored Paths64 instance itself is returned, so a caller that edits it
            // changes the cached NFP.
            if (_map.TryGetValue(key, out var res)) return res;
            // The size check runs before insertion and drops everything at once, so the total can
            // pass CacheLimit by one entry.
            if (_entries > CnsGeom.CacheLimit) Clear();
            // The result depends only on the already inflated outlines; gapMm affects the key, not
            // the computation.
            res = CnsNfp.Compute(a.Inflated, b.Inflated, a.Pieces(), b.Pieces());
            _map[key] = res;
            // Each entry counts as one plus its vertex count toward the CacheLimit total.
            _entries += 1 + VertexCount(res);
            return res;
        }

        static long VertexCount(Paths64 shape)
        {
            long n = 0;
            for (int i = 0; i < shape.Count; i++) n += shape[i].Count;
            return n;
        }

        static Path64 PathsToSingle(Paths64 paths, Path64 fallback)
        {
            Path64 best = null;
            for (int i = 0; i < paths.Count; i++)
                if (best == null || paths[i].Count > best.Count) best = paths[i];
            return best ?? fallback;
        }

        static Path64 Reflect(Path64 path)
        {
            var r = new Path64(path.Count);
            for (int i = 0; i < path.Count; i++) r.Add(new Point64(-path[i].X, -path[i].Y));
            return r;
        }
    }

    /// <summary>NFP'ler için kompozit yöntem — dışbükey bölüm Minkowski toplamları + Clipper birleşimi.</summary>
    static class CnsNfp
    {
        /// <summary>
        /// Static and shared: while it is set, every Compute call uses the hulls of the largest
        /// rings and ignores precomputed pieces.
        /// </summary>
        internal static bool HullOnly;   // yalnızca dışbükey zarflar kullanılır (bölünmez)

        const int MaxPieces = 40;
        const int MaxRingPoints = 400;

        /// <summary>Halkayı ≤MaxRingPoints'e indir (simplify) → köşegenlerle kesip dışbükey bölümlere ayır.</summary>
        public static Path64[] Pieces(Paths64 shape)
        {
            // Only the ring with the largest absolute area is used, so holes and other islands are
            // ignored.
            var ring = LargestRing(shape);
            if (ring.Count < 3) return new Path64[0];
            ring = Reduce(ring);
            // FindReflex treats a negative cross product as reflex, which holds only for
            // counterclockwise rings, so the ring is reoriented first.
            if (!Clipper2Lib.Clipper.IsPositive(ring)) ring = Clipper2Lib.Clipper.ReversePath(ring);
            var pieces = Decompose(ring);
            // Zero pieces, or more than MaxPieces (40), fall back to the single convex hull, which
            // covers more than the shape.
            if (pieces.Count == 0 || pieces.Count > MaxPieces)
            {
                // Kesilemedi — dışbükey zarf ile devam (konservatif ama çalışır).
                var hull = CnsGeom.ConvexHull(ring);
                return hull.Count >= 3 ? new[] { hull } : new Path64[0];
            }
            return pieces.ToArray();
        }

        /// <summary>İki dışbükey çokgen için a ⊕ (−b) Minkowski toplamı.</summary>
        public static Paths64 MinkowskiSum(Path64 a, Path64 b)
        {
            var parts = new Paths64();
            // Negate mirrors b through the origin, and the single sum goes through a NonZero union
            // to normalize it; a degenerate sum yields an empty result.
            var sum = MinkowskiConvex(a, Negate(b));
            if (sum.Count >= 3) parts.Add(sum);
            return parts.Count > 0 ? Clipper2Lib.Clipper.Union(parts, FillRule.NonZero) : new Paths64();
        }

        /// <summary>Dışbükey bölüm çiftlerinin a ⊕ (−b) toplamlarının birleşimi.</summary>
        public static Paths64 Compute(Paths64 a, Paths64 b, Path64[] aPieces, Path64[] bPieces)
        {
            // Hull mode sums the two hulls and caps the vertex count; if either hull has fewer
            // than three points the NFP is empty.
            if (HullOnly)
            {
                var ha = CnsGeom.ConvexHull(LargestRing(a));
                var hb = CnsGeom.ConvexHull(LargestRing(b));
                return (ha.Count < 3 || hb.Count < 3) ? new Paths64() : CnsGeom.CapVertices(MinkowskiSum(ha, hb), CnsGeom.VertexLimit);
            }
            // Missing or empty piece arrays are derived from the outlines here, so callers may
            // pass null.
            if (aPieces == null || aPieces.Length == 0) aPieces = Pieces(a);
            if (bPieces == null || bPieces.Length == 0) bPieces = Pieces(b);
            if (aPieces.Length == 0 || bPieces.Length == 0) return new Paths64();
            var parts = new Paths64();
            for (int i = 0; i < aPieces.Length; i++)
            {
                var pa = aPieces[i];
                if (pa.Count < 3) continue;
                for (int j = 0; j < bPieces.Length; j++)
                {
                    var pb = bPieces[j];
                    if (pb.Count < 3) continue;
                    var negB = Negate(pb);
                    var sum = MinkowskiConvex(pa, negB);
                    if (sum.Count >= 3) parts.Add(sum);
                }
            }
            if (parts.Count == 0) return new Paths64();
            // The pairwise sums overlap, so a NonZero union merges them into the NFP outline
            // before it is thinned to VertexLimit.
            return CnsGeom.CapVertices(Clipper2Lib.Clipper.Union(parts, FillRule.NonZero), CnsGeom.VertexLimit);
        }

        static Path64 LargestRing(Paths64 shape)
        {
            Path64 best = null;
            double bestArea = -1;
            for (int i = 0; i < shape.Count; i++)
            {
                double a = Math.Abs(Clipper2Lib.Clipper.Area(shape[i]));
                // Strict > keeps the first ring on an area tie; an empty shape yields an empty
                // path.
                if (a > bestArea) { bestArea = a; best = shape[i]; }
            }
            return best ?? new Path64();
        }

        /// <summary>Nokta sayısı MaxRingPoints'i aşarsa artan toleransla sadeleştir.</summary>
        static Path64 Reduce(Path64 ring)
        {
            if (ring.Count <= MaxRingPoints) return ring;
            Path64 r = ring;
            // Tolerances of 50, 100, 200 and 400 units (5 to 40 µm) are tried in turn, stopping as
            // soon as the ring fits; the ring can still exceed MaxRingPoints after the 400 pass.
            for (long tol = 50; r.Count > MaxRingPoints && tol <= MaxRingPoints; tol *= 2)
                r = Clipper2Lib.Clipper.SimplifyPath(r, tol, true);
            // A simplification that collapses the ring below three points is discarded in favour
            // of the original.
            return r.Count >= 3 ? r : ring;
        }

        // --- dışbükey ayrıştırma ---------------------------------------

        static List<Path64> Decompose(Path64 poly)
        {
            var result = new List<Path64>();
            var stack = new Stack<Path64>();
            stack.Push(poly);
            int guard = 0;
            // Each pop either stores a polygon or splits it in two along a diagonal; the guard
            // caps the loop at 2048 pops.
            while (stack.Count > 0 && guard++ < 2048)
            {
                var p = stack.Pop();
                if (p.Count < 3) continue;
                int reflex = FindReflex(p);
                if (reflex < 0) { result.Add(p); continue; }
                int split = FindSplit(p, reflex);
                // A reflex vertex with no valid diagonal keeps the polygon whole, even though it
                // is not convex.
                if (split < 0) { result.Add(p); continue; }
                var a = Chain(p, reflex, split);
                // Both chains include the diagonal's two endpoints; with n = 6, reflex 1 and split
                // 4, a is [1, 2, 3, 4] and b is [4, 5, 0, 1].
                var b = Chain(p, split, reflex);
                if (a.Count < 3 || b.Count < 3) { result.Add(p); continue; }
                stack.Push(a);
                stack.Push(b);
            }
            return result;
        }

        static int FindReflex(Path64 p)
        {
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                var prev = p[(i + n - 1) % n];
                var cur = p[i];
                var next = p[(i + 1) % n];
                // In a counterclockwise ring a right turn (negative cross) is reflex and collinear
                // vertices are not; the first reflex vertex found is returned.
                if (Cross(prev, cur, next) < 0) return i;   // CCW içbükey köşe
            }
            return -1;
        }

        /// <summary>Reflex köşe i'ye en yakın, çokgeni kesmeyen ve içeride kalan köşegenin ucu j.</summary>
        static int FindSplit(Path64 p, int i)
        {
            int n = p.Count;
            var vi = p[i];
            int best = -1;
            double bestDist = double.MaxValue;
            for (int j = 0; j < n; j++)
            {
                // The vertex itself and its two neighbours cannot end a diagonal.
                if (j == i || (j + 1) % n == i || (i + 1) % n == j) continue;
                var vj = p[j];
                if (!IsDiagonal(p, i, j)) continue;
                double d = Dist2(vi, vj);
                // Nearest by squared distance; on a tie the lower index stays.
                if (d < bestDist) { bestDist = d; best = j; }
            }
            return best;
        }

        /// <summary>(i,j) köşegeni komşu olmayan kenarları kesmiyor ve orta noktası çokgenin içinde.</summary>
        static bool IsDiagonal(Path64 p, int i, int j)
        {
            int n = p.Count;
            var vi = p[i];
            var vj = p[j];
            for (int e = 0; e < n; e++)
            {
                int k = (e + 1) % n;
                // Edges that touch either diagonal endpoint are skipped because they meet the
                // diagonal there by construction.
                if (e == i || k == i || e == j || k == j) continue;
                if (SegIntersect(vi, vj, p[e], p[k])) return false;
            }
            var mid = new Point64((vi.X + vj.X) / 2, (vi.Y + vj.Y) / 2);
            // The lack of crossings alone would also accept a chord running outside, so the
            // midpoint, computed with integer division, must lie inside as well.
            return PointInPoly(p, mid.X, mid.Y);
        }

        static bool SegIntersect(Point64 a, Point64 b, Point64 c, Point64 d)
        {
            long d1 = Cross(a, b, c), d2 = Cross(a, b, d);
            long d3 = Cross(c, d, a), d4 = Cross(c, d, b);
            // Proper crossing: the endpoints of each segment lie strictly on opposite sides of the
            // other segment.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            // Collinear endpoints inside the other segment's bounding box also count as
            // intersecting, so a diagonal that grazes a vertex is rejected.
            if (d1 == 0 && OnSeg(a, b, c)) return true;
            if (d2 == 0 && OnSeg(a, b, d)) return true;
            if (d3 == 0 && OnSeg(c, d, a)) return true;
            if (d4 == 0 && OnSeg(c, d, b)) return true;
            return false;
        }

        static bool OnSeg(Point64 a, Point64 b, Point64 c)
        {
            return Math.Min(a.X, b.X) <= c.X && c.X <= Math.Max(a.X, b.X)
                && Math.Min(a.Y, b.Y) <= c.Y && c.Y <= Math.Max(a.Y, b.Y);
        }

        static bool PointInPoly(Path64 p, long x, long y)
        {
            bool inside = false;
            int n = p.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                long xi = p[i].X, yi = p[i].Y, xj = p[j].X, yj = p[j].Y;
                // Ray casting to the right: an edge that straddles y and crosses it to the right
                // of x flips the flag; points exactly on an edge may fall either way.
                if ((yi > y) != (yj > y) && x < (double)(xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        static Path64 Chain(Path64 p, int from, int to)
        {
            var r = new Path64();
            int n = p.Count;
            // Walks forward from 'from' with wraparound and includes 'to'; from == to would yield
            // a single point.
            for (int i = from; ; i = (i + 1) % n)
            {
                r.Add(p[i]);
                if (i == to) break;
            }
            return r;
        }

        // --- dışbükey + dışbükey çokgen Minkowski toplamı -----------------------------

        static Path64 MinkowskiConvex(Path64 a, Path64 b)
        {
            // Daima CCW.
            if (!Clipper2Lib.Clipper.IsPositive(a)) a = Clipper2Lib.Clipper.ReversePath(a);
            if (!Clipper2Lib.Clipper.IsPositive(b)) b = Clipper2Lib.Clipper.ReversePath(b);
            // Both merge walks start at the lowest vertex (smallest Y, then smallest X), so their
            // sum is the lowest vertex of the result.
            int ai = LowestIndex(a);
            int bi = LowestIndex(b);
            var edgesA = EdgesFrom(a, ai);
            var edgesB = EdgesFrom(b, bi);
            var res = new Path64();
            var cur = new Point64(a[ai].X + b[bi].X, a[ai].Y + b[bi].Y);
            res.Add(cur);
            int i = 0, j = 0;
            // Edges of both polygons are merged in order of unwrapped angle, with A winning ties,
            // which traces the boundary of the sum counterclockwise.
            while (i < edgesA.Count || j < edgesB.Count)
            {
                double ca = i < edgesA.Count ? edgesA[i].Ang : double.MaxValue;
                double cb = j < edgesB.Count ? edgesB[j].Ang : double.MaxValue;
                if (ca <= cb)
                {
                    cur = new Point64(cur.X + edgesA[i].Dx, cur.Y + edgesA[i].Dy);
                    i++;
                }
                else
                {
                    cur = new Point64(cur.X + edgesB[j].Dx, cur.Y + edgesB[j].Dy);
                    j++;
                }
                res.Add(cur);
            }
            // The walk ends back at the start point, so the repeated point is removed.
            if (res.Count > 1 && res[res.Count - 1].X == res[0].X && res[res.Count - 1].Y == res[0].Y)
                res.RemoveAt(res.Count - 1);
            return CleanCollinear(res);
        }

        static List<(long Dx, long Dy, double Ang)> EdgesFrom(Path64 p, int start)
        {
            var list = new List<(long, long, double)>();
            int n = p.Count;
            double lastAng = double.NegativeInfinity;
            double unwrap = 0;
            for (int k = 0; k < n; k++)
            {
                int i = (start + k) % n;
                int j = (i + 1) % n;
                long dx = p[j].X - p[i].X;
                long dy = p[j].Y - p[i].Y;
                // Zero-length edges from repeated points are skipped.
                if (dx == 0 && dy == 0) continue;
                double ang = Math.Atan2(dy, dx);
                // Raw atan2 angles lie in (−π, π], and each drop below the previous raw angle adds
                // 2π, so angles 0, π/2, π, −π/2 become 0, π/2, π, 3π/2.
                if (ang < lastAng - 1e-12) unwrap += 2 * Math.PI;
                ang += unwrap;
                lastAng = ang - unwrap;
                list.Add((dx, dy, ang));
            }
            return list;
        }

        static int LowestIndex(Path64 p)
        {
            int bi = 0;
            for (int i = 1; i < p.Count; i++)
                if (p[i].Y < p[bi].Y || (p[i].Y == p[bi].Y && p[i].X < p[bi].X)) bi = i;
            return bi;
        }

        static Path64 CleanCollinear(Path64 p)
        {
            if (p.Count < 3) return p;
            var r = new Path64();
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                var prev = p[(i + n - 1) % n];
                var cur = p[i];
                var next = p[(i + 1) % n];
                // A zero cross product drops collinear and repeated vertices; if fewer than three
                // remain, the unreduced path is returned.
                if (Cross(prev, cur, next) == 0) continue;
                r.Add(cur);
            }
            return r.Count >= 3 ? r : p;
        }

        static Path64 Negate(Path64 p)
        {
            var r = new Path64(p.Count);
            // Reflects through the origin and reverses the vertex order; MinkowskiConvex reorients
            // its inputs to counterclockwise afterwards in any case.
            for (int i = p.Count - 1; i >= 0; i--) r.Add(new Point64(-p[i].X, -p[i].Y));
            return r;
        }

        /// <summary>
        /// Positive when o→a→b turns counterclockwise; it is computed in long, so coordinate
        /// differences must stay small enough for the products to fit.
        /// </summary>
        static long Cross(Point64 o, Point64 a, Point64 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        static double Dist2(Point64 a, Point64 b) { double dx = a.X - b.X, dy = a.Y - b.Y; return dx * dx + dy * dy; }
    }
}
