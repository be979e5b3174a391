/*
 * Groups the shapes in the active CorelDRAW selection whose bounds overlap, and offers two ways to
 * do it. GroupOverlappingObjects reads each shape's box and asks BuildOverlapPairs for candidate
 * index pairs. It can confirm each pair with a curve test, then merges the joined pairs with a
 * union-find forest and groups every set of two or more shapes. GroupOverlappingObjectsByRegion
 * instead takes the largest shapes as seeds, uses a uniform grid to absorb unassigned shapes whose
 * boxes touch a seed's box, and merges regions whose seed boxes overlap. Both methods clear the
 * selection before and after grouping, call the optional onTick callback at most once per 120 ms,
 * and return group count, object count and elapsed seconds in a GroupResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;

namespace Start
{
    /// <summary>
    /// 批量對象群組化服務（QuickOps 模組）。
    /// 提供 GroupOverlappingObjects：把彼此 BoundingBox 重疊（或相交）的物件 Group 起來。
    /// 演算法：候選相交對 + 真實相交判定 + Union-Find 群分組，最後每群一次 CreateShapeRangeFromArray(...).Group()。
    /// </summary>
    public partial class QuickOpsService
    {
        /// <summary>
        /// 群組化重疊物件。
        /// - tol：邊界容差（pt），預設 0.5。
        /// - minIntersectArea：CorelDRAW 無 API 直接算任意兩 shape 相交面積，
        ///   這裡以 IntersectsWith 當「真實相交」判據，minIntersectArea 僅作相容保留。
        /// </summary>
        public GroupResult GroupOverlappingObjects(double tol = 0.5,
                                                   double minIntersectArea = 0.0,
                                                   bool useShapeIntersect = true,
                                                   Action onTick = null,
                                                   bool intersectOnly = false)
        {
            // Fails at once when there is no application or document, because every later step
            // reads the active document and its selection.
            if (_app == null || _app.ActiveDocument == null)
                throw new InvalidOperationException("沒有開啟的文件");

            IVGDocument doc = _app.ActiveDocument;
            ShapeRange sel = _app.ActiveSelectionRange;
            int n = sel.Count;
            var shapes = new dynamic[n];
            var bb = new double[n][]; // [L, B, R, T]
            var dcs = new dynamic[n];
            var result = new GroupResult();

            // Union-find parent array in which each selected shape starts as its own root.
            var par = Enumerable.Range(0, n).ToArray();
            Func<int, int> find = null;
            find = (x) =>
            {
                while (par[x] != x)
                {
                    // Path halving points each visited node at its grandparent. For example, with
                    // par = [0,0,1,2], find(3) leaves par[3] = 1 and returns 0.
                    par[x] = par[par[x]];
                    x = par[x];
                }
                return x;
            };

            Action<int, int> union = (a, b) =>
            {
                int ra = find(a), rb = find(b);
                // The first root is attached under the second. No rank is kept, so tree shape
                // depends on pair order, but the roots stay correct.
                if (ra != rb) par[ra] = rb;
            };

            // 第一次走訪：記錄 shapes 與 bbox
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long last = 0;

            void Tick()
            {
                // onTick fires only when at least 120 ms have passed since its last call. Long
                // loops can therefore report progress without calling it for every item.
                if (onTick != null && sw.ElapsedMilliseconds - last >= 120)
                {
                    last = sw.ElapsedMilliseconds;
                    onTick();
                }
            }

            // Display curves are fetched only when a curve test can use them: in intersect-only
            // mode, or when shape intersection is on with a tolerance of zero or less. Otherwise
            // dcs stays all null.
            bool canDecompose = ((useShapeIntersect && tol <= 0) || intersectOnly);

            for (int idx = 0; idx < n; idx++)
            {
                // COM ranges are 1-based, so position idx in the arrays here maps to sel[idx + 1].
                dynamic s = sel[idx + 1];
                shapes[idx] = s;
                double L = 0, B = 0, R = 0, T = 0;
                GetBBox(s, out L, out B, out R, out T);
                bb[idx] = new[] { L, B, R, T };

                if (canDecompose)
                {
                    // A shape whose DisplayCurve cannot be read stores null instead of aborting
                    // the run. In intersect-only mode such a shape is never joined to another.
                    try { dcs[idx] = s.DisplayCurve; } catch { dcs[idx] = null; }
                }

                Tick();
            }

            // 第二次：產生候選「相交對」集合，再以 Union-Find 合併。
            var pairs = BuildOverlapPairs(bb.ToList(), tol);

            for (int pi = 0; pi < pairs.Count; pi++)
            {
                var oi = pairs[pi].Item1; var oj = pairs[pi].Item2;
                // Pairs whose shapes already share a root are skipped before any COM intersection
                // call.
                if (find(oi) == find(oj)) { Tick(); continue; }
                bool doU;
                // intersectOnly joins a pair only when both curves exist and IntersectsWith
                // returns true. useShapeIntersect with tol > 0 accepts every candidate, and with
                // tol <= 0 lets ShapeIntersects decide. With shape intersection off, every
                // candidate is joined.
                if (intersectOnly)
                {
                    doU = false;
                    if (dcs[oi] != null && dcs[oj] != null)
                    {
                        // If IntersectsWith fails, doU stays false and the pair is simply not
                        // joined.
                        try { doU = (bool)dcs[oi].IntersectsWith(dcs[oj]); } catch { }
                    }
                }
                else if (useShapeIntersect)
                {
                    if (tol > 0) doU = true;
                    else
                    {
                        // Box centres come from [L, B, R, T]. For example, L=10 and R=30 give
                        // cx=20.
                        double cx_a = (bb[oi][0] + bb[oi][2]) * 0.5, cy_a = (bb[oi][1] + bb[oi][3]) * 0.5;
                        double cx_b = (bb[oj][0] + bb[oj][2]) * 0.5, cy_b = (bb[oj][1] + bb[oj][3]) * 0.5;
                        doU = ShapeIntersects(shapes[oi], shapes[oj], dcs[oi], dcs[oj], cx_a, cy_a, cx_b, cy_b);
                    }
                }
                else
                {
                    doU = true;
                }

                if (doU)
                {
                    union(oi, oj);
                }

                Tick();
            }

            // Buckets every shape by its root, so each bucket is one connected set of joined
            // pairs.
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = find(i);
                if (!groups.ContainsKey(r)) groups[r] = new List<int>();
                groups[r].Add(i);
            }

            int objCount = 0;
            var realGroups = new List<List<int>>();
            foreach (var gp in groups.Values)
            {
                // Single shapes stay ungrouped and are not counted in Objects.
                if (gp.Count >= 2) { realGroups.Add(gp); objCount += gp.Count; }
            }

            // The selection is cleared first because the fallback below builds each group through
            // the selection.
            doc.ClearSelection();
            for (int gi = 0; gi < realGroups.Count; gi++)
            {
                var gp = realGroups[gi];
                try
                {
                    var arr = new object[gp.Count];
                    for (int k = 0; k < gp.Count; k++) arr[k] = shapes[gp[k]];
                    // The preferred path groups directly from a range built from the array,
                    // without using the selection.
                    var r = doc.CreateShapeRangeFromArray(ref arr);
                    r.Group();
                }
                catch
                {
                    // Fallback: select only this set's shapes and group the active selection. A
                    // failure here is swallowed, so that set stays ungrouped but is still counted.
                    doc.ClearSelection();
                    foreach (int idx in gp) shapes[idx].AddToSelection();
                    try { _app.ActiveSelectionRange.Group(); } catch { }
                }

                Tick();
            }

            doc.ClearSelection();

            sw.Stop();
            // Groups counts the sets of two or more shapes; Objects is the total number of shapes
            // in those sets.
            result.Groups = realGroups.Count;
            result.Objects = objCount;
            result.ElapsedSec = sw.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>
        /// 依區域群組化重疊物件：由大到小取種子物件，以網格索引收集與其重疊的物件成區域，
        /// 再把種子 bbox 相交的區域合併，每個合併結果 Group 一次。
        /// </summary>
        public GroupResult GroupOverlappingObjectsByRegion(double tol = 0.5, Action onTick = null)
        {
            if (_app == null || _app.ActiveDocument == null)
                throw new InvalidOperationException("沒有開啟的文件");

            IVGDocument doc = _app.ActiveDocument;
            ShapeRange sel = _app.ActiveSelectionRange;
            int n = sel.Count;
            var shapes = new Shape[n];
            var bb = new double[n][]; // [L, B, R, T]
            var result = new GroupResult();

            var sw = System.Diagnostics.Stopwatch.StartNew();
            long last = 0;

            void Tick()
            {
                if (onTick != null && sw.ElapsedMilliseconds - last >= 120)
                {
                    last = sw.ElapsedMilliseconds;
                    onTick();
                }
            }

            for (int idx = 0; idx < n; idx++)
            {
                Shape s = sel[idx + 1];
                shapes[idx] = s;
                double x, y, w, h;
                s.GetBoundingBox(out x, out y, out w, out h, false);
                // Turns position plus size into [L, B, R, T]. For example, x=5, y=2, w=10, h=4
                // gives [5, 2, 15, 6].
                bb[idx] = new[] { x, y, x + w, y + h };
                Tick();
            }

            double Area(int i) => (bb[i][2] - bb[i][0]) * (bb[i][3] - bb[i][1]);

            // 依面積由大到小排序
            var order = new int[n];
            for (int i = 0; i < n; i++) order[i] = i;
            // The comparer compares z before a, so the largest area comes first and large shapes
            // become seeds before the smaller shapes they cover.
            Array.Sort(order, (a, z) => Area(z).CompareTo(Area(a)));

            // 網格大小 = 平均寬/高
            double sumW = 0, sumH = 0;
            for (int i = 0; i < n; i++)
            {
                sumW += bb[i][2] - bb[i][0];
                sumH += bb[i][3] - bb[i][1];
            }
            // Cell size is the mean box width and height. If every box has zero width or height, a
            // tiny positive size keeps the floor divisions below defined.
            double cellW = sumW / n;
            double cellH = sumH / n;
            if (cellW <= 0) cellW = 1e-6;
            if (cellH <= 0) cellH = 1e-6;

            // 佔格過多（>100 格）的大物件不入網格，另列清單逐一檢查
            var grid = new Dictionary<(int, int), List<int>>();
            var big = new List<int>();
            for (int i = 0; i < n; i++)
            {
                int x0 = (int)Math.Floor(bb[i][0] / cellW);
                int x1 = (int)Math.Floor(bb[i][2] / cellW);
                int y0 = (int)Math.Floor(bb[i][1] / cellH);
                int y1 = (int)Math.Floor(bb[i][3] / cellH);
                // The cell count is computed as long. A box spanning more than 100 cells, for
                // example 11 by 10, goes to the big list instead of being added to each cell.
                if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 100)
                {
                    big.Add(i);
                    continue;
                }
                for (int cx = x0; cx <= x1; cx++)
                {
                    for (int cy = y0; cy <= y1; cy++)
                    {
                        List<int> cell;
                        if (!grid.TryGetValue((cx, cy), out cell))
                        {
                            cell = new List<int>();
                            grid[(cx, cy)] = cell;
                        }
                        cell.Add(i);
                    }
                }
            }

            // -1 marks a shape that is not yet in any region.
            var regionOf = new int[n];
            for (int i = 0; i < n; i++) regionOf[i] = -1;

            var regions = new List<List<int>>();
            foreach (int seed in order)
            {
                // A shape already absorbed by a larger seed cannot start a region of its own.
                if (regionOf[seed] != -1) continue;

                int rid = regions.Count;
                double RL = bb[seed][0], RB = bb[seed][1], RR = bb[seed][2], RT = bb[seed][3];
                var mem = new List<int> { seed };
                regionOf[seed] = rid;

                void Absorb(int j)
                {
                    if (regionOf[j] != -1) return;
                    // The test uses the seed's box widened by tol, not the growing region.
                    // Membership therefore reaches only shapes near the seed itself.
                    if (bb[j][0] > RR + tol || bb[j][2] < RL - tol || bb[j][1] > RT + tol || bb[j][3] < RB - tol) return;
                    regionOf[j] = rid;
                    mem.Add(j);
                }

                // Only cells covered by the seed box are scanned. A shape listed in several of
                // those cells joins once, because regionOf is set on its first hit.
                int x0 = (int)Math.Floor(RL / cellW);
                int x1 = (int)Math.Floor(RR / cellW);
                int y0 = (int)Math.Floor(RB / cellH);
                int y1 = (int)Math.Floor(RT / cellH);
                for (int cx = x0; cx <= x1; cx++)
                {
                    for (int cy = y0; cy <= y1; cy++)
                    {
                        List<int> cell;
                        if (grid.TryGetValue((cx, cy), out cell))
                        {
                            for (int q = 0; q < cell.Count; q++) Absorb(cell[q]);
                        }
                    }
                }
                // Big shapes are not in the grid, so every seed checks all of them directly.
                for (int q = 0; q < big.Count; q++) Absorb(big[q]);

                regions.Add(mem);
                Tick();
            }

            // 以種子 bbox 判區域相交並合併
            int regionCount = regions.Count;
            var seedBoxes = new double[regionCount][];
            // Each region is represented by its seed's box, and the seed is its first member.
            for (int r = 0; r < regionCount; r++) seedBoxes[r] = bb[regions[r][0]];

            int[] rpar = Enumerable.Range(0, regionCount).ToArray();
            Func<int, int> rfind = null;
            rfind = (i) => { while (rpar[i] != i) { rpar[i] = rpar[rpar[i]]; i = rpar[i]; } return i; };
            // Regions whose seed boxes form a pair are joined with the same path-halving
            // union-find, so a chain of overlapping seeds ends up in one merged set.
            foreach (var pr0 in BuildOverlapPairs(seedBoxes.ToList(), tol))
            {
                int a0 = rfind(pr0.Item1), b0 = rfind(pr0.Item2);
                if (a0 != b0) rpar[a0] = b0;
            }

            var merged = new Dictionary<int, List<int>>();
            for (int r = 0; r < regionCount; r++)
            {
                int root = rfind(r);
                if (!merged.ContainsKey(root)) merged[root] = new List<int>();
                // Regions never share a shape, so appending them lists each shape exactly once.
                merged[root].AddRange(regions[r]);
            }

            doc.ClearSelection();
            int groupCount = 0, objCount = 0;
            foreach (var gp in merged.Values)
            {
                // Merged sets with one shape are skipped, and only sets of two or more add to
                // groupCount and objCount.
                if (gp.Count < 2) continue;
                groupCount++;
                objCount += gp.Count;
                try
                {
                    var arr = new object[gp.Count];
                    for (int k = 0; k < gp.Count; k++) arr[k] = shapes[gp[k]];
                    doc.CreateShapeRangeFromArray(ref arr).Group();
                }
                catch
                {
                    doc.ClearSelection();
                    foreach (int idx in gp) shapes[idx].AddToSelection();
                    // Same fallback as above: group through the selection, and leave the set
                    // ungrouped if that also fails.
                    try { _app.ActiveSelectionRange.Group(); } catch { }
                }

                Tick();
            }

            // Leaves nothing selected when the method returns.
            doc.ClearSelection();

            sw.Stop();
            result.Groups = groupCount;
            result.Objects = objCount;
            result.ElapsedSec = sw.Elapsed.TotalSeconds;
            return result;
        }
    }
}
