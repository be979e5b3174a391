/*
 * Shows a modal dialog with one text box and OK/Cancel buttons, and returns the trimmed text, or
 * null when cancelled or closed. Both Ask overloads only choose brushes and delegate to AskCore.
 * The first uses fixed dark grays, while the second takes the window, text and border brushes from
 * a ThemeManager.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Start
{
    /// <summary>
    /// 极简的输入框（替代 VB 的 InputBox）。
    /// </summary>
    public static class Prompt
    {
        /// <summary>兼容旧调用：默认深灰配色。</summary>
        public static string Ask(string title, string defaultValue)
        {
            return AskCore(title, defaultValue,
                new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)), Brushes.White,
                new SolidColorBrush(Color.FromRgb(0x38, 0x38, 0x38)),
                new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)));
        }

        /// <summary>随主题配色的输入框（与面板同明暗）。</summary>
        public static string Ask(string title, string defaultValue, ThemeManager theme)
        {
            // theme must not be null; its IsDark decides whether the input field is near-black or
            // white.
            bool dark = theme.IsDark;
            return AskCore(title, defaultValue,
                theme.MenuBgBrush, theme.TextBrush,
                new SolidColorBrush(dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White),
                theme.MenuBorderBrush);
        }

        static string AskCore(string title, string defaultValue,
            Brush winBg, Brush text, Brush inputBg, Brush inputBorder)
        {
            var win = new Window
            {
                Title = title,
                Width = 320,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Background = winBg
            };

            var panel = new StackPanel { Margin = new Thickness(14) };
            var box = new TextBox
            {
                Text = defaultValue ?? "",
                FontSize = 14,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 6, 0, 14),
                Foreground = text,
                Background = inputBg,
                BorderBrush = inputBorder,
                CaretBrush = text
            };
            // This runs before the window is shown; the Loaded handler repeats it after focusing,
            // so typing replaces the default text.
            box.SelectAll();
            panel.Children.Add(box);

            var btns = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var ok = new Button { Content = "确定", Width = 72, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "取消", Width = 72, Height = 28 };
            btns.Children.Add(ok);
            btns.Children.Add(cancel);
            panel.Children.Add(btns);
            win.Content = panel;

            string result = null;
            // OK keeps the dialog open and refocuses the box while the trimmed text is empty, so
            // an empty answer is never returned.
            ok.Click += (s, e) =>
            {
                string v = box.Text.Trim();
                if (v.Length == 0) { box.Focus(); return; }
                result = v;
                // Setting DialogResult closes the dialog and makes ShowDialog return.
                win.DialogResult = true;
            };
            cancel.Click += (s, e) => win.DialogResult = false;
            // Enter raises the OK button's Click, so it goes through the same empty-text check.
            box.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };

            win.Loaded += (s, e) => { box.Focus(); box.SelectAll(); };

            // Blocks until the dialog closes; closing from the title bar leaves result null, the
            // same as Cancel.
            win.ShowDialog();
            return result;
        }
    }
}
