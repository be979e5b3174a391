/*
 * Shows a borderless, draggable status card while a worker thread runs StartAction, then keeps its
 * return value in ExitCode. The host sets LogPath and StartAction before showing the window.
 * ContentRendered starts the worker, which reports back through the public Set* methods, and each
 * of those queues its change onto the UI thread. The single button and the close behaviour depend
 * on two flags: _waiting makes both cancel, _closable makes both close, and with neither set
 * clicks and close requests are ignored. A StartAction result of 8 closes the window at once; any
 * other result enables the button so the user closes it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StartUpdater
{
    // 更新窗口：等待 CorelDRAW 退出、替换插件时显示状态和进度；StartAction 在后台线程里做实际的更新。
    public class UpdaterWindow : Window
    {
        private readonly TextBlock _title;
        private readonly TextBlock _status;
        private readonly ProgressBar _progress;
        private readonly Button _button;
        private bool _hideUntilInstall;
        /// <summary>
        /// True only while the waiting state from SetWaiting is shown; it turns a button click or a
        /// close request into Cancel.
        /// </summary>
        private bool _waiting;
        /// <summary>
        /// Set on the UI thread once the worker has returned; from then on Closing is not vetoed
        /// and the button closes the window.
        /// </summary>
        private bool _closable;
        /// <summary>
        /// Volatile because Cancel writes it on the UI thread while the worker reads it through
        /// IsCancelled.
        /// </summary>
        private volatile bool _cancelled;

        public string LogPath { get; set; }
        public Func<int> StartAction { get; set; }
        /// <summary>
        /// Written by the worker after StartAction returns, or set to 1 if StartAction threw; read
        /// by the host after the window closes.
        /// </summary>
        public int ExitCode { get; private set; }
        public bool IsCancelled { get { return _cancelled; } }

        public bool HideUntilInstall
        {
            get { return _hideUntilInstall; }
            set
            {
                // Hidden by full transparency: Hide() would end ShowDialog.
                _hideUntilInstall = value;
                Opacity = value ? 0 : 1;
                // The hidden window also stays off the taskbar and does not take focus; Reveal
                // restores opacity and the taskbar entry and activates it.
                ShowInTaskbar = !value;
                ShowActivated = !value;
            }
        }

        public UpdaterWindow(string version, bool zip)
        {
            // A null or empty version shows a generic label in the title.
            string ver = string.IsNullOrEmpty(version) ? "新版本" : version;
            this.Title = "Start 在线更新";
            this.WindowStyle = WindowStyle.None;
            // With a transparent background, the rounded Border below becomes the visible shape
            // and Opacity 0 truly hides the window; WPF only allows transparency together with
            // WindowStyle.None.
            this.AllowsTransparency = true;
            this.Background = Brushes.Transparent;
            this.ResizeMode = ResizeMode.NoResize;
            // Height follows the content, so the card grows when the status text wraps onto more
            // lines.
            this.SizeToContent = SizeToContent.Height;
            this.Width = 440;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            _title = new TextBlock
            {
                Text = (zip ? "整包更新 Start 插件到 " : "更新 Start.dll 到 ") + ver,
                Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2)),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _status = new TextBlock
            {
                Text = "正在准备更新…",
                Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)),
                FontSize = 12.5,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // The range is 0 to 1, so SetProgress takes a fraction; it stays indeterminate until
            // SetInstalling or SetProgress runs.
            _progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Height = 6,
                IsIndeterminate = true,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x8A, 0x2E)),
                Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3C)),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 14, 0, 0)
            };
            // One button: 取消 while waiting for CorelDRAW, disabled while installing, 关闭 at the end.
            _button = new Button
            {
                Content = "取消",
                IsEnabled = false,
                MinWidth = 90,
                Height = 30,
                Padding = new Thickness(14, 0, 14, 0),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(58, 58, 60)),
                Foreground = new SolidColorBrush(Color.FromRgb(214, 214, 214)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                BorderThickness = new Thickness(1)
            };
            // While installing neither flag is set, so a click does nothing even if the button
            // were enabled.
            _button.Click += (s, e) => { if (_closable) Close(); else if (_waiting) Cancel(); };

            StackPanel content = new StackPanel();
            content.Children.Add(_title);
            content.Children.Add(_status);
            content.Children.Add(_progress);
            content.Children.Add(_button);
            Border card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(18, 16, 18, 16),
                Child = content
            };
            // Without a title bar, dragging the card moves the window; DragMove throws if the left
            // button is no longer down, and that exception is swallowed.
            card.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            this.Content = card;

            // Closing while waiting counts as cancel; during the install the window stays open.
            this.Closing += (s, e) =>
            {
                if (_closable) return;
                // Even after Cancel the close stays vetoed until the worker returns and sets
                // _closable.
                e.Cancel = true;
                if (_waiting) Cancel();
            };
            // Work starts only after the card has been drawn, so the window is on screen before
            // StartAction blocks on anything.
            this.ContentRendered += (s, e) => StartWork();
        }

        private void StartWork()
        {
            // The worker never touches controls itself; every UI change it causes goes through Ui.
            Thread worker = new Thread(() =>
            {
                int code;
                try
                {
                    code = StartAction();
                }
                catch (Exception e)
                {
                    // Program.Main's catch can't see this thread: log and report as it does, exit code 1.
                    try
                    {
                        // A failed log write is ignored so the error still reaches the window.
                        File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " FATAL: " + e + "\r\n",
                            new UTF8Encoding(false));
                    }
                    catch { }
                    // This is queued before the completion callback below, so the dispatcher shows
                    // the error first and then enables the button.
                    SetError("更新失败：\n" + e.Message + "\n\n日志：" + LogPath);
                    code = 1;
                }
                // Set before the UI callback is queued, so the value is in place by the time the
                // window can close.
                ExitCode = code;
                Ui(() =>
                {
                    _waiting = false;
                    _closable = true;
                    // 8 is the cancel result: the window closes without waiting for a click.
                    if (code == 8) Close();
                    else _button.IsEnabled = true;
                });
            });
            // As a background thread, the worker does not keep the process alive once the
            // foreground threads end.
            worker.IsBackground = true;
            worker.Start();
        }

        private void Cancel()
        {
            // The worker sees the flag within 200 ms and returns 8, which closes the window.
            _cancelled = true;
            _waiting = false;
            // The button stays disabled until the worker returns, and clearing _waiting makes
            // later close attempts do nothing until then.
            _button.IsEnabled = false;
            _status.Text = "正在取消…";
        }

        private void Reveal()
        {
            // An already visible window is left alone, so repeated calls do not activate it again.
            if (Opacity >= 1) return;
            Opacity = 1;
            ShowInTaskbar = true;
            Activate();
        }

        // The Set* calls come from the worker thread.
        private void Ui(Action a)
        {
            // BeginInvoke does not block the worker, and actions queued at the same priority run
            // in the order they were queued.
            Dispatcher.BeginInvoke(a);
        }

        public void SetWaiting(string text)
        {
            Ui(() =>
            {
                _waiting = true;
                _status.Text = string.IsNullOrEmpty(text)
                    ? "正在等待 CorelDRAW 退出…\n请保存文件并关闭 CorelDRAW，关闭后会自动继续更新。"
                    : text;
                _progress.IsIndeterminate = true;
                _button.Content = "取消";
                _button.IsEnabled = true;
            });
        }

        public void SetInstalling()
        {
            Ui(() =>
            {
                _waiting = false;
                // A window hidden by HideUntilInstall first appears here, when files start being
                // replaced.
                Reveal();
                _status.Text = "正在安装更新，请勿关闭此窗口…";
                _progress.IsIndeterminate = false;
                _progress.Value = 0;
                _button.IsEnabled = false;
            });
        }

        public void SetProgress(double fraction, string text)
        {
            Ui(() =>
            {
                _progress.IsIndeterminate = false;
                // Fractions outside 0 to 1 are clamped by the ProgressBar's range.
                _progress.Value = fraction;
                _status.Text = text;
            });
        }

        public void SetError(string text)
        {
            Ui(() =>
            {
                _waiting = false;
                Reveal();
                // The button becomes 关闭 here and is enabled once the worker has returned.
                _title.Text = "更新失败";
                _status.Text = text;
                // The status text turns red and the progress bar is removed for the failure state.
                _status.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x6C));
                _progress.Visibility = Visibility.Collapsed;
                _button.Content = "关闭";
                _button.IsEnabled = false;
            });
        }

        public void SetDone(bool restarted, string message)
        {
            Ui(() =>
            {
                _title.Text = restarted ? "更新完成，正在重新打开 CorelDRAW" : "更新完成";
                _status.Text = message;
                _progress.IsIndeterminate = false;
                _progress.Value = 1;
                _button.Content = "关闭";
                // Like SetError, this leaves the button disabled until the worker returns;
                // restarted only changes the title.
                _button.IsEnabled = false;
            });
        }
    }
}
