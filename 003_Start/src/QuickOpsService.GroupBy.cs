/*
 * Groups the shapes in the current selection of the host drawing program and reports what it did.
 * Each path first reads every selected shape and its bounding box. GroupConnected links
 * overlapping shapes through union-find and turns each linked set into one group. GroupBBoxByArea
 * instead nests each shape under the smallest other box that contains it. Both run their reads and
 * grouping inside one BatchRunner.Run call and return group and object counts with the elapsed
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Corel.Interop.VGCore;

namespace Start
{
    public partial class QuickOpsService
    {
        /// <summary>
        /// Collects the direct children before calling Ungroup, because afterwards the group no
        /// longer holds them. It recurses only into a child that itself has a child with a nonzero
        /// shape count, so a child group made only of plain shapes stays grouped.
        /// </summary>
        private void UngroupToInner(dynamic sh)
        {
            int c = 0;
            // A shape with no readable Shapes collection is treated as having nothing to ungroup.
            try { c = (int)sh.Shapes.Count; } catch { return; }
            if (c <= 0) return;
            var ch = new List<dynamic>();
            for (int i = 1; i <= c; i++) { ch.Add(sh.Shapes[i]); }
            sh.Ungroup();
            foreach (var item in ch)
            {
                bool container = false;
                try
                {
                    int n = (int)item.Shapes.Count;
                    for (int j = 1; j <= n; j++) { int r = 0; try { r = (int)item.Shapes[j].Shapes.Count; } catch { r = 0; } if (r > 0) { container = true; break; } }
                }
                catch { container = false; }
                if (container) { UngroupToInner(item); }
            }
        }

        // The host's GetBoundingBox already gives the box of the rotated shape: use it as returned.
        private void GetBBox(dynamic sh, out double l, out double b, out double r, out double t)
        {
            // Converts left, bottom, width and height to left, bottom, right and top; for example
            // L=10 and W=5 give r=15.
            sh.GetBoundingBox(out double L, out double B, out double W, out double H, false);
            l = L; b = B; r = L + W; t = B + H;
        }

        /// <summary>
        /// Boxes count as overlapping unless they are more than tol apart on one axis, so touching
        /// edges match. With tol=1, boxes with a 0.5 gap also match.
        /// </summary>
        private bool BBoxOverlap(double l1, double b1, double r1, double t1,
                                 double l2, double b2, double r2, double t2, double tol)
        {
            return !(r1 < l2 - tol || l1 > r2 + tol || t1 < b2 - tol || b1 > t2 + tol);
        }

        // Build grid spatial index + bbox overlap pairs.
        private System.Collections.Generic.List<(int,int)> BuildOverlapPairs(
            System.Collections.Generic.List<double[]> bb, double tol)
        {
            // Each bb entry is [left, bottom, right, top]; the result holds index pairs (i, j)
            // with i < j.
            int n = bb.Count;
            var pairs = new System.Collections.Generic.List<(int,int)>();
            if (n < 2) return pairs;
            double avgW = 0, avgH = 0;
            for (int i = 0; i < n; i++) { avgW += bb[i][2]-bb[i][0]; avgH += bb[i][3]-bb[i][1]; }
            avgW /= n; avgH /= n;
            // Grid cells are the mean box width and height, floored at 1e-6 so the divisions below
            // stay finite when every box is a line or a point.
            if (avgW <= 0) avgW = 1e-6; if (avgH <= 0) avgH = 1e-6;
            var grid = new System.Collections.Generic.Dictionary<(int,int),System.Collections.Generic.List<int>>();
            var large = new System.Collections.Generic.List<int>();
            for (int i = 0; i < n; i++)
            {
                double bl = bb[i][0]-tol, bb_=bb[i][1]-tol, br=bb[i][2]+tol, bt=bb[i][3]+tol;
                // Each box, grown by tol, is registered in every cell it spans; for example
                // avgW=10, bl=-3 and br=25 give columns -1 to 2.
                int c0=(int)Math.Floor(bl/avgW), c1=(int)Math.Floor(br/avgW);
                int r0=(int)Math.Floor(bb_/avgH), r1=(int)Math.Floor(bt/avgH);
                // Boxes spanning more than 100 cells skip the grid and are later tested against
                // every gridded box. The long multiply keeps a huge span from overflowing int.
                if ((long)(c1-c0+1)*(long)(r1-r0+1) > 100L) { large.Add(i); continue; }
                for (int cc=c0; cc<=c1; cc++) for (int rr=r0; rr<=r1; rr++)
                {
                    var key=(cc,rr);
                    if (!grid.TryGetValue(key,out var lst)) { lst=new System.Collections.Generic.List<int>(); grid[key]=lst; }
                    lst.Add(i);
                }
            }
            var seen = new System.Collections.Generic.HashSet<(int,int)>();
            // Orders the pair and records it in seen, so two boxes sharing several cells are
            // tested only once whether or not they overlap.
            void tryP(int i,int j)
            {
                if (i>j){int t=i;i=j;j=t;}
                if (seen.Contains((i,j))) return;
                seen.Add((i,j));
                if (BBoxOverlap(bb[i][0],bb[i][1],bb[i][2],bb[i][3],bb[j][0],bb[j][1],bb[j][2],bb[j][3],tol)) pairs.Add((i,j));
            }
            foreach (var kvp in grid)
            {
                var lst=kvp.Value;
                for (int x=0;x<lst.Count;x++) { for (int y=x+1;y<lst.Count;y++) tryP(lst[x],lst[y]); foreach(var l2 in large) tryP(lst[x],l2); }
            }
            // Large boxes are never in a cell, so they are paired with each other here.
            for (int x=0;x<large.Count;x++) for (int y=x+1;y<large.Count;y++) tryP(large[x],large[y]);
            return pairs;
        }

        public GroupResult GroupByBBox(System.Action onTick = null) => GroupBBoxByArea(0.0, onTick);

        public GroupResult GroupByBBox(double tol, System.Action onTick = null)
            => GroupBBoxByArea(tol, onTick);

        public GroupResult GroupByShape(double tol, System.Action onTick = null)
        {
            return GroupConnected(useShapeIntersect: true, tol: tol, onTick: onTick, intersectOnly: false);
        }

        public GroupResult GroupByIntersect(System.Action onTick = null)
        {
            return GroupConnected(useShapeIntersect: true, tol: 0.0, onTick: onTick, intersectOnly: true);
        }

        /// <summary>
        /// parent starts as the identity; find compresses paths as it walks, and union hangs a's
        /// root under b's root. With useShapeIntersect false, box overlap alone links shapes. With
        /// intersectOnly, the display curves must intersect. Otherwise the outline distance must be
        /// within tol.
        /// </summary>
        private GroupResult GroupConnected(bool useShapeIntersect, double tol, System.Action onTick, bool intersectOnly = false)
        {
            var sel = Sel();
            int n = sel.Count;
            // With fewer than two shapes selected, shows a message and returns an empty result
            // without opening a batch.
            if (n < 2) { MessageBox.Show("至少选中两个对象"); return new GroupResult(); }
            var shapes = new object[n];
            var bb = new double[n][];
            var parent = Enumerable.Range(0, n).ToArray();
            Func<int,int> find = null;
            find = x => parent[x] == x ? x : (parent[x] = find(parent[x]));
            Action<int,int> union = (a,b) => { int ra=find(a), rb=find(b); if(ra!=rb) parent[ra]=rb; };
            var doc = Doc();
            var result = new GroupResult();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // onTick fires once per shape read and once per box. In the shape-based modes it also
            // fires per candidate pair.
            BatchRunner.Run(AppTyped, useShapeIntersect ? "按形状智能群组" : "按外框智能群组", () =>
            {
                // The selection is indexed from 1 and the arrays from 0.
                for (int i = 0; i < n; i++) { shapes[i] = sel[i + 1]; if (onTick!=null) onTick(); }
                for (int i = 0; i < n; i++)
                {
                    double l,b,r,t;
                    GetBBox((dynamic)shapes[i], out l,out b,out r,out t);
                    bb[i] = new double[]{l,b,r,t};
                    if (onTick!=null) onTick();
                }
                var bbList = bb.ToList();
                if (!useShapeIntersect)
                {
                    var pairs = BuildOverlapPairs(bbList, tol);
                    foreach (var (fi,fj) in pairs) union(fi,fj);
                }
                else if (intersectOnly)
                {
                    var pairs = BuildOverlapPairs(bbList, tol);
                    // Box overlap first narrows the candidates, so the costlier curve test runs
                    // only on nearby pairs.
                    foreach (var (fi,fj) in pairs) { if (ShapesConnected(shapes[fi], shapes[fj])) union(fi,fj); if (onTick!=null) onTick(); }
                }
                else
                {
                    var pairs = BuildOverlapPairs(bbList, tol);
                    // Only typed Shape objects are measured. A throwing pair is skipped, together
                    // with its tick, and with tol 0 only a distance of exactly zero links.
                    foreach (var (fi,fj) in pairs) { try { if (shapes[fi] is Shape && shapes[fj] is Shape && Math.Abs(((Shape)shapes[fi]).Outline.GetDistance((Shape)shapes[fj]))<=tol) union(fi,fj); } catch { continue; } if (onTick!=null) onTick(); }
                }
                // Links are transitive: if A touches B and B touches C, all three form one group
                // even when A and C are apart.
                var comps = new Dictionary<int, List<int>>();
                for (int i = 0; i < n; i++)
                {
                    int root = find(i);
                    if (!comps.TryGetValue(root, out var members)) { members = new List<int>(); comps[root] = members; }
                    members.Add(i);
                }
                foreach (var comp in comps.Values)
                {
                    // Singletons stay ungrouped.
                    if (comp.Count < 2) continue;
                    var range = AppTyped.CreateShapeRange();
                    foreach (var ci in comp) range.Add((Shape)shapes[ci]);
                    range.Group();
                    result.Groups += 1; result.Objects += comp.Count;
                }
            });
            result.ElapsedSec = sw.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>两个对象的轮廓相交或一个在另一个里面。</summary>
        private static bool ShapesConnected(object a, object b)
        {
            // Any exception, such as a shape without a DisplayCurve, counts as not connected.
            try { return (bool)((dynamic)a).DisplayCurve.IntersectsWith(((dynamic)b).DisplayCurve); } catch { return false; }
        }

        /// <summary>
        /// Picks, for each shape, the smallest-area other box that contains it within tol. It then
        /// groups that parent with all its children, innermost containers first.
        /// </summary>
        private GroupResult GroupBBoxByArea(double tol, System.Action onTick)
        {
            var sel = Sel();
            int n = sel.Count;
            if (n < 2) { MessageBox.Show("至少选中两个对象"); return new GroupResult(); }
            var shapes = new Shape[n];
            var bb = new double[n][];
            var doc = Doc();
            var result = new GroupResult();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            BatchRunner.Run(AppTyped, "按外框智能群组", () =>
            {
                for (int i = 0; i < n; i++) { shapes[i] = (Shape)sel[i + 1]; if (onTick!=null) onTick(); }
                for (int i = 0; i < n; i++)
                {
                    double l,b,r,t;
                    GetBBox((dynamic)shapes[i], out l,out b,out r,out t);
                    bb[i] = new double[]{l,b,r,t}; if (onTick!=null) onTick();
                }
                var container = new Dictionary<int, List<int>>();

                for (int i = 0; i < n; i++)
                {
                    double l = bb[i][0], b = bb[i][1], r = bb[i][2], t = bb[i][3];
                    int bestParent = -1; double bestArea = double.MaxValue;
                    for (int pk = 0; pk < n; pk++)
                    {
                        // A candidate parent must enclose box i on all four sides, each widened by
                        // tol.
                        if (pk == i) continue;
                        if (!(l >= bb[pk][0] - tol && r <= bb[pk][2] + tol &&
                              b >= bb[pk][1] - tol && t <= bb[pk][3] + tol)) continue;
                        // Boxes that contain each other within tol: only the higher index joins the lower.
                        if (pk > i && bb[pk][0] >= l - tol && bb[pk][2] <= r + tol &&
                            bb[pk][1] >= b - tol && bb[pk][3] <= t + tol) continue;
                        // A strict less-than keeps the earlier index when areas tie.
                        double area = (bb[pk][2]-bb[pk][0]) * (bb[pk][3]-bb[pk][1]);
                        if (area < bestArea) { bestArea = area; bestParent = pk; }
                    }
                    // A shape that lies inside no other box is left as it is.
                    if (bestParent < 0) continue;
                    if (!container.TryGetValue(bestParent, out var members))
                    { members = new List<int> { bestParent }; container[bestParent] = members; }
                    members.Add(i);
                }

                // Ascending area handles inner containers first. For A inside B inside C, B and A
                // are grouped first. The slot for B then holds that group, so C is grouped with
                // it.
                foreach (var kvp in container.OrderBy(k => (bb[k.Key][2]-bb[k.Key][0]) * (bb[k.Key][3]-bb[k.Key][1])))
                {
                    int parentIdx = kvp.Key;
                    var childIdxs = kvp.Value.Distinct().ToList();
                    if (childIdxs.Count < 2) continue;

                    var childRange = AppTyped.CreateShapeRange();
                    for (int x = 0; x < childIdxs.Count; x++)
                        childRange.Add(shapes[childIdxs[x]]);

                    var finalGrouped = childRange.Group();
                    // Each new group gets the same fixed name.
                    finalGrouped.Name = "自动群组_框";
                    // Later, larger containers that list this parent add the whole new group
                    // instead of the bare parent shape.
                    shapes[parentIdx] = finalGrouped;
                    result.Groups += 1; result.Objects += childIdxs.Count;
                }
            });
            result.ElapsedSec = sw.Elapsed.TotalSeconds;
            return result;
        }
    }
}
