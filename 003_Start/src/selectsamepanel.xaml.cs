/*
 * Panel that turns its checkboxes into SelectSameOptions and runs select-same, replace and swap
 * through SelectSameService on the host application, plus an undo on the active document. The
 * select, replace and swap handlers each build a new service for that click, and each reports a
 * count or an error in StatusText. Colours come from ThemeManager and are written into the panel's
 * resource dictionary again on every ThemeChanged. Clicks in the anchor grid set _replaceAnchor,
 * which replace and swap pass to the service.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Start
{
    public partial class SelectSamePanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// This is null when the constructor argument isn't a VGCore Application, because the cast
        /// uses "as". BtnUndo_Click checks for null, and the other handlers pass the value on
        /// unchanged.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        private readonly ThemeManager _theme;
        /// <summary>
        /// Position of the highlighted button among the anchor grid's children, in XAML child
        /// order. The default 4 is the fifth child.
        /// </summary>
        private int _replaceAnchor = 4;

        public SelectSamePanel(object app)
        {
            InitializeComponent();
            _app = app as Corel.Interop.VGCore.Application;
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();
            // Deferred to Loaded, when the anchor grid's children can be walked and its brushes
            // are found through FindResource.
            Loaded += (s, e) => UpdateAnchorVisual();
        }

        public int ReplaceAnchor { get { return _replaceAnchor; } }

        /// <summary>
        /// Puts new brush instances under fixed keys, using the theme's own brushes where it has
        /// them and a dark or light shade chosen from IsDark otherwise. UpdateAnchorVisual reads
        /// PnlChecked and PnlBtnBg from these keys.
        /// </summary>
        private void ApplyTheme()
        {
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
            r["PnlAnchorDot"] = new SolidColorBrush(d ? Color.FromRgb(0x88, 0x88, 0x88) : Color.FromRgb(0x66, 0x66, 0x66));
            r["PnlSep"] = new SolidColorBrush(d ? Color.FromRgb(0x3F, 0x3F, 0x46) : Color.FromRgb(0xD0, 0xD0, 0xD0));
            Background = _theme.MenuBgBrush;
        }

        private void AnchorBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            int a;
            // The button's Tag must be a string holding an integer. A missing or non-numeric Tag
            // leaves the anchor and the highlight unchanged.
            if (int.TryParse(btn.Tag as string, out a))
            {
                _replaceAnchor = a;
                UpdateAnchorVisual();
            }
        }

        private void UpdateAnchorVisual()
        {
            // Reaches the anchor buttons through the parent Grid of AnchorCenter. Every child must
            // be a Button for the foreach cast to work, and a child's position is compared with
            // _replaceAnchor. For example, anchor 4 colours the fifth child PnlChecked and all the
            // others PnlBtnBg.
            var grid = AnchorCenter.Parent as Grid;
            if (grid == null) return;
            int idx = 0;
            foreach (Button b in grid.Children)
            {
                b.Background = idx == _replaceAnchor
                    ? (Brush)FindResource("PnlChecked")
                    : (Brush)FindResource("PnlBtnBg");
                idx++;
            }
        }

        private void Scope_Click(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            if (cb == null) return;
            // Viewport and all-pages exclude each other: checking one clears the other, and
            // unchecking changes nothing.
            if (cb.IsChecked == true)
            {
                if (cb == ChkViewport) ChkAllPages.IsChecked = false;
                if (cb == ChkAllPages) ChkViewport.IsChecked = false;
            }
        }

        private void BtnSelectSame_Click(object sender, RoutedEventArgs e)
        {
            // When EnsureLicensed returns false, selection stops here without writing any status.
            if (!LicenseManager.EnsureLicensed()) return;
            try
            {
                var svc = new SelectSameService(_app);
                // Each checkbox maps to one flag. ToleranceMm becomes 0.2 when the text doesn't
                // parse.
                var opts = new SelectSameOptions
                {
                    AllPages = ChkAllPages.IsChecked == true,
                    Viewport = ChkViewport.IsChecked == true,
                    SameSize = ChkSameSize.IsChecked == true,
                    SameType = ChkSameType.IsChecked == true,
                    SameOutlineW = ChkSameOutlineW.IsChecked == true,
                    SameOutlineColor = ChkSameOutlineColor.IsChecked == true,
                    SameRotation = ChkSameRotation.IsChecked == true,
                    SameFillColor = ChkSameFillColor.IsChecked == true,
                    SameFillType = ChkSameFillType.IsChecked == true,
                    SameFont = ChkSameFont.IsChecked == true,
                    SameFontSize = ChkSameFontSize.IsChecked == true,
                    SameLayer = ChkSameLayer.IsChecked == true,
                    IncludeGroups = ChkIncludeGroups.IsChecked == true,
                    ToleranceMm = ParseDouble(TxtTolerance.Text, 0.2)
                };
                int n = svc.SelectSame(opts);
                SetStatus("已选中 " + n + " 个对象");
            }
            catch (Exception ex) { SetStatus("错误：" + ex.Message); }
        }

        private void BtnReplace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var svc = new SelectSameService(_app);
                // Reads the fit flags and the anchor at click time, so changes made since the last
                // click apply.
                int n = svc.ReplaceShapes(ChkFitSize.IsChecked == true,
                    ChkFitHeight.IsChecked == true, ChkFitWidth.IsChecked == true, _replaceAnchor);
                SetStatus("已替换 " + n + " 个对象");
            }
            catch (Exception ex) { SetStatus("错误：" + ex.Message); }
        }

        private void BtnSwap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var svc = new SelectSameService(_app);
                svc.SwapPositions(ChkFitSize.IsChecked == true,
                    ChkFitHeight.IsChecked == true, ChkFitWidth.IsChecked == true, _replaceAnchor);
                SetStatus("已互换位置");
            }
            catch (Exception ex) { SetStatus("错误：" + ex.Message); }
        }

        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_app != null)
                {
                    var doc = _app.ActiveDocument;
                    if (doc != null)
                    {
                        // The status is written only when both the application and an active
                        // document exist; otherwise nothing happens.
                        doc.Undo(0);
                        SetStatus("已撤销上一步操作");
                    }
                }
            }
            catch (Exception ex) { SetStatus("撤销失败：" + ex.Message); }
        }

        /// <summary>
        /// Uses the invariant culture with NumberStyles.Float, so the decimal separator must be a
        /// dot. For example, "0.5" gives 0.5, while "0,5" fails and returns the fallback. Negative
        /// numbers are passed through unchanged.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
        {
            double v;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return fallback;
        }

        private void SetStatus(string msg) { StatusText.Text = msg; }
    }

    /// <summary>
    /// Plain data carrier filled by BtnSelectSame_Click and passed to SelectSameService.SelectSame.
    /// </summary>
    public class SelectSameOptions
    {
        public bool AllPages;
        public bool SameSize, SameType;
        public bool SameOutlineW, SameOutlineColor, SameRotation;
        public bool SameFillColor, SameFillType;
        public bool SameFont, SameFontSize;
        public bool SameLayer;
        public bool IncludeGroups;
        public bool Viewport;
        public double ToleranceMm;
    }
}
