/*
 * Shows a browsable library of function definitions in a WPF window and lets the user search it,
 * filter it, mark favourites, and add each function to a menu category or run it. Every filter
 * change follows the same path: state is held in fields such as `_mode`, `_scenario` and
 * `_search`, then `RebuildCategories` redraws the left category list and quick preview, and
 * `ShowCards(BuildViewList())` redraws the right card list. Card rows are cached per tag in
 * `_rows`; theme changes, name changes and syncs clear or rebuild that cache. Backspace and Delete
 * in the search box are handled by the window's preview handler and, when it installs, by a
 * low-level keyboard hook. Both go through `DeleteAtCaret`. Favourites, the "recently added" list
 * and menu membership are read from and written to `PanelSettingsStore`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;

namespace Start
{
    public partial class FunctionLibWindow : Window
    {
        /// <summary>
        /// Polls the current theme every 500 ms as a second path alongside the `GlobalThemeChanged`
        /// event; both compare against `_lastTheme`, so a given change is applied once.
        /// </summary>
        private DispatcherTimer _themeTimer;
        /// <summary>
        /// Stays false until the constructor has loaded data and wired events; `RebuildCategories`,
        /// `ShowCards`, `SearchBox_TextChanged` and `FilterRadio_Checked` return early while it is
        /// false, so events raised during `InitializeComponent` do no work.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set just before code clears the search box, so the `TextChanged` that the clear raises
        /// is skipped once instead of triggering a second rebuild.
        /// </summary>
        private bool _oneShot;
        /// <summary>
        /// Normal shows catalog functions by category and search; Fav and New show the favourite or
        /// recent tag lists and ignore both category and search.
        /// </summary>
        private enum ViewMode { Normal, Fav, New }
        /// <summary>
        /// Derived from the radio buttons by `CurrentFilter`, and checked against `_menuTagSet` by
        /// `PassFilter`.
        /// </summary>
        private enum AddedFilter { All, NotAdded, Added }
        private ViewMode _mode = ViewMode.Normal;
        /// <summary>
        /// Selected category key; null means no category is selected, in which case Normal mode
        /// lists every function that matches the search.
        /// </summary>
        private string _scenario;
        /// <summary>
        /// The catalog with duplicate tags removed, keeping the first definition seen for each tag;
        /// it is filled in the constructor and rebuilt after a successful sync.
        /// </summary>
        private readonly List<FunctionDef> _all = new List<FunctionDef>();
        /// <summary>
        /// Favourite tags in the order they were added; this order is also the order of the Fav
        /// view.
        /// </summary>
        private readonly List<string> _favTags = new List<string>();
        /// <summary>
        /// Recently added or updated tags, newest first, capped at 12 by `LoadRecent`.
        /// </summary>
        private readonly List<string> _recentTags = new List<string>();
        /// <summary>
        /// Trimmed search text; an empty string means no search.
        /// </summary>
        private string _search = "";
        private TextBlock _emptyText;
        private DispatcherTimer _scrollTimer;
        /// <summary>
        /// Start and target offsets of the running smooth-scroll animation; `_scrollTo` can be
        /// moved while the animation runs.
        /// </summary>
        private double _scrollFrom, _scrollTo;
        private DateTime _scrollStart;
        private const int ScrollMs = 220;
        private AppTheme _lastTheme;
        /// <summary>
        /// Cache of built card rows keyed by function tag, so rows are not rebuilt each time the
        /// view is filtered; it is cleared whenever rows must show new brushes or names.
        /// </summary>
        private readonly Dictionary<string, Border> _rows = new Dictionary<string, Border>();
        /// <summary>
        /// Snapshot of the functions currently listed in the card area, replaced on each
        /// `ShowCards` call.
        /// </summary>
        private readonly List<FunctionDef> _viewFuncs = new List<FunctionDef>();

        public FunctionLibWindow()
        {
            InitializeComponent();
            // Copies the catalog into `_all`, skipping any tag already present; for example, tags
            // a, b, a produce a list with one a and one b.
            foreach (var fn in FunctionCatalog.All) if (_all.All(f => f.Tag != fn.Tag)) _all.Add(fn);
            // Favourites and recent tags are loaded before the first rebuild below, because the
            // card rows and the New view read them.
            LoadFavs();
            LoadRecent();
            // Writes the theme brushes into the window resources before any row is built, since
            // rows look up those resources when they are created.
            ApplyTheme();
            // 临时诊断：记录每次按键是否到达窗口（看看退格键在当前输入法下走哪条路）
            SearchBox.PreviewKeyDown += (s, e) => Flog("按键(preview): " + e.Key + " 当前文本长度=" + SearchBox.Text.Length);
            // These two handlers only log keys; the preview handler on the window below and the
            // hook do the actual deleting.
            SearchBox.KeyDown += (s, e) => Flog("按键(bubble): " + e.Key + " 当前文本长度=" + SearchBox.Text.Length);
            // Fallback path: it handles Backspace and Delete when the hook is not installed or
            // lets the key reach WPF.
            PreviewKeyDown += OnWindowPreviewKeyDown;
            // 低级钩子：在 WPF 消息循环之外直接截获硬件按键，应对会吃掉退格事件的输入法
            try
            {
                // The delegate is kept in a field so the garbage collector cannot collect it while
                // native code still holds the hook callback.
                _kbHookProc = KbHookProc;
                // Passing null returns the handle of the current process's executable module,
                // which the hook call then receives as its module argument.
                IntPtr mod = GetModuleHandle(null);
                // Thread id 0 installs a global low-level hook; the callback runs on this UI
                // thread, so it can touch `SearchBox` directly.
                _kbHook = SetWindowsHookEx(WH_KEYBOARD_LL, _kbHookProc, mod, 0);
                Flog("低级键盘钩子安装: " + _kbHook);
            }
            catch { }
            // Records the theme in effect now, so the first timer tick or event does not reapply a
            // theme that has not changed.
            _lastTheme = ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;
            ThemeManager.GlobalThemeChanged += OnGlobalTheme;
            // Theme polling at 500 ms: a theme switch is picked up within about half a second even
            // if the global event is not raised.
            _themeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _themeTimer.Tick += (s, e) =>
            {
                var t = ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;
                // Repeats `OnGlobalTheme`'s check; whichever of the two paths runs first updates
                // `_lastTheme`, so the other sees no change.
                if (t != _lastTheme)
                {
                    _lastTheme = t;
                    ApplyTheme();
                    RebuildCategories();
                    RefreshAllRowTheme();
                }
            };
            _themeTimer.Start();
            // The close handler detaches the static event handlers, stops the timers and removes
            // the hook.
            Closed += FunctionLibWindow_Closed;
            FunctionCatalog.NamesChanged += OnNamesChanged;
            // From this point on, rebuild calls do real work; the first category list and card
            // list are built right after.
            _ready = true;
            UpdateFilterButtonState();
            RebuildCategories();
            ShowCards(BuildViewList());
            BtnSync.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Undoes the constructor's subscriptions; without this the static `FunctionCatalog` and
        /// `ThemeManager` events would keep this closed window reachable and keep calling into it.
        /// </summary>
        private void FunctionLibWindow_Closed(object sender, EventArgs e)
        {
            // Static event handlers are removed first, so no rebuild can start on a closing
            // window.
            FunctionCatalog.NamesChanged -= OnNamesChanged;
            ThemeManager.GlobalThemeChanged -= OnGlobalTheme;
            if (_themeTimer != null)
            {
                _themeTimer.Stop();
                _themeTimer = null;
            }
            if (_scrollTimer != null)
            {
                _scrollTimer.Stop();
                _scrollTimer = null;
            }
            // The global hook stays active across all applications until it is unhooked, so it is
            // released here and the handle is zeroed to mark it gone.
            if (_kbHook != IntPtr.Zero)
            {
                try { UnhookWindowsHookEx(_kbHook); } catch { }
                _kbHook = IntPtr.Zero;
            }
        }

        // ====== 低级键盘钩子（退格/Delete 兜底）======
        // 有些输入法常在 WPF 拿到按键之前吃掉 Back 键，事件永远到不了
        // TextBox。低级钩子装在 WPF 消息循环之外，只截获 VK_BACK / VK_DELETE；焦点若在
        // 搜索框内就自己删字符，然后返回 1 吃掉这个按键。
        // 其他按键原样传下去，正常输入完全不受影响。
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int VK_BACK = 0x08;
        private const int VK_DELETE = 0x2E;
        /// <summary>
        /// Handle returned by `SetWindowsHookEx`; `IntPtr.Zero` means no hook is installed.
        /// </summary>
        private IntPtr _kbHook = IntPtr.Zero;
        /// <summary>
        /// Strong reference to the callback delegate, held for as long as the hook may call it.
        /// </summary>
        private LowLevelKeyboardProc _kbHookProc;

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Appends one time-stamped line to a log file in the user's application data folder. Any
        /// I/O error is swallowed, and because `AppendAllText` does not create folders, nothing is
        /// written unless that folder already exists.
        /// </summary>
        private static void Flog(string msg)
        {
            try
            {
                File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CDRPlugin", "cuiprobe.log"),
                    "[功能库] " + DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// The WPF-level path for Backspace and Delete; marking the event handled keeps the TextBox
        /// from also deleting, so one key press removes one character.
        /// </summary>
        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Back && e.Key != Key.Delete) return;
            // Keys pressed while focus is elsewhere pass through untouched, so Backspace still
            // works in other controls of the window.
            if (!SearchBox.IsKeyboardFocusWithin) return;
            DeleteAtCaret(e.Key == Key.Delete);
            e.Handled = true;
        }

        // 在搜索框当前的光标/选区位置删掉一个字符（Backspace 删光标前、Delete 删光标后；有选区则删掉选区），
        // 然后立即按新文本刷新搜索结果
        private void DeleteAtCaret(bool forward)
        {
            // Computes the span to remove from the caret and selection, then refreshes the
            // category list and cards straight away instead of waiting for the `TextChanged` path.
            var sb = SearchBox;
            string cur = sb.Text;
            if (cur.Length == 0)
            {
                Flog("删除执行: 空文本");
                return;
            }
            int caret = sb.SelectionStart;
            int selLen = sb.SelectionLength;
            int delStart, delLen;
            if (selLen > 0)
            {
                delStart = caret; delLen = selLen;
            }
            else
            {
                // Backspace removes the character before the caret and Delete the one after it;
                // the length is 0 when there is nothing on that side.
                delStart = forward ? caret : caret - 1; delLen = (forward ? caret >= cur.Length : caret <= 0) ? 0 : 1;
                if (delStart < 0) delStart = 0;
            }
            // Example: text "abcd", caret 2, no selection gives delStart 1, result "acd", caret 1
            // (Delete: delStart 2, result "abd", caret 2; at the end, like Backspace at the start, it
            // removes nothing).
            // With a selection, exactly the selected span is removed. Text is set before the caret
            // because assigning Text resets the selection.
            sb.Text = cur.Remove(delStart, delLen);
            sb.SelectionStart = delStart;
            sb.SelectionLength = 0;
            // Assigning `Text` above also raises `TextChanged`; `_search` is set here again from
            // the final text so the rebuild below filters by it.
            _search = sb.Text.Trim();
            RebuildCategories();
            ShowCards(BuildViewList());
            try { sb.InvalidateVisual(); } catch { }
            Flog("删除执行: 长度=" + sb.Text.Length);
        }

        /// <summary>
        /// Runs for every key event in the system while the hook is installed. Only Backspace or
        /// Delete key-downs with focus inside the search box are consumed; every other event goes
        /// on to the next hook.
        /// </summary>
        private IntPtr KbHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // A negative `nCode` must be passed on untouched; key-up events are ignored, so
                // each press, including auto-repeats, deletes one character.
                if (nCode >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN))
                {
                    // The first field of the `KBDLLHOOKSTRUCT` that `lParam` points to is the
                    // virtual-key code.
                    int vk = System.Runtime.InteropServices.Marshal.ReadInt32(lParam);
                    if (vk == VK_BACK || vk == VK_DELETE)
                    {
                        if (SearchBox.IsKeyboardFocusWithin)
                        {
                            Flog("低级钩子拦截删除键: vk=" + vk + " 长度=" + SearchBox.Text.Length);
                            DeleteAtCaret(vk == VK_DELETE);
                            return (IntPtr)1; // 吃掉，不传下去
                        }
                    }
                }
            }
            catch { }
            // Passes the event on, so typing in other windows and other keys in this window behave
            // normally.
            return CallNextHookEx(_kbHook, nCode, wParam, lParam);
        }

        // ====== 主题与功能名改动 ======

        private void OnGlobalTheme()
        {
            // Uses the same comparison as the polling timer, so a theme change reported by both
            // paths is applied once.
            var t = ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeNow : ThemeManager.CurrentTheme;
            if (t != _lastTheme)
            {
                _lastTheme = t;
                ApplyTheme();
                RebuildCategories();
                RefreshAllRowTheme();
            }
        }

        /// <summary>
        /// Names shown on category entries, chip labels and cached rows (category titles in the
        /// location button and popup) can change, so the row cache is dropped and everything is
        /// rebuilt; errors are swallowed to keep the event source safe.
        /// </summary>
        private void OnNamesChanged()
        {
            try
            {
                _rows.Clear();
                RebuildCategories();
                ShowCards(BuildViewList());
            }
            catch { }
        }

        /// <summary>
        /// Rows take their brushes from `FindResource` at build time, so cached rows would keep the
        /// old theme unless they are rebuilt.
        /// </summary>
        private void RefreshAllRowTheme()
        {
            // 主题切换后丢弃缓存的功能行，按新主题重建
            _rows.Clear();
            ShowCards(BuildViewList());
        }

        /// <summary>
        /// Copies brushes from the main instance, or from `ThemeManager`'s static ones when there
        /// is none, into this window's resource keys. A null brush leaves the previous resource in
        /// place; several keys share one source brush.
        /// </summary>
        private void ApplyTheme()
        {
            var inst = ControlUI.MainInstance;
            var r = Resources;
            Brush bg = inst != null ? inst.MenuBg : ThemeManager.StaticMenuBgBrush;
            Brush border = inst != null ? inst.MenuBorder : ThemeManager.StaticMenuBorderBrush;
            Brush text = inst != null ? inst.ToolText : ThemeManager.StaticTextBrush;
            Brush hover = inst != null ? inst.ToolHover : ThemeManager.StaticHoverBrush;
            Brush checkedBg = inst != null ? inst.ToolChecked : ThemeManager.StaticCheckedBrush;
            if (bg != null) r["WBg"] = bg;
            if (border != null) { r["WBorder"] = border; r["WChipBorder"] = border; }
            if (text != null) { r["WText"] = text; r["WSubText"] = text; }
            if (hover != null) { r["WHover"] = hover; r["WChipBg"] = hover; }
            if (checkedBg != null) r["WChecked"] = checkedBg;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }

        // ====== 收藏 / 最近新增 ======

        private void LoadFavs()
        {
            // Favourites are stored as a single comma-separated string of tags; empty entries and
            // repeats are dropped while order is kept.
            string raw = PanelSettingsStore.Get("功能库收藏", "order", "");
            _favTags.Clear();
            foreach (var t in raw.Split(','))
            {
                if (string.IsNullOrEmpty(t) || _favTags.Contains(t)) continue;
                _favTags.Add(t);
            }
        }

        private void SaveFavs()
        {
            PanelSettingsStore.Save("功能库收藏", new Dictionary<string, string>
            {
                { "order", string.Join(",", _favTags) }
            });
        }

        // 最近新增：以「仓库打开时记住的全部标签」为基准，
        // 之后所有新进来或新更新的功能都排到最前面
        private void LoadRecent()
        {
            // Reads the set of tags already seen; an empty stored value is treated as the first
            // run.
            string seen = PanelSettingsStore.Get("功能库最近新增", "seen", "");
            var seenSet = new HashSet<string>(seen.Split(',').Where(t => !string.IsNullOrEmpty(t)));
            _recentTags.Clear();
            // First run: every current tag is recorded as seen and the order is stored empty, so
            // nothing counts as new on the first run. Pending `UpdatedTags` are not consumed on
            // this path.
            if (seenSet.Count == 0)
            {
                PanelSettingsStore.Save("功能库最近新增", new Dictionary<string, string>
                {
                    { "seen", string.Join(",", _all.Select(f => f.Tag)) }, { "order", "" }
                });
                return;
            }
            // Tags present in the catalog but not yet seen are new; they are added to the seen set
            // so they count as new only once.
            var fresh = _all.Where(f => !seenSet.Contains(f.Tag)).Select(f => f.Tag).ToList();
            foreach (var t in fresh) seenSet.Add(t);
            foreach (var t in PanelSettingsStore.Get("功能库最近新增", "order", "").Split(','))
            {
                if (!string.IsNullOrEmpty(t) && !_recentTags.Contains(t)) _recentTags.Add(t);
            }
            // Each new tag is moved to the front in turn, so the last new tag in catalog order
            // ends up first. Example: stored order a,b with new x,y gives y,x,a,b.
            foreach (var tag in fresh) { _recentTags.Remove(tag); _recentTags.Insert(0, tag); }
            // Updated tags are moved to the front after new ones, so they come before them; the
            // shared list is cleared afterwards so each update is shown as recent only once.
            foreach (var tag in FunctionCatalog.UpdatedTags)
            {
                _recentTags.Remove(tag);
                _recentTags.Insert(0, tag);
            }
            FunctionCatalog.UpdatedTags.Clear();
            // Keeps the first (newest) 12 entries; for example, 15 entries become the first 12 and
            // the 3 oldest are dropped.
            if (_recentTags.Count > 12)
            {
                var keep = _recentTags.Take(12).ToList();
                _recentTags.Clear();
                _recentTags.AddRange(keep);
            }
            PanelSettingsStore.Save("功能库最近新增", new Dictionary<string, string>
            {
                { "seen", string.Join(",", seenSet) }, { "order", string.Join(",", _recentTags) }
            });
        }

        // ====== 显示状态 ======

        private string ThemeFolder =>
            ControlUI.MainInstance != null ? ControlUI.MainInstance.ThemeFolder : ThemeManager.StaticIconFolder;

        /// <summary>
        /// Reads the radio buttons on each call; the null checks cover the time before the named
        /// controls are assigned.
        /// </summary>
        private AddedFilter CurrentFilter
        {
            get
            {
                if (RbAdded != null && RbAdded.IsChecked == true) return AddedFilter.Added;
                if (RbNotAdded != null && RbNotAdded.IsChecked == true) return AddedFilter.NotAdded;
                return AddedFilter.All;
            }
        }

        /// <summary>
        /// Case-insensitive substring match on name or description; an empty search matches every
        /// function, and a null definition never matches.
        /// </summary>
        private bool MatchSearch(FunctionDef fn)
        {
            if (string.IsNullOrEmpty(_search)) return true;
            if (fn == null) return false;
            if ((fn.Name ?? "").IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if ((fn.Desc ?? "").IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Relies on `_menuTagSet`, which `BuildViewList` refreshes before it filters, so it must
        /// be called after that refresh.
        /// </summary>
        private bool PassFilter(FunctionDef fn)
        {
            switch (CurrentFilter)
            {
                case AddedFilter.NotAdded: return !_menuTagSet.Contains(fn.Tag);
                case AddedFilter.Added: return _menuTagSet.Contains(fn.Tag);
                default: return true;
            }
        }

        // 菜单栏里实际有哪些功能（内置减去已删除 + 自定义添加），
        // 用来做「已添加 / 未添加」筛选
        private HashSet<string> _menuTagSet = new HashSet<string>();

        /// <summary>
        /// Builds the set of tags that appear in some menu category: the category's built-in items
        /// and its custom tags, each minus that category's deleted tags. Deletion is per category,
        /// so a tag deleted in one category still counts if another category keeps it. An error
        /// returns whatever has been collected so far.
        /// </summary>
        private HashSet<string> BuildMenuTagSet()
        {
            var set = new HashSet<string>();
            try
            {
                var customS = PanelSettingsStore.Load("菜单栏自定义");
                var deleteS = PanelSettingsStore.Load("菜单栏删除");
                foreach (var c in FunctionCatalog.Categories)
                {
                    // The delete and custom stores map a category title to a comma-separated list
                    // of tags; a missing title counts as an empty list.
                    string delRaw = deleteS.TryGetValue(c.Title, out string d) ? d : "";
                    var delSet = new HashSet<string>(delRaw.Split(',').Where(t => !string.IsNullOrEmpty(t)));
                    foreach (var fn in c.Items) if (!delSet.Contains(fn.Tag)) set.Add(fn.Tag);
                    string custRaw = customS.TryGetValue(c.Title, out string cv) ? cv : "";
                    foreach (var t in custRaw.Split(',')) if (!string.IsNullOrEmpty(t) && !delSet.Contains(t)) set.Add(t);
                }
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Returns the functions of one category, in `_all` order, that match the current search;
        /// the added/not-added filter is not applied here.
        /// </summary>
        private List<FunctionDef> FuncsOfScenario(string scenario)
        {
            var list = new List<FunctionDef>();
            foreach (var fn in _all)
            {
                if (FunctionCatalog.ScenarioOf(fn.Tag) != scenario) continue;
                if (!MatchSearch(fn)) continue;
                list.Add(fn);
            }
            return list;
        }

        /// <summary>
        /// Redraws the left category list with the name and match count of each category, then the
        /// quick preview. Counts follow the search but not the added filter.
        /// </summary>
        private void RebuildCategories()
        {
            if (!_ready) return;
            CategoryList.Children.Clear();
            CategoryList.RowDefinitions.Clear();
            var cats = FunctionCatalog.ScenarioCategories;
            // Every category gets an equal star-sized row, so the entries share the panel height
            // evenly.
            for (int i = 0; i < cats.Count; i++)
                CategoryList.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < cats.Count; i++)
            {
                string sc = cats[i];
                var funcs = FuncsOfScenario(sc);
                // A category is highlighted only in Normal mode, so Fav and New views show none
                // highlighted even though `_scenario` is kept.
                bool selected = _mode == ViewMode.Normal && _scenario != null && sc == _scenario;
                var grid = new Grid
                {
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var nameTb = new TextBlock
                {
                    Text = FunctionCatalog.ScenarioDisplay(sc),
                    FontSize = 12.5,
                    FontWeight = selected ? FontWeights.Bold : FontWeights.Normal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(1, 0, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = "左键 = 只看该分类；右键 = 修改分类名称"
                };
                nameTb.Foreground = selected ? (Brush)FindResource("WGold") : (Brush)FindResource("WText");
                var cnt = new TextBlock
                {
                    Text = funcs.Count.ToString(),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 2, 0),
                    Opacity = selected ? 1.0 : 0.55
                };
                cnt.Foreground = selected ? (Brush)FindResource("WGold") : (Brush)FindResource("WSubText");
                Grid.SetColumn(nameTb, 0); Grid.SetColumn(cnt, 1);
                grid.Children.Add(nameTb); grid.Children.Add(cnt);
                // Left click selects or deselects through `SelectScenario`; `sc` is declared
                // inside the loop, so each handler gets its own category.
                grid.MouseLeftButtonUp += (s, e) => SelectScenario(sc);
                // The event is marked handled, so the right click does not go on to other
                // handlers.
                grid.MouseRightButtonUp += (s, e) => { e.Handled = true; RenameScenarioFlow(sc); };
                CategoryList.Children.Add(grid);
                Grid.SetRow(grid, i);
            }
            // The preview depends on `_scenario` and `_search`, so it is redrawn each time the
            // categories are.
            RebuildPreview();
        }

        // 快速预览：按当前选中的分类动态生成芯片，点芯片直接跳到右边对应功能卡
        private void RebuildPreview()
        {
            PreviewList.Children.Clear();
            // The preview appears only in Normal mode with a category selected.
            if (_mode == ViewMode.Fav || _mode == ViewMode.New || _scenario == null)
            {
                PreviewScroll.Visibility = Visibility.Collapsed;
                return;
            }
            PreviewScroll.Visibility = Visibility.Visible;
            var funcs = FuncsOfScenario(_scenario);
            if (funcs.Count == 0)
            {
                PreviewList.Children.Add(new TextBlock
                {
                    Text = "该分类暂无功能",
                    FontSize = 11,
                    Margin = new Thickness(2, 4, 4, 0),
                    Foreground = (Brush)FindResource("WSubText"),
                    Opacity = 0.75
                });
                PreviewScroll.ScrollToVerticalOffset(0);
                return;
            }
            foreach (var fn in funcs)
            {
                // Each chip shows a function's name with its description as tooltip; `f` gives
                // each click handler its own function.
                var btn = new Button { Style = (Style)FindResource("ChipBtn"), Content = fn.Name, ToolTip = fn.Desc };
                var f = fn;
                btn.Click += (s, e) => ChipClick(f);
                PreviewList.Children.Add(btn);
            }
            PreviewScroll.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Scrolls the preview directly, without animation: a standard 120-unit wheel notch moves
        /// it 66 px. When the preview cannot scroll, the event is left to bubble to outer scroll
        /// areas.
        /// </summary>
        private void PreviewScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                if (PreviewScroll.ScrollableHeight <= 0) return;
                e.Handled = true;
                PreviewScroll.ScrollToVerticalOffset(PreviewScroll.VerticalOffset - e.Delta * 0.55);
            }
            catch { }
        }

        /// <summary>
        /// Clicking the selected category again deselects it; clicking another selects it.
        /// </summary>
        private void SelectScenario(string scenario)
        {
            _mode = ViewMode.Normal;
            // Switching to another category while a search is active clears the search, and
            // `_oneShot` keeps that clear from triggering its own rebuild.
            if (_scenario != scenario && _search.Length > 0)
            {
                _oneShot = true;
                SearchBox.Clear();
                _search = "";
            }
            // Toggle: clicking the selected category sets `_scenario` to null.
            _scenario = _scenario == scenario ? null : scenario;
            UpdateFilterButtonState();
            RebuildCategories();
            ShowCards(BuildViewList());
        }

        // 快速预览芯片点击：如果还在搜索/收藏/最近视图就先退回默认视图，
        // 切到该功能所属的分类，然后滚动到对应功能卡
        private void ChipClick(FunctionDef fn)
        {
            try
            {
                // Any non-default view is left first, so the card list will contain the chip's
                // function.
                if (_mode != ViewMode.Normal || _search.Length > 0)
                {
                    ResetToNormal(); // 退出搜索/收藏/最近，回到默认分类视图
                    _scenario = null; // 即使仍是同一分类，下面也按它重建列表和计数
                }
                // Rebuilds only when the chip's category differs from the current one; forcing
                // `_scenario` to null above makes sure a reset view is rebuilt.
                string sc = FunctionCatalog.ScenarioOf(fn.Tag);
                if (sc != _scenario)
                {
                    _scenario = sc;
                    RebuildCategories();
                    ShowCards(BuildViewList());
                }
                // After `ShowCards` the row is in the cache if it passed the added/not-added
                // filter; if the filter hid it, there is nothing to scroll to.
                Border row = _rows.ContainsKey(fn.Tag) ? _rows[fn.Tag] : null;
                if (row == null) return;
                // 使用 Loaded 阶段（布局计算已完成）滚动到目标行
                Dispatcher.BeginInvoke((Action)(() => ScrollToRow(row)), System.Windows.Threading.DispatcherPriority.Loaded);
                Flog("分类名点击滚动: " + fn.Name);
            }
            catch { }
        }

        /// <summary>
        /// Returns to Normal mode and empties the search without a rebuild; the caller decides what
        /// to rebuild next.
        /// </summary>
        private void ResetToNormal()
        {
            _mode = ViewMode.Normal;
            // Clearing an already empty box raises no `TextChanged`, so in that case the flag is
            // reset rather than left to swallow the next real edit.
            _oneShot = true;
            if (SearchBox.Text.Length == 0) { _oneShot = false; }
            else SearchBox.Clear();
            _search = "";
            UpdateFilterButtonState();
        }

        /// <summary>
        /// Renames only the display name; a null result (cancel) or a blank entry leaves the name
        /// unchanged.
        /// </summary>
        private void RenameScenarioFlow(string scenario)
        {
            try
            {
                string display = FunctionCatalog.ScenarioDisplay(scenario);
                string nv = RenameDialog.Show("修改分类名称", display, "只改显示名称，分类里的功能不会消失；留空或取消则保持不变。");
                if (nv == null || nv.Trim().Length == 0) return;
                FunctionCatalog.RenameScenario(scenario, nv);
                RebuildCategories();
            }
            catch { }
        }

        // ====== 功能卡片 ======

        private List<FunctionDef> BuildViewList()
        {
            // The menu membership set is re-read from settings on every view build, so menu edits
            // made elsewhere show up in the added/not-added filter.
            _menuTagSet = BuildMenuTagSet();
            List<FunctionDef> basis;
            // Priority: favourites, then recent, then search across all categories, then the
            // selected category. Fav and New keep their stored tag order and drop tags no longer
            // in `_all`.
            if (_mode == ViewMode.Fav)
            {
                basis = new List<FunctionDef>();
                foreach (var tag in _favTags)
                {
                    var d = _all.FirstOrDefault(f => f.Tag == tag);
                    if (d != null) basis.Add(d);
                }
            }
            else if (_mode == ViewMode.New)
            {
                basis = new List<FunctionDef>();
                foreach (var tag in _recentTags)
                {
                    var d = _all.FirstOrDefault(f => f.Tag == tag);
                    if (d != null) basis.Add(d);
                }
            }
            else if (!string.IsNullOrEmpty(_search))
            {
                // 有搜索词：不管选了哪个分类都跨全部分类搜
                basis = _all.Where(MatchSearch).ToList();
            }
            else
            {
                if (_scenario != null) basis = FuncsOfScenario(_scenario); // 按分类（搜索词已过滤过，已添加/未添加在下面过滤）
                else basis = _all.Where(MatchSearch).ToList();
            }
            // The added/not-added filter applies in every mode, including Fav and New.
            return basis.Where(f => PassFilter(f)).ToList();
        }

        /// <summary>
        /// Fills the card area, reusing cached rows by tag and building missing ones, and shows a
        /// mode-specific message when the list is empty.
        /// </summary>
        private void ShowCards(List<FunctionDef> funcs)
        {
            if (!_ready) return;
            // A row can have only one visual parent, so the panel must be emptied before cached
            // rows are added again.
            ResultList.Children.Clear();
            _viewFuncs.Clear();
            _viewFuncs.AddRange(funcs);
            foreach (var fn in funcs)
            {
                Border row;
                // A row not in the cache is built once and stored under its tag.
                if (!_rows.TryGetValue(fn.Tag, out row))
                {
                    row = BuildRow(fn);
                    _rows[fn.Tag] = row;
                }
                ResultList.Children.Add(row);
            }
            if (funcs.Count == 0)
            {
                string txt = _mode == ViewMode.Fav ? "还没有收藏的功能。在卡片上点「☆ 收藏」即可收进来。"
                           : _mode == ViewMode.New ? "暂时没有新增的功能。" : "没有匹配的功能。";
                if (_emptyText == null)
                    _emptyText = new TextBlock { FontSize = 13, Margin = new Thickness(8, 18, 8, 0), TextWrapping = TextWrapping.Wrap };
                _emptyText.Text = txt;
                _emptyText.Foreground = (Brush)FindResource("WSubText");
                ResultList.Children.Add(_emptyText);
            }
            // Each redraw resets the card list to the top.
            ResultScroll.ScrollToVerticalOffset(0);
        }

        // 作用：把指定功能行滚动到右侧卡片区可见位置（用于快速预览芯片跳转）
        private void ScrollToRow(Border row)
        {
            try
            {
                // Does nothing when the list fits without scrolling.
                if (row == null || ResultScroll.ScrollableHeight <= 0) return;
                // The row's top edge relative to `ResultList` serves as the scroll offset that
                // brings the row into view.
                Point pos = row.TranslatePoint(new Point(0, 0), ResultList);
                // 把目标行的顶部定位到卡片区可见顶部之下约 6px
                double target = pos.Y - 6;
                SmoothScrollTo(target);
            }
            catch { }
        }

        // ====== 平滑滚动（带约 220ms、三次方缓动的插值） ======

        // 作用：将右侧功能卡片滚动区平滑滚到目标偏移，支持连续滚动时排队衔接
        private void SmoothScrollTo(double target)
        {
            try
            {
                // The target is clamped to the scrollable range; for example, with a
                // `ScrollableHeight` of 800, a request for 950 becomes 800 and a request for -40
                // becomes 0.
                double max = Math.Max(0, ResultScroll.ScrollableHeight);
                target = Math.Max(0, Math.Min(target, max));
                // While an animation is running, only the target is moved; start point and start
                // time stay, so the same easing curve continues toward the new target.
                bool running = _scrollTimer != null && _scrollTimer.IsEnabled;
                _scrollTo = target;
                if (running) return;
                double cur = ResultScroll.VerticalOffset;
                // A distance under 1 px is not animated.
                if (Math.Abs(target - cur) < 1) return;
                _scrollFrom = cur;
                _scrollStart = DateTime.Now;
                if (_scrollTimer == null)
                {
                    // The timer is created once and reused; a 10 ms interval at Render priority
                    // gives frequent updates within the 220 ms duration.
                    _scrollTimer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(10) };
                    _scrollTimer.Tick += (s, e) => TickScroll();
                }
                _scrollTimer.Start();
            }
            catch { }
        }

        // 作用：每帧推进滚动动画，到时间后停掉计时器
        private void TickScroll()
        {
            try
            {
                // `t` is the elapsed fraction of `ScrollMs`, capped at 1.
                double t = Math.Min(1.0, (DateTime.Now - _scrollStart).TotalMilliseconds / ScrollMs);
                double k = 1 - Math.Pow(1 - t, 3); // 三次方缓动：先快后慢
                // Example: halfway through (110 ms), t = 0.5 and k = 1 - 0.5³ = 0.875, so the
                // offset has covered 87.5% of the distance.
                ResultScroll.ScrollToVerticalOffset(_scrollFrom + (_scrollTo - _scrollFrom) * k);
                if (t >= 1.0) _scrollTimer.Stop();
            }
            catch { try { _scrollTimer.Stop(); } catch { } }
        }

        private void ResultScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                if (ResultScroll.ScrollableHeight <= 0) return;
                e.Handled = true;
                // 目标随滚轮累计（连发时顶部/底部不会抖），再平滑动过去
                double baseOff = _scrollTimer != null && _scrollTimer.IsEnabled ? _scrollTo : ResultScroll.VerticalOffset;
                SmoothScrollTo(baseOff - e.Delta * 1.1);
            }
            catch { }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The skip comes before the `_ready` check, so a programmatic clear consumes the flag
            // even during setup.
            if (_oneShot) { _oneShot = false; return; }
            if (!_ready) return;
            _search = SearchBox.Text == null ? "" : SearchBox.Text.Trim();
            Flog("TextChanged: 「" + _search + "」 长度=" + _search.Length);
            RebuildCategories();
            ShowCards(BuildViewList());
            // 有的输入法「清除文本」后可能不刷界面，
            // 这里统一强制刷一次视觉，保证清除后画面立刻跟数据一致
            try { SearchBox.InvalidateVisual(); } catch { }
        }

        private void FilterRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            RebuildCategories();
            ShowCards(BuildViewList());
        }

        /// <summary>
        /// Toggles between the Fav and Normal views; category and search are kept and apply again
        /// on return to Normal.
        /// </summary>
        private void BtnShowFav_Click(object sender, RoutedEventArgs e)
        {
            _mode = _mode == ViewMode.Fav ? ViewMode.Normal : ViewMode.Fav;
            UpdateFilterButtonState();
            RebuildCategories();
            ShowCards(BuildViewList());
        }

        // 待同步数量显示在「同步」按钮上；必须放后台线程跑 PendingCount，
        // 否则网络一卡就会让整个功能库界面卡死
        private void RefreshPendingCount()
        {
            // `PendingCount` runs on a worker thread; the continuation also runs off the UI
            // thread, so the button update is sent back through the Dispatcher.
            System.Threading.Tasks.Task.Run(() => Cloud.FunctionSync.PendingCount())
                .ContinueWith(t =>
                {
                    // `t.Result` rethrows a failure from the worker; the `catch` leaves the button
                    // text unchanged in that case.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try { int n = t.Result; BtnSync.Content = n > 0 ? "同步" + n : "同步"; BtnSync.ToolTip = n > 0
                            ? "有 " + n + " 个功能待同步（点这里下载并立即加载，不用重启 CDR）"
                            : "从服务器同步最新功能包，下载后立即加载，不用重启 CDR"; } catch { }
                    }));
                });
        }

        /// <summary>
        /// Runs the sync on a worker thread and handles the result on the UI thread: a success
        /// reloads custom functions and rebuilds the catalog view; any result is reported in a
        /// message box.
        /// </summary>
        private void BtnSync_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the sync finishes, so a second sync cannot start
            // while one is running.
            BtnSync.IsEnabled = false;
            BtnSync.Content = "同步中…";
            System.Threading.Tasks.Task.Run(() => Cloud.FunctionSync.Sync())
                .ContinueWith(t =>
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        BtnSync.IsEnabled = true;
                        BtnSync.Content = "同步";
                        RefreshPendingCount();
                        try
                        {
                            var r = t.Result;
                            string msg = r.Message;
                            // A catalog reload is done only when the sync reports success; a
                            // failure only shows its message, with a warning icon.
                            if (r.Ok)
                            {
                                try { if (ControlUI.MainInstance != null) ControlUI.MainInstance.ReloadCustomFunctionsNow(); } catch { }
                                _all.Clear();
                                // `_all` is rebuilt from the refreshed catalog using the same
                                // first-tag-wins dedup as the constructor.
                                foreach (var fn in FunctionCatalog.All) if (_all.All(f => f.Tag != fn.Tag)) _all.Add(fn);
                                // Running `LoadRecent` again marks the tags this sync brought in
                                // as recent and puts them at the front of the New view.
                                LoadRecent();
                                RebuildCategories();
                                ShowCards(BuildViewList());
                            }
                            MessageBox.Show(msg, "同步功能", MessageBoxButton.OK, r.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                        }
                        catch (Exception ex) { MessageBox.Show("同步异常：" + ex.Message, "同步功能", MessageBoxButton.OK, MessageBoxImage.Warning); }
                    }));
                });
        }

        private void BtnShowNew_Click(object sender, RoutedEventArgs e)
        {
            _mode = _mode == ViewMode.New ? ViewMode.Normal : ViewMode.New;
            UpdateFilterButtonState();
            RebuildCategories();
            ShowCards(BuildViewList());
        }

        /// <summary>
        /// Both buttons keep fixed colours; the one for the active mode is fully opaque and the
        /// other is dimmed to 0.62.
        /// </summary>
        private void UpdateFilterButtonState()
        {
            try
            {
                BtnShowFav.Background = new SolidColorBrush(Color.FromRgb(224, 138, 46));
                BtnShowNew.Background = new SolidColorBrush(Color.FromRgb(62, 142, 79));
                BtnShowFav.Opacity = _mode == ViewMode.Fav ? 1.0 : 0.62;
                BtnShowNew.Opacity = _mode == ViewMode.New ? 1.0 : 0.62;
            }
            catch { }
        }

        // 在分类设置里找这个标签当前所在的分类（没有就返回 null）
        private string FindMenuLocation(string tag)
        {
            // Same rules as `BuildMenuTagSet`, but stops at the first category, in catalog order,
            // that holds the tag and returns its internal title.
            var customS = PanelSettingsStore.Load("菜单栏自定义");
            var deleteS = PanelSettingsStore.Load("菜单栏删除");
            foreach (var c in FunctionCatalog.Categories)
            {
                string delRaw = deleteS.TryGetValue(c.Title, out string d) ? d : "";
                var delSet = new HashSet<string>(delRaw.Split(',').Where(t => !string.IsNullOrEmpty(t)));
                // A tag deleted in this category is skipped here but can still be found in a later
                // category.
                if (delSet.Contains(tag)) continue;
                if (c.Items.Any(f => f.Tag == tag)) return c.Title;
                string custRaw = customS.TryGetValue(c.Title, out string cv) ? cv : "";
                // Custom tags are matched exactly against the comma-separated list.
                if (custRaw.Split(',').Contains(tag)) return c.Title;
            }
            return null;
        }

        /// <summary>
        /// Builds one card: a 48 px icon column, a stretching name and description column, and a
        /// 204 px button block. Brushes are looked up once at build time, which is why theme
        /// changes clear the row cache.
        /// </summary>
        private Border BuildRow(FunctionDef fn)
        {
            var row = new Border
            {
                Background = (Brush)FindResource("WBg"),
                BorderBrush = (Brush)FindResource("WBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 0, 9),
                Padding = new Thickness(10, 9, 10, 9)
            };
            // Hover handlers look the resource up on each event, so they use whatever brush is in
            // the resources at that time.
            row.MouseEnter += (s, e) => row.Background = (Brush)FindResource("WHover");
            row.MouseLeave += (s, e) => row.Background = (Brush)FindResource("WBg");
            row.Tag = fn.Tag;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // 204 px equals the button block's 92 + 8 + 104 px columns.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(204) });
            // When no icon loads from the current theme folder, the first character of the name is
            // shown instead, or "?" for an empty name.
            var img = IconLoader.Load(fn.IconName, ThemeFolder);
            if (img != null)
            {
                var im = new System.Windows.Controls.Image
                {
                    Source = img, Width = 36, Height = 36, Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                };
                grid.Children.Add(im);
            }
            else
            {
                var fb = new TextBlock
                {
                    Text = fn.Name.Length > 0 ? fn.Name.Substring(0, 1) : "?",
                    FontSize = 20, Foreground = (Brush)FindResource("WText"),
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                };
                grid.Children.Add(fb);
            }
            // The icon or its fallback is always the first child, so index 0 is it.
            Grid.SetColumn(grid.Children[0], 0);
            var txtStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
            txtStack.Children.Add(new TextBlock
            {
                Text = fn.Name, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("WText"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            string desc = string.IsNullOrEmpty(fn.Desc) ? "暂无说明" : fn.Desc;
            txtStack.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 11, Foreground = (Brush)FindResource("WSubText"),
                Opacity = 0.7, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
            });
            grid.Children.Add(txtStack);
            Grid.SetColumn(grid.Children[grid.Children.Count - 1], 1);

            // 2×2 button layout with 4 px and 8 px gaps: Test top-left, Add-to top-right,
            // Favourite bottom-left, Location bottom-right.
            var btns = new Grid { HorizontalAlignment = HorizontalAlignment.Right };
            btns.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            btns.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
            btns.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
            var testBtn = new Button
            {
                Style = (Style)FindResource("ActBtn"), Content = "测试", ToolTip = "直接运行该功能",
                Background = new SolidColorBrush(Color.FromRgb(59, 110, 165)),
                Foreground = Brushes.White
            };
            // Runs the function through the main instance; with no main instance the click does
            // nothing.
            testBtn.Click += (s, e) =>
            {
                try
                {
                    var m = ControlUI.MainInstance;
                    if (m != null) m.RunFunctionExternal(fn.Tag);
                }
                catch (Exception ex)
                {
                    // Only the first line of the exception message is shown.
                    MessageBox.Show("执行失败: " + ex.Message.Split('\n')[0], "功能库", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            btns.Children.Add(testBtn);
            Grid.SetRow(btns.Children[btns.Children.Count - 1], 0);
            Grid.SetColumn(btns.Children[btns.Children.Count - 1], 0);

            // The location found at build time sets the popup's initial labels; the buttons
            // re-read it on each click.
            string curLoc = FindMenuLocation(fn.Tag);
            var addBtn = new Button
            {
                Style = (Style)FindResource("AddToBtn"),
                Content = "添加到", ToolTip = "添加到菜单栏分类", FontSize = 12
            };
            // 「位置」按钮：显示该功能当前在哪个分类，点开下拉菜单
            var posBtn = new Button
            {
                Style = (Style)FindResource("PosBtn"),
                ToolTip = "该功能当前所在的菜单分类（红色=未添加到任何分区）"
            };
            // Shows the category's display title, or a red "not added" state when the function is
            // in no category.
            Action<string> setPos = loc =>
            {
                posBtn.Content = loc == null ? "不添加" : FunctionCatalog.DisplayTitleOf(loc);
                bool red = loc == null;
                posBtn.Background = new SolidColorBrush(red ? Color.FromRgb(192, 57, 43) : Color.FromRgb(38, 100, 100));
                posBtn.BorderBrush = new SolidColorBrush(red ? Color.FromRgb(208, 74, 58) : Color.FromRgb(47, 125, 125));
                posBtn.Foreground = red ? Brushes.White : new SolidColorBrush(Color.FromRgb(232, 244, 244));
            };
            setPos(curLoc);
            // The popup is anchored under the Add-to button even when the Location button opens
            // it; `StaysOpen = false` closes it on an outside click.
            var pw = new System.Windows.Controls.Primitives.Popup
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                PlacementTarget = addBtn,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.None
            };
            var pwBg = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(39, 94, 94)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(47, 125, 125)),
                BorderThickness = new Thickness(1),
                MinWidth = 160,
                CornerRadius = new CornerRadius(5)
            };
            var itemsStack = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            // The check mark and the "none" label reflect the location at build time and are not
            // updated until the row is rebuilt.
            bool hasLoc = curLoc != null;
            itemsStack.Children.Add(MakeAddOpt(hasLoc ? "（不添加）" : "不添加", () =>
            {
                pw.IsOpen = false;
                // The current location is re-read, so removal acts on the current settings rather
                // than the build-time value.
                string fromLoc = FindMenuLocation(fn.Tag);
                // With no main instance, or a failed removal, the display is left unchanged; after
                // a removal, the location is read again because another category may still hold
                // the tag.
                if (fromLoc != null && (ControlUI.MainInstance == null || !ControlUI.MainInstance.RemoveFromMenuExternal(fromLoc, fn.Tag))) return;
                setPos(FindMenuLocation(fn.Tag));
            }));
            foreach (var c in FunctionCatalog.Categories)
            {
                string internalTitle = c.Title; // 操作用原始标题，显示用的名称单独映射
                bool isCur = internalTitle == curLoc;
                string disp = FunctionCatalog.DisplayTitle(c);
                // `internalTitle` is used for the add call and for the check-mark comparison;
                // `disp` is only the label.
                var opt = MakeAddOpt((isCur ? "✓ " : "") + disp, () =>
                {
                    pw.IsOpen = false;
                    // After a failed or impossible add, the label shows wherever the function
                    // actually is.
                    if (ControlUI.MainInstance != null && ControlUI.MainInstance.AddToMenuExternal(internalTitle, fn.Tag))
                        setPos(internalTitle);
                    else
                        setPos(FindMenuLocation(fn.Tag));
                });
                var renameCat = c;
                // 右键分类选项：直接重命名，免得再绕去「设置 → 全局设置 → 分类设置」里找
                opt.MouseRightButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    pw.IsOpen = false;
                    string nv = RenameDialog.Show("修改分类名称", FunctionCatalog.DisplayTitle(renameCat), "只改显示名称，分类里原有的功能不会消失。");
                    if (nv == null || nv.Trim().Length == 0) return;
                    FunctionCatalog.RenameCategory(renameCat, nv);
                };
                itemsStack.Children.Add(opt);
            }
            pwBg.Child = itemsStack;
            pw.Child = pwBg;
            // Both buttons refresh the location label before toggling the popup, so it reflects
            // menu edits made since the row was built.
            addBtn.Click += (s, e) => { setPos(FindMenuLocation(fn.Tag)); pw.IsOpen = !pw.IsOpen; };
            posBtn.Click += (s, e) => { setPos(FindMenuLocation(fn.Tag)); pw.IsOpen = !pw.IsOpen; };
            btns.Children.Add(addBtn);
            Grid.SetRow(btns.Children[btns.Children.Count - 1], 0);
            Grid.SetColumn(btns.Children[btns.Children.Count - 1], 2);
            btns.Children.Add(posBtn);
            Grid.SetRow(btns.Children[btns.Children.Count - 1], 2);
            Grid.SetColumn(btns.Children[btns.Children.Count - 1], 2);

            var favBtn = new Button
            {
                Style = (Style)FindResource("ActBtn"), ToolTip = "加入/移出左侧收藏",
                Background = new SolidColorBrush(Color.FromRgb(224, 138, 46)),
                Foreground = Brushes.White
            };
            // The initial label and colour reflect the favourite state when the row was built;
            // orange means not a favourite, green means a favourite.
            bool isFav = _favTags.Contains(fn.Tag);
            favBtn.Content = isFav ? "★ 已藏" : "☆ 收藏";
            if (isFav) favBtn.Background = new SolidColorBrush(Color.FromRgb(62, 142, 79));
            // Toggles the tag in `_favTags` and saves right away; a new favourite goes to the end
            // of the Fav list.
            favBtn.Click += (s, e) =>
            {
                if (_favTags.Contains(fn.Tag)) _favTags.Remove(fn.Tag); else _favTags.Add(fn.Tag);
                SaveFavs();
                favBtn.Content = _favTags.Contains(fn.Tag) ? "★ 已藏" : "☆ 收藏";
                favBtn.Background = _favTags.Contains(fn.Tag)
                    ? new SolidColorBrush(Color.FromRgb(62, 142, 79))
                    : new SolidColorBrush(Color.FromRgb(224, 138, 46));
                // In the Fav view, the list is redrawn so an un-favourited card disappears (this
                // also scrolls the list to the top).
                if (_mode == ViewMode.Fav) ShowCards(BuildViewList());
            };
            btns.Children.Add(favBtn);
            Grid.SetRow(btns.Children[btns.Children.Count - 1], 2);
            Grid.SetColumn(btns.Children[btns.Children.Count - 1], 0);

            grid.Children.Add(btns);
            Grid.SetColumn(grid.Children[grid.Children.Count - 1], 2);
            row.Child = grid;
            return row;
        }

        // 给「添加到」弹出菜单用的菜单项
        private Button MakeAddOpt(string text, Action onClick, bool disabled = false)
        {
            // A disabled option is also dimmed to 0.45 opacity; a null callback makes a button
            // with no click action.
            var b = new Button { Style = (Style)FindResource("AddOpt"), Content = text, IsEnabled = !disabled };
            if (disabled) b.Opacity = 0.45;
            if (onClick != null) b.Click += (s, e) => onClick();
            return b;
        }
    }
}
