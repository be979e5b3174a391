/*
 * Hosts a feature's WPF panel inside a docker that follows the host application's theme, and
 * rewrites the plugin's AppUI.xslt so that each registered feature gets a docker entry.
 * FeatureDockerBase builds its theme before it creates the panel through FeatureRegistry. On
 * Unloaded it disposes the theme manager and may start a delayed resource cleanup. On Loaded it
 * cancels that cleanup and rebuilds the theme. FeatureDockerRegistry reads the feature list from
 * FeatureRegistry. It first records which docker GUIDs the file already contains, then regenerates
 * two marker-delimited regions, and writes the file only when the text changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Application = Corel.Interop.VGCore.Application;

namespace Start
{
    /// <summary>功能 Docker 公共宿主：包装已有 WPF 面板，复用主题跟随逻辑。</summary>
    public abstract class FeatureDockerBase : UserControl
    {
        /// <summary>
        /// Untyped host application object; it is cast to the interop Application only when a
        /// ThemeManager is built.
        /// </summary>
        private readonly object _app;
        private readonly string _tag;
        private FrameworkElement _panel;
        private DispatcherTimer _cleanupTimer;
        private ThemeManager _theme;
        private bool _themeDisposed;

        /// <summary>
        /// The theme is applied before the panel is created, so the theme resources already exist
        /// when the panel becomes Content. If the registry returns no panel, a wrapped error text
        /// naming the tag is shown instead.
        /// </summary>
        protected FeatureDockerBase(object app, string tag)
        {
            _app = app;
            _tag = tag;
            Dpi.ApplyCrisp(this);
            EnsureTheme();
            ApplyTheme();

            _panel = FeatureRegistry.CreatePanel(tag, app);
            if (_panel != null)
                Content = _panel;
            else
                Content = new TextBlock { Text = "功能面板加载失败：" + tag, Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };

            // Unloaded disposes the theme manager, so Loaded must build it again. Loaded also
            // cancels a cleanup that is still pending, so a docker that is shown again within the
            // delay keeps its resources.
            Loaded += (s, e) => { StopCleanupTimer(); EnsureTheme(); ApplyTheme(); };
            Unloaded += (s, e) => { DisposeTheme(); ScheduleCleanup(); };
        }

        /// <summary>
        /// Only panels that implement IStartResourceCleanup get a cleanup, and at most one timer is
        /// pending at a time. A null result from DelayCleanup leaves no timer to hook.
        /// </summary>
        private void ScheduleCleanup()
        {
            var cleanup = _panel as IStartResourceCleanup;
            if (cleanup == null || _cleanupTimer != null) return;
            const int cleanupDelayMs = 3000;
            _cleanupTimer = UiRuntime.DelayCleanup(this, cleanup, cleanupDelayMs);
            if (_cleanupTimer == null) return;
            // The field is cleared on tick so that a later unload can schedule again. Trim
            // failures are swallowed.
            _cleanupTimer.Tick += (s, e) =>
            {
                _cleanupTimer = null;
                try { UiRuntime.TrimNow("关闭 " + _tag); } catch { }
            };
        }

        /// <summary>
        /// The field is cleared before Stop, so a failing Stop still leaves the docker free to
        /// schedule a new cleanup.
        /// </summary>
        private void StopCleanupTimer()
        {
            var timer = _cleanupTimer;
            _cleanupTimer = null;
            try { if (timer != null) timer.Stop(); } catch { }
        }

        /// <summary>
        /// Resetting _themeDisposed lets the next DisposeTheme run again. If construction throws,
        /// _theme stays null and ApplyTheme uses its fixed dark brushes.
        /// </summary>
        private void EnsureTheme()
        {
            if (_theme != null) return;
            _themeDisposed = false;
            try
            {
                _theme = new ThemeManager((Application)_app);
                var manager = _theme;
                // The handler captures its own manager and acts only while that manager is still
                // current. Events from a manager that was disposed and replaced therefore do not
                // restyle the docker.
                _theme.ThemeChanged += () =>
                {
                    if (ReferenceEquals(_theme, manager)) ApplyTheme();
                };
            }
            catch { }
        }

        /// <summary>
        /// The flag stops a second dispose. Nulling the field first makes the disposed manager's
        /// ThemeChanged handler a no-op.
        /// </summary>
        private void DisposeTheme()
        {
            if (_themeDisposed) return;
            _themeDisposed = true;
            var theme = _theme;
            _theme = null;
            try { theme?.Dispose(); } catch { }
        }

        private void ApplyTheme()
        {
            EnsureTheme();
            // These fallback brushes (dark gray background, light gray text, mid-gray border) are
            // used when no theme manager exists or reading it throws. If a read throws partway,
            // the brushes already taken from the theme are kept.
            System.Windows.Media.Brush bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(35, 35, 35));
            System.Windows.Media.Brush fg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(214, 214, 214));
            System.Windows.Media.Brush border = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85));
            try
            {
                if (_theme != null)
                {
                    _theme.DetectTheme();
                    bg = _theme.ToolBgBrush;
                    fg = _theme.TextBrush;
                    border = _theme.MenuBorderBrush;
                }
            }
            catch { }
            Background = bg;
            Foreground = fg;
            Resources["ThemeBg"] = bg;
            Resources["ThemeText"] = fg;
            // Hover and checked states reuse the background brush, so they do not stand out from
            // it.
            Resources["ThemeHover"] = bg;
            Resources["ThemeChecked"] = bg;
            Resources["ThemeBorder"] = border;
        }
    }

    /// <summary>运行时注册 forced-combobar dockerData + guidRef，让功能自动获得加载 Docker 按钮。</summary>
    public static class FeatureDockerRegistry
    {
        /// <summary>
        /// The markers bound the generated regions; only the text between a begin and end pair is
        /// replaced. The CUSTOM end markers serve as insertion anchors when a region is missing.
        /// </summary>
        private const string ItemBegin = "<!--FEATURE_ITEMS_BEGIN-->";
        private const string ItemEnd = "<!--FEATURE_ITEMS_END-->";
        private const string DockerBegin = "<!--FEATURE_DOCKERS_BEGIN-->";
        private const string DockerEnd = "<!--FEATURE_DOCKERS_END-->";
        private const string CustomItemEnd = "<!--CUSTOM_ITEMS_END-->";
        private const string CustomDockerEnd = "<!--CUSTOM_DOCKERS_END-->";

        /// <summary>
        /// All errors are swallowed, and a missing directory, missing file or empty feature list
        /// leaves the file untouched.
        /// </summary>
        public static void Synchronize(string pluginDir)
        {
            try
            {
                if (string.IsNullOrEmpty(pluginDir)) return;
                string path = Path.Combine(pluginDir, "AppUI.xslt");
                if (!File.Exists(path)) return;

                var defs = new System.Collections.Generic.List<FeatureDefinition>(FeatureRegistry.Definitions);
                if (defs.Count == 0) return;

                string text = File.ReadAllText(path, Encoding.UTF8);
                // The check runs on the text read from disk before any rewrite, so it records only
                // dockers that were already in the file at startup. Manual tags are checked too.
                foreach (var def in defs)
                {
                    try
                    {
                        if (text.IndexOf(CustomDockerIds.DockerGuidStr(def.Tag), StringComparison.OrdinalIgnoreCase) >= 0)
                            FeatureRegistry.MarkDockerRegisteredAtStartup(CustomDockerIds.DockerGuidStr(def.Tag));
                    }
                    catch { }
                }

                if (defs.Count == 0 && text.IndexOf(ItemBegin, StringComparison.Ordinal) < 0 && text.IndexOf(DockerBegin, StringComparison.Ordinal) < 0)
                    return;

                // Regions are ensured before they are replaced. Without this, a file without
                // markers would fall through ReplaceRegion unchanged.
                string original = text;
                text = EnsureRegion(text, ItemBegin, ItemEnd, CustomItemEnd);
                text = EnsureRegion(text, DockerBegin, DockerEnd, CustomDockerEnd);
                text = ReplaceRegion(text, ItemBegin, ItemEnd, BuildItemsFragment(defs));
                text = ReplaceRegion(text, DockerBegin, DockerEnd, BuildDockersFragment(defs));
                // The file is written without a BOM, and only when content differs, so repeated
                // startups leave an up-to-date file alone.
                if (text != original)
                    File.WriteAllText(path, text, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// These tags are left out of both generated fragments; their entries are not produced
        /// here.
        /// </summary>
        private static readonly HashSet<string> ManualDockerTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "qops_bitmap", "qops_color", "qops_group", "qops_object"
        };

        private static string BuildItemsFragment(System.Collections.Generic.List<FeatureDefinition> defs)
        {
            var sb = new StringBuilder();
            foreach (var def in defs)
            {
                if (ManualDockerTags.Contains(def.Tag)) continue;
                string itemGuid = CustomDockerIds.ItemGuidStr(def.Tag);
                // The hosted type is a path relative to the host plus the docker class's full
                // name. For "nestfab" and "cnshigh" the panel class is hosted directly when it is
                // set.
                string hosted = "Addons\\Start\\Start.dll," + def.DockerType.FullName;
                if (string.Equals(def.Tag, "nestfab", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(def.Tag, "cnshigh", StringComparison.OrdinalIgnoreCase))
                {
                    if (def.PanelType != null) hosted = "Addons\\Start\\Start.dll," + def.PanelType.FullName;
                }
                // Each entry starts on a new line, and the trailing six spaces keep the closing
                // marker indented. An empty list yields an empty string, so the region shrinks to
                // adjacent begin and end markers.
                sb.AppendLine();
                sb.AppendLine("      <itemData guid=\"" + itemGuid + "\"")
                  .AppendLine("                type=\"wpfhost\"")
                  .AppendLine("                hostedType=\"" + XmlEscape(hosted) + "\"")
                  .AppendLine("                enable=\"true\"/>");
                sb.Append("      ");
            }
            return sb.ToString();
        }

        private static string BuildDockersFragment(System.Collections.Generic.List<FeatureDefinition> defs)
        {
            var sb = new StringBuilder();
            foreach (var def in defs)
            {
                if (ManualDockerTags.Contains(def.Tag)) continue;
                string dockGuid = CustomDockerIds.DockerGuidStr(def.Tag);
                string itemGuid = CustomDockerIds.ItemGuidStr(def.Tag);
                sb.AppendLine();
                sb.AppendLine("      <dockerData guid=\"" + dockGuid + "\"")
                  .AppendLine("                  userCaption=\"" + XmlEscape(def.Name) + "\" noPadding=\"true\" wantReturn=\"true\" focusStyle=\"noThrow\">")
                  .AppendLine("        <container><item dock=\"fill\" margin=\"0,0,0,0\" guidRef=\"" + itemGuid + "\"/></container>")
                  .AppendLine("      </dockerData>");
                sb.Append("      ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// If the begin marker exists, the text is returned as is. Otherwise an empty pair is
        /// appended right after the anchor, for example "&lt;!--CUSTOM_ITEMS_END--&gt;" followed by
        /// a newline, six spaces, begin and end. With no anchor nothing changes, and the later
        /// replace finds no region.
        /// </summary>
        private static string EnsureRegion(string text, string begin, string end, string anchorEnd)
        {
            if (text.IndexOf(begin, StringComparison.Ordinal) >= 0) return text;
            int p = text.IndexOf(anchorEnd, StringComparison.Ordinal);
            if (p < 0) return text;
            int insertAt = p + anchorEnd.Length;
            string block = Environment.NewLine + "      " + begin + end;
            return text.Substring(0, insertAt) + block + text.Substring(insertAt);
        }

        /// <summary>
        /// Only the first begin and first end count. The markers stay and only the text between
        /// them is swapped. If either is missing, or the end comes before the begin, the text is
        /// returned unchanged.
        /// </summary>
        private static string ReplaceRegion(string text, string begin, string end, string inner)
        {
            int b = text.IndexOf(begin, StringComparison.Ordinal);
            int e = text.IndexOf(end, StringComparison.Ordinal);
            if (b < 0 || e < 0 || e < b) return text;
            int innerStart = b + begin.Length;
            return text.Substring(0, innerStart) + inner + text.Substring(e);
        }

        private static string XmlEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // "&" is replaced first so the entities added by the later replacements are not
            // escaped again. Single quotes are kept, which is enough inside the double-quoted
            // attributes used here.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
