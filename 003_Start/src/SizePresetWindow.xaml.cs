/*
 * Edits an ordered list of width/height size presets that is loaded from and saved to
 * SizePresetStore. The ListBox always shows the presets in the same order as _list, so the
 * selected index is used as an index into _list. Every add, delete, edit, move and non-empty
 * import saves the whole list and then rebuilds the ListBox. Export and import use a text file
 * with one "W|H|note" line per preset, where the note is escaped so it stays on one line and has
 * no raw '|'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace Start
{
    public partial class SizePresetWindow : Window
    {
        private List<SizePreset> _list;

        /// <summary>双击某条记录时执行（应用尺寸预设）。</summary>
        public Action<SizePreset> OnApplyPreset;

        public SizePresetWindow()
        {
            InitializeComponent();
            _list = SizePresetStore.Load();
            Reload();
        }

        private void Reload(int select = -1)
        {
            Lst.Items.Clear();
            for (int i = 0; i < _list.Count; i++)
                Lst.Items.Add((i + 1) + ". " + _list[i].Display);
            if (select >= 0 && select < Lst.Items.Count)
                Lst.SelectedIndex = select;
        }

        private void Persist()
        {
            SizePresetStore.Save(_list);
        }

        private void Lst_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int i = Lst.SelectedIndex;
            // The index is checked against _list because no item being selected gives -1.
            if (i < 0 || i >= _list.Count) return;
            OnApplyPreset?.Invoke(_list[i]);
        }

        private bool TryRead(out double w, out double h, out string note)
        {
            w = h = 0;
            note = TxtNote.Text.Trim();
            // The invariant culture is tried first, so "1.5" always parses. The current culture is
            // the fallback, so "1,5" also parses where comma is the decimal separator.
            bool okW = double.TryParse(TxtW.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                    || double.TryParse(TxtW.Text.Trim(), out w);
            bool okH = double.TryParse(TxtH.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out h)
                    || double.TryParse(TxtH.Text.Trim(), out h);
            return okW && okH;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (!TryRead(out double w, out double h, out string note))
            {
                MessageBox.Show("请输入有效的宽、高数值。");
                return;
            }
            _list.Add(new SizePreset(w, h, note));
            Persist();
            // Selects the newly added preset, which is always the last one.
            Reload(_list.Count - 1);
        }

        private void Del_Click(object sender, RoutedEventArgs e)
        {
            int i = Lst.SelectedIndex;
            if (i < 0) return;
            _list.RemoveAt(i);
            Persist();
            // Keeps the selection at the same position, or moves it to the new last item. For
            // example, deleting index 2 of 3 selects index 1. Deleting the only item gives -1,
            // which selects nothing.
            Reload(Math.Min(i, _list.Count - 1));
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            int i = Lst.SelectedIndex;
            if (i < 0) { MessageBox.Show("先在列表选中要改的那一组。"); return; }
            // Invalid width or height leaves the preset unchanged, with no message shown.
            if (TryRead(out double w, out double h, out string note))
            {
                _list[i].W = w;
                _list[i].H = h;
                _list[i].Note = note;
                Persist();
                Reload(i);
            }
        }

        private void Move(int delta)
        {
            int i = Lst.SelectedIndex, j = i + delta;
            // Moving the first item up or the last item down is ignored. A move swaps the item
            // with its neighbour and keeps it selected.
            if (i < 0 || j < 0 || j >= _list.Count) return;
            var tmp = _list[i]; _list[i] = _list[j]; _list[j] = tmp;
            Persist();
            Reload(j);
        }

        private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
        private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (_list.Count == 0) { MessageBox.Show("没有可导出的记录。"); return; }
            var dlg = new SaveFileDialog
            {
                Filter = "尺寸预设 (*.txt)|*.txt",
                FileName = "size_presets.txt",
                Title = "导出尺寸预设"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var sb = new System.Text.StringBuilder();
                foreach (var p in _list)
                {
                    // Numbers are written with at most three decimals and a '.' separator. For
                    // example, 12.34567 is written as "12.346" and 800 as "800".
                    sb.Append(p.W.ToString("0.###", CultureInfo.InvariantCulture)).Append('|');
                    sb.Append(p.H.ToString("0.###", CultureInfo.InvariantCulture)).Append('|');
                    sb.Append(Escape(p.Note)).Append('\n');
                }
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                MessageBox.Show("已导出 " + _list.Count + " 条记录。");
            }
            catch (Exception x) { MessageBox.Show("导出失败：" + x.Message); }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "尺寸预设 (*.txt)|*.txt",
                Title = "导入尺寸预设"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                int count = 0;
                foreach (var line in System.IO.File.ReadAllLines(dlg.FileName, System.Text.Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Escape turns every '|' in the note into "\p", so a line exported here splits
                    // into exactly three fields. Fields after the third are ignored.
                    var p = line.Split('|');
                    if (p.Length < 2) continue;
                    // Numbers that cannot be parsed become 0, so such a line is still imported
                    // rather than skipped.
                    double w = Parse(p[0]), h = Parse(p[1]);
                    string note = p.Length >= 3 ? Unescape(p[2]) : "";
                    _list.Add(new SizePreset(w, h, note));
                    count++;
                }
                // The store is written only when at least one line was added. Imported presets are
                // appended after the existing ones.
                if (count > 0)
                {
                    Persist();
                    Reload(_list.Count - 1);
                }
                MessageBox.Show("已导入 " + count + " 条记录（追加到列表末尾）。");
            }
            catch (Exception x) { MessageBox.Show("导入失败：" + x.Message); }
        }

        private static double Parse(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private static string Escape(string s)
        {
            // Backslashes are doubled first so that the backslashes added afterwards are not
            // doubled again. For example, "a|b\c" becomes "a\pb\\c". '\r' is dropped and '\n'
            // becomes "\n".
            return string.IsNullOrEmpty(s) ? "" :
                s.Replace("\\", "\\\\").Replace("|", "\\p").Replace("\r", "").Replace("\n", "\\n");
        }

        private static string Unescape(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    // Reads the character after the backslash. "\n", "\p" and "\\" decode back to
                    // newline, '|' and backslash. Any other pair, and a backslash at the very end,
                    // is kept as written.
                    char n = s[++i];
                    if (n == 'n') sb.Append('\n');
                    else if (n == 'p') sb.Append('|');
                    else if (n == '\\') sb.Append('\\');
                    else sb.Append(c).Append(n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
