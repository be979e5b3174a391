/*
 * Collects a closing mode and two numeric settings from the panel and passes them to a
 * QuickOpsService built from the host application object when OK is clicked. A ThemeManager built
 * from the same object sets the panel's brush resources at construction and again on each
 * ThemeChanged event. Both text boxes accept only typed digits and dots, and failed or
 * non-positive values fall back to 10 when the request is sent.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Start
{
    /// <summary>
    /// 开放路径闭合面板
    /// </summary>
    public partial class ClosePathPanel : UserControl
    {
        private QuickOpsService _svc;
        private readonly ThemeManager _theme;

        public ClosePathPanel(object app)
        {
            InitializeComponent();
            _svc = new QuickOpsService(app);
            _theme = new ThemeManager(app);
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();

            // 允许数字 / 小数点
            txtTol.PreviewTextInput += NumOnly;
            txtR.PreviewTextInput += NumOnly;
        }

        private void ApplyTheme()
        {
            var r = this.Resources;
            bool d = _theme.IsDark;
            r["PnlBg"]       = _theme.MenuBgBrush;
            r["PnlText"]     = _theme.TextBrush;
            r["PnlSubText"]  = new System.Windows.Media.SolidColorBrush(d ? System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A) : System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
            r["PnlInputBg"]  = new System.Windows.Media.SolidColorBrush(d ? System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x1E) : System.Windows.Media.Colors.White);
            r["PnlBorder"]   = _theme.MenuBorderBrush;
            this.Background  = _theme.MenuBgBrush;
        }

        /// <summary>
        /// Each typed chunk is tested on its own, so repeated dots such as "1..5" still get through
        /// and later fail to parse.
        /// </summary>
        private void NumOnly(object s, System.Windows.Input.TextCompositionEventArgs e)
            => e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[0-9.]+$");

        private void Ok_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // The radio buttons are tested in this order, and if none of the first three is
                // checked the mode is "join".
                var mode = rbExtend.IsChecked == true ? "extend"
                         : rbFillet.IsChecked == true ? "fillet"
                         : rbBezier.IsChecked == true ? "bezier"
                         : "join";

                // A failed parse leaves 0, which the call below turns into 10; for example, empty
                // text becomes 10.
                double.TryParse(txtTol.Text, out double tol);
                double.TryParse(txtR.Text, out double r);

                _svc.CloseOpenCurves(mode,
                    tol <= 0 ? 10 : tol,
                    r <= 0 ? 10 : r,
                    true);
            }
            catch (Exception ex)
            { MessageBox.Show($"闭合失败: {ex.Message}"); }
        }
    }
}
