/*
 * A small notification window that floats at the bottom-right of the work area and closes itself
 * after eight seconds. ShowToast is the only way to open one: it closes any toast already on
 * screen, builds a new window from the item's title and body, and shows it. Clicking the card
 * closes the toast and then runs the caller's callback once. Clicking the close button or letting
 * the timer expire closes it without the callback. A static field holds the live toast, and the
 * Closed handler clears it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Start
{
    // 提醒弹窗：无边框、无阴影、不抢焦点，屏幕右下角一行浮起来，8 秒后自动消失。
    public class WarnToastWindow : Window
    {
        /// <summary>
        /// The one toast on screen, if any; ShowToast replaces it, and a toast's Closed handler
        /// clears it only while it is still the current one.
        /// </summary>
        private static WarnToastWindow _current;
        private readonly Action _onOpen;
        private DispatcherTimer _timer;
        /// <summary>
        /// Set on the first card click so that fast repeated clicks cannot run _onOpen more than
        /// once.
        /// </summary>
        private bool _opened = false;

        private WarnToastWindow(Dictionary<string, object> item, Action onOpen)
        {
            _onOpen = onOpen;
            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.Background = Brushes.Transparent;
            this.ShowInTaskbar = false;
            // The toast appears without taking keyboard focus from the window the user is working
            // in.
            this.ShowActivated = false;
            this.Topmost = true;
            this.ResizeMode = ResizeMode.NoResize;
            // Width stays fixed at 340 and height follows the content, so the real size is known
            // only after layout, which is why Position runs on ContentRendered.
            this.SizeToContent = SizeToContent.Height;
            this.Width = 340;
            this.WindowStartupLocation = WindowStartupLocation.Manual;

            string title = Value(item, "title");
            // A missing, null or empty title falls back to a generic heading, while an empty body
            // just leaves the body line out.
            if (string.IsNullOrEmpty(title)) title = "有一条新提醒";
            string body = Value(item, "body");

            Border badge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xE0, 0x8A, 0x2E)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(7, 2, 7, 3),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "提醒", Foreground = Brushes.White, FontSize = 10, FontWeight = FontWeights.Bold }
            };
            TextBlock titleBlock = new TextBlock
            {
                Text = title,
                Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2)),
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Button close = new Button
            {
                Content = "×",
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(0xA8, 0xA8, 0xA8)),
                FontSize = 15,
                Cursor = Cursors.Hand,
                ToolTip = "收起提示"
            };
            // Closes without calling _onOpen, because only the card click handler runs the
            // callback.
            close.Click += (s, e) => { e.Handled = true; Close(); };
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(badge, 0);
            Grid.SetColumn(titleBlock, 1);
            Grid.SetColumn(close, 2);
            head.Children.Add(badge);
            head.Children.Add(titleBlock);
            head.Children.Add(close);

            StackPanel content = new StackPanel();
            content.Children.Add(head);
            if (!string.IsNullOrEmpty(body))
            {
                content.Children.Add(new TextBlock
                {
                    Text = body,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)),
                    FontSize = 12,
                    LineHeight = 19,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 64,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 8, 0, 0)
                });
            }
            content.Children.Add(new TextBlock
            {
                Text = "点击查看详情 · 8 秒后自动收起",
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A)),
                FontSize = 10.5,
                Margin = new Thickness(0, 8, 0, 0)
            });

            Border card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0x8A, 0x2E)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(13, 11, 10, 11),
                Cursor = Cursors.Hand,
                Child = content
            };
            card.MouseLeftButtonUp += (s, e) =>
            {
                // Close runs before the callback, so the toast is already gone when _onOpen opens
                // the details.
                if (_opened) return;
                _opened = true;
                e.Handled = true;
                Close();
                if (_onOpen != null) _onOpen();
            };
            this.Content = card;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _timer.Tick += (s, e) => Close();
            _timer.Start();
            this.Closed += (s, e) =>
            {
                // Stopping the timer means a toast that was already closed by a click gets no late
                // Tick.
                if (_timer != null) _timer.Stop();
                // The identity check keeps an old toast's Closed event from clearing a newer toast
                // that has replaced it.
                if (_current == this) _current = null;
            };
            this.ContentRendered += (s, e) => Position();
        }

        private static string Value(Dictionary<string, object> d, string key)
        {
            // A null dictionary, an absent key or a null value all give an empty string, and
            // anything else is turned to text with Convert.ToString.
            return d != null && d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key]) ?? "" : "";
        }

        private void Position()
        {
            try
            {
                System.Windows.Rect work = SystemParameters.WorkArea;
                // Leaves a 16-unit gap from the right edge, but never less than 8 from the left:
                // with a work area ending at 1920 and width 340, Left = max(8, 1564) = 1564.
                Left = Math.Max(work.Left + 8, work.Right - this.ActualWidth - 16);
                Top = Math.Max(work.Top + 8, work.Bottom - this.ActualHeight - 16);
            }
            catch { }
        }

        public static void ShowToast(Dictionary<string, object> item, Action onOpen)
        {
            try
            {
                if (_current != null)
                {
                    // A failure while closing the old toast is ignored so that the new toast is
                    // still shown.
                    try { _current.Close(); } catch { }
                }
                _current = new WarnToastWindow(item, onOpen);
                _current.Show();
            }
            catch { }
        }
    }
}
