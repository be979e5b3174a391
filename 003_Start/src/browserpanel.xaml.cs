/*
 * Hosts a multi-tab WebView2 browser inside a WPF UserControl, with an address bar, history,
 * favourites, a download indicator and overlay menus. Loaded builds the theme and calls
 * EnsureBrowser, which awaits one process-wide CoreWebView2Environment and then creates the first
 * tab. Each tab gets its own WebView2 in ViewHost and a header in TabStrip, and HookCore routes
 * each core's events back into the panel; toolbar state changes only for the active tab. History
 * and favourites are read once from tab-separated files in the plugin data directory, and are
 * appended to or rewritten on change. Unloaded arms a 450 ms timer instead of tearing down, and a
 * following Loaded cancels it, so only a lasting removal reaches CleanupBrowser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Corel.Interop.VGCore;
using Application = Corel.Interop.VGCore.Application;
using Color = System.Windows.Media.Color;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Start
{
    /// <summary>
    /// 浏览器标签页面板。
    /// 图标工具、地址输入、标签栏与网页共用一条浅灰背景，网页正文在下方占满剩余空间。
    /// </summary>
    public partial class BrowserPanel : UserControl
    {
        /// <summary>
        /// Start page for the first tab, for new tabs, for the Home button and for the tab
        /// recreated when the last one closes. OpenExternal also falls back to it when the address
        /// normalizes to null.
        /// </summary>
        private const string HomeUrl = "https://www.baidu.com/";
        // 缩放档位（与常见浏览器一致）
        private static readonly double[] ZoomSteps = { 0.75, 0.90, 1.0, 1.10, 1.25, 1.50, 1.75, 2.0 };

        /// <summary>
        /// Filled by an as-cast of the constructor argument, so it is null when the caller passes
        /// anything other than an Application; in the shown code it is only handed to ThemeManager.
        /// </summary>
        private readonly Application _app;
        /// <summary>
        /// Set to null by CleanupBrowser after disposal and recreated by EnsureTheme on the next
        /// Loaded.
        /// </summary>
        private ThemeManager _theme;
        /// <summary>
        /// Keeps CleanupBrowser from disposing the same manager twice; EnsureTheme resets it
        /// whenever it builds a new manager.
        /// </summary>
        private bool _themeDisposed;

        // 卸载后延迟释放
        private DispatcherTimer _cleanupTimer;
        /// <summary>
        /// Set when CleanupBrowser starts. While set, EnsureBrowser and ScheduleCleanup return at
        /// once, until the next Loaded clears it.
        /// </summary>
        private bool _closing;

        // 多标签
        private readonly List<TabInfo> _tabs = new List<TabInfo>();
        /// <summary>
        /// The tab whose view is visible and whose core drives the toolbar. Event handlers compare
        /// against it by reference, so background tabs do not touch the shared buttons, address box
        /// or progress bar.
        /// </summary>
        private TabInfo _active;

        // 下载
        private readonly List<DownloadTrack> _downloads = new List<DownloadTrack>();
        /// <summary>
        /// Created on the first download and reused. It polls every 700 ms and stops itself once
        /// nothing measurable is in progress.
        /// </summary>
        private DispatcherTimer _dlTimer;
        /// <summary>
        /// Target that BtnDown_Click reveals in Explorer. DownloadStarting sets it, and polling
        /// overwrites it with the path of any finished or interrupted download.
        /// </summary>
        private string _lastDownloadPath;

        // 内核环境（进程内共享）
        private static Task<CoreWebView2Environment> _envTask;

        // 顶部加载进度条
        private DispatcherTimer _progTimer;
        /// <summary>
        /// Simulated load progress in percent, from 0 to 100.
        /// </summary>
        private double _prog;
        /// <summary>
        /// Tells BtnReload_Click whether to stop the load or reload the page. Set by
        /// NavigationStarting on the active tab and cleared on completion, on stop and on every tab
        /// switch.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Makes ticks that are still queued after FinishProgress leave the bar untouched.
        /// </summary>
        private bool _progDone;

        // 短暂提示
        private DispatcherTimer _toastTimer;

        /// <summary>
        /// Fallback address when no core is ready. The star, the copy row, the external-open
        /// actions and the favourite button use it. It is updated on navigation completion, on tab
        /// selection and when Enter is pressed in the address box.
        /// </summary>
        private string _lastUrl = HomeUrl;
        /// <summary>
        /// Always one of the ZoomSteps values. CycleZoom applies a change only to the active view,
        /// and InitTabCore gives it to each newly created tab, so tabs already open keep their
        /// earlier factor.
        /// </summary>
        private double _zoom = 1.0;

        // 最近浏览记录（持久化到 %LOCALAPPDATA%\CDRPlugin\WebView2\browser_history.tsv）
        private readonly List<HistoryEntry> _history = new List<HistoryEntry>();

        // 收藏夹（轻量「收藏这些页面的网址」功能，而非 Chromium 书签）
        private readonly List<FavEntry> _favs = new List<FavEntry>();

        public BrowserPanel(object app)
        {
            // If the XAML fails to load, the message is shown and the constructor returns before
            // _app is set or any Loaded or Unloaded handler is attached, so the control stays an
            // inert shell.
            try { InitializeComponent(); }
            catch (Exception ex)
            {
                MessageBox.Show("浏览器面板加载失败：\n" + ex.Message, "浏览器");
                return;
            }

            _app = app as Application;
            EnsureTheme();
            // History and favourites are read once per instance rather than on every Loaded, so
            // the in-memory lists survive an unload/reload cycle of the same control.
            LoadHistory();
            LoadFavs();

            Loaded += (s, e) =>
            {
                // 外层切换页面时可能先 Unloaded 再 Loaded（WinForms + WPF 混宿主常见）；
                // 必须撤销待判定的「已卸载」定时任务，否则会误清除并销毁 WebView2（表现为假性「白屏」重置）。
                CancelCleanup();
                // A completed cleanup left _closing set and _initStarted cleared. Resetting
                // _closing here lets EnsureBrowser build a fresh first tab.
                _closing = false;
                // Recreates the ThemeManager if cleanup disposed it; ApplyTheme then refills the
                // brush resources from it.
                EnsureTheme();
                ApplyTheme();
                UpdateStar();
                BrLog("面板 Loaded，开始初始化");
                EnsureBrowser();
            };
            Unloaded += (s, e) =>
            {
                // 立即清理 WebView2 会导致浏览器灰色 HwndHost 闪屏。
                // Unloaded 后可能只是外层容器重建，过几百毫秒没有恢复再真正释放。
                ScheduleCleanup();
            };
        }

        // 主题资源随会话释放（ThemeManager.Dispose）；Dock 里留着同一 UserControl 实例时必须重建 _theme。
        private void EnsureTheme()
        {
            // The null check makes repeated calls cheap. The constructor and every Loaded call
            // this, but a new manager is only built after CleanupBrowser has nulled the old one.
            if (_theme != null) return;
            _themeDisposed = false;
            _theme = new ThemeManager(_app);
            // Dispatcher.Invoke runs ApplyTheme on the control's own thread, whichever thread
            // raises ThemeChanged. Exceptions from the invoke are dropped.
            _theme.ThemeChanged += () =>
            {
                try { Dispatcher.Invoke(ApplyTheme); } catch { }
            };
        }

        // ================================================================
        //  主题：控件收在一条浅灰（或深色）背景里，网页本身保持白色
        // ================================================================
        private void ApplyTheme()
        {
            try
            {
                // Every key written below is a dynamic resource that headers, rows and icons built
                // in code bind through SetResourceReference. Replacing a brush restyles existing
                // elements without rebuilding them.
                if (_theme == null) return;
                var r = Resources;
                bool dark = _theme.IsDark;
                // The panel background follows the host's menu brush, while the other keys use a
                // fixed dark/light pair picked by IsDark.
                r["PnlBg"] = _theme.MenuBgBrush;
                SetColor(r, "PnlText", dark ? "#E8E8E8" : "#1F1F1F");
                SetColor(r, "PnlSubText", dark ? "#9A9A9A" : "#6E6E6E");
                SetColor(r, "PnlInputBg", dark ? "#202022" : "#FFFFFF");
                SetColor(r, "PnlBorder", dark ? "#454547" : "#D0D0D4");
                SetColor(r, "PnlBtnBg", dark ? "#38383A" : "#ECECEE");
                SetColor(r, "PnlHover", dark ? "#4A4A4C" : "#DCDCE0");
                SetColor(r, "PnlActive", dark ? "#0F5F9E" : "#CFE4FB");
                SetColor(r, "PnlAccent", dark ? "#4EA1FF" : "#0B63CE");
                SetColor(r, "PnlCardBg", dark ? "#323234" : "#F6F6F8");
                Background = _theme.MenuBgBrush;
            }
            catch { }
        }

        private void SetColor(ResourceDictionary r, string key, string hex)
        {
            // The hex literal is parsed into a Color and wrapped in a new brush. A parse failure
            // leaves the previous brush for that key in place.
            try { r[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { }
        }

        // 数据目录：%LOCALAPPDATA%\CDRPlugin\WebView2。
        // 放在插件自己的数据目录下，与宿主程序自带的 WebView2 缓存隔离开。
        private static string DataDir()
        {
            // The path is recomputed on each call.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dir = Path.Combine(root, "CDRPlugin", "WebView2");
            // CreateDirectory does nothing when the folder already exists. Errors are ignored, so
            // callers get the path even if it could not be created.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        // ================================================================
        //  WebView2 初始化
        // ================================================================

        // 进程里还没有 WebView2Loader.dll 时，按本程序集所在目录的完整路径预先加载
        private static void PreloadLoader()
        {
            try
            {
                // GetModuleHandle returns zero only when no module of that name is in the process.
                // If one is already loaded, the preload is skipped.
                if (NativeMethods.GetModuleHandle("WebView2Loader.dll") != IntPtr.Zero) return;
                // Uses the directory of the assembly that contains BrowserPanel. An empty location
                // ends the preload without doing anything.
                string prpDir = Path.GetDirectoryName(typeof(BrowserPanel).Assembly.Location);
                if (string.IsNullOrEmpty(prpDir)) return;
                string path = Path.Combine(prpDir, "WebView2Loader.dll");
                // The library is loaded only when the file sits next to the assembly. The returned
                // handle is neither checked nor kept.
                if (File.Exists(path)) NativeMethods.LoadLibrary(path);
            }
            catch { }
        }

        // 自行指定 userDataFolder，避免回退到 EXE 目录（Program Files 下无写权限会导致内核初始化失败）
        private static Task<CoreWebView2Environment> GetEnvAsync()
        {
            // _envTask is static, so every panel in the process shares one environment and one
            // user data folder. The first caller starts CreateAsync and later callers await the
            // same task, even a faulted one, until BtnStart_Click clears it.
            if (_envTask == null)
            {
                PreloadLoader();
                // A null browser folder selects the installed runtime, the user data folder comes
                // from DataDir, and null options means defaults.
                _envTask = CoreWebView2Environment.CreateAsync(null, DataDir(), null);
            }
            return _envTask;
        }

        /// <summary>
        /// Set at the top of EnsureBrowser before any await, so a second call that arrives while
        /// the environment is still being created also returns.
        /// </summary>
        private bool _initStarted;

        /// <summary>
        /// Declared async void because Loaded and BtnStart_Click call it fire-and-forget. Every
        /// failure of the environment step is caught inside and turned into the fallback panel.
        /// </summary>
        private async void EnsureBrowser()
        {
            if (_closing) return;
            // Stops repeated Loaded events from creating another first tab. BtnStart and
            // CleanupBrowser reset it.
            if (_initStarted) return;
            _initStarted = true;

            // 先把环境和第一个标签建好；失败时显示提示并允许重试
            try
            {
                BrLog("步骤1 请求内核环境");
                var env = await GetEnvAsync();
                // The await can finish after an Unloaded cleanup has begun. Returning here keeps a
                // tab from being added to a panel that is closing.
                if (_closing) return;
                BrLog("步骤2 内核环境就绪 " + env.BrowserVersionString);
                // Hides the fallback left over from an earlier failed attempt before the first tab
                // appears.
                FallbackPanel.Visibility = Visibility.Collapsed;
                CreateTab(HomeUrl, true);
                BrLog("步骤3 已创建首个标签");
            }
            catch (Exception ex)
            {
                // Only the exception type and the first line of its message are logged, here and
                // in the other failure logs.
                BrLog("初始化失败 " + ex.GetType().Name + " " + (ex.Message ?? "").Split(new[] { '\n' })[0]);
                // Re-enabling BtnStart allows another attempt; BtnStart_Click disables it again
                // while the retry runs.
                try { BtnStart.IsEnabled = true; } catch { }
                ShowFallback(ex);
            }
        }

        // 内核不可用时显示原因，并保留重试与系统 Edge 的出口
        private void ShowFallback(Exception ex)
        {
            try
            {
                FallbackPanel.Visibility = Visibility.Visible;
                TipText.Text = "浏览器内核未就绪";
                // The detail line uses the same type-plus-first-line form as the log.
                TipSub.Text = "未安装 Edge WebView2 运行时，或初始化失败。\n"
                    + ex.GetType().Name + "：" + (ex.Message ?? "").Split(new[] { '\n' })[0];
            }
            catch { }
        }

        // ================================================================
        //  标签页
        // ================================================================

        private Border CreateTabHeader(TabInfo tab)
        {
            var border = new Border
            {
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 3, 0),
                Padding = new Thickness(8, 2, 3, 2),
            };
            // Brushes are bound by resource key rather than assigned. That way ApplyTheme's
            // replacements and SelectTab's swap between PnlActive and PnlBtnBg reach existing
            // headers.
            border.SetResourceReference(Border.BorderBrushProperty, "PnlBorder");
            border.SetResourceReference(Border.BackgroundProperty, "PnlBtnBg");
            border.BorderThickness = new Thickness(1);
            border.CornerRadius = new CornerRadius(5);

            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var tb = new TextBlock
            {
                Text = "新标签页",
                FontSize = 11,
                MaxWidth = 130,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "PnlText");

            var close = new Button
            {
                Content = "\uE8BB",
                ToolTip = "关闭此标签",
            };
            close.SetResourceReference(FrameworkElement.StyleProperty, "TabCloseBtn");
            // The lambda captures this tab object, so the button closes its own tab whatever index
            // the tab has by then.
            close.Click += (s, e) => CloseTab(tab);

            sp.Children.Add(tb);
            sp.Children.Add(close);
            border.Child = sp;

            // 关闭按钮自己处理按下事件，不会冒泡到这里
            border.MouseLeftButtonDown += (s, e) =>
            {
                // Clicking anywhere on the header other than the close button selects the tab;
                // marking the event handled stops it bubbling further.
                SelectTab(tab);
                e.Handled = true;
            };

            // The label is stored so DocumentTitleChanged and SelectTab can rewrite it later.
            tab.TitleText = tb;
            return border;
        }

        // 等控件进入可视树（让 WebView2 用真实宽高初始化），避免首次创建时 HWND 尺寸不对导致白屏
        private static Task WaitLoaded(FrameworkElement el)
        {
            // An element that is already loaded yields a completed task at once.
            if (el.IsLoaded) return Task.FromResult(true);
            var tcs = new TaskCompletionSource<bool>();
            RoutedEventHandler h = null;
            // The handler removes itself on the first Loaded, so it completes the task once. If
            // the element never loads, the returned task stays pending.
            h = (s, e) => { el.Loaded -= h; tcs.TrySetResult(true); };
            el.Loaded += h;
            return tcs.Task;
        }

        // 新建标签/对话框都走这里：外层可能在任意线程调它，必须先投递到 UI 线程
        private void CreateTab(string url, bool select)
        {
            try
            {
                // CheckAccess is false when the caller is on another thread. The call is reposted
                // to the dispatcher with the same arguments and takes the other branch when it
                // runs.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => CreateTab(url, select)));
                    return;
                }
            }
            catch { return; }
            // The task is discarded rather than awaited because CreateTabAsync logs and handles
            // its own failures.
            _ = CreateTabAsync(url, select);
        }

        private async Task CreateTabAsync(string url, bool select)
        {
            WebView2 wv = null;
            TabInfo tab = null;
            try
            {
                // A new view starts collapsed so a tab opened in the background never shows;
                // SelectTab makes the chosen one visible.
                wv = new WebView2
                {
                    Margin = new Thickness(0),
                    Visibility = Visibility.Collapsed,
                };
                // View, header and list entry are added before the core exists, so the tab appears
                // in the strip while it initializes. ActiveCore returns null for it until
                // EnsureCoreWebView2Async finishes.
                ViewHost.Children.Add(wv);
                tab = new TabInfo { View = wv };
                tab.Header = CreateTabHeader(tab);
                TabStrip.Children.Add(tab.Header);
                _tabs.Add(tab);
            }
            catch (Exception e)
            {
                // Failing at this point leaves nothing to roll back unless some steps succeeded;
                // the method just logs and returns.
                BrLog("创建标签(控件)失败 " + e.GetType().Name + " " + (e.Message ?? "").Split(new[] { '\n' })[0]);
                return;
            }

            try
            {
                await WaitLoaded(wv);

                // GetEnvAsync hands back the shared cached task, so after the first tab this await
                // completes immediately.
                var env = await GetEnvAsync();
                // If the continuation is not on the UI thread, InitTabCore is run through
                // BeginInvoke and its outcome is passed back through tcs. An exception inside
                // becomes a false result instead of reaching the catch below.
                if (!Dispatcher.CheckAccess())
                {
                    var tcs = new TaskCompletionSource<bool>();
                    Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        try
                        {
                            await InitTabCore(tab, wv, env, url, select);
                            tcs.TrySetResult(true);
                        }
                        catch { tcs.TrySetResult(false); }
                    }));
                    await tcs.Task;
                    return;
                }
                await InitTabCore(tab, wv, env, url, select);
            }
            catch (Exception e)
            {
                BrLog("创建标签失败 " + e.GetType().Name + " " + (e.Message ?? "").Split(new[] { '\n' })[0]);
                try
                {
                    if (tab != null)
                    {
                        // Rollback removes the half-built tab from the list, the strip and the
                        // host, then disposes its view.
                        _tabs.Remove(tab);
                        try { TabStrip.Children.Remove(tab.Header); } catch { }
                        try { ViewHost.Children.Remove(wv); } catch { }
                        try { wv.Dispose(); } catch { }
                    }
                    // After rollback the URL is sent to whichever tab is active, so a link that
                    // asked for a new tab still loads somewhere when an earlier tab is ready.
                    var core = ActiveCore();
                    if (core != null && !string.IsNullOrEmpty(url)) core.Navigate(url);
                }
                catch { }
                ShowFallback(e);
            }
        }

        private async Task InitTabCore(TabInfo tab, WebView2 wv, CoreWebView2Environment env, string url, bool select)
        {
            // Binds this control to the shared environment; CoreWebView2 is null until this
            // completes.
            await wv.EnsureCoreWebView2Async(env);
            BrLog("标签内核就绪，标签数=" + _tabs.Count);
            var core = wv.CoreWebView2;

            // Handlers are attached before Navigate so the first NavigationStarting and
            // NavigationCompleted of the tab are seen.
            HookCore(tab, core);
            // Each new tab starts at the panel's current zoom step.
            try { wv.ZoomFactor = _zoom; } catch { }

            // Selecting before navigating makes the tab _active, so the active-tab checks in the
            // handlers update the toolbar during its first load.
            if (select) SelectTab(tab);
            if (!string.IsNullOrEmpty(url))
                core.Navigate(url);
            else
            {
                // With no URL no navigation completes, so the address box and star are refreshed
                // directly.
                UpdateAddr();
                UpdateStar();
            }
        }

        private void HookCore(TabInfo tab, CoreWebView2 core)
        {
            core.NavigationStarting += (s, e) =>
            {
                // Only the active tab switches the reload button to stop mode and starts the
                // progress bar; background tabs load without touching the toolbar.
                if (!ReferenceEquals(tab, _active)) return;
                _loading = true;
                try
                {
                    BtnReload.Content = "\uE711";
                    BtnReload.ToolTip = "停止加载";
                }
                catch { }
                StartProgress();
            };
            core.NavigationCompleted += (s, e) =>
            {
                try
                {
                    // Raised for failed as well as successful loads. Background tabs leave here
                    // without touching the toolbar and without recording history.
                    if (!ReferenceEquals(tab, _active)) return;
                    _loading = false;
                    BtnReload.Content = "\uE72C";
                    BtnReload.ToolTip = "刷新 / 停止加载";

                    // The URL is recorded and the toolbar refreshed for every completion,
                    // including about: pages and failures; only the history step below is
                    // conditional.
                    _lastUrl = core.Source;
                    UpdateAddr();
                    UpdateStar();
                    BtnBack.IsEnabled = core.CanGoBack;
                    BtnForward.IsEnabled = core.CanGoForward;
                    FinishProgress();

                    // about: 页不入历史
                    if (core.Source != null && core.Source.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;

                    BrLog("导航完成 ok=" + e.IsSuccess + " " + _lastUrl);
                    // Only successful loads with a non-empty source reach history, together with
                    // the title the page has at completion.
                    if (e.IsSuccess && !string.IsNullOrEmpty(core.Source))
                        AddHistory(core.Source, core.DocumentTitle);
                }
                catch { }
            };
            // Keeps the address box and star in step with the active tab whenever its source
            // changes, independently of completion.
            core.SourceChanged += (s, e) =>
            {
                if (ReferenceEquals(tab, _active))
                {
                    UpdateAddr();
                    UpdateStar();
                }
            };
            // Runs for every tab, not only the active one, so background headers also show their
            // titles. An empty title becomes the default label, and one longer than 24 characters
            // is cut, so a 30-character title shows its first 24 characters followed by an
            // ellipsis.
            core.DocumentTitleChanged += (s, e) =>
            {
                try
                {
                    var t = (core.DocumentTitle ?? "").Trim();
                    if (t.Length == 0) t = "新标签页";
                    if (t.Length > 24) t = t.Substring(0, 24) + "…";
                    if (tab.TitleText != null) tab.TitleText.Text = t;
                }
                catch { }
            };
            core.NewWindowRequested += (s, e) =>
            {
                // target=_blank / window.open 不另开独立窗口，改为在面板里新建标签打开
                e.Handled = true;
                try
                {
                    var u = e.Uri;
                    if (string.IsNullOrEmpty(u)) return;
                    // about: 页与非 http 地址不新建标签
                    if (u.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
                    // The prefix test matches both http and https; CreateTab reposts itself if
                    // this handler runs off the UI thread.
                    if (u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        CreateTab(u, true);
                }
                catch { }
            };
            core.DownloadStarting += (s, e) =>
            {
                try
                {
                    var op = e.DownloadOperation;
                    if (op == null) return;
                    // The list is only ever appended to. Each poll walks every entry, including
                    // finished ones.
                    _downloads.Add(new DownloadTrack { Op = op, Path = e.ResultFilePath });
                    _lastDownloadPath = e.ResultFilePath;
                    BrLog("开始下载 " + e.ResultFilePath);
                    // Starts polling, or keeps it running if it already is; the timer stops itself
                    // once nothing measurable remains.
                    StartDownloadTimer();
                }
                catch { }
            };
        }

        private void SelectTab(TabInfo tab)
        {
            if (tab == null) return;
            // Visibility and header background are set for every tab in one pass, so exactly the
            // selected one is shown and highlighted.
            _active = tab;
            foreach (var t in _tabs)
            {
                bool isActive = ReferenceEquals(t, tab);
                try
                {
                    t.View.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
                    if (isActive)
                        t.Header.SetResourceReference(Border.BackgroundProperty, "PnlActive");
                    else
                        t.Header.SetResourceReference(Border.BackgroundProperty, "PnlBtnBg");
                }
                catch { }
            }
            // _loading is cleared on every switch, so the reload button shows refresh for the
            // newly selected tab whatever its load state.
            _loading = false;
            try { BtnReload.Content = "\uE72C"; } catch { }

            var core = tab.View.CoreWebView2;
            if (core != null)
            {
                // A tab whose core is not ready is skipped entirely, and a null Source keeps the
                // previous _lastUrl.
                _lastUrl = core.Source ?? _lastUrl;
                BtnBack.IsEnabled = core.CanGoBack;
                BtnForward.IsEnabled = core.CanGoForward;
                var t = (core.DocumentTitle ?? "").Trim();
                if (!string.IsNullOrEmpty(t))
                    tab.TitleText.Text = t.Length > 24 ? t.Substring(0, 24) + "…" : t;
            }
            UpdateAddr();
            UpdateStar();
            // HideOverlay also makes the active view visible, which covers a tab opened or
            // selected from an overlay row.
            HideOverlay();
            // Fills and then clears the bar so the previous tab's progress is not left on screen.
            FinishProgress();
        }

        private void CloseTab(TabInfo tab)
        {
            try
            {
                // A tab that is no longer in the list gives -1 and the call does nothing.
                int idx = _tabs.IndexOf(tab);
                if (idx < 0) return;
                _tabs.RemoveAt(idx);
                try { TabStrip.Children.Remove(tab.Header); } catch { }
                try
                {
                    ViewHost.Children.Remove(tab.View);
                    // The view is taken out of the visual tree before it is disposed.
                    tab.View.Dispose();
                }
                catch { }
                if (_tabs.Count == 0)
                {
                    // Closing the last tab immediately opens a fresh home tab in its place.
                    CreateTab(HomeUrl, true);
                    return;
                }
                // Only closing the active tab moves the selection. The neighbour now at the same
                // index takes over, or the new last tab: closing index 2 of three tabs leaves two
                // and selects index 1. Closing a background tab leaves the selection unchanged.
                if (ReferenceEquals(tab, _active))
                    SelectTab(_tabs[Math.Min(idx, _tabs.Count - 1)]);
            }
            catch { }
        }

        // ================================================================
        //  导航
        // ================================================================

        private CoreWebView2 ActiveCore()
        {
            // Null when no tab is active or its core is not created yet. Any exception from
            // reading the property also yields null.
            try { return _active == null ? null : _active.View.CoreWebView2; }
            catch { return null; }
        }

        private void NavigateTo(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return;
                var core = ActiveCore();
                // Without a ready core, because there are no tabs or the active one is still
                // initializing, the URL opens in a new tab instead.
                if (core == null) { CreateTab(url, true); return; }
                core.Navigate(url);
            }
            catch { }
        }

        // 输入如果含空格或不是 URL 形状，就当搜索词送百度
        private static string NormalizeAddress(string text)
        {
            // Null or blank input gives null, and callers then do nothing.
            string s = (text ?? "").Trim();
            if (s.Length == 0) return null;
            // The checks run in order: text with "://" after the first character passes unchanged,
            // then about: addresses pass unchanged.
            if (s.IndexOf("://", StringComparison.Ordinal) > 0) return s;
            if (s.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return s;
            if (s.IndexOf(' ') < 0 && (s.IndexOf('.') > 0 || s.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)))
                return "https://" + s;
            // Everything else becomes a Baidu search. For example ".com", "hello world" and a
            // single word without a dot are percent-encoded by EscapeDataString and used as the
            // query.
            return "https://www.baidu.com/s?wd=" + Uri.EscapeDataString(s);
        }

        private void UpdateAddr()
        {
            try
            {
                var core = ActiveCore();
                if (core == null) return;
                // The box is not overwritten while it has keyboard focus, so navigation events do
                // not wipe text being typed.
                if (!AddrBox.IsKeyboardFocused) AddrBox.Text = core.Source ?? "";
            }
            catch { }
        }

        private void AddrBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            string url = NormalizeAddress(AddrBox.Text);
            if (url == null) return;
            // _lastUrl is set before navigation, so the star and the external-open actions can use
            // the typed address even before the load completes.
            _lastUrl = url;
            NavigateTo(url);
        }

        private void AddrBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selecting everything on focus lets a new address replace the old one in a single
            // typing step.
            try { AddrBox.SelectAll(); } catch { }
        }

        private void BtnNewTab_Click(object sender, RoutedEventArgs e) { CreateTab(HomeUrl, true); }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            try { var c = ActiveCore(); if (c != null && c.CanGoBack) c.GoBack(); }
            catch { }
        }

        private void BtnForward_Click(object sender, RoutedEventArgs e)
        {
            try { var c = ActiveCore(); if (c != null && c.CanGoForward) c.GoForward(); }
            catch { }
        }

        // 页面在加载过程中按钮是「停止加载」；加载完成后同一个按钮还原成刷新
        private void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var core = ActiveCore();
                if (core == null) return;
                // With the stop action the button and bar are reset at once rather than waiting
                // for NavigationCompleted.
                if (_loading)
                {
                    core.Stop();
                    _loading = false;
                    BtnReload.Content = "\uE72C";
                    FinishProgress();
                }
                else core.Reload();
            }
            catch { }
        }

        private void BtnHome_Click(object sender, RoutedEventArgs e) { NavigateTo(HomeUrl); }

        // 内核初始化失败后的「重试」：丢掉旧的环境任务重新初始化
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            BrLog("按钮：重试启动浏览器内核");
            TipText.Text = "正在启动浏览器内核…";
            TipSub.Text = "首次启动需要 1~2 秒";
            BtnStart.IsEnabled = false;
            // Clearing the static task forces GetEnvAsync to call CreateAsync again, which affects
            // every panel in the process. Clearing _initStarted lets EnsureBrowser pass its guard.
            _envTask = null;
            _initStarted = false;
            EnsureBrowser();
        }

        // ================================================================
        //  顶部加载进度条（纯 WPF，不依赖外部组件）
        //  靠平滑逼近模拟进度，NavigationCompleted 后拉满再归零。
        // ================================================================

        private void StartProgress()
        {
            try
            {
                // Every navigation start restarts the bar from 6%. The timer is created on first
                // use and reused afterwards.
                _progDone = false;
                _prog = 6;
                if (_progTimer == null)
                {
                    _progTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
                    _progTimer.Tick += (s, e) => TickProgress();
                }
                if (!_progTimer.IsEnabled) _progTimer.Start();
            }
            catch { }
        }

        private void TickProgress()
        {
            try
            {
                if (_progDone) return;
                // Each 110 ms tick covers 12% of the remaining distance to 88, so the bar
                // approaches 88 until FinishProgress. From 6 the first tick gives 6 + 82 × 0.12 =
                // 15.84 and the second about 24.5.
                _prog += (88 - _prog) * 0.12;
                ApplyProgress(_prog);
            }
            catch { }
        }

        private void FinishProgress()
        {
            try
            {
                // Setting _progDone first makes any tick still queued do nothing.
                _progDone = true;
                if (_progTimer != null) _progTimer.Stop();
                ApplyProgress(100);
                // Each call makes its own one-shot 320 ms timer that stops itself and empties the
                // bar, so the full bar shows briefly before it disappears.
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    ApplyProgress(0);
                };
                t.Start();
            }
            catch { }
        }

        private void ApplyProgress(double pct)
        {
            try
            {
                double w = 0;
                // The width comes from the bar's parent, falling back to the panel's own width
                // while the parent has no layout yet.
                var host = LoadBar.Parent as FrameworkElement;
                if (host != null) w = host.ActualWidth;
                if (w <= 0) w = ActualWidth;
                // The result is clamped to the range 0 to width; 50% of a 400-pixel host gives
                // 200.
                LoadBar.Width = Math.Max(0, Math.Min(w, w * pct / 100.0));
            }
            catch { }
        }

        // ================================================================
        //  下载
        // ================================================================

        private void StartDownloadTimer()
        {
            // The timer is created once and its Tick handler attached once, so repeated downloads
            // do not stack handlers.
            if (_dlTimer == null)
            {
                _dlTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                _dlTimer.Tick += (s, e) => UpdateDownloadUi();
            }
            if (!_dlTimer.IsEnabled) _dlTimer.Start();
        }

        private void UpdateDownloadUi()
        {
            try
            {
                bool inProgress = false;
                double done = 0, total = 0;

                foreach (var t in _downloads)
                {
                    var op = t.Op;
                    // Entries without an operation are passed over.
                    if (op == null) continue;
                    // Only downloads still in progress count toward the percentage; one whose
                    // server gave no size adds nothing to the total. Finished or
                    // interrupted ones instead set the path the download button reveals, and the
                    // last one in list order wins.
                    if (op.State == CoreWebView2DownloadState.InProgress)
                    {
                        inProgress = true;
                        done += op.BytesReceived;
                        total += op.TotalBytesToReceive ?? 0;
                    }
                    else if (!string.IsNullOrEmpty(t.Path))
                        _lastDownloadPath = t.Path;
                }

                // With downloads running but no known sizes, total stays 0 and the icon branch
                // runs, so the button shows no percentage.
                if (inProgress && total > 0)
                {
                    // Bytes count for every running download but only known sizes reach the total,
                    // so the ratio can exceed 1. The clamp caps it: 40 MB of a 100 MB file plus 80
                    // MB of an unsized one gives 120, shown as 100.
                    int pct = (int)Math.Round(done / total * 100);
                    if (pct < 0) pct = 0;
                    if (pct > 100) pct = 100;
                    BtnDown.Content = pct + "%";
                    // Text mode swaps the icon font for Segoe UI and widens the button so the
                    // percentage fits; the else branch restores the icon settings.
                    BtnDown.FontFamily = new FontFamily("Segoe UI");
                    BtnDown.FontSize = 10;
                    BtnDown.MinWidth = 34;
                    BtnDown.ToolTip = "正在下载：" + pct + "%（点一下打开下载文件夹）";
                }
                else
                {
                    BtnDown.Content = "\uE896";
                    BtnDown.FontFamily = (FontFamily)Resources["IconFont"];
                    BtnDown.FontSize = 14;
                    BtnDown.MinWidth = 28;
                    BtnDown.ToolTip = "下载：点一下打开下载文件夹";
                    // With nothing in progress, or no size known, the button returns to its icon
                    // and the timer stops. The next DownloadStarting restarts it.
                    if (_dlTimer != null) _dlTimer.Stop();
                }
            }
            catch { }
        }

        private void BtnDown_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // explorer /select opens the folder with the file highlighted. If the path is
                // unset or the file is gone, the Downloads folder under the user profile opens
                // instead, and nothing happens if that folder is missing too.
                if (!string.IsNullOrEmpty(_lastDownloadPath) && File.Exists(_lastDownloadPath))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _lastDownloadPath + "\"");
                else
                {
                    string dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    if (Directory.Exists(dl))
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + dl + "\"");
                }
            }
            catch { }
        }

        // ================================================================
        //  收藏夹（本插件自己的轻量收藏，见 _favs 注释）
        // ================================================================

        private string FavFile()
        {
            // Favourites live next to the history file in the same data directory.
            return Path.Combine(DataDir(), "bookmarks.tsv");
        }

        private void LoadFavs()
        {
            try
            {
                string f = FavFile();
                if (!File.Exists(f)) return;
                foreach (var line in File.ReadAllLines(f))
                {
                    // Each line holds time, URL and title separated by tabs. Lines with fewer than
                    // three fields are skipped and extra fields are ignored.
                    var p = line.Split('\t');
                    if (p.Length < 3) continue;
                    DateTime t;
                    // An unreadable time becomes the moment of loading instead of dropping the
                    // entry.
                    if (!DateTime.TryParse(p[0], out t)) t = DateTime.Now;
                    _favs.Add(new FavEntry { Time = t, Url = p[1], Title = p[2] });
                }
                BrLog("收藏夹载入 " + _favs.Count + " 条");
            }
            catch { }
        }

        private void SaveFavs()
        {
            try
            {
                // The whole list is rewritten on every change. Tabs in titles are replaced with
                // spaces so a title cannot add fields; the URL is written unchanged.
                var sb = new System.Text.StringBuilder();
                foreach (var f in _favs)
                    sb.Append(f.Time.ToString("yyyy-MM-dd HH:mm:ss")).Append('\t')
                      .Append(f.Url).Append('\t')
                      .Append((f.Title ?? "").Replace("\t", " ")).Append("\r\n");
                File.WriteAllText(FavFile(), sb.ToString());
            }
            catch { }
        }

        private bool IsFav(string url)
        {
            // The whole URL is compared ignoring case, so entries that differ only in letter case
            // count as one favourite. Null or empty is never a favourite.
            if (string.IsNullOrEmpty(url)) return false;
            foreach (var f in _favs)
                if (string.Equals(f.Url, url, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private void UpdateStar()
        {
            try
            {
                string url = _lastUrl;
                var core = ActiveCore();
                // Prefers the active core's source and uses _lastUrl only when no core is ready or
                // its source is empty.
                if (core != null && !string.IsNullOrEmpty(core.Source)) url = core.Source;
                BtnMarks.Content = IsFav(url) ? "\uE735" : "\uE734";
            }
            catch { }
        }

        private void BtnMarks_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var core = ActiveCore();
                // When a core exists its Source is used even if empty; the check below then turns
                // that into a message rather than a favourite.
                string url = core != null ? core.Source : _lastUrl;
                if (string.IsNullOrEmpty(url) || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                {
                    Toast("当前页面还不能收藏");
                    return;
                }
                if (IsFav(url))
                {
                    // Removes every entry that matches ignoring case, not just the first.
                    _favs.RemoveAll(f => string.Equals(f.Url, url, StringComparison.OrdinalIgnoreCase));
                    SaveFavs();
                    UpdateStar();
                    Toast("已取消收藏");
                    BrLog("取消收藏 " + url);
                }
                else
                {
                    string title = core != null ? (core.DocumentTitle ?? "").Trim() : "";
                    // A page without a title is stored with its URL as the title.
                    if (title.Length == 0) title = url;
                    _favs.Add(new FavEntry { Time = DateTime.Now, Url = url, Title = title });
                    SaveFavs();
                    UpdateStar();
                    Toast("已加入收藏（共 " + _favs.Count + " 条）");
                    BrLog("收藏 " + url);
                }
            }
            catch { }
        }

        private FontFamily IconFont
        {
            // Falls back to Segoe UI when the resource is missing or is not a FontFamily.
            get { try { return (FontFamily)Resources["IconFont"]; } catch { return new FontFamily("Segoe UI"); } }
        }

        /// <summary>
        /// A 24-wide icon column followed by a title line and a smaller subtitle, both trimmed with
        /// an ellipsis. Null text shows as empty.
        /// </summary>
        private UIElement RowContent(string glyph, string title, string sub)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 14,
                Width = 24,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0),
            };
            icon.SetResourceReference(TextBlock.ForegroundProperty, "PnlSubText");

            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var t1 = new TextBlock { Text = title ?? "", FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            t1.SetResourceReference(TextBlock.ForegroundProperty, "PnlText");
            var t2 = new TextBlock { Text = sub ?? "", FontSize = 10.5, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, Opacity = 0.9 };
            t2.SetResourceReference(TextBlock.ForegroundProperty, "PnlSubText");
            textPanel.Children.Add(t1);
            textPanel.Children.Add(t2);
            sp.Children.Add(icon);
            sp.Children.Add(textPanel);
            return sp;
        }

        /// <summary>
        /// A two-column grid: the main button stretches, and the optional delete button takes its
        /// auto width on the right.
        /// </summary>
        private UIElement MakeRow(string glyph, string title, string sub, Action onClick, Action onDelete)
        {
            var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var main = new Button
            {
                Content = RowContent(glyph, title, sub),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ToolTip = sub,
            };
            main.SetResourceReference(FrameworkElement.StyleProperty, "RowBtn");
            if (onClick != null)
                main.Click += (s, e) => { try { HideOverlay(); onClick(); } catch { } };
            Grid.SetColumn(main, 0);
            grid.Children.Add(main);

            if (onDelete != null)
            {
                var del = new Button
                {
                    Content = "\uE74D",
                    ToolTip = "删除",
                    Width = 22,
                    Height = 22,
                    Margin = new Thickness(4, 0, 4, 0),
                };
                del.SetResourceReference(FrameworkElement.StyleProperty, "MiniBtn");
                // Delete does not hide the overlay; the callbacks redraw it themselves.
                del.Click += (s, e) => { try { onDelete(); } catch { } };
                Grid.SetColumn(del, 1);
                grid.Children.Add(del);
            }
            return grid;
        }

        /// <summary>
        /// Centred placeholder of a large faded icon, a bold title and a wrapped hint, used when a
        /// list has no entries.
        /// </summary>
        private UIElement EmptyState(string glyph, string title, string hint)
        {
            var sp = new StackPanel { Margin = new Thickness(14, 30, 14, 30) };
            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 30,
                Opacity = 0.45,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            icon.SetResourceReference(TextBlock.ForegroundProperty, "PnlSubText");
            var t1 = new TextBlock
            {
                Text = title,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
            };
            t1.SetResourceReference(TextBlock.ForegroundProperty, "PnlText");
            var t2 = new TextBlock
            {
                Text = hint,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 7, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                LineHeight = 19,
            };
            t2.SetResourceReference(TextBlock.ForegroundProperty, "PnlSubText");
            sp.Children.Add(icon);
            sp.Children.Add(t1);
            sp.Children.Add(t2);
            return sp;
        }

        private static string ShortUrl(string url)
        {
            try
            {
                Uri u = new Uri(url);
                string s = u.Host + u.PathAndQuery;
                if (s.Length > 60) s = s.Substring(0, 60) + "…";
                return s;
            }
            catch { return url ?? ""; }
        }

        private void ShowFavList()
        {
            var items = new List<UIElement>();
            if (_favs.Count == 0)
            {
                items.Add(EmptyState("\uE734", "收藏夹还是空的",
                    "看到有用的页面，点导航栏上的星标就能收进来；收藏只存在本机，不会改动你的 Edge。"));
            }
            else
            {
                // Walks from the end so the newest favourites are listed first.
                for (int i = _favs.Count - 1; i >= 0; i--)
                {
                    var f = _favs[i];
                    // Per-iteration copies are captured by the row callbacks. Removal is by
                    // reference to fe, so if two entries share a URL, only the row clicked is
                    // removed.
                    string url = f.Url;
                    FavEntry fe = f;
                    items.Add(MakeRow("\uE774", f.Title, ShortUrl(f.Url),
                        () => NavigateTo(url),
                        () =>
                        {
                            _favs.Remove(fe);
                            SaveFavs();
                            UpdateStar();
                            // Redraws the overlay so the row disappears and the counts update.
                            ShowFavList();
                            Toast("已删除 1 条收藏");
                        }));
                }
            }
            ShowOverlay("我的收藏", items, "\uE734", _favs.Count == 0 ? "点星标即可收藏当前页" : "共 " + _favs.Count + " 条 · 点行打开，右侧垃圾桶删除");
        }

        // 把系统 Edge 的收藏（Chromium JSON 格式的 Bookmarks 文件）合并进本机收藏，
        // 只读取 Edge 的文件，不改动它。
        private void ImportEdgeBookmarks()
        {
            int added = 0;
            try
            {
                // Reads the Bookmarks file of the Default Edge profile under local application
                // data.
                string bm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "Edge", "User Data", "Default", "Bookmarks");
                if (!File.Exists(bm)) { Toast("没找到系统 Edge 收藏文件"); return; }

                // The length limit is raised to the maximum because a large bookmark file can
                // exceed the serializer's default limit.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var json = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(bm));

                var flat = new List<System.Collections.Generic.KeyValuePair<string, string>>();
                object roots;
                if (json != null && json.TryGetValue("roots", out roots))
                {
                    var rootsDict = roots as Dictionary<string, object>;
                    if (rootsDict != null)
                    {
                        // Roots are read in this order, so bookmark-bar URLs are added before the
                        // other and synced folders.
                        var order = new[] { "bookmark_bar", "other", "synced" };
                        foreach (var key in order)
                        {
                            object node;
                            if (!rootsDict.TryGetValue(key, out node)) continue;
                            var nodeDict = node as Dictionary<string, object>;
                            if (nodeDict != null) CollectEdge(nodeDict, flat, 0);
                        }
                    }
                }

                // Empty URLs and URLs already present, ignoring case, are skipped. Each added
                // entry joins _favs at once, so a URL that appears twice in the Edge file is added
                // only once.
                foreach (var kv in flat)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    if (IsFav(kv.Key)) continue;
                    _favs.Add(new FavEntry { Time = DateTime.Now, Url = kv.Key, Title = kv.Value });
                    added++;
                }
                // The file is rewritten only when something was added, but the star and the
                // message update in either case.
                if (added > 0) SaveFavs();
                UpdateStar();
                Toast(added > 0 ? "已从 Edge 导入 " + added + " 条收藏" : "Edge 收藏与现有收藏没有新增");
                BrLog("导入 Edge 收藏 " + added + " 条");
            }
            catch (Exception e)
            {
                BrLog("导入 Edge 收藏失败 " + e.GetType().Name + " " + (e.Message ?? "").Split(new[] { '\n' })[0]);
                Toast("导入失败：" + (e.Message ?? "").Split(new[] { '\n' })[0]);
            }
        }

        private void CollectEdge(Dictionary<string, object> node, List<System.Collections.Generic.KeyValuePair<string, string>> flat, int depth)
        {
            // Nodes more than six levels below a root are ignored, and collection stops once more
            // than 500 URLs are gathered. Because the count is checked before adding, up to 501
            // can end up in the list.
            if (depth > 6 || flat.Count > 500) return;
            object t;
            node.TryGetValue("type", out t);
            string type = t as string ?? "";
            object n;
            node.TryGetValue("name", out n);
            string name = (n as string ?? "").Trim();

            // A url node contributes its address and trimmed name and ends there. Any other node
            // is descended through its children.
            if (type == "url")
            {
                object u;
                node.TryGetValue("url", out u);
                string url = u as string;
                if (!string.IsNullOrEmpty(url)) flat.Add(new System.Collections.Generic.KeyValuePair<string, string>(url, name));
                return;
            }
            object children;
            if (node.TryGetValue("children", out children))
            {
                var list = children as System.Collections.IEnumerable;
                // A string is itself IEnumerable, so without this check a string value would be
                // walked character by character.
                if (list != null && !(children is string))
                {
                    foreach (var c in list)
                    {
                        var d = c as Dictionary<string, object>;
                        if (d != null) CollectEdge(d, flat, depth + 1);
                    }
                }
            }
        }

        private void BtnMenu_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt on every click, so the counts, the zoom percentage and the URL in the
            // subtitles reflect the state at that moment.
            var items = new List<UIElement>();
            items.Add(MakeRow("\uE734", "我的收藏", _favs.Count == 0 ? "还没有收藏" : "共 " + _favs.Count + " 条", ShowFavList, null));
            items.Add(MakeRow("\uE710", "新标签页", "打开一个新的空白标签", () => CreateTab(HomeUrl, true), null));
            items.Add(MakeRow("\uE81C", "历史记录", _history.Count == 0 ? "还没有记录" : "共 " + _history.Count + " 条", ShowHistory, null));
            items.Add(MakeRow("\uE71E", "缩放", "当前 " + (int)Math.Round(_zoom * 100) + "%，点一下切换下一档", CycleZoom, null));
            // The subtitle shows _lastUrl, while the action copies the active core's Source
            // whenever it is non-empty.
            items.Add(MakeRow("\uE8C8", "复制当前网址", _lastUrl,
                () =>
                {
                    try
                    {
                        var core = ActiveCore();
                        Clipboard.SetText(core != null && !string.IsNullOrEmpty(core.Source) ? core.Source : _lastUrl);
                        Toast("网址已复制");
                    }
                    catch { }
                }, null));
            items.Add(MakeRow("\uE72C", "刷新当前页", "重新加载当前页面",
                () => { try { var core = ActiveCore(); if (core != null) core.Reload(); } catch { } }, null));
            items.Add(MakeRow("\uE9D9", "开发者工具", "调试用，普通使用不需要",
                () => { try { var core = ActiveCore(); if (core != null) core.OpenDevToolsWindow(); } catch { } }, null));
            items.Add(MakeRow("\uE896", "从系统 Edge 导入收藏", "把 Edge 收藏夹合并到本机收藏（可选）", ImportEdgeBookmarks, null));
            // Passes _lastUrl rather than the active core's Source.
            items.Add(MakeRow("\uE8A7", "在系统 Edge 中打开", "需要 Edge 自己的登录态时使用",
                () => OpenExternal(_lastUrl), null));
            ShowOverlay("菜单", items, "\uE700", "浏览器由系统 Edge 内核驱动，所有网页都留在面板内");
        }

        private void CycleZoom()
        {
            // IndexOf uses exact double equality. From 1.0 at index 2 the next step is 1.10, and
            // from 2.0 at index 7 the formula wraps to (7 + 1 + 8) % 8 = 0, which is 0.75.
            int i = Array.IndexOf(ZoomSteps, _zoom);
            // A value missing from the table gives -1 from IndexOf, and the formula then picks
            // index 0.
            _zoom = ZoomSteps[(i + 1 + ZoomSteps.Length) % ZoomSteps.Length];
            try
            {
                // Only the active view changes; other open tabs keep their factor until they are
                // recreated.
                if (_active != null) _active.View.ZoomFactor = _zoom;
            }
            catch { }
            Toast("缩放 " + (int)Math.Round(_zoom * 100) + "%");
            BrLog("缩放=" + _zoom);
        }

        // ================================================================
        //  历史记录（本插件自己的历史，非 Edge；只记成功打开的页面）
        // ================================================================

        private string HistoryFile()
        {
            return Path.Combine(DataDir(), "browser_history.tsv");
        }

        private void LoadHistory()
        {
            try
            {
                string f = HistoryFile();
                if (!File.Exists(f)) return;
                foreach (var line in File.ReadAllLines(f))
                {
                    // Same three-field tab-separated format as the favourites file. Short lines
                    // are skipped and an unreadable time becomes the load time.
                    var p = line.Split('\t');
                    if (p.Length < 3) continue;
                    DateTime t;
                    if (!DateTime.TryParse(p[0], out t)) t = DateTime.Now;
                    _history.Add(new HistoryEntry { Time = t, Url = p[1], Title = p[2] });
                }
                BrLog("历史载入 " + _history.Count + " 条");
            }
            catch { }
        }

        private void SaveHistory()
        {
            try
            {
                // Rewrites the whole file from the in-memory list; deleting a single history row
                // triggers it.
                var sb = new System.Text.StringBuilder();
                foreach (var h in _history)
                    sb.Append(h.Time.ToString("yyyy-MM-dd HH:mm:ss")).Append('\t')
                      .Append(h.Url).Append('\t')
                      .Append((h.Title ?? "").Replace("\t", " ")).Append("\r\n");
                File.WriteAllText(HistoryFile(), sb.ToString());
            }
            catch { }
        }

        private void AddHistory(string url, string title)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return;
                if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
                // Only the most recent entry is compared, case-sensitively. A reload or a repeated
                // completion of the same page adds nothing, but returning to it after another page
                // adds a new entry.
                if (_history.Count > 0 && _history[_history.Count - 1].Url == url) return; // 去重刷新
                string t = string.IsNullOrEmpty(title) ? url : title;
                _history.Add(new HistoryEntry { Time = DateTime.Now, Url = url, Title = t });
                // Keeps the newest 500 in memory by dropping from the front, so 503 entries lose
                // their first 3. The file receives only this one appended line.
                if (_history.Count > 500) _history.RemoveRange(0, _history.Count - 500);
                File.AppendAllText(HistoryFile(),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + url + "\t" + t.Replace("\t", " ") + "\r\n");
            }
            catch { }
        }

        private void ShowHistory()
        {
            var items = new List<UIElement>();
            if (_history.Count == 0)
            {
                items.Add(EmptyState("\uE81C", "还没有浏览记录", "在这个面板里打开过的页面会自动记在这里。"));
            }
            else
            {
                items.Add(MakeRow("\uE74D", "清空历史记录", "共 " + _history.Count + " 条，清空后不可恢复",
                    () =>
                    {
                        _history.Clear();
                        // The file is emptied rather than deleted, so LoadHistory later reads zero
                        // lines.
                        try { File.WriteAllText(HistoryFile(), ""); } catch { }
                        ShowHistory();
                        Toast("历史记录已清空");
                    }, null));
                // Walks newest first and inserts a date heading whenever the day changes. The loop
                // stops once the overlay holds 220 elements, counting the clear row and the
                // headings.
                string lastDay = null;
                for (int i = _history.Count - 1; i >= 0 && items.Count < 220; i--)
                {
                    var e = _history[i];
                    string day = e.Time.ToString("yyyy-MM-dd");
                    if (day != lastDay)
                    {
                        lastDay = day;
                        var head = new TextBlock
                        {
                            Text = e.Time.ToString("yyyy-MM-dd"),
                            FontSize = 11,
                            FontWeight = FontWeights.SemiBold,
                            Margin = new Thickness(8, 10, 0, 4),
                        };
                        head.SetResourceReference(TextBlock.ForegroundProperty, "PnlSubText");
                        items.Add(head);
                    }
                    string url = e.Url;
                    // Captured by reference, so deleting removes the clicked entry even if the
                    // same URL appears in other rows.
                    HistoryEntry he = e;
                    items.Add(MakeRow("\uE774", e.Title, e.Time.ToString("HH:mm") + " · " + ShortUrl(e.Url),
                        () => NavigateTo(url),
                        () =>
                        {
                            _history.Remove(he);
                            SaveHistory();
                            ShowHistory();
                            Toast("已删除 1 条记录");
                        }));
                }
            }
            // An empty footer string collapses the footer row in ShowOverlay.
            ShowOverlay("历史记录", items, "\uE81C", _history.Count == 0 ? "" : "共 " + _history.Count + " 条 · 点行重新打开");
        }

        /// <summary>
        /// Builds a wrapped paragraph in the secondary text colour for overlay notes.
        /// </summary>
        private TextBlock NoteText(string text)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6, 10, 6, 10),
                LineHeight = 19,
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "PnlSubText");
            return tb;
        }

        // 菜单/历史/收藏为「面板内浮层」
        private void ShowOverlay(string title, List<UIElement> items, string icon = null, string foot = null)
        {
            try
            {
                OverlayTitle.Text = title;
                // The icon is replaced only when one is given; otherwise the previous overlay's
                // icon stays.
                if (!string.IsNullOrEmpty(icon)) OverlayIcon.Text = icon;
                OverlayFoot.Text = foot ?? "";
                OverlayFoot.Visibility = string.IsNullOrEmpty(foot) ? Visibility.Collapsed : Visibility.Visible;
                // Items replace the previous contents, so each call shows only its own list.
                OverlayList.Children.Clear();
                foreach (var it in items) OverlayList.Children.Add(it);
                // WebView2 是独立 HWND，会盖住 WPF 浮层；显示浮层时先把当前网页收起来
                if (_active != null) { try { _active.View.Visibility = Visibility.Collapsed; } catch { } }
                // Shown only after the active web view has been collapsed; HideOverlay reverses
                // both steps.
                OverlayPanel.Visibility = Visibility.Visible;
                BrLog("浮层显示 " + title + " 项数=" + items.Count);
            }
            catch (Exception e) { BrLog("浮层失败 " + e.GetType().Name + " " + (e.Message ?? "").Split(new[] { '\n' })[0]); }
        }

        private void HideOverlay()
        {
            try
            {
                OverlayPanel.Visibility = Visibility.Collapsed;
                // Clearing the list releases the rows and their captured callbacks once the
                // overlay closes.
                OverlayList.Children.Clear();
                if (_active != null) { try { _active.View.Visibility = Visibility.Visible; } catch { } }
            }
            catch { }
        }

        private void BtnOverlayClose_Click(object sender, RoutedEventArgs e) { HideOverlay(); }



        // ================================================================
        //  短暂提示：状态文字，2.6 秒后清空
        // ================================================================

        private void Toast(string text)
        {
            try
            {
                BrLog("提示 " + text);
                // The text appears at once, and the shared timer decides when it is cleared.
                StatusText.Text = text;
                if (_toastTimer == null)
                {
                    _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
                    _toastTimer.Tick += (s, e) =>
                    {
                        try { _toastTimer.Stop(); StatusText.Text = ""; }
                        catch { }
                    };
                }
                // A single timer is reused: Stop followed by Start restarts the 2.6 s countdown,
                // so a new message gets its full time even if an older one was still pending.
                _toastTimer.Stop();
                _toastTimer.Start();
            }
            catch { }
        }

        // ================================================================
        //  外部打开：用系统默认浏览器打开当前网址
        // ================================================================

        private void BtnEdge_Click(object sender, RoutedEventArgs e) { OpenExternal(_lastUrl); }

        /// <summary>
        /// The address goes through NormalizeAddress, so plain words open as a search and a null or
        /// blank address opens the home page. UseShellExecute lets the shell pick the default
        /// handler for the URL.
        /// </summary>
        private void OpenExternal(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(NormalizeAddress(url) ?? HomeUrl) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                // 失败原因写到提示区，避免「按钮点了没反应」
                try { TipSub.Text = "调用系统 Edge 失败：" + e.Message.Split('\n')[0]; }
                catch { }
            }
        }


        /// <summary>
        /// One tab's view, header and title label, created together in CreateTabAsync and removed
        /// together on close or cleanup.
        /// </summary>
        private sealed class TabInfo
        {
            public WebView2 View;
            public Border Header;
            public TextBlock TitleText;
        }

        /// <summary>
        /// Pairs a download operation with the result file path reported when it started.
        /// </summary>
        private sealed class DownloadTrack
        {
            public CoreWebView2DownloadOperation Op;
            public string Path;
        }

        /// <summary>
        /// One row of the history file: visit time, URL and title.
        /// </summary>
        private sealed class HistoryEntry
        {
            public DateTime Time;
            public string Url;
            public string Title;
        }

        /// <summary>
        /// One row of the favourites file, in the same three-field layout as history.
        /// </summary>
        private sealed class FavEntry
        {
            public string Title;
            public string Url;
            public DateTime Time;
        }

        /// <summary>
        /// kernel32 imports with Unicode strings; PreloadLoader is their only caller.
        /// </summary>
        private static class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
            internal static extern IntPtr LoadLibrary(string lpFileName);
            [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
            internal static extern IntPtr GetModuleHandle(string lpModuleName);
        }

        private void CleanupBrowser()
        {
            // _closing makes this run once per Loaded cycle; a repeated call returns immediately.
            if (_closing) return;
            _closing = true;

            // All three panel timers are stopped first so no tick reaches controls being removed.
            try { if (_progTimer != null) _progTimer.Stop(); } catch { }
            try { if (_dlTimer != null) _dlTimer.Stop(); } catch { }
            try { if (_toastTimer != null) _toastTimer.Stop(); } catch { }

            foreach (var t in _tabs)
            {
                try { TabStrip.Children.Remove(t.Header); } catch { }
                // Each view is detached from ViewHost before it is disposed.
                try { ViewHost.Children.Remove(t.View); t.View.Dispose(); } catch { }
            }
            _tabs.Clear();
            _active = null;
            // Clearing _initStarted lets EnsureBrowser create a new first tab when the same
            // instance is loaded again.
            _initStarted = false;
            // 主题资源包只在本面板生命周期内；Dock 切换会卸载/重载同一个 UserControl，
            // 所以这里释放一次即可，但同一实例重新 Loaded 时必须能重建。
            if (!_themeDisposed)
            {
                // The field is cleared before Dispose, so EnsureTheme sees null and rebuilds on
                // the next Loaded.
                _themeDisposed = true;
                var oldTheme = _theme;
                _theme = null;
                try { oldTheme?.Dispose(); } catch { }
            }
        }

        private void ScheduleCleanup()
        {
            if (_closing) return;
            try
            {
                if (_cleanupTimer == null)
                {
                    // Created once; Stop followed by Start restarts the 450 ms wait on each
                    // repeated Unloaded.
                    _cleanupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
                    _cleanupTimer.Tick += (s, e) =>
                    {
                        try { _cleanupTimer.Stop(); } catch { }
                        // 外层可能已经复用同一个 UserControl；此时 IsLoaded 会变成 true。
                        if (IsLoaded || PresentationSource.FromVisual(this) != null) return;
                        // Reached only when, at the moment the timer fires, the control is neither
                        // loaded nor connected to a presentation source.
                        CleanupBrowser();
                    };
                }
                _cleanupTimer.Stop();
                _cleanupTimer.Start();
            }
            catch { }
        }

        private void CancelCleanup()
        {
            // Stopping the timer discards any pending cleanup; a stopped or never-created timer
            // makes this a no-op.
            try { if (_cleanupTimer != null) _cleanupTimer.Stop(); } catch { }
        }

        private static void BrLog(string msg)
        {
            try
            {
                // Appends one line with the message and a millisecond time to a log under the
                // roaming application data folder. The CDRPlugin folder there is not created by
                // this code, so the write succeeds only if it already exists; otherwise the
                // exception is swallowed.
                File.AppendAllText(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CDRPlugin", "cuiprobe.log"),
                    "浏览器 " + msg + " " + DateTime.Now.ToString("HH:mm:ss.fff") + Environment.NewLine);
            }
            catch { }
        }
    }
}
