/*
 * Packs pieces onto rectangular boards using a 1 mm cell grid, a list of free rectangles and
 * no-fit polygons of the exact outlines. Solve makes at most two RunOnce runs and keeps the better
 * one by IsBetter. RunOnce gives each oversize copy an enlarged board of its own, then fills
 * boards in turn, calling FillSheet boardTries times per board and keeping the best sheet by
 * CmpBoard. FillSheet rasterizes each piece at each angle into a cached Stamp and gathers
 * candidate spots. It pushes each spot out of padded obstacle boxes with RefineBox, confirms it
 * with NfpClear and scores it by the free area nearby. The NFP cache, the shape id counter and the
 * diagnostic counters are static and shared across calls.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Start.Nesting.CnsKernel
{
    /// <summary>
    /// 排版核心：格点骨架 + 外轮廓精核 + 矩形剩余区MR分解。
    /// 单位：毫米；定点整数坐标 = round(mm*10000)；默认角度取0/90/180/270，逐裁片原点归一化后入格。
    /// </summary>
    internal static class CNSCore
    {
        /// <summary>
        /// Slack that RefineBox allows when it tests whether a box still lies inside the grid, so
        /// an edge computed as −0.0000005 still counts as inside.
        /// </summary>
        public const double Eps = 1e-6;
        public const int ScanStep = 5;
        public const int EdgeInset = 0;
        public const double AreaGate = 0.5;
        /// <summary>
        /// Refine counts each axis move that advances, so it stops after this many moves even if
        /// the stamp could still creep further.
        /// </summary>
        public const int MaxMovement = 99;  // 下滑/贴齐蠕动迭代上限
        public const int AttemptBudget = 99000;

        private const bool UseOutlineGate = true;
        private const double CollisionTol = 0.5;
        private const bool UseAnchorCands = true;
        private const int TopK = 64;
        /// <summary>
        /// After each placement FillSheet sorts the free rectangles by area, largest first, and
        /// drops everything past this count, so the smallest holes are lost first.
        /// </summary>
        private const int MaxFreeBoxes = 8192;
        private const int CandBudget = 9000;
        private const int GridStep = 30;
        /// <summary>
        /// AddCand ignores new candidates once a pool holds this many, so the spots gathered last
        /// (next to placed boxes, after the free-rectangle corners) are the first to be lost.
        /// </summary>
        private const int CandPoolCap = 80000;      // 单板候选池硬上限(防爆)
        /// <summary>
        /// Eq treats non-negative a and b as equal when each is at least this fraction of the
        /// other, a relative tolerance of 1e-7: 1000 and 1000.00005 compare equal.
        /// </summary>
        private const double EqEps = 0.9999999;    // 近似相等比较容差

        private static void NormalFor(int nestingDirection, out double nx, out double ny)
        {
            // Maps the nesting direction code to a vector whose main component has length 1 and
            // whose cross component is a 0.1 tilt. Codes other than 1, 2 and 3 take the default
            // (−0.1, −1).
            switch (nestingDirection)
            {
                case 1: nx = -0.1;  ny = 1;   break;
                case 2: nx = -1;    ny = -0.1; break;
                case 3: nx = 1;     ny = -0.1; break;
                default: nx = -0.1; ny = -1;  break;
            }
        }

        // ============================================ 入格与方孔骨架 ============================================

        /// <summary>毫米转定点整数(×10000取整)。</summary>
        public static int Qz(double mm)
        {
            // Scales millimetres to units of 0.0001 mm. Inputs must stay within about ±214748 mm
            // for the scaled value to fit an int.
            double v = mm * 10000.0;
            // Rounds halves upward for both signs, so 12345.6 becomes 12346. For a negative v,
            // (int)(v − 1.0) truncates to an integer at or below v, and the rounded remainder is
            // added back: −2.5 gives −3 + (int)1.0 = −2, and −2.7 gives −3 + (int)0.8 = −3.
            return !(v < 0.0) ? (int)(v + 0.5) : (int)(v - 1.0) + (int)(v - (int)(v - 1.0) + 0.5);
        }

        private static Paths64 InflateLocal(List<double[]> outer, double halfGap)
        {
            // Quantizes the outline into one fixed-point path without closing it or changing its
            // orientation.
            var p = new Path64();
            for (int i = 0; i < outer.Count; i++) p.Add(new Point64(Qz(outer[i][0]), Qz(outer[i][1])));
            var d = new Paths64 { p };
            // FillSheet always passes 0 through GetStamp and BuildStamp, so its stamps are rasters
            // of the plain outline.
            if (halfGap <= 0) return d; // 不膨胀
            // Otherwise the outline grows outward by the quantized halfGap with round corners, and
            // the path is treated as a closed polygon.
            return Clipper.InflatePaths(d, Qz(halfGap), JoinType.Round, EndType.Polygon, 2.0, 0);
        }

        private static List<double[]> RotatePoints(List<double[]> pts, double angle)
        {
            // Normalizes the angle into [0, 360), so −90 becomes 270 and 450 becomes 90.
            angle %= 360.0;
            if (angle < 0) angle += 360.0;
            // A zero angle returns the caller's own list, not a copy, so callers must not modify
            // the result. An angle of 360 also ends up here after normalization.
            if (angle < 1e-9) return pts; // 不旋转(零拷贝)
            var res = new List<double[]>(pts.Count);
            // Rotates counter-clockwise about the origin, not about the outline's centre: at 90°
            // the point (1, 0) maps to about (0, 1). The result can sit anywhere, so BuildStamp
            // finds its minimum corner afterwards.
            double rad = angle * Math.PI / 180.0;
            double ca = Math.Cos(rad), sa = Math.Sin(rad);
            for (int i = 0; i < pts.Count; i++)
            {
                double x = pts[i][0], y = pts[i][1];
                res.Add(new[] { x * ca - y * sa, x * sa + y * ca });
            }
            return res;
        }

        // ============================================ 裁片几何角(主方向,A0) ============================================
        // 主方向 A0：凸包各边方向中，沿该方向投影跨度最小的那条边的角度。

        private static double PieceA0(List<double[]> pts)
        {
            // Works on the convex hull only, so notches in the outline never affect the angle. A
            // hull of fewer than three points yields 0.
            var H = ConvexHull(pts);
            int hn = H.Count;
            if (hn < 3) return 0.0;
            double bestArea = double.MaxValue;
            double bestAng = 0.0;
            for (int i = 0; i < hn; i++)
            {
                double[] a = H[i];
                double[] b = H[(i + 1) % hn];
                double ex = b[0] - a[0], ey = b[1] - a[1];
                double el = Math.Sqrt(ex * ex + ey * ey);
                // Zero-length hull edges have no direction and are skipped.
                if (el < 1e-12) continue;
                double ux = ex / el, uy = ey / el;
                double minU = double.MaxValue, maxU = double.MinValue;
                for (int k = 0; k < hn; k++)
                {
                    double dot = H[k][0] * ux + H[k][1] * uy;
                    if (dot < minU) minU = dot;
                    if (dot > maxU) maxU = dot;
                }
                // The variable named area holds a length: the hull's extent along this edge's
                // direction. For a CCW 100×20 rectangle starting at (0,0), edge (100,0) gives 100
                // and edge (0,20) gives 20, so A0 becomes 90 and FillSheet tries 90 and 180.
                double area = maxU - minU;
                // The 1e-12 margin means an equal span on a later edge does not replace the first,
                // so ties keep the earliest hull edge.
                if (area < bestArea - 1e-12)
                {
                    bestArea = area;
                    bestAng = Math.Atan2(ey, ex) * 180.0 / Math.PI;
                }
            }
            // Atan2 yields (−180, 180]; this folds the result into [0, 360).
            bestAng %= 360.0;
            if (bestAng < 0) bestAng += 360.0;
            return bestAng;
        }

        private static List<double[]> ConvexHull(List<double[]> pts)
        {
            var res = new List<double[]>();
            // Returns an empty list for null or fewer than three points. The input is never
            // reordered, because sorting works on a copy.
            if (pts == null || pts.Count < 3) return res;
            var sp = new List<double[]>(pts);
            // Andrew's monotone chain, with the points sorted by x and then by y.
            sp.Sort((u, v) => u[0] != v[0] ? u[0].CompareTo(v[0]) : u[1].CompareTo(v[1]));
            Func<double[], double[], double[], double> Cross = (o, a, b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
            var uniq = new List<double[]>();
            for (int i = 0; i < sp.Count; i++)
            {
                // Drops consecutive duplicates that agree within 1e-12 in both coordinates. With
                // fewer than three distinct points, those points come back instead of a hull.
                if (i == 0 || Math.Abs(sp[i][0] - uniq[uniq.Count - 1][0]) > 1e-12 || Math.Abs(sp[i][1] - uniq[uniq.Count - 1][1]) > 1e-12)
                    uniq.Add(sp[i]);
            }
            if (uniq.Count < 3) return uniq;
            var lower = new List<double[]>();
            for (int i = 0; i < uniq.Count; i++)
            {
                // Popping on cross ≤ 0 removes right turns and collinear points, so the hull keeps
                // only strict corners and comes out counter-clockwise.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], uniq[i]) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(uniq[i]);
            }
            var upper = new List<double[]>();
            for (int i = uniq.Count - 1; i >= 0; i--)
            {
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], uniq[i]) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(uniq[i]);
            }
            // Each chain ends on the point that starts the other, so one copy is removed from each
            // before they are joined.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            res.AddRange(lower);
            res.AddRange(upper);
            return res;
        }

        private static Stamp BuildStamp(Piece p, double angle, double halfGap)
        {
            var outer = p.Outer;
            // A piece whose outline is null or has fewer than three points is stamped as its W×H
            // rectangle.
            if (outer == null || outer.Count < 3)
            {
                double w = p.W, h = p.H;
                outer = new List<double[]> { new double[] { 0, 0 }, new double[] { w, 0 }, new double[] { w, h }, new double[] { 0, h } };
            }
            outer = RotatePoints(outer, angle);
            // Minimum corner of the rotated, uninflated outline. ShiftPoly and the NFP path are
            // both anchored to it.
            double minX = double.MaxValue, minY = double.MaxValue;
            for (int i = 0; i < outer.Count; i++)
            {
                if (outer[i][0] < minX) minX = outer[i][0];
                if (outer[i][1] < minY) minY = outer[i][1];
            }
            var inflated = InflateLocal(outer, halfGap);
            // Bounding box of the inflated paths in millimetres. It sets the stamp size and the
            // raster origin.
            double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
            foreach (var path in inflated)
            {
                foreach (var pt in path)
                {
                    double x = pt.X / 10000.0, y = pt.Y / 10000.0;
                    if (x < bx0) bx0 = x;
                    if (x > bx1) bx1 = x;
                    if (y < by0) by0 = y;
                    if (y > by1) by1 = y;
                }
            }
            // Only a non-zero halfGap can produce an empty path set here. FillSheet skips a null
            // stamp for that angle.
            if (inflated.Count == 0) return null;
            // The cell size is the extent rounded up, and at least one cell: an outline 100.2 mm
            // wide gets 101 columns.
            int stampW = Math.Max(1, (int)Math.Ceiling(bx1 - bx0));
            int stampH = Math.Max(1, (int)Math.Ceiling(by1 - by0));
            // OffX and OffY run from the raster origin to the outline's minimum corner. With no
            // inflation they differ from 0 only by the 0.0001 mm quantization. Area is the nominal
            // W×H, not the outline's area.
            var stamp = new Stamp
            {
                W = stampW,
                H = stampH,
                Fill = new byte[stampW * stampH],
                Edge = new List<int[]>(),
                OffX = minX - bx0,
                OffY = minY - by0,
                Area = p.W * p.H,
                Raw = outer,
                RawX0 = minX,
                RawY0 = minY
            };

            // 水平扫描线画实心掩码奇偶扫描线
            for (int y = 0; y < stampH; y++)
            {
                // Samples each row along its centre line, half a cell above the row's lower edge.
                double sy = by0 + y + 0.5;
                var xs = new List<double>();
                foreach (var path in inflated)
                {
                    int n = path.Count;
                    for (int i = 0, j = n - 1; i < n; j = i++)
                    {
                        double yi = path[i].Y / 10000.0, yj = path[j].Y / 10000.0;
                        // The half-open test counts a vertex lying exactly on the sample line
                        // once, not twice, which keeps the crossings paired. Horizontal edges
                        // never match.
                        if ((yi <= sy && yj > sy) || (yj <= sy && yi > sy))
                        {
                            double xi = path[i].X / 10000.0, xj = path[j].X / 10000.0;
                            // Crossings from every path are pooled and filled in even-odd pairs,
                            // so a path lying inside another would leave a gap.
                            xs.Add(xi + (sy - yi) * (xj - xi) / (yj - yi));
                        }
                    }
                }
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                {
                    // Spans are widened outward to whole cells and clamped to the stamp: crossings
                    // 2.3 and 7.6 mm from the left mark cells 2 through 8.
                    int x0 = Math.Max(0, (int)Math.Floor(xs[k] - bx0));
                    int x1 = Math.Min(stampW - 1, (int)Math.Ceiling(xs[k + 1] - bx0));
                    for (int x = x0; x <= x1; x++) stamp.Fill[y * stampW + x] = 1;
                }
            }

            // 异形裁片边缘掩码
            int cellCount = 0;
            // Collects the filled cells that lie on the stamp border or next to an empty
            // 4-neighbour. EdgePrecheck tests only these cells.
            for (int y = 0; y < stampH; y++)
                for (int x = 0; x < stampW; x++)
                    if (stamp.Fill[y * stampW + x] == 1)
                    {
                        cellCount++;
                        // The border tests come first, so the neighbour lookups never index
                        // outside the row or the array.
                        bool isEdge = x == 0 || y == 0 || x == stampW - 1 || y == stampH - 1 ||
                                      stamp.Fill[y * stampW + (x - 1)] == 0 || stamp.Fill[y * stampW + (x + 1)] == 0 ||
                                      stamp.Fill[(y - 1) * stampW + x] == 0 || stamp.Fill[(y + 1) * stampW + x] == 0;
                        if (isEdge) stamp.Edge.Add(new[] { x, y });
                    }
            // The forced cell is not in Edge, which was built before it.
            if (cellCount == 0) stamp.Fill[0] = 1; // 至少保证一个格子，防除零

            // 衔接段(CornerProbe)用的四角偏移
            stamp.CornerX = new[] { 0, stampW - 1, 0, stampW - 1 };
            stamp.CornerY = new[] { 0, 0, stampH - 1, stampH - 1 };
            // NfpLocal is the uninflated outline with its minimum corner at the fixed-point
            // origin, so NFPs measure true contact while FillSheet's padded boxes carry the gap.
            stamp.NfpLocal = ToPath64(outer, minX, minY); // 原样(无膨胀)轮廓
            // Each stamp built takes the next id, so one outline at two angles gets two ids.
            // Stamps are cached per shape and angle, so repeated placements share one id and
            // therefore one NFP cache entry per pair.
            stamp.ShapeId = _shapeSeq++;
            return stamp;
        }

        // 四角快速探针
        private static bool CornerProbe(Grid g, Stamp s, int ox, int oy)
        {
            // Rejects a stamp whose box leaves the grid, then tests only the four corner cells of
            // the box, the cheapest check in Fits.
            if (ox < 0 || oy < 0 || ox + s.W > g.W || oy + s.H > g.H) return false;
            for (int i = 0; i < 4; i++)
                if (g.Occ[(oy + s.CornerY[i]) * g.W + (ox + s.CornerX[i])] != 0) return false;
            return true;
        }

        // 边界格新增碰撞预检
        private static bool EdgePrecheck(Grid g, Stamp s, int ox, int oy)
        {
            // Applies the same bounds test, then checks every edge cell of the mask; interior
            // cells are left to FullCheck.
            if (ox < 0 || oy < 0 || ox + s.W > g.W || oy + s.H > g.H) return false;
            for (int i = 0; i < s.Edge.Count; i++)
                if (g.Occ[(oy + s.Edge[i][1]) * g.W + (ox + s.Edge[i][0])] != 0) return false;
            return true;
        }

        // 全实心区判空判定
        private static bool FullCheck(Grid g, Stamp s, int ox, int oy)
        {
            // Has no bounds test of its own: it relies on the caller having checked that the whole
            // stamp lies in the grid.
            for (int y = 0; y < s.H; y++)
            {
                int row = (oy + y) * g.W + ox;
                int sr = y * s.W;
                for (int x = 0; x < s.W; x++)
                    if (s.Fill[sr + x] != 0 && g.Occ[row + x] != 0) return false;
            }
            return true;
        }

        private static bool Fits(Grid g, Stamp s, int ox, int oy)
        {
            // Runs the checks in order of cost, so the corner and edge tests reject most blocked
            // spots before the full mask scan. All three must pass.
            if (ox < 0 || oy < 0 || ox + s.W > g.W || oy + s.H > g.H) return false;
            return CornerProbe(g, s, ox, oy) && EdgePrecheck(g, s, ox, oy) && FullCheck(g, s, ox, oy);
        }

        private static void Occupy(Grid g, Stamp s, int ox, int oy)
        {
            // Marks the stamp's filled cells as 1 without a bounds check, so the origin must
            // already be known to fit. FillSheet checks this just before the call.
            for (int y = 0; y < s.H; y++)
                for (int x = 0; x < s.W; x++)
                    if (s.Fill[y * s.W + x] != 0)
                        g.Occ[(oy + y) * g.W + (ox + x)] = 1;
        }

        // 点到线段距离
        private static double SegDist(double px, double py, double ax, double ay, double bx, double by)
        {
            double vx = bx - ax, vy = by - ay;
            double l2 = vx * vx + vy * vy;
            // t is the projection of p onto the segment, as a fraction of the segment's length. A
            // zero-length segment is treated as its start point.
            double t = l2 <= 1e-18 ? 0.0 : ((px - ax) * vx + (py - ay) * vy) / l2;
            // Clamping t keeps the nearest point on the segment. For p=(5,5), a=(0,0), b=(10,0), t
            // is 0.5 and the distance is 5; for p=(15,0), t clamps to 1 and the distance is 5.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double ex = ax + t * vx, ey = ay + t * vy;
            double dx = px - ex, dy = py - ey;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double PolyDist(List<double[]> A, List<double[]> B)
        {
            // Returns double.MaxValue when either outline is null or has fewer than two points.
            if (A == null || B == null || A.Count < 2 || B.Count < 2) return double.MaxValue;
            double bestV = double.MaxValue;
            for (int i = 0; i < A.Count; i++)
            {
                double px = A[i][0], py = A[i][1];
                // k trails j, so the closing edge from the last vertex back to the first is
                // included.
                for (int j = 0, n = B.Count, k = B.Count - 1; j < n; k = j++)
                {
                    double d = SegDist(px, py, B[k][0], B[k][1], B[j][0], B[j][1]);
                    // Any distance under 1e-9 ends the search with 0.
                    if (d < bestV) { bestV = d; if (bestV < 1e-9) return 0; }
                }
            }
            // Repeats with the roles swapped, because the nearest pair can be a vertex of B and an
            // edge of A. Only boundary distance is measured, so an outline lying fully inside the
            // other still gives a positive value.
            for (int i = 0; i < B.Count; i++)
            {
                double px = B[i][0], py = B[i][1];
                for (int j = 0, n = A.Count, k = A.Count - 1; j < n; k = j++)
                {
                    double d = SegDist(px, py, A[k][0], A[k][1], A[j][0], A[j][1]);
                    if (d < bestV) { bestV = d; if (bestV < 1e-9) return 0; }
                }
            }
            return bestV;
        }

        private static List<double[]> ShiftPoly(Stamp s, double x, double y)
        {
            var res = new List<double[]>(s.Raw.Count);
            for (int i = 0; i < s.Raw.Count; i++)
                res.Add(new double[] { s.Raw[i][0] - s.RawX0 + x, s.Raw[i][1] - s.RawY0 + y });
            return res;
        }

        // ---- 严格碰撞精核：边相交 + 点在多边形内 ----
        private static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
        {
            // Twice the signed area of triangle a, b, c: positive when c lies left of the
            // direction a→b, zero when the three points are collinear.
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }

        private static bool PolyCross(List<double[]> A, List<double[]> B)
        {
            for (int i = 0; i < A.Count; i++)
            {
                // The modulo closes each outline with the edge from its last vertex to its first.
                double ax = A[i][0], ay = A[i][1], bx = A[(i + 1) % A.Count][0], by = A[(i + 1) % A.Count][1];
                for (int j = 0; j < B.Count; j++)
                {
                    double cx = B[j][0], cy = B[j][1], dx = B[(j + 1) % B.Count][0], dy = B[(j + 1) % B.Count][1];
                    double o1 = Orient(ax, ay, bx, by, cx, cy);
                    double o2 = Orient(ax, ay, bx, by, dx, dy);
                    double o3 = Orient(cx, cy, dx, dy, ax, ay);
                    double o4 = Orient(cx, cy, dx, dy, bx, by);
                    // Only proper crossings count: each edge must have the other edge's endpoints
                    // strictly on opposite sides. Outlines that merely touch, or share a collinear
                    // stretch, are not reported.
                    if (((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0)) &&
                        ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0))) return true;
                }
            }
            return false;
        }

        private static bool PointInPoly(double px, double py, List<double[]> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double yi = poly[i][1], yj = poly[j][1];
                double xi = poly[i][0], xj = poly[j][0];
                // Even-odd ray cast toward +x; a point exactly on an edge can be counted either
                // way.
                if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        private static bool PolyContains(List<double[]> A, List<double[]> B)
        {
            // Catches containment that PolyCross misses: one vertex of either outline inside the
            // other is enough. It also returns true for partial overlaps that put a vertex inside.
            for (int i = 0; i < A.Count; i++) if (PointInPoly(A[i][0], A[i][1], B)) return true;
            for (int j = 0; j < B.Count; j++) if (PointInPoly(B[j][0], B[j][1], A)) return true;
            return false;
        }

        private static Path64 ToPath64(List<double[]> pts, double x0, double y0)
        {
            var p = new Path64(pts.Count);
            // Subtracts the origin before quantizing, so the path is expressed in a local frame.
            for (int i = 0; i < pts.Count; i++) p.Add(new Point64(Qz(pts[i][0] - x0), Qz(pts[i][1] - y0)));
            return p;
        }

        /// <summary>
        /// Grows for the life of the process and is never reset, so ids stay unique across Solve
        /// calls.
        /// </summary>
        private static int _shapeSeq = 0;

        // NFP缓存
        private static readonly Dictionary<long, Paths64> _nfpCache = new Dictionary<long, Paths64>();
        /// <summary>
        /// Miss and hit counts for the NFP cache. They are kept across calls and are only written
        /// to the log.
        /// </summary>
        internal static int _nfpMiss = 0;
        internal static int _nfpHits = 0;

        private static Paths64 GetNfp(PlacedPoly a, Stamp b)
        {
            // ShapeIds are non-negative ints, so the first id fills the high 32 bits and the
            // second the low 32 bits, giving each ordered pair its own key. Ids come from a
            // counter that only grows, and this static cache is emptied at the start of each Solve.
            long key = ((long)a.ShapeId << 32) ^ (uint)b.ShapeId;
            Paths64 r;
            if (!_nfpCache.TryGetValue(key, out r))
            {
                // Convex pieces are computed on first use and stored on the objects passed in, so
                // later lookups with the same objects skip the decomposition.
                if (a.NfpPieces == null) a.NfpPieces = Decompose(a.NfpLocal);
                if (b.NfpPieces == null) b.NfpPieces = Decompose(b.NfpLocal);
                // Minkowski sum of a with the reflection of b. Both local frames are anchored at
                // their minimum corners, so b's offset from a lies inside the result when the
                // interiors of the two outlines overlap.
                r = UnionMinkowski(a.NfpPieces, b.NfpPieces);
                _nfpCache[key] = r;
                _nfpMiss++;
            }
            else _nfpHits++;
            return r;
        }

        // 凹多边形分解为凸块(复用 Decompose)后两两Minkowski求和再并集
        private static Paths64 UnionMinkowski(List<Path64> aPieces, List<Path64> bPieces)
        {
            // Sums every convex piece of a with every reflected convex piece of b; 3 pieces
            // against 4 give 12 sums.
            var acc = new Paths64();
            for (int i = 0; i < aPieces.Count; i++)
                for (int j = 0; j < bPieces.Count; j++)
                {
                    var m = MinkowskiConvex64(aPieces[i], Negate64(bPieces[j]));
                    // Degenerate sums with fewer than three points are dropped before the union.
                    if (m.Count >= 3) acc.Add(m);
                }
            // With no usable sums the result is empty, and NfpClear then finds no collision with
            // that piece.
            if (acc.Count <= 0) return new Paths64();
            // A NonZero union merges the overlapping convex sums into the outline of the whole
            // no-fit region.
            return Clipper.Union(acc, FillRule.NonZero);
        }

        // 把可能含凹顶点的多边形分解为凸块
        private static List<Path64> Decompose(Path64 poly)
        {
            var res = new List<Path64>();
            // Fewer than three points gives no pieces.
            if (poly.Count < 3) return res;
            Path64 P = poly;
            // The reflex tests below assume counter-clockwise order.
            if (!Clipper.IsPositive(P)) P = Clipper.ReversePath(P); // 统一CCW

            var stack = new Stack<Path64>();
            stack.Push(P);
            int guard = 0;
            // Splits polygons depth-first from a stack. The guard caps the work at 4096 pops,
            // after which anything still on the stack is not added.
            while (stack.Count > 0 && guard++ < 4096)
            {
                var cur = stack.Pop();
                if (cur.Count < 3) continue;
                int n = cur.Count;
                // 找第一个可分割的凹顶点(CCW时凹顶点叉积为负)
                int concave = -1;
                int concaveSplit = -1;
                for (int i = 0; i < n; i++)
                {
                    long cross = Cross64(cur[(i + n - 1) % n], cur[i], cur[(i + 1) % n]);
                    // Cross64 is negative at a reflex corner of a CCW polygon. The first reflex
                    // corner that has a usable diagonal is the one split.
                    if (cross < 0)
                    {
                        int split = FindSplit(cur, i);
                        if (split >= 0) { concave = i; concaveSplit = split; break; }
                    }
                }
                // If no reflex corner could be split, the polygon is convex when it has no reflex
                // corner at all. Otherwise no diagonal was found, and the polygon is triangulated
                // instead.
                if (concave < 0)
                {
                    bool anyNeg = false;
                    for (int i = 0; i < n; i++)
                    {
                        if (Cross64(cur[(i + n - 1) % n], cur[i], cur[(i + 1) % n]) < 0) { anyNeg = true; break; }
                    }
                    if (anyNeg) res.AddRange(EarClip(cur)); // 无可用对角线，耳切法出凸块
                    else res.Add(cur);
                }
                else
                {
                    // Both chains include the two ends of the diagonal. For an L with CCW corners
                    // (0,0),(2,0),(2,1),(1,1),(1,2),(0,2), corner (1,1) splits to (0,0), the first
                    // of three equally near ends, giving (1,1),(1,2),(0,2),(0,0) and
                    // (0,0),(2,0),(2,1),(1,1).
                    var a = Chain64(cur, concave, concaveSplit);
                    var b = Chain64(cur, concaveSplit, concave);
                    // A chain of fewer than three points is not a polygon, so the current polygon
                    // is kept whole.
                    if (a.Count < 3 || b.Count < 3) res.Add(cur);
                    else { stack.Push(a); stack.Push(b); }
                }
            }
            return res;
        }

        // 耳切法三角剖分
        private static List<Path64> EarClip(Path64 poly)
        {
            var tris = new List<Path64>();
            // Works on a copy, so the input path is not changed.
            var verts = new List<Point64>(poly);
            int guard = 0;
            while (verts.Count > 3 && guard++ < 4096)
            {
                int nn = verts.Count;
                bool found = false;
                for (int i = 0; i < nn; i++)
                {
                    Point64 pPrev = verts[(i + nn - 1) % nn], pCur = verts[i], pNext = verts[(i + 1) % nn];
                    // Only convex or straight corners can be ears, given the CCW order that
                    // Decompose sets up.
                    if (Cross64(pPrev, pCur, pNext) >= 0)
                    {
                        bool isEar = true;
                        for (int j = 0; j < nn; j++)
                        {
                            // The corner's own neighbours are skipped; any other vertex inside or
                            // on the triangle blocks the ear.
                            if (j == (i + nn - 1) % nn || j == i || j == (i + 1) % nn) continue;
                            if (PointInTriangle(verts[j], pPrev, pCur, pNext)) { isEar = false; break; }
                        }
                        if (isEar)
                        {
                            tris.Add(new Path64 { pPrev, pCur, pNext });
                            // One ear is removed per pass, and the scan restarts from index 0 on
                            // the smaller polygon.
                            verts.RemoveAt(i);
                            found = true;
                            break;
                        }
                    }
                }
                // Finding no ear means no progress, so the loop stops instead of spinning until
                // the guard runs out.
                if (!found) break;
            }
            // Whatever remains, either three points or a polygon in which no ear was found, is
            // added as it is.
            if (verts.Count >= 3) tris.Add(new Path64(verts));
            return tris;
        }

        private static bool PointInTriangle(Point64 q, Point64 a, Point64 b, Point64 c)
        {
            long d1 = Cross64(a, b, q), d2 = Cross64(b, c, q), d3 = Cross64(c, a, q);
            bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
            bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
            // True when q is inside or on the boundary, that is, when the three signed areas never
            // take both signs. A point on an edge therefore blocks an ear.
            return !(hasNeg && hasPos);
        }

        // 对角线分割点判定(顶点i为凹顶点)：
        //   返回距i最近、使[i..j]和[j..i]均为简单子多边形的顶点索引j；-1=未找到。
        private static int FindSplit(Path64 p, int i)
        {
            int n = p.Count;
            Point64 pi = p[i];
            int best = -1;
            double bestDist = double.MaxValue;
            for (int j = 0; j < n; j++)
            {
                // Skips i itself and its two neighbours, because their segments to i are polygon
                // edges.
                if (j == i || (j + 1) % n == i || (i + 1) % n == j) continue;
                Point64 pj = p[j];
                if (IsDiagonal(p, i, j))
                {
                    // Squared length is enough for ranking. Because the comparison is strict, ties
                    // keep the lowest index.
                    double d = (double)(pi.X - pj.X) * (double)(pi.X - pj.X) + (double)(pi.Y - pj.Y) * (double)(pi.Y - pj.Y);
                    if (d < bestDist) { bestDist = d; best = j; }
                }
            }
            return best;
        }

        // IsDiagonal(i,j)：两子链均为简单子链。
        //   - 线段(p[i],p[j])与不含i、j的边无任何相交;
        //   - 线段中点在多边形内。
        private static bool IsDiagonal(Path64 p, int i, int j)
        {
            int n = p.Count;
            Point64 pi = p[i], pj = p[j];
            for (int k = 0; k < n; k++)
            {
                int k2 = (k + 1) % n;
                // Edges that touch i or j share an endpoint with the diagonal and would always
                // test as touching.
                if (k == i || k2 == i || k == j || k2 == j) continue;
                // SegIntersect64 also counts touching, so a diagonal that passes through another
                // vertex is rejected.
                if (SegIntersect64(pi, pj, p[k], p[k2])) return false;
            }
            // The midpoint uses integer division, which truncates toward zero. A segment that
            // crosses no edge lies fully inside or fully outside, so one midpoint decides.
            long mx = (pi.X + pj.X) / 2, my = (pi.Y + pj.Y) / 2;
            return PointInPoly64(p, mx, my);
        }

        private static bool SegIntersect64(Point64 a, Point64 b, Point64 c, Point64 d)
        {
            long o1 = Cross64(a, b, c), o2 = Cross64(a, b, d), o3 = Cross64(c, d, a), o4 = Cross64(c, d, b);
            if (((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0)) && ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0))) return true;
            // The collinear cases catch endpoints lying on the other segment, which the strict
            // test above ignores.
            if (o1 == 0 && OnSeg64(a, b, c)) return true;
            if (o2 == 0 && OnSeg64(a, b, d)) return true;
            if (o3 == 0 && OnSeg64(c, d, a)) return true;
            if (o4 == 0 && OnSeg64(c, d, b)) return true;
            return false;
        }

        private static bool OnSeg64(Point64 a, Point64 b, Point64 c)
        {
            // Only a box test. This is enough because it is called only when the three points are
            // already known to be collinear.
            return Math.Min(a.X, b.X) <= c.X && c.X <= Math.Max(a.X, b.X) &&
                   Math.Min(a.Y, b.Y) <= c.Y && c.Y <= Math.Max(a.Y, b.Y);
        }

        private static bool PointInPoly64(Path64 p, long x, long y)
        {
            bool inside = false;
            int n = p.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                long xi = p[i].X, yi = p[i].Y, xj = p[j].X, yj = p[j].Y;
                // Even-odd ray cast computed in doubles, so the slope division does not truncate.
                if ((yi > y) != (yj > y) && x < (double)(xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        private static Path64 Chain64(Path64 p, int from, int to)
        {
            var res = new Path64();
            int n = p.Count;
            // Walks forward with wrap-around from from to to, both included; when from equals to,
            // the result is one point.
            int i = from;
            while (true)
            {
                res.Add(p[i]);
                if (i == to) break;
                i = (i + 1) % n;
            }
            return res;
        }

        // ---------- 双"Path64" Minkowski和 (标准CCW算法) ----------
        private static long Cross64(Point64 o, Point64 a, Point64 b) { return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X); }

        // 凸多边形Minkowski和：A、B均统一为CCW，边角度合并法产出A⊕B的CCW凸多边形。
        private static Path64 MinkowskiConvex64(Path64 a, Path64 b)
        {
            // Cross64 gives (a−o)×(b−o) in 64-bit integers. Both inputs are made counter-clockwise
            // here, which undoes the clockwise order of a CCW piece that has passed through
            // Negate64.
            if (!Clipper.IsPositive(a)) a = Clipper.ReversePath(a); // 安全：统一CCW
            if (!Clipper.IsPositive(b)) b = Clipper.ReversePath(b);

            // Starting both at their lowest, then leftmost, vertex makes their sum the lowest
            // vertex of the result.
            int ia = LowestIndex64(a);
            int ib = LowestIndex64(b);

            var ea = EdgesFrom64(a, ia);
            var eb = EdgesFrom64(b, ib);

            var res = new Path64();
            Point64 cur = new Point64(a[ia].X + b[ib].X, a[ia].Y + b[ib].Y);
            res.Add(cur);

            int i = 0, j = 0;
            while (i < ea.Count || j < eb.Count)
            {
                // Merges the two edge lists by angle, taking a's edge on ties. Two unit squares
                // give (0,0),(1,0),(2,0),(2,1),(2,2),(1,2),(0,2),(0,1), and the collinear cleanup
                // leaves the 2×2 square.
                if (i >= ea.Count || (j < eb.Count && eb[j].Item3 < ea[i].Item3)) { cur = new Point64(cur.X + eb[j].Item1, cur.Y + eb[j].Item2); j++; }
                else { cur = new Point64(cur.X + ea[i].Item1, cur.Y + ea[i].Item2); i++; }
                res.Add(cur);
            }
            // After all edges the walk is back at the start, so the repeated closing point is
            // removed.
            if (res.Count > 1 && res[res.Count - 1].X == res[0].X && res[res.Count - 1].Y == res[0].Y)
                res.RemoveAt(res.Count - 1);
            return CleanCollinear64(res);
        }

        // 边向量生成器
        private static List<(long, long, double)> EdgesFrom64(Path64 p, int start)
        {
            var edges = new List<(long, long, double)>();
            int n = p.Count;
            double prev = double.NegativeInfinity;
            double unrolled = 0;
            for (int k = 0; k < n; k++)
            {
                int idx = (start + k) % n, nextIdx = (idx + 1) % n;
                long dx = p[nextIdx].X - p[idx].X, dy = p[nextIdx].Y - p[idx].Y;
                // Zero-length edges from repeated points are skipped.
                if (dx == 0 && dy == 0) continue;
                double ang = Math.Atan2(dy, dx);
                // Atan2 gives (−π, π]. Starting from the lowest vertex of a CCW convex polygon,
                // the angles rise up to π and then jump negative, so 2π is added from that point
                // on to keep the list ascending for the merge.
                if (ang < prev - 1e-12) unrolled += 2.0 * Math.PI; // 角度展开保持升序
                var shifted = ang + unrolled;
                // prev stores the raw angle, so a wrap is detected within atan2's own range.
                prev = shifted - unrolled;
                edges.Add((dx, dy, shifted));
            }
            return edges;
        }

        private static int LowestIndex64(Path64 p)
        {
            int best = 0;
            for (int k = 1; k < p.Count; k++)
                if (p[k].Y < p[best].Y || (p[k].Y == p[best].Y && p[k].X < p[best].X)) best = k;
            return best;
        }

        private static Path64 CleanCollinear64(Path64 p)
        {
            if (p.Count < 3) return p;
            var res = new Path64();
            int n = p.Count;
            for (int i = 0; i < n; i++)
                if (Cross64(p[(i + n - 1) % n], p[i], p[(i + 1) % n]) != 0) res.Add(p[i]);
            // If fewer than three turning vertices remain, the input comes back unchanged.
            return res.Count >= 3 ? res : p;
        }

        private static Path64 Negate64(Path64 p)
        {
            var res = new Path64(p.Count);
            // Reflects every point through the origin and reverses the order, giving −B for the
            // no-fit sum. MinkowskiConvex64 sets the orientation again.
            for (int i = p.Count - 1; i >= 0; i--) res.Add(new Point64(-p[i].X, -p[i].Y));
            return res;
        }

        // NFP判定：候选参考点落入任一已放裁片NFP内部即碰撞
        private static bool NfpClear(List<PlacedPoly> polys, Stamp s, int rx, int ry)
        {
            // fp is the candidate outline's minimum corner in grid millimetres, the same anchor
            // that NfpLocal uses.
            double fpX = rx + s.OffX, fpY = ry + s.OffY;
            for (int i = 0; i < polys.Count; i++)
            {
                var B = polys[i];
                // Skips placed outlines whose box cannot meet the candidate's stamp box; boxes
                // that only touch are skipped as well.
                if (fpX >= B.X1 || B.X0 >= fpX + s.W || fpY >= B.Y1 || B.Y0 >= fpY + s.H) continue;
                var nfp = GetNfp(B, s);
                // q is the candidate's anchor relative to the placed piece's anchor. For a placed
                // 100×50 rectangle at (0,0) and the same rectangle tried at (60,0), q is (600000,
                // 0), which lies inside the NFP spanning −100 to 100 mm in x, so the spot is
                // refused.
                var q = new Point64(Qz(fpX - B.X0), Qz(fpY - B.Y0));
                for (int k = 0; k < nfp.Count; k++)
                    if (Clipper.PointInPolygon(q, nfp[k]) == PointInPolygonResult.IsInside) return false;
            }
            return true;
        }

        private static bool ExactClear(List<PlacedPoly> polys, List<double[]> cand, double cx0, double cy0, double cx1, double cy1, double gap)
        {
            for (int i = 0; i < polys.Count; i++)
            {
                var B = polys[i];
                // The box prefilter is widened by gap on every side before the exact crossing and
                // containment tests.
                if (B.X1 + gap < cx0 || B.X0 - gap > cx1 || B.Y1 + gap < cy0 || B.Y0 - gap > cy1) continue;
                if (PolyCross(cand, B.Pts)) return false;
                if (PolyContains(cand, B.Pts)) return false;
            }
            return true;
        }

        private static bool ClearOfPlaced(List<PlacedPoly> polys, Stamp s, int rx, int ry)
        {
            // Builds the candidate outline at the stamp's anchor on the grid, then its bounding
            // box.
            var cand = ShiftPoly(s, rx + s.OffX, ry + s.OffY);
            double nx0 = double.MaxValue, ny0 = double.MaxValue, nx1 = double.MinValue, ny1 = double.MinValue;
            for (int v = 0; v < cand.Count; v++)
            {
                if (cand[v][0] < nx0) nx0 = cand[v][0];
                if (cand[v][0] > nx1) nx1 = cand[v][0];
                if (cand[v][1] < ny0) ny0 = cand[v][1];
                if (cand[v][1] > ny1) ny1 = cand[v][1];
            }
            for (int i = 0; i < polys.Count; i++)
            {
                var B = polys[i];
                // Unlike ExactClear, boxes that only touch are skipped without an exact test.
                if (nx1 <= B.X0 || B.X1 <= nx0 || ny1 <= B.Y0 || B.Y1 <= ny0) continue;
                if (PolyCross(cand, B.Pts)) return false;
                if (PolyContains(cand, B.Pts)) return false;
            }
            return true;
        }

        private static List<int[]> FourCorners(R hole, int w, int h)
        {
            var res = new List<int[]>(4);
            // Returns no spots when the hole is narrower or shorter than the box.
            if (hole.W < w || hole.H < h) return res;
            // The four origins that put a w×h box flush into each corner of the hole; they
            // coincide when the box fits the hole exactly.
            int xMin = hole.X1, yMin = hole.Y1, xMax = hole.X2 - w, yMax = hole.Y2 - h;
            res.Add(new[] { xMin, yMin });
            res.Add(new[] { xMin, yMax });
            res.Add(new[] { xMax, yMin });
            res.Add(new[] { xMax, yMax });
            return res;
        }

        private static List<int[]> OrderByNormal(List<int[]> cands, double nx, double ny)
        {
            // Sorts by descending dot product with (nx, ny), with ties kept in input order. With
            // normal (−0.1, 1), (0, 100) scores 100 and (50, 0) scores −5, so (0, 100) comes
            // first.
            if (cands.Count < 2) return cands;
            var scored = new List<KeyValuePair<double, int>>(cands.Count);
            for (int i = 0; i < cands.Count; i++)
                scored.Add(new KeyValuePair<double, int>(nx * cands[i][0] + ny * cands[i][1], i));
            scored.Sort((a, b) => a.Key == b.Key ? a.Value.CompareTo(b.Value) : b.Key.CompareTo(a.Key));
            var res = new List<int[]>(cands.Count);
            for (int i = 0; i < scored.Count; i++) res.Add(cands[scored[i].Value]);
            return res;
        }

        private static int[] InsideRefine(R fr, Stamp s, int x, int y, int pdx, int pdy)
        {
            // Pushes the stamp against the side of the free rectangle named by the sign of pdx and
            // pdy; a zero sign keeps that coordinate. Returns null if the result leaves the
            // rectangle.
            if (pdx < 0) x = fr.X1; else if (pdx > 0) x = fr.X2 - s.W;
            if (pdy < 0) y = fr.Y1; else if (pdy > 0) y = fr.Y2 - s.H;
            if (x < fr.X1 || y < fr.Y1 || x + s.W > fr.X2 || y + s.H > fr.Y2) return null;
            return new[] { x, y };
        }

        private static bool Quick(Grid g, Stamp s, int ox, int oy)
        {
            if (ox < 0 || oy < 0 || ox + s.W > g.W || oy + s.H > g.H) return false;
            // Cheaper than Fits: it checks only the corner and edge cells and skips the full mask
            // scan.
            return CornerProbe(g, s, ox, oy) && EdgePrecheck(g, s, ox, oy);
        }

        // 方向蠕动探针
        private static int Probe(Grid g, Stamp s, int x, int y, int dx, int dy, int maxStep)
        {
            int step = 0;
            while (step < maxStep && Quick(g, s, x + dx * (step + 1), y + dy * (step + 1))) step++;
            while (step > 0 && !Fits(g, s, x + dx * step, y + dy * step)) step--;
            return step;
        }

        private static int[] Refine(Grid g, Stamp s, int x, int y, int pdx, int pdy)
        {
            // With no push direction the position comes back unchanged.
            if (pdx == 0 && pdy == 0) return new[] { x, y };
            int moves = 0;
            // Alternates a vertical probe and a horizontal probe of up to 256 cells each. It stops
            // when neither axis moves or when MaxMovement moves have been made.
            while (moves < MaxMovement)
            {
                bool progressed = false;
                if (pdy != 0)
                {
                    int step = Probe(g, s, x, y, 0, pdy, 256);
                    if (step > 0) { y += pdy * step; progressed = true; moves++; }
                }
                if (pdx != 0)
                {
                    int step = Probe(g, s, x, y, pdx, 0, 256);
                    if (step > 0) { x += pdx * step; progressed = true; moves++; }
                }
                if (!progressed) break;
            }
            return new[] { x, y };
        }

        // 方孔细化
        private static bool RefineBox(double[] b, List<R> obs, int gw, int gh, double tol, out double[] res)
        {
            // The box is [left, top, right, bottom] in grid cells, where top is the smaller y.
            double L = b[0], T = b[1], R0 = b[2], B = b[3];
            for (int iter = 0; iter < 100; iter++)
            {
                // A box that lies outside the grid by more than Eps is returned as a failure;
                // pushes can send it there.
                bool inside = L >= -Eps && T >= -Eps && R0 <= gw + Eps && B <= gh + Eps;
                if (inside)
                {
                    // With tol above 0.02, these tests reject boxes that leave a sliver thinner
                    // than tol against a grid edge. FillSheet passes 0, which turns them off.
                    if (T > 0.01 && T <= tol - 0.01) inside = false;
                    if (B < gh - 0.01 && B >= gh - tol + 0.01) inside = false;
                    if (L > 0.01 && L <= tol - 0.01) inside = false;
                    if (R0 < gw - 0.01 && R0 >= gw - tol + 0.01) inside = false;
                }
                if (!inside) { res = new[] { L, T, R0, B }; return false; }

                double cxB = (L + R0) * 0.5, cyB = (T + B) * 0.5;
                double dlX = 0, dlY = 0, score = double.MaxValue;
                bool any = false, overlaps = false;
                for (int i = 0; i < obs.Count; i++)
                {
                    var o = obs[i];
                    // The overlap test is shrunk by 2e-6, so boxes that only touch an obstacle are
                    // not pushed.
                    if (!(L < o.X2 - 2e-6 && o.X1 < R0 - 2e-6 && T < o.Y2 - 2e-6 && o.Y1 < B - 2e-6)) continue;
                    overlaps = true;
                    double cxO = (o.X1 + o.X2) * 0.5, cyO = (o.Y1 + o.Y2) * 0.5;
                    // Each overlapping obstacle proposes a move along x toward the side where the
                    // box's centre lies, and likewise along y. The smallest squared move over all
                    // obstacles wins, with the earliest kept on ties. Where the centres are equal
                    // on an axis, nothing is proposed on that axis.
                    if (cxB > cxO) { double mv = o.X2 - L, sc = mv * mv; if (sc < score) { score = sc; dlX = mv; dlY = 0; any = true; } }
                    else if (cxO > cxB) { double mv = o.X1 - R0, sc = mv * mv; if (sc < score) { score = sc; dlX = mv; dlY = 0; any = true; } }
                    if (cyB > cyO) { double mv = o.Y2 - T, sc = mv * mv; if (sc < score) { score = sc; dlX = 0; dlY = mv; any = true; } }
                    else if (cyO > cyB) { double mv = o.Y1 - B, sc = mv * mv; if (sc < score) { score = sc; dlX = 0; dlY = mv; any = true; } }
                }

                // When no move is proposed, the call succeeds only if nothing overlapped. An
                // overlap whose centres coincide on both axes fails.
                if (!any)
                {
                    res = new[] { L, T, R0, B };
                    return !overlaps; // 完全无碰&未越界=合法
                }
                // Example: a 20×20 box at (0,0), with 3-cell border strips, first moves 3 in y out
                // of the low-y strip (found first, so it wins the tie with a 3-cell x move). It
                // then moves 3 in x out of the left strip and ends clear at (3,3).
                L += dlX; R0 += dlX;
                T += dlY; B += dlY;
            }
            // Reaching 100 rounds counts as a failure.
            res = new[] { L, T, R0, B };
            return false;
        }

        // ===================================================== 环境参数 =====================================================

        // 外轮廓分带数
        private static int GuessBands()
        {
            // Reads CNS_BANDS once, through the static ShapeBands field. A value that is missing,
            // unparsable or outside 1..200 gives 6.
            if (!int.TryParse(Environment.GetEnvironmentVariable("CNS_BANDS"), out int b)
                || b < 1 || b > 200) return 6;
            return b;
        }

        // 精确碰撞复核
        private static bool ExactOk(List<PlacedPoly> polys, Stamp s, int x, int y, double spacing)
        {
            // Places the outline at the stamp's anchor and tests it with the fixed CollisionTol
            // prefilter margin.
            var cand = ShiftPoly(s, x + s.OffX, y + s.OffY);
            double cx0 = double.MaxValue, cy0 = double.MaxValue, cx1 = double.MinValue, cy1 = double.MinValue;
            for (int v = 0; v < cand.Count; v++)
            {
                if (cand[v][0] < cx0) cx0 = cand[v][0];
                if (cand[v][0] > cx1) cx1 = cand[v][0];
                if (cand[v][1] < cy0) cy0 = cand[v][1];
                if (cand[v][1] > cy1) cy1 = cand[v][1];
            }
            const double gap = CollisionTol;
            return ExactClear(polys, cand, cx0, cy0, cx1, cy1, gap);
        }

        // gap*裕度
        private static double GatePad()
        {
            // CNS_GATEPAD must parse and lie in [0, 3], otherwise 1.2 is used; the negated
            // comparisons also reject NaN.
            if (!double.TryParse(Environment.GetEnvironmentVariable("CNS_GATEPAD"), out double p)
                || !(p >= 0) || !(p <= 3)) return 1.2;
            return p;
        }

        // MTV最小平移推离定位
        private static bool RefineMTV(List<int[]> placed, Stamp s, int gw, int gh, ref int x, ref int y)
        {
            // Works on integer boxes [x, y, w, h] in placed. Returns false once the stamp leaves
            // the grid, when an overlap has coinciding centres on both axes, or after 100 rounds;
            // returns true when nothing overlaps.
            for (int iter = 0; iter < 100; iter++)
            {
                if (x < 0 || y < 0 || x + s.W > gw || y + s.H > gh) return false;
                double rcx = x + s.W * 0.5, rcy = y + s.H * 0.5;
                double bestSq = double.MaxValue, dx = 0, dy = 0;
                for (int i = 0; i < placed.Count; i++)
                {
                    var q = placed[i];
                    int qx1 = q[0], qy1 = q[1], qx2 = q[0] + q[2], qy2 = q[1] + q[3];
                    bool overlap = x < qx2 && qx1 < x + s.W && y < qy2 && qy1 < y + s.H;
                    if (!overlap) continue;
                    double qcx = (qx1 + qx2) * 0.5, qcy = (qy1 + qy2) * 0.5;
                    // Same push rule as RefineBox: each overlapping box proposes one x move and
                    // one y move toward the side of the stamp's centre, and the smallest squared
                    // move wins and is applied after rounding.
                    if (rcx > qcx)
                    {
                        double mtv = qx2 - x, sc = mtv * mtv;
                        if (sc < bestSq) { bestSq = sc; dx = mtv; dy = 0; }
                    }
                    else if (qcx > rcx)
                    {
                        double mtv = qx1 - (x + s.W), sc = mtv * mtv;
                        if (sc < bestSq) { bestSq = sc; dx = mtv; dy = 0; }
                    }
                    if (rcy > qcy)
                    {
                        double mtv = qy2 - y, sc = mtv * mtv;
                        if (sc < bestSq) { bestSq = sc; dx = 0; dy = mtv; }
                    }
                    else if (qcy > rcy)
                    {
                        double mtv = qy1 - (y + s.H), sc = mtv * mtv;
                        if (sc < bestSq) { bestSq = sc; dx = 0; dy = mtv; }
                    }
                }
                if (bestSq == double.MaxValue) return true;
                if (dx == 0 && dy == 0) return false;
                x = x + (int)Math.Round(dx);
                y = y + (int)Math.Round(dy);
            }
            return false;
        }

        // SlideFit下滑侧紧贴
        private static bool SlideFit(Grid g, Stamp s, int gw, int gh, ref int x, ref int y)
        {
            int steps = SlideSteps();
            // Tries offsets 1, 2, and so on up to SlideSteps. At each offset a move in +y is tried
            // before +x, and the first one that fits is applied, so only one axis moves.
            for (int step = 1; step <= steps; step++)
            {
                if (y + step + s.H <= gh && Fits(g, s, x, y + step)) { y = y + step; return true; }
                if (x + step + s.W <= gw && Fits(g, s, x + step, y)) { x = x + step; return true; }
            }
            return false;
        }

        private static int SlideSteps()
        {
            // CNS_SLIDE must lie in 0..200, otherwise 60 is used; a value of 0 makes SlideFit try
            // nothing.
            if (!int.TryParse(Environment.GetEnvironmentVariable("CNS_SLIDE"), out int n) || n < 0 || n > 200)
                return 60;
            return n;
        }

        // 兜底候选池增广开关
        private static bool WideCandsOn()
        {
            // Only the exact string "1" turns wide candidate ranking on, and the variable is read
            // on every call.
            return Environment.GetEnvironmentVariable("CNS_WIDE") == "1";
        }

        private static int WideTopK()
        {
            // CNS_WIDEK must lie in 1..2000, otherwise 48 is used. FillSheet reads it once per
            // angle per piece when wide mode is on.
            if (!int.TryParse(Environment.GetEnvironmentVariable("CNS_WIDEK"), out int k) || k < 1 || k > 2000)
                return 48;
            return k;
        }

        // 精确碰撞开关
        private static bool ExactGateOn()
        {
            // Only the exact string "1" enables it.
            return Environment.GetEnvironmentVariable("CNS_EXACT") == "1";
        }

        private static double ExactTol()
        {
            // CNS_EXACTTOL must parse and lie in [0, 2], otherwise 0.2 is used; NaN fails both
            // negated tests.
            if (!double.TryParse(Environment.GetEnvironmentVariable("CNS_EXACTTOL"), out double v) || !(v >= 0) || !(v <= 2))
                return 0.2;
            return v;
        }

        // ===================================================== MaxRects + 核心布局 =====================================================

        // 按水平分带把实心掩码拆成若干矩形占用块
        private static List<R> ShapeBoxes(Stamp s, int ox, int oy)
        {
            // ShapeBands is fixed when the type loads, from CNS_BANDS.
            var res = new List<R>(ShapeBands);
            if (s == null || s.H < 1 || s.W < 1) return res;
            // Band height rounds up: H = 100 with 6 bands gives 17-row bands starting at 0, 17, …,
            // 85, with the last only 15 rows high.
            int bandH = (s.H + ShapeBands - 1) / ShapeBands;
            for (int y0 = 0; y0 < s.H; y0 += bandH)
            {
                int y1 = Math.Min(s.H, y0 + bandH);
                int minX = -1, maxX = -1;
                for (int y = y0; y < y1; y++)
                {
                    int row = y * s.W;
                    for (int x = 0; x < s.W; x++)
                    {
                        if (s.Fill[row + x] == 0) continue;
                        if (minX < 0 || x < minX) minX = x;
                        if (x > maxX) maxX = x;
                    }
                }
                // Each band becomes the box from its leftmost to its rightmost filled column, so
                // free rectangles follow the outline more closely than a single bounding box
                // would. Bands with no filled cell add nothing.
                if (minX >= 0) res.Add(new R(ox + minX, oy + y0, ox + maxX + 1, oy + y1));
            }
            return res;
        }

        private static bool Contains(R a, R b)
        {
            // Edges may coincide, so two equal rectangles contain each other.
            return a.X1 <= b.X1 && a.Y1 <= b.Y1 && a.X2 >= b.X2 && a.Y2 >= b.Y2;
        }

        // MaxRects自由矩形分裂(剔除被包含者)
        private static List<R> MrSplit(List<R> free, R used, double tol)
        {
            var res = new List<R>(free.Count + 8);
            for (int i = 0; i < free.Count; i++)
            {
                var fr = free[i];
                // Rectangles are half-open, so a used box that only touches a free one leaves it
                // untouched.
                if (used.X2 <= fr.X1 || used.X1 >= fr.X2 || used.Y2 <= fr.Y1 || used.Y1 >= fr.Y2)
                {
                    res.Add(fr);
                    continue;
                }
                var parts = new List<R>(4);
                // Produces up to four maximal leftovers: the low-y, high-y, low-x and high-x parts
                // of the free rectangle. Each is kept only if it is thicker than tol, so with tol
                // 49.5 a 40-cell strip beside the used box is dropped.
                if (used.Y1 - tol > fr.Y1) parts.Add(new R(fr.X1, fr.Y1, fr.X2, used.Y1));
                if (fr.Y2 - tol > used.Y2) parts.Add(new R(fr.X1, used.Y2, fr.X2, fr.Y2));
                if (used.X1 - tol > fr.X1) parts.Add(new R(fr.X1, fr.Y1, used.X1, fr.Y2));
                if (fr.X2 - tol > used.X2) parts.Add(new R(used.X2, fr.Y1, fr.X2, fr.Y2));
                for (int k = 0; k < parts.Count; k++)
                {
                    var nr = parts[k];
                    if (nr.W <= 0 || nr.H <= 0) continue;
                    bool covered = false;
                    // A leftover that lies inside a rectangle already kept, or inside a later free
                    // rectangle still to be processed, is redundant and skipped.
                    for (int m = 0; m < res.Count; m++)
                        if (Contains(res[m], nr)) { covered = true; break; }
                    for (int m = i + 1; m < free.Count && !covered; m++)
                        if (Contains(free[m], nr)) covered = true;
                    if (!covered) res.Add(nr);
                }
            }
            return res;
        }

        // 断头切分割
        private static List<R> GuiSplit(List<R> free, R used)
        {
            var res = new List<R>(free.Count + 2);
            for (int i = 0; i < free.Count; i++)
            {
                var fr = free[i];
                int ix1 = Math.Max(used.X1, fr.X1), iy1 = Math.Max(used.Y1, fr.Y1);
                int ix2 = Math.Min(used.X2, fr.X2), iy2 = Math.Min(used.Y2, fr.Y2);
                // If the used box does not intersect the free rectangle, the free rectangle stays
                // as it is.
                if (ix1 >= ix2 || iy1 >= iy2)
                {
                    res.Add(fr);
                    continue;
                }
                int rightW = fr.X2 - ix2, topH = fr.Y2 - iy2;
                // A guillotine cut that keeps only the parts at higher x and higher y than the
                // overlap, with the larger remainder spanning the free rectangle's full extent.
                // With a right remainder of 30 and a top remainder of 10, the right part is full
                // height and the top part stops at the overlap's right edge.
                if (rightW >= topH)
                {
                    if (rightW > 0) res.Add(new R(ix2, fr.Y1, fr.X2, fr.Y2));
                    if (topH > 0) res.Add(new R(fr.X1, iy2, ix2, fr.Y2));
                }
                else
                {
                    if (topH > 0) res.Add(new R(fr.X1, iy2, fr.X2, fr.Y2));
                    if (rightW > 0) res.Add(new R(ix2, fr.Y1, fr.X2, iy2));
                }
            }
            return res;
        }

        // 框内(外扩half)扣除障碍后的自由面积
        private static double FreeAreaInBox(List<R> obs, int x, int y, int w, int h, int gw, int gh, double half)
        {
            // The box is clamped to the grid, then widened by half on every side: a 100×50 stamp
            // at (3,3) with half 3 covers 0..106 by 0..56, an area of 5936.
            double x0 = Math.Max(0.0, x) - half, y0 = Math.Max(0.0, y) - half;
            double x1 = Math.Min(gw, x + w) + half, y1 = Math.Min(gh, y + h) + half;
            if (x1 <= x0 || y1 <= y0) return 0;
            double area = (x1 - x0) * (y1 - y0);
            // Subtracts each obstacle's overlap separately. In the example above, the low-y strip
            // removes 106×3 and the left strip removes 3×53, leaving 5459. A lower score means the
            // spot is more closely surrounded.
            for (int i = 0; i < obs.Count; i++)
            {
                var o = obs[i];
                double ow = Math.Min(x1, (double)o.X2) - Math.Max(x0, (double)o.X1);
                double oh = Math.Min(y1, (double)o.Y2) - Math.Max(y0, (double)o.Y1);
                if (ow > 0 && oh > 0) area -= ow * oh;
            }
            return area;
        }

        private static void AddCand(List<Cand> pool, Stamp s, double ang, int x, int y)
        {
            if (pool.Count >= CandPoolCap) return;
            pool.Add(new Cand { X = x, Y = y, Ang = ang, S = s });
        }

        private static string ShapeKey(List<double[]> outer)
        {
            // The key is the quantized vertex list in order, so pieces with identical outlines
            // share stamps, while the same shape listed from a different start vertex does not.
            var sb = new System.Text.StringBuilder(outer.Count * 12);
            for (int i = 0; i < outer.Count; i++)
                sb.Append(Qz(outer[i][0])).Append(',').Append(Qz(outer[i][1])).Append(';');
            return sb.ToString();
        }

        private static Stamp GetStamp(Dictionary<string, Stamp> cache, Piece p, double angle, double halfGap)
        {
            // Pieces without an outline are keyed on W and H in round-trip format, so only exactly
            // equal sizes share a stamp.
            string shape = p.Outer == null || p.Outer.Count < 3
                ? "rect:" + p.W.ToString("R") + "x" + p.H.ToString("R")
                : ShapeKey(p.Outer);
            // The angle is keyed to six decimals. halfGap is not part of the key, so a stamp built
            // with one gap serves every later gap.
            string key = shape + "@" + angle.ToString("F6");
            Stamp s;
            if (!cache.TryGetValue(key, out s))
            {
                // A null stamp is cached as well, so a failed build is not retried.
                s = BuildStamp(p, angle, halfGap);
                cache[key] = s;
            }
            return s;
        }

        // 单板填充：自由矩形/贴靠候选 → 方向挑选 → 障碍推离 → NFP复核，按剩余自由面积最小评分
        private static List<P> FillSheet(List<Piece> queue, int sid, double boardW, double boardH, double margin, double spacing,
            double[] angles, bool geomAngle, DateTime deadline, int dirX, int dirY, double scoreGap, double jitter,
            double nx, double ny, Dictionary<string, Stamp> stampCache, out List<PlacedPoly> outPolys, Random scoreRng)
        {
            // The grid uses 1 mm cells over the usable area, rounded down, so a 2440.4 board with
            // a 10.6 margin gives floor(2419.2) = 2419 cells.
            int gw = (int)Math.Floor(boardW - 2 * margin);
            int gh = (int)Math.Floor(boardH - 2 * margin);
            var items = new List<P>();
            outPolys = new List<PlacedPoly>();
            // A usable area of less than one cell in either direction places nothing.
            if (gw <= 0 || gh <= 0) return items;

            var grid = new Grid(gw, gh);
            // Stamps carry no gap; spacing is enforced only through the padded obstacle boxes.
            const double halfGap = 0.0;
            // half widens the scoring box in FreeAreaInBox and sets the thickness of the border
            // strips.
            double half = spacing * 0.5;
            // RunOnce always passes its own Random, so this seed formula applies only to other
            // callers; it is the only use of scoreGap.
            var rnd = scoreRng ?? new Random(7919 * (sid + 1) + (int)(scoreGap * 1000.0));
            // Free rectangles start as the whole grid and are split by the band boxes of each
            // placed outline.
            var free = new List<R> { new R(0, 0, gw, gh) };
            // Integer bounding boxes [x, y, w, h] of the placed outlines, used to generate
            // side-by-side candidates.
            var boxes = new List<int[]>();
            // The placed outlines together with their NFP data, which NfpClear checks against.
            var polys = new List<PlacedPoly>();
            // 障碍：四周防护带 + 已放裁片的外扩包围盒
            var obstacles = new List<R>();
            // Half the spacing is rounded to whole cells: spacing 5 gives 2.5, which Math.Round
            // takes to 2 under banker's rounding.
            int band = (int)Math.Round(half);
            // Four strips of thickness 2×band straddle the grid border, half of each lying
            // outside. With spacing 6, band is 3 and the low-y strip covers y from −3 to 3, which
            // keeps boxes 3 cells inside the margin.
            obstacles.Add(new R(-band, -band, gw + band, band));
            obstacles.Add(new R(-band, gh - band, gw + band, gh + band));
            obstacles.Add(new R(-band, band, band, gh - band));
            obstacles.Add(new R(gw - band, band, gw + band, gh - band));

            double minSide = double.MaxValue;
            for (int i = 0; i < queue.Count; i++) minSide = Math.Min(minSide, Math.Min(queue[i].W, queue[i].H));
            // MrSplit drops leftovers thinner than 99% of the smallest side in the queue. If there
            // is no positive side, tol is 0 and every leftover is kept.
            double splitTol = minSide > 0 && minSide < double.MaxValue ? 0.99 * minSide : 0.0;

            int freeMax = 0;
            long candTotal = 0;
            var placedHere = new Dictionary<int, int>();
            bool progressed = true;
            // Passes over the queue repeat until one pass places nothing. Each pass places at most
            // one copy of each piece, so copies of different pieces interleave.
            while (progressed)
            {
                progressed = false;
                for (int qi = 0; qi < queue.Count; qi++)
                {
                    var pc = queue[qi];
                    int done;
                    if (!placedHere.TryGetValue(pc.Pid, out done)) done = 0;
                    // Counts for this sheet are kept apart from pc.Placed, which RunOnce updates
                    // only after it has chosen a sheet, so every try starts from the same totals.
                    if (pc.Placed + done >= pc.Qty) continue;

                    double[] tryAngles;
                    if (geomAngle)
                    {
                        // A0 is cached on the piece. An outline that is null or has fewer than
                        // three points gives 0.
                        if (double.IsNaN(pc.A0)) pc.A0 = PieceA0(pc.Outer);
                        // Geometric mode tries only the principal angle and its quarter turn and
                        // ignores the angle list.
                        tryAngles = new[] { pc.A0, pc.A0 + 90.0 };
                    }
                    else tryAngles = angles;

                    Stamp bestS = null;
                    double bestAng = 0, bestScore = double.MaxValue;
                    int bestX = 0, bestY = 0;

                    // A closure over the best-so-far variables. It pushes the candidate box out of
                    // the obstacles, rounds it, checks the bounds and the NFPs, then scores it;
                    // only a strictly lower score replaces the best.
                    void TryCand(Cand cc)
                    {
                        double[] box;
                        if (!RefineBox(new double[] { cc.X, cc.Y, cc.X + cc.S.W, cc.Y + cc.S.H }, obstacles, gw, gh, 0.0, out box)) return;
                        int rx = (int)Math.Round(box[0]), ry = (int)Math.Round(box[1]);
                        if (rx < 0 || ry < 0 || rx + cc.S.W > gw || ry + cc.S.H > gh || !NfpClear(polys, cc.S, rx, ry)) return;
                        double score = FreeAreaInBox(obstacles, rx, ry, cc.S.W, cc.S.H, gw, gh, half);
                        // Jitter scales the score by a random factor in [1 − jitter, 1 + jitter).
                        // With RunOnce's 0.001, a score of 5459 lands in [5453.5, 5464.5), so near
                        // ties break differently on each try.
                        if (jitter != 0) score *= 1.0 - jitter + 2.0 * jitter * rnd.NextDouble();
                        if (score >= bestScore) return;
                        bestScore = score;
                        bestS = cc.S;
                        bestAng = cc.Ang;
                        bestX = rx;
                        bestY = ry;
                    }

                    var pool = new List<Cand>(4096);
                    for (int ai = 0; ai < tryAngles.Length; ai++)
                    {
                        double ang = tryAngles[ai];
                        var st = GetStamp(stampCache, pc, ang, halfGap);
                        // An angle whose stamp failed to build, or is larger than the grid, is
                        // skipped.
                        if (st == null || st.W > gw || st.H > gh) continue;
                        // The pool is rebuilt for each angle, but bestS and its score carry over
                        // from one angle to the next.
                        pool.Clear();
                        // 自由矩形四角
                        for (int fi = 0; fi < free.Count; fi++)
                        {
                            var fr = free[fi];
                            // Each free rectangle that can hold the stamp offers its four corners.
                            if (fr.W < st.W || fr.H < st.H) continue;
                            AddCand(pool, st, ang, fr.X1, fr.Y1);
                            AddCand(pool, st, ang, fr.X2 - st.W, fr.Y1);
                            AddCand(pool, st, ang, fr.X1, fr.Y2 - st.H);
                            AddCand(pool, st, ang, fr.X2 - st.W, fr.Y2 - st.H);
                        }
                        // 已放裁片左右贴靠
                        for (int bi = 0; bi < boxes.Count; bi++)
                        {
                            // Adds spots to the left and right of each placed box, level with its
                            // low and high y edges. No spacing is added here, because RefineBox
                            // pushes these spots out of the padded obstacle.
                            var bx = boxes[bi];
                            AddCand(pool, st, ang, bx[0] - st.W, bx[1]);
                            AddCand(pool, st, ang, bx[0] + bx[2], bx[1]);
                            AddCand(pool, st, ang, bx[0] - st.W, bx[1] + bx[3] - st.H);
                            AddCand(pool, st, ang, bx[0] + bx[2], bx[1] + bx[3] - st.H);
                        }

                        var picks = new List<Cand>(8);
                        // Wide mode ranks the candidates that lie inside the grid by free-area
                        // score, lowest first and in pool order on ties, and tries the first
                        // WideTopK of them.
                        if (WideCandsOn())
                        {
                            var scored = new List<KeyValuePair<double, int>>(pool.Count);
                            for (int ci = 0; ci < pool.Count; ci++)
                            {
                                var cand = pool[ci];
                                if (cand.X >= 0 && cand.Y >= 0 && cand.X + cand.S.W <= gw && cand.Y + cand.S.H <= gh)
                                    scored.Add(new KeyValuePair<double, int>(FreeAreaInBox(obstacles, cand.X, cand.Y, cand.S.W, cand.S.H, gw, gh, half), ci));
                            }
                            scored.Sort((u, v) => v.Key == u.Key ? u.Value.CompareTo(v.Value) : u.Key.CompareTo(v.Key));
                            int topK = Math.Min(WideTopK(), scored.Count);
                            for (int k = 0; k < topK; k++) picks.Add(pool[scored[k].Value]);
                        }
                        else
                        {
                            // The default mode uses DirTab, which holds eight (x, y) weights: each
                            // pushes toward one extreme of one axis with a 0.1 lean on the other.
                            // Each weight picks the pool spot with the largest dot product, the
                            // first one on ties, so at most eight distinct spots are tried.
                            for (int d = 0; d < DirTab.Length; d += 2)
                            {
                                double wx = DirTab[d], wy = DirTab[d + 1];
                                double bestDot = -1e300;
                                int bestIdx = -1;
                                for (int ci = 0; ci < pool.Count; ci++)
                                {
                                    double dot = pool[ci].X * wx + pool[ci].Y * wy;
                                    if (dot > bestDot) { bestDot = dot; bestIdx = ci; }
                                }
                                if (bestIdx < 0) continue;
                                var cand = pool[bestIdx];
                                bool dup = false;
                                for (int k = 0; k < picks.Count; k++)
                                    if (picks[k].X == cand.X && picks[k].Y == cand.Y) { dup = true; break; }
                                if (!dup) picks.Add(cand);
                            }
                        }
                        candTotal += picks.Count;
                        for (int k = 0; k < picks.Count; k++) TryCand(picks[k]);
                        // The whole pool is tried only when no spot has been accepted yet, at this
                        // angle or an earlier one.
                        if (bestS == null)
                            for (int k = 0; k < pool.Count; k++) TryCand(pool[k]);
                    }

                    // With no acceptable spot, the piece gets no copy in this pass.
                    if (bestS == null || bestX < 0 || bestY < 0 || bestX + bestS.W > gw || bestY + bestS.H > gh) continue;

                    // pad rounds the spacing up to whole cells, so spacing 5.2 keeps stamp boxes
                    // at least 6 cells apart.
                    int pad = (int)Math.Ceiling(spacing);
                    Occupy(grid, bestS, bestX, bestY);
                    // The padded bounding box, not the outline, becomes an obstacle, so later
                    // RefineBox calls keep stamp boxes at least the spacing apart.
                    obstacles.Add(new R(bestX - pad, bestY - pad, bestX + bestS.W + pad, bestY + bestS.H + pad));
                    // Board coordinates add the margin and the stamp offset to the grid cell. W
                    // and H are the stamp's size in cells, not the piece's nominal size.
                    items.Add(new P { Pid = pc.Pid, Sid = sid, X = bestX + margin + bestS.OffX, Y = bestY + margin + bestS.OffY, W = bestS.W, H = bestS.H, Rot = bestAng });
                    // done was read before this copy was placed, so the new value counts it.
                    placedHere[pc.Pid] = done + 1;
                    progressed = true;

                    // The exact outline on the grid, kept for NFP checks and for the adjacency box
                    // below.
                    var pts = ShiftPoly(bestS, bestX + bestS.OffX, bestY + bestS.OffY);
                    double px0 = double.MaxValue, py0 = double.MaxValue, px1 = double.MinValue, py1 = double.MinValue;
                    for (int v = 0; v < pts.Count; v++)
                    {
                        if (pts[v][0] < px0) px0 = pts[v][0];
                        if (pts[v][0] > px1) px1 = pts[v][0];
                        if (pts[v][1] < py0) py0 = pts[v][1];
                        if (pts[v][1] > py1) py1 = pts[v][1];
                    }
                    // The PlacedPoly shares the stamp's NfpLocal and ShapeId, so NFP cache keys
                    // pair shapes rather than individual placements.
                    polys.Add(new PlacedPoly { X0 = px0, Y0 = py0, X1 = px1, Y1 = py1, Pts = pts, NfpLocal = bestS.NfpLocal, ShapeId = bestS.ShapeId, NfpPieces = bestS.NfpPieces });
                    // The box is rounded outward to whole cells.
                    int ix0 = (int)Math.Floor(px0), iy0 = (int)Math.Floor(py0);
                    int ix1 = (int)Math.Ceiling(px1), iy1 = (int)Math.Ceiling(py1);
                    boxes.Add(new[] { ix0, iy0, ix1 - ix0, iy1 - iy0 });

                    // Free rectangles are split by the unpadded band boxes, so the free space
                    // reaches right up to the outline.
                    var bands = ShapeBoxes(bestS, bestX, bestY);
                    for (int bj = 0; bj < bands.Count; bj++) free = MrSplit(free, bands[bj], splitTol);
                    if (free.Count > freeMax) freeMax = free.Count;
                    if (free.Count > MaxFreeBoxes)
                    {
                        // When over the cap, the largest rectangles are kept.
                        free.Sort((r1, r2) => r2.Area.CompareTo(r1.Area));
                        free.RemoveRange(MaxFreeBoxes, free.Count - MaxFreeBoxes);
                    }
                }
            }

            // The diagnostics hold the largest values seen over all calls in the process.
            DiagFreeMax = Math.Max(DiagFreeMax, freeMax);
            if (candTotal > DiagCand) DiagCand = (int)Math.Min(int.MaxValue, candTotal);
            outPolys = polys;
            return items;
        }

        private static List<Piece> ClonePieces(List<Piece> src)
        {
            var res = new List<Piece>(src.Count);
            for (int i = 0; i < src.Count; i++)
                res.Add(new Piece { Pid = src[i].Pid, W = src[i].W, H = src[i].H, Qty = src[i].Qty, Outer = src[i].Outer, Angles = src[i].Angles });
            return res;
        }

        // 排序方案
        private static void SortQueue(List<Piece> q, int mode, Random rng)
        {
            // List.Sort is not stable, so pieces with equal keys can come out in any order.
            switch (mode)
            {
                case 1: // 长边降序
                    q.Sort((a, b) => Math.Max(b.W, b.H).CompareTo(Math.Max(a.W, a.H)));
                    break;
                case 2: // 短边降序
                    q.Sort((a, b) => Math.Min(b.W, b.H).CompareTo(Math.Min(a.W, a.H)));
                    break;
                case 3: // 边长和降序
                    q.Sort((a, b) => (b.W + b.H).CompareTo(a.W + a.H));
                    break;
                case 4: // 面积升序
                    q.Sort((a, b) => (a.W * a.H).CompareTo(b.W * b.H));
                    break;
                case 5: // 面积降序，近等面积随机互换
                    q.Sort((a, b) => (b.W * b.H).CompareTo(a.W * a.H));
                    for (int i = 0; i + 1 < q.Count; i++)
                    {
                        // A single forward pass swaps neighbours whose areas differ by less than
                        // 1, each with even odds, so a piece can move several places if it keeps
                        // winning.
                        if (Math.Abs(q[i].W * q[i].H - q[i + 1].W * q[i + 1].H) < 1.0 && rng.NextDouble() < 0.5)
                        {
                            var t = q[i];
                            q[i] = q[i + 1];
                            q[i + 1] = t;
                        }
                    }
                    break;
                case 6: // 同尺寸归组，再按面积降序
                    q.Sort((a, b) =>
                    {
                        // The rounded width dominates the key and the height breaks ties: 600×300
                        // gives 60000300. Equal rounded sizes sit together, wider ones first, then
                        // ordered by exact area.
                        double ka = Math.Round(a.W) * 100000.0 + Math.Round(a.H);
                        double kb = Math.Round(b.W) * 100000.0 + Math.Round(b.H);
                        if (ka != kb) return kb.CompareTo(ka);
                        return (b.W * b.H).CompareTo(a.W * a.H);
                    });
                    break;
                default: // 面积降序
                    q.Sort((a, b) => (b.W * b.H).CompareTo(a.W * a.H));
                    break;
            }
        }

        // 单轮试排：超限零件各占专板，其余逐板填充
        private static Solution RunOnce(List<Piece> original, double sheetW, double sheetH, double margin, double spacing, int maxSheets,
            RunConfig cfg, Random rng, DateTime deadline, Func<bool> canceled, Func<Solution, bool> onSheet,
            int dirX, int dirY, int boardTries, double nx, double ny, Dictionary<string, Stamp> stampCache)
        {
            // Clones the pieces so the caller's pieces keep their counts; all bookkeeping happens
            // on work.
            var work = ClonePieces(original);
            for (int i = 0; i < work.Count; i++)
            {
                var pc = work[i];
                // Sel gets a random entry from the piece's own angles, offset by the piece's
                // index; a piece with no angles gets 0.
                if (pc.Angles == null || pc.Angles.Count == 0) pc.Sel = 0;
                else pc.Sel = pc.Angles[(rng.Next(pc.Angles.Count) + i) % pc.Angles.Count];
            }

            var sol = new Solution { Tag = cfg.Tag };
            for (int i = 0; i < work.Count; i++)
            {
                var pc = work[i];
                double usableW = sheetW - margin * 2.0;
                double usableH = sheetH - margin * 2.0;
                // A piece fits if either orientation, plus one spacing, fits the usable area.
                // Pieces that do not fit go to boards of their own.
                bool fits = (pc.W + spacing <= usableW && pc.H + spacing <= usableH) || (pc.H + spacing <= usableW && pc.W + spacing <= usableH);
                if (fits) continue;
                // Each copy of an oversize piece gets a board of its own, grown to hold it plus two spacings
                // and two margins. A 1300×1300 piece on a 2440×1220 board with margin 10 and
                // spacing 6 gets a 2440×1332 board.
                for (int c = pc.Placed; c < pc.Qty; c++)
                {
                    // The board grows only in the dimension that needs it, and the piece is set
                    // unrotated at margin plus half a spacing.
                    var sh = new SheetResult
                    {
                        Sid = sol.Sheets.Count,
                        BoardW = Math.Max(sheetW, pc.W + spacing * 2.0 + margin * 2.0),
                        BoardH = Math.Max(sheetH, pc.H + spacing * 2.0 + margin * 2.0)
                    };
                    sh.Items.Add(new P { Pid = pc.Pid, Sid = sh.Sid, X = margin + spacing * 0.5, Y = margin + spacing * 0.5, W = pc.W, H = pc.H, Rot = 0 });
                    sol.Sheets.Add(sh);
                }
                // Marks every copy as placed, so the oversize piece never enters a queue.
                pc.Placed += pc.Qty;
            }

            int sheetNo = 0;
            // Fills at most max(1, maxSheets) regular boards; the oversize boards are not counted.
            while (sheetNo++ < Math.Max(1, maxSheets))
            {
                if ((canceled != null && canceled()) || DateTime.UtcNow > deadline) break;
                var queue = new List<Piece>();
                for (int i = 0; i < work.Count; i++)
                    if (work[i].Placed < work[i].Qty) queue.Add(work[i]);
                // When nothing is left to place, the loop ends.
                if (queue.Count == 0) break;
                SortQueue(queue, cfg.OrderMode, rng);

                SheetResult bestSheet = null;
                // Runs boardTries FillSheet calls on the same queue. They share rng, so the jitter
                // draws, and with them the results, differ between tries.
                for (int t = 0; t < boardTries; t++)
                {
                    double scoreGap;
                    if (t < 2) scoreGap = 0.5 * margin;
                    else scoreGap = 0.125 * margin + 1.25 * margin * Math.Min(1.0, rng.NextDouble());
                    double jitter = 0.001;
                    List<PlacedPoly> polys;
                    var items = FillSheet(queue, sol.Sheets.Count, sheetW, sheetH, margin, spacing, cfg.Angles, cfg.GeomAngle, deadline,
                        dirX, dirY, scoreGap, jitter, nx, ny, stampCache, out polys, rng);
                    // A try that places nothing is ignored.
                    if (items.Count == 0) continue;
                    var sh = new SheetResult { Sid = sol.Sheets.Count, BoardW = sheetW, BoardH = sheetH, Items = items, Polys = polys };
                    // Boards are compared here under the non-final rules.
                    if (bestSheet == null || CmpBoard(sh, bestSheet, false, dirX, dirY) > 0) bestSheet = sh;
                    if (canceled != null && canceled()) break;
                }
                // If no try placed anything, the run stops and the remaining copies stay unplaced.
                if (bestSheet == null || bestSheet.Items.Count == 0) break;

                var byPid = new Dictionary<int, Piece>();
                for (int i = 0; i < work.Count; i++) byPid[work[i].Pid] = work[i];
                // Placed counts grow only for the chosen sheet.
                for (int i = 0; i < bestSheet.Items.Count; i++) byPid[bestSheet.Items[i].Pid].Placed++;
                sol.Sheets.Add(bestSheet);
                // A true return from onSheet ends the run early with the sheets made so far.
                if (onSheet != null && onSheet(sol)) break;
            }

            sol.Unplaced = Unplaced(work);
            // Final means every copy got a board.
            sol.Final = sol.Unplaced == 0;
            sol.DirX = dirX;
            sol.DirY = dirY;
            return sol;
        }

        private static bool Eq(double a, double b)
        {
            // A relative test for non-negative values: 100 and 100.000005 are equal, while 0
            // equals only 0.
            return a >= b * EqEps && b >= a * EqEps;
        }

        private static int PlacedCount(Solution s)
        {
            int n = 0;
            // Counts placements over all sheets, including the oversize boards.
            for (int i = 0; i < s.Sheets.Count; i++) n += s.Sheets[i].Items.Count;
            return n;
        }

        private static double BoxSum(Solution s)
        {
            // Sums, for each sheet, the area of the box from the board origin to the furthest item
            // corner.
            double sum = 0;
            for (int i = 0; i < s.Sheets.Count; i++)
            {
                var sh = s.Sheets[i];
                double mx = 0, my = 0;
                for (int k = 0; k < sh.Items.Count; k++)
                {
                    var it = sh.Items[k];
                    mx = Math.Max(mx, it.X + it.W);
                    my = Math.Max(my, it.Y + it.H);
                }
                sum += mx * my;
            }
            return sum;
        }

        private static bool IsBetter(Solution cand, Solution best)
        {
            // Any solution beats none.
            if (best == null) return true;
            bool candEmpty = PlacedCount(cand) == 0;
            bool bestEmpty = PlacedCount(best) == 0;
            // A solution with placements beats an empty one.
            if (candEmpty != bestEmpty) return bestEmpty;
            // Next, a complete solution beats an incomplete one, and fewer sheets beat more.
            if (cand.Final != best.Final) return cand.Final;
            if (cand.Sheets.Count != best.Sheets.Count) return cand.Sheets.Count < best.Sheets.Count;
            if (cand.Sheets.Count == 0) return false;
            // With equal sheet counts, sheets are compared from last to first and the first
            // difference decides; a full tie keeps the current best.
            for (int i = cand.Sheets.Count - 1; i >= 0; i--)
            {
                int c = CmpBoard(cand.Sheets[i], best.Sheets[i], cand.Final, cand.DirX, cand.DirY);
                if (c != 0) return c > 0;
            }
            return false;
        }

        // 单板比较：>0 表示a更优
        private static int CmpBoard(SheetResult a, SheetResult b, bool final, int dirX, int dirY)
        {
            bool aEmpty = a.Items.Count == 0, bEmpty = b.Items.Count == 0;
            // A non-empty board beats an empty one.
            if (aEmpty != bEmpty) return bEmpty ? 1 : -1;

            // Final comparisons use the area of the used bounding box, the others the board area.
            // When b's value is zero, a wins if its own value is non-zero and loses otherwise.
            double da = BoardDenom(a, final), db = BoardDenom(b, final);
            if (db == 0) return da != 0 ? 1 : -1;
            if (da == 0) return -1;

            if (final)
            {
                // For final solutions, the lower material price wins first.
                double ua = UsedPrice(a), ub = UsedPrice(b);
                if (!Eq(ua, ub)) return ua < ub ? 1 : -1;
            }

            // Next, more items per used bounding-box area (floored at 1) wins, then more nominal
            // item area, then a smaller front area, then a smaller product of extents.
            double densA = a.Items.Count / Math.Max(BoardUsedArea(a), 1.0);
            double densB = b.Items.Count / Math.Max(BoardUsedArea(b), 1.0);
            if (!Eq(densA, densB)) return densA > densB ? 1 : -1;

            double areaA = BoardPieceArea(a), areaB = BoardPieceArea(b);
            if (!Eq(areaA, areaB)) return areaA > areaB ? 1 : -1;

            // Front areas are computed once and cached on the sheet.
            if (a.FrontArea < 0) a.FrontArea = FrontLineArea(a, dirX, dirY);
            if (b.FrontArea < 0) b.FrontArea = FrontLineArea(b, dirX, dirY);
            if (!Eq(a.FrontArea, b.FrontArea)) return a.FrontArea < b.FrontArea ? 1 : -1;

            double dimA = DimX(a, dirX, dirY) * DimY(a, dirX, dirY);
            double dimB = DimX(b, dirX, dirY) * DimY(b, dirX, dirY);
            if (!Eq(dimA, dimB)) return dimA < dimB ? 1 : -1;
            return 0;
        }

        // 用料计价：已用条带 + 余料折算
        private static double UsedPrice(SheetResult sh)
        {
            if (sh.Items.Count == 0) return 0;
            double usedX = 0, usedY = 0;
            for (int i = 0; i < sh.Items.Count; i++)
            {
                var it = sh.Items[i];
                if (it.X + it.W > usedX) usedX = it.X + it.W;
                if (it.Y + it.H > usedY) usedY = it.Y + it.H;
            }
            // minLen, minArea, restRate and offcutArea are all zero, so a positive leftover makes
            // restPrice 0 and the price reduces to usedX × BoardH. For example, usedX 1800 on a
            // 2440×1220 board gives 2196000.
            double usedArea = usedX * sh.BoardH;
            double offcutArea = 0;
            double restArea = sh.BoardW * sh.BoardH - usedArea - offcutArea;
            double minLen = 0, minArea = 0, restRate = 0;
            double ex = Math.Max(0, usedX), ey = Math.Max(0, usedY);
            double restPrice;
            if (restArea > Math.Max(minArea, minLen * minLen) && (sh.BoardW - ex > minLen || sh.BoardH - ey > minLen))
                restPrice = (restArea - minArea) * restRate + minArea * 0.95;
            else
                restPrice = restArea * 0.95;
            double usedPrice = usedArea + 0.95 * offcutArea;
            return 1.0 * (usedPrice + restPrice);
        }

        private static double BoardDenom(SheetResult sh, bool final)
        {
            // Final comparisons divide by the used bounding box, the others by the whole board.
            if (final) return BoardUsedArea(sh);
            return sh.BoardW * sh.BoardH;
        }

        private static double BoardUsedArea(SheetResult sh)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            for (int i = 0; i < sh.Items.Count; i++)
            {
                var it = sh.Items[i];
                if (it.X < x0) x0 = it.X;
                if (it.Y < y0) y0 = it.Y;
                if (it.X + it.W > x1) x1 = it.X + it.W;
                if (it.Y + it.H > y1) y1 = it.Y + it.H;
            }
            // With no items the box stays inverted, which yields 0.
            if (x1 <= x0 || y1 <= y0) return 0;
            return (x1 - x0) * (y1 - y0);
        }

        private static double BoardPieceArea(SheetResult sh)
        {
            double sum = 0;
            for (int i = 0; i < sh.Items.Count; i++) sum += sh.Items[i].W * sh.Items[i].H;
            return sum;
        }

        private static double DimX(SheetResult sh, int dirX, int dirY)
        {
            double x0 = double.MaxValue, x1 = double.MinValue;
            for (int i = 0; i < sh.Items.Count; i++)
            {
                var it = sh.Items[i];
                if (it.X < x0) x0 = it.X;
                if (it.X + it.W > x1) x1 = it.X + it.W;
            }
            if (x1 <= x0) return 0;
            // For a negative direction the extent runs from the leftmost item to the board's far
            // edge; otherwise it runs from 0 to the rightmost item edge.
            return dirX <= 0 ? sh.BoardW - x0 : x1;
        }

        private static double DimY(SheetResult sh, int dirX, int dirY)
        {
            double y0 = double.MaxValue, y1 = double.MinValue;
            for (int i = 0; i < sh.Items.Count; i++)
            {
                var it = sh.Items[i];
                if (it.Y < y0) y0 = it.Y;
                if (it.Y + it.H > y1) y1 = it.Y + it.H;
            }
            if (y1 <= y0) return 0;
            // The same rule applies along y.
            return dirY <= 0 ? sh.BoardH - y0 : y1;
        }

        // 排版前沿阶梯线围成的面积(接近整板时按整板计)
        private static double FrontLineArea(SheetResult sh, int dirX, int dirY)
        {
            double bw = sh.BoardW, bh = sh.BoardH;
            double total = bw * bh;
            if (sh.Items.Count == 0) return 0;
            // A corner within 4% of the longer board side from an edge snaps to that edge; on a
            // 2440 board that distance is 97.6.
            double snap = 0.04 * Math.Max(bw, bh);
            var corners = new List<double[]>(sh.Items.Count);
            for (int i = 0; i < sh.Items.Count; i++)
            {
                var it = sh.Items[i];
                // Each item contributes its far corner in the nesting direction, mirrored so that
                // a negative direction is also measured from the origin.
                double cx = dirX > 0 ? it.X + it.W : bw - it.X;
                double cy = dirY > 0 ? it.Y + it.H : bh - it.Y;
                if (bw - cx < snap) cx = bw;
                if (bh - cy < snap) cy = bh;
                corners.Add(new[] { cx, cy });
            }
            // Corners are sorted by ascending x, with descending y on equal x. The stack then
            // keeps only corners whose y falls as x rises, which forms the outer staircase.
            corners.Sort((p, q) => p[0] != q[0] ? p[0].CompareTo(q[0]) : q[1].CompareTo(p[1]));
            var stair = new List<double[]>(corners.Count);
            for (int i = 0; i < corners.Count; i++)
            {
                var c = corners[i];
                while (stair.Count > 0 && stair[stair.Count - 1][1] <= c[1]) stair.RemoveAt(stair.Count - 1);
                if (stair.Count == 0 || Math.Abs(stair[stair.Count - 1][0] - c[0]) > 1e-9) stair.Add(c);
            }
            double area = 0, px = 0, py = 0;
            for (int i = 0; i < stair.Count; i++)
            {
                // A shoelace sum over the polygon that runs from the origin through the staircase
                // corners and then to (board width, 0). One 100×50 item at (10,10) on a 2440×1220
                // board gives the corner (110,60) and an area of 2440×60/2 = 73200.
                area += px * stair[i][1] - stair[i][0] * py;
                px = stair[i][0];
                py = stair[i][1];
            }
            area -= bw * py; // 闭合至(板宽,0)再回原点
            area = Math.Abs(area) * 0.5;
            // An area within 10% of the whole board is taken as the whole board.
            if (total - area < 0.1 * total) area = total;
            return area;
        }

        // 多轮排布入口：按排序方案与随机种子试排，取最优解并写出诊断日志
        public static Solution Solve(List<Piece> pieces, double sheetW, double sheetH, double margin, double spacing,
            int maxSheets, double timeSeconds, int restartRuns, IList<double> angleSet,
            Func<bool> canceled, Action<Solution> onSheet, int seedBase, int nestingDirection)
        {
            // The usable area must exceed 2 mm in both directions.
            if (sheetW - margin * 2.0 <= 2.0 || sheetH - margin * 2.0 <= 2.0)
                throw new InvalidOperationException("板材边距过大，没有可用区域");

            // ---- 角度集 ----
            var angles = new List<double>();
            if (angleSet != null) foreach (var a in angleSet) angles.Add(a);
            // Geometric mode is on when no angle list is given. FillSheet then uses each piece's
            // hull angle, and the default list is only carried along.
            bool geomAngle = angleSet == null || angleSet.Count == 0;
            if (angles.Count == 0) { angles.Add(0); angles.Add(90); angles.Add(180); angles.Add(270); }

            var configs = new List<RunConfig>();
            // (1)有限试验集
            {
                // Seven configs, one per ordering mode, all sharing the same angles.
                int[] orders = { 1, 6, 0, 2, 3, 4, 5 };
                for (int i = 0; i < orders.Length; i++)
                    configs.Add(new RunConfig { OrderMode = orders[i], Angles = angles.ToArray(), GeomAngle = geomAngle, Tag = "order" + orders[i] });
            }

            var start = DateTime.UtcNow;
            // A positive time limit is raised to at least one second; otherwise there is no
            // deadline.
            DateTime deadline = timeSeconds > 0 ? start.AddMilliseconds(Math.Max(1000.0, timeSeconds * 1000.0)) : DateTime.MaxValue;
            // Only written to the log.
            int repTarget = restartRuns > 0 ? Math.Max(1, restartRuns) : 10;
            // restartRuns of exactly 1 selects a single run with no deadline.
            bool single = restartRuns == 1;
            double nx, ny; NormalFor(nestingDirection, out nx, out ny);
            // Direction 3 flips x and direction 1 flips y for the board comparisons.
            int dirX = nestingDirection == 3 ? -1 : 1;
            int dirY = nestingDirection == 1 ? -1 : 1;

            Solution best = null;
            var stampCache = new Dictionary<string, Stamp>();
            _nfpCache.Clear();
            // Wraps onSheet so that RunOnce stops right after reporting a board once cancellation
            // has been requested.
            Func<Solution, bool> boardCb = onSheet == null ? (Func<Solution, bool>)null : delegate(Solution s)
            {
                onSheet(s);
                return canceled != null && canceled();
            };

            if (single)
            {
                // Chooses the config from seedBase and keeps the index non-negative. 15838 gives 2
                // (order mode 0), and −7919 gives −1, which becomes 6 (order mode 5).
                int cfgIdx = ((seedBase / 7919) % configs.Count + configs.Count) % configs.Count;
                best = RunOnce(pieces, sheetW, sheetH, margin, spacing, maxSheets, configs[cfgIdx],
                    new Random(seedBase + 7919), DateTime.MaxValue, canceled, boardCb, dirX, dirY, 2, nx, ny, stampCache);
            }
            else
            {
                // Otherwise makes up to two runs with the first config and different seeds. The
                // better run by IsBetter is kept, and each whole run is also passed to onSheet.
                int trials0 = 2;
                for (int i = 0; i < trials0; i++)
                {
                    if (DateTime.UtcNow >= deadline) break;
                    if (canceled != null && canceled()) break;
                    var rcfg = configs[0];
                    var r = RunOnce(pieces, sheetW, sheetH, margin, spacing, maxSheets, rcfg, new Random(seedBase + 7919 * (i + 1)),
                        deadline, canceled, boardCb, dirX, dirY, 2, nx, ny, stampCache);
                    if (IsBetter(r, best)) best = r;
                    if (onSheet != null) onSheet(r);
                    if (canceled != null && canceled()) break;
                }
            }

            // If no run finished, an empty Solution is returned.
            if (best == null) best = new Solution();
            try
            {
                // Appends a summary line, plus one line per sheet, to a log file at a fixed path,
                // then rewrites a CSV of all placements. The empty catch ignores any I/O failure,
                // so the result is still returned.
                var sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("HH:mm:ss")).Append("  boards=").Append(best.Sheets.Count)
                  .Append("  unplaced=").Append(Unplaced(pieces)).Append("  pad=").Append(pieces.Count)
                  .Append("  ms=").Append((int)(DateTime.UtcNow - start).TotalMilliseconds)
                  .Append("  board=").Append(sheetW).Append("x").Append(sheetH)
                  .Append("  gap=").Append(spacing).Append("  ang=").Append(angles.Count).Append("  N=").Append(repTarget).Append("  single=").Append(single)
                  .Append("  freeMax=").Append(DiagFreeMax).Append("  cand=")
                  .Append(DiagCand)
                  .Append("  nfpMiss=").Append(_nfpMiss)
                  .Append("  nfpHits=").Append(_nfpHits).AppendLine();
                for (int si = 0; si < best.Sheets.Count; si++)
                {
                    var sh = best.Sheets[si];
                    double mx = 0, my = 0;
                    for (int k = 0; k < sh.Items.Count; k++) { var it = sh.Items[k]; mx = Math.Max(mx, it.X + it.W); my = Math.Max(my, it.Y + it.H); }
                    // box is each sheet's furthest item corner, rounded to whole millimetres.
                    sb.Append("    sheet").Append(si + 1).Append("  items=").Append(sh.Items.Count).Append("  box=").Append((int)Math.Round(mx)).Append("x").Append((int)Math.Round(my)).AppendLine();
                }
                System.IO.File.AppendAllText(@"D:\Start\NestingCore\cns_core.log", sb.ToString(), System.Text.Encoding.UTF8);

                // 导出布局明细
                var layout = new System.Text.StringBuilder();
                // One CSV row per placed item, with positions given to two decimals.
                layout.Append("sid,pid,x,y,w,h,rot").AppendLine();
                for (int si = 0; si < best.Sheets.Count; si++)
                {
                    var sh = best.Sheets[si];
                    for (int k = 0; k < sh.Items.Count; k++)
                    {
                        var it = sh.Items[k];
                        layout.Append(it.Sid).Append(',').Append(it.Pid).Append(',')
                              .Append(it.X.ToString("F2")).Append(',').Append(it.Y.ToString("F2")).Append(',')
                              .Append(it.W).Append(',').Append(it.H).Append(',').Append(it.Rot).AppendLine();
                    }
                }
                System.IO.File.WriteAllText(@"D:\Start\NestingCore\cns_core_pieces.csv", layout.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
            return best;
        }

        public static int Unplaced(List<Piece> pieces)
        {
            int n = 0;
            // Copies placed beyond the quantity count as zero, not as a negative number.
            for (int i = 0; i < pieces.Count; i++) n += Math.Max(0, pieces[i].Qty - pieces[i].Placed);
            return n;
        }

        // 空障碍表
        private static readonly List<R> NoObstacles = new List<R>();

        // 外轮廓分带数
        private static readonly int ShapeBands = GuessBands();

        // 候选挑选方向权重表(x权, y权)
        private static readonly double[] DirTab = { -1, -0.1, -1, 0.1, 1, -0.1, 1, 0.1, -0.1, -1, -0.1, 1, 0.1, -1, 0.1, 1 };

        // 诊断：自由矩形数峰值
        internal static int DiagFreeMax = 0;
        // 诊断：候选点累计数
        internal static int DiagCand = 0;

        // ----------------------------------------------------- 数据结构 -----------------------------------------------------

        internal sealed class Piece
        {
            /// <summary>
            /// Piece id, used to look the piece up when RunOnce credits placements.
            /// </summary>
            public int Pid;
            /// <summary>
            /// Nominal size in mm, used for fit checks, sorting and scoring; when an outline is
            /// present, it drives the geometry.
            /// </summary>
            public double W, H;
            public int Qty = 1;
            /// <summary>
            /// Copies placed so far; Unplaced sums Qty minus this value.
            /// </summary>
            public int Placed;
            // 真实外轮廓+角度集+主方向
            public List<double[]> Outer;
            public List<double> Angles;
            public double Sel;
            /// <summary>
            /// NaN until FillSheet computes the hull angle.
            /// </summary>
            public double A0 = double.NaN;
        }

        // Stamp
        private sealed class Stamp
        {
            /// <summary>
            /// Raster size in 1 mm cells.
            /// </summary>
            public int W, H;
            public byte[] Fill; // W*H
            /// <summary>
            /// Cells on the border of the mask, as [x, y].
            /// </summary>
            public List<int[]> Edge;
            public int[] CornerX, CornerY;
            /// <summary>
            /// Offset in mm from the raster origin to the outline's minimum corner.
            /// </summary>
            public double OffX, OffY;
            public double Area;
            // 旋转后的原始外轮廓
            public List<double[]> Raw;
            /// <summary>
            /// Minimum corner of Raw, which ShiftPoly subtracts.
            /// </summary>
            public double RawX0, RawY0;
            // 原样(不膨胀)轮廓的局部坐标
            public Path64 NfpLocal;
            /// <summary>
            /// Convex pieces of NfpLocal, filled in on first NFP use.
            /// </summary>
            public List<Path64> NfpPieces;
            /// <summary>
            /// −1 until BuildStamp assigns the next id.
            /// </summary>
            public int ShapeId = -1;
        }

        // 已放裁片轮廓
        internal sealed class PlacedPoly
        {
            public double X0, Y0, X1, Y1; // 外轮廓包围盒
            public List<double[]> Pts;    // 板上外轮廓
            public Path64 NfpLocal;       // 原样轮廓(局部坐标)
            public List<Path64> NfpPieces; // 凸分解块
            /// <summary>
            /// Supplies the high half of the NFP cache key.
            /// </summary>
            public int ShapeId = -1;
        }

        internal sealed class P
        {
            /// <summary>
            /// Sid is the index of the item's sheet in its solution.
            /// </summary>
            public int Pid, Sid;
            /// <summary>
            /// X and Y are the board coordinates of the outline's minimum corner. W and H are the
            /// stamp's cell size on regular boards and the nominal size on oversize ones.
            /// </summary>
            public double X, Y, W, H;
            public double Rot;
            public bool Flip;
        }

        internal sealed class SheetResult
        {
            /// <summary>
            /// Position of this sheet in Solution.Sheets.
            /// </summary>
            public int Sid;
            public double BoardW, BoardH;
            public List<P> Items = new List<P>();
            public List<PlacedPoly> Polys = new List<PlacedPoly>();
            // 前沿面积缓存
            public double FrontArea = -1;
        }

        internal sealed class Solution
        {
            /// <summary>
            /// Copies left without a board after the run.
            /// </summary>
            public int Unplaced;
            public bool Final;
            public List<SheetResult> Sheets = new List<SheetResult>();
            public double FrontArea = -1;
            // 排版方向
            public int DirX = 1, DirY = 1;
            /// <summary>
            /// Tag of the config that produced this solution.
            /// </summary>
            public string Tag = "";
        }

        private sealed class Grid
        {
            public int W, H;
            /// <summary>
            /// Row-major cells: 0 is free and 1 is occupied.
            /// </summary>
            public byte[] Occ;
            public Grid(int w, int h) { W = w; H = h; Occ = new byte[w * h]; }
        }

        private sealed class R
        {
            /// <summary>
            /// Half-open rectangle: X1 and Y1 lie inside, X2 and Y2 just outside, which the overlap
            /// tests rely on.
            /// </summary>
            public int X1, Y1, X2, Y2;
            public R(int x1, int y1, int x2, int y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }
            public int W { get { return X2 - X1; } }
            public int H { get { return Y2 - Y1; } }
            public int Area { get { return W * H; } }
        }

        // (排序模式, 角度集, 主方向开关, 标签)
        private sealed class RunConfig
        {
            /// <summary>
            /// Sort mode passed to SortQueue.
            /// </summary>
            public int OrderMode;
            public double[] Angles;
            public bool GeomAngle;
            public string Tag;
        }

        // 候选落点
        private struct Cand { public int X, Y; public double Ang; public Stamp S; }
    }
}
