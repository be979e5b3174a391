/*
 * A WPF panel that applies fillet, scallop or chamfer corners to the shapes or selected nodes in
 * the active CorelDRAW selection, with a timed preview and a row of shortcut buttons that launch
 * other functions. The constructor either hands the whole UI to a registered feature module or
 * wires up the built-in controls. Preview and Run both read the radius through ReadRadiusDoc and
 * call ApplyCorner for each selected shape inside one command group. A one-second timer then
 * undoes a preview through ClearPreview. _previewApplied and _previewDoc are the shared state that
 * lets any edit, mode change, hide or unload undo a pending preview only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corel.Interop.VGCore;

namespace Start
{
    public partial class QuickFilletPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Null when the host object is not a VGCore Application, so the methods that use it check
        /// for null first.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// Stays null when a feature module takes over, because the constructor returns before
        /// assigning it.
        /// </summary>
        private readonly ThemeManager _theme;
        /// <summary>
        /// Also stays null on the feature-module path, which is why ClearPreviewIfEditing and
        /// CancelPreview return early when it is null.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _previewRestoreTimer;
        /// <summary>
        /// True only while Radius_TextChanged writes its cleaned text back, so the TextChanged
        /// event that this write raises is ignored.
        /// </summary>
        private bool _normalizing;
        /// <summary>
        /// True while a preview command group is applied to _previewDoc and has not yet been
        /// undone.
        /// </summary>
        private bool _previewApplied;
        /// <summary>
        /// The document the preview was applied to, kept so the undo hits that document even if the
        /// active one changes.
        /// </summary>
        private object _previewDoc;
        /// <summary>
        /// Set at the end of the built-in constructor path, so CornerMode_Changed ignores radio
        /// events that fire before construction finishes.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Fallback map from a quick button's tag or caption to a docker GUID, used by
        /// RunQuickAction only when catalog routing resolves nothing; the four qops entries are
        /// computed from CustomDockerIds.
        /// </summary>
        private static readonly Dictionary<string, string> ControlGuids =
            new Dictionary<string, string>
            {
                { "select_same", "fd794426-292d-4c06-a8bc-5394c9c6bf0d" },
                { "uniform_size", "d36b2c4e-16be-45e5-b49f-8403435052cf" },
                { "dimension", "c4d5e6f7-1111-4a22-b333-888899990000" },
                { "uniform_font", "5fc8f392-b39f-40ed-bec0-64ed2222929a" },
                { "perimeter", "95a7fe45-968d-4aa7-950e-735b90855956" },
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
                { "quick_fillet", "95626dce-c859-4321-a594-a2b4184b4cfc" },
            };

        /// <summary>
        /// The public entry point; it allows a feature module to replace this panel's UI.
        /// </summary>
        public QuickFilletPanel(object app) : this(app, true)
        {
        }

        /// <summary>
        /// 返回内置面板视图（不尝试接入功能模块面板），供功能模块面板嵌入使用。
        /// </summary>
        public static QuickFilletPanel CreateFeatureView(object app)
        {
            // Passing false keeps the built-in UI, so a feature module can embed this view without
            // recursing back into itself.
            return new QuickFilletPanel(app, false);
        }

        // allowFeature：允许优先使用功能模块面板（从侧边栏点开时）。防止嵌进功能模块面板自己
        // 时因功能面板 ctor 里再次创建本实例而无限递归。
        internal QuickFilletPanel(object app, bool allowFeature)
        {
            // Diag writes construction steps to the quickfillet log to help trace hosting
            // problems.
            Diag("ctor-enter app=" + (app == null ? "null" : app.GetType().FullName));
            InitializeComponent();
            Diag("ctor-xaml-ok");
            _app = app as Corel.Interop.VGCore.Application;
            // On the feature-module path the constructor returns here, so the theme, timer, unit
            // list and event handlers are never set up and _ready stays false.
            if (allowFeature && TryAttachFeaturePanel())
            {
                return; // 功能模块面板已接管 UI
            }
            Diag("ctor-builtin-path");
            TextInputFix.Attach(this);
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += new Action(ApplyTheme);
            ApplyTheme();

            // Each item's Tag carries the cdrUnit that SelectedUnit reads back when the radius is
            // converted.
            CmbUnit.Items.Add(new ComboBoxItem { Content = "毫米 mm", Tag = cdrUnit.cdrMillimeter });
            CmbUnit.Items.Add(new ComboBoxItem { Content = "厘米 cm", Tag = cdrUnit.cdrCentimeter });
            CmbUnit.Items.Add(new ComboBoxItem { Content = "英寸 in", Tag = cdrUnit.cdrInch });
            CmbUnit.SelectedIndex = 0;
            TxtRadius.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(Radius_PreviewTextInput);
            TxtRadius.TextChanged += new System.Windows.Controls.TextChangedEventHandler(Radius_TextChanged);
            // Changing the unit changes what the typed radius means, so any pending preview is
            // undone first.
            CmbUnit.SelectionChanged += delegate
            {
                CancelPreview("预览已取消，点「预览效果」重新查看");
                UpdateSelectionInfo();
            };
            // The timer gives each preview a one-second lifetime; Preview_Click starts it only
            // when the preview changed something.
            _previewRestoreTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _previewRestoreTimer.Tick += delegate
            {
                _previewRestoreTimer.Stop();
                if (_previewApplied)
                {
                    ClearPreview();
                    SetStatus("预览已撤回，点「执行」才会最终应用");
                }
            };
            // On load, the element tree is logged down to two levels below this control, then the
            // selection summary is refreshed.
            Loaded += delegate
            {
                Diag("loaded size=" + ActualWidth + "x" + ActualHeight + " vis=" + Visibility + " parent=" + (Parent == null ? "null" : Parent.GetType().Name));
                DumpTree(this, 0);
                UpdateSelectionInfo();
            };
            // Hiding the panel undoes any live preview, so the temporary corners do not stay in
            // the document.
            IsVisibleChanged += delegate(object s, DependencyPropertyChangedEventArgs e)
            {
                Diag("visible=" + e.NewValue);
                if ((bool)e.NewValue) UpdateSelectionInfo();
                else { _previewRestoreTimer.Stop(); ClearPreview(); }
            };
            // Unloading also undoes a pending preview and stops the timer so it cannot fire
            // against a panel that is gone.
            Unloaded += delegate
            {
                _previewRestoreTimer.Stop();
                ClearPreview();
            };
            _ready = true;
            Diag("ctor-ready");
        }

        /// <summary>
        /// Recurses through the visual tree for depths 0 to 2 and logs each element's size,
        /// visibility, opacity and whether it has a clip.
        /// </summary>
        private static void DumpTree(System.Windows.DependencyObject o, int depth)
        {
            if (o == null || depth > 2) return;
            var fe = o as System.Windows.FrameworkElement;
            string info = new string(' ', depth * 2) + o.GetType().Name;
            if (fe != null) info += " size=" + fe.ActualWidth + "x" + fe.ActualHeight + " vis=" + fe.Visibility + " op=" + fe.Opacity + " clip=" + (fe.Clip == null ? "null" : "yes");
            Diag("tree " + info);
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < count; i++) DumpTree(System.Windows.Media.VisualTreeHelper.GetChild(o, i), depth + 1);
        }

        /// <summary>
        /// Appends a line with a millisecond timestamp and the managed thread id to
        /// Start\logs\quickfillet.log under the roaming AppData folder. Every exception is
        /// swallowed, so logging can never break the panel.
        /// </summary>
        private static void Diag(string msg)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Start", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "quickfillet.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] " + msg + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Looks up the "quick_fillet" entry in FunctionCatalog.CustomFunctions and asks it for a
        /// UI. It returns false when the entry is missing, yields no UIElement, yields another
        /// QuickFilletPanel, or throws, and the caller then builds the built-in panel.
        /// </summary>
        private bool TryAttachFeaturePanel()
        {
            try
            {
                ICustomFunction fn;
                if (!FunctionCatalog.CustomFunctions.TryGetValue("quick_fillet", out fn) || fn == null)
                {
                    Diag("feature-not-found count=" + FunctionCatalog.CustomFunctions.Count);
                    return false; // 功能模块未捆绑/未加载 —— 退回内置面板
                }
                UIElement view = fn.CreateUI(_app) as UIElement;
                Diag("feature-ui=" + (view == null ? "null" : view.GetType().FullName));
                if (view == null || view is QuickFilletPanel) return false;
                // Replacing Content discards the XAML-built controls, so none of the built-in
                // handlers matter from here on.
                Content = view;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes every Pnl* brush key into this control's Resources so XAML lookups pick up the
        /// new values. Theme brushes come from _theme when it exists and from ThemeManager's static
        /// brushes otherwise, and the locally built colours switch on IsDark. Errors are swallowed.
        /// </summary>
        private void ApplyTheme()
        {
            try
            {
                var r = this.Resources;
                bool dark = _theme != null && _theme.IsDark;
                // 深浅色统一合并进 UserControl.Resources 并覆盖同名键
                r["PnlBg"] = _theme != null ? _theme.MenuBgBrush : ThemeManager.StaticMenuBgBrush;
                r["PnlText"] = _theme != null ? _theme.TextBrush : ThemeManager.StaticTextBrush;
                r["PnlSubText"] = new System.Windows.Media.SolidColorBrush(dark
                    ? System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A)
                    : System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
                r["PnlInputBg"] = new System.Windows.Media.SolidColorBrush(dark
                    ? System.Windows.Media.Color.FromRgb(0x1F, 0x1F, 0x1F)
                    : System.Windows.Media.Colors.White);
                r["PnlBorder"] = _theme != null ? _theme.MenuBorderBrush : ThemeManager.StaticMenuBorderBrush;
                r["PnlBtnBg"] = new System.Windows.Media.SolidColorBrush(dark
                    ? System.Windows.Media.Color.FromRgb(0x3A, 0x3A, 0x3C)
                    : System.Windows.Media.Color.FromRgb(0xEC, 0xEC, 0xEE));
                r["PnlHover"] = _theme != null ? _theme.HoverBrush : ThemeManager.StaticHoverBrush;
                r["PnlChecked"] = _theme != null ? _theme.CheckedBrush : ThemeManager.StaticCheckedBrush;
                r["PnlAccent"] = new System.Windows.Media.SolidColorBrush(dark
                    ? System.Windows.Media.Color.FromRgb(0xF2, 0x98, 0x3D)
                    : System.Windows.Media.Color.FromRgb(0xD9, 0x8A, 0x00));
                r["PnlGreen"] = new System.Windows.Media.SolidColorBrush(dark
                    ? System.Windows.Media.Color.FromRgb(0x1E, 0x8E, 0x45)
                    : System.Windows.Media.Color.FromRgb(0x1F, 0xA2, 0x4A));
                Background = _theme != null ? _theme.MenuBgBrush : ThemeManager.StaticMenuBgBrush;
                Foreground = _theme != null ? _theme.TextBrush : ThemeManager.StaticTextBrush;
                // The unit combo box gets its brushes set directly as well as through the resource
                // keys.
                if (CmbUnit != null)
                {
                    CmbUnit.Background = (System.Windows.Media.Brush)r["PnlInputBg"];
                    CmbUnit.Foreground = (System.Windows.Media.Brush)r["PnlText"];
                    CmbUnit.BorderBrush = (System.Windows.Media.Brush)r["PnlBorder"];
                }
            }
            catch { }
        }

        /// <summary>
        /// Lets through only input that is exactly one digit or dot; a multi-character composition
        /// is rejected whole. Pasted text does not come through here and is cleaned up in
        /// Radius_TextChanged.
        /// </summary>
        private void Radius_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Regex.IsMatch(e.Text ?? "", "^[0-9.]$");
        }

        /// <summary>
        /// Normalizes the radius to digits with at most one dot. For example, "0a12.3.4" is
        /// stripped to "012.3.4", keeps only its first dot to give "012.34", and loses the leading
        /// zero to give "12.34". ".5" becomes "0.5".
        /// </summary>
        private void Radius_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_normalizing) return;
            var text = TxtRadius.Text ?? "";
            var clean = Regex.Replace(text, @"[^0-9.]", "");
            int firstDot = clean.IndexOf('.');
            if (firstDot >= 0)
                clean = clean.Substring(0, firstDot + 1) + clean.Substring(firstDot + 1).Replace(".", "");
            if (clean.StartsWith(".")) clean = "0" + clean;
            // Leading zeros are trimmed only when the zero is not followed by a dot, so "0.5"
            // stays and "007" becomes "7".
            if (clean.Length > 1 && clean[0] == '0' && clean[1] != '.') clean = clean.TrimStart('0');
            if (clean != text)
            {
                _normalizing = true;
                // Moves the caret by the change in length and clamps it to the new text. For
                // example, "12.3.4" with the caret at 6 becomes "12.34" with the caret at 5.
                var caret = Math.Max(0, Math.Min(clean.Length, TxtRadius.CaretIndex + clean.Length - text.Length));
                // Setting Text raises TextChanged again; _normalizing makes that nested call
                // return at once.
                TxtRadius.Text = clean;
                TxtRadius.CaretIndex = caret;
                _normalizing = false;
            }
            // Any radius edit makes a pending preview stale, so it is undone before the summary is
            // refreshed.
            ClearPreviewIfEditing();
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Fillet is the default whenever neither the scallop nor the chamfer radio is checked.
        /// </summary>
        private CornerMode CurrentMode()
        {
            if (RbScallop.IsChecked == true) return CornerMode.Scallop;
            if (RbChamfer.IsChecked == true) return CornerMode.Chamfer;
            return CornerMode.Fillet;
        }

        private void CornerMode_Changed(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            CancelPreview("预览已取消，点「预览效果」重新查看");
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Undoes a preview that is applied or still timing out, and always shows the same cancel
        /// message; it returns early on the feature-module path, where there is no timer.
        /// </summary>
        private void ClearPreviewIfEditing()
        {
            if (_previewRestoreTimer == null) return;
            if (_previewApplied || _previewRestoreTimer.IsEnabled)
            {
                _previewRestoreTimer.Stop();
                ClearPreview();
                SetStatus("预览已取消，点「预览效果」重新查看");
            }
        }

        /// <summary>
        /// Same as ClearPreviewIfEditing, but the status text is supplied by the caller and is
        /// skipped when it is null or empty.
        /// </summary>
        private void CancelPreview(string status)
        {
            if (_previewRestoreTimer == null) return;
            if (_previewApplied || _previewRestoreTimer.IsEnabled)
            {
                _previewRestoreTimer.Stop();
                ClearPreview();
                if (!string.IsNullOrEmpty(status)) SetStatus(status);
            }
        }

        /// <summary>
        /// COM selection ranges are 1-based, hence the loop from 1 to Count. An exception leaves
        /// the counts gathered so far, and the node part of the message is shown only when nodes
        /// are selected.
        /// </summary>
        private void UpdateSelectionInfo()
        {
            int count = 0, nodes = 0;
            try
            {
                var range = _app?.ActiveSelectionRange;
                if (range != null)
                {
                    for (int i = 1; i <= range.Count; i++)
                    {
                        var item = range[i];
                        if (item == null) continue;
                        count++;
                        nodes += SelectedNodeCount(item);
                    }
                }
            }
            catch { }
            TxtSelection.Text = count == 0
                ? "当前选择：无（请先在 CDR 中选中对象或节点）"
                : "当前选择：" + count + " 个对象" + (nodes > 0 ? "，" + nodes + " 个节点" : "");
        }

        /// <summary>
        /// Returns 0 for shapes without an editable curve, because accessing Curve throws and the
        /// exception is caught.
        /// </summary>
        private int SelectedNodeCount(Shape shape)
        {
            try
            {
                var nodes = shape.Curve.Selection();
                return nodes != null ? nodes.Count : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Validates the typed radius and converts it from the chosen unit into document units with
        /// the document's ToUnits. The failure messages are thrown as InvalidOperationException so
        /// that callers can show them directly in the status line.
        /// </summary>
        private double ReadRadiusDoc(out cdrUnit unit)
        {
            unit = SelectedUnit();
            var text = (TxtRadius.Text ?? "").Trim();
            // A lone "." is rejected here as well as empty text.
            if (string.IsNullOrEmpty(text) || text == ".") throw new InvalidOperationException("请输入圆角半径");
            double value;
            // The invariant culture makes "." the decimal separator whatever the system locale is.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException("半径格式不正确");
            // Zero and negative radii are both refused before the document is consulted.
            if (value < 0) throw new InvalidOperationException("半径不能为负数");
            if (value <= 0) throw new InvalidOperationException("半径需大于 0");
            var doc = _app == null ? null : _app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("当前没有打开的文档");
            return doc.ToUnits(value, unit);
        }

        /// <summary>
        /// Falls back to millimetres when no item is selected or the Tag is not a cdrUnit.
        /// </summary>
        private cdrUnit SelectedUnit()
        {
            var item = CmbUnit.SelectedItem as ComboBoxItem;
            return item != null && item.Tag is cdrUnit ? (cdrUnit)item.Tag : cdrUnit.cdrMillimeter;
        }

        /// <summary>
        /// Copies the selected shapes into a list before any of them are modified; on error it
        /// returns whatever was collected so far.
        /// </summary>
        private List<Shape> SelectedShapes()
        {
            var list = new List<Shape>();
            try
            {
                var range = _app == null ? null : _app.ActiveSelectionRange;
                if (range != null)
                {
                    for (int i = 1; i <= range.Count; i++)
                    {
                        var item = range[i];
                        if (item != null) list.Add(item);
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Undoes any earlier preview before building a new one, so repeated clicks never stack
        /// previews.
        /// </summary>
        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            _previewRestoreTimer.Stop();
            ClearPreview();
            BuildPreview();
            if (_previewApplied)
                _previewRestoreTimer.Start();
        }

        /// <summary>
        /// Builds a preview and records whether it changed anything. ReadRadiusDoc errors land in
        /// the outer catch and are shown as status text.
        /// </summary>
        private void BuildPreview()
        {
            try
            {
                UpdateSelectionInfo();
                var shapes = SelectedShapes();
                if (shapes.Count == 0) { ClearPreview(); SetStatus("请先选中对象或节点"); return; }
                if (_app == null) { ClearPreview(); SetStatus("未连接到 CorelDRAW"); return; }
                cdrUnit unit;
                var radius = ReadRadiusDoc(out unit);
                // Cleared again after the radius is read, so nothing from an earlier preview
                // remains when the new command group starts.
                ClearPreview();
                var doc = _app.ActiveDocument;
                if (doc == null) { SetStatus("当前没有打开的文档"); return; }
                int changed = 0;
                // Grouping makes the whole preview a single undo step, which is what ClearPreview
                // undoes.
                doc.BeginCommandGroup("快速圆角预览");
                try
                {
                    // Each shape is tried on its own, so one unsupported shape does not stop the
                    // others.
                    foreach (var shape in shapes)
                    {
                        try
                        {
                            if (ApplyCorner(shape, null, radius, true)) changed++;
                        }
                        catch { }
                    }
                }
                finally
                {
                    doc.EndCommandGroup();
                }
                // A preview that changed nothing is not recorded, so no undo will run for it
                // later.
                _previewApplied = changed > 0;
                _previewDoc = _previewApplied ? doc : null;
                if (_previewApplied)
                {
                    var modeText = ModeName(CurrentMode());
                    SetStatus("预览中：" + modeText + "，" + changed + " 个对象；1 秒后自动撤回，点「执行」才最终生效");
                }
                else
                {
                    SetStatus("预览未生成，请确认对象支持" + ModeName(CurrentMode()));
                }
            }
            catch (Exception ex)
            {
                ClearPreview();
                SetStatus(ex.Message);
            }
        }

        private static string ModeName(CornerMode mode)
        {
            switch (mode)
            {
                case CornerMode.Scallop: return "扇形角";
                case CornerMode.Chamfer: return "倒棱角";
                default: return "圆角";
            }
        }

        /// <summary>
        /// Applies the corners for good. Stopping the timer and undoing the preview first means the
        /// real operation starts from the untouched geometry, and a later timer tick cannot undo
        /// it.
        /// </summary>
        private void Run_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateSelectionInfo();
                if (_app == null) { SetStatus("未连接到 CorelDRAW"); return; }
                var mode = CurrentMode();
                _previewRestoreTimer.Stop();
                ClearPreview();
                var shapes = SelectedShapes();
                if (shapes.Count == 0) { SetStatus("请先选中对象或节点"); return; }
                cdrUnit unit;
                var radius = ReadRadiusDoc(out unit);
                var doc = _app.ActiveDocument;
                if (doc == null) throw new InvalidOperationException("当前没有打开的文档");
                int changed = 0, failed = 0;
                // The command group is named after the mode and makes the whole run one undo step
                // in CorelDRAW.
                doc.BeginCommandGroup("快速" + ModeName(mode));
                try
                {
                    foreach (var shape in shapes)
                    {
                        try
                        {
                            if (ApplyCorner(shape, null, radius, false)) changed++;
                            else failed++;
                        }
                        catch { failed++; }
                    }
                }
                finally
                {
                    doc.EndCommandGroup();
                }
                // For example, with three shapes where one throws, the status reads that two
                // objects were processed and one is unsupported or failed.
                SetStatus(failed == 0
                    ? "已对 " + changed + " 个对象执行" + ModeName(mode)
                    : "已对 " + changed + " 个对象执行" + ModeName(mode) + "，" + failed + " 个对象不支持或失败");
            }
            catch (Exception ex) { SetStatus(ex.Message); }
        }

        /// <summary>
        /// Only a string Content counts as the button name; the Tag goes along as the routing key.
        /// </summary>
        private void QuickBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            var tag = btn.Tag == null ? null : btn.Tag.ToString();
            var name = btn.Content is string ? (string)btn.Content : "";
            RunQuickAction(name, tag);
        }

        /// <summary>
        /// Right-click removes the button from the grid, except for the button tagged "__add__".
        /// </summary>
        private void QuickBtn_RightClick(object sender, MouseButtonEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null || btn.Tag.ToString() == "__add__") return;
            QuickGrid.Children.Remove(btn);
        }

        /// <summary>
        /// Rebuilds the popup list from FunctionCatalog.All on every open, leaving out
        /// quick_fillet, and shows it below the clicked button.
        /// </summary>
        private void AddQuick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AddFuncList.Children.Clear();
                foreach (var f in FunctionCatalog.All)
                {
                    if (f.Tag == "quick_fillet") continue; // 圆角自己就是这个面板
                    var btn = new Button
                    {
                        Style = (System.Windows.Style)Resources["QuickBtn"],
                        Content = f.Name,
                        Tag = f.Tag,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                        Padding = new System.Windows.Thickness(8, 0, 8, 0)
                    };
                    btn.Click += delegate { AddFuncPopup.IsOpen = false; AddQuickButton(f.Name, f.Tag); };
                    AddFuncList.Children.Add(btn);
                }
                AddFuncPopup.PlacementTarget = (Button)sender;
                AddFuncPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                AddFuncPopup.IsOpen = true;
            }
            catch { }
        }

        /// <summary>
        /// Inserts before the last child of QuickGrid, so that child stays at the end; the new
        /// button gets the same click and right-click handlers as the existing ones.
        /// </summary>
        private void AddQuickButton(string name, string tag)
        {
            var btn = new Button
            {
                Style = (System.Windows.Style)Resources["QuickBtn"],
                Content = name,
                Tag = tag
            };
            btn.Click += QuickBtn_Click;
            btn.MouseRightButtonUp += QuickBtn_RightClick;
            QuickGrid.Children.Insert(QuickGrid.Children.Count - 1, btn);
        }

        /// <summary>
        /// Tries the routes in order: quick-ops entries matched by name run directly, then the
        /// catalog's resolved tag runs through the main control, and finally a docker is shown
        /// through ControlGuids. If none of them match, nothing happens.
        /// </summary>
        private void RunQuickAction(string name, string tag)
        {
            try
            {
                // “对象”组合批处理直接执行（不弹容器窗口）
                foreach (var d in FunctionCatalog.SearchExtras)
                {
                    if (FunctionCatalog.IsQuickOpsTag(d.Tag) && d.Name == name)
                    {
                        QuickOpsPanel.ExecuteDirect(name, _app);
                        return;
                    }
                }
                // 走与侧边栏一致的路由（直接执行 / 打开面板 / “添加功能…”）
                string resolved = FunctionCatalog.ResolveTag(tag, name);
                // "__add__" is excluded so this routing never triggers the add-function entry.
                if (!string.IsNullOrEmpty(resolved) && resolved != "__add__" && ControlUI.MainInstance != null)
                {
                    ControlUI.MainInstance.RunFunctionExternal(resolved);
                    return;
                }
                // 回退：按 GUID 映射显示面板
                string guidStr;
                // The tag is tried first and the button caption second.
                if (ControlGuids.TryGetValue(tag, out guidStr) || (!string.IsNullOrEmpty(name) && ControlGuids.TryGetValue(name, out guidStr)))
                {
                    _app.FrameWork.ShowDocker(guidStr);
                    return;
                }
            }
            catch (Exception ex) { SetStatus("快捷功能执行失败：" + ex.Message); }
        }

        /// <summary>
        /// Applies the current mode to the selected nodes when any exist and to the whole shape
        /// otherwise. Both callers pass a null target, so the selected-node range is used directly.
        /// With a target, the node indices are mapped onto that target's curve, and a failed
        /// mapping falls through to the whole-shape call. It returns false on any exception.
        /// </summary>
        private bool ApplyCorner(Shape original, Shape target, double radius, bool preview)
        {
            // Captured before the corner operation and restored in finally, so "no fill" and "no
            // outline" are put back even when the operation fails.
            var basic = CaptureBasicStyle(original);
            try
            {
                var selected = GetSelectedNodes(original);
                var shape = target == null ? original : target;
                var mode = CurrentMode();
                if (selected != null && selected.Count > 0)
                {
                    if (target != null)
                    {
                        var indexes = GetSelectedNodeIndices(original, selected);
                        if (indexes != null && indexes.Length > 0)
                        {
                            try
                            {
                                var value = (object[])indexes;
                                // The index array is passed by ref through dynamic to the target's
                                // Nodes.Range to select the matching nodes.
                                ApplyCornerToNodeRange(((dynamic)shape).Curve.Nodes.Range(ref value), mode, radius);
                                return true;
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        ApplyCornerToNodeRange(selected, mode, radius);
                        return true;
                    }
                }
                ApplyCornerToShape(shape, mode, radius);
                return true;
            }
            catch { return false; }
            finally { RestoreBasicStyle(original, basic); }
        }

        /// <summary>
        /// Each flag is read in its own try, so a shape without a readable fill still records its
        /// outline state; a flag whose read fails stays false and is never restored.
        /// </summary>
        private static BasicStyle CaptureBasicStyle(Shape shape)
        {
            var style = new BasicStyle();
            try { style.NoFill = shape.Fill.Type == cdrFillType.cdrNoFill; } catch { }
            try { style.NoOutline = shape.Outline.Type == cdrOutlineType.cdrNoOutline; } catch { }
            return style;
        }

        /// <summary>
        /// Only puts back the "none" states; fill and outline colours are not saved, so they are
        /// not restored.
        /// </summary>
        private static void RestoreBasicStyle(Shape shape, BasicStyle style)
        {
            if (style == null) return;
            if (style.NoFill)
            {
                try { if (shape.Fill.Type != cdrFillType.cdrNoFill) shape.Fill.ApplyNoFill(); } catch { }
            }
            if (style.NoOutline)
            {
                try { if (shape.Outline.Type != cdrOutlineType.cdrNoOutline) shape.Outline.Type = cdrOutlineType.cdrNoOutline; } catch { }
            }
        }

        /// <summary>
        /// Holds the two "none" flags that CaptureBasicStyle records and RestoreBasicStyle
        /// reapplies.
        /// </summary>
        private sealed class BasicStyle
        {
            public bool NoFill;
            public bool NoOutline;
        }

        /// <summary>
        /// The values match the three radio buttons read by CurrentMode.
        /// </summary>
        private enum CornerMode
        {
            Fillet = 0,
            Scallop = 1,
            Chamfer = 2,
        }

        /// <summary>
        /// Takes an object and calls it through dynamic so it accepts both a NodeRange and the
        /// result of the dynamic Range call. A chamfer uses the radius as both of its distances.
        /// </summary>
        private static void ApplyCornerToNodeRange(object nodes, CornerMode mode, double radius)
        {
            switch (mode)
            {
                case CornerMode.Scallop:
                    ((dynamic)nodes).Scallop(radius, true);
                    break;
                case CornerMode.Chamfer:
                    ((dynamic)nodes).Chamfer(radius, radius, true);
                    break;
                default:
                    ((dynamic)nodes).Fillet(radius, true);
                    break;
            }
        }

        /// <summary>
        /// The whole-shape equivalent of ApplyCornerToNodeRange, with the same arguments for each
        /// mode.
        /// </summary>
        private static void ApplyCornerToShape(Shape shape, CornerMode mode, double radius)
        {
            switch (mode)
            {
                case CornerMode.Scallop:
                    shape.Scallop(radius, true);
                    break;
                case CornerMode.Chamfer:
                    shape.Chamfer(radius, radius, true);
                    break;
                default:
                    shape.Fillet(radius, true);
                    break;
            }
        }

        /// <summary>
        /// Returns null both when no nodes are selected and when the shape has no curve, so callers
        /// need only one check.
        /// </summary>
        private Corel.Interop.VGCore.NodeRange GetSelectedNodes(Shape shape)
        {
            try
            {
                var nodes = shape.Curve.Selection();
                if (nodes != null && nodes.Count > 0) return nodes;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads each selected node's AbsoluteIndex from the 1-based range into a boxed object
        /// array, as Range expects; any failure returns null.
        /// </summary>
        private object[] GetSelectedNodeIndices(Shape shape, Corel.Interop.VGCore.NodeRange selected)
        {
            try
            {
                int total = selected.Count;
                var indexes = new List<object>(total);
                for (int i = 1; i <= total; i++)
                {
                    object node = selected[i];
                    indexes.Add((int)((dynamic)node).AbsoluteIndex);
                }
                return indexes.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// Undoes through the stored document only when a preview is recorded. The flags are reset
        /// even if the undo throws, so a failed undo is never retried.
        /// </summary>
        private void ClearPreview()
        {
            _previewRestoreTimer?.Stop();
            if (_previewApplied && _previewDoc != null)
            {
                try { ((dynamic)_previewDoc).Undo(0); } catch { }
            }
            _previewApplied = false;
            _previewDoc = null;
        }

        /// <summary>
        /// Null text is shown as an empty status line.
        /// </summary>
        private void SetStatus(string text)
        {
            TxtStatus.Text = text ?? "";
        }
    }
}
