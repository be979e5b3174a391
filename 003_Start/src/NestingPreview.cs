/*
 * Draws nesting sheets and parts in millimetre-style model units, mapped onto the element's
 * pixels. One of three modes decides what is drawn: empty sheets, parts at their own origins, or
 * parts placed on sheets by a nesting result. The Show methods set the mode and data, Fit derives
 * a scale and offsets that centre the model bounds, and OnRender draws everything through ToScreen
 * using those values. Wheel zoom, drag panning and double-click refit only change the scale and
 * offsets, and none of them act in placeholder mode. Where each sheet sits is delegated to
 * NestOutput.SheetOffset, using Layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Start
{
    // 套料用的 WPF 预览：可显示空板占位、原始零件或套料结果
    // 可拖动平移，滚轮缩放，双击复位
    public sealed class NestingPreview : System.Windows.FrameworkElement
    {
        private const double SheetGapMm = 40.0;

        /// <summary>
        /// Chooses both what OnRender draws and which bounds Fit measures.
        /// </summary>
        private enum ViewMode { Placeholder, Original, Result }

        /// <summary>
        /// Axis-aligned rectangle in model coordinates, with Y pointing up.
        /// </summary>
        private struct Bounds { public double MinX, MinY, MaxX, MaxY; }

        private ViewMode _mode = ViewMode.Placeholder;
        private int _placeholderCount = 1;
        private NestSheetSpec _placeholderSheet;
        private NestResult _result;
        /// <summary>
        /// Read on every SheetOffset call, so changing it moves sheets on the next render or Fit.
        /// When null, the rotation is taken as 0 and null is passed on to NestOutput.SheetOffset.
        /// </summary>
        internal NestOutputOptions Layout;
        private List<NestPart> _original;
        /// <summary>
        /// _scale is pixels per model unit. The model point (_minX, _maxY) lands on screen at
        /// (_offsetX, _offsetY), so these fields together define the whole view transform.
        /// </summary>
        private double _minX, _minY, _maxX, _maxY, _scale = 1, _offsetX, _offsetY;
        private bool _dragging;
        private System.Windows.Point _dragStart;
        /// <summary>
        /// Offsets captured when a drag starts, so the pan can be rebuilt from the total mouse
        /// movement.
        /// </summary>
        private double _dragOffsetX, _dragOffsetY;

        private Brush _sheetFill = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
        private Pen _sheetPen = new Pen(new SolidColorBrush(Color.FromRgb(0xD9, 0x6B, 0x3A)), 1.2);
        private Pen _partPen = new Pen(new SolidColorBrush(Color.FromRgb(0xAE, 0xB6, 0xC2)), 1.1);
        private Pen _approxPen = new Pen(new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x92)), 1.0) { DashStyle = DashStyles.Dash };
        private Pen _highlightPen = new Pen(new SolidColorBrush(Color.FromRgb(0x35, 0xD7, 0x7A)), 1.6);
        private Brush _labelBrush = new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93));

        /// <summary>
        /// -1 means nothing is highlighted. The value is compared with the index passed to
        /// DrawPart: the placement's PartIndex in result mode, or the part Id in original mode.
        /// </summary>
        private int _highlightPart = -1;

        public NestingPreview()
        {
            ClipToBounds = true;
            Focusable = true;
            Cursor = System.Windows.Input.Cursors.Hand;
            // Refits after every resize so the content stays centred, which also discards any zoom
            // or pan the user made.
            SizeChanged += delegate
            {
                if (_mode == ViewMode.Placeholder)
                    Fit();
                else
                    Fit();
            };
        }

        public bool IsShowingResult { get { return _mode == ViewMode.Result; } }
        public bool IsShowingOriginal { get { return _mode == ViewMode.Original; } }

        internal void SetTheme(bool dark)
        {
            _sheetFill = new SolidColorBrush(dark ? Color.FromArgb(16, 255, 255, 255) : Color.FromArgb(10, 0, 0, 0));
            _sheetPen = new Pen(new SolidColorBrush(dark ? Color.FromRgb(0xD9, 0x6B, 0x3A) : Color.FromRgb(0xC9, 0x5A, 0x28)), 1.2);
            _partPen = new Pen(new SolidColorBrush(dark ? Color.FromRgb(0xAE, 0xB6, 0xC2) : Color.FromRgb(0x4A, 0x52, 0x5E)), 1.1);
            _approxPen = new Pen(new SolidColorBrush(dark ? Color.FromRgb(0x7A, 0x84, 0x91) : Color.FromRgb(0x8A, 0x92, 0x9E)), 1.0) { DashStyle = DashStyles.Dash };
            _labelBrush = new SolidColorBrush(dark ? Color.FromRgb(0x8E, 0x8E, 0x93) : Color.FromRgb(0x6A, 0x6A, 0x6E));
            InvalidateVisual();
        }

        internal void ShowPlaceholder(NestSheetSpec sheet, int count)
        {
            _mode = ViewMode.Placeholder;
            _placeholderSheet = sheet;
            _placeholderCount = Math.Max(1, count);
            _result = null;
            _original = null;
            _highlightPart = -1;
            Fit();
            InvalidateVisual();
        }

        internal void ShowOriginal(List<NestPart> parts)
        {
            _mode = ViewMode.Original;
            _original = parts;
            _result = null;
            _highlightPart = -1;
            Fit();
            InvalidateVisual();
        }

        internal void ShowResult(NestResult result)
        {
            ShowResult(result, true);
        }

        internal void ShowResult(NestResult result, bool autoFit)
        {
            // The highlight survives only when one result replaces another, so reselecting a part
            // is not needed after a result refresh.
            bool wasResult = _mode == ViewMode.Result;
            _mode = ViewMode.Result;
            _result = result;
            _original = null;
            if (!wasResult)
                _highlightPart = -1;
            // With autoFit false, the user's current zoom and pan are kept.
            if (autoFit)
                Fit();
            InvalidateVisual();
        }

        /// <summary>
        /// No range check: an index that matches no drawn part simply highlights nothing.
        /// </summary>
        internal void HighlightPart(int partIndex)
        {
            _highlightPart = partIndex;
            InvalidateVisual();
        }

        internal void Fit()
        {
            Bounds b;
            // An empty original list falls through to the later checks. _placeholderSheet is never
            // cleared by the other Show methods, so an earlier placeholder's bounds can be used
            // instead.
            if (_mode == ViewMode.Original && _original != null && _original.Count > 0)
                b = OriginalBounds(_original);
            else if (_mode == ViewMode.Result && _result != null)
                b = ResultBounds(_result);
            else if (_placeholderSheet != null)
                b = PlaceholderBounds(_placeholderSheet, _placeholderCount);
            else
            {
                InvalidateVisual();
                return;
            }

            // Clamping to 1 keeps zero-size bounds from dividing by zero.
            double w = Math.Max(1.0, b.MaxX - b.MinX);
            double h = Math.Max(1.0, b.MaxY - b.MinY);
            double pad = 28.0;
            double availW = Math.Max(20.0, ActualWidth - pad * 2);
            double availH = Math.Max(20.0, ActualHeight - pad * 2 - 18.0); // 底部留出标签行
            // Example: bounds 3000×1500 in an 800×600 control give availW = 744 and availH = 526.
            // The scale is min(0.248, 0.351) = 0.248, so the content is 744×372 pixels, _offsetX =
            // 28 and _offsetY = (582 − 372) / 2 = 105.
            double scale = Math.Min(availW / w, availH / h);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) scale = 1.0;

            _scale = Math.Max(0.001, scale);
            _minX = b.MinX; _minY = b.MinY; _maxX = b.MaxX; _maxY = b.MaxY;
            double sw = w * _scale, sh = h * _scale;
            _offsetX = (ActualWidth - sw) / 2.0;
            // The 18-pixel label band is left out of the vertical centring, so the sheet labels
            // fit below the content.
            _offsetY = (ActualHeight - 18.0 - sh) / 2.0;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Skips drawing while the element is collapsed or not yet measured.
            if (ActualWidth <= 2 || ActualHeight <= 2) return;

            if (_mode == ViewMode.Placeholder && _placeholderSheet != null)
            {
                DrawPlaceholder(dc);
                return;
            }
            if (_mode == ViewMode.Original && _original != null)
            {
                DrawOriginal(dc);
                return;
            }
            if (_mode == ViewMode.Result && _result != null)
            {
                DrawResult(dc);
            }
        }

        private void DrawPlaceholder(DrawingContext dc)
        {
            int total = Math.Max(1, _placeholderCount);
            for (int i = 0; i < total; i++)
                DrawSheet(dc, i, _placeholderSheet);
        }

        private void DrawOriginal(DrawingContext dc)
        {
            for (int i = 0; i < _original.Count; i++)
            {
                NestPart p = _original[i];
                // Original parts are drawn unrotated, shifted by their own origin.
                DrawPart(dc, p, 0.0, p.OriginX, p.OriginY, p.Id);
            }
        }

        private void DrawResult(DrawingContext dc)
        {
            // At least one sheet is drawn even when the result reports zero sheets.
            int total = Math.Max(1, _result.SheetCount);
            for (int i = 0; i < total; i++)
                DrawSheet(dc, i, _result.Sheet);

            for (int i = 0; i < _result.Placements.Count; i++)
            {
                NestPlacement pl = _result.Placements[i];
                // Placements whose part index falls outside Parts are skipped rather than
                // throwing.
                if (pl.PartIndex < 0 || pl.PartIndex >= _result.Parts.Count) continue;
                // A negative sheet id is drawn on the first sheet.
                int sheetId = Math.Max(0, pl.SheetId);
                double offX, offY;
                // Tx and Ty are relative to their sheet, so the sheet's layout offset is added
                // before drawing.
                SheetOffset(sheetId, _result.Sheet.Width, _result.Sheet.Height, out offX, out offY);
                DrawPart(dc, _result.Parts[pl.PartIndex], pl.Angle, pl.Tx + offX, pl.Ty + offY, pl.PartIndex);
            }
        }

        private void DrawSheet(DrawingContext dc, int index, NestSheetSpec spec)
        {
            if (spec == null) return;
            double offX, offY;
            SheetOffset(index, spec.Width, spec.Height, out offX, out offY);
            // Because Y is flipped, the model's top edge (offY + Height) becomes the screen's
            // top-left corner.
            System.Windows.Point tl = ToScreen(offX, offY + spec.Height);
            System.Windows.Point br = ToScreen(offX + spec.Width, offY);
            Rect rect = new Rect(tl, br);
            dc.DrawRectangle(_sheetFill, _sheetPen, rect);
            FormattedText label = MakeText("板 " + (index + 1), 11.0, _labelBrush);
            // The label sits 5 pixels below the sheet's bottom edge, inside the band Fit reserves.
            dc.DrawText(label, new System.Windows.Point(rect.Left + 2, rect.Bottom + 5));
        }

        private void DrawPart(DrawingContext dc, NestPart part, double angle, double tx, double ty, int partIndex)
        {
            // Pen priority is highlight, then approximate (dashed), then normal.
            Pen pen = part.Approximate ? _approxPen : _partPen;
            if (partIndex >= 0 && partIndex == _highlightPart)
                pen = _highlightPen;

            // When PreviewRings exist they replace Outer and Holes entirely.
            if (part.PreviewRings != null && part.PreviewRings.Count > 0)
            {
                for (int r = 0; r < part.PreviewRings.Count; r++)
                    DrawRing(dc, part.PreviewRings[r], angle, tx, ty, pen);
                return;
            }

            DrawRing(dc, part.Outer, angle, tx, ty, pen);
            for (int h = 0; h < part.Holes.Count; h++)
                DrawRing(dc, part.Holes[h], angle, tx, ty, pen);
        }

        private void DrawRing(DrawingContext dc, List<NestPoint> ring, double angle, double tx, double ty, Pen pen)
        {
            // Rings with fewer than three points cannot form an outline and are skipped.
            if (ring == null || ring.Count < 3) return;
            StreamGeometry geom = new StreamGeometry();
            using (StreamGeometryContext ctx = geom.Open())
            {
                NestPoint p0 = Transform(ring[0], angle, tx, ty);
                // The figure is closed and unfilled, so the last point joins back to the first and
                // holes need no fill rule.
                ctx.BeginFigure(ToScreen(p0.X, p0.Y), false, true);
                for (int i = 1; i < ring.Count; i++)
                {
                    NestPoint p = Transform(ring[i], angle, tx, ty);
                    ctx.LineTo(ToScreen(p.X, p.Y), true, false);
                }
            }
            // Freezing makes the geometry read-only so WPF can render it more cheaply.
            geom.Freeze();
            dc.DrawGeometry(null, pen, geom);
        }

        private static NestPoint Transform(NestPoint p, double angle, double tx, double ty)
        {
            // Rotation is applied before translation, so a part turns about its own origin and is
            // then moved onto the sheet.
            NestPoint r = NestGeometry.Rotate(p, angle);
            return new NestPoint(r.X + tx, r.Y + ty);
        }

        private System.Windows.Point ToScreen(double x, double y)
        {
            double sx = _offsetX + (x - _minX) * _scale;
            // Model Y grows upward and screen Y grows downward, so Y is measured down from _maxY.
            double sy = _offsetY + (_maxY - y) * _scale;
            return new System.Windows.Point(sx, sy);
        }

        private FormattedText MakeText(string text, double size, Brush brush)
        {
            double dpi = 1.0;
            // If the DPI lookup throws, text is laid out at 1.0 pixels per dip.
            try { dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }
            return new FormattedText(text, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei UI"), size, brush, dpi);
        }

        // RotateAfter 为 90 或 270 时，按交换宽高后的板尺寸计算偏移
        private void SheetOffset(int index, double width, double height, out double x, out double y)
        {
            // Example: RotateAfter 90 with a 3000×1500 sheet lays sheets out as 1500 wide by 3000
            // high.
            int rotateAfter = Layout == null ? 0 : Layout.RotateAfter;
            double layoutWidth = rotateAfter == 90 || rotateAfter == 270 ? height : width;
            double layoutHeight = rotateAfter == 90 || rotateAfter == 270 ? width : height;
            NestOutput.SheetOffset(Layout, index, layoutWidth, layoutHeight, out x, out y);
        }

        /// <summary>
        /// The union of the rectangles of all sheets, each made from its layout offset plus the
        /// width and height passed in. It starts at the extreme double values, so the first sheet
        /// always replaces them.
        /// </summary>
        private Bounds LayoutBounds(int count, double width, double height)
        {
            Bounds b = new Bounds();
            b.MinX = double.MaxValue; b.MinY = double.MaxValue;
            b.MaxX = double.MinValue; b.MaxY = double.MinValue;
            // Measures at least one sheet, matching what DrawPlaceholder and DrawResult draw.
            int total = Math.Max(1, count);
            for (int i = 0; i < total; i++)
            {
                double offX, offY;
                SheetOffset(i, width, height, out offX, out offY);
                if (offX < b.MinX) b.MinX = offX;
                if (offY < b.MinY) b.MinY = offY;
                if (offX + width > b.MaxX) b.MaxX = offX + width;
                if (offY + height > b.MaxY) b.MaxY = offY + height;
            }
            return b;
        }

        private Bounds PlaceholderBounds(NestSheetSpec spec, int count)
        {
            return LayoutBounds(count, spec.Width, spec.Height);
        }

        private Bounds ResultBounds(NestResult r)
        {
            return LayoutBounds(Math.Max(1, r.SheetCount), r.Sheet.Width, r.Sheet.Height);
        }

        private static Bounds OriginalBounds(List<NestPart> parts)
        {
            Bounds b = new Bounds();
            b.MinX = double.MaxValue; b.MinY = double.MaxValue;
            b.MaxX = double.MinValue; b.MaxY = double.MinValue;
            for (int i = 0; i < parts.Count; i++)
            {
                NestPart p = parts[i];
                if (p.OriginX < b.MinX) b.MinX = p.OriginX;
                if (p.OriginY < b.MinY) b.MinY = p.OriginY;
                // Each part is measured as the box from its origin plus its Width and Height, with
                // no rotation, matching DrawOriginal.
                double px = p.OriginX + p.Width, py = p.OriginY + p.Height;
                if (px > b.MaxX) b.MaxX = px;
                if (py > b.MaxY) b.MaxY = py;
            }
            // Zero-width or zero-height extents, or inverted ones, are replaced by the range 0 to
            // 1 so Fit still gets a usable box.
            if (b.MaxX <= b.MinX) { b.MinX = 0; b.MaxX = 1; }
            if (b.MaxY <= b.MinY) { b.MinY = 0; b.MaxY = 1; }
            return b;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_mode == ViewMode.Placeholder) return;
            // Each wheel event zooms by a fixed 14% step, whatever the size of Delta.
            double factor = e.Delta > 0 ? 1.14 : 1.0 / 1.14;
            System.Windows.Point p = e.GetPosition(this);
            // The model point under the cursor (relative to _minX) is found before the scale
            // changes. The offsets are then solved so that the same point stays under the cursor.
            double modelX = (p.X - _offsetX) / _scale;
            double modelY = _maxY - (p.Y - _offsetY) / _scale;
            // Zoom is clamped to 0.005–12 pixels per unit. This floor is separate from the 0.001
            // floor used by Fit.
            _scale = Math.Max(0.005, Math.Min(12.0, _scale * factor));
            _offsetX = p.X - modelX * _scale;
            _offsetY = p.Y - (_maxY - modelY) * _scale;
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (_mode == ViewMode.Placeholder) return;
            // A double click refits the view instead of starting a drag.
            if (e.ClickCount >= 2)
            {
                Fit();
                e.Handled = true;
                return;
            }
            _dragging = true;
            _dragStart = e.GetPosition(this);
            _dragOffsetX = _offsetX; _dragOffsetY = _offsetY;
            // Capturing the mouse keeps move and up events coming while the pointer is outside the
            // element.
            CaptureMouse();
            Cursor = System.Windows.Input.Cursors.SizeAll;
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            System.Windows.Point p = e.GetPosition(this);
            // The offset is rebuilt from the start offset plus the total movement, so rounding
            // errors do not build up over many move events.
            _offsetX = _dragOffsetX + (p.X - _dragStart.X);
            _offsetY = _dragOffsetY + (p.Y - _dragStart.Y);
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Button-ups that did not end a drag, such as after a double-click refit, are ignored.
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();
            Cursor = System.Windows.Input.Cursors.Hand;
            e.Handled = true;
        }
    }
}
