/*
 * Builds one compatibility snapshot per process from the running CorelDRAW application, caches it
 * in a static field, and lets commands check feature tags against it before they run. Ensure must
 * succeed first: until it does, AllowsFeature lets every tag through and the messages report that
 * compatibility is not initialized. Safe mode is a per-major-version flag file whose mere presence
 * turns it on. Ensure reads that file once, so changing it later does not alter the cached
 * snapshot. Diagnostics append to compat.log, and logging failures are swallowed so that they
 * never break a command.
 */
using System;
using System.IO;
using System.IO.Compression;
using Corel.Interop.VGCore;

namespace Start.Core.Cdr
{
    /// <summary>
    /// CDR 兼容体系入口：
    ///   - 用“用户实际打开的 CDR”探测版本与能力；
    ///   - 按版本映射功能开关；
    ///   - 提供手动安全模式。
    /// </summary>
    public static class CdrCompatibility
    {
        private static CdrCompatibilityState _current;
        private static readonly object _gate = new object();

        /// <summary>当前会话已确认的兼容快照（可能为 null，代表尚未初始化）。</summary>
        public static CdrCompatibilityState Current { get { return _current; } }

        /// <summary>
        /// 建立兼容快照；已建立时返回缓存结果。
        /// </summary>
        public static CdrCompatibilityState Ensure(object app)
        {
            // This is an unlocked fast path. The second check inside the lock stops two threads
            // from both building a snapshot.
            if (_current != null)
                return _current;

            lock (_gate)
            {
                if (_current != null)
                    return _current;

                try
                {
                    var cdr = app as Corel.Interop.VGCore.Application;
                    // An object that is not a CorelDRAW application yields null and caches
                    // nothing, so a later call can try again.
                    if (cdr == null)
                        return null;

                    var host = CdrProbe.BuildAddonHost(cdr);
                    var caps = CdrProbe.BuildCapabilities(host.MajorVersion, host.Version);
                    // The profile attached to the capabilities is preferred, and the catalog
                    // lookup by major version is the fallback.
                    var profile = caps.Profile ?? CdrVersionCatalog.ForMajor(host.MajorVersion);
                    bool safe = ReadSafeMode(host.MajorVersion);

                    var state = new CdrCompatibilityState
                    {
                        Host = host,
                        Capabilities = caps,
                        Profile = profile,
                        SafeMode = safe
                    };
                    state.Summary = string.Format(
                        "兼容体系: {0}；能力={1}；安全模式={2}",
                        profile, caps.Caps, safe ? "开" : "关");
                    // The field is assigned only after Summary is filled in, so fast-path readers
                    // see a complete state.
                    _current = state;

                    Log(state.Summary);
                    try { AppGuard.Breadcrumb(state.Summary); } catch { }
                    return state;
                }
                catch (Exception ex)
                {
                    // Only the first line of the error message is logged. Null is returned without
                    // caching, so the next call retries the whole probe.
                    try { Log("兼容体系初始化失败: " + ex.Message.Split('\n')[0]); } catch { }
                    return null;
                }
            }
        }

        /// <summary>命令启动前复核：当前画像是否允许该标签这次执行。</summary>
        public static bool AllowsFeature(string tag)
        {
            return AllowsFeature(tag, true);
        }

        public static bool AllowsFeature(string tag, bool log)
        {
            var state = _current;
            // No snapshot means no blocking, which keeps commands usable if initialization failed.
            if (state == null)
                return true; // 尚未初始化不拦截
            bool ok = state.Allows(tag);
            if (!ok && log)
                Log("兼容拦截: " + tag + "；" + CdrFeaturePolicy.Explain(tag));
            return ok;
        }

        /// <summary>返回给用户的友好提示文案。</summary>
        public static string BlockMessage(string tag)
        {
            string name = tag;
            try
            {
                var fd = FunctionCatalog.Find(tag);
                if (fd != null && !string.IsNullOrEmpty(fd.Name))
                    name = fd.Name;
            } catch { }

            var state = _current;
            // Falls back to generic version text when there is no snapshot or profile.
            string ver = state != null && state.Profile != null ? state.Profile.DisplayName : "当前 CDR 版本";
            return "「" + name + "」已按兼容安全模式暂时关闭；版本：" + ver + "，详情见 compat.log。";
        }

        /// <summary>版本化记录：每次真正执行前追加一行。</summary>
        public static void NoteFeatureExecution(string tag)
        {
            var state = _current;
            string line = "功能执行: " + tag + "；" + (state != null ? state.Summary : "兼容未初始化");
            Log(line);
            try { AppGuard.Breadcrumb(line); } catch { }
        }

        public static bool ReadSafeMode(int major)
        {
            try
            {
                // Any IO error counts as safe mode off.
                return File.Exists(SafeFlagPath(major));
            }
            catch { return false; }
        }

        public static void SetSafeMode(int major, bool enabled)
        {
            try
            {
                string flag = SafeFlagPath(major);
                if (enabled)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(flag));
                    // The content is irrelevant, because ReadSafeMode only checks whether the file
                    // exists.
                    File.WriteAllText(flag, "1", System.Text.Encoding.UTF8);
                }
                else if (File.Exists(flag))
                {
                    File.Delete(flag);
                }
            }
            catch { }
        }

        /// <summary>
        /// For example, major 24 gives …\Start\compat\safe-24.flag under the local (non-roaming)
        /// app data folder.
        /// </summary>
        public static string SafeFlagPath(int major)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Start", "compat", "safe-" + major + ".flag");
        }

        /// <summary>
        /// The log lives under roaming app data, unlike the safe-mode flags, which are under local
        /// app data.
        /// </summary>
        public static string LogPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Start", "logs", "compat.log");
            }
        }

        private static void Log(string message)
        {
            try
            {
                string path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each line gets a local timestamp with milliseconds followed by two spaces and
                // the message.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine;
                File.AppendAllText(path, line, System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
