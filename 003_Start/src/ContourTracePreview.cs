/*
 * Renders a contour trace result onto a new bitmap sized to the work resolution. Render clears to
 * the background, optionally draws the decoded source image, fills each group, then strokes each
 * outline, so strokes sit above the fill and image. BuildGroupPath and BuildPolyPath both feed
 * AddPoly, which emits either fitted cubic segments or a closed polyline depending on the options.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SkiaSharp;

namespace Start
{
    /// <summary>追踪预览的描边/填充样式。</summary>
    internal sealed class ContourPreviewStyle
    {
        public SKColor Background = new SKColor(255, 255, 255, 255);
        public SKColor OuterStroke = new SKColor(0, 0, 0, 255);
        public SKColor HoleStroke = new SKColor(210, 40, 40, 255);
        public SKColor FillColor = new SKColor(0, 0, 0, 46);
        public SKColor EdgeWarning = new SKColor(255, 150, 0, 255);
        public float StrokeWidth = 1.2f;
        public bool ShowOriginal = true;
        public bool ShowFill = true;
        /// <summary>
        /// Becomes the alpha of the paint that draws the original image, so 255 draws it fully
        /// opaque.
        /// </summary>
        public byte OriginalOpacity = 255;
    }

    /// <summary>
    /// 追踪预览渲染器：画布 = 动态分辨率后的工作尺寸（分辨率自适应）。
    /// 填充用 EvenOdd（孔不填充）；描边按外/内/贴边三色区分。
    /// </summary>
    internal static class ContourTracePreview
    {
        public static SKBitmap Render(byte[] encoded, ContourTraceResult result,
            ContourPreviewStyle style, ContourTraceOptions opt)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (style == null) style = new ContourPreviewStyle();
            // Clamping to 1 keeps the bitmap size valid when the work size is zero or negative; a
            // WorkWidth of 0 gives a 1-pixel-wide canvas.
            int W = Math.Max(1, result.WorkWidth), H = Math.Max(1, result.WorkHeight);
            // The bitmap is not disposed here, so the caller owns it.
            var bmp = new SKBitmap(new SKImageInfo(W, H, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var c = new SKCanvas(bmp))
            {
                c.Clear(style.Background);

                if (style.ShowOriginal && encoded != null && encoded.Length > 0)
                {
                    using (var data = SKData.CreateCopy(encoded))
                    using (var src = SKBitmap.Decode(data))
                    {
                        if (src != null)
                        {
                            using (var paint = new SKPaint())
                            {
                                paint.Color = new SKColor(255, 255, 255, style.OriginalOpacity);
                                // The source is stretched to the work size, so a 4000x3000 source
                                // on a 1000x750 canvas is drawn at quarter scale, lining it up
                                // with points in work pixels.
                                c.DrawBitmap(src, new SKRect(0, 0, src.Width, src.Height),
                                    new SKRect(0, 0, W, H), paint);
                            }
                        }
                    }
                }

                if (style.ShowFill)
                {
                    using (var paint = new SKPaint())
                    {
                        paint.IsAntialias = true;
                        paint.Style = SKPaintStyle.Fill;
                        paint.Color = style.FillColor;
                        foreach (var g in result.Groups)
                        {
                            using (var path = BuildGroupPath(g, opt)) c.DrawPath(path, paint);
                        }
                    }
                }

                using (var paint = new SKPaint())
                {
                    paint.IsAntialias = true;
                    paint.Style = SKPaintStyle.Stroke;
                    paint.StrokeWidth = style.StrokeWidth;
                    foreach (var o in result.Outlines)
                    {
                        // Edge contact wins over hole status, so a hole that touches the edge gets
                        // the warning colour rather than the hole colour.
                        paint.Color = o.TouchesEdge ? style.EdgeWarning
                            : (o.IsHole ? style.HoleStroke : style.OuterStroke);
                        using (var path = BuildPolyPath(o.Points, opt)) c.DrawPath(path, paint);
                    }
                }
            }
            return bmp;
        }

        private static SKPath BuildGroupPath(ContourGroup g, ContourTraceOptions opt)
        {
            var path = new SKPath();
            // EvenOdd treats areas covered by both the outer ring and a hole as outside, so holes
            // stay unfilled whatever their winding direction.
            path.FillType = SKPathFillType.EvenOdd;
            AddPoly(path, g.Outer, opt);
            foreach (var h in g.Holes) AddPoly(path, h, opt);
            return path;
        }

        private static SKPath BuildPolyPath(List<PointF> pts, ContourTraceOptions opt)
        {
            var path = new SKPath();
            AddPoly(path, pts, opt);
            return path;
        }

        private static void AddPoly(SKPath path, List<PointF> pts, ContourTraceOptions opt)
        {
            // Fewer than three points cannot enclose an area, so such a contour adds nothing to
            // the path.
            if (pts == null || pts.Count < 3) return;

            if (opt != null && opt.EnableBezier)
            {
                // 三次贝塞尔拟合；段数不足时回退折线
                var segs = ContourCurveFit.Fit(pts, opt.BezierSmoothness,
                    opt.SharpAngleDeg, opt.ArcMergePx);
                // With fewer than two fitted segments, control falls through to the plain polygon
                // below.
                if (segs.Count >= 2)
                {
                    // Segments are chained: the path starts at the first segment's A, and each
                    // segment adds its end point B as a line or as a cubic through C1 and C2.
                    path.MoveTo(segs[0].A.X, segs[0].A.Y);
                    foreach (var s in segs)
                    {
                        if (s.Line) path.LineTo(s.B.X, s.B.Y);
                        else path.CubicTo(s.C1.X, s.C1.Y, s.C2.X, s.C2.Y, s.B.X, s.B.Y);
                    }
                    path.Close();
                    return;
                }
            }

            var sp = new SKPoint[pts.Count];
            for (int i = 0; i < pts.Count; i++) sp[i] = new SKPoint(pts[i].X, pts[i].Y);
            // Passing false leaves the polygon open, and Close then adds the edge back to the
            // first point.
            path.AddPoly(sp, false);
            path.Close();
        }
    }
}
