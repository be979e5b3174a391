/*
 * Hosts a WPF panel of document operations for the VGCore application: bitmap conversion,
 * colour-mode conversion, object and group commands, and quick export. Nearly every command goes
 * to a QuickOpsService built around the host Application. Commands arrive four ways: XAML click
 * handlers, the static ActionRequested delegate, the one-shot PendingAction string (both routed
 * through ExecuteAction), and the static ExecuteDirect, which needs no panel instance. A
 * QuickOpsMode picks which sections show and sets _modeTag, the key under which PanelSettingsStore
 * keeps the user's quick-button strip. Loaded re-subscribes and re-hooks right-click handlers;
 * Unloaded saves the strip, unsubscribes and disposes the theme, so the panel can be unloaded and
 * loaded again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
// MessageBox 统一用全限定名 System.Windows.MessageBox，避免与 WinForms 冲突
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Start
{
    public partial class QuickOpsPanel : UserControl
    {
        /// <summary>
        /// Host application. It stays null when the constructor argument is not a VGCore
        /// Application, and it is never set in design mode.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// Created by EnsureTheme and set back to null by DisposeTheme. ApplyTheme does nothing
        /// while this is null.
        /// </summary>
        private ThemeManager _theme;
        /// <summary>
        /// Built once in the constructor and kept across Unloaded/Loaded cycles. Every instance
        /// handler and right-click hook calls through it.
        /// </summary>
        private readonly QuickOpsService _svc;
        /// <summary>
        /// Maps a quick-button tag or name to a docker GUID string passed to FrameWork.ShowDocker.
        /// CloseOpen_Click, ExecuteDirect and the last fallback of RunQuickAction read it. The four
        /// qops_ entries take their values from CustomDockerIds.DockerGuidStr.
        /// </summary>
        private static readonly Dictionary<string, string> ControlGuids = new Dictionary<string, string>
        {
            { "select_same",     "fd794426-292d-4c06-a8bc-5394c9c6bf0d" },
            { "uniform_size",     "d36b2c4e-16be-45e5-b49f-8403435052cf" },
            { "dimension",     "c4d5e6f7-1111-4a22-b333-888899990000" },
            { "align_distribute", "f5a1b2c3-4d5e-6f70-8a9b-0c1d2e3f4a6b" },
            { "batch_export", "a8b2c3d4-5e6f-7a8b-9c0d-1e2f3a4b5c6d" },
            { "qops_bitmap", CustomDockerIds.DockerGuidStr("qops_bitmap") },
            { "qops_color", CustomDockerIds.DockerGuidStr("qops_color") },
            { "qops_group", CustomDockerIds.DockerGuidStr("qops_group") },
            { "qops_object", CustomDockerIds.DockerGuidStr("qops_object") },
            { "close_path", "e3f4a5b6-7c8d-9e0f-1a2b-3c4d5e6f7081" },
            { "convert_to_x4", "c9d8e7f6-5a4b-3c2d-1e0f-9a8b7c6d5e4f" },
            { "advanced_props", "b2c3d4e5-6f7a-8b9c-0d1e-2f3a4b5c6d7e" },
            { "quote", "d4e5f6a7-8b9c-0d1e-2f3a-4b5c6d7e8f9a" },
            { "text_processor", "e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b" },
            { "advanced_rotate", "f8367221-c42d-4893-9ff9-ca95fad0ad48" },
            { "object_frame", "d8e9f0a1-2b3c-4d5e-6f7a-8b9c0d1e2f3a" },
            { "quick_fillet", "95626dce-c859-4321-a594-a2b4184b4cfc" }
        };
        /// <summary>
        /// Static, so invoking it reaches every panel instance currently subscribed through
        /// HookAction. Each subscriber re-posts the action to its own dispatcher.
        /// </summary>
        public static Action<string> ActionRequested;
        /// <summary>
        /// Store key for SaveQuickPrefs/LoadQuickPrefs, and the catalog tag that AddQuick_Click
        /// leaves out of its list. It stays "quick_ops" unless ApplyMode is given a non-None mode.
        /// </summary>
        private string _modeTag = "quick_ops";
        // 具体子面板（QuickOps* 预设）设置待一次性执行的动作，由 Loaded 消费
        public static string PendingAction = null;
        /// <summary>
        /// Makes DisposeTheme run its body only once until EnsureTheme creates a new ThemeManager.
        /// </summary>
        private bool _themeDisposed;
        /// <summary>
        /// Tracks whether OnActionRequested is currently attached to ActionRequested, so repeated
        /// Loaded events never add it twice.
        /// </summary>
        private bool _actionHooked;
        /// <summary>
        /// Buttons that already carry a right-click hook. Loaded can fire many times, and
        /// HashSet.Add returning false stops the same handler from stacking up on one button.
        /// </summary>
        private readonly HashSet<Button> _rightHooked = new HashSet<Button>();
        /// <summary>
        /// After InitializeComponent, design mode returns at once and leaves _app, _theme and _svc
        /// unset. Otherwise EnsureTheme must come before ApplyTheme, because ApplyTheme returns
        /// early while _theme is null.
        /// </summary>
        public QuickOpsPanel(object app)
        {
            InitializeComponent();
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) return;
            _app = app as Corel.Interop.VGCore.Application;
            EnsureTheme();
            ApplyTheme();
            _svc = new QuickOpsService(_app);
            // The first subscription happens here; each later Loaded calls HookAction again, which
            // is a no-op while still hooked.
            HookAction();
            // 每次 Loaded 重新确保订阅（上次 Unloaded 已退订），Dispose 后可重新生效
            Loaded += (s, e) => { EnsureTheme(); HookAction(); BtnFillOutlineHook(); BtnPowerClipHook(); BtnRandomHooks(); ExecutePendingAction(); };
            // The order matters. Prefs are saved while QuickGrid still holds its buttons.
            // Unsubscribing removes this instance from the static delegate, which would otherwise
            // keep the panel reachable and keep it receiving actions.
            Unloaded += (s, e) =>
            {
                SaveQuickPrefs();
                if (_actionHooked) { ActionRequested -= OnActionRequested; _actionHooked = false; }
                DisposeTheme();
            };
        }
        /// <summary>
        /// Chains to the base constructor first, so ApplyMode works on a panel that is already
        /// themed and hooked.
        /// </summary>
        public QuickOpsPanel(object app, QuickOpsMode mode) : this(app)
        {
            ApplyMode(mode);
        }
        private void ApplyMode(QuickOpsMode mode)
        {
            // With None, nothing is hidden or seeded, _modeTag keeps "quick_ops", and saved quick buttons are loaded.
            if (mode == QuickOpsMode.None) { LoadQuickPrefs(); return; }
            // Any failure while setting visibility is swallowed, and the mode tag, seeding and
            // loading below still run.
            try
            {
                // Example: in Bitmap mode only SecBitmap is visible. SecExport is collapsed for
                // every mode except None, which returned above.
                SecBitmap.Visibility = mode == QuickOpsMode.Bitmap ? Visibility.Visible : Visibility.Collapsed;
                SecColor.Visibility = mode == QuickOpsMode.Color ? Visibility.Visible : Visibility.Collapsed;
                SecExport.Visibility = Visibility.Collapsed;
                // Object and Group share the SecObject section. The branches below then hide the
                // buttons that belong to the other mode.
                SecObject.Visibility = (mode == QuickOpsMode.Object || mode == QuickOpsMode.Group) ? Visibility.Visible : Visibility.Collapsed;
                // 批量群组：只保留群组三个按钮，隐藏与群组无关的对象操作与标题
                if (mode == QuickOpsMode.Group)
                {
                    SecObject.Header = "批量群组";
                    BtnOutlineToObj.Visibility = Visibility.Collapsed;
                    BtnToCurves.Visibility = Visibility.Collapsed;
                    BtnClosePathObj.Visibility = Visibility.Collapsed;
                    BtnPowerClip.Visibility = Visibility.Collapsed;
                    BtnRemoveEffects.Visibility = Visibility.Collapsed;
                }
                else if (mode == QuickOpsMode.Object)
                {
                    BtnUngroupDeep.Visibility = Visibility.Collapsed;
                    BtnGroupBBox.Visibility = Visibility.Collapsed;
                    BtnGroupShape.Visibility = Visibility.Collapsed;
                    BtnGroupIntersect.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
            // _modeTag must be set before LoadQuickPrefs, because it chooses the store key.
            // Seeding comes first so the defaults stay if no "quick" entry was ever saved, while a
            // saved entry replaces them.
            _modeTag = ModeTagOf(mode);
            SeedQuickDefaults(mode);
            LoadQuickPrefs();
        }
        /// <summary>
        /// These strings match the qops_ keys in ControlGuids and are also used as
        /// PanelSettingsStore keys.
        /// </summary>
        private static string ModeTagOf(QuickOpsMode mode)
        {
            switch (mode)
            {
                case QuickOpsMode.Bitmap: return "qops_bitmap";
                case QuickOpsMode.Color: return "qops_color";
                case QuickOpsMode.Group: return "qops_group";
                case QuickOpsMode.Object: return "qops_object";
                default: return "quick_ops";
            }
        }
        /// <summary>
        /// Does nothing while a manager exists. Clearing _themeDisposed lets the next Unloaded
        /// dispose the manager created here.
        /// </summary>
        private void EnsureTheme()
        {
            if (_theme != null) return;
            _themeDisposed = false;
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += ApplyTheme;
        }
        /// <summary>
        /// The field is copied and set to null before Dispose, so a ThemeChanged arriving later
        /// finds _theme null and ApplyTheme returns. Exceptions from Dispose are ignored.
        /// </summary>
        private void DisposeTheme()
        {
            if (_themeDisposed) return;  // 已释放过，防止反复触发 Dispose
            _themeDisposed = true;
            ThemeManager t = _theme;
            _theme = null;
            try { t?.Dispose(); } catch { }
        }
        // ---- 其他子面板经 ActionRequested（静态）请求本面板执行动作 ----
        private void HookAction()
        {
            if (_actionHooked) return;
            _actionHooked = true;
            ActionRequested += OnActionRequested;
        }
        /// <summary>
        /// Null or empty names are dropped. BeginInvoke queues ExecuteAction on this panel's
        /// dispatcher, so it runs after the caller's invocation returns, not inside it.
        /// </summary>
        private void OnActionRequested(string action)
        {
            if (string.IsNullOrEmpty(action)) return;
            Dispatcher.BeginInvoke((Action)(() => ExecuteAction(action)));
        }
        private void ExecutePendingAction()
        {
            // The field is read and cleared before running, so the next Loaded cannot run the same
            // action again.
            string a = PendingAction;
            PendingAction = null;
            if (!string.IsNullOrEmpty(a)) ExecuteAction(a);
        }
        // 与 btn_action_onclick 同一映射（子面板动作名）
        private void ExecuteAction(string action)
        {
            try
            {
                switch (action)
                {
                    // The bitmap, close-path and group cases go through the click handlers, so
                    // they use this panel's inputs, prompts and progress window. The null sender
                    // is never read by those handlers. Names that match no case do nothing.
                    case "位图转换": case "批量转位图": BitmapConvert_Click(null, null); break;
                    case "转RGB": _svc.ConvertColorMode("rgb"); break;
                    case "转CMYK": _svc.ConvertColorMode("cmyk"); break;
                    case "转灰度": _svc.ConvertColorMode("gray"); break;
                    case "转四色黑": _svc.ConvertColorMode("richblack"); break;
                    case "转单色黑": _svc.ConvertColorMode("black"); break;
                    case "吸取颜色": _svc.PickColorApply(); break;
                    case "填充与轮廓": _svc.OutlineToFill(); break;
                    case "随机颜色": _svc.RandomColor(false, false); break;
                    case "随机渐变": _svc.RandomColor(true, false); break;
                    case "轮廓转实体": _svc.OutlineToObject(); break;
                    case "批量转曲": _svc.ConvertToCurves(); break;
                    case "闭合路径": CloseOpen_Click(null, null); break;
                    case "PowerClip": _svc.ExtractPowerClip(); break;
                    case "去除效果": _svc.RemoveEffects(); break;
                    case "解至小群组": _svc.UngroupDeep(); break;
                    case "矩形群组": GroupBBox_Click(null, null); break;
                    case "异形群组": GroupShape_Click(null, null); break;
                    case "相交群组": GroupIntersect_Click(null, null); break;
                    // Export cases pass an empty file name straight to the service, whereas
                    // QuickExport_Click prompts for one.
                    case "导出PLT": _svc.QuickExport("plt", ""); break;
                    case "导出DXF": _svc.QuickExport("dxf", ""); break;
                    case "导出DWG": _svc.QuickExport("dwg", ""); break;
                    case "导出PDF": _svc.QuickExport("pdf", ""); break;
                    case "导出JPG": _svc.QuickExport("jpg", ""); break;
                    case "导出PNG": _svc.QuickExport("png", ""); break;
                }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("执行失败：" + ex.Message, "Start"); }
        }
        // ---- 自定义功能面板直接执行动作（不依赖 QuickOps 面板/静态钩子，对象解绑也不影响）----
        public static void ExecuteDirect(string action, Corel.Interop.VGCore.Application app)
        {
            // Returns silently on an empty action or null app. A new QuickOpsService is built for
            // each call, so no panel instance or static hook is involved.
            if (string.IsNullOrEmpty(action) || app == null) return;
            try
            {
                QuickOpsService svc = new QuickOpsService(app);
                switch (action)
                {
                    case "位图转换":
                    case "批量转位图":
                        // Fixed arguments stand in for the panel's controls: CMYK, resolution 230,
                        // no transparency, smoothing on, overprint on, and source deleted, which
                        // matches an unchecked ChkKeepSrc in BitmapConvert_Click.
                        svc.ConvertSelectionToBitmaps("CMYK", 230, false, true, true, true);
                        System.Windows.MessageBox.Show("批量转换完成", "Start");
                        break;
                    case "转RGB": svc.ConvertColorMode("rgb"); break;
                    case "转CMYK": svc.ConvertColorMode("cmyk"); break;
                    case "转灰度": svc.ConvertColorMode("gray"); break;
                    case "转四色黑": svc.ConvertColorMode("richblack"); break;
                    case "转单色黑": svc.ConvertColorMode("black"); break;
                    case "吸取颜色": svc.PickColorApply(); break;
                    case "填充与轮廓": svc.OutlineToFill(); break;
                    case "随机颜色": svc.RandomColor(false, false); break;
                    case "随机渐变": svc.RandomColor(true, false); break;
                    case "轮廓转实体": svc.OutlineToObject(); break;
                    case "批量转曲": svc.ConvertToCurves(); break;
                    case "闭合路径":
                        // Closing paths opens a docker by GUID rather than calling a service
                        // method.
                        app.FrameWork.ShowDocker(ControlGuids["close_path"]);
                        break;
                    case "PowerClip": svc.ExtractPowerClip(); break;
                    case "去除效果": svc.RemoveEffects(); break;
                    case "解至小群组": svc.UngroupDeep(); break;
                    case "矩形群组":
                        double tol;
                        // Prompt returns null on cancel, and TryParse of null fails, so tol
                        // becomes 0. Typing "1.5" gives 1.5 mm, which ToUnits converts to document
                        // units. If ToUnits throws, the raw millimetre number is used unchanged.
                        if (!double.TryParse(Prompt("矩形群组容差", "容差(mm)：包围盒间隙小于此值的物体也会被群组", "0"), out tol)) tol = 0;
                        double tol2 = tol;
                        try { tol2 = app.ActiveDocument.ToUnits(tol, Corel.Interop.VGCore.cdrUnit.cdrMillimeter); } catch { }
                        // With a null progress callback no progress window appears, and the result
                        // is shown in a MessageBox instead of a toast.
                        ShowDirectResult(svc.GroupByBBox(tol2, null));
                        break;
                    case "异形群组": ShowDirectResult(svc.GroupByShape(0, null)); break;
                    case "相交群组": ShowDirectResult(svc.GroupByIntersect(null)); break;
                    case "导出PLT": svc.QuickExport("plt", ""); break;
                    case "导出DXF": svc.QuickExport("dxf", ""); break;
                    case "导出DWG": svc.QuickExport("dwg", ""); break;
                    case "导出PDF": svc.QuickExport("pdf", ""); break;
                    case "导出JPG": svc.QuickExport("jpg", ""); break;
                    case "导出PNG": svc.QuickExport("png", ""); break;
                }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("执行失败：" + ex.Message, "Start"); }
        }
        /// <summary>
        /// A null result shows nothing. Example: 3 groups, 12 objects and 0.456 seconds display as
        /// "0.46" because of the {2:0.00} format.
        /// </summary>
        private static void ShowDirectResult(QuickOpsService.GroupResult r)
        {
            if (r == null) return;
            System.Windows.MessageBox.Show(string.Format("群组完成：{0} 组，共 {1} 个对象，用时 {2:0.00} 秒", r.Groups, r.Objects, r.ElapsedSec), "Start");
        }
        // ---- Dock 内主题：按是否黑暗模式统一刷新 UI 资源 ----
        private void ApplyTheme()
        {
            // Writes brushes into this control's ResourceDictionary under fixed Pnl* keys.
            // GroupProgressWin and ToastWin read PnlBg and PnlText from the same dictionary. Some
            // brushes come from ThemeManager; the rest are picked here from IsDark.
            if (_theme == null) return;
            ResourceDictionary r = Resources;
            bool dark = _theme.IsDark;
            r["PnlBg"] = _theme.MenuBgBrush;
            r["PnlText"] = _theme.TextBrush;
            r["PnlSubText"] = new SolidColorBrush(dark ? Color.FromRgb(0x9A, 0x9A, 0x9A) : Color.FromRgb(0x66, 0x66, 0x66));
            r["PnlInputBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
            r["PnlBorder"] = _theme.MenuBorderBrush;
            r["PnlBtnBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x3A, 0x3A, 0x3C) : Color.FromRgb(0xEC, 0xEC, 0xEC));
            r["PnlHover"] = _theme.HoverBrush;
            r["PnlSep"] = new SolidColorBrush(dark ? Color.FromRgb(0x3F, 0x3F, 0x46) : Color.FromRgb(0xD0, 0xD0, 0xD0));
        }
        // ---- 参数输入（Window + TextBox.Text 读取方式）----
        private static string Prompt(string title, string text, string def)
        {
            // A modal, fixed-size window built in code with a caption, a TextBox pre-filled with
            // def, and an OK button.
            Window win = new Window { Title = title, Width = 360, Height = 150, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
            StackPanel sp = new StackPanel { Margin = new Thickness(14) };
            TextBox tb = new TextBox { Text = def, Height = 26, Margin = new Thickness(0, 6, 0, 10) };
            Button ok = new Button { Content = "确定", Width = 90, HorizontalAlignment = HorizontalAlignment.Right, Height = 28 };
            // Only the OK button sets DialogResult to true. Closing the window any other way makes
            // ShowDialog return false or null, and Prompt returns null.
            ok.Click += (s, e) => { win.DialogResult = true; win.Close(); };
            sp.Children.Add(new TextBlock { Text = text });
            sp.Children.Add(tb);
            sp.Children.Add(ok);
            win.Content = sp;
            if (!win.ShowDialog().GetValueOrDefault()) return null;
            return tb.Text;
        }
        // ---- 手动重连：批量颜色填充 ----
        private void BtnFillOutlineHook() { HookRightClickByName("填充与轮廓", s => { _svc.FillFromOutline(); }); }
        // ---- 手动重连（private，无法经 XAML 按 wiring id 定位绑定）：按控件名右键补绑 ----
        private void BtnCloseOpenHook() { HookRightClickByName("封闭与开放", s => { _svc.BreakAllNodes(); }); }
        /// <summary>
        /// Right-clicking the button labelled "PowerClip" clears the PowerClip, while the
        /// left-click handler extracts it.
        /// </summary>
        private void BtnPowerClipHook() { HookRightClickByName("PowerClip", s => { _svc.ClearPowerClip(); }); }
        /// <summary>
        /// Walks the visual tree depth-first from this control with an explicit stack. It hooks
        /// every Button whose Content is exactly the given string, so buttons in the quick strip
        /// with the same text are hooked too. Only elements in the visual tree at call time are
        /// found. Setting e.Handled in the preview phase keeps bubbling MouseRightButtonUp handlers
        /// on the same button, such as QuickBtn_RightClick, from running.
        /// </summary>
        private void HookRightClickByName(string content, System.Action<object> right)
        {
            Stack<DependencyObject> st = new Stack<DependencyObject>();
            st.Push(this);
            while (st.Count > 0)
            {
                DependencyObject o = st.Pop();
                int n = VisualTreeHelper.GetChildrenCount(o);
                for (int i = 0; i < n; i++)
                {
                    DependencyObject c = VisualTreeHelper.GetChild(o, i);
                    Button b = c as Button;
                    // _rightHooked.Add comes last in the condition, so only matching buttons are
                    // recorded, and a button hooked on an earlier Loaded is skipped.
                    if (b != null && (b.Content as string) == content && _rightHooked.Add(b))
                    {
                        b.PreviewMouseRightButtonUp += (s, e) => { right(s); e.Handled = true; };
                    }
                    // Every child is pushed, buttons included, so elements nested inside content
                    // are searched as well.
                    st.Push(c);
                }
            }
        }
        private void BitmapConvert_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int res;
                // Example: " 300 " trims and parses to 300, while "abc" or an empty box falls back
                // to 230.
                if (!int.TryParse(TxtRes.Text.Trim(), out res)) res = 230;

                // Takes the Content text of the selected ComboBoxItem. It falls back to "CMYK"
                // when nothing is selected, the item is not a ComboBoxItem, or its Content is
                // null.
                string colorName = (CbmColor.SelectedItem as ComboBoxItem) == null ? "CMYK" : (CbmColor.SelectedItem as ComboBoxItem).Content == null ? "CMYK" : (CbmColor.SelectedItem as ComboBoxItem).Content.ToString();
                bool transparent = ChkTransparent.IsChecked == true;
                bool smooth = ChkSmooth.IsChecked == true;
                bool overprint = ChkOverprint.IsChecked == true;
                // IsChecked != true means both unchecked and indeterminate delete the source
                // objects.
                bool deleteSource = ChkKeepSrc.IsChecked != true;

                _svc.ConvertSelectionToBitmaps(colorName, res, transparent, smooth, overprint, deleteSource);
                System.Windows.MessageBox.Show("批量转换完成");
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("批量转换失败: " + ex.Message); }
        }
        // ---- 颜色 ----
        private void ColorMode_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries the colour-mode string. A sender that is not a
            // Button, or a Tag that is not a string, throws and ends in the catch.
            try { _svc.ConvertColorMode((string)((Button)sender).Tag); }
            catch (Exception ex) { System.Windows.MessageBox.Show("颜色转换失败: " + ex.Message); }
        }
        private void PickColor_Click(object sender, RoutedEventArgs e)
        {
            try { _svc.PickColorApply(); }
            catch (Exception ex) { System.Windows.MessageBox.Show("吸取颜色失败: " + ex.Message); }
        }
        private void FillOutline_Click(object sender, RoutedEventArgs e)
        {
            try { _svc.OutlineToFill(); }
            catch (Exception ex) { System.Windows.MessageBox.Show("操作失败: " + ex.Message); }
        }
        private void RandomColor_Click(object sender, RoutedEventArgs e)
        {
            try { _svc.RandomColor(false, false); }
            catch (Exception ex) { System.Windows.MessageBox.Show("失败: " + ex.Message); }
        }
        private void RandomGradient_Click(object sender, RoutedEventArgs e)
        {
            try { _svc.RandomColor(true, false); }
            catch (Exception ex) { System.Windows.MessageBox.Show("失败: " + ex.Message); }
        }
        /// <summary>
        /// Right-clicking "随机颜色" calls RandomColor with the second argument true; the left-click
        /// handler and ExecuteAction pass false.
        /// </summary>
        private void BtnRandomHooks()
        {
            HookRightClickByName("随机颜色", new System.Action<object>(delegate (object s) { _svc.RandomColor(false, true); }));
        }
        // ---- 对象 ----
        private void OutlineToObj_Click(object sender, RoutedEventArgs e)
        {
            try { _svc.OutlineToObject(); }
            catch (Exception ex) { System.Windows.MessageBox.Show("轮廓转实体失败: " + ex.Message); }
        }
        private void ToCurves_Click(object sender, RoutedEventArgs e)
        {
            try { _svc.ConvertToCurves(); }
            catch (Exception ex) { System.Windows.MessageBox.Show("转曲失败: " + ex.Message); }
        }
        private void CloseOpen_Click(object sender, RoutedEventArgs e)
        {
            // Opens the close-path docker by its GUID rather than acting on the selection
            // directly.
            try { _app.FrameWork.ShowDocker(ControlGuids["close_path"]); }
            catch (Exception ex) { System.Windows.MessageBox.Show("打开失败: " + ex.Message); }
        }
        private void PowerClip_Click(object sender, RoutedEventArgs e)
        {
            try { _svc.ExtractPowerClip(); }
            catch (Exception ex) { System.Windows.MessageBox.Show("PowerClip 失败: " + ex.Message); }
        }
        private void RemoveEffects_Click(object sender, RoutedEventArgs e)
        {
            try { _svc.RemoveEffects(); }
            catch (Exception ex) { System.Windows.MessageBox.Show("去除效果失败: " + ex.Message); }
        }
        // ---- 群组 ----
        private void UngroupDeep_Click(object sender, RoutedEventArgs e)
        {
            try { _svc.UngroupDeep(); }
            catch (Exception ex) { System.Windows.MessageBox.Show("失败: " + ex.Message); }
        }
        /// <summary>
        /// Uses the same tolerance prompt and millimetre conversion as ExecuteDirect, but runs with
        /// a progress window and reports through a toast.
        /// </summary>
        private void GroupBBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                double tol;
                if (!double.TryParse(Prompt("矩形群组容差", "容差(mm)：包围盒间隙小于此值的物体也会被群组", "0"), out tol)) tol = 0;
                double tol2 = tol;
                try { tol2 = _app.ActiveDocument.ToUnits(tol, Corel.Interop.VGCore.cdrUnit.cdrMillimeter); } catch { }
                // The lambda receives the spinner callback from RunGroupWithProgress and hands it
                // to the service as its progress argument.
                QuickOpsService.GroupResult r = RunGroupWithProgress(prog => _svc.GroupByBBox(tol2, prog));
                ShowGroupToast(r);
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("矩形群组失败: " + ex.Message); }
        }
        private void GroupShape_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passes 0 as the first GroupByShape argument, the same value ExecuteDirect uses.
                QuickOpsService.GroupResult r = RunGroupWithProgress(prog => _svc.GroupByShape(0, prog));
                ShowGroupToast(r);
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("异形群组失败: " + ex.Message); }
        }
        private void GroupIntersect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                QuickOpsService.GroupResult r = RunGroupWithProgress(prog => _svc.GroupByIntersect(prog));
                ShowGroupToast(r);
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("相交群组失败: " + ex.Message); }
        }
        // ---- 快速 ----
        private void QuickExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag supplies the format string. An empty, whitespace-only or
                // cancelled name aborts with no message. The count shown is whatever QuickExport
                // returns.
                string fmt = (string)((Button)sender).Tag;
                string name = Prompt("快速导出", "输入文件名：", "");
                if (string.IsNullOrWhiteSpace(name)) return;
                int n = _svc.QuickExport(fmt, name.Trim());
                System.Windows.MessageBox.Show("已导出 " + n + " 个文件到桌面");
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("快速导出失败: " + ex.Message); }
        }
        // 快捷功能区：按预设模式塞默认按钮（固定无「＋」；只塞一次）
        private void SeedQuickDefaults(QuickOpsMode mode)
        {
            // Seeds only while QuickGrid holds exactly one child. Once AddQuickButton has inserted
            // anything, the count is above one and later calls do nothing. Example: Color mode
            // inserts three buttons before that child.
            try
            {
                if (QuickGrid == null || QuickGrid.Children.Count != 1) return;
                string[] defs;
                switch (mode)
                {
                    case QuickOpsMode.Bitmap: defs = new[] { "批量转曲", "闭合路径", "矩形群组" }; break;
                    case QuickOpsMode.Color: defs = new[] { "填充与轮廓", "随机颜色", "随机渐变" }; break;
                    case QuickOpsMode.Group: defs = new[] { "矩形群组", "异形群组", "相交群组" }; break;
                    case QuickOpsMode.Object: defs = new[] { "轮廓转实体", "批量转曲", "闭合路径" }; break;
                    default: defs = new string[0]; break;
                }
                // A null tag makes AddQuickButton use each name as its Tag.
                foreach (var n in defs) AddQuickButton(n, null);
            }
            catch { }
        }
        // ---- 快捷功能区交互 ----
        private void QuickBtn_Click(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            if (b == null) return;
            // A null Tag is passed on as null, and non-string Content becomes "", before
            // RunQuickAction resolves them.
            string tag = b.Tag == null ? null : b.Tag.ToString();
            string content = b.Content as string ?? "";
            RunQuickAction(content, tag);
        }
        private void QuickBtn_RightClick(object sender, MouseButtonEventArgs e)
        {
            Button b = sender as Button;
            // Buttons with no Tag, or tagged "__add__", are never removed. A removal is persisted
            // only when SaveQuickPrefs runs on Unloaded.
            if (b == null || b.Tag == null || b.Tag.ToString() == "__add__") return;
            QuickGrid.Children.Remove(b);
        }
        private void AddQuick_Click(object sender, RoutedEventArgs e)
        {
            // The popup list is rebuilt on every open from FunctionCatalog.All, without entries
            // whose Tag equals this panel's _modeTag.
            AddFuncList.Children.Clear();
            foreach (FunctionDef d in FunctionCatalog.All)
            {
                if (d.Tag == _modeTag) continue; // 已在本预设，不再加入添加列表
                Button b = new Button { Style = (Style)Resources["QuickBtn"], Content = d.Name, Tag = d.Tag, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(8, 0, 8, 0) };
                FunctionDef dd = d;
                // Each list button closes the popup and then adds its captured catalog entry with
                // the catalog's Tag.
                b.Click += (s2, e2) => { AddFuncPopup.IsOpen = false; AddQuickButton(dd.Name, dd.Tag); };
                AddFuncList.Children.Add(b);
            }
            // Anchors the popup below the button that opened it.
            AddFuncPopup.PlacementTarget = sender as Button;
            AddFuncPopup.Placement = PlacementMode.Bottom;
            AddFuncPopup.IsOpen = true;
        }
        private void AddQuickButton(string name, string tag)
        {
            // Tag falls back to the name when none is given. Inserting at Count - 1 keeps the last
            // child at the end, for example [A, +] becomes [A, B, +]. With an empty grid the index
            // is -1 and Insert throws.
            Button b = new Button { Style = (Style)Resources["QuickBtn"], Content = name, Tag = string.IsNullOrEmpty(tag) ? name : tag };
            b.Click += QuickBtn_Click;
            b.MouseRightButtonUp += QuickBtn_RightClick;
            QuickGrid.Children.Insert(QuickGrid.Children.Count - 1, b);
        }
        /// <summary>
        /// Resolves a quick button in a fixed order. First comes a quick-ops entry in SearchExtras
        /// with the same name, run through ExecuteDirect with a fresh service and no progress
        /// window. Next comes a catalog tag run by the main ControlUI instance when one exists.
        /// Last comes a ControlGuids docker looked up by tag, then by name. When nothing matches,
        /// nothing happens.
        /// </summary>
        private void RunQuickAction(string name, string tag)
        {
            try
            {
                // 优先直接执行目录中的快捷操作
                foreach (FunctionDef q in FunctionCatalog.SearchExtras)
                {
                    // Both conditions must hold: a quick-ops tag and an exact name match.
                    if (FunctionCatalog.IsQuickOpsTag(q.Tag) && q.Name == name)
                    {
                        ExecuteDirect(name, _app);
                        return;
                    }
                }
                // "__add__" is excluded so the add button's tag is never run as a function.
                string ft = FunctionCatalog.ResolveTag(tag, name);
                if (!string.IsNullOrEmpty(ft) && ft != "__add__" && ControlUI.MainInstance != null)
                {
                    ControlUI.MainInstance.RunFunctionExternal(ft);
                    return;
                }
                string guid;
                // 兼容：映射不到功能时，仍按 Tag 或控件名回退到 ControlGuids
                if (ControlGuids.TryGetValue(tag, out guid) || (!string.IsNullOrEmpty(name) && ControlGuids.TryGetValue(name, out guid)))
                    _app.FrameWork.ShowDocker(guid);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("快捷功能执行失败: " + ex.Message);
            }
        }
        // 保存当前快捷功能区（按模式）
        private void SaveQuickPrefs()
        {
            // Stores the Content of every Button child except those with a null Tag or "__add__",
            // under key "quick" for the current _modeTag. Example: [批量转曲, 闭合路径, +] is saved as
            // "批量转曲,闭合路径". Failures are ignored.
            try
            {
                if (QuickGrid == null || string.IsNullOrEmpty(_modeTag)) return;
                // Button names are joined with commas, so a name containing a comma would load back
                // as two entries. Order and duplicates are kept.
                string payload = string.Join(",", QuickGrid.Children.OfType<Button>().Where(b => b.Tag != null && b.Tag.ToString() != "__add__").Select(b => b.Content.ToString()));
                PanelSettingsStore.Save(_modeTag, new Dictionary<string, string> { { "quick", payload } });
            }
            catch { }
        }
        // 加载快捷功能区（保留末尾 ＋ 按钮，再逐项按顺序插回）
        private void LoadQuickPrefs()
        {
            try
            {
                // With no "quick" key, the grid keeps whatever SeedQuickDefaults put there.
                if (QuickGrid == null || string.IsNullOrEmpty(_modeTag)) return;
                var d = PanelSettingsStore.Load(_modeTag);
                if (!d.ContainsKey("quick")) return;
                // The add buttons are collected before Clear, so they can be re-added and stay
                // last while AddQuickButton inserts in front of them.
                var addBtns = QuickGrid.Children.OfType<Button>().Where(b => b.Tag != null && b.Tag.ToString() == "__add__").ToList();
                // Only the "+" buttons survive; the saved names below bring back the strip, seeded
                // defaults included. An empty saved payload leaves the strip with "+" alone.
                QuickGrid.Children.Clear();
                foreach (var ab in addBtns) QuickGrid.Children.Add(ab);
                // Splitting "" gives one empty entry, which the check below skips, so an empty
                // payload restores no buttons.
                var tags = d["quick"].Split(',');
                for (int i = 0; i < tags.Length; i++)
                {
                    var t = tags[i];
                    if (string.IsNullOrEmpty(t)) continue;
                    // A saved name is restored only if FunctionCatalog.All has an entry with
                    // exactly that Name; others are skipped silently.
                    var def = System.Linq.Enumerable.FirstOrDefault<FunctionDef>(FunctionCatalog.All, x => x.Name == t);
                    // Restored buttons carry the catalog's Tag, while seeded defaults carry their
                    // name as Tag.
                    if (def != null) AddQuickButton(def.Name, def.Tag);
                }
            }
            catch { }
        }

        // 群组执行期间显示的进度窗口
        public class GroupProgressWin : Window
        {
            /// <summary>
            /// Shows the current spinner frame. SpinOnce advances it.
            /// </summary>
            private readonly TextBlock _spin;
            private int _frame;
            /// <summary>
            /// A borderless, topmost window centred on the primary screen. Background and caption
            /// colour come from the panel's Pnl* resources, so it follows the panel theme; the
            /// spinner colour is fixed.
            /// </summary>
            public GroupProgressWin(ResourceDictionary res)
            {
                Width = 280; Height = 92;
                WindowStyle = WindowStyle.None;
                AllowsTransparency = true;
                Background = (Brush)res["PnlBg"];
                Topmost = true;
                ShowInTaskbar = false;
                ResizeMode = ResizeMode.NoResize;
                StackPanel sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                _spin = new TextBlock { Text = Spin[0], FontSize = 28, Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0x98, 0x3D)) };
                TextBlock tb = new TextBlock { Text = "正在群组…", FontSize = 16, Foreground = (Brush)res["PnlText"], Margin = new Thickness(12, 0, 0, 0) };
                sp.Children.Add(_spin);
                sp.Children.Add(tb);
                Content = sp;
                Left = (System.Windows.SystemParameters.PrimaryScreenWidth - Width) / 2;
                Top = (System.Windows.SystemParameters.PrimaryScreenHeight - Height) / 2;
            }
            private static readonly string[] Spin = new[] { "⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏" };
            public void SpinOnce()
            {
                // The modulo wraps the index, so frame 9 of the ten frames goes back to 0.
                _frame = (_frame + 1) % Spin.Length;
                _spin.Text = Spin[_frame];
                // 抽一次界面消息，保证旋转动画/窗口重绘
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => { }));
            }
        }
        /// <summary>
        /// The grouping work runs synchronously on the UI thread. The only chance for the window to
        /// repaint is each time the service calls the callback, which spins once and pumps pending
        /// messages. The finally block closes the window even when the task throws, and the
        /// exception goes on to the calling handler's catch.
        /// </summary>
        private QuickOpsService.GroupResult RunGroupWithProgress(Func<Action, QuickOpsService.GroupResult> task)
        {
            GroupProgressWin prog = new GroupProgressWin(Resources);
            prog.Show();
            prog.Activate();
            try
            {
                Action iter = () => { prog.SpinOnce(); };
                return task(iter);
            }
            finally { prog.Close(); }
        }
        /// <summary>
        /// Unlike ShowDirectResult there is no null check, so a null result throws here and lands
        /// in the caller's catch. The toast is non-modal, so this returns at once.
        /// </summary>
        private void ShowGroupToast(QuickOpsService.GroupResult r)
        {
            string msg = string.Format("群组完成：{0} 组，共 {1} 个对象，用时 {2:0.00} 秒", r.Groups, r.Objects, r.ElapsedSec);
            // 显示到屏幕中央后 2 秒自动关闭，无按钮（颜色随日/夜主题）
            ToastWin tw = new ToastWin(Resources, msg);
            tw.Show();
        }
        public class ToastWin : Window
        {
            /// <summary>
            /// Borderless, topmost and centred like the progress window.
            /// </summary>
            public ToastWin(ResourceDictionary res, string message)
            {
                Width = 360; Height = 80;
                WindowStyle = WindowStyle.None;
                AllowsTransparency = true;
                Background = (Brush)res["PnlBg"];
                Topmost = true;
                ShowInTaskbar = false;
                ResizeMode = ResizeMode.NoResize;
                TextBlock tb = new TextBlock
                {
                    Text = message, FontSize = 15, Foreground = (Brush)res["PnlText"],
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(14, 0, 14, 0)
                };
                Content = tb;
                Left = (System.Windows.SystemParameters.PrimaryScreenWidth - Width) / 2;
                Top = (System.Windows.SystemParameters.PrimaryScreenHeight - Height) / 2;
                System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (s, e) => { timer.Stop(); Close(); };
                // The timer starts on Loaded, so the two seconds run from when the toast appears.
                // Tick stops the timer before Close, so it fires only once.
                Loaded += (s, e) => timer.Start();
            }
        }
    }
}
