/*
 * Code-behind for a dimensioning tool panel: it reads the panel's inputs into a DimensionOptions
 * object and hands it to a DimensionService, which does the marking. The service is built from the
 * host application object passed in. Left-click handlers run a DimensionMode through Run and
 * Execute. Right-click handlers first ask for a drawing unit in a small modal dialog, then call a
 * dedicated service method. A nine-button locator grid holds the anchor index and the chosen
 * colour. After each run that marks at least one object, all inputs are saved to a key=value file
 * in the roaming AppData folder, and that file is reloaded once the control has loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Start
{
    public partial class DimensionPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Typed reference to the host application, or null when the object passed in is of another
        /// type; the theme manager and the dimension service are both built from it.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        private readonly ThemeManager _theme;
        /// <summary>
        /// Index into the 3×3 locator grid, counted row by row, so 4 is the centre cell; the centre
        /// cell is also the colour button.
        /// </summary>
        private int _anchor = 4;                 // 0..8
        /// <summary>
        /// Colour channels sent to the service as ColorR/G/B; the defaults match the values
        /// Reset_Click restores.
        /// </summary>
        private byte _cr = 0, _cg = 200, _cb = 0;
        private DimensionService _service;
        private Button[] _anchors;
        /// <summary>
        /// Static, so the unit last picked in the right-click dialog is shared by every panel
        /// instance and kept until the process ends; Collect copies it into every run, left-click
        /// runs included.
        /// </summary>
        private static SelfDrawUnit _lastDrawUnit = SelfDrawUnit.MM;
        /// <summary>
        /// Static auto-font ratio; it only changes while the slider is at 0.05 or above, so turning
        /// the slider off keeps the last ratio.
        /// </summary>
        private static double _autoFontRatio = 3.0;
        private static readonly System.Windows.Media.Color[] PresetColors =
        {
System.Windows.Media.Color.FromRgb(255,255,255), System.Windows.Media.Color.FromRgb(0,0,0),
System.Windows.Media.Color.FromRgb(255,0,0), System.Windows.Media.Color.FromRgb(255,152,0),
System.Windows.Media.Color.FromRgb(255,255,0), System.Windows.Media.Color.FromRgb(0,200,0),
System.Windows.Media.Color.FromRgb(0,200,255), System.Windows.Media.Color.FromRgb(0,80,255),
System.Windows.Media.Color.FromRgb(160,0,255), System.Windows.Media.Color.FromRgb(255,0,200),
System.Windows.Media.Color.FromRgb(128,128,128), System.Windows.Media.Color.FromRgb(190,190,190),
};

        public DimensionPanel(object app)
        {
// Named elements only exist after InitializeComponent, so every handler hookup below has to come
// after it.
InitializeComponent();
            // Any failure in the DPI adjustment is swallowed so the panel still opens.
            try { Start.Dpi.ApplyCrisp(this); } catch { }
            _app = app as Corel.Interop.VGCore.Application;
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += ApplyTheme;
            // Called once now for the current theme, then again through ThemeChanged whenever the
            // host theme changes.
            ApplyTheme();

            _service = new DimensionService(_app);
            BuildColorSwatches();
            // The locator buttons are templated, and RefreshAnchorVisual looks up template parts
            // by name, so the visual refresh and the preference load wait for Loaded.
            Loaded += (s, e) => { RefreshAnchorVisual(); LoadPrefs(); };
            ChkPosUnify.Checked += (s, e) => SetGapEnabled(false);
            ChkPosUnify.Unchecked += (s, e) => SetGapEnabled(true);
            CbLineWidth.SelectionChanged += (s, e) =>
            {
if (CbLineWidth.IsDropDownOpen) return;   // 用户从列表点选 → 保持列表模式
// A selection change that arrives with the dropdown closed turns the box editable so free text can
// be typed; any failure is ignored.
try { CbLineWidth.IsEditable = true; } catch { }
            };
            SldAutoFont.ValueChanged += (s, e) =>
            {
// Values below 0.05 mean "off" and leave the stored ratio alone; for example 2.96 is stored as
// 3.0.
if (SldAutoFont.Value >= 0.05) _autoFontRatio = Math.Round(SldAutoFont.Value, 1);
ApplyAutoFontUi();
            };
            ApplyAutoFontUi();
        }

        /// <summary>
        /// Enables or greys out the gap input and its unit; while position unification is checked
        /// the gap cannot be edited.
        /// </summary>
        private void SetGapEnabled(bool on)
        {
TbGap.IsEnabled = on;
CbGapUnit.IsEnabled = on;
TbGap.Opacity = on ? 1.0 : 0.5;
CbGapUnit.Opacity = on ? 1.0 : 0.5;
        }

        private void ApplyTheme()
        {
// Writes themed brushes into this control's own resource dictionary under fixed keys; the two
// popup dialogs read PnlBg, PnlText and PnlHover from here through FindResource.
var r = Resources; bool d = _theme.IsDark;
r["PnlBg"] = _theme.MenuBgBrush;
r["PnlText"] = _theme.TextBrush;
r["PnlSubText"] = new SolidColorBrush(d ? Color.FromRgb(154,154,154) : Color.FromRgb(102,102,102));
r["PnlInputBg"] = new SolidColorBrush(d ? Color.FromRgb(30,30,30) : Colors.White);
r["PnlBorder"] = _theme.MenuBorderBrush;
r["PnlBtnBg"] = new SolidColorBrush(d ? Color.FromRgb(58,58,60) : Color.FromRgb(236,236,236));
r["PnlHover"] = _theme.HoverBrush;
r["PntBg"] = new SolidColorBrush(d ? Color.FromRgb(58,58,60) : Color.FromRgb(236,236,236));
r["PntBorder"] = new SolidColorBrush(d ? Color.FromRgb(110,110,110) : Color.FromRgb(168,168,168));
r["PntDot"] = new SolidColorBrush(d ? Color.FromRgb(168,168,168) : Color.FromRgb(90,90,90));
r["PntHover"] = new SolidColorBrush(d ? Color.FromRgb(76,76,76) : Color.FromRgb(216,216,216));
r["PntPress"] = new SolidColorBrush(d ? Color.FromRgb(61,110,78) : Color.FromRgb(143,203,165));
r["PntSel"] = new SolidColorBrush(Color.FromRgb(46,158,79));
r["PnlSep"] = new SolidColorBrush(d ? Color.FromRgb(63,63,70) : Color.FromRgb(208,208,208));
Background = _theme.MenuBgBrush;
        }

        // ---- 定位器 ---- //
        private Button[] Anchors
        {
get
{
// Built on first use, after InitializeComponent has assigned A0..A8; the array position equals the
// anchor index.
if (_anchors == null) _anchors = new Button[] { A0, A1, A2, A3, A4, A5, A6, A7, A8 };
return _anchors;
}
        }
        private void Anchor_Click(object sender, RoutedEventArgs e)
        {
if (!(sender is Button b)) return;
// Each button's Tag string holds its index; a Tag that does not parse as an integer leaves the
// anchor unchanged.
if (int.TryParse(b.Tag as string, out int idx)) { _anchor = idx; RefreshAnchorVisual(); }
        }
        private void RefreshAnchorVisual()
        {
for (int i = 0; i < Anchors.Length; i++)
{
var b = Anchors[i];
// The centre cell shows the chosen colour rather than the selected or unselected look, so the
// shared styling skips it.
if (i == 4) continue;                 // 色块单独处理
var bd = b.Template.FindName("bd", b) as Border;
var dot = b.Template.FindName("dot", b) as System.Windows.Shapes.Ellipse;
bool sel = (i == _anchor);
if (bd != null) bd.Background = new SolidColorBrush(sel ? Color.FromRgb(242,152,61) : Color.FromRgb(58,58,60));
if (dot != null) dot.Fill = sel ? Brushes.White : new SolidColorBrush(Color.FromRgb(136,136,136));
}
// Repaints the centre cell with the current colour every time, whichever anchor is selected.
if (A4.Template.FindName("bd", A4) is Border sb) sb.Background = new SolidColorBrush(Color.FromRgb(_cr, _cg, _cb));
        }
        private void ColorAnchor_Click(object sender, RoutedEventArgs e)
        {
// Clicking the colour cell also selects the centre anchor before it opens the swatch popup.
_anchor = 4; RefreshAnchorVisual();
ColorPopup.IsOpen = true;
        }
        private void BuildColorSwatches()
        {
// Clearing first keeps a second call from adding duplicate swatches.
ColorGrid.Children.Clear();
foreach (var c in PresetColors)
{
var sw = new Button
{
Width = 22, Height = 22, Margin = new Thickness(1),
Background = new SolidColorBrush(c),
BorderBrush = new SolidColorBrush(Color.FromRgb(85,85,85)),
BorderThickness = new Thickness(1),
Cursor = Cursors.Hand,
Tag = c
};
sw.Click += (s, e) =>
{
// Each swatch keeps its Color in Tag; picking one updates the colour fields, repaints the centre
// cell and closes the popup.
var col = (Color)sw.Tag; _cr = col.R; _cg = col.G; _cb = col.B;
RefreshAnchorVisual(); ColorPopup.IsOpen = false;
};
ColorGrid.Children.Add(sw);
}
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
// The values restored here are the defaults; the combo indexes refer to the item order defined in
// the XAML.
TbFontSize.Text = "20"; CbFontUnit.SelectedIndex = 0;
TbGap.Text = "0"; CbGapUnit.SelectedIndex = 0; CbLineWidth.Text = "0.20";
CbPrecision.SelectedIndex = 2; CbUnit.SelectedIndex = 1; TbPrefix.Text = TbSuffix.Text = "";
ChkShowUnit.IsChecked = true; CbArrow.SelectedIndex = 13; CbArrowSize.Text = "0"; CbTextPos.SelectedIndex = 0;
TbLabelGap.Text = "0"; TbAnchorGap.Text = "0"; TbOverhang.Text = "0";
ChkHorizText.IsChecked = false; ChkCenterText.IsChecked = true; ChkBoxText.IsChecked = false;
ChkLink.IsChecked = false; ChkPosUnify.IsChecked = false; ChkBreak.IsChecked = false; ChkRandom.IsChecked = false; ChkSmart.IsChecked = false;
// Setting the slider to 0 turns auto font off through ValueChanged, but the static ratio keeps its
// previous value.
SldAutoFont.Value = 0;
_anchor = 4; _cr = 0; _cg = 200; _cb = 0; RefreshAnchorVisual();
        }

        private void ApplyAutoFontUi()
        {
// Returns early if the label element is not yet available.
if (TxtAutoFontVal == null) return;
// Shows the ratio with one decimal and a × sign, for example 2.96 → "3.0×"; below 0.05 it shows
// the off label.
TxtAutoFontVal.Text = SldAutoFont.Value >= 0.05 ? Math.Round(SldAutoFont.Value, 1).ToString("0.0") + "×" : "关闭";
        }

        /// <summary>
        /// Reads a snapshot of every input; text fields that do not parse fall back to the default
        /// given to ParseDouble instead of failing.
        /// </summary>
        private DimensionOptions Collect()
        {
var o = new DimensionOptions
{
Anchor = _anchor,
FontSize = ParseDouble(TbFontSize.Text, 20),
FontUnitMm = CbFontUnit.SelectedIndex == 1
};
double gap = ParseDouble(TbGap.Text, 0);
// Converts the gap to millimetres when the second unit item is selected: for example "1.5" with
// index 1 gives 15.
o.Gap = gap * (CbGapUnit.SelectedIndex == 1 ? 10 : 1); // 厘米→毫米
o.ColorR = _cr; o.ColorG = _cg; o.ColorB = _cb;
var lw = (CbLineWidth.Text ?? "").Trim();
// Keeps both the raw text and the parsed width, so the service gets the label as well as the
// number.
o.LineWidthKey = lw; o.LineWidthPt = ParseWidth(lw);
o.Precision = CbPrecision.SelectedIndex;
o.DimUnit = CbUnit.SelectedIndex;
o.Prefix = TbPrefix.Text ?? ""; o.Suffix = TbSuffix.Text ?? "";
o.ShowUnit = ChkShowUnit.IsChecked == true;
o.ArrowStyle = CbArrow.SelectedIndex;
o.ArrowSize = ParseDouble(CbArrowSize.Text, 0);
o.TextPlacement = CbTextPos.SelectedIndex;
o.LabelGap = ParseDouble(TbLabelGap.Text, 0);
o.AnchorGap = ParseDouble(TbAnchorGap.Text, 0);
o.Overhang = ParseDouble(TbOverhang.Text, 0);
o.HorizontalText = ChkHorizText.IsChecked == true;
o.CenterText = ChkCenterText.IsChecked == true;
o.BoxText = ChkBoxText.IsChecked == true;
o.LinkSize = ChkLink.IsChecked == true;
o.PosUnify = ChkPosUnify.IsChecked == true;
o.BreakDim = ChkBreak.IsChecked == true;
// Auto font is on whenever the slider is at 0.05 or above; the ratio itself comes from the static
// field.
o.AutoFont = SldAutoFont.Value >= 0.05;
o.RandomColor = ChkRandom.IsChecked == true;
o.SmartAvoid = ChkSmart.IsChecked == true;
o.DrawUnit = _lastDrawUnit;
o.AutoFontRatio = _autoFontRatio;
return o;
        }

        private static double ParseDouble(string s, double def)
        {
// Parsing follows the current culture's number format; null, blank or non-numeric text returns
// def.
if (double.TryParse((s ?? "").Trim(), out double v)) return v;
return def;
        }
        private static double ParseWidth(string s)
        {
// 取第一个数字（支持"细 (0.20mm)""0.20mm"等），否则细线
if (string.IsNullOrEmpty(s)) return 0.20;
// The two marker words map to fixed widths before any number extraction: 0.20 and 0.05.
if (s.Contains("细")) return 0.20;
if (s.Contains("无")) return 0.05;
var m = System.Text.RegularExpressions.Regex.Match(s, @"-?\d+(\.\d+)?");
// Takes the first signed decimal in the text, for example "0.35mm" → 0.35; text with no digits
// gives 0.20.
return (m.Success && double.TryParse(m.Value, out double d)) ? d : 0.20;
        }

        private void Outer_Click(object sender, RoutedEventArgs e) => Run(DimensionMode.OuterFrame);
        private void Length_Click(object sender, RoutedEventArgs e) => Run(DimensionMode.Length);

        private void Area_Click(object sender, RoutedEventArgs e) => Run(DimensionMode.Area);
        private void Area_RightClick(object sender, MouseButtonEventArgs e)
        {
// Marking the event handled stops the right-click from being routed on to other handlers.
e.Handled = true;
if (!LicenseManager.EnsureLicensed()) return;
try
{
// Unlike the other actions, a successful actual-area run does not save the preferences.
if (_service.AreaActual(Collect()) == 0) MessageBox.Show("没有可标注的对象。", "Start");
}
catch (Exception ex) { AppGuard.Report("实际面积", ex); MessageBox.Show(ex.Message, "Start"); }
        }
        private void Parallel_Click(object sender, RoutedEventArgs e) => Run(DimensionMode.ParallelNode);
        private void Length_RightClick(object sender, MouseButtonEventArgs e)
        {
e.Handled = true;
if (!LicenseManager.EnsureLicensed()) return;
// The unit dialog comes first; closing it without picking returns null and aborts before anything
// is stored or run.
var unit = AskDrawUnit();
if (!unit.HasValue) return;
// Stored statically, so later left-click runs also use this unit through Collect.
_lastDrawUnit = unit.Value;
try
{
if (_service.Length(Collect()) == 0) MessageBox.Show("没有可标注的对象。", "Start");
else SavePrefs();
}
catch (Exception ex) { AppGuard.Report("长度标注", ex); MessageBox.Show(ex.Message, "Start"); }
        }
        private void Parallel_RightClick(object sender, MouseButtonEventArgs e)
        {
e.Handled = true;
if (!LicenseManager.EnsureLicensed()) return;
var unit = AskDrawUnit();
if (!unit.HasValue) return;
_lastDrawUnit = unit.Value;
try
{
if (_service.ParallelNodeArc(Collect()) == 0) MessageBox.Show("没有可标注的曲线。", "Start");
else SavePrefs();
}
catch (Exception ex) { AppGuard.Report("平行节点(含弧长)", ex); MessageBox.Show(ex.Message, "Start"); }
        }
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
if (!LicenseManager.EnsureLicensed()) return;
// Shows the count returned by Clear, including zero.
try { MessageBox.Show("已清除 " + _service.Clear() + " 处标注。", "Start"); }
catch (Exception ex) { AppGuard.Report("清除标注", ex); MessageBox.Show(ex.Message, "Start"); }
        }
        private void Spacing_Click(object sender, RoutedEventArgs e)
        {
if (!LicenseManager.EnsureLicensed()) return;
// Returns null when the dialog is closed without a choice; the spacing kind is set on the options
// after Collect because Collect never fills it.
var kind = AskSpacingKind();   // 选中心/边缘
if (!kind.HasValue) return;
var o = Collect();
o.Spacing = kind.Value;
Execute(DimensionMode.Spacing, o);
        }

        private void Run(DimensionMode mode)
        {
if (!LicenseManager.EnsureLicensed()) return;
Execute(mode, Collect());
        }
        private void Execute(DimensionMode mode, DimensionOptions o)
        {
// A result of 0 means nothing was marked; preferences are saved only when at least one object was
// marked, and any exception is reported and shown instead of escaping the click handler.
try { if (_service.Run(mode, o) == 0) MessageBox.Show("没有可标注的对象，请先选中对象。", "Start"); else SavePrefs(); }
catch (Exception ex) { AppGuard.Report("尺寸标注", ex); MessageBox.Show(ex.Message, "Start"); }
        }

private SpacingKind? AskSpacingKind()
        {
SpacingKind? result = null;
// Shares its saved screen position with the unit dialog, so both open where either was last
// closed.
var win = new Window { Title = "间距标注", Width = 150, SizeToContent = SizeToContent.Height,
ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.ToolWindow,
ShowInTaskbar = false, Background = (Brush)FindResource("PnlBg") };
var sp = LoadUnitDlgPos();
if (sp.HasValue) { win.Left = sp.Value.X; win.Top = sp.Value.Y; win.WindowStartupLocation = WindowStartupLocation.Manual; }
else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
bool dark = _theme.IsDark;
Brush fg = (Brush)FindResource("PnlText");
Brush bg = new SolidColorBrush(dark ? Color.FromRgb(58,58,60) : Color.FromRgb(236,236,236));
var panel = new StackPanel { Margin = new Thickness(10) };
string[] names = { "按中心间距", "按边缘间距" };
for (int i = 0; i < 2; i++)
{
int idx = i;
var b = new Button { Content = names[i], Height = 30, Margin = new Thickness(0,2,0,2),
FontSize = 12, Background = bg, Foreground = fg, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
// The button index is cast straight to SpacingKind, so the order of names must follow the enum
// values; setting DialogResult closes the modal window.
b.Click += (s, e) => { result = (SpacingKind)idx; win.DialogResult = true; };
panel.Children.Add(b);
}
win.Content = panel;
// The position is saved on every close, whether or not a choice was made.
win.Closing += (s, e) => SaveUnitDlgPos(win.Left, win.Top);
win.ShowDialog();
return result;
        }

        private SelfDrawUnit? AskDrawUnit()
        {
SelfDrawUnit? result = null;
var win = new Window { Title = "选择单位", Width = 150, SizeToContent = SizeToContent.Height,
ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.ToolWindow,
ShowInTaskbar = false, Background = (Brush)FindResource("PnlBg") };
var sp = LoadUnitDlgPos();
if (sp.HasValue) { win.Left = sp.Value.X; win.Top = sp.Value.Y; win.WindowStartupLocation = WindowStartupLocation.Manual; }
else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
bool dark = _theme.IsDark;
Brush fg = (Brush)FindResource("PnlText");
Brush bg = new SolidColorBrush(dark ? Color.FromRgb(58,58,60) : Color.FromRgb(236,236,236));
Brush hover = (Brush)FindResource("PnlHover");
var panel = new StackPanel { Margin = new Thickness(10) };
string[] names = { "毫米", "厘米", "米" };
for (int i = 0; i < 3; i++)
{
int idx = i;
var b = new Button { Content = names[i], Height = 30, Margin = new Thickness(0,2,0,2),
FontSize = 12, Background = bg, Foreground = fg, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
// Index 0..2 is cast to SelfDrawUnit, so the three names must stay in the enum's order.
b.Click += (s, e) => { result = (SelfDrawUnit)idx; win.DialogResult = true; };
panel.Children.Add(b);
}
win.Content = panel;
win.Closing += (s, e) => SaveUnitDlgPos(win.Left, win.Top);
win.ShowDialog();
return result;
        }

        private static string UnitDlgPath => System.IO.Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Start", "unit_dlg.txt");
        private static Point? LoadUnitDlgPos()
        {
try
{
// The file holds "left,top"; a parse error or too few parts is swallowed and gives null, so the
// dialog opens centred instead.
if (File.Exists(UnitDlgPath))
{
var parts = File.ReadAllText(UnitDlgPath).Split(',');
return new System.Windows.Point(double.Parse(parts[0]), double.Parse(parts[1]));
}
}
catch { }
return null;
        }
        private static void SaveUnitDlgPos(double left, double top)
        {
try
{
Directory.CreateDirectory(System.IO.Path.GetDirectoryName(UnitDlgPath));
// Written with the current culture's number format, the same format double.Parse uses on load.
File.WriteAllText(UnitDlgPath, left.ToString() + "," + top.ToString());
}
catch { }
        }

        // ---- 参数记忆 ---- //
        private static string PrefsPath => System.IO.Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
"Start", "dim_prefs.txt");

        /// <summary>
        /// Writes one key=value line per input, mostly as raw control text or selected index; any
        /// I/O failure is ignored.
        /// </summary>
        private void SavePrefs()
        {
try
{
Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PrefsPath));
var lines = new List<string>
{
"fontSize=" + TbFontSize.Text,
"fontUnit=" + CbFontUnit.SelectedIndex,
"gap=" + TbGap.Text,
"gapUnit=" + CbGapUnit.SelectedIndex,
"lineWidth=" + CbLineWidth.Text,
"precision=" + CbPrecision.SelectedIndex,
"unit=" + CbUnit.SelectedIndex,
"prefix=" + TbPrefix.Text,
"suffix=" + TbSuffix.Text,
"showUnit=" + (ChkShowUnit.IsChecked == true ? "1" : "0"),
"arrow=" + CbArrow.SelectedIndex,
"arrowSize=" + CbArrowSize.Text,
"textPos=" + CbTextPos.SelectedIndex,
"labelGap=" + TbLabelGap.Text,
"anchorGap=" + TbAnchorGap.Text,
"overhang=" + TbOverhang.Text,
"horizText=" + (ChkHorizText.IsChecked == true ? "1" : "0"),
"centerText=" + (ChkCenterText.IsChecked == true ? "1" : "0"),
"boxText=" + (ChkBoxText.IsChecked == true ? "1" : "0"),
"anchor=" + _anchor,
"color=" + _cr + "," + _cg + "," + _cb,
"link=" + (ChkLink.IsChecked == true ? "1" : "0"),
"posUnify=" + (ChkPosUnify.IsChecked == true ? "1" : "0"),
"breakDim=" + (ChkBreak.IsChecked == true ? "1" : "0"),
"autoFont=" + (SldAutoFont.Value >= 0.05 ? "1" : "0"),
"autoFontRatio=" + Math.Round(SldAutoFont.Value, 1).ToString(),
"random=" + (ChkRandom.IsChecked == true ? "1" : "0"),
"smart=" + (ChkSmart.IsChecked == true ? "1" : "0")
};
File.WriteAllLines(PrefsPath, lines);
}
catch { }
        }

        /// <summary>
        /// Each key is optional; a missing key leaves that control's current value unchanged.
        /// </summary>
        private void LoadPrefs()
        {
try
{
if (!File.Exists(PrefsPath)) return;
var d = new Dictionary<string, string>();
foreach (var line in File.ReadAllLines(PrefsPath))
{
int eq = line.IndexOf('=');
// Splits at the first '=', so values may themselves contain '='; lines without '=' or starting
// with it are skipped, and a repeated key keeps its last value.
if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
}
string v;
if (d.TryGetValue("fontSize", out v)) TbFontSize.Text = v;
if (d.TryGetValue("fontUnit", out v)) SetCombo(CbFontUnit, v);
if (d.TryGetValue("gap", out v)) TbGap.Text = v;
if (d.TryGetValue("gapUnit", out v)) SetCombo(CbGapUnit, v);
if (d.TryGetValue("lineWidth", out v)) CbLineWidth.Text = v;
if (d.TryGetValue("precision", out v)) SetCombo(CbPrecision, v);
if (d.TryGetValue("unit", out v)) SetCombo(CbUnit, v);
if (d.TryGetValue("prefix", out v)) TbPrefix.Text = v;
if (d.TryGetValue("suffix", out v)) TbSuffix.Text = v;
if (d.TryGetValue("showUnit", out v)) ChkShowUnit.IsChecked = v == "1";
if (d.TryGetValue("arrow", out v)) SetCombo(CbArrow, v);
if (d.TryGetValue("arrowSize", out v)) CbArrowSize.Text = v;
if (d.TryGetValue("textPos", out v)) SetCombo(CbTextPos, v);
if (d.TryGetValue("labelGap", out v)) TbLabelGap.Text = v;
if (d.TryGetValue("anchorGap", out v)) TbAnchorGap.Text = v;
if (d.TryGetValue("overhang", out v)) TbOverhang.Text = v;
if (d.TryGetValue("horizText", out v)) ChkHorizText.IsChecked = v == "1";
if (d.TryGetValue("centerText", out v)) ChkCenterText.IsChecked = v == "1";
if (d.TryGetValue("boxText", out v)) ChkBoxText.IsChecked = v == "1";
if (d.TryGetValue("anchor", out v) && int.TryParse(v, out int a)) _anchor = a;
if (d.TryGetValue("color", out v))
{
var parts = v.Split(',');
// The colour is applied only when all three parts parse as bytes (0..255); otherwise the current
// colour stays.
if (parts.Length == 3 && byte.TryParse(parts[0], out byte cr) && byte.TryParse(parts[1], out byte cg) && byte.TryParse(parts[2], out byte cb)) { _cr = cr; _cg = cg; _cb = cb; }
}
if (d.TryGetValue("link", out v)) ChkLink.IsChecked = v == "1";
if (d.TryGetValue("posUnify", out v)) ChkPosUnify.IsChecked = v == "1";
if (d.TryGetValue("breakDim", out v)) ChkBreak.IsChecked = v == "1";
double af = 0;
// autoFontRatio wins when present; without it, autoFont=1 maps to a ratio of 3.0.
if (d.TryGetValue("autoFontRatio", out v)) double.TryParse(v, out af);
else if (d.TryGetValue("autoFont", out v) && v == "1") af = 3.0;
// Clamped to at most 10.0 and rounded to one decimal; values below 0.05 set the slider to 0 (off).
// Setting Value raises ValueChanged, which updates the static ratio and the label.
SldAutoFont.Value = af >= 0.05 ? Math.Min(10.0, Math.Round(af, 1)) : 0;
if (d.TryGetValue("random", out v)) ChkRandom.IsChecked = v == "1";
if (d.TryGetValue("smart", out v)) ChkSmart.IsChecked = v == "1";
// Needed because _anchor and the colour fields are set directly, not through the controls.
RefreshAnchorVisual();
}
catch { }
        }
        private static void SetCombo(System.Windows.Controls.ComboBox cb, string val)
        {
// Non-numeric or out-of-range indexes are ignored, for example "5" on a three-item combo.
int i; if (int.TryParse(val, out i) && i >= 0 && i < cb.Items.Count) cb.SelectedIndex = i;
        }
    }
}
