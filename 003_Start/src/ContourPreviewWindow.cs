/*
 * Shows a bitmap preview in a dark WPF window that can fit, show at 100%, zoom by buttons or mouse
 * wheel, and pan by left-drag. Callers pass images through SetImage, which stores the image's size
 * and then either fits it to the view or keeps the current zoom. Fit, ActualSize and ZoomBy set
 * the shared zoom and pan state, then LayoutImage sizes the image and CenterImage places it on the
 * canvas. Dragging changes only the translate transform, so recentering never discards the pan.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Start
{
    internal sealed class ContourPreviewWindow : Window
    {
        /// <summary>Parents the preview to CorelDRW's main window.</summary>
        private static void AttachToHostApp(Window w)
        {
            try
            {
                var helper = new WindowInteropHelper(w);
                // The owner is taken from another process's main window, and any failure is
                // swallowed so the preview still opens.
                helper.Owner = HostWindowHandle();
            }
            catch { }
        }

        /// <summary>A main window of CorelDRW, or IntPtr.Zero when none is found.</summary>
        private static IntPtr HostWindowHandle()
        {
            try
            {
                // The first matching process with a nonzero main window handle is used; processes
                // without a main window report zero and are skipped.
                foreach (var p in Process.GetProcessesByName("CorelDRW"))
                {
                    var h = p.MainWindowHandle;
                    if (h != IntPtr.Zero) return h;
                }
            }
            catch { }
            return IntPtr.Zero;
        }
        private readonly Image _image = new Image();
        private readonly Canvas _view = new Canvas();
        private readonly TextBlock _hint = new TextBlock();
        private readonly TranslateTransform _pan = new TranslateTransform(0, 0);
        private readonly TextBlock _caption = new TextBlock();
        /// <summary>
        /// Starting at 1 keeps size arithmetic away from zero before any image is set.
        /// </summary>
        private double _imgW = 1, _imgH = 1;
        private double _zoom = 1.0;

        public ContourPreviewWindow()
        {
            Title = "轮廓描摹 · 预览";
            Width = 1080; Height = 860; MinWidth = 420; MinHeight = 320;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(27, 28, 31));
            Foreground = new SolidColorBrush(Color.FromRgb(231, 232, 234));
            AttachToHostApp(this);

            // Keep the window within the work area and open it on the left side.
            var work = SystemParameters.WorkArea;
            // Example: on a 1280×680 work area, Width = min(1080, max(520, 1049.6)) = 1049.6,
            // Height = min(860, max(380, 598.4)) = 598.4, and Top = top + (680 − 598.4)/2 = top +
            // 40.8.
            Width = Math.Min(Width, Math.Max(520, work.Width * 0.82));
            Height = Math.Min(Height, Math.Max(380, work.Height * 0.88));
            Left = work.Left + 28;
            Top = work.Top + Math.Max(0, (work.Height - Height) / 2);

            var dock = new DockPanel();

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 8, 10, 6) };
            bar.Children.Add(MakeButton("适应窗口", Fit));
            bar.Children.Add(MakeButton("100%", ActualSize));
            bar.Children.Add(MakeButton("＋", () => ZoomBy(1.25)));
            bar.Children.Add(MakeButton("－", () => ZoomBy(0.8)));
            var spacer = new FrameworkElement { Width = 10 };
            bar.Children.Add(spacer);
            _caption.Foreground = new SolidColorBrush(Color.FromRgb(143, 148, 156));
            _caption.FontSize = 11.5;
            _caption.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(_caption);
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);

            _image.Stretch = Stretch.Fill;
            _image.RenderTransform = _pan;
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
            _image.Cursor = Cursors.Hand;
            _view.ClipToBounds = true;
            _view.Background = new SolidColorBrush(Color.FromRgb(17, 18, 20));
            _view.Children.Add(_image);

            _hint.Text = "点“预览”生成轮廓图";
            _hint.Foreground = new SolidColorBrush(Color.FromRgb(107, 112, 120));
            _hint.FontSize = 13;
            _hint.HorizontalAlignment = HorizontalAlignment.Center;
            _hint.VerticalAlignment = VerticalAlignment.Center;
            var grid = new Grid();
            grid.Children.Add(_view);
            grid.Children.Add(_hint);
            _view.MouseWheel += View_MouseWheel;
            _view.MouseLeftButtonDown += View_MouseDown;
            _view.MouseLeftButtonUp += View_MouseUp;
            _view.MouseMove += View_MouseMove;
            // Until a fit has succeeded, every resize retries Fit. After that, a resize only
            // recenters, so the chosen zoom and pan are kept.
            _view.SizeChanged += (s, e) => { if (!_fitted) Fit(); else CenterImage(); };

            // Fit is queued on the dispatcher so that layout has given the view its actual size
            // first.
            Loaded += (s, e) => { if (!_fitted) Dispatcher.BeginInvoke((Action)Fit); };

            var frame = new Border
            {
                Margin = new Thickness(10, 0, 10, 10),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(53, 56, 61)),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Child = grid
            };
            dock.Children.Add(frame);

            Closed += (s, e) =>
            {
                try { _image.Source = null; } catch { }
                try { _view.Children.Clear(); } catch { }
            };
            Content = dock;
        }

        /// <summary>
        /// Any explicit view action sets this flag, including Fit, 100% and zoom. Once set,
        /// SetImage with keepView and later resizes leave the zoom alone.
        /// </summary>
        private bool _fitted;

        private Button MakeButton(string text, Action action)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 3, 10, 3), FontSize = 11.5, Cursor = Cursors.Hand, Background = new SolidColorBrush(Color.FromRgb(42, 44, 48)), Foreground = new SolidColorBrush(Color.FromRgb(231, 232, 234)), BorderThickness = new Thickness(0) };
            // Exceptions from button actions are swallowed so a failing action cannot escape the
            // click handler.
            b.Click += (s, e) => { try { action(); } catch { } };
            return b;
        }

        public void SetImage(BitmapSource source, string caption, bool keepView)
        {
            if (source == null) return;
            _image.Source = source;
            // Size by DIPs rather than pixels; fall back to pixel size when the DIP size is degenerate.
            _imgW = source.Width > 1 ? source.Width : source.PixelWidth;
            _imgH = source.Height > 1 ? source.Height : source.PixelHeight;
            _caption.Text = caption ?? "";
            _hint.Visibility = Visibility.Collapsed;
            // keepView preserves the zoom only if a view already exists. The first image is always
            // fitted.
            if (!keepView || !_fitted) Fit();
            else LayoutImage();
        }

        /// <summary>Fit the image inside the view; called after resize and on request.</summary>
        private void Fit()
        {
            if (_image.Source == null) return;
            double cw = _view.ActualWidth, ch = _view.ActualHeight;
            // If the view is not laid out yet, Fit re-queues itself and keeps retrying until the
            // view is at least 10×10.
            if (cw < 10 || ch < 10) { Dispatcher.BeginInvoke((Action)Fit); return; }
            if (_imgW < 1 || _imgH < 1) return;
            // The 0.98 factor leaves a small border. Example: a 1600×900 image in an 800×600 view
            // gives min(0.5, 0.667) × 0.98 = 0.49, which displays as 784×441.
            double z = Math.Min(cw / _imgW, ch / _imgH) * 0.98;
            if (z <= 0.0001) return;
            _zoom = z;
            // Fit and ActualSize clear the pan, while ZoomBy keeps it.
            _pan.X = _pan.Y = 0;
            _fitted = true;
            LayoutImage();
        }

        private void ActualSize()
        {
            _zoom = 1.0;
            _pan.X = _pan.Y = 0;
            _fitted = true;
            LayoutImage();
        }

        private void ZoomBy(double factor)
        {
            double z = _zoom * factor;
            // A step that would leave the 0.02–40 range is dropped rather than clamped. For
            // example, 35 × 1.25 = 43.75 is ignored and the zoom stays at 35.
            if (z < 0.02 || z > 40) return;
            _zoom = z;
            _fitted = true;
            LayoutImage();
        }

        private void LayoutImage()
        {
            if (_image.Source == null) return;
            // With Stretch.Fill, these explicit sizes make the drawn size exactly the image size
            // times the zoom.
            _image.Width = Math.Max(1, _imgW * _zoom);
            _image.Height = Math.Max(1, _imgH * _zoom);
            CenterImage();
        }

        private void CenterImage()
        {
            double cw = _view.ActualWidth, ch = _view.ActualHeight;
            // When the image is larger than the view, the offset is negative and ClipToBounds
            // hides the overflow. The pan transform is applied on top of this offset.
            Canvas.SetLeft(_image, (cw - _image.Width) / 2);
            Canvas.SetTop(_image, (ch - _image.Height) / 2);
        }

        private void View_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel zoom scales about the view centre, not the cursor. Using 1/1.15 means one
            // notch in followed by one notch out returns to the same zoom.
            ZoomBy(e.Delta > 0 ? 1.15 : 1 / 1.15);
            e.Handled = true;
        }

        private Point _last;
        private bool _dragging;

        private void View_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragging = true;
            _last = e.GetPosition(_view);
            // Capturing the mouse keeps move and up events arriving when the cursor leaves the
            // view mid-drag.
            _view.CaptureMouse();
        }

        private void View_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            try { _view.ReleaseMouseCapture(); } catch { }
        }

        private void View_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            Point p = e.GetPosition(_view);
            // Each move adds the change since the last point, so the pan builds up without any
            // limit.
            _pan.X += p.X - _last.X;
            _pan.Y += p.Y - _last.Y;
            _last = p;
        }
    }
}
