/*
 * Shows a borderless, resizable WPF window for editing four preset columns as a table, loaded from
 * and saved back to the shared `AttrPopup._data` lists. The constructor builds a DockPanel with a
 * title bar, a header row, a bottom button strip and a scrolling grid of rows, then fills the rows
 * from the data and applies the current theme. Every row is a five-cell Grid (four TextBoxes, then
 * a delete button), and all the methods that read or recolour rows rely on that child order.
 * Editing keeps one blank row at the bottom, CSV import and export act only on the on-screen rows,
 * and only the save button copies the rows back into the shared data. A static map remembers where
 * the window was when it last closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace Start
{
    /// <summary>预设弹窗——原生 WPF 表格，四列动态行</summary>
    public class PresetPopup : Window
    {
        /// <summary>
        /// Static, so the position outlives each window instance; it is written in the Closed
        /// handler under the key "预设". On the next open only X and Y are restored, not the size.
        /// </summary>
        private static readonly Dictionary<string, Rect> _pos = new Dictionary<string, Rect>();
        private readonly ThemeManager _theme;
        /// <summary>
        /// Column names double as the keys into `AttrPopup._data` and as the CSV header, in this
        /// fixed order.
        /// </summary>
        private static readonly string[] _cols = new[] { "归属", "材料", "工艺", "数量" };
        /// <summary>
        /// Single-column grid whose children are the row Grids, one per RowDefinition, kept in
        /// display order.
        /// </summary>
        private readonly Grid _rowsHost;

        public PresetPopup(dynamic app)
        {
            Title = "预设"; Width = 920; Height = 600; MinWidth = 720; MinHeight = 320;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResize;
            WindowChrome.SetWindowChrome(this, new WindowChrome {
                CaptionHeight = 34, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0)
            });
            // Left and Top are only set when a position was saved earlier; otherwise the window
            // keeps its default placement.
            if (_pos.ContainsKey("预设")) { Left = _pos["预设"].X; Top = _pos["预设"].Y; }

            var root = new DockPanel();

            // 标题栏
            var bar = new Grid { Height = 34 };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = new TextBlock { Text = "预设管理", FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            var closeBtn = new Button { Content = "✕", Width = 30, Height = 30, Margin = new Thickness(0, 2, 4, 2), BorderThickness = new Thickness(1), FontSize = 14, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
            Grid.SetColumn(title, 0); Grid.SetColumn(closeBtn, 1);
            bar.Children.Add(title); bar.Children.Add(closeBtn);
            // DragMove can throw when the left button is no longer down, so any exception is
            // swallowed rather than reaching the user.
            bar.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            closeBtn.Click += (s, e) => Close();
            // The close button sits inside the 34-pixel caption area, which WindowChrome would
            // otherwise treat as draggable title bar, so clicks would not reach it.
            WindowChrome.SetIsHitTestVisibleInChrome(closeBtn, true);
            // The order children are added in fixes their indices: ApplyTheme casts
            // root.Children[0], [1] and [2] to the bar, the header and the button strip.
            DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);

            // 表头 — 与行列宽一致，占满弹窗宽度
            var header = BuildHeader();
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

            // 按钮行（先放容器，滚动区在其之上）
            var btnStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 8), HorizontalAlignment = HorizontalAlignment.Center };
            var btnImport = MakeBtn("导入表格", (s, e) => ImportCsv());
            var btnExport = MakeBtn("导出表格", (s, e) => ExportCsv());
            // Only this button writes back to `AttrPopup._data` and stores it. Closing with ✕, or
            // after an import, leaves the shared data as it was.
            var btnDone = MakeBtn("完成并保存", (s, e) => { SaveToData(); Close(); });
            btnStack.Children.Add(btnImport); btnStack.Children.Add(btnExport); btnStack.Children.Add(btnDone);
            // The button strip is docked before the scroll area is added so that the scroll area,
            // as the last child, fills the space left between header and buttons.
            DockPanel.SetDock(btnStack, Dock.Bottom); root.Children.Add(btnStack);

            // 滚动区
            _rowsHost = new Grid { Margin = new Thickness(8, 4, 8, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
            _rowsHost.ColumnDefinitions.Add(new ColumnDefinition());
            var scroll = new ScrollViewer {
                Content = _rowsHost,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            root.Children.Add(scroll);

            Content = root;
            // Saves the current bounds for the next PresetPopup and disposes the theme manager,
            // which also ends the ThemeChanged subscription made below.
            Closed += (s, e) => { _pos["预设"] = new Rect(Left, Top, Width, Height); try { _theme?.Dispose(); } catch { } };

            // Rows are built before the theme manager exists, so they first take the default brush
            // values from the field initialisers; ApplyTheme then recolours them.
            BuildRowsFromData();

            _theme = new ThemeManager(app);
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();
        }

        /// <summary>
        /// Reads the current brush fields at creation time; later theme changes reach these buttons
        /// only through ApplyTheme's walk over the button strip.
        /// </summary>
        private Button MakeBtn(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Height = 34, Padding = new Thickness(14, 0, 14, 0), FontSize = 14, Cursor = Cursors.Hand, BorderThickness = new Thickness(1), Background = _btnBg, Foreground = _textBrush, BorderBrush = _borderBrush };
            b.Click += click; return b;
        }

        private Grid BuildHeader()
        {
            var header = new Grid { Margin = new Thickness(8, 4, 8, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
            // Four equal star columns plus a fixed 26-pixel column match AddRow's layout, so
            // headings line up over the text boxes and the delete buttons.
            for (int i = 0; i < 4; i++) header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) }); // ✕列
            for (int i = 0; i < 4; i++)
            {
                var tb = new TextBlock { Text = _cols[i], FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
                Grid.SetColumn(tb, i); header.Children.Add(tb);
            }
            return header;
        }

        private void AddRow(string c0, string c1, string c2, string c3)
        {
            // The child order built here (TextBoxes at 0–3, delete button at 4) is what
            // SaveToData, ExportCsv, EnsureTrailingRow and ApplyTheme cast by index.
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2), HorizontalAlignment = HorizontalAlignment.Stretch };
            for (int i = 0; i < 4; i++) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            var vals = new[] { c0, c1, c2, c3 };
            var tbs = new TextBox[4];
            for (int i = 0; i < 4; i++)
            {
                tbs[i] = new TextBox { Text = vals[i], Height = 30, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(1, 0, 1, 0), BorderThickness = new Thickness(1), Background = _inputBg, Foreground = _textBrush, BorderBrush = _borderBrush, HorizontalAlignment = HorizontalAlignment.Stretch };
                // The handler is attached after Text is set in the initialiser, so filling a row
                // from data does not trigger it; typing in the last row appends a fresh blank row.
                tbs[i].TextChanged += (s, e) => EnsureTrailingRow();
                Grid.SetColumn(tbs[i], i); row.Children.Add(tbs[i]);
            }
            var del = new Button { Content = "✕", Width = 26, Height = 30, FontSize = 12, BorderThickness = new Thickness(1), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, Background = _btnBg, Foreground = _textBrush, BorderBrush = _borderBrush };
            Grid.SetColumn(del, 4); row.Children.Add(del);
            // After removal the remaining rows are renumbered so no empty grid row is left, and
            // EnsureTrailingRow restores a blank row if every row was deleted or the new last row
            // holds text.
            del.Click += (s, e) => { _rowsHost.Children.Remove(row); RebuildRowsLayout(); EnsureTrailingRow(); };
            _rowsHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The new row goes into the RowDefinition just added, i.e. it becomes the last row.
            Grid.SetRow(row, _rowsHost.RowDefinitions.Count - 1);
            _rowsHost.Children.Add(row);
        }

        /// <summary>
        /// Gives each remaining child a row index equal to its position in Children, e.g. after
        /// deleting the second of four rows the old third and fourth move to rows 1 and 2.
        /// </summary>
        private void RebuildRowsLayout()
        {
            _rowsHost.RowDefinitions.Clear();
            for (int i = 0; i < _rowsHost.Children.Count; i++)
            { _rowsHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Grid.SetRow(_rowsHost.Children[i], i); }
        }

        /// <summary>确保最后一行总是空行：如果最后一行有内容就追加新空行</summary>
        private void EnsureTrailingRow()
        {
            // With no rows at all, one blank row is added so the user always has a place to type.
            if (_rowsHost.Children.Count == 0) { AddRow("", "", "", ""); return; }
            var last = (Grid)_rowsHost.Children[_rowsHost.Children.Count - 1];
            bool lastHasContent = false;
            for (int i = 0; i < 4; i++)
            { if (!string.IsNullOrWhiteSpace(((TextBox)last.Children[i]).Text)) { lastHasContent = true; break; } }
            if (lastHasContent) AddRow("", "", "", "");
        }

        private bool LastRowHasContent()
        {
            if (_rowsHost.Children.Count == 0) return true;
            var last = (Grid)_rowsHost.Children[_rowsHost.Children.Count - 1];
            for (int i = 0; i < 4; i++)
                if (!string.IsNullOrWhiteSpace(((TextBox)last.Children[i]).Text)) return true;
            return false;
        }

        private void BuildRowsFromData()
        {
            // Columns are stored as separate lists, so row i takes the i-th entry of each list and
            // pads shorter lists with "". Example: 归属 has 3 entries and 材料 has 1, giving 3 rows
            // whose 材料 cell is empty in rows 2 and 3, plus the trailing blank row.
            _rowsHost.Children.Clear(); _rowsHost.RowDefinitions.Clear();
            AttrPopup.EnsureLoaded();
            // Missing keys are created as empty lists so Col and SaveToData can index every column
            // without checks.
            foreach (var c in _cols) { if (!AttrPopup._data.ContainsKey(c)) AttrPopup._data[c] = new List<string>(); }
            int maxRows = 0;
            foreach (var c in _cols) maxRows = Math.Max(maxRows, AttrPopup._data[c].Count);
            if (maxRows == 0) { AddRow("", "", "", ""); return; }
            for (int i = 0; i < maxRows; i++) AddRow(Col(i, 0), Col(i, 1), Col(i, 2), Col(i, 3));
            AddRow("", "", "", "");
        }

        private string Col(int i, int c) { var list = AttrPopup._data[_cols[c]]; return i < list.Count ? list[i] : ""; }

        /// <summary>
        /// Each list is refilled in row order with trimmed, non-blank cells; blank cells are
        /// skipped per column, so columns compact independently. Rows (A, "", x, 1) and (B, m, y,
        /// 2) save 材料 as [m], and on reload m appears in the first row.
        /// </summary>
        private void SaveToData()
        {
            foreach (var c in _cols) AttrPopup._data[c].Clear();
            foreach (var child in _rowsHost.Children)
            {
                var row = child as Grid; if (row == null) continue;
                for (int i = 0; i < 4; i++) { var tb = (TextBox)row.Children[i]; if (!string.IsNullOrWhiteSpace(tb.Text)) AttrPopup._data[_cols[i]].Add(tb.Text.Trim()); }
            }
            AttrPopup.SaveData();
        }

        private void ImportCsv()
        {
            try
            {
                // System.Windows.Forms is loaded by its full name and used through dynamic, and
                // ShowDialog's DialogResult is compared by its name "OK".
                dynamic dlg = Activator.CreateInstance(System.Reflection.Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").GetType("System.Windows.Forms.OpenFileDialog"));
                dlg.Filter = "CSV/文本|*.csv;*.txt|所有文件|*.*"; dlg.Title = "导入预设表格";
                if (dlg.ShowDialog().ToString() != "OK") return;
                var lines = File.ReadAllLines((string)dlg.FileName, Encoding.UTF8);
                if (lines.Length == 0) return;
                int start = 0;
                // A first line containing both 归属 and 材料 is taken as the header row and skipped.
                if (lines[0].Contains("归属") && lines[0].Contains("材料")) start = 1;
                // Import replaces only the on-screen rows; the shared data changes only if the
                // user then saves.
                _rowsHost.Children.Clear(); _rowsHost.RowDefinitions.Clear();
                for (int i = start; i < lines.Length; i++)
                {
                    var line = lines[i].Trim(); if (string.IsNullOrEmpty(line)) continue;
                    // A plain character split, so each comma, semicolon or tab starts a new field;
                    // fields past the fourth are dropped and missing ones become "".
                    var parts = line.Split(new[] { ',', ';', '\t' }, StringSplitOptions.None);
                    var vals = new string[4];
                    for (int j = 0; j < 4; j++) vals[j] = j < parts.Length ? parts[j].Trim() : "";
                    AddRow(vals[0], vals[1], vals[2], vals[3]);
                }
                // If every line was blank, one empty row is added; otherwise EnsureTrailingRow
                // appends a blank row when the last imported row has text.
                if (_rowsHost.Children.Count == 0) AddRow("", "", "", "");
                EnsureTrailingRow();
                MessageBox.Show("导入完成");
            }
            catch (Exception ex) { MessageBox.Show("导入失败: " + ex.Message); }
        }

        private void ExportCsv()
        {
            try
            {
                dynamic dlg = Activator.CreateInstance(System.Reflection.Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").GetType("System.Windows.Forms.SaveFileDialog"));
                dlg.Filter = "CSV 文件|*.csv"; dlg.FileName = "预设.csv";
                if (dlg.ShowDialog().ToString() != "OK") return;
                var sb = new StringBuilder();
                // The first line is the column names, which ImportCsv recognises and skips on
                // re-import.
                sb.AppendLine(string.Join(",", _cols));
                foreach (var child in _rowsHost.Children)
                {
                    var row = child as Grid; if (row == null) continue;
                    var vals = new List<string>();
                    // Every row is written, including the trailing blank one, which becomes ",,,".
                    // Half-width commas in cells are replaced by full-width ones so they are not
                    // split as field separators on import.
                    for (int i = 0; i < 4; i++) { var tb = (TextBox)row.Children[i]; vals.Add((tb.Text ?? "").Replace(",", "，")); }
                    sb.AppendLine(string.Join(",", vals));
                }
                // Encoding.UTF8 writes a byte-order mark, which File.ReadAllLines in ImportCsv
                // recognises and strips.
                File.WriteAllText((string)dlg.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("导出完成: " + dlg.FileName);
            }
            catch (Exception ex) { MessageBox.Show("导出失败: " + ex.Message); }
        }

        /// <summary>
        /// The initial values equal the dark-theme colours and are what MakeBtn and AddRow use
        /// before the first ApplyTheme call.
        /// </summary>
        private Brush _textBrush = new SolidColorBrush(Color.FromRgb(214, 214, 214));
        private Brush _inputBg = new SolidColorBrush(Color.FromRgb(31, 31, 31));
        private Brush _btnBg = new SolidColorBrush(Color.FromRgb(58, 58, 60));
        private Brush _borderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));

        /// <summary>
        /// Runs once in the constructor and again on every ThemeChanged; it swaps in new brushes
        /// and recolours existing controls, while rows added later pick up the brush fields through
        /// AddRow.
        /// </summary>
        private void ApplyTheme()
        {
            bool dark = _theme.IsDark;
            Background = new SolidColorBrush(dark ? Color.FromRgb(43, 43, 43) : Color.FromRgb(244, 244, 244));
            _textBrush = new SolidColorBrush(dark ? Color.FromRgb(214, 214, 214) : Color.FromRgb(43, 43, 43));
            _inputBg = new SolidColorBrush(dark ? Color.FromRgb(31, 31, 31) : Colors.White);
            _btnBg = new SolidColorBrush(dark ? Color.FromRgb(58, 58, 60) : Color.FromRgb(236, 236, 236));
            _borderBrush = new SolidColorBrush(dark ? Color.FromRgb(85, 85, 85) : Color.FromRgb(170, 170, 170));

            // The casts and indices below depend on the order the constructor added children to
            // the root and the title bar.
            var root = (DockPanel)Content;
            var bar = (Grid)root.Children[0];
            bar.Background = new SolidColorBrush(dark ? Color.FromRgb(34, 34, 36) : Color.FromRgb(228, 228, 228));
            ((TextBlock)bar.Children[0]).Foreground = _textBrush;
            var barClose = (Button)bar.Children[1]; barClose.Background = _btnBg; barClose.Foreground = _textBrush; barClose.BorderBrush = _borderBrush;

            // 表头文字
            foreach (var header in ((Grid)root.Children[1]).Children)
            { var tb = header as TextBlock; if (tb != null) tb.Foreground = _textBrush; }

            // 表格行 — 遍历 _rowsHost 子元素
            foreach (var child in _rowsHost.Children)
            {
                var row = child as Grid;
                if (row == null) continue;
                for (int i = 0; i < 4; i++)
                {
                    var tb = row.Children[i] as TextBox;
                    if (tb != null) { tb.Background = _inputBg; tb.Foreground = _textBrush; tb.BorderBrush = _borderBrush; }
                }
                // Index 4 is the delete button AddRow places after the four text boxes.
                var del = row.Children[4] as Button;
                if (del != null) { del.Background = _btnBg; del.Foreground = _textBrush; del.BorderBrush = _borderBrush; }
            }

            // 按钮行
            foreach (var c in ((StackPanel)root.Children[2]).Children)
            { var b = c as Button; if (b != null) { b.Background = _btnBg; b.Foreground = _textBrush; b.BorderBrush = _borderBrush; } }
        }
    }
}
