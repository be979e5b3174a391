/*
 * Adds the control panel's update, search, favourites-group and category-menu behaviour to the
 * ControlUI partial class. Opening the logo popup refreshes the account line and starts an update
 * check. The result sets `_hasUpdate` and the update button and status text. A manual update runs
 * through a modal download window, and the chosen path starts a separate StartUpdater process with
 * command-line arguments. The RestartNow choice then kills the host process so the files can be
 * replaced. Favourite groups live in `_groups`, are saved through FavoritesStore after each
 * change, and have at most one open window per group id. BuildCategories rebuilds every category
 * button and popup from the catalog plus three saved settings tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Start.Cloud;

namespace Start
{
    public partial class ControlUI : UserControl
    {
        private void Qrcode_Click(object sender, MouseButtonEventArgs e)
        {
            // 二维码一键切换: 首次点击出抖音, 再次点击切回微信
            if (_qrWechat == null && _qrDouyin == null) return; // 拉取失败不拦截
            // When at least one QR image loaded, each click flips between the two images, and
            // ApplyQrcodeState draws the matching one; marking the event handled keeps the click
            // from reaching parent elements.
            _qrShowingDouyin = !_qrShowingDouyin;
            ApplyQrcodeState();
            e.Handled = true;
        }
        private void BtnLogo_Click(object sender, RoutedEventArgs e)
        {
            // 控制面板打开即刷新账户行(登录后/联网后实时更新)
            if (BtnLogo.IsChecked == true)
            {
                // Refresh work runs only when the toggle goes to checked, so closing the popup
                // does no network or UI refresh.
                if (SloganText != null)
                    SloganText.Text = _slogans[_sloganRnd.Next(_slogans.Length)];
                UpdateAccountLine();
                CheckUpdateOnOpen();
            }

            // The popup's open state follows the toggle, and LogoPopup_Closed resets the toggle
            // when the popup closes itself, keeping the two in step.
            LogoPopup.IsOpen = BtnLogo.IsChecked == true;
        }

        private void LogoPopup_Closed(object sender, EventArgs e)
        {
            BtnLogo.IsChecked = false;
        }

        private void CheckUpdateInBackground()
        {
            // Skips the check while a manual update is in progress or an updater has already been
            // launched, so it cannot overwrite their state.
            if (_updateBusy || _updaterStarted) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                // UpdateService.Check runs on a pool thread with an 8000 ms limit, and any
                // exception becomes a null result.
                try { return UpdateService.Check(8000); }
                catch { return null; }
            }).ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    // The continuation is marshalled to the UI thread; a null result leaves
                    // `_hasUpdate` unchanged, so a failed check never clears a red dot that an
                    // earlier check set.
                    var info = t.Result;
                    if (info != null) { _hasUpdate = info.HasUpdate; UpdateNewsDots(); }
                }
                catch { }
            })));
        }

        // 控制面板打开时检查更新（轻量，后台）：有新版则显示入口
        private async void CheckUpdateOnOpen()
        {
            // Once an updater has started, the panel only shows the disabled waiting state and
            // never checks again in this session.
            if (_updaterStarted) { ShowUpdateButton("等待重启", false); SetUpdateStatus("更新器已启动，请退出 CDR"); return; }
            if (_updateChecking || _updateBusy) return;
            // `_updateChecking` stops a second check while one is awaiting; the finally block
            // clears it even when Check throws.
            _updateChecking = true;
            try
            {
                SetUpdateStatus("正在检查更新…");
                HideUpdateButton();
                // The network call runs off the UI thread, and the await resumes on the UI thread,
                // so ApplyUpdateInfo can touch controls directly.
                var info = await System.Threading.Tasks.Task.Run(() => UpdateService.Check(8000));
                ApplyUpdateInfo(info);
            }
            catch (Exception ex)
            {
                SetUpdateButtonVisible(true);
                SetUpdateButton("重试", true);
                SetUpdateStatus("检查更新失败，点重试");
                // Only the first line of the exception message is logged.
                CuiLog("在线更新检查异常: " + ex.Message.Split('\n')[0]);
            }
            finally { _updateChecking = false; }
        }

        private void ApplyUpdateInfo(UpdateService.UpdateInfo info)
        {
            // A null info is treated the same as "no update", so the button is hidden and the
            // status says the version is current.
            _hasUpdate = info != null && info.HasUpdate;
            if (info != null && info.HasUpdate)
            {
                SetUpdateButtonVisible(true);
                SetUpdateButton("在线更新", true);
                SetUpdateStatus("有新版本可更新");
            }
            else
            {
                HideUpdateButton();
                SetUpdateStatus("当前已是最新版");
            }
            UpdateNewsDots(); // 合并「新版本有更新」小红点
        }

        // 在线更新: 检查 → 确认 → 下载(进度) → 校验 → 启动整包更新器(关库后替换, 不现场改 Start.dll)
        private void OnlineUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while another update click is running or after an updater was
            // launched.
            if (_updateBusy || _updaterStarted) return;
            // ShowDialog below is modal, so `_updateBusy` stays true for the whole dialog and the
            // finally block releases it only after the user's choice is handled.
            _updateBusy = true;
            try
            {
                SetUpdateButtonVisible(true);
                SetUpdateStatus("正在检查更新…");

                // The install directory is the folder of this assembly, with the app base
                // directory as fallback when Location is empty; single-file updates target
                // Start.dll there.
                var dir = Path.GetDirectoryName(typeof(ControlUI).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
                var target = Path.Combine(dir, "Start.dll");

                // The window gets three callbacks: check with an 8000 ms limit, download with a
                // 120000 ms limit and progress reporting, and launch. The launch callback sends
                // kind "zip" (compared case-insensitively) to the whole-directory updater and
                // anything else to the single-file updater. It passes waitHidden as the inverse of
                // autoRestart, and its bool result is the launcher's success.
                var w = new UpdateDownloadWindow(Window.GetWindow(this),
                    () => UpdateService.Check(8000),
                    (info, progress) => UpdateService.Download(info, progress, 120000),
                    (info, path, autoRestart) =>
                        // 整包(kind=zip): 独立更新器覆盖整个目录; 其余走单文件覆盖 Start.dll
                        string.Equals(info.Kind, "zip", StringComparison.OrdinalIgnoreCase)
                            ? LaunchZipUpdater(path, dir, info.Sha256, info.Version, autoRestart, !autoRestart)
                            : LaunchUpdater(path, target, info.Sha256, info.Version, autoRestart, !autoRestart));
                w.ShowDialog();

                // RestartNow and Later both set `_updaterStarted`, which blocks further checks and
                // clicks for this session, and both clear the red dot; only RestartNow ends the
                // process.
                if (w.Choice == UpdateDownloadWindow.ChoiceKind.RestartNow)
                {
                    _updaterStarted = true;
                    _hasUpdate = false;
                    UpdateNewsDots();
                    SetUpdateButton("正在重启…", false);
                    SetUpdateStatus("更新器已启动，正在关闭 CDR");
                    LogoPopup.IsOpen = false;
                    // Called last, after the status text is set, so the UI shows the restart
                    // message during the short delay before the process ends.
                    CloseCorelForUpdate(); // 关 CDR 进程, 更新器才能替换被锁的 Start.dll
                }
                else if (w.Choice == UpdateDownloadWindow.ChoiceKind.Later)
                {
                    // 选择稍后重启: 下载交给独立更新器，菜单保持等待态
                    _updaterStarted = true;
                    _hasUpdate = false;
                    UpdateNewsDots();
                    SetUpdateButton("等待重启", false);
                    SetUpdateStatus("更新器已启动，退出 CDR 后自动安装");
                    LogoPopup.IsOpen = false;
                }
                else if (w.Choice == UpdateDownloadWindow.ChoiceKind.NoUpdate)
                {
                    // NoUpdate reuses the info returned by the window's own check to reset the
                    // button and dots, then fixes the status text.
                    ApplyUpdateInfo(w.Info);
                    SetUpdateStatus("当前已是最新版");
                }
                else
                {
                    // 取消 or 失败 → 见弹窗提示，下次打开会再检查
                    SetUpdateButton("重试", true);
                    SetUpdateStatus("更新失败，点重试");
                }
            }
            catch (Exception ex)
            {
                SetUpdateButtonVisible(true);
                SetUpdateButton("重试", true);
                SetUpdateStatus("更新失败，点重试");
                MessageBox.Show("在线更新失败：\n" + ex.Message, "在线更新",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { _updateBusy = false; }
        }

        /// <summary>延时片刻后结束当前宿主进程，以便更新器替换文件。</summary>
        private async void CloseCorelForUpdate()
        {
            try
            {
                // The 500 ms pause is awaited on the UI thread, so the status and button changes
                // made just before can render.
                await Task.Delay(500);
                // Killing the current process ends the host that loaded Start.dll; its id was
                // passed to the updater with --pid.
                Process.GetCurrentProcess().Kill();
            }
            catch (Exception)
            {
                SetUpdateStatus("请手动关闭 CDR 完成更新");
            }
        }

        private void SetUpdateButton(string text, bool enabled)
        {
            // Button helpers return quietly when the named control is null and swallow any
            // exception, so update status changes can never break the panel.
            try { if (BtnOnlineUpdate == null) return; BtnOnlineUpdate.Content = text; BtnOnlineUpdate.IsEnabled = enabled; }
            catch { }
        }

        private void SetUpdateButtonVisible(bool visible)
        {
            try { if (BtnOnlineUpdate != null) BtnOnlineUpdate.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }
            catch { }
        }

        private void HideUpdateButton() { SetUpdateButtonVisible(false); }

        private void ShowUpdateButton(string text, bool enabled)
        {
            SetUpdateButtonVisible(true);
            SetUpdateButton(text, enabled);
        }

        private void SetUpdateStatus(string text)
        {
            try
            {
                if (TxtUpdateStatus == null) return;
                TxtUpdateStatus.Text = text ?? "";
                // A null or empty text hides the status line instead of leaving an empty gap.
                TxtUpdateStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            }
            catch { }
        }

        private bool LaunchUpdater(string source, string target, string sha256, string version, bool autoRestart, bool waitHidden)
        {
            try
            {
                var dir = Path.GetDirectoryName(typeof(ControlUI).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
                // The single-file updater must already exist next to this assembly; without it the
                // user is told to reinstall and false is returned.
                var updater = Path.Combine(dir, "StartUpdater.exe");
                if (!File.Exists(updater))
                {
                    MessageBox.Show("安装目录缺少 StartUpdater.exe，请重新安装最新版。",
                        "在线更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                // Elevation is decided by trying to write a probe file in the folder that holds
                // the target file.
                bool canWrite = CanWriteDirectory(Path.GetDirectoryName(target));
                // Every path and value is quoted with QuoteArg. --restart and --wait-hidden are
                // added only when their flags are true, so a call from the update window sends
                // exactly one of them.
                var info = new ProcessStartInfo
                {
                    FileName = updater,
                    Arguments = $"--pid {Process.GetCurrentProcess().Id} --src {QuoteArg(source)} --dst {QuoteArg(target)} --sha256 {QuoteArg(sha256)} --version {QuoteArg(version)}" + (autoRestart ? " --restart" : "") + (waitHidden ? " --wait-hidden" : ""),
                    WorkingDirectory = dir,
                    UseShellExecute = true
                };
                // The "runas" verb asks Windows for elevation, and it only takes effect because
                // UseShellExecute is true; if the user declines the prompt, Process.Start throws
                // and the catch reports it.
                if (!canWrite) info.Verb = "runas";
                Process.Start(info);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动更新器失败：\n" + ex.Message + "\n\n如果刚才取消了管理员授权，请重新点击在线更新。",
                    "在线更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        // 启动整包更新器(更通用: 替换整个目录 Start.dll+依赖DLL+fns.json+版本目录)
        private bool LaunchZipUpdater(string zip, string targetDir, string sha256, string version, bool autoRestart, bool waitHidden)
        {
            try
            {
                // 把固化在 zip 里的 StartUpdater.exe 抽到更新临时目录再执行:
                // 目标目录里的旧 exe 可能被占用而锁住 不能原地覆盖
                Directory.CreateDirectory(UpdateService.UpdateDir);
                // The updater is extracted from the downloaded zip into the update folder, not run
                // from the install directory, because the old exe there may be locked. A timestamp
                // to the second in the file name gives each launch its own file, and the overwrite
                // flag covers two launches in the same second.
                var updater = Path.Combine(UpdateService.UpdateDir, "StartUpdater-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".exe");
                // The zip is opened only to read its StartUpdater.exe entry, and the using block
                // releases the file before the updater is asked to read it.
                using (var za = System.IO.Compression.ZipFile.OpenRead(zip))
                {
                    var entry = za.GetEntry("StartUpdater.exe");
                    if (entry == null)
                    {
                        MessageBox.Show("整包缺少 StartUpdater.exe，无法执行整包更新。",
                            "在线更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    entry.ExtractToFile(updater, true);
                }
                // Elevation here depends on whether the whole target directory is writable,
                // because the zip updater replaces files across it.
                bool canWrite = CanWriteDirectory(targetDir);
                var info = new ProcessStartInfo
                {
                    FileName = updater,
                    Arguments = $"--zip --pid {Process.GetCurrentProcess().Id} --src {QuoteArg(zip)} --dst-dir {QuoteArg(targetDir)} --sha256 {QuoteArg(sha256)} --version {QuoteArg(version)}" + (autoRestart ? " --restart" : "") + (waitHidden ? " --wait-hidden" : ""),
                    WorkingDirectory = UpdateService.UpdateDir,
                    UseShellExecute = true
                };
                // As with the single-file updater, a non-writable install directory triggers the
                // elevation prompt, and a refused prompt ends up in the catch.
                if (!canWrite) info.Verb = "runas";
                Process.Start(info);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动整包更新器失败：\n" + ex.Message + "\n\n如果刚才取消了管理员授权，请重新点击在线更新。",
                    "在线更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private static bool CanWriteDirectory(string dir)
        {
            // The probe name holds a fresh GUID in "N" form (32 hex digits), so it cannot clash
            // with an existing file. Success means a file could be created there. The finally
            // block deletes the probe whether or not creation worked and ignores delete errors.
            string probe = Path.Combine(dir, ".start-update-" + Guid.NewGuid().ToString("N") + ".tmp");
            try { using (File.Create(probe)) { } return true; }
            catch { return false; }
            finally { try { if (File.Exists(probe)) File.Delete(probe); } catch { } }
        }

        /// <summary>
        /// Builds one quoted argument that Windows command-line parsing splits back into the
        /// original text; null becomes an empty quoted string.
        /// </summary>
        private static string QuoteArg(string value)
        {
            string s = value ?? "";
            // Backslashes right before a quote are doubled and the quote is escaped. For example,
            // a"b becomes a\"b, and x\"y becomes x\\\"y, so the backslashes stay literal.
            s = Regex.Replace(s, @"(\\*)""", "$1$1\\\"");
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\", which parses back to C:\dir\.
            s = Regex.Replace(s, @"(\\+)$", "$1$1");
            return "\"" + s + "\"";
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Only one search window exists at a time. Its Closed handler clears the field, so the
            // next click builds a new one instead of reusing a closed window.
            if (_searchWindow == null)
            {
                _searchWindow = new SearchWindow(_theme, new Action<string>(RunFunction), _app);
                _searchWindow.Closed += (s, a) => _searchWindow = null;
            }
            _searchWindow.Show();
            if (_searchWindow.WindowState == WindowState.Minimized)
                _searchWindow.WindowState = WindowState.Normal;
            _searchWindow.Activate();
        }

        private void BtnFav_Click(object sender, RoutedEventArgs e)
        {
            // The group list is rebuilt from `_groups` each time the popup opens, so renames and
            // deletions always show up.
            bool open = BtnFav.IsChecked == true;
            if (open) BuildGroupsMenu();
            GroupsPopup.IsOpen = open;
        }

        private void GroupsPopup_Closed(object sender, EventArgs e)
        {
            BtnFav.IsChecked = false;
        }
        private void BuildGroupsMenu()
        {
            // Rows follow the order of `_groups`, with the group id stored in each button's Tag.
            GroupsList.Children.Clear();
            foreach (var g in _groups)
                GroupsList.Children.Add(MakeGroupRow(g));
        }
        private Button MakeGroupRow(FavGroup g)
        {
            var btn = new Button
            {
                Style = (Style)Resources["MenuItemStyle"],
                Tag = g.Id
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            // A group icon is looked up by the group's name in the theme folder, falling back to
            // the "fav" icon when none matches.
            var icon = IconLoader.Load(g.Name, _theme.IconFolder) ?? IconLoader.Load("fav", _theme.IconFolder);
            sp.Children.Add(new Image { Width = 18, Height = 18, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Source = icon });
            sp.Children.Add(new TextBlock { Text = g.Name + (g.Id == "default" ? "（默认）" : ""), VerticalAlignment = VerticalAlignment.Center });
            btn.Content = sp;
            btn.Click += (s, e) =>
            {
                GroupsPopup.IsOpen = false;
                OpenFavGroup(g);
            };
            // 非默认组支持重命名 / 删除
            if (g.Id != "default")
            {
                // Only groups whose id is not "default" get the rename/delete context menu, so the
                // default group can be neither renamed nor deleted from here.
                var ctx = new ContextMenu();
                var ren = new MenuItem { Header = "重命名" };
                ren.Click += (s, e) => RenameGroup(g);
                var del = new MenuItem { Header = "删除该组" };
                del.Click += (s, e) => DeleteGroup(g);
                ctx.Items.Add(ren);
                ctx.Items.Add(del);
                btn.ContextMenu = ctx;
            }
            return btn;
        }
        private void BtnAddGroup_Click(object sender, RoutedEventArgs e)
        {
            GroupsPopup.IsOpen = false;
            string name = Prompt.Ask("新建工具组", "新工具组");
            if (string.IsNullOrWhiteSpace(name)) return;
            // A new group gets a 32-character GUID id and the trimmed name, is saved straight
            // away, and opens at once; an empty or whitespace-only name cancels.
            var g = new FavGroup(Guid.NewGuid().ToString("N"), name.Trim());
            _groups.Add(g);
            FavoritesStore.Save(_groups);
            OpenFavGroup(g);
        }
        private void RenameGroup(FavGroup g)
        {
            string name = Prompt.Ask("重命名工具组", g.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            g.Name = name.Trim();
            FavoritesStore.Save(_groups);
            FavoritesWindow open;
            // An open window for the group is retitled at once, and the popup list is rebuilt only
            // if it is showing.
            if (_favWindows.TryGetValue(g.Id, out open) && open != null) open.SetTitle(g.Name);
            if (GroupsPopup.IsOpen) BuildGroupsMenu();
        }
        private void DeleteGroup(FavGroup g)
        {
            if (MessageBox.Show($"确定删除工具组「{g.Name}」及其全部功能？", "Start",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            FavoritesWindow open;
            // Closing the window triggers its own Closed handler, which removes the dictionary
            // entry. The explicit Remove also clears an entry that was stored as null.
            if (_favWindows.TryGetValue(g.Id, out open) && open != null) open.Close();
            _favWindows.Remove(g.Id);
            _groups.Remove(g);
            FavoritesStore.Save(_groups);
            if (GroupsPopup.IsOpen) BuildGroupsMenu();
        }
        private void OpenFavGroup(FavGroup g)
        {
            FavoritesWindow w;
            // One FavoritesWindow per group id: an existing window is reused and brought forward,
            // restored if minimised.
            if (!_favWindows.TryGetValue(g.Id, out w) || w == null)
            {
                w = new FavoritesWindow(_theme, RunFunction, g, () => FavoritesStore.Save(_groups));
                _favWindows[g.Id] = w;
                // The save callback passed in writes the whole `_groups` list, and the Closed
                // handler frees the id so the next open creates a new window.
                w.Closed += (s, a) => _favWindows.Remove(g.Id);
            }
            w.SetTitle(g.Name);
            w.Show();
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Activate();
        }
        private void BuildCategories()
        {
            // Every rebuild starts from scratch: buttons, popups and the list of menu tags are
            // cleared before the categories are walked again.
            CategoryHost.Children.Clear();
            _categoryPopups.Clear();
            _menuTags.Clear();

            string iconFolder = _theme.IconFolder;
            // The custom items, removed items and order tables are reloaded from the store on each
            // rebuild, so changes saved elsewhere show up after BuildCategories runs.
            _menuCustom = PanelSettingsStore.Load("菜单栏自定义");
            _menuRemoved = PanelSettingsStore.Load("菜单栏删除");
            _menuOrder = PanelSettingsStore.Load("菜单栏顺序");

            foreach (var cat in FunctionCatalog.Categories)
            {
                var btn = new ToggleButton
                {
                    Style = (Style)FindResource("ToolButtonStyle"),
                    Width = 88, MinWidth = 88, Margin = new Thickness(2, 0, 2, 0),
                    FontSize = 13,
                    ToolTip = FunctionCatalog.DisplayTitle(cat) + "（右键可改名）"
                };
                var btnPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent
                };
                btnPanel.Children.Add(new TextBlock
                {
                    Text = FunctionCatalog.DisplayTitle(cat),
                    VerticalAlignment = VerticalAlignment.Center
                });
                btnPanel.Children.Add(new TextBlock
                {
                    Text = "▾", FontSize = 15,
                    Width = 16,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                btn.Content = btnPanel;

                var popup = new Popup
                {
                    Placement = PlacementMode.Bottom,
                    PlacementTarget = btn,
                    StaysOpen = false,
                    AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.None
                };

                var border = new Border
                {
                    Background = (Brush)FindResource("MenuBg"),
                    BorderBrush = (Brush)FindResource("MenuBorder"),
                    BorderThickness = new Thickness(1),
                    MinWidth = 190,
                    SnapsToDevicePixels = true
                };
                var list = new StackPanel
                {
                    Margin = new Thickness(0, 2, 0, 2),
                    Background = Brushes.Transparent
                };

                // Each category's visible items come from MergeCategoryItems with the three
                // tables, and their tags are collected in `_menuTags`.
                var items = MergeCategoryItems(cat, _menuCustom, _menuRemoved, _menuOrder);
                foreach (var fn in items) _menuTags.Add(fn.Tag);
                // A category with no items shows one "开发中" placeholder row with no tag and no
                // handlers.
                if (items.Count == 0)
                {
                    list.Children.Add(MakeMenuItem("开发中", null, null, true));
                }
                else
                {
                    foreach (var fn in items)
                    {
                        string tag = fn.Tag;
                        var item = MakeMenuItem(fn.Name, fn.IconName, iconFolder, false);
                        item.Tag = tag;
                        // This release handler is added before the drag-end handler below and runs
                        // first, so it sees the drag and suppress flags before EndMenuDrag(true)
                        // is called. It runs the function only for a plain click.
                        item.PreviewMouseLeftButtonUp += (s, e) =>
                        {
                            CuiLog("菜单松开(preview): " + tag);
                            if (_menuDragging && _menuMoved) return; // 拖排或长按菜单阶段，不打开功能
                            if (_menuSuppressClick) { _menuSuppressClick = false; return; } // 长按菜单阶段松手，不触发功能
                            popup.IsOpen = false;
                            RunFunction(tag);
                        };
                        item.Click += (s, e) =>
                        {
                            CuiLog("菜单点击(Click): " + tag);
                        };
                        // 右键：从该分类菜单中删除该功能（只删菜单，不影响功能库）
                        item.MouseRightButtonUp += (s, e) =>
                        {
                            e.Handled = true;
                            if (MessageBox.Show($"是否从「{FunctionCatalog.DisplayTitle(cat)}」菜单中删除「{fn.Name}」？\n（功能库中仍保留，可随时重新添加）",
                                "删除功能", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                            // The removed-items table is reloaded rather than taken from
                            // `_menuRemoved`, so this write starts from the stored value. For
                            // example, stored "a,b" plus tag c gives "a,b,c"; if c is already
                            // listed the value is unchanged, and empty entries from "" or stray
                            // commas are dropped.
                            var removed = PanelSettingsStore.Load("菜单栏删除");
                            string cur;
                            var list0 = new System.Collections.Generic.List<string>(
                                (removed.TryGetValue(cat.Title, out cur) ? cur : "").Split(',').Where(t => !string.IsNullOrEmpty(t)));
                            if (!list0.Contains(tag)) list0.Add(tag);
                            removed[cat.Title] = string.Join(",", list0);
                            PanelSettingsStore.Save("菜单栏删除", removed);
                            BuildCategories();
                        };
                        // 拖动排序
                        item.PreviewMouseLeftButtonDown += (s, e) =>
                        {
                            CuiLog("菜单按下(preview): " + tag);
                            // A press records the item, its list, its popup, the category and the
                            // press point, then resets the drag flags and starts the long-press
                            // timer. Later move and release events read this shared state.
                            _menuDragItem = item; _menuDragList = list; _menuDragPopup = popup;
                            _menuDragCatTitle = cat.Title;
                            _menuDragging = false;
                            _menuMoved = false;
                            _menuPress = e.GetPosition(list);
                            StartMenuLongPress();
                        };
                        item.MouseLeftButtonDown += (s, e) =>
                        {
                            CuiLog("菜单按下(bubble): " + tag);
                        };
                        item.Click += (s, e) =>
                        {
                            CuiLog("菜单Click事件: " + tag);
                        };
                        item.PreviewMouseMove += (s, e) =>
                        {
                            // Moves only matter while a drag is active and only for the item that
                            // was pressed.
                            if (!_menuDragging || _menuDragItem != item) return;
                            var p = e.GetPosition(list);
                            // The first move must go at least 6 pixels vertically before
                            // reordering starts. For example, a press at Y=40 ignores Y=44 but
                            // starts moving at Y=47; after that every move repositions the item.
                            if (!_menuMoved && Math.Abs(p.Y - _menuPress.Y) < 6) return;
                            _menuMoved = true;
                            MoveMenuChildTo(item, list, TargetMenuIndex(list, p));
                        };
                        // Every left release also ends any drag, with true passed to EndMenuDrag.
                        item.PreviewMouseLeftButtonUp += (s, e) => EndMenuDrag(true);
                        list.Children.Add(item);
                    }
                }

                border.Child = list;
                popup.Child = border;

                btn.Checked += (s, e) =>
                {
                    // Checking a category closes every other category popup so only one menu is
                    // open, and it clears any leftover suppress flag from an earlier long press.
                    foreach (var p in _categoryPopups)
                        if (p != popup) p.IsOpen = false;
                    _menuSuppressClick = false;
                    popup.IsOpen = true;
                };
                btn.Unchecked += (s, e) =>
                {
                    if (popup.IsOpen) popup.IsOpen = false;
                };
                // The popup has StaysOpen set to false, so a click outside closes it; this handler
                // then unchecks the button so the toggle matches the popup.
                popup.Closed += (s, e) => btn.IsChecked = false;
                _categoryPopups.Add(popup);

                // 右键分类按钮：菜单栏改名（只改显示，不动功能库；留空或取消则保持不变）
                var renameCat = cat;
                // Right-clicking a category closes all popups and asks for a new display name. A
                // null result (cancel) or a blank name leaves the name unchanged. Otherwise the
                // catalog renames the category and the whole menu bar is rebuilt.
                btn.PreviewMouseRightButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    try
                    {
                        foreach (var p in _categoryPopups) p.IsOpen = false;
                        btn.IsChecked = false;
                        string cur = FunctionCatalog.DisplayTitle(renameCat);
                        string nn = RenameDialog.Show("修改分类名称", cur, "只改显示名称，分类里原有的功能不会消失；留空或取消则保持不变。");
                        if (nn == null) return;            // 取消 → 不变
                        if (nn.Trim().Length == 0) return; // 留空不改
                        FunctionCatalog.RenameCategory(renameCat, nn);
                        BuildCategories();
                    }
                    catch (Exception ex) { CuiLog("分类改名失败: " + ex.Message.Split('\n')[0]); }
                };

                var host = new Grid
                {
                    Height = 28,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent
                };
                host.Children.Add(btn);
                host.Children.Add(popup);

                CategoryHost.Children.Add(host);
            }
            // Layout info and the overflow pass run only after all category hosts are added, so
            // they work on the full new set of buttons.
            RebuildLayoutInfo();
            ScheduleOverflowLayout();
        }
    }
}
