/*
 * Turns a traced outline into curves placed over the bitmap it came from. Measure reads the
 * selected bitmap shape's world box, its pixel size and its crop and transform state into a
 * Target, and joins notes into a diagnostic string. Apply uses that Target and a trace result to
 * build one curve per contour group on a layer. AddPolygon maps each point with MapX/MapY, then
 * writes either fitted Bezier segments or plain line segments. The first built curve's outer-ring
 * extent is recorded as the expected box, then compared with what the host measures on that same
 * curve, and the result is returned in an ApplyReport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Start
{
    /// <summary>
    /// 【坐标安全出口】把纯算法结果落到 CDR 里。
    ///
    /// 坐标映射 = 位图相对形状包围盒的归一化，再乘形状的世界宽高：
    ///     X =  X0 + (p.x / imgW) * W
    ///     Y =  Y0 + H - (p.y / imgH) * H          （整图坐标系 Y 向下，CDR 的世界 Y 向上）
    /// 两轴各自用自己的跨度，非等比缩放下也逐点叠合。
    /// 包围盒优先用 形状.GetBoundingBox()，读不到时才退回 PositionX/Y 和 SizeWidth/SizeHeight；
    /// 两者都读到且差距过大时在诊断信息里提示参考点可能不是左下角。
    /// </summary>
    internal static class ContourTraceCdr
    {
        /// <summary>
        /// Reads the shape and fills a Target with the box, pixel size and flags; throws if there
        /// is no shape, no bitmap, no image data, non-positive pixel sizes, or no usable box from
        /// either reading.
        /// </summary>
        public static Target Measure(dynamic shape)
        {
            if (shape == null) throw new Exception("没有选中对象。");

            Target t = new Target();
            List<string> notes = new List<string>();
            // 先用 4 个实参读包围盒，读失败再带第 5 个实参 false 重试；两次都没读到就只能靠位置读数
            double bx = 0, by = 0, bw = 0, bh = 0;
            bool gotBox = false;
            // A read counts only when both width and height come back positive, so a zero-size
            // answer is treated like a failed call.
            try { shape.GetBoundingBox(ref bx, ref by, ref bw, ref bh); gotBox = bw > 0 && bh > 0; }
            catch { gotBox = false; }
            if (!gotBox)
            {
                try { shape.GetBoundingBox(ref bx, ref by, ref bw, ref bh, false); gotBox = bw > 0 && bh > 0; }
                catch { gotBox = false; }
            }

            // 辅读数：包围盒可用时只用来交叉核对
            double px = 0, py = 0, pw = 0, ph = 0;
            bool gotPos = false;
            try
            {
                // These reads are also taken when the bounding box succeeded; in that case they
                // only feed the mismatch check below.
                px = (double)shape.PositionX; py = (double)shape.PositionY;
                pw = (double)shape.SizeWidth; ph = (double)shape.SizeHeight;
                gotPos = pw > 0 && ph > 0;
            }
            catch { gotPos = false; }
            if (!gotBox && !gotPos) throw new Exception("位图外框无效，无法建立坐标映射。");

            if (gotBox) { t.X = bx; t.Y = by; t.W = bw; t.H = bh; }
            else
            {
                t.X = px; t.Y = py; t.W = pw; t.H = ph;
                notes.Add("GetBoundingBox 不可用，退回对象位置近似。");
            }
            // The tolerance is the larger of 0.02 and 1% of the bigger side, for example W=10, H=4
            // gives max(0.02, 0.1)=0.1, while W=1 falls back to 0.02; the largest single
            // difference across X, Y, W, H is compared against it.
            if (gotBox && gotPos &&
                Math.Max(Math.Max(Math.Abs(bx - px), Math.Abs(by - py)), Math.Max(Math.Abs(bw - pw), Math.Abs(bh - ph)))
                > Math.Max(0.02, 0.01 * Math.Max(t.W, t.H)))
            {
                notes.Add(string.Format("位置读数与包围盒不一致（位置 {0:F2},{1:F2} {2:F2}×{3:F2}），参考点可能不是左下角，已按包围盒落地。",
                    px, py, pw, ph));
            }

            // Bitmap and Image are read only after the box, so a non-bitmap selection still fails
            // with its own message rather than a box error.
            dynamic bmp = shape.Bitmap;
            if (bmp == null) throw new Exception("选中的对象不是位图。");
            dynamic img = bmp.Image;
            if (img == null) throw new Exception("位图数据为空。");
            t.ImageW = (int)img.Width;
            t.ImageH = (int)img.Height;
            if (t.ImageW <= 0 || t.ImageH <= 0) throw new Exception("位图尺寸无效。");

            // 裁剪检测：Bitmap 被裁剪过时，Shape 可见区域 != Image.Width×Height，
            // 按整幅像素映射会让轮廓偏移或超出可见区域。
            try
            {
                double cl = 0, ct = 0, cr = 0, cb = 0;
                bool cq = false;
                try
                {
                    cl = (double)bmp.CropLeft; ct = (double)bmp.CropTop;
                    cr = (double)bmp.CropRight; cb = (double)bmp.CropBottom;
                    cq = true;
                }
                catch { cq = false; }
                // Any crop edge beyond 0.0001 sets Cropped; if the crop properties cannot be read,
                // the shape is treated as uncropped without a note.
                if (cq && (Math.Abs(cl) > 0.0001 || Math.Abs(ct) > 0.0001 || Math.Abs(cr) > 0.0001 || Math.Abs(cb) > 0.0001))
                {
                    t.Cropped = true;
                    notes.Add(string.Format("位图被裁剪过（左{0:F3} 上{1:F3} 右{2:F3} 下{3:F3}），轮廓会按整幅像素映射，可能与可见区域错位。",
                        cl, ct, cr, cb));
                }
            }
            catch { }

            // 旋转/缩放状态只读，不修改：
            //   Rotation 不等于 0 → 包围盒是旋转后的外接矩形，按不旋转对象映射会把轮廓放偏
            //   HorizontalScale 与 VerticalScale 明显不同 → 对象被不等比拉伸过
            t.Transformed = false;
            // An unreadable RotationAngle is ignored, leaving Transformed false.
            try
            {
                if (Math.Abs((double)shape.RotationAngle) > 0.01) t.Transformed = true;
            }
            catch { }
            if (!t.Transformed)
            {
                try
                {
                    double hs = Math.Abs((double)shape.HorizontalScale);
                    double vs = Math.Abs((double)shape.VerticalScale);
                    // Flags a relative scale difference above 0.5%, for example hs=1.0, vs=0.99
                    // gives 0.01/1.0=0.01, so it is flagged; a scale at or near zero skips the
                    // test.
                    if (hs > 0.0001 && vs > 0.0001 && Math.Abs(hs - vs) / Math.Max(hs, vs) > 0.005) t.Transformed = true;
                }
                catch { }
            }

            // Inserted at index 0, so the box and pixel summary always leads the diagnostic, ahead
            // of any fallback, mismatch or crop notes.
            notes.Insert(0, string.Format("外框 {0:F2},{1:F2} {2:F2}×{3:F2} / 像素 {4}×{5}",
                t.X, t.Y, t.W, t.H, t.ImageW, t.ImageH));
            t.Diagnostic = string.Join("；", notes.ToArray());
            return t;
        }

        /// <summary>
        /// 每个轮廓组建一条曲线：外环和孔写进同一条 curve，再放到图层上。
        /// fill=true 时填黑色；fill=false 时 Fill.ApplyNoFill 保留位图可见，并按 outlineWidth 设轮廓宽度。
        /// 第一条建成曲线的外环范围作为期望包围盒，再让 CDR 实测该曲线做核对（Probe）。
        /// </summary>
        public static ApplyReport Apply(dynamic app, dynamic doc, dynamic layer, Target target, ContourTraceResult result,
                                        bool fill, double outlineWidth, ContourTraceOptions opt)
        {
            // A null opt is replaced by default options, while the other inputs are mandatory.
            if (app == null || doc == null || layer == null) throw new ArgumentNullException("app/doc/layer");
            if (target == null) throw new ArgumentNullException("target");
            if (result == null) throw new ArgumentNullException("result");
            if (opt == null) opt = new ContourTraceOptions();

            // World units per original pixel on each axis; ImageW and ImageH must be positive,
            // which Measure enforces.
            double kx = target.W / target.ImageW;                 // 像素 → 世界坐标
            double ky = target.H / target.ImageH;
            // Trace points are in working-image pixels; multiplying by inv brings them back to
            // original pixels, and a non-positive WorkScale is treated as 1.
            double inv = result.WorkScale > 0 ? 1.0 / result.WorkScale : 1.0;   // 工作图 → 原图像素

            ApplyReport report = new ApplyReport();
            // 第一条建成的曲线，用于 Probe
            dynamic probe = null;
            foreach (ContourGroup g in result.Groups)
            {
                // Groups whose outer ring has fewer than three points are skipped entirely, holes
                // included.
                if (g.Outer == null || g.Outer.Count < 3) continue;
                try
                {
                    dynamic curve = doc.CreateCurve();
                    BoundsAccum acc = null;
                    // The bounds accumulator exists only while no curve has been built yet, so if
                    // the first group throws or yields no shape, the next group becomes the probe.
                    if (report.Created == 0) acc = new BoundsAccum();
                    AddPolygon(curve, g.Outer, target, kx, ky, inv, acc, opt, report);
                    foreach (List<PointF> hole in g.Holes)
                    {
                        AddPolygon(curve, hole, target, kx, ky, inv, null, opt, report);
                    }
                    // Outer ring and holes are all sub-paths of one curve, so the holes are cut
                    // out of a single shape rather than drawn as separate objects.
                    dynamic tLayer = layer.CreateCurve(curve);
                    if (tLayer == null) continue;

                    if (report.Created == 0 && acc != null)
                    {
                        report.ExpectedX = acc.MinX;
                        report.ExpectedY = acc.MinY;
                        report.ExpectedW = acc.MaxX - acc.MinX;
                        report.ExpectedH = acc.MaxY - acc.MinY;
                        probe = tLayer;
                    }

                    // Fill, outline and name failures are swallowed individually and do not stop
                    // the curve from being counted.
                    if (fill)
                    {
                        try { tLayer.Fill.ApplyUniformFill(app.CreateRGBColor(0, 0, 0)); } catch { }
                    }
                    else
                    {
                        try { tLayer.Fill.ApplyNoFill(); } catch { }
                        if (outlineWidth > 0)
                        {
                            try { tLayer.Outline.Width = outlineWidth; } catch { }
                        }
                    }
                    try { tLayer.Name = "轮廓描摹"; } catch { }
                    // Reached only when the shape was created; an exception anywhere in the
                    // group's block skips the rest of it without incrementing Created.
                    report.Created++;
                }
                catch { }
            }

            // 【Probe 就地测出与位图同口径的包围盒】
            // 让 CDR 量第一条建成的曲线；GetBoundingBox 读不到时退回位置和尺寸读数。
            if (probe != null)
            {
                try
                {
                    double px0 = 0, py0 = 0, psw = 0, psh = 0;
                    try { probe.GetBoundingBox(ref px0, ref py0, ref psw, ref psh); }
                    catch { }
                    // A failed or non-positive bounding-box read falls back to position and size;
                    // if those also fail, the outer catch leaves HasProbe false.
                    if (psw <= 0 || psh <= 0)
                    {
                        px0 = (double)probe.PositionX; py0 = (double)probe.PositionY;
                        psw = (double)probe.SizeWidth; psh = (double)probe.SizeHeight;
                    }
                    if (psw > 0 && psh > 0)
                    {
                        report.HasProbe = true;
                        report.ActualX = px0; report.ActualY = py0;
                        report.ActualW = psw; report.ActualH = psh;
                        // Deviations are actual minus expected; the expected box holds only
                        // on-curve points and not control points, so a curved segment that bulges
                        // past its endpoints can show up as a nonzero deviation.
                        report.DevX = px0 - report.ExpectedX;
                        report.DevY = py0 - report.ExpectedY;
                        report.DevW = psw - report.ExpectedW;
                        report.DevH = psh - report.ExpectedH;
                    }
                }
                catch { /* 读失败保留 HasProbe=false，上层据此给软警告 */ }
            }
            return report;
        }

        /// <summary>
        /// 把一组点（外环或孔）写进指定 curve，每条环是一个子路径。
        /// 启用贝塞尔且拟合出至少两段时逐段写入：曲线段走 AppendCurveSegment，失败则以直线段代替并计入 FailedCurveSegs；
        /// 否则逐点写直线段。
        /// </summary>
        private static void AddPolygon(dynamic curve, List<PointF> pts, Target t,
                                       double kx, double ky, double inv, BoundsAccum acc,
                                       ContourTraceOptions opt, ApplyReport report)
        {
            // Rings under three points are ignored here too, which matters for holes that Apply
            // does not filter.
            if (pts == null || pts.Count < 3) return;

            if (opt.EnableBezier)
            {
                List<CurveSeg> segs = ContourCurveFit.Fit(pts, opt.BezierSmoothness, opt.SharpAngleDeg, opt.ArcMergePx);
                // With fewer than two fitted segments the ring falls through to the straight-line
                // path below, using the raw points.
                if (segs.Count >= 2)
                {
                    // The sub-path starts at the first segment's start point; each following
                    // segment appends only its end point B, so segments are expected to chain
                    // end-to-start.
                    double sx0 = MapX(segs[0].A, t, kx, inv), sy0 = MapY(segs[0].A, t, ky, inv);
                    dynamic sp = curve.CreateSubPath(sx0, sy0);
                    if (acc != null) { acc.Add(sx0, sy0); }
                    for (int si = 0; si < segs.Count; si++)
                    {
                        CurveSeg sg = segs[si];
                        double ex = MapX(sg.B, t, kx, inv), ey = MapY(sg.B, t, ky, inv);
                        if (!sg.Line)
                        {
                            // 终点是 B，C1/C2 分别是起点(A)侧/终点(B)侧控制点（世界坐标）
                            double c1x = MapX(sg.C1, t, kx, inv), c1y = MapY(sg.C1, t, ky, inv);
                            double c2x = MapX(sg.C2, t, kx, inv), c2y = MapY(sg.C2, t, ky, inv);
                            // The start point is passed so the fallback method can derive handle
                            // lengths and angles from it.
                            if (AppendCurveSegment(sp, MapX(sg.A, t, kx, inv), MapY(sg.A, t, ky, inv), c1x, c1y, c2x, c2y, ex, ey, report))
                            {
                                report.CurveSegs++;
                            }
                            else
                            {
                                report.FailedCurveSegs++;
                                // A failed curve still lands at the same end point as a straight
                                // line, so the ring stays connected.
                                sp.AppendLineSegment(ex, ey, false);
                            }
                        }
                        else
                        {
                            sp.AppendLineSegment(ex, ey, false);
                        }
                        if (acc != null) { acc.Add(ex, ey); }
                    }
                    // Closing joins the last point back to the first; a failure to set Closed is
                    // ignored and leaves the ring open.
                    try { sp.Closed = true; } catch { }
                    return;
                }
                // segs 不足两段 → 落到下方多线段流程
            }

            // Points are written in order, with the first one as the sub-path start.
            double sx = MapX(pts[0], t, kx, inv), sy = MapY(pts[0], t, ky, inv);
            dynamic sub = curve.CreateSubPath(sx, sy);
            if (acc != null) { acc.Add(sx, sy); }
            for (int i = 1; i < pts.Count; i++)
            {
                double px = MapX(pts[i], t, kx, inv), py = MapY(pts[i], t, ky, inv);
                sub.AppendLineSegment(px, py, false);
                if (acc != null) { acc.Add(px, py); }
            }
            try { sub.Closed = true; } catch { }          // SubPath.Closed = true
        }

        /// <summary>
        /// 先试 AppendCurveSegment2(x, y, c1x, c1y, c2x, c2y, ShowNodes)，直接给两个控制点；
        /// 不行就退回 AppendCurveSegment(x, y, 长度1, 角度1, 长度2, 角度2, ShowNodes)，
        /// 手柄长度和角度（度）由起点→C1、C2→终点算出。两处都失败时返回 false，由调用方退回直线段。
        /// </summary>
        private static bool AppendCurveSegment(dynamic sp, double ax, double ay, double c1x, double c1y,
                                               double c2x, double c2y, double x, double y, ApplyReport report)
        {
            try
            {
                // On success the method returns here, so the handle-based form below is tried only
                // when this call throws.
                sp.AppendCurveSegment2(x, y, c1x, c1y, c2x, c2y, false);
                return true;
            }
            catch { }
            // Worked example: start (0,0) and C1 (3,4) give len1 = 5 and ang1 ≈ 53.13 degrees; the
            // second handle runs from C2 toward the end point.
            double len1 = Math.Sqrt((c1x - ax) * (c1x - ax) + (c1y - ay) * (c1y - ay));
            double ang1 = Math.Atan2(c1y - ay, c1x - ax) * 180.0 / Math.PI;
            double len2 = Math.Sqrt((x - c2x) * (x - c2x) + (y - c2y) * (y - c2y));
            double ang2 = Math.Atan2(y - c2y, x - c2x) * 180.0 / Math.PI;
            try { sp.AppendCurveSegment(x, y, len1, ang1, len2, ang2, false); return true; }
            catch { }
            return false;
        }

        /// <summary>
        /// Example: X=10, W=100, ImageW=1000 gives kx=0.1; with WorkScale 0.5, inv=2, so p.X=200
        /// maps to 10 + 200·2·0.1 = 50.
        /// </summary>
        private static double MapX(PointF p, Target t, double kx, double inv)
        {
            return t.X + p.X * inv * kx;
        }
        /// <summary>
        /// Example: Y=5, H=50, ImageH=500 gives ky=0.1; with inv=2, p.Y=100 maps to 5 + 50 − 20 =
        /// 35, and p.Y=0 lands on the top edge Y+H.
        /// </summary>
        private static double MapY(PointF p, Target t, double ky, double inv)
        {
            // Skia/位图坐标 Y 向下，CDR 世界坐标 Y 向上：翻转映射
            return t.Y + t.H - p.Y * inv * ky;
        }

        /// <summary>一次写入的统计和包围盒核对结果，供上层给软警告。</summary>
        internal sealed class ApplyReport
        {
            /// <summary>
            /// Number of curves actually placed on the layer.
            /// </summary>
            public int Created;
            // 第一条建成曲线**外层环**的世界坐标包围盒（孔不参与）
            public double ExpectedX, ExpectedY, ExpectedW, ExpectedH;
            // CDR 就地测出的第一条曲线包围盒；未建成曲线或读失败则保持 HasProbe=false
            public double ActualX, ActualY, ActualW, ActualH;
            public bool HasProbe;
            /// <summary>
            /// Actual minus expected for each box component; they are meaningful only when HasProbe
            /// is true.
            /// </summary>
            public double DevX, DevY, DevW, DevH;
            public int CurveSegs;
            public int FailedCurveSegs;
        }

        /// <summary>累积外层环顶点的世界坐标范围</summary>
        private sealed class BoundsAccum
        {
            /// <summary>
            /// Starts inverted so the first Add sets both min and max; if nothing is added, Max
            /// minus Min would be hugely negative.
            /// </summary>
            public double MinX = double.MaxValue, MinY = double.MaxValue;
            public double MaxX = double.MinValue, MaxY = double.MinValue;
            public void Add(double x, double y)
            {
                if (x < MinX) { MinX = x; }
                if (y < MinY) { MinY = y; }
                if (x > MaxX) { MaxX = x; }
                if (y > MaxY) { MaxY = y; }
            }
        }

        /// <summary>
        /// The measured placement of the bitmap, produced by Measure and read by Apply and the
        /// mapping helpers.
        /// </summary>
        internal sealed class Target
        {
            public double X, Y, W, H;             // 位图外框，CDR 世界坐标
            public int ImageW, ImageH;            // 位图像素尺寸
            /// <summary>
            /// Set when rotation exceeds 0.01 degrees or the two scales differ by more than 0.5%;
            /// Apply does not read it.
            /// </summary>
            public bool Transformed;
            /// <summary>
            /// Set when any crop edge is non-zero; mapping still uses the full image.
            /// </summary>
            public bool Cropped;
            /// <summary>
            /// The box and pixel summary followed by any notes, separated by the full-width
            /// semicolon.
            /// </summary>
            public string Diagnostic = "";
        }
    }
}
