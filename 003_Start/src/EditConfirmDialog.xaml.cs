/*
 * Shows a three-way choice dialog and reports the pick through Result, with DialogResult true for
 * Single or Same and false for Cancel. Its brushes are rebuilt from ThemeManager on construction
 * and whenever the global theme changes, and its screen position carries over to the next
 * instance.
 */
using System.Windows;

namespace Start
{
    // 편집 확인 다이얼로그
    public partial class EditConfirmDialog : System.Windows.Window
    {
        public enum EditResult { Single, Same, Cancel }
        /// <summary>
        /// Starts as Cancel, so closing the window by any path other than a button still reports
        /// Cancel.
        /// </summary>
        public EditResult Result { get; private set; } = EditResult.Cancel;
        /// <summary>
        /// Static, so the position saved by one closed dialog is reused by the next dialog opened.
        /// </summary>
        static double? _lastLeft, _lastTop;

        public EditConfirmDialog()
        {
            InitializeComponent();
            ApplyTheme();
            ThemeManager.GlobalThemeChanged += ApplyTheme;
            // Restores the saved position only when both coordinates exist, overriding the initial
            // placement.
            Loaded += (s, e) => { if (_lastLeft.HasValue && _lastTop.HasValue) { Left = _lastLeft.Value; Top = _lastTop.Value; } };
            // Unsubscribing here stops the static theme event from keeping a closed dialog alive.
            Closing += (s, e) => { _lastLeft = Left; _lastTop = Top; ThemeManager.GlobalThemeChanged -= ApplyTheme; };
        }

        void ApplyTheme()
        {
            try
            {
                bool dark = ThemeManager.IsDarkNow;
                var r = this.Resources;
                r["DlgBg"] = Brush(dark, 45, 45, 48, 244, 244, 244);
                r["DlgText"] = Brush(dark, 214, 214, 214, 43, 43, 43);
                r["DlgHeader"] = Brush(dark, 58, 58, 60, 228, 228, 228);
                r["DlgBtnBg"] = Brush(dark, 58, 58, 60, 236, 236, 236);
                r["DlgBorder"] = Brush(dark, 85, 85, 85, 170, 170, 170);
                r["DlgClose"] = Brush(dark, 153, 153, 153, 119, 119, 119);
            }
            catch { }
        }

        /// <summary>
        /// Picks the dark triple when dark is true, else the light one; e.g. DlgBg gives 45,45,48
        /// dark or 244,244,244 light.
        /// </summary>
        static System.Windows.Media.Brush Brush(bool dark, int dr, int dg, int db, int lr, int lg, int lb) =>
            new System.Windows.Media.SolidColorBrush(dark
                ? System.Windows.Media.Color.FromRgb((byte)dr, (byte)dg, (byte)db)
                : System.Windows.Media.Color.FromRgb((byte)lr, (byte)lg, (byte)lb));

        /// <summary>
        /// The single-click check keeps DragMove from running on a double-click.
        /// </summary>
        void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ClickCount == 1) DragMove(); }
        void BtnClose_Click(object sender, RoutedEventArgs e) { Result = EditResult.Cancel; DialogResult = false; Close(); }
        void BtnSame_Click(object sender, RoutedEventArgs e) { Result = EditResult.Same; DialogResult = true; Close(); }
        void BtnSingle_Click(object sender, RoutedEventArgs e) { Result = EditResult.Single; DialogResult = true; Close(); }
        void BtnCancel_Click(object sender, RoutedEventArgs e) { Result = EditResult.Cancel; DialogResult = false; Close(); }
    }
}
