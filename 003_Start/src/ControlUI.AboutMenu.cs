/*
 * Partial of ControlUI that drives the logo popup ("About") menu and the background work behind
 * it. Its click handlers close LogoPopup and then open the function library, price, news, login or
 * diagnostics windows, run the daily sign-in, refresh the cloud session or repair the toolbar. A
 * news poll runs its service calls on a worker task and marshals the results back to the
 * dispatcher, where it updates the dots and tooltip and opens at most one popup per round. The
 * public add/remove methods edit the menu-bar deletion and custom lists through PanelSettingsStore
 * and rebuild the menu. The _uiUnloaded flag stops polling and dot updates once the UI is gone.
 */
using Corel.Interop.VGCore;
using IOPath = System.IO.Path;
using Start.Cloud;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using SystemMouseEventArgs = System.Windows.Input.MouseEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace Start
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// CUI 独立探测（与功能库完全解耦）：确认 CUI 当前的宽高约束来源。
        /// 取得 Start 工具栏命令条后测一次，并在嵌入后 2.5 秒复测一次——
        /// 用于区分"CUI 自身就卡 116/128"还是"被 ControlUI 的 MinHeight/Measure 覆盖"。
        /// 结果落盘 %AppData%\CDRPlugin\cuiprobe.log。
        /// </summary>
        private void ProbeCuiWidth()
        {
            // The whole probe sits in a try so that a failure never reaches the control; any
            // exception is appended to the same log as a "PROBE FAIL" line.
            try
            {
                string logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CDRPlugin", "cuiprobe.log");
                // All probe text is kept in one builder and written once. That happens at once
                // only when the toolbar is missing; otherwise it happens in the timer tick, so the
                // initial and re-measure sections land in the log together.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("== CUI 探测 v4 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ==");

                // 宿主 HWND 与初始尺寸
                IntPtr hwnd = IntPtr.Zero;
                try
                {
                    // FromVisual returns null while the control is not yet connected to a
                    // presentation source. hwnd then stays zero and the initial size line is
                    // skipped.
                    var src = System.Windows.PresentationSource.FromVisual(this) as
                        System.Windows.Interop.HwndSource;
                    if (src != null) hwnd = src.Handle;
                }
                catch { }
                sb.AppendLine("wpfhost hwnd=" + hwnd);
                RECT wr;
                // GetWindowRect returns screen coordinates, so width and height are edge
                // differences. For example, Left 100 and Right 228 log W=128.
                if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out wr))
                    sb.AppendLine("初始 HWND W=" + (wr.Right - wr.Left) + " H=" + (wr.Bottom - wr.Top) +
                        " pos=(" + wr.Left + "," + wr.Top + ")");

                ICUICommandBars bars;
                ICUIFrameWork frameWork;
                var bar = GetStartCommandBar(out bars, out frameWork);
                // This is the only path that writes the log before the timer. Without a toolbar
                // there is nothing to re-measure, so no timer is created.
                if (bar == null)
                {
                    sb.AppendLine("bar=null 无法取得 Start 工具栏");
                    File.AppendAllText(logPath, sb.ToString());
                    return;
                }
                sb.AppendLine("bar 取得成功");
                T(sb, "bar.Visible", () => bar.Visible);

                // 嵌入后 2.5 秒复测（给 CUI 异步布局留时间）
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
                // The tick stops the timer before doing anything else, so the re-measure runs
                // exactly once. It captures the builder, bar and this from the enclosing call.
                timer.Tick += (s2, e2) =>
                {
                    timer.Stop();
                    T(sb, "复测 bar.Visible", () => bar.Visible);
                    // The handle is looked up again instead of reusing hwnd, so the re-measure
                    // reflects whatever source hosts the control 2.5 seconds later.
                    IntPtr h2 = IntPtr.Zero;
                    try
                    {
                        var src = System.Windows.PresentationSource.FromVisual(this) as
                            System.Windows.Interop.HwndSource;
                        if (src != null) h2 = src.Handle;
                    }
                    catch { }
                    if (h2 != IntPtr.Zero)
                    {
                        RECT r2;
                        if (GetWindowRect(h2, out r2))
                            sb.AppendLine("复测 HWND W=" + (r2.Right - r2.Left) + " H=" + (r2.Bottom - r2.Top) +
                                " pos=(" + r2.Left + "," + r2.Top + ")");
                        else
                            sb.AppendLine("复测 HWND GetWindowRect 失败");
                    }
                    else
                    {
                        sb.AppendLine("复测 hwnd 取不到");
                    }
                    // The tick runs later on the dispatcher, outside the outer try, so the final
                    // write carries its own catch.
                    try { File.AppendAllText(logPath, sb.ToString()); } catch { }
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                try
                {
                    // The path is built again because logPath was declared inside the try block
                    // and is not in scope here.
                    File.AppendAllText(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "CDRPlugin", "cuiprobe.log"),
                        "PROBE FAIL: " + ex + Environment.NewLine);
                }
                catch { }
            }
        }


        /// <summary>
        /// 全压缩布局：主条随扩展器宽度变化。
        /// 宽度足够时按原宽铺开；不够时压缩。
        /// </summary>
        private void LayoutOverflow()
        {
            // MainRow is the named row that holds the buttons; before it exists there is nothing
            // to lay out.
            if (MainRow == null) return;
            // The width cache is rebuilt lazily, only when it is empty, so repeated size changes
            // reuse the cached widths.
            if (_btnWidth.Count == 0) RebuildLayoutInfo();
            ApplyQuickCompress();
        }

        /// <summary>快捷条按钮总宽超出可用宽度时整体压缩为等宽，始终铺在主条。</summary>
        private void ApplyQuickCompress()
        {
            // The quick-bar buttons are taken as count consecutive children of MainRow starting at
            // rowStart. The loop indexes directly, so the row must really contain that many
            // children from that offset.
            int rowStart = QuickBarRowStart();
            int count = _quickBarItems.Count;
            if (count == 0) return;
            double avail = ActualWidth;
            // An ActualWidth of 0 means layout has not run yet.
            if (avail <= 0.5) return;  // 布局前不处理（由 SizeChanged 再触发）
            double lead = LeadWidth();
            // Space left for the buttons after the leading area. For example, an ActualWidth of
            // 300 with a lead of 60 gives 240.
            double contentW = avail - lead;
            if (contentW <= 0) return;
            double sum = 0;
            var qbtns = new List<System.Windows.Controls.Button>();
            for (int i = 0; i < count; i++)
            {
                var el = MainRow.Children[rowStart + i] as FrameworkElement;
                // Children that are not Buttons are skipped, and they add nothing to the width
                // sum.
                if (el == null) continue;
                var b = el as System.Windows.Controls.Button;
                if (b == null) continue;
                qbtns.Add(b);
                sum += GetBtnWidth(el);
            }
            if (qbtns.Count == 0) return;
            double step = QuickBtnStep;  // 与全局 QuickBtnStep=34 对齐
            // The 0.5 slack ignores rounding noise. For example, with contentW 240 and 8 buttons
            // the step becomes 30 (width 28); with contentW 200 the quotient 25 is raised to the
            // floor of 26 (width 24), which can still overflow.
            if (sum > contentW + 0.5)    // 放不下 → 压缩（与全局 QuickBtnStep 同步）
                step = Math.Max(26, contentW / qbtns.Count);
            foreach (var b in qbtns)
            {
                // Each button gets step minus 2 as both Width and MinWidth. When nothing
                // overflows, step stays QuickBtnStep, so this branch also restores buttons to full
                // width after an earlier compression.
                double w = step - 2;
                // Values within half a pixel are left alone, so a repeat pass does not re-assign
                // the same size.
                if (Math.Abs(b.Width - w) > 0.5) { b.Width = w; b.MinWidth = w; }
            }
        }

        /// <summary>
        /// Builds a popup menu row: an optional 18-pixel icon followed by the text, inside the
        /// MenuItemStyle button. FindResource throws if that style key is missing. A disabled row
        /// is created with IsEnabled false.
        /// </summary>
        private Button MakeMenuItem(string text, string iconName, string themeFolder, bool disabled)
        {
            var b = new Button
            {
                Style = (Style)FindResource("MenuItemStyle"),
                IsEnabled = !disabled
            };
            var panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Background = System.Windows.Media.Brushes.Transparent
            };
            if (!string.IsNullOrEmpty(iconName))
            {
                var img = IconLoader.Load(iconName, themeFolder);
                // If the icon name is given but IconLoader returns null, the row shows text only
                // and no gap is reserved.
                if (img != null)
                {
                    panel.Children.Add(new System.Windows.Controls.Image
                    {
                        Width = 18,
                        Height = 18,
                        Margin = new Thickness(0, 0, 8, 0),
                        Source = img,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    });
                }
            }
            panel.Children.Add(new TextBlock
            {
                Text = text,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            b.Content = panel;
            return b;
        }

        // ================= 关于菜单项点击 =================

        private void FunctionLib_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The popup is closed before anything else, so it does not stay open over the new
                // window or over a refused-license state.
                LogoPopup.IsOpen = false;
                RefreshFunctionSyncDot();   // 打开前刷新小白点
                // The dot is hidden before the license check, so it is cleared even when opening
                // is blocked. A failed check is logged and no window is created.
                if (!LicenseManager.EnsureLicensed()) { CuiLog("功能库打开被授权拦截"); return; }
                var win = new FunctionLibWindow();   // 仅此处 new
                win.Owner = null;                    // 无 Owner，避免 Corel 主题触发 RTL 崩溃
                win.Show();
            }
            catch (Exception ex) { CuiLog("功能库打开异常: " + ex.Message.Split('\n')[0]); }
        }

        private void PriceLibrary_Click(object sender, RoutedEventArgs e)
        {

            // This is the only handler that closes the popup outside its try; the window creation
            // and Show are guarded separately.
            LogoPopup.IsOpen = false;

            try
            {
                var win = new Start.PriceWindow();   // 仅此处 new
                win.Owner = null;                    // 无 Owner，避免 HwndWrapper 重入崩溃
                win.Show();
            }
            catch (Exception ex)
            {
                CuiLog("价格库打开异常: " + ex.Message.Split('\n')[0]);
            }

        }

        private void Info_Click(object sender, RoutedEventArgs e)
        {
            LogoPopup.IsOpen = false;
            try
            {
                // Each click creates a separate NewsWindow; this path does not go through the
                // _newsWindow instance used by OpenNewsWindow.
                var w = new Start.NewsWindow();   // 普通窗口，从不内嵌
                w.Owner = null;                   // 无 Owner，避免 Corel 主题触发 RTL 崩溃
                w.Show();
            }
            catch (Exception ex) { CuiLog("情报窗口打开异常: " + ex.Message.Split('\n')[0]); }
        }

        // 功能库「有未同步模块」提示小白点：未在轮询时先隐藏。
        private void StartFunctionSyncWatch()
        {
            // Nothing is done once the UI is unloaded, or while _funcSyncTimer exists and is
            // enabled.
            if (_uiUnloaded) return;
            if (_funcSyncTimer != null && _funcSyncTimer.IsEnabled) return;
            // The dot is only hidden here. Access is wrapped because FuncLibDot belongs to the
            // loaded visual tree.
            try { if (FuncLibDot != null) FuncLibDot.Visibility = System.Windows.Visibility.Collapsed; } catch { }
        }

        /// <summary>打开功能库「前」刷新小白点（隐藏）。</summary>
        private void RefreshFunctionSyncDot()
        {
            // Same guard and hiding as StartFunctionSyncWatch, without the timer check.
            if (_uiUnloaded) return;
            try { if (FuncLibDot != null) FuncLibDot.Visibility = System.Windows.Visibility.Collapsed; } catch { }
        }

        // ================= 情报功能 =================

        // 后台轮询情报 API：首拉 → 情报红点 + 强弹 + 必读公告
        private void StartNewsWatch()
        {
            // Returns if the repeating timer already runs, so a second call does not add a second
            // pair of timers.
            if (_uiUnloaded) return;
            if (_newsTimer != null && _newsTimer.IsEnabled) return;
            // One-shot timer: it stops itself on its first tick and calls PollNews once.
            _newsOnceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

            _newsOnceTimer.Tick += (s, e) => { _newsOnceTimer.Stop(); PollNews(); };
            _newsOnceTimer.Start();
            // The repeating timer calls PollNews every 3 seconds. Both timers can fire close
            // together, and the _newsPolling flag makes the later call return instead of
            // overlapping.
            _newsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _newsTimer.Tick += (s, e) => PollNews();
            _newsTimer.Start();
        }

        // 轮询情报：拉取后刷新红点，并按优先级弹出必读 / 强弹 / 提醒
        private void PollNews()
        {
            if (_uiUnloaded) return;
            // Only one poll round is in flight at a time. The flag is set here on the UI thread
            // and cleared only in the dispatcher continuation.
            if (_newsPolling) return;
            _newsPolling = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                // These service calls run on a thread-pool thread, in this order: Refresh first,
                // then the three id queries.
                int refreshed = NewsService.Refresh();
                int forceId = NewsService.NewForceId();  // 强弹
                int warnId = NewsService.NewWarnId();  // 运营提醒
                int mustId = NewsService.NewMustReadId();  // 必读公告弹窗
                // The result order is fixed: [0] refresh count, [1] force id, [2] warn id, [3]
                // must-read id. The continuation reads the slots by index.
                return new[] { refreshed, forceId, warnId, mustId };
            }).ContinueWith(t =>
            {
                // The continuation may run on any thread, so everything that touches UI elements
                // or the flag is posted to the control's Dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is cleared before the unload check, so polling is not left locked
                    // even when the result is discarded.
                    _newsPolling = false;
                    if (_uiUnloaded) return;
                    try
                    {
                        // If the worker task faulted, Result throws. The catch swallows it, and
                        // neither the dots nor any popup are updated for that round.
                        var r = t.Result;
                        UpdateNewsDots();
                        // At most one popup per round, in this priority: must-read (slot 3), then
                        // forced news (slot 1), then the warning toast (slot 2). For example,
                        // results {5, 12, 0, 7} open only must-read item 7.
                        if (r[3] > 0) ShowMustReadNews(r[3]); // 必读：自己的弹窗系统
                        else if (r[1] > 0) ShowForceNews(r[1]); // 强弹：打开情报窗口
                        else if (r[2] > 0) ShowWarnNews(r[2]);  // 运营提醒：橙色提醒弹窗
                    }
                    catch { }
                }));
            });
        }

        private void UpdateNewsDots()
        {
            try
            {
                // Unread news drives the info dot. Unread warnings only change the colour and the
                // tooltip wording.
                bool hasInfo = NewsService.Unread > 0;
                bool hasToast = NewsService.WarnUnread > 0;
                // The logo dot also lights for a pending update, but only until the updater has
                // started.
                bool showLogoDot = hasInfo || (_hasUpdate && !_updaterStarted);
                // Both dots share one brush: orange when any warning is unread, otherwise red.
                var dotBrush = new SolidColorBrush(hasToast
                    ? System.Windows.Media.Color.FromRgb(224, 138, 46)
                    : System.Windows.Media.Color.FromRgb(229, 83, 75));
                if (LogoDot != null)
                {
                    LogoDot.Fill = dotBrush;
                    LogoDot.Visibility = showLogoDot ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                if (InfoDot != null)
                {
                    InfoDot.Fill = dotBrush;
                    InfoDot.Visibility = hasInfo ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                // 关于按钮浮动提示显示提醒/情报/更新信息（无角标）。
                if (BtnLogo != null)
                {
                    string aboutTip = "关于 Start";
                    var parts = new List<string>();
                    // Warning counts appear only alongside news. For example, Unread 3 and
                    // WarnUnread 1 produce "1 条提醒，3 条新情报". With Unread 0 no news part is added,
                    // even if warnings exist.
                    if (hasInfo) parts.Add(hasToast
                        ? NewsService.WarnUnread + " 条提醒，" + NewsService.Unread + " 条新情报"
                        : NewsService.Unread + " 条新情报");
                    // Unlike the dot, the tooltip mentions an update whenever _hasUpdate is set,
                    // whether or not the updater has started.
                    if (_hasUpdate) parts.Add("有新版本可更新");
                    if (parts.Count > 0) aboutTip = "关于 Start（" + string.Join("，", parts) + "）";
                    BtnLogo.ToolTip = aboutTip;
                }
            }
            catch { }
        }

        // 运营提醒 → 独立橙色提醒弹窗，点击后打开情报窗口。
        private void ShowWarnNews(int warnId)
        {
            try
            {
                var item = NewsService.Item(warnId);
                // When the item cannot be found, nothing is marked and no toast is shown.
                if (item == null) return;
                // The warning is marked shown before the toast opens. Clicking the toast opens the
                // shared news window with the chat collapsed.
                NewsService.MarkWarnShown(warnId);
                WarnToastWindow.ShowToast(item, () => OpenNewsWindow(true));
            }
            catch (Exception ex) { CuiLog("提醒情报异常: " + ex.Message.Split('\n')[0]); }
        }

        // 情报窗口（单例，非模态）：隐藏对话优先显示资讯/公告，其他情形显示对话。
        private void OpenNewsWindow() { OpenNewsWindow(false); }
        private void OpenNewsWindow(bool hideChat)
        {
            try
            {
                // If the window is already open it is reused. Chat is only ever collapsed on
                // reuse, never expanded, and Show plus Activate bring it forward.
                if (_newsWindow != null)
                {
                    if (hideChat) _newsWindow.SetChatCollapsed(true);
                    _newsWindow.Show();
                    _newsWindow.Activate();
                    return;
                }
                var win = new NewsWindow(hideChat);   // 普通窗口，从不内嵌
                _newsWindow = win;
                // The Closed handler clears the field only if it still points at this window, so a
                // later instance is not cleared by an earlier one closing.
                win.Closed += (s, e) => { if (_newsWindow == win) _newsWindow = null; };
                win.Show();
                win.Activate();
            }
            catch (Exception ex) { CuiLog("情报窗口打开异常: " + ex.Message.Split('\n')[0]); }
        }

        // 强弹情报：标记已弹并打开情报窗口（隐藏对话）。
        private void ShowForceNews(int forceId)
        {
            try
            {
                // Marked shown before the window opens. If marking throws, the window is not
                // opened and the error is logged.
                NewsService.MarkForceShown(forceId);
                OpenNewsWindow(true);
            }
            catch (Exception ex) { CuiLog("强弹情报异常: " + ex.Message.Split('\n')[0]); }
        }

        // 必读公告弹窗：单例，置顶显示且不抢焦点。
        private void ShowMustReadNews(int newsId)
        {
            try
            {
                // Only one must-read popup at a time. A new id that arrives while one is open is
                // ignored for that round.
                if (_mustReadWindow != null) return;
                // Nothing opens for an id the service cannot resolve.
                if (NewsService.Item(newsId) == null) return;
                // The window is topmost but not activated, so it appears above other windows
                // without taking keyboard focus from the user's work.
                var win = new MustReadWindow(newsId) { ShowActivated = false, Topmost = true };
                // Same identity check as the news window, so only this instance's own close clears
                // _mustReadWindow.
                win.Closed += (s, e) => { if (_mustReadWindow == win) _mustReadWindow = null; };
                _mustReadWindow = win;
                win.Show();
            }
            catch (Exception ex) { CuiLog("必读公告弹窗异常: " + ex.Message.Split('\n')[0]); }
        }

        /// <summary>手动刷新云端连接会话，完成后更新授权提示。</summary>
        private void RefreshSession_Click(object sender, RoutedEventArgs e)
        {
            LogoPopup.IsOpen = false;
            // Without a token there is nothing to refresh; the user only gets a login hint.
            if (!CloudSession.HasToken()) { ShowToast("请先登录"); return; }
            ShowToast("正在刷新连接…");
            System.Threading.Tasks.Task.Run(() =>
            {
                bool ok = false; string err = null;
                // ForceRefresh and LastError are read on a worker thread. An exception becomes the
                // error text, and ok stays false.
                try { ok = CloudSession.ForceRefresh(3500); err = CloudSession.LastError; }
                catch (Exception ex) { err = ex.Message; }
                // The result toast and tooltip update are posted back to the UI thread. A null
                // error falls back to the generic unknown-error text.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowToast(ok ? "连接已刷新" : "刷新失败：" + (err ?? "未知错误"));
                    UpdateLicenseTooltip();
                }));
            });
        }

        private void Diagnostics_Click(object sender, RoutedEventArgs e)
        {
            LogoPopup.IsOpen = false;
            try
            {
                // A null or empty path from the export means failure; the user sees a retry toast
                // and nothing else happens.
                string path = AppGuard.ExportDiagnostics("用户从关于菜单主动导出");
                if (string.IsNullOrEmpty(path))
                {
                    ShowToast("诊断导出失败，请稍后重试");
                    return;
                }
                // Copying to the clipboard and opening Explorer are each best-effort in their own
                // try, so one failing does not stop the other or the confirmation box.
                try { Clipboard.SetText(path); } catch { }
                // explorer.exe with /select opens the containing folder with the exported file
                // highlighted. The path is quoted so spaces survive.
                try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + path + "\"", UseShellExecute = true }); } catch { }
                MessageBox.Show(
                    "诊断包已生成：\n" + path + "\n\n路径已复制，可直接发给 Start 支持。\n诊断包包含本地日志、最近崩溃现场、故障模块归因和操作轨迹，不会自动上传。",
                    "Start 诊断", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Reporting is itself guarded, so a failing report still lets the error toast
                // appear.
                try { AppGuard.Report("Diagnostics_Click", ex); } catch { }
                ShowToast("诊断导出失败：" + ex.Message);
            }
        }

        // ================= 签到 =================
        private void SignIn_Click(object sender, RoutedEventArgs e)
        {
            LogoPopup.IsOpen = false;
            try { SignInToday(); }
            catch (Exception ex) { CuiLog("签到异常: " + ex.Message.Split('\n')[0]); }
        }

        private void SignInToday()
        {
            // Sign-in history is a comma-separated list of dates under the "days" key. Tokens that
            // fail to parse are skipped, and because only parsed dates are written back, they
            // disappear on the next save.
            var s = PanelSettingsStore.Load("签到");
            // 本地记录的已签到日期（yyyy-MM-dd，逗号串）
            var dates = new List<DateTime>();
            if (s.TryGetValue("days", out var raw))
            {
                foreach (var tok in raw.Split(','))
                    if (DateTime.TryParse(tok.Trim(), out var dt)) dates.Add(dt.Date);
            }
            DateTime today = DateTime.Today;
            // A second sign-in on the same day changes nothing stored; only the message differs.
            bool already = dates.Contains(today);
            if (!already)
            {
                dates.Add(today);
                // Dates are saved sorted ascending as yyyy-MM-dd, with today appended.
                PanelSettingsStore.Save("签到",
                    new Dictionary<string, string>
                    {
                        { "days", string.Join(",", dates.OrderBy(d => d)
                            .Select(d => d.ToString("yyyy-MM-dd"))) }
                    });
            }

            // 连续签到：从今天往前连续计数
            int streak = 0;
            DateTime cursor = today;
            // A HashSet collapses duplicate dates. The streak counts back from today and stops at
            // the first missing day: for example, today, yesterday and three days ago give a
            // streak of 2.
            var set = new HashSet<DateTime>(dates);
            while (set.Contains(cursor))
            {
                streak++;
                cursor = cursor.AddDays(-1);
            }

            string msg = (already ? "今天已签到过。" : "签到成功！") +
                "\n连续签到：" + streak + " 天";
            MessageBox.Show(msg, "签到", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ================= 外部接口 =================

        /// <summary>
        /// 供 ContextMenuWindow（右键菜单）回调：把一个已在功能库注册过的
        /// 功能标签追加到主菜单的指定分类（按标题匹配，如「加工」「帮助」）。
        /// 返回是否成功；若该分类不存在或未注册，则返回 false。
        /// 内部复用 BuildCategories 重建菜单（与「添加工具」保存后一致）。
        /// </summary>
        public bool AddToMenuExternal(string catTitle, string tag)
        {
            try
            {
                // The tag must exist in the catalog and the category title must match exactly;
                // otherwise false is returned and nothing is saved.
                var def = FunctionCatalog.Find(tag);
                if (def == null) return false;   // 未注册则拒绝

                var target = FunctionCatalog.Categories
                    .FirstOrDefault(c => c.Title == catTitle);
                if (target == null) return false;

                bool dirty = false;

                // —— ① 先从所有「非目标」分类移除同名 tag。——
                // 一个模块只能有一个归属（用户反馈）：自定义优先，
                // 原有分类里若已带这个 tag，要抠出来放到自定义，避免重复。
                // ①-a 依赖禁用列表（菜单栏删除）：原有分类里带这个 tag 且未被删过 → 禁用。
                // ①-b 自定义归属（菜单栏自定义）：已被挪到其它自定义分类 → 从原自定义分类移除。
                var delCfg = PanelSettingsStore.Load("菜单栏删除");
                // Step one enforces a single home for the tag. In every other category, a native
                // copy that is not yet in that category's deletion list gets added to it, and a
                // copy in that category's custom list is removed.
                var custCfg = PanelSettingsStore.Load("菜单栏自定义");
                foreach (var c in FunctionCatalog.Categories)
                {
                    if (c.Title == catTitle) continue;
                    string delRaw = delCfg.TryGetValue(c.Title, out var dr) ? dr : "";
                    // Tokens are matched whole after splitting on commas, so a tag is not found
                    // inside a longer tag.
                    if (c.Items.Any(f => f.Tag == tag)
                        && !delRaw.Split(',').Contains(tag))
                    {
                        // 还在原默认分类里 → 把原分类删掉它（禁用）
                        var dl = new List<string>(delRaw.Split(',')
                            .Where(t => !string.IsNullOrEmpty(t)));
                        if (!dl.Contains(tag)) dl.Add(tag);
                        delCfg[c.Title] = string.Join(",", dl);
                        dirty = true;
                    }
                    string custRaw = custCfg.TryGetValue(c.Title, out var cr) ? cr : "";
                    if (custRaw.Split(',').Contains(tag))
                    {
                        var lst = new List<string>(
                            custRaw.Split(',').Where(t => !string.IsNullOrEmpty(t) && t != tag));
                        // An emptied custom list is removed entirely rather than saved as an empty
                        // string.
                        if (lst.Count == 0) custCfg.Remove(c.Title);
                        else custCfg[c.Title] = string.Join(",", lst);
                        dirty = true;
                    }
                }
                // Both groups are saved only when something changed. They are saved before step
                // two reloads them, so the reloads see these edits.
                if (dirty)
                {
                    PanelSettingsStore.Save("菜单栏自定义", custCfg);
                    PanelSettingsStore.Save("菜单栏删除", delCfg);
                }

                // —— ② 移到目标自定义分类（去重）。——
                // 先撤销它在「默认分类」里的禁用标记（恢复原分类显示），
                // 再写入目标自定义列表。
                if (target.Items.Any(f => f.Tag == tag))
                {
                    var del = PanelSettingsStore.Load("菜单栏删除");
                    if (del.ContainsKey(catTitle))
                    {
                        var dl = new List<string>(del[catTitle].Split(',')
                            .Where(t => !string.IsNullOrEmpty(t) && t != tag));
                        // An emptied deletion list is removed rather than kept as an empty string.
                        if (dl.Count == 0) del.Remove(catTitle);
                        else del[catTitle] = string.Join(",", dl);
                        PanelSettingsStore.Save("菜单栏删除", del);
                        // 撤销禁用后立即重建菜单，否则界面要等下一轮重建才刷新。
                        BuildCategories();
                    }
                    // The menu is rebuilt only when the target had a deletion entry. With no
                    // entry, the method returns true without rebuilding.
                    return true;   // 已在目标分类（原生），仅撤销了禁用
                }
                {
                    // Otherwise the tag is appended once to the target's custom list, keeping
                    // existing order.
                    var cfg = PanelSettingsStore.Load("菜单栏自定义");
                    var lst = new List<string>(((cfg.TryGetValue(catTitle, out var raw) ? raw : "")
                        .Split(',').Where(t => !string.IsNullOrEmpty(t))));
                    if (!lst.Contains(tag)) lst.Add(tag);
                    cfg[catTitle] = string.Join(",", lst);
                    PanelSettingsStore.Save("菜单栏自定义", cfg);
                    // 清掉它的禁用标记（防止这次操作绕过「添加工具」导致重复）
                    var del = PanelSettingsStore.Load("菜单栏删除");
                    // The tag is also removed from the target's deletion list, so it is not hidden
                    // in the category it was just added to.
                    if (del.ContainsKey(catTitle))
                    {
                        var dl = new List<string>(del[catTitle].Split(',')
                            .Where(t => !string.IsNullOrEmpty(t) && t != tag));
                        if (dl.Count == 0) del.Remove(catTitle);
                        else del[catTitle] = string.Join(",", dl);
                        PanelSettingsStore.Save("菜单栏删除", del);
                    }
                }

                // 让菜单立即生效
                BuildCategories();
                return true;
            }
            catch (Exception ex)
            {
                CuiLog("添加到菜单异常: " + ex.Message.Split('\n')[0]);
                return false;
            }
        }

        /// <summary>
        /// 供右键菜单回调：从主菜单把指定 tag「移除」（菜单栏删除）。
        /// 原生分类项 → 写入 菜单栏删除 禁用；自定义分类项 → 从 菜单栏自定义 抠出。
        /// 功能库里仍保留该模块，需要时可从功能库再「加入菜单栏」。
        /// </summary>
        public bool RemoveFromMenuExternal(string catTitle, string tag)
        {
            try
            {
                // Same validation as AddToMenuExternal: an unknown tag or category returns false
                // before any settings are touched.
                if (FunctionCatalog.Find(tag) == null) return false;
                var target = FunctionCatalog.Categories.FirstOrDefault(c => c.Title == catTitle);
                if (target == null) return false;

                // Native items cannot be removed from the catalog, so they are hidden through the
                // deletion list. Custom items are simply dropped from the custom list.
                bool isNative = target.Items.Any(f => f.Tag == tag);
                if (isNative)
                {
                    var del = PanelSettingsStore.Load("菜单栏删除");
                    var lst = new List<string>(((del.TryGetValue(catTitle, out var raw) ? raw : "")
                        .Split(',').Where(t => !string.IsNullOrEmpty(t))));
                    // Adding is deduplicated, so removing the same native item twice leaves one
                    // entry.
                    if (!lst.Contains(tag)) lst.Add(tag);
                    del[catTitle] = string.Join(",", lst);
                    PanelSettingsStore.Save("菜单栏删除", del);
                }
                else
                {
                    var cfg = PanelSettingsStore.Load("菜单栏自定义");
                    var lst = new List<string>(((cfg.TryGetValue(catTitle, out var raw) ? raw : "")
                        .Split(',').Where(t => !string.IsNullOrEmpty(t))));
                    // A tag that is not in the custom list causes no write, but the menu is still
                    // rebuilt and true is returned.
                    if (lst.Contains(tag))
                    {
                        lst.Remove(tag);
                        if (lst.Count == 0) cfg.Remove(catTitle);
                        else cfg[catTitle] = string.Join(",", lst);
                        PanelSettingsStore.Save("菜单栏自定义", cfg);
                    }
                }
                BuildCategories();
                return true;
            }
            catch (Exception ex)
            {
                CuiLog("移除菜单异常: " + ex.Message.Split('\n')[0]);
                return false;
            }
        }

        // ================= 修复工具条 =================

        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            LogoPopup.IsOpen = false;
            // The theme-toggle button performs the full toolbar repair, not a theme switch on its
            // own.
            RepairBar();
        }

        /// <summary>
        /// 修复工具条：刷新主题、重建快捷按钮并重绘；
        /// 仅在 CanFlipSafely 确认独占时重载主条与加号条，最后通知 RequestRepair 订阅方。
        /// </summary>
        private void RepairBar()
        {
            try
            {
                CuiLog("修复按钮：强制刷新工具条");
                // Order matters: the theme is applied first, so the rebuilt quick buttons and the
                // redraw pick up current resources.
                ApplyTheme();  // 同步主题刷新
                // 重建快捷/菜单 UI 树（UI 层重建，不缓存 COM/CUI 对象）。
                RebuildQuickBarButtons();
                ForceRedraw();
                // 主条翻转受 CanFlipSafely 把关：未确认独占时跳过，避免崩溃。
                if (CanFlipSafely())
                {
                    ReloadBar();
                    ReloadAddBar();
                }
                else
                {
                    CuiLog("修复按钮：未确认独占（共用行/瞬态），跳过主条翻转防崩溃（原地重建+ForceRedraw 已生效）");
                }
                // Subscribers are notified on both paths. Their exceptions are swallowed so they
                // cannot turn a completed repair into the logged error.
                try { RequestRepair?.Invoke(); } catch { }
            }
            catch (Exception ex)
            {
                CuiLog("修复异常: " + ex.Message.Split('\n')[0]);
            }
        }

        /// <summary>
        /// 账号区：显示「当前账号：昵称」或「未登录点击授权」链接。
        /// 授权入口按钮仍在菜单下方。
        /// </summary>
        private void UpdateAccountLine()
        {
            // TxtAccount is a named element and may not exist yet, so this returns silently.
            if (TxtAccount == null) return;
            try
            {
                if (LicenseGate.IsAllowed())
                {
                    // The display name falls back from nickname to phone, and then to a plain
                    // logged-in label when both are blank.
                    string name = CloudSession.Nickname;
                    if (string.IsNullOrWhiteSpace(name)) name = CloudSession.Phone;
                    TxtAccount.Text = "当前账号：" + (string.IsNullOrWhiteSpace(name) ? "已登录" : name.Trim());
                    TxtAccount.Cursor = System.Windows.Input.Cursors.Arrow;
                    TxtAccount.TextDecorations = null;
                    TxtAccount.FontWeight = System.Windows.FontWeights.Normal;
                    // SetResourceReference keeps the foreground tied to the theme key, so a later
                    // theme change recolours the text without calling this again.
                    TxtAccount.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                        "MenuText");
                    TxtAccount.ToolTip = "点击下方授权按钮可切换账号";
                }
                else
                {
                    // When logged out, the line is styled as a link (hand cursor, underline,
                    // accent colour). AccountLine_Click is what acts on it.
                    TxtAccount.Text = "未登录点击授权";
                    TxtAccount.Cursor = System.Windows.Input.Cursors.Hand;
                    TxtAccount.TextDecorations = System.Windows.TextDecorations.Underline;
                    TxtAccount.FontWeight = System.Windows.FontWeights.SemiBold;
                    TxtAccount.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                        "MenuAccent");
                    TxtAccount.ToolTip = "点击登录或授权";
                }
            }
            catch { }
        }

        private void AccountLine_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Clicks do nothing when already licensed, so only the logged-out link opens the
                // login dialog.
                if (LicenseGate.IsAllowed()) return;
                var win = new LoginWindow();
                if (win.ShowDialog() == true) ShowToast("登录成功");
                // The tooltip and account line are refreshed whatever the dialog returns, so a
                // cancelled login still shows the current state.
                UpdateLicenseTooltip();
            }
            catch { }
        }

        /// <summary>
        /// 「评估授权」按钮：复制本机指纹并打开登录窗口；已授权时先提示当前状态，确认后可切换账号。
        /// </summary>
        private void BtnLicense_Click(object sender, RoutedEventArgs e)
        {
            string mc = "";
            // The machine code is copied before any prompt. If the code is empty or the
            // fingerprint call throws, mc stays empty and the clipboard is untouched.
            try { mc = MachineFingerprint.Get().MachineCode; if (!string.IsNullOrEmpty(mc)) Clipboard.SetText(mc); }
            catch { }
            if (LicenseGate.IsAllowed())
            {
                // The "copied" note appears only when a code was obtained.
                string msg = "当前状态：" + LicenseGate.StatusText()
                             + "\n\n本机指纹：\n" + mc + (string.IsNullOrEmpty(mc) ? "" : "（已复制到剪贴板）")
                             + "\n\n如需切换账号，点「确定」重新登录。";
                // When already licensed, the user must confirm with OK to switch accounts; Cancel
                // leaves everything unchanged.
                if (MessageBox.Show(msg, "授权", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
            }
            // When unlicensed, the login dialog opens directly with no prompt.
            var login = new LoginWindow();
            if (login.ShowDialog() == true) ShowToast("登录成功");
            UpdateLicenseTooltip();
        }

        private void UpdateLicenseTooltip()
        {
            // Refreshes the license tooltip and then the account line, so callers need only this
            // one method to update both places.
            if (BtnLicense != null)
                BtnLicense.ToolTip = LicenseGate.StatusText();
            UpdateAccountLine();
        }

    }
}
