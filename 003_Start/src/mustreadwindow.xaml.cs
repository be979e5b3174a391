/*
 * Shows one news item that the user cannot dismiss until they confirm reading it. The constructor
 * loads the item through NewsService, fills in the title, time, body and optional image, then
 * hooks Closing so that any close attempt is cancelled while _read is false. Only BtnRead_Click
 * sets _read, records the read through NewsService and closes the window. The close button and
 * Alt+F4 just reveal the gate hint. Theme colours are written into the window resources before the
 * content is filled in.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Start.Cloud;

namespace Start
{
    /// <summary>
    /// 必读弹窗：必须点「已读并关闭」才能退出
    /// </summary>
    public partial class MustReadWindow : Window
    {
        private readonly int _newsId;
        private bool _read;

        public MustReadWindow(int newsId)
        {
            InitializeComponent();
            _newsId = newsId;
            ApplyTheme();

            var item = NewsService.Item(newsId);
            // The Closing handler is attached only after this point, so a missing item closes the
            // window without hitting the read gate.
            if (item == null) { Close(); return; }

            NewsTitle.Text = Str(item, "title") ?? "公告";
            NewsTime.Text = ShortTime(Str(item, "createdAt"));
            NewsBody.Text = Str(item, "body") ?? "";

            var imgUrl = NewsService.ImageUrl(item);
            if (!string.IsNullOrEmpty(imgUrl))
            {
                NewsImageLoader.LoadAsync(imgUrl,
                    bmp => { NewsImage.Source = bmp; ImageBox.Visibility = Visibility.Visible; },
                    ex => { });
            }

            // 未读前不能关：关闭按钮只提示，Alt+F4 也拦
            Closing += (s, e) =>
            {
                // BtnRead_Click sets _read before calling Close; otherwise this handler would
                // cancel that close too.
                if (_read) return;
                e.Cancel = true;
                ShowGate();
            };
        }

        private void ApplyTheme()
        {
            try
            {
                // Dark and Black both select the dark palette, and every other theme selects the
                // light one.
                var p = UiThemePalette.For(EffectiveTheme == AppTheme.Dark
                                           || EffectiveTheme == AppTheme.Black);
                var r = this.Resources;
                r["WBg"] = new SolidColorBrush(p.WindowBg);
                r["WBorder"] = new SolidColorBrush(p.Border);
                r["WText"] = new SolidColorBrush(p.Text);
                r["WBody"] = new SolidColorBrush(p.Body);
                r["WSubText"] = new SolidColorBrush(p.SubText);
                r["WAccent"] = new SolidColorBrush(p.Accent);
                r["WHover"] = new SolidColorBrush(p.Hover);
            }
            catch { /* 走 XAML 默认深色 */ }
        }

        private static AppTheme EffectiveTheme =>
            ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // This is the same gate as the Closing handler, shown without attempting a close.
            if (!_read) { ShowGate(); return; }
            Close();
        }

        private void BtnRead_Click(object sender, RoutedEventArgs e)
        {
            _read = true;
            NewsService.MarkRead(_newsId);
            Close();
        }

        private void ShowGate()
        {
            try
            {
                GateHint.Visibility = Visibility.Visible;
                GateHint.Text = "请先点击右侧「已读并关闭」";
                BtnRead.Focus();
            }
            catch { }
        }

        private static string ShortTime(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return "";
                var t = DateTime.Parse(s);
                // Dates in the current year show month, day and time; other years show the full
                // date without time. Text that fails to parse is returned unchanged.
                return t.Year == DateTime.Now.Year
                    ? t.ToString("MM-dd HH:mm") : t.ToString("yyyy-MM-dd");
            }
            catch { return s ?? ""; }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            // A missing key and a null value both return null, which lets callers fall back with
            // ??.
            return (d != null && d.TryGetValue(key, out var v) && v != null) ? v.ToString() : null;
        }
    }
}
