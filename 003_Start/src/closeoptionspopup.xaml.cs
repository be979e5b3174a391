/*
 * Dialog that collects a curve-closing mode, a tolerance and a radius, then hands them to
 * QuickOpsService.CloseOpenCurves when OK is pressed. The text boxes accept only typed digits and
 * dots, and have clear and backspace buttons. Empty, unparsable or non-positive numbers fall back
 * to 10.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace Start
{
    public partial class CloseOptionsPopup : Window
    {
        private QuickOpsService _svc;
        public CloseOptionsPopup(QuickOpsService svc, Window owner)
        {
            InitializeComponent();
            _svc = svc;
            if (owner != null) { Owner = owner; ShowActivated = true; }
        }

        /// <summary>
        /// Cancels the typed fragment unless every character in it is a digit or a dot.
        /// </summary>
        private void NumOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        { e.Handled = !Regex.IsMatch(e.Text, @"^[0-9.]+$"); }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Radio buttons are tested in order extend, fillet, bezier, and "join" is used when
            // none of them is checked.
            string join = rbExtend.IsChecked == true ? "extend" : rbFillet.IsChecked == true ? "fillet" : rbBezier.IsChecked == true ? "bezier" : "join";
            double tol, r;
            // TryParse leaves 0 on failure, so "" or "abc" becomes 0 and then the default 10 in
            // the call below.
            double.TryParse(txtTol.Text, out tol);
            double.TryParse(txtR.Text, out r);
            // The dialog stays open after the call, and any exception is shown in a message box
            // instead of propagating.
            try { _svc.CloseOpenCurves(join, tol <= 0 ? 10 : tol, r <= 0 ? 10 : r, true); }
            catch (System.Exception ex) { MessageBox.Show("闭合失败: " + ex.Message); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
        private void ClearTol_Click(object sender, RoutedEventArgs e) { txtTol.Text = ""; txtTol.Focus(); }
        private void ClearR_Click(object sender, RoutedEventArgs e) { txtR.Text = ""; txtR.Focus(); }
        private void BackTol_Click(object sender, RoutedEventArgs e) { DelLast(txtTol); }
        private void BackR_Click(object sender, RoutedEventArgs e) { DelLast(txtR); }

        /// <summary>
        /// Removes the selected text if there is any, otherwise the character before the caret, and
        /// then puts the caret back. For example, "12.5" with the caret at 4 becomes "12." with the
        /// caret at 3. At caret 0 nothing changes.
        /// </summary>
        private void DelLast(System.Windows.Controls.TextBox tb)
        {
            if (tb.SelectionLength > 0) { tb.SelectedText = ""; return; }
            if (tb.CaretIndex > 0) { int i = tb.CaretIndex; tb.Text = tb.Text.Remove(i - 1, 1); tb.CaretIndex = i - 1; }
        }
    }
}
