/*
 * Hosts a custom function's WPF content inside a dockable panel and keeps the panel's colors in
 * step with the host application's theme. The constructor applies the theme brushes first. It then
 * puts in the element returned by the function's CreateUI, or an error message if that call
 * throws. A ThemeManager is created lazily, created again on each Loaded and disposed on Unloaded.
 * ApplyTheme pushes its brushes into Background, Foreground and five resource keys that child
 * content can look up.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corel.Interop.VGCore;
using Color = System.Windows.Media.Color;

namespace Start
{
    /// <summary>
    /// 定制 Docker 可停靠面板基类。
    /// AppUI.xslt 通过 wpfhost 引用其派生类。
    /// </summary>
    public abstract class CustomDockerBase : UserControl
    {
        private readonly object _app;
        private ThemeManager _theme;
        private bool _themeDisposed;

        protected CustomDockerBase(object app, ICustomFunction func)
        {
            _app = app;
            Dpi.ApplyCrisp(this);
            EnsureTheme();
            ApplyTheme();

            try
            {
                // A null function, or a CreateUI result that is not a FrameworkElement, leaves
                // Content unset, so only the themed background shows.
                var ui = func?.CreateUI(app) as FrameworkElement;
                if (ui != null) Content = ui;
            }
            catch (Exception ex)
            {
                Content = new TextBlock { Text = "定制功能加载失败：" + ex.Message, Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
            }

            Loaded += (s, e) => { EnsureTheme(); ApplyTheme(); };
            Unloaded += (s, e) => DisposeTheme();
        }

        private void EnsureTheme()
        {
            if (_theme != null) return;
            // Cleared here so that a later Unloaded can dispose this new manager; DisposeTheme
            // sets it to stop a repeated call from disposing twice.
            _themeDisposed = false;
            try
            {
                _theme = new ThemeManager((Corel.Interop.VGCore.Application)_app);
                var bound = _theme;
                _theme.ThemeChanged += () =>
                {
                    // Only the manager that is still current reacts. After DisposeTheme clears
                    // _theme or a reload replaces it, events from the old instance are ignored.
                    if (ReferenceEquals(_theme, bound)) ApplyTheme();
                };
            }
            catch { }
        }

        private void DisposeTheme()
        {
            if (_themeDisposed) return;
            _themeDisposed = true;
            var t = _theme;
            _theme = null;
            try { t?.Dispose(); } catch { }
        }

        private void ApplyTheme()
        {
            EnsureTheme();
            // Dark fallback colors, used when no ThemeManager could be created or when reading its
            // brushes throws.
            Brush bg = new SolidColorBrush(Color.FromRgb(0x23, 0x23, 0x23));
            Brush fg = new SolidColorBrush(Color.FromRgb(0xD6, 0xD6, 0xD6));
            Brush border = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
            try
            {
                if (_theme != null)
                {
                    _theme.DetectTheme();
                    bg = _theme.ToolBgBrush;
                    fg = _theme.TextBrush;
                    border = _theme.MenuBorderBrush;
                }
            }
            catch { }

            Background = bg;
            Foreground = fg;
            Resources["ThemeBg"] = bg;
            Resources["ThemeText"] = fg;
            // Hover and checked states reuse the background brush.
            Resources["ThemeHover"] = bg;
            Resources["ThemeChecked"] = bg;
            Resources["ThemeBorder"] = border;
        }
    }
}
