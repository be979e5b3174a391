/*
 * Shows a fixed-size dialog that loads an image file, places it on a clipped 320×320 stage, and
 * lets the user drag it and zoom it with a slider from 100% to 300% of a base scale. Every drag or
 * zoom change goes through ApplyTransform, which clamps the offsets and sets the image's size and
 * canvas position. Confirm reads that canvas position back to work out the matching rectangle in
 * source pixels. It draws that rectangle onto white at 256×256, writes a JPEG into a temp
 * subfolder, sets OutputPath and closes with DialogResult true. If loading fails, the constructor
 * returns before building any content and IsValid reports false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Start
{
    /// <summary>
    /// 头像裁剪对话框：显示 320×320 的正方形截取框，
    /// 用户可以拖动图片调整位置、滑动条缩放，
    /// 最终输出 256×256 JPEG 到临时目录。
    /// </summary>
    public sealed class AvatarCropWindow : Window
    {
        /// <summary>
        /// Side of the visible stage in device-independent units; the region of the source it
        /// covers is StageSize / _scale pixels wide.
        /// </summary>
        private const double StageSize = 320;
        /// <summary>
        /// Width and height in pixels of the saved JPEG, whatever size the cropped region is.
        /// </summary>
        private const int OutputSize = 256;

        private readonly BitmapSource _source;
        private readonly Canvas _canvas;
        private readonly Image _image;
        private readonly Slider _zoom;
        /// <summary>
        /// Displacement of the image's centre from the stage centre, in stage units; ApplyTransform
        /// clamps it after every change.
        /// </summary>
        private double _offsetX;
        private double _offsetY;
        /// <summary>
        /// Last mouse position seen during a drag; each move adds only the change since this point
        /// and then overwrites it.
        /// </summary>
        private Point _dragStart;
        private bool _dragging;

        public string OutputPath { get; private set; } = "";
        public bool IsValid { get { return _source != null; } }

        /// <summary>
        /// Scale at which the image just covers the stage; _scale is this times the slider
        /// percentage.
        /// </summary>
        private double _baseScale = 1.0;
        private double _scale = 1.0;

        public AvatarCropWindow(string path)
        {
            this.Title = "裁剪头像";
            this.Width = 380;
            this.Height = 500;
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStyle = WindowStyle.ToolWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.Background = new SolidColorBrush(Color.FromRgb(244, 247, 245));

            // On failure the rest of the constructor is skipped, so the readonly controls stay
            // null, no handlers are attached and the window has no content.
            _source = Load(path);
            if (_source == null) return;

            StackPanel panel = new StackPanel { Margin = new Thickness(16) };

            // 标题文字
            TextBlock title = new TextBlock
            {
                Text = "裁剪头像",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(23, 34, 27)),
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(title);

            // 裁剪舞台
            Border stageBorder = new Border
            {
                Width = StageSize,
                Height = StageSize,
                Background = Brushes.Black,
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _canvas = new Canvas
            {
                Width = StageSize,
                Height = StageSize,
                Background = Brushes.Transparent
            };
            _image = new Image
            {
                Source = _source,
                Stretch = Stretch.Fill,
                SnapsToDevicePixels = true
            };
            // The bitmap is usually drawn at a size different from its pixel size, so a
            // higher-quality resampling mode is requested.
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
            _canvas.Children.Add(_image);
            stageBorder.Child = _canvas;
            panel.Children.Add(stageBorder);

            // 提示文字
            TextBlock hint = new TextBlock
            {
                Text = "拖动图片调整位置，滑块缩放；框内区域会裁成正方形。",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(94, 107, 102)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 9, 0, 6)
            };
            panel.Children.Add(hint);

            // 缩放滑块
            _zoom = new Slider
            {
                Minimum = 100,
                Maximum = 300,
                Value = 100,
                TickFrequency = 10,
                IsSnapToTickEnabled = false
            };
            // Example: an 800×600 image has base 0.5333; at slider 150 the scale is 0.8, so it is
            // drawn at 640×480.
            _zoom.ValueChanged += delegate
            {
                _scale = _baseScale * (_zoom.Value / 100.0);
                ApplyTransform();
            };
            panel.Children.Add(_zoom);

            // 按钮行
            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            Button cancel = new Button
            {
                Content = "取消",
                Width = 86,
                Height = 34,
                Margin = new Thickness(0, 0, 8, 0)
            };
            cancel.Click += delegate { DialogResult = false; Close(); };

            Button confirm = new Button
            {
                Content = "使用这张",
                Width = 96,
                Height = 34,
                IsDefault = true
            };
            confirm.Click += delegate { Confirm(); };

            buttons.Children.Add(cancel);
            buttons.Children.Add(confirm);
            panel.Children.Add(buttons);

            this.Content = panel;

            // 初始缩放：让图片的短边刚好填满 320px
            _baseScale = Math.Max(StageSize / _source.PixelWidth, StageSize / _source.PixelHeight);
            // Example: for 800×600, the ratios are 320/800 = 0.4 and 320/600 = 0.5333. Taking the
            // larger one draws the image at 426.7×320, so the slider's minimum of 100 never leaves
            // a gap in the stage.
            _scale = _baseScale;

            // 鼠标交互
            _canvas.MouseLeftButtonDown += Canvas_MouseDown;
            _canvas.MouseMove += Canvas_MouseMove;
            _canvas.MouseLeftButtonUp += Canvas_MouseUp;
            _canvas.MouseLeave += delegate { _dragging = false; };

            // Sizing and centring happen once the window has loaded; before that the image has no
            // explicit size or position on the canvas.
            this.Loaded += delegate { ApplyTransform(); };
        }

        /// <summary>
        /// Reads the file while tolerating other handles that have it open for writing. OnLoad
        /// decodes all pixels during EndInit, so the stream can be closed when the using block
        /// ends. Any exception yields null.
        /// </summary>
        private static BitmapSource Load(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Allows each offset to reach half of the overhang and then centres the image plus that
        /// offset. Example: drawn at 426.7×320, maxX is 53.3 and maxY is 0. Left then ranges from
        /// -106.7 to 0, so the stage edges are never exposed.
        /// </summary>
        private void ApplyTransform()
        {
            if (_source == null) return;
            double w = _source.PixelWidth * _scale;
            double h = _source.PixelHeight * _scale;

            // 限制偏移量：图片不能移出 320×320 的边界
            double maxX = Math.Max(0, (w - StageSize) / 2);
            double maxY = Math.Max(0, (h - StageSize) / 2);
            _offsetX = Math.Max(-maxX, Math.Min(maxX, _offsetX));
            _offsetY = Math.Max(-maxY, Math.Min(maxY, _offsetY));

            _image.Width = w;
            _image.Height = h;
            Canvas.SetLeft(_image, (StageSize - w) / 2 + _offsetX);
            Canvas.SetTop(_image, (StageSize - h) / 2 + _offsetY);
        }

        /// <summary>
        /// Capturing the mouse keeps move events arriving while the pointer is outside the canvas
        /// during a drag.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragging = true;
            _dragStart = e.GetPosition(_canvas);
            _canvas.CaptureMouse();
            e.Handled = true;
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            Point p = e.GetPosition(_canvas);
            // The deltas are added to offsets that were already clamped. Pushing past an edge
            // therefore builds up no hidden offset, and reversing the drag moves the image at
            // once.
            _offsetX += p.X - _dragStart.X;
            _offsetY += p.Y - _dragStart.Y;
            _dragStart = p;
            ApplyTransform();
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            _canvas.ReleaseMouseCapture();
        }

        /// <summary>
        /// Inverts the layout from ApplyTransform. The stage origin sits at -left/scale in source
        /// pixels, and the stage spans StageSize/scale pixels. Example: left -53.3 at scale 0.5333
        /// gives the rectangle (100, 0, 600, 600).
        /// </summary>
        private void Confirm()
        {
            try
            {
                // 算出截取区域
                double imgLeft = Canvas.GetLeft(_image);
                double imgTop = Canvas.GetTop(_image);
                double scale = _scale;
                int cropX = (int)Math.Round(-imgLeft / scale);  // 截取区域左边界
                int cropY = (int)Math.Round(-imgTop / scale);   // 截取区域上边界
                int cropW = (int)Math.Round(StageSize / scale);  // 截取区域宽度
                int cropH = (int)Math.Round(StageSize / scale);  // 截取区域高度

                // 限制边界
                cropX = Math.Max(0, Math.Min(_source.PixelWidth - cropW, cropX));
                // Rounding can put the rectangle a pixel past the bitmap. X and Y are pulled
                // inside first, and then the width and height shrink to fit, staying at least 1.
                cropY = Math.Max(0, Math.Min(_source.PixelHeight - cropH, cropY));
                cropW = Math.Max(1, Math.Min(_source.PixelWidth - cropX, cropW));
                cropH = Math.Max(1, Math.Min(_source.PixelHeight - cropY, cropH));

                // 截取 + 放大到 256×256
                CroppedBitmap cropped = new CroppedBitmap(
                    _source,
                    new Int32Rect(cropX, cropY, cropW, cropH));
                // Drawing the crop into a 256×256 rectangle scales it up or down to the output
                // size in a single step.
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                {
                    // JPEG 不支持透明背景；贴到白底上再输出，避免透明区变黑。
                    context.DrawRectangle(Brushes.White, null, new Rect(0, 0, OutputSize, OutputSize));
                    context.DrawImage(cropped, new Rect(0, 0, OutputSize, OutputSize));
                }

                // At 96 DPI one unit equals one pixel, so the render target is exactly 256×256
                // pixels.
                RenderTargetBitmap target = new RenderTargetBitmap(
                    OutputSize, OutputSize, 96, 96, PixelFormats.Pbgra32);
                target.Render(visual);
                target.Freeze();

                // 保存为 JPEG
                string tempDir = Path.Combine(Path.GetTempPath(), "StartAvatar");
                // CreateDirectory does nothing if the folder exists; the millisecond timestamp
                // keeps successive outputs apart.
                Directory.CreateDirectory(tempDir);
                string fileName = Path.Combine(tempDir,
                    "avatar_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".jpg");

                JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 86 };
                encoder.Frames.Add(BitmapFrame.Create(target));
                using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    encoder.Save(stream);
                }

                // OutputPath and DialogResult are set only after the file has been fully written.
                OutputPath = fileName;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // After a failure the dialog stays open, so the user can adjust the crop and try
                // again, or cancel.
                MessageBox.Show("裁剪头像失败：" + ex.Message, "裁剪头像", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
