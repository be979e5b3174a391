/*
 * Applies a downloaded plugin update: either a single DLL or a zip holding the whole plugin
 * folder. The package's SHA-256 is checked, and the updater waits for the host process given by
 * --pid to exit before anything is touched. Main takes a per-user named mutex and calls Run. Run
 * parses the arguments and builds one start delegate, which runs straight away in silent mode or
 * is handed to UpdaterWindow otherwise. Both update paths back up files before overwriting them
 * and record each phase in pending-update.txt through WriteState. On failure they restore from the
 * backups, and the state file is deleted only after a full rollback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;

namespace StartUpdater
{
    /// <summary>
    /// Static holder for the flags parsed by Run, which the notify helpers read later; every helper
    /// shares UpdateRoot and StateFile.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Assigned at the top of Main, before anything logs; Log appends to this path.
        /// </summary>
        private static string _log;
        /// <summary>
        /// Set by --silent: Run then calls the delegate directly with no window, and Notify and
        /// NotifyError show nothing when there is no window.
        /// </summary>
        private static bool _silent;
        /// <summary>
        /// Set by --restart; NotifyDone then tries to relaunch the host application after a
        /// successful update.
        /// </summary>
        private static bool _restart;
        /// <summary>
        /// Set by --wait-hidden and passed to the window as HideUntilInstall.
        /// </summary>
        private static bool _waitHidden;

        private static string UpdateRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Start", "update"); }
        }

        /// <summary>
        /// While this file exists, CleanOldUpdateFiles and CleanOldZipBackups skip their work, so
        /// the backups an unfinished or failed update points to are kept.
        /// </summary>
        private static string StateFile
        {
            get { return Path.Combine(UpdateRoot, "pending-update.txt"); }
        }

        /// <summary>
        /// STA is required for the WPF UpdaterWindow and for the message boxes.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Same folder as UpdateRoot, built inline so the log path is ready before anything
            // else runs.
            _log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Start", "update", "updater.log");
            bool createdNew;
            // The mutex is named per user in the Local namespace and is owned on creation;
            // createdNew is false when another updater for this user already created it.
            using (var mutex = new Mutex(true, @"Local\StartUpdater-" + Environment.UserName, out createdNew))
            {
                // A second instance exits with code 0 and changes nothing.
                if (!createdNew) return 0;
                try
                {
                    return Run(args);
                }
                catch (Exception e)
                {
                    // Any exception not handled inside Run ends here: it is logged, shown unless
                    // silent, and the process exits with 1.
                    Log("FATAL: " + e);
                    Notify("更新失败：\n" + e.Message + "\n\n日志：" + _log);
                    return 1;
                }
                finally
                {
                    // Release errors are swallowed so the exit code already chosen is still
                    // returned.
                    try { mutex.ReleaseMutex(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Exit codes: 0 done, 2 missing arguments, 3 package missing, 4 hash mismatch, 5 wait
        /// timeout, 6 target folder missing, 7 replace failed, 8 cancelled while waiting.
        /// </summary>
        private static int Run(string[] args)
        {
            string src = null, dst = null, dstDir = null, sha = null, version = "";
            int pid = 0;
            bool zip = false;

            // The four switch flags take no value; every other option consumes the next argument.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (string.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase)) { _silent = true; continue; }
                if (string.Equals(a, "--zip", StringComparison.OrdinalIgnoreCase)) { zip = true; continue; }
                if (string.Equals(a, "--restart", StringComparison.OrdinalIgnoreCase)) { _restart = true; continue; }
                if (string.Equals(a, "--wait-hidden", StringComparison.OrdinalIgnoreCase)) { _waitHidden = true; continue; }
                // An option in the last position has no value and is ignored, so "--pid" alone
                // leaves pid at 0.
                string v = (i + 1 < args.Length) ? args[i + 1] : null;
                if (v == null) continue;
                // A non-numeric value such as "--pid abc" leaves pid at 0, and a pid of 0 skips
                // the wait for the host to exit.
                if (string.Equals(a, "--pid", StringComparison.OrdinalIgnoreCase)) { int.TryParse(v, out pid); i++; }
                else if (string.Equals(a, "--src", StringComparison.OrdinalIgnoreCase)) { src = v; i++; }
                else if (string.Equals(a, "--dst", StringComparison.OrdinalIgnoreCase)) { dst = v; i++; }
                else if (string.Equals(a, "--dst-dir", StringComparison.OrdinalIgnoreCase)) { dstDir = v; i++; }
                else if (string.Equals(a, "--sha256", StringComparison.OrdinalIgnoreCase)) { sha = v; i++; }
                else if (string.Equals(a, "--version", StringComparison.OrdinalIgnoreCase)) { version = v; i++; }
            }

            // Captured by the delegate below; it stays null in silent mode, and it is assigned
            // before ShowDialog so the delegate sees the window.
            UpdaterWindow ui = null;
            // Holds the whole update so the same code runs with or without a window; it returns
            // the process exit code.
            Func<int> start = delegate
            {
                if (zip)
                {
                    // Zip mode needs --src, --dst-dir and --sha256; --dst is not used there.
                    if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(dstDir) || string.IsNullOrEmpty(sha))
                    { NotifyError(ui, "整包更新参数不完整，未执行替换。"); return 2; }
                    return RunZip(src, dstDir, sha, pid, version, ui);
                }
                // DLL mode checks run in order: arguments, file present, hash, then wait. Each
                // failure returns before any file in the plugin folder changes.
                if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(dst) || string.IsNullOrEmpty(sha))
                { NotifyError(ui, "更新器参数不完整，未执行替换。"); return 2; }
                Log("update start version=" + version + " pid=" + pid + " src=" + src + " dst=" + dst);

                if (!File.Exists(src))
                { NotifyError(ui, "更新包不存在，未执行替换：\n" + src); return 3; }
                if (!Sha256Equals(src, sha))
                { NotifyError(ui, "更新包 SHA256 校验失败，未执行替换。"); return 4; }
                // 12 * 3600 * 1000 = 43,200,000 ms, twelve hours, which still fits in an int.
                if (pid > 0 && !WaitForCdrExit(pid, 12 * 3600 * 1000, ui))
                {
                    // A cancel from the window returns 8 without an error message; only a real
                    // timeout reports 5.
                    if (ui != null && ui.IsCancelled) return 8;
                    NotifyError(ui, "等待 CorelDRAW 退出超时，更新包仍在：\n" + src + "\n\n下次退出 CDR 后可重新点击在线更新。");
                    return 5;
                }
                // The host's temp folder is cleaned only after the wait, while its window is gone;
                // CleanCorelTemp checks this again itself.
                if (ui != null) ui.SetInstalling();
                CleanCorelTemp();
                if (ui != null) ui.SetProgress(0.08, "正在准备安装…");

                // Only the parent folder of dst is required to exist; dst itself may be missing,
                // which is the hadOld == false case.
                string dir = Path.GetDirectoryName(dst);
                if (!Directory.Exists(dir))
                { NotifyError(ui, "插件目录不存在，未执行替换：\n" + dir); return 6; }
                // Removes leftover .bak-update- and .old- files from earlier runs, unless a state
                // file still exists.
                CleanOldUpdateFiles(dir);

                // The backup sits beside dst: dst plus ".bak-update-" and a yyyyMMdd-HHmmss stamp.
                string backup = dst + ".bak-update-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // Decides whether a backup is made and whether rollback is possible at all.
                bool hadOld = File.Exists(dst);
                try
                {
                    if (hadOld)
                    {
                        if (ui != null) ui.SetProgress(0.35, "正在备份旧版本…");
                        File.Copy(dst, backup, true);
                        Log("backup: " + backup);
                    }
                    // Written before the copy, so a crash mid-replacement still leaves a record
                    // naming the backup and the target.
                    WriteState("dll", version, backup, dst, "replacing", "");
                    if (ui != null) ui.SetProgress(0.65, "正在替换 Start.dll…");
                    // Copies rather than moves, so src stays in place until the installed file has
                    // passed its hash check.
                    ReplaceWithRetry(src, dst);
                    if (ui != null) ui.SetProgress(0.90, "正在校验新文件…");
                    // Re-hashing the installed file catches a partial or wrong copy; the throw
                    // sends control to the rollback below.
                    if (!Sha256Equals(dst, sha))
                        throw new InvalidOperationException("替换后的 DLL SHA256 不一致");
                    Log("replace ok: " + dst);
                    // The state file stays in place with phase replaced; while it exists the
                    // cleanup helpers leave old backups alone.
                    WriteState("dll", version, backup, dst, "replaced", "");
                    // The downloaded package is removed only after success; a failure to delete it
                    // is ignored.
                    try { File.Delete(src); } catch { }
                    NotifyDone(dir, "Start 插件已更新到 "
                        + (string.IsNullOrEmpty(version) ? "新版本" : version) + "。", ui);
                    return 0;
                }
                catch (Exception e)
                {
                    Log("replace failed: " + e);
                    // The rollback phase is recorded only when there is a backup to restore from.
                    if (hadOld && File.Exists(backup))
                        WriteState("dll", version, backup, dst, "rollback", e.Message);
                    bool rolled = false;
                    if (hadOld && File.Exists(backup))
                    {
                        try
                        {
                            // Restores by copying the backup over dst with the same retry logic
                            // used for the update.
                            ReplaceWithRetry(backup, dst);
                            rolled = true;
                            Log("rollback ok");
                        }
                        catch (Exception re)
                        {
                            Log("rollback failed: " + re);
                            // Records both the original error and the rollback error so the state
                            // shows why the old version is not back in place.
                            WriteState("dll", version, backup, dst, "rollback-failed", e.Message + " | 回滚失败: " + re.Message);
                        }
                    }
                    // Four outcomes: rolled back, so state and backup are removed; no old file
                    // existed, so replace-failed is recorded; the backup could not be made, so
                    // nothing was replaced and the old file is untouched; rollback failed, so the
                    // rollback-failed state and the backup stay.
                    if (rolled)
                    {
                        // After a good rollback the folder matches the state before the update, so
                        // the record and the backup are both discarded.
                        DeleteState();
                        try { if (File.Exists(backup)) File.Delete(backup); } catch { }
                    }
                    else if (!hadOld)
                    {
                        // With nothing to roll back to, the failure itself is recorded.
                        WriteState("dll", version, backup, dst, "replace-failed", e.Message);
                    }
                    // The hint text is picked in the order: rolled back, then no old file, then no
                    // backup file, and otherwise a failed rollback.
                    NotifyError(ui, "更新替换失败：\n" + e.Message
                        + "\n\n" + (rolled ? "已回滚旧版本。" : !hadOld ? "此前未安装旧版本，无需回滚。" : !File.Exists(backup) ? "备份旧版本失败，未执行替换，旧版本未改动。" : "回滚未完成，旧版本备份仍保留。")
                        + "日志：" + _log);
                    return 7;
                }
            };

            // Silent mode runs on this thread; with ui null every progress call is skipped and
            // every message is dropped.
            if (_silent)
            {
                return start();
            }
            // The window gets the version, the zip flag, the log path and the delegate. After
            // ShowDialog returns, the process exit code is whatever the window reports in
            // ExitCode.
            ui = new UpdaterWindow(version, zip);
            ui.LogPath = _log;
            ui.HideUntilInstall = _waitHidden;
            ui.StartAction = start;
            ui.ShowDialog();
            return ui.ExitCode;
        }

        // ---------------- 整包更新 ----------------
        private static int RunZip(string zip, string targetDir, string sha, int pid, string version, UpdaterWindow ui)
        {
            // Zip update: validate and wait as in DLL mode, extract into a fresh temp staging
            // folder, then copy each staged file into targetDir. Each existing file is backed up
            // first, and everything is undone through Rollback on any exception.
            Log("zip update start version=" + version + " pid=" + pid + " zip=" + zip + " dir=" + targetDir);
            if (!File.Exists(zip))
            { NotifyError(ui, "整包不存在，未执行替换：\n" + zip); return 3; }
            if (!Sha256Equals(zip, sha))
            { NotifyError(ui, "整包 SHA256 校验失败，未执行替换。"); return 4; }
            // Same twelve-hour wait as the DLL path, with the same cancel handling.
            if (pid > 0 && !WaitForCdrExit(pid, 12 * 3600 * 1000, ui))
            {
                if (ui != null && ui.IsCancelled) return 8;
                NotifyError(ui, "等待 CorelDRAW 退出超时，整包仍在：\n" + zip + "\n\n下次退出 CDR 后可重新点击在线更新。");
                return 5;
            }
            if (!Directory.Exists(targetDir))
            { NotifyError(ui, "插件目录不存在，未执行替换：\n" + targetDir); return 6; }
            // Both cleanups run before this run writes its own state, so they see only a record
            // left by an earlier run.
            CleanOldUpdateFiles(targetDir);
            CleanOldZipBackups();
            if (ui != null) ui.SetInstalling();
            CleanCorelTemp();
            if (ui != null) ui.SetProgress(0.08, "正在准备安装…");

            // The stamp names both folders; the GUID keeps two runs started in the same second
            // from sharing a staging folder.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string staging = Path.Combine(Path.GetTempPath(), "StartUpdate-" + stamp + "-" + Guid.NewGuid().ToString("N"));
            string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Start", "update", "backup-" + stamp);
            // These collections drive Rollback. replaced and backups cover files that existed
            // before, and created lists files this update added. backups is keyed by full target
            // path, ignoring case.
            var replaced = new System.Collections.Generic.List<string>();
            var created = new System.Collections.Generic.List<string>();
            var backups = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Directory.CreateDirectory(staging);
                // ExtractZip throws on any unsafe or forbidden entry, so no file in targetDir has
                // been touched if it fails.
                ExtractZip(zip, staging);
                if (ui != null) ui.SetProgress(0.12, "正在解压更新包…");
                // The package must carry Start.dll at its root; otherwise nothing is copied.
                if (!File.Exists(Path.Combine(staging, "Start.dll")))
                    throw new InvalidOperationException("整包里缺少 Start.dll");
                Directory.CreateDirectory(backupDir);
                // Written after staging succeeds and before the first overwrite, with backupDir as
                // the backup location.
                WriteState("zip", version, backupDir, targetDir, "replacing", "");

                // The trailing backslash on targetRoot stops a sibling folder from passing the
                // prefix check: with target C:\X\Plugin, a path under C:\X\Plugin2 does not start
                // with "C:\X\Plugin\".
                string stagingBase = Path.GetFullPath(staging).TrimEnd('\\');
                string targetRoot = Path.GetFullPath(targetDir).TrimEnd('\\') + "\\";
                // More than 5000 files, or none, is rejected before any copy.
                string[] files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories);
                if (files.Length == 0 || files.Length > 5000)
                    throw new InvalidOperationException("整包文件数量异常：" + files.Length);
                int idx = 0;
                foreach (string src in files)
                {
                    // Strips the staging prefix, so staging\sub\a.dll becomes sub\a.dll.
                    string rel = src.Substring(stagingBase.Length).TrimStart('\\', '/');
                    // Extraction already rejects forbidden names; this is a second check on the
                    // staged files.
                    if (IsForbiddenEntry(rel))
                    {
                        Log("skip forbidden: " + rel);
                        continue;
                    }
                    string dst = Path.GetFullPath(Path.Combine(targetDir, rel));
                    if (!dst.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("整包路径越界：" + rel);
                    string parent = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    // An existing file is copied to the same relative path under backupDir before
                    // it is overwritten. A new file is only recorded so that rollback can delete
                    // it.
                    if (File.Exists(dst))
                    {
                        string bak = Path.Combine(backupDir, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(bak));
                        File.Copy(dst, bak, true);
                        backups[dst] = bak;
                        replaced.Add(dst);
                    }
                    else
                    {
                        created.Add(dst);
                    }
                    ReplaceWithRetry(src, dst);
                    idx++;
                    if (ui != null)
                        ui.SetProgress(0.12 + 0.75 * idx / Math.Max(1, files.Length), "正在更新 " + rel);
                }

                // Confirms the copy loop really placed Start.dll in the target.
                if (!File.Exists(Path.Combine(targetDir, "Start.dll")))
                    throw new InvalidOperationException("替换后没有 Start.dll");
                Log("zip replace ok: " + targetDir + " files=" + idx);
                WriteState("zip", version, backupDir, targetDir, "replaced", "");
                // Runs after success only, and logs instead of throwing.
                CleanupLegacyKernelName(targetDir);
                try { File.Delete(zip); } catch { }
                if (ui != null) ui.SetProgress(0.95, "正在校验更新结果…");
                NotifyDone(targetDir, "Start 插件已整包更新到 "
                    + (string.IsNullOrEmpty(version) ? "新版本" : version) + "。\n\n共替换 " + idx + " 个文件。", ui);
                return 0;
            }
            catch (Exception e)
            {
                Log("zip replace failed: " + e);
                // Recorded before any restore, so an interrupted rollback still leaves a record
                // pointing at backupDir.
                WriteState("zip", version, backupDir, targetDir, "rollback", e.Message);
                // Returns false if any replaced file could not be restored or any created file
                // could not be deleted.
                bool rolled = Rollback(replaced, created, backups, targetDir);
                if (rolled)
                {
                    DeleteState();
                    // The backup folder is removed only after a full rollback; otherwise it stays
                    // for manual recovery.
                    try { if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true); } catch { }
                }
                else
                {
                    WriteState("zip", version, backupDir, targetDir, "rollback-failed", e.Message);
                }
                NotifyError(ui, "整包更新替换失败：\n" + e.Message
                    + "\n\n" + (rolled ? "已回滚旧文件。" : "回滚未完成，旧文件备份仍保留。")
                    + "日志：" + _log);
                return 7;
            }
            finally
            {
                // The staging folder is deleted on every outcome, including partial extraction; a
                // failure here is ignored.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
        }

        /// <summary>
        /// Adds restart or reopen advice to the success text and sends it to the window or, with no
        /// window, to a message box.
        /// </summary>
        private static void NotifyDone(string targetDir, string done, UpdaterWindow ui)
        {
            string msg = done;
            bool restarted = _restart;
            if (restarted)
            {
                // True also when a CorelDRW process is already running, since RestartCorel then
                // skips the launch and returns true.
                restarted = RestartCorel(targetDir);
                msg += restarted ? "\n\n正在自动重新打开 CorelDRAW，稍等几秒即可。" : "\n\n自动打开失败，请手动重新打开 CorelDRAW。";
            }
            else
            {
                msg += "\n\n请重新打开 CorelDRAW 完成加载。";
            }
            if (ui != null)
                ui.SetDone(restarted, msg);
            else
                Notify(msg);
        }

        /// <summary>
        /// Returns true if the host is already running or the launch call succeeded; false if the
        /// exe cannot be found or starting it throws.
        /// </summary>
        private static bool RestartCorel(string targetDir)
        {
            try
            {
                if (HasRunningCorel())
                {
                    Log("restart skipped: CorelDRW already running");
                    return true;
                }
                string exe = FindCorelExe(targetDir);
                if (string.IsNullOrEmpty(exe))
                {
                    Log("restart skipped: CorelDRW.exe not found near " + targetDir);
                    return false;
                }
                // Waits 1.5 seconds before launching.
                Thread.Sleep(1500);
                // The exe path is quoted and passed to explorer.exe as its argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + exe + "\"",
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = true
                });
                Log("restart launched: " + exe);
                return true;
            }
            catch (Exception e)
            {
                Log("restart failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Counts a CorelDRW process as running unless it has exited or has no threads and no main
        /// window. A process that throws while being inspected is skipped, and each one is
        /// disposed.
        /// </summary>
        private static bool HasRunningCorel()
        {
            foreach (Process p in Process.GetProcessesByName("CorelDRW"))
            {
                try
                {
                    if (p.HasExited) continue;
                    if (p.Threads.Count == 0 && p.MainWindowHandle == IntPtr.Zero) continue;
                    return true;
                }
                catch
                {
                }
                finally { p.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// Checks up to four ancestors of targetDir: for C:\P\Draw\Addons\Start it tries
        /// C:\P\Draw\Addons, C:\P\Draw, C:\P and C:\, stopping early at the root.
        /// </summary>
        private static string FindCorelExe(string targetDir)
        {
            try
            {
                string d = Path.GetFullPath(targetDir);
                for (int i = 0; i < 4; i++)
                {
                    d = Path.GetDirectoryName(d);
                    if (string.IsNullOrEmpty(d)) break;
                    string exe = Path.Combine(d, "CorelDRW.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
            catch (Exception ex) { Log("find CorelDRW: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Each entry is checked in turn: it must not start with a slash or contain a colon, must
        /// have no ".", ".." or empty segment, and must not be forbidden. Its resolved path must
        /// also stay under the staging root. The first bad entry aborts the whole extraction.
        /// </summary>
        private static void ExtractZip(string zip, string staging)
        {
            string stagingRoot = Path.GetFullPath(staging).TrimEnd('\\') + "\\";
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Backslashes are normalised to slashes so both separators get the same
                    // checks; an empty name is skipped.
                    string name = (entry.FullName ?? "").Replace('\\', '/');
                    if (name.Length == 0) continue;
                    if (name.StartsWith("/") || name.Contains(":"))
                        throw new InvalidOperationException("整包路径非法：" + name);
                    // TrimEnd('/') keeps a directory entry like "sub/" from giving an empty last
                    // part, while "a//b" still yields one and is rejected.
                    string[] parts = name.TrimEnd('/').Split('/');
                    foreach (string part in parts)
                    {
                        if (part == ".." || part == "." || part.Length == 0)
                            throw new InvalidOperationException("整包路径非法：" + name);
                    }
                    if (IsForbiddenEntry(name))
                        throw new InvalidOperationException("整包含有禁止发布的文件：" + name);

                    string outPath = Path.GetFullPath(Path.Combine(staging, name.Replace('/', '\\')));
                    if (!outPath.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("整包路径越界：" + name);
                    // Names ending in a slash are directory entries: the folder is created and
                    // nothing is extracted.
                    if (name.EndsWith("/")) { Directory.CreateDirectory(outPath); continue; }
                    string parent = Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    entry.ExtractToFile(outPath, true);
                }
            }
        }

        /// <summary>
        /// Case-insensitive: anything under custom/, the root file zidingyi.cdws, and any file
        /// whose name contains ".bak-", such as Start.dll.bak-update-x.
        /// </summary>
        private static bool IsForbiddenEntry(string rel)
        {
            string r = (rel ?? "").Replace('\\', '/').TrimStart('/');
            if (r.StartsWith("custom/", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(r, "zidingyi.cdws", StringComparison.OrdinalIgnoreCase)) return true;
            if (Path.GetFileName(r).IndexOf(".bak-", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Restores every replaced file from its backup and deletes every created file, continuing
        /// past errors. A replaced file with no backup entry or missing backup file counts as a
        /// failure.
        /// </summary>
        private static bool Rollback(System.Collections.Generic.List<string> replaced,
            System.Collections.Generic.List<string> created, System.Collections.Generic.Dictionary<string, string> backups, string targetDir)
        {
            bool allOk = true;
            foreach (string dst in replaced)
            {
                try
                {
                    string bak;
                    if (backups.TryGetValue(dst, out bak) && File.Exists(bak))
                    {
                        ReplaceWithRetry(bak, dst);
                        Log("rollback ok: " + dst);
                    }
                    else
                    {
                        allOk = false;
                        Log("rollback missing backup: " + dst);
                    }
                }
                catch (Exception e)
                {
                    allOk = false;
                    Log("rollback failed: " + dst + " " + e.Message);
                }
            }
            foreach (string f in created)
            {
                try { if (File.Exists(f)) File.Delete(f); }
                catch { allOk = false; }
            }
            return allOk;
        }

        /// <summary>
        /// Unlike HasRunningCorel, only a visible main window counts here; processes that throw
        /// while being inspected are ignored.
        /// </summary>
        private static bool CdrWindowStillRunning()
        {
            foreach (Process p in Process.GetProcessesByName("CorelDRW"))
            {
                try
                {
                    if (p.MainWindowHandle != IntPtr.Zero) return true;
                }
                catch { }
                finally { p.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// In the CNSKernel subfolder, deletes echo2.dll only when cns2.dll also exists; errors are
        /// logged and otherwise ignored.
        /// </summary>
        private static void CleanupLegacyKernelName(string targetDir)
        {
            try
            {
                if (string.IsNullOrEmpty(targetDir)) return;
                string dir = Path.Combine(targetDir, "CNSKernel");
                string newPath = Path.Combine(dir, "echo2.dll");
                string oldPath = Path.Combine(dir, "cns2.dll");
                if (File.Exists(newPath) && File.Exists(oldPath))
                {
                    File.Delete(newPath);
                    Log("removed legacy kernel: " + newPath);
                }
            }
            catch (Exception e) { Log("cleanup legacy kernel skipped: " + e.Message); }
        }

        /// <summary>
        /// Searches only the top level of targetDir, not subfolders, for the .bak-update-* files
        /// made by DLL updates and the .old-* files made by ReplaceWithRetry.
        /// </summary>
        private static void CleanOldUpdateFiles(string targetDir)
        {
            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir)) return;
            if (File.Exists(StateFile))
            {
                Log("clean old update files skipped: pending state exists");
                return;
            }
            try
            {
                foreach (string f in Directory.GetFiles(targetDir, "*.bak-update-*"))
                {
                    try { File.Delete(f); } catch { }
                }
                foreach (string f in Directory.GetFiles(targetDir, "*.old-*"))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch (Exception e)
            {
                Log("clean old update files skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Deletes every backup-* folder under UpdateRoot; a folder that cannot be deleted is left
        /// in place.
        /// </summary>
        private static void CleanOldZipBackups()
        {
            if (File.Exists(StateFile))
            {
                Log("clean old zip backups skipped: pending state exists");
                return;
            }
            try
            {
                string root = UpdateRoot;
                if (!Directory.Exists(root)) return;
                foreach (string dir in Directory.GetDirectories(root, "backup-*"))
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            }
            catch (Exception e)
            {
                Log("clean old zip backups skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the trimmed value of the first line whose key matches, ignoring case. Lines with
        /// no '=' or with '=' first are skipped. Returns null when the file or key is missing or
        /// reading fails.
        /// </summary>
        private static string ReadStateValue(string key)
        {
            try
            {
                if (!File.Exists(StateFile)) return null;
                string[] lines = File.ReadAllLines(StateFile, Encoding.UTF8);
                foreach (string line in lines)
                {
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    if (!string.Equals(line.Substring(0, i).Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
                    return line.Substring(i + 1).Trim();
                }
            }
            catch (Exception e) { Log("state read failed: " + e.Message); }
            return null;
        }

        /// <summary>
        /// Rewrites the whole file each time as key=value lines in UTF-8 without a BOM. Line breaks
        /// in error become spaces and it is capped at 600 characters, so each value stays on its
        /// own line.
        /// </summary>
        private static void WriteState(string kind, string version, string backup, string target, string phase, string error)
        {
            try
            {
                Directory.CreateDirectory(UpdateRoot);
                string safeErr = (error ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                if (safeErr.Length > 600) safeErr = safeErr.Substring(0, 600);
                string body =
                    "kind=" + kind + "\r\n" +
                    "version=" + version + "\r\n" +
                    "backup=" + backup + "\r\n" +
                    "target=" + target + "\r\n" +
                    "phase=" + phase + "\r\n" +
                    "error=" + safeErr + "\r\n" +
                    "time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
                File.WriteAllText(StateFile, body, new UTF8Encoding(false));
                Log("state written: " + kind + " " + version + " phase=" + phase + (safeErr.Length > 0 ? " error=" + safeErr : ""));
            }
            catch (Exception e) { Log("state write failed: " + e.Message); }
        }

        /// <summary>
        /// Errors are swallowed; a leftover file only makes later cleanups skip.
        /// </summary>
        private static void DeleteState()
        {
            try { if (File.Exists(StateFile)) File.Delete(StateFile); }
            catch { }
        }

        /// <summary>
        /// Deletes the host's temp folder under the system temp path, but only when no CorelDRW
        /// main window is open.
        /// </summary>
        private static void CleanCorelTemp()
        {
            string corel = Path.Combine(Path.GetTempPath(), "Corel");
            try
            {
                if (!Directory.Exists(corel)) return;
                if (CdrWindowStillRunning())
                {
                    Log("skip corel temp: CorelDRW window still running");
                    return;
                }
                // Up to eight attempts 180 ms apart, about 1.4 seconds in all; only the last
                // failure is logged.
                for (int i = 0; i < 8; i++)
                {
                    try
                    {
                        Directory.Delete(corel, true);
                        Log("cleaned corel temp: " + corel);
                        return;
                    }
                    catch (Exception e)
                    {
                        if (i == 7) Log("clean corel temp retry failed: " + e.Message);
                        Thread.Sleep(180);
                    }
                }
                // If the whole-folder delete keeps failing, files and subfolders are removed one
                // by one so that whatever is not locked still goes.
                try
                {
                    foreach (string f in Directory.GetFiles(corel, "*", SearchOption.AllDirectories))
                    {
                        try { File.Delete(f); } catch { }
                    }
                    foreach (string d in Directory.GetDirectories(corel, "*", SearchOption.AllDirectories))
                    {
                        try { Directory.Delete(d, true); } catch { }
                    }
                    Directory.Delete(corel, true);
                    Log("cleaned corel temp (partial): " + corel);
                }
                catch (Exception e) { Log("clean corel temp partial skipped: " + e.Message); }
            }
            catch (Exception e) { Log("clean corel temp skipped: " + e.Message); }
        }

        /// <summary>
        /// Returns true when the pid no longer exists, has exited, or has no threads and no main
        /// window. It polls every 200 ms and returns false on cancel, timeout or any other error.
        /// </summary>
        private static bool WaitForCdrExit(int pid, int timeoutMs, UpdaterWindow ui)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    if (p.HasExited) return true;
                    try
                    {
                        if (p.Threads.Count == 0 && p.MainWindowHandle == IntPtr.Zero)
                        {
                            Log("pid is a zombie, continue");
                            return true;
                        }
                    }
                    catch { }
                    // The waiting view is shown only when the process is really still alive.
                    if (ui != null) ui.SetWaiting("");
                    Log("waiting for CDR pid=" + pid);
                    Stopwatch sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        if (ui != null && ui.IsCancelled) { Log("wait cancelled by user"); return false; }
                        try
                        {
                            p.Refresh();
                            if (p.HasExited) return true;
                            if (p.Threads.Count == 0 && p.MainWindowHandle == IntPtr.Zero)
                            {
                                Log("pid became zombie, continue");
                                return true;
                            }
                        }
                        catch (ArgumentException) { return true; }
                        catch { return false; }
                        Thread.Sleep(200);
                    }
                    return false;
                }
            }
            catch (ArgumentException) { return true; }
            catch (Exception e) { Log("wait error: " + e.Message); return false; }
        }

        /// <summary>
        /// Tries to copy up to 15 times, one second apart, so a locked target gets about 15 seconds
        /// before an IOException carrying the last error is thrown.
        /// </summary>
        private static void ReplaceWithRetry(string source, string target)
        {
            Exception last = null;
            for (int i = 0; i < 15; i++)
            {
                try
                {
                    File.Copy(source, target, true);
                    return;
                }
                catch (Exception e)
                {
                    last = e;
                    // Only at the sixth failure: the target is renamed to .old- plus a stamp and
                    // the copy retried. A file that cannot be overwritten can sometimes still be
                    // renamed; the .old- file is left for CleanOldUpdateFiles.
                    if (i == 5 && File.Exists(target))
                    {
                        try
                        {
                            string old = target + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                            File.Move(target, old);
                            File.Copy(source, target, true);
                            Log("replace by rename: " + target + " -> " + old);
                            return;
                        }
                        catch { }
                    }
                    Thread.Sleep(1000);
                }
            }
            throw new IOException("无法替换文件（可能仍被占用）：" + (last != null ? last.Message : ""));
        }

        /// <summary>
        /// Builds the uppercase hex digest and compares it with the trimmed expected value,
        /// ignoring case. A null expected becomes an empty string, and any read or hash error
        /// returns false.
        /// </summary>
        private static bool Sha256Equals(string file, string expected)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(file))
                {
                    byte[] hash = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash) sb.Append(b.ToString("X2"));
                    return string.Equals(sb.ToString(), (expected ?? "").Trim(),
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Appends a timestamped line, creating the folder first; every error is swallowed so
        /// logging never breaks an update.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_log));
                File.AppendAllText(_log,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n",
                    new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Information box used for success text and fatal errors; nothing is shown in silent mode,
        /// and display errors are ignored.
        /// </summary>
        private static void Notify(string text)
        {
            if (_silent) return;
            try
            {
                System.Windows.Forms.MessageBox.Show(text, "Start 在线更新",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1,
                    System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
            }
            catch { }
        }

        /// <summary>
        /// With a window, the text goes to SetError on the window; otherwise a warning box is shown
        /// unless silent.
        /// </summary>
        private static void NotifyError(UpdaterWindow ui, string text)
        {
            if (ui != null)
            {
                ui.SetError(text);
                return;
            }
            if (_silent) return;
            try
            {
                System.Windows.Forms.MessageBox.Show(text, "Start 在线更新",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1,
                    System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
            }
            catch { }
        }
    }
}
