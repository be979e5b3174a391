/*
 * Shows a WPF window for one account's material price library, and in lookup mode compares
 * libraries across attributes and accounts read-only. With the nameOnly constructor flag it
 * becomes a material picker that hands the chosen name to a callback and closes. Loads run on
 * background tasks, and results come back through the Dispatcher into builders that fill RowPanel.
 * In edit mode that is ApplyLoaded → BuildNode/BuildLeaf. In lookup mode it is LoadLookupTargets →
 * ApplyLookupTargets → FetchLookup → ApplyLookup → RenderLookup. The checked attribute/account
 * sets and the picker's expansion memory are shared by the scope popup, the renderers and
 * PanelSettingsStore. Theme colours are pushed into window resource keys that the builders read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using Start.Cloud;

namespace Start
{
    /// <summary>
    /// 我的价格库：匹配当前平台的大类-小类树形清单，报价填单价 / 计价方式 / 备注。
    /// 打开时强制重载一次数据，保证拿到最新结构。
    /// </summary>
    public partial class PriceWindow : Window
    {
        /// <summary>
        /// Fixed at construction. When true, editing controls are hidden, lookup mode is forced,
        /// and lookup results are drawn as name trees with double-click picking instead of price
        /// chips.
        /// </summary>
        private readonly bool _nameOnly;                     // true=材质选择
        private readonly Action<string> _onPick;             // 选中回调，拿到材质名
        /// <summary>
        /// Set by PickName before the callback runs, so a second double-click that arrives before
        /// the window finishes closing cannot call the callback again.
        /// </summary>
        private bool _picked;
        /// <summary>
        /// Incremented by every LoadData call; a continuation carries the value it was started with
        /// and is dropped if a newer load has begun since.
        /// </summary>
        private int _loadSeq;

        /// <summary>
        /// Top-level nodes of the editable tree; SearchBox_TextChanged walks them to filter rows in
        /// place.
        /// </summary>
        private readonly List<NodeUi> _roots = new List<NodeUi>();
        /// <summary>
        /// Flat list of every leaf created by BuildNode; save, export and import read the price,
        /// mode and note boxes through it.
        /// </summary>
        private readonly List<Leaf> _allLeaves = new List<Leaf>();
        /// <summary>
        /// Filled from QuoteService.CalcModes in ApplyLoaded before any leaf is built, because
        /// BuildLeaf copies this list into each mode ComboBox.
        /// </summary>
        private readonly List<string> _modes = new List<string>();
        private string _nickname = "";
        private string _attributeName = "";
        /// <summary>
        /// Header text from the XAML, kept so ApplyModeUi can put it back when leaving lookup mode.
        /// </summary>
        private string _normalUserText = "";
        private bool _lookupMode = false;
        /// <summary>
        /// Result of /library/targets; stays null until the first successful read, and
        /// BtnScope_Click does nothing while it is null or empty.
        /// </summary>
        private LibraryTargets _targets;
        private List<LibraryAttr> _lookupLibs = new List<LibraryAttr>();
        /// <summary>
        /// Selected attribute ids. Unchecking an attribute also removes its account keys from
        /// _checkedAccounts, so account keys never outlive their attribute.
        /// </summary>
        private readonly HashSet<string> _checkedAttrs = new HashSet<string>();
        /// <summary>
        /// Keys look like "A1:42" (attribute id, colon, account id), which lets one account id be
        /// selected under several attributes independently.
        /// </summary>
        private readonly HashSet<string> _checkedAccounts = new HashSet<string>(); // attrId + ":" + accountId
        /// <summary>
        /// Picker sections that are open. Saved only for attributes that are still checked, so a
        /// section hidden by unchecking is not remembered as open.
        /// </summary>
        private readonly HashSet<string> _nameExpandedAttrs = new HashSet<string>();
        /// <summary>
        /// Open folder nodes in the picker, keyed by NameNodeKey. Rebuilt trees read it to restore
        /// each folder's state.
        /// </summary>
        private readonly HashSet<string> _nameExpandedNodes = new HashSet<string>();
        private readonly List<NameAttrSection> _nameSections = new List<NameAttrSection>();
        /// <summary>
        /// True once an expandedAttrs entry exists in settings, even an empty one, so an
        /// intentionally empty memory is not replaced by the default of opening the first
        /// attribute.
        /// </summary>
        private bool _hasNameExpansionMemory;
        /// <summary>
        /// Same idea for node memory: while false, RenderNameOnly lets BuildNameRoots open roots by
        /// default.
        /// </summary>
        private bool _hasNameNodeMemory;
        private List<string> _prefAttrs = new List<string>();
        /// <summary>
        /// Settings entry for window size and position. In picker mode this is the same entry the
        /// picker memory uses, so both save paths reload the entry before writing to keep each
        /// other's keys.
        /// </summary>
        private readonly string _prefPanel;
        private AppTheme _lastTheme;
        private DispatcherTimer _themeTimer;

        /// <summary>
        /// Parameterless form opens the ordinary price library with no pick callback.
        /// </summary>
        public PriceWindow() : this(false, null) { }

        /// <summary>nameOnly=true 时为材质选择模式：只保存名称和常用偏好，不保存价格。</summary>
        public PriceWindow(bool nameOnly, Action<string> onPick)
        {
            _nameOnly = nameOnly;
            _onPick = onPick;
            _prefPanel = nameOnly ? "高级属性材质选择" : "价格库";
            InitializeComponent();
            TextInputFix.Attach(this);
            // Captured before ApplyModeUi or ApplyLoaded overwrite the header.
            _normalUserText = UserText.Text;
            ApplyTheme();
            // Seeds the last-seen theme so the first timer tick does not apply the same theme
            // again.
            _lastTheme = ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;

            // 跟随全项目配色变更
            ThemeManager.GlobalThemeChanged += OnGlobalTheme;
            // A second path beside GlobalThemeChanged: every 500 ms the current theme is compared
            // with _lastTheme, and the resources are reapplied only on a change. Both paths share
            // that comparison, so a change that reaches both is applied once.
            _themeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _themeTimer.Tick += (s, e) =>
            {
                var t = ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;
                if (t != _lastTheme)
                {
                    _lastTheme = t;
                    ApplyTheme();
                }
            };
            _themeTimer.Start();
            Closed += (s, e) =>
            {
                // Unsubscribing the static event lets ThemeManager drop its reference to this
                // closed window. Errors are ignored so the memory saves below still run.
                try { _themeTimer.Stop(); ThemeManager.GlobalThemeChanged -= OnGlobalTheme; } catch { }
                SaveWindowMemory();
                if (_nameOnly) SaveMaterialPickerMemory();
            };

            // Order matters. Picker mode must set MinWidth/MinHeight and its default size before
            // LoadWindowMemory checks saved sizes against them. Picker memory must be loaded
            // before LoadData so _prefAttrs is ready when the targets arrive.
            if (_nameOnly) ApplyNameOnlyMode();
            LoadWindowMemory();
            if (_nameOnly) LoadMaterialPickerMemory();
            LoadData();
        }

        private void ApplyNameOnlyMode()
        {
            TitleText.Text = "选择材质";
            UserText.Visibility = Visibility.Collapsed;
            HeaderGrid.Visibility = Visibility.Collapsed;
            BtnMode.Visibility = Visibility.Collapsed;
            BtnScope.Visibility = Visibility.Visible;
            BtnExpandAll.Visibility = Visibility.Visible;
            BtnCollapseAll.Visibility = Visibility.Visible;
            BtnSave.Visibility = Visibility.Collapsed;
            BtnSync.Visibility = Visibility.Collapsed;
            BtnImport.Visibility = Visibility.Collapsed;
            BtnExport.Visibility = Visibility.Collapsed;
            BtnRefresh.Visibility = Visibility.Collapsed;
            StatusText.Text = "可切换属性查找材质；双击名称填入高级属性";
            Width = 560;
            Height = 680;
            MinWidth = 460;
            MinHeight = 420;
            // Forcing lookup mode makes LoadData go through LoadLookupTargets; BtnMode is hidden,
            // so the picker cannot switch back.
            _lookupMode = true;
        }

        /// <summary>
        /// Restores size and position from settings. A saved width or height is used only if it
        /// parses and lies between the minimum and 4000.
        /// </summary>
        private void LoadWindowMemory()
        {
            var s = PanelSettingsStore.Load(_prefPanel);
            double w;
            if (double.TryParse(s.ContainsKey("w") ? s["w"] : "", out w) && w >= MinWidth && w < 4000) Width = w;
            var hText = s.ContainsKey("h") ? s["h"] : "";
            double h;
            if (double.TryParse(hText, out h) && h >= MinHeight && h < 4000) Height = h;
            double x, y;
            if (double.TryParse(s.ContainsKey("x") ? s["x"] : "", out x) &&
                double.TryParse(s.ContainsKey("y") ? s["y"] : "", out y))
            {
                // Clamping keeps part of the window on the work area. On a 0–1920 work area with
                // width 560, a saved x of 1900 becomes min(1900, 1920 − max(120, 280)) = 1640. Top
                // is held at least 42 above the bottom so the title bar stays reachable.
                var wa = SystemParameters.WorkArea;
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = Math.Max(wa.Left, Math.Min(x, wa.Right - Math.Max(120, Width * 0.5)));
                Top = Math.Max(wa.Top, Math.Min(y, wa.Bottom - 42));
            }
        }

        /// <summary>
        /// Writes rounded size and position into the reloaded entry. NaN Left/Top are skipped, and
        /// failures are swallowed so closing never throws.
        /// </summary>
        private void SaveWindowMemory()
        {
            try
            {
                var s = PanelSettingsStore.Load(_prefPanel);
                s["w"] = Width.ToString("0");
                s["h"] = Height.ToString("0");
                if (!double.IsNaN(Left) && !double.IsNaN(Top)) { s["x"] = Left.ToString("0"); s["y"] = Top.ToString("0"); }
                PanelSettingsStore.Save(_prefPanel, s);
            }
            catch { }
        }

        /// <summary>
        /// Node keys are split on ';' while attribute ids use ','. The separators must stay matched
        /// with SaveMaterialPickerMemory.
        /// </summary>
        private void LoadMaterialPickerMemory()
        {
            var s = PanelSettingsStore.Load("高级属性材质选择");
            _prefAttrs = SplitList(s.ContainsKey("attrs") ? s["attrs"] : "");
            _nameExpandedAttrs.Clear();
            foreach (var id in SplitList(s.ContainsKey("expandedAttrs") ? s["expandedAttrs"] : ""))
                _nameExpandedAttrs.Add(id);
            _nameExpandedNodes.Clear();
            foreach (var id in SplitList(s.ContainsKey("expandedNodes") ? s["expandedNodes"] : "", ';'))
                _nameExpandedNodes.Add(id);
            // The flags depend on whether the keys exist, not on their content. An empty string
            // saved after "collapse all" still counts as memory.
            _hasNameExpansionMemory = s.ContainsKey("expandedAttrs");
            _hasNameNodeMemory = s.ContainsKey("expandedNodes");
        }

        /// <summary>
        /// Lists are sorted so the stored text is stable between saves.
        /// </summary>
        private void SaveMaterialPickerMemory()
        {
            try
            {
                var s = PanelSettingsStore.Load("高级属性材质选择");
                s["attrs"] = string.Join(",", _checkedAttrs.OrderBy(x => x).ToArray());
                s["expandedAttrs"] = string.Join(",", _nameExpandedAttrs.Where(id => _checkedAttrs.Contains(id)).OrderBy(x => x).ToArray());
                s["expandedNodes"] = string.Join(";", _nameExpandedNodes.OrderBy(x => x).ToArray());
                PanelSettingsStore.Save("高级属性材质选择", s);
            }
            catch { }
        }

        /// <summary>
        /// Trims items and drops empty ones and repeats, keeping first-seen order: "a, b,,a" gives
        /// [a, b]. Null or empty input gives an empty list.
        /// </summary>
        private static List<string> SplitList(string text, char sep = ',')
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var item in text.Split(sep))
            {
                var v = item.Trim();
                if (v.Length > 0 && !list.Contains(v)) list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// The button layout is switched before the load starts, so the controls already match the
        /// new mode while the request is pending.
        /// </summary>
        private void BtnMode_Click(object sender, RoutedEventArgs e)
        {
            _lookupMode = !_lookupMode;
            ApplyModeUi();
            if (_lookupMode) LoadLookupTargets(); else LoadData();
        }

        /// <summary>
        /// In picker mode only the picker layout is reasserted; the branch below is for the price
        /// library's two modes.
        /// </summary>
        private void ApplyModeUi()
        {
            if (_nameOnly)
            {
                BtnMode.Visibility = Visibility.Collapsed;
                BtnScope.Visibility = Visibility.Visible;
                HeaderGrid.Visibility = Visibility.Collapsed;
                TitleText.Text = "选择材质";
                return;
            }
            BtnMode.Content = _lookupMode ? "返回我的价格库" : "查找模式";
            BtnExpandAll.Visibility = Visibility.Collapsed;
            BtnCollapseAll.Visibility = Visibility.Collapsed;
            BtnScope.Visibility = _lookupMode ? Visibility.Visible : Visibility.Collapsed;
            HeaderGrid.Visibility = _lookupMode ? Visibility.Collapsed : Visibility.Visible;
            BtnSave.Visibility = _lookupMode ? Visibility.Collapsed : Visibility.Visible;
            BtnSync.Visibility = _lookupMode ? Visibility.Collapsed : Visibility.Visible;
            BtnImport.Visibility = _lookupMode ? Visibility.Collapsed : Visibility.Visible;
            BtnExport.Visibility = _lookupMode ? Visibility.Collapsed : Visibility.Visible;
            TitleText.Text = _lookupMode ? "价格库 · 查找模式" : "价格库";
            UserText.Text = _lookupMode ? "跨属性查找与比价（只读）" : _normalUserText;
            BtnScope.Content = "属性账号";
            // Lookup mode hides save, sync, import and export, and the status line says nothing
            // there changes the user's own library.
            StatusText.Text = _lookupMode ? "勾选属性和账号后可一起比价；查找模式只读，不改自己的价格库"
                : "材料名和大项由开发者维护，你只能改单价 / 计价方式 / 备注";
        }

        // ====== 主题 ======

        /// <summary>把全项目配色盘映射到本窗体的资源键；子控件通过 DynamicResource / 样式自动跟随。</summary>
        void ApplyTheme()
        {
            // Uses the main window's brushes when it exists, otherwise ThemeManager's static ones.
            // A null brush leaves the existing resource in place. Rows built with
            // SetResourceReference follow changes live. Lookup and picker rows read brushes from
            // Resources while they are built, so they keep their colours until they are rendered
            // again.
            try
            {
                var ui = ControlUI.MainInstance;
                bool dark = ui != null ? (ui.ThemeNow == AppTheme.Dark || ui.ThemeNow == AppTheme.Black) : ThemeManager.IsDarkNow;
                var r = this.Resources;

                Brush bg = ui != null ? ui.MenuBg : ThemeManager.StaticMenuBgBrush;
                Brush border = ui != null ? ui.MenuBorder : ThemeManager.StaticMenuBorderBrush;
                Brush text = ui != null ? ui.ToolText : ThemeManager.StaticTextBrush;
                Brush hover = ui != null ? ui.ToolHover : ThemeManager.StaticHoverBrush;
                Brush check = ui != null ? ui.ToolChecked : ThemeManager.StaticCheckedBrush;

                if (bg != null) r["WBg"] = bg;
                if (border != null) r["WBorder"] = border;
                if (text != null) r["WText"] = text;
                if (hover != null) r["WHover"] = hover;
                if (check != null) r["WChecked"] = check;

                // 由明暗模式派生的辅助底色（项目无现成次级底/分组底系统的 brush）
                r["WSubText"] = new SolidColorBrush(dark ? Color.FromRgb(154, 154, 154) : Color.FromRgb(106, 106, 106));
                r["WFieldBg"] = new SolidColorBrush(dark ? Color.FromRgb(28, 28, 28) : Colors.White);
                r["WGroupBg"] = new SolidColorBrush(dark ? Color.FromRgb(44, 44, 44) : Color.FromRgb(233, 233, 233));
                r["WOnChecked"] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(32, 32, 32));
                r["WNameAttrBg"] = new SolidColorBrush(dark ? Color.FromRgb(47, 53, 61) : Color.FromRgb(230, 237, 237));
                r["WNameRootBg"] = new SolidColorBrush(dark ? Color.FromRgb(38, 42, 47) : Color.FromRgb(247, 247, 247));
                r["WNameLeafBg"] = new SolidColorBrush(dark ? Color.FromRgb(29, 33, 38) : Colors.White);
                r["WNameBorder"] = new SolidColorBrush(dark ? Color.FromRgb(89, 97, 107) : Color.FromRgb(200, 200, 200));
                r["WNameMuted"] = new SolidColorBrush(dark ? Color.FromRgb(185, 192, 199) : Color.FromRgb(96, 96, 96));
                r["WNameAccent"] = new SolidColorBrush(dark ? Color.FromRgb(90, 200, 200) : Color.FromRgb(47, 125, 125));
                r["WNameHover"] = new SolidColorBrush(dark ? Color.FromRgb(58, 66, 75) : Color.FromRgb(224, 232, 232));
            }
            catch { }
        }

        /// <summary>
        /// Event path of the same check the timer does, so a theme change is applied once whichever
        /// path sees it first.
        /// </summary>
        void OnGlobalTheme()
        {
            var t = ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;
            if (t != _lastTheme)
            {
                _lastTheme = t;
                ApplyTheme();
            }
        }

        // ====== 标题栏 / 关闭 / 缩放条 ======

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed; that case is ignored.
            try { DragMove(); } catch { }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) { LoadData(); }

        /// <summary>
        /// The new size is the actual size plus the drag delta, never below the minimum: width 600
        /// dragged by −200 with MinWidth 460 becomes 460.
        /// </summary>
        private void GripE_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            try { Width = Math.Max(MinWidth, ActualWidth + e.HorizontalChange); } catch { }
        }

        private void GripS_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            try { Height = Math.Max(MinHeight, ActualHeight + e.VerticalChange); } catch { }
        }

        private void GripSE_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            try
            {
                Width = Math.Max(MinWidth, ActualWidth + e.HorizontalChange);
                Height = Math.Max(MinHeight, ActualHeight + e.VerticalChange);
            }
            catch { }
        }

        /// <summary>
        /// Loads the user's own library. In lookup mode it hands off to LoadLookupTargets. Without
        /// a token it shows a login hint and stops. Otherwise it clears the tree and disables Save
        /// until ApplyLoaded runs.
        /// </summary>
        private void LoadData()
        {
            if (_lookupMode)
            {
                LoadLookupTargets();
                return;
            }
            if (string.IsNullOrEmpty(CloudSession.Token))
            {
                EmptyHint.Text = "请先在登录窗口登录（手机号 + 密码），价格库跟账号绑定。";
                EmptyHint.Visibility = Visibility.Visible;
                RowPanel.Children.Clear();
                return;
            }

            EmptyHint.Text = _nameOnly ? "正在读取材质库…" : "正在读取价格库…";
            EmptyHint.Visibility = Visibility.Visible;
            RowPanel.Children.Clear();
            _roots.Clear();
            _allLeaves.Clear();
            BtnSave.IsEnabled = false;

            // If refresh is pressed twice, the loads get seq 1 and 2. When the first response
            // arrives, _loadSeq is already 2, so it is ignored and cannot overwrite the newer
            // tree.
            int seq = ++_loadSeq;
            Task.Run(() => CloudClient.Get("/price/list", CloudSession.Token, 10000))
                .ContinueWith(t => Dispatcher.BeginInvoke((Action)(() => { if (seq == _loadSeq) ApplyLoaded(t); })));
        }

        /// <summary>
        /// Clears both selection sets and the last lookup result, and disables the scope button
        /// until the targets arrive.
        /// </summary>
        private void LoadLookupTargets()
        {
            if (string.IsNullOrEmpty(CloudSession.Token))
            {
                EmptyHint.Text = "请先登录后再查找价格库。";
                EmptyHint.Visibility = Visibility.Visible;
                RowPanel.Children.Clear();
                return;
            }
            EmptyHint.Text = "正在读取可查看的属性账号…";
            EmptyHint.Visibility = Visibility.Visible;
            RowPanel.Children.Clear();
            _checkedAttrs.Clear();
            _checkedAccounts.Clear();
            _lookupLibs.Clear();
            BtnScope.IsEnabled = false;

            Task.Run(() => CloudClient.Get("/library/targets", CloudSession.Token, 12000))
                .ContinueWith(t => Dispatcher.BeginInvoke((Action)(() => ApplyLookupTargets(t))));
        }

        /// <summary>
        /// Builds the default selection once the targets are known. On the error paths the scope
        /// button is re-enabled so the user can try again.
        /// </summary>
        private void ApplyLookupTargets(Task<CloudClient.Resp> t)
        {
            try
            {
                var r = t.Result;
                if (r == null || !r.Ok)
                {
                    EmptyHint.Text = "读取属性权限失败：" + (r != null ? (r.Message ?? "HTTP " + r.Status) : "无响应");
                    EmptyHint.Visibility = Visibility.Visible;
                    BtnScope.IsEnabled = true;
                    return;
                }
                _targets = LibraryApi.ParseTargets(r);
                if (_targets.Attributes.Count == 0)
                {
                    EmptyHint.Text = "当前账号没有可查看的属性。";
                    EmptyHint.Visibility = Visibility.Visible;
                    BtnScope.IsEnabled = true;
                    return;
                }
                // 注意：任何 Checked/Unchecked 都可能触发布局刷新并读取空集合。
                // 所以先整体清空，再构建+恢复新默认值，绝不在中间暴露空状态。
                _checkedAttrs.Clear();
                _checkedAccounts.Clear();

                if (_nameOnly)
                {
                    // The picker restores its saved attributes that still exist. If none are left,
                    // it falls back to the user's own attribute, or else to the first one listed.
                    foreach (var id in _prefAttrs)
                        if (_targets.Attributes.Any(a => a.Id == id)) _checkedAttrs.Add(id);
                    if (_checkedAttrs.Count == 0)
                    {
                        var own = _targets.Attributes.FirstOrDefault(a => a.Id == _targets.MyAttribute);
                        _checkedAttrs.Add(own != null ? own.Id : _targets.Attributes[0].Id);
                    }
                    // With no saved expansion, the checked id that sorts first is opened: checked
                    // {B2, A7} opens A7.
                    if (_nameExpandedAttrs.Count == 0 && !_hasNameExpansionMemory)
                    {
                        _nameExpandedAttrs.Add(_checkedAttrs.OrderBy(x => x).First());
                        _hasNameExpansionMemory = true;
                    }
                }
                else
                {
                    // The user's own attribute id is checked as given. CurrentLookupSelection
                    // walks _targets.Attributes, so an id missing from that list adds nothing to
                    // the request.
                    _checkedAttrs.Add(_targets.MyAttribute);
                    // 自己账号放前面默认勾选
                    var mine = _targets.Attributes.FirstOrDefault(a => a.Id == _targets.MyAttribute);
                    var accs = mine != null ? mine.Accounts : new List<LibraryAccount>();
                    // The user's own account comes first, then the rest by id. At most 30 are
                    // taken, which matches the 30-account limit in FetchLookup. With 45 visible
                    // accounts, 30 are checked and the status line says so.
                    foreach (var a in accs.OrderByDescending(x => x.IsSelf).ThenBy(x => x.Id).ToList().Take(30))
                        _checkedAccounts.Add(_targets.MyAttribute + ":" + a.Id);
                    if (accs.Count > 30)
                        StatusText.Text = "当前属性可见账号超过 30 个，已默认选前 30 个；可在「属性账号」里调整。";
                }
                BtnScope.IsEnabled = true;
                UpdateScopeLabel();
                FetchLookup();
            }
            catch (Exception ex)
            {
                EmptyHint.Text = "读取异常：" + ex.Message;
                EmptyHint.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The picker shows only the attribute count; the price library also shows how many
        /// accounts are selected.
        /// </summary>
        void UpdateScopeLabel()
        {
            int a = _checkedAttrs.Count, c = _checkedAccounts.Count;
            BtnScope.Content = _nameOnly ? ("属性（" + a + "）") : ("属性账号（" + a + "属性/" + c + "账号）");
        }

        /// <summary>
        /// Builds the attribute/account popup from the current sets. refresh rebuilds every row,
        /// because checking an attribute changes which account rows exist. Changes are written to
        /// the shared sets at once. The lookup is fetched once, when the popup closes, and only if
        /// something changed.
        /// </summary>
        private void BtnScope_Click(object sender, RoutedEventArgs e)
        {
            if (_targets == null || _targets.Attributes.Count == 0) return;
            var bg = (Brush)Resources["WBg"];
            var border = (Brush)Resources["WNameBorder"];
            var text = (Brush)Resources["WText"];
            var sub = (Brush)Resources["WNameMuted"];
            var groupBrush = (Brush)Resources["WNameAttrBg"];
            var fieldBrush = (Brush)Resources["WNameLeafBg"];
            var checkedBrush = (Brush)Resources["WNameAccent"];

            var pop = new System.Windows.Controls.Primitives.Popup { StaysOpen = false, AllowsTransparency = true, PlacementTarget = BtnScope, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, VerticalOffset = 2 };
            var inner = new Border { Background = bg, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 7, 8, 7), Width = 286, MaxHeight = 440 };
            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var list = new StackPanel();
            sv.Content = list;
            inner.Child = sv;
            pop.Child = inner;

            // suppress covers the first build; dirty records any change so FetchLookup runs once
            // on close instead of on every click.
            bool suppress = true, dirty = false;
            Action refresh = null;
            refresh = () =>
            {
                list.Children.Clear();
                foreach (var attr0 in _targets.Attributes)
                {
                    var attr = attr0;
                    var block = new StackPanel { Margin = new Thickness(0, 0, 0, 5) };
                    var attrCard = new Border
                    {
                        Background = _checkedAttrs.Contains(attr.Id) ? groupBrush : fieldBrush,
                        BorderBrush = _checkedAttrs.Contains(attr.Id) ? checkedBrush : border,
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 2)
                    };
                    var attrGrid = new Grid();
                    attrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    attrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var cb = new CheckBox { Content = attr.Name, Tag = attr.Id, IsChecked = _checkedAttrs.Contains(attr.Id), Foreground = text, FontWeight = FontWeights.SemiBold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1, 2, 3, 2) };
                    Grid.SetColumn(cb, 0); attrGrid.Children.Add(cb);
                    var count = new TextBlock { Text = attr.Accounts.Count + " 个账号" + (attr.IsOwn ? " · 我的" : ""), Foreground = sub, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 2, 0) };
                    Grid.SetColumn(count, 1); attrGrid.Children.Add(count);
                    attrCard.Child = attrGrid;
                    block.Children.Add(attrCard);
                    list.Children.Add(block);

                    // Checking an attribute in the picker makes it the single open section. In the
                    // price library it selects every account of that attribute. Either way the
                    // popup is rebuilt to show the new state.
                    cb.Checked += (s, ev) => { if (suppress) return; if (_checkedAttrs.Contains(attr.Id)) return; _checkedAttrs.Add(attr.Id); if (_nameOnly) { _nameExpandedAttrs.Clear(); _nameExpandedAttrs.Add(attr.Id); _hasNameExpansionMemory = true; } if (!_nameOnly) foreach (var a in attr.Accounts) _checkedAccounts.Add(attr.Id + ":" + a.Id); dirty = true; UpdateScopeLabel(); refresh(); };
                    // Unchecking drops the attribute and all its account keys, so no orphan
                    // account selections reach the request.
                    cb.Unchecked += (s, ev) => { if (suppress) return; if (!_checkedAttrs.Contains(attr.Id)) return; _checkedAttrs.Remove(attr.Id); foreach (var a in attr.Accounts) _checkedAccounts.Remove(attr.Id + ":" + a.Id); dirty = true; UpdateScopeLabel(); refresh(); };

                    // 嵌套账号列表
                    if (!_nameOnly && _checkedAttrs.Contains(attr.Id))
                    {
                        foreach (var acc in attr.Accounts)
                        {
                            var key = attr.Id + ":" + acc.Id;
                            var lbl = string.IsNullOrEmpty(acc.Nickname) ? ("账号 " + acc.Id) : acc.Nickname;
                            var ccb = new CheckBox { Content = lbl + (string.IsNullOrEmpty(acc.Phone) ? "" : "（" + acc.Phone + "）") + (acc.IsSelf ? "  我的" : ""), Tag = key, IsChecked = _checkedAccounts.Contains(key), Foreground = sub, FontSize = 11, Margin = new Thickness(16, 1, 5, 2) };
                            // Account toggles change no layout, so they update the sets and label
                            // without rebuilding the popup.
                            ccb.Checked += (s, ev) => { if (!suppress) { _checkedAccounts.Add(key); dirty = true; UpdateScopeLabel(); } };
                            ccb.Unchecked += (s, ev) => { if (!suppress) { _checkedAccounts.Remove(key); dirty = true; UpdateScopeLabel(); } };
                            block.Children.Add(ccb);
                        }
                    }
                }
                suppress = false;
            };
            refresh();
            // Fetching on close rather than on each toggle keeps one request per editing session
            // of the popup.
            pop.Closed += (s, ev) => { if (dirty) FetchLookup(); };
            pop.IsOpen = true;
        }

        /// <summary>
        /// Returns one pair per checked attribute, in the order of _targets.Attributes, each with
        /// its checked account ids. In the picker the id lists are empty. An attribute with no
        /// checked accounts is still sent, with an empty list.
        /// </summary>
        List<KeyValuePair<string, List<long>>> CurrentLookupSelection()
        {
            var pairs = new List<KeyValuePair<string, List<long>>>();
            foreach (var a in _targets == null ? new List<LibraryAttr>() : _targets.Attributes)
            {
                if (!_checkedAttrs.Contains(a.Id)) continue;
                var ids = new List<long>();
                if (!_nameOnly) foreach (var acc in a.Accounts) if (_checkedAccounts.Contains(a.Id + ":" + acc.Id)) ids.Add(acc.Id);
                pairs.Add(new KeyValuePair<string, List<long>>(a.Id, ids));
            }
            return pairs;
        }

        /// <summary>
        /// Validates the selection before posting. At least one attribute is needed, and outside
        /// the picker at most 10 attributes and 30 accounts in total. For example, accounts checked
        /// as 12 + 10 + 9 = 31 are refused with the count shown.
        /// </summary>
        void FetchLookup()
        {
            var pairs = CurrentLookupSelection();
            if (pairs.Count == 0)
            {
                EmptyHint.Text = "至少勾选一个属性。";
                EmptyHint.Visibility = Visibility.Visible;
                RowPanel.Children.Clear();
                return;
            }
            if (!_nameOnly && pairs.Count > 10)
            {
                EmptyHint.Text = "一次最多比价 10 个属性，请先取消部分属性。";
                EmptyHint.Visibility = Visibility.Visible;
                RowPanel.Children.Clear();
                return;
            }
            if (!_nameOnly)
            {
                int accountCount = 0; foreach (var p in pairs) accountCount += p.Value.Count;
                if (accountCount > 30)
                {
                    EmptyHint.Text = "一次最多比价 30 个账号（当前 " + accountCount + " 个），请先取消部分账号。";
                    EmptyHint.Visibility = Visibility.Visible;
                    RowPanel.Children.Clear();
                    return;
                }
            }
            EmptyHint.Text = "正在读取多属性价格…";
            EmptyHint.Visibility = Visibility.Visible;
            RowPanel.Children.Clear();
            string body = LibraryApi.BuildMultiBody(pairs);
            Task.Run(() => CloudClient.Post("/library/multi", body, CloudSession.Token, 15000))
                .ContinueWith(t => Dispatcher.BeginInvoke((Action)(() => ApplyLookup(t))));
        }

        /// <summary>
        /// Own libraries are moved to the front; OrderByDescending is a stable sort, so the others
        /// keep the server's order.
        /// </summary>
        void ApplyLookup(Task<CloudClient.Resp> t)
        {
            try
            {
                var r = t.Result;
                if (r == null || !r.Ok) { EmptyHint.Text = "读取失败：" + (r != null ? (r.Message ?? "HTTP " + r.Status) : "无响应"); EmptyHint.Visibility = Visibility.Visible; return; }
                _lookupLibs = LibraryApi.ParseLibraries(r).OrderByDescending(x => x.IsOwn).ToList();
                EmptyHint.Visibility = Visibility.Collapsed;
                RenderLookup();
            }
            catch (Exception ex) { EmptyHint.Text = "读取异常：" + ex.Message; EmptyHint.Visibility = Visibility.Visible; }
        }

        // 跨属性同名合并：每条材料动态列出所有持有该材料的属性账号。
        static string PathKey(string path)
        {
            return (path ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("/", "").Replace("\\", "");
        }

        /// <summary>
        /// Read-only comparison view. Every library's tree is flattened to leaves. Leaves are
        /// grouped by normalised path across libraries. Each group becomes one row whose chips list
        /// every account of every library holding that material, cheapest first.
        /// </summary>
        void RenderLookupMerged()
        {
            RowPanel.Children.Clear();
            RowScroll.ScrollToTop();
            string q = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
            var text = (Brush)Resources["WText"];
            var sub = (Brush)Resources["WSubText"];
            var groupBrush = (Brush)Resources["WGroupBg"];
            var fieldBrush = (Brush)Resources["WFieldBg"];
            var bgBrush = (Brush)Resources["WBg"];
            var border = (Brush)Resources["WNameBorder"];
            var greenBrush = new SolidColorBrush(Color.FromRgb(30, 142, 62));

            int shown = 0;
            // 1. 把跨属性的每条 leaf 按路径分到一桶
            var merged = new List<LookupMerge>();
            var pathIdx = new Dictionary<string, int>();
            foreach (var lib in _lookupLibs)
            {
                var leaves = new List<LookupLeaf>();
                foreach (var g in lib.Groups) { var d = g as Dictionary<string, object>; if (d != null) WalkLookup(d, null, leaves); }
                foreach (var lf in leaves)
                {
                    var key = PathKey(lf.Path);
                    int idx;
                    // The first path seen for a key becomes the shown text; later libraries with
                    // the same key only add their items and attribute name.
                    if (!pathIdx.TryGetValue(key, out idx)) { merged.Add(new LookupMerge { Path = lf.Path }); pathIdx[key] = merged.Count - 1; }
                    var m = merged[pathIdx[key]];
                    if (!m.AttrNames.Contains(lib.Name)) m.AttrNames.Add(lib.Name);
                    // One item per account of the library, so a library with 3 accounts adds 3
                    // chips for this material, whether or not each account has a price for it.
                    foreach (var acc in lib.Accounts) m.Items.Add(new LookupMergeItem { Lib = lib, Acc = acc, Leaf = lf });
                }
            }

            foreach (var m in merged)
            {
                // The search matches the shown path, not the normalised key, so a query containing
                // a space or slash must match the text as displayed.
                if (q.Length > 0 && m.Path.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) < 0) continue;
                shown++;
                // 分隔线 + 行
                var sep = new Border { Background = shown % 2 == 1 ? fieldBrush : bgBrush, BorderBrush = border, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0) };
                var grid = new Grid { MinHeight = 38 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // 左列：材料路径
                var leftPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 2, 6, 2) };
                leftPanel.Children.Add(new TextBlock { Text = m.Path, Foreground = text, FontSize = 13.5, FontWeight = FontWeights.SemiBold, LineHeight = 18, TextWrapping = TextWrapping.Wrap, ToolTip = m.Path });
                if (m.AttrNames.Count > 1)
                    leftPanel.Children.Add(new TextBlock { Text = m.AttrNames.Count + " 个属性可对比", Foreground = sub, FontSize = 10.8, Margin = new Thickness(0, 3, 0, 0) });
                Grid.SetColumn(leftPanel, 0);
                grid.Children.Add(leftPanel);

                // 右列：按价格排序（最低在前），最低价绿色加粗
                var right = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
                // Only positive parsed prices count toward the minimum; a value that fails to
                // convert counts as 0. If no item has a positive price, minPrice stays at
                // double.MaxValue and no chip turns green.
                double minPrice = double.MaxValue;
                foreach (var it in m.Items)
                {
                    var prices = it.Acc.Prices.ContainsKey(it.Leaf.Id) ? it.Acc.Prices[it.Leaf.Id] : null;
                    if (prices != null)
                    {
                        double pv = 0; try { pv = Convert.ToDouble(prices.ContainsKey("price") ? prices["price"] : null); } catch { }
                        if (pv > 0 && pv < minPrice) minPrice = pv;
                    }
                }
                // Positive prices sort ascending and everything else is keyed as MaxValue, so
                // prices 12, 0 and 8 give the order 8, 12, then the unpriced one. Ties go by
                // library name, then account id.
                foreach (var it in m.Items.OrderBy(it =>
                {
                    var pp = it.Acc.Prices.ContainsKey(it.Leaf.Id) ? it.Acc.Prices[it.Leaf.Id] : null;
                    double v = 0; try { v = pp == null ? 0 : Convert.ToDouble(pp.ContainsKey("price") ? pp["price"] : null); } catch { }
                    return v > 0 ? v : double.MaxValue;
                }).ThenBy(it => it.Lib.Name).ThenBy(it => it.Acc.Id))
                {
                    var prices = it.Acc.Prices.ContainsKey(it.Leaf.Id) ? it.Acc.Prices[it.Leaf.Id] : null;
                    var priceFg = sub;
                    // The library name is added only when more than one library is shown, since
                    // with one library it would repeat on every chip.
                    var attrTag = _lookupLibs.Count > 1 ? it.Lib.Name + " · " : "";
                    var tb = new TextBlock { FontSize = 11.5, LineHeight = 16, VerticalAlignment = VerticalAlignment.Center };
                    tb.Inlines.Add(new System.Windows.Documents.Run(attrTag + ShortName(it.Acc)) { Foreground = sub, FontWeight = FontWeights.SemiBold });
                    // No entry for this leaf under the account shows a dash. An entry whose price
                    // is 0 or fails to parse shows the unpriced text instead.
                    if (prices == null) tb.Inlines.Add(new System.Windows.Documents.Run(" —") { Foreground = sub });
                    else
                    {
                        double pv = 0; try { pv = Convert.ToDouble(prices.ContainsKey("price") ? prices["price"] : null); } catch { }
                        string mode = prices.ContainsKey("mode") && prices["mode"] != null ? Convert.ToString(prices["mode"]) : "";
                        // Prices within 0.005 of the minimum are all green, so with a minimum of 8
                        // both 8.00 and 8.004 are highlighted.
                        if (pv > 0 && Math.Abs(pv - minPrice) <= 0.005) priceFg = greenBrush;
                        tb.Inlines.Add(new System.Windows.Documents.Run(pv > 0 ? "  ¥" + pv.ToString("0.##") : "  未定价") { Foreground = priceFg, FontWeight = FontWeights.Bold });
                        if (!string.IsNullOrEmpty(mode)) tb.Inlines.Add(new System.Windows.Documents.Run(" " + mode) { Foreground = sub, FontSize = 10.5 });
                    }
                    var chip = new Border { Background = Brushes.Transparent, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(0, 0, 6, 4), Child = tb };
                    right.Children.Add(chip);
                }
                Grid.SetColumn(right, 1);
                grid.Children.Add(right);
                sep.Child = grid;
                RowPanel.Children.Add(sep);
            }

            // 顶部提示
            RowPanel.Children.Insert(0, new Border { Background = groupBrush, CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 6), Child = new TextBlock { Text = "跨属性同名材料合并比价 · " + _lookupLibs.Count + " 个属性库 · 绿色为最低价", Foreground = text, FontSize = 12, FontWeight = FontWeights.Bold } });

            if (_lookupLibs.Count == 0) { EmptyHint.Text = "没有可查看的价格库。"; EmptyHint.Visibility = Visibility.Visible; }
            else if (shown == 0) { EmptyHint.Text = "所选属性里没有匹配的材料，换个关键字试试。"; EmptyHint.Visibility = Visibility.Visible; }
            else EmptyHint.Visibility = Visibility.Collapsed;
        }

        void RenderLookup()
        {
            // The price library gets the merged comparison; the picker gets collapsible name trees
            // per attribute.
            if (!_nameOnly) { RenderLookupMerged(); return; }
            RenderNameOnly();
        }

        /// <summary>
        /// Rebuilds every picker section from _lookupLibs on each call. Folder states come from the
        /// saved memory, so expansions made only by a search do not survive the next render. A
        /// section is listed when the query is empty, matches the attribute name or id, or matches
        /// something inside it.
        /// </summary>
        void RenderNameOnly()
        {
            RowPanel.Children.Clear();
            RowScroll.ScrollToTop();
            _nameSections.Clear();
            string q = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
            var text = (Brush)Resources["WText"];
            var muted = (Brush)Resources["WNameMuted"];
            var attrBg = (Brush)Resources["WNameAttrBg"];
            var border = (Brush)Resources["WNameBorder"];
            var accent = (Brush)Resources["WNameAccent"];
            int shown = 0;
            if (_lookupLibs.Count == 0) { EmptyHint.Text = "没有可查看的价格库。"; EmptyHint.Visibility = Visibility.Visible; return; }
            if (_nameExpandedAttrs.Count == 0 && !_hasNameExpansionMemory && _checkedAttrs.Count > 0)
            {
                _nameExpandedAttrs.Add(_checkedAttrs.OrderBy(x => x).First());
                _hasNameExpansionMemory = true;
            }
            // Captured before the loop because BuildNameRoots sets the flag while it runs. The
            // first render then marks node memory as present even if no library had folders to
            // open.
            bool buildNodes = !_hasNameNodeMemory;
            foreach (var lib in _lookupLibs)
            {
                // Roots are opened when no node memory exists yet, or when at least one remembered
                // key belongs to this library. On a first render the first library with folders
                // opens its roots and sets the flag, so the libraries after it follow their own
                // remembered keys.
                bool expandAll = !_hasNameNodeMemory || _nameExpandedNodes.Any(k => k.StartsWith(lib.Id + ":", StringComparison.Ordinal));
                var roots = BuildNameRoots(lib, expandAll);
                var section = BuildNameSection(lib, roots, text, muted, attrBg, border, accent);
                _nameSections.Add(section);
                // A query matching the attribute name or id shows the whole section and is passed
                // down as an ancestor hit, so all its materials stay visible.
                bool attrMatched = q.Length > 0 && ((lib.Name ?? "").ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0 || (lib.Id ?? "").ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0);
                bool any = false;
                foreach (var r in roots) any |= FilterNameNode(r, q, attrMatched);
                bool show = q.Length == 0 || attrMatched || any;
                section.Header.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                // While searching, a section's content follows the match instead of its saved
                // state. With an empty query the saved Expanded flag decides again.
                if (q.Length > 0) { section.Content.Visibility = show ? Visibility.Visible : Visibility.Collapsed; if (section.Glyph != null) section.Glyph.Text = show ? "▾" : "▸"; }
                else { section.Content.Visibility = section.Expanded ? Visibility.Visible : Visibility.Collapsed; if (section.Glyph != null) section.Glyph.Text = section.Expanded ? "▾" : "▸"; }
                if (show) { RowPanel.Children.Add(section.Header); RowPanel.Children.Add(section.Content); shown++; }
            }
            if (shown == 0) { EmptyHint.Text = q.Length > 0 ? "没有匹配的材质，换个关键字试试。" : "至少勾选一个属性。"; EmptyHint.Visibility = Visibility.Visible; }
            else EmptyHint.Visibility = Visibility.Collapsed;
            if (buildNodes) _hasNameNodeMemory = true;
        }

        /// <summary>
        /// Opens every section and folder and rewrites the memory from scratch to match, then saves
        /// at once so the state survives a crash or a forced close.
        /// </summary>
        private void BtnExpandAll_Click(object sender, RoutedEventArgs e)
        {
            if (!_nameOnly) return;
            _hasNameExpansionMemory = true; _hasNameNodeMemory = true;
            _nameExpandedAttrs.Clear(); _nameExpandedNodes.Clear();
            foreach (var section in _nameSections)
            {
                section.Expanded = true;
                section.Content.Visibility = Visibility.Visible;
                if (section.Glyph != null) section.Glyph.Text = "▾";
                _nameExpandedAttrs.Add(section.Id);
                foreach (var node in section.Roots) SetNameNodeState(section.Id, node, true);
            }
            SaveMaterialPickerMemory();
            RowScroll.ScrollToTop();
        }

        /// <summary>
        /// Collapses everything and saves. The expanded-attribute set is left empty but the memory
        /// flag is set, so the default of opening the first attribute does not come back.
        /// </summary>
        private void BtnCollapseAll_Click(object sender, RoutedEventArgs e)
        {
            if (!_nameOnly) return;
            _hasNameExpansionMemory = true; _hasNameNodeMemory = true;
            _nameExpandedAttrs.Clear(); _nameExpandedNodes.Clear();
            foreach (var section in _nameSections)
            {
                section.Expanded = false;
                section.Content.Visibility = Visibility.Collapsed;
                if (section.Glyph != null) section.Glyph.Text = "▸";
                foreach (var node in section.Roots) SetNameNodeState(section.Id, node, false);
            }
            SaveMaterialPickerMemory();
            RowScroll.ScrollToTop();
        }

        /// <summary>
        /// Applies one state down the whole subtree and keeps _nameExpandedNodes in step. Leaves
        /// are skipped because they have no panel or glyph.
        /// </summary>
        void SetNameNodeState(string attrId, NameNode node, bool open)
        {
            if (node == null || node.IsLeaf) return;
            node.Expanded = open;
            if (node.Glyph != null) node.Glyph.Text = open ? "▾" : "▸";
            if (node.ChildrenPanel != null) node.ChildrenPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            string key = NameNodeKey(attrId, node);
            if (open) _nameExpandedNodes.Add(key); else _nameExpandedNodes.Remove(key);
            foreach (var child in node.Children) SetNameNodeState(attrId, child, open);
        }

        /// <summary>
        /// Builds a section header and content panel for one library. Clicking the header toggles
        /// the content and saves the picker memory straight away.
        /// </summary>
        NameAttrSection BuildNameSection(LibraryAttr lib, List<NameNode> roots, Brush textBrush, Brush subBrush, Brush groupBrush, Brush borderBrush, Brush checkedBrush)
        {
            var section = new NameAttrSection { Id = lib.Id, Name = lib.Name, IsOwn = lib.IsOwn, Expanded = _nameExpandedAttrs.Contains(lib.Id) };
            var header = new Border { Background = groupBrush, BorderBrush = borderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 7, 9, 6), Margin = new Thickness(0, 7, 0, 4), Cursor = Cursors.Hand };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var stripe = new Border { Background = checkedBrush, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 1, 0, 1) };
            Grid.SetColumn(stripe, 0); grid.Children.Add(stripe);
            var glyph = new TextBlock { Text = section.Expanded ? "▾" : "▸", Foreground = checkedBrush, FontSize = 15, Width = 20, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(glyph, 1); grid.Children.Add(glyph);
            var name = new TextBlock { Text = lib.Name, Foreground = textBrush, FontSize = 13.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
            Grid.SetColumn(name, 2); grid.Children.Add(name);
            // Counts leaves at every depth, so the header shows how many pickable materials the
            // attribute has, not how many top-level groups.
            int leafCount = CountNameLeaves(roots);
            var tags = new TextBlock { Text = leafCount + " 项 · " + (lib.IsOwn ? "我的属性" : "平台属性"), Foreground = subBrush, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 2, 0) };
            Grid.SetColumn(tags, 3); grid.Children.Add(tags);
            header.Child = grid;
            header.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                section.Expanded = !section.Expanded;
                section.Content.Visibility = section.Expanded ? Visibility.Visible : Visibility.Collapsed;
                glyph.Text = section.Expanded ? "▾" : "▸";
                if (section.Expanded) _nameExpandedAttrs.Add(lib.Id); else _nameExpandedAttrs.Remove(lib.Id);
                _hasNameExpansionMemory = true;
                SaveMaterialPickerMemory();
            };

            var contentPanel = new StackPanel { Margin = new Thickness(8, 2, 0, 8) };
            if (roots.Count == 0) contentPanel.Children.Add(new TextBlock { Text = "这个属性还没有材料。", Foreground = subBrush, FontSize = 11, Margin = new Thickness(7, 8, 7, 8) });
            foreach (var node in roots)
            {
                // Each root adds its header, or its row if it is a leaf, followed by its children
                // panel, matching the layout BuildNameNode uses for nested levels.
                contentPanel.Children.Add(node.Header ?? (UIElement)node.LeafRow);
                if (node.ChildrenPanel != null) contentPanel.Children.Add(node.ChildrenPanel);
            }
            section.Header = header;
            section.Content = contentPanel;
            section.Glyph = glyph;
            section.Roots.AddRange(roots);
            return section;
        }

        /// <summary>
        /// Builds one NameNode per top-level group. When asked, it opens only the first level and
        /// records those keys, leaving deeper folders in their remembered state.
        /// </summary>
        List<NameNode> BuildNameRoots(LibraryAttr lib, bool expandAllRoots)
        {
            var nodes = new List<NameNode>();
            foreach (var g in lib.Groups) { var d = g as Dictionary<string, object>; if (d != null) { var node = BuildNameNode(d, null, "", 0, lib.Id); nodes.Add(node); } }
            if (expandAllRoots && nodes.Count > 0)
            {
                // 只展开第一层，子层保持各自记住的状态。
                foreach (var node in nodes)
                {
                    if (node.IsLeaf) continue;
                    node.Expanded = true;
                    if (node.Glyph != null) node.Glyph.Text = "▾";
                    if (node.ChildrenPanel != null) node.ChildrenPanel.Visibility = Visibility.Visible;
                    _nameExpandedNodes.Add(NameNodeKey(lib.Id, node));
                }
                _hasNameNodeMemory = true;
            }
            return nodes;
        }

        /// <summary>
        /// Builds a picker node recursively; the path joins ancestor names with " / ". Expanded is
        /// read from memory before any element is made, so the glyph and panel start in the right
        /// state. A node without children becomes a leaf row.
        /// </summary>
        NameNode BuildNameNode(Dictionary<string, object> nd, NameNode parent, string parentPath, int depth, string attrId)
        {
            string gid = nd.ContainsKey("id") && nd["id"] != null ? nd["id"].ToString() : "";
            string gname = nd.ContainsKey("name") && nd["name"] != null ? nd["name"].ToString() : gid;
            string path = string.IsNullOrEmpty(parentPath) ? gname : parentPath + " / " + gname;
            var children = nd.ContainsKey("children") ? AsList(nd["children"]) : new List<object>();
            var node = new NameNode { Id = gid, Name = gname, Path = path, Parent = parent };
            node.Expanded = _nameExpandedNodes.Contains(NameNodeKey(attrId, node));

            if (children.Count == 0)
            {
                node.LeafRow = BuildNameLeaf(gname, path);
                return node;
            }

            var text = (Brush)Resources["WText"];
            var muted = (Brush)Resources["WNameMuted"];
            var border = (Brush)Resources["WNameBorder"];
            var accent = (Brush)Resources["WNameAccent"];
            var rootBg = (Brush)Resources["WNameRootBg"];
            var hoverBrush = (Brush)Resources["WNameHover"];

            var glyph = new TextBlock { Text = node.Expanded ? "▾" : "▸", Foreground = accent, FontSize = 14, Width = 18, VerticalAlignment = VerticalAlignment.Center };
            var label = new TextBlock { Text = gname, Foreground = text, FontSize = depth == 0 ? 12.8 : 12, FontWeight = depth == 0 ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            var itemCount = new TextBlock { Text = children.Count + " 项", Foreground = muted, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 2, 0) };
            var gridH = new Grid();
            gridH.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gridH.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridH.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(glyph, 0); gridH.Children.Add(glyph);
            Grid.SetColumn(label, 1); gridH.Children.Add(label);
            Grid.SetColumn(itemCount, 2); gridH.Children.Add(itemCount);
            // Top-level folders are drawn as bordered cards, deeper ones as underlined rows, to
            // show the nesting.
            var header = new Border { Background = depth == 0 ? rootBg : Brushes.Transparent, BorderBrush = border, BorderThickness = depth == 0 ? new Thickness(1) : new Thickness(0, 0, 0, 1), CornerRadius = depth == 0 ? new CornerRadius(6) : new CornerRadius(0), Padding = new Thickness(depth == 0 ? 8 : 4, depth == 0 ? 6 : 4, 6, depth == 0 ? 5 : 3), Margin = new Thickness(0, depth == 0 ? 3 : 1, 0, 1), Cursor = Cursors.Hand, Child = gridH };
            var children2 = new StackPanel { Margin = new Thickness(16, 0, 0, 5), Visibility = node.Expanded ? Visibility.Visible : Visibility.Collapsed };
            node.Header = header; node.ChildrenPanel = children2; node.Glyph = glyph;
            header.MouseEnter += (s, e) => header.Background = hoverBrush;
            header.MouseLeave += (s, e) => header.Background = depth == 0 ? rootBg : Brushes.Transparent;
            // A click toggles only this folder and saves the memory at once.
            header.MouseLeftButtonUp += (s, e) => { e.Handled = true; node.Expanded = !node.Expanded; children2.Visibility = node.Expanded ? Visibility.Visible : Visibility.Collapsed; glyph.Text = node.Expanded ? "▾" : "▸"; string key = NameNodeKey(attrId, node); if (node.Expanded) _nameExpandedNodes.Add(key); else _nameExpandedNodes.Remove(key); _hasNameNodeMemory = true; SaveMaterialPickerMemory(); };
            foreach (var c in children)
            {
                var cd = c as Dictionary<string, object>;
                if (cd == null) continue;
                var child = BuildNameNode(cd, node, path, depth + 1, attrId);
                node.Children.Add(child);
                children2.Children.Add(child.Header ?? (UIElement)child.LeafRow);
                if (child.ChildrenPanel != null) children2.Children.Add(child.ChildrenPanel);
            }
            return node;
        }

        /// <summary>
        /// A leaf row picks its name on double-click. The handler is on both the row's preview
        /// event and the text block. The first one to run marks the event handled, and _picked
        /// blocks any second pick.
        /// </summary>
        Border BuildNameLeaf(string name, string path)
        {
            var text = (Brush)Resources["WText"];
            var fieldBrush = (Brush)Resources["WNameLeafBg"];
            var border = (Brush)Resources["WNameBorder"];
            var hoverBrush = (Brush)Resources["WNameHover"];
            var row = new Border { Background = fieldBrush, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 1, 0, 3), Cursor = Cursors.Hand, ToolTip = path + "\n双击填入材质", Child = new TextBlock { Text = name, Foreground = text, FontSize = 12.2, TextWrapping = TextWrapping.Wrap } };
            row.MouseEnter += (s, e) => row.Background = hoverBrush;
            row.MouseLeave += (s, e) => row.Background = fieldBrush;
            row.PreviewMouseLeftButtonDown += (s, e) => TryPickOnDoubleClick(e, name);
            if (row.Child is TextBlock) ((TextBlock)row.Child).MouseLeftButtonDown += (s, e) => TryPickOnDoubleClick(e, name);
            return row;
        }

        /// <summary>
        /// Filters a picker subtree and returns whether the node stays visible. A match on a folder
        /// name is passed down, so all its leaves show. While searching, a folder opens if a
        /// descendant or ancestor matched and closes otherwise. These changes are not written to
        /// the memory.
        /// </summary>
        bool FilterNameNode(NameNode node, string q, bool ancestorHit)
        {
            bool self = (q == "" || node.Name.ToLowerInvariant().Contains(q));
            bool hit = ancestorHit || self;
            if (node.IsLeaf)
            {
                bool show = q == "" || hit || (node.Name ?? "").ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0 || (node.Path ?? "").ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0;
                if (node.LeafRow != null) node.LeafRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                return show;
            }
            bool any = false;
            foreach (var c in node.Children) if (FilterNameNode(c, q, hit || (node.Name ?? "").ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0)) any = true;
            bool show2 = q == "" || self || any || (node.Name ?? "").ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0 || (node.Path ?? "").ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0;
            if (node.Header != null) node.Header.Visibility = show2 ? Visibility.Visible : Visibility.Collapsed;
            if (node.ChildrenPanel != null)
            {
                if (q != "" && (any || ancestorHit)) node.Expanded = true; else if (q != "") node.Expanded = false;
                node.ChildrenPanel.Visibility = (node.Expanded && show2) ? Visibility.Visible : Visibility.Collapsed;
                if (node.Glyph != null) node.Glyph.Text = node.Expanded ? "▾" : "▸";
            }
            return show2;
        }

        /// <summary>
        /// Recursive leaf count; a top-level leaf counts as one.
        /// </summary>
        static int CountNameLeaves(IEnumerable<NameNode> roots)
        {
            int n = 0;
            foreach (var r in roots) { if (r.IsLeaf) n++; else n += CountNameLeaves(r.Children); }
            return n;
        }

        /// <summary>
        /// Prefers the node id, giving keys like "A1:12", and uses the full path when the id is
        /// empty, as in "A1:Wood / Oak". A null node gives an empty key.
        /// </summary>
        static string NameNodeKey(string attrId, NameNode node)
        {
            if (node == null) return "";
            return !string.IsNullOrEmpty(node.Id) ? attrId + ":" + node.Id : attrId + ":" + node.Path;
        }

        /// <summary>
        /// Falls back to "账号" plus the id when there is no nickname, and marks the user's own
        /// account.
        /// </summary>
        static string ShortName(LibraryAccount acc)
        {
            string name = string.IsNullOrEmpty(acc.Nickname) ? "账号 " + acc.Id : acc.Nickname;
            return acc.IsSelf ? name + "(我)" : name;
        }

        /// <summary>
        /// Collects the leaves of one group with their full paths; folders only add their name to
        /// the path. Convert.ToString turns a null id or name into an empty string.
        /// </summary>
        void WalkLookup(Dictionary<string, object> nd, string parentPath, List<LookupLeaf> leaves)
        {
            string id = nd.ContainsKey("id") ? Convert.ToString(nd["id"]) : "";
            string name = nd.ContainsKey("name") ? Convert.ToString(nd["name"]) : id;
            string path = string.IsNullOrEmpty(parentPath) ? name : parentPath + " / " + name;
            var children = nd.ContainsKey("children") ? AsList(nd["children"]) : new List<object>();
            if (children.Count == 0)
            {
                leaves.Add(new LookupLeaf { Id = id, Name = name, Path = path });
                return;
            }
            foreach (var c in children)
            {
                var cd = c as Dictionary<string, object>;
                if (cd != null) WalkLookup(cd, path, leaves);
            }
        }

        // ====== 价格库树 ======

        private void ApplyLoaded(Task<CloudClient.Resp> t)
        {
            BtnSave.IsEnabled = true;
            try
            {
                var r = t.Result;
                if (!r.Ok) { EmptyHint.Text = "读取失败：" + (r.Message ?? "HTTP " + r.Status); return; }
                _nickname = r.Get("nickname") ?? "";
                string phone = r.Get("phone") ?? "";
                var attr = r.Obj("attribute");
                _attributeName = attr != null && attr.ContainsKey("name") && attr["name"] != null ? attr["name"].ToString() : "";
                UserText.Text = (_attributeName.Length > 0 ? _attributeName + " · " : "")
                                + (string.IsNullOrEmpty(_nickname) ? "未设置昵称" : _nickname)
                                + (string.IsNullOrEmpty(phone) ? "" : "（" + phone + "）");
                _modes.Clear();
                // Must come before BuildNode, because BuildLeaf fills each mode box from this
                // list.
                _modes.AddRange(QuoteService.CalcModes);

                var saved = new Dictionary<string, Dictionary<string, object>>();
                var prices = r.Arr("prices");
                if (prices != null)
                {
                    foreach (var p in prices)
                    {
                        var d = p as Dictionary<string, object>;
                        if (d == null) continue;
                        string id = d.ContainsKey("materialId") ? d["materialId"].ToString() : null;
                        if (!string.IsNullOrEmpty(id)) saved[id] = d;
                    }
                }
                var groups = r.Arr("groups");
                if (groups == null || groups.Count == 0)
                {
                    EmptyHint.Text = "服务端没有材料清单（data\\materials.json）";
                    return;
                }
                EmptyHint.Visibility = Visibility.Collapsed;
                foreach (var g in groups)
                {
                    var gd = g as Dictionary<string, object>;
                    if (gd == null) continue;
                    string gid = gd.ContainsKey("id") ? gd["id"].ToString() : "";
                    string gname = gd.ContainsKey("name") ? gd["name"].ToString() : gid;
                    // Top-level groups pass their own name as the path, so a child's path becomes
                    // "Group / Child".
                    var node = BuildNode(gd, null, gname, 0, saved);
                    node.Path = gname;
                    _roots.Add(node);
                    if (node.Leaf != null) RowPanel.Children.Add(node.Leaf.Container);
                    else
                    {
                        if (node.Header != null) RowPanel.Children.Add(node.Header);
                        if (node.ChildrenPanel != null) RowPanel.Children.Add(node.ChildrenPanel);
                    }
                }
                // An account without a nickname is asked for one after the tree is shown.
                if (!_nameOnly && string.IsNullOrEmpty(_nickname)) AskNickname();
            }
            catch (Exception ex) { EmptyHint.Text = "读取异常：" + ex.Message; }
        }

        /// <summary>
        /// Strings are excluded because a string also enumerates its characters. Null or other
        /// non-enumerable values give an empty list.
        /// </summary>
        static List<object> AsList(object v)
        {
            var list = new List<object>();
            var items = v as IEnumerable;
            if (items != null && !(v is string))
                foreach (var o in items) list.Add(o);
            return list;
        }

        /// <summary>
        /// Builds the editable tree recursively. A node without children becomes a leaf holding its
        /// saved price. A folder gets a clickable header and children panel, and collects every
        /// descendant leaf into AllLeaves. Top-level folders start open and deeper ones closed.
        /// Colours are set by resource reference, so these rows follow theme changes without a
        /// rebuild.
        /// </summary>
        NodeUi BuildNode(Dictionary<string, object> nd, NodeUi parent, string path, int depth, Dictionary<string, Dictionary<string, object>> saved)
        {
            string id = nd.ContainsKey("id") && nd["id"] != null ? nd["id"].ToString() : "";
            string name = nd.ContainsKey("name") && nd["name"] != null ? nd["name"].ToString() : id;
            var children = nd.ContainsKey("children") ? AsList(nd["children"]) : new List<object>();
            var node = new NodeUi { Id = id, Name = name, Path = path, Parent = parent };

            if (children.Count == 0)
            {
                var leaf = BuildLeaf(id, name, path, saved != null && saved.ContainsKey(id) ? saved[id] : null, node, depth);
                node.Leaf = leaf;
                node.AllLeaves.Add(leaf);
                _allLeaves.Add(leaf);
                return node;
            }

            var grid = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0, 2, 0, 2), MinHeight = 24 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var glyph = new TextBlock { Text = "▸", Foreground = new SolidColorBrush(Color.FromRgb(47, 125, 125)), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0) };
            var label = new TextBlock { Text = name + "（" + children.Count + "）", FontSize = 12, FontWeight = depth == 0 ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "WText");
            var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titlePanel.Children.Add(glyph);
            titlePanel.Children.Add(label);
            Grid.SetColumn(titlePanel, 0); grid.Children.Add(titlePanel);
            var countText = new TextBlock { Text = children.Count + " 个子项", FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            countText.SetResourceReference(TextBlock.ForegroundProperty, "WSubText");
            Grid.SetColumn(countText, 1); grid.Children.Add(countText);

            var header = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(0, 2, 0, 2), Cursor = Cursors.Hand };
            if (depth == 0) header.SetResourceReference(Border.BackgroundProperty, "WGroupBg");
            header.Child = grid;
            var childrenPanel = new StackPanel { Margin = new Thickness(12, 0, 0, 4), Visibility = depth == 0 ? Visibility.Visible : Visibility.Collapsed };
            node.Header = header; node.ChildrenPanel = childrenPanel; node.Glyph = glyph;
            node.Expanded = depth == 0;
            if (depth == 0) glyph.Text = "▾";
            header.MouseLeftButtonUp += (s, e) => ToggleNode(node);

            foreach (var c in children)
            {
                var cd = c as Dictionary<string, object>;
                if (cd == null) continue;
                string cid = cd.ContainsKey("id") && cd["id"] != null ? cd["id"].ToString() : "";
                string cname = cd.ContainsKey("name") && cd["name"] != null ? cd["name"].ToString() : cid;
                var child = BuildNode(cd, node, path + " / " + cname, depth + 1, saved);
                node.Children.Add(child);
                node.AllLeaves.AddRange(child.AllLeaves);
                // A child folder contributes its header and a child leaf its row; a folder's
                // children panel follows its header.
                childrenPanel.Children.Add(child.Header ?? child.Leaf.Container);
                if (child.ChildrenPanel != null) childrenPanel.Children.Add(child.ChildrenPanel);
            }
            return node;
        }

        /// <summary>
        /// Flips one folder only; its children keep their own states.
        /// </summary>
        void ToggleNode(NodeUi node)
        {
            if (node == null || node.ChildrenPanel == null) return;
            node.Expanded = !node.Expanded;
            node.ChildrenPanel.Visibility = node.Expanded ? Visibility.Visible : Visibility.Collapsed;
            node.Glyph.Text = node.Expanded ? "▾" : "▸";
        }

        /// <summary>
        /// Makes the UI for one material. In picker mode it is a plain name row picked by
        /// double-click, with no price boxes. Otherwise it is a four-column row: name, price box,
        /// mode box and note box. BuildSnapshot later reads these boxes.
        /// </summary>
        Leaf BuildLeaf(string materialId, string leafName, string path, Dictionary<string, object> saved, NodeUi node, int depth)
        {
            var leaf = new Leaf { MaterialId = materialId, Name = leafName, Path = path, Node = node };
            string display = string.IsNullOrEmpty(leafName) ? path : leafName;

            if (_nameOnly)
            {
                var nameText = new TextBlock { Text = display, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0) };
                nameText.SetResourceReference(TextBlock.ForegroundProperty, "WText");
                nameText.ToolTip = path;
                var row = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 2), Cursor = Cursors.Hand, ToolTip = path + "\n双击填入材质", Child = nameText };
                row.MouseEnter += (s, e) => row.SetResourceReference(Border.BackgroundProperty, "WHover");
                row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;
                nameText.MouseLeftButtonDown += (s, e) => TryPickOnDoubleClick(e, leafName);
                row.PreviewMouseLeftButtonDown += (s, e) => TryPickOnDoubleClick(e, leafName);
                leaf.Container = row;
                return leaf;
            }

            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6), MinHeight = 28 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var label = new TextBlock { Text = display, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "WText");
            label.ToolTip = path;
            if (depth == 0) label.FontWeight = FontWeights.SemiBold;
            Grid.SetColumn(label, 0); grid.Children.Add(label);

            // The saved price is shown as its text; with no saved entry the box starts empty, and
            // empty rows are skipped when saving.
            var price = new TextBox { Style = (Style)Resources["CellBox"], Margin = new Thickness(8, 0, 8, 0), Text = saved != null && saved["price"] != null ? saved["price"].ToString() : "" };
            Grid.SetColumn(price, 1); grid.Children.Add(price);

            var mode = new ComboBox { Style = (Style)Resources["CellCombo"], Margin = new Thickness(0, 0, 8, 0) };
            foreach (var m in _modes) mode.Items.Add(m);
            // The saved mode is normalised first. If it is not in the list the first mode is
            // chosen, and with an empty list nothing is selected.
            string savedMode = QuoteService.NormalizeMode(saved != null && saved["mode"] != null ? saved["mode"].ToString() : "");
            mode.SelectedItem = _modes.Contains(savedMode) ? savedMode : (_modes.Count > 0 ? _modes[0] : null);
            Grid.SetColumn(mode, 2); grid.Children.Add(mode);

            var note = new TextBox { Style = (Style)Resources["CellBox"], Text = saved != null && saved["note"] != null ? saved["note"].ToString() : "" };
            Grid.SetColumn(note, 3); grid.Children.Add(note);

            leaf.Container = grid;
            leaf.Price = price;
            leaf.Mode = mode;
            leaf.Note = note;
            return leaf;
        }

        /// <summary>
        /// Acts only on the second click of a double-click. Marking the event handled keeps the
        /// second registered handler from acting on the same click.
        /// </summary>
        void TryPickOnDoubleClick(MouseButtonEventArgs e, string name)
        {
            if (e.ClickCount != 2) return;
            if (_picked) return;
            e.Handled = true;
            AppGuard.Breadcrumb("材质选择器：双击命中 " + name);
            PickName(name);
        }

        /// <summary>
        /// Close runs in finally, so the window closes even if the callback throws.
        /// </summary>
        void PickName(string name)
        {
            if (_picked) return;
            _picked = true;
            try { if (_onPick != null) _onPick(name); }
            finally { Close(); }
        }

        /// <summary>
        /// Asks for a nickname. Cancelling leaves a status note. A trimmed length outside 2–20
        /// shows a warning and asks again, repeating until the name is valid or the dialog is
        /// cancelled. The save request runs on the calling thread, so the window waits for the
        /// reply.
        /// </summary>
        void AskNickname()
        {
            string nick = RenameDialog.Show("设置中文昵称", "", "以后调取报价时会显示这个名字（2-20 个字），客户能看清是谁家的价");
            if (nick == null) { StatusText.Text = "还没设置昵称，报价调取时无法标注来源"; return; }
            nick = nick.Trim();
            if (nick.Length < 2 || nick.Length > 20)
            {
                MessageBox.Show("昵称需 2-20 个字，请重新设置。", "价格库", MessageBoxButton.OK, MessageBoxImage.Warning);
                AskNickname();
                return;
            }
            try
            {
                // Backslash and double quote are escaped by hand, since the JSON body is built as
                // a string.
                string body = "{\"nickname\":\"" + nick.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
                var r = CloudClient.Post("/account/nickname", body, CloudSession.Token, 8000);
                if (r.Ok)
                {
                    _nickname = nick;
                    CloudSession.SetNickname(nick);  // 同步到账号中心
                    UserText.Text = (_attributeName.Length > 0 ? _attributeName + " · " : "") + nick;
                    StatusText.Text = "昵称已保存：" + nick;
                }
                else StatusText.Text = "昵称保存失败：" + (r.Message ?? "HTTP " + r.Status);
            }
            catch (Exception ex) { StatusText.Text = "昵称保存异常：" + ex.Message; }
        }

        // 搜索：按名称和路径部分匹配过滤
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Lookup mode renders again with the new query. The price library filters its existing
            // rows in place, so prices typed but not yet saved are kept.
            try
            {
                if (_lookupMode) { RenderLookup(); return; }
                string q = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
                foreach (var node in _roots) FilterNode(node, q, false);
            }
            catch { }
        }

        /// <summary>按关键字树形过滤，返回本节点（及子节点）是否可见。</summary>
        bool FilterNode(NodeUi node, string q, bool ancestorHit)
        {
            bool self = (q == "" || node.Name.ToLowerInvariant().Contains(q));
            bool hit = ancestorHit || self;
            if (node.Leaf != null)
            {
                bool show = q == "" || hit || node.Name.ToLowerInvariant().Contains(q) || (node.Path ?? "").ToLowerInvariant().Contains(q);
                node.Leaf.Container.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                return show;
            }
            bool any = false;
            foreach (var c in node.Children)
                if (FilterNode(c, q, hit || node.Name.ToLowerInvariant().Contains(q))) any = true;
            // A folder shows if the query is empty, its own name matches, or any child is visible.
            bool show2 = q == "" || self || any;
            if (node.Header != null) node.Header.Visibility = show2 ? Visibility.Visible : Visibility.Collapsed;
            if (node.ChildrenPanel != null)
            {
                if (q != "" && any) node.Expanded = true;
                node.ChildrenPanel.Visibility = (node.Expanded && show2) ? Visibility.Visible : Visibility.Collapsed;
                if (node.Glyph != null) node.Glyph.Text = node.Expanded ? "▾" : "▸";
            }
            return show2;
        }

        // ====== 保存 ======

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Validation failure puts the message on the status line and sends nothing.
            string err;
            var snapshot = BuildSnapshot(out err);
            if (snapshot == null) { StatusText.Text = err; return; }
            SaveSnapshot(snapshot, "已保存");
        }

        /// <summary>收集每个已填单价的材料的单价 / 计价方式 / 备注；单价为空的行跳过。</summary>
        List<Dictionary<string, object>> BuildSnapshot(out string error)
        {
            error = null;
            var list = new List<Dictionary<string, object>>();
            foreach (var l in _allLeaves)
            {
                if (l.Price == null) continue;
                string ptxt = (l.Price.Text ?? "").Trim();
                if (ptxt == "") continue;
                double pv;
                if (!double.TryParse(ptxt, out pv) || pv < 0) { error = "「" + l.Path + "」的单价不是有效数字：" + ptxt; return null; }
                list.Add(new Dictionary<string, object> {
                    { "materialId", l.MaterialId },
                    { "price", pv },
                    { "mode", l.Mode.SelectedItem == null ? "" : l.Mode.SelectedItem.ToString() },
                    { "note", (l.Note.Text ?? "").Trim() },
                    { "name", l.Path }
                });
            }
            return list;
        }

        /// <summary>
        /// Posts the items one request at a time on a background task, counting successes and
        /// failures and keeping the last error. Save and import stay disabled until the counts are
        /// shown.
        /// </summary>
        void SaveSnapshot(List<Dictionary<string, object>> snapshot, string successPrefix)
        {
            if (snapshot == null || snapshot.Count == 0)
            { StatusText.Text = "没有可提交的价格（单价为空的行不会提交）"; return; }

            BtnSave.IsEnabled = false;
            BtnImport.IsEnabled = false;
            StatusText.Text = "保存中…";
            Task.Run(() =>
            {
                int ok = 0, fail = 0;
                string lastErr = null;
                foreach (var it in snapshot)
                {
                    // Text fields go through Esc; the price is the parsed number written straight
                    // into the JSON.
                    var sb = new StringBuilder("{");
                    sb.Append("\"materialId\":\"" + Esc(it["materialId"].ToString()) + "\",");
                    sb.Append("\"price\":" + it["price"] + ",");
                    sb.Append("\"mode\":\"" + Esc(it["mode"].ToString()) + "\",");
                    sb.Append("\"note\":\"" + Esc(it["note"].ToString()) + "\"}");
                    var r = CloudClient.Post("/price/save", sb.ToString(), CloudSession.Token, 8000);
                    if (r.Ok) ok++; else { fail++; lastErr = r.Message ?? ("HTTP " + r.Status); }
                }
                return new object[] { ok, fail, lastErr };
            }).ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
            {
                BtnSave.IsEnabled = true; BtnImport.IsEnabled = true;
                try
                {
                    var res = t.Result;
                    int ok = (int)res[0], fail = (int)res[1];
                    // With 10 items and 2 failures the status reads as 8 succeeded and 2 failed,
                    // followed by the last error message.
                    StatusText.Text = fail == 0
                        ? (successPrefix + " " + ok + " 条价格")
                        : (successPrefix + "成功 " + ok + " 条，失败 " + fail + " 条：" + (res[2] ?? ""));
                }
                catch (Exception ex) { StatusText.Text = "保存异常：" + ex.Message; }
            })));
        }

        /// <summary>
        /// Exports the filled rows as JSON. Unlike BuildSnapshot, rows with an invalid price are
        /// skipped silently instead of stopping the export. The file holds a format tag, version,
        /// export time, nickname and the price list, and is written as UTF-8 without a BOM.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (_allLeaves.Count == 0) { StatusText.Text = "价格库还没读取出来，先点刷新"; return; }
            var items = new List<Dictionary<string, object>>();
            foreach (var l in _allLeaves)
            {
                if (l.Price == null) continue;
                string ptxt = (l.Price.Text ?? "").Trim();
                if (ptxt == "") continue;
                double pv;
                if (!double.TryParse(ptxt, out pv) || pv < 0) continue;
                items.Add(new Dictionary<string, object> {
                    { "materialId", l.MaterialId },
                    { "name", l.Path },
                    { "price", pv },
                    { "mode", l.Mode.SelectedItem == null ? "" : l.Mode.SelectedItem.ToString() },
                    { "note", (l.Note.Text ?? "").Trim() }
                });
            }
            if (items.Count == 0)
            {
                StatusText.Text = "当前没有填过价格，导出的文件会是空的";
                MessageBox.Show("当前价格库没有任何已填价格，先填几行再导出。", "价格库", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出价格库",
                Filter = "Start 价格库 (*.json)|*.json|所有文件 (*.*)|*.*",
                FileName = "价格库_" + SafeFileName(string.IsNullOrEmpty(_nickname) ? "账号" : _nickname)
                           + "_" + DateTime.Now.ToString("yyyyMMdd") + ".json",
                AddExtension = true,
                DefaultExt = ".json"
            };
            if (dlg.ShowDialog(this) != true) return;
            var doc = new Dictionary<string, object> {
                { "format", "start-price-library" },
                { "version", 1 },
                { "exportedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "nickname", _nickname ?? "" },
                { "prices", items }
            };
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string json = ser.Serialize(doc);
                File.WriteAllText(dlg.FileName, json, new UTF8Encoding(false));
                StatusText.Text = "已导出 " + items.Count + " 条价格：" + dlg.FileName;
            }
            catch (Exception ex) { StatusText.Text = "导出失败：" + ex.Message; }
        }

        /// <summary>
        /// Imports a JSON file. Entries are read from "prices", or else "items", and matched to
        /// current leaves by materialId. Unknown ids and invalid or negative prices are skipped.
        /// After confirmation the matches fill the boxes, and then the whole table is saved.
        /// </summary>
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            if (_allLeaves.Count == 0) { StatusText.Text = "价格库还没读取出来，先点刷新"; return; }
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "导入价格库",
                Filter = "Start 价格库 (*.json)|*.json|所有文件 (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != true) return;

            int applied;
            List<Dictionary<string, object>> snapshot;
            string buildError;
            try
            {
                // A leading BOM is stripped before parsing, since the file may carry one.
                string text = File.ReadAllText(dlg.FileName, Encoding.UTF8).TrimStart('\uFEFF');
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.Deserialize<Dictionary<string, object>>(text);
                if (root == null) { StatusText.Text = "文件内容不是有效 JSON"; return; }
                object rawItems = null;
                if (root.ContainsKey("prices")) rawItems = root["prices"];
                else if (root.ContainsKey("items")) rawItems = root["items"];
                var arr = rawItems as System.Collections.IEnumerable;
                if (arr == null || rawItems is string) { StatusText.Text = "文件里没有 prices 数组"; return; }
                var byId = new Dictionary<string, Leaf>();
                foreach (var l in _allLeaves) byId[l.MaterialId] = l;
                var pending = new List<KeyValuePair<Leaf, Dictionary<string, object>>>();
                foreach (var entry in arr)
                {
                    var d = entry as Dictionary<string, object>;
                    if (d == null) continue;
                    string id = d.ContainsKey("materialId") && d["materialId"] != null ? d["materialId"].ToString() : "";
                    Leaf leaf;
                    if (string.IsNullOrEmpty(id) || !byId.TryGetValue(id, out leaf)) continue;
                    double pv;
                    if (!double.TryParse(d.ContainsKey("price") && d["price"] != null ? d["price"].ToString() : "", out pv) || pv < 0) continue;
                    pending.Add(new KeyValuePair<Leaf, Dictionary<string, object>>(leaf, d));
                }
                // Nothing has been changed before this confirmation, so declining leaves the table
                // as it was.
                if (pending.Count == 0) { StatusText.Text = "文件里没有能匹配当前材料清单的价格"; return; }
                if (MessageBox.Show("导入会用文件里的价格覆盖当前同名材料；当前多出来的材料不会删除。继续？", "导入价格库", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                foreach (var pair in pending)
                {
                    var l = pair.Key; var d = pair.Value;
                    double pv; double.TryParse(d["price"].ToString(), out pv);
                    // Written with the invariant culture and up to four decimals, so 12.34567
                    // becomes "12.3457".
                    l.Price.Text = pv.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                    string mode = d.ContainsKey("mode") && d["mode"] != null ? d["mode"].ToString() : "";
                    // A mode is applied only if it equals one of the box's items exactly;
                    // otherwise the current selection stays.
                    if (!string.IsNullOrEmpty(mode))
                        foreach (var it in l.Mode.Items) if (it != null && it.ToString() == mode) { l.Mode.SelectedItem = it; break; }
                    string note = d.ContainsKey("note") && d["note"] != null ? d["note"].ToString() : "";
                    // Notes longer than 200 characters are cut to their first 200.
                    l.Note.Text = note.Length > 200 ? note.Substring(0, 200) : note;
                }
                applied = pending.Count;
            }
            catch (Exception ex) { StatusText.Text = "导入失败：" + ex.Message; return; }
            // The snapshot covers every filled row in the table, not only the imported ones, so an
            // invalid row anywhere stops the save.
            snapshot = BuildSnapshot(out buildError);
            if (snapshot == null) { StatusText.Text = buildError + "；已填的行没有提交"; return; }
            SaveSnapshot(snapshot, "已导入 " + applied + " 条并保存");
        }

        /// <summary>
        /// Copies another account's price library into this one. The phone and password from
        /// PriceSyncWindow are sent to the server, and on success the tree is reloaded. The status
        /// is set after LoadData starts, and LoadData does not write to the status line, so the
        /// server's message stays visible.
        /// </summary>
        private void BtnSync_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(CloudSession.Token)) { StatusText.Text = "请先登录账号"; return; }
            var dlg = new PriceSyncWindow { Owner = this };
            if (dlg.ShowDialog() != true) return;
            BtnSync.IsEnabled = false;
            // Only a masked phone number is shown in the status line.
            StatusText.Text = "正在从 " + MaskPhone(dlg.PhoneValue) + " 同步价格库…";
            string body = "{\"phone\":\"" + Esc(dlg.PhoneValue) + "\",\"pwd\":\"" + Esc(dlg.PasswordValue) + "\"}";
            Task.Run(() => CloudClient.Post("/price/import-account", body, CloudSession.Token, 12000))
                .ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
                {
                    BtnSync.IsEnabled = true;
                    try
                    {
                        var r = t.Result;
                        if (!r.Ok) { StatusText.Text = "同步失败：" + (r.Message ?? "HTTP " + r.Status); return; }
                        string w = r.Get("message") ?? "已同步";
                        LoadData();
                        StatusText.Text = w + "（已刷新）";
                    }
                    catch (Exception ex) { StatusText.Text = "同步异常：" + ex.Message; }
                })));
        }

        /// <summary>
        /// Replaces each character not allowed in file names with '_'; an empty name falls back to
        /// the default account word.
        /// </summary>
        static string SafeFileName(string s)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return string.IsNullOrEmpty(s) ? "账号" : s;
        }

        /// <summary>
        /// Keeps the first three and last four digits, so "12345678901" becomes "123****8901". Null
        /// returns an empty string, and shorter input is returned as is.
        /// </summary>
        static string MaskPhone(string phone)
        {
            return (!string.IsNullOrEmpty(phone) && phone.Length >= 7)
                ? phone.Substring(0, 3) + "****" + phone.Substring(phone.Length - 4)
                : (phone ?? "");
        }

        /// <summary>
        /// Escapes backslash and double quote for the hand-built JSON bodies and turns newlines
        /// into spaces; null becomes empty.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " "); }

        // ====== 数据结构 ======

        private class Leaf
        {
            /// <summary>
            /// Server material id; it keys saved prices, import matching and the save request.
            /// </summary>
            public string MaterialId;
            public string Name;
            public string Path;
            /// <summary>
            /// The row placed into the panel. The three boxes below are null for picker rows, which
            /// is why BuildSnapshot and export skip leaves without a price box.
            /// </summary>
            public FrameworkElement Container;
            public TextBox Price;
            public ComboBox Mode;
            public TextBox Note;
            public NodeUi Node;
        }

        private class NodeUi
        {
            /// <summary>
            /// A node either has Leaf set, for a material, or Header, ChildrenPanel and Glyph set,
            /// for a folder.
            /// </summary>
            public string Id;
            public string Name;
            public string Path;
            public bool Expanded;
            public FrameworkElement Header;
            public StackPanel ChildrenPanel;
            public TextBlock Glyph;
            public Leaf Leaf;
            public NodeUi Parent;
            public readonly List<NodeUi> Children = new List<NodeUi>();
            /// <summary>
            /// Every leaf at any depth under this node, built up from the children in BuildNode.
            /// </summary>
            public readonly List<Leaf> AllLeaves = new List<Leaf>();
        }

        private class LookupLeaf
        {
            /// <summary>
            /// Leaf id used to look up an account's entry in its Prices map.
            /// </summary>
            public string Id;
            public string Name;
            public string Path;
        }

        private class LookupMergeItem
        {
            /// <summary>
            /// One chip in a merged row: a library, one of its accounts, and the leaf whose price
            /// is shown.
            /// </summary>
            public LibraryAttr Lib;
            public LibraryAccount Acc;
            public LookupLeaf Leaf;
        }

        private class LookupMerge
        {
            /// <summary>
            /// First-seen display path of the group; grouping itself uses PathKey.
            /// </summary>
            public string Path;
            public readonly List<LookupMergeItem> Items = new List<LookupMergeItem>();
            public readonly List<string> AttrNames = new List<string>();
        }

        private class NameNode
        {
            /// <summary>
            /// Picker tree node. Folders carry Header, ChildrenPanel and Glyph; leaves carry
            /// LeafRow.
            /// </summary>
            public string Id;
            public string Name;
            public string Path;
            public bool Expanded;
            public Border Header;
            public StackPanel ChildrenPanel;
            public TextBlock Glyph;
            public Border LeafRow;
            public NameNode Parent;
            /// <summary>
            /// Leaf status depends on built children, so a group whose child entries are not
            /// dictionaries counts as a leaf.
            /// </summary>
            public bool IsLeaf { get { return Children.Count == 0; } }
            public readonly List<NameNode> Children = new List<NameNode>();
        }

        private class NameAttrSection
        {
            /// <summary>
            /// Library id; it prefixes every node key of the section and is what the section memory
            /// records.
            /// </summary>
            public string Id;
            public string Name;
            public bool IsOwn;
            public bool Expanded;
            public Border Header;
            public StackPanel Content;
            public TextBlock Glyph;
            public readonly List<NameNode> Roots = new List<NameNode>();
        }
    }
}
