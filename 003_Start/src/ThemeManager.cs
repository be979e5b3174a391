/*
 * Tracks a host application's UI color scheme, maps it to one of four AppTheme tiers, and hands
 * out matching brushes and an icon folder name. The theme lives in a static field, so every
 * ThemeManager in the process shares it. Each instance reads the host's major version, registers
 * itself weakly in a process-wide list and detects the theme. A shared 500 ms timer uses the first
 * live instance to re-read the scheme and broadcasts any change to the instances and to
 * GlobalThemeChanged. SetTheme sets a static override that stops further detection. UiRefresh
 * queues a render-priority repaint of clicked toggles and the UserControl or Window that hosts
 * them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Start
{
    /// <summary>
    /// Instances share the theme state: the Current setter and every detection path write the
    /// static _current. Instances differ only in their host object, their version and their
    /// _lastDetected cache.
    /// </summary>
    public class ThemeManager
    {
        /// <summary>
        /// The four background colors are listed in the order of the brush helpers' parameters:
        /// Lightest, Medium, Dark, Black.
        /// </summary>
        private static readonly System.Windows.Media.Color LightestBg =
            System.Windows.Media.Color.FromRgb(0xF4, 0xF4, 0xF4);
        private static readonly System.Windows.Media.Color MediumBg =
            System.Windows.Media.Color.FromRgb(0xF2, 0xF2, 0xF2);
        private static readonly System.Windows.Media.Color DarkBg =
            System.Windows.Media.Color.FromRgb(0x38, 0x38, 0x38);
        private static readonly System.Windows.Media.Color BlackBg =
            System.Windows.Media.Color.FromRgb(0x23, 0x23, 0x23);

        private static readonly System.Windows.Media.Color LightText =
            System.Windows.Media.Color.FromRgb(0x2B, 0x2B, 0x2B);
        private static readonly System.Windows.Media.Color DarkText =
            System.Windows.Media.Color.FromRgb(0xD6, 0xD6, 0xD6);

        /// <summary>
        /// Hover, checked and border colors have only a light and a dark value. The brush helpers
        /// get the light value for both Lightest and Medium, and the dark value for both Dark and
        /// Black.
        /// </summary>
        private static readonly System.Windows.Media.Color LightHover =
            System.Windows.Media.Color.FromRgb(0xE5, 0xF1, 0xFB);
        private static readonly System.Windows.Media.Color DarkHover =
            System.Windows.Media.Color.FromRgb(0x4A, 0x4A, 0x4A);

        private static readonly System.Windows.Media.Color LightChecked =
            System.Windows.Media.Color.FromRgb(0xC4, 0xE5, 0xF6);
        private static readonly System.Windows.Media.Color DarkChecked =
            System.Windows.Media.Color.FromRgb(0x00, 0x3C, 0x78);

        private static readonly System.Windows.Media.Color LightBorder =
            System.Windows.Media.Color.FromRgb(0xD0, 0xD0, 0xD0);
        private static readonly System.Windows.Media.Color DarkBorder =
            System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55);

        /// <summary>
        /// The host object is reached only through dynamic calls (Version,
        /// GetApplicationPreferenceValue, GetGlobalPreferenceValue), so a member it lacks throws at
        /// run time and is caught where it is called.
        /// </summary>
        private readonly object _app;

        /// <summary>
        /// The default is Black until detection runs. The constructor of an instance on version 17
        /// or lower moves it to Lightest for the whole process.
        /// </summary>
        private static AppTheme _current = AppTheme.Black;
        /// <summary>
        /// Nothing in this class sets it back to false, so after one SetTheme call the poll and
        /// DetectTheme stop reading the host for the rest of the process.
        /// </summary>
        private static bool _manualOverride;
        public AppTheme Current
        {
            get { return _current; }
            private set { _current = value; }
        }

        /// <summary>
        /// Runs once per process, before the first instance is used. If installing the toggle
        /// refresh fails, the error is dropped and theming still works.
        /// </summary>
        static ThemeManager()
        {
            try { UiRefresh.Install(); }
            catch { }
        }

        public bool IsDark
        {
            get { return Current == AppTheme.Dark || Current == AppTheme.Black; }
        }

        public static AppTheme CurrentTheme
        {
            get { return _current; }
        }

        public static bool IsDarkNow
        {
            get { return _current == AppTheme.Dark || _current == AppTheme.Black; }
        }

        // Versions <= 17.x default to light mode when the registry pref is absent.
        // Versions 18.0+ default to dark when absent.
        private AppTheme _lastDetected = AppTheme.Black;

        /// <summary>
        /// A version of 0 means unknown and does not count as legacy. For example, "17.2" gives 17
        /// and true, while "18.0" gives 18 and false.
        /// </summary>
        private bool IsLegacyLightDefault
        {
            get { return _majorVersion > 0 && _majorVersion <= 17; }
        }

        private readonly int _majorVersion;

        /// <summary>
        /// Converts the dynamic Version to a string and parses the text before the first dot. For
        /// example, "17.2" gives 17. A null, empty or non-numeric version, or a host with no
        /// Version member, gives 0.
        /// </summary>
        private static int ReadMajorVersion(object app)
        {
            try
            {
                string v = Convert.ToString(((dynamic)app).Version);
                if (string.IsNullOrEmpty(v)) return 0;
                string[] parts = v.Split('.');
                int major = 0;
                // If TryParse fails it sets major to 0, so a value like "x.1" yields 0.
                if (parts.Length > 0) int.TryParse(parts[0], out major);
                return major;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The static variants read the shared _current, so code without an instance gets the same
        /// colors. Each call creates a new SolidColorBrush.
        /// </summary>
        public static System.Windows.Media.Brush StaticToolBgBrush
        {
            get { return StaticGetBrush(CurrentTheme, LightestBg, MediumBg, DarkBg, BlackBg); }
        }

        public static System.Windows.Media.Brush StaticTextBrush
        {
            // Text has only two colors: Dark and Black both use the dark text.
            get { return IsDarkNow ? new SolidColorBrush(DarkText) : new SolidColorBrush(LightText); }
        }

        public static System.Windows.Media.Brush StaticHoverBrush
        {
            get { return StaticGetBrush(CurrentTheme, LightHover, LightHover, DarkHover, DarkHover); }
        }

        public static System.Windows.Media.Brush StaticCheckedBrush
        {
            get { return StaticGetBrush(CurrentTheme, LightChecked, LightChecked, DarkChecked, DarkChecked); }
        }

        public static System.Windows.Media.Brush StaticMenuBgBrush
        {
            get { return StaticGetBrush(CurrentTheme, LightestBg, MediumBg, DarkBg, BlackBg); }
        }

        public static System.Windows.Media.Brush StaticMenuBorderBrush
        {
            get { return StaticGetBrush(CurrentTheme, LightBorder, LightBorder, DarkBorder, DarkBorder); }
        }

        public static string StaticIconFolder
        {
            get { return IsDarkNow ? "dark" : "light"; }
        }

        /// <summary>
        /// Cases are matched by tier. Black and any value outside the enum fall to the default
        /// branch and get the black color.
        /// </summary>
        private static System.Windows.Media.Brush StaticGetBrush(AppTheme theme,
            System.Windows.Media.Color lightest, System.Windows.Media.Color medium,
            System.Windows.Media.Color dark, System.Windows.Media.Color black)
        {
            switch (theme)
            {
                case AppTheme.Lightest:
                    return new SolidColorBrush(lightest);
                case AppTheme.Medium:
                    return new SolidColorBrush(medium);
                case AppTheme.Dark:
                    return new SolidColorBrush(dark);
                default:
                    return new SolidColorBrush(black);
            }
        }

        public string IconFolder
        {
            get { return IsDark ? "dark" : "light"; }
        }

        /// <summary>
        /// Current reads the same static field, so these give the same results as the Static*
        /// properties.
        /// </summary>
        public System.Windows.Media.Brush ToolBgBrush
        {
            get { return GetBrush(LightestBg, MediumBg, DarkBg, BlackBg); }
        }

        public System.Windows.Media.Brush TextBrush
        {
            get { return IsDark ? new SolidColorBrush(DarkText) : new SolidColorBrush(LightText); }
        }

        public System.Windows.Media.Brush HoverBrush
        {
            get { return GetBrush(LightHover, LightHover, DarkHover, DarkHover); }
        }

        public System.Windows.Media.Brush CheckedBrush
        {
            get { return GetBrush(LightChecked, LightChecked, DarkChecked, DarkChecked); }
        }

        public System.Windows.Media.Brush MenuBgBrush
        {
            get { return GetBrush(LightestBg, MediumBg, DarkBg, BlackBg); }
        }

        public System.Windows.Media.Brush MenuBorderBrush
        {
            get { return GetBrush(LightBorder, LightBorder, DarkBorder, DarkBorder); }
        }

        /// <summary>
        /// The version is read first because IsLegacyLightDefault depends on it. The instance
        /// registers before DetectTheme, so a change found during construction is broadcast to this
        /// instance as well. No handler can be attached yet at that point.
        /// </summary>
        public ThemeManager(object app)
        {
            _app = app;
            _majorVersion = ReadMajorVersion(app);
            if (IsLegacyLightDefault)
                _current = AppTheme.Lightest;

            Register(this);

            DetectTheme();
            _lastDetected = _current;
        }

        /// <summary>
        /// Removes this instance so it no longer serves as the poll's probe. Until then, the weak
        /// reference keeps it in the list only while it stays uncollected.
        /// </summary>
        public void Dispose()
        {
            Unregister(this);
        }

        // ---- Process-wide live-instance registry -------------------------
        private static readonly List<WeakReference<ThemeManager>> _live = new List<WeakReference<ThemeManager>>();
        /// <summary>
        /// _liveGate guards the _live list. _broadcastGate guards only _lastBroadcast, so the two
        /// locks are never held together and handlers run outside both.
        /// </summary>
        private static readonly object _liveGate = new object();
        private static readonly object _broadcastGate = new object();
        /// <summary>
        /// Created once, by the first registration. Nothing in the class stops it, and later
        /// registrations reuse it.
        /// </summary>
        private static DispatcherTimer _sharedPoll;
        /// <summary>
        /// This value is consulted only when force is false. Every Broadcast call in this class
        /// passes true, so a repeated value is still rebroadcast.
        /// </summary>
        private static AppTheme _lastBroadcast = AppTheme.Black;

        /// <summary>
        /// Prunes collected entries, then adds a weak reference so the list does not keep a panel
        /// alive. Starting the poll happens outside the lock. Any failure is swallowed and leaves
        /// the instance unregistered.
        /// </summary>
        private static void Register(ThemeManager instance)
        {
            try
            {
                lock (_liveGate)
                {
                    CleanupDead();
                    _live.Add(new WeakReference<ThemeManager>(instance));
                }
                StartSharedPoll();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt never shifts an index not yet visited. Along with this
        /// instance, it drops every duplicate of it and every collected entry.
        /// </summary>
        private static void Unregister(ThemeManager instance)
        {
            try
            {
                lock (_liveGate)
                {
                    for (int i = _live.Count - 1; i >= 0; i--)
                    {
                        ThemeManager t;
                        if (!_live[i].TryGetTarget(out t) || t == null || t == instance)
                            _live.RemoveAt(i);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Callers must already hold _liveGate. Backward iteration keeps removal by index correct.
        /// </summary>
        private static void CleanupDead()
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                ThemeManager t;
                if (!_live[i].TryGetTarget(out t) || t == null)
                    _live.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the earliest registered instance that is still alive. Its host object and
        /// version decide the theme for the whole process on every poll tick.
        /// </summary>
        private static ThemeManager FirstLive()
        {
            lock (_liveGate)
            {
                CleanupDead();
                for (int i = 0; i < _live.Count; i++)
                {
                    ThemeManager t;
                    if (_live[i].TryGetTarget(out t) && t != null)
                        return t;
                }
            }
            return null;
        }

        /// <summary>
        /// The copy is taken under the lock so that handlers run afterwards without it. A handler
        /// that creates or disposes a ThemeManager then changes the list, not the snapshot. The
        /// strong references also keep the instances alive until the broadcast ends.
        /// </summary>
        private static List<ThemeManager> SnapshotLive()
        {
            List<ThemeManager> list = new List<ThemeManager>();
            lock (_liveGate)
            {
                CleanupDead();
                for (int i = 0; i < _live.Count; i++)
                {
                    ThemeManager t;
                    if (_live[i].TryGetTarget(out t) && t != null)
                        list.Add(t);
                }
            }
            return list;
        }

        // ---- Shared poller -----------------------------------------------
        private static void StartSharedPoll()
        {
            try
            {
                if (_sharedPoll != null) return;
                // A DispatcherTimer belongs to the dispatcher of the thread that creates it, so
                // ticks run every 500 ms on the thread that built the first instance.
                _sharedPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _sharedPoll.Tick += (s, e) => SharedPoll();
                _sharedPoll.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing under a manual override or with no live instance. Otherwise it compares the
        /// probe's reading with the shared theme, stores any new value and broadcasts it. Errors
        /// are swallowed so the timer keeps ticking.
        /// </summary>
        private static void SharedPoll()
        {
            if (_manualOverride) return;
            ThemeManager probe = FirstLive();
            if (probe == null) return;
            try
            {
                AppTheme t = probe.ReadTheme();
                if (t == _current) return;
                _current = t;
                Broadcast(t, true);
            }
            catch
            {
            }
        }

        // Broadcast a detected theme to every live instance + process-wide
        // listeners. Used by the shared poll and by explicit toggle (SetTheme).
        // `force` repaints even if the value is unchanged (manual re-assert).
        private static void Broadcast(AppTheme theme, bool force)
        {
            // The lock covers only the duplicate check and the update. Notification happens
            // outside it, so a handler that triggers another broadcast cannot deadlock.
            lock (_broadcastGate)
            {
                if (!force && _lastBroadcast == theme) return;
                _lastBroadcast = theme;
            }
            // Instances are notified before global listeners. A throwing instance handler does not
            // stop the others.
            foreach (ThemeManager inst in SnapshotLive())
            {
                try { inst.OnThemeChangedFromGlobal(); }
                catch { }
            }
            // The delegate is copied once, so the null check and the invocation use the same
            // subscriber list even if someone unsubscribes meanwhile.
            var h = GlobalThemeChanged;
            if (h != null)
            {
                // Each subscriber is invoked separately so that one exception does not skip the
                // subscribers after it.
                foreach (Action a in h.GetInvocationList())
                {
                    try { a(); }
                    catch { }
                }
            }
        }

        // Only re-apply/raise ThemeChanged for instances whose theme actually
        // changed (avoid repainting every panel on a no-op poll tick).
        private void OnThemeChangedFromGlobal()
        {
            // Compares this instance's cache with the shared theme. For example, if the poll moves
            // Black to Lightest, an instance caching Black raises ThemeChanged and caches
            // Lightest. A second broadcast of Lightest raises nothing for it.
            if (_lastDetected == _current) return;
            _lastDetected = _current;
            var h = ThemeChanged;
            if (h == null) return;
            foreach (Action a in h.GetInvocationList())
            {
                try { a(); }
                catch
                {
                }
            }
        }

        public static event Action GlobalThemeChanged;

        public event Action ThemeChanged;

        /// <summary>
        /// Legacy versions return Lightest without reading any preference. Otherwise the sources
        /// are tried in turn: application preference, then global preference, then the registry.
        /// The first non-empty string is parsed.
        /// </summary>
        private AppTheme ReadTheme()
        {
            if (IsLegacyLightDefault)
                return AppTheme.Lightest;

            string scheme = "";

            try
            {
                object value = ((dynamic)_app).GetApplicationPreferenceValue("WindowScheme", "Colors");
                // A null preference value becomes "". Any failure of the dynamic call leaves
                // scheme empty, which moves on to the next source.
                object text = value == null ? null : ((dynamic)value).ToString();
                if (text == null) text = "";
                scheme = (string)(dynamic)text;
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(scheme))
            {
                try
                {
                    object value = ((dynamic)_app).GetGlobalPreferenceValue("WindowScheme", "Colors");
                    object text = value == null ? null : ((dynamic)value).ToString();
                    if (text == null) text = "";
                    scheme = (string)(dynamic)text;
                }
                catch
                {
                }
            }

            // Both host calls came back empty or failed, so the registry is searched using the
            // known major version.
            if (string.IsNullOrEmpty(scheme))
                scheme = ReadRegistryTheme(_majorVersion);

            return ParseScheme(scheme);
        }

        /// <summary>
        /// Suffix checks run first, then substring checks in a fixed order. Empty or unmatched
        /// input gives Black. For example, "SchemeDarkGrey" gives Dark, while "ModernUIDark" has no
        /// matching suffix but contains "ModernUIDark", so it gives Black.
        /// </summary>
        internal static AppTheme ParseScheme(string scheme)
        {
            if (string.IsNullOrEmpty(scheme))
                return AppTheme.Black;

            // Trimming keeps trailing spaces from defeating the EndsWith checks.
            string s = scheme.Trim();

            if (s.EndsWith("Black", StringComparison.OrdinalIgnoreCase))
                return AppTheme.Black;

            if (s.EndsWith("DarkGrey", StringComparison.OrdinalIgnoreCase))
                return AppTheme.Dark;

            if (s.EndsWith("MediumGrey", StringComparison.OrdinalIgnoreCase))
                return AppTheme.Medium;

            if (s.EndsWith("LightestGrey", StringComparison.OrdinalIgnoreCase))
                return AppTheme.Lightest;

            // Check the dark ModernUI variant first, since it also contains "ModernUI".
            if (s.IndexOf("ModernUIDark", StringComparison.OrdinalIgnoreCase) >= 0)
                return AppTheme.Black;
            // Reached only when "ModernUIDark" is absent, so a plain ModernUI name maps to the
            // lightest tier.
            if (s.IndexOf("ModernUI", StringComparison.OrdinalIgnoreCase) >= 0)
                return AppTheme.Lightest;
            if (s.IndexOf("DrawGo", StringComparison.OrdinalIgnoreCase) >= 0)
                return AppTheme.Lightest;

            // The order decides mixed names: a name containing both "Light" and "Dark" gives
            // Lightest. A bare "Dark" substring gives Black, not Dark. Only the "DarkGrey" suffix
            // yields Dark.
            if (s.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0)
                return AppTheme.Lightest;

            if (s.IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
                return AppTheme.Medium;

            if (s.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0)
                return AppTheme.Black;

            if (s.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0)
                return AppTheme.Black;

            return AppTheme.Black;
        }

        /// <summary>
        /// First tries the versioned preferences key; for example, major 24 opens the "24.0" path
        /// and reads its Colors value. Otherwise it scans vendor subkeys whose names contain the
        /// product token, then their Workspace, Preference or Appearance subkeys, then one level
        /// below those, returning the first WindowScheme value found. It returns "" if nothing is
        /// found.
        /// </summary>
        private static string ReadRegistryTheme(int major)
        {
            try
            {
                if (major > 0)
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                        @"Software\Corel\CorelDRAW\" + major + @".0\Draw\Application Preferences\WindowScheme"))
                    {
                        if (k != null)
                        {
                            object ov = k.GetValue("Colors");
                            // An empty Colors string counts as absent and falls through to the
                            // scan.
                            if (ov != null && ov.ToString().Length > 0)
                                return ov.ToString();
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(@"Software\Corel"))
                {
                    // Without the vendor root key there is nothing to scan.
                    if (root == null) return "";
                    foreach (string name in root.GetSubKeyNames())
                    {
                        if (name.IndexOf("CorelDRAW", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        using (RegistryKey drawKey = root.OpenSubKey(name))
                        {
                            if (drawKey == null) continue;

                            // Only reading the value is guarded here. If opening or listing a key
                            // throws, the outer catch ends the whole scan with "".
                            try
                            {
                                object direct = drawKey.GetValue("WindowScheme");
                                // Any non-null value is returned, even an empty one, which
                                // ParseScheme then maps to Black. Which key wins depends on the
                                // order GetSubKeyNames returns.
                                if (direct != null)
                                    return direct.ToString();
                            }
                            catch
                            {
                            }

                            foreach (string subName in drawKey.GetSubKeyNames())
                            {
                                if (subName.IndexOf("Workspace", StringComparison.OrdinalIgnoreCase) < 0 &&
                                    subName.IndexOf("Preference", StringComparison.OrdinalIgnoreCase) < 0 &&
                                    subName.IndexOf("Appearance", StringComparison.OrdinalIgnoreCase) < 0)
                                    continue;

                                using (RegistryKey subKey = drawKey.OpenSubKey(subName))
                                {
                                    if (subKey == null) continue;

                                    try
                                    {
                                        object direct = subKey.GetValue("WindowScheme");
                                        if (direct != null)
                                            return direct.ToString();
                                    }
                                    catch
                                    {
                                    }

                                    foreach (string valueName in subKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey valueKey = subKey.OpenSubKey(valueName))
                                        {
                                            if (valueKey == null) continue;
                                            try
                                            {
                                                object v = valueKey.GetValue("WindowScheme");
                                                if (v != null)
                                                    return v.ToString();
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Under a manual override it only syncs this instance's cache. Otherwise it reads the
        /// theme and broadcasts only when the value differs from the shared one.
        /// </summary>
        public void DetectTheme()
        {
            if (_manualOverride)
            {
                _lastDetected = _current;
                return;
            }

            try
            {
                AppTheme t = ReadTheme();
                if (t != _current)
                {
                    // The theme is stored before Broadcast, and this instance's cache only after
                    // it, so OnThemeChangedFromGlobal sees the change here too: this instance's
                    // own ThemeChanged is raised along with the other instances and the
                    // GlobalThemeChanged listeners.
                    _current = t;
                    Broadcast(t, true);
                    _lastDetected = t;
                }
                else
                {
                    _lastDetected = _current;  // no change, update cache only
                }
            }
            catch
            {
                // On failure it falls back to the same default as construction: Lightest for
                // legacy versions, Black otherwise.
                _current = IsLegacyLightDefault ? AppTheme.Lightest : AppTheme.Black;
                _lastDetected = _current;
            }
        }

        // Sets the theme manually (stopping the poll from overriding it) and
        // broadcasts it to every registered ThemeManager instance.
        public void SetTheme(AppTheme theme)
        {
            // The flag and the theme are static, so this one call pins the theme for every
            // instance and stops the poll.
            _manualOverride = true;
            _current = theme;
            // The cache is updated after Broadcast, so the calling panel's ThemeChanged is raised too.
            Broadcast(theme, true);
            _lastDetected = theme;
        }

        /// <summary>
        /// The delegate takes the parameter array by ref. OnAppEvent below has this signature.
        /// </summary>
        private delegate void AppEventDelegate(string eventName, ref object[] parameters);

        /// <summary>
        /// Reacts to exactly two event names by re-running detection and ignores every other name.
        /// </summary>
        private void OnAppEvent(string eventName, ref object[] parameters)
        {
            if (eventName == "OnColorSchemeChanged" ||
                eventName == "WorkspaceChanged")
            {
                DetectTheme();
            }
        }

        /// <summary>
        /// Same mapping as StaticGetBrush but reads Current. The explicit Black case and the
        /// default both return the black color.
        /// </summary>
        private System.Windows.Media.Brush GetBrush(
            System.Windows.Media.Color lightest,
            System.Windows.Media.Color medium,
            System.Windows.Media.Color dark,
            System.Windows.Media.Color black)
        {
            switch (Current)
            {
                case AppTheme.Lightest:
                    return new SolidColorBrush(lightest);
                case AppTheme.Medium:
                    return new SolidColorBrush(medium);
                case AppTheme.Dark:
                    return new SolidColorBrush(dark);
                case AppTheme.Black:
                    return new SolidColorBrush(black);
                default:
                    return new SolidColorBrush(black);
            }
        }
    }

    /// <summary>
    /// Forces WPF visuals to refresh when brush resources swap, since some
    /// panels don't invalidate until the next layout pass.
    ///   1. A global click handler runs after every ToggleButton click and
    ///      invalidates the toggle itself plus its hosting UserControl or
    ///      Window.
    ///   2. Callers can explicitly call Force on a control when they know a
    ///      resource changed.
    /// </summary>
    public static class UiRefresh
    {
        /// <summary>
        /// The flag is set before registering, so a repeated call returns early. A failed
        /// registration clears it so a later Install can retry.
        /// </summary>
        private static bool _installed;

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            try
            {
                // The final true makes the handler run even for clicks that a toggle's own
                // handlers already marked handled.
                EventManager.RegisterClassHandler(
                    typeof(ToggleButton),
                    ButtonBase.ClickEvent,
                    new RoutedEventHandler(OnToggleClick),
                    true);
            }
            catch
            {
                _installed = false;
            }
        }

        /// <summary>
        /// Repaints the clicked element, then its nearest UserControl or Window. The reference
        /// check avoids queuing the same element twice. Any exception is swallowed so the click
        /// itself completes.
        /// </summary>
        private static void OnToggleClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var fe = sender as FrameworkElement;
                if (fe == null) return;

                Force(fe);

                // Panel root = the UserControl or Window that hosts the toggle.
                var root = FindPanelRoot(fe);
                if (root != null && !ReferenceEquals(root, fe))
                    Force(root);
            }
            catch
            {
                // never break the click
            }
        }

        /// <summary>
        /// Work is queued on the target's own dispatcher at Render priority rather than run inline,
        /// so it runs after the current handler returns and higher-priority queued work has run.
        /// The caller need not be on the UI thread.
        /// </summary>
        public static void Force(FrameworkElement target)
        {
            if (target == null) return;
            try
            {
                var dispatcher = target.Dispatcher;
                if (dispatcher == null) return;
                dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        try
                        {
                            target.InvalidateVisual();
                            target.UpdateLayout();
                        }
                        catch
                        {
                            // never break theming
                        }
                    }),
                    DispatcherPriority.Render);
            }
            catch
            {
                // never break theming
            }
        }

        /// <summary>
        /// Walks visual parents from the element itself upward and returns the nearest UserControl
        /// or Window. It returns null when there is none, or when GetParent throws for an element
        /// that is not a visual.
        /// </summary>
        private static FrameworkElement FindPanelRoot(DependencyObject source)
        {
            try
            {
                DependencyObject current = source;
                while (current != null)
                {
                    if (current is UserControl) return (FrameworkElement)current;
                    if (current is Window) return (FrameworkElement)current;
                    current = VisualTreeHelper.GetParent(current);
                }
            }
            catch
            {
                // never break
            }
            return null;
        }
    }
}
