/*
 * Turns an encoded image into grouped vector outlines. Run decodes it with OpenCV and shrinks it
 * so the longer side fits MaxWorkingSide. BuildMask then makes a binary foreground mask, either
 * from the alpha channel or from grayscale thresholding with optional adaptive fusion and blob
 * cleanup. ExtractContours filters the traced rings and unions and simplifies them with Clipper2,
 * fixes their winding by nesting depth and optionally offsets them. BuildOutput groups holes under
 * their enclosing outer rings. Each stage writes into one shared ContourTraceResult, and later
 * stages read values set earlier, such as WorkWidth, WorkHeight and MaskAreaPx.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Clipper2Lib;
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace Start
{
    /// <summary>把位图识别成矢量轮廓（外环 + 孔洞分组）。</summary>
    internal static class ContourTraceEngine
    {
        /// <summary>
        /// Single entry point: it throws on missing data and uses default options when opt is null.
        /// All later coordinates are in working (possibly downscaled) pixels, not source pixels.
        /// </summary>
        public static ContourTraceResult Run(byte[] encoded, ContourTraceOptions opt)
        {
            if (encoded == null || encoded.Length == 0)
                throw new ArgumentException("图片数据为空。", "encoded");
            if (opt == null) opt = new ContourTraceOptions();

            var sw = Stopwatch.StartNew();
            var r = new ContourTraceResult();
            // ImreadModes.Unchanged keeps a fourth channel when the image has one, which BuildMask
            // needs in order to use alpha as the shape.
            using (var src0 = Cv2.ImDecode(encoded, ImreadModes.Unchanged))
            {
                if (src0.Empty())
                    throw new InvalidOperationException("图片解码失败。");
                r.SourceWidth = src0.Cols;
                r.SourceHeight = src0.Rows;

                Mat src = src0;
                // ownMat records whether src is a resized copy that this method must dispose; src0
                // itself is released by the using block.
                bool ownMat = false;
                double scale = 1.0;
                // Example: a 4000×3000 image with MaxWorkingSide 2000 gets scale 0.5 and is
                // resized to 2000×1500; images already within the limit keep scale 1 and are used
                // as is.
                int longSide = Math.Max(src0.Cols, src0.Rows);
                if (longSide > opt.MaxWorkingSide && longSide > 0)
                    scale = (double)opt.MaxWorkingSide / longSide;
                if (scale < 1.0)
                {
                    // Each side is clamped to at least 4 pixels, so extreme aspect ratios cannot
                    // round a side down to zero.
                    var ns = new Size(Math.Max(4, (int)Math.Round(src0.Cols * scale)),
                                      Math.Max(4, (int)Math.Round(src0.Rows * scale)));
                    src = new Mat();
                    Cv2.Resize(src0, src, ns, 0, 0, InterpolationFlags.Area);
                    ownMat = true;
                }
                try
                {
                    r.WorkWidth = src.Cols;
                    r.WorkHeight = src.Rows;
                    // WorkScale is taken from the actual resized width, so it includes rounding;
                    // in the example above it is 2000/4000 = 0.5.
                    r.WorkScale = (double)r.WorkWidth / r.SourceWidth;

                    using (var mask = BuildMask(src, opt, r))
                    {
                        ExtractContours(mask, r, opt);
                    }
                }
                finally
                {
                    if (ownMat) src.Dispose();
                }
            }
            sw.Stop();
            // The elapsed time covers decoding, masking, tracing and output building.
            r.ElapsedMs = sw.ElapsedMilliseconds;
            r.UsedSimplifyPx = opt.SimplifyPx;
            return r;
        }

        // =============================================================
        // 阶段 2：前景掩膜（透明度优先 → Otsu/自适应融合）
        // =============================================================
        private static Mat BuildMask(Mat src, ContourTraceOptions opt, ContourTraceResult r)
        {
            // Produces a CV_8UC1 mask where 255 marks foreground. Every return path gives a mask
            // the same size as src, and the caller disposes it.
            int ch = src.Channels();

            // When only alpha may be used but there are not four channels, an all-black mask is
            // returned; ExtractContours then finds no contours and adds its own warning.
            // AlphaBackground -1 marks that no alpha was sampled.
            if (opt.AlphaOnly && ch != 4)
            {
                r.Warnings.Add("这张位图没有可用的透明度通道，无法按透明度识别。"
                             + "请在 CDR 中确认位图本身带 Alpha（不是白底压平的图）。");
                r.UsedAlphaMask = true;
                r.AlphaBackground = -1;
                r.MaskAreaPx = 0;
                return new Mat(src.Rows, src.Cols, MatType.CV_8UC1, Scalar.All(0));
            }

            // ---- 透明度优先：矢量 PNG 的图形绝大多数本来就是带透明度的 ----
            // 这条路径专门应对“泼溅/潜艇”这类图：图案只占画面一小块，图形内部的颜色会落在
            // 透明区中间（被阈值判成“油墨”），而且这种图的“背景”是渐变的，Otsu 拿不准。
            // 真实形状就是 Alpha 通道本身 —— 流程图/图形/截图单页 PNG 都能完整抠出来。
            if (ch == 4 && (opt.UseAlphaAsShape || opt.AlphaOnly))
            {
                Mat[] planes = null;
                try
                {
                    // Split yields separate B, G, R, A planes; index 3 is alpha. The finally block
                    // disposes every plane, while the threshold output m is its own Mat and is
                    // returned.
                    planes = src.Split();                 // B G R A
                    var alpha = planes[3];
                    double amn, amx;
                    Cv2.MinMaxLoc(alpha, out amn, out amx);
                    // A min-to-max spread of 10 or less means alpha is effectively flat (for
                    // example fully opaque), so the alpha path is abandoned.
                    if (amx - amn > 10)                  // 透明度确实有分层（不是全不透明的 JPG）
                    {
                        var m = new Mat();
                        int bg = CornerAlpha(alpha);
                        // A corner mean below 128 means the background is transparent, so Binary
                        // marks opaque pixels (alpha above 127) as foreground; otherwise BinaryInv
                        // marks the transparent pixels as foreground.
                        bool inv = bg < 128;
                        Cv2.Threshold(alpha, m, 127, 255,
                            inv ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv);

                        // A mask covering over 98% or under 2% of the frame triggers a retry with
                        // the opposite polarity. The flipped mask is kept only if its coverage
                        // lands strictly between 2% and 98%. A 1% logo flips to 99%, so the
                        // original is kept.
                        double area = (double)Cv2.CountNonZero(m) / (m.Rows * m.Cols);
                        if (area > 0.98 || area < 0.02)
                        {
                            // 角落采样钉错了角 → 反向再试一次
                            var back = new Mat();
                            Cv2.Threshold(alpha, back, 127, 255,
                                inv ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary);
                            double bArea = (double)Cv2.CountNonZero(back) / (m.Rows * m.Cols);
                            if (bArea > 0.02 && bArea < 0.98) { back.CopyTo(m); inv = !inv; }
                            back.Dispose();
                        }
                        // This path returns before the closing step and without updating
                        // MaskAreaPx here.
                        r.UsedAlphaMask = true;
                        r.AlphaBackground = bg;
                        return m;
                    }

                    // Alpha exists but is flat; with AlphaOnly set, an empty mask and a warning
                    // are returned instead of falling back to grayscale.
                    if (opt.AlphaOnly)
                    {
                        r.Warnings.Add("这张位图在 CorelDRAW 里没有透明度通道（整幅不透明或被压平），无法按透明度识别。"
                                     + "请在 CDR 中重新导入为透明位图（或检查导入时是否勾掉了透明）。");
                        r.UsedAlphaMask = true;
                        r.AlphaBackground = -1;
                        r.MaskAreaPx = 0;
                        return new Mat(src.Rows, src.Cols, MatType.CV_8UC1, Scalar.All(0));
                    }
                }
                finally { if (planes != null) foreach (var x in planes) x.Dispose(); }
            }

            // ---- 灰度化 ----
            Mat gray = new Mat();
            if (ch == 4) Cv2.CvtColor(src, gray, ColorConversionCodes.BGRA2GRAY);
            else if (ch == 3) Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);
            else src.CopyTo(gray);

            // The kernel is forced odd as MedianBlur requires, so a setting of 4 becomes 5.
            if (opt.DenoiseKernel >= 3)
                Cv2.MedianBlur(gray, gray, opt.DenoiseKernel | 1);

            var bin = new Mat();
            // Dark ink without Invert (or light ink with Invert) selects BinaryInv, so pixels at
            // or below the threshold become 255 foreground.
            var type = (opt.Invert ? !opt.InkIsDark : opt.InkIsDark)
                ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary;

            switch (opt.ThresholdMode)
            {
                case ContourThresholdMode.Adaptive:
                {
                    // The adaptive block size must be odd and at least 3, so 10 becomes 11 and 0
                    // or 1 become 3.
                    int bs = opt.AdaptiveBlockSize | 1;
                    if (bs < 3) bs = 3;
                    // 高斯加权；C 越大越“挑剔”。
                    Cv2.AdaptiveThreshold(gray, bin, 255,
                        AdaptiveThresholdTypes.GaussianC, type, bs, opt.AdaptiveC);
                    break;
                }
                case ContourThresholdMode.Manual:
                    Cv2.Threshold(gray, bin, opt.ManualThreshold, 255, type);
                    break;
                case ContourThresholdMode.Otsu:
                default:
                {
                    // With the Otsu flag the threshold argument 0 is ignored, and OpenCV picks the
                    // threshold from the histogram.
                    Cv2.Threshold(gray, bin, 0, 255, type | ThresholdTypes.Otsu);

                    // ---- 自适应融合：Otsu 只是一个初值，线稿里大片灰底会把它拉偏 ----
                    if (opt.FuseAdaptive)
                    {
                        // The loose pass uses a block size of at least 31, while the tight pass is
                        // fixed at block 15 and C 3.
                        int bs = Math.Max(31, opt.AdaptiveBlockSize | 1);
                        using (var tight = new Mat())
                        using (var loose = new Mat())
                        using (var fake = new Mat())
                        using (var sub = new Mat())
                        using (var inv = new Mat())
                        {
                            Cv2.AdaptiveThreshold(gray, tight, 255, AdaptiveThresholdTypes.GaussianC, type, 15, 3);
                            Cv2.AdaptiveThreshold(gray, loose, 255, AdaptiveThresholdTypes.GaussianC, type, bs, opt.AdaptiveC);
                            // fake ends up as (tight OR loose) restricted to pixels Otsu called
                            // background. So fusion can only add foreground to the Otsu result,
                            // never remove it.
                            Cv2.BitwiseNot(bin, inv);        // inv = Otsu 判成“背景”的区域
                            Cv2.BitwiseAnd(tight, inv, fake);
                            Cv2.BitwiseAnd(loose, inv, sub);
                            Cv2.BitwiseOr(fake, sub, fake);
                            // 小孤岛本来就没有独立意义（噪点/反锯齿渣），直接摊平。
                            DropSmallBlobs(fake, 6.0);
                            Cv2.BitwiseOr(bin, fake, bin);

                            // 补完之后，小块区域必须与“周围底色”有可见的灰度差才留下。
                            DropLowContrast(gray, bin, 900, 20);
                        }
                    }
                    break;
                }
            }
            // gray must stay alive until DropLowContrast has read it.
            gray.Dispose();

            // Closing with an odd elliptical kernel fills gaps and pinholes narrower than roughly
            // the kernel size, for example 5 px for a setting of 4 or 5.
            if (opt.CloseKernel >= 3)
            {
                int k = opt.CloseKernel | 1;
                using (var ker = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(k, k)))
                    Cv2.MorphologyEx(bin, bin, MorphTypes.Close, ker, iterations: 1);
            }
            // Mask area is counted after closing; BuildOutput later compares the traced area
            // against it.
            r.MaskAreaPx = Cv2.CountNonZero(bin);
            return bin;
        }

        /// <summary>
        /// 掩膜里的小块轮廓只有在其内部灰度与周围一圈底色相差至少 <paramref name="minDelta"/> 时
        /// 才认作轮廓的一部分；否则当成背景渐变/噪点清掉。专用于清理自适应阈值“再补一刀”带来的误识别。
        /// </summary>
        private static void DropLowContrast(Mat gray, Mat mask, double maxArea, double minDelta)
        {
            if (mask == null || gray == null) return;
            Point[][] contours;
            // Contours are found on a clone, so the mask being edited is not the FindContours
            // input. External retrieval means only outer boundaries are checked, and holes inside
            // a blob are not tested separately.
            using (var tmp = mask.Clone())
            {
                HierarchyIndex[] hier;
                Cv2.FindContours(tmp, out contours, out hier,
                    RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            }
            if (contours == null) return;
            using (var dilKer = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(17, 17)))
            {
                foreach (var ct in contours)
                {
                    double a = Cv2.ContourArea(ct);
                    // Only blobs with an area from 4 up to maxArea are judged; larger and tinier
                    // ones are left as they are.
                    if (a < 4 || a > maxArea) continue;
                    Rect bounds = Cv2.BoundingRect(ct);
                    // The 17×17 dilation reaches 8 px beyond the blob, so a 9 px margin holds the
                    // whole ring before clipping to the image.
                    bounds.Inflate(9, 9);
                    Rect roi = bounds & new Rect(0, 0, mask.Cols, mask.Rows);
                    if (roi.Width < 3 || roi.Height < 3) continue;
                    using (var grayRoi = new Mat(gray, roi))
                    using (var maskRoi = new Mat(roi.Height, roi.Width, MatType.CV_8UC1, Scalar.All(0)))
                    using (var dil = new Mat())
                    using (var ring = new Mat())
                    {
                        // Contour points are shifted into ROI coordinates so the blob can be
                        // filled into the ROI-sized scratch mask.
                        var shifted = new Point[ct.Length];
                        for (int k = 0; k < ct.Length; k++)
                            shifted[k] = new Point(ct[k].X - roi.X, ct[k].Y - roi.Y);
                        Cv2.DrawContours(maskRoi, new[] { shifted }, -1, Scalar.All(255), -1);
                        double inMean = Cv2.Mean(grayRoi, maskRoi).Val0;
                        Cv2.Dilate(maskRoi, dil, dilKer);
                        // The ring is the dilated blob minus the blob itself, a band up to 8 px
                        // wide of surrounding pixels.
                        Cv2.Subtract(dil, maskRoi, ring);
                        // Blobs with fewer than 8 ring pixels (for example when clipped at an
                        // image corner) are kept, because there is too little surrounding gray to
                        // compare.
                        if (Cv2.CountNonZero(ring) < 8) continue;
                        double outMean = Cv2.Mean(grayRoi, ring).Val0;
                        // The interior must differ by at least minDelta grey levels from the
                        // surrounding ring to stay. For example, a ring mean of 200 and an inside
                        // mean of 185 gives 15 < 20, so the blob is erased.
                        if (Math.Abs(outMean - inMean) < minDelta)
                            Cv2.DrawContours(mask, new[] { ct }, -1, Scalar.All(0), -1);
                    }
                }
            }
        }

        /// <summary>
        /// Fills every external blob whose contour area is below minArea with 0. Contours with
        /// fewer than three points are left in the mask.
        /// </summary>
        private static void DropSmallBlobs(Mat mask, double minArea)
        {
            if (mask == null || minArea <= 0) return;
            Point[][] contours;
            using (var tmp = mask.Clone())
            {
                HierarchyIndex[] hier;
                Cv2.FindContours(tmp, out contours, out hier,
                    RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            }
            if (contours == null) return;
            foreach (var c in contours)
            {
                if (c == null || c.Length < 3) continue;
                if (Math.Abs(Cv2.ContourArea(c)) < minArea)
                    Cv2.DrawContours(mask, new[] { c }, -1, Scalar.All(0), -1);
            }
        }

        // =============================================================
        // 阶段 3：轮廓提取 → Clipper2 求并 → SimplifyPaths 抽简
        // =============================================================
        private static void ExtractContours(Mat mask, ContourTraceResult r, ContourTraceOptions opt)
        {
            // CComp gives a two-level hierarchy: outer boundaries, and holes whose Parent points
            // at their outer boundary. ApproxNone keeps every boundary pixel for the later union
            // and simplification.
            Point[][] contours; HierarchyIndex[] hier;
            using (var m = mask.Clone())
                Cv2.FindContours(m, out contours, out hier, RetrievalModes.CComp, ContourApproximationModes.ApproxNone);

            if (contours == null || contours.Length == 0)
            {
                r.Warnings.Add("没有找到任何轮廓，请检查“图底反转”或降低阈值要求。");
                return;
            }
            // The speck threshold is the larger of the absolute and relative limits. Example:
            // 2000×1500 with ratio 0.0001 gives 300 px², so MinAreaPx 50 yields 300.
            double arMn = Math.Max(opt.MinAreaPx, r.WorkWidth * (double)r.WorkHeight * opt.MinAreaRatio);

            var input = new List<PathD>();
            var inputHole = new List<bool>();
            for (int i = 0; i < contours.Length; i++)
            {
                var c = contours[i];
                // Contours with fewer than four points are skipped without being counted in either
                // drop counter.
                if (c == null || c.Length < 4) continue;
                double a = Math.Abs(Cv2.ContourArea(c, false));
                int parent = hier != null ? hier[i].Parent : -1;  // CComp：有父级 = 孔洞
                bool isHole = parent >= 0;
                if (isHole && opt.OuterOnly) { r.DroppedHoleCount++; continue; }
                // The perimeter filter is only active when MinPathPx exceeds 0.5; it applies to
                // holes and outer rings alike.
                if (opt.MinPathPx > 0.5 && Cv2.ArcLength(c, true) < opt.MinPathPx)
                {
                    if (isHole) r.DroppedHoleCount++; else r.DroppedSpeckCount++;
                    continue;
                }
                bool dropped;
                if (isHole)
                {
                    if (!opt.DropSmallHoles)
                    {
                        dropped = a < opt.MinHoleAreaPx;
                    }
                    else
                    {
                        // With DropSmallHoles, a hole is also dropped when it is small relative to
                        // its parent. Example: a 40 px² hole in a 10000 px² parent gives 0.004,
                        // which is dropped when MinHoleAreaRatio is 0.01.
                        double parentArea = parent < contours.Length
                            ? Math.Abs(Cv2.ContourArea(contours[parent], false)) : 0;
                        dropped = (a < opt.MinHoleAreaPx) || (parentArea > 0 && a / parentArea < opt.MinHoleAreaRatio);
                    }
                    if (dropped) { r.DroppedHoleCount++; continue; }
                }
                else
                {
                    if (a < arMn) { r.DroppedSpeckCount++; continue; }
                }
                var path = new PathD(c.Length);
                for (int k = 0; k < c.Length; k++) path.Add(new PointD(c[k].X, c[k].Y));
                input.Add(path);
                inputHole.Add(isHole);
            }
            if (input.Count == 0)
            {
                r.Warnings.Add("所有轮廓都被过滤掉了，请调低“最小面积”。");
                return;
            }

            // 多块重叠几何走 Clipper2 做并集与清理；这里按非零规则统一
            var paths = Clipper.Union(new PathsD(input), FillRule.NonZero);
            if (paths.Count == 0) { r.Warnings.Add("几何清理后没有有效轮廓。"); return; }

            // Tolerance is floored at 0.1 px.
            double simplifyPx = Math.Max(0.1, opt.SimplifyPx);
            var sol = Clipper.SimplifyPaths(paths, simplifyPx, isClosedPath: true);
            if (opt.NodeBudget > 0)
            {
                // Each retry multiplies the tolerance by 1.6 and simplifies the unsimplified union
                // again, so errors do not compound. From 1.0 it runs 1.6, 2.56, 4.1, 6.55 and at
                // most 10.5. After five rounds the budget may still be exceeded.
                for (int round = 0; round < 5 && CountNodes(sol) > opt.NodeBudget; round++)
                {
                    simplifyPx *= 1.6;
                    sol = Clipper.SimplifyPaths(paths, simplifyPx, isClosedPath: true);
                    r.UsedSimplifyPx = simplifyPx;
                }
            }
            else
            {
                r.UsedSimplifyPx = simplifyPx;
            }

            // Even depth rings are made positive (solid) and odd depth rings negative (holes).
            // This gives InflatePaths a consistent winding so holes shrink while outer rings grow.
            int[] depth = ComputeDepths(sol);
            for (int i = 0; i < sol.Count; i++)
            {
                bool shouldBeSolid = depth[i] % 2 == 0;
                if (Clipper.IsPositive(sol[i]) != shouldBeSolid)
                    sol[i] = Clipper.ReversePath(sol[i]);
            }
            // Kerf is scaled into working pixels while EdgeCompensatePx is already in them; for
            // example, kerf 2 at scale 0.5 adds 1 px. Positive values grow shapes and negative
            // values shrink them; precision 3 keeps three decimal places.
            double compensate = opt.EdgeCompensatePx + opt.KerfOffsetPx * r.WorkScale;
            if (Math.Abs(compensate) > 1e-6)
            {
                var jt = opt.KeepSharpCorners ? JoinType.Miter : JoinType.Round;
                sol = Clipper.InflatePaths(sol, compensate, jt, EndType.Polygon, opt.MiterLimit, precision: 3);
            }

            BuildOutput(sol, r, opt);
        }

        private static int CountNodes(PathsD paths)
        {
            int n = 0;
            foreach (var p in paths) n += p.Count;
            return n;
        }

        /// <summary>奇偶规则下环的嵌套深度：被偶数层包围=外轮廓，奇数层=孔洞。</summary>
        private static int[] ComputeDepths(PathsD paths)
        {
            // A ring's depth is the number of strictly larger-area rings that contain its probe
            // point. This is O(n²), with a bounding-box pre-check before each point-in-polygon
            // test. A single path, or none, gets depth 0.
            int n = paths.Count;
            var depth = new int[n];
            if (n <= 1) return depth;
            var area = new double[n];
            var box = new RectD[n];
            for (int i = 0; i < n; i++)
            {
                area[i] = Math.Abs(Clipper.Area(paths[i]));
                box[i] = BoundsOf(paths[i]);
            }
            for (int i = 0; i < n; i++)
            {
                // Paths with under three points keep depth 0.
                if (paths[i].Count < 3) continue;
                var pt = ProbePoint(paths[i]);
                int d = 0;
                for (int j = 0; j < n; j++)
                {
                    if (i == j || area[j] <= area[i]) continue;   // 只有更大的才可能包住它
                    if (!BoxContains(box[j], pt)) continue;
                    // PointPolygonTest without distance returns +1 inside, 0 on the edge and −1
                    // outside, so a probe lying on an edge does not count.
                    if (Cv2.PointPolygonTest(ToPoint2f(paths[j]), pt, false) > 0) d++;
                }
                depth[i] = d;
            }
            return depth;
        }

        private static Point2f[] ToPoint2f(PathD path)
        {
            // Narrows coordinates to float for OpenCV's point-in-polygon test.
            var arr = new Point2f[path.Count];
            for (int i = 0; i < path.Count; i++) arr[i] = new Point2f((float)path[i].x, (float)path[i].y);
            return arr;
        }

        /// <summary>取 Alpha 通道四角 3×3 区域的均值。0=四角全透明，255=全不透明。出错时返回 0。</summary>
        private static int CornerAlpha(Mat alpha)
        {
            try
            {
                // Four 3×3 patches at the corners are averaged with integer division. Example:
                // three transparent corners and one opaque corner give 9·255/36 = 63, read as a
                // transparent background. On images under 3 px wide or tall, negative offsets are
                // skipped and patches may overlap.
                int w = alpha.Cols, h = alpha.Rows, n = 0, sum = 0;
                var xs = new[] { 0, w - 3 }; var ys = new[] { 0, h - 3 };
                foreach (var oy in ys)
                    foreach (var ox in xs)
                        for (int dy = oy; dy < oy + 3 && dy < h; dy++)
                            for (int dx = ox; dx < ox + 3 && dx < w; dx++)
                            { if (dx < 0 || dy < 0) continue; sum += alpha.At<byte>(dy, dx); n++; }
                return n == 0 ? 0 : (sum / n);
            }
            catch { return 0; }
        }

        /// <summary>挑一个尽量落在面内的探测点：先试首点与若干顶点连线的中点，都不在面内时退回顶点均值。</summary>
        private static Point2f ProbePoint(PathD p)
        {
            // Tries midpoints of chords from vertex 0 to vertices n/2, n/4, 3n/4 and 1 (for n = 8:
            // 4, 2, 6, 1). The vertex-mean fallback may still fall outside a concave ring.
            int n = p.Count;
            if (n == 0) return new Point2f(0, 0);
            var f = ToPoint2f(p);
            foreach (int i in new[] { n / 2, n / 4, 3 * n / 4, 1 })
            {
                if (i <= 0 || i >= n) continue;
                var probe = new Point2f((float)((p[0].x + p[i].x) * 0.5), (float)((p[0].y + p[i].y) * 0.5));
                if (Cv2.PointPolygonTest(f, probe, false) > 0) return probe;
            }
            double cx = 0, cy = 0;
            foreach (var pt in p) { cx += pt.x; cy += pt.y; }
            return new Point2f((float)(cx / n), (float)(cy / n));
        }
        private static RectD BoundsOf(PathD p)
        {
            // An empty path leaves left greater than right, so BoxContains is false for any point.
            double l = double.MaxValue, t = double.MaxValue, r = double.MinValue, b = double.MinValue;
            foreach (var pt in p)
            {
                if (pt.x < l) l = pt.x; if (pt.x > r) r = pt.x;
                if (pt.y < t) t = pt.y; if (pt.y > b) b = pt.y;
            }
            return new RectD(l, t, r, b);
        }
        private static bool BoxContains(RectD box, Point2f pt)
        {
            // Edges are inclusive on all four sides.
            return pt.X >= box.left && pt.X <= box.right && pt.Y >= box.top && pt.Y <= box.bottom;
        }

        /// <summary>转换为 UI 层的数据结构，并顺手计算面积 / 边缘接触等指标。</summary>
        private static void BuildOutput(PathsD paths, ContourTraceResult r, ContourTraceOptions opt)
        {
            int n = paths.Count;
            // Depths are recomputed because offsetting can merge, split or remove rings, so the
            // depths from ExtractContours may no longer match these paths.
            var depth = ComputeDepths(paths);
            var signedArea = new double[n];
            var box = new RectD[n];
            for (int i = 0; i < n; i++)
            {
                // Despite the name, this stores the absolute area; BuildOutput applies the hole
                // sign itself.
                signedArea[i] = Math.Abs(Clipper.Area(paths[i]));
                box[i] = BoundsOf(paths[i]);
            }

            var tmpOutlines = new ContourOutline[n];
            for (int i = 0; i < n; i++)
            {
                var pts = new List<PointF>(paths[i].Count);
                int cnt = paths[i].Count;
                // A closing vertex that repeats the first one is dropped, and rings left with
                // fewer than three points leave a null slot that later loops skip.
                if (cnt > 1 && SamePoint(paths[i][0], paths[i][cnt - 1])) cnt--;
                for (int k = 0; k < cnt; k++) pts.Add(new PointF((float)paths[i][k].x, (float)paths[i][k].y));
                if (pts.Count < 3) continue;
                var o = new ContourOutline();
                o.Points = pts;
                o.Depth = depth[i];
                o.IsHole = depth[i] % 2 == 1;
                o.AreaPx = signedArea[i];
                o.Bounds = new RectangleF((float)box[i].left, (float)box[i].top,
                    (float)(box[i].right - box[i].left), (float)(box[i].bottom - box[i].top));
                o.TouchesEdge = TouchesImageEdge(pts, r.WorkWidth, r.WorkHeight);
                tmpOutlines[i] = o;
            }

            // 嵌套分组：每个外环一组，孔洞挂到直接包住它的最近外环上
            var parentOf = new int[n]; for (int i = 0; i < n; i++) parentOf[i] = -1;
            var groups = new List<ContourGroup>();
            for (int i = 0; i < n; i++)
            {
                var o = tmpOutlines[i];
                if (o == null || o.IsHole) continue;
                var g = new ContourGroup();
                g.Outer = o.Points; g.AreaPx = o.AreaPx; g.Bounds = o.Bounds; g.TouchesEdge = o.TouchesEdge;
                groups.Add(g);
                parentOf[i] = groups.Count - 1;
                o.GroupIndex = groups.Count - 1;
            }
            // 孔洞选面积最小、且包住其探测点的外环；找不到时单独成组。
            for (int i = 0; i < n; i++)
            {
                var o = tmpOutlines[i];
                if (o == null || !o.IsHole) continue;
                var probe = ProbePoint(paths[i]);
                int best = -1; double bestArea = double.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    var other = tmpOutlines[j];
                    if (other == null || other.IsHole) continue;   // 只把孔挂在外环上
                    if (other.AreaPx >= bestArea) continue;
                    if (!BoxContains(new RectD(other.Bounds.X, other.Bounds.Y, other.Bounds.X + other.Bounds.Width, other.Bounds.Y + other.Bounds.Height), probe)) continue;
                    if (Cv2.PointPolygonTest(ToPoint2f(paths[j]), probe, false) > 0)
                    { best = j; bestArea = other.AreaPx; }
                }
                if (best >= 0 && parentOf[best] >= 0)
                {
                    groups[parentOf[best]].Holes.Add(o.Points);
                    o.GroupIndex = parentOf[best];
                }
                else
                {
                    // 找不到外环的孔洞：改作单独一环
                    var g = new ContourGroup();
                    g.Outer = o.Points; g.AreaPx = o.AreaPx; g.Bounds = o.Bounds; g.TouchesEdge = o.TouchesEdge;
                    groups.Add(g);
                    o.IsHole = false;
                    o.GroupIndex = groups.Count - 1;
                }
            }

            // ----- 所有有效环（含孔洞）放进 r.Outlines，分组放进 r.Groups -----
            for (int i = 0; i < n; i++) if (tmpOutlines[i] != null) r.Outlines.Add(tmpOutlines[i]);
            r.Groups = groups;

            var total = 0;
            // NodeCount counts points after the duplicate closing vertices were removed, so it can
            // differ from the count checked against NodeBudget.
            foreach (var g in groups) { total += g.Outer.Count; foreach (var h in g.Holes) total += h.Count; }
            r.NodeCount = total;

            // 整体代数面积（孔洞符号取反）用于和掩膜面积做差估算变形量
            double area = 0;
            // Example: output area 9500 against a mask area of 10000 gives an AreaErrorRatio of
            // −0.05, meaning the vectors cover 5% less than the mask.
            foreach (var o in r.Outlines) area += o.IsHole ? -o.AreaPx : o.AreaPx;
            r.OutputAreaPx = area;
            if (r.MaskAreaPx > 0) r.AreaErrorRatio = (area - r.MaskAreaPx) / r.MaskAreaPx;

            if (r.HasEdgeTouch)
                r.Warnings.Add("有轮廓接触图片边缘，图形可能被裁断（雕刻前请确认原图留白足够）。");
            // For a 2000×1500 working image, a lone group above 1,500,000 × 0.5 = 750,000 px²
            // triggers the warning.
            if (groups.Count == 1 && r.WorkWidth > 0 && r.WorkHeight > 0)
            {
                double full = (double)r.WorkWidth * r.WorkHeight;
                if (groups[0].AreaPx > full * 0.5)
                    r.Warnings.Add("只得到 1 个几乎盖满画幅的轮廓，背景纹理或噪点可能被当成墨迹。"
                        + "建议改用固定阈值、加大降噪，或先裁掉空白边框。");
            }
        }

        private static bool SamePoint(PointD a, PointD b)
        {
            // Points within 1e-6 on both axes count as equal, which absorbs floating noise from
            // Clipper output.
            return Math.Abs(a.x - b.x) < 1e-6 && Math.Abs(a.y - b.y) < 1e-6;
        }

        private static bool TouchesImageEdge(List<PointF> pts, int w, int h)
        {
            // A ring counts as touching when any point lies within 1 px of the left or top edge,
            // or at or beyond w−2 / h−2 on the right or bottom; with w = 2000, X ≥ 1998 counts.
            foreach (var p in pts)
            {
                if (p.X <= 1 || p.Y <= 1 || p.X >= w - 1 - 1 || p.Y >= h - 1 - 1) return true;
            }
            return false;
        }
    }
}
