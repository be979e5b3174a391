/*
 * Shows a feature panel in its own window, owned by the host application's main window. A static
 * dictionary keyed by tag, ignoring case, keeps at most one window per tag. Show brings an
 * existing window forward instead of opening a second one. The window saves its position and width
 * to PanelPositionStore on closing and restores them on load when the saved rectangle still
 * overlaps the virtual screen. Otherwise it places itself in the upper part of the work area.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Application = Corel.Interop.VGCore.Application;

namespace Start
{
    /// <summary>功能独立窗口：同一 tag 只保留一个窗口，并记住位置。</summary>
    public class QopsWindowHost : Window
    {
        private static readonly Dictionary<string, QopsWindowHost> Open = new Dictionary<string, QopsWindowHost>(StringComparer.OrdinalIgnoreCase);
        private readonly string _tag;
        private readonly Application _app;

        private QopsWindowHost(Application app, string tag, string title, FrameworkElement panel)
        {
            _tag = tag; _app = app;
            Title = title;
            // The width is fixed between 240 and 620, and the height follows the content, so only
            // the width is restored later.
            Width = 430; MinWidth = 240; MaxWidth = 620; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanResize; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.Manual;
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
            try { Background = ThemeManager.StaticMenuBgBrush; }
            catch { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 48)); }
            // The fallback covers both a throwing theme accessor and one that returns null.
            if (Background == null) Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 48));
            Content = new Border { Padding = new Thickness(0), Child = panel };
            TextInputFix.Attach(this);
            // 以 CDR 主窗口作为所有者窗口
            AttachToCdrMainWindow();
            SourceInitialized += (s, e) => AttachToCdrMainWindow();
            Loaded += OnLoaded;
            Closing += OnClosing;
            // The entry is removed only if it still points to this instance, so a window that
            // replaced it under the same tag stays registered.
            Closed += (s, e) => { QopsWindowHost cur; if (Open.TryGetValue(_tag, out cur) && cur == this) Open.Remove(_tag); };
            Activated += (s, e) => { try { panel.Focus(); } catch { } };
        }

        public static void Show(Application app, string tag, string title, FrameworkElement panel)
        {
            if (panel == null) return;
            QopsWindowHost existing;
            // When a window is reused, the panel passed in is not used. Turning Topmost on and
            // back off raises the window without leaving it topmost. If any step throws, the entry
            // is dropped and a new window is opened.
            if (Open.TryGetValue(tag, out existing) && existing != null)
            {
                try
                {
                    if (!existing.IsVisible) existing.Show();
                    if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                    bool t = existing.Topmost;
                    existing.Topmost = true;
                    existing.Topmost = t;
                    existing.Activate();
                    return;
                }
                catch { Open.Remove(tag); }
            }
            var host = new QopsWindowHost(app, tag, title, panel);
            Open[tag] = host;
            host.Show();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Rect saved;
            if (PanelPositionStore.TryGet(_tag, out saved) && IsOnScreen(saved))
            {
                Left = saved.X; Top = saved.Y;
                // The saved width applies only above MinWidth (240). Height is left to
                // SizeToContent.
                if (saved.Width > MinWidth) Width = saved.Width;
                return;
            }
            Rect area = SystemParameters.WorkArea;
            Left = area.Left + (area.Width - Width) / 2;
            // The window is centred horizontally. With a 1040-high work area, (1040-320)/4 = 180
            // below the top; with 600, the result 70 is raised to the minimum of 80.
            Top = area.Top + Math.Max(80, (area.Height - 320) / 4);
        }

        private void AttachToCdrMainWindow()
        {
            try
            {
                IntPtr ownerHwnd = ControlUI.CdrMainHandle();
                if (ownerHwnd == IntPtr.Zero) return;
                var helper = new WindowInteropHelper(this);
                // EnsureHandle creates the HWND before the window is shown, so the owner can be
                // set already in the constructor.
                if (helper.Handle == IntPtr.Zero)
                    helper.EnsureHandle();
                if (helper.Owner != ownerHwnd)
                    helper.Owner = ownerHwnd;
            }
            catch { }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // NaN coordinates skip the save. A negative ActualHeight is stored as 0.
            try { if (!double.IsNaN(Left) && !double.IsNaN(Top)) PanelPositionStore.Save(_tag, new Rect(Left, Top, Width, Math.Max(0, ActualHeight))); }
            catch { }
        }

        /// <summary>
        /// Any partial overlap counts. A rectangle hanging half off the left edge still passes, so
        /// only windows that are fully off screen are re-placed.
        /// </summary>
        private static bool IsOnScreen(Rect r)
        {
            double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
            return r.Right > vl && r.Left < vl + SystemParameters.VirtualScreenWidth
                && r.Bottom > vt && r.Top < vt + SystemParameters.VirtualScreenHeight;
        }
    }
}
