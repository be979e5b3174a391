/*
 * Hosts a WPF panel inside the Corel VGCore application that collects options for placing mark
 * points on selected objects and passes them to MarkPointService. Every control change saves the
 * panel state through PanelSettingsStore under the panel key. The constructor attaches the
 * handlers first. LoadPrefs then fills the controls while _loadingPrefs is set, and it sets
 * _prefsReady last; until then, every SavePrefs call returns without writing. CurrentOptions turns
 * the control values into a MarkPointOptions for the apply and clear buttons, and ShowStatus shows
 * their results for a short time. ThemeManager supplies the light or dark state, which ApplyTheme
 * writes into the control's resource dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Corel.Interop.VGCore;

namespace Start
{
    public partial class MarkPointPanel : UserControl
    {
        /// <summary>
        /// Null when the object passed to the constructor is not a VGCore Application; it is handed
        /// to MarkPointService as is.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// Stays null if construction stopped before the theme manager was created, which is why
        /// ApplyTheme checks it.
        /// </summary>
        private readonly ThemeManager _theme;
        private bool _loadingPrefs;   // 加载/切换预设时置 true，抑制 TextChanged/Toggled 中的自动保存
        private bool _prefsReady;     // 构造期间为 false：InitializeComponent 触发的 Checked/TextChanged 不调用 SavePrefs，
                                      // 否则会把空 Text 覆盖到 prefs 文件里。LoadPrefs 完成后置 true。
        private bool _syncingLock;    // 锁定时同步另一侧，防递归

        /// <summary>
        /// Logs each construction stage so that a failure inside the host can be traced. The order
        /// is fixed: build the controls, attach the handlers, set the defaults, load the prefs, and
        /// only then allow saving.
        /// </summary>
        public MarkPointPanel(object app)
        {
            Log("== 构造开始");
            try
            {
                InitializeComponent();
                Log("InitializeComponent OK");
            }
            catch (Exception ex)
            {
                Log("InitializeComponent 异常: " + ex.ToString());
                MessageBox.Show("定位点面板加载失败：\n" + ex.Message + "\n\n" + ex.StackTrace, "定位点");
                // Returning here leaves the panel with no handlers and no loaded prefs.
                // _prefsReady stays false, so no SavePrefs call can write an empty state.
                return;
            }
            _app = app as Corel.Interop.VGCore.Application;
            Log("app 转换=" + (_app != null));
            // A failure here also returns before the handlers and LoadPrefs run, so the saved
            // prefs are never touched.
            try { _theme = new ThemeManager(_app); Log("ThemeManager OK"); }
            catch (Exception ex) { Log("ThemeManager 异常: " + ex.Message); return; }

            // Dispatcher.Invoke runs ApplyTheme on the panel's own UI thread, whatever thread
            // raises ThemeChanged. Exceptions are swallowed so that a theme event on a closed
            // panel cannot throw into the theme manager.
            _theme.ThemeChanged += () => { try { Dispatcher.Invoke(ApplyTheme); } catch { } };

            // 锁定联动
            LockLR.Checked += LockLR_Toggled; LockLR.Unchecked += LockLR_Toggled;
            LockTB.Checked += LockTB_Toggled; LockTB.Unchecked += LockTB_Toggled;
            ChkCount.Checked += ChkMode_Checked; ChkCount.Unchecked += ChkMode_Unchecked;
            ChkSpace.Checked += ChkMode_Checked; ChkSpace.Unchecked += ChkMode_Unchecked;
            // Combo box changes save immediately, except while LoadPrefs is setting SelectedIndex.
            CbType.SelectionChanged += (s, e) => { if (!_loadingPrefs) SavePrefs(); };
            CbNotePos.SelectionChanged += (s, e) => { if (!_loadingPrefs) SavePrefs(); };

            // 初始
            LockLR.IsChecked = false; LockTB.IsChecked = false;
            ChkNote.IsChecked = true; UpdateNoteEnabled();

            // Runs after all handlers are attached, so loaded lock states also update the lock
            // button labels. It sets _prefsReady in its finally block even when nothing was
            // loaded.
            LoadPrefs();
            Log("== 构造完成");
            this.Loaded += (s, e) => { ApplyTheme(); Log("== Loaded 触发"); };
            // Saves the final state when the panel is unloaded, as a backstop to the per-change
            // saves.
            this.Unloaded += (s, e) => { try { SavePrefs(); } catch { } };
        }

        /// <summary>
        /// Keeps the note position and note text enabled only while notes are on. The save is
        /// skipped during LoadPrefs.
        /// </summary>
        private void ChkNote_Toggled(object sender, RoutedEventArgs e)
        {
            UpdateNoteEnabled();
            if (!_loadingPrefs) SavePrefs();
        }
        private void UpdateNoteEnabled()
        {
            bool on = ChkNote.IsChecked == true;
            CbNotePos.IsEnabled = on; BoxNote.IsEnabled = on;
        }

        /// <summary>应用主题色。</summary>
        private void ApplyTheme()
        {
            // Replaces the brushes in this control's Resources, so every element that references
            // these keys picks up the new colors. PnlGreen is the same in both themes and is also
            // used by ShowStatus for success messages.
            try
            {
                if (_theme == null) return;
                var r = this.Resources;
                bool dark = _theme.IsDark;
                r["PnlBg"] = _theme.MenuBgBrush;
                SetColor(r, "PnlText", dark ? "#D6D6D6" : "#1F1F1F");
                SetColor(r, "PnlSubText", dark ? "#9A9A9A" : "#6E6E6E");
                SetColor(r, "PnlInputBg", dark ? "#000000" : "#FFFFFF");
                this.Background = _theme.MenuBgBrush;
                SetColor(r, "PnlBorder", dark ? "#555555" : "#C8C8C8");
                SetColor(r, "PnlBtnBg", dark ? "#3A3A3C" : "#E4E4E4");
                SetColor(r, "PnlHover", dark ? "#4A4A4A" : "#D4D4D4");
                SetColor(r, "PnlChecked", dark ? "#003C78" : "#B0D0F0");
                SetColor(r, "PnlGreen", "#2E9E4F");
            }
            catch { }
        }
        /// <summary>
        /// Parses a "#RRGGBB" string through the WPF ColorConverter. A bad string leaves the
        /// existing resource unchanged rather than throwing.
        /// </summary>
        private void SetColor(ResourceDictionary r, string key, string hex)
        {
            try { r[key] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)); }
            catch { }
        }

        /// <summary>四边框变化：锁定联动另一侧。</summary>
        private void SideBox_Changed(object sender, TextChangedEventArgs e)
        {
            // Returns at once when the change was made by LoadPrefs or by the lock sync below.
            // Without the _syncingLock check, writing to the partner box would raise this handler
            // again and bounce the value back.
            if (_loadingPrefs || _syncingLock) return;
            try
            {
                double v;
                // The text is copied only when it parses as a number. For example, a box holding
                // just "-" while the user types "-3" is not copied, but "-3" is copied once
                // complete.
                if (sender == BoxLeft && LockLR.IsChecked == true && TryNum(BoxLeft.Text, out v))
                {
                    _syncingLock = true;
                    try { BoxRight.Text = BoxLeft.Text; } finally { _syncingLock = false; }
                }
                else if (sender == BoxRight && LockLR.IsChecked == true && TryNum(BoxRight.Text, out v))
                {
                    _syncingLock = true;
                    try { BoxLeft.Text = BoxRight.Text; } finally { _syncingLock = false; }
                }
                else if (sender == BoxTop && LockTB.IsChecked == true && TryNum(BoxTop.Text, out v))
                {
                    _syncingLock = true;
                    try { BoxBottom.Text = BoxTop.Text; } finally { _syncingLock = false; }
                }
                else if (sender == BoxBottom && LockTB.IsChecked == true && TryNum(BoxBottom.Text, out v))
                {
                    _syncingLock = true;
                    try { BoxTop.Text = BoxBottom.Text; } finally { _syncingLock = false; }
                }
            }
            catch { }
            // Saves after every edit, including edits that did not trigger a sync.
            if (!_loadingPrefs) SavePrefs();
        }
        /// <summary>左右同值锁：勾上立即把右侧同步成左侧的值。</summary>
        private void LockLR_Toggled(object sender, RoutedEventArgs e)
        {
            // The lock button's label shows its state. Turning the lock on copies left to right
            // right away, if the left value is numeric.
            LockLR.Content = (LockLR.IsChecked == true) ? "锁" : "开";
            if (LockLR.IsChecked == true && TryNum(BoxLeft.Text, out _))
                BoxRight.Text = BoxLeft.Text;
            if (!_loadingPrefs) SavePrefs();
        }
        /// <summary>
        /// Same as LockLR_Toggled, but copies top to bottom.
        /// </summary>
        private void LockTB_Toggled(object sender, RoutedEventArgs e)
        {
            LockTB.Content = (LockTB.IsChecked == true) ? "锁" : "开";
            if (LockTB.IsChecked == true && TryNum(BoxTop.Text, out _))
                BoxBottom.Text = BoxTop.Text;
            if (!_loadingPrefs) SavePrefs();
        }

        /// <summary>边距输入只允许数字和小数点（正负皆可选）。</summary>
        private void NumBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Filters typed text before it reaches the box. Setting e.Handled drops the whole
            // input chunk.
            var tb = sender as TextBox;
            if (tb == null || string.IsNullOrEmpty(e.Text)) return;
            // Only the four side boxes accept a minus sign. Any other box that uses this handler
            // gets digits and a dot only.
            bool allowNeg = tb == BoxLeft || tb == BoxRight || tb == BoxTop || tb == BoxBottom;
            foreach (char c in e.Text)
            {
                if (!(char.IsDigit(c) || c == '.' || (c == '-' && allowNeg))) { e.Handled = true; return; }
            }
            // A dot is refused if the box already has one, or if the caret is at the start. So
            // ".5" cannot be typed, while "0.5" can.
            if (e.Text.Contains("."))
            {
                if (tb.Text.Contains(".")) { e.Handled = true; return; }
                if (tb.SelectionStart == 0) { e.Handled = true; return; }
            }
            // A minus is allowed once, and only at the caret's start position, so "-2" works but
            // "2-" is refused.
            if (e.Text.Contains("-"))
            {
                if (tb.Text.Contains("-") || tb.SelectionStart != 0) { e.Handled = true; return; }
            }
        }

        /// <summary>数量/间距只允许数字和小数点。</summary>
        private void NumBox_Positive(object sender, TextCompositionEventArgs e)
        {
            // Same filter as NumBox_PreviewTextInput, with no minus sign, for count and spacing
            // boxes.
            var tb = sender as TextBox;
            if (tb == null || string.IsNullOrEmpty(e.Text)) return;
            foreach (char c in e.Text)
            {
                if (!(char.IsDigit(c) || c == '.')) { e.Handled = true; return; }
            }
            if (e.Text.Contains("."))
            {
                if (tb.Text.Contains(".")) { e.Handled = true; return; }
                if (tb.SelectionStart == 0) { e.Handled = true; return; }
            }
        }

        /// <summary>
        /// Count mode and spacing mode exclude each other. Checking one unchecks the other, which
        /// raises ChkMode_Unchecked and its own save before the save here. Both may be unchecked at
        /// once.
        /// </summary>
        private void ChkMode_Checked(object sender, RoutedEventArgs e)
        {
            if (_loadingPrefs) return;
            if (sender == ChkCount) { if (ChkSpace.IsChecked == true) ChkSpace.IsChecked = false; }
            if (sender == ChkSpace) { if (ChkCount.IsChecked == true) ChkCount.IsChecked = false; }
            SavePrefs();
        }
        private void ChkMode_Unchecked(object sender, RoutedEventArgs e) { if (!_loadingPrefs) SavePrefs(); }

        private void ModeBox_Changed(object sender, TextChangedEventArgs e) { if (!_loadingPrefs) SavePrefs(); }

        /// <summary>颜色按钮：弹出 8 色色块选择。</summary>
        private System.Drawing.Color _color = System.Drawing.Color.Red;

        /// <summary>
        /// Builds a new popup on each click. StaysOpen = false closes it when the user clicks
        /// elsewhere. Its border colors come from the theme resources written by ApplyTheme.
        /// </summary>
        private void BtnColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var popup = new Popup
                {
                    AllowsTransparency = true,
                    StaysOpen = false,
                    PlacementTarget = BtnColor,
                    Placement = PlacementMode.Bottom,
                    PopupAnimation = PopupAnimation.Fade
                };
                var border = new System.Windows.Controls.Border
                {
                    Background = (System.Windows.Media.Brush)FindResource("PnlInputBg"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("PnlBorder"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(2)
                };
                var wrap = new WrapPanel { Width = 4 * 22 };
                var colors = new System.Drawing.Color[]
                {
                    System.Drawing.Color.Red, System.Drawing.Color.Black,
                    System.Drawing.Color.Blue, System.Drawing.Color.LimeGreen,
                    System.Drawing.Color.Yellow, System.Drawing.Color.Orange,
                    System.Drawing.Color.White, System.Drawing.Color.Gray
                };
                foreach (var c in colors)
                {
                    var b = new Button { Width = 20, Height = 20, Margin = new Thickness(3), Cursor = Cursors.Hand };
                    // Converts the GDI color to "#RRGGBB" so the WPF converter can build a brush;
                    // alpha is dropped.
                    var hex = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
                    b.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                    // Each swatch's handler captures its own c, because a foreach variable is new
                    // on each pass. Clicking stores the color, updates the preview, saves and
                    // closes the popup.
                    b.Click += (s2, e2) => { _color = c; UpdateSwatch(); if (!_loadingPrefs) SavePrefs(); popup.IsOpen = false; };
                    wrap.Children.Add(b);
                }
                border.Child = wrap;
                popup.Child = border;
                popup.IsOpen = true;
            }
            catch { }
        }
        /// <summary>
        /// Shows _color on the preview swatch with the same hex conversion as the popup buttons.
        /// </summary>
        private void UpdateSwatch()
        {
            try
            {
                var hex = "#" + _color.R.ToString("X2") + _color.G.ToString("X2") + _color.B.ToString("X2");
                ColorSwatch.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            }
            catch { }
        }

        /// <summary>放置定位点。</summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var opts = CurrentOptions();
                // Saves before applying, so the options used for placement are the ones stored.
                SavePrefs();
                int n;
                // A null result means success, with n set to the number of objects. "NOTE_OVERLAP"
                // is a success with a warning. Any other string is an error message shown in red.
                string r = MarkPointService.Apply(_app, opts, out n);
                if (r == null) { ShowStatus("已为 " + n + " 个对象添加定位点", false); return; }
                if (r == "NOTE_OVERLAP") { ShowStatus("已为 " + n + " 个对象添加定位点（备注可能与对象重叠）", false); return; }
                ShowStatus(r, true);
            }
            catch (Exception ex) { ShowStatus("放置定位点失败: " + ex.Message, true); }
        }

        /// <summary>
        /// Created on first use and reused, so only one hide timer exists per panel.
        /// </summary>
        private DispatcherTimer _statusTimer;
        private void ShowStatus(string msg, bool error = false)
        {
            try
            {
                StatusText.Text = msg;
                StatusText.Foreground = error
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 20, 0))
                    : (System.Windows.Media.Brush)Resources["PnlGreen"];
                StatusText.Visibility = Visibility.Visible;
                if (_statusTimer == null)
                {
                    _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                    _statusTimer.Tick += (s, e) => { _statusTimer.Stop(); StatusText.Visibility = Visibility.Collapsed; };
                }
                // Stop then Start restarts the countdown, so a new message always gets the full
                // 2.5 seconds even if an earlier one was still showing.
                _statusTimer.Stop(); _statusTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Group-mode radio buttons save on change, except during LoadPrefs.
        /// </summary>
        private void RdGroup_Checked(object sender, RoutedEventArgs e) { if (!_loadingPrefs) SavePrefs(); }

        /// <summary>清除备注：选择的对象中名为 "定位点" 的备注。</summary>
        private void BtnClearNotes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var opts = CurrentOptions();
                // Removes the notes named "定位点" from the selection. A non-null result is shown in
                // red only if it contains "失败"; other strings are shown as plain information.
                string r = MarkPointService.ClearNotes(_app, "定位点", opts);
                if (r == null) ShowStatus("已清除选中对象的备注文字", false);
                else if (r.Contains("失败")) ShowStatus(r, true);
                else ShowStatus(r, false);
            }
            catch (Exception ex) { ShowStatus("清除备注失败: " + ex.Message, true); }
        }

        /// <summary>清除定位点：选择的对象中名为 "定位点" 的图形。</summary>
        private void BtnClearPoints_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var opts = CurrentOptions();
                // Same result handling as BtnClearNotes_Click, for the point shapes named "定位点".
                string r = MarkPointService.ClearPoints(_app, "定位点", opts);
                if (r == null) ShowStatus("已清除选中对象的定位点", false);
                else if (r.Contains("失败")) ShowStatus(r, true);
                else ShowStatus(r, false);
            }
            catch (Exception ex) { ShowStatus("清除定位点失败: " + ex.Message, true); }
        }

        /// <summary>
        /// Builds a fresh MarkPointOptions from the controls. Each numeric field is set only when
        /// its text parses and passes its range check; otherwise the MarkPointOptions default
        /// stays.
        /// </summary>
        private MarkPointOptions CurrentOptions()
        {
            double v;
            var o = new MarkPointOptions();
            // 实心方块 (index 0, or -1 with no selection) is the service's filled square, type 4;
            // ⨉ 交叉 and 日 send their index.
            o.Type = CbType.SelectedIndex <= 0 ? 4 : CbType.SelectedIndex;
            // Size, spacing X and spacing Y must be greater than zero. The four side offsets
            // accept any value, including negatives.
            if (TryNum(BoxSize.Text, out v) && v > 0) o.Size = v;
            if (TryNum(BoxLeft.Text, out v)) o.L = v;
            if (TryNum(BoxRight.Text, out v)) o.R = v;
            if (TryNum(BoxTop.Text, out v)) o.T = v;
            if (TryNum(BoxBottom.Text, out v)) o.B = v;
            o.CountMode = ChkCount.IsChecked == true;
            o.SpaceMode = ChkSpace.IsChecked == true;
            int n;
            // Counts must be whole numbers of at least 2. For example, "1" or "2.5" leaves CountX
            // at its default.
            if (int.TryParse(BoxCountX.Text, out n) && n >= 2) o.CountX = n;
            if (int.TryParse(BoxCountY.Text, out n) && n >= 2) o.CountY = n;
            if (TryNum(BoxSpaceX.Text, out v) && v > 0) o.SpaceX = v;
            if (TryNum(BoxSpaceY.Text, out v) && v > 0) o.SpaceY = v;
            o.NoteEnabled = ChkNote.IsChecked == true;
            o.NotePos = CbNotePos.SelectedIndex < 0 ? 0 : CbNotePos.SelectedIndex;
            // GroupMode is 1 when RdGroupAll is checked and 2 otherwise. SavePrefs stores the same
            // mapping.
            o.GroupMode = RdGroupAll.IsChecked == true ? 1 : 2;
            o.Note = (BoxNote.Text ?? "").Trim();
            o.Color = _color;
            return o;
        }

        // ----------------- 调试日志 -----------------
        private static string _logPath = null;
        private static readonly object _logLock = new object();
        /// <summary>
        /// Appends a timestamped line to a debug log file and swallows every error, so logging can
        /// never break the panel.
        /// </summary>
        private void Log(string m)
        {
            try
            {
                // The log path is resolved once per process, since the field is static. The fixed
                // folder is used if it exists; otherwise the temp folder is used.
                if (_logPath == null)
                {
                    string dir = @"D:\Start";
                    if (!System.IO.Directory.Exists(dir)) dir = System.IO.Path.GetTempPath();
                    _logPath = System.IO.Path.Combine(dir, "MarkPoint_debug.log");
                }
                // The static lock serializes appends from every panel instance.
                lock (_logLock)
                    System.IO.File.AppendAllText(_logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + m + "\r\n");
            }
            catch { }
        }

        // ================== 预设保存 / 加载 ==================
        private void SavePrefs()
        {
            // Blocks writes until LoadPrefs has finished, so change events raised during
            // construction cannot overwrite the stored prefs.
            if (!_prefsReady) return;   // InitializeComponent 期间的事件不写文件
            try
            {
                var d = new Dictionary<string, string>();
                // Combo box indexes are stored with -1, meaning no selection, clamped to 0.
                d["type"] = (CbType.SelectedIndex < 0 ? 0 : CbType.SelectedIndex).ToString();
                // Numbers are stored in invariant form through NumStr; text that does not parse is
                // kept as typed. For example, "2.50" is stored as "2.5".
                d["size"] = NumStr(BoxSize.Text);
                d["left"] = NumStr(BoxLeft.Text);
                d["right"] = NumStr(BoxRight.Text);
                d["top"] = NumStr(BoxTop.Text);
                d["bottom"] = NumStr(BoxBottom.Text);
                d["lockLR"] = LockLR.IsChecked == true ? "1" : "0";
                d["lockTB"] = LockTB.IsChecked == true ? "1" : "0";
                d["countMode"] = ChkCount.IsChecked == true ? "1" : "0";
                // Count texts are stored raw, unlike the other numeric boxes.
                d["countX"] = BoxCountX.Text;
                d["countY"] = BoxCountY.Text;
                d["spaceMode"] = ChkSpace.IsChecked == true ? "1" : "0";
                d["spaceX"] = NumStr(BoxSpaceX.Text);
                d["spaceY"] = NumStr(BoxSpaceY.Text);
                d["noteOn"] = ChkNote.IsChecked == true ? "1" : "0";
                d["notePos"] = (CbNotePos.SelectedIndex < 0 ? 0 : CbNotePos.SelectedIndex).ToString();
                d["groupMode"] = RdGroupAll.IsChecked == true ? "1" : "2";
                d["note"] = BoxNote.Text ?? "";
                // Color is stored as "#RRGGBB" without alpha, matching the format HexToColor reads
                // back.
                d["color"] = "#" + _color.R.ToString("X2") + _color.G.ToString("X2") + _color.B.ToString("X2");
                // The whole dictionary is saved under the same key that LoadPrefs and the clear
                // buttons use.
                PanelSettingsStore.Save("定位点", d);
            }
            catch { }
        }
        /// <summary>
        /// Each key is optional, so an older or partial file fills only what it has. _loadingPrefs
        /// suppresses saves and mode exclusion while the controls are set.
        /// </summary>
        private void LoadPrefs()
        {
            try
            {
                var d = PanelSettingsStore.Load("定位点");
                // An empty store keeps the constructor defaults. The outer finally still sets
                // _prefsReady.
                if (d.Count == 0) return;
                _loadingPrefs = true;
                try
                {
                    int n;
                    // Stored indexes are applied only when they fall within the combo box's
                    // current item count.
                    if (d.ContainsKey("type") && int.TryParse(d["type"], out n) && n >= 0 && n < CbType.Items.Count) CbType.SelectedIndex = n;
                    if (d.ContainsKey("size")) BoxSize.Text = NormalizeNum(d["size"]);
                    if (d.ContainsKey("left")) BoxLeft.Text = NormalizeNum(d["left"]);
                    if (d.ContainsKey("right")) BoxRight.Text = NormalizeNum(d["right"]);
                    if (d.ContainsKey("top")) BoxTop.Text = NormalizeNum(d["top"]);
                    if (d.ContainsKey("bottom")) BoxBottom.Text = NormalizeNum(d["bottom"]);
                    // The side values are loaded before the lock states, so when a lock turns on,
                    // LockLR_Toggled or LockTB_Toggled copies the loaded values, not stale ones.
                    if (d.ContainsKey("lockLR")) LockLR.IsChecked = d["lockLR"] == "1";
                    if (d.ContainsKey("lockTB")) LockTB.IsChecked = d["lockTB"] == "1";
                    if (d.ContainsKey("countMode")) ChkCount.IsChecked = d["countMode"] == "1";
                    if (d.ContainsKey("countX")) BoxCountX.Text = d["countX"];
                    if (d.ContainsKey("countY")) BoxCountY.Text = d["countY"];
                    if (d.ContainsKey("spaceMode")) ChkSpace.IsChecked = d["spaceMode"] == "1";
                    if (d.ContainsKey("spaceX")) BoxSpaceX.Text = NormalizeNum(d["spaceX"]);
                    if (d.ContainsKey("spaceY")) BoxSpaceY.Text = NormalizeNum(d["spaceY"]);
                    // UpdateNoteEnabled is called here directly so the note controls follow the
                    // loaded state.
                    if (d.ContainsKey("noteOn")) { ChkNote.IsChecked = d["noteOn"] == "1"; UpdateNoteEnabled(); }
                    if (d.ContainsKey("groupMode"))
                    {
                        // Any stored value other than "1" selects RdGroupPoints.
                        if (d["groupMode"] == "1") RdGroupAll.IsChecked = true;
                        else RdGroupPoints.IsChecked = true;
                    }
                    if (d.ContainsKey("notePos") && int.TryParse(d["notePos"], out n) && n >= 0 && n < CbNotePos.Items.Count) CbNotePos.SelectedIndex = n;
                    if (d.ContainsKey("note")) BoxNote.Text = d["note"];
                    if (d.ContainsKey("color"))
                    {
                        // An unparseable color string returns null and keeps the current color.
                        var c = HexToColor(d["color"]);
                        if (c != null) _color = (System.Drawing.Color)c;
                    }
                    // Runs on every successful load, so the preview swatch matches _color even
                    // when no color key was stored.
                    UpdateSwatch();
                }
                finally { _loadingPrefs = false; }
            }
            catch { }
            finally { _prefsReady = true; }
        }
        private static bool TryNum(string s, out double v)
        {
            // Invariant culture with NumberStyles.Float accepts "1.5", a leading sign and
            // exponents whatever the system locale is. A comma decimal such as "1,5" fails.
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
        }
        /// <summary>
        /// Both helpers turn parsable text into its invariant round-trip form and return other text
        /// unchanged. NumStr is used on save and NormalizeNum on load.
        /// </summary>
        private static string NumStr(string s) { double v; return TryNum(s, out v) ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : s; }
        private static string NormalizeNum(string s) { double v; return TryNum(s, out v) ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : s; }
        private static System.Drawing.Color? HexToColor(string hex)
        {
            try
            {
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                // Alpha from the parsed color is dropped, so "#80FF0000" gives opaque red.
                return System.Drawing.Color.FromArgb(c.R, c.G, c.B);
            }
            catch { return null; }
        }
    }
}
