/*
 * Lays closed contours out as flat strips in CorelDRAW, marking where each contour passes through
 * rectangular tube shapes. Execute turns each tube into a bounding rectangle and each contour
 * subpath into a sampled PathD measured by arc length. FindHoles then finds the stretches that lie
 * inside each rectangle, refining each crossing with Refine, and BuildRuns maps kept stretches of
 * arc length onto strip x positions. Execute draws node badges, a scaled preview and a strip with
 * dividers, badges and red holes. Execute sets _doc, _layer, _h, _labelR and _pen before any
 * drawing helper runs, so those helpers only work inside an Execute call.
 */
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Start
{
    /// <summary>
    /// 字体穿过管件。
    /// 取字体闭合轮廓 → 找出和每个管件重叠的区段 → 每条轮廓铺成长条，
    /// 拼出展开图 + 序号标注（绿色圆内白色数字）+ 穿管孔。
    /// </summary>
    public sealed class TubePierceService
    {
        /// <summary>
        /// All output goes to a layer with this name on the active page; EnsureLayer reuses an
        /// existing one, matching the name case-insensitively, so repeated runs add to the same
        /// layer.
        /// </summary>
        private const string LayerName = "字体穿管_展开";

        private readonly Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// Mm reads _doc.Unit, so until Execute assigns _doc the conversion throws and Mm returns
        /// the millimetre value unchanged.
        /// </summary>
        private Corel.Interop.VGCore.Document _doc;
        /// <summary>
        /// Every shape created by the drawing helpers is placed on this layer, which Execute sets
        /// through EnsureLayer.
        /// </summary>
        private Corel.Interop.VGCore.Layer _layer;

        private double _h;          // 展开图的高度（= 穿管字样厚度，毫米）
        /// <summary>
        /// Execute clamps this to between 0.6 and 40 mm; it also sets the row spacing and the badge
        /// text size.
        /// </summary>
        private double _labelR;     // 序号圆半径
        private double _pen;        // 线粗

        public TubePierceService(Corel.Interop.VGCore.Application app)
        {
            _app = app;
        }

        // ---------------------------------------------------------------
        // 入口
        // ---------------------------------------------------------------
        public string Execute(List<Shape> contours, List<Shape> tubes, TubePierceOptions o)
        {
            // These early returns give the user a message and leave the document untouched,
            // because the command group has not yet been opened.
            if (contours == null || contours.Count == 0) return "请先选中要展开的闭合轮廓（连同管件一起选）";
            try { _doc = _app.ActiveDocument; } catch { return "没有活动文档"; }
            if (_doc == null) return "没有活动文档";

            // Mm converts the thickness into document units, so it can be compared directly with
            // bounding boxes and segment lengths.
            double h = Mm(o.ThicknessMm);
            if (h <= 0) return "穿管字样厚度必须大于 0";

            // ---- 收集管件包围盒（矩形）----
            var rects = new List<RectD>();
            var tubeFlat = new List<Shape>();
            // Tube selections may contain groups, so they are flattened to leaf shapes first. Each
            // leaf with a non-degenerate bounding box becomes one rectangle, and its index in
            // rects is the tube index stored in every hole.
            if (tubes != null) Flatten(tubes, tubeFlat);
            foreach (var t in tubeFlat)
            {
                var r = BBox(t);
                if (r == null) continue;
                if (r.W <= 1e-6 || r.H <= 1e-6) continue;
                rects.Add(r);
            }
            if (rects.Count == 0) return "选区里没有管件：先选中矩形点“设为管件”";

            Log("==== 字体穿管 ====");
            Log(string.Format("  contours={0} tubes={1} rects={2} onlyPierced={3} round={4} h={5:F3} flat={6} off={7}",
                contours.Count, tubeFlat.Count, rects.Count, o.OnlyPierced, o.RoundTube, h, o.FlatMm, o.OffsetMm));
            foreach (var r in rects)
                Log(string.Format("  tube rect x={0:F3} y={1:F3} w={2:F3} h={3:F3} side={4:F3}", r.X, r.Y, r.W, r.H, TubeSide(r)));

            _h = h;
            _pen = Mm(0.15);
            // Example: SeqMm=0 gives a radius of 0, which falls back to 5 mm; SeqMm=100 gives 50
            // mm, which the next line clamps to 40 mm.
            _labelR = Mm(o.SeqMm) / 2.0;
            if (_labelR <= 1e-6) _labelR = Mm(5);
            _labelR = Math.Max(Mm(0.6), Math.Min(Mm(40), _labelR));

            int outCount = 0;
            int holeCount = 0;
            bool oldOpt = false;
            // Optimization is switched on for the batch of shape creation, and the previous value
            // is put back in the finally block; if the property cannot be read or set, this is
            // ignored.
            try { oldOpt = _app.Optimization; _app.Optimization = true; } catch { }
            ((Corel.Interop.VGCore.IVGDocument)_doc).BeginCommandGroup("字体穿管");
            try
            {
                _layer = EnsureLayer(_doc, LayerName);

                // 整套展开图的公共起点：所有轮廓最左的 X、最下的 Y
                double gMinX = double.MaxValue, gMinY = double.MaxValue;
                foreach (var s in contours)
                {
                    var fl = new List<Shape>();
                    Flatten(new List<Shape> { s }, fl);
                    foreach (var t in fl)
                    {
                        var r = BBox(t);
                        if (r == null) continue;
                        gMinX = Math.Min(gMinX, r.X);
                        gMinY = Math.Min(gMinY, r.Y);
                    }
                }
                if (gMinX == double.MaxValue) { gMinX = 0; gMinY = 0; }

                // Example: with h=10 the first strip's top edge is 18 units below the lowest
                // contour point, and its preview spans from that top down to 28 units below.
                double curTop = gMinY - _h * 1.8;   // 第一行的长条上边（比轮廓底端再低一点）

                foreach (var contour in contours)
                {
                    // 轮廓图元
                    var flat = new List<Shape>();
                    Flatten(new List<Shape> { contour }, flat);
                    // Each subpath of each leaf shape becomes one Entry, and every entry of the
                    // contour shares a single preview scale.
                    var entries = new List<Entry>();
                    foreach (var sh in flat)
                    {
                        Curve cv;
                        try { cv = sh.Curve; } catch { continue; }
                        if (cv == null) continue;
                        foreach (var pd in BuildAllPaths(cv))
                            entries.Add(new Entry { D = pd });
                    }
                    if (entries.Count == 0) continue;

                    // 给每个图元算一个“展开图里的缩放”，让预览的高度 = 长条高度
                    double sMinX = double.MaxValue, sMinY = double.MaxValue;
                    double sMaxX = double.MinValue, sMaxY = double.MinValue;
                    foreach (var en in entries)
                    {
                        var D = en.D;
                        if (D.MinX < sMinX) sMinX = D.MinX;
                        if (D.MinY < sMinY) sMinY = D.MinY;
                        if (D.MaxX > sMaxX) sMaxX = D.MaxX;
                        if (D.MaxY > sMaxY) sMaxY = D.MaxY;
                    }
                    double eSpanY = sMaxY - sMinY;
                    double eSpanX = sMaxX - sMinX;
                    // The scale makes the whole contour as tall as the strip. Example: a contour
                    // 50 tall and 120 wide with h=10 gives a scale of 0.2 and an estimated preview
                    // width of 24.
                    double ePlotY = (eSpanY > 1e-9) ? _h / eSpanY : 1.0;
                    if (double.IsNaN(ePlotY) || double.IsInfinity(ePlotY) || ePlotY <= 0) ePlotY = 1.0;
                    // 预览的预估宽度（用来确定长条带的起点）
                    double contourEstW = Math.Max(0.0, eSpanX * ePlotY);

                    // Each closed subpath that passes the checks gets its own row, with a preview,
                    // a strip and badges. Open subpaths are skipped here but still appear dark in
                    // the preview.
                    for (int ei = 0; ei < entries.Count; ei++)
                    {
                        var d = entries[ei].D;
                        if (!d.Closed) continue;          // 只展开闭合轮廓
                        if (d.Len <= 1e-6) continue;
                        if (d.NodeP.Count < 2) continue;

                        var holes = FindHoles(d, rects, o.OnlyPierced);
                        Log(string.Format("    path#{0} closed L={1:F3} nodes={2} segs={3} holes={4} [{5}]",
                            ei, d.Len, d.NodeS.Count, d.Segs.Count, holes.Count, JoinHoles(holes)));
                        if (o.OnlyPierced && holes.Count == 0) continue;   // 没穿过管件
                        // Runs in the strip are separated by a gap of 0.18 h, which is 1.8 for
                        // h=10.
                        var runs = BuildRuns(d, holes, o.OnlyPierced, _h * 0.18);
                        if (runs == null || runs.Count == 0) continue;
                        // The total kept length is checked so that a row is only drawn when at
                        // least some contour length survives.
                        double total = 0;
                        foreach (var rg in runs) total += (rg.OldEnd - rg.OldStart);
                        if (total <= 1e-6) continue;

                        // 1) 每个节点的序号
                        DrawNodeBadges(d);

                        // 2) 当前这条闭合轮廓的展开预览（红色）放在这一行的左边
                        DrawPreviewAll(entries, ei, runs, gMinX, curTop - _h, ePlotY);

                        // 3) 展开的长条带 + 分割线 + 序号（放到预览右边，留一个 gap）
                        double xLeft = gMinX + contourEstW + _h * 0.35;
                        // The strip starts to the right of the estimated preview width plus a gap
                        // of 0.35 h.
                        DrawStrip(d, holes, rects, runs, o, xLeft, curTop, ref holeCount);
                        outCount++;

                        // 4) 整行高度 = 这一条闭合轮廓的总高度（_h * 1.5）+ 序号标尺 + 足够大的行间距
                        //       （如果不空出 _h*1.5，下一行的预览会和上一行的长条带压在一起）
                        curTop -= _h * 1.5 + _labelR * 2.6;
                    }
                }

                // outCount counts drawn rows, so zero means every closed subpath was skipped.
                if (outCount == 0)
                    return o.OnlyPierced ? "选中的闭合轮廓都没有穿管位置（“只展开穿管部分”时无内容）" : "没有可展开的闭合轮廓";
                return string.Format("已展开 {0} 条轮廓，生成 {1} 个穿管孔", outCount, holeCount);
            }
            finally
            {
                // The finally block runs on every return inside the try, so the command group is
                // closed and Optimization restored even when drawing throws.
                try { _doc.EndCommandGroup(); } catch { }
                try { _app.Optimization = oldOpt; } catch { }
                try { _app.ActiveWindow.Refresh(); } catch { try { _app.Refresh(); } catch { } }
            }
        }

        // ---------------------------------------------------------------
        // 展开组（Group）成单个图元
        // ---------------------------------------------------------------
        private static void Flatten(List<Shape> shapes, List<Shape> outList)
        {
            // Replaces groups with their leaf children, depth-first and in order, reading the COM
            // collection with 1-based indexes. A group whose children cannot be read, or which has
            // none, is added as a shape itself.
            if (shapes == null) return;
            foreach (var s in shapes)
            {
                if (s == null) continue;
                try
                {
                    if (s.Type == cdrShapeType.cdrGroupShape)
                    {
                        var children = new List<Shape>();
                        try
                        {
                            var sh = s.Shapes;
                            int n = sh.Count;
                            for (int i = 1; i <= n; i++)
                            {
                                try { children.Add(sh[i]); } catch { }
                            }
                        }
                        catch { }
                        if (children.Count > 0) { Flatten(children, outList); continue; }
                    }
                }
                catch { }
                outList.Add(s);
            }
        }

        // ---------------------------------------------------------------
        // 把一条 Curve（可能有多个子路径）铺成“顶点序列 + 类型 + 弧长”
        // ---------------------------------------------------------------
        private List<PathD> BuildAllPaths(Curve curve)
        {
            // Each subpath becomes one PathD. If the subpath count cannot be read, the list comes
            // back empty and the caller skips the shape.
            var result = new List<PathD>();
            int n = 0;
            try { n = curve.SubPaths.Count; } catch { return result; }
            for (int i = 1; i <= n; i++)
            {
                SubPath sp = null;
                try { sp = curve.SubPaths[i]; } catch { continue; }
                var d = BuildPath(sp);
                if (d == null) continue;
                try { d.Closed = sp.Closed; } catch { d.Closed = false; }
                int cdrSegs = 0;
                try { cdrSegs = sp.Segments.Count; } catch { cdrSegs = d.Segs.Count; }
                // When a closed subpath reports fewer segments than nodes, the edge from the last
                // node back to the first was never sampled, so it is added as a straight line.
                // Example: a closed triangle with 3 nodes and 2 segments gains a third segment
                // from node 3 to node 1.
                if (d.Closed && d.NodeP.Count >= 2 && cdrSegs < d.NodeP.Count) AddClosingLine(d);
                result.Add(d);
            }
            return result;
        }

        // 把一条子路径铺成“顶点序列 + 类型 + 弧长”
        private PathD BuildPath(SubPath sp)
        {
            var d = new PathD();
            int nNodes = 0, nSegs = 0;
            try { nNodes = sp.Nodes.Count; nSegs = sp.Segments.Count; } catch { return null; }

            // 直线段约 2 毫米取一次点
            double stepMm = Math.Max(1e-6, Mm(2.0));
            double sAcc = 0;

            // Each node's arc-length position is recorded before its outgoing segment is added.
            // The loop records at most nSegs+1 nodes, breaking once no segment follows.
            for (int n = 1; n <= nNodes; n++)
            {
                // A node whose position cannot be read is recorded at (0,0).
                double px = 0, py = 0;
                try
                {
                    var nd = sp.Nodes[n];
                    px = nd.PositionX; py = nd.PositionY;
                }
                catch { }
                d.NodeS.Add(sAcc);
                d.NodeP.Add(new Pt { X = px, Y = py });
                Track(d, px, py);

                if (n > nSegs) break;
                Segment seg;
                try { seg = sp.Segments[n]; } catch { continue; }
                double segLen = 0;
                cdrSegmentType stype = cdrSegmentType.cdrLineSegment;
                try { segLen = seg.Length; stype = seg.Type; } catch { }
                // A zero-length segment adds no samples and does not advance sAcc, so its end node
                // has the same arc length as its start node.
                if (segLen < 1e-9) continue;

                int sub;
                if (stype == cdrSegmentType.cdrLineSegment)
                    sub = (int)Math.Ceiling(segLen / stepMm);          // 直线段：每 2 毫米一个点
                else
                    sub = 64;                                          // 曲线段：每条曲线固定 64 步

                sub = Math.Max(8, Math.Min(256, sub));

                var stc = new SegD { Seg = seg, S0 = sAcc, Len = segLen };
                // k runs from 0 to sub inclusive, so both segment ends are stored and Pts holds
                // sub+1 points.
                for (int k = 0; k <= sub; k++)
                {
                    double t = (double)k / sub;
                    double px2 = px, py2 = py;
                    // If sampling fails, the point falls back to the segment's start node.
                    try { seg.GetPointPositionAt(out px2, out py2, t, cdrSegmentOffsetType.cdrRelativeSegmentOffset); } catch { }
                    stc.Pts.Add(new Pt { X = px2, Y = py2 });
                    Track(d, px2, py2);
                }
                d.Segs.Add(stc);
                sAcc += segLen;
            }
            // Len is the sum of the segment lengths; AddClosingLine may extend it afterwards.
            d.Len = sAcc;
            return d;
        }

        private static void Track(PathD d, double x, double y)
        {
            // PathD starts with inverted bounds, so the first call sets all four values.
            if (x < d.MinX) d.MinX = x;
            if (y < d.MinY) d.MinY = y;
            if (x > d.MaxX) d.MaxX = x;
            if (y > d.MaxY) d.MaxY = y;
        }

        // 闭合轮廓：把最后一个点 → 第一个点之间的“闭合线”补上
        private void AddClosingLine(PathD d)
        {
            // The closing line is sampled by linear interpolation with the same 2 mm rule as lines
            // in BuildPath. Seg is left null so PointAt interpolates over Pts. S0 continues from
            // the current Len. No node is added, so arc length Len corresponds to node 0 again.
            var last = d.NodeP[d.NodeP.Count - 1];
            var first = d.NodeP[0];
            double dx = first.X - last.X, dy = first.Y - last.Y;
            double segLen = Math.Sqrt(dx * dx + dy * dy);
            if (segLen < 1e-9) return;
            double stepMm = Math.Max(1e-6, Mm(2.0));
            int sub = Math.Max(8, Math.Min(256, (int)Math.Ceiling(segLen / stepMm)));
            var stc = new SegD { Seg = null, S0 = d.Len, Len = segLen };
            for (int k = 0; k <= sub; k++)
            {
                double t = (double)k / sub;
                var p = new Pt { X = last.X + dx * t, Y = last.Y + dy * t };
                stc.Pts.Add(p);
                Track(d, p.X, p.Y);
            }
            d.Segs.Add(stc);
            d.Len += segLen;
        }

        // 管件的边长：取矩形的短边
        private static double TubeSide(RectD r)
        {
            // Example: a 30 by 10 rectangle gives a side of 10.
            return Math.Min(r.W, r.H);
        }

        // ---------------------------------------------------------------
        // 找出：轮廓落在【管件矩形】里面 的所有区段（同一个管件可能是好几段）
        // ---------------------------------------------------------------
        private static bool Inside(RectD r, double x, double y)
        {
            // The code treats X and Y as the rectangle's minimum corner. The test is inclusive
            // with a 1e-9 tolerance, so points on the border count as inside.
            return x >= r.X - 1e-9 && x <= r.X + r.W + 1e-9 && y >= r.Y - 1e-9 && y <= r.Y + r.H + 1e-9;
        }

        /// <summary>
        /// Scans each segment's samples for inside/outside changes against each rectangle and
        /// refines every change by bisection. Holes are {start, end, rectIndex} in arc length and
        /// never cross a segment boundary, so staying inside across a node yields adjacent
        /// intervals such as [a, node] and [node, b].
        /// </summary>
        private List<double[]> FindHoles(PathD d, List<RectD> rects, bool onlyPierced)
        {
            var list = new List<double[]>();
            for (int ri = 0; ri < rects.Count; ri++)
            {
                var r = rects[ri];
                var segHoles = new List<double[]>();   // 这一个矩形管件的穿过区段

                foreach (var seg in d.Segs)
                {
                    int n = seg.Pts.Count;
                    if (n < 2) continue;
                    bool prevIn = Inside(r, seg.Pts[0].X, seg.Pts[0].Y);
                    // A segment whose first sample is already inside opens its interval at the
                    // segment start.
                    double inStart = prevIn ? seg.S0 : double.NaN;
                    for (int k = 1; k < n; k++)
                    {
                        bool curIn = Inside(r, seg.Pts[k].X, seg.Pts[k].Y);
                        if (curIn != prevIn)
                        {
                            // Example: with 9 samples and k=3, the crossing is bracketed between
                            // t=0.25 and t=0.375.
                            double ta = (double)(k - 1) / (n - 1);
                            double tb = (double)k / (n - 1);
                            double tc = Refine(seg, ta, tb, prevIn, r);
                            // The refined fraction is scaled by the segment length to turn it into
                            // arc length.
                            double s = seg.S0 + tc * seg.Len;
                            if (curIn) inStart = s;
                            else if (!double.IsNaN(inStart))
                            {
                                segHoles.Add(new[] { inStart, s, (double)ri });
                                inStart = double.NaN;
                            }
                        }
                        prevIn = curIn;
                    }
                    // A segment that ends inside closes its interval at the segment end.
                    if (prevIn && !double.IsNaN(inStart))
                        segHoles.Add(new[] { inStart, seg.S0 + seg.Len, (double)ri });
                }

                segHoles.Sort((a, b) => a[0].CompareTo(b[0]));
                foreach (var h in segHoles) list.Add(h);
            }
            // The final list is sorted by start across all tubes, so intervals from overlapping
            // tubes can interleave.
            list.Sort((a, b) => a[0].CompareTo(b[0]));
            // Merging only happens when the whole contour is unrolled; in pierced-only mode
            // BuildRuns only needs to know which segments are touched.
            if (!onlyPierced) return MergeHoles(d, list);
            return list;
        }

        // 不切掉时，把一条路径走近穿越的一连串（同一个管件的）区段合并成 1 个孔
        private static List<double[]> MergeHoles(PathD d, List<double[]> holes)
        {
            // Joins consecutive intervals of the same tube that touch or overlap within 1e-6,
            // extending the end. Example: [10,20,t0], [20,25,t0], [30,35,t1] becomes [10,25,t0],
            // [30,35,t1]. The arrays are copied, so the input arrays are not changed.
            if (holes.Count <= 1) return holes;
            var merged = new List<double[]>();
            foreach (var h in holes)
            {
                if (merged.Count > 0)
                {
                    var last = merged[merged.Count - 1];
                    if ((int)last[2] == (int)h[2] && h[0] <= last[1] + 1e-6)
                    {
                        if (h[1] > last[1]) last[1] = h[1];
                        continue;
                    }
                }
                merged.Add(new[] { h[0], h[1], h[2] });
            }
            if (d.Closed && merged.Count >= 2)
            {
                var f = merged[0];
                var last = merged[merged.Count - 1];
                if ((int)f[2] == (int)last[2] && f[0] <= 1e-6 && last[1] >= d.Len - 1e-6)
                {
                    // The merged hole runs from last[0] across the seam to f[1], and is stored as
                    // starting at last[0] and ending past Len by f[1]. Example: Len=100,
                    // last=[90,100], first=[0,5] gives {90, 105}.
                    double contEnd = d.Len + f[1];
                    merged.RemoveAt(merged.Count - 1);
                    merged.RemoveAt(0);
                    merged.Add(new[] { last[0], contEnd, f[2] });
                }
            }
            return merged;
        }

        // 取一段上某个位置的点（先问 CorelDRAW，取不到再用线性插值）
        private static void PointAt(SegD seg, double t, out double x, out double y)
        {
            // Asks the live CorelDRAW segment for the point first; the synthetic closing line (Seg
            // null), or a failed call, falls back to interpolation over the stored samples.
            x = 0; y = 0;
            if (seg.Seg != null)
            {
                try
                {
                    ((IVGSegment)seg.Seg).GetPointPositionAt(out x, out y, t, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                    return;
                }
                catch { /* 退回到下面的插值路径 */ }
            }
            int n = seg.Pts.Count;
            if (n == 0) return;
            if (n == 1) { x = seg.Pts[0].X; y = seg.Pts[0].Y; return; }
            // Example with 9 samples: t=0.3 gives ft=2.4, so the point lies 0.4 of the way from
            // Pts[2] to Pts[3]; t=1 gives i=8, clamped to 7 with f=1, which is the last sample.
            double ft = t * (n - 1);
            int i = (int)Math.Floor(ft);
            if (i < 0) i = 0;
            if (i > n - 2) i = n - 2;
            double f = ft - i;
            x = seg.Pts[i].X + (seg.Pts[i + 1].X - seg.Pts[i].X) * f;
            y = seg.Pts[i].Y + (seg.Pts[i + 1].Y - seg.Pts[i].Y) * f;
        }

        // 在 [ta, tb] 之间用二分法，找穿入/穿出管件的那个点
        private static double Refine(SegD seg, double ta, double tb, bool aInside, RectD r)
        {
            // The invariant is that a keeps aInside's state and b the opposite. Forty halvings
            // shrink the bracket to (tb-ta)/2^40, and its midpoint is returned.
            double a = ta, b = tb;
            for (int k = 0; k < 40; k++)
            {
                double m = (a + b) / 2.0;
                double x, y;
                PointAt(seg, m, out x, out y);
                bool mIn = Inside(r, x, y);
                if (mIn == aInside) a = m; else b = m;
            }
            return (a + b) / 2.0;
        }

        // ---------------------------------------------------------------
        // 计算每一段该留不留，把轮廓切成若干连续的“长条段”
        // ---------------------------------------------------------------
        private List<RunD> BuildRuns(PathD d, List<double[]> holes, bool onlyPierced, double gap)
        {
            // Without pierced-only, a single run maps arc length straight onto strip x. With it,
            // every segment touched by a hole becomes its own run, even when neighbouring kept
            // segments were joined in the original.
            int n = d.Segs.Count;
            if (n == 0) return null;
            var runs = new List<RunD>();

            if (!onlyPierced)
            {
                // 整条轮廓一条展开：横坐标 = 原始弧长
                runs.Add(new RunD { OldStart = 0, OldEnd = d.Len, NewStart = 0 });
                return runs;
            }

            var keep = new List<bool>();
            for (int i = 0; i < n; i++)
            {
                double s0 = d.Segs[i].S0, s1 = s0 + d.Segs[i].Len;
                bool k = false;
                foreach (var hh in holes)
                {
                    // With this tolerance, a hole that only touches a segment at its end keeps
                    // that segment. Example: hole [10,20] keeps segment [20,40] because 20 >=
                    // 20-1e-6.
                    if (hh[1] >= s0 - 1e-6 && hh[0] <= s1 + 1e-6) { k = true; break; }
                }
                keep.Add(k);
                if (!k) continue;
                runs.Add(new RunD { OldStart = s0, OldEnd = s1, NewStart = 0 });   // NewStart 之后再算
            }

            // 依次拼接（每段之间多加一条 gap）
            double acc = 0;
            // Runs are packed left to right with a gap after each. Example: kept lengths 30 and 20
            // with a gap of 1.8 give NewStart values 0 and 31.8.
            for (int i = 0; i < runs.Count; i++)
            {
                runs[i].NewStart = acc;
                acc += runs[i].OldEnd - runs[i].OldStart + gap;
            }
            Log(string.Format("      keep=[{0}] runs={1}", JoinFlags(keep), runs.Count));
            return runs;
        }

        private static string JoinFlags(List<bool> flags)
        {
            // Writes one character per segment, 1 for kept and 0 for dropped, in segment order for
            // the log.
            var sb = new System.Text.StringBuilder();
            foreach (var f in flags) sb.Append(f ? "1" : "0");
            return sb.ToString();
        }

        // 把一个原始位置 s 换算成展开后的横坐标
        private static double Map(List<RunD> runs, double s)
        {
            // Inside a run, the offset from OldStart carries over unchanged. Outside every run, s
            // snaps to the nearest run end, with ties going to the earlier run. Example: for runs
            // [0,30] at 0 and [50,70] at 31.8, s=40 maps to 30.
            foreach (var r in runs)
            {
                if (s >= r.OldStart - 1e-9 && s <= r.OldEnd + 1e-9)
                    return r.NewStart + (s - r.OldStart);
            }
            double best = 0, bestDist = double.MaxValue;
            foreach (var r in runs)
            {
                double da = Math.Abs(s - r.OldStart);
                double db = Math.Abs(s - r.OldEnd);
                if (da < bestDist) { bestDist = da; best = r.NewStart; }
                if (db < bestDist) { bestDist = db; best = r.NewStart + (r.OldEnd - r.OldStart); }
            }
            return best;
        }

        // ---------------------------------------------------------------
        // 按原始位置查找所在的长条段
        // ---------------------------------------------------------------
        private static RunD FindRun(List<RunD> runs, double s)
        {
            // Because of the inclusive tolerance, a boundary shared by two adjacent runs matches
            // the earlier run; null means no run contains s.
            foreach (var r in runs)
            {
                if (s >= r.OldStart - 1e-9 && s <= r.OldEnd + 1e-9) return r;
            }
            return null;
        }

        private static RunD FindBestRun(List<RunD> runs, double s0, double s1)
        {
            RunD best = null;
            double bestOv = -1;
            foreach (var r in runs)
            {
                // The overlap is negative when the ranges are apart, and since bestOv starts at
                // -1, a run farther than 1 unit away is never chosen. Example: hole [100,110]
                // against a run ending at 50 gives -50, so null is returned and the caller falls
                // back to Map.
                double ov = Math.Min(s1, r.OldEnd) - Math.Max(s0, r.OldStart);
                if (ov > bestOv) { bestOv = ov; best = r; }
            }
            return best;
        }

        // ---------------------------------------------------------------
        // 画展开后的长条带 + 分割线 + 序号 + 穿管孔
        // ---------------------------------------------------------------
        private void DrawStrip(PathD d, List<double[]> holes, List<RectD> rects, List<RunD> runs,
                               TubePierceOptions o, double xLeft, double yTop, ref int holeCount)
        {
            // 1) 长条外框（无填充）
            foreach (var r in runs)
            {
                // One outline rectangle per run, running from yTop down by _h; the gaps between
                // runs show as breaks between the rectangles.
                try
                {
                    double w = r.OldEnd - r.OldStart;
                    if (w <= 1e-9) continue;
                    var rc = ((IVGLayer)_layer).CreateRectangle2(xLeft + r.NewStart, yTop - _h, w, _h, 0, 0, 0, 0);
                    rc.Fill.ApplyNoFill();
                    rc.Outline.Color = _app.CreateRGBColor(25, 25, 25);
                    rc.Outline.Width = _pen;
                    rc.Name = "穿管展开条";
                }
                catch { }
            }

            // 2) 分割线（画在每一段内部的每个节点处）
            try
            {
                var cv = _doc.CreateCurve();
                bool any = false;
                foreach (var r in runs)
                {
                    for (int i = 0; i < d.NodeS.Count; i++)
                    {
                        double s = d.NodeS[i];
                        // Only nodes strictly inside a run get a divider, since the rectangle
                        // edges already mark the run ends.
                        if (s <= r.OldStart + 1e-6 || s >= r.OldEnd - 1e-6) continue;
                        double xNode = xLeft + r.NewStart + (s - r.OldStart);
                        AddVLine(cv, xNode, yTop, yTop - _h, o.Dashed, ref any);
                    }
                }
                if (any)
                {
                    var shLine = _layer.CreateCurve(cv);
                    shLine.Outline.Color = _app.CreateRGBColor(o.LineR, o.LineG, o.LineB);
                    shLine.Outline.Width = _pen * 1.4;
                    shLine.Name = "穿管分割线";
                }
            }
            catch { }

            // 3) 序号（绿色圆底 + 白色数字，和真实节点一一对应；序号 0 用红色）
            try
            {
                foreach (var r in runs)
                {
                    // 找这一段内所有真实节点的序号
                    var ticks = new List<double[]>();   // { x, idx }
                    // Unlike the dividers, badges include nodes that sit on the run boundaries.
                    for (int i = 0; i < d.NodeS.Count; i++)
                    {
                        double s = d.NodeS[i];
                        if (s < r.OldStart - 1e-6 || s > r.OldEnd + 1e-6) continue;
                        ticks.Add(new[] { r.NewStart + (s - r.OldStart), i });
                    }
                    // 段落到轮廓终点时（回到起点），终点也标一个 0
                    if (Math.Abs(r.OldEnd - d.Len) < 1e-6)
                        ticks.Add(new[] { r.NewStart + (r.OldEnd - r.OldStart), 0 });

                    ticks.Sort((a, b) => a[0].CompareTo(b[0]));
                    double lastX = double.MinValue;
                    foreach (var t in ticks)
                    {
                        double x = xLeft + t[0];
                        // A badge within half a radius of the previous one is skipped. Example:
                        // with labelR=2.5, ticks at x=10 and x=11 are 1 apart, which is under
                        // 1.25, so the second is dropped; this also hides duplicate nodes at the
                        // same arc length.
                        if (Math.Abs(x - lastX) < _labelR * 0.5) continue;
                        lastX = x;
                        int num = (int)t[1];
                        // The badge centre sits 1.25 radii above the strip top, so the circle
                        // clears the strip by a quarter radius.
                        DrawBadge(x, yTop + _labelR * 1.25, num, num == 0);
                    }
                }
            }
            catch { }

            // 4) 红色穿管孔（圆管画椭圆，方管画矩形）
            try
            {
                var cv = _doc.CreateCurve();
                bool any = false;
                // A hole ending past the contour length wraps across the seam and is drawn at
                // both strip ends.
                var pieces = new List<double[]>();
                foreach (var h0 in holes)
                {
                    // Example: Len=100 and hole {90,105} are split into [90,100] and [0,5].
                    if (h0[1] > d.Len + 1e-9) { pieces.Add(new[] { h0[0], d.Len, h0[2] }); pieces.Add(new[] { 0.0, h0[1] - d.Len, h0[2] }); }
                    else pieces.Add(h0);
                }
                foreach (var hh in pieces)
                {
                    double s0 = hh[0], s1 = hh[1];
                    double w = s1 - s0;
                    if (w <= 1e-6) continue;

                    // 画到重叠最多的那一段里去
                    RunD host = FindBestRun(runs, s0, s1);
                    double ox;
                    if (host != null)
                    {
                        // 把这个洞挂到所在的那一段里去（不重复、不超过那一段的右边界）
                        double rel0 = s0 - host.OldStart;
                        double maxRel = host.OldEnd - host.OldStart;
                        // The hole keeps its offset within the host run but is pushed back inside
                        // it. Example: host [20,50] at NewStart 0 and hole [45,60] with w=15 give
                        // rel0=25; 25+15 exceeds 30, so ox becomes 15. A hole wider than the run
                        // is left-aligned.
                        rel0 = Math.Max(0, Math.Min(maxRel, rel0));
                        ox = host.NewStart + rel0;
                        if (ox + w > host.NewStart + maxRel) ox = host.NewStart + maxRel - w;   // 不要超出这段的右边
                        if (ox < host.NewStart) ox = host.NewStart;                                // 也不要超出左边
                    }
                    else
                    {
                        ox = Map(runs, s0);
                    }
                    Log(string.Format("      hole {0:F2}~{1:F2} w={2:F2} -> runStart={3:F2} x={4:F2}",
                        s0, s1, w, host != null ? host.NewStart : -1, ox));

                    // 孔高 = 这个管件的边长（非圆管且指定了扁平高度时用扁平高度）
                    int ri = (int)hh[2];
                    // The tube index comes from the hole's third element, and the hole height is
                    // that rectangle's short side unless a square tube with a flat height is
                    // chosen.
                    double side = (ri >= 0 && ri < rects.Count) ? TubeSide(rects[ri]) : 0;
                    double holeH = (!o.RoundTube && o.FlatMm > 0) ? Mm(o.FlatMm) : side;
                    if (holeH <= 1e-9) continue;

                    // 孔距长条上边（未指定时上下居中）
                    double offset = (o.OffsetMm > 0) ? Mm(o.OffsetMm) : (_h - holeH) / 2.0;
                    double hTop = yTop - offset;
                    double hBottom = hTop - holeH;

                    if (o.RoundTube)
                    {
                        // The ellipse is centred in the hole box, with half the width and half the
                        // height as radii.
                        cv.AppendSubpathEllipse(xLeft + ox + w / 2.0, (hTop + hBottom) / 2.0, w / 2.0, holeH / 2.0);
                    }
                    else
                    {
                        cv.AppendSubpathRectangle(xLeft + ox, hBottom, xLeft + ox + w, hTop);
                    }
                    any = true;
                }
                if (any)
                {
                    // All holes of the strip go into one curve with a red fill and outline.
                    var sp = _layer.CreateCurve(cv);
                    sp.Fill.ApplyUniformFill(_app.CreateRGBColor(214, 32, 32));
                    try { sp.Outline.Color = _app.CreateRGBColor(214, 32, 32); sp.Outline.Width = _pen; } catch { }
                    sp.Name = "穿管孔";
                    // All holes of this strip share one curve, so its subpath count is the number
                    // of hole pieces added.
                    holeCount += CountSubPaths(cv);
                }
            }
            catch { }
        }

        private static void AddVLine(Curve cv, double x, double yTop, double yBottom, bool dashed, ref bool any)
        {
            // A dashed line has 12 dashes, each of length h/23, stepping down 2 dash lengths each
            // time so every dash is followed by an equal space. Example: h=23 gives dashes
            // starting 0, 2, …, 22 below the top, with the last ending at the bottom. Each dash is
            // its own subpath.
            double h = yTop - yBottom;
            if (h <= 0) return;
            if (!dashed)
            {
                var sp = cv.CreateSubPath(x, yTop);
                sp.AppendLineSegment(x, yBottom, false);
                any = true;
                return;
            }
            const int segs = 12;
            double dash = h / (segs * 2 - 1);
            double gap = dash * 2;
            double yy = yTop;
            for (int i = 0; i < segs; i++)
            {
                double y2 = Math.Max(yBottom, yy - dash);
                var sp = cv.CreateSubPath(x, yy);
                sp.AppendLineSegment(x, y2, false);
                any = true;
                yy -= gap;
                if (yy <= yBottom) break;
            }
        }

        private static int CountSubPaths(Curve cv)
        {
            // Returns 0 if the count cannot be read, so holeCount is not raised.
            try { return cv.SubPaths.Count; }
            catch { return 0; }
        }

        // ---------------------------------------------------------------
        // 每个节点位置的圆形编号
        // ---------------------------------------------------------------
        private void DrawNodeBadges(PathD d)
        {
            // Badges are centred on each node of the original contour, and node 0 is drawn red.
            for (int i = 0; i < d.NodeP.Count; i++)
            {
                var pp = d.NodeP[i];
                DrawBadge(pp.X, pp.Y, i == 0 ? 0 : i, i == 0);
            }
        }

        // ---------------------------------------------------------------
        // 原始轮廓“带穿管展开”的预览
        // ---------------------------------------------------------------
        private void DrawPreviewAll(List<Entry> entries, int highlight, List<RunD> runs,
                                     double xLeft, double yBottom, double scale)
        {
            // A shared origin at the lowest corner of all entries keeps the subpaths in their
            // relative places. Example: point (130,60), origin (100,50), scale 0.2, xLeft 0 and
            // yBottom -28 map to (6,-26).
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) return;
            // 最小 X、最小 Y
            double ox = double.MaxValue, oy = double.MaxValue;
            foreach (var e in entries)
            {
                var D = e.D;
                if (D.MinX < ox) ox = D.MinX;
                if (D.MinY < oy) oy = D.MinY;
            }
            // 所有图元（深色轮廓线）
            for (int ei = 0; ei < entries.Count; ei++)
            {
                var D = entries[ei].D;
                try
                {
                    var cv = _doc.CreateCurve();
                    SubPath sp = null;
                    foreach (var seg in D.Segs)
                    {
                        // Points are thinned to about 24 per segment. Example: 257 samples give a
                        // stride of 10, while 9 samples give a stride of 1.
                        int si = Math.Max(1, seg.Pts.Count / 24);
                        for (int k = 0; k < seg.Pts.Count; k += si)
                            AddPt(cv, ref sp, xLeft, yBottom, ox, oy, scale, seg.Pts[k]);
                    }
                    // An entry that produced no points creates no shape.
                    if (sp == null) continue;
                    try { sp.Closed = D.Closed; } catch { }
                    var sh = _layer.CreateCurve(cv);
                    try { sh.Fill.ApplyNoFill(); } catch { }
                    sh.Outline.Color = _app.CreateRGBColor(25, 25, 25);
                    sh.Outline.Width = _pen * (ei == highlight ? 1.6 : 0.9);
                    sh.Name = ei == highlight ? "穿管展开源轮廓" : "穿管展开其余轮廓";
                }
                catch { }
            }
            // 展开的那几段——从原始轮廓上取落在各段内的点，逐个连起来（每一段画一条线）
            var cur = entries[highlight].D;
            try
            {
                var cv = _doc.CreateCurve();
                bool any = false;
                // Each run becomes one red subpath made of every sample whose arc length falls
                // inside it, with no thinning. A sample's arc length is estimated from its index
                // as a fraction of the segment length. The subpath is only closed when the run
                // covers the whole closed contour.
                foreach (var rd in runs)
                {
                    SubPath sp = null;
                    foreach (var seg in cur.Segs)
                    {
                        int nn = seg.Pts.Count;
                        if (nn < 2) continue;
                        for (int k = 0; k < nn; k++)
                        {
                            double s = seg.S0 + (double)k / (nn - 1) * seg.Len;
                            if (s < rd.OldStart - 1e-9 || s > rd.OldEnd + 1e-9) continue;
                            AddPt(cv, ref sp, xLeft, yBottom, ox, oy, scale, seg.Pts[k]);
                            any = true;
                        }
                    }
                    if (sp != null && Math.Abs(rd.OldStart - 0) < 1e-6 && Math.Abs(rd.OldEnd - cur.Len) < 1e-6 && cur.Closed)
                    {
                        try { sp.Closed = true; } catch { }
                    }
                }
                if (any)
                {
                    var sh = _layer.CreateCurve(cv);
                    try { sh.Fill.ApplyNoFill(); } catch { }
                    sh.Outline.Color = _app.CreateRGBColor(220, 30, 30);
                    sh.Outline.Width = _pen * 1.8;
                    sh.Name = "穿管展开源轮廓";
                }
            }
            catch { }
        }

        private static void AddPt(Curve cv, ref SubPath sp, double xLeft, double yBottom, double ox, double oy, double scale, Pt p)
        {
            // The first point starts a new subpath and later ones append straight lines. sp is
            // passed by ref, so a caller resets it to null to start a fresh subpath.
            double X = xLeft + (p.X - ox) * scale;
            double Y = yBottom + (p.Y - oy) * scale;
            if (sp == null) { sp = cv.CreateSubPath(X, Y); return; }
            ((IVGSubPath)sp).AppendLineSegment(X, Y, false);
        }

        // ---------------------------------------------------------------
        // 圆内白色数字（绿色底，序号 0 用红色底）
        // ---------------------------------------------------------------
        private void DrawBadge(double x, double y, int number, bool red)
        {
            try
            {
                // The circle is centred on (x,y) with radius _labelR and has no outline; number 0
                // uses red, all others green.
                var col = red ? _app.CreateRGBColor(214, 32, 32) : _app.CreateRGBColor(38, 156, 66);
                var e = ((IVGLayer)_layer).CreateEllipse2(x, y, _labelR, _labelR, 90, 90, false);
                try { e.Fill.ApplyUniformFill(col); } catch { }
                try { e.Outline.SetNoOutline(); } catch { }
                e.Name = "穿管序号底";

                // 先按 labelR 算一个初始字号，再根据文字尺寸按“长宽”双向等比缩放到合适大小，位置居中。
                var t = ((IVGLayer)_layer).CreateArtisticText(x, y, number.ToString(), cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed, null, 0f, cdrTriState.cdrUndefined, cdrTriState.cdrUndefined, cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);
                try
                {
                    t.Text.Story.Alignment = cdrAlignment.cdrCenterAlignment;
                    // The 72/25.4 factor converts millimetres to points, so this first size only
                    // fits exactly when the document unit is millimetres. Example: labelR=2.5
                    // gives 3.7 mm, or about 10.5 pt. The loop below rescales from the measured
                    // size either way.
                    t.Text.Story.Size = (float)(_labelR * 2 * 0.74 * 72 / 25.4);                  // 先设一个初值

                    // 用 SizeHeight/SizeWidth 依次试几次缩放
                    for (int iter = 0; iter < 6; iter++)
                    {
                        double bw = 0, bh = 0;
                        try { bh = t.SizeHeight; bw = t.SizeWidth; } catch { break; }
                        if (bh <= 1e-9 || bw <= 1e-9) break;
                        double targetH = _labelR * 2 * 0.74;
                        double targetW = _labelR * 2 * 0.86;
                        double factor = Math.Min(targetH / bh, targetW / bw);
                        if (double.IsNaN(factor) || factor <= 0) break;
                        if (factor > 0.97 && factor < 1.03) break;       // 已经够近了
                        double curSize = 0;
                        try { curSize = t.Text.Story.Size; } catch { break; }
                        double newSize = curSize * factor;
                        if (newSize < 0.5) newSize = 0.5;
                        t.Text.Story.Size = (float)newSize;
                    }
                }
                catch { }
                try { t.Fill.ApplyUniformFill(_app.CreateRGBColor(255, 255, 255)); } catch { }
                try { t.Outline.SetNoOutline(); } catch { }
                // 再用 GetBoundingBox 把它精确居中
                try
                {
                    // Up to three passes move the text so that its bounding-box centre lands on
                    // (x,y).
                    for (int iter = 0; iter < 3; iter++)
                    {
                        double ax = 0, ay = 0, bw = 0, bh = 0;
                        ((IVGShape)t).GetBoundingBox(out ax, out ay, out bw, out bh, false);
                        if (bw <= 1e-9 || bh <= 1e-9) break;
                        double dx = x - (ax + bw / 2.0), dy = y - (ay + bh / 2.0);
                        if (Math.Abs(dx) < 1e-6 && Math.Abs(dy) < 1e-6) break;
                        t.PositionX = t.PositionX + dx;
                        t.PositionY = t.PositionY + dy;
                    }
                }
                catch { }
                t.Name = "穿管序号";
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // 诊断日志（写在 %TEMP%\TubePierce.log 里）
        // ---------------------------------------------------------------
        private static void Log(string msg)
        {
            // Appends a line stamped with the time of day to TubePierce.log in the temp folder;
            // write failures are ignored, so logging never stops the drawing.
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TubePierce.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            }
            catch { }
        }

        private static string JoinHoles(List<double[]> holes)
        {
            var sb = new System.Text.StringBuilder();
            // Each hole prints as start~end(tIndex).
            foreach (var hh in holes) sb.AppendFormat("{0:F2}~{1:F2}(t{2}) ", hh[0], hh[1], (int)hh[2]);
            return sb.ToString();
        }

        // 把单位毫米转换成文档现在的单位
        private double Mm(double mm)
        {
            // Falls back to the unconverted millimetre value when the conversion throws.
            try { return _app.ConvertUnits(mm, cdrUnit.cdrMillimeter, _doc.Unit); }
            catch { return mm; }
        }

        /// <summary>
        /// Returns null when the box cannot be read; callers skip null rectangles.
        /// </summary>
        private static RectD BBox(Shape s)
        {
            try
            {
                double X, Y, W, H;
                ((IVGShape)s).GetBoundingBox(out X, out Y, out W, out H, false);
                return new RectD { X = X, Y = Y, W = W, H = H };
            }
            catch { return null; }
        }

        // 在文档当前活动页里找一个名称对上的图层，找不到就新建一个
        private static Layer EnsureLayer(Corel.Interop.VGCore.Document doc, string name)
        {
            // Searches the active page's layers by name, ignoring case, and creates a new layer
            // when none matches or the list cannot be read.
            try
            {
                var layers = doc.ActivePage.Layers;
                int n = layers.Count;
                for (int i = 1; i <= n; i++)
                {
                    try
                    {
                        Layer ly = layers[i];
                        if (string.Equals(ly.Name, name, StringComparison.OrdinalIgnoreCase))
                            return ly;
                    }
                    catch { }
                }
            }
            catch { }
            return doc.ActivePage.CreateLayer(name);
        }

        // ----- 内部类型 -----

        private sealed class Pt { public double X; public double Y; }

        // 一个 Entry：对应上面列表里的图元（多个子路径的 “复合路径” 会被拆成多个 Entry）
        private sealed class Entry
        {
            /// <summary>
            /// The sampled path of one subpath of one leaf shape.
            /// </summary>
            public PathD D;
        }

        // 一条线段打散后的样子
        private sealed class SegD
        {
            /// <summary>
            /// Seg is null for the synthetic closing line; S0 is the arc length at the segment
            /// start, and Pts holds the samples from start to end inclusive.
            /// </summary>
            public Segment Seg;
            public double S0;
            public double Len;
            public List<Pt> Pts = new List<Pt>();
        }

        // 一条路径（子路径）打散后的样子
        private sealed class PathD
        {
            public bool Closed;
            public double Len;
            /// <summary>
            /// NodeS and NodeP run in parallel: NodeS[i] is the arc length of node i and NodeP[i]
            /// its position.
            /// </summary>
            public List<double> NodeS = new List<double>();
            public List<Pt> NodeP = new List<Pt>();
            public List<SegD> Segs = new List<SegD>();
            /// <summary>
            /// The bounds start inverted so that the first Track call sets them.
            /// </summary>
            public double MinX = double.MaxValue;
            public double MinY = double.MaxValue;
            public double MaxX = double.MinValue;
            public double MaxY = double.MinValue;
        }

        // 一个矩形管件的外包
        private sealed class RectD
        {
            public double X;
            public double Y;
            public double W;
            public double H;
        }

        // 展开后的一条长条带
        private sealed class RunD
        {
            /// <summary>
            /// OldStart and OldEnd bound a range of contour arc length. NewStart is its x offset
            /// from the strip's left edge. Lengths are not scaled, so a run is exactly
            /// OldEnd-OldStart wide.
            /// </summary>
            public double OldStart;
            public double OldEnd;
            public double NewStart;
        }
    }
}
