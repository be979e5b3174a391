/*
 * Saves and restores workspace layouts in lettered slots by copying the host application's
 * workspace files, reached through a late-bound app object. Save finds the active workspace's
 * .cdws file across candidate directories and copies it into the user workspace directory as
 * Start_<letter>.cdws. Apply then activates a loaded workspace of that name. Both return null on
 * success and a message string otherwise, and they log each step. A saved file the host has not
 * loaded yet can only be switched to after a restart, which both methods report.
 */
using System;
using System.Collections.Generic;

namespace Start
{
    public static class WorkspaceSnapshot
    {
        // slot: a~z/A~Z -> 存盘为 Start_A ~ Start_Z
        private static string WsName(char slot)
        {
            // Upper-casing folds the slot, so 'b' and 'B' both map to "Start_B"; nothing limits
            // the slot to letters.
            return "Start_" + char.ToUpper(slot);
        }

        private static void Log(string msg)
        {
            // Logging failures are swallowed, so a broken log file never interrupts a save or
            // apply.
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(FavoritesStore.Dir, "layout.log"),
                    DateTime.Now.ToString("HH:mm:ss ") + msg + Environment.NewLine);
            }
            catch { }
        }

        // ---------- 工作区目录 ----------
        private static List<string> CandidateDirs(dynamic app)
        {
            // List order is search priority: the user workspace path first, then Draw\Workspace
            // under the setup path. Each property read is guarded separately, so one failing read
            // does not lose the other directory.
            var dirs = new List<string>();
            try { Add(dirs, (string)app.UserWorkspacePath); } catch { }
            try
            {
                string up = (string)app.SetupPath;
                if (!string.IsNullOrWhiteSpace(up))
                    Add(dirs, System.IO.Path.Combine(up.TrimEnd('\\', '/'), "Draw", "Workspace"));
            }
            catch { }
            return dirs;
        }

        private static void Add(List<string> dirs, string p)
        {
            // The duplicate check is exact and case-sensitive, and blank paths are dropped.
            if (!string.IsNullOrWhiteSpace(p) && !dirs.Contains(p))
                dirs.Add(p);
        }

        // 工作区文件优先存放在同一目录中，并以工作区名称命名。
        private static string FindWorkspaceFile(dynamic app, string workspaceName)
        {
            foreach (var dirObj in CandidateDirs(app))
            {
                // Because app is dynamic, the CandidateDirs call is bound at runtime and yields
                // dynamic items, hence the cast.
                string dir = (string)dirObj;
                if (!System.IO.Directory.Exists(dir)) continue;

                string named = System.IO.Path.Combine(dir, workspaceName + ".cdws");
                if (System.IO.File.Exists(named)) return named;

                // 兼容旧版本已经保存但文件名不完全一致的情况。
                try
                {
                    // This recursive name match is a fallback. An enumeration error abandons only
                    // this directory's search and moves on to the next candidate.
                    foreach (string file in System.IO.Directory.EnumerateFiles(dir, "*.cdws", System.IO.SearchOption.AllDirectories))
                    {
                        if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(file), workspaceName, StringComparison.OrdinalIgnoreCase))
                            return file;
                    }
                }
                catch { }
            }
            return null;
        }

        private static dynamic FindLoaded(dynamic app, string name)
        {
            try
            {
                // Names match case-insensitively and null entries are skipped. An enumeration
                // error is logged and treated as not found.
                foreach (dynamic w in (System.Collections.IEnumerable)app.Workspaces)
                {
                    if (w != null && string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))
                        return w;
                }
            }
            catch (Exception ex) { Log("枚举工作区异常: " + ex.Message); }
            return null;
        }

        // ---------- 保存：整本工作区另存为 Start_X.cdws ----------
        public static string Save(dynamic app, char slot)
        {
            try
            {
                // 1) 在候选工作区目录中查找当前工作区文件
                string active = (string)app.ActiveWorkspace.Name;
                string src = (string)FindWorkspaceFile(app, active);
                Log("Save " + slot + " active=" + active + " src=" + (src ?? "<null>"));
                if (src == null)
                    return "找不到当前工作区「" + active + "」的 .cdws 文件，无法保存。";

                // 2) 存到用户工作区目录，文件名 = Start_A.cdws
                string userDir = app.UserWorkspacePath;
                // 确保用户工作区目录存在
                if (!System.IO.Directory.Exists(userDir)) System.IO.Directory.CreateDirectory(userDir);
                // Slot 'c' gives <userDir>\Start_C.cdws, overwriting any earlier save in that
                // slot.
                string dst = System.IO.Path.Combine(userDir, WsName(slot) + ".cdws");
                // 直接复制工作区文件落盘（覆盖已有文件）；当前工作区就是该布局时源即目标，无需复制。
                if (!string.Equals(System.IO.Path.GetFullPath(src), System.IO.Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                    System.IO.File.Copy(src, dst, true);

                // 3) 该布局已加载时返回 null；否则提示需要重启后才能切换
                dynamic existing = FindLoaded(app, WsName(slot));
                bool alreadyLoaded = (existing != null);
                Log("Save ok -> " + dst + " alreadyLoaded=" + alreadyLoaded);
                // "__NEED_RESTART__" is a marker for the caller rather than a message: the file is
                // on disk, but the host has no workspace of that name loaded.
                return alreadyLoaded ? null : "__NEED_RESTART__";
            }
            catch (Exception ex)
            {
                Log("Save 异常: " + ex);
                // Any failure, such as a missing active workspace, is returned as the exception
                // message instead of being thrown.
                return ex.Message;
            }
        }

        // ---------- 应用：按内存里已加载的布局名称切换 ----------
        public static string Apply(dynamic app, char slot, out bool needRestart)
        {
            needRestart = false;
            try
            {
                string n = WsName(slot);
                dynamic coll = FindLoaded(app, n);
                if (coll != null)
                {
                    // 激活已加载的工作区
                    coll.Activate();
                    Log("Activate OK: " + n);
                    return null;
                }

                // 布局未加载进内存时，才退化为提示重启
                string userPath = (string)app.UserWorkspacePath;
                // Only the user workspace directory is checked here, unlike Save's search for the
                // source across all candidate directories.
                if (System.IO.File.Exists(System.IO.Path.Combine(userPath, n + ".cdws")))
                {
                    needRestart = true;
                    Log("Apply: " + n + " 已存盘但未加载，需重启");
                    return "布局 " + char.ToUpper(slot) + " 已保存，请重启一次 CDR 后即可即时切换。";
                }
                // When the slot is neither loaded nor saved, needRestart stays false.
                return "布局 " + char.ToUpper(slot) + " 尚未保存（请先右键该字母保存当前布局）。";
            }
            catch (Exception ex)
            {
                Log("Apply 异常: " + ex);
                return ex.Message;
            }
        }
    }
}
