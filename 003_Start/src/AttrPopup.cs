/*
 * Shows a themed, borderless list window of preset strings for one title, where the user can add,
 * filter, delete, rename or pick an entry by double-click. All entries for all titles live in a
 * shared static dictionary, which is loaded lazily from the settings store and rewritten in full
 * after each change. Window size and position are saved per title when the window closes and
 * restored on the next open. The constructor builds the layout first and applies the theme last,
 * because ApplyTheme calls Refresh, which needs the finished layout.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace Start
{
    public class AttrPopup : Window
    {
        private readonly string _title;
        private readonly ThemeManager _theme;

        /// <summary>
        /// Shared by every popup and by AddValue, keyed by title; each list keeps insertion order
        /// and may hold duplicates added through the add button.
        /// </summary>
        internal static readonly Dictionary<string, List<string>> _data = new Dictionary<string, List<string>>();
        /// <summary>
        /// Last bounds of each title's window, kept only for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, Rect> _pos = new Dictionary<string, Rect>();

        private Grid _titleBar;
        private TextBlock _tbTitle;
        private Button _btnClose;
        private Border _sep;
        private TextBox _tbAdd;
        private Button _btnAdd;

        /// <summary>
        /// Placeholder brushes; ApplyTheme replaces all four before any row is built.
        /// </summary>
        private Brush _textBrush = new SolidColorBrush(Color.FromRgb(214, 214, 214));
        private Brush _inputBg = new SolidColorBrush(Color.FromRgb(31, 31, 31));
        private Brush _btnBg = new SolidColorBrush(Color.FromRgb(58, 58, 60));
        private Brush _borderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));

        private const string DataPanel = "属性预设";
        private const string WindowPanel = "属性预设窗口";
        private static bool _dataLoaded;

        public event Action<string> Selected;

        private static void EnsureDataLoaded()
        {
            if (_dataLoaded) return;
            // The flag is set only after a complete load, so a failed load is retried on the next
            // call.
            try
            {
                var s = PanelSettingsStore.Load(DataPanel, true);
                foreach (var kv in s)
                {
                    // Only keys prefixed "v:" hold preset lists; any other key in the panel is
                    // ignored.
                    if (!kv.Key.StartsWith("v:")) continue;
                    var key = kv.Key.Substring(2);
                    var list = new List<string>();
                    // Items are comma-joined and each is URL-escaped by SaveData, so a value
                    // containing a comma survives the round trip; an item that fails to unescape
                    // is kept raw.
                    foreach (var item in (kv.Value ?? "").Split(','))
                        if (!string.IsNullOrWhiteSpace(item)) { try { list.Add(Uri.UnescapeDataString(item)); } catch { list.Add(item); } }
                    _data[key] = list;
                }
                _dataLoaded = true;
            }
            catch { }
        }

        internal static void EnsureLoaded() { EnsureDataLoaded(); }

        internal static void SaveData()
        {
            // Loading first means the save is built from the stored lists plus in-memory changes.
            // If loading still fails, nothing is written, so the stored panel is not replaced by a
            // partial set.
            EnsureDataLoaded();
            if (!_dataLoaded) return;
            try
            {
                var s = new Dictionary<string, string>();
                foreach (var kv in _data)
                    s["v:" + kv.Key] = string.Join(",", kv.Value.ConvertAll(s2 => Uri.EscapeDataString(s2)).ToArray());
                PanelSettingsStore.Save(DataPanel, s);
            }
            catch { }
        }

        private static double ParseDouble(string text, double def)
        {
            // Returns def when text does not parse, e.g. ParseDouble("abc", 5) gives 5.
            double v; return double.TryParse(text, out v) ? v : def;
        }

        public AttrPopup(string title, dynamic app)
        {
            _title = title;
            EnsureDataLoaded();

            Width = 360; Height = 560;
            Title = title;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            MinWidth = 320; MinHeight = 300;

            // Restore size/position
            var saved = PanelSettingsStore.Load(WindowPanel);
            string ws, hs;
            // Saved sizes are accepted only from the minimum up to, but not including, 2000; a
            // stored width of 250 is below MinWidth 320 and is ignored.
            if (saved.TryGetValue("w:" + title, out ws)) { double w; if (double.TryParse(ws, out w) && w >= MinWidth && w < 2000) Width = w; }
            if (saved.TryGetValue("h:" + title, out hs)) { double h; if (double.TryParse(hs, out h) && h >= MinHeight && h < 2000) Height = h; }
            string xs, ys;
            double x, y;
            // Both coordinates must exist and parse; otherwise the in-memory bounds from an
            // earlier close in this process are used if present.
            if (saved.TryGetValue("x:" + title, out xs) && saved.TryGetValue("y:" + title, out ys)
                && double.TryParse(xs, out x) && double.TryParse(ys, out y))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = x; Top = y;
            }
            else if (_pos.ContainsKey(title)) { Left = _pos[title].X; Top = _pos[title].Y; }

            // CaptionHeight matches the 34-pixel custom title bar, so that strip acts as the drag
            // area.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 34,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0)
            });

            // A rect remembered in this process overrides the persisted x/y, so the window reopens
            // where it was last closed.
            if (_pos.ContainsKey(title)) { Left = _pos[title].X; Top = _pos[title].Y; }

            var root = new DockPanel();

            _titleBar = new Grid { Height = 34 };
            _titleBar.ColumnDefinitions.Add(new ColumnDefinition());
            _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _tbTitle = new TextBlock { Text = title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            _btnClose = new Button
            {
                Content = "✕", Width = 30, Height = 30, Margin = new Thickness(0, 2, 4, 2),
                BorderThickness = new Thickness(1), FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            Grid.SetColumn(_tbTitle, 0); Grid.SetColumn(_btnClose, 1);
            _titleBar.Children.Add(_tbTitle); _titleBar.Children.Add(_btnClose);
            // DragMove throws when the left button is no longer down; that exception is swallowed.
            _titleBar.MouseLeftButtonDown += delegate { try { DragMove(); } catch { } };
            _btnClose.Click += delegate { Close(); };
            // Without this, the chrome caption area would take the close button's clicks.
            WindowChrome.SetIsHitTestVisibleInChrome(_btnClose, true);
            DockPanel.SetDock(_titleBar, Dock.Top);
            // Children are added in a fixed order: title bar, separator, add row, then the scroll
            // viewer at index 3, which Refresh reads by position.
            root.Children.Add(_titleBar);

            _sep = new Border { Height = 1 };
            DockPanel.SetDock(_sep, Dock.Top);
            root.Children.Add(_sep);

            // Add row — textbox + 添加 button
            var addRow = new Grid { Margin = new Thickness(8, 6, 8, 0) };
            addRow.ColumnDefinitions.Add(new ColumnDefinition());
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _tbAdd = new TextBox
            {
                Height = 34, VerticalAlignment = VerticalAlignment.Center, FontSize = 16,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1)
            };
            _btnAdd = new Button
            {
                Content = "添加", Width = 70, Margin = new Thickness(6, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(46, 158, 79)), Foreground = Brushes.White,
                Height = 34, BorderThickness = new Thickness(0)
            };
            Grid.SetColumn(_tbAdd, 0); Grid.SetColumn(_btnAdd, 1);
            addRow.Children.Add(_tbAdd); addRow.Children.Add(_btnAdd);
            DockPanel.SetDock(addRow, Dock.Top);
            root.Children.Add(addRow);

            var sp = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

            EnsureDataLoaded();
            // Guarantees that _data[_title] exists, so the handlers and Refresh can index it
            // without a key check.
            if (!_data.ContainsKey(title)) _data[title] = new List<string>();
            foreach (var s in _data[title])
            {
                var item = s;
                sp.Children.Add(MakeRow(item));
            }

            var sv = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 0) };
            // As the last DockPanel child with no dock set, the scroll viewer fills the remaining
            // space.
            root.Children.Add(sv);

            _btnAdd.Click += delegate
            {
                if (!string.IsNullOrWhiteSpace(_tbAdd.Text))
                {
                    // Unlike AddValue, this appends even if the same text is already in the list.
                    _data[_title].Add(_tbAdd.Text.Trim());
                    // Clearing the box fires TextChanged, which refreshes unfiltered; the
                    // following Refresh(true) then scrolls to the new entry at the end.
                    _tbAdd.Text = "";
                    SaveData();
                    Refresh(true);
                }
            };
            // The add box doubles as a live filter over the list.
            _tbAdd.TextChanged += delegate { Refresh(false); };

            Content = root;

            Closed += delegate
            {
                _pos[title] = new Rect(Left, Top, Width, Height);
                try
                {
                    var d = PanelSettingsStore.Load(WindowPanel);
                    d["w:" + title] = Convert.ToString(Width);
                    d["h:" + title] = Convert.ToString(Height);
                    // Position is stored only when both coordinates are real numbers, so a NaN
                    // Left or Top never reaches the store.
                    if (!double.IsNaN(Left) && !double.IsNaN(Top))
                    { d["x:" + title] = Convert.ToString(Left); d["y:" + title] = Convert.ToString(Top); }
                    PanelSettingsStore.Save(WindowPanel, d);
                }
                catch { }
                try { _theme?.Dispose(); } catch { }
            };

            // The theme is created after the layout exists, because ApplyTheme styles those
            // controls and rebuilds the rows.
            _theme = new ThemeManager(app);
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            bool dark = _theme.IsDark;
            Background = new SolidColorBrush(dark ? Color.FromRgb(43, 43, 43) : Color.FromRgb(244, 244, 244));

            // Rows read these brush fields when they are built, so Refresh below rebuilds them to
            // pick up the new colors.
            _textBrush = new SolidColorBrush(dark ? Color.FromRgb(214, 214, 214) : Color.FromRgb(43, 43, 43));
            _inputBg = new SolidColorBrush(dark ? Color.FromRgb(31, 31, 31) : Colors.White);
            _btnBg = new SolidColorBrush(dark ? Color.FromRgb(58, 58, 60) : Color.FromRgb(236, 236, 236));
            _borderBrush = new SolidColorBrush(dark ? Color.FromRgb(85, 85, 85) : Color.FromRgb(170, 170, 170));

            _titleBar.Background = new SolidColorBrush(dark ? Color.FromRgb(34, 34, 36) : Color.FromRgb(228, 228, 228));
            _tbTitle.Foreground = _textBrush;
            _btnClose.Background = _btnBg;
            _btnClose.Foreground = _textBrush;
            _btnClose.BorderBrush = _borderBrush;
            _sep.Background = _borderBrush;
            _tbAdd.Background = _inputBg;
            _tbAdd.Foreground = _textBrush;
            _tbAdd.BorderBrush = _borderBrush;

            Refresh(false);
        }

        private UIElement MakeRow(string text)
        {
            var panel = new StackPanel();
            var grid = new Grid();

            var tb = new TextBlock
            {
                Text = text, FontSize = 18, Foreground = _textBrush,
                Margin = new Thickness(16, 10, 16, 10), Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var del = new Button
            {
                Content = "✕", Width = 24, Height = 24,
                Background = _btnBg, Foreground = _textBrush, BorderBrush = _borderBrush,
                BorderThickness = new Thickness(1), FontSize = 12,
                Margin = new Thickness(0, 6, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.Hand
            };

            grid.Children.Add(tb); grid.Children.Add(del);

            // The handlers capture this row's text; List.Remove drops only the first matching
            // entry when duplicates exist.
            del.Click += delegate { _data[_title].Remove(text); SaveData(); Refresh(true); };

            tb.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // A double click raises Selected with the text and then closes the popup.
                if (e.ClickCount == 2) { if (Selected != null) Selected(text); Close(); }
            };

            tb.MouseRightButtonUp += delegate
            {
                var dlg = new Window
                {
                    Title = "修改", Width = 300, Height = 120,
                    Background = Background.Clone(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                var sp = new StackPanel { Margin = new Thickness(10) };
                var tbIn = new TextBox
                {
                    Text = text, Foreground = _textBrush, Background = _inputBg,
                    BorderBrush = _borderBrush, BorderThickness = new Thickness(1)
                };
                var btn = new Button
                {
                    Content = "确定", Margin = new Thickness(0, 8, 0, 0),
                    Background = _btnBg, Foreground = _textBrush,
                    BorderBrush = _borderBrush, BorderThickness = new Thickness(1)
                };
                sp.Children.Add(tbIn); sp.Children.Add(btn);
                dlg.Content = sp;
                btn.Click += delegate
                {
                    string newText = tbIn.Text;
                    // An empty edit is ignored and a whitespace-only one is kept as typed. The
                    // entry must still be present, since another action may have removed it while
                    // the dialog was open.
                    if (!string.IsNullOrEmpty(newText) && _data[_title].Contains(text))
                    {
                        // Only the first occurrence is replaced when the text appears more than
                        // once.
                        int idx = _data[_title].IndexOf(text);
                        _data[_title][idx] = newText;
                        SaveData(); Refresh(true);
                    }
                    dlg.Close();
                };
                dlg.Owner = this;
                // ShowDialog blocks until the edit dialog closes, with this popup as its owner.
                dlg.ShowDialog();
            };

            panel.Children.Add(grid);
            panel.Children.Add(new Border { Height = 1, Background = _borderBrush });
            return panel;
        }

        private void Refresh(bool scrollEnd)
        {
            // Depends on the scroll viewer being the fourth child of the root DockPanel.
            var sv = (ScrollViewer)((DockPanel)Content).Children[3];
            var sp = (StackPanel)sv.Content;
            sp.Children.Clear();
            // Matching is a case-insensitive substring test; the filter "ab" keeps "xABy" and
            // drops "a b".
            string filter = _tbAdd.Text.Trim();
            foreach (var s in _data[_title])
            {
                if (string.IsNullOrEmpty(filter) || s.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    sp.Children.Add(MakeRow(s));
            }
            // After an add, delete or rename the list jumps to the end; after a filter or theme
            // change it returns to the top.
            if (scrollEnd) sv.ScrollToEnd(); else sv.ScrollToTop();
        }

        /// <summary>
        /// 仅追加不存在的值并持久化；不触发 Selected。
        /// </summary>
        public static void AddValue(string key, string value)
        {
            // The early return covers a null or empty key and a blank value. Nothing else is done
            // in that case.
            if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(value)) return;
            EnsureDataLoaded();
            string v = value.Trim();
            if (string.IsNullOrEmpty(v)) return;
            if (!_data.ContainsKey(key)) _data[key] = new List<string>();
            // An open popup for this key rebuilds its rows only on its next Refresh, so the new
            // value appears there later.
            if (!_data[key].Contains(v)) { _data[key].Add(v); SaveData(); }
        }
    }
}
