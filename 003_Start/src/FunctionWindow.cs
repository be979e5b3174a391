/*
 * Hosts a PanelUI for one function tag in a floating window, using its own ThemeManager for the
 * background brush. On load it restores geometry saved per tag if that rectangle still overlaps
 * the virtual screen. Otherwise it centres over the host application's window, or asks for screen
 * centring if that window cannot be read. Geometry is saved on closing, and the theme manager is
 * disposed on closed.
 */
using System.Windows;

namespace Start
{
    /// <summary>
    /// Floating window hosting one function's PanelUI. Remembers last size/position.
    /// </summary>
    public class FunctionWindow : Window
    {
        private readonly Corel.Interop.VGCore.Application _app;
        private readonly string _tag;
        private readonly ThemeManager _theme;

        public FunctionWindow(Corel.Interop.VGCore.Application app, string tag)
        {
            _app = app;
            _tag = tag;

            // Each window owns its ThemeManager, which is disposed in the Closed handler.
            _theme = new ThemeManager(app);

            // The title falls back to the raw tag when the catalog has no entry for it.
            var def = Start.FunctionCatalog.All.Find( d => d.Tag == tag);
            Title = "Start - " + (def != null ? def.Name : tag);
            Width = 300; Height = 340; MinWidth = 200; MinHeight = 160;
            // Manual placement leaves positioning to OnLoaded.
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            Background = _theme.MenuBgBrush;          // dark/light functional area

            Content = new PanelUI(app, tag);

            Loaded += OnLoaded;
            Closing += OnClosing;
            Closed += (s, e) => { try { _theme.Dispose(); } catch { } };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Rect saved;
            // Example: a saved X of -2000 and width 300 on a virtual screen starting at 0 gives
            // Right -1700, which is not greater than 0. The saved rect is ignored and the window
            // is centred instead.
            if (PanelPositionStore.TryGet(_tag, out saved) && IsOnScreen(saved))
            {
                Left = saved.X; Top = saved.Y; Width = saved.Width; Height = saved.Height;
                return;
            }
            // default: centered over the host app window
            try
            {
                var aw = _app.AppWindow;
                // Example: host Left 100 and Width 1200 with a window Width of 300 gives Left =
                // 100 + (1200 - 300) / 2 = 550.
                Left = aw.Left + (aw.Width - Width) / 2;
                Top = aw.Top + (aw.Height - Height) / 2;
            }
            catch
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// Left and Top are NaN when the window was never positioned. In that case nothing is
        /// saved.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // remember last geometry
            if (!double.IsNaN(Left) && !double.IsNaN(Top))
                PanelPositionStore.Save(_tag, new Rect(Left, Top, Width, Height));
        }

        private static bool IsOnScreen(Rect r)
        {
            // This is an overlap test, so any partial overlap with the virtual screen counts as on
            // screen.
            double vx = SystemParameters.VirtualScreenLeft, vy = SystemParameters.VirtualScreenTop;
            return r.Right > vx && r.Left < vx + SystemParameters.VirtualScreenWidth &&
                   r.Bottom > vy && r.Top < vy + SystemParameters.VirtualScreenHeight;
        }
    }
}
