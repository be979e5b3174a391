/*
 * Draws the animated visuals of an update screen in WPF: a wave-filled side panel, an accent sweep
 * overlay, a logo tile, a gradient button, and ring and bar progress indicators. Each element
 * draws itself in OnRender, using colours read from UpdateColors on every pass. Most of them run a
 * DispatcherTimer that advances a phase value and calls InvalidateVisual. The timer starts on
 * Loaded and stops on Unloaded, so an element only animates while it is in the visual tree. The
 * overlay elements ignore hit testing, so the hosting code must push the pointer position in
 * through SetPointer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Start
{
    /// <summary>
    /// Background panel made of six translucent wave bands over a vertical gradient, with an
    /// optional pointer glow and a darkened bottom edge.
    /// </summary>
    internal sealed class UpdateAuroraSide : FrameworkElement
    {
        /// <summary>
        /// Ticks on the UI thread, so the phase updates and redraws never race with OnRender.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Grows by 0.018 every 33 ms and is never wrapped; DrawWave scales it by each band's
        /// speed.
        /// </summary>
        private double _phase;
        private Point _pointer;
        /// <summary>
        /// Set only through SetPointer. While it is false, OnRender skips the glow.
        /// </summary>
        private bool _pointerInside;

        public UpdateAuroraSide()
        {
            // The panel does not track the mouse itself, so it lets clicks and hover through to
            // whatever sits beneath it.
            IsHitTestVisible = false;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += (s, e) => { _phase += 0.018; InvalidateVisual(); };
            Loaded += (s, e) => _timer.Start();
            Unloaded += (s, e) => _timer.Stop();
        }

        /// <summary>
        /// Stores a pointer position in this element's coordinates and repaints at once, without
        /// waiting for the next timer tick.
        /// </summary>
        public void SetPointer(Point p, bool inside)
        {
            _pointer = p;
            _pointerInside = inside;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            // A zero-size layout pass would make the divisions by w and h below produce
            // infinities, so nothing is drawn until there is a size.
            if (w <= 0 || h <= 0) return;
            dc.DrawRectangle(new LinearGradientBrush(UpdateColors.SideTop, UpdateColors.SideBottom, 90), null, new Rect(0, 0, w, h));
            // Bands are painted back to front in call order, so later bands cover earlier ones.
            // Their arguments are in a 600-unit-high design space that DrawWave rescales.
            DrawWave(dc, w, h, 34, 260, 30, 0.016, 0.3, 13, 0.042, 1.7,
                Color.FromArgb(116, 116, 44, 96), Color.FromArgb(70, 58, 22, 50),
                0.17, -0.12, 0.55);
            DrawWave(dc, w, h, -62, 112, 18, 0.021, 2.1, 8, 0.051, 0.6,
                Color.FromArgb(205, 255, 206, 116), Color.FromArgb(120, 224, 142, 68),
                0.28, 0.1, 1.4);
            DrawWave(dc, w, h, 132, 250, 32, 0.015, 1.0, 14, 0.038, 2.3,
                Color.FromArgb(165, 158, 34, 80), Color.FromArgb(100, 92, 18, 44),
                0.23, -0.08, 1.05);
            DrawWave(dc, w, h, 296, 200, 26, 0.019, 3.1, 12, 0.046, 0.8,
                Color.FromArgb(155, 250, 96, 120), Color.FromArgb(105, 250, 168, 128),
                0.32, 0.14, 1.2);
            DrawWave(dc, w, h, 468, 170, 18, 0.017, 4.0, 8, 0.043, 1.3,
                Color.FromArgb(92, 38, 118, 124), Color.FromArgb(55, 20, 60, 70),
                0.19, -0.1, 0.5);
            DrawWave(dc, w, h, 522, 135, 16, 0.023, 2.7, 7, 0.050, 0.2,
                Color.FromArgb(72, 210, 106, 52), Color.FromArgb(40, 100, 50, 28),
                0.25, 0.06, 0.45);

            if (_pointerInside)
            {
                // The glow centre is clamped into the panel, so a position passed from outside
                // still places the highlight on the nearest edge.
                double x = Math.Max(0, Math.Min(w, _pointer.X));
                double y = Math.Max(0, Math.Min(h, _pointer.Y));
                var rg = new RadialGradientBrush(Color.FromArgb(46, 255, 255, 255), Color.FromArgb(0, 255, 255, 255));
                // Brush coordinates are relative to the rectangle's bounding box, so pixels are
                // divided by the size. For example, x=150 with w=300 gives 0.5.
                rg.Center = new Point(x / w, y / h);
                rg.GradientOrigin = new Point(x / w, y / h);
                rg.RadiusX = 0.65;
                rg.RadiusY = 0.65;
                dc.DrawRectangle(rg, null, new Rect(0, 0, w, h));
            }

            // An angle of 90 runs the gradient top to bottom, from clear to alpha 95 across the
            // lowest 32% of the height.
            var fade = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(95, 0, 0, 0), 90);
            dc.DrawRectangle(fade, null, new Rect(0, h * 0.68, w, h * 0.32));
        }

        /// <summary>
        /// Fills one band between two sinusoidal edges. The lower edge is the upper edge shifted
        /// down by height, so the band keeps a constant thickness.
        /// </summary>
        private void DrawWave(DrawingContext dc, double w, double h,
            double baseY, double height,
            double amp1, double freq1, double phase1,
            double amp2, double freq2, double phase2,
            Color a, Color b,
            double speed, double slope, double depth)
        {
            // Scales every vertical measure by h/600. With h=300, baseY 34 becomes 17 and height
            // 260 becomes 130; freq and slope stay per pixel.
            double bandScale = h / 600.0;
            baseY *= bandScale;
            height *= bandScale;
            amp1 *= bandScale;
            amp2 *= bandScale;

            // The two sine terms advance at 6 and 11 times speed, so the combined edge changes
            // shape over time rather than only scrolling.
            double ph1 = phase1 + _phase * speed * 6;
            double ph2 = phase2 + _phase * speed * 11;

            const int steps = 40;
            Point[] top = new Point[steps + 1];
            Point[] bot = new Point[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                double t = i / (double)steps;
                // Samples run from x=-16 to w+16, so the band's ends lie outside the panel and its
                // sides never show.
                double x = -16 + (w + 32) * t;
                double y = baseY + x * slope
                         + Math.Sin(x * freq1 + ph1) * amp1
                         + Math.Sin(x * freq2 - ph2 * 0.6 + phase2) * amp2;
                top[i] = new Point(x, y);
                bot[i] = new Point(x, y + height);
            }

            var streamGeom = new StreamGeometry();
            using (var sg = streamGeom.Open())
            {
                // The figure goes along the top edge left to right, then along the bottom edge
                // right to left, and closes, giving one filled polygon without self-crossing.
                sg.BeginFigure(top[0], true, true);
                for (int i = 1; i <= steps; i++) sg.LineTo(top[i], true, false);
                sg.LineTo(bot[steps], true, false);
                for (int i = steps - 1; i >= 0; i--) sg.LineTo(bot[i], true, false);
            }
            // Freezing makes the geometry read-only, so WPF can render it without tracking
            // changes.
            streamGeom.Freeze();

            // A relative (0,0) to (0,1) axis spreads the vertical gradient over each band's own
            // bounds, not over the whole panel.
            var grad = new LinearGradientBrush(
                UpdateColors.ShiftHue(a, UpdateColors.HueShift),
                UpdateColors.ShiftHue(b, UpdateColors.HueShift),
                new Point(0, 0), new Point(0, 1));
            dc.DrawGeometry(grad, null, streamGeom);
        }
    }

    /// <summary>
    /// Overlay that sweeps a faint accent-coloured streak across its area and adds an accent glow
    /// around the pointer.
    /// </summary>
    internal sealed class UpdateAccentWash : FrameworkElement
    {
        private readonly DispatcherTimer _timer;
        private double _phase;
        private Point _pointer;
        private bool _pointerInside;

        public UpdateAccentWash()
        {
            IsHitTestVisible = false;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            // The phase wraps to [0,1), so the streak restarts at the left edge after about 200
            // ticks, roughly 3.2 s at 16 ms.
            _timer.Tick += (s, e) => { _phase = (_phase + 0.005) % 1.0; InvalidateVisual(); };
            Loaded += (s, e) => _timer.Start();
            Unloaded += (s, e) => _timer.Stop();
        }

        public void SetPointer(Point p, bool inside)
        {
            _pointer = p;
            _pointerInside = inside;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            double sweepW = 180;
            // The streak runs from fully off the left edge to fully off the right edge. With w=600
            // and phase 0.5, x = -180 + 0.5 × 960 = 300.
            double x = -sweepW + _phase * (w + sweepW * 2);
            var streak = new LinearGradientBrush(
                Color.FromArgb(0, UpdateColors.Accent.R, UpdateColors.Accent.G, UpdateColors.Accent.B),
                Color.FromArgb(14, UpdateColors.Accent2.R, UpdateColors.Accent2.G, UpdateColors.Accent2.B), 0);
            streak.GradientStops.Insert(1, new GradientStop(
                Color.FromArgb(0, UpdateColors.Accent.R, UpdateColors.Accent.G, UpdateColors.Accent.B), 1));
            streak.StartPoint = new Point(0, 0);
            streak.EndPoint = new Point(1, 0);
            dc.DrawRectangle(streak, null, new Rect(x, 0, sweepW, h));

            if (_pointerInside)
            {
                double px = Math.Max(0, Math.Min(w, _pointer.X));
                double py = Math.Max(0, Math.Min(h, _pointer.Y));
                var rg = new RadialGradientBrush(Color.FromArgb(30, UpdateColors.Accent2.R, UpdateColors.Accent2.G, UpdateColors.Accent2.B),
                                                 Color.FromArgb(0, UpdateColors.Accent2.R, UpdateColors.Accent2.G, UpdateColors.Accent2.B));
                // Same relative-coordinate glow as the side panel, with a radius of 0.62 and alpha
                // 30 in Accent2.
                rg.Center = new Point(px / w, py / h);
                rg.GradientOrigin = new Point(px / w, py / h);
                rg.RadiusX = 0.62;
                rg.RadiusY = 0.62;
                dc.DrawRectangle(rg, null, new Rect(0, 0, w, h));
            }
        }
    }

    /// <summary>
    /// Fixed 48×48 logo tile: a halo, a rounded square with an accent gradient, and a play
    /// triangle.
    /// </summary>
    internal sealed class UpdateBrandMark : FrameworkElement
    {
        private readonly DispatcherTimer _timer;

        public UpdateBrandMark()
        {
            Width = 48;
            Height = 48;
            IsHitTestVisible = false;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            // The timer only triggers redraws. OnRender reads UpdateColors on each pass, so the
            // tile always shows the current values.
            _timer.Tick += (s, e) => InvalidateVisual();
            Loaded += (s, e) => _timer.Start();
            Unloaded += (s, e) => _timer.Stop();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            var halo = new RadialGradientBrush(
                Color.FromArgb(38, UpdateColors.Accent2.R, UpdateColors.Accent2.G, UpdateColors.Accent2.B),
                Color.FromArgb(0, UpdateColors.Accent2.R, UpdateColors.Accent2.G, UpdateColors.Accent2.B));
            // The halo radii are 0.78 × size, about 37 px for 48, so the halo extends well past
            // the element's bounds and is not clipped by it.
            dc.DrawEllipse(halo, null, new Point(w / 2, h / 2 + 2), w * 0.78, h * 0.78);
            var rect = new Rect(1, 1, w - 2, h - 2);
            var mark = new LinearGradientBrush(UpdateColors.Accent, UpdateColors.Accent2, 45);
            dc.DrawRoundedRectangle(mark, null, rect, w * 0.22, w * 0.22);
            var play = new StreamGeometry();
            using (var pg = play.Open())
            {
                // The triangle points are fractions of the size, so the glyph scales if Width or
                // Height is changed.
                pg.BeginFigure(new Point(w * 0.36, h * 0.25), true, true);
                pg.LineTo(new Point(w * 0.36, h * 0.75), true, false);
                pg.LineTo(new Point(w * 0.74, h * 0.5), true, false);
            }
            play.Freeze();
            // The triangle's colour is UpdateColors.Contrast applied to a blend of the two
            // accents, so it tracks the tile gradient.
            var inkBrush = new SolidColorBrush(UpdateColors.Contrast(UpdateColors.Blend(UpdateColors.Accent, UpdateColors.Accent2)));
            dc.DrawGeometry(inkBrush, null, play);
        }
    }

    /// <summary>
    /// Button whose whole appearance comes from OnRender. The template holds only a centred
    /// ContentPresenter, so no default chrome is drawn.
    /// </summary>
    internal sealed class UpdateGradientButton : Button
    {
        /// <summary>
        /// Fixed at construction. It selects the flat white style instead of the animated gradient
        /// style.
        /// </summary>
        private readonly bool _ghost;
        private readonly DispatcherTimer _timer;
        private double _phase;
        private bool _hover;
        /// <summary>
        /// Shared render transform that hover and press adjust. The centre origin set below makes
        /// it scale around the middle.
        /// </summary>
        private readonly ScaleTransform _scale = new ScaleTransform(1, 1);

        public UpdateGradientButton(string text, bool ghost)
        {
            _ghost = ghost;
            Height = 38;
            MinWidth = ghost ? 100 : 118;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 12;
            FontWeight = FontWeights.SemiBold;
            Cursor = Cursors.Hand;
            FocusVisualStyle = null;
            BorderThickness = new Thickness(0);
            Background = Brushes.Transparent;
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = _scale;
            SnapsToDevicePixels = true;

            // Content is a TextBlock with its own font and foreground, so text colour is chosen
            // here and not by the button's Foreground.
            var tb = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(ghost ? UpdateColors.Ink : Colors.White),
                Margin = new Thickness(18, 0, 18, 0)
            };
            Content = tb;

            var template = new ControlTemplate(typeof(Button));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            template.VisualTree = presenter;
            Template = template;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            // The phase always advances, but only an enabled gradient button repaints. Ghost and
            // disabled buttons therefore cost no redraws while idle.
            _timer.Tick += (s, e) => { _phase = (_phase + 0.018) % 1.0; if (!_ghost && IsEnabled) InvalidateVisual(); };
            // Disabled rendering is handled in OnRender, so a change in enabled state must force a
            // repaint.
            IsEnabledChanged += (s, e) => InvalidateVisual();

            Loaded += (s, e) => { _timer.Start(); if (!_ghost) InvalidateVisual(); };
            Unloaded += (s, e) => _timer.Stop();
        }

        /// <summary>
        /// The early return makes repeated calls with the same state do nothing. It also keeps a
        /// press scale from being reset by a stray enter event.
        /// </summary>
        public void SetHover(bool hover)
        {
            if (_hover == hover) return;
            _hover = hover;
            _scale.ScaleX = hover ? 1.025 : 1.0;
            _scale.ScaleY = hover ? 1.025 : 1.0;
            InvalidateVisual();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            SetHover(true);
            base.OnMouseEnter(e);
        }

        /// <summary>
        /// Only takes effect while Content is still the TextBlock created by the constructor. If
        /// Content has been replaced, the call does nothing.
        /// </summary>
        public void SetText(string text)
        {
            if (Content is TextBlock tb) tb.Text = text;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            SetHover(false);
            base.OnMouseLeave(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Pressing shrinks the button to 98.5%. Release restores 102.5% or 100%, depending on
            // whether the pointer is still over it.
            _scale.ScaleX = 0.985;
            _scale.ScaleY = 0.985;
            InvalidateVisual();
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            _scale.ScaleX = _hover ? 1.025 : 1.0;
            _scale.ScaleY = _hover ? 1.025 : 1.0;
            InvalidateVisual();
            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            var rect = new Rect(0, 0, w, h);
            // Corner radius 9 is used for the fill, the shadow and the streak clip, so all three
            // share one outline.
            double r = 9;

            // Disabled takes precedence over both styles: a flat grey pill with no hover or
            // streak.
            if (!IsEnabled)
            {
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(209, 213, 219)), null, rect, r, r);
                return;
            }

            if (_ghost)
            {
                Color fill = _hover ? Color.FromRgb(249, 250, 251) : Colors.White;
                Color stroke = _hover ? Color.FromRgb(201, 206, 214) : UpdateColors.Line;
                dc.DrawRoundedRectangle(new SolidColorBrush(fill), new Pen(new SolidColorBrush(stroke), 1), rect, r, r);
                return;
            }

            // On hover the accents are rebuilt from fixed HSL hues offset by
            // UpdateColors.HueShift, instead of using Accent and Accent2 directly.
            Color first = _hover ? UpdateColors.Hsl(340 + UpdateColors.HueShift, 0.74, 0.55) : UpdateColors.Accent;
            Color second = _hover ? UpdateColors.Hsl(18 + UpdateColors.HueShift, 0.80, 0.67) : UpdateColors.Accent2;
            // The faint accent shadow is drawn first and offset 1 px in and 3 px down, so only its
            // lower edge shows beneath the main fill.
            dc.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromArgb(25, UpdateColors.Accent.R, UpdateColors.Accent.G, UpdateColors.Accent.B)),
                null,
                new Rect(1, 3, w - 2, h),
                r,
                r);
            dc.DrawRoundedRectangle(new LinearGradientBrush(first, second, 0), null, rect, r, r);

            var clip = new RectangleGeometry(rect, r, r);
            // The clip keeps the moving streak inside the rounded corners. Dpop below must stay
            // paired with this push.
            dc.PushClip(clip);
            double sweepW = 72;
            // The streak crosses from -72 to w+72 as the phase goes from 0 to 1. With w=118, that
            // takes about 56 ticks, about 1.7 s.
            double x = -sweepW + _phase * (w + sweepW * 2);
            var streak = new LinearGradientBrush(
                Color.FromArgb(0, 255, 255, 255),
                Color.FromArgb(58, 255, 255, 255), 0);
            streak.GradientStops.Insert(1, new GradientStop(
                Color.FromArgb(0, 255, 255, 255), 1));
            streak.StartPoint = new Point(0, 0);
            streak.EndPoint = new Point(1, 0);
            dc.DrawRectangle(streak, null, new Rect(x, 0, sweepW, h));
            dc.Pop();
        }
    }

    /// <summary>
    /// Circular progress indicator: a grey track with a gradient arc starting at twelve o'clock and
    /// running clockwise, over a pulsing glow.
    /// </summary>
    internal sealed class UpdateProgressRing : FrameworkElement
    {
        private readonly DispatcherTimer _timer;
        private double _phase;
        /// <summary>
        /// Always kept within [0,1] by the Value setter.
        /// </summary>
        private double _value;

        public UpdateProgressRing()
        {
            Width = 154;
            Height = 154;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += (s, e) => { _phase += 0.028; InvalidateVisual(); };
            Loaded += (s, e) => _timer.Start();
            Unloaded += (s, e) => _timer.Stop();
        }

        public double Value
        {
            get { return _value; }
            set { _value = Math.Max(0, Math.Min(1, value)); InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            double thickness = 9;
            // The pen is centred on the path. With 154 px, the radius is 77 − 9 = 68, and the
            // 18-wide glow pen reaches exactly 68 + 9 = 77, the element's edge.
            double radius = Math.Min(w, h) / 2 - thickness;
            Point c = new Point(w / 2, h / 2);

            // Track
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromRgb(238, 240, 243)), thickness), c, radius, radius);

            // Below 0.4% the arc would be a dot, and a zero-length arc draws nothing, so only the
            // track is shown.
            if (_value <= 0.004) return;

            // The 359.999 cap keeps start and end distinct at Value 1. An arc whose endpoints
            // coincide renders as nothing.
            double sweepDeg = 359.999 * _value;
            double startDeg = -90.0;
            double endDeg = startDeg + sweepDeg;

            Point start = PointOn(c, radius, startDeg);
            Point end = PointOn(c, radius, endDeg);

            var g = new PathGeometry();
            var fig = new PathFigure { StartPoint = start };
            // The large-arc flag must be set past 180° or WPF picks the shorter arc between the
            // same two points. For example, Value 0.75 sweeps 270° and needs it true.
            fig.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, sweepDeg > 180,
                SweepDirection.Clockwise, true));
            g.Figures.Add(fig);
            g.Freeze();

            // Bloom under arc
            var bloomPen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(20 + 14 * (0.5 + 0.5 * Math.Sin(_phase))), UpdateColors.Accent2.R, UpdateColors.Accent2.G, UpdateColors.Accent2.B)), thickness + 9)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            dc.DrawGeometry(null, bloomPen, g);

            var brush = new LinearGradientBrush(UpdateColors.Accent, UpdateColors.Accent2, 25);
            var pen = new Pen(brush, thickness) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawGeometry(null, pen, g);
        }

        /// <summary>
        /// Converts an angle in degrees to a point on the circle. Y grows downward, so -90° is the
        /// top and increasing angles move clockwise.
        /// </summary>
        private static Point PointOn(Point center, double radius, double angleDeg)
        {
            double a = angleDeg * Math.PI / 180.0;
            return new Point(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a));
        }
    }

    /// <summary>
    /// Horizontal pill-shaped progress bar with a gradient fill and a highlight that sweeps across
    /// the filled part only.
    /// </summary>
    internal sealed class UpdateProgressRail : FrameworkElement
    {
        private readonly DispatcherTimer _timer;
        private double _phase;
        private double _value;

        public UpdateProgressRail()
        {
            // The fixed 9 px height gives corner radius 4.5, which makes both the track and the
            // fill fully rounded at their ends.
            Height = 9;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _timer.Tick += (s, e) => { _phase = (_phase + 0.012) % 1.0; InvalidateVisual(); };
            Loaded += (s, e) => _timer.Start();
            Unloaded += (s, e) => _timer.Stop();
        }

        public double Value
        {
            get { return _value; }
            set { _value = Math.Max(0, Math.Min(1, value)); InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            double radius = h / 2;
            var track = new Rect(0, 0, w, h);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(238, 240, 243)), null, track, radius, radius);

            double fillW = w * _value;
            // Fills narrower than 0.1 px are skipped, so a near-zero value shows just the track.
            if (fillW <= 0.1) return;
            var fillRect = new Rect(0, 0, fillW, h);
            // Clipping to a rounded rectangle of the fill's width rounds the fill's leading edge
            // and also confines the streak to the filled part.
            var clip = new RectangleGeometry(fillRect, radius, radius);
            dc.PushClip(clip);
            var grad = new LinearGradientBrush(UpdateColors.Accent, UpdateColors.Accent2, 0);
            dc.DrawRectangle(grad, null, fillRect);

            // Highlight streak
            double streakW = 58;
            // The streak's travel is based on fillW, not w, so it always crosses only the fill.
            // With fillW=200 and phase 0.5, streakX = -58 + 0.5 × 316 = 100.
            double streakX = -streakW + _phase * (fillW + streakW * 2);
            var streak = new LinearGradientBrush(
                Color.FromArgb(0, 255, 255, 255),
                Color.FromArgb(70, 255, 255, 255), 0);
            streak.GradientStops.Insert(1, new GradientStop(
                Color.FromArgb(0, 255, 255, 255), 1));
            streak.StartPoint = new Point(0, 0);
            streak.EndPoint = new Point(1, 0);
            dc.DrawRectangle(streak, null, new Rect(streakX, 0, streakW, h));
            // Pop removes the fill clip pushed above. Any drawing added after it would otherwise
            // be clipped to the fill.
            dc.Pop();
        }
    }
}
