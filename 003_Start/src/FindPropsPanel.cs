/*
 * Builds a borderless, resizable WPF search window that lists the objects matching a typed query
 * and lets the user jump to one. Every edit of the search box calls DoSearch, which asks the
 * service for matches and a scanned count, then RefreshList rebuilds the whole result list.
 * BuildRow creates one row per match, with a focus button and double-click handling. ApplyTheme
 * sets colours from the theme manager and also rebuilds the list, because rows copy the brushes
 * that exist when they are built. The last window position is kept in a static dictionary, so it
 * survives between instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Start
{
    public class FindPropsPanel : Window
    {
        /// <summary>
        /// Shared by all instances under one fixed key, so a reopened panel starts where the last
        /// one was closed. Only X and Y are read back.
        /// </summary>
        private static readonly Dictionary<string, Rect> _pos = new Dictionary<string, Rect>();
        private readonly dynamic _app;
        private readonly AdvancedPropsService _svc;
        private readonly ThemeManager _theme;
        private readonly StackPanel _list;
        private readonly TextBox _tbSearch;
        /// <summary>
        /// Starts empty, so the ApplyTheme call in the constructor can list nothing before the
        /// first search runs.
        /// </summary>
        private List<dynamic> _currentResults = new List<dynamic>();
        private Brush _textBrush, _inputBg, _btnBg, _borderBrush;
        private Brush _orangeBrush = new SolidColorBrush(Color.FromRgb(242, 152, 61));

        public FindPropsPanel(object app, AdvancedPropsService svc)
        {
            _app = app; _svc = svc;
            // Lets a WPF window shown modelessly from a Windows Forms host receive keyboard input.
            // Failures are ignored, so the window still opens without it.
            try { ElementHost.EnableModelessKeyboardInterop(this); } catch { }
            // Sets the owner to the process main window, so the panel stays above the host window.
            try { var h = new System.Windows.Interop.WindowInteropHelper(this); h.Owner = Process.GetCurrentProcess().MainWindowHandle; } catch { }

            Title = "查找属性对象"; Width = 420; Height = 600; MinWidth = 360; MinHeight = 300;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResize;
            // CaptionHeight matches the 34-pixel header, so the header area acts as the title bar.
            // The 6-pixel border keeps the frameless window resizable.
            WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = 34, ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0), CornerRadius = new System.Windows.CornerRadius(0)
            });
            if (_pos.ContainsKey("查找属性")) { Left = _pos["查找属性"].X; Top = _pos["查找属性"].Y; }

            var root = new DockPanel();

            // ============ 标题栏 ============
            var header = new Grid { Height = 34 };
            header.ColumnDefinitions.Add(new ColumnDefinition());       // *
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // auto
            var titleLabel = new TextBlock { Text = "查找属性对象", FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            var closeBtn = new Button
            {
                Content = "✕", Width = 30, Height = 30, Margin = new Thickness(0, 2, 4, 2),
                BorderThickness = new Thickness(1), FontSize = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            Grid.SetColumn(titleLabel, 0);
            Grid.SetColumn(closeBtn, 1);
            header.Children.Add(titleLabel);
            header.Children.Add(closeBtn);
            // DragMove throws when the left button is no longer pressed, so the exception is
            // swallowed.
            header.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            closeBtn.Click += (s, e) => Close();
            // Without this, the chrome would treat clicks on the button as caption clicks, and
            // Close would never run.
            WindowChrome.SetIsHitTestVisibleInChrome(closeBtn, true);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            // ============ 搜索框 ============
            var searchPanel = new Grid
            {
                Margin = new Thickness(10, 8, 10, 6),
            };
            searchPanel.ColumnDefinitions.Add(new ColumnDefinition());
            _tbSearch = new TextBox
            {
                Height = 36, FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1), Padding = new Thickness(10, 0, 10, 0),
                Tag = "输入查找内容"
            };
            // This overlay sits in the same grid cell as the text box. IsHitTestVisible is false,
            // so clicks pass through to the box.
            var placeholder = new TextBlock
            {
                Text = "输入查找内容", Foreground = new SolidColorBrush(Color.FromRgb(128,128,128)),
                FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0), IsHitTestVisible = false,
                Opacity = 0.6
            };
            _tbSearch.TextChanged += (s, e) =>
            {
                placeholder.Visibility = string.IsNullOrEmpty(_tbSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            };
            var searchStack = new Grid();
            searchStack.Children.Add(_tbSearch);
            searchStack.Children.Add(placeholder);
            Grid.SetColumn(searchStack, 0);
            searchPanel.Children.Add(searchStack);
            DockPanel.SetDock(searchPanel, Dock.Top);
            root.Children.Add(searchPanel);

            // ============ 列表 ============
            _list = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            var scroll = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 0) };
            root.Children.Add(scroll);

            Content = root;

            // Width and Height are saved along with the position.
            Closed += (s, e) => { _pos["查找属性"] = new Rect(Left, Top, Width, Height); };

            // This is the second TextChanged handler: each keystroke runs a new search and
            // rebuilds the list.
            _tbSearch.TextChanged += (s, e) => DoSearch();

            // ApplyTheme runs only after Content is set, because it casts Content to the
            // DockPanel. Its RefreshList call shows an empty list until DoSearch fills in real
            // results.
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();

            DoSearch();
        }

        private void DoSearch()
        {
            // The query is trimmed before it is passed on, so leading and trailing spaces do not
            // affect matching.
            _currentResults = _svc.FindShapes(_tbSearch.Text.Trim(), out int scanned);
            RefreshList(scanned);
        }

        /// <summary>
        /// When called from ApplyTheme, no count is passed, so the label shows 0 scanned shapes.
        /// </summary>
        private void RefreshList(int scanned = 0)
        {
            // The whole list is rebuilt each time, count label first, then one row per result.
            _list.Children.Clear();

            var countLabel = new TextBlock
            {
                Text = $"扫描 {scanned} 个形状，找到 {_currentResults.Count} 个属性对象",
                FontSize = 12, Foreground = _textBrush, Margin = new Thickness(10, 4, 10, 4), Opacity = 0.7
            };
            _list.Children.Add(countLabel);

            foreach (var shape in _currentResults)
            {
                // If reading a result's properties or summary throws, that row is skipped. The
                // count label can then report more objects than rows are shown.
                try
                {
                    var p = _svc.GetProps(shape);
                    var row = BuildRow(p.Summary(), shape);
                    _list.Children.Add(row);
                }
                catch { }
            }

            // When nothing matched, the no-data message appears below the count label.
            if (_currentResults.Count == 0)
            {
                var noData = new TextBlock
                {
                    Text = "未找到匹配的属性对象", FontSize = 14, Foreground = _textBrush,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0),
                    Opacity = 0.6
                };
                _list.Children.Add(noData);
            }
        }

        /// <summary>
        /// The container holds the row plus a one-pixel separator. Both use brushes read at build
        /// time, so they change colour only when the list is rebuilt.
        /// </summary>
        private UIElement BuildRow(string summary, dynamic shape)
        {
            var container = new StackPanel();
            var row = new Grid
            {
                Margin = new Thickness(8, 2, 8, 2),
                Cursor = Cursors.Hand
            };
            // The summary takes the remaining width and is trimmed with an ellipsis, so the
            // auto-sized focus button is never pushed out.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new TextBlock
            {
                Text = summary, FontSize = 14, Foreground = _textBrush, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 8, 8, 8), TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(text, 0);
            row.Children.Add(text);

            var focusBtn = new Button
            {
                Width = 32, Height = 32,
                Background = _orangeBrush,
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
                Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "聚焦到该对象"
            };
            Grid.SetColumn(focusBtn, 1);
            row.Children.Add(focusBtn);

            // 双击聚焦 —— 在 MouseLeftButtonDown 的 ClickCount==2 中处理
            row.MouseLeftButtonDown += (s, e) =>
            {
                // A single click does nothing. Only the second click of a double-click focuses the
                // object.
                if (e.ClickCount == 2)
                {
                    try { _svc.FocusShape(shape); } catch (Exception ex) { MessageBox.Show("聚焦失败: " + ex.Message); }
                }
            };

            // Focus failures are shown to the user with the exception message instead of escaping
            // the event handler.
            focusBtn.Click += (s, e) => { try { _svc.FocusShape(shape); } catch (Exception ex) { MessageBox.Show("聚焦失败: " + ex.Message); } };

            container.Children.Add(row);

            // 分割线
            var sep = new Border { Height = 1, Background = _borderBrush, Margin = new Thickness(8, 0, 8, 0) };
            container.Children.Add(sep);

            return container;
        }

        private void ApplyTheme()
        {
            // The dark and light branches pick a background, text, input, button and border
            // colour. The brushes are stored in fields so that later rows can use them.
            bool dark = _theme.IsDark;
            Background = new SolidColorBrush(dark ? Color.FromRgb(43, 43, 43) : Color.FromRgb(244, 244, 244));
            _textBrush = new SolidColorBrush(dark ? Color.FromRgb(214, 214, 214) : Color.FromRgb(43, 43, 43));
            _inputBg = new SolidColorBrush(dark ? Color.FromRgb(31, 31, 31) : Colors.White);
            _btnBg = new SolidColorBrush(dark ? Color.FromRgb(58, 58, 60) : Color.FromRgb(236, 236, 236));
            _borderBrush = new SolidColorBrush(dark ? Color.FromRgb(85, 85, 85) : Color.FromRgb(170, 170, 170));

            // 标题栏
            var header = (Grid)((DockPanel)Content).Children[0];
            header.Background = new SolidColorBrush(dark ? Color.FromRgb(34, 34, 36) : Color.FromRgb(228, 228, 228));
            ((TextBlock)header.Children[0]).Foreground = _textBrush;
            var closeBtn = (Button)header.Children[1];
            closeBtn.Background = _btnBg;
            closeBtn.Foreground = _textBrush;
            closeBtn.BorderBrush = _borderBrush;

            // 搜索框
            _tbSearch.Background = _inputBg;
            _tbSearch.Foreground = _textBrush;
            _tbSearch.BorderBrush = _borderBrush;

            // The list is rebuilt because the existing rows hold the old text and border brushes.
            RefreshList();
        }
    }
}
