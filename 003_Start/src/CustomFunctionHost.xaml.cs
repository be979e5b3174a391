/*
 * Shows a custom function's UI, or a ready-made panel, inside ContentHost, and keeps that choice
 * in static fields so that any host instance can restore it. Show and ShowPanel record the request
 * as pending. If a live host exists, they load it at once on its UI thread. Either way they then
 * ask the host application's FrameWork to show a docker by its GUID. A newly built host loads
 * whatever is pending, and its Loaded handler reloads the remembered content if ContentHost is
 * still empty. Theme brushes come from ThemeManager, with dark fallback colours if that fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Start
{
    /// <summary>
    /// 系统定制功能宿主。
    /// </summary>
    public partial class CustomFunctionHost : UserControl
    {
        /// <summary>
        /// Show and ShowPanel each clear the other's pending field, so only the latest request
        /// waits for a host to be constructed.
        /// </summary>
        internal static ICustomFunction PendingFunction;
        internal static FrameworkElement PendingPanel;
        /// <summary>
        /// _currentFunction and _currentPanel are mutually exclusive: LoadPanel and LoadFunction
        /// set one and null the other. Being static, they outlive any single host instance.
        /// </summary>
        private static ICustomFunction _currentFunction;
        private static FrameworkElement _currentPanel;
        /// <summary>
        /// Points at the most recently constructed host. Show and ShowPanel push content only into
        /// this instance.
        /// </summary>
        private static CustomFunctionHost _instance;
        private readonly object _app;
        private ThemeManager _theme;

        public CustomFunctionHost(object app)
        {
            InitializeComponent();
            Dpi.ApplyCrisp(this);

            _app = app;
            _instance = this;

            Unloaded += (s, e) => 
            {
                // The check keeps a newer host, created before this one unloads, from losing its
                // registration.
                if (_instance == this) _instance = null;
            };

            Loaded += (s, e) =>
            {
                // Restores the remembered content when a reloaded view has an empty ContentHost. A
                // panel is checked before a function.
                if (ContentHost.Content == null && _currentPanel != null)
                {
                    LoadPanel(_currentPanel);
                }
                else if (ContentHost.Content == null && _currentFunction != null)
                {
                    LoadFunction(_currentFunction);
                }
            };

            var panel = PendingPanel;
            if (panel != null)
            {
                LoadPanel(panel);
                PendingPanel = null;
            }

            // Falling back to _currentFunction lets a recreated host rebuild the last function's
            // UI by calling CreateUI again. After LoadPanel, _currentFunction is null, so only a
            // pending function can replace that panel here.
            var func = PendingFunction ?? _currentFunction;
            if (func != null)
            {
                LoadFunction(func);
                PendingFunction = null;
            }

            ApplyTheme();
        }

        private void ApplyTheme()
        {
            // These fixed dark brushes stay in use if creating ThemeManager or detecting the theme
            // throws.
            Brush bg = new SolidColorBrush(Color.FromRgb(35, 35, 35));
            Brush fg = new SolidColorBrush(Color.FromRgb(214, 214, 214));
            Brush border = new SolidColorBrush(Color.FromRgb(85, 85, 85));

            try
            {
                // The manager is created and subscribed only once, so later ThemeChanged reruns of
                // this method do not add duplicate handlers.
                if (_theme == null)
                {
                    _theme = new ThemeManager(_app);
                    _theme.ThemeChanged += ApplyTheme;
                }
                _theme.DetectTheme();

                bg = _theme.ToolBgBrush;
                fg = _theme.TextBrush;
                border = _theme.MenuBorderBrush;
            }
            catch
            {
            }

            Background = bg;
            Foreground = fg;

            Resources["ThemeBg"] = bg;
            Resources["ThemeText"] = fg;
            // Hover and checked states get the same brush as the background.
            Resources["ThemeHover"] = bg;
            Resources["ThemeChecked"] = bg;
            Resources["ThemeBorder"] = border;
        }

        public static void Show(ICustomFunction func, object app, string dockerGuid)
        {
            if (func == null) return;

            // 先保存待加载函数
            PendingFunction = func;
            PendingPanel = null;

            // 如果CustomFunctionHost视图已存在，立即加载新函数
            if (_instance != null)
            {
                // Invoke runs synchronously on the host's UI thread, because Show may be called
                // from another thread.
                _instance.Dispatcher.Invoke(() =>
                {
                    _instance.LoadFunction(func);
                    PendingFunction = null; // 加载后清除，避免重复加载
                });
            }

            try
            {
                // The call is late-bound, so a host object without FrameWork.ShowDocker throws at
                // runtime and the exception is swallowed. Content already loaded stays in place.
                dynamic dyn = app;
                dyn.FrameWork.ShowDocker(dockerGuid);
            }
            catch
            {
            }
        }

        public static void ShowPanel(FrameworkElement panel, object app, string dockerGuid)
        {
            if (panel == null) return;

            PendingPanel = panel;
            PendingFunction = null;

            if (_instance != null)
            {
                _instance.Dispatcher.Invoke(() =>
                {
                    _instance.LoadPanel(panel);
                    PendingPanel = null;
                });
            }

            try
            {
                dynamic dyn = app;
                dyn.FrameWork.ShowDocker(dockerGuid);
            }
            catch
            {
            }
        }

        private void LoadPanel(FrameworkElement panel)
        {
            _currentFunction = null;
            _currentPanel = panel;
            ContentHost.Content = panel;
        }

        private void LoadFunction(ICustomFunction func)
        {
            _currentFunction = func;
            _currentPanel = null;
            try
            {
                // If CreateUI returns null, the previous content stays visible even though
                // _currentFunction now names the new function.
                var content = func.CreateUI(_app);
                if (content != null)
                {
                    ContentHost.Content = content;
                }
            }
            catch (Exception ex)
            {
                // A throwing CreateUI is replaced by a wrapped text block carrying the exception
                // message, so the host never stays blank after a failed load.
                ContentHost.Content = new TextBlock
                {
                    Text = "定制功能加载失败：" + ex.Message,
                    Margin = new Thickness(12),
                    TextWrapping = TextWrapping.Wrap
                };
            }
        }
    }
}
