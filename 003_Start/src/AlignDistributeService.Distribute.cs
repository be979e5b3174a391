/*
 * Rearranges Corel shapes along X or Y. It can space them by a gap with optional per-step
 * increments, line up an edge in steps, spread them evenly between their outer extents, order them
 * by area, clear their transformations, or move connected clusters onto their box centre and group
 * them. The positioning methods first sort or cluster the shapes and read Box values, then move
 * each shape by handing MoveTo a centre point. The shared flag _lastRightClick chooses the mode
 * wherever it is read: centre versus edge spacing, which edge is aligned, and the direction of the
 * area sort. Gaps come from GapToDoc and extra steps from ComputeIncrement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;

namespace Start
{
    public partial class AlignDistributeService
    {
        // ─── 水平分佈（X方向）───
        private int HDistribute(List<Shape> shapes, AlignDistributeOptions o)
        {
            // Fewer than two shapes leave nothing to space, so nothing moves and 0 is returned.
            if (shapes.Count < 2) return 0;
            double gap = GapToDoc(o.HGap, o.HUnit);
            // When the flag is set, centres are spaced; when it is clear, the space between one
            // right edge and the next left edge is set.
            bool ascending = _lastRightClick;

            // 實際 X 分佈：固定 Y，調整 X
            shapes.Sort((a, b) => a.CenterX.CompareTo(b.CenterX));

            if (ascending)
            {
                // The leftmost shape keeps its centre. With gap 5 and a fixed increment of 2 per
                // step, the centre distances run 5, 7, 9.
                double curX = shapes[0].CenterX;
                for (int i = 0; i < shapes.Count; i++)
                {
                    double thisGap = ComputeIncrement(o, i, gap);
                    MoveTo(shapes[i], curX, shapes[i].CenterY);
                    // The increment for index i widens the space after shape i, not before it, and
                    // index 0 always adds 0.
                    if (i + 1 < shapes.Count) curX += gap + thisGap;
                }
            }
            else
            {
                // Boxes are read once, in sorted order, before any move, so the widths and the
                // starting left edge are the original ones.
                var boxes = shapes.Select(s => new Box(s)).ToList();
                double curL = boxes[0].L;
                for (int i = 0; i < shapes.Count; i++)
                {
                    double thisGap = ComputeIncrement(o, i, gap);
                    // Example: first left edge 0, widths 10 and 20, gap 5, no increment: the
                    // centres land at 5 and 0+10+5+10=25, leaving 5 units between the edges.
                    double newCX = curL + boxes[i].W / 2.0;
                    MoveTo(shapes[i], newCX, shapes[i].CenterY);
                    if (i + 1 < shapes.Count)
                        curL = curL + boxes[i].W + gap + thisGap;
                }
            }
            return shapes.Count;
        }

        // ─── 垂直分佈（Y方向）───
        private int VDistribute(List<Shape> shapes, AlignDistributeOptions o)
        {
            if (shapes.Count < 2) return 0;
            double gap = GapToDoc(o.VGap, o.VUnit);
            bool ascending = _lastRightClick;

            // Mirrors the horizontal pass, working upward from the lowest centre and using B edges
            // and heights in edge mode.
            shapes.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));

            if (ascending)
            {
                double curY = shapes[0].CenterY;
                for (int i = 0; i < shapes.Count; i++)
                {
                    double thisGap = ComputeIncrement(o, i, gap);
                    MoveTo(shapes[i], shapes[i].CenterX, curY);
                    if (i + 1 < shapes.Count) curY += gap + thisGap;
                }
            }
            else
            {
                var boxes = shapes.Select(s => new Box(s)).ToList();
                double curB = boxes[0].B;
                for (int i = 0; i < shapes.Count; i++)
                {
                    double thisGap = ComputeIncrement(o, i, gap);
                    double newCY = curB + boxes[i].H / 2.0;
                    MoveTo(shapes[i], shapes[i].CenterX, newCY);
                    if (i + 1 < shapes.Count)
                        curB = curB + boxes[i].H + gap + thisGap;
                }
            }
            return shapes.Count;
        }

        // ─── 增量/隨機增量計算 ───
        private double ComputeIncrement(AlignDistributeOptions o, int i, double baseGap)
        {
            // The first shape is the anchor and never gets an increment.
            if (i == 0) return 0;
            // Random mode wins when both options are on. NextDouble in [0,1) maps to a value from
            // -baseGap up to, but not including, +baseGap, drawn afresh for each shape.
            if (o.RandomInc)
                return (_rnd.NextDouble() - 0.5) * 2.0 * baseGap; // -gap ~ +gap
            if (o.IncEnabled)
            {
                double incVal = o.IncUnit == AlignUnit.CM ? o.IncValue * 10.0 : o.IncValue;
                return ToDoc(incVal) * i;
            }
            return 0;
        }

        // ─── X左右對齊 ───
        private int HLeftRight(List<Shape> shapes, AlignDistributeOptions o)
        {
            if (shapes.Count < 2) return 0;
            // When the flag is set, right edges are aligned; when it is clear, left edges are.
            bool right = _lastRightClick;
            double gap = GapToDoc(o.HGap, o.HUnit);
            shapes.Sort((a, b) => a.CenterX.CompareTo(b.CenterX));
            var boxes = shapes.Select(s => new Box(s)).ToList();

            // The reference starts at the chosen edge of the shape with the leftmost centre and
            // grows by gap after each shape. Gap 0 lines all edges up, and a positive gap steps
            // them to e, e+gap, e+2·gap.
            double refEdge = right ? boxes[0].R : boxes[0].L;
            for (int i = 0; i < shapes.Count; i++)
            {
                double thisEdge = right ? boxes[i].R : boxes[i].L;
                // Shifting the centre by the edge difference keeps the width unchanged, and the
                // first shape has offset 0.
                double offset = refEdge - thisEdge;
                double newCX = shapes[i].CenterX + offset;
                MoveTo(shapes[i], newCX, shapes[i].CenterY);
                if (i + 1 < shapes.Count) refEdge += gap;
            }
            return shapes.Count;
        }

        // ─── Y上下對齊 ───
        private int VTopBottom(List<Shape> shapes, AlignDistributeOptions o)
        {
            if (shapes.Count < 2) return 0;
            // When the flag is set, B edges are aligned; when it is clear, T edges are. Otherwise
            // this mirrors HLeftRight, with shapes ordered by centre Y.
            bool top = _lastRightClick;
            double gap = GapToDoc(o.VGap, o.VUnit);
            shapes.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));
            var boxes = shapes.Select(s => new Box(s)).ToList();

            double refEdge = top ? boxes[0].B : boxes[0].T;
            for (int i = 0; i < shapes.Count; i++)
            {
                double thisEdge = top ? boxes[i].B : boxes[i].T;
                double offset = refEdge - thisEdge;
                double newCY = shapes[i].CenterY + offset;
                MoveTo(shapes[i], shapes[i].CenterX, newCY);
                if (i + 1 < shapes.Count) refEdge += gap;
            }
            return shapes.Count;
        }

        // ─── 平均分配 ───
        private int Even(bool sp_horiz, AlignDistributeOptions o)
        {
            // Reads Selected() instead of taking a list. Fewer than three shapes have no inner
            // shape to move.
            var shapes = Selected();
            if (shapes.Count < 3) return 0;
            bool ascending = _lastRightClick;

            if (sp_horiz)
            {
                shapes.Sort((a, b) => a.CenterX.CompareTo(b.CenterX));
                var boxes = shapes.Select(s => new Box(s)).ToList();
                // These are the outer extents of the whole set. The smallest left edge and the
                // largest right edge need not belong to the first and last sorted shapes.
                double totalSpan = boxes.Min(b => b.L), totalEnd = boxes.Max(b => b.R);

                if (ascending)
                {
                    // Centre mode keeps the first and last centres fixed and spaces the inner ones
                    // equally: centres 0, 3, 10 become 0, 5, 10.
                    double fx = shapes[0].CenterX;
                    double step = (shapes[shapes.Count - 1].CenterX - fx) / (shapes.Count - 1);
                    for (int i = 1; i < shapes.Count - 1; i++)
                        MoveTo(shapes[i], fx + step * i, shapes[i].CenterY);
                }
                else
                {
                    double wSum = boxes.Sum(b => b.W);
                    // Edge mode shares the free space equally. For extent 0..100 and widths 10,
                    // 20, 10, the gap is (100-40)/2 = 30 and the centres become 5, 50, 95. If the
                    // widths exceed the extent, the gap goes negative and the shapes overlap by
                    // equal amounts.
                    double remGap = (totalEnd - totalSpan - wSum) / (shapes.Count - 1);
                    double curL = totalSpan;
                    for (int i = 0; i < shapes.Count; i++)
                    {
                        double newCX = curL + boxes[i].W / 2.0;
                        MoveTo(shapes[i], newCX, shapes[i].CenterY);
                        curL += boxes[i].W + remGap;
                    }
                }
            }
            else
            {
                shapes.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));
                var boxes = shapes.Select(s => new Box(s)).ToList();
                // The vertical counterpart measures from the lowest B edge to the highest T edge.
                double totalSpan = boxes.Min(b => b.B), totalEnd = boxes.Max(b => b.T);

                if (ascending)
                {
                    double fy = shapes[0].CenterY;
                    double step = (shapes[shapes.Count - 1].CenterY - fy) / (shapes.Count - 1);
                    for (int i = 1; i < shapes.Count - 1; i++)
                        MoveTo(shapes[i], shapes[i].CenterX, fy + step * i);
                }
                else
                {
                    double hSum = boxes.Sum(b => b.H);
                    double remGap = (totalEnd - totalSpan - hSum) / (shapes.Count - 1);
                    double curB = totalSpan;
                    for (int i = 0; i < shapes.Count; i++)
                    {
                        double newCY = curB + boxes[i].H / 2.0;
                        MoveTo(shapes[i], shapes[i].CenterX, newCY);
                        curB += boxes[i].H + remGap;
                    }
                }
            }
            return shapes.Count;
        }

        // ─── 大小分配 ───
        private int BigSmall(bool sp_horiz, AlignDistributeOptions o)
        {
            var shapes = Selected();
            if (shapes.Count < 2) return 0;
            bool ascending = _lastRightClick;
            double gap = sp_horiz ? GapToDoc(o.HGap, o.HUnit) : GapToDoc(o.VGap, o.VUnit);
            var boxes = shapes.Select(s => new Box(s)).ToList();

            // When the flag is set, shapes sort by box area, smallest first; when it is clear,
            // largest first. OrderBy is stable, so equal areas keep selection order.
            var sorted = shapes.Zip(boxes, (s, b) => new { s, area = b.W * b.H })
                               .OrderBy(x => ascending ? x.area : -x.area).ToList();

            if (sp_horiz)
            {
                // Packing starts at the smallest original left edge. Each width is then read from
                // a fresh Box as that shape is placed.
                double curL = boxes.Min(b => b.L);
                for (int i = 0; i < sorted.Count; i++)
                {
                    var b = new Box(sorted[i].s);
                    MoveTo(sorted[i].s, curL + b.W / 2.0, sorted[i].s.CenterY);
                    // Uses a fixed gap and no increments.
                    curL += b.W + gap;
                }
            }
            else
            {
                double curB = boxes.Min(b => b.B);
                for (int i = 0; i < sorted.Count; i++)
                {
                    var b = new Box(sorted[i].s);
                    MoveTo(sorted[i].s, sorted[i].s.CenterX, curB + b.H / 2.0);
                    curB += b.H + gap;
                }
            }
            return shapes.Count;
        }

        // ─── 恢復 ───
        private int Reset(AlignDistributeOptions o)
        {
            // Works on the current selection and moves nothing.
            var shapes = Selected();
            int count = 0;
            foreach (var s in shapes)
            {
                // A shape whose ClearTransformations call throws is skipped and not counted.
                try { ((IVGShape)s).ClearTransformations(); count++; } catch { }
            }
            // Counts cleared shapes, so the result can be smaller than the selection.
            return count;
        }

        // ─── 批次置中：相連的物件歸為一組，移到該組邊界框中心 ───
        // 以顯示輪廓(DisplayCurve)判斷相連
        // 策略：
        //   每組成員 → 移到該組整體邊界框(AABB)中心
        //   多個成員的組移完後 ShapeRange.Group()
        private int BatchCenter(List<Shape> shapes, AlignDistributeOptions o)
        {
            int n = shapes.Count;
            // An empty list returns 0. A single shape still forms a cluster of one.
            if (n == 0) return 0;

            // 取每個物件的 DisplayCurve
            var curves = new dynamic[n];
            for (int i = 0; i < n; i++)
            {
                // A shape whose DisplayCurve cannot be read gets null and is still passed to
                // Relates.
                try   { curves[i] = shapes[i].DisplayCurve; }
                catch { curves[i] = null; }
            }

            // Union-Find 找連通分量
            var parent = Enumerable.Range(0, n).ToArray();
            Func<int, int> find = null;
            // Recursive find with path compression: each lookup points visited entries straight at
            // their root, which keeps later lookups short.
            find = x => parent[x] == x ? x : (parent[x] = find(parent[x]));
            // Attaches a's root under b's root.
            Action<int,int> union = (a,b) => parent[find(a)] = find(b);

            // Each pair is tested once, so Relates runs at most n(n-1)/2 times. Pairs already
            // joined through a third shape are skipped.
            for (int i = 0; i < n; i++)
                for (int j = i+1; j < n; j++)
                    if (find(i) != find(j))
                    {
                        bool rel = Relates(shapes[i], shapes[j], curves[i], curves[j]);
                        if (rel) union(i,j);
                    }

            // 整理群組
            var groups = new Dictionary<int, List<Shape>>();
            for (int i = 0; i < n; i++)
            {
                // Shapes with the same root form one cluster, and each list keeps selection order.
                int root = find(i);
                if (!groups.ContainsKey(root)) groups[root] = new List<Shape>();
                groups[root].Add(shapes[i]);
            }

            int placed = 0;
            foreach (var group in groups.Values)
            {
                if (group.Count == 0) continue;

                // 計算目標中心點
                double tx, ty;

                // After this branch every member's centre is moved to one target point, so the
                // members of a multi-shape cluster end up stacked on a common centre.
                if (group.Count == 1)
                {
                    // 單個物件：移到自己邊界框中心（等同一般置中）
                    var b = new Box(group[0]);
                    // A single shape's target is the centre of its own Box.
                    tx = (b.L + b.R) / 2.0;
                    ty = (b.B + b.T) / 2.0;
                }
                else
                {
                    // 多個物件：計算群組整體邊界框
                    double gL = double.MaxValue, gB = double.MaxValue;
                    // Starting from the extreme doubles lets the first box set all four bounds.
                    double gR = double.MinValue, gT = double.MinValue;
                    foreach (var s in group)
                    {
                        var b = new Box(s);
                        if (b.L < gL) gL = b.L;
                        if (b.B < gB) gB = b.B;
                        if (b.R > gR) gR = b.R;
                        if (b.T > gT) gT = b.T;
                    }
                    // 群組邊界框中心
                    tx = (gL + gR) / 2.0;
                    ty = (gB + gT) / 2.0;
                }

                // 全部成員移到同一目標中心
                foreach (var s in group)
                    MoveTo(s, tx, ty);

                // 相連群組 → 最終合成群組
                if (group.Count > 1)
                {
                    // Any failure while building the range or grouping it is ignored, and the
                    // cluster is still counted.
                    try
                    {
                        var sr = _app.CreateShapeRange();
                        foreach (var s in group) sr.Add(s);
                        sr.Group();
                    }
                    catch { }
                }

                // Counts clusters, not shapes: three shapes in two clusters return 2.
                placed++;
            }
            return placed;
        }
    }
}
