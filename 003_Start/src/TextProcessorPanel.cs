/*
 * Builds a WPF side panel that lists fonts, filters and searches them, and applies fonts, case,
 * punctuation, text type and alignment changes to text selected in the host application reached
 * through the dynamic _app. Font names come from a profile file of names the host has confirmed,
 * from a background enumeration of system fonts, or from a timer-driven batch walk of the host's
 * FontList. Each source ends in RebuildEntriesFromProfile or ApplyFontNames, which replace the
 * static _allEntries and then call RefreshFontList. The font caches are static, so they outlive an
 * unload, while the timers and the _closed flag belong to the instance and stop deferred work
 * after Unloaded. A verification scan probes unrecorded system fonts inside the host document in
 * small timer ticks, stores the results in the profile and rebuilds the list from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.CSharp.RuntimeBinder;

namespace Start
{
    /// <summary>「文本处理」右侧面板。</summary>
    public partial class TextProcessorPanel : UserControl
    {
        /// <summary>
        /// Host application accessed late-bound: every member call is resolved at runtime, so a
        /// missing document or member throws and is absorbed by the surrounding try blocks.
        /// </summary>
        private readonly dynamic _app;
        /// <summary>
        /// Set to null by DisposeTheme on unload and recreated by EnsureTheme on the next load;
        /// ApplyTheme does nothing while it is null.
        /// </summary>
        private ThemeManager _theme;
        /// <summary>
        /// Makes DisposeTheme run at most once per load; EnsureTheme clears it when it creates a
        /// new manager.
        /// </summary>
        private bool _themeDisposed;

        // 面板是否已被卸载（用于中止延迟初始化/扫描定时器，防止关闭后异常）。
        private bool _closed;

        // ─── 字体列表 ───
        private static List<FontEntry> _allEntries;
        /// <summary>
        /// Most recently applied font names, newest first and capped at 50 by SaveRecent; static,
        /// so shared by every panel instance.
        /// </summary>
        private static List<string> _recentFonts = new List<string>();
        /// <summary>
        /// Case-insensitive name-to-entry lookup, rebuilt each time _allEntries is replaced; the
        /// document category maps collected page font names through it.
        /// </summary>
        private static Dictionary<string, FontEntry> _entryByName;
        /// <summary>
        /// Host font names, set by the batch walk, by EnumFontListOnly or by
        /// RebuildEntriesFromProfile; the full random pick uses it as its second-choice source.
        /// </summary>
        private static HashSet<string> _fontListSet;
        private static HashSet<string> _fontListKeys;
        /// <summary>
        /// Set only by RebuildEntriesFromProfile; once true, the full random pick draws from
        /// _allEntries ahead of _fontListSet.
        /// </summary>
        private static bool _fontsVerified;
        /// <summary>
        /// Pool for the all-CJK random pick; null means not built yet, which BuildCjkPoolAsync
        /// checks before starting a glyph scan.
        /// </summary>
        private static List<string> _allCjkNames;
        /// <summary>
        /// True while a background pool build runs, so a second build is not started.
        /// </summary>
        private static bool _cjkPoolBuilding;
        /// <summary>
        /// HasGlyph results keyed by name and code point; access is locked because HasGlyph runs on
        /// both the UI thread and worker tasks.
        /// </summary>
        private static readonly Dictionary<string, bool> _glyphCache =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fonts found on the active page; refilled when the document category is checked, or
        /// lazily by RefreshFontList while empty.
        /// </summary>
        private List<string> _docFonts = new List<string>();
        /// <summary>
        /// Taken from the checked radio button's Tag; this default value matches no case in
        /// RefreshFontList's switch, so it shows the list unfiltered.
        /// </summary>
        private string _currentCategory = "全部";

        // ─── 搜索防抖 ───
        private readonly DispatcherTimer _searchTimer;

        // ─── CorelDRAW 字体列表分批遍历 ───
        private DispatcherTimer _flTimer;
        /// <summary>
        /// _flCount is the FontList count read at scan start; _flIndex is the 0-based next
        /// position, passed to Item as _flIndex + 1.
        /// </summary>
        private int _flCount;
        private int _flIndex;
        /// <summary>
        /// Walk results: names in first-seen order, a case-insensitive set for duplicate checks,
        /// and their match keys.
        /// </summary>
        private List<string> _flNames;
        private HashSet<string> _flSet;
        private HashSet<string> _flKeys;
        /// <summary>
        /// _flRunning blocks a concurrent walk; _flDone stops any restart once the walk finished or
        /// failed, including an empty FontList.
        /// </summary>
        private bool _flRunning;
        private bool _flDone;

        /// <summary>
        /// The recent, favorite and profile files all sit in the application base directory, so
        /// every panel instance and every session shares them.
        /// </summary>
        private static string RecentFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recent_fonts.txt"); }
        }
        private static string FavFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "favorite_fonts.txt"); }
        }

        /// <summary>
        /// Wires the theme, lifetime, search debounce and deferred font loading; loading is queued
        /// at Background priority so the panel renders before enumeration starts.
        /// </summary>
        public TextProcessorPanel(dynamic app)
        {
            InitializeComponent();
            _app = app;
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();

            // On unload every timer is stopped and _closed is set, so queued callbacks and
            // in-flight ticks return early; the static font data is kept for the next load.
            Unloaded += (s, e) =>
            {
                _closed = true;
                try { _searchTimer.Stop(); } catch { }
                try { if (_flTimer != null) _flTimer.Stop(); } catch { }
                try { if (_scanTimer != null) _scanTimer.Stop(); } catch { }
                try { if (_toastTimer != null) _toastTimer.Stop(); } catch { }
                // _flDone is not set here, so StartFontListScan can later begin an interrupted
                // walk again from the first item.
                _flRunning = false;
                DisposeTheme();
            };

            // Unload disposed the theme manager, so it is recreated here; a cached list is shown
            // again and an unfinished verification scan resumes with its remaining queue.
            Loaded += (s, e) =>
            {
                _closed = false;
                EnsureTheme();
                ApplyTheme();
                if (_allEntries != null)
                    RefreshFontList();
                // _scanBusy outlives the unload, so the same timer resumes the queue instead of
                // losing the batch.
                if (_scanBusy && _scanTimer != null)
                    _scanTimer.Start();
            };

            // 搜索防抖：快速输入时不频繁刷新
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // Each text change restarts this timer, so the tick fires only after 150 ms without
            // typing, stops itself and refreshes once; five keystrokes 100 ms apart give a single
            // refresh 150 ms after the last one.
            _searchTimer.Tick += (s, e) =>
            {
                _searchTimer.Stop();
                RefreshFontList();
            };

            // 在面板显示后（Background 优先级）延迟加载，让面板先显示
            Dispatcher.BeginInvoke(new Action(EnsureFontsLoaded),
                System.Windows.Threading.DispatcherPriority.Background);

            // Appends a timestamped load line to a fixed log file; any I/O error is ignored, so
            // logging cannot stop construction.
            try
            {
                System.IO.File.AppendAllText(
                    @"D:\Start\text_processor.log",
                    $"[{DateTime.Now:HH:mm:ss}] TextProcessorPanel 已加载（新版·搜索列表版）\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Recreates the manager after DisposeTheme; when one exists, as on the first Loaded after
        /// construction, it is kept.
        /// </summary>
        private void EnsureTheme()
        {
            if (_theme != null) return;
            _themeDisposed = false;
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += ApplyTheme;
        }

        /// <summary>
        /// The field is cleared before disposal, so ApplyTheme, which checks for null, cannot reach
        /// a disposed manager.
        /// </summary>
        private void DisposeTheme()
        {
            if (_themeDisposed) return;
            _themeDisposed = true;
            var t = _theme;
            _theme = null;
            try { t?.Dispose(); } catch { }
        }

        /// <summary>
        /// Writes the panel brushes into the control's resources under fixed keys; WPF elements see
        /// later replacements only through DynamicResource lookups. Brushes the theme manager does
        /// not supply use a fixed dark or light color chosen by IsDark.
        /// </summary>
        private void ApplyTheme()
        {
            if (_theme == null) return;

            var res = Resources;
            bool dark = _theme.IsDark;
            res["PnlBg"] = _theme.MenuBgBrush;
            res["PnlText"] = _theme.TextBrush;
            res["PnlSubText"] = new SolidColorBrush(
                dark ? Color.FromRgb(0x9A, 0x9A, 0x9A) : Color.FromRgb(0x66, 0x66, 0x66));
            res["PnlInputBg"] = new SolidColorBrush(
                dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
            res["PnlBorder"] = _theme.MenuBorderBrush;
            res["PnlBtnBg"] = new SolidColorBrush(
                dark ? Color.FromRgb(0x3A, 0x3A, 0x3C) : Color.FromRgb(0xEC, 0xEC, 0xEC));
            res["PnlHover"] = _theme.HoverBrush;
            res["PnlChecked"] = _theme.CheckedBrush;

            Background = _theme.MenuBgBrush;
        }

        // ══════════════════════════════════════════════════════════════
        //  字体加载：系统字体（GDI+ 字体集合 + 注册表）与 CorelDRAW 字体列表
        // ══════════════════════════════════════════════════════════════
        private void EnsureFontsLoaded()
        {
            // Uses the cheapest source available: an existing list is just refreshed; a profile
            // with at least one confirmed name is used alone; otherwise system fonts are
            // enumerated on a worker thread while the FontList walk starts on the UI thread. The
            // random and verify buttons call this again, so it must stay cheap once data exists.
            try
            {
                if (_closed) return;
                // 已加载过：直接刷新即可。
                if (_allEntries != null)
                {
                    RefreshFontList();
                    return;
                }

                // Reads the file only on the first call; after that _fontProfile is non-null and
                // LoadProfile returns at once.
                LoadProfile();
                // 档案已齐备：用档案里已证实可用的名建列表。
                if (HasUsableProfile())
                {
                    RebuildEntriesFromProfile();
                    LoadRecent();
                    LoadFavorites();
                    RefreshFontList();
                    return;
                }

                // ① 先后台枚举系统字体（fast），立即呈现列表
                System.Threading.Tasks.Task.Run(() =>
                {
                    // EnumSystemFonts uses only GDI+ and the registry, so it runs off the UI
                    // thread; its result is sent back through the dispatcher because
                    // ApplyFontNames updates controls and the shared lists.
                    var sys = EnumSystemFonts();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The panel may have been unloaded while the worker ran; _closed discards
                        // the late result.
                        if (!_closed)
                            ApplyFontNames(sys, true);
                    }), System.Windows.Threading.DispatcherPriority.Background);
                });

                // ② 再用定时器分批遍历 CorelDRAW 的字体列表
                StartFontListScan();
            }
            catch { }
        }

        /// <summary>档案是否至少有一个已证实可用（CDR 真名非空）的字体。</summary>
        private static bool HasUsableProfile()
        {
            // A profile that records every font as unusable (empty host name) does not count, so
            // the slower enumeration still runs.
            if (_fontProfile == null || _fontProfile.Count == 0) return false;
            foreach (var v in _fontProfile.Values)
                if (!string.IsNullOrEmpty(v.CdrName)) return true;
            return false;
        }

        /// <summary>用 Dispatcher 定时器分批遍历 FontList，避免一次性卡住界面。
        /// 做法：逐批推进 _flIndex，遍历完成后 ApplyFontNames。</summary>
        private void StartFontListScan()
        {
            // A walk in progress or one already finished returns immediately, so at most one walk
            // runs at a time.
            if (_closed) return;
            if (_flRunning || _flDone) return;

            try
            {
                var fl = _app.FontList;
                // Reading Count through the binder throws when the host is unreachable; the catch
                // then marks the walk done so it is never retried.
                _flCount = (int)fl.Count;
                if (_flCount <= 0)
                {
                    _flDone = true;
                    return;
                }

                // State is reset here and not in the tick, so a walk restarted after an unload
                // begins again at the first item.
                _flIndex = 0;
                _flNames = new List<string>(_flCount);
                _flSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _flKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _flRunning = true;

                if (_flTimer == null)
                {
                    // Created once and reused; at Background priority with a 1 ms interval, each
                    // tick waits behind pending input and rendering, so the UI gets a turn between
                    // batches.
                    _flTimer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromMilliseconds(1)
                    };
                    _flTimer.Tick += FontListTick;
                }
                _flTimer.Start();
            }
            catch
            {
                // CorelDRAW 未连接 → 不启动扫描，静默失败
                _flDone = true;
                _flRunning = false;
            }
        }

        /// <summary>定时推进：每次处理 20 条，返回主线程继续，窗口立即响应。</summary>
        private void FontListTick(object sender, EventArgs e)
        {
            try
            {
                // Stopping first keeps another tick from firing while this batch still calls into
                // the host; the timer restarts only if items remain.
                _flTimer.Stop();
                if (_closed) { _flRunning = false; return; }
                var fl = _app.FontList;
                // At most 20 items per tick: with 45 fonts the ticks cover indices 0–19, 20–39 and
                // 40–44, and the third tick finishes the walk.
                for (int end = Math.Min(_flIndex + 20, _flCount); _flIndex < end; _flIndex++)
                {
                    try
                    {
                        // Item counts from 1, hence the +1; a failing item is skipped without
                        // ending the batch.
                        string n = (string)fl.Item(_flIndex + 1);
                        if (string.IsNullOrWhiteSpace(n)) continue;
                        string nm = n.Trim();
                        // Duplicates are dropped case-insensitively, keeping the first spelling
                        // seen.
                        if (_flSet.Add(nm))
                        {
                            _flNames.Add(nm);
                            _flKeys.Add(FontMatchKey(nm));
                        }
                    }
                    catch { }
                }
                if (_flIndex < _flCount)
                {
                    _flTimer.Start();
                    return;
                }

                _flRunning = false;
                _flDone = true;
                // The set and keys go into the static fields only after the whole list has been
                // read.
                _fontListSet = _flSet;
                _fontListKeys = _flKeys;
                // 遍历完成：把 CorelDRAW 字体列表的名字并入列表。
                ApplyFontNames(_flNames, false);
            }
            catch
            {
                // Any failure ends the walk for good; the list already built from system fonts
                // stays as it is.
                _flRunning = false;
                _flDone = true;
            }
        }

        /// <summary>把枚举到的名字并入列表并刷新视图。</summary>
        private void ApplyFontNames(List<string> names, bool isFirstFill)
        {
            // The first batch creates the list. Later batches put their names first as new
            // entries, then add old entries whose names the batch lacks, case-insensitively:
            // existing [Arial, SimSun] plus batch [simsun, Tahoma] gives [simsun, Tahoma, Arial].
            // LoadFavorites below restores favorite flags on the new entries.
            try
            {
                if (_closed) return;
                if (names == null || names.Count == 0) return;

                // A profile with confirmed names wins over raw enumeration: the list is rebuilt
                // from it and this batch is ignored.
                LoadProfile();
                // 已加载过档案且其中有可用字体：保持档案为事实源，不再做粗糙合并。
                if (_fontProfile != null && _fontProfile.Count > 0 &&
                    _fontProfile.Values.Any(v => !string.IsNullOrEmpty(v.CdrName)))
                {
                    RebuildEntriesFromProfile();
                    return;
                }
                if (_allEntries == null)
                {
                    _allEntries = names.Select(n => new FontEntry { Name = n }).ToList();
                }
                else
                {
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var merged = new List<FontEntry>(names.Count + _allEntries.Count);
                    foreach (var n in names)
                        if (seen.Add(n))
                            merged.Add(new FontEntry { Name = n });
                    foreach (var entry in _allEntries)
                        if (seen.Add(entry.Name))
                            merged.Add(entry);
                    _allEntries = merged;
                }

                // Names are unique under this comparer here because the merge and both callers
                // deduplicate case-insensitively; a duplicate would make ToDictionary throw into
                // the catch.
                _entryByName = _allEntries.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);

                // 中文字体池：含中文字形的字体（CJK 随机才只轮中文字体）
                BuildCjkPoolAsync();
                // Recent and favorite files are reloaded after each rebuild because new FontEntry
                // objects start unstarred.
                LoadRecent();
                LoadFavorites();
                RefreshFontList();
            }
            catch { }
        }

        /// <summary>后台纯 WPF 扫描：哪些可用字体含中文字形，建成中文字体池（异步，不卡界面）。
        /// CJK 随机只在中文字体之间轮换。</summary>
        private void BuildCjkPoolAsync()
        {
            // Takes a snapshot of the entry list, so replacing _allEntries later does not disturb
            // the scan. With profile abilities present the pool is computed synchronously from
            // them; otherwise one worker task tests each font for U+4E00 and hands the list back
            // to the UI thread.
            List<FontEntry> entries;
            try
            {
                entries = _allEntries;
                if (entries == null || entries.Count == 0) return;

                // 已扫描过（档案在 CDR 中证实可用）：直接查表
                if (_cdrNameAbility != null && _cdrNameAbility.Count > 0)
                {
                    // No background work is needed here: a name joins the pool only when its match
                    // key has a recorded CJK ability.
                    _allCjkNames = entries
                        .Where(e => _cdrNameAbility.TryGetValue(FontMatchKey(e.Name), out var ab) && ab.hasCjk)
                        .Select(e => e.Name).ToList();
                    return;
                }
                // An existing pool, even an empty one, is never rebuilt from glyphs, and a build
                // already running also blocks a new one.
                if (_cjkPoolBuilding || _allCjkNames != null) return;
                _cjkPoolBuilding = true;
                System.Threading.Tasks.Task.Run(() =>
                {
                    List<string> cjk;
                    try
                    {
                        // HasGlyph reports fonts WPF cannot open as having the glyph, so those
                        // fonts join the pool; any exception gives an empty pool.
                        cjk = entries.Where(e => HasGlyph(e.Name, 0x4E00)).Select(e => e.Name).ToList();
                    }
                    catch { cjk = new List<string>(); }
                    // The pool and flag are assigned on the UI thread, where the click handlers
                    // read them, so they never see a half-built list.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _allCjkNames = cjk;
                        _cjkPoolBuilding = false;
                    }), System.Windows.Threading.DispatcherPriority.Background);
                });
            }
            catch { _cjkPoolBuilding = false; }
        }

        /// <summary>枚举系统已安装字体：GDI+ 字体集合 + Windows 字体注册表项。</summary>
        private static List<string> EnumSystemFonts()
        {
            // The union of GDI+ installed family names and registry font value names, deduplicated
            // case-insensitively, in no set order.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var ifc = new System.Drawing.Text.InstalledFontCollection())
                    foreach (var f in ifc.Families)
                    {
                        var n = f.Name;
                        if (!string.IsNullOrWhiteSpace(n))
                            set.Add(n.Trim());
                    }
            }
            catch { }

            // 再读 Windows 字体注册表（HKLM），去掉 " (TrueType)" 等后缀
            try
            {
                // Registry value names are a face name plus a type suffix, and the first suffix
                // that matches is cut: "Arial Bold (TrueType)" becomes "Arial Bold". Names
                // containing " & " are skipped whole, not split.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
                {
                    if (k != null)
                    {
                        var suffixes = new[] { " (TrueType)", " (OpenType)", " (All Res)", " (Embedded)" };
                        foreach (var valueName in k.GetValueNames())
                        {
                            if (valueName.Contains(" & ")) continue;
                            var name = valueName;
                            foreach (var s in suffixes)
                                if (name.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                                {
                                    name = name.Substring(0, name.Length - s.Length);
                                    break;
                                }
                            if (!string.IsNullOrWhiteSpace(name))
                                set.Add(name.Trim());
                        }
                    }
                }
            }
            catch { }

            return set.ToList();
        }

        /// <summary>兜底：从 CorelDRAW 的 FontList 一次性枚举字体名。</summary>
        private static List<string> EnumFontListOnly(dynamic app)
        {
            // One-pass version of the batch walk: it reads FontList items 1 to Count, stores the
            // set and match keys in the static fields and returns the distinct trimmed names. If
            // the host fails before the loop, it returns an empty list and leaves the static
            // fields alone.
            var list = new List<string>();
            try
            {
                dynamic fonts = app.FontList;
                int count = (int)fonts.Count;
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        string n = (string)fonts.Item(i);
                        if (!string.IsNullOrWhiteSpace(n))
                        {
                            string nm = n.Trim();
                            set.Add(nm);
                            keys.Add(FontMatchKey(nm));
                        }
                    }
                    catch { }
                }
                list = set.ToList();
                _fontListSet = set;
                _fontListKeys = keys;
            }
            catch { }
            return list;
        }

        /// <summary>字体名匹配键：去空白，去掉竖排前缀 "@"。</summary>
        private static string FontMatchKey(string name)
        {
            // Makes horizontal and vertical variants compare equal: " @Name " trims to "@Name",
            // loses the "@" and gives "Name"; null gives an empty string. Case is kept; callers
            // compare keys through OrdinalIgnoreCase sets.
            string key = (name ?? "").Trim();
            if (key.StartsWith("@"))
                key = key.Substring(1).TrimStart();
            return key;
        }

        // ══════════════════════════════════════════════════════════════
        //  字体档案：把"系统名 → CDR 认得的真名 + 是否含中文 + 是否含英文"
        //  存入 fonts_profile.txt 反复使用；CDR 名为空=当前 CDR 不可用。
        // ══════════════════════════════════════════════════════════════

        private class FontProfile
        {
            public string CdrName;   // 空 = 当前 CorelDRAW 中不可用
            /// <summary>
            /// Set by the probe: a matching run contained the CJK probe character, or, when no
            /// ranges are available, the local glyph check passed.
            /// </summary>
            public bool HasCjk;
            public bool HasLatin;
        }

        /// <summary>
        /// Keyed by system name, case-insensitively; null until LoadProfile first runs, and
        /// non-null after that even if the file is missing.
        /// </summary>
        private static Dictionary<string, FontProfile> _fontProfile; // <系统名, 档案>
        /// <summary>
        /// Built by RebuildEntriesFromProfile and keyed by the match key of the host name; the
        /// first profile row for each host name supplies its flags.
        /// </summary>
        private static Dictionary<string, (bool hasCjk, bool hasLatin)> _cdrNameAbility; // <CDR真名, 能力>

        private static string ProfileFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fonts_profile.txt"); }
        }

        /// <summary>
        /// Parses "system|host|cjk|latin" lines, skipping blanks and "#" comments. Lines with fewer
        /// than three fields are ignored, a missing fourth field means no Latin, and a later line
        /// for the same system name replaces an earlier one. An empty host field is kept and marks
        /// the font unusable. After a read error the partly filled dictionary still counts as
        /// loaded.
        /// </summary>
        private static void LoadProfile()
        {
            try
            {
                if (_fontProfile != null) return;
                _fontProfile = new Dictionary<string, FontProfile>(StringComparer.OrdinalIgnoreCase);
                if (!File.Exists(ProfileFile)) return;
                foreach (var line in File.ReadAllLines(ProfileFile))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    var p = line.Split('|');
                    if (p.Length < 3) continue;
                    _fontProfile[p[0]] = new FontProfile
                    {
                        CdrName = p[1],
                        HasCjk = p[2] == "1",
                        HasLatin = p.Length > 3 && p[3] == "1",
                    };
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file from the dictionary in the four-field layout LoadProfile reads,
        /// with flags written as 1 or 0; on an I/O error the in-memory profile is kept.
        /// </summary>
        private static void SaveProfile()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# STAR 字体档案 v1（系统名|CDR真实名|含中文|含英文；CDR名为空=不可用）");
                foreach (var kv in _fontProfile)
                    sb.AppendLine($"{kv.Key}|{kv.Value.CdrName}|{(kv.Value.HasCjk ? "1" : "0")}|{(kv.Value.HasLatin ? "1" : "0")}");
                File.WriteAllText(ProfileFile, sb.ToString());
            }
            catch { }
        }

        /// <summary>一个系统字体名在各本地化语言下的全部名称（含 WPF FamilyNames）。</summary>
        private static HashSet<string> LocalizedFontNames(string fontName)
        {
            // Holds the given name's match key plus every localized family name WPF reports, so a
            // probe result matches whether the host answers with the English or the local-language
            // name. If WPF yields no family names, only the given name is in the set.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(FontMatchKey(fontName));
            try
            {
                var ff = new System.Windows.Media.FontFamily(fontName);
                foreach (var kv in ff.FamilyNames)
                    set.Add(FontMatchKey(kv.Value));
            }
            catch { }
            return set;
        }

        /// <summary>在当前图层建探针美术字 "测A1" 并设为该系统字体，再按字体分段读回
        /// CDR 实际使用的字体名，得到 CDR 真名及是否含中文/英文。结束后删除探针对象。</summary>
        private static (string cdrName, bool hasCjk, bool hasLatin) ProbeFontInCdr(dynamic app, string sysName)
        {
            // Puts artistic text with a CJK character, a Latin letter and a digit at the origin of
            // the active layer, sets the font, and reads back what the host used. Each range whose
            // font matches a localized name counts: one containing the CJK character sets hasCjk,
            // any other sets hasLatin. Without ranges, the story font is compared and the glyph
            // flags come from HasGlyph. Finally deletes the probe whether or not probing
            // succeeded.
            dynamic probe = null;
            try
            {
                probe = app.ActiveLayer.CreateArtisticText(0, 0, "测A1");
                probe.Text.Story.Font = sysName;
                var names = LocalizedFontNames(sysName);
                bool found = false, foundCjk = false, foundLatin = false;
                string foundCdrName = "";

                // Font and Text are read separately for each range, so one failing property does
                // not drop the range.
                dynamic ranges = probe.Text.Story.EnumRanges(4);
                if (ranges != null)
                {
                    foreach (dynamic r in ranges)
                    {
                        string font = "", txt = "";
                        try { font = r.Font; } catch { }
                        try { txt = r.Text; } catch { }
                        if (!string.IsNullOrEmpty(font) && names.Contains(FontMatchKey(font)))
                        {
                            found = true;
                            // The first matching range supplies the host name; later ranges only
                            // add abilities.
                            if (string.IsNullOrEmpty(foundCdrName)) foundCdrName = font;
                            if (txt.IndexOf("测") >= 0) foundCjk = true;
                            else foundLatin = true;
                        }
                    }
                }
                else
                {
                    string result = "";
                    try { result = probe.Text.Story.Font; } catch { }
                    if (!string.IsNullOrEmpty(result) && names.Contains(FontMatchKey(result)))
                    {
                        found = true;
                        foundCdrName = result;
                        foundCjk = HasGlyph(sysName, 0x4E00);
                        foundLatin = HasGlyph(sysName, 0x41);
                    }
                }

                // An empty name means "not usable in the host", as it does in the profile file.
                if (!found) return ("", false, false);
                return (foundCdrName, foundCjk, foundLatin);
            }
            catch { return ("", false, false); }
            finally
            {
                try { if (probe != null) probe.Delete(); } catch { }
            }
        }

        /// <summary>用 WPF GlyphTypeface 判断字体是否含某字符（结果缓存）；本地读不到的字体返回 true。</summary>
        private static bool HasGlyph(string fontName, int codePoint)
        {
            // The key joins the raw name and the decimal code point, e.g. "Name|19968" for U+4E00,
            // so CJK and "A" (65) checks get separate entries. The lock is released while the font
            // is examined, so two threads may compute the same key and the later store overwrites.
            string cacheKey = (fontName ?? "") + "|" + codePoint.ToString();
            lock (_glyphCache)
            {
                bool cached;
                if (_glyphCache.TryGetValue(cacheKey, out cached)) return cached;
            }

            bool result = false;
            bool found = false;
            // The leading "@" is stripped, so vertical variants are checked against their base
            // family.
            var name = (fontName ?? "").TrimStart('@').Trim();
            try
            {
                var family = new System.Windows.Media.FontFamily(name);
                var tf = new System.Windows.Media.Typeface(family,
                    System.Windows.FontStyles.Normal,
                    System.Windows.FontWeights.Normal,
                    System.Windows.FontStretches.Normal);
                System.Windows.Media.GlyphTypeface gt;
                // Only the normal style, weight and stretch face is examined; a glyph present only
                // in another face reports false.
                if (tf.TryGetGlyphTypeface(out gt))
                {
                    found = true;
                    result = gt.CharacterToGlyphMap.ContainsKey(codePoint);
                }
            }
            catch { }

            // 本地读不到的字体：倾向乐观，交给 CDR 真实行为
            if (!found) result = true;

            lock (_glyphCache)
                _glyphCache[cacheKey] = result;

            return result;
        }

        // ══════════════════════════════════════════════════════════════
        //  提示条（无弹窗，2 秒自动消失）
        // ══════════════════════════════════════════════════════════════
        private DispatcherTimer _toastTimer;

        /// <summary>
        /// Each call restarts the 2-second timer, so a second message inside the window replaces
        /// the text and is shown for a full 2 seconds; the tick hides the bar and stops the timer.
        /// </summary>
        private void ShowToast(string msg)
        {
            try
            {
                ToastText.Text = msg;
                ToastText.Visibility = Visibility.Visible;
                if (_toastTimer == null)
                {
                    _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); ToastText.Visibility = Visibility.Collapsed; };
                }
                _toastTimer.Stop();
                _toastTimer.Start();
            }
            catch { }
        }

        // ══════════════════════════════════════════════════════════════
        //  列表筛选（收藏 / 常用 / 文档 / 中文 / 非中文 / 全部）
        // ══════════════════════════════════════════════════════════════

        private void RefreshFontList()
        {
            // Filters by category first, then by a case-insensitive substring of the trimmed
            // search text. The document category maps page font names through _entryByName, so
            // names missing from the list drop out and the order follows the page. A category that
            // matches no case falls through and shows everything.
            try
            {
                if (_closed) return;
                if (_allEntries == null)
                    return;

                IEnumerable<FontEntry> filtered = _allEntries;

                switch (_currentCategory)
                {
                    case "收藏":
                        filtered = _allEntries.Where(e => e.IsFavorite);
                        break;
                    case "常用":
                        // Membership here uses List.Contains, which compares names
                        // case-sensitively.
                        filtered = _allEntries.Where(e => _recentFonts.Contains(e.Name));
                        break;
                    case "文档":
                        if (_docFonts.Count == 0)
                            _docFonts = CollectDocFonts();
                        filtered = _docFonts.Where(n => _entryByName != null && _entryByName.ContainsKey(n))
                                            .Select(n => _entryByName[n]);
                        break;
                    case "中文":
                        // These two categories look for CJK characters in the font name, not for
                        // CJK glyphs in the font.
                        filtered = _allEntries.Where(e => IsCjkName(e.Name));
                        break;
                    case "非中文":
                        filtered = _allEntries.Where(e => !IsCjkName(e.Name));
                        break;
                }

                string kw = FontSearchBox.Text.Trim();
                if (kw.Length > 0)
                    filtered = filtered.Where(e => e.Name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);

                // 无筛选条件时直接绑定原列表，避免大字体库再创建多余列表。
                if (_currentCategory == "全部" && kw.Length == 0)
                    FontListBox.ItemsSource = _allEntries;
                else
                    FontListBox.ItemsSource = filtered.ToList();
            }
            catch { }
        }

        /// <summary>字体名是否含中文字符（CJK 统一汉字区）。</summary>
        private static bool IsCjkName(string name)
        {
            // Tests each UTF-16 unit against U+4E00–U+9FFF; one such character anywhere in the
            // name is enough.
            foreach (char c in name)
                if (c >= 0x4E00 && c <= 0x9FFF) return true;
            return false;
        }

        /// <summary>"在文档中使用的字体"：遍历当前页面的文本对象，读取 Text.FontProperties.Name。</summary>
        private List<string> CollectDocFonts()
        {
            // Returns the distinct font names of text on the active page only, in the order found;
            // with no page or on any host error the list is empty.
            var list = new List<string>();
            try
            {
                dynamic page = _app.ActivePage;
                if (page == null) return list;
                dynamic shapes = page.Shapes;
                CollectDocFontsRec(shapes, list);
            }
            catch { }
            return list;
        }

        /// <summary>递归扫描形状（进入群组），收集可读字体名。</summary>
        private void CollectDocFontsRec(dynamic shapes, List<string> list)
        {
            try
            {
                // Shapes are indexed from 1 to Count. For type 6 the font is read from
                // Text.FontProperties.Name; for type 7 the shape's own Shapes are searched, so
                // nesting at any depth is covered. An error on one shape skips only that shape.
                int n = (int)shapes.Count;
                for (int i = 1; i <= n; i++)
                {
                    dynamic s = shapes[i];
                    try
                    {
                        int t = (int)s.Type;
                        if (t == 6) // 文本对象
                        {
                            string fn = (string)s.Text.FontProperties.Name;
                            // The duplicate check is case-sensitive and scans the list linearly.
                            if (!string.IsNullOrEmpty(fn) && !list.Contains(fn))
                                list.Add(fn);
                        }
                        else if (t == 7) // 群组：进入组
                        {
                            CollectDocFontsRec(s.Shapes, list);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the list with the file's non-empty lines, keeping the first of any duplicates;
        /// a missing file leaves the list as it is, and a read error empties it.
        /// </summary>
        private void LoadRecent()
        {
            try
            {
                if (File.Exists(RecentFile))
                    _recentFonts = File.ReadAllLines(RecentFile).Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList();
            }
            catch { _recentFonts = new List<string>(); }
        }

        /// <summary>
        /// Moves the font to the front, trims to 50 and rewrites the file; applying a font already
        /// at position 10 moves it to 0 without changing the count.
        /// </summary>
        private void SaveRecent(string fontName)
        {
            try
            {
                _recentFonts.Remove(fontName);
                _recentFonts.Insert(0, fontName);
                if (_recentFonts.Count > 50) _recentFonts = _recentFonts.Take(50).ToList();
                File.WriteAllLines(RecentFile, _recentFonts);
            }
            catch { }
        }

        // ── 收藏持久化 ──
        private void LoadFavorites()
        {
            // Favorites are stored by name, so flags are applied to whatever entries the list
            // holds now, and entries not in the file are cleared. This runs after every rebuild
            // because rebuilds create new entries.
            try
            {
                var favSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(FavFile))
                    foreach (var line in File.ReadAllLines(FavFile))
                        if (!string.IsNullOrEmpty(line)) favSet.Add(line);
                foreach (var entry in _allEntries)
                    entry.IsFavorite = favSet.Contains(entry.Name);
            }
            catch { }
        }

        private void SaveFavorites()
        {
            // Writes the favorite names sorted case-insensitively, replacing the whole file on
            // each toggle.
            try
            {
                var favs = _allEntries.Where(e => e.IsFavorite).Select(e => e.Name)
                                     .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                File.WriteAllLines(FavFile, favs);
            }
            catch { }
        }

        /// <summary>
        /// The toggle's DataContext is the row's FontEntry, and its checked state becomes the
        /// favorite flag; only the favorites view refreshes, where unstarring must remove the row.
        /// </summary>
        private void Star_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var btn = sender as System.Windows.Controls.Primitives.ToggleButton;
                var entry = btn?.DataContext as FontEntry;
                if (entry == null) return;
                entry.IsFavorite = btn.IsChecked == true;
                SaveFavorites();
                if (_currentCategory == "收藏") RefreshFontList();
            }
            catch { }
        }

        // ── 搜索 / 清空 ──
        private void FontSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // 防抖：停止输入 150ms 后才刷新，避免快速输入时频繁重绘
                _searchTimer.Stop();
                _searchTimer.Start();
            }
            catch { }
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clearing also raises TextChanged and starts the debounce timer, but this
                // immediate refresh shows the full list without waiting.
                FontSearchBox.Clear();
                RefreshFontList();
                FontSearchBox.Focus();
            }
            catch { }
        }

        /// <summary>分类变化：切换分类后刷新列表。</summary>
        private void Cat_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The document category collects page fonts again on every selection, so page
                // changes since the last visit show up; a button without a string Tag selects the
                // unfiltered view.
                var rb = sender as RadioButton;
                if (rb == null) return;
                _currentCategory = rb.Tag as string ?? "全部";
                if (_currentCategory == "文档")
                    _docFonts = CollectDocFonts();
                RefreshFontList();
            }
            catch { }
        }

        /// <summary>从字体列表选择字体并应用（双击）。</summary>
        private void FontList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Needs at least one selected text shape; the glyph warning only shows a toast,
                // and the font is added to recent fonts after it is applied.
                var entry = FontListBox.SelectedItem as FontEntry;
                if (entry == null || string.IsNullOrEmpty(entry.Name)) return;

                // 未选中文本时提示。
                if (TextProcessorService.GetTextShapes(_app).Count == 0)
                {
                    MessageBox.Show("请先选中文本对象。", "文本处理");
                    return;
                }

                // 仅提示；仍然套用（与按钮行为一致，不阻塞）。
                WarnGlyph(entry.Name);
                TextProcessorService.ApplyFont(_app, entry.Name);
                SaveRecent(entry.Name);
            }
            catch { }
        }

        /// <summary>套用当前搜索框中的字体。</summary>
        private void BtnApplyFont_Click(object sender, RoutedEventArgs e)
        {
            // The raw search text is used as the font name with no check against the list, so a
            // partial search term is sent to the host as typed.
            if (!EnsureText()) return;
            string f = FontSearchBox.Text.Trim();
            if (string.IsNullOrEmpty(f))
            {
                Hint("请先在搜索框中输入或选择一种字体。");
                return;
            }
            WarnGlyph(f);
            TextProcessorService.ApplyFont(_app, f);
            SaveRecent(f);
        }

        /// <summary>本地 WPF 判断该字体是否含中文（U+4E00）与英文（A）字形，缺字时给提示。
        /// 仅提示，绝不阻塞操作。</summary>
        private void WarnGlyph(string fontName)
        {
            try
            {
                // Only one warning appears: missing CJK is reported first and ends the check.
                // Fonts WPF cannot open never warn, because HasGlyph returns true for them.
                if (!HasGlyph(fontName, 0x4E00))
                {
                    ShowToast("该字体不含中文字形，选中文本的中文将回退显示");
                    return;
                }
                if (!HasGlyph(fontName, 0x41))
                    ShowToast("该字体不含英文字形，英文/数字将回退显示");
            }
            catch { }
        }

        /// <summary>【全部随机】字体：优先从同时含中英文字形的字体中随机挑选。</summary>
        private void BtnRandomFont_Click(object sender, RoutedEventArgs e)
        {
            // Chooses the name source in this order: verified list, host font set, unverified
            // list. With profile abilities, candidates need both CJK and Latin; otherwise a CJK
            // glyph. If filtering leaves none, the whole source is used, so a source of 300 names
            // with no match gives all 300.
            if (!EnsureText()) return;

            IEnumerable<string> nameSource;
            // _fontsVerified is set only after RebuildEntriesFromProfile assigns _allEntries, so
            // the Count access cannot meet null here.
            if (_fontsVerified && _allEntries.Count > 0)
                nameSource = _allEntries.Select(x => x.Name);
            else if (_fontListSet != null && _fontListSet.Count > 0)
                nameSource = _fontListSet;
            else if (_allEntries != null)
                nameSource = _allEntries.Select(x => x.Name);
            else
            {
                Hint("字体枚举未完成，请稍后再试。");
                return;
            }

            List<string> cands;
            if (_cdrNameAbility != null && _cdrNameAbility.Count > 0)
                cands = nameSource.Where(n =>
                    _cdrNameAbility.TryGetValue(FontMatchKey(n), out var ab) && ab.hasCjk && ab.hasLatin).ToList();
            else
                cands = nameSource.Where(n => HasGlyph(n, 0x4E00)).ToList();
            if (cands.Count == 0)
                cands = nameSource.ToList();

            TextProcessorService.ApplyRandomFont(_app, cands);
        }

        /// <summary>【全中文随机】字体：从后台预建的中文字体池里随机挑一个套用。</summary>
        private void BtnRandomAllCjk_Click(object sender, RoutedEventArgs e)
        {
            // EnsureFontsLoaded starts enumeration if nothing is loaded yet. BuildCjkPoolAsync
            // fills the pool synchronously when profile abilities exist, which is why the pool is
            // checked again before falling back to a hint.
            if (!EnsureText()) return;
            EnsureFontsLoaded();
            // 字体池由后台线程预建（免卡界面）；刚加载完成时可能还没好。
            if (_allCjkNames == null || _allCjkNames.Count == 0)
            {
                BuildCjkPoolAsync();   // 立即发起后台预建
                if (_allCjkNames != null && _allCjkNames.Count > 0)
                    TextProcessorService.ApplyRandomFont(_app, _allCjkNames);
                else
                    Hint("正在后台检测中文字体，请稍后再点一次「全中文随机」。");
                return;
            }
            TextProcessorService.ApplyRandomFont(_app, _allCjkNames);
        }

        // ══════════════════════════════════════════════════════════════
        //  证实字体：对每个尚未记录的系统字体在文档里新建探针文本 →
        //  设为该字体 → 读回 CDR 实际使用的字体名。能证实可用的才进列表；
        //  结果写入档案 fonts_profile.txt，下次启动直接使用。
        // ══════════════════════════════════════════════════════════════
        private DispatcherTimer _scanTimer;
        /// <summary>
        /// Remaining system names to probe, plus counts for the progress text; _scanBusy stays true
        /// from the click until FinishScan or a tick error and blocks a second scan.
        /// </summary>
        private Queue<string> _scanQueue;
        private int _scanTotal, _scanDone;
        private bool _scanBusy;

        private void BtnVerifyFonts_Click(object sender, RoutedEventArgs e)
        {
            // Probes only system names missing from the profile, so a repeat run tests only fonts
            // installed since the last one. With nothing to do it rebuilds from the profile and
            // reports counts; otherwise it opens one host command group for all probe edits and
            // starts a 50 ms timer that drains the queue.
            try
            {
                if (_scanBusy) { Hint("字体扫描进行中，请稍候…"); return; }
                EnsureFontsLoaded();
                LoadProfile();
                // Both the list and the profile must exist; just after startup the list may still
                // be null while background enumeration runs.
                if (_allEntries == null || _fontProfile == null)
                {
                    Hint("字体枚举未完成，请稍后再试。");
                    return;
                }
                var sysNames = EnumSystemFonts();
                var todo = sysNames.Where(n => !_fontProfile.ContainsKey(n)).ToList();
                if (todo.Count == 0)
                {
                    // 已经都证实过，直接用档案重建
                    RebuildEntriesFromProfile();
                    int avail = _fontProfile.Count(kv => !string.IsNullOrEmpty(kv.Value.CdrName));
                    Hint($"无需新增扫描：档案已有 {_fontProfile.Count} 条（可用 {avail} 个）。");
                    return;
                }
                int startCount = _fontProfile.Count;
                _scanBusy = true;
                _scanQueue = new Queue<string>(todo);
                _scanTotal = _scanQueue.Count;
                _scanDone = 0;
                // 整批作为一组撤销记录：其中有插入/删除探针对象。
                try { _app.ActiveDocument.BeginCommandGroup("证实字体"); } catch { }
                // A new timer is created for each scan, with ScanTick as its handler; the Loaded
                // handler restarts it after an unload.
                _scanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                _scanTimer.Tick += ScanTick;
                _scanTimer.Start();
                Hint($"正在证实字体 0/{_scanTotal}（档案原有 {startCount} 条）…");
            }
            catch (Exception ex)
            {
                Hint("证实字体失败：" + ex.Message);
            }
        }

        private void ScanTick(object sender, EventArgs e)
        {
            try
            {
                _scanTimer.Stop();   // 防重入：这一批若扫得久，不能让下一拍并发进来
                if (_closed) return;   // 面板已卸载：中止扫描
                // 一拍处理一小批，保持界面响应
                for (int i = 0; i < 12 && _scanQueue.Count > 0; i++)
                {
                    // Each result goes into the in-memory profile at once; it reaches the file
                    // only when FinishScan runs.
                    string sysName = _scanQueue.Dequeue();
                    // The cast to object binds the call statically; a dynamic argument would make
                    // the result dynamic, and a dynamic value cannot be deconstructed into this
                    // tuple.
                    var (cdrName, cjk, latin) = ProbeFontInCdr((object)_app, sysName);
                    _fontProfile[sysName] = new FontProfile
                    {
                        CdrName = cdrName,
                        HasCjk = cjk,
                        HasLatin = latin,
                    };
                    _scanDone++;
                }
                // Each tick adds up to 12, so progress shows every second full tick and at the
                // end: 30 names give ticks ending at 12, 24 and 30, with hints at 24 and 30.
                if (_scanDone % 24 == 0 || _scanQueue.Count == 0)
                    Hint($"正在证实字体 {_scanDone}/{_scanTotal}…");
                if (_scanQueue.Count > 0)
                {
                    _scanTimer.Start();
                    return;
                }
                FinishScan();
            }
            catch (Exception ex) { Hint("扫描出错：" + ex.Message); _scanBusy = false; }
        }

        private void FinishScan()
        {
            // The profile is saved before the rebuild, so the file keeps the results even if the
            // rebuild fails. The finally block closes the command group and undoes it, reverting
            // the probe inserts and deletes as one step, then clears _scanBusy.
            try
            {
                SaveProfile();
                RebuildEntriesFromProfile();
                int avail = _fontProfile.Count(kv => !string.IsNullOrEmpty(kv.Value.CdrName));
                Hint($"证实完成：可用字体 {avail} 个，不可用 {_fontProfile.Count - avail} 个（本次扫描 {_scanDone} 个）。");
            }
            catch (Exception ex) { Hint("证实完成但重建列表失败：" + ex.Message); }
            finally
            {
                try { _app.ActiveDocument.EndCommandGroup(); } catch { }
                try { _app.ActiveDocument.Undo(); } catch { }
                _scanBusy = false;
            }
        }

        /// <summary>用档案重建字体池（只含 CDR 认的真名，最精准）。</summary>
        private void RebuildEntriesFromProfile()
        {
            // Rows with an empty host name are skipped. Each host name is normalized with
            // FontMatchKey and kept once, case-insensitively, so several system names that resolve
            // to the same host name become one entry named by the match key. The lookup, sets,
            // ability map and CJK pool are then replaced together and the list is marked verified.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var entries = new List<FontEntry>();
            var ability = new Dictionary<string, (bool hasCjk, bool hasLatin)>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _fontProfile)
            {
                string cdr = kv.Value.CdrName;
                if (string.IsNullOrEmpty(cdr)) continue;
                string key = FontMatchKey(cdr);
                // A repeated key is skipped before its flags are stored, so the first profile row
                // for a host name decides its CJK and Latin abilities.
                if (!set.Add(key)) continue;
                if (ability.TryGetValue(key, out var a))
                    ability[key] = (a.hasCjk || kv.Value.HasCjk, a.hasLatin || kv.Value.HasLatin);
                else
                    ability[key] = (kv.Value.HasCjk, kv.Value.HasLatin);
                entries.Add(new FontEntry { Name = key });
            }
            _allEntries = entries;
            _entryByName = entries.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
            _fontListSet = new HashSet<string>(entries.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            _fontListKeys = new HashSet<string>(entries.Select(x => FontMatchKey(x.Name)), StringComparer.OrdinalIgnoreCase);
            _cdrNameAbility = ability;
            _allCjkNames = _allEntries
                .Where(e => ability.TryGetValue(FontMatchKey(e.Name), out var a) && a.hasCjk)
                .Select(e => e.Name).ToList();
            _fontsVerified = true;
            LoadFavorites();
            RefreshFontList();
        }

        /// <summary>
        /// Opens the button's context menu under it; the three case items below call the service
        /// without their own text check.
        /// </summary>
        private void BtnCaseConvert_Click(object sender, RoutedEventArgs e)
        { if (!EnsureText()) return; var menu = ((FrameworkElement)sender).ContextMenu; { if (menu != null) { menu.PlacementTarget = (UIElement)sender; menu.IsOpen = true; } } }
        private void CaseAllCaps_Click(object sender, RoutedEventArgs e) { TextProcessorService.ConvertCase(_app, TextProcessorService.CaseMode.Upper); }
        private void CaseAllLower_Click(object sender, RoutedEventArgs e) { TextProcessorService.ConvertCase(_app, TextProcessorService.CaseMode.Lower); }
        private void CaseTitle_Click(object sender, RoutedEventArgs e) { TextProcessorService.ConvertCase(_app, TextProcessorService.CaseMode.Title); }

        /// <summary>
        /// Each pair passes opposite flags to one service call; the text check runs first, so an
        /// empty selection only shows a hint.
        /// </summary>
        private void BtnToChinesePunct_Click(object sender, RoutedEventArgs e) { if (!EnsureText()) return; TextProcessorService.ConvertSymbols(_app, true); }
        private void BtnToEnglishPunct_Click(object sender, RoutedEventArgs e) { if (!EnsureText()) return; TextProcessorService.ConvertSymbols(_app, false); }
        private void BtnToArtistic_Click(object sender, RoutedEventArgs e) { if (!EnsureText()) return; TextProcessorService.ConvertTextType(_app, false); }
        private void BtnToParagraph_Click(object sender, RoutedEventArgs e) { if (!EnsureText()) return; TextProcessorService.ConvertTextType(_app, true); }

        private void BtnSameFont_Click(object sender, RoutedEventArgs e)
        {
            // Needs at least two selected shapes of any kind; a missing selection or a failed
            // Count read goes to the catch and shows the same hint.
            try
            {
                var sel = _app.ActiveSelection;
                if ((sel == null ? 0 : sel.Shapes.Count) < 2)
                {
                    Hint("请至少选中两个文本对象（最后选中的那个作为字体基准）。");
                    return;
                }
                TextProcessorService.MakeSameFont(_app);
            }
            catch { Hint("请至少选中两个文本对象（最后选中的那个作为字体基准）。"); }
        }

        private void BtnAlignLeft_Click(object sender, RoutedEventArgs e) { Align("left"); }
        private void BtnAlignCenter_Click(object sender, RoutedEventArgs e) { Align("center"); }
        private void BtnAlignRight_Click(object sender, RoutedEventArgs e) { Align("right"); }
        private void BtnAlignJustify_Click(object sender, RoutedEventArgs e) { Align("justify"); }
        private void BtnAlignForceJustify_Click(object sender, RoutedEventArgs e) { Align("force"); }
        /// <summary>
        /// All five alignment buttons end here, passing a string key to the service after the text
        /// check.
        /// </summary>
        private void Align(string key) { if (!EnsureText()) return; TextProcessorService.SetAlignment(_app, key); }

        /// <summary>确认已有选区；无选区给即时提示并返回 false。</summary>
        private bool EnsureText()
        {
            // Any failure to query the selection counts as no text, so callers stop either way.
            try
            {
                if (TextProcessorService.GetTextShapes(_app).Count == 0)
                {
                    Hint("请先选中文本对象。");
                    return false;
                }
            }
            catch { Hint("请先选中文本对象。"); return false; }
            return true;
        }

        /// <summary>
        /// Hints are modal message boxes, unlike ShowToast; during a scan, each progress hint holds
        /// its tick until the user closes it, and the timer restarts only after that.
        /// </summary>
        private void Hint(string msg) { MessageBox.Show(msg, "文本处理"); }
    }
}
