using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Start
{
    public partial class ImageViewerWindow : Window
    {
        /// <summary>
        /// Never null; an empty value fails to load and makes the browser button do nothing.
        /// </summary>
        private readonly string _url;
        private readonly string _name;
        /// <summary>
        /// Null until a decode succeeds; wheel zoom, Save and local browser opening all check it.
        /// </summary>
        private BitmapSource _bitmap;
        /// <summary>
        /// Keeps the Closed handler from unsubscribing twice.
        /// </summary>
        private bool _themeSubscribed;

        // 缩放/平移状态
        private double _zoom = 1.0;
        /// <summary>
        /// Translation of the image away from its centred position, in ViewStage pixels.
        /// </summary>
        private double _panX;
        private double _panY;
        private bool _dragging;
        private Point _dragStart;
        /// <summary>
        /// Pan values at the moment the drag started; each move sets the pan from this point plus
        /// the total mouse travel.
        /// </summary>
        private Point _dragOrigin;
        /// <summary>
        /// Zoom runs from 1.0 (fit) to 8.0 (800%).
        /// </summary>
        private const double MaxZoom = 8.0;

        /// <summary>
        /// 打开一个图片预览窗口。url 可以是 http(s) 地址，也可以是本地文件路径/file:// 地址。
        /// </summary>
        public ImageViewerWindow(string url, string name)
        {
            InitializeComponent();
            _url = url ?? "";
            // The fallback name is used both in the title and as the default file name in the save
            // dialog.
            _name = string.IsNullOrEmpty(name) ? "chat-image.png" : name;
            TitleText.Text = _name;
            ApplyTheme();
            ThemeManager.GlobalThemeChanged += OnGlobalTheme;
            _themeSubscribed = true;
            // Unsubscribing on close means the global event stops calling into this window and no
            // longer references it.
            Closed += delegate
            {
                if (_themeSubscribed) ThemeManager.GlobalThemeChanged -= OnGlobalTheme;
                _themeSubscribed = false;
            };
            // LoadImageAsync is async void and catches its own exceptions, so failures appear in
            // the window's text rather than escaping the handler.
            Loaded += delegate { LoadImageAsync(); };
        }

        private void OnGlobalTheme()
        {
            ApplyTheme();
        }

        /// <summary>
        /// Rebuilds every brush resource from the current palette; a dark palette gets fixed darker
        /// viewer and button backgrounds. Errors are swallowed, leaving the previous brushes in
        /// place.
        /// </summary>
        private void ApplyTheme()
        {
            try
            {
                UiThemePalette p = UiThemePalette.Current;
                ResourceDictionary r = Resources;
                r["VBg"] = new SolidColorBrush(p.WindowBg);
                r["VBarBg"] = new SolidColorBrush(p.PanelBg);
                r["VViewerBg"] = new SolidColorBrush(p.Dark
                    ? Color.FromRgb(22, 22, 22) : Color.FromRgb(236, 239, 238));
                r["VText"] = new SolidColorBrush(p.Text);
                r["VSub"] = new SolidColorBrush(p.SubText);
                r["VBorder"] = new SolidColorBrush(p.Border);
                r["VBtnBg"] = new SolidColorBrush(p.Dark
                    ? Color.FromRgb(51, 51, 51) : Color.FromRgb(243, 245, 244));
                r["VBtnHover"] = new SolidColorBrush(p.Hover);
                r["VAccent"] = new SolidColorBrush(p.Accent);
                r["VOnAccent"] = Brushes.White;
            }
            catch { }
        }

        private async void LoadImageAsync()
        {
            try
            {
                byte[] data;
                Uri uri;
                // Only http and https are downloaded; every other value, including an invalid URI,
                // is treated as a file path.
                if (Uri.TryCreate(_url, UriKind.Absolute, out uri)
                    && (uri.Scheme == "http" || uri.Scheme == "https"))
                {
                    // The blocking download runs off the UI thread. Because await resumes on the
                    // UI context, the code after it can update controls directly.
                    data = await Task.Run<byte[]>(delegate
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.Headers["User-Agent"] = "Start-ImageViewer";
                            return client.DownloadData(uri);
                        }
                    });
                }
                else
                {
                    string path = _url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                        ? new Uri(_url).LocalPath : _url;
                    data = File.ReadAllBytes(path);
                }
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(data);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                _bitmap = image;
                ViewImage.Source = image;
                // Example: "1920 × 1080  ·  chat-image.png".
                SizeText.Text = image.PixelWidth + " × " + image.PixelHeight + "  ·  " + _name;
                ResetZoom();
            }
            catch (Exception ex)
            {
                // Any network, file or decode failure ends here; _bitmap stays null, so the zoom,
                // save and local-open actions stay inactive.
                SizeText.Text = "图片加载失败";
                HintText.Text = ex.Message;
            }
        }

        // ---- 缩放 / 平移 ----
        private void ResetZoom()
        {
            // Returns to fit-size and centred, and ends any drag in progress.
            _zoom = 1.0;
            _panX = 0;
            _panY = 0;
            _dragging = false;
            try { ViewStage.ReleaseMouseCapture(); } catch { }
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            // Returns without effect while the scale transform element is unavailable.
            if (ImageScale == null) return;
            ImageScale.ScaleX = _zoom;
            ImageScale.ScaleY = _zoom;
            // 计算当前允许的最大平移范围，避免把图片拖出视口
            double scaledW = ViewImage.ActualWidth * _zoom;
            double scaledH = ViewImage.ActualHeight * _zoom;
            // The pan may reach half the overhang plus 8 pixels of slack. Example: image 400 wide
            // at zoom 2 in a 600-wide stage gives maxX = (800 − 600)/2 + 8 = 108.
            double maxX = Math.Max(0, (scaledW - ViewStage.ActualWidth) / 2 + 8);
            double maxY = Math.Max(0, (scaledH - ViewStage.ActualHeight) / 2 + 8);
            // At fit size the image is always recentred, so no pan survives a zoom back to 100%.
            if (_zoom <= 1.001) { _panX = 0; _panY = 0; }
            else
            {
                _panX = Math.Max(-maxX, Math.Min(maxX, _panX));
                _panY = Math.Max(-maxY, Math.Min(maxY, _panY));
            }
            ImageTranslate.X = _panX;
            ImageTranslate.Y = _panY;
            if (_bitmap != null)
                HintText.Text = "滚轮缩放 · 拖动平移 · 双击复位" + (_zoom > 1.01 ? " · " + Math.Round(_zoom * 100) + "%" : "");
        }

        private void ViewStage_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_bitmap == null) return;
            double oldZoom = _zoom;
            // Only the sign of Delta is used, so each wheel event zooms by the same factor
            // whatever its magnitude.
            double factor = e.Delta > 0 ? 1.18 : 1.0 / 1.18;
            double newZoom = Math.Max(1.0, Math.Min(MaxZoom, oldZoom * factor));
            // At either limit the clamped zoom equals the old one, so the event is left unhandled
            // and nothing moves.
            if (Math.Abs(newZoom - oldZoom) < 0.001) return;
            // 以鼠标位置为缩放中心：保持光标下的像素不动
            Point p = e.GetPosition(ViewStage);
            double cx = ViewStage.ActualWidth / 2;
            double cy = ViewStage.ActualHeight / 2;
            double rx = p.X - cx;
            double ry = p.Y - cy;
            double ratio = newZoom / oldZoom;
            // Scales the point under the cursor's distance from the pan by the zoom ratio.
            // Example: cursor 100 px right of centre, pan 0, zoom 1 to 1.18 gives pan = 100 − 100
            // × 1.18 = −18. ApplyZoom may then clamp this.
            _panX = rx - (rx - _panX) * ratio;
            _panY = ry - (ry - _panY) * ratio;
            _zoom = newZoom;
            ApplyZoom();
            e.Handled = true;
        }

        private void ViewStage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Double-click is checked before the zoom test, so it resets at any zoom level.
            if (e.ClickCount == 2) { ResetZoom(); e.Handled = true; return; }
            if (_zoom <= 1.01) return;           // 没放大时拖动没意义
            _dragging = true;
            _dragStart = e.GetPosition(ViewStage);
            _dragOrigin = new Point(_panX, _panY);
            ViewStage.Cursor = Cursors.SizeAll;
            // Capture keeps move and button-up events coming if the pointer leaves the stage
            // mid-drag.
            try { ViewStage.CaptureMouse(); } catch { }
            e.Handled = true;
        }

        private void ViewStage_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            Point p = e.GetPosition(ViewStage);
            // The position comes from the drag origin plus the total travel, not from incremental
            // deltas; ApplyZoom clamps the result each time.
            _panX = _dragOrigin.X + (p.X - _dragStart.X);
            _panY = _dragOrigin.Y + (p.Y - _dragStart.Y);
            ApplyZoom();
        }

        private void ViewStage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            ViewStage.Cursor = Cursors.Arrow;
            try { ViewStage.ReleaseMouseCapture(); } catch { }
        }

        private void ViewStage_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            // 离开区域后若鼠标按键已松开，停止拖动
            if (!ViewStage.IsMouseCaptured) { _dragging = false; ViewStage.Cursor = Cursors.Arrow; }
        }

        /// <summary>
        /// A new viewport size changes the pan limits, so they are recomputed right away.
        /// </summary>
        private void ViewStage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyZoom();
        }

        /// <summary>
        /// Saves the decoded bitmap rather than the original bytes. Only a .jpg or .jpeg extension
        /// gives JPEG at quality 92; any other extension is written as PNG.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_bitmap == null) { HintText.Text = "图片还没有加载完成"; return; }
            try
            {
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "保存群聊图片",
                    FileName = _name,
                    Filter = "PNG 图片|*.png|JPEG 图片|*.jpg;*.jpeg|所有文件|*.*",
                    AddExtension = true,
                    OverwritePrompt = true
                };
                if (dialog.ShowDialog(this) != true) return;
                string ext = System.IO.Path.GetExtension(dialog.FileName).ToLowerInvariant();
                BitmapEncoder encoder;
                if (ext == ".jpg" || ext == ".jpeg") encoder = new JpegBitmapEncoder { QualityLevel = 92 };
                else encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(_bitmap));
                using (FileStream stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }
                HintText.Text = "已保存：" + System.IO.Path.GetFileName(dialog.FileName);
            }
            catch (Exception ex)
            {
                HintText.Text = "保存失败：" + ex.Message;
            }
        }

        private void Browser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_url)) return;
                string target = ResolveExternalTarget();
                if (target == null) { HintText.Text = "打开失败：不支持的图片地址"; return; }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                HintText.Text = "打开失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Returns the address to hand to the shell, or null. An http(s) address is passed through
        /// as is, and any other absolute non-file scheme is refused. A file URI or plain path is
        /// allowed only after the image decoded, and only if its full path exists and is not UNC.
        /// </summary>
        private string ResolveExternalTarget()
        {
            Uri uri;
            if (Uri.TryCreate(_url, UriKind.Absolute, out uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) return uri.AbsoluteUri;
                if (!uri.IsFile) return null;
            }
            // 本地图片：只打开已成功解码为图片的本机文件
            if (_bitmap == null) return null;
            string path = _url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                ? new Uri(_url).LocalPath : _url;
            string full = System.IO.Path.GetFullPath(path);
            if (new Uri(full).IsUnc || !File.Exists(full)) return null;
            return full;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return;
            }
            // Exceptions from DragMove are ignored.
            try { DragMove(); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window the same way the close button does.
            if (e.Key == Key.Escape) Close();
        }
    }
}
