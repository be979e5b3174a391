/*
 * Drives a side panel that turns the user's explicit selection into a tube-piercing run. Marking
 * stores the selected shapes in a session list of tubes. Running re-reads the selection, splits it
 * into shapes found in that list and everything else, builds an options object from the panel's
 * controls and the picked colour, then hands both lists to the service and shows its returned
 * text. The colour lives in three integer fields shared by the picker, the swatch and the options.
 * Marking must come before running, and both tubes and outlines must be selected at run time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corel.Interop.VGCore;
using Color = System.Windows.Media.Color;
using Forms = System.Windows.Forms;

namespace Start
{
    /// <summary>
    /// 穿管展开：右侧面板交互页。
    /// 按钮：设为管件 / 取色 / 执行穿管；执行时只处理选区内明确选中的两类元素：
    /// 先选中表示管件的那几个矩形点「设为管件」，再把它和要展开的轮廓一起选中 → 点「执行穿管」。
    /// 绝不扫描整个 / 当前工作页，也不按位置推断管件。
    /// </summary>
    public partial class TubePiercePanel : UserControl
    {
        /// <summary>
        /// Cast from the constructor argument; if that object is not a CorelDRAW Application this
        /// stays null, and the service and theme manager are built with null.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        private readonly TubePierceService _svc;
        private readonly ThemeManager _theme;

        private readonly List<Shape> _tubes = new List<Shape>();     // 用户亲手标记的管件（会话级）

        private int _r = 214, _g, _b;                                // 当前取色（默认红 #D60000）

        public TubePiercePanel(object app)
        {
            InitializeComponent();
            _app = app as Corel.Interop.VGCore.Application;
            _svc = new TubePierceService(_app);
            _theme = new ThemeManager(_app);
            // Subscribing before the first ApplyTheme call means later theme switches rebuild the
            // brushes too, while the direct call fills them once at startup.
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();
            UpdateSwatch();
            TxtStatus.Text = "选中矩形点“设为管件”，再连轮廓一起全选，点“执行穿管”";
        }

        private void ApplyTheme()
        {
            // Overwrites the panel's resource entries by key on every call, mixing theme-manager
            // brushes with fixed grey and green values picked by IsDark.
            var r = Resources;
            bool d = _theme.IsDark;
            r["PnlBg"] = _theme.MenuBgBrush;
            r["PnlText"] = _theme.TextBrush;
            r["PnlSubText"] = new SolidColorBrush(d ? Color.FromRgb(0x9A, 0x9A, 0x9A) : Color.FromRgb(0x66, 0x66, 0x66));
            r["PnlInputBg"] = new SolidColorBrush(d ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
            r["PnlBorder"] = _theme.MenuBorderBrush;
            r["PnlBtnBg"] = new SolidColorBrush(d ? Color.FromRgb(0x3A, 0x3A, 0x3C) : Color.FromRgb(0xEC, 0xEC, 0xEC));
            r["PnlHover"] = _theme.HoverBrush;
            r["PnlChecked"] = _theme.CheckedBrush;
            r["PnlGreen"] = new SolidColorBrush(d ? Color.FromRgb(0x1E, 0x8E, 0x45) : Color.FromRgb(0x1F, 0xA2, 0x4A));
            Background = _theme.MenuBgBrush;
        }

        #region 顶部按钮

        private void SetTube_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sel = _app.ActiveSelectionRange;
                int n = 0;
                // A Count that throws is treated as an empty selection rather than an error.
                try { n = sel.Count; } catch { }

                if (n == 0)
                {
                    TxtStatus.Text = "先选中表示管件的那几个矩形";
                    return;
                }

                int added = 0;
                // Walks indices 1 through Count, since the selection range is one-based; a shape
                // whose access throws is skipped.
                for (int i = 1; i <= n; i++)
                {
                    Shape s;
                    try { s = sel[i]; } catch { continue; }

                    bool exists = false;
                    foreach (var t in _tubes)
                    {
                        // Compares object references, not geometry, so a shape counts as marked
                        // only when the same wrapper object is already listed; shapes added
                        // earlier in this loop are checked too, so repeats within one click are
                        // not added twice.
                        if ((object)t == (object)s) { exists = true; break; }
                    }

                    if (!exists)
                    {
                        _tubes.Add(s);
                        added++;
                    }
                }

                // added stays 0 only when every readable shape was already marked; clicking twice
                // on the same three rectangles gives the second message.
                TxtStatus.Text = added > 0
                    ? "已标记为管件；执行时只处理选中的对象（连轮廓一起选中再点执行）"
                    : "这些对象之前已标记过；换别的对象再点“设为管件”";
            }
            catch (Exception err)
            {
                TxtStatus.Text = "设为管件失败：" + err.Message;
            }
        }

        // 颜色对话框走 WinForms（项目引用了 System.Windows.Forms + System.Drawing）
        private void Color_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dlg = new Forms.ColorDialog())
                {
                    dlg.FullOpen = true;
                    // Seeds the dialog with the current colour; the fields only hold the initial
                    // values or bytes from a previous dialog result, so they stay within 0–255.
                    dlg.Color = System.Drawing.Color.FromArgb(_r, _g, _b);
                    if (dlg.ShowDialog() == Forms.DialogResult.OK)
                    {
                        _r = dlg.Color.R;
                        _g = dlg.Color.G;
                        _b = dlg.Color.B;
                        UpdateSwatch();
                    }
                }
            }
            catch (Exception err)
            {
                TxtStatus.Text = "取色失败：" + err.Message;
            }
        }

        private void UpdateSwatch()
        {
            try
            {
                // The byte casts lose nothing for the same reason; the tooltip shows the colour as
                // six hex digits, e.g. 31, 162, 74 gives #1FA24A.
                BtnColor.Background = new SolidColorBrush(Color.FromRgb((byte)_r, (byte)_g, (byte)_b));
                BtnColor.ToolTip = string.Format("#{0:X2}{1:X2}{2:X2}", _r, _g, _b);
            }
            catch { }
        }

        #endregion

        #region 执行

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sel = _app.ActiveSelectionRange;
                int n = 0;
                try { n = sel.Count; } catch { }

                // Unreadable entries are dropped silently, so a selection where every access fails
                // ends in the empty-selection message.
                var all = new List<Shape>();
                for (int i = 1; i <= n; i++)
                    try { all.Add(sel[i]); } catch { }

                if (all.Count == 0) { TxtStatus.Text = "请先全选：管件 + 要展开的闭合轮廓"; return; }

                // ── 严格按选区；选区里那几个 = 管件（点过“设为管件”的），其余 = 要展开的轮廓 ──
                var shapes = new List<Shape>();
                var tubes = new List<Shape>();
                // Uses the same reference test as marking; anything not marked, whatever its kind,
                // goes to the outlines list.
                foreach (var s in all)
                {
                    bool isTube = false;
                    foreach (var t in _tubes)
                    {
                        if ((object)t == (object)s) { isTube = true; break; }
                    }
                    if (isTube) tubes.Add(s); else shapes.Add(s);
                }

                // Checked after splitting, so with no marks at all this message wins over the "no
                // tube in selection" one, even though tubes is empty as well.
                if (_tubes.Count == 0)
                {
                    TxtStatus.Text = "还没有管件：先选中矩形点“设为管件”";
                    return;
                }
                if (tubes.Count == 0)
                {
                    TxtStatus.Text = "选区里没有管件：把管件一起选上（只处理选中的对象）";
                    return;
                }
                if (shapes.Count == 0)
                {
                    TxtStatus.Text = "选区里只有管件，没有可展开的闭合轮廓";
                    return;
                }

                // Thickness falls back to 0 when its box is empty or unparsable, which the check
                // below rejects; sequence falls back to 10, flat and offset to 0.
                var opt = new TubePierceOptions
                {
                    RoundTube = RbRound.IsChecked == true,
                    ThicknessMm = Num(TxtThickness, 0),
                    SeqMm = Num(TxtSeq, 10),
                    Dashed = RbDashed.IsChecked == true,
                    LineR = _r,
                    LineG = _g,
                    LineB = _b,
                    OnlyPierced = CbOnlyPierced.IsChecked == true,
                    FlatMm = Num(TxtFlat, 0),
                    OffsetMm = Num(TxtOffset, 0),
                };

                if (opt.ThicknessMm <= 0) { TxtStatus.Text = "穿管字样厚度要大于 0"; return; }

                // The service's return string becomes the status text, so its results and its own
                // messages are shown the same way.
                TxtStatus.Text = _svc.Execute(shapes, tubes, opt);
            }
            catch (Exception err)
            {
                TxtStatus.Text = "执行失败：" + err.Message;
            }
        }

        // 按不变量区域解析数字，解析不了就落回默认值
        private static double Num(TextBox box, double fallback)
        {
            try
            {
                // Null text counts as empty, and empty input returns the fallback without parsing.
                string s = (box.Text ?? "").Trim();
                if (s.Length == 0) return fallback;
                double v;
                // 先按不变量解析（小数点 '.'）
                if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
                // 容错：把 ',' 当小数点，再按不变量区域试一次
                if (double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
                return fallback;
            }
            catch { return fallback; }
        }

        #endregion
    }

    /// <summary>一次执行的全部可调参数。</summary>
    public sealed class TubePierceOptions
    {
        /// <summary>
        /// The panel assigns every field when it builds an instance, so these defaults apply only
        /// where an instance is created without that initializer; the panel's own thickness
        /// fallback is 0, not 40.
        /// </summary>
        public bool RoundTube;
        public double ThicknessMm = 40;
        public double SeqMm = 10;
        public bool Dashed = true;
        public int LineR = 214, LineG, LineB;
        public bool OnlyPierced;
        public double FlatMm = 0;
        public double OffsetMm = 0;
    }
}
