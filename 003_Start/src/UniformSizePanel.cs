/*
 * Resizes the host's selected objects through UniformSizeService from a panel of text boxes, mode
 * buttons and a 3x3 anchor picker. Each button handler reads and parses the text boxes, then hands
 * the request to the service through Run, which checks the license and turns exceptions into
 * message boxes. Every operation receives the current _anchor that the picker last set. ApplyFlow
 * switches the section layout between a wide horizontal strip and a narrow vertical stack on every
 * size change. The save button either cycles through stored size presets or opens the preset
 * window.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Start
{
    public partial class UniformSizePanel : UserControl
    {
        private readonly Corel.Interop.VGCore.Application _app;
        private readonly UniformSizeService _svc;
        private readonly ThemeManager _theme;
        private ToggleButton[,] _anchorBtns;
        /// <summary>
        /// Shared by every service call below; starts at the center and is replaced only by
        /// SelectAnchor.
        /// </summary>
        private Anchor _anchor = Anchor.Center;

        public UniformSizePanel(object app)
        {
            InitializeComponent();
            _app = app as Corel.Interop.VGCore.Application;
            _svc = new UniformSizeService(_app);
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();
            // The order matters: BuildAnchorGrid reads the AnchorBtn style and SetIcon reads
            // _theme.IconFolder, and CacheLayoutParts must fill the arrays before ApplyFlow
            // iterates them.
            BuildAnchorGrid();
            LoadIcons();
            CacheLayoutParts();
            ApplyFlow();
        }

        // ---------- 主题 ----------
        private void ApplyTheme()
        {
            // Writes the brushes under fixed resource keys; rerun on each ThemeChanged so the
            // panel follows the host theme.
            var r = Resources;
            bool dark = _theme.IsDark;
            r["PnlBg"] = _theme.MenuBgBrush;
            r["PnlText"] = _theme.TextBrush;
            r["PnlSubText"] = new SolidColorBrush(dark ? Color.FromRgb(0x9A, 0x9A, 0x9A) : Color.FromRgb(0x66, 0x66, 0x66));
            r["PnlInputBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
            r["PnlBorder"] = _theme.MenuBorderBrush;
            r["PnlBtnBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x3A, 0x3A, 0x3C) : Color.FromRgb(0xEC, 0xEC, 0xEC));
            r["PnlHover"] = _theme.HoverBrush;
            r["PnlChecked"] = _theme.CheckedBrush;
            Background = _theme.MenuBgBrush;
        }

        // ---------- 图标 ----------
        private void LoadIcons()
        {
            SetIcon(BtnPick, "pick");
            SetIcon(BtnSave, "save");
            SetIcon(BtnRandom, "random");
            SetIcon(BtnScalePct, "scale_pct");
            SetIcon(BtnOrigAdd, "orig_add");
        }

        private void SetIcon(Button b, string key)
        {
            BitmapImage img;
            // A load failure or a null image leaves the button's existing content in place.
            try { img = IconLoader.Load(key, _theme.IconFolder); } catch { img = null; }
            if (img != null)
            {
                b.Content = new Image { Source = img, Width = 28, Height = 28, SnapsToDevicePixels = true };
            }
        }

        // ---------- 基准点：3x3 ----------
        private void BuildAnchorGrid()
        {
            AnchorGrid.Children.Clear();
            _anchorBtns = new ToggleButton[3, 3];
            // row 2 先加入（最上排）
            for (int rr = 2; rr >= 0; rr--)
            {
                for (int cc = 0; cc < 3; cc++)
                {
                    // The copies are needed because a for-loop variable is a single variable
                    // shared by all iterations. Without them every lambda would see the final loop
                    // values.
                    int col = cc, row = rr;
                    var tb = new ToggleButton { Style = (Style)Resources["AnchorBtn"] };
                    tb.Click += (s, e) => SelectAnchor(col, row);
                    // The array is indexed [col, row], and rows are added from 2 down, so the
                    // first button added (visual top-left) is stored at [0, 2]. Clicking it
                    // selects Anchor(0, 2).
                    _anchorBtns[cc, rr] = tb;
                    AnchorGrid.Children.Add(tb);
                }
            }
            SelectAnchor(1, 1); // 中心
        }

        /// <summary>
        /// Behaves like a radio group: clicking an already checked ToggleButton would uncheck it,
        /// and resetting IsChecked on all nine keeps exactly the chosen one checked.
        /// </summary>
        private void SelectAnchor(int col, int row)
        {
            _anchor = new Anchor(col, row);
            for (int cc = 0; cc < 3; cc++)
                for (int rr = 0; rr < 3; rr++)
                    _anchorBtns[cc, rr].IsChecked = (cc == col && rr == row);
        }

        // ---------- 横向排列（宽容器：左→右 一行排开） ----------
        // SectionHost 仅保留 StackPanel，宽=横排 / 窄=竖排。
        private StackPanel[] _sections;
        private Grid[] _seps;
        private Border[] _sepH, _sepV;
        /// <summary>
        /// Starts narrow. Together with the IsLoaded check in ApplyFlow, this makes the constructor
        /// call always apply the full layout.
        /// </summary>
        private bool _wide = false;

        private void CacheLayoutParts()
        {
            _sections = new[] { SecManual, SecScale, SecRound };
            _seps = new[] { Sep1, Sep2 };
            _sepH = new[] { Sep1H, Sep2H };
            _sepV = new[] { Sep1V, Sep2V };
        }

        private void Host_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyFlow();
        }

        private void ApplyFlow()
        {
            double aw = SectionHost.ActualWidth;
            double ah = SectionHost.ActualHeight;
            // Before the first layout pass ActualWidth is 0, so the control's own size is used
            // instead.
            if (aw <= 0) aw = ActualWidth;
            if (ah <= 0) ah = ActualHeight;
            // Example: an area of 800x300 is wide (800 > 360 and 800 > 375); 400x400 stays narrow
            // because 400 is not above 500.
            bool wide = aw > 360 && aw > ah * 1.25;   // 进入宽容器阈值

            // Skips the rework only when the mode is unchanged and the sections are already
            // loaded; before loading, the properties are always reapplied.
            if (wide == _wide && _sections != null && _sections[0].IsLoaded) return;
            _wide = wide;

            // ---- 容器 StackPanel ----
            SectionHost.Orientation = wide ? Orientation.Horizontal : Orientation.Vertical;

            if (wide)
            {
                ManualRow.Orientation = Orientation.Horizontal;
                ManualRow.VerticalAlignment = VerticalAlignment.Center;
                ManualBody.HorizontalAlignment = HorizontalAlignment.Left;   // 不随容器拉伸
                SetRow(ManualInputs);                    // 宽框内：输入横排
                SetRow(ScaleInputs);                     // 横排输入不受纵排布局影响
                TxtW.Width = TxtH.Width = TxtP1.Width = 60;
                TxtP2.Width = 60;
                SetRow(ModeButtons);                     // 比例/宽度/高度 一行
                ModeButtons.HorizontalAlignment = HorizontalAlignment.Left;
                ModeButtons.Margin = new Thickness(6, 0, 0, 0);
                SetRow(RoundGrid);                       // 取小/取大/取近 一行
                RoundGrid.HorizontalAlignment = HorizontalAlignment.Left;
                foreach (Button b in ModeButtons.Children) b.Height = 40;
                foreach (Button b in RoundGrid.Children) b.Height = 40;
                AnchorGrid.Width = AnchorGrid.Height = 40;   // ⛶ 改 1:1 正方形
                AnchorGrid.VerticalAlignment = VerticalAlignment.Center;
            }
            else
            {
                ManualRow.Orientation = Orientation.Vertical;
                ManualBody.HorizontalAlignment = HorizontalAlignment.Stretch;  // 纵排恢复拉伸
                SetCol(ManualInputs);                    // 窄框内：输入竖排
                SetCol(ScaleInputs);
                TxtW.Width = TxtH.Width = TxtP1.Width = double.NaN;
                TxtP2.Width = double.NaN;
                ModeButtons.Columns = 4;                 // 一行 4 个
                ModeButtons.Rows = 0;
                ModeButtons.HorizontalAlignment = HorizontalAlignment.Stretch;
                ModeButtons.Margin = new Thickness(0, 6, 0, 0);
                RoundGrid.Columns = 3;                   // 恢复 1x3 纵排
                RoundGrid.Rows = 0;
                RoundGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
                foreach (Button b in ModeButtons.Children) b.Height = 26;
                foreach (Button b in RoundGrid.Children) b.Height = 26;
                AnchorGrid.Width = AnchorGrid.Height = 52;
                AnchorGrid.VerticalAlignment = VerticalAlignment.Top;
            }

            // 区块：宽窄都保留原样式，只去掉拉伸
            foreach (var s in _sections)
            {
                s.VerticalAlignment = VerticalAlignment.Top;
                if (wide)
                {
                    // Fixed section widths in the strip: 660 for manual, 372 for scale and 258 for
                    // rounding. NaN in the narrow branch returns them to automatic width.
                    s.Width = (s == SecManual) ? 660 : (s == SecScale) ? 372 : 258;
                    s.Margin = new Thickness(0, 2, 10, 2);
                }
                else
                {
                    s.Width = double.NaN;
                    s.Margin = new Thickness(0, 2, 0, 2);
                }
            }

            // ---- 分隔线：自适应长度（按所在行选方向） ----
            for (int i = 0; i < _seps.Length; i++)
            {
                // Each separator holds a horizontal and a vertical line, and only the one matching
                // the current direction is shown.
                var s = _seps[i];
                if (wide)
                {
                    // 左右（按钮行之间）：竖线，跟随行走高
                    s.Width = 1;
                    s.Height = double.NaN;
                    s.HorizontalAlignment = HorizontalAlignment.Stretch;
                    s.VerticalAlignment = VerticalAlignment.Stretch;
                    s.Margin = new Thickness(0, 2, 2, 2);
                    _sepH[i].Visibility = Visibility.Collapsed;
                    _sepV[i].Visibility = Visibility.Visible;
                }
                else
                {
                    // 上下（标题/内容之间）：横线，跟随区块宽
                    s.Width = double.NaN;
                    s.Height = double.NaN;
                    s.HorizontalAlignment = HorizontalAlignment.Stretch;
                    s.VerticalAlignment = VerticalAlignment.Top;
                    s.Margin = new Thickness(0, 4, 0, 4);
                    _sepH[i].Visibility = Visibility.Visible;
                    _sepV[i].Visibility = Visibility.Collapsed;
                }
            }
        }

        // ---------- 排列工具 ----------
        private static void SetRow(UniformGrid g) { g.Columns = 0; g.Rows = 1; }
        /// <summary>
        /// In UniformGrid a count of 0 means automatic. SetRow gives one row with one column per
        /// child, and SetCol gives one column with one row per child.
        /// </summary>
        private static void SetCol(UniformGrid g) { g.Columns = 1; g.Rows = 0; }

        // ---------- 数值 ----------
        private static double? ParseMm(TextBox box)
        {
            double v;
            // The invariant culture is tried first so "1.5" parses everywhere, then the current
            // culture, so "1,5" also works where comma is the decimal separator. Blank or invalid
            // text yields null.
            if (double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            if (double.TryParse(box.Text.Trim(), out v)) return v;
            return null;
        }

        private static double ParseOr(TextBox box, double fallback)
        {
            var v = ParseMm(box);
            // Empty or unparsable boxes fall back to the given default; every caller here passes
            // 0.
            return v.HasValue ? v.Value : fallback;
        }

        private static SizeMatchMode ModeOf(object tag)
        {
            switch ((string)tag)
            {
                case "Width": return SizeMatchMode.Width;
                case "Height": return SizeMatchMode.Height;
                case "Both": return SizeMatchMode.Both;
                // Any other tag, including a missing one, maps to Proportional.
                default: return SizeMatchMode.Proportional;
            }
        }

        private void Run(Action action)
        {
            // Returns silently when the license check fails. Exceptions from the action are shown
            // instead of reaching the host's event dispatch.
            if (!LicenseManager.EnsureLicensed()) return;
            try { action(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "统一尺寸"); }
        }

        // ---------- 按钮事件 ----------
        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            Run(() =>
            {
                double widthMm, heightMm;
                string err;
                if (_svc.TryGetSelectionMm(out widthMm, out heightMm, out err))
                {
                    TxtW.Text = UniformSizeService.Fmt(widthMm);
                    TxtH.Text = UniformSizeService.Fmt(heightMm);
                }
                else
                {
                    MessageBox.Show(err, "统一尺寸");
                }
            });
        }

        // 保存键：左键=循环应用记录，右键=入口
        private int _presetIndex = 0;

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Run(() =>
            {
                // The list is reloaded on every click, so presets edited in the window take effect
                // at once.
                var list = SizePresetStore.Load();
                if (list.Count == 0)
                {
                    MessageBox.Show("还没有记录。右键“记”添加宽高与备注。", "统一尺寸");
                    return;
                }
                // Wraps to the first preset when the list has shrunk below the stored index.
                if (_presetIndex >= list.Count) _presetIndex = 0;
                var p = list[_presetIndex];
                TxtW.Text = UniformSizeService.Fmt(p.W);
                TxtH.Text = UniformSizeService.Fmt(p.H);
                // Example: with 3 presets and index 2, the third preset is applied and the index
                // wraps to 0.
                _presetIndex = (_presetIndex + 1) % list.Count;   // 下次应用下一条
            });
        }

        private void Save_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Marks the right-click handled so no further handler processes it.
            e.Handled = true;
            var win = new SizePresetWindow
            {
                Owner = Window.GetWindow(this),
                OnApplyPreset = p =>
                {
                    // Always applies width and height together. The text boxes are updated even
                    // when Run skips or fails the apply.
                    Run(() => _svc.ApplyManual(SizeMatchMode.Both, p.W, p.H, _anchor));
                    TxtW.Text = UniformSizeService.Fmt(p.W);
                    TxtH.Text = UniformSizeService.Fmt(p.H);
                }
            };
            win.ShowDialog();
        }

        private void Mode_Click(object sender, RoutedEventArgs e)
        {
            var mode = ModeOf(((Button)sender).Tag);
            double? w = ParseMm(TxtW);
            double? h = ParseMm(TxtH);

            // 宽度空 → 自动取参考宽；高度同理
            if ((mode == SizeMatchMode.Width || mode == SizeMatchMode.Both) && !w.HasValue)
                w = _svc.GetRefWidthMm();
            if ((mode == SizeMatchMode.Height || mode == SizeMatchMode.Both) && !h.HasValue)
                h = _svc.GetRefHeightMm();

            Run(() => _svc.ApplyManual(mode, w, h, _anchor));
        }

        private void Mode_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var mode = ModeOf(((Button)sender).Tag);
            // Ignores the text boxes and sizes from the reference object instead.
            Run(() => _svc.ApplyReference(mode, _anchor));
        }

        private void Random_Click(object sender, RoutedEventArgs e)
        {
            Run(() =>
            {
                double n = ParseOr(TxtP1, 0);
                // The second box is rounded to a unit index and anything outside 0–2 becomes 0.
                // Example: 1.6 gives 2, and 3 gives 0.
                int unit = (int)Math.Round(ParseOr(TxtP2, 0));
                if (unit < 0 || unit > 2) unit = 0;
                _svc.RandomSize(n, unit, _anchor);
            });
        }

        private void ScalePct_Click(object sender, RoutedEventArgs e)
        {
            // The two boxes are passed as horizontal and vertical percentages; an empty box means
            // 0.
            Run(() => _svc.Scale(ParseOr(TxtP1, 0), ParseOr(TxtP2, 0), _anchor));
        }

        private void OrigAdd_Click(object sender, RoutedEventArgs e)
        {
            // The same two boxes, passed to Adjust instead of Scale.
            Run(() => _svc.Adjust(ParseOr(TxtP1, 0), ParseOr(TxtP2, 0), _anchor));
        }

        private void RoundMode_Click(object sender, RoutedEventArgs e)
        {
            // Tag "Floor" and "Ceil" select those modes; any other tag rounds to the nearest
            // value.
            var mode = ((string)((Button)sender).Tag == "Floor") ? SizeRoundMode.Floor
                     : ((string)((Button)sender).Tag == "Ceil") ? SizeRoundMode.Ceil
                     : SizeRoundMode.Near;
            Run(() => _svc.Round(mode, _anchor));
        }

        private void Zoom_Click(object sender, RoutedEventArgs e)
        {
            double f = double.Parse((string)((Button)sender).Tag, CultureInfo.InvariantCulture);
            double pct = (f - 1.0) * 100.0;   // 1.25 → +25%，0.8 → -20%
            Run(() => _svc.Scale(pct, pct, _anchor));
        }

        private void Zoom_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            double f = double.Parse((string)((Button)sender).Tag, CultureInfo.InvariantCulture);
            // Uses the reciprocal, so right-click undoes left-click. Example: tag 1.25 gives
            // 1/1.25 = 0.8, so -20% reverses the +25%; tag 0.8 gives +25%.
            double pct = (1.0 / f - 1.0) * 100.0;
            Run(() => _svc.Scale(pct, pct, _anchor));
        }

        private void TxtP2_TextChanged(object sender, TextChangedEventArgs e)
        {
        }
    }

    /// <summary>
    /// Grid position of the resize reference point, with Col and Row each 0–2 and (1, 1) the
    /// center. Row 2 is the top row of the picker. A default Anchor is (0, 0), not Center.
    /// </summary>
    public struct Anchor
    {
        public int Col;
        public int Row;

        public Anchor(int col, int row)
        {
            Col = col;
            Row = row;
        }

        public static readonly Anchor Center = new Anchor(1, 1);
    }
}
