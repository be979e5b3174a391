/*
 * Two WPF editors for preset values, plus the control builders they share. AdvancedPresetPopup
 * edits AttrPopup._data as one text column per field: it reads the data after
 * AttrPopup.EnsureLoaded and writes it back through SaveData. PresetWrapWindow keeps whole rows of
 * six fields as serialized AdvancedPropsData under keys p1, p2 and so on in the PanelSettingsStore
 * entry 墙体预设, and passes a row to the caller's callback when that row's 使用 button is pressed. Both
 * build rows with PresetUi.Row, so a row's text boxes are children 0 to 5 in column order, which
 * Save and Read rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Start
{
    /// <summary>预设管理：高阶属性各输入项的候选值（与 ▼ 弹窗共用 AttrPopup 的数据），一列一项。</summary>
    public class AdvancedPresetPopup : Window
    {
        private static readonly string[] _cols = { "名称", "材质", "工艺", "单价", "数量", "备注" };
        private readonly StackPanel _rows = new StackPanel();
        private readonly bool _dark;

        public AdvancedPresetPopup(dynamic app)
        {
            Title = "预设管理"; Width = 820; Height = 520;
            // The theme is read once, so the colours do not follow later theme changes.
            _dark = new ThemeManager((object)app).IsDark;
            Background = new SolidColorBrush(_dark ? Color.FromRgb(43, 43, 43) : Color.FromRgb(244, 244, 244));
            AttrPopup.EnsureLoaded();
            var root = new DockPanel();
            var head = PresetUi.Row(_cols.Select(c => (UIElement)PresetUi.Label(c, _dark)).ToArray());
            DockPanel.SetDock(head, Dock.Top); root.Children.Add(head);
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8) };
            btns.Children.Add(PresetUi.Button("添加行", _dark, (s, e) => AddRow(new string[_cols.Length])));
            btns.Children.Add(PresetUi.Button("完成并保存", _dark, (s, e) => { Save(); Close(); }));
            DockPanel.SetDock(btns, Dock.Bottom); root.Children.Add(btns);
            root.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            // The number of rows is set by the longest column, and shorter columns are padded with
            // empty cells. For example, 名称 with 3 values and 材质 with 1 gives 3 rows, with 材质 empty
            // in rows 2 and 3.
            int n = _cols.Max(c => AttrPopup._data.TryGetValue(c, out var l) ? l.Count : 0);
            for (int i = 0; i < n; i++)
                AddRow(_cols.Select(c => AttrPopup._data.TryGetValue(c, out var l) && i < l.Count ? l[i] : "").ToArray());
            // A blank row is always added at the end; its null entries become empty text through
            // Input.
            AddRow(new string[_cols.Length]);
        }

        /// <summary>
        /// The header row lives in root, not in _rows, so _rows holds only editable rows.
        /// </summary>
        private void AddRow(string[] vals) => _rows.Children.Add(PresetUi.Row(vals.Select(v => (UIElement)PresetUi.Input(v, _dark)).ToArray()));

        // 每列只保留非空值，写回并保存。
        private void Save()
        {
            // Each column is read on its own, so blank cells collapse: a value typed in row 3
            // under two blank cells becomes that column's first value the next time the window
            // opens.
            for (int c = 0; c < _cols.Length; c++)
                AttrPopup._data[_cols[c]] = _rows.Children.OfType<Grid>().Select(r => ((TextBox)r.Children[c]).Text.Trim()).Where(t => t.Length > 0).ToList();
            AttrPopup.SaveData();
        }
    }

    /// <summary>墙体预设：保存整组属性，点“使用”交给回调（填入面板并赋予选中对象）。</summary>
    public class PresetWrapWindow : Window
    {
        private const string Store = "墙体预设";
        private static readonly string[] _cols = { "名称", "材质", "工艺", "单价", "数量", "备注" };
        private readonly StackPanel _rows = new StackPanel();
        /// <summary>
        /// May be null; pressing 使用 then only saves.
        /// </summary>
        private readonly Action<AdvancedPropsData> _onUse;
        private readonly bool _dark;

        public PresetWrapWindow(object app, Action<AdvancedPropsData> onUse)
        {
            Title = "墙体预设"; Width = 880; Height = 480;
            _onUse = onUse;
            _dark = new ThemeManager(app).IsDark;
            Background = new SolidColorBrush(_dark ? Color.FromRgb(43, 43, 43) : Color.FromRgb(244, 244, 244));
            var root = new DockPanel();
            var head = PresetUi.Row(_cols.Select(c => (UIElement)PresetUi.Label(c, _dark)).Concat(new UIElement[] { new TextBlock() }).ToArray());
            DockPanel.SetDock(head, Dock.Top); root.Children.Add(head);
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8) };
            btns.Children.Add(PresetUi.Button("添加行", _dark, (s, e) => AddRow(new AdvancedPropsData())));
            btns.Children.Add(PresetUi.Button("保存", _dark, (s, e) => Save()));
            DockPanel.SetDock(btns, Dock.Bottom); root.Children.Add(btns);
            root.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            var saved = PanelSettingsStore.Load(Store);
            // Only keys starting with p are used, ordered by the number after the p so that p10
            // follows p9 rather than p1; a key with a non-numeric suffix sorts as 0.
            foreach (var kv in saved.Where(kv => kv.Key.StartsWith("p")).OrderBy(kv => int.TryParse(kv.Key.Substring(1), out int i) ? i : 0))
                AddRow(AdvancedPropsData.Deserialize(kv.Value));
            // With nothing saved, one blank row is shown so there is something to edit.
            if (_rows.Children.Count == 0) AddRow(new AdvancedPropsData());
        }

        private void AddRow(AdvancedPropsData d)
        {
            var vals = new[] { d.Name, d.Material, d.Craft, d.Price, d.Quantity, d.Remark };
            // row is declared before the button so the click handler captures the variable and
            // reads the finished Grid, which is assigned on the next line.
            Grid row = null;
            // All rows are saved first, then this row's current text is passed on.
            var use = PresetUi.Button("使用", _dark, (s, e) => { Save(); _onUse?.Invoke(Read(row)); });
            // Seven cells: six text boxes, then the button in the last column.
            row = PresetUi.Row(vals.Select(v => (UIElement)PresetUi.Input(v, _dark)).Concat(new UIElement[] { use }).ToArray());
            _rows.Children.Add(row);
        }

        private static AdvancedPropsData Read(Grid r)
        {
            string T(int i) => ((TextBox)r.Children[i]).Text.Trim();
            return new AdvancedPropsData { Name = T(0), Material = T(1), Craft = T(2), Price = T(3), Quantity = T(4), Remark = T(5) };
        }

        // 全空的行不保存。
        private void Save()
        {
            var kv = new Dictionary<string, string>();
            int n = 0;
            foreach (var r in _rows.Children.OfType<Grid>())
            {
                var d = Read(r);
                // A row is kept unless Summary() returns "_" and Remark is empty. Kept rows are
                // renumbered p1, p2 and so on in order, so skipped rows leave no gaps.
                if (d.Summary() != "_" || d.Remark.Length > 0) kv["p" + (++n)] = d.Serialize();
            }
            PanelSettingsStore.Save(Store, kv);
        }
    }

    /// <summary>两个预设窗口共用的控件样式。</summary>
    internal static class PresetUi
    {
        /// <summary>
        /// Each cell gets its own equal star-width column, and cells are added in array order, so
        /// Children[i] is cell i.
        /// </summary>
        internal static Grid Row(UIElement[] cells)
        {
            var g = new Grid { Margin = new Thickness(8, 2, 8, 2) };
            for (int i = 0; i < cells.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(cells[i], i); g.Children.Add(cells[i]);
            }
            return g;
        }

        internal static TextBlock Label(string text, bool dark) => new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(4, 0, 4, 0), Foreground = Fg(dark) };

        internal static TextBox Input(string text, bool dark) => new TextBox
        {
            Text = text ?? "", Height = 28, FontSize = 13, Margin = new Thickness(1, 0, 1, 0), VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(dark ? Color.FromRgb(31, 31, 31) : Colors.White), Foreground = Fg(dark)
        };

        internal static Button Button(string text, bool dark, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Height = 30, Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(12, 0, 12, 0), Foreground = Fg(dark),
                Background = new SolidColorBrush(dark ? Color.FromRgb(58, 58, 60) : Color.FromRgb(236, 236, 236)) };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// A new brush is created for each control.
        /// </summary>
        private static Brush Fg(bool dark) => new SolidColorBrush(dark ? Color.FromRgb(214, 214, 214) : Color.FromRgb(43, 43, 43));
    }
}
