/*
 * Opens tool dockers in the host application through the VGCore CUI framework interop and brings
 * an already open docker to the front instead of opening it a second time. Opening tries an
 * external DockerOpener delegate, a search of the frame windows' dock trees for a matching view to
 * activate, and plain ShowDocker calls. The search descends from frame windows into dock hosts,
 * view hosts and view windows, and compares IDs with brace- and case-insensitive matching. A
 * docker GUID is also mapped to a view GUID parsed once from AppUI.xslt next to the assembly. The
 * file also holds spinner and toast helpers, custom function loading and reloading, the
 * feature-key-to-docker-GUID table, and static fields shared by every ControlUI instance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using SkiaSharp;
using Image = System.Windows.Controls.Image;
using Color = System.Windows.Media.Color;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Start
{
    public partial class ControlUI
    {
        /// <summary>
        /// Null or empty messages are dropped, so callers can pass an optional result message
        /// without checking it first.
        /// </summary>
        private void ShowToastOrNull(string msg)
        {
            if (!string.IsNullOrEmpty(msg)) ShowToast(msg);
        }

        private void ShowSpinner()
        {
            try
            {
                SpinnerHost.Visibility = System.Windows.Visibility.Visible;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // Invoking an empty action at Background priority makes the dispatcher first
                // process pending work of higher priority, such as layout and rendering, so the
                // spinner and wait cursor are drawn before the caller starts blocking work on the
                // UI thread.
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => { }));
            }
            catch { }
        }

        private void HideSpinner()
        {
            try
            {
                SpinnerHost.Visibility = System.Windows.Visibility.Collapsed;
                // Setting the override to null gives control of the cursor back to the elements
                // under the mouse.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
            catch { }
        }

        private void OpenDocker(string guid)
        {
            CuiLog("OpenDocker: " + guid);
            // An already visible docker is brought forward first, so the DockerOpener delegate and
            // ShowDocker run only for dockers that are not open.
            if (TryRevealDocker(guid))
            {
                return;
            }
            try
            {
                // The delegate returns true when it handled the open itself; a false return or an
                // exception falls through to the framework's ShowDocker.
                if (DockerOpener != null && DockerOpener(guid))
                {
                    CuiLog("OpenDocker 宿主模式打开: " + guid);
                    return;
                }
            }
            catch (Exception ex)
            {
                CuiLog("OpenDocker 宿主模式异常: " + ex.Message.Split(new[] { '\n' })[0]);
            }
            try
            {
                Corel.Interop.VGCore.ICUIFrameWork cuiFw = (Corel.Interop.VGCore.ICUIFrameWork)((dynamic)_app).FrameWork;
                cuiFw.ShowDocker(guid);
                CuiLog("OpenDocker ShowDocker: " + guid);
            }
            catch (Exception ex) {
                // Only this final fallback reports a failure to the user; earlier failures are
                // just logged.
                System.Windows.MessageBox.Show(
                    "打开泊坞窗失败：" + ex.Message + "\nGUID=" + guid,
                    "Start");
                CuiLog("OpenDocker 异常: " + ex.Message.Split(new[] { '\n' })[0]);
            }
        }

        /// <summary>
        /// Unlike OpenDocker, this tries the DockerOpener delegate before revealing an open docker,
        /// and it returns a success flag instead of showing a message box. The result is false only
        /// when the framework cannot be reached or the docker is still not visible after one
        /// hide-and-show retry.
        /// </summary>
        private bool TryOpenDocker(string guid)
        {
            try
            {
                if (DockerOpener != null && DockerOpener(guid))
                {
                    return true;
                }
            }
            catch { }

            if (TryRevealDocker(guid))
            {
                CuiLog("TryOpenDocker 复用已开: " + guid);
                return true;
            }

            try
            {
                Corel.Interop.VGCore.ICUIFrameWork cuiFw = (Corel.Interop.VGCore.ICUIFrameWork)((dynamic)_app).FrameWork;
                bool visible = false;
                // Each interop call has its own try, so a failing ShowDocker still lets the
                // visibility check run.
                try { cuiFw.ShowDocker(guid); } catch { }
                try { visible = cuiFw.IsDockerVisible(guid); } catch { }
                CuiLog("TryOpenDocker ShowDocker: " + guid + " 可见=" + visible);
                if (visible) return true;

                try
                {
                    // When ShowDocker left the docker invisible, hiding it first and then showing
                    // it forces a fresh open.
                    cuiFw.HideDocker(guid);
                    cuiFw.ShowDocker(guid);
                }
                catch { }

                try { visible = cuiFw.IsDockerVisible(guid); } catch { }
                CuiLog("TryOpenDocker 重开复核: " + guid + " 可见=" + visible);
                return visible;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when the docker is not visible or its visibility cannot be read, and the
        /// caller then opens it. For a visible docker it tries to activate its view in place, and
        /// falls back to hiding and reshowing it to bring it forward.
        /// </summary>
        private bool TryRevealDocker(string guid)
        {
            bool visible;
            try
            {
                Corel.Interop.VGCore.ICUIFrameWork cuiFw = (Corel.Interop.VGCore.ICUIFrameWork)((dynamic)_app).FrameWork;
                visible = cuiFw.IsDockerVisible(guid);
            }
            catch
            {
                return false;
            }

            if (!visible) return false;

            if (TryActivateDockerView(guid))
            {
                CuiLog("OpenDocker 已切换到已打开视图: " + guid);
                return true;
            }

            try
            {
                Corel.Interop.VGCore.ICUIFrameWork cuiFw = (Corel.Interop.VGCore.ICUIFrameWork)((dynamic)_app).FrameWork;
                cuiFw.HideDocker(guid);
                cuiFw.ShowDocker(guid);
                CuiLog("OpenDocker 隐藏后重开切换: " + guid);
                return true;
            }
            catch (Exception ex)
            {
                CuiLog("OpenDocker 隐藏重开失败: " + ex.Message.Split(new[] { '\n' })[0]);
                return false;
            }
        }

        /// <summary>
        /// Searches every frame window and then the main frame window for a view belonging to the
        /// docker. The first successful activation stops the search.
        /// </summary>
        private bool TryActivateDockerView(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return false;

            try
            {
                Corel.Interop.VGCore.ICUIFrameWork cuiFw = (Corel.Interop.VGCore.ICUIFrameWork)((dynamic)_app).FrameWork;
                Corel.Interop.VGCore.ICUIFrameWindows wins = cuiFw.FrameWindows;
                if (wins != null)
                {
                    int n = wins.Count;
                    // The interop collections are 1-based, so the loop runs from 1 to Count
                    // inclusive.
                    for (int i = 1; i <= n; i++)
                    {
                        Corel.Interop.VGCore.ICUIFrameWindow win = wins[i];
                        if (win == null) continue;
                        if (ActivateDockerViewInWindow(win, guid)) return true;
                    }
                }

                // The main frame window is also checked separately, so a search that found nothing
                // in FrameWindows still reaches it.
                Corel.Interop.VGCore.ICUIFrameWindow main = cuiFw.MainFrameWindow;
                if (main != null && ActivateDockerViewInWindow(main, guid)) return true;
            }
            catch (Exception ex)
            {
                CuiLog("TryActivateDockerView 异常: " + ex.Message.Split(new[] { '\n' })[0]);
            }

            return false;
        }

        /// <summary>
        /// Tries three routes in order: the root dock host tree, the window's view hosts, and its
        /// top-level dock hosts. Each route has its own try, so an exception in one route does not
        /// skip the others. The window is activated only after a view is found.
        /// </summary>
        private bool ActivateDockerViewInWindow(Corel.Interop.VGCore.ICUIFrameWindow win, string guid)
        {
            try
            {
                Corel.Interop.VGCore.ICUIDockHost root = win.RootDockHost;
                if (root != null && ActivateDockerInDockHost(root, guid, 0))
                {
                    try { win.Activate(); } catch { }
                    return true;
                }
            }
            catch { }

            try
            {
                Corel.Interop.VGCore.ICUIViewHosts viewHosts = win.ViewHosts;
                if (viewHosts != null)
                {
                    int n = viewHosts.Count;
                    for (int i = 1; i <= n; i++)
                    {
                        if (ActivateDockerInViewHost(viewHosts[i], guid))
                        {
                            try { win.Activate(); } catch { }
                            return true;
                        }
                    }
                }
            }
            catch { }

            try
            {
                Corel.Interop.VGCore.ICUIDockHosts hosts = win.DockHosts;
                if (hosts != null)
                {
                    int n = hosts.Count;
                    for (int i = 1; i <= n; i++)
                    {
                        if (ActivateDockerInDockHost(hosts[i], guid, 0))
                        {
                            try { win.Activate(); } catch { }
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Walks a dock host tree depth first. Depth starts at 0 and hosts deeper than 8 are
        /// skipped, which bounds the recursion to nine levels.
        /// </summary>
        private bool ActivateDockerInDockHost(Corel.Interop.VGCore.ICUIDockHost host, string guid, int depth)
        {
            if (host == null || depth > 8) return false;

            try
            {
                Corel.Interop.VGCore.ICUIDockItems items = host.Children;
                if (items == null) return false;

                int n = items.Count;
                for (int i = 1; i <= n; i++)
                {
                    Corel.Interop.VGCore.ICUIDockItem item = items[i];
                    if (item == null) continue;

                    // When the item type cannot be read, the item is treated as a view host.
                    Corel.Interop.VGCore.cuiDockItemType type = Corel.Interop.VGCore.cuiDockItemType.cuiDockItemViewHost;
                    try { type = item.Type; } catch { }

                    if (type == Corel.Interop.VGCore.cuiDockItemType.cuiDockItemDockHost)
                    {
                        Corel.Interop.VGCore.ICUIDockHost child = item.DockHost;
                        if (child != null && ActivateDockerInDockHost(child, guid, depth + 1)) return true;
                    }
                    else
                    {
                        Corel.Interop.VGCore.ICUIViewHost viewHost = item.ViewHost;
                        if (viewHost == null) continue;
                        if (ActivateDockerInViewHost(viewHost, guid)) return true;

                        // When no view inside the host matched, an item whose own ID is the docker
                        // GUID activates the first view in its host.
                        if (MatchesDockerId(item.ID, guid) && ActivateFirstDockerView(viewHost)) return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A view host whose ID matches the docker GUID activates its first view. Otherwise each
        /// view window is matched against the docker GUID and against the view GUID mapped from
        /// AppUI.xslt.
        /// </summary>
        private bool ActivateDockerInViewHost(Corel.Interop.VGCore.ICUIViewHost viewHost, string guid)
        {
            if (viewHost == null) return false;

            string hostCaption = null;
            try { hostCaption = viewHost.ID; } catch { }
            if (MatchesDockerId(hostCaption, guid) && ActivateFirstDockerView(viewHost)) return true;

            string viewGuid = GetDockerViewGuid(guid);

            try
            {
                Corel.Interop.VGCore.ICUIViewWindows views = viewHost.Views;
                if (views == null) return false;

                int n = views.Count;
                for (int i = 1; i <= n; i++)
                {
                    Corel.Interop.VGCore.ICUIViewWindow view = views[i];
                    if (view == null) continue;

                    string viewId = null;
                    try { viewId = view.ID; } catch { }
                    // When no view GUID is mapped, viewGuid is null and MatchesDockerId returns
                    // false for it, so only the docker GUID can match.
                    if (!MatchesDockerId(viewId, guid) && !MatchesDockerId(viewId, viewGuid)) continue;

                    try
                    {
                        view.Activate();
                        return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns false for a host with no views, a null first view, or a failed activation. The
        /// first view is index 1 of the 1-based collection.
        /// </summary>
        private static bool ActivateFirstDockerView(Corel.Interop.VGCore.ICUIViewHost viewHost)
        {
            try
            {
                Corel.Interop.VGCore.ICUIViewWindows views = viewHost.Views;
                if (views == null || views.Count < 1) return false;
                Corel.Interop.VGCore.ICUIViewWindow view = views[1];
                if (view == null) return false;
                view.Activate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Outer whitespace is trimmed before the braces, so "{ABC-1} " and "abc-1" compare equal,
        /// but "{ abc-1 }" keeps its inner spaces and does not match "abc-1". Null or empty on
        /// either side never matches.
        /// </summary>
        private static bool MatchesDockerId(string actual, string expected)
        {
            if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(expected)) return false;
            return string.Equals(
                actual.Trim().Trim(new[] { '{', '}' }),
                expected.Trim().Trim(new[] { '{', '}' }),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks up the normalized docker GUID in the lazily loaded table and returns the view GUID
        /// without braces, or null when none is mapped.
        /// </summary>
        private static string GetDockerViewGuid(string dockerGuid)
        {
            if (string.IsNullOrEmpty(dockerGuid)) return null;
            EnsureDockerViewGuids();
            string viewGuid;
            return _dockerViewGuids.TryGetValue(dockerGuid.Trim().Trim(new[] { '{', '}' }), out viewGuid) ? viewGuid : null;
        }

        private static void EnsureDockerViewGuids()
        {
            // The loaded flag is set before parsing, so parsing runs at most once per process. A
            // missing file or a parse error leaves the table empty for the rest of the run.
            if (_dockerViewGuidsLoaded) return;
            _dockerViewGuidsLoaded = true;
            _dockerViewGuids = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                string root = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string xslt = System.IO.Path.Combine(root, "AppUI.xslt");
                if (!File.Exists(xslt)) return;

                string text = File.ReadAllText(xslt);
                // Only dockerData elements whose first attribute is guid are matched. Singleline
                // lets the lazy body group span lines, and the body stops at the first closing
                // tag.
                var items = System.Text.RegularExpressions.Regex.Matches(
                    text,
                    "<dockerData\\s+guid=\"([^\"]+)\"[^>]*>(.*?)</dockerData>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

                foreach (System.Text.RegularExpressions.Match item in items)
                {
                    string dockerGuid = item.Groups[1].Value.Trim().Trim('{', '}');
                    // Only the first item element in the body that carries a guidRef attribute is
                    // used as the docker's view GUID.
                    var viewMatch = System.Text.RegularExpressions.Regex.Match(
                        item.Groups[2].Value,
                        "<item[^>]*guidRef=\"([^\"]+)\"",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (string.IsNullOrEmpty(dockerGuid) || !viewMatch.Success) continue;
                    // When a docker GUID appears more than once, the last entry wins.
                    _dockerViewGuids[dockerGuid] = viewMatch.Groups[1].Value.Trim().Trim('{', '}');
                }
            }
            catch { }
        }

        private static bool HasQuickFilletDockerRegistration()
        {
            try
            {
                string root = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string xslt = System.IO.Path.Combine(root, "AppUI.xslt");
                if (!File.Exists(xslt)) return false;
                string text = File.ReadAllText(xslt);
                // This is a plain text search for the same GUID as the "quick_fillet" entry in
                // DockerGuids. It succeeds wherever the GUID appears in the file, not only inside
                // a dockerData element.
                return text.IndexOf("95626dce-c859-4321-a594-a2b4184b4cfc", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private void LoadCustomFunctions()
        {
            try
            {
                System.Reflection.Assembly ca = System.Reflection.Assembly.GetExecutingAssembly();
                string pluginRoot = System.IO.Path.GetDirectoryName(ca.Location);
                try
                {
                    // The docker registry is synchronized before functions are loaded, and a
                    // failure there is ignored so loading still proceeds.
                    CustomDockerRegistry.Synchronize(pluginRoot);
                }
                catch { }
                List<ICustomFunction> loaded = CustomFunctionLoader.Load(pluginRoot);
                foreach (ICustomFunction fn in loaded)
                    FunctionCatalog.RegisterCustom(fn);
                // Categories are rebuilt only when at least one function was loaded.
                if (loaded.Count > 0)
                    BuildCategories();
            }
            catch { }
        }

        /// <summary>
        /// Returns the change in the custom function count, for example 7 after against 5 before
        /// gives 2. In host mode it does nothing and returns 0.
        /// </summary>
        public int ReloadCustomFunctionsNow()
        {
            if (IsHostMode) return 0;
            int before = FunctionCatalog.CustomFunctions.Count;
            try
            {
                LoadCustomFunctions();
                // Categories are rebuilt and NamesChanged is raised even when nothing new was
                // loaded, so listeners refresh on every manual reload.
                BuildCategories();
                if (FunctionCatalog.NamesChanged != null) FunctionCatalog.NamesChanged();
            }
            catch { }
            return FunctionCatalog.CustomFunctions.Count - before;
        }

        /// <summary>
        /// Maps feature keys to the docker GUIDs that the open methods above are given.
        /// </summary>
        private static readonly Dictionary<string, string> DockerGuids = new Dictionary<string, string>
        {
            { "select_same", "fd794426-292d-4c06-a8bc-5394c9c6bf0d" },
            { "uniform_size", "d36b2c4e-16be-45e5-b49f-8403435052cf" },
            { "dimension", "c4d5e6f7-1111-4a22-b333-888899990000" },
            { "uniform_font", "5fc8f392-b39f-40ed-bec0-64ed2222929a" },
            { "perimeter", "95a7fe45-968d-4aa7-950e-735b90855956" },
            { "align_distribute", "f5a1b2c3-4d5e-6f70-8a9b-0c1d2e3f4a6b" },
            { "batch_export", "a8b2c3d4-5e6f-7a8b-9c0d-1e2f3a4b5c6d" },
            { "close_path", "e3f4a5b6-7c8d-9e0f-1a2b-3c4d5e6f7081" },
            { "convert_to_x4", "c9d8e7f6-5a4b-3c2d-1e0f-9a8b7c6d5e4f" },
            { "advanced_props", "b2c3d4e5-6f7a-8b9c-0d1e-2f3a4b5c6d7e" },
            { "quote", "d4e5f6a7-8b9c-0d1e-2f3a-4b5c6d7e8f9a" },
            { "text_processor", "e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b" },
            { "advanced_rotate", "f8367221-c42d-4893-9ff9-ca95fad0ad48" },
            { "object_frame", "d8e9f0a1-2b3c-4d5e-6f7a-8b9c0d1e2f3a" },
            { "mark_point", "e5f0a1b2-3c4d-5e6f-7a8b-9c0d1e2f3a4b" },
            { "quick_fill", "b7c8d9e0-f1a2-4b3c-8d4e-5f6a7b8c9d0e" },
            { "quick_fillet", "95626dce-c859-4321-a594-a2b4184b4cfc" },
            { "browser", "c8f9e0d1-2a3b-4c5d-6e7f-8a9b0c1d2e3f" },
            { "tube_pierce", "f2e3d4c5-b6a7-4809-9a1b-2c3d4e5f6071" },
            { "spray_color", "ae573894-e38c-4c24-8787-78c519861edb" },
        };

        private static readonly string[] _slogans =
        {
            "每一次优化，都为更从容的创作",
            "独立思考 · 步履不停",
        };

        /// <summary>
        /// One shared Random is used for all slogan picks; creating new instances in quick
        /// succession can repeat the same sequence.
        /// </summary>
        private static readonly System.Random _sloganRnd = new System.Random();

        /// <summary>
        /// These fields are static, so every ControlUI instance in the process shares their values.
        /// </summary>
        private static DateTime _lastReloadUtc = DateTime.MinValue;
        private static int _fitDoneTarget = -999;
        private static int _lastTarget = -1;
        private static DateTime _lastSizeChangeUtc = DateTime.MinValue;
        private static IntPtr _cdrMainHwnd = IntPtr.Zero;

        private void OnFunctionSyncDotTimer(object s, EventArgs e)
        {
            // The timer is stopped before the refresh, so this handler acts as a one-shot delayed
            // refresh.
            _funcSyncOnceTimer.Stop();
            RefreshFunctionSyncDot();
        }

        private void OnFunctionSyncDotTick(object s, EventArgs e)
        {
            // Unlike the one-shot handler, this one leaves its timer running and refreshes the dot
            // on every tick.
            RefreshFunctionSyncDot();
        }
    }
}
