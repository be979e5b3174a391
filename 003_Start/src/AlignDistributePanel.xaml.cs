/*
 * Builds a panel of alignment and distribution buttons. Each click takes a snapshot of the form as
 * an AlignDistributeOptions object and passes it, with an AlignMode, to AlignDistributeService.
 * The constructor wires the buttons: the 3x3 anchor grid goes through OnGridLeftClick, and the
 * other buttons go through Run. Both paths read the form state through BuildOptions at the moment
 * of the click. Right-clicking the grid centre switches between grid alignment and step mode,
 * which changes what grid clicks do. The spacing increment chosen in a small dialog is kept in
 * static fields, so it survives across panel instances.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Start
{
    public partial class AlignDistributePanel : UserControl
    {
        Corel.Interop.VGCore.Application _app;
        AlignDistributeService _svc;
        ThemeManager _theme;
        Button[] _grid;
        /// <summary>
        /// These increment settings are static, so every panel instance in the process shares them.
        /// They change only through AskIncrement, and BuildOptions copies them into each options
        /// object.
        /// </summary>
        static double _incValue = 10;
        static AlignUnit _incUnit = AlignUnit.MM;
        /// <summary>
        /// Holds the last screen position of the increment dialog. It stays null until the first
        /// dialog closes; after that, later dialogs open at this position instead of centred.
        /// </summary>
        static Point? _dlgPos;
        /// <summary>
        /// Per-instance flag, toggled by right-clicking the centre cell, that chooses between
        /// GridAlign and the Step modes.
        /// </summary>
        bool _stepMode;

        /// <summary>
        /// Takes the host application as object and casts it with as, so an object of another type
        /// gives a null _app, which is still passed to ThemeManager and the service. Any exception
        /// during setup is shown in a message box, and wiring stops at the failing step.
        /// </summary>
        public AlignDistributePanel(object app)
        {
            try
            {
                InitializeComponent();
                _app = app as Corel.Interop.VGCore.Application;
                _theme = new ThemeManager(_app);
                _theme.ThemeChanged += ApplyTheme;
                // Called once right away, because the ThemeChanged subscription only covers later
                // changes.
                ApplyTheme();
                _svc = new AlignDistributeService(_app);

                // Order matters: the array index is the anchor number, row-major from top-left (0)
                // to bottom-right (8), with GC as centre cell 4.
                _grid = new Button[] { G0, G1, G2, G3, GC, G5, G6, G7, G8 };
                for (int i = 0; i < 9; i++)
                {
                    // Copies the loop variable so each lambda keeps its own index instead of
                    // sharing i.
                    int idx = i; // capture
                    // Edge cells 1, 3, 5 and 7 left-click with SingleDir true; corners and the
                    // centre pass false.
                    if (idx == 1 || idx == 3 || idx == 5 || idx == 7)
                        _grid[i].Click += (s, e) => OnGridLeftClick(idx, true);
                    else
                        _grid[i].Click += (s, e) => OnGridLeftClick(idx, false);
                    // Every cell gets the right-click handler, but only the centre and the edge
                    // cells react to it.
                    _grid[i].MouseRightButtonUp += (s, e) => OnGridRightClick(idx);
                }

                // Left click passes rightClick false and right click passes true; Run stores that
                // flag for the service.
                BtnHDist.Click += (s, e) => Run(AlignMode.HDistribute, false);
                BtnHDist.MouseRightButtonUp += (s, e) => Run(AlignMode.HDistribute, true);
                BtnVDist.Click += (s, e) => Run(AlignMode.VDistribute, false);
                BtnVDist.MouseRightButtonUp += (s, e) => Run(AlignMode.VDistribute, true);
                BtnHLR.Click += (s, e) => Run(AlignMode.HLeftRight, false);
                BtnHLR.MouseRightButtonUp += (s, e) => Run(AlignMode.HLeftRight, true);
                BtnVTB.Click += (s, e) => Run(AlignMode.VTopBottom, false);
                BtnVTB.MouseRightButtonUp += (s, e) => Run(AlignMode.VTopBottom, true);
                BtnHEven.Click += (s, e) => Run(AlignMode.HEven, false);
                BtnHEven.MouseRightButtonUp += (s, e) => Run(AlignMode.HEven, true);
                BtnVEven.Click += (s, e) => Run(AlignMode.VEven, false);
                BtnVEven.MouseRightButtonUp += (s, e) => Run(AlignMode.VEven, true);
                BtnHBS.Click += (s, e) => Run(AlignMode.HBigSmall, false);
                BtnHBS.MouseRightButtonUp += (s, e) => Run(AlignMode.HBigSmall, true);
                BtnVBS.Click += (s, e) => Run(AlignMode.VBigSmall, false);
                BtnVBS.MouseRightButtonUp += (s, e) => Run(AlignMode.VBigSmall, true);
                // These four buttons have no right-click variant.
                BtnCenter.Click += (s, e) => Run(AlignMode.BatchCenter, false);
                BtnArray.Click += (s, e) => Run(AlignMode.QuickArray, false);
                BtnAngle.Click += (s, e) => Run(AlignMode.AlignAngle, false);
                BtnReset.Click += (s, e) => Run(AlignMode.Reset, false);

                // Only the change to checked opens the dialog; unchecking just changes IncEnabled
                // in the next BuildOptions.
                ChkInc.Checked += (s, e) => AskIncrement();

                RefreshGridVisual();
            }
            catch (Exception ex) { MessageBox.Show("初始化失败:\n" + ex, "错误"); }
        }

        void OnGridLeftClick(int idx, bool singleDir)
        {
            // Options are rebuilt on each click so they match the current text boxes and check
            // boxes.
            var opt = BuildOptions();
            opt.Anchor = idx;
            opt.SingleDir = singleDir;

            if (!_stepMode)
            {
                _svc.Run(AlignMode.GridAlign, opt);
            }
            else
            {
                // step mode
                switch (idx)
                {
                    // In step mode the cell picks a direction: for example, cell 0 (top-left) runs
                    // StepTL and cell 7 (bottom edge) runs StepDown. Centre cell 4 has no case, so
                    // left-clicking it in step mode does nothing.
                    case 0: _svc.Run(AlignMode.StepTL, opt); break;
                    case 2: _svc.Run(AlignMode.StepTR, opt); break;
                    case 6: _svc.Run(AlignMode.StepBL, opt); break;
                    case 8: _svc.Run(AlignMode.StepBR, opt); break;
                    case 3: _svc.Run(AlignMode.StepLeft, opt); break;
                    case 5: _svc.Run(AlignMode.StepRight, opt); break;
                    case 1: _svc.Run(AlignMode.StepUp, opt); break;
                    case 7: _svc.Run(AlignMode.StepDown, opt); break;
                }
            }
        }

        void OnGridRightClick(int idx)
        {
            if (idx == 4)
            {
                // Toggle step mode
                _stepMode = !_stepMode;
                // Repaints the centre cell so the new mode is visible at once.
                RefreshGridVisual();
            }
            else
            {
                switch (idx)
                {
                    // Right-clicking an edge repeats the left-click action with SingleDir false;
                    // corners ignore right clicks.
                    case 1:
                    case 3:
                    case 5:
                    case 7: OnGridLeftClick(idx, false); break;
                }
            }
        }

        /// <summary>
        /// Only the centre cell is recoloured; it serves as the mode indicator.
        /// </summary>
        void RefreshGridVisual()
        {
            // 绿色=左键模式(非步长), 橙色=右键模式(步长)
            Brush gridBg = _stepMode ? new SolidColorBrush(Color.FromRgb(242, 152, 61))
                                      : new SolidColorBrush(Color.FromRgb(46, 204, 64));
            GC.Background = gridBg;
        }

        /// <summary>
        /// Runs at construction and on every ThemeChanged, rewriting each resource key with its
        /// dark or light value; PntSel is the same green in both themes.
        /// </summary>
        void ApplyTheme()
        {
            var r = Resources;
            var dark = _theme.IsDark;
            r["PnlBg"] = _theme.MenuBgBrush;
            r["PnlText"] = _theme.TextBrush;
            r["PnlInputBg"] = new SolidColorBrush(dark ? Color.FromRgb(30, 30, 30) : Colors.White);
            r["PnlBorder"] = _theme.MenuBorderBrush;
            r["PnlBtnBg"] = new SolidColorBrush(dark ? Color.FromRgb(58, 58, 60) : Color.FromRgb(236, 236, 236));
            r["PnlHover"] = _theme.HoverBrush;
            r["PnlSep"] = new SolidColorBrush(dark ? Color.FromRgb(63, 63, 70) : Color.FromRgb(208, 208, 208));
            r["PntBg"] = new SolidColorBrush(dark ? Color.FromRgb(58, 58, 60) : Color.FromRgb(236, 236, 236));
            r["PntBorder"] = new SolidColorBrush(dark ? Color.FromRgb(110, 110, 110) : Color.FromRgb(168, 168, 168));
            r["PntDot"] = new SolidColorBrush(dark ? Color.FromRgb(168, 168, 168) : Color.FromRgb(90, 90, 90));
            r["PntHover"] = new SolidColorBrush(dark ? Color.FromRgb(76, 76, 76) : Color.FromRgb(216, 216, 216));
            r["PntPress"] = new SolidColorBrush(dark ? Color.FromRgb(61, 110, 78) : Color.FromRgb(143, 203, 165));
            r["PntSel"] = new SolidColorBrush(Color.FromRgb(46, 158, 79));
            Background = _theme.MenuBgBrush;
        }

        AlignDistributeOptions BuildOptions()
        {
            // These starting values are overwritten, because TryParse sets its out argument to 0
            // when the text does not parse, so an empty or invalid gap becomes 0.
            double hGap = 20, vGap = 0;
            double.TryParse(TxtHGap.Text, out hGap);
            double.TryParse(TxtVGap.Text, out vGap);
            // Unit index 1 means cm; any other index, including -1 with nothing selected, falls
            // back to mm. Anchor and SingleDir stay 0 and false unless the grid handler sets them.
            return new AlignDistributeOptions
            {
                HGap = hGap, VGap = vGap,
                HUnit = CmbHUnit.SelectedIndex == 1 ? AlignUnit.CM : AlignUnit.MM,
                VUnit = CmbVUnit.SelectedIndex == 1 ? AlignUnit.CM : AlignUnit.MM,
                IncEnabled = ChkInc.IsChecked == true,
                IncValue = _incValue, IncUnit = _incUnit,
                RandomInc = ChkRand.IsChecked == true,
                CenterStep = ChkCenterStep.IsChecked == true,
                GroupAfter = ChkGroup.IsChecked == true,
                RandomOutline = ChkRandomOutline.IsChecked == true,
                OuterBoxStep = ChkOuterBox.IsChecked == true,
            };
        }

        void Run(AlignMode mode, bool rightClick)
        {
            // Stored in a static field of the service before the call, so the flag is shared by
            // all panels and stays set until the next Run.
            AlignDistributeService._lastRightClick = rightClick;
            var opt = BuildOptions();
            // Service errors appear in a message box instead of reaching the WPF event loop.
            try { _svc.Run(mode, opt); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "对齐分布"); }
        }

        void AskIncrement()
        {
            try
            {
                // The dialog is built in code and owned by the panel's window; it reopens where it
                // last closed, otherwise centred on the owner.
                var dlg = new Window
                {
                    Title = "间距递增值", Width = 280, Height = 160,
                    WindowStartupLocation = _dlgPos.HasValue
                        ? WindowStartupLocation.Manual
                        : WindowStartupLocation.CenterOwner,
                    Owner = Window.GetWindow(this),
                    Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
                    Foreground = Brushes.White, ResizeMode = ResizeMode.NoResize
                };
                if (_dlgPos.HasValue) { dlg.Left = _dlgPos.Value.X; dlg.Top = _dlgPos.Value.Y; }

                var sp = new StackPanel { Margin = new Thickness(12) };
                sp.Children.Add(new TextBlock { Text = "每次递增数值：", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 6) });
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var tb = new TextBox
                {
                    Width = 100, Height = 26, Text = _incValue.ToString(),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                var cb = new ComboBox { Width = 60, Height = 26, Margin = new Thickness(6, 0, 0, 0) };
                cb.Items.Add("mm"); cb.Items.Add("cm");
                cb.SelectedIndex = _incUnit == AlignUnit.CM ? 1 : 0;
                row.Children.Add(tb); row.Children.Add(cb);
                sp.Children.Add(row);
                var btn = new Button
                {
                    Content = "确定", Margin = new Thickness(0, 12, 0, 0),
                    Padding = new Thickness(16, 4, 16, 4), HorizontalAlignment = HorizontalAlignment.Right
                };
                // Only this button sets DialogResult true; closing the window any other way leaves
                // the settings unchanged.
                btn.Click += (s, e) => { dlg.DialogResult = true; dlg.Close(); };
                sp.Children.Add(btn);
                dlg.Content = sp;
                // The position is saved on every close, including cancel.
                dlg.Closed += (s, e) => { _dlgPos = new Point(dlg.Left, dlg.Top); };
                if (dlg.ShowDialog() == true)
                {
                    // Invalid text gives 0, which is then stored as the increment.
                    double.TryParse(tb.Text, out double v);
                    _incValue = v;
                    // ChkInc stays checked even when the dialog is cancelled, so the earlier
                    // increment is then used.
                    _incUnit = cb.SelectedIndex == 1 ? AlignUnit.CM : AlignUnit.MM;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A plain bag of fields filled by BuildOptions and passed to AlignDistributeService; a fresh
    /// instance is built for each click.
    /// </summary>
    public class AlignDistributeOptions
    {
        public double HGap, VGap;
        public AlignUnit HUnit, VUnit;
        public bool IncEnabled;
        public double IncValue;
        public AlignUnit IncUnit;
        public bool RandomInc, CenterStep, GroupAfter, RandomOutline, OuterBoxStep;
        /// <summary>
        /// Static, so it belongs to the type rather than to any single options object built per
        /// click.
        /// </summary>
        public static bool StepMode;
        /// <summary>
        /// Grid cell index 0 to 8, in the row-major layout of _grid.
        /// </summary>
        public int Anchor;
        public bool SingleDir;
    }
}
