/*
 * Compares the rows of a quote against cloud price libraries and fills the rows with prices from
 * chosen accounts or from the cheapest account on each row, then exports spreadsheets. The
 * constructor snapshots every row and calls LoadAll, which fetches the viewable attributes and
 * accounts; ApplyTargets picks a default selection and builds the checkbox pane. Later selection
 * changes pass through a short debounce timer into FetchSelected or BtnBestPrice_Click, which post
 * the selection. ApplyPrices or ApplyBestPrice then turn the response into material leaves, groups
 * and per-account price data, and BuildTable matches each row's material to a leaf and draws the
 * grid. Quote rows are changed in place, reverted from the _originals snapshots, and every change
 * is reported through the optional callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using Start.Cloud;
using Microsoft.Win32;
using System.IO;
using System.Windows.Controls.Primitives;

namespace Start
{
    public partial class FactoryQuoteWindow : Window
    {
        /// <summary>
        /// One leaf of a material tree, created only by WalkMatNode. The material id is used alone
        /// as the key into every account's Prices, while "attr|id" is the form stored in _leafKeys
        /// and in manual choices.
        /// </summary>
        class MatLeaf
        {
            public string Id;            // 材料/工艺 id
            public string Group;         // 末级大项名
            public string Child;         // 末级自身名
            public string Display;       // 完整路径（用于展示）：厚度 子项 大项
            public string Compact;       // 无空白版通用路径（用于搜索与匹配）
            public string Attr;          // 所属属性（对接 id）
            public string AttrName;      // 属性中文名
        }

        /// <summary>
        /// Entry created for each account checkbox by BuildTargetPane; the whole list is cleared
        /// and refilled every time the pane is rebuilt.
        /// </summary>
        class FactoryUi
        {
            public long Id;
            public string Name;
            public string Phone;
            public string Location;
            public string Contact;
            public string Attr;          // 对接属性
            public string AttrName;      // 属性中文名
            public CheckBox Box;
        }

        /// <summary>
        /// Prices of one account inside one attribute, built by ParseLibraries; an account that
        /// appears under two attributes gives two entries with the same Id. Each price node is a
        /// dictionary whose "price", "mode" and "note" keys are read by the table, the fill methods
        /// and the exports.
        /// </summary>
        class FactoryData
        {
            public long Id;
            public string Name;
            public string Phone;
            public string Location;
            public string Contact;
            public string Attr;                                   // 对接属性
            public string AttrName;                               // 属性中文名
            /// <summary>
            /// MaxValue stays when no creation time parses, so such an account loses every tie
            /// against an account with a real date.
            /// </summary>
            public DateTime CreatedAt = DateTime.MaxValue;        // 账号注册时间；一旦同价，更早注册的优先
            // materialId -> node
            public Dictionary<string, Dictionary<string, object>> Prices =
                new Dictionary<string, Dictionary<string, object>>();
        }

        // 一个属性下的一个大项（材料挑选器的分组）
        class AttrGroup
        {
            public string Attr;          // 对接 id
            public string AttrName;      // 属性中文名
            public string Group;         // 末级大项名
            public List<MatLeaf> Leaves = new List<MatLeaf>();
        }

        /// <summary>
        /// Result of FindBest: the winning account, its unit price, the row total computed with
        /// that price, and the raw mode string as the account sent it (mapped later by MapMode).
        /// </summary>
        class BestChoice
        {
            public FactoryData Factory;
            public double UnitPrice;
            public double Total;
            public string Mode;
        }

        /// <summary>
        /// One per quote row, rebuilt by every BuildTable call in the same order as _rows; Leaf is
        /// null when nothing matched or the user chose "none" in the picker.
        /// </summary>
        class RowMatch
        {
            public QuoteItem Item;
            public string Raw;
            public MatLeaf Leaf;
            public bool Converted;       // Leaf 只是兜底推荐，还没有用户确认
            public string Attr;          // leaf 所属属性 attr（Leaf 为 null 时为空）
            public string AttrName;      // leaf 所属属性中文名
            /// <summary>
            /// Filled from the row's CalcMode at BuildTable time, so after a fill has changed the
            /// row it holds the filled mode until the row is restored and the table rebuilt.
            /// </summary>
            public string OriginalCalcMode; // 合计逻辑不会被厂家返回的单位覆盖
        }

        /// <summary>
        /// Snapshot of exactly the five fields that a fill overwrites, taken once per row and
        /// written back by RestoreOriginal.
        /// </summary>
        class RowOriginal
        {
            public double UnitPrice;
            public string CalcMode;
            public string Material;
            public bool MaterialFuzzy;
            public string QuoteFactoryName;
        }

        /// <summary>
        /// Stored in the Tag of each priced cell so the double-click handler can find both the row
        /// and the account without searching.
        /// </summary>
        class PriceCellTag
        {
            public RowMatch Match;
            public FactoryData Factory;
        }

        readonly List<QuoteItem> _rows;
        readonly List<MatLeaf> _leaves = new List<MatLeaf>();
        readonly List<FactoryUi> _factoryUis = new List<FactoryUi>();
        readonly List<RowMatch> _matches = new List<RowMatch>();
        readonly List<AttrGroup> _groups = new List<AttrGroup>();
        readonly HashSet<string> _leafKeys = new HashSet<string>(); // 料库里有报价的 attr|id
        List<FactoryData> _data;
        readonly Func<string, List<QuoteItem>, Action<int, int>, Task> _exportOne;
        readonly Action _onPricesChanged;
        readonly bool _ownLibrary;
        /// <summary>
        /// Per-row manual material choice: "attr|id", or an empty string meaning the user chose
        /// none. While a row has an entry, automatic matching is skipped for it, and nothing in
        /// this window removes entries, so a choice survives refetches and reloads.
        /// </summary>
        readonly Dictionary<QuoteItem, string> _manualLeaf = new Dictionary<QuoteItem, string>();
        /// <summary>
        /// Keys are "attrId:accountId", so one account checked under two attributes counts as two
        /// entries toward the 30-account limit.
        /// </summary>
        readonly HashSet<string> _checkedAccounts = new HashSet<string>();
        readonly HashSet<string> _checkedAttrs = new HashSet<string>();
        /// <summary>
        /// Row to account Id chosen by ApplyFactory or a cell double-click; it drives the
        /// highlighted cell and is re-applied by ReapplyPicks after each refetch.
        /// </summary>
        readonly Dictionary<QuoteItem, long> _rowPickFactory = new Dictionary<QuoteItem, long>();
        /// <summary>
        /// Filled once in the constructor; every restore path reads from here, so a row missing
        /// from this map can never be reverted.
        /// </summary>
        readonly Dictionary<QuoteItem, RowOriginal> _originals = new Dictionary<QuoteItem, RowOriginal>();
        Popup _picker;
        /// <summary>材质替换选择器。</summary>
        internal Popup Picker { get { return _picker; } }
        LibraryTargets _targets;        // 当前账号可查看的属性和账号
        /// <summary>
        /// While true, checkbox handlers ignore their events and UpdateTargetSummary does not
        /// schedule a fetch; BuildTargetPane raises it around the rebuild of the pane.
        /// </summary>
        bool _suppressTargetChange;
        AppTheme _lastTheme;
        DispatcherTimer _themeTimer;
        bool _ready;                    // 权限读取完成，可以开始拉价格
        bool _bestOnly;                 // 当前是否在展示最低价结果
        DispatcherTimer _autoFetchTimer;
        int _fetchSeq;                  // 只采用最后一次拉取，避免快速勾选时旧结果覆盖新结果
        /// <summary>
        /// Carries LoadAll's argument across the asynchronous targets request; ApplyTargets reads
        /// it once and clears it.
        /// </summary>
        bool _preserveSelectionOnReload;

        /// <summary>
        /// rows is the caller's list and its items are edited in place by every fill; exportOne
        /// receives a file path, the rows to write and a progress callback (current, total);
        /// onPricesChanged is called after each change to the rows.
        /// </summary>
        public FactoryQuoteWindow(List<QuoteItem> rows,
            Func<string, List<QuoteItem>, Action<int, int>, Task> exportOne = null,
            Action onPricesChanged = null,
            bool ownLibrary = false)
        {
            InitializeComponent();
            TextInputFix.Attach(this);
            _rows = rows ?? new List<QuoteItem>();
            _exportOne = exportOne;
            _onPricesChanged = onPricesChanged;
            _ownLibrary = ownLibrary;
            Topmost = false;
            // Called three times because the window may have no native handle yet at construction;
            // each call returns early when the host handle is missing and only assigns the owner
            // when it differs.
            AttachToCdrMainWindow();
            SourceInitialized += delegate { AttachToCdrMainWindow(); };
            Loaded += delegate { AttachToCdrMainWindow(); };

            if (_ownLibrary)
            {
                TitleMain.Text = "引用我的价格库";
                TitleSub.Text = "（只使用当前账号自己的价格，不显示其他账号）";
                BtnBestPrice.Visibility = Visibility.Collapsed;
                BtnExportAll.Visibility = Visibility.Collapsed;
                BtnAttrPick.Visibility = Visibility.Collapsed;
                FactoryPane.Visibility = Visibility.Collapsed;
                // Zero widths collapse the two left columns that hold the account pane, leaving
                // only the table.
                MainGrid.ColumnDefinitions[0].Width = new GridLength(0);
                MainGrid.ColumnDefinitions[1].Width = new GridLength(0);
                FootText.Text = "只显示当前账号自己的价格；用于对外报价，不会混入其他账号的报价。";
            }
            else
            {
                TitleMain.Text = "引用平台价格库";
                TitleSub.Text = "（选属性、多选账号对比；非标准材质会自动对齐并标红）";
            }

            // 记住用户本次价格，方便取消程序匹配后恢复
            foreach (QuoteItem it in _rows) CaptureOriginal(it);

            // CDR 主题同步
            ApplyTheme();
            _lastTheme = ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;
            ThemeManager.GlobalThemeChanged += OnGlobalTheme;
            // Polling every 500 ms backs up the global theme event; both paths compare against
            // _lastTheme, so ApplyTheme runs once per actual change.
            _themeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _themeTimer.Tick += delegate
            {
                AppTheme t = ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;
                if (t != _lastTheme) { _lastTheme = t; ApplyTheme(); }
            };
            _themeTimer.Start();
            // Debounce for selection changes: ScheduleAutoFetch restarts the timer, so several
            // quick toggles lead to a single fetch 280 ms after the last one. The tick stops the
            // timer first so it fires only once, and it does nothing until targets have loaded.
            _autoFetchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
            _autoFetchTimer.Tick += delegate
            {
                _autoFetchTimer.Stop();
                if (_ready) FetchSelected(false);
            };
            // ThemeManager.GlobalThemeChanged is static, so without unsubscribing the closed
            // window would stay referenced and keep receiving theme changes.
            Closed += delegate
            {
                try
                {
                    _themeTimer.Stop();
                    _autoFetchTimer.Stop();
                    ThemeManager.GlobalThemeChanged -= OnGlobalTheme;
                }
                catch { }
            };

            // Both buttons stay disabled until ApplyTargets has read the permissions;
            // LoadAll(false) starts with an empty selection so the default one is chosen.
            BtnFetch.IsEnabled = false;
            BtnBestPrice.IsEnabled = false;
            LoadAll(false);
        }

        /// <summary>
        /// Makes the host application's main window the Win32 owner, so this window stays above it
        /// and follows it when minimized. EnsureHandle creates the handle early when needed, and
        /// all errors are ignored.
        /// </summary>
        void AttachToCdrMainWindow()
        {
            try
            {
                IntPtr cdr = ControlUI.CdrMainHandle();
                if (cdr == IntPtr.Zero) return;
                WindowInteropHelper helper = new WindowInteropHelper(this);
                if (helper.Handle == IntPtr.Zero) helper.EnsureHandle();
                if (helper.Owner != cdr) helper.Owner = cdr;
            }
            catch { }
        }

        // ---------- 主题 ----------
        void ApplyTheme()
        {
            try
            {
                ControlUI ui = ControlUI.MainInstance;
                // Dark mode follows the main instance's theme when it exists, otherwise the
                // ThemeManager flag.
                bool dark = ui != null
                    ? (ui.ThemeNow == AppTheme.Dark || ui.ThemeNow == AppTheme.Black)
                    : ThemeManager.IsDarkNow;
                var res = Resources;
                Brush b = ui != null ? ui.MenuBg : ThemeManager.StaticMenuBgBrush;
                Brush br = ui != null ? ui.MenuBorder : ThemeManager.StaticMenuBorderBrush;
                Brush t = ui != null ? ui.ToolText : ThemeManager.StaticTextBrush;
                Brush h = ui != null ? ui.ToolHover : ThemeManager.StaticHoverBrush;
                Brush c = ui != null ? ui.ToolChecked : ThemeManager.StaticCheckedBrush;
                // Only non-null brushes replace the resources, so a missing brush keeps the value
                // already in the dictionary. Cells built earlier keep the brush objects they were
                // given until the table is rebuilt.
                if (b != null) res["WBg"] = b;
                if (br != null) res["WBorder"] = br;
                if (t != null) res["WText"] = t;
                if (h != null) res["WHover"] = h;
                if (c != null) res["WChecked"] = c;
                // These brushes have no counterpart in the main instance and are picked directly
                // from the dark flag.
                res["WSubText"] = new SolidColorBrush(dark
                    ? Color.FromRgb(0x9A, 0x9A, 0x9A) : Color.FromRgb(0x6A, 0x6A, 0x6A));
                res["WFieldBg"] = new SolidColorBrush(dark
                    ? Color.FromRgb(0x1C, 0x1C, 0x1C) : Colors.White);
                res["WRowAlt"] = new SolidColorBrush(dark
                    ? Color.FromRgb(0x2C, 0x2C, 0x2C) : Color.FromRgb(0xE9, 0xE9, 0xE9));
                res["WRed"] = new SolidColorBrush(dark
                    ? Color.FromRgb(0xFF, 0x8A, 0x80) : Color.FromRgb(0xD3, 0x2F, 0x2F));
            }
            catch { }
        }
        /// <summary>
        /// Runs from the static theme event; the same comparison with _lastTheme as the polling
        /// timer keeps the two from applying the theme twice.
        /// </summary>
        void OnGlobalTheme()
        {
            AppTheme t = ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;
            if (t != _lastTheme)
            {
                _lastTheme = t;
                ApplyTheme();
            }
        }

        /// <summary>
        /// DragMove throws when the left button is not pressed any more; the exception is ignored.
        /// </summary>
        void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }
        void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }
        /// <summary>
        /// Resize thumbs grow or shrink from the current actual size and clamp at MinWidth and
        /// MinHeight, so dragging past the minimum just holds the window at that size.
        /// </summary>
        void GripE_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            try { Width = Math.Max(MinWidth, ActualWidth + e.HorizontalChange); } catch { }
        }
        void GripS_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            try { Height = Math.Max(MinHeight, ActualHeight + e.VerticalChange); } catch { }
        }
        void GripSE_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            try
            {
                Width = Math.Max(MinWidth, ActualWidth + e.HorizontalChange);
                Height = Math.Max(MinHeight, ActualHeight + e.VerticalChange);
            }
            catch { }
        }
        /// <summary>
        /// A manual reload keeps the checked attributes, accounts and per-row picks; ApplyTargets
        /// then drops any that are no longer offered.
        /// </summary>
        void BtnReload_Click(object sender, RoutedEventArgs e) { LoadAll(true); }

        // ---------- 目标属性与账号 ----------
        void LoadAll(bool preserveSelection)
        {
            // Clearing _ready stops a pending debounce tick from fetching against data that is
            // being replaced.
            _ready = false;
            if (_autoFetchTimer != null) _autoFetchTimer.Stop();
            _preserveSelectionOnReload = preserveSelection;
            BtnFetch.IsEnabled = false;
            BtnBestPrice.IsEnabled = false;
            BtnExportAll.IsEnabled = false;
            FactoryPanel.Children.Clear();
            TableGrid.Children.Clear();
            TableGrid.RowDefinitions.Clear();
            TableGrid.ColumnDefinitions.Clear();
            _leaves.Clear();
            _groups.Clear();
            _factoryUis.Clear();
            // Only the first load clears the selection; a reload keeps it for
            // FilterSelectionToTargets to prune.
            if (!preserveSelection)
            {
                _checkedAccounts.Clear();
                _checkedAttrs.Clear();
                _rowPickFactory.Clear();
            }
            _data = null;
            _bestOnly = false;
            BtnExportAll.Content = "导出各家报价表";
            AttrSummary.Text = "正在读取权限…";
            StatusText.Text = "正在读取可查看的属性与账号…";
            // The request runs on a pool thread, and the continuation goes back through the
            // Dispatcher because ApplyTargets touches controls. This request has no sequence
            // number, so two quick reloads are both applied in arrival order.
            Task.Run(() => CloudClient.Get("/library/targets", CloudSession.Token, 12000))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => ApplyTargets(t))));
        }

        /// <summary>
        /// Reading t.Result rethrows any failure of the request task, which lands in the catch at
        /// the end and is shown in the status bar.
        /// </summary>
        void ApplyTargets(Task<CloudClient.Resp> t)
        {
            try
            {
                CloudClient.Resp r = t.Result;
                if (r == null || !r.Ok)
                {
                    // The message falls back from the server message to the error code to the HTTP
                    // status, or to a no-response note when nothing came back.
                    StatusText.Text = "读取属性权限失败：" + (r != null ? (r.Message ?? r.Code ?? ("HTTP " + r.Status)) : "无响应");
                    FootText.Text = "请在后台账号权限里放开「可查看其他属性报价」并勾选允许查看的属性。";
                    AttrSummary.Text = "权限读取失败";
                    return;
                }
                _targets = LibraryApi.ParseTargets(r);
                if (_targets.Attributes.Count == 0)
                {
                    StatusText.Text = "当前账号没有任何可查看的属性。";
                    AttrSummary.Text = "没有可用属性";
                    return;
                }

                bool restore = _preserveSelectionOnReload;
                _preserveSelectionOnReload = false;
                // In own-library mode the selection is always forced to the user's own entries,
                // whatever was checked before.
                if (_ownLibrary) RestrictSelectionToOwnAccount();
                else if (restore && (_checkedAccounts.Count > 0 || _checkedAttrs.Count > 0)) FilterSelectionToTargets();
                // The first checked attribute found in target order; it is replaced below when a
                // default selection has to be made and is later used for the 30-account notice.
                LibraryAttr firstAttr = _targets.Attributes.FirstOrDefault(a => _checkedAttrs.Contains(a.Id));
                // Default selection when nothing is checked: outside own-library mode an attribute
                // with id "factory" that has accounts is preferred, otherwise the user's own
                // attribute. Its accounts are ordered own account first, then by Id, and at most
                // 30 are checked, the same limit FetchSelected enforces. For example, 45 visible
                // accounts give 30 checked boxes and the notice below.
                if (_checkedAccounts.Count == 0)
                {
                    // 缺省只选当前账号自己的属性，避免表格第一次加载就拉取整组品牌账号。
                    _checkedAttrs.Clear();
                    _checkedAccounts.Clear();
                    if (_ownLibrary)
                    {
                        firstAttr = _targets.Attributes.FirstOrDefault(a => a.Id == _targets.MyAttribute);
                    }
                    else
                    {
                        firstAttr = _targets.Attributes.FirstOrDefault(a => a.Id == "factory" && a.Accounts.Count > 0)
                            ?? _targets.Attributes.FirstOrDefault(a => a.Id == _targets.MyAttribute);
                    }
                    if (firstAttr != null)
                    {
                        _checkedAttrs.Add(firstAttr.Id);
                        List<LibraryAccount> ordered = firstAttr.Accounts
                            .OrderByDescending(x => x.IsSelf).ThenBy(x => x.Id).ToList();
                        if (_ownLibrary)
                        {
                            LibraryAccount self = ordered.FirstOrDefault(x => x.IsSelf);
                            if (self != null) _checkedAccounts.Add(firstAttr.Id + ":" + self.Id);
                        }
                        else
                        {
                            foreach (LibraryAccount a in ordered.Take(30)) _checkedAccounts.Add(firstAttr.Id + ":" + a.Id);
                        }
                    }
                }
                BuildTargetPane();
                BtnFetch.IsEnabled = true;
                BtnBestPrice.IsEnabled = !_ownLibrary;
                StatusText.Text = _ownLibrary
                    ? "已读取我的价格库；当前只使用这个账号自己的价格。"
                    : "已读取可查看的属性账号；勾选属性或账号会自动刷新比价。";
                FootText.Text = _ownLibrary
                    ? "只显示当前账号自己的价格；用于对外报价，不会混入其他账号的报价。"
                    : "对齐依据：自命名材质与料库名称按「连续相同字」优先对齐；不同属性会一起参与匹配，可点击「对齐料库后」先选属性再选材料。";
                if (!_ownLibrary && firstAttr != null && firstAttr.Id == "factory" && firstAttr.Accounts.Count > 30)
                    StatusText.Text = "该属性可见账号超过 30 个，已默认勾选前 30 个，可在左侧取消部分账号。";
                // _ready must be set before the fetch so that later debounce ticks are honoured;
                // the direct FetchSelected call skips the debounce delay. With nothing checked,
                // the table is drawn with rows only.
                _ready = true;
                if (_checkedAccounts.Count > 0) FetchSelected(false);
                else BuildTable(null);
            }
            catch (Exception ex)
            {
                StatusText.Text = "读取异常：" + ex.Message;
            }
        }

        /// <summary>
        /// Popup listing every viewable attribute with its account count. Checking an attribute
        /// adds it and all its accounts; unchecking removes them; either way the pane is rebuilt,
        /// which ends in UpdateTargetSummary and a debounced fetch. IsChecked is set before the
        /// handlers are attached, so building the list fires no events.
        /// </summary>
        void BtnAttrPick_Click(object sender, RoutedEventArgs e)
        {
            if (_targets == null || _targets.Attributes.Count == 0) return;
            Brush bg = (Brush)Resources["WBg"], bd = (Brush)Resources["WBorder"];
            Brush text = (Brush)Resources["WText"];
            Brush sub = (Brush)Resources["WSubText"], hover = (Brush)Resources["WHover"];
            Popup pop = new Popup { StaysOpen = false, AllowsTransparency = true, PlacementTarget = BtnAttrPick,
                Placement = PlacementMode.Bottom, VerticalOffset = 2 };
            Border br = new Border { Background = bg, BorderBrush = bd, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6), Width = 230, MaxHeight = 360 };
            ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel st = new StackPanel();
            sv.Content = st;
            br.Child = sv;
            pop.Child = br;
            foreach (LibraryAttr a in _targets.Attributes)
            {
                int count = a.Accounts.Count;
                CheckBox box = new CheckBox { Content = a.Name + "（" + count + "）" + (a.IsOwn ? " 本属性" : ""),
                    Tag = a.Id, IsChecked = _checkedAttrs.Contains(a.Id), Foreground = text, FontSize = 11,
                    Margin = new Thickness(4, 4, 4, 4), Height = 24 };
                box.Checked += (s, ev) =>
                {
                    string id = Convert.ToString(((CheckBox)s).Tag);
                    if (_checkedAttrs.Contains(id)) return;
                    _checkedAttrs.Add(id);
                    foreach (LibraryAccount acc in a.Accounts) _checkedAccounts.Add(id + ":" + acc.Id);
                    BuildTargetPane();
                };
                box.Unchecked += (s, ev) =>
                {
                    string id = Convert.ToString(((CheckBox)s).Tag);
                    if (!_checkedAttrs.Contains(id)) return;
                    _checkedAttrs.Remove(id);
                    foreach (LibraryAccount acc in a.Accounts) _checkedAccounts.Remove(id + ":" + acc.Id);
                    BuildTargetPane();
                };
                st.Children.Add(box);
            }
            pop.IsOpen = true;
        }

        /// <summary>
        /// Redraws the account pane from _checkedAttrs and _checkedAccounts: a bold parent box per
        /// checked attribute that has accounts, followed by indented account boxes. Checked
        /// attributes with no accounts are left out.
        /// </summary>
        void BuildTargetPane()
        {
            _suppressTargetChange = true;
            FactoryPanel.Children.Clear();
            _factoryUis.Clear();
            Brush text = (Brush)Resources["WText"], sub = (Brush)Resources["WSubText"];
            foreach (LibraryAttr attr in _targets.Attributes)
            {
                if (!_checkedAttrs.Contains(attr.Id)) continue;
                List<LibraryAccount> attrAccounts = attr.Accounts;
                if (attrAccounts.Count == 0) continue;
                CheckBox parent = new CheckBox { Content = attr.Name + "（" + attrAccounts.Count + "）",
                    Tag = attr.Id, IsThreeState = false, Foreground = text, FontWeight = FontWeights.Bold,
                    FontSize = 11, Margin = new Thickness(0, 7, 0, 4) };
                // The parent shows checked only when every account key of the attribute is
                // checked; an account toggle does not rebuild the pane, so this state is
                // recomputed only on the next rebuild.
                bool allChecked = attrAccounts.All(x => _checkedAccounts.Contains(attr.Id + ":" + x.Id));
                parent.IsChecked = allChecked;
                // Toggling a parent adds or removes all of that attribute's accounts; unchecking
                // also drops the attribute from _checkedAttrs, so its group vanishes from the pane
                // on rebuild.
                parent.Checked += (s, ev) =>
                {
                    if (_suppressTargetChange) return;
                    _checkedAttrs.Add(attr.Id);
                    foreach (LibraryAccount x in attrAccounts) _checkedAccounts.Add(attr.Id + ":" + x.Id);
                    BuildTargetPane();
                };
                parent.Unchecked += (s, ev) =>
                {
                    if (_suppressTargetChange) return;
                    _checkedAttrs.Remove(attr.Id);
                    foreach (LibraryAccount x in attrAccounts) _checkedAccounts.Remove(attr.Id + ":" + x.Id);
                    BuildTargetPane();
                };
                FactoryPanel.Children.Add(parent);
                foreach (LibraryAccount acc in attrAccounts)
                {
                    string key = attr.Id + ":" + acc.Id;
                    string label = string.IsNullOrEmpty(acc.Nickname) ? "账号 " + acc.Id : acc.Nickname;
                    CheckBox box = new CheckBox { Content = label + (string.IsNullOrEmpty(acc.Phone) ? "" : "（" + acc.Phone + "）")
                            + (acc.IsSelf ? "  我的" : ""),
                        Tag = key, IsChecked = _checkedAccounts.Contains(key), Foreground = sub, FontSize = 11,
                        Margin = new Thickness(14, 2, 0, 4) };
                    // Account toggles only edit the key set and refresh the summary, which may
                    // schedule a debounced fetch.
                    box.Checked += (s, ev) =>
                    {
                        if (_suppressTargetChange) return;
                        _checkedAccounts.Add(Convert.ToString(((CheckBox)s).Tag));
                        UpdateTargetSummary();
                    };
                    box.Unchecked += (s, ev) =>
                    {
                        if (_suppressTargetChange) return;
                        _checkedAccounts.Remove(Convert.ToString(((CheckBox)s).Tag));
                        UpdateTargetSummary();
                    };
                    FactoryPanel.Children.Add(box);
                    _factoryUis.Add(new FactoryUi { Id = acc.Id,
                        Name = string.IsNullOrEmpty(acc.Nickname) ? "账号 " + acc.Id : acc.Nickname,
                        Phone = acc.Phone, Location = acc.Location, Contact = acc.Contact, Attr = attr.Id,
                        AttrName = attr.Name, Box = box });
                }
            }
            _suppressTargetChange = false;
            UpdateTargetSummary();
        }

        /// <summary>
        /// Prunes a kept selection after reload: an attribute stays only if it still exists and
        /// still has at least one checked account that is still offered; account keys no longer
        /// offered are removed. For example, attribute A whose only checked account disappeared is
        /// dropped along with that key.
        /// </summary>
        void FilterSelectionToTargets()
        {
            HashSet<string> validAttrs = new HashSet<string>();
            HashSet<string> validAccounts = new HashSet<string>();
            HashSet<string> attrsWithAccounts = new HashSet<string>();
            foreach (LibraryAttr attr in _targets.Attributes)
            {
                validAttrs.Add(attr.Id);
                foreach (LibraryAccount acc in attr.Accounts)
                {
                    string key = attr.Id + ":" + acc.Id;
                    validAccounts.Add(key);
                    if (_checkedAccounts.Contains(key)) attrsWithAccounts.Add(attr.Id);
                }
            }
            _checkedAttrs.RemoveWhere(id => !validAttrs.Contains(id) || !attrsWithAccounts.Contains(id));
            _checkedAccounts.RemoveWhere(key => !validAccounts.Contains(key));
        }

        /// <summary>
        /// Checks, in each attribute, the first account flagged as the user's own or whose Id
        /// equals the targets' account id; attributes without such an account stay unchecked.
        /// </summary>
        void RestrictSelectionToOwnAccount()
        {
            _checkedAttrs.Clear();
            _checkedAccounts.Clear();
            foreach (LibraryAttr attr in _targets.Attributes)
            {
                LibraryAccount self = attr.Accounts.FirstOrDefault(x => x.IsSelf || x.Id == _targets.AccountId);
                if (self == null) continue;
                _checkedAttrs.Add(attr.Id);
                _checkedAccounts.Add(attr.Id + ":" + self.Id);
            }
        }

        /// <summary>
        /// Enforces the same limits as the fetch methods, 10 attributes and 30 account keys. Over a
        /// limit, both buttons are disabled and a warning replaces the status; with 31 keys, for
        /// example, nothing is fetched until one is unchecked. Otherwise, once ready and not inside
        /// a pane rebuild, a debounced fetch is scheduled.
        /// </summary>
        void UpdateTargetSummary()
        {
            int accounts = _checkedAccounts.Count, attrs = _checkedAttrs.Count;
            bool over = attrs > 10 || accounts > 30;
            AttrSummary.Text = over
                ? "已选 " + attrs + " 个属性 / " + accounts + " 个账号（超出上限）"
                : "已选 " + attrs + " 个属性 / " + accounts + " 个账号";
            bool enabled = accounts > 0 && !over;
            BtnFetch.IsEnabled = enabled;
            BtnBestPrice.IsEnabled = enabled && !_ownLibrary;
            if (over)
            {
                StatusText.Text = attrs > 10 ? "一次最多 10 个属性，请先取消部分属性。" : "一次最多 30 个账号，请先取消部分账号。";
            }
            else if (enabled && _ready && !_suppressTargetChange)
            {
                ScheduleAutoFetch();
            }
        }

        /// <summary>
        /// Stop followed by Start restarts the 280 ms interval from zero, which is what makes it a
        /// debounce.
        /// </summary>
        void ScheduleAutoFetch()
        {
            if (_autoFetchTimer == null) return;
            _autoFetchTimer.Stop();
            _autoFetchTimer.Start();
        }

        /// <summary>
        /// Turns the two key sets into (attribute, account ids) pairs in target order, leaving out
        /// attributes with no checked account; this list feeds the request body and the limit
        /// checks.
        /// </summary>
        List<KeyValuePair<string, List<long>>> CurrentSelection()
        {
            List<KeyValuePair<string, List<long>>> list = new List<KeyValuePair<string, List<long>>>();
            foreach (LibraryAttr attr in _targets == null ? new List<LibraryAttr>() : _targets.Attributes)
            {
                if (!_checkedAttrs.Contains(attr.Id)) continue;
                List<long> ids = new List<long>();
                foreach (LibraryAccount acc in attr.Accounts)
                    if (_checkedAccounts.Contains(attr.Id + ":" + acc.Id)) ids.Add(acc.Id);
                if (ids.Count > 0) list.Add(new KeyValuePair<string, List<long>>(attr.Id, ids));
            }
            return list;
        }

        void BuildLeaves(CloudClient.Resp src)
        {
            object gs = src.Arr("groups");
            if (gs == null) return;
        }
        /// <summary>
        /// Depth-first walk of one material tree. A missing id becomes empty and a missing name
        /// falls back to the id; names join with spaces into the path, and the root name is carried
        /// down as the group. A node without dictionary-shaped children becomes a leaf: for example
        /// root "PVC", child "板", leaf "3mm" gives Display "PVC 板 3mm", Compact "PVC板3mm", Group
        /// "PVC" and Child "3mm". Groups are found by a linear scan on attribute and group name.
        /// </summary>
        void WalkMatNode(Dictionary<string, object> nd, string parentPath, string rootName,
            string attr, string attrName)
        {
            string id = nd.ContainsKey("id") ? Convert.ToString(nd["id"]) : "";
            string name = nd.ContainsKey("name") ? Convert.ToString(nd["name"]) : id;
            string path = string.IsNullOrEmpty(parentPath) ? name : parentPath + " " + name;
            string group = string.IsNullOrEmpty(rootName) ? name : rootName;
            List<object> children = AsList(nd.ContainsKey("children") ? nd["children"] : null);
            if (children.Count == 0)
            {
                MatLeaf leaf = new MatLeaf { Id = id, Group = group, Child = name, Display = path,
                    Compact = path.Replace(" ", ""), Attr = attr, AttrName = attrName };
                _leaves.Add(leaf);
                _leafKeys.Add(attr + "|" + id);
                AttrGroup g = null;
                foreach (AttrGroup x in _groups) if (x.Attr == attr && x.Group == group) { g = x; break; }
                if (g == null) { g = new AttrGroup { Attr = attr, AttrName = attrName, Group = group }; _groups.Add(g); }
                g.Leaves.Add(leaf);
                return;
            }
            foreach (object c in children)
            {
                Dictionary<string, object> ch = c as Dictionary<string, object>;
                if (ch == null) continue;
                WalkMatNode(ch, path, group, attr, attrName);
            }
        }

        /// <summary>
        /// Rebuilds leaves, groups, leaf keys and _data from one multi-library response.
        /// Own-attribute libraries are moved to the front (the sort is stable), so their leaves
        /// come first; that matters because MatchLeaf keeps the earlier leaf on ties and manual
        /// lookups take the first id match. _data gets one entry per account per library, and that
        /// order becomes the column order of the table.
        /// </summary>
        void ParseLibraries(CloudClient.Resp r)
        {
            _leaves.Clear();
            _groups.Clear();
            _leafKeys.Clear();
            _data = new List<FactoryData>();
            List<LibraryAttr> libs = LibraryApi.ParseLibraries(r);
            libs = libs.OrderByDescending(x => x.IsOwn).ToList();
            foreach (LibraryAttr lib in libs)
            {
                foreach (object g in lib.Groups)
                {
                    Dictionary<string, object> nd = g as Dictionary<string, object>;
                    if (nd != null) WalkMatNode(nd, null, null, lib.Id, lib.Name);
                }
                foreach (LibraryAccount acc in lib.Accounts)
                {
                    _data.Add(new FactoryData
                    {
                        Id = acc.Id, Name = acc.Nickname, Phone = acc.Phone, Location = acc.Location,
                        Contact = acc.Contact, Attr = acc.Attribute, AttrName = acc.AttributeName,
                        Prices = acc.Prices
                    });
                }
            }
            foreach (FactoryData fd in _data)
            {
                if (string.IsNullOrEmpty(fd.Name)) fd.Name = "账号 " + fd.Id;
                fd.CreatedAt = DateTime.MaxValue;
            }
            // 同一个账号如果加入了多个属性，用户账号最早创建时间作为同分时间判断。
            foreach (FactoryData fd in _data)
            {
                DateTime earliest = DateTime.MaxValue;
                foreach (LibraryAttr attr in _targets == null ? new List<LibraryAttr>() : _targets.Attributes)
                    foreach (LibraryAccount acc in attr.Accounts)
                    {
                        if (acc.Id != fd.Id || acc.Attribute != fd.Attr) continue;
                        DateTime created;
                        if (DateTime.TryParse(acc.CreatedAt, out created) && created < earliest)
                            earliest = created;
                    }
                fd.CreatedAt = earliest;
            }
        }

        /// <summary>
        /// A string is IEnumerable of chars, so it is excluded explicitly; null and non-enumerable
        /// values also give an empty list.
        /// </summary>
        static List<object> AsList(object v)
        {
            List<object> list = new List<object>();
            System.Collections.IEnumerable e = v as System.Collections.IEnumerable;
            if (e == null || v is string) return list;
            foreach (object o in e) list.Add(o);
            return list;
        }

        // ---------- 拉取报价 ----------
        void BtnFetch_Click(object sender, RoutedEventArgs e) { FetchSelected(true); }
        /// <summary>
        /// requireReady is true only for the button; the debounce tick and ApplyTargets call it
        /// with false after checking readiness themselves. The counter is raised before posting, so
        /// if fetch 3 answers after fetch 4 was started, ApplyPrices drops reply 3.
        /// </summary>
        void FetchSelected(bool requireReady)
        {
            if (requireReady && !_ready) return;
            if (_autoFetchTimer != null) _autoFetchTimer.Stop();
            List<KeyValuePair<string, List<long>>> selections = CurrentSelection();
            if (selections.Count == 0) { StatusText.Text = "至少勾选一个属性账号。"; return; }
            if (selections.Count > 10) { StatusText.Text = "一次最多对比 10 个属性，请先取消部分属性。"; return; }
            int accountCount = selections.Sum(x => x.Value.Count);
            if (accountCount > 30) { StatusText.Text = "一次最多对比 30 个账号。"; return; }
            BtnFetch.IsEnabled = false;
            BtnBestPrice.IsEnabled = false;
            StatusText.Text = "正在拉取 " + selections.Count + " 个属性、" + accountCount + " 个账号的价格…";
            string body = LibraryApi.BuildMultiBody(selections);
            int seq = ++_fetchSeq;
            Task.Run(() => CloudClient.Post("/library/multi", body, CloudSession.Token, 15000))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => ApplyPrices(t, seq))));
        }

        /// <summary>
        /// The stale check comes before the buttons are re-enabled, so an old reply cannot enable
        /// them while a newer request is still running. A null response throws here and is reported
        /// by the catch.
        /// </summary>
        void ApplyPrices(Task<CloudClient.Resp> t, int seq)
        {
            if (seq != _fetchSeq) return;
            BtnFetch.IsEnabled = true;
            BtnBestPrice.IsEnabled = !_ownLibrary;
            try
            {
                CloudClient.Resp r = t.Result;
                if (!r.Ok)
                {
                    StatusText.Text = "拉取失败：" + (r.Message ?? r.Code ?? ("HTTP " + r.Status));
                    return;
                }
                ParseLibraries(r);
                _bestOnly = false;
                // 普通视图不保留最低价填回；资产导出额外读一份独立数据，不改变这里。
                foreach (QuoteItem it in _rows) it.QuoteFactoryName = "";
                BuildTable(_data);
                ReapplyPicks();
                BtnExportAll.Content = "导出各家报价表";
                BtnExportAll.IsEnabled = !_ownLibrary && _data.Count > 0 && _exportOne != null;
                RefreshStatus("");
                NotifyPricesChanged();
            }
            catch (Exception ex)
            {
                StatusText.Text = "处理异常：" + ex.Message;
            }
        }

        List<FactoryData> ParseFactoryData(CloudClient.Resp r)
        {
            ParseLibraries(r);
            return _data ?? new List<FactoryData>();
        }

        static DateTime ParseCreatedAt(Dictionary<string, object> fd)
        {
            try
            {
                string raw = fd != null && fd.ContainsKey("createdAt") && fd["createdAt"] != null
                    ? fd["createdAt"].ToString() : "";
                if (string.IsNullOrEmpty(raw)) return DateTime.MaxValue;
                DateTime d;
                if (DateTime.TryParse(raw, out d)) return d;
            }
            catch { }
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Same validation and request as FetchSelected, but the reply goes to ApplyBestPrice. Both
        /// share _fetchSeq, so whichever request started last is the only one applied.
        /// </summary>
        void BtnBestPrice_Click(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            if (_autoFetchTimer != null) _autoFetchTimer.Stop();
            List<KeyValuePair<string, List<long>>> selections = CurrentSelection();
            if (selections.Count == 0) { StatusText.Text = "至少勾选一个属性账号。"; return; }
            if (selections.Count > 10) { StatusText.Text = "一次最多对比 10 个属性，请先取消部分属性。"; return; }
            int accountCount = selections.Sum(x => x.Value.Count);
            if (accountCount > 30) { StatusText.Text = "一次最多对比 30 个账号。"; return; }
            BtnFetch.IsEnabled = false;
            BtnBestPrice.IsEnabled = false;
            StatusText.Text = "正在拉取 " + selections.Count + " 个属性、" + accountCount + " 个账号的报价，并逐行计算最低价…";

            string body = LibraryApi.BuildMultiBody(selections);
            int seq = ++_fetchSeq;
            Task.Run(() => CloudClient.Post("/library/multi", body, CloudSession.Token, 15000))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => ApplyBestPrice(t, seq))));
        }

        /// <summary>
        /// Every pick is dropped and every row is restored first, so BuildTable records each row's
        /// own calculation mode before the cheapest prices are written. Rows whose match has no
        /// leaf, or no account with a positive price, count as unavailable. The per-factory
        /// breakdown is counted by account name.
        /// </summary>
        void ApplyBestPrice(Task<CloudClient.Resp> t, int seq)
        {
            if (seq != _fetchSeq) return;
            BtnFetch.IsEnabled = true;
            BtnBestPrice.IsEnabled = true;
            try
            {
                CloudClient.Resp r = t.Result;
                if (!r.Ok)
                {
                    StatusText.Text = "拉取失败：" + (r.Message ?? r.Code ?? ("HTTP " + r.Status));
                    return;
                }
                ParseLibraries(r);
                if (_data.Count == 0) { StatusText.Text = "所选账号没有返回可用报价。"; return; }

                _bestOnly = true;
                _rowPickFactory.Clear();
                foreach (QuoteItem it in _rows) RestoreOriginal(it);
                BtnExportAll.Content = "导出最低价表";
                BuildTable(_data);

                int matched = 0, unavailable = 0, aligned = 0;
                Dictionary<string, int> perFactory = new Dictionary<string, int>();
                foreach (RowMatch m in _matches)
                {
                    BestChoice best = FindBest(m, _data);
                    if (best == null) { unavailable++; continue; }
                    m.Item.UnitPrice = best.UnitPrice;
                    m.Item.CalcMode = MapMode(best.Mode, m.Item.CalcMode);
                    m.Item.QuoteFactoryName = best.Factory.Name;
                    if (m.Converted) { m.Item.Material = m.Leaf.Display; m.Item.MaterialFuzzy = true; aligned++; }
                    matched++;
                    perFactory[best.Factory.Name] = perFactory.ContainsKey(best.Factory.Name) ? perFactory[best.Factory.Name] + 1 : 1;
                }
                string breakdown = perFactory.Count == 0 ? ""
                    : "；" + string.Join("、", perFactory.Select(kv => kv.Key + " " + kv.Value + " 行"));
                StatusText.Text = "已按最低价填回 " + matched + " 行" + breakdown
                    + (unavailable > 0 ? "；" + unavailable + " 行所选工厂没有可用价格，已跳过" : "")
                    + (aligned > 0 ? "；" + aligned + " 行材质名已自动改成标准名并标红" : "")
                    + "。按每行合计比较，同价按账号注册时间最早优先。";
                BtnExportAll.IsEnabled = _data.Count > 0 && _exportOne != null;
                NotifyPricesChanged();
            }
            catch (Exception ex)
            {
                StatusText.Text = "处理异常：" + ex.Message;
            }
        }

        /// <summary>
        /// Compares row totals rather than unit prices, because accounts may price the same
        /// material per square metre, per metre or per piece. Totals within 0.005 are a tie,
        /// decided by the earlier creation time and then the smaller Id. For example, A with total
        /// 100.003 and B with 100.000 tie; B wins only if it registered earlier, or at the same
        /// moment with a smaller Id. Prices are looked up by material id in every account, whatever
        /// its attribute.
        /// </summary>
        BestChoice FindBest(RowMatch m, List<FactoryData> data)
        {
            if (m == null || m.Leaf == null || data == null || data.Count == 0) return null;
            BestChoice best = null;
            foreach (FactoryData fd in data)
            {
                if (!fd.Prices.ContainsKey(m.Leaf.Id)) continue;
                Dictionary<string, object> nd = fd.Prices[m.Leaf.Id];
                double p = 0;
                try { p = Convert.ToDouble(nd.ContainsKey("price") ? nd["price"] : null); }
                catch { }
                if (p <= 0) continue; // 0 / 非数字 = 该行在此工厂不可用，跳过
                string mode = nd.ContainsKey("mode") && nd["mode"] != null ? nd["mode"].ToString() : "";
                double total = LineTotal(m.Item, p, mode, m.OriginalCalcMode);
                bool better = false;
                if (best == null) better = true;
                else if (total < best.Total - 0.005) better = true;
                else if (Math.Abs(total - best.Total) <= 0.005)
                {
                    if (fd.CreatedAt < best.Factory.CreatedAt) better = true;
                    else if (fd.CreatedAt == best.Factory.CreatedAt && fd.Id < best.Factory.Id) better = true;
                }
                if (better) best = new BestChoice { Factory = fd, UnitPrice = p, Total = total, Mode = mode };
            }
            return best;
        }

        // 用报价引擎价算这一行在该工厂下的合计，决定性地比出谁的总价更低
        static double LineTotal(QuoteItem src, double unitPrice, string factoryMode, string fallbackMode)
        {
            // A temporary QuoteItem with the row's size, perimeter and quantity lets QuoteItem's
            // own TotalPrice compute the total. The account's mode is mapped, falling back to the
            // given mode or, when that is empty, to the row's current mode.
            return new QuoteItem
            {
                WidthMm = src.WidthMm,
                HeightMm = src.HeightMm,
                PerimeterMm = src.PerimeterMm,
                Quantity = src.Quantity,
                CalcMode = MapMode(factoryMode, string.IsNullOrEmpty(fallbackMode) ? src.CalcMode : fallbackMode),
                UnitPrice = unitPrice
            }.TotalPrice;
        }

        /// <summary>
        /// Rebuilds the whole grid and _matches. Column layout is three fixed columns, then one
        /// column per account in the normal view or a single best-price column in the best view;
        /// with no data only the three columns exist. Grid row 0 is the header, rows 1 to n are
        /// quote rows, and one more row holds the bottom line.
        /// </summary>
        void BuildTable(List<FactoryData> data)
        {
            TableGrid.Children.Clear();
            TableGrid.RowDefinitions.Clear();
            TableGrid.ColumnDefinitions.Clear();
            _matches.Clear();
            Brush text = (Brush)Resources["WText"], sub = (Brush)Resources["WSubText"];
            Brush red = (Brush)Resources["WRed"], green = (Brush)Resources["WGreen"];
            Brush border = (Brush)Resources["WBorder"];
            TableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_ownLibrary ? 130 : 95) });
            TableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_ownLibrary ? 250 : 140) });
            TableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_ownLibrary ? 320 : 150) });
            bool showBest = _bestOnly;
            int factoryColBase = 3;
            if (!showBest && data != null)
                foreach (FactoryData fd in data)
                    TableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = _ownLibrary ? new GridLength(1, GridUnitType.Star) : new GridLength(125), MinWidth = _ownLibrary ? 180 : 0 });
            int bestColIndex = -1;
            if (showBest) { bestColIndex = 3; TableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) }); }
            int colCount = TableGrid.ColumnDefinitions.Count;

            // 底色 + 列格线（仿 Excel）
            Brush head = (Brush)Resources["WRowAlt"], field = (Brush)Resources["WFieldBg"];
            Border headBg = new Border { Background = head };
            TableGrid.Children.Add(headBg);
            Grid.SetRow(headBg, 0);
            Grid.SetColumn(headBg, 0);
            Grid.SetColumnSpan(headBg, colCount);
            TableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddCell(0, 0, "名称", text, true, sub);
            AddCell(0, 1, "自命名材质", text, true, sub);
            AddCell(0, 2, "对齐料库后（属性 / 材料）", text, true, sub);
            // Each account header carries its index into _data in the button Tag, which
            // ApplyFactory uses; the index is valid only until the next ParseLibraries replaces
            // _data.
            if (!showBest && data != null)
                for (int i = 0; i < data.Count; i++)
                {
                    StackPanel st = new StackPanel { Margin = new Thickness(4, 2, 4, 2) };
                    TextBlock nameTb = new TextBlock
                    {
                        Text = data[i].Name, Foreground = text, FontWeight = FontWeights.Bold, FontSize = 11,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    TextBlock attrTb = new TextBlock
                    {
                        Text = data[i].AttrName + (string.IsNullOrEmpty(data[i].Phone) ? "" : " · " + data[i].Phone),
                        Foreground = sub, FontSize = 10
                    };
                    st.Children.Add(nameTb);
                    st.Children.Add(attrTb);
                    Button use = new Button { Content = _ownLibrary ? "用这个账号填表" : "用这家填表",
                        Style = (Style)Resources["TinyBtn"], Margin = new Thickness(0, 3, 0, 0),
                        Tag = i, HorizontalAlignment = HorizontalAlignment.Left };
                    use.Click += (s, e) => ApplyFactory((int)((Button)s).Tag);
                    st.Children.Add(use);
                    TableGrid.Children.Add(st);
                    Grid.SetRow(st, 0);
                    Grid.SetColumn(st, factoryColBase + i);
                }
            if (bestColIndex >= 0) AddCell(0, bestColIndex, "最低价（工厂 / 单价 / 合计）", text, true, sub);

            // Matching per row: a manual entry always wins over automatic matching. Its "attr|id"
            // value is split at the first pipe, so "factory|m12" looks for id "m12" in attribute
            // "factory", while a value without a pipe accepts that id in any attribute. An empty
            // value leaves the row unmatched, and Converted is set only when the raw name is not
            // an exact name of the chosen leaf.
            foreach (QuoteItem r in _rows)
            {
                // 把材质名对齐到料库叶子；末级名一致时按精确材质写入，名称不同则替换并标红
                string raw = (r.Material ?? "").Trim();
                MatLeaf leaf = null;
                bool conv = false;
                if (_manualLeaf.ContainsKey(r))
                {
                    string s = _manualLeaf[r];
                    if (!string.IsNullOrEmpty(s)) { string attr = ""; string id = s;
                        int pipe = s.IndexOf('|'); if (pipe >= 0) { attr = s.Substring(0, pipe); id = s.Substring(pipe + 1); }
                        foreach (MatLeaf l in _leaves) if (l.Id == id) { if (attr.Length == 0 || l.Attr == attr) { leaf = l; break; } }
                        if (leaf != null) conv = !IsExactName(raw, leaf); // 名称不一致时，写回时按料库给的名称替换
                    }
                }
                else if (!string.IsNullOrEmpty(raw)) leaf = MatchLeaf(raw, out conv);
                _matches.Add(new RowMatch { Item = r, Raw = raw, Leaf = leaf, Converted = conv,
                    Attr = leaf == null ? "" : leaf.Attr, AttrName = leaf == null ? "" : leaf.AttrName,
                    OriginalCalcMode = r.CalcMode });
            }

            for (int i = 0; i < _matches.Count; i++)
            {
                RowMatch m = _matches[i];
                TableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Grid row 0 is the header, so quote row i sits at i + 1; backgrounds alternate
                // between field and header colours.
                int gridRow = i + 1;
                Border rowBg = new Border { Background = i % 2 == 0 ? field : head };
                TableGrid.Children.Add(rowBg);
                Grid.SetRow(rowBg, gridRow);
                Grid.SetColumn(rowBg, 0);
                Grid.SetColumnSpan(rowBg, colCount);
                AddCell(gridRow, 0, string.IsNullOrEmpty(m.Item.Name) ? "（未命名）" : m.Item.Name, text, false, sub);
                AddCell(gridRow, 1, string.IsNullOrEmpty(m.Raw) ? "（材质为空）" : m.Raw, text, false, sub);
                FrameworkElement alignCell = CreateAlignCell(m);
                TableGrid.Children.Add(alignCell);
                Grid.SetRow(alignCell, gridRow);
                Grid.SetColumn(alignCell, 2);

                // Without price data the row ends after the alignment cell.
                if (data == null) continue;
                // 本行在各工厂的最低价（仅比较算得出价钱的工厂），用于加粗绿字标记
                double minInRow = double.MaxValue;
                for (int j = 0; j < data.Count; j++)
                {
                    Dictionary<string, object> nd = m.Leaf != null && data[j].Prices.ContainsKey(m.Leaf.Id)
                        ? data[j].Prices[m.Leaf.Id] : null;
                    if (nd == null) continue;
                    double pv = 0;
                    try { pv = Convert.ToDouble(nd.ContainsKey("price") ? nd["price"] : null); } catch { }
                    if (pv > 0 && pv < minInRow) minInRow = pv;
                }

                if (!showBest)
                {
                    Brush accent = (Brush)Resources["WAccent"], white = Brushes.White;
                    Brush pickBg = new SolidColorBrush(Color.FromRgb(0xFF, 0xF7, 0xED));
                    Brush hoverBrush = (Brush)Resources["WHover"];
                    // 双击「已选用」单元格时取消该项，恢复原报价
                    long rowPick = 0; _rowPickFactory.TryGetValue(m.Item, out rowPick);
                    for (int j = 0; j < data.Count; j++)
                    {
                        Dictionary<string, object> nd = m.Leaf != null && data[j].Prices.ContainsKey(m.Leaf.Id)
                            ? data[j].Prices[m.Leaf.Id] : null;
                        string mainText = "—";
                        string noteText = "";
                        double pv = 0;
                        if (nd != null)
                        {
                            try { pv = Convert.ToDouble(nd.ContainsKey("price") ? nd["price"] : null); } catch { }
                            string mode = nd.ContainsKey("mode") && nd["mode"] != null ? nd["mode"].ToString() : "";
                            string note = nd.ContainsKey("note") && nd["note"] != null ? nd["note"].ToString() : "";
                            mainText = pv > 0 ? "¥" + pv.ToString("0.##") : "未定价";
                            noteText = pv > 0 && !string.IsNullOrEmpty(mode) ? MapMode(mode, mode) : "";
                            if (!string.IsNullOrEmpty(note)) noteText = noteText + (string.IsNullOrEmpty(noteText) ? "" : " · ") + note;
                        }
                        // 材质对得上料库但该属性（按账号取到）没填这个料库 → 提示「未定价」
                        else if (m.Leaf != null && _leafKeys.Contains(data[j].Attr + "|" + m.Leaf.Id)) mainText = "未定价";
                        // A cell counts as picked only with a positive price and the row's picked
                        // account Id; "best" is any positive price within 0.005 of the row
                        // minimum, so several cells can be green.
                        bool ok = pv > 0;
                        bool picked = ok && rowPick != 0 && data[j].Id == rowPick;
                        bool best = ok && minInRow < double.MaxValue && Math.Abs(pv - minInRow) <= 0.005;
                        StackPanel cell = new StackPanel();
                        TextBlock mainTb = new TextBlock
                        {
                            Text = mainText, FontSize = 11, FontWeight = picked || best ? FontWeights.Bold : FontWeights.Normal,
                            Foreground = picked ? white : best ? green : ok ? red : sub,
                            ToolTip = picked ? "双击取消这家的价格" : best ? "本行单价最低；双击应用这家" : ok ? "本行单价较贵；双击应用这家" : null
                        };
                        cell.Children.Add(mainTb);
                        if (!string.IsNullOrEmpty(noteText))
                        {
                            cell.Children.Add(new TextBlock
                            {
                                Text = noteText, FontSize = 10, Foreground = picked ? pickBg : sub,
                                TextWrapping = TextWrapping.Wrap, ToolTip = noteText
                            });
                        }
                        // The Tag lets PriceCell_MouseLeftButtonDown recover the row and account.
                        Border cellBg = new Border
                        {
                            Background = picked ? accent : Brushes.Transparent,
                            Padding = new Thickness(4, 2, 4, 2),
                            Tag = new PriceCellTag { Match = m, Factory = data[j] }
                        };
                        cellBg.Child = cell;
                        // Only priced cells react to the mouse. A picked cell gets no hover
                        // handlers, so leaving it never resets its accent background.
                        if (ok)
                        {
                            cellBg.Cursor = Cursors.Hand;
                            cellBg.MouseLeftButtonDown += PriceCell_MouseLeftButtonDown;
                            if (!picked)
                            {
                                cellBg.MouseEnter += (s, e) => cellBg.Background = hoverBrush;
                                cellBg.MouseLeave += (s, e) => cellBg.Background = Brushes.Transparent;
                            }
                        }
                        TableGrid.Children.Add(cellBg);
                        Grid.SetRow(cellBg, gridRow);
                        Grid.SetColumn(cellBg, factoryColBase + j);
                    }
                }
                else
                {
                    // Best view: the same FindBest used by ApplyBestPrice, so the cell shows the
                    // account and prices that were written into the row.
                    BestChoice best = FindBest(m, data);
                    StackPanel st = new StackPanel { Margin = new Thickness(4, 2, 4, 2) };
                    if (best == null) st.Children.Add(new TextBlock { Text = "—", FontSize = 11, Foreground = sub });
                    else
                    {
                        st.Children.Add(new TextBlock { Text = "¥" + best.UnitPrice.ToString("0.##"), FontSize = 11,
                            FontWeight = FontWeights.Bold, Foreground = green });
                        TextBlock nm = new TextBlock { Text = best.Factory.Name + " · 合计 ¥" + best.Total.ToString("0.##"),
                            FontSize = 10, Foreground = text, TextWrapping = TextWrapping.Wrap,
                            ToolTip = "同价时按账号注册时间最早优先" };
                        st.Children.Add(nm);
                    }
                    TableGrid.Children.Add(st);
                    Grid.SetRow(st, gridRow);
                    Grid.SetColumn(st, bestColIndex);
                }
            }

            // 表格格线：底部分隔线与横纵线
            Border hLine = new Border { Height = 1, Background = border, Margin = new Thickness(0, 2, 0, 0) };
            TableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TableGrid.Children.Add(hLine);
            Grid.SetRow(hLine, _matches.Count + 1);
            int bestCols = showBest ? 1 : (data == null ? 0 : data.Count);
            Grid.SetColumnSpan(hLine, 3 + bestCols);
            int totalRows = TableGrid.RowDefinitions.Count;
            // One bottom-aligned line per header and data row, plus one right-aligned line per
            // column over all rows. IsHitTestVisible is false so the lines never block clicks on
            // the cells underneath.
            for (int r = 0; r <= _matches.Count; r++)
            {
                Border hr = new Border { Height = 1, Background = border,
                    VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Stretch, IsHitTestVisible = false };
                TableGrid.Children.Add(hr);
                Grid.SetRow(hr, r);
                Grid.SetColumn(hr, 0);
                Grid.SetColumnSpan(hr, colCount);
            }
            for (int c = 0; c < colCount; c++)
            {
                Border vr = new Border { Width = 1, Background = border, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Stretch, IsHitTestVisible = false };
                TableGrid.Children.Add(vr);
                Grid.SetRow(vr, 0);
                Grid.SetRowSpan(vr, totalRows);
                Grid.SetColumn(vr, c);
            }
        }

        // 可点击的「对齐材料」单元格：显示当前对齐结果，点击打开材料挑选器
        FrameworkElement CreateAlignCell(RowMatch m)
        {
            // Clickable cell showing the row's current alignment; clicking opens the two-level
            // material picker anchored to this cell.
            Brush text = (Brush)Resources["WText"];
            Brush subFg = (Brush)Resources["WSubText"];
            Brush warn = (Brush)Resources["WRed"];
            Brush hoverBrush = (Brush)Resources["WHover"];
            Border b = new Border
            {
                Background = Brushes.Transparent, CornerRadius = new CornerRadius(3),
                Padding = new Thickness(2, 1, 2, 1), Cursor = Cursors.Hand,
                ToolTip = "点击可修改对齐料库结果（带搜索的两级材料库）"
            };
            Grid lay = new Grid();
            lay.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            lay.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The attribute name is prefixed only when more than one attribute is checked. Red
            // text marks a leaf that differs from the typed name; its tooltip then names both.
            TextBlock tb = new TextBlock
            {
                Text = m.Leaf != null ? (_checkedAttrs.Count > 1 && !string.IsNullOrEmpty(m.Leaf.AttrName) ? "【" + m.Leaf.AttrName + "】" : "") + m.Leaf.Display : (string.IsNullOrEmpty(m.Raw) ? "—" : "未对齐，点此选择"),
                Foreground = m.Converted ? warn : (m.Leaf != null ? text : subFg),
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 2, 2),
                ToolTip = m.Converted ? "原材质「" + m.Raw + "」已对齐到「" + m.Leaf.AttrName + " · " + m.Leaf.Display + "」，可点击修改" : null
            };
            TextBlock arrow = new TextBlock
            {
                Text = "▾", Foreground = subFg, FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 2, 0)
            };
            lay.Children.Add(tb);
            Grid.SetColumn(tb, 0);
            lay.Children.Add(arrow);
            Grid.SetColumn(arrow, 1);
            b.Child = lay;
            b.MouseEnter += (s, e) => b.Background = hoverBrush;
            b.MouseLeave += (s, e) => b.Background = Brushes.Transparent;
            b.MouseLeftButtonUp += (s, e) => OpenMatPicker(m, b);
            return b;
        }

        // 材料挑选器：先选材料属性（账号 attribute），再在该属性下「大项 → 材料」搜索选择；替换会带属性
        void OpenMatPicker(RowMatch m, FrameworkElement anchor)
        {
            // The picker keeps its state in locals captured by the closures: the expanded group
            // keys and the chosen attribute. render clears and rebuilds the list on every step and
            // on every keystroke in the search box.
            Brush bg = (Brush)Resources["WBg"], bd = (Brush)Resources["WBorder"];
            Brush text = (Brush)Resources["WText"], sub = (Brush)Resources["WSubText"];
            Brush hover = (Brush)Resources["WHover"];
            Brush fieldBg = (Brush)Resources["WFieldBg"], checkBrush = (Brush)Resources["WChecked"];
            Popup pop = new Popup
            {
                StaysOpen = false, AllowsTransparency = true,
                PlacementTarget = anchor, Placement = PlacementMode.Bottom, VerticalOffset = 2
            };
            Border br = new Border
            {
                Background = bg, BorderBrush = bd, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6), Width = 340, MaxHeight = 400
            };
            DockPanel dp = new DockPanel();
            TextBox search = new TextBox
            {
                Height = 26, Background = fieldBg, Foreground = text, BorderBrush = bd,
                BorderThickness = new Thickness(1), Padding = new Thickness(6, 3, 6, 3), FontSize = 11,
                ToolTip = "选择属性后搜索材质：厚度、工艺或大项名，如 3mm / PVC / 灯箱"
            };
            search.Visibility = Visibility.Collapsed; // 属性选好后才显示搜索框
            DockPanel.SetDock(search, Dock.Top);
            dp.Children.Add(search);
            ScrollViewer sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 340, Margin = new Thickness(0, 6, 0, 0)
            };
            StackPanel list = new StackPanel();
            sv.Content = list;
            dp.Children.Add(sv);
            br.Child = dp;
            pop.Child = br;
            HashSet<string> expanded = new HashSet<string>();
            string pickerAttr = null;   // 选中的材料属性 attr
            string pickerAttrName = "";
            Func<string, Brush, Action, Button> pickBtn = (label, fg, act) =>
            {
                Button b = new Button { Content = label, Foreground = fg,
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8, 6, 8, 6), FontSize = 11, Cursor = Cursors.Hand,
                    FocusVisualStyle = null };
                b.MouseEnter += (s, e) => b.Background = hover;
                b.MouseLeave += (s, e) => b.Background = Brushes.Transparent;
                b.Click += (s, e) => act();
                return b;
            };
            // Declared first and assigned after, so the lambda can call itself through the
            // variable from its own buttons.
            Action render = null;
            render = () =>
            {
                list.Children.Clear();
                if (pickerAttr == null)
                {
                    search.Visibility = Visibility.Collapsed;
                    TextBlock header = new TextBlock
                    {
                        Text = "先选择属性账号", Foreground = sub, FontSize = 10,
                        Margin = new Thickness(8, 2, 8, 5)
                    };
                    list.Children.Add(header);
                    // Level one lists each attribute found in _groups once, with the number of
                    // fetched accounts in that attribute.
                    HashSet<string> shown = new HashSet<string>();
                    foreach (AttrGroup g in _groups)
                    {
                        if (!shown.Add(g.Attr)) continue;
                        string aname = string.IsNullOrEmpty(g.AttrName) ? g.Attr : g.AttrName;
                        int factoryCount = _data == null ? 0 : _data.Count(x => x.Attr == g.Attr);
                        Button attrBtn = pickBtn("▸ " + aname + "（" + factoryCount + " 个账号）", text, () =>
                        {                      // 选属性 → 进入该属性下的材料搜索
                            pickerAttr = g.Attr; pickerAttrName = aname; render();
                        });
                        attrBtn.FontWeight = FontWeights.Bold;
                        list.Children.Add(attrBtn);
                    }
                    list.Children.Add(pickBtn("（不指定 / 保持未匹配）", sub, () =>
                    {                          // 手动设为不指定材料
                        // An empty entry pins the row as unmatched, so later refetches will not
                        // auto-match it again.
                        _manualLeaf[m.Item] = "";
                        pop.IsOpen = false;
                        BuildTable(_data);
                        RefreshStatus("已手动设为不指定");
                        NotifyPricesChanged();
                    }));
                    // Two children means only the header and the "none" button, that is, there are
                    // no attributes with leaves.
                    if (list.Children.Count <= 2)
                        list.Children.Add(new TextBlock
                        {
                            Text = "还没有可对齐的属性，请先勾选属性账号并拉取价格。",
                            Foreground = sub, FontSize = 11, Margin = new Thickness(8, 8, 8, 8),
                            TextWrapping = TextWrapping.Wrap
                        });
                    return;
                }
                search.Visibility = Visibility.Visible;
                list.Children.Add(pickBtn("← 返回属性选择（" + pickerAttrName + "）", sub, () =>
                {
                    pickerAttr = null; search.Text = ""; render();
                }));
                // Level two: with an empty query, groups are collapsed unless expanded by hand. A
                // query that hits the group name shows all of the group's leaves, otherwise leaves
                // are kept whose normalized Display or Child contains it, and any query forces
                // groups open.
                string q = Norm(search.Text);
                // 级联（属性 → 大项 → 材料）：只列当前属性下的大项与材料；搜索时大项内按料库名、厚度与工艺搜索。
                foreach (AttrGroup g in _groups)
                {
                    if (g.Attr != pickerAttr) continue;
                    bool groupHit = q.Length > 0 && Norm(g.Group).IndexOf(q, StringComparison.Ordinal) >= 0;
                    List<MatLeaf> show = new List<MatLeaf>();
                    foreach (MatLeaf l in g.Leaves)
                    {
                        if (q.Length == 0 || groupHit
                            || Norm(l.Display).IndexOf(q, StringComparison.Ordinal) >= 0
                            || Norm(l.Child).IndexOf(q, StringComparison.Ordinal) >= 0)
                            show.Add(l);
                    }
                    if (show.Count == 0) continue;
                    string displayGroup = g.Group + "（" + show.Count + "）";
                    string gkey = g.Attr + "|" + g.Group;
                    bool open = q.Length > 0 || expanded.Contains(gkey);
                    Button gb = pickBtn((open ? "▾ " : "▸ ") + displayGroup, text, () =>
                    {
                        if (expanded.Contains(gkey)) expanded.Remove(gkey); else expanded.Add(gkey);
                        render();
                    });
                    gb.FontWeight = FontWeights.Bold;
                    list.Children.Add(gb);
                    if (!open) continue;
                    foreach (MatLeaf l in show)
                    {
                        bool current = m.Leaf != null && m.Leaf.Id == l.Id && m.Leaf.Attr == l.Attr;
                        Button b = pickBtn((current ? "✓ " : "\u3000") + l.Display,
                            current ? checkBrush : sub, () =>
                        {
                            // 手动改材料（Leaf.Id = materialId，Attr = 选的材料属性）
                            _manualLeaf[m.Item] = l.Attr + "|" + l.Id;
                            pop.IsOpen = false;
                            BuildTable(_data);
                            RefreshStatus("已改为「" + l.AttrName + " · " + l.Display + "」"
                                + (m.Item.Material != null && IsExactName(m.Item.Material, l) ? "（与表格材质一致）" : "（会替换成标准名）"));
                            NotifyPricesChanged();
                        });
                        list.Children.Add(b);
                    }
                }
                // Only the back button in the list means no group in this attribute had a matching
                // leaf.
                if (list.Children.Count <= 1)
                    list.Children.Add(new TextBlock
                    {
                        Text = "这个属性下没有匹配的材料，换个关键字试试。",
                        Foreground = sub, FontSize = 11, Margin = new Thickness(8, 8, 8, 8),
                        TextWrapping = TextWrapping.Wrap
                    });
            };
            search.TextChanged += (s, e) => { if (render != null) render(); };
            render();
            // Kept so callers can reach the last picker through the Picker property.
            _picker = pop;
            pop.IsOpen = true;
        }

        /// <summary>
        /// Counts come from the current _matches, so it must be called after BuildTable; the
        /// optional note is put in front.
        /// </summary>
        void RefreshStatus(string note)
        {
            int matched = _matches.Count(mm => mm.Leaf != null);
            int converted = _matches.Count(mm => mm.Converted);
            StatusText.Text = (string.IsNullOrEmpty(note) ? "" : note + "；")
                + "共 " + _matches.Count + " 行，已对齐料库 " + matched + " 行"
                + (converted > 0 ? "，其中 " + converted + " 行材质会被替换成标准名（标红）" : "")
                + (_ownLibrary ? "。只显示当前账号自己的价格。" : "。点「对齐料库后」可随时改。");
        }

        /// <summary>
        /// A typed name counts as exact when its normalized form equals the normalized Display,
        /// Compact or Child of the leaf. For example "pvc板 3MM" and Display "PVC 板 3mm" both become
        /// "pvc板3mm". A name that is empty after normalization never matches.
        /// </summary>
        static bool IsExactName(string raw, MatLeaf leaf)
        {
            if (leaf == null) return false;
            string r = Norm(raw ?? "");
            if (r.Length == 0) return false;
            return r == Norm(leaf.Display) || r == Norm(leaf.Compact) || r == Norm(leaf.Child);
        }

        /// <summary>
        /// Plain text cell at the given grid position; the last parameter is accepted but not used
        /// for the text.
        /// </summary>
        void AddCell(int row, int col, string text, Brush fg, bool bold, Brush sub)
        {
            TextBlock t = new TextBlock
            {
                Text = text, Foreground = fg, FontSize = 11, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 3, 4, 3), VerticalAlignment = VerticalAlignment.Center
            };
            TableGrid.Children.Add(t);
            Grid.SetRow(t, row);
            Grid.SetColumn(t, col);
        }

        // ---------- 逐家导出报价表 ----------
        async void BtnExportAll_Click(object sender, RoutedEventArgs e)
        {
            // The chosen file path is only used to derive names. In the best view, a folder named
            // after the chosen file holds one spreadsheet; in the normal view, that folder becomes
            // the root with one subfolder per account.
            if (_data == null || _data.Count == 0) { StatusText.Text = "先拉取报价再导出。"; return; }
            if (_exportOne == null) { StatusText.Text = "导出通道不可用（请从报价面板打开本窗口）。"; return; }
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "Excel文件|*.xls",
                FileName = (_bestOnly ? "最低价报价_" : "多家报价_") + DateTime.Now.ToString("yyyyMMdd_HHmmss")
            };
            if (dlg.ShowDialog() != true) return;
            if (_bestOnly)
            {
                string folder = Path.Combine(Path.GetDirectoryName(dlg.FileName), Path.GetFileNameWithoutExtension(dlg.FileName));
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, Path.GetFileNameWithoutExtension(dlg.FileName) + "_报价表.xls");
                await ExportBestTo(path, true);
                return;
            }
            string root = Path.Combine(Path.GetDirectoryName(dlg.FileName), Path.GetFileNameWithoutExtension(dlg.FileName));
            await ExportAllTo(root, true);
        }

        // ---------- 导出最低价表 ----------
        // path = 单个 *.xls 文件；showSummary 时弹出结果对话框。
        internal async Task ExportBestTo(string path, bool showSummary)
        {
            // Needs the best view because BuildBestItems relies on FindBest over the current
            // _data. Can also be called from outside with showSummary false, which skips the
            // dialogs. The buttons are disabled for the duration and re-enabled in finally.
            if (!_bestOnly || _data == null || _data.Count == 0)
            { StatusText.Text = "先生成最低价结果再导出。"; return; }
            if (_exportOne == null)
            { StatusText.Text = "导出通道不可用（请从报价面板打开本窗口）。"; return; }
            string dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(dir);
            BtnExportAll.IsEnabled = false;
            BtnFetch.IsEnabled = false;
            BtnBestPrice.IsEnabled = false;
            try
            {
                int skipped;
                List<QuoteItem> items = BuildBestItems(out skipped);
                if (items.Count == 0) { StatusText.Text = "没有可导出的最低价行。"; return; }

                StatusText.Text = "正在导出最低价表（" + items.Count + " 行）…";
                await _exportOne(path, items, (cur, total) => StatusText.Text = "正在导出最低价表（缩略图 " + cur + "/" + total + "）");
                StatusText.Text = "已导出最低价表：" + items.Count + " 行"
                    + (skipped > 0 ? "；" + skipped + " 行没有可用价格，已跳过" : "") + "。";
                if (showSummary)
                    MessageBox.Show(this, "已导出最低价表到文件夹：\n" + Path.GetDirectoryName(path)
                        + "\n\n文件：" + Path.GetFileName(path) + "\n共 " + items.Count + " 行，每行都带「报价工厂」，可以直接看出该单价来自哪家工厂。"
                        + (skipped > 0 ? "\n有 " + skipped + " 行没有可用价格，已跳过。" : ""),
                        "导出最低价表", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Text = "导出失败：" + ex.Message;
                if (showSummary)
                    MessageBox.Show(this, "导出失败：" + ex.Message, "导出最低价表",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnExportAll.IsEnabled = true;
                BtnFetch.IsEnabled = true;
                BtnBestPrice.IsEnabled = true;
            }
        }

        // 用最低价工厂填一份，返回行副本（保留原本数量/尺寸，只换单价和单位）
        List<QuoteItem> BuildBestItems(out int skipped)
        {
            // Builds new QuoteItem copies, so the user's rows are not changed. Rows without a leaf
            // or without any positive price are counted in skipped. The material is replaced only
            // for converted matches, and the fuzzy flag is kept if the row already had it.
            List<QuoteItem> items = new List<QuoteItem>();
            skipped = 0;
            foreach (RowMatch m in _matches)
            {
                if (m.Leaf == null) { skipped++; continue; }
                BestChoice best = FindBest(m, _data);
                if (best == null) { skipped++; continue; }
                QuoteItem r = m.Item;
                QuoteItem v = new QuoteItem
                {
                    Name = r.Name, Material = m.Converted ? m.Leaf.Display : r.Material,
                    MaterialFuzzy = m.Converted || r.MaterialFuzzy,
                    Remark = r.Remark, WidthMm = r.WidthMm, HeightMm = r.HeightMm,
                    PerimeterMm = r.PerimeterMm, Quantity = r.Quantity,
                    CalcMode = MapMode(best.Mode, r.CalcMode), UnitPrice = best.UnitPrice,
                    QuoteFactoryName = best.Factory.Name,
                    IsBestPriceRow = true,
                    LoadImage = r.LoadImage, Priority = r.Priority, ShapeRef = r.ShapeRef,
                    ShapeRefs = r.ShapeRefs, HasProps = r.HasProps, Seq = r.Seq, PropKey = r.PropKey
                };
                items.Add(v);
            }
            return items;
        }

        // 给每个工厂各导出一份报价表到同名子文件夹
        internal async Task ExportAllTo(string root, bool showSummary)
        {
            // Exports one spreadsheet per _data entry one after another, each awaited before the
            // next; accounts with no usable row are listed as skipped instead of getting an empty
            // file.
            if (_data == null || _data.Count == 0) { StatusText.Text = "先拉取报价再导出。"; return; }
            if (_exportOne == null) { StatusText.Text = "导出通道不可用（请从报价面板打开本窗口）。"; return; }
            BtnExportAll.IsEnabled = false;
            BtnFetch.IsEnabled = false;
            try
            {
                Directory.CreateDirectory(root);
                List<string> made = new List<string>(), empty = new List<string>();
                for (int fi = 0; fi < _data.Count; fi++)
                {
                    FactoryData f = _data[fi];
                    int skipped;
                    List<QuoteItem> items = BuildFactoryItems(f, out skipped);
                    if (items.Count == 0) { empty.Add(f.Name); continue; }

                    // Folder and file names are the account name plus "_phone" when a phone is
                    // present, plus "_attribute" when the account appears under several
                    // attributes, with invalid path characters replaced.
                    string safe = SafeFileName(f.Name + (string.IsNullOrEmpty(f.Phone) ? "" : "_" + f.Phone)
                        + (_data.Count(x => x.Id == f.Id) > 1 ? "_" + (string.IsNullOrEmpty(f.AttrName) ? f.Attr : f.AttrName) : ""));
                    string dir = Path.Combine(root, safe);
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, safe + "_报价表.xls");

                    StatusText.Text = "正在导出 " + (fi + 1) + "/" + _data.Count + "：" + f.Name + "…";
                    // The lambda captures cur, a fresh copy made in each iteration, because a
                    // closure over the loop variable fi would see its later values.
                    int cur = fi;
                    await _exportOne(path, items, (c, t) =>
                        StatusText.Text = "正在导出 " + (cur + 1) + "/" + _data.Count + "：" + f.Name + "（缩略图 " + c + "/" + t + "）");
                    made.Add(safe);
                }

                StatusText.Text = "导出完成：" + made.Count + " 家"
                    + (empty.Count > 0 ? "，跳过无定价的 " + string.Join("、", empty) : "");
                if (showSummary)
                    MessageBox.Show(this, "已导出 " + made.Count + " 家报价表到：\n" + root
                        + (made.Count > 0 ? "\n\n" + string.Join("\n", made) : "")
                        + (empty.Count > 0 ? "\n\n这些工厂没有可用价格，未导出：" + string.Join("、", empty) : "")
                        + "\n\n每家里都有 images 文件夹和「导入缩略图.vbs」，和正常导出用法一样。",
                        "导出各家报价表", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Text = "导出失败：" + ex.Message;
                if (showSummary)
                    MessageBox.Show(this, "导出失败：" + ex.Message, "导出各家报价表",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnExportAll.IsEnabled = true;
                BtnFetch.IsEnabled = true;
            }
        }

        // 用某家工厂的报价填一份：材质替换成其报价所挂在的料库名称
        List<QuoteItem> BuildFactoryItems(FactoryData f, out int skipped)
        {
            // Like BuildBestItems but priced from one account, with that account's phone, location
            // and contact added; the fuzzy flag here comes only from the conversion.
            List<QuoteItem> items = new List<QuoteItem>();
            skipped = 0;
            foreach (RowMatch m in _matches)
            {
                if (m.Leaf == null || !f.Prices.ContainsKey(m.Leaf.Id)) { skipped++; continue; }
                Dictionary<string, object> nd = f.Prices[m.Leaf.Id];
                double p = 0;
                try { p = Convert.ToDouble(nd.ContainsKey("price") ? nd["price"] : null); } catch { }
                if (p <= 0) { skipped++; continue; }
                string mode = nd.ContainsKey("mode") && nd["mode"] != null ? nd["mode"].ToString() : "";
                QuoteItem r = m.Item;
                QuoteItem v = new QuoteItem
                {
                    Name = r.Name,
                    Material = m.Converted ? m.Leaf.Display : r.Material,
                    MaterialFuzzy = m.Converted,
                    Remark = r.Remark,
                    WidthMm = r.WidthMm,
                    HeightMm = r.HeightMm,
                    PerimeterMm = r.PerimeterMm,
                    Quantity = r.Quantity,
                    CalcMode = MapMode(mode, r.CalcMode),
                    UnitPrice = p,
                    QuoteFactoryName = f.Name,
                    QuoteFactoryPhone = f.Phone,
                    QuoteFactoryLocation = f.Location,
                    QuoteFactoryContact = f.Contact,
                    LoadImage = r.LoadImage,
                    Priority = r.Priority,
                    ShapeRef = r.ShapeRef,
                    ShapeRefs = r.ShapeRefs,
                    HasProps = r.HasProps,
                    Seq = r.Seq,
                    PropKey = r.PropKey
                };
                items.Add(v);
            }
            return items;
        }


        // 料库存的合计逻辑（㎡|米|周长延米|...）和厂家返回的单位（㎡|周长|周长延米|台班|张...）大小写/命名不一致
        // → 统一成报价引擎认的合计逻辑
        static string MapMode(string mode, string fallback)
        {
            // Maps the many unit spellings onto the modes the quote engine knows. For example
            // "平方米" becomes "㎡", "延米" becomes "周长", "宽" becomes "米", and piece units such as "张"
            // are returned as they are. An empty or unknown mode falls back to the normalized
            // fallback, and to "㎡" when that is empty as well.
            switch ((mode ?? "").Trim())
            {
                case "平方米": case "㎡": return "㎡";
                case "延米": case "周长": return "周长";
                case "周长延米": return "周长延米";
                case "长边延米": return "长边延米";
                case "最长边": case "最短边": case "宽延米": case "高延米":
                case "宽度": case "高度": case "最长边延米": case "最短边延米":
                case "宽": case "米": case "高": return "米";
                case "台班": case "个": case "件": case "套": case "张": case "支":
                case "箱": case "组": case "项": return mode;   // 计件类合计逻辑 = 单位本身
                default: return QuoteService.NormalizeMode(fallback) is string s && s.Length > 0 ? s : "㎡";
            }
        }

        /// <summary>
        /// Every character that is not valid in a file name is replaced with an underscore; an
        /// empty name gets a fixed default.
        /// </summary>
        static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "工厂";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        // 材质匹配（料库完整路径、无空白路径或末级名称，连续相同字优先，含数值对齐）
        // converted = 名称不一致要替换；名称一致（精确材质）时 converted=false
        MatLeaf MatchLeaf(string raw, out bool converted)
        {
            // Step one returns the first leaf whose name is exact, with converted false. Step two
            // scores Display, Compact and Child of every leaf and keeps only candidates with a
            // shared run of at least two characters or at least two shared characters. Candidates
            // are ranked in this order: having a run of two or more, more shared characters, both
            // sides containing numbers, a smaller number gap, a longer run, a higher overlap
            // ratio, a smaller length difference. Ties keep the earlier leaf. For "3mm PVC", the
            // leaf "PVC 板 3mm" shares 6 characters and beats "PVC 板 5mm", which shares 5.
            converted = false;
            if (_leaves.Count == 0 || string.IsNullOrEmpty(raw)) return null;
            string nr = Norm(raw);
            if (nr.Length == 0) return null;
            foreach (MatLeaf l in _leaves)
            {
                if (IsExactName(raw, l)) return l; // 名称一致 → 精确值，不替换
            }
            MatLeaf best = null;
            bool bestCont = false, bestNumber = false;
            double bestNumberDistance = double.MaxValue, bestRun = 0, bestShape = 0;
            int bestCommon = 0, bestLenDiff = int.MaxValue;
            List<double> rawNumbers = ExtractNumbers(raw);
            foreach (MatLeaf l in _leaves)
            {
                foreach (string code in new string[] { l.Display, l.Compact, l.Child })
                {
                    if (string.IsNullOrEmpty(code)) continue;
                    string cm = Norm(code);
                    if (cm.Length == 0) continue;
                    int run = LongestCommonRun(nr, cm);
                    int common = CommonCharCount(nr, cm);
                    if (run < 2 && common < 2) continue;
                    bool cont = run >= 2;
                    double shape = (double)common / Math.Max(1, Math.Min(nr.Length, cm.Length));
                    int lenDiff = Math.Abs(nr.Length - cm.Length);
                    List<double> codeNumbers = ExtractNumbers(code);
                    bool number = rawNumbers.Count > 0 && codeNumbers.Count > 0;
                    double numberDistance = NumberDistance(rawNumbers, codeNumbers);
                    bool better = cont != bestCont ? cont
                        : common != bestCommon ? common > bestCommon
                        : number != bestNumber ? number
                        : number && Math.Abs(numberDistance - bestNumberDistance) > 0.0001 ? numberDistance < bestNumberDistance
                        : run != bestRun ? run > bestRun
                        : Math.Abs(shape - bestShape) > 0.0001 ? shape > bestShape
                        : lenDiff < bestLenDiff;
                    if (better || best == null)
                    {
                        best = l;
                        bestCont = cont;
                        bestNumber = number;
                        bestNumberDistance = numberDistance;
                        bestCommon = common;
                        bestRun = run;
                        bestShape = shape;
                        bestLenDiff = lenDiff;
                    }
                }
            }
            // Any surviving candidate counts as a replacement, so converted is true even when the
            // fit is weak.
            if (best == null) return null;
            converted = true;
            return best;
        }

        /// <summary>
        /// Finds digit runs with an optional decimal part after a dot or a comma; commas become
        /// dots before parsing. "3.5mm 1,2" gives 3.5 and 1.2.
        /// </summary>
        static List<double> ExtractNumbers(string s)
        {
            List<double> values = new List<double>();
            if (string.IsNullOrEmpty(s)) return values;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(s, @"\d+(?:[.,]\d+)?"))
            {
                double v;
                if (double.TryParse(m.Value.Replace(',', '.'), out v)) values.Add(v);
            }
            return values;
        }

        /// <summary>
        /// Smallest absolute difference over all pairs; [3] against [5, 3.2] gives 0.2. Either list
        /// empty gives MaxValue, which the ranking only reads when both sides have numbers.
        /// </summary>
        static double NumberDistance(List<double> a, List<double> b)
        {
            if (a.Count == 0 || b.Count == 0) return double.MaxValue;
            double best = double.MaxValue;
            foreach (double x in a)
                foreach (double y in b)
                {
                    double d = Math.Abs(x - y);
                    if (d < best) best = d;
                }
            return best;
        }

        /// <summary>
        /// Folds full-width digits and Latin letters to ASCII and lowercases ASCII letters, then
        /// keeps only ASCII digits, letters and CJK ideographs in U+4E00 to U+9FFF. Spaces and
        /// punctuation are dropped, so "ＰＶＣ-3MM" becomes "pvc3mm".
        /// </summary>
        static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s)
            {
                char c = ch;
                if (c >= 0xFF10 && c <= 0xFF19) c = (char)('0' + (c - 0xFF10));
                if (c >= 0xFF21 && c <= 0xFF3A) c = (char)('A' + (c - 0xFF21));
                if (c >= 0xFF41 && c <= 0xFF5A) c = (char)('a' + (c - 0xFF41));
                if (c >= 'A' && c <= 'Z') c = (char)('a' + (c - 'A'));
                if (char.IsWhiteSpace(c)) continue;
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 0x4E00 && c <= 0x9FFF)) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Longest common substring by dynamic programming in O(len a × len b) time and memory;
        /// "3mmpvc" against "pvc板3mm" gives 3.
        /// </summary>
        static int LongestCommonRun(string a, string b)
        {
            if (a.Length == 0 || b.Length == 0) return 0;
            int max = 0;
            int[,] dp = new int[a.Length + 1, b.Length + 1];
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    if (a[i - 1] == b[j - 1])
                    {
                        dp[i, j] = dp[i - 1, j - 1] + 1;
                        if (dp[i, j] > max) max = dp[i, j];
                    }
            return max;
        }

        // 按相同字符数量得分（不要求连续、不要求位置相同）
        static int CommonCharCount(string a, string b)
        {
            // Size of the multiset intersection: each character of b can be matched once, so "aab"
            // against "ab" gives 2.
            Dictionary<char, int> cnt = new Dictionary<char, int>();
            foreach (char ch in b) cnt[ch] = (cnt.ContainsKey(ch) ? cnt[ch] : 0) + 1;
            int common = 0;
            foreach (char ch in a)
            {
                int v = cnt.ContainsKey(ch) ? cnt[ch] : 0;
                if (v > 0) { common++; cnt[ch] = v - 1; }
            }
            return common;
        }

        // ---------- 选某家工厂填表 ----------
        void ApplyFactory(int index)
        {
            // Fills every row from one account. Rows the account prices get it as their pick,
            // replacing any earlier pick; rows it does not price lose their pick and go back to
            // their original values. The table is rebuilt afterwards so highlights and red names
            // follow.
            if (_data == null || index < 0 || index >= _data.Count) return;
            FactoryData fd = _data[index];
            int filled = 0, converted = 0, skipped = 0;
            foreach (RowMatch m in _matches)
            {
                double p = 0;
                string mode;
                if (!TryGetFactoryPrice(fd, m, out p, out mode))
                {
                    skipped++;
                    _rowPickFactory.Remove(m.Item);
                    RestoreOriginal(m.Item);
                    continue;
                }
                _rowPickFactory[m.Item] = fd.Id;
                ApplyPriceToItem(m, fd, p, mode);
                if (m.Converted) converted++;
                filled++;
            }
            BuildTable(_data);
            StatusText.Text = "已用「" + fd.Name + "」的价填回 " + filled + " 行"
                + (converted > 0 ? "，其中 " + converted + " 行材质名已自动改成标准名并标红" : "")
                + (skipped > 0 ? "；另有 " + skipped + " 行" + (_ownLibrary ? "价格库里没定价" : "该工厂没定价") + "，已跳过" : "")
                + "。";
            NotifyPricesChanged();
        }

        /// <summary>
        /// Only a double click acts; marking it handled stops the event from bubbling further.
        /// </summary>
        void PriceCell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2) return;
            Border cell = sender as Border;
            PriceCellTag tag = cell == null ? null : cell.Tag as PriceCellTag;
            if (tag == null) return;
            e.Handled = true;
            ApplySingle(tag.Match, tag.Factory);
        }

        // 只改一个工厂 × 单个料库：再次双击取消，恢复原报价
        void ApplySingle(RowMatch m, FactoryData f)
        {
            // Toggle per row: double-clicking the cell of the account already picked for the row
            // drops the pick and restores the original; another account's cell replaces the pick.
            // A missing or non-positive price only sets a status message.
            if (m == null || m.Leaf == null || f == null) return;
            long cur = 0;
            if (_rowPickFactory.TryGetValue(m.Item, out cur) && cur == f.Id)
            {
                _rowPickFactory.Remove(m.Item);
                RestoreOriginal(m.Item);
                StatusText.Text = "已取消「" + f.Name + "」这一项，恢复原报价。";
                BuildTable(_data);
                NotifyPricesChanged();
                return;
            }
            if (!f.Prices.ContainsKey(m.Leaf.Id)) { StatusText.Text = "「" + f.Name + "」这一项没有可用价格。"; return; }
            Dictionary<string, object> nd = f.Prices[m.Leaf.Id];
            double p = 0;
            try { p = Convert.ToDouble(nd.ContainsKey("price") ? nd["price"] : null); } catch { }
            if (p <= 0) { StatusText.Text = "「" + f.Name + "」这一项没有可用价格。"; return; }
            string mode = nd.ContainsKey("mode") && nd["mode"] != null ? nd["mode"].ToString() : "";
            _rowPickFactory[m.Item] = f.Id;
            ApplyPriceToItem(m, f, p, mode);
            StatusText.Text = "这一项已改用「" + f.Name + "」的价格；再次双击可取消。";
            BuildTable(_data);
            NotifyPricesChanged();
        }

        /// <summary>
        /// Same price rules as the table: a price that is missing, cannot be converted, or is not
        /// positive gives false, and the outputs stay 0 and empty.
        /// </summary>
        static bool TryGetFactoryPrice(FactoryData f, RowMatch m, out double price, out string mode)
        {
            price = 0;
            mode = "";
            if (f == null || m == null || m.Leaf == null || !f.Prices.ContainsKey(m.Leaf.Id))
                return false;
            Dictionary<string, object> nd = f.Prices[m.Leaf.Id];
            try { price = Convert.ToDouble(nd.ContainsKey("price") ? nd["price"] : null); }
            catch { }
            if (price <= 0) return false;
            mode = nd.ContainsKey("mode") && nd["mode"] != null ? nd["mode"].ToString() : "";
            return true;
        }

        /// <summary>
        /// Writes into the caller's row. The mode falls back to the row's current mode, and the
        /// material name is replaced with the leaf's Display, flagged fuzzy, only for converted
        /// matches.
        /// </summary>
        void ApplyPriceToItem(RowMatch m, FactoryData f, double price, string mode)
        {
            if (m == null || m.Item == null || f == null) return;
            m.Item.UnitPrice = price;
            m.Item.CalcMode = MapMode(mode, m.Item.CalcMode);
            m.Item.QuoteFactoryName = f.Name;
            if (m.Converted)
            {
                m.Item.Material = m.Leaf.Display;
                m.Item.MaterialFuzzy = true;
            }
        }

        /// <summary>
        /// After a refetch, each row's pick is looked up by account Id in the new _data (first
        /// entry with that Id). A pick whose account vanished or no longer prices the row is
        /// dropped and the row restored.
        /// </summary>
        void ReapplyPicks()
        {
            if (_data == null || _rowPickFactory.Count == 0) return;
            foreach (RowMatch m in _matches)
            {
                long fid = 0;
                if (!_rowPickFactory.TryGetValue(m.Item, out fid)) continue;
                FactoryData f = _data.FirstOrDefault(x => x.Id == fid);
                double p = 0;
                string mode;
                if (f == null || !TryGetFactoryPrice(f, m, out p, out mode))
                {
                    _rowPickFactory.Remove(m.Item);
                    RestoreOriginal(m.Item);
                    continue;
                }
                ApplyPriceToItem(m, f, p, mode);
            }
        }

        /// <summary>
        /// Takes the snapshot only once per row, so later calls cannot overwrite it with filled
        /// values.
        /// </summary>
        void CaptureOriginal(QuoteItem item)
        {
            if (item == null || _originals.ContainsKey(item)) return;
            _originals[item] = new RowOriginal
            {
                UnitPrice = item.UnitPrice,
                CalcMode = item.CalcMode,
                Material = item.Material,
                MaterialFuzzy = item.MaterialFuzzy,
                QuoteFactoryName = item.QuoteFactoryName
            };
        }

        /// <summary>
        /// Rows without a snapshot are left unchanged.
        /// </summary>
        void RestoreOriginal(QuoteItem item)
        {
            if (item == null) return;
            RowOriginal old;
            if (!_originals.TryGetValue(item, out old)) return;
            item.UnitPrice = old.UnitPrice;
            item.CalcMode = old.CalcMode;
            item.Material = old.Material;
            item.MaterialFuzzy = old.MaterialFuzzy;
            item.QuoteFactoryName = old.QuoteFactoryName;
        }

        /// <summary>
        /// Errors thrown by the caller's callback are swallowed so they cannot interrupt the fill
        /// that called it.
        /// </summary>
        void NotifyPricesChanged()
        {
            if (_onPricesChanged == null) return;
            try { _onPricesChanged(); }
            catch { }
        }

    }
}
