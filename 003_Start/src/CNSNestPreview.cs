/*
 * Draws a zoomable, pannable preview of a nesting job in one of four modes: an idle hint, a grid
 * of blank estimated sheets, a grid of sheets with placed part outlines, or the parts at their
 * document positions without sheets. The Show methods set the mode and data, then ComputeFit
 * derives the scale and screen offsets that OnRender and the mouse handlers share. In sheet modes
 * the sheets run left to right and wrap into rows, and each row reserves a fixed caption strip
 * under its sheets. Sheet and part coordinates have Y pointing up and are flipped to screen Y
 * pointing down when drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Start
{
    /// <summary>
    /// Nesting preview. Renders sheets as white page cards with monochrome
    /// dark thin-line outlines, a thin vermillion border and a bottom caption
    /// "Length x Width x N sheets".
    /// </summary>
    public sealed class CNSNestPreview : FrameworkElement
    {
        /// <summary>
        /// Empty draws only a hint; Placeholder draws estimated blank sheets; Result draws sheets
        /// with their placements; Original draws parts in document coordinates with no sheet cards.
        /// </summary>
        private enum ViewMode { Empty, Placeholder, Result, Original }

        private ViewMode _mode = ViewMode.Empty;
        private NestResult _result;            // real result: original coordinates, absolute placements
        private List<NestPart> _original;      // placements not computed yet (true original layout)
        private NestSheetSpec _sheet;          // sheet template for empty / placeholder / multi
        /// <summary>
        /// Set only by ShowPlaceholder, which clamps it to 1..64; read by both SheetCount and the
        /// caption count.
        /// </summary>
        private int _sheetEstimate = 1;        // placeholder sheet count estimate

        private double _offsetX;               // screen offset so that doc X=0 maps to this X
        private double _offsetY;               // screen offset so that doc/sheet Y=0 maps to this Y
        private double _scale = 1.0;           // screen px per sheet mm
        /// <summary>
        /// Scale chosen by the last fit; _scale starts equal to it and is then changed by the mouse
        /// wheel.
        /// </summary>
        private double _fitScale = 1.0;
        /// <summary>
        /// Drag state is captured at mouse-down, so each move recomputes offsets from the starting
        /// values instead of adding up small deltas.
        /// </summary>
        private bool _dragging;
        private Point _dragStart;
        private double _dragOffX;
        private double _dragOffY;

        /// <summary>
        /// Pixel sizes that do not change with zoom: the caption strip under each sheet, the
        /// horizontal gap between sheets and the vertical gap between rows.
        /// </summary>
        private const double CaptionHeight = 42;
        private const double SheetGapPx = 10;
        private const double RowGapPx = 12;

        /// <summary>
        /// Static, so every instance shares these brushes and pens.
        /// </summary>
        private static readonly Brush PartFill = new SolidColorBrush(Color.FromRgb(43, 43, 43));
        private static readonly Pen PartPen = new Pen(new SolidColorBrush(Color.FromRgb(26, 26, 26)), 0.6);
        private static readonly Brush SheetFill = Brushes.White;
        private static readonly Pen SheetPen = new Pen(new SolidColorBrush(Color.FromRgb(216, 90, 60)), 1.0);
        private static readonly Brush CaptionBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51));
        private static readonly Brush HintBrush = new SolidColorBrush(Color.FromRgb(153, 153, 153));

        public CNSNestPreview()
        {
            // Clipping keeps zoomed or panned drawing inside the control; Focusable lets it take
            // keyboard focus.
            ClipToBounds = true;
            Focusable = true;
            Cursor = Cursors.Hand;
            // Every resize refits, which discards any zoom or pan made with the mouse.
            SizeChanged += (s, e) => Fit(force: true);
        }

        #region Public API

        public bool IsShowingOriginal => _mode == ViewMode.Original;
        public bool HasResult => _mode == ViewMode.Result;

        /// <summary>
        /// Repaints without refitting, because Empty mode draws only the hint at fixed pixel
        /// positions.
        /// </summary>
        internal void ShowEmpty(NestSheetSpec sheet)
        {
            _mode = ViewMode.Empty;
            _sheet = sheet;
            _result = null;
            _original = null;
            InvalidateVisual();
        }

        internal void ShowPlaceholder(NestSheetSpec sheet, int count)
        {
            _mode = ViewMode.Placeholder;
            _sheet = sheet;
            // Example: a count of 0 becomes 1 and a count of 100 becomes 64.
            _sheetEstimate = Math.Max(1, Math.Min(64, count));
            _result = null;
            _original = null;
            Fit(force: true);
        }

        internal void ShowResult(NestResult result)
        {
            // _sheet is left as it was, so sheet size and outline come from result.Sheet when it
            // is present and otherwise fall back to the last template.
            _mode = ViewMode.Result;
            _result = result;
            _original = null;
            Fit(force: true);
        }

        internal void ShowOriginal(List<NestPart> parts)
        {
            _mode = ViewMode.Original;
            _original = parts;
            _result = null;
            Fit(force: true);
        }

        #endregion

        #region Fit

        /// <summary>
        /// Recomputes the fit and repaints whatever the argument is.
        /// </summary>
        internal void Fit(bool force = true)
        {
            ComputeFit();
            InvalidateVisual();
        }

        private void ComputeFit()
        {
            // A floor of 40 px gives a positive area even before layout, when the actual size is
            // still zero.
            double availW = Math.Max(40, ActualWidth);
            double availH = Math.Max(40, ActualHeight);

            if (_mode == ViewMode.Original)
            {
                FitOriginal(availW, availH);
                return;
            }

            // With no usable sheet there is nothing to fit, so scale and offsets reset; OnRender
            // draws only the hint in this mode.
            if (_mode == ViewMode.Empty && (_sheet == null || _sheet.Width <= 0))
            {
                _fitScale = 1.0;
                _offsetX = 0;
                _offsetY = 0;
                return;
            }

            double sw = SheetWidthMm();
            double sh = SheetHeightMm();
            int count = SheetCount();

            // Pick a scale so all sheets fit comfortably. Iterate row layouts since
            // caption height is fixed in px but sheet heights vary with scale.
            int rows = 1;
            // Starting scale fits one sheet plus its caption inside a 16 px margin; the
            // Math.Max(1, ...) guards keep the division away from zero.
            double s = Math.Min((availW - 16) / Math.Max(1, sw), (availH - 16 - CaptionHeight) / Math.Max(1, sh));
            // Example: an 800x600 control with three 2000x1000 sheets starts at s=0.392; one sheet
            // per row gives 3 rows and 1326 px, so s shrinks to about 0.175; the next pass fits 2
            // per row, 2 rows, 446 px, which is within range, and the loop stops.
            for (int iter = 0; iter < 6; iter++)
            {
                rows = CountRows(s, sw, count, availW);
                double totalH = rows * (sh * s + CaptionHeight) + (rows - 1) * RowGapPx;
                if (totalH > availH - 8)
                {
                    // Shrinks in proportion so the total height just meets the limit; the row
                    // count is checked again on the next pass.
                    s *= (availH - 8) / totalH;
                }
                else if (totalH < availH * 0.55 && s < (availW - 16) / sw)
                {
                    // Grows only when the layout fills less than 55% of the height and one sheet
                    // would still fit the width, by at most 1.35 times per pass toward 85% of the
                    // height.
                    s *= Math.Min(1.35, (availH * 0.85) / Math.Max(1, totalH));
                }
                else break;
            }

            // The lower bound keeps later divisions by the scale, such as in the wheel handler,
            // away from zero.
            _fitScale = Math.Max(0.0005, s);
            _scale = _fitScale;
            // The sheet grid starts 8 px from the left and 6 px from the top; panning then moves
            // these offsets.
            _offsetX = 8;
            _offsetY = 6;
        }

        /// <summary>
        /// Result mode prefers the result's sheet; every path returns at least 1 mm.
        /// </summary>
        private double SheetWidthMm()
        {
            if (_mode == ViewMode.Result && _result != null && _result.Sheet != null) return Math.Max(1, _result.Sheet.Width);
            if (_sheet != null) return Math.Max(1, _sheet.Width);
            return 1;
        }

        private double SheetHeightMm()
        {
            if (_mode == ViewMode.Result && _result != null && _result.Sheet != null) return Math.Max(1, _result.Sheet.Height);
            if (_sheet != null) return Math.Max(1, _sheet.Height);
            return 1;
        }

        private int SheetCount()
        {
            // Result mode never reports fewer than one sheet, so an empty result still draws one
            // card.
            if (_mode == ViewMode.Result && _result != null) return Math.Max(1, _result.SheetCount);
            if (_mode == ViewMode.Placeholder) return _sheetEstimate;
            return 1;
        }

        private int CountRows(double s, double sw, int count, double availW)
        {
            double sheetW = sw * s;
            // Sheets per row = floor((width - 8) / (sheet px + gap)), at least 1; rows =
            // ceil(count / perRow), so 3 sheets at 2 per row give 2 rows.
            int perRow = Math.Max(1, (int)Math.Floor((availW - 8) / Math.Max(1, sheetW + SheetGapPx)));
            return (int)Math.Ceiling(count / (double)perRow);
        }

        private void FitOriginal(double availW, double availH)
        {
            // With no parts the previous scale and offsets are kept.
            if (_original == null || _original.Count == 0) return;

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < _original.Count; i++)
            {
                NestPart p = _original[i];
                minX = Math.Min(minX, p.OriginX);
                minY = Math.Min(minY, p.OriginY);
                // Each part counts as at least 1 mm wide and tall, so zero-size parts still widen
                // the bounds.
                maxX = Math.Max(maxX, p.OriginX + Math.Max(1, p.Width));
                maxY = Math.Max(maxY, p.OriginY + Math.Max(1, p.Height));
            }
            double docW = Math.Max(1, maxX - minX);
            double docH = Math.Max(1, maxY - minY);
            _fitScale = Math.Min((availW - 16) / docW, (availH - 16) / docH);
            _scale = _fitScale;
            // minX lands at x=8 and maxY at y=6, so the highest part touches the top margin and
            // lower document Y values move down the screen.
            _offsetX = 8 - minX * _scale;
            _offsetY = 6 + maxY * _scale; // Y increases downward in bitmap coordinates
        }

        #endregion

        #region Rendering

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Paints the whole control white before any mode draws on top.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));

            if (_mode == ViewMode.Empty)
            {
                DrawText(dc, "导入选择集后点“排料”开始", new Point(14, RowGapPx), 13, HintBrush);
                return;
            }

            if (_mode == ViewMode.Original)
            {
                DrawOriginal(dc);
                return;
            }

            int count = SheetCount();
            double sw = SheetWidthMm();
            double sh = SheetHeightMm();
            double sheetWpx = sw * _scale;
            double sheetHpx = sh * _scale;
            // Wrap is computed from the current _scale and ActualWidth, so after a wheel zoom the
            // number of sheets per row can differ from the fitted layout.
            int perRow = Math.Max(1, (int)Math.Floor((ActualWidth - 8) / Math.Max(1, sheetWpx + SheetGapPx)));

            for (int i = 0; i < count; i++)
            {
                int row = i / perRow;
                int col = i % perRow;
                double left = _offsetX + col * (sheetWpx + SheetGapPx);
                // Row pitch is the sheet height plus the caption strip plus the row gap.
                double top = _offsetY + row * (sheetHpx + CaptionHeight + RowGapPx);

                Rect sheetRect = new Rect(left, top, sheetWpx, sheetHpx);
                // Every sheet card gets the same outline, taken from the current sheet spec.
                List<NestPoint> outline = CurrentSheetOutline();
                if (outline != null)
                {
                    DrawSheetShape(dc, sheetRect, outline, CurrentSheetHoles());
                }
                else
                {
                    // Without an outline the sheet is a plain filled rectangle with the border
                    // pen.
                    dc.DrawRectangle(SheetFill, SheetPen, sheetRect);
                }

                if (_mode == ViewMode.Result && _result != null)
                {
                    DrawSheetParts(dc, sheetRect, i);
                }

                DrawCaption(dc, sheetRect, i, count);
            }
        }

        /// <summary>
        /// In Result mode the result's own sheet wins over the template passed to the Show methods.
        /// </summary>
        private NestSheetSpec CurrentSheetSpec()
        {
            if (_mode == ViewMode.Result && _result != null && _result.Sheet != null) return _result.Sheet;
            return _sheet;
        }

        private List<NestPoint> CurrentSheetOutline()
        {
            NestSheetSpec spec = CurrentSheetSpec();
            return spec != null && spec.HasOutline ? spec.Outline : null;
        }

        private List<List<NestPoint>> CurrentSheetHoles()
        {
            NestSheetSpec spec = CurrentSheetSpec();
            return spec != null ? spec.Holes : null;
        }

        private void DrawSheetShape(DrawingContext dc, Rect rect, List<NestPoint> outline, List<List<NestPoint>> holes)
        {
            double sh = SheetHeightMm();
            // EvenOdd fill makes each hole ring cut through the filled sheet whatever its winding
            // direction.
            StreamGeometry geo = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (StreamGeometryContext ctx = geo.Open())
            {
                BeginRing(ctx, rect, outline, sh);
                if (holes != null)
                {
                    for (int i = 0; i < holes.Count; i++)
                    {
                        List<NestPoint> h = holes[i];
                        // Hole rings with fewer than three points are skipped.
                        if (h == null || h.Count < 3) continue;
                        BeginRing(ctx, rect, h, sh);
                    }
                }
            }
            geo.Freeze();
            dc.DrawGeometry(SheetFill, SheetPen, geo);
        }

        /// <summary>
        /// Reads ring[0], so it expects at least one point; the figure is filled and closed, and
        /// every edge is stroked.
        /// </summary>
        private void BeginRing(StreamGeometryContext ctx, Rect rect, List<NestPoint> ring, double sh)
        {
            Point p0 = MapSheetPoint(rect, ring[0], sh);
            ctx.BeginFigure(p0, true, true);
            for (int i = 1; i < ring.Count; i++)
            {
                ctx.LineTo(MapSheetPoint(rect, ring[i], sh), true, false);
            }
        }

        private Point MapSheetPoint(Rect rect, NestPoint p, double sh)
        {
            // Flips Y inside the card: a sheet point with Y=0 lands on rect.Bottom and one with
            // Y=sh lands on rect.Top.
            return new Point(rect.X + p.X * _scale, rect.Y + (sh - p.Y) * _scale);
        }

        private void DrawSheetParts(DrawingContext dc, Rect rect, int sheetIndex)
        {
            if (_result == null) return;
            for (int i = 0; i < _result.Placements.Count; i++)
            {
                NestPlacement pl = _result.Placements[i];
                // Only placements on this sheet index are drawn; placements whose part index is
                // out of range are skipped.
                if (pl.SheetId != sheetIndex || pl.PartIndex < 0 || pl.PartIndex >= _result.Parts.Count) continue;
                NestPart part = _result.Parts[pl.PartIndex];

                List<List<NestPoint>> rings = new List<List<NestPoint>>();
                // When preview rings exist they replace the outer ring and holes entirely.
                if (part.PreviewRings != null && part.PreviewRings.Count > 0)
                {
                    for (int k = 0; k < part.PreviewRings.Count; k++) rings.Add(part.PreviewRings[k]);
                }
                else
                {
                    rings.Add(part.Outer);
                    for (int h = 0; h < part.Holes.Count; h++) rings.Add(part.Holes[h]);
                }

                // Find the outer ring (largest area) to compute the shared bounding box.
                List<NestPoint> mainRing = part.Outer;
                // Uses bounding-box area; the search starts from Outer, so a preview ring replaces
                // it only when its box is strictly larger.
                double mainArea = RingArea(part.Outer);
                for (int k = 0; k < rings.Count; k++)
                {
                    double a = RingArea(rings[k]);
                    if (a > mainArea) { mainArea = a; mainRing = rings[k]; }
                }

                double minX, minY, maxX, maxY;
                // The rotated bounds of the main ring give one minimum corner that every ring
                // subtracts, keeping holes aligned with their outer ring.
                RotBounds(mainRing, pl.Angle, pl.Flip, out minX, out minY, out maxX, out maxY);

                for (int k = 0; k < rings.Count; k++)
                {
                    List<NestPoint> ring = rings[k];
                    if (ring == null || ring.Count < 3) continue;
                    DrawRingIn(dc, ring, pl.Angle, pl.Flip, pl.Tx, pl.Ty, minX, minY, rect);
                }
            }
        }

        /// <summary>
        /// Returns the product of the ring's X and Y extents, or 0 for a null ring or one with
        /// fewer than three points.
        /// </summary>
        private static double RingArea(List<NestPoint> ring)
        {
            if (ring == null || ring.Count < 3) return 0;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < ring.Count; i++)
            {
                if (ring[i].X < minX) minX = ring[i].X;
                if (ring[i].Y < minY) minY = ring[i].Y;
                if (ring[i].X > maxX) maxX = ring[i].X;
                if (ring[i].Y > maxY) maxY = ring[i].Y;
            }
            return Math.Max(0, maxX - minX) * Math.Max(0, maxY - minY);
        }

        private static void RotBounds(List<NestPoint> ring, double angle, bool flip,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = double.MaxValue; minY = double.MaxValue; maxX = double.MinValue; maxY = double.MinValue;
            // A null or empty ring yields all-zero bounds.
            if (ring == null || ring.Count == 0) { minX = minY = maxX = maxY = 0; return; }
            for (int i = 0; i < ring.Count; i++)
            {
                // Mirrors Y before rotating; DrawRingIn uses the same order, so the bounds match
                // the drawn points.
                NestPoint src = new NestPoint(ring[i].X, flip ? -ring[i].Y : ring[i].Y);
                NestPoint r = NestGeometry.Rotate(src, angle);
                if (r.X < minX) minX = r.X;
                if (r.Y < minY) minY = r.Y;
                if (r.X > maxX) maxX = r.X;
                if (r.Y > maxY) maxY = r.Y;
            }
        }

        private void DrawRingIn(DrawingContext dc, List<NestPoint> ring, double angle, bool flip, double tx, double ty,
            double minX, double minY, Rect rect)
        {
            if (ring == null || ring.Count < 3) return;
            StreamGeometry geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                bool started = false;
                for (int i = 0; i < ring.Count; i++)
                {
                    NestPoint src = new NestPoint(ring[i].X, flip ? -ring[i].Y : ring[i].Y);
                    NestPoint r = NestGeometry.Rotate(src, angle);
                    // Example: rotated point (50, 20), minX 10, minY 0, tx 100, ty 5, scale 0.2
                    // gives px 28 and py 5, which lands at rect.X+28, rect.Bottom-5.
                    double px = (r.X - minX + tx) * _scale;
                    double py = (r.Y - minY + ty) * _scale;
                    Point sp = new Point(rect.X + px, rect.Y + rect.Height - py);
                    if (!started)
                    {
                        // The figure is closed but unfilled, and the geometry is drawn with no
                        // brush, so only the outline shows.
                        ctx.BeginFigure(sp, false, true);
                        started = true;
                    }
                    else
                    {
                        ctx.LineTo(sp, true, false);
                    }
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, PartPen, geo);
        }

        /// <summary>
        /// Unlike DrawRingIn, it has no flip and subtracts each ring's own rotated minimum, so
        /// every ring is placed relative to its own box rather than a shared one.
        /// </summary>
        private void DrawRing(DrawingContext dc, List<NestPoint> ring, double angle, double tx, double ty, Rect rect)
        {
            if (ring == null || ring.Count < 3) return;

            StreamGeometry geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                List<NestPoint> rotated = new List<NestPoint>(ring.Count);
                double minX = double.MaxValue, minY = double.MaxValue;
                for (int i = 0; i < ring.Count; i++)
                {
                    NestPoint r = NestGeometry.Rotate(ring[i], angle);
                    rotated.Add(r);
                    if (r.X < minX) minX = r.X;
                    if (r.Y < minY) minY = r.Y;
                }
                bool started = false;
                for (int i = 0; i < rotated.Count; i++)
                {
                    double px = (rotated[i].X - minX + tx) * _scale;
                    double py = (rotated[i].Y - minY + ty) * _scale;
                    Point sp = new Point(rect.X + px, rect.Y + rect.Height - py);
                    if (!started)
                    {
                        ctx.BeginFigure(sp, false, true);
                        started = true;
                    }
                    else
                    {
                        ctx.LineTo(sp, true, false);
                    }
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, PartPen, geo);
        }

        /// <summary>
        /// Chooses rings the same way DrawSheetParts does: preview rings if there are any, else
        /// outer plus holes.
        /// </summary>
        private void DrawOriginal(DrawingContext dc)
        {
            if (_original == null) return;
            for (int i = 0; i < _original.Count; i++)
            {
                NestPart p = _original[i];
                if (p.PreviewRings != null && p.PreviewRings.Count > 0)
                {
                    for (int r = 0; r < p.PreviewRings.Count; r++) DrawRingDoc(dc, p.PreviewRings[r], p);
                }
                else
                {
                    DrawRingDoc(dc, p.Outer, p);
                    for (int h = 0; h < p.Holes.Count; h++) DrawRingDoc(dc, p.Holes[h], p);
                }
            }
        }

        private void DrawRingDoc(DrawingContext dc, List<NestPoint> ring, NestPart part)
        {
            if (ring == null || ring.Count < 3) return;
            StreamGeometry geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                bool started = false;
                for (int i = 0; i < ring.Count; i++)
                {
                    // Ring points are offsets from the part origin; adding the origin gives
                    // document millimetres.
                    double docX = part.OriginX + ring[i].X;
                    double docY = part.OriginY + ring[i].Y;
                    double x = _offsetX + docX * _scale;
                    // Together with the offsets set in FitOriginal, larger document Y values move
                    // up the screen.
                    double y = _offsetY - docY * _scale; // bitmap Y goes down
                    Point sp = new Point(x, y);
                    if (!started)
                    {
                        ctx.BeginFigure(sp, false, true);
                        started = true;
                    }
                    else
                    {
                        ctx.LineTo(sp, true, false);
                    }
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, PartPen, geo);
        }

        private void DrawCaption(DrawingContext dc, Rect rect, int index, int count)
        {
            // The first row shows sheet width by height and the total sheet count, and is the same
            // on every card.
            string size = FormatMm(SheetWidthMm()) + " x " + FormatMm(SheetHeightMm()) + " mm x " + SameSizeCount() + "张";
            string secondRow = "";
            if (_mode == ViewMode.Result && _result != null)
            {
                double minX, minY, maxX, maxY;
                // Gives the used extent on this sheet; when no bounds are available a dash is
                // shown instead.
                if (_result.TryActualSheetBounds(index, out minX, out minY, out maxX, out maxY))
                {
                    double aw = Math.Max(0, maxX - minX);
                    double ah = Math.Max(0, maxY - minY);
                    secondRow = "实际 " + FormatMm(aw) + " x " + FormatMm(ah) + " mm    ";
                }
                else
                {
                    secondRow = "实际 —    ";
                }
                // Utilization is rounded to a whole percent.
                secondRow += _result.SheetUtilization(index).ToString("0") + "%";
            }
            else if (_mode == ViewMode.Placeholder)
            {
                // Placeholder sheets have no placements, so they show a dash and 0%.
                secondRow = "实际 —    0%";
            }

            // Two rows at 4 and 20 px below the sheet fit inside the 42 px caption strip; text
            // wider than the sheet plus 40 px is cut with an ellipsis.
            DrawText(dc, size, new Point(rect.X + 4, rect.Bottom + 4), RowGapPx, CaptionBrush, maxWidth: rect.Width + 40);
            if (!string.IsNullOrEmpty(secondRow))
            {
                DrawText(dc, secondRow, new Point(rect.X + 4, rect.Bottom + 20), 11, HintBrush, maxWidth: rect.Width + 40);
            }
        }

        /// <summary>
        /// Same rule as SheetCount, so the caption always matches the number of cards drawn.
        /// </summary>
        private int SameSizeCount()
        {
            if (_mode == ViewMode.Result && _result != null) return Math.Max(1, _result.SheetCount);
            if (_mode == ViewMode.Placeholder) return _sheetEstimate;
            return 1;
        }

        private static string FormatMm(double v)
        {
            // Values of 100 or more show no decimals (1234.5 becomes "1235"); smaller ones keep up
            // to two (12.5 stays "12.5", 7 shows "7").
            return v >= 100 ? v.ToString("0") : v.ToString("0.##");
        }

        private void DrawText(DrawingContext dc, string text, Point at, double size, Brush brush, double maxWidth = 0)
        {
            double dpi = 1.0;
            // Falls back to 1.0 pixels per DIP if the DPI lookup throws.
            try { dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }
            FormattedText ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei Light"), size, brush, dpi);
            if (maxWidth > 0)
            {
                // Single line, at least 20 px wide, trimmed with a character ellipsis.
                ft.MaxTextWidth = Math.Max(20, maxWidth);
                ft.MaxLineCount = 1;
                ft.Trimming = TextTrimming.CharacterEllipsis;
            }
            dc.DrawText(ft, at);
        }

        #endregion

        #region Interaction

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // One notch in or out scales by 1.12 or its inverse.
            double factor = e.Delta > 0 ? 1.12 : 1 / 1.12;
            Point mouse = e.GetPosition(this);
            // Zooms around the pointer. Example: mouse X 200, offset 8, scale 0.5 gives docX 384;
            // at scale 0.56 the offset becomes 200 - 215.04 = -15.04, so the same point stays
            // under the cursor.
            double docX = (mouse.X - _offsetX) / _scale;
            double docY = (mouse.Y - _offsetY) / _scale;
            // Zoom is clamped to between 0.0005 and 20 px per mm.
            _scale = Math.Max(0.0005, Math.Min(20, _scale * factor));
            _offsetX = mouse.X - docX * _scale;
            _offsetY = mouse.Y - docY * _scale;
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A double click refits and skips starting a drag.
            if (e.ClickCount >= 2)
            {
                ComputeFit();
                InvalidateVisual();
                e.Handled = true;
                return;
            }
            _dragging = true;
            _dragStart = e.GetPosition(this);
            _dragOffX = _offsetX;
            _dragOffY = _offsetY;
            // Capture keeps move and button-up events coming while the pointer is outside the
            // control.
            CaptureMouse();
            Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            Point p = e.GetPosition(this);
            // Offset = offset at mouse-down plus the total pointer travel since mouse-down.
            _offsetX = _dragOffX + (p.X - _dragStart.X);
            _offsetY = _dragOffY + (p.Y - _dragStart.Y);
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Ignores button-up without a drag in progress, such as after a double-click refit.
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();
            Cursor = Cursors.Hand;
            e.Handled = true;
        }

        #endregion
    }
}
