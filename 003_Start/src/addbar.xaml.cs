/*
 * A WPF user control shows a second row of shortcut buttons, and each button runs a function
 * through the shared ControlUI instance. The ordered list of function tags is stored through
 * PanelSettingsStore. _items stays index-aligned with BarRow.Children from BarStart onward, so
 * every add, delete or drag reorder edits both and then saves. Theme changes arrive through a
 * static event, a repair broadcast and a 500 ms poll, and each one reapplies the brushes and
 * rebuilds the buttons. An 800 ms timer tracks floating versus docked hosting and main-window
 * width changes, and resizes the bar through MinWidth and ControlUI.SetAddBarWidth.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
namespace Start {
    // 第二快捷栏（CDR 快捷条）
    public partial class AddBar : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        /// <summary>
        /// Panel name under which PanelSettingsStore keeps this bar's settings; OrderKey is the
        /// only key written, and its value is the comma-separated tag list.
        /// </summary>
        const string StorePanel = "第二快捷栏";
        const string OrderKey = "order";
        /// <summary>
        /// Static, so every AddBar instance shares the last theme the poll saw; it starts from the
        /// theme current when the type is first initialized.
        /// </summary>
        static AppTheme _lastTheme = ThemeManager.CurrentTheme;
        System.Windows.Threading.DispatcherTimer _themeTimer;
        System.Windows.Threading.DispatcherTimer _floatTimer;
        /// <summary>
        /// Last committed floating state; IsFloatingNow falls back to it when no window handle
        /// exists yet, and the 800 ms tick compares fresh readings against it.
        /// </summary>
        bool _lastFloating;
        /// <summary>
        /// _floatProbe is the candidate state being confirmed and _floatProbeCount is how many
        /// ticks have reported it; a switch is committed once the count reaches 2.
        /// </summary>
        bool _floatProbe; int _floatProbeCount;
        /// <summary>
        /// Main-window width at the last observation, used to spot a change in the docked width
        /// check.
        /// </summary>
        int _lastMainWidth;
        int _pendingMainWidth;        // 最近观察到的主窗口宽（停稳后才真正应用）
        int _widthFixAttempts;        // SetWidth 失败时的独立刷新次数
        /// <summary>
        /// Win32 imports used to find the top-level window hosting this control, to measure windows
        /// and to request a repaint.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")] static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);
        struct RECT { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Shortcut entries in display order; entry i is shown by BarRow.Children[BarStart + i].
        /// </summary>
        readonly List<ControlUI.QuickBarItem> _items = new List<ControlUI.QuickBarItem>();

        /// <summary>
        /// ApplyTheme runs before LoadItems so that the buttons built by RebuildBar resolve the
        /// themed ToolText brush. Every static subscription is paired with an Unloaded handler that
        /// removes it, because a static event would otherwise keep this control alive.
        /// </summary>
        public AddBar() {
            InitializeComponent();
            // 主题变色：用 ThemeManager 的静态刷子覆盖资源
            ApplyTheme();
            // ★★ 除事件广播外，再用轮询检测主题变化（双重保险）
            ThemeManager.GlobalThemeChanged += OnGlobalThemeChanged;
            ControlUI.RequestRepair += OnRepairRequest;
            ControlUI.QuickBarChanged += OnQuickBarChanged;
            // The poll acts only when ThemeNow differs from the shared _lastTheme, and it updates
            // _lastTheme first so the same change is handled once by the poll.
            _themeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _themeTimer.Tick += (s, e) => {
                try {
                    var now = ThemeNow;
                    if (now != _lastTheme) {
                        _lastTheme = now;
                        Log("自轮询主题变化 theme=" + now + " → ApplyTheme+RebuildBar");
                        ApplyTheme();
                        RebuildBar();
                        ForceRedraw();
                    }
                } catch (Exception ex) { Log("自轮询异常: " + ex.Message.Split('\n')[0]); }
            };
            _themeTimer.Start();
            // Each Unloaded handler stops one timer or removes one subscription inside its own
            // try, so a failure in one does not skip the others.
            this.Unloaded += (s, e) => { try { if (_themeTimer != null) { _themeTimer.Stop(); _themeTimer = null; } } catch { } };
            this.Unloaded += (s, e) => { try { if (_floatTimer != null) { _floatTimer.Stop(); _floatTimer = null; } } catch { } };
            this.Unloaded += (s, e) => { try { ThemeManager.GlobalThemeChanged -= OnGlobalThemeChanged; } catch { } };
            this.Unloaded += (s, e) => { try { ControlUI.RequestRepair -= OnRepairRequest; } catch { } };
            this.Unloaded += (s, e) => { try { ControlUI.QuickBarChanged -= OnQuickBarChanged; } catch { } };   // 快捷条改动通知
            Log("构造完成 当前 theme=" + ThemeNow + " dark=" + ThemeManager.IsDarkNow);
            try { LoadItems(); } catch (Exception ex) { Log("LoadItems 异常: " + ex.Message.Split('\n')[0]); }
            // 按悬浮/停靠设置初始 MinWidth
            try {
                int mw = ControlUI.CdrMainWidth();
                _lastMainWidth = mw;
                bool fl = IsFloatingNow();
                // Floating uses the content width but at least 300; docked caps the content width
                // at the main width minus 90. Example: with 5 buttons ContentWidth is 261, so
                // floating gives 300, and docked with a 1600-pixel main window gives min(261,
                // 1510) = 261.
                MinWidth = fl ? Math.Max(ContentWidth(), 300) : Math.Min(ContentWidth(), mw - 90);
                Log("构造 MinWidth=" + MinWidth.ToString() + " 悬浮=" + fl + "（主窗口宽=" + mw + "）按钮数=" + _items.Count);
                LogRect("构造");
            } catch (Exception ex) { Log("MinWidth 异常: " + ex.Message.Split('\n')[0]); }
            // 悬浮/停靠状态监视：★每 0.8 秒探测一次，连续两次一致才切换，并刷新快捷条宽度
            _floatTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            _floatTimer.Tick += (s, e) => {
                try {
                    bool fl = IsFloatingNow();
                    if (fl != _lastFloating) {
                        // A reading that differs from the committed state must be reported on two
                        // ticks. The first different value arms _floatProbe with count 1 and
                        // returns; a later tick with the same value raises the count to 2 and
                        // commits. The count is not cleared when a reading matches _lastFloating
                        // again.
                        if (fl != _floatProbe) { _floatProbe = fl; _floatProbeCount = 1; return; }
                        _floatProbeCount++;
                        if (_floatProbeCount < 2) return;
                        _floatProbeCount = 0;
                        _lastFloating = fl;
                        // On a committed switch MinWidth is recomputed; docking also refreshes
                        // _lastMainWidth so the width check below does not treat the current width
                        // as a new change.
                        if (fl) {
                            // 悬浮：按内容宽，至少 300
                            MinWidth = Math.Max(ContentWidth(), 300);
                            Log("AddBar 切换悬浮：MinWidth=" + MinWidth.ToString("0") + " 按钮数=" + _items.Count);
                        } else if (!fl) {
                            int mw2 = ControlUI.CdrMainWidth();
                            _lastMainWidth = mw2;
                            MinWidth = Math.Min(ContentWidth(), mw2 - 90);
                            Log("AddBar 切换停靠：MinWidth=" + MinWidth.ToString("0") + "（主窗口宽=" + mw2 + "）");
                        }
                        LogRect("状态切换");
                    } else if (!fl) {
                        // 停靠状态：主窗口宽变化后先记下，下一次探测宽度不变（停稳）时再应用。
                        int mw2 = ControlUI.CdrMainWidth();
                        // Widths of 100 or less are ignored. Example: the main window shrinks from
                        // 1600 to 1400, and the first tick reading 1400 stores it as pending. If
                        // the next tick still reads 1400, ApplyMainWidth(1400) runs; if it reads
                        // 1300, then 1300 becomes pending and the wait restarts.
                        if (mw2 != _lastMainWidth && mw2 > 100) {
                            _lastMainWidth = mw2;
                            _pendingMainWidth = mw2;
                            // Resetting the counter allows one more host reload in ApplyMainWidth
                            // for each newly observed width.
                            _widthFixAttempts = 0;
                            Log("AddBar 主窗口宽变化 → " + mw2 + "（等待停稳后重设工具栏宽）");
                        } else if (_pendingMainWidth > 0 && mw2 == _pendingMainWidth) {
                            _pendingMainWidth = 0;
                            ApplyMainWidth(mw2);
                        }
                    }
                } catch { }
            };
            _floatTimer.Start();
        }
        // ★ 根窗口就是 CDR 主窗口、或根窗口宽不小于主窗口的一半 → 停靠；否则 → 悬浮
        bool IsFloatingNow() {
            // Returns docked (false) when the main handle is unknown, when the root is the main
            // window, or when either rectangle cannot be read. Returns the last committed state
            // when there is no handle yet or on an exception. Example: with a 1600-wide main
            // window, a 700-wide root is under 800, so floating; a 900-wide root counts as docked.
            try {
                var src = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                if (src == null || src.Handle == IntPtr.Zero) return _lastFloating;
                var ancestor = GetAncestor(src.Handle, 2); // GA_ROOT
                var main = ControlUI.CdrMainHandle();
                if (main == IntPtr.Zero || ancestor == main) return false;
                // 根窗口不是主窗口：再按根窗口与主窗口的宽度比较
                RECT ar, mr;
                if (!GetWindowRect(ancestor, out ar) || !GetWindowRect(main, out mr)) return false;
                int aw = ar.Right - ar.Left, mw = mr.Right - mr.Left;
                if (mw > 0 && aw >= mw / 2) return false; // 根窗口宽不小于主窗口一半 → 停靠
                return true; // 根窗口明显小于主窗口 → 悬浮
            } catch { return _lastFloating; }
        }
        /// <summary>
        /// Logs the hosting window's size together with MinWidth and ContentWidth; it does nothing
        /// before a window handle exists.
        /// </summary>
        void LogRect(string tag) {
            try {
                var src = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                if (src == null || src.Handle == IntPtr.Zero) return;
                RECT r;
                if (GetWindowRect(src.Handle, out r))
                    Log(tag + " 窗口Rect=" + (r.Right - r.Left) + "x" + (r.Bottom - r.Top) + " MinWidth=" + MinWidth.ToString("0") + " Content=" + ContentWidth().ToString("0"));
            } catch { }
        }
        /// <summary>
        /// Allows 33 pixels per shortcut plus two more slots for the fixed buttons and 30 extra,
        /// with a floor of 120. Example: 0 items give 96, raised to 120; 5 items give 7 × 33 + 30 =
        /// 261.
        /// </summary>
        double ContentWidth() { return Math.Max(120, (_items.Count + 2) * 33 + 30); }

        // 通知宿主刷新快捷条
        void RefreshHost() { try { if (ControlUI.MainInstance != null) ControlUI.MainInstance.RefreshAddBar(); } catch { } }

        static AppTheme ThemeNow {
            get { try { return ThemeManager.CurrentTheme; } catch { } return ThemeManager.CurrentTheme; }
        }
        /// <summary>
        /// Replaces entries in this control's own resource dictionary. Brushes already fetched with
        /// FindResource keep the old object, as CreateBarButton does for ToolText, which is why
        /// every caller also runs RebuildBar.
        /// </summary>
        void ApplyTheme() {
            try {
                // 覆盖资源字典里的刷子：快捷条按当前主题显示
                var r = Resources;
                r["ToolBg"] = ThemeManager.StaticToolBgBrush;
                r["MenuBg"] = ThemeManager.StaticMenuBgBrush;
                r["MenuBorder"] = ThemeManager.StaticMenuBorderBrush;
                r["MenuText"] = ThemeManager.StaticTextBrush;
                r["MenuHover"] = ThemeManager.StaticHoverBrush;
                r["ToolText"] = ThemeManager.StaticTextBrush;
                r["ToolHover"] = ThemeManager.StaticHoverBrush;
                r["ToolChecked"] = ThemeManager.StaticCheckedBrush;
                Background = ThemeManager.StaticToolBgBrush;
            } catch (Exception ex) { Log("ApplyTheme 异常: " + ex.Message.Split('\n')[0]); }
        }
        // 深浅色切换广播（ThemeManager.GlobalThemeChanged）：ApplyTheme + ★整张重建
        void OnGlobalThemeChanged() { try { Log("收到 GlobalThemeChanged 主题=" + ThemeManager.CurrentTheme); ApplyTheme(); RebuildBar(); ForceRedraw(); } catch (Exception ex) { Log("OnGlobalThemeChanged 异常: " + ex.Message.Split('\n')[0]); } }

        // 外部修复广播：重刷主题 + 重建 + 重绘
        // 快捷栏按钮增删/编辑时：重建 + 强制刷新
        void OnQuickBarChanged() { try { RebuildBar(); ForceRedraw(); } catch (Exception ex) { Log("OnQuickBarChanged 异常: " + ex.Message.Split('\n')[0]); } }
        /// <summary>
        /// Runs the same sequence as the theme broadcast; the quick-bar change handler above skips
        /// ApplyTheme because only the button set changed.
        /// </summary>
        void OnRepairRequest() { try { Log("收到修复广播 → ApplyTheme+RebuildBar+ForceRedraw"); ApplyTheme(); RebuildBar(); ForceRedraw(); } catch (Exception ex) { Log("OnRepairRequest 异常: " + ex.Message.Split('\n')[0]); } }

        /// <summary>
        /// Appends a timestamped line to a probe log in a plugin folder under the roaming
        /// application data folder. Any failure, including a missing folder, is swallowed so that
        /// logging never throws into callers.
        /// </summary>
        static void Log(string m) { try { System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CDRPlugin", "cuiprobe.log"), "AddBar " + m + " " + DateTime.Now.ToString("HH:mm:ss.fff") + "\r\n"); } catch { } }

        // ===== 按钮集合加载/保存 =====
        void LoadItems() {
            // Rebuilds _items from the stored tag list: empty entries are skipped, and tags that
            // FindFunctionByTag cannot resolve are dropped, so the next SaveItems no longer writes
            // them. Missing settings leave the bar empty.
            _items.Clear();
            var cfg = PanelSettingsStore.Load(StorePanel);
            if (cfg != null && cfg.ContainsKey(OrderKey)) {
                foreach (var tag in cfg[OrderKey].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var fn = ControlUI.FindFunctionByTag(tag);
                    if (fn != null) _items.Add(ControlUI.MakeItemFromFn(fn));
                }
            }
            RebuildBar();
        }
        void SaveItems() {
            // Saves a dictionary holding only the order key with the current tags joined by
            // commas; failures are ignored.
            try { PanelSettingsStore.Save(StorePanel, new Dictionary<string, string> { { OrderKey, string.Join(",", _items.Select(i => i.Tag)) } }); } catch { }
        }

        // ===== 刷新按钮 =====
        void LoadRefreshIcon() {
            try {
                string dir = ThemeManager.StaticIconFolder;
                var img = IconLoader.Load("快捷条刷新", dir);
                // The existing image stays when the icon cannot be loaded.
                if (img != null) RefreshIcon.Source = img;
            } catch { }
        }
        void BtnRefresh_Click(object sender, RoutedEventArgs e) {
            Log("快捷条刷新点击 → 独立重挂载刷新");
            // A left click recomputes MinWidth and then has the host remount the bar.
            FitAddBarWidth(true);
        }

        void BtnRefresh_RightClick(object sender, MouseButtonEventArgs e) {
            // The event is marked handled, and the host's CleanCdr is called. Without a host
            // instance it falls back to the same resize and remount as a left click.
            e.Handled = true;
            Log("清理 CDR 右键");
            if (ControlUI.MainInstance != null) ControlUI.MainInstance.CleanCdr(true);
            else FitAddBarWidth(true);
        }

        // ===== 条上按钮 =====
        void RebuildBar() {
            // Old shortcut buttons are collected first and removed afterwards, since removing
            // while indexing forward would shift later children; the children before BarStart are
            // kept.
            var olds = new List<UIElement>();
            for (int i = BarStart; i < BarRow.Children.Count; i++) olds.Add(BarRow.Children[i]);
            foreach (var o in olds) BarRow.Children.Remove(o);
            LoadRefreshIcon();
            foreach (var it in _items) {
                // An entry without an Action gets one that looks up ControlUI.MainInstance at
                // click time, so it does nothing if no host exists when clicked.
                if (it.Action == null) { var local = it; it.Action = delegate { ControlUI c = ControlUI.MainInstance; if (c != null) c.RunFunctionExternal(local.Tag); }; }
                BarRow.Children.Add(CreateBarButton(it));
            }
            // The content changed, so measure and arrange are requested again before the new
            // rectangle is logged.
            InvalidateMeasure(); InvalidateArrange();
            LogRect("增删后");
        }

        Button CreateBarButton(ControlUI.QuickBarItem item) {
            // A width of 32 plus a 1-pixel margin on each side makes each button occupy 34 pixels,
            // matching BarBtnWidthFallback before layout. The item is kept in Tag so the drag code
            // can recover it.
            var b = new Button { Style = (Style)FindResource("ToolButtonStyle"), Width = 32, MinWidth = 32, Height = 28, Margin = new Thickness(1, 0, 1, 0), ToolTip = item.Title, Tag = item };
            var g = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var img = new Image { Width = 22, Height = 22, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
            // ToolText is looked up once here, so the text colour follows a theme change only
            // after a rebuild.
            var txt = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Foreground = (Brush)FindResource("ToolText") };
            var dir = ThemeManager.StaticIconFolder;
            var bmp = IconLoader.Load(item.IconName, dir);
            // Shows the icon when IconLoader finds one, otherwise the item's fallback text.
            if (bmp != null) { img.Source = bmp; g.Children.Add(img); } else { txt.Text = item.Fallback; g.Children.Add(txt); }
            b.Content = g;
            b.Click += delegate { if (item.Action != null) item.Action(); };
            b.MouseRightButtonUp += delegate { DeleteItem(item); };   // 右键删除
            // === 拖动排序（长按抓起 → 跟手 + 空位预览 + 相邻按钮滑开） ===
            b.PreviewMouseLeftButtonDown += BarBtn_PreviewMouseLeftButtonDown;
            b.PreviewMouseMove += BarBtn_PreviewMouseMove;
            b.PreviewMouseLeftButtonUp += BarBtn_PreviewMouseLeftButtonUp;
            return b;
        }
        void DeleteItem(ControlUI.QuickBarItem item) {
            try {
                // After confirmation the entry is removed, saved and the row rebuilt; the resize
                // passes false so the host does not remount.
                if (MessageBox.Show("删除第二工具条快捷按钮「" + item.Title + "」？", "Start", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                    _items.Remove(item);
                    SaveItems();
                    RebuildBar();
                    ForceRedraw();
                    FitAddBarWidth(false);   // 删除后只调整容量，不重挂载
                }
            } catch { }
        }

        // ===== 第二快捷栏拖动排序（长按抓起那颗 → 水平跟手，其余相邻按钮同步避让） =====
        const double QuickLongPressMs = 1000;   // 长按阈值：1 秒
        const int BarStart = 2;       // 0、1 = 固定按钮, 2+ = 条上快捷按钮
        /// <summary>
        /// _dragging is set only by BeginDrag and cleared only by EndDrag; _pressPoint is in this
        /// control's coordinates and serves only the long-press movement threshold.
        /// </summary>
        bool _dragging; Button _dragBtn; Point _pressPoint;
        System.Windows.Threading.DispatcherTimer _longPressTimer;
		int _dragTargetSlot;            // 本次拖动中按钮所在的槽（对应 _items 的下标）
        double _dragGrabOffset;         // 按下时鼠标 X 相对按钮左边的偏移 → 跟手定位用
        TranslateTransform _dragXform;  // 跟手用平移量

        // 按下 → 开始长按计时
        void BarBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // A press during a drag is ignored. Otherwise a new one-second timer is created, and
            // when it fires it stops itself and starts the drag on the pressed button.
            if (_dragging) return;
            var btn = (Button)sender;
            _pressPoint = e.GetPosition(this);
            _longPressTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(QuickLongPressMs) };
            _longPressTimer.Tick += delegate { _longPressTimer.Stop(); _longPressTimer = null; BeginDrag(btn); };
            _longPressTimer.Start();
        }
        // 移动：拖动中跟手
        void BarBtn_PreviewMouseMove(object sender, MouseEventArgs e) {
            // Once dragging, moves are forwarded in BarRow coordinates. Before that, moving more
            // than 20 pixels on either axis cancels the pending long press.
            if (_dragging) { UpdateDrag(e.GetPosition(BarRow)); return; }
            // 长按期间移动超过 20 像素取消计时
            if (_longPressTimer != null && _longPressTimer.IsEnabled) {
                Point p = e.GetPosition(this);
                if (Math.Abs(p.X - _pressPoint.X) > 20 || Math.Abs(p.Y - _pressPoint.Y) > 20) { _longPressTimer.Stop(); _longPressTimer = null; }
            }
        }
        // 松开
        void BarBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Releasing always cancels a pending long press. During a drag the release is marked
            // handled, so it is not taken as a click that would run the item's action.
            if (_longPressTimer != null) { _longPressTimer.Stop(); _longPressTimer = null; }
            if (_dragging) { e.Handled = true; EndDrag(); }
        }
        // 长按触发：把那颗按钮抓起 → 跟手浮起来
        void BeginDrag(Button btn) {
            _dragBtn = btn; _dragging = true;
            // The slot index in _items is the child index minus BarStart.
            _dragTargetSlot = BarRow.Children.IndexOf(btn) - BarStart;   // 对应 _items 下标
            // 按下瞬间：鼠标相对按钮左边的偏移 = 跟手的基准差值
            Point mouse = Mouse.GetPosition(BarRow);
            // _dragGrabOffset keeps the pointer on the same spot of the button while the button
            // follows the mouse.
            double layoutX = btn.TranslatePoint(new Point(0, 0), BarRow).X;
            _dragGrabOffset = mouse.X - layoutX;
            _dragXform = new TranslateTransform();
            btn.RenderTransform = _dragXform;
            // Capture keeps move and release events coming to the button after the pointer leaves
            // it; the root-level handlers added next are removed again in EndDrag.
            btn.CaptureMouse();
            Panel.SetZIndex(btn, 20);     // 压在其他按钮上
            PreviewMouseMove += DragRoot_PreviewMouseMove;
            PreviewMouseLeftButtonUp += DragRoot_PreviewMouseLeftButtonUp;
        }
        void DragRoot_PreviewMouseMove(object sender, MouseEventArgs e) { if (_dragging && _dragBtn != null) UpdateDrag(e.GetPosition(BarRow)); }
        void DragRoot_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) { if (_dragging) { e.Handled = true; EndDrag(); } }

        // 拖动中：按钮跟手 + 空位预览 + 越过槽中心时交换
        void UpdateDrag(Point posInRow) {
            if (_dragBtn == null) return;
            double w = GetBtnWidth(_dragBtn);
            // 跟手：平移量 = 当前鼠标 X  -  布局原点  -  按下时的偏移（夹在行宽内）
            double layoutX = LayoutXOf(_dragBtn);
            // The translation is the pointer X minus the button's untransformed layout origin
            // minus the grab offset, clamped between 0 and the row width minus the button width.
            // Example: pointer 150, origin 100 and offset 10 give 40.
            double dx = posInRow.X - layoutX - _dragGrabOffset;
            double maxDx = Math.Max(0, BarRow.ActualWidth - w);
            _dragXform.X = Math.Max(0, Math.Min(maxDx, dx));
            // 预览插入点：按鼠标当前位置判断目标槽（不受平移量影响）
            int target = TargetSlotAt(posInRow.X);
            if (target >= 0 && target < _items.Count && target != _dragTargetSlot) {
                double grabCenter = LayoutXOf(_dragBtn) + GetBtnWidth(_dragBtn) / 2;
                // A swap needs the target slot's centre to lie more than half a button width from
                // the dragged button's layout centre; the new slot is then remembered so the same
                // target does not fire again.
                if (Math.Abs(TargetSlotCenter(target) - grabCenter) > w / 2) {   // 必须够到邻居槽中心才交换
                    MoveDragButtonTo(target);
                    _dragTargetSlot = target;
                }
            }
        }
        // _items 下标 slot 的槽中心 X（对应按钮 BarStart+slot；与 LayoutXOf 同从 BarRow 起点量）
        double TargetSlotCenter(int slot) {
            // Starts at the layout X of the first shortcut, adds the widths of the earlier slots,
            // then half this slot's width. Example: if the first shortcut starts at 68 and buttons
            // are 34 wide, the centre of slot 2 is 68 + 68 + 17 = 153.
            double center = LayoutXOf(BarRow.Children[BarStart] as FrameworkElement);
            for (int i = 0; i < slot; i++) center += GetBtnWidth(BarRow.Children[BarStart + i] as FrameworkElement);
            var el = BarRow.Children[BarStart + slot] as FrameworkElement;
            return center + (el != null ? GetBtnWidth(el) : BarBtnWidthFallback) / 2;
        }
        // 元素在 BarRow 内的布局 X（它之前所有元素的宽之和）
        double LayoutXOf(FrameworkElement el) {
            // Sums GetBtnWidth of every child before el, treating the row as packed left to right
            // with only margins between them; an element not in the row gets the total width.
            double x = 0;
            for (int i = 0; i < BarRow.Children.Count; i++) {
                var c = BarRow.Children[i] as FrameworkElement; if (c == null) continue;
                if (c == el) return x;
                x += GetBtnWidth(c);
            }
            return x;
        }

        // 鼠标位置 → 条上快捷按钮槽下标（0..N-1）；超出右边夹到最右
        int TargetSlotAt(double xInRow) {
            int n = _items.Count;
            if (n == 0) return 0;
            // Measures from the first shortcut and returns the first slot whose midpoint lies
            // right of the pointer. Example with 34-pixel slots: x0 = 10 is below 17, so slot 0;
            // x0 = 40 is below 51, so slot 1. Past the last midpoint gives n - 1, and an empty bar
            // gives 0.
            double x0 = xInRow - LayoutXOf(BarRow.Children[BarStart] as FrameworkElement);   // 扣掉前面两个固定按钮的宽
            double center = 0;
            for (int i = 0; i < n; i++) {
                var c = BarRow.Children[BarStart + i] as FrameworkElement;
                double w = c != null ? GetBtnWidth(c) : BarBtnWidthFallback;
                if (x0 < center + w / 2) return i;
                center += w;
            }
            return n - 1;
        }
        // 取按钮宽（含左右边距；未布局出来的取固定 34）
        double GetBtnWidth(FrameworkElement el) { return (el != null && el.ActualWidth > 0) ? el.ActualWidth + el.Margin.Left + el.Margin.Right : BarBtnWidthFallback; }

        // 移动拖动中的按钮到 target 槽：范围内的邻居用动画向左/右滑开
        void MoveDragButtonTo(int target) {
            // A button no longer in the row, or one already in the target slot, leaves everything
            // unchanged.
            int p = BarRow.Children.IndexOf(_dragBtn);
            if (p < 0) return;
            int barSlot = p - BarStart;     // 在 _items 中的下标
            if (barSlot == target) return;
            // Only slots between the old and new positions shift, so only their origins are
            // recorded.
            int lo = Math.Min(barSlot, target), hi = Math.Max(barSlot, target);
            // 记录每个邻居变动前的布局原点，变动后算差值做补偿动画
            var before = new Dictionary<FrameworkElement, double>();
            for (int i = lo; i <= hi; i++) {
                var c = BarRow.Children[BarStart + i] as FrameworkElement;
                if (c != null && c != _dragBtn) before[c] = LayoutXOf(c);
            }
            double dragOldX = LayoutXOf(_dragBtn);   // 被拖动按钮变动前的布局原点（不含平移）
            // 让 _items 和 Children 同步
            var dragItem = (ControlUI.QuickBarItem)_dragBtn.Tag;
            // _items and BarRow.Children are moved the same way, keeping entry i paired with child
            // BarStart + i.
            _items.RemoveAt(barSlot);
            _items.Insert(target, dragItem);
            BarRow.Children.RemoveAt(p);
            BarRow.Children.Insert(BarStart + target, _dragBtn);   // 插在第 target 个条上按钮处
            // 核心：被拖动按钮重排到新位置后原点变了 → 把这个跳变补偿到平移上，才不会一下子弹过去
            double newDragX = LayoutXOf(_dragBtn);
            // Example: moving from slot 0 to slot 2 with 34-pixel buttons raises the layout origin
            // by 68, so the translation drops by 68 and the button stays under the pointer.
            _dragXform.X -= (newDragX - dragOldX);
            // 邻居从旧位置 → 0 滑开对应位移（TranslateTransform 做补偿）
            foreach (var kv in before) {
                // Each neighbour starts at its old origin minus its new one and animates to 0 in
                // 150 ms. In the example above, slots 1 and 2 move left by 34, start at +34 and
                // glide back. Offsets under half a pixel are skipped, and any running animation is
                // cleared first so the new start value holds.
                double d = kv.Value - LayoutXOf(kv.Key);
                if (Math.Abs(d) < 0.5) continue;
                var xf = kv.Key.RenderTransform as TranslateTransform;
                if (xf == null) { xf = new TranslateTransform(); kv.Key.RenderTransform = xf; }
                xf.BeginAnimation(TranslateTransform.XProperty, null);
                xf.X = d;
                var anim = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
                xf.BeginAnimation(TranslateTransform.XProperty, anim);
            }
        }

        // 松开：收起拖动按钮的跟手层，条上快捷按钮归位到最终顺序
        void EndDrag() {
            // Undoes BeginDrag: releases capture, lowers the button, drops its translation and
            // detaches the root handlers. It then clears the neighbours' transforms and animations
            // and saves the order reached by the drag.
            if (_dragBtn == null) return;
            _dragBtn.ReleaseMouseCapture();
            Panel.SetZIndex(_dragBtn, 0);
            _dragBtn.RenderTransform = null;     // 先去掉拖动的平移
            _dragging = false;
            PreviewMouseMove -= DragRoot_PreviewMouseMove;
            PreviewMouseLeftButtonUp -= DragRoot_PreviewMouseLeftButtonUp;
            // 清掉邻居动画残留的 transform
            for (int i = 0; i < _items.Count; i++) {
                var a = BarRow.Children[BarStart + i] as FrameworkElement;
                if (a != null && a != _dragBtn) { var xf = a.RenderTransform as TranslateTransform; if (xf != null) { xf.BeginAnimation(TranslateTransform.XProperty, null); xf.X = 0; a.RenderTransform = null; } }
            }
            SaveItems();
            _dragBtn = null; _dragXform = null;
        }
        const double BarBtnWidthFallback = 34; // 未布局出来的按钮的默认宽

        /// <summary>
        /// Asks Win32 to repaint the hosting window through its handle; it does nothing before a
        /// handle exists.
        /// </summary>
        void ForceRedraw() {
            try {
                var src = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                if (src != null && src.Handle != IntPtr.Zero) RedrawWindow(src.Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0080 | 0x0100);
            } catch { }
        }

        void BtnAdd_Click(object sender, RoutedEventArgs e) {
            // BtnAdd works as a toggle: the handler acts only when the button has just been
            // checked, and it unchecks itself when there is no host to build the menu.
            if (BtnAdd.IsChecked != true) return;
            ControlUI c = ControlUI.MainInstance;
            if (c == null) { BtnAdd.IsChecked = false; return; }
            AddList.Children.Clear();
            // The host fills AddList using the tags already on the bar and calls AddLocal with the
            // chosen function.
            c.BuildAddMenuInto(AddList, _items.Select(i => i.Tag), new Action<FunctionDef>(AddLocal));
            AddPopup.IsOpen = true;
        }
        // ★按悬浮/停靠模式重设容量；remount 时再独立重挂载
        void FitAddBarWidth(bool remount) {
            try {
                int mw = ControlUI.CdrMainWidth();
                // Applies the same sizing rule as the constructor; with remount set, the host also
                // reloads the bar.
                if (IsFloatingNow()) { MinWidth = Math.Max(ContentWidth(), 300); }
                else { MinWidth = Math.Min(ContentWidth(), mw - 90); }
                Log((remount ? "添加后" : "删除后") + "保持容量 MinWidth=" + MinWidth.ToString("0") + "（主窗口宽=" + mw + "）");
                // ★ 只有 remount 时才独立重挂载
                if (remount && ControlUI.MainInstance != null) ControlUI.MainInstance.ReloadAddBarSelf();
            } catch { }
        }
        // 主窗口宽度稳定后的统一处理：按内容宽与主窗口宽设置工具栏宽，失败时重挂载一次。
        void ApplyMainWidth(int mw) {
            try {
                // Caps the content width at the main width minus 90, never below 120, and rounds
                // up. Example: 5 buttons (261) with a 1400-wide main window give 261; with a
                // 150-wide window, max(120, 60) = 120 wins.
                int contentW = (int)Math.Ceiling(Math.Min(ContentWidth(), Math.Max(120, mw - 90)));
                MinWidth = contentW;
                bool ok = ControlUI.SetAddBarWidth(contentW);
                Log("AddBar 跟随窗口宽：MinWidth=" + contentW + " SetWidth ok=" + ok + "（主窗口宽=" + mw + "）");
                // When the host cannot set the width, the bar is reloaded at most once until the
                // 800 ms check records another main width.
                if (!ok && _widthFixAttempts < 1) {
                    _widthFixAttempts++;
                    if (ControlUI.MainInstance != null) ControlUI.MainInstance.ReloadAddBarSelf();
                    Log("AddBar SetWidth 未成功 → 独立重挂载一次");
                }
            } catch (Exception ex) { Log("AddBar 跟随窗口宽异常: " + ex.Message.Split('\n')[0]); }
        }
        void AddLocal(FunctionDef fn) {
            // The popup closes and the toggle clears before the duplicate check, so choosing a
            // function already on the bar only dismisses the menu.
            AddPopup.IsOpen = false;
            BtnAdd.IsChecked = false;
            if (_items.Any(i => i.Tag == fn.Tag)) return;
            var it = ControlUI.MakeItemFromFn(fn);
            // After the item is added it is saved, the row is rebuilt and repainted, and the bar
            // is resized with a remount.
            it.Action = delegate { ControlUI c = ControlUI.MainInstance; if (c != null) c.RunFunctionExternal(fn.Tag); };
            _items.Add(it);
            SaveItems();
            RebuildBar();
            ForceRedraw();
            FitAddBarWidth(true);
        }
        /// <summary>
        /// Keeps the toggle in step when the popup closes for any reason.
        /// </summary>
        void AddPopup_Closed(object sender, EventArgs e) { BtnAdd.IsChecked = false; }
    }
}
