/*
 * Builds and runs the main toolbar control for a host application reached through a dynamic
 * object, whose version is read at runtime. The constructor runs guarded startup checks and then
 * builds the theme, icons, categories, quick bar, cloud session and news and sync watchers in a
 * fixed order. Loaded and Unloaded form a cycle: unload stops every timer, unsubscribes the static
 * service events and disposes the theme, and the next Loaded recreates the theme and subscribes
 * again. Cloud and news events may come from any thread, so their handlers queue work onto the
 * dispatcher and check the unloaded flag before and after the hop. A QR image area switches
 * between two embedded pictures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Start.Cloud;
using Start.Core.Cdr;

namespace Start
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// Favorites windows kept per string key, so one key maps to at most one window.
        /// </summary>
        private readonly Dictionary<string, FavoritesWindow> _favWindows = new();
        private readonly List<Popup> _categoryPopups = new();
        /// <summary>
        /// Dynamic, so members such as VersionMajor are resolved at runtime and a missing member
        /// only fails when it is read.
        /// </summary>
        private dynamic _app;
        private ThemeManager _theme;
        /// <summary>
        /// The stored delegate is what gets removed on unload; null means not subscribed, which
        /// lets the constructor and Loaded both subscribe without adding it twice.
        /// </summary>
        private Action<string> _cloudStatusHandler;
        private Action _newsChangedHandler;
        private DispatcherTimer _newsOnceTimer;
        private DispatcherTimer _funcSyncOnceTimer;
        /// <summary>
        /// Set on Unloaded and cleared on Loaded; dispatched callbacks check it so they do not
        /// touch a control that has been unloaded.
        /// </summary>
        private bool _uiUnloaded;
        private SearchWindow _searchWindow;
        private List<FavGroup> _groups;
        private DispatcherTimer _toastTimer;
        private DispatcherTimer _newsTimer;
        private bool _newsPolling;
        private MustReadWindow _mustReadWindow;
        private bool _funcSyncPolling;
        private DispatcherTimer _funcSyncTimer;
        private bool _updateBusy;
        private bool _updateChecking;
        private bool _updaterStarted;
        private bool _hasUpdate;
        private Button _menuDragItem;
        private StackPanel _menuDragList;
        private Popup _menuDragPopup;
        private string _menuDragCatTitle;
        private bool _menuDragging;
        private bool _menuMoved;
        private bool _menuSuppressClick;
        private Point _menuPress;
        private DispatcherTimer _menuLongPressTimer;
        private Dictionary<string, string> _menuCustom = new();
        private Dictionary<string, string> _menuRemoved = new();
        private Dictionary<string, string> _menuOrder = new();
        private readonly HashSet<string> _menuTags = new();
        private DispatcherTimer _overflowDebounce;
        private DispatcherTimer _windowFitTimer;
        private int _crowdBadCount;
        private int _fitAttempts;
        private double _appliedMinWidth;
        private DispatcherTimer _reloadTimer;
        private bool _reloadBarPending;
        private bool _reloadAddBarPending;
        private DispatcherTimer _hostCheckTimer;
        private int _pendingParentCount;
        private readonly Dictionary<FrameworkElement, double> _btnWidth = new();
        private const string CustomDockerGuid = "cf1a2b3c-4d5e-6f70-8a9b-c0d1e2f3a4b5";
        private const string LegacyQuickOpsDockerGuid = "d1e2f3a4-5b6c-7d8e-9f0a-1b2c3d4e5f60";
        private const string QuickBarStorePanel = "工具栏快捷栏";
        private const string QuickBarOrderKey = "order";
        /// <summary>
        /// Long-press delay in milliseconds before a quick-bar drag starts.
        /// </summary>
        private const double QuickLongPressMs = 1000;
        private const double QuickBtnStep = 34;
        /// <summary>
        /// Win32 RedrawWindow flag bits, meant to be combined with a bitwise OR.
        /// </summary>
        private const uint RDW_INVALIDATE = 1;
        private const uint RDW_ALLCHILDREN = 128;
        private const uint RDW_UPDATENOW = 256;
        private readonly List<QuickBarItem> _quickBarItems = new();
        private Button _dragBtn;
        private Point _pressPoint;
        private DispatcherTimer _longPressTimer;
        private bool _dragging;
        private int _dragTargetSlot = -1;
        private System.Windows.Media.TranslateTransform _dragXform;
        private double _dragGrabOffset;
        private bool _floatingProbe;
        private int _floatingProbeCount;
        /// <summary>
        /// Static, so every instance shares it; the constructor reads it to choose between the
        /// floating and docked minimum width.
        /// </summary>
        private static bool _floatingNow;
        private static NewsWindow _newsWindow;
        private static Dictionary<string, string> _dockerViewGuids;
        private static bool _dockerViewGuidsLoaded;
        public bool IsHostMode;
        public Func<string, bool> DockerOpener;
        /// <summary>
        /// Set on Loaded and cleared on Unloaded only when it still points to this instance, so
        /// unloading an older instance does not clear a newer one.
        /// </summary>
        public static ControlUI MainInstance;
        private nint _lastParent = 0;
        private nint _pendingParent = 0;
        private System.Windows.Media.TranslateTransform _pixelLock;
        private double _lockScaleX = 1, _lockScaleY = 1;
        private bool _lockLatched;
        private double _lockDx, _lockDy;
        private System.Collections.Generic.HashSet<System.Windows.UIElement> _hoverDiagSet = new();
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint gaFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetClassName(nint hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool RedrawWindow(nint hWnd, nint lprcUpdate, nint hrgnUpdate, uint flags);

        /// <summary>
        /// Static events: subscribers outlive any single control instance and must unsubscribe
        /// themselves.
        /// </summary>
        public static event Action RequestRepair;
        public static event Action QuickBarChanged;

        /// <summary>
        /// Same as the two-argument constructor with host mode off.
        /// </summary>
        public ControlUI(object app) : this(app, false) { }

        /// <summary>
        /// Each startup step that can fail has its own try, so one failure does not stop the
        /// others. The unguarded calls below still throw and abort construction. Host mode comes
        /// in here because the feature registry and custom functions read it during construction.
        /// </summary>
        public ControlUI(object app, bool isHostMode)
        {
            // Assigned first, because the feature registry and custom-function loading further
            // down branch on it.
            IsHostMode = isHostMode;
            try { AppGuard.Install(); } catch {}
            try { AppGuard.Breadcrumb("代理绕过: " + ProxyBypass.EnsureCorelBypass()); } catch {}
            try { AppGuard.Breadcrumb("ControlUI 构造开始"); } catch {}
            try { ClockGuard.VerifyAndStamp(); } catch {}
            try { UpdateService.CleanOldBackups(); } catch {}
            // InitializeComponent creates the named XAML elements; everything below that touches
            // them must come after it.
            InitializeComponent();try{if(TxtVersion!=null)TxtVersion.Text="版本："+UpdateService.DisplayVersion;}catch{}
            try { Dpi.ApplyCrisp(this); } catch { }
            try { UiRefresh.Install(); } catch { }
            try {
                // For example, with _floatingNow true the floating minimum is stored and applied;
                // the stored value is kept in _appliedMinWidth.
                _appliedMinWidth = _floatingNow ? FloatMinWidth() : TargetMinWidth();
                MinWidth = _appliedMinWidth;
                CuiLog("== 整行方案 构造 MinWidth=" + _appliedMinWidth + " 悬浮=" + _floatingNow + " " + System.DateTime.Now.ToString("HH:mm:ss.fff") + " ==");
                // The 300 ms fit timer is created only once; unload stops it, and the Loaded
                // handler on the next line starts it again.
                if (_windowFitTimer == null) { _windowFitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) }; _windowFitTimer.Tick += WindowFitTick; _windowFitTimer.Start(); }
                Unloaded += (s2, e2) => ControlUI_OnUnloaded();
                Loaded += (s2, e2) => { try { if (_windowFitTimer != null && !_windowFitTimer.IsEnabled) _windowFitTimer.Start(); } catch {} };
            } catch {}
            // Runs before _app is set, because the QR images come from embedded resources and do
            // not need the host.
            LoadQrcode();
            UpdateLicenseTooltip();

            // _app must be set before the ThemeManager is built from it.
            _app = app;
            try { CdrCompatibility.Ensure(app); } catch {}
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += OnThemeChanged;
            // Unload disposes and nulls the theme, so each Loaded has to recreate it before
            // applying brushes.
            Loaded += (s2, e2) => { try { EnsureTheme(); ApplyTheme(); } catch {} };
            Loaded += (s2, e2) => { try { MainInstance = this; } catch {} };
            Loaded += (s2, e2) => { CheckUpdateInBackground(); };
            // Subscribes again after an unload cleared the handlers; the null checks stop a second
            // subscription when the constructor already made one.
            Loaded += (s2, e2) =>
            {
                _uiUnloaded = false;
                try { EnsureTheme(); } catch { }
                if (_cloudStatusHandler == null)
                {
                    _cloudStatusHandler = OnCloudStatusChanged;
                    try { CloudSession.StatusChanged += _cloudStatusHandler; } catch { }
                }
                if (_newsChangedHandler == null)
                {
                    _newsChangedHandler = OnNewsChanged;
                    try { NewsService.Changed += _newsChangedHandler; } catch { }
                }
                try { StartNewsWatch(); } catch { }
                try { StartFunctionSyncWatch(); } catch { }
                try { if (_hostCheckTimer != null && !_hostCheckTimer.IsEnabled) _hostCheckTimer.Start(); } catch { }
            };
            // The theme must exist before LoadIcons, which reads its icon folder.
            ApplyTheme();
            try
            {
                var baseDir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                // In host mode no base directory is passed.
                FeatureRegistry.Initialize(IsHostMode ? null : baseDir);
            }
            catch { }
            try
            {
                IconLoader.EnsureCustomDirs();
                foreach (var def in FeatureRegistry.Definitions)
                    IconLoader.EnsureFeatureCustomDir(def.Tag);
            }
            catch { }
            // Order matters: icons, then categories, then custom functions (skipped in host mode),
            // then the quick bar.
            LoadIcons();
            BuildCategories();
            if (!IsHostMode)
                LoadCustomFunctions();
            BuildQuickBar();
            try
            {
                dynamic app0 = _app;
                int major = 0;
                // major stays 0 when the app is null or the property read fails.
                try { if (app0 != null) major = (int)app0.VersionMajor; } catch { }
                CloudSession.Start(major);
                try { UpdateAccountLine(); } catch { }
                if (_cloudStatusHandler == null)
                {
                    _cloudStatusHandler = OnCloudStatusChanged;
                    // Unlike the Loaded handler, this add is not guarded on its own; if it throws,
                    // the outer catch also skips the news and sync watchers.
                    CloudSession.StatusChanged += _cloudStatusHandler;
                }
                if (_newsChangedHandler == null)
                {
                    _newsChangedHandler = OnNewsChanged;
                    NewsService.Changed += _newsChangedHandler;
                }
                StartNewsWatch();
                StartFunctionSyncWatch();
            }
            catch { }

            // Loaded after the UI is built; SetupOverflow follows it.
            _groups = FavoritesStore.Load();
            SetupOverflow();
            try { AppGuard.Breadcrumb("ControlUI 初始化完成"); } catch { }
            try { UpdateService.MarkStartupHealthy(); } catch { }
            // Shows a warning only when the update service returns a non-empty string.
            try { var warn = UpdateService.StartupPendingWarning(); if (!string.IsNullOrEmpty(warn)) ShowToast(warn); } catch { }
        }

        /// <summary>
        /// Shows a message for two seconds using a single reusable timer.
        /// </summary>
        private void ShowToast(string msg)
        {
            try
            {
                ToastText.Text = msg;
                ToastHost.Visibility = Visibility.Visible;
                if (_toastTimer == null)
                {
                    _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); ToastHost.Visibility = Visibility.Collapsed; };
                }
                // Stopping and then starting restarts the two-second countdown, so a new toast
                // during an old one gets its full time.
                _toastTimer.Stop();
                _toastTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Brushes come first, then themed icons, quick-bar icons and rebuilt categories, so the
        /// rebuilt parts pick up the new folder and colours.
        /// </summary>
        private void OnThemeChanged()
        {
            ApplyTheme();
            LoadIcons();
            RefreshQuickBarIcons();
            BuildCategories();
        }

        /// <summary>
        /// Copies the theme brushes into the control's resource dictionary under fixed keys; does
        /// nothing once unload has nulled the theme.
        /// </summary>
        private void ApplyTheme()
        {
            if (_theme == null)
                return;
            var r = Resources;
            r["ToolBg"] = _theme.ToolBgBrush;
            r["MenuBg"] = _theme.MenuBgBrush;
            r["MenuBorder"] = _theme.MenuBorderBrush;
            r["MenuText"] = _theme.TextBrush;
            r["MenuHover"] = _theme.HoverBrush;
            r["ToolText"] = _theme.TextBrush;
            r["ToolHover"] = _theme.HoverBrush;
            r["ToolChecked"] = _theme.CheckedBrush;
            // UserControl 根背景也应用主题
            Background = _theme.ToolBgBrush;
            try { UiRefresh.Force(this); } catch { }
        }

        /// <summary>
        /// Each getter falls back to ThemeManager's static values when no instance theme exists,
        /// for example after unload, and the icon folder then defaults to "light".
        /// </summary>
        public AppTheme ThemeNow => _theme == null ? ThemeManager.CurrentTheme : _theme.Current;
        public Brush ToolBg => _theme == null ? ThemeManager.StaticToolBgBrush : _theme.ToolBgBrush;
        public Brush ToolText => _theme == null ? ThemeManager.StaticTextBrush : _theme.TextBrush;
        public Brush ToolHover => _theme == null ? ThemeManager.StaticHoverBrush : _theme.HoverBrush;
        public Brush ToolChecked => _theme == null ? ThemeManager.StaticCheckedBrush : _theme.CheckedBrush;
        public Brush MenuBg => _theme == null ? ThemeManager.StaticMenuBgBrush : _theme.MenuBgBrush;
        public Brush MenuBorder => _theme == null ? ThemeManager.StaticMenuBorderBrush : _theme.MenuBorderBrush;
        public string ThemeFolder => _theme == null ? "light" : _theme.IconFolder;

        /// <summary>
        /// Creates a theme only when none exists, so repeated Loaded events do not stack
        /// ThemeChanged subscriptions.
        /// </summary>
        private void EnsureTheme()
        {
            if (_theme != null)
                return;
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Flags are cleared first so that polling loops and queued callbacks see the unload even
        /// when a later step fails.
        /// </summary>
        private void ControlUI_OnUnloaded()
        {
            _uiUnloaded = true;
            _newsPolling = false;
            _funcSyncPolling = false;
            try { _windowFitTimer?.Stop(); } catch { }
            try { _newsTimer?.Stop(); } catch { }
            try { _newsOnceTimer?.Stop(); } catch { }
            try { _funcSyncTimer?.Stop(); } catch { }
            try { _funcSyncOnceTimer?.Stop(); } catch { }
            try { _hostCheckTimer?.Stop(); } catch { }
            try { _toastTimer?.Stop(); } catch { }
            try { _menuLongPressTimer?.Stop(); } catch { }
            try { _longPressTimer?.Stop(); } catch { }
            try { _reloadTimer?.Stop(); } catch { }
            try { _overflowDebounce?.Stop(); } catch { }
            // The same delegate instance is removed, then nulled so that the next Loaded
            // subscribes again.
            if (_cloudStatusHandler != null)
            {
                try { CloudSession.StatusChanged -= _cloudStatusHandler; } catch { }
                _cloudStatusHandler = null;
            }
            if (_newsChangedHandler != null)
            {
                try { NewsService.Changed -= _newsChangedHandler; } catch { }
                _newsChangedHandler = null;
            }
            // The field is nulled before Dispose, so code that runs during or after disposal sees
            // no theme and uses the static fallbacks.
            var theme = _theme;
            _theme = null;
            try { theme?.Dispose(); } catch { }
            try { if (ReferenceEquals(MainInstance, this)) MainInstance = null; } catch { }
        }

        /// <summary>
        /// May be raised off the UI thread, so the tooltip update is queued with BeginInvoke.
        /// </summary>
        private void OnCloudStatusChanged(string msg)
        {
            if (_uiUnloaded)
                return;
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checked again because the control can unload between queuing and running.
                    if (_uiUnloaded)
                        return;
                    try { UpdateLicenseTooltip(); } catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as the cloud handler: queue onto the dispatcher and skip the work if the
        /// control has unloaded.
        /// </summary>
        private void OnNewsChanged()
        {
            if (_uiUnloaded)
                return;
            try
            {
                Dispatcher.BeginInvoke(new Action(() => { if (!_uiUnloaded) UpdateNewsDots(); }));
            }
            catch { }
        }

        // ========== 图标加载 ==========

        private void LoadIcons()
        {
            // Reads the current theme's folder; the large logo has no text fallback, so it is
            // simply left without a source when loading fails.
            var folder = _theme.IconFolder;
            SetIcon(ImgLogo, "logo", TxtLogo, folder);
            ImgLogoBig.Source = IconLoader.Load("logo", folder);
            SetIcon(ImgSearch, "search", TxtSearch, folder);
            SetIcon(ImgFav, "fav", TxtFav, folder);
        }

        /// <summary>
        /// Shows the image when the icon loads and otherwise hides it and shows the text
        /// placeholder; txt may be null.
        /// </summary>
        private void SetIcon(Image img, string name, TextBlock txt, string themeFolder)
        {
            var bmp = IconLoader.Load(name, themeFolder);
            if (bmp != null)
            {
                img.Source = bmp;
                img.Visibility = Visibility.Visible;
                if (txt != null) txt.Visibility = Visibility.Collapsed;
                return;
            }
            img.Source = null;
            img.Visibility = Visibility.Collapsed;
            if (txt != null) txt.Visibility = Visibility.Visible;
        }

        private BitmapImage _qrWechat;
        private BitmapImage _qrDouyin;
        private bool _qrShowingDouyin;

        /// <summary>
        /// Always starts on the first image, whatever was shown before.
        /// </summary>
        private void LoadQrcode()
        {
            _qrWechat = LoadQrcodeImage("pack://application:,,,/Start;component/assets/qrcode.png");
            _qrDouyin = LoadQrcodeImage("pack://application:,,,/Start;component/assets/douyin_qr.png");
            _qrShowingDouyin = false;
            ApplyQrcodeState();
            // Logs only when both images are missing; if just one is missing, ApplyQrcodeState
            // falls back to the other.
            if (_qrWechat == null && _qrDouyin == null)
            {
                CuiLog("二维码资源未找到");
            }
        }

        /// <summary>
        /// Static, and returns null on a missing resource or any load error, logging only the first
        /// line of the message.
        /// </summary>
        private static BitmapImage LoadQrcodeImage(string uriText)
        {
            try
            {
                var info = System.Windows.Application.GetResourceStream(
                    new System.Uri(uriText, System.UriKind.Absolute));
                if (info == null) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = info.Stream;
                // OnLoad decodes the whole stream during EndInit, so the bitmap no longer needs
                // the stream afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // A frozen bitmap cannot be changed and can be shared across threads.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                CuiLog("二维码加载异常: " + ex.Message.Split('\n')[0]);
                return null;
            }
        }

        private void ApplyQrcodeState()
        {
            if (ImgQrcode == null) return;
            // Example: the second image is requested but failed to load, so the flag goes back to
            // false and the first image is shown.
            if (_qrShowingDouyin && _qrDouyin == null) _qrShowingDouyin = false;
            var src = _qrShowingDouyin ? _qrDouyin : _qrWechat;
            // If the chosen image is null, the other one is used; when both are null the source
            // stays null.
            if (src == null) src = _qrWechat ?? _qrDouyin;
            ImgQrcode.Source = src;
            // The labels follow the flag, not the image that ends up shown; each optional element
            // is null-checked.
            bool dy = _qrShowingDouyin;
            ImgQrcode.ToolTip = dy ? "抖音：插件教程与未来计划；点击切换微信二维码" : "微信扫码联系；点击切换抖音二维码";
            if (TxtQrcodeTip != null) TxtQrcodeTip.Text = dy ? "抖音号 100000001" : "微信联系";
            if (TxtQrcodeHint != null) TxtQrcodeHint.Text = dy ? "点一下切回微信码" : "点一下切换抖音码";
            if (QrcodeSwitch != null) QrcodeSwitch.ToolTip = dy ? "当前：抖音教程与计划（点击切换微信）" : "当前：微信联系（点击切换抖音）";
        }
    }
}
