/*
 * Records managed and native failures of the plugin and its host process as text logs under the
 * roaming AppData folder, then turns those logs into crash reports and a size-capped zip bundle.
 * Install must run first: it fixes the log folder, writes a session marker with clean=0, and
 * attaches handlers for UI, AppDomain, task, first-chance and process-exit events plus a native
 * unhandled-exception filter. The handlers share an in-memory breadcrumb list and a list of recent
 * first-chance exceptions guarded by _gate, and serialize file writes under _ioGate, except the
 * native crash path, which writes without any lock. On a later start, a background pass finds
 * session files that never reached clean=1 and whose process is gone, and builds a previous-crash
 * report from the event log, WER folders, host temp files and the old activity log.
 * ExportDiagnostics packs logs, a text summary and the newest dumps into a zip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Start
{
    /// <summary>
    /// Start 插件的【全局崩溃/异常拦截与日志】模块。
    ///
    /// 目标：对叠加到 CorelDRAW 的插件，做到尽可能详细的退出/报错日志，
    /// 并且上下穷尽、不遗漏 —— 尽早注册、多层挂钩、双写日志、流式落盘。
    ///
    /// 覆盖面：
    ///  1. UI 线程未处理异常      : Application.DispatcherUnhandledException / Dispatcher.UnhandledException
    ///  2. 非 UI 线程未处理异常   : AppDomain.CurrentDomain.UnhandledException
    ///  3. 后台 Task 未观察异常   : TaskScheduler.UnobservedTaskException
    ///  4. 托管首次异常(含被吞掉的): AppDomain.FirstChanceException
    ///  5. 进程退出痕迹           : ProcessExit（记录正常退出 / 被强杀的会话）
    ///  6. Windows 崩溃事件 / CorelDRAW crashpad 日志 / minidump 附录
    ///  7. 原生崩溃               : SetUnhandledExceptionFilter + minidump，另开启 WER LocalDumps 作为补充。
    /// </summary>
    public static class AppGuard
    {
        // ------------------------------------------------------------
        // 公共状态
        // ------------------------------------------------------------
        private static readonly object _gate = new object();
        /// <summary>
        /// Serializes every locked file append and whole-file write. It is kept apart from _gate so
        /// updating the in-memory lists never waits on disk. Breadcrumb releases _gate before
        /// AppendActivity takes _ioGate, so the two locks are never held together.
        /// </summary>
        private static readonly object _ioGate = new object();
        /// <summary>
        /// Set once under _gate. Later Install calls return early, so no handler is attached twice.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Set by OnDomainException and OnNativeCrash and read by OnProcessExit. While it is true
        /// the exit handler leaves the session file at clean=0, so the next start also treats this
        /// session as unclean.
        /// </summary>
        private static bool _crashObserved;          // 捕获到托管未处理异常后置位，用于区分正常 exit

        // 最近操作轨迹（节流落盘）。这是判断“是不是插件导致”的最可靠证据之一。
        private static readonly List<string> _breadcrumbs = new List<string>();
        /// <summary>
        /// When the 241st entry arrives, Breadcrumb removes the oldest one so the list stays at
        /// 240. The activity file on disk has no entry cap and is rolled by size instead.
        /// </summary>
        private const int MaxBreadcrumbs = 240;
        /// <summary>
        /// Holds the newest stamped breadcrumb, which is copied into every error entry and crash
        /// header. Crash paths read it without taking _gate.
        /// </summary>
        private static string _lastBreadcrumb = "";

        // 最近托管异常（含被吞掉的 FirstChance），随崩溃报告一起落盘
        private static readonly List<string> _recentExceptions = new List<string>();
        /// <summary>
        /// The first-chance list is trimmed from the front the same way as the breadcrumbs. The
        /// crash report's section title quotes this limit of 80.
        /// </summary>
        private const int MaxRecentExceptions = 80;

        /// <summary>
        /// UTF-8 without a byte-order mark. Every file this class writes through the helpers uses
        /// it, so appended pieces carry no BOM.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Size of the tail read from logs into reports: 48 × 1024 = 49152 bytes, counted back from
        /// the end of the file.
        /// </summary>
        private const int MaxTextTailBytes = 48 * 1024;
        /// <summary>
        /// Caps both the number of matching event-log entries and the number of host temp files
        /// that a previous-crash report lists.
        /// </summary>
        private const int MaxEventMessages = 16;
        /// <summary>
        /// Set lazily by EnsureLogDir. Every other path here is built from it.
        /// </summary>
        private static string _logDir;
        /// <summary>
        /// Per-run marker file, named from pid and start time by StartSession. It stays null if
        /// StartSession failed, and then WriteSessionFile writes nothing.
        /// </summary>
        private static string _sessionPath;
        /// <summary>
        /// Per-pid activity log. Until StartSession sets it, AppendActivity drops lines, so
        /// breadcrumbs then stay in memory only.
        /// </summary>
        private static string _activityPath;
        private static DateTime _sessionStart;
        private static int _pid;
        /// <summary>
        /// Counts activity appends so the size check in AppendActivity runs only on every 200th
        /// write.
        /// </summary>
        private static int _activityWriteCount;

        // 原生崩溃拦截（Structured Exception Handling）
        private delegate int NativeExceptionFilter(IntPtr exceptionPointers);

        /// <summary>
        /// Returns the previously installed top-level filter. Install keeps it in
        /// _previousNativeFilter so OnNativeCrash can pass the exception on.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr SetUnhandledExceptionFilter(NativeExceptionFilter filter);
        /// <summary>
        /// Returns the OS thread id, which differs from the managed ManagedThreadId. The minidump
        /// and the native crash text both need the OS id.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        /// <summary>
        /// The exception information is passed by ref so the dump records the faulting thread and
        /// its context.
        /// </summary>
        [DllImport("dbghelp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, IntPtr hFile,
            uint dumpType, ref MINIDUMP_EXCEPTION_INFORMATION exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        // SEH 原生结构
        [StructLayout(LayoutKind.Sequential)]
        private struct EXCEPTION_POINTERS
        {
            /// <summary>
            /// Mirrors the Win32 EXCEPTION_POINTERS: a pointer to the exception record, then a
            /// pointer to the CPU context. Only the record pointer is read here.
            /// </summary>
            public IntPtr ExceptionRecord;
            public IntPtr ContextRecord;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EXCEPTION_RECORD
        {
            /// <summary>
            /// Field order mirrors the Win32 EXCEPTION_RECORD. Sequential layout lets the IntPtr
            /// fields take their natural alignment on 32-bit and 64-bit builds.
            /// </summary>
            public uint ExceptionCode;
            public uint ExceptionFlags;
            public IntPtr ExceptionRecord;
            public IntPtr ExceptionAddress;
            public uint NumberParameters;
            /// <summary>
            /// Fixed at 15 slots, the Win32 maximum for exception parameters. For an access
            /// violation, slot 0 holds the operation kind and slot 1 the target address, which
            /// OnNativeCrash prints.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public IntPtr[] ExceptionInformation;
        }

        /// <summary>
        /// Pack = 4 matches the 4-byte packing that dbghelp declares for this structure. On 64-bit,
        /// the pointer therefore follows ThreadId with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct MINIDUMP_EXCEPTION_INFORMATION
        {
            public uint ThreadId;
            public IntPtr ExceptionPointers;
            /// <summary>
            /// Marshalled as a 4-byte Win32 BOOL. False tells dbghelp that ExceptionPointers is an
            /// address inside this process.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool ClientPointers;
        }

        /// <summary>
        /// Managed copy of the three record fields the crash text needs. They stay zero or null
        /// when the record cannot be read.
        /// </summary>
        private sealed class ExceptionRecordInfo
        {
            public uint Code;
            public IntPtr Address;
            public IntPtr[] Information;
        }

        // MiniDumpWriteDump 类型
        private const uint MiniDumpWithHandleData = 0x00000004;
        private const uint MiniDumpScanMemory = 0x00000010;
        private const uint MiniDumpWithUnloadedModules = 0x00000020;
        private const uint MiniDumpWithIndirectlyReferencedMemory = 0x00000040;
        private const uint MiniDumpWithThreadInfo = 0x00001000;
        /// <summary>
        /// Bitwise OR of single-bit dump options: handle data, scanned memory, the unloaded-module
        /// list, memory referenced from stacks, and thread info.
        /// </summary>
        private const uint NativeDumpFlags = MiniDumpWithHandleData | MiniDumpScanMemory |
            MiniDumpWithUnloadedModules | MiniDumpWithIndirectlyReferencedMemory | MiniDumpWithThreadInfo;

        // 防止 SEH 过滤器重入（极少数 C++ 过滤器会递归触发）
        private static int _nativeCrashWriting;
        // 保留委托对象，以防被 SetUnhandledExceptionFilter 底层 GC 回收
        private static NativeExceptionFilter _nativeFilter;
        // 安装前已存在的顶层过滤器（宿主自身的崩溃上报），崩溃时继续调用
        private static IntPtr _previousNativeFilter;

        /// <summary>
        /// Because it goes through EnsureLogDir, reading this property creates the log folder if
        /// needed.
        /// </summary>
        public static string LogDirectory
        {
            get { return EnsureLogDir(); }
        }

        // ------------------------------------------------------------
        // 最近一次崩溃报告路径（供 UI 一键复制/打开）
        // ------------------------------------------------------------
        public static string LastCrashReportPath
        {
            get
            {
                try
                {
                    // Returns the path of the pointer file, not of the report it names, or an
                    // empty string when no crash has been recorded yet or the lookup throws.
                    string ptr = Path.Combine(EnsureLogDir(), "latest-crash.txt");
                    return File.Exists(ptr) ? ptr : "";
                }
                catch { return ""; }
            }
        }

        // ------------------------------------------------------------
        // 一键复制：打包成 zip（含崩溃文件/dump）放到 AppData\Start\diagnostics\，返回 zip 路径
        // ------------------------------------------------------------
        public static string DiagnosticsDirectory
        {
            get
            {
                try
                {
                    // The folder is created on every read. If that fails the temp folder is
                    // returned instead, so callers always get a usable path.
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Start", "diagnostics");
                    Directory.CreateDirectory(dir);
                    return dir;
                }
                catch { return Path.GetTempPath(); }
            }
        }

        /// <summary>
        /// Builds the summary text first, then lists the files to include, and only then opens the
        /// zip and writes entries. It returns the zip path, or an empty string after any exception,
        /// which also goes through Report into the error log. The name is stamped to the second; if
        /// a zip of that name already exists, ZipFile.Open in Create mode throws and the method
        /// returns an empty string.
        /// </summary>
        public static string ExportDiagnostics(string reason)
        {
            try
            {
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string target = Path.Combine(DiagnosticsDirectory, "Start诊断-" + stamp + ".zip");
                string summary = BuildDiagnosticSummary(reason);

                List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
                // At most the 60 newest *.log files, each up to 8 MiB and together up to 24 MiB.
                // An oversized file is skipped rather than ending the scan. For example, with
                // sizes of 20, 5 and 3 MiB, the first is dropped and the other two fit, for 8 MiB
                // in total.
                AddDiagnosticSource(files, "plugin-logs", EnsureLogDir(), "*.log", 8L * 1024 * 1024, 60, 24L * 1024 * 1024);
                // The .txt files get a tighter budget of 8 files and 4 MiB in total. They share
                // the plugin-logs prefix with the .log files, so they land in the same zip folder.
                AddDiagnosticSource(files, "plugin-logs", EnsureLogDir(), "*.txt", 8L * 1024 * 1024, 8, 4L * 1024 * 1024);

                // The update state lives under the local AppData folder, while the plugin logs
                // live under the roaming one.
                string updateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Start", "update");
                AddDiagnosticFile(files, "update", Path.Combine(updateDir, "updater.log"));
                AddDiagnosticFile(files, "update", Path.Combine(updateDir, "pending-update.txt"));
                // AddDiagnosticFile silently skips any of these files that does not exist.
                AddDiagnosticFile(files, "installer", Path.Combine(Path.GetTempPath(), "StartSetup.log"));

                using (ZipArchive zip = ZipFile.Open(target, ZipArchiveMode.Create))
                {
                    // The summary is the first entry. Encoding.UTF8.GetBytes returns the bytes
                    // without a preamble.
                    WriteDiagnosticEntry(zip, "summary.txt", Encoding.UTF8.GetBytes(summary ?? ""));
                    WriteDiagnosticEntry(zip, "诊断说明.txt", Encoding.UTF8.GetBytes(
                        "Start 诊断包\r\n" +
                        "1. 先看 summary.txt 的“最近崩溃与归因”，其中已带故障模块和最近操作。\r\n" +
                        "2. plugin-logs 下是插件日志、activity 操作轨迹、crash / native-crash 现场。\r\n" +
                        "3. 同目录的 .dmp 用 WinDbg / Visual Studio 打开调用栈，优先确认故障模块。\r\n" +
                        "4. 若故障模块是 Layout/原内核 系列，优先检查排料 job、参数和内核版本；\r\n" +
                        "   若是 Start.dll，优先检查最近操作轨迹和 Start 托管栈。\r\n" +
                        "5. 诊断包只包含本地日志、崩溃信息和必要 dump，不会自动上传。\r\n"));

                    // Each file is read inside its own try, so a locked or vanished file drops
                    // only its own entry. The read is capped again at 8 MiB because the file may
                    // have grown since it was measured. Files that come back empty are left out.
                    foreach (KeyValuePair<string, string> item in files)
                    {
                        try
                        {
                            byte[] bytes = ReadDiagnosticBytes(item.Value, 8L * 1024 * 1024);
                            if (bytes == null || bytes.Length == 0)
                            {
                                continue;
                            }
                            WriteDiagnosticEntry(zip, item.Key, bytes);
                        }
                        catch
                        {
                        }
                    }

                    // At most two dumps are considered: the newest one written by the native
                    // filter in the log folder, and the newest one in the WER dumps subfolder.
                    List<string> dumpCandidates = new List<string>();
                    string nativeDump = NewestFile(EnsureLogDir(), "native-crash-*.dmp");
                    if (nativeDump != null)
                    {
                        dumpCandidates.Add(nativeDump);
                    }
                    string werDump = NewestFile(Path.Combine(EnsureLogDir(), "dumps"), "*.dmp");
                    if (werDump != null && !dumpCandidates.Contains(werDump))
                    {
                        dumpCandidates.Add(werDump);
                    }

                    // Each dump may be at most 32 MiB, and together they may not exceed 48 MiB.
                    // For example, with a 30 MiB native dump and a 25 MiB WER dump, the first fits
                    // and the second would bring the total to 55 MiB, so it is skipped and listed
                    // in the note entry.
                    long totalDumpBudget = 48L * 1024 * 1024;
                    long dumpBytes = 0;
                    List<string> skipped = new List<string>();
                    foreach (string dump in dumpCandidates)
                    {
                        long size = new FileInfo(dump).Length;
                        if (size > 32L * 1024 * 1024 || dumpBytes + size > totalDumpBudget)
                        {
                            skipped.Add("未放入（过大或超出总预算）：" + dump + "，大小 " + size + " 字节");
                            continue;
                        }
                        byte[] bytes = ReadDiagnosticBytes(dump, 32L * 1024 * 1024);
                        if (bytes != null)
                        {
                            WriteDiagnosticEntry(zip, "dumps/" + Path.GetFileName(dump), bytes);
                            // The budget advances by the size measured before reading, not by the
                            // number of bytes read.
                            dumpBytes += size;
                        }
                    }
                    if (skipped.Count > 0)
                    {
                        WriteDiagnosticEntry(zip, "dumps/说明.txt", Encoding.UTF8.GetBytes(string.Join("\r\n", skipped.ToArray())));
                    }
                }

                // Logged after the zip is disposed, so this breadcrumb goes to the activity log
                // but not into the zip just written.
                Breadcrumb("诊断包已导出: " + target);
                return target;
            }
            catch (Exception ex)
            {
                Report("导出诊断包", ex);
                return "";
            }
        }

        public static string OpenDiagnosticsDirectory()
        {
            try
            {
                string dir = DiagnosticsDirectory;
                // The folder path is wrapped in quotes so paths with spaces reach explorer as a
                // single argument. Any failure returns an empty string.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
                return dir;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Each section helper catches its own errors and returns text, so a failing source shows
        /// its message inside the summary instead of aborting the export. A null reason is shown as
        /// a user-initiated export.
        /// </summary>
        private static string BuildDiagnosticSummary(string reason)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Start 诊断包");
            sb.AppendLine("生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("导出原因: " + (reason ?? "用户主动导出"));
            sb.AppendLine();
            AppendSection(sb, "环境", EnvironmentSnapshot());
            AppendSection(sb, "最近操作", SnapshotBreadcrumbs());
            AppendSection(sb, "最近异常", SnapshotRecentExceptions());
            AppendSection(sb, "最近崩溃与归因", BuildCrashForensicsSummary());
            AppendSection(sb, "最近错误日志", ReadLatestErrorLogTail());
            AppendSection(sb, "更新状态", ReadPendingUpdateState());
            return sb.ToString();
        }

        /// <summary>
        /// Puts together the pointer file, then up to three of the newest crash text files, and
        /// finally prepends a one-line classification of all that text. Errors while listing files
        /// leave that part empty, and other errors are noted at the end.
        /// </summary>
        private static string BuildCrashForensicsSummary()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                string latest = Path.Combine(EnsureLogDir(), "latest-crash.txt");
                if (File.Exists(latest))
                {
                    sb.AppendLine("最近崩溃指针：");
                    sb.AppendLine(ReadFileTail(latest, 4096).Trim());
                    sb.AppendLine();
                }

                List<string> crashFiles = new List<string>();
                try
                {
                    // The pattern matches crash-, previous-crash- and native-crash-*.txt files.
                    // The pointer file and .dmp files are excluded because they are not report
                    // text.
                    foreach (string file in Directory.GetFiles(EnsureLogDir(), "*crash*", SearchOption.TopDirectoryOnly))
                    {
                        string name = Path.GetFileName(file);
                        if (name.Equals("latest-crash.txt", StringComparison.OrdinalIgnoreCase) ||
                            name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        crashFiles.Add(file);
                    }
                }
                catch { }
                // Comparing b against a sorts in descending order of last write time, so index 0
                // is the newest file.
                crashFiles.Sort((a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                if (crashFiles.Count == 0)
                {
                    sb.AppendLine("没有找到崩溃现场文本。若刚发生崩溃，请把本诊断包连同 CorelDRAW 的 WER / crashpad 一起提供。");
                }
                else
                {
                    for (int i = 0; i < Math.Min(3, crashFiles.Count); i++)
                    {
                        try
                        {
                            sb.AppendLine("===== 崩溃现场 " + (i + 1) + " =====");
                            sb.AppendLine("文件: " + crashFiles[i]);
                            sb.AppendLine("修改时间: " + File.GetLastWriteTime(crashFiles[i]).ToString("yyyy-MM-dd HH:mm:ss.fff"));
                            sb.AppendLine(ReadFileTail(crashFiles[i], MaxTextTailBytes));
                            sb.AppendLine();
                        }
                        catch { }
                    }
                }

                // The classifier sees everything gathered so far, the pointer text included. Its
                // verdict is inserted at position 0 so it appears above the evidence.
                string evidence = sb.ToString();
                sb.Insert(0,
                    "初步归因（仅基于文本证据）：" + ClassifyCrashEvidence(evidence) + "\r\n" +
                    "深入定位：优先用同目录下的 .dmp 打开调用栈；本诊断包不会自动上传。\r\n\r\n");
            }
            catch (Exception ex)
            {
                sb.AppendLine("读取最近崩溃现场失败: " + ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks are ordered: kernel module, then Start module, then kernel names anywhere in the
        /// text, then unclean-only without a Start stack, then a Start stack, then a host module,
        /// then the fallback. For example, text with a host fault module and a line "at Start.Foo("
        /// reaches the Start-stack verdict before the host verdict, because stackHasStart is tested
        /// first.
        /// </summary>
        private static string ClassifyCrashEvidence(string evidence)
        {
            if (string.IsNullOrEmpty(evidence))
            {
                return "没有可用文本证据。";
            }
            string text = evidence;
            // Looks for the fault-module label that OnNativeCrash writes, followed by an ASCII or
            // full-width colon and one of the kernel DLL names.
            bool kernel = System.Text.RegularExpressions.Regex.IsMatch(text,
                "故障模块\\s*[:：]\\s*(Layout|cns2)\\.dll", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool plugin = System.Text.RegularExpressions.Regex.IsMatch(text,
                "故障模块\\s*[:：]\\s*Start\\.dll", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool host = System.Text.RegularExpressions.Regex.IsMatch(text,
                "故障模块\\s*[:：]\\s*(CorelDRW|CorelDRAW|VGCore|wpfhost)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // True if a stack line starts with the English or localized frame prefix followed by
            // "Start.", or if any "Start.Identifier(" call shape appears anywhere in the text.
            bool stackHasStart = System.Text.RegularExpressions.Regex.IsMatch(text,
                "(?m)^\\s*(?:在|at)\\s+Start\\.", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                System.Text.RegularExpressions.Regex.IsMatch(text, "Start\\.[A-Za-z_][\\w<>.]*\\(", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A plain case-insensitive substring test, so any mention of these names counts, not
            // only a fault-module line.
            bool kernelText = text.IndexOf("Layout.dll", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              text.IndexOf("cns2.dll", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              text.IndexOf("nest_host.py", StringComparison.OrdinalIgnoreCase) >= 0;
            // Matches the title line that WritePreviousSessionCrashReport puts into previous-crash
            // reports.
            bool uncleanOnly = text.IndexOf("上次会话异常结束", StringComparison.Ordinal) >= 0;

            if (kernel)
            {
                return "高概率是排料内核；故障模块直接指向 Layout/内核依赖 系列 DLL。先看 job 参数、内核版本、最近一次排料操作和 dump 栈。";
            }
            if (plugin)
            {
                return "高概率是 Start 插件代码；故障模块直接指向 Start.dll。先看最近操作轨迹和 Start 托管栈。";
            }
            if (kernelText)
            {
                return "可疑点在排料链路；文本里出现了排料内核 / 宿主。若故障模块不是 Start.dll，仍需 dump 栈确认是内核还是 CDR 调用方。";
            }
            if (uncleanOnly && !stackHasStart)
            {
                return "上次会话没有正常关闭，但没有故障模块或 Start 调用栈证据；可能是部署/手动强杀，不能直接认定是插件崩溃。先看活动轨迹末尾是否有排料/功能操作，再用 WER/dump 确认。";
            }
            if (stackHasStart)
            {
                return "可疑点在 Start 插件；文本里出现了 Start 调用栈，但故障模块未直接指向 Start.dll。";
            }
            if (host)
            {
                return "故障模块在 CorelDRAW 或其组件；如果最近操作包含 Start 功能，仍需结合 dump 栈判断是否由插件调用/COM 参数触发。";
            }
            return "文本未锁定故障模块；请用 dump、WER 和崩溃前后操作轨迹继续定位。";
        }

        private static string ReadPendingUpdateState()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Start", "update", "pending-update.txt");
                // Returns the whole file as text, or a fixed note when the file is absent. Read
                // errors are returned as a message.
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "没有待确认的更新状态。";
            }
            catch (Exception ex)
            {
                return "读取更新状态失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Adds pairs of zip entry name and source path to the list, without reading any contents.
        /// A missing folder or any listing error adds nothing.
        /// </summary>
        private static void AddDiagnosticSource(List<KeyValuePair<string, string>> list, string prefix, string dir, string pattern, long maxBytes, int maxFiles, long maxTotalBytes)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    return;
                }
                // The newest maxFiles files are chosen before the size filter runs, so files
                // skipped for size still use up slots.
                List<string> files = Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly)
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .Take(maxFiles)
                    .ToList();
                long total = 0;
                foreach (string file in files)
                {
                    try
                    {
                        long size = new FileInfo(file).Length;
                        // Skipping rather than stopping lets smaller, older files fill the space a
                        // large file left unused.
                        if (size > maxBytes || total + size > maxTotalBytes)
                        {
                            continue;
                        }
                        total += size;
                        list.Add(new KeyValuePair<string, string>(prefix + "/" + Path.GetFileName(file), file));
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// The zip entry name is the prefix plus the bare file name. An absent or empty path adds
        /// nothing.
        /// </summary>
        private static void AddDiagnosticFile(List<KeyValuePair<string, string>> list, string prefix, string file)
        {
            try
            {
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    list.Add(new KeyValuePair<string, string>(prefix + "/" + Path.GetFileName(file), file));
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the folder is missing, holds no match, or listing throws. Otherwise it
        /// returns the most recently written match.
        /// </summary>
        private static string NewestFile(string dir, string pattern)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    return null;
                }
                string[] files = Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly);
                if (files.Length == 0)
                {
                    return null;
                }
                Array.Sort(files, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                return files[0];
            }
            catch { return null; }
        }

        /// <summary>
        /// 带大小保护的诊断读取：最多读取 maxBytes 字节，避免 ReadAllBytes 吃光内存；
        /// 文件会被 CDR 持有时走共享读取，必要时返回半份内容也优于空包。
        /// </summary>
        private static byte[] ReadDiagnosticBytes(string file, long maxBytes)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return null;
            }
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The cast to int below relies on maxBytes staying small; callers pass 8 MiB or 32
                // MiB. A zero-length file returns an empty array, not null.
                long length = Math.Min(fs.Length, maxBytes);
                if (length <= 0)
                {
                    return new byte[0];
                }
                byte[] buffer = new byte[(int)length];
                int read = 0;
                // A single Read may return fewer bytes than requested, so it loops until the
                // buffer is full or the stream ends.
                while (read < buffer.Length)
                {
                    int r = fs.Read(buffer, read, buffer.Length - read);
                    if (r <= 0)
                    {
                        break;
                    }
                    read += r;
                }
                // If the file shrank while being read, only the bytes actually read are returned,
                // in a trimmed copy.
                if (read == buffer.Length)
                {
                    return buffer;
                }
                byte[] trimmed = new byte[read];
                Buffer.BlockCopy(buffer, 0, trimmed, 0, read);
                return trimmed;
            }
        }

        private static void WriteDiagnosticEntry(ZipArchive zip, string name, byte[] data)
        {
            try
            {
                // ZipArchive in Create mode allows only one open entry stream at a time. Disposing
                // the stream before the next CreateEntry keeps that rule, and any error drops only
                // this entry.
                ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                using (Stream stream = entry.Open())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch { }
        }

        // ------------------------------------------------------------
        // 安装入口：应用当前目录下的所有挂钩
        // ------------------------------------------------------------
        public static void Install()
        {
            // The lock guards only the flag. A second concurrent caller returns at once, possibly
            // before the first caller has attached any handler.
            lock (_gate)
            {
                if (_installed)
                {
                    return;
                }
                _installed = true;
            }

            // StartSession builds its paths from _logDir, so the folder must be resolved first.
            EnsureLogDir();
            StartSession();

            // 1. UI 线程未处理异常
            try
            {
                // Prefers the WPF application's dispatcher event. Without an Application,
                // Dispatcher.CurrentDispatcher returns or creates the dispatcher of the calling
                // thread, so only that thread's UI exceptions are covered.
                if (Application.Current != null)
                {
                    Application.Current.DispatcherUnhandledException += OnDispatcherException;
                }
                else
                {
                    Dispatcher.CurrentDispatcher.UnhandledException += OnDispatcherException;
                }
            }
            catch { }

            // 2. 非 UI 线程未处理异常
            try
            {
                AppDomain.CurrentDomain.UnhandledException += OnDomainException;
            }
            catch { }

            // 3. Task 未观察异常
            try
            {
                TaskScheduler.UnobservedTaskException += OnTaskException;
            }
            catch { }

            // 4. 首次异常(含被吞掉的，managed 代码唯一可能看到它们的机会)
            try
            {
                // Fires for every managed throw in the AppDomain, host code included, before any
                // catch runs. This is why OnFirstChanceException filters so early.
                AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
            }
            catch { }

            // 5. 进程退出痕迹
            try
            {
                // Runs only when the runtime shuts down normally. A killed process or a native
                // crash never reaches it, which is what leaves clean=0 behind.
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            }
            catch { }

            // 7. 原生崩溃 SEH（尽早挂，确保 native 栈溢出/AV 也能进日志）
            try
            {
                // Kept in a static field so the garbage collector cannot reclaim the delegate
                // while native code holds its function pointer.
                _nativeFilter = OnNativeCrash;
                _previousNativeFilter = SetUnhandledExceptionFilter(_nativeFilter);
            }
            catch { }

            // Registry setup runs after every handler is attached; its outcome is written as a
            // breadcrumb.
            TryEnableWerLocalDumps();
            Breadcrumb("AppGuard.Install 完成，开始监控");
        }

        /// <summary>
        /// Writes per-user WER LocalDumps keys so Windows itself saves dumps into the dumps
        /// subfolder when either named executable crashes. DumpCount 8 keeps at most eight dumps,
        /// and DumpType 1 asks for a mini dump. Any failure is only logged as a breadcrumb.
        /// </summary>
        private static void TryEnableWerLocalDumps()
        {
            try
            {
                string dumpRoot = Path.Combine(EnsureLogDir(), "dumps");
                Directory.CreateDirectory(dumpRoot);
                using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps"))
                {
                    if (root == null)
                    {
                        return;
                    }
                    // A per-executable subkey applies only when a process with exactly that image
                    // name crashes.
                    string[] names = new string[] { "CorelDRW.exe", "wpfhost.exe" };
                    foreach (string name in names)
                    {
                        using (Microsoft.Win32.RegistryKey key = root.CreateSubKey(name))
                        {
                            if (key == null)
                            {
                                continue;
                            }
                            key.SetValue("DumpFolder", dumpRoot, Microsoft.Win32.RegistryValueKind.ExpandString);
                            key.SetValue("DumpCount", 8, Microsoft.Win32.RegistryValueKind.DWord);
                            key.SetValue("DumpType", 1, Microsoft.Win32.RegistryValueKind.DWord);
                        }
                    }
                }
                Breadcrumb("WER LocalDumps 已开启: " + dumpRoot);
            }
            catch (Exception ex)
            {
                try { Breadcrumb("WER LocalDumps 开启失败: " + ex.Message); } catch { }
            }
        }

        // ------------------------------------------------------------
        // 最近操作轨迹
        // ------------------------------------------------------------
        // 供业务/窗口代码随手调用，记录“用户做了什么”
        public static void Breadcrumb(string action)
        {
            // Null or empty actions are ignored. Carriage returns and newlines become spaces, so
            // each breadcrumb stays a single line in the activity file. A stamped line has the
            // form "yyyy-MM-dd HH:mm:ss.fff [T7] action", where 7 is the managed thread id.
            try
            {
                if (string.IsNullOrEmpty(action))
                {
                    return;
                }
                action = action.Replace("\r", " ").Replace("\n", " ").Trim();
                string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [T" +
                    Thread.CurrentThread.ManagedThreadId + "] " + action;
                lock (_gate)
                {
                    _lastBreadcrumb = stamp;
                    _breadcrumbs.Add(stamp);
                    if (_breadcrumbs.Count > MaxBreadcrumbs)
                    {
                        // Removes only the surplus from the front, so the newest 240 entries stay
                        // in their original order.
                        _breadcrumbs.RemoveRange(0, _breadcrumbs.Count - MaxBreadcrumbs);
                    }
                }
                // The file append happens after _gate is released, so a slow disk never blocks
                // threads that only update the list.
                AppendActivity(stamp);
            }
            catch { }
        }

        // 供代码手动记录一个异常（例如 catch 块内想留痕）
        public static void Report(string where, Exception ex)
        {
            // The breadcrumb is written first, so the error entry's "latest action" line is this
            // report breadcrumb itself.
            Breadcrumb("异常上报: " + (where ?? "(未命名)"));
            WriteError(where, ex);
        }

        // ============================================================
        // 原生崩溃（SEH 未处理）过滤器
        //
        // Windows 在进程内任意线程抛出未处理 SEH（含 C++ 异常、栈溢出、访问冲突）时
        // 会在其他挂钩都失效后调用本过滤器。这是拿到原生崩溃最后一次机会写 minidump 的地方。
        // ============================================================
        private static int OnNativeCrash(IntPtr exceptionPointers)
        {
            // With no exception pointers, nothing is written and 0 lets the search for a handler
            // continue.
            if (exceptionPointers == IntPtr.Zero)
            {
                return 0;
            }
            // 防重入：极少数 C++ 运行库/原生过滤器会递归回调自己
            if (Interlocked.Exchange(ref _nativeCrashWriting, 1) != 0)
            {
                return 0;
            }
            string textPath = "";
            string dumpPath = "";
            try
            {
                // Set before any file work so that, should process exit still run, it does not
                // mark the session clean.
                _crashObserved = true;
                EnsureLogDir();
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                int pid = 0;
                // The pid is read fresh instead of from _pid so the file names stay correct even
                // if StartSession failed.
                try { pid = Process.GetCurrentProcess().Id; } catch { }
                // The text and dump files share one base name, stamped to the millisecond, for
                // example native-crash-yyyyMMdd-HHmmss-fff-pid4321 with .txt and .dmp extensions.
                textPath = Path.Combine(_logDir, "native-crash-" + stamp + "-pid" + pid + ".txt");
                dumpPath = Path.Combine(_logDir, "native-crash-" + stamp + "-pid" + pid + ".dmp");

                ExceptionRecordInfo exInfo = ReadExceptionRecord(exceptionPointers);
                string faultModule = DescribeModuleForAddress(exInfo.Address);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("============================================================");
                sb.AppendLine("Start 全局崩溃日志 — 原生崩溃现场（未处理的结构化异常）");
                sb.AppendLine("============================================================");
                sb.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.AppendLine("进程 PID: " + pid);
                sb.AppendLine("线程 ID: " + GetCurrentThreadId());
                sb.AppendLine("异常代码: 0x" + exInfo.Code.ToString("X8") + "  " + DescribeExceptionCode(exInfo.Code));
                sb.AppendLine("异常地址: " + DescribeAddress(exInfo.Address));
                sb.AppendLine("故障模块: " + faultModule);
                // For an access violation, slot 0 gives the operation: 0 read, 1 write, 8 execute,
                // any other value shown with its number. For example, slot 0 = 1 and slot 1 = 0x10
                // is printed as a write to address 0x10.
                if (exInfo.Code == 0xC0000005u && exInfo.Information != null && exInfo.Information.Length >= 2)
                {
                    long op = IntPtrToInt64(exInfo.Information[0]);
                    string opText = op == 0 ? "读取" : op == 1 ? "写入" : op == 8 ? "执行" : "操作" + op;
                    sb.AppendLine("访问类型: " + opText + "  目标地址: " + DescribeAddress(exInfo.Information[1]));
                }
                sb.AppendLine("插件: " + PluginIdentity());
                sb.AppendLine("进程: " + ProcessIdentity());
                sb.AppendLine("初步归因: " + ClassifyNativeFault(faultModule));
                sb.AppendLine("最近操作: " + _lastBreadcrumb);
                sb.AppendLine("本次操作轨迹文件: " + (_activityPath ?? "(未初始化)"));
                sb.AppendLine("Dump 文件: " + dumpPath + " (生成中)");
                sb.AppendLine();
                sb.AppendLine("说明：这条记录由 AppGuard 的原生异常过滤器在进程退出前直接写入；");
                sb.AppendLine("如果 minidump 生成失败，仍可用异常代码/故障模块和 activity 轨迹定位。");
                sb.AppendLine("注意：若崩溃时当前线程正持有日志锁，这里故意绕开锁直接写文件，避免二次死锁。");
                sb.AppendLine();
                // ReadFileTail opens the activity file with shared read-write access and takes no
                // lock, in keeping with the lock-free crash path.
                AppendSection(sb, "最近操作轨迹（activity 尾部）", ReadFileTail(_activityPath, MaxTextTailBytes));
                AppendSection(sb, "已加载模块（Start / CDR 相关）", ModuleSnapshot());
                // The text and the pointer file are written before the dump is attempted, so a
                // failure inside MiniDumpWriteDump still leaves the text report on disk.
                WriteAllTextNoLock(textPath, sb.ToString());
                WriteLatestNoLock(textPath);

                // The dump outcome and the dump file size, or the word for none, are appended to
                // the text report after the attempt.
                bool dumpOk = TryWriteNativeDump(exceptionPointers, dumpPath);
                string dumpNote = "\r\n------------------------------------------------------------\r\n" +
                    "minidump 生成结果: " + (dumpOk ? "成功" : "失败（可能 dbghelp 不可用或被安全软件拦截）") + "\r\n" +
                    "minidump 路径: " + dumpPath + "\r\n" +
                    "minidump 大小: " + (File.Exists(dumpPath) ? new FileInfo(dumpPath).Length + " 字节" : "无") + "\r\n";
                AppendAllTextNoLock(textPath, dumpNote);
                if (dumpOk && File.Exists(dumpPath))
                {
                    AppendAllTextNoLock(textPath, "minidump 已保留，可直接发给开发者分析。\r\n");
                }
            }
            catch { }
            finally
            {
                // Cleared even when writing threw, so a later unhandled native exception can be
                // recorded again.
                _nativeCrashWriting = 0;
            }

            // 先交给之前已安装的过滤器；没有时交由系统继续处理（WER 等），进程随后终止。
            IntPtr previous = _previousNativeFilter;
            if (previous != IntPtr.Zero)
            {
                try
                {
                    NativeExceptionFilter prev = (NativeExceptionFilter)Marshal.GetDelegateForFunctionPointer(previous, typeof(NativeExceptionFilter));
                    return prev(exceptionPointers);
                }
                catch { }
            }
            return 0; // EXCEPTION_CONTINUE_SEARCH
        }

        /// <summary>
        /// Follows two pointers: first the EXCEPTION_POINTERS block, then its record. A null record
        /// pointer or a marshalling error returns the info object with all fields zero.
        /// </summary>
        private static ExceptionRecordInfo ReadExceptionRecord(IntPtr exceptionPointers)
        {
            ExceptionRecordInfo info = new ExceptionRecordInfo();
            try
            {
                EXCEPTION_POINTERS native = (EXCEPTION_POINTERS)Marshal.PtrToStructure(exceptionPointers, typeof(EXCEPTION_POINTERS));
                if (native.ExceptionRecord == IntPtr.Zero)
                {
                    return info;
                }
                EXCEPTION_RECORD rec = (EXCEPTION_RECORD)Marshal.PtrToStructure(native.ExceptionRecord, typeof(EXCEPTION_RECORD));
                info.Code = rec.ExceptionCode;
                info.Address = rec.ExceptionAddress;
                info.Information = rec.ExceptionInformation;
            }
            catch { }
            return info;
        }

        // 写 minidump；返回是否成功创建且非空
        private static bool TryWriteNativeDump(IntPtr exceptionPointers, string dumpPath)
        {
            try
            {
                // FileMode.Create overwrites any file with the same name. The using block closes
                // the file after MiniDumpWriteDump returns.
                using (FileStream fs = new FileStream(dumpPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The unhandled-exception filter runs on the faulting thread, so the current
                    // OS thread id names the thread that failed. ClientPointers is false because
                    // the pointers belong to this process.
                    MINIDUMP_EXCEPTION_INFORMATION mei = new MINIDUMP_EXCEPTION_INFORMATION
                    {
                        ThreadId = GetCurrentThreadId(),
                        ExceptionPointers = exceptionPointers,
                        ClientPointers = false
                    };
                    uint pid = 0;
                    try { pid = (uint)Process.GetCurrentProcess().Id; } catch { }
                    IntPtr hProcess = IntPtr.Zero;
                    try { hProcess = Process.GetCurrentProcess().Handle; } catch { }
                    // Without a process handle no dump is attempted and false is returned.
                    if (hProcess == IntPtr.Zero)
                    {
                        return false;
                    }
                    return MiniDumpWriteDump(hProcess, pid, fs.SafeFileHandle.DangerousGetHandle(),
                        NativeDumpFlags, ref mei, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch { return false; }
        }

        private static string DescribeExceptionCode(uint code)
        {
            // Maps well-known Windows exception status codes to readable labels. Any other code
            // gets a generic label, while the hex value is still printed beside it.
            switch (code)
            {
                case 0xC0000005: return "ACCESS_VIOLATION（访问冲突）";
                case 0xC00000FD: return "STACK_OVERFLOW（栈溢出）";
                case 0xC0000409: return "STACK_BUFFER_OVERRUN / FAST_FAIL（快速失败）";
                case 0xC0000374: return "HEAP_CORRUPTION（堆损坏）";
                case 0xC0000602: return "FAIL_FAST_EXCEPTION";
                case 0xC000001D: return "ILLEGAL_INSTRUCTION（非法指令）";
                case 0x80000003: return "BREAKPOINT（断点异常）";
                case 0xE06D7363: return "C++ Exception（C++ 异常）";
                case 0xC0000025: return "NONCONTINUABLE_EXCEPTION（不可继续异常）";
                default: return "未知/其他原生异常";
            }
        }

        private static string ClassifyNativeFault(string faultModule)
        {
            // Tests substrings of the "Module+0xOffset" text in order: kernel DLLs, then
            // Start.dll, then host components, then any other module. For example,
            // "Start.dll+0x1A2B" gives the Start verdict. The "no module matched" text from
            // DescribeModuleForAddress is not empty, so it falls through to the final branch.
            if (string.IsNullOrEmpty(faultModule))
            {
                return "故障模块未知；请用 minidump 调用栈继续定位。";
            }
            if (faultModule.IndexOf("Layout.dll", StringComparison.OrdinalIgnoreCase) >= 0 ||
                faultModule.IndexOf("cns2.dll", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "高概率是排料内核；故障模块直接指向 " + faultModule + "。先看最近排料参数、job 文件和内核版本，再用 dump 栈确认。";
            }
            if (faultModule.IndexOf("Start.dll", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "高概率是 Start 插件原生代码；故障模块直接指向 " + faultModule + "。先看最近操作轨迹和 dump 栈。";
            }
            if (faultModule.IndexOf("CorelDRW", StringComparison.OrdinalIgnoreCase) >= 0 ||
                faultModule.IndexOf("CorelDRAW", StringComparison.OrdinalIgnoreCase) >= 0 ||
                faultModule.IndexOf("VGCore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                faultModule.IndexOf("wpfhost", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "故障模块在 CorelDRAW 或其组件（" + faultModule + "）；若最近操作是 Start 功能，仍需用 dump 栈判断是否由插件调用或 COM 参数触发。";
            }
            return "故障模块为 " + faultModule + "；文本无法确认是否由 Start 引起，请用 dump 栈和最近操作轨迹交叉定位。";
        }

        private static string DescribeModuleForAddress(IntPtr address)
        {
            try
            {
                // A zero address returns its own label before any module scan.
                long addr = IntPtrToInt64(address);
                if (addr == 0)
                {
                    return "(地址为空)";
                }
                using (Process proc = Process.GetCurrentProcess())
                {
                    // Finds the module whose range [base, base + size) holds the address and
                    // returns its name with the offset. For example, base 0x10000000, size 0x50000
                    // and address 0x10012340 give "X.dll+0x12340".
                    foreach (ProcessModule module in proc.Modules)
                    {
                        try
                        {
                            long start = IntPtrToInt64(module.BaseAddress);
                            long size = module.ModuleMemorySize;
                            if (addr >= start && addr < start + size)
                            {
                                long offset = addr - start;
                                return module.ModuleName + "+0x" + offset.ToString("X");
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Reached when no module range matches or enumeration fails; the raw address is shown
            // instead.
            return "未匹配到模块（地址: " + DescribeAddress(address) + "）";
        }

        private static string DescribeAddress(IntPtr address)
        {
            try
            {
                // Shows the address as unpadded uppercase hex with a 0x prefix, for example
                // 0x7FF6A000.
                return "0x" + IntPtrToInt64(address).ToString("X");
            }
            catch
            {
                return "(无法读取地址)";
            }
        }

        private static long IntPtrToInt64(IntPtr p)
        {
            // Returns 0 on failure, which DescribeModuleForAddress treats as an empty address.
            try { return p.ToInt64(); } catch { return 0; }
        }

        // 崩溃路径专用：绕开 _ioGate（当前线程可能已持有该锁）直接写文件，避免二次死锁
        private static void WriteAllTextNoLock(string path, string text)
        {
            // Overwrites the whole file. Errors are swallowed so the crash path can go on to the
            // next step.
            try { File.WriteAllText(path, text, Utf8NoBom); } catch { }
        }

        private static void AppendAllTextNoLock(string path, string text)
        {
            // Appends with the BOM-less encoding; errors are ignored.
            try { File.AppendAllText(path, text, Utf8NoBom); } catch { }
        }

        private static void WriteLatestNoLock(string reportPath)
        {
            try
            {
                // Overwrites the pointer file directly inside _logDir, which the crash path has
                // already resolved, and marks the report as a native crash.
                File.WriteAllText(Path.Combine(_logDir, "latest-crash.txt"),
                    "最近一次崩溃报告: " + reportPath + "\r\n" +
                    "生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" +
                    "类型: 原生崩溃（含文本现场 + minidump）\r\n" +
                    "完整路径可直接发给开发者。\r\n", Utf8NoBom);
            }
            catch { }
        }

        // ------------------------------------------------------------
        // 1. UI 线程未处理异常
        // ------------------------------------------------------------
        private static void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Writes to the daily error log only. It does not set _crashObserved, so if the
                // process later exits normally, the session is still marked clean.
                WriteError("UI 线程未处理异常（已拦截，尽量保 CDR 不崩）", e != null ? e.Exception : null);
                Breadcrumb("UI 异常已拦截: " + ((e != null && e.Exception != null) ? e.Exception.GetType().Name : "?"));
                // 已主动兜底：尽量标记为 Handled，让 CDR 继续跑，避免业务异常带崩整个宿主
                try { e.Handled = true; } catch { }
            }
            catch { }
        }

        // ------------------------------------------------------------
        // 2. 非 UI 线程未处理异常
        // ------------------------------------------------------------
        private static void OnDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Set before any writing so OnProcessExit skips the clean marker even if the
                // report write fails.
                _crashObserved = true;
                // ExceptionObject can be a non-Exception object. Then ex is null and DumpException
                // prints its placeholder.
                Exception ex = e != null ? e.ExceptionObject as Exception : null;
                string category = "AppDomain 未处理异常" + (e != null && e.IsTerminating ? "（CLR 即将终止进程）" : "");
                WriteError(category, ex);
                // Produces both an entry in the daily error log and a separate crash report file,
                // which also updates the pointer file.
                WriteCrashReport(category, ex, e != null && e.IsTerminating);
            }
            catch { }
        }

        // ------------------------------------------------------------
        // 3. Task 未观察异常
        // ------------------------------------------------------------
        private static void OnTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                WriteError("TaskScheduler 未观察异常", e != null ? e.Exception : null);
                Breadcrumb("Task 未观察异常: " + ((e != null && e.Exception != null) ? e.Exception.GetType().Name : "?"));
                // 标记为已观察，避免在运行时被标记为需要处理的状态
                try { if (e != null) { e.SetObserved(); } } catch { }
            }
            catch { }
        }

        // ------------------------------------------------------------
        // 4. 托管首次异常（含被吞掉的）
        // 注意：这个回调频率可能很高，只保留最近 N 条额外的上下文，不记磁盘
        // 只关注本插件域内抛出的异常，避免把 CDR 自身正常流控异常刷屏
        // ------------------------------------------------------------
        private static void OnFirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            // Keeps only exceptions that look like they come from this plugin, and only in memory,
            // capped at 80 entries. Each entry has the form "HH:mm:ss.fff T<id> Type: message",
            // followed by the stack when one is present. Errors inside the handler are swallowed
            // so a throw inside it cannot disturb the code that raised the original exception.
            try
            {
                Exception ex = e != null ? e.Exception : null;
                if (ex == null)
                {
                    return;
                }
                string stack = "";
                try { stack = ex.StackTrace ?? ""; } catch { }
                if (!LooksLikeStartStack(stack, ex))
                {
                    return;
                }
                string line = DateTime.Now.ToString("HH:mm:ss.fff") + " T" + Thread.CurrentThread.ManagedThreadId +
                    " " + SafeTypeName(ex) + ": " + SafeMessage(ex) +
                    ((stack.Length > 0) ? "\r\n" + stack : "");
                // Shares _gate with the breadcrumb list. Snapshots take the same lock, so they
                // never see a half-trimmed list.
                lock (_gate)
                {
                    _recentExceptions.Add(line);
                    if (_recentExceptions.Count > MaxRecentExceptions)
                    {
                        _recentExceptions.RemoveRange(0, _recentExceptions.Count - MaxRecentExceptions);
                    }
                }
            }
            catch { }
        }

        private static bool LooksLikeStartStack(string stack, Exception ex)
        {
            // An ordinal substring test: any "Start." anywhere in the stack text counts. Otherwise
            // the assembly declaring the throwing method must be this assembly, or one whose
            // simple name is Start.
            if (stack != null && stack.IndexOf("Start.", StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            try
            {
                MethodBase method = ex.TargetSite;
                if (method != null && method.DeclaringType != null)
                {
                    Assembly asm = method.DeclaringType.Assembly;
                    if (asm == typeof(AppGuard).Assembly)
                    {
                        return true;
                    }
                    string name = asm.GetName().Name ?? "";
                    if (name.Equals("Start", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // ------------------------------------------------------------
        // 5 & 6. 进程退出 / 历史异常会话检测
        // ------------------------------------------------------------
        private static void OnProcessExit(object sender, EventArgs e)
        {
            try
            {
                // Once a crash has been seen, the session file keeps clean=0 and the next start
                // will also report this session.
                if (_crashObserved)
                {
                    // 托管异常导致的退出：捕获处理器已经写过 crash 报告，不再额外标记 clean。
                    return;
                }
                // Rewrites the session file with clean=1 and a fresh end time.
                WriteSessionFile(true); // clean = 正常退出
            }
            catch { }
        }

        /// <summary>
        /// Order: build the paths, purge old markers, write the clean=0 marker, then queue the
        /// check of earlier sessions. For pid 4321 the files are activity-4321.log and
        /// session-4321-&lt;yyyyMMddHHmmss&gt;.session. The activity name has no time in it, so a
        /// later process that gets the same pid appends to the same activity file.
        /// </summary>
        private static void StartSession()
        {
            try
            {
                _sessionStart = DateTime.Now;
                _pid = Process.GetCurrentProcess().Id;
                _activityPath = Path.Combine(_logDir, "activity-" + _pid + ".log");
                _sessionPath = Path.Combine(_logDir,
                    "session-" + _pid + "-" + _sessionStart.ToString("yyyyMMddHHmmss") + ".session");

                // 如果发现超过 30 天的旧会话文件残留，先做一次清理，防止目录爆炸
                CleanupOldSessions();

                // The current marker is written before the background scan starts, and the scan
                // skips it by path.
                WriteSessionFile(false); // clean=0，会话开始标记
                // 延后检查历史会话，避免和当前 dllimport 装载、WPF 启动线程抢 IO。
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // Runs on a pool thread. CheckPreviousSessions catches its own errors, so
                    // nothing escapes onto the pool thread.
                    CheckPreviousSessions();
                });
            }
            catch { }
        }

        /// <summary>
        /// Writes key=value lines. start uses the round-trip "o" format so ReadSessionFile can
        /// parse it back with RoundtripKind, and end holds the time of this write. Nothing is
        /// written while _sessionPath is unset.
        /// </summary>
        private static void WriteSessionFile(bool clean)
        {
            try
            {
                if (string.IsNullOrEmpty(_sessionPath)) { return; }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("pid=" + _pid);
                sb.AppendLine("start=" + _sessionStart.ToString("o"));
                sb.AppendLine("clean=" + (clean ? "1" : "0"));
                sb.AppendLine("end=" + DateTime.Now.ToString("o"));
                sb.AppendLine("exe=" + SafeMainModulePath());
                sb.AppendLine("command=" + SafeCommandLine());
                WriteTextAtomic(_sessionPath, sb.ToString());
            }
            catch { }
        }

        private static void CleanupOldSessions()
        {
            try
            {
                // Age is judged by last write time: markers untouched for more than 30 days are
                // deleted. The pattern does not match files that already carry the .reported
                // suffix.
                DateTime cutoff = DateTime.Now.AddDays(-30);
                string[] files = Directory.GetFiles(_logDir, "session-*.session");
                foreach (string f in files)
                {
                    try
                    {
                        if (File.GetLastWriteTime(f) < cutoff)
                        {
                            File.Delete(f);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // 检查历史会话：找到那些“启动后从未写 clean=1 且进程已不存在”的会话，
        // 它极大概率是被强杀或异常退出（含托管未捕获异常只能被我们捕获、
        // 但 native 崩溃或被杀则完全没有）。这样即使新会话是刚启动的，
        // 下一次运行时仍然能看到“上次会话为什么没正常结束”。
        private static void CheckPreviousSessions()
        {
            // For each marker other than the current one, it skips unreadable files, files without
            // a pid, clean sessions and sessions whose pid is still running. Sessions that started
            // more than seven days ago are only renamed; the rest get a report and then a rename.
            // The rename keeps a session from being reported twice. A pid reused by an unrelated
            // live process defers the check to a later start.
            try
            {
                string[] files = Directory.GetFiles(_logDir, "session-*.session");
                foreach (string f in files)
                {
                    if (string.Equals(f, _sessionPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        SessionInfo info = ReadSessionFile(f);
                        if (info == null || info.Clean)
                        {
                            continue;
                        }
                        if (IsProcessAlive(info.Pid))
                        {
                            continue;
                        }
                        // 超过 7 天就不再为它写报告，只标记为已处理
                        if (info.Start < DateTime.Now.AddDays(-7))
                        {
                            TryRenameReported(f);
                            continue;
                        }
                        WritePreviousSessionCrashReport(info, f);
                        TryRenameReported(f);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Holds the fields parsed from one session marker; fields absent from the file keep their
        /// defaults.
        /// </summary>
        private sealed class SessionInfo
        {
            public int Pid;
            public DateTime Start;
            public bool Clean;
            public string Exe;
            public string Command;
        }

        /// <summary>
        /// Splits each line at its first '='. Keys are compared case-insensitively and unknown keys
        /// are ignored. Only "clean=1" counts as clean. A missing or unparsable start falls back to
        /// the file's last write time. Returns null when pid is absent, zero or negative, or when
        /// reading throws.
        /// </summary>
        private static SessionInfo ReadSessionFile(string path)
        {
            try
            {
                SessionInfo info = new SessionInfo();
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    int idx = line.IndexOf('=');
                    if (idx <= 0) { continue; }
                    string key = line.Substring(0, idx).Trim();
                    string val = line.Substring(idx + 1).Trim();
                    if (key.Equals("pid", StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(val, out info.Pid);
                    }
                    else if (key.Equals("clean", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Clean = (val == "1");
                    }
                    else if (key.Equals("start", StringComparison.OrdinalIgnoreCase))
                    {
                        DateTime dt;
                        if (DateTime.TryParse(val, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind, out dt))
                        {
                            info.Start = dt;
                        }
                    }
                    else if (key.Equals("exe", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Exe = val;
                    }
                    else if (key.Equals("command", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Command = val;
                    }
                }
                if (info.Start == DateTime.MinValue)
                {
                    info.Start = File.GetLastWriteTime(path);
                }
                return info.Pid <= 0 ? null : info;
            }
            catch { return null; }
        }

        /// <summary>
        /// GetProcessById throws when no process has that id, and the catch turns this into false.
        /// </summary>
        private static bool IsProcessAlive(int pid)
        {
            if (pid <= 0) { return false; }
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    return p != null && !p.HasExited;
                }
            }
            catch { return false; }
        }

        private static void TryRenameReported(string path)
        {
            try
            {
                // File.Move fails when the destination exists, so an older .reported file with the
                // same name is deleted first.
                string target = path + ".reported";
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(path, target);
            }
            catch { }
        }

        /// <summary>
        /// The report file name carries the old session's pid, stamped with the current time. Every
        /// evidence section is limited to roughly the old session's start time onward, except the
        /// error-log tail, which comes from the newest daily error log whatever session wrote it.
        /// After writing, the pointer file is updated to this report.
        /// </summary>
        private static void WritePreviousSessionCrashReport(SessionInfo info, string sessionFile)
        {
            try
            {
                string outFile = CrashFileName("previous-crash", info.Pid);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("============================================================");
                sb.AppendLine("Start 全局崩溃日志 — 上次会话异常结束");
                sb.AppendLine("============================================================");
                sb.AppendLine("报告生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.AppendLine("上次会话 PID: " + info.Pid);
                sb.AppendLine("上次启动时间: " + info.Start.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.AppendLine("上次可执行文件: " + info.Exe);
                sb.AppendLine("上次命令行: " + info.Command);
                sb.AppendLine("当前插件: " + PluginIdentity());
                sb.AppendLine("当前进程: " + ProcessIdentity());
                sb.AppendLine("判定: 上次会话没有写入 clean=1，且进程已不存在；可能是 CDR/插件崩溃、被强杀或异常退出。");
                sb.AppendLine();

                AppendSection(sb, "一、Windows 崩溃事件（WER / 应用程序错误）", CollectWindowsCrashEvents(info.Start, info.Pid));
                AppendSection(sb, "二、Windows WER 报告文件", CollectWerReports(info.Start, info.Pid));
                // Reads the tail of the activity file that belonged to the old pid, which can
                // still hold lines from earlier processes that had the same pid.
                AppendSection(sb, "三、上次会话最近操作轨迹", ReadFileTail(
                    Path.Combine(_logDir, "activity-" + info.Pid + ".log"), MaxTextTailBytes));
                AppendSection(sb, "四、上次会话托管异常日志", ReadLatestErrorLogTail());
                AppendSection(sb, "五、CorelDRAW 自带 crashpad 日志/转储", CollectCorelCrashArtifacts(info.Start, info.Pid));
                AppendSection(sb, "六、AppGuard 原生崩溃现场/转储", CollectNativeCrashArtifacts(info.Start, info.Pid));
                AppendSection(sb, "七、当前环境（用于对比版本/依赖）", EnvironmentSnapshot());

                WriteTextAtomic(outFile, sb.ToString());
                WriteLatestCrash(outFile);
            }
            catch { }
        }

        private static void WriteCrashReport(string category, Exception ex, bool terminating)
        {
            try
            {
                // Uses _pid, which stays 0 if StartSession failed, so the file is then named with
                // pid0.
                string file = CrashFileName("crash", _pid);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("============================================================");
                sb.AppendLine("Start 全局崩溃日志 — 当前进程未处理异常");
                sb.AppendLine("============================================================");
                sb.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.AppendLine("类别: " + category);
                sb.AppendLine("进程即将终止: " + (terminating ? "是" : "否/未知"));
                sb.AppendLine("插件: " + PluginIdentity());
                sb.AppendLine("环境: " + EnvironmentSnapshot());
                sb.AppendLine("当前线程: " + ThreadIdentity());
                sb.AppendLine("最近操作: " + _lastBreadcrumb);
                sb.AppendLine();
                sb.AppendLine("------------------------------------------------------------");
                sb.AppendLine("异常详细信息");
                sb.AppendLine("------------------------------------------------------------");
                sb.AppendLine(DumpException(ex));
                sb.AppendLine();
                sb.AppendLine("------------------------------------------------------------");
                sb.AppendLine("当前托管调用栈（Environment.StackTrace）");
                sb.AppendLine("------------------------------------------------------------");
                try
                {
                    // Captures the stack of the thread running the handler, which adds context
                    // beyond the exception's own stack trace.
                    sb.AppendLine(Environment.StackTrace);
                }
                catch
                {
                    sb.AppendLine("(无法读取)");
                }
                sb.AppendLine();
                AppendSection(sb, "最近操作轨迹", SnapshotBreadcrumbs());
                AppendSection(sb, "前序异常（FirstChance，最多最近 80 条）", SnapshotRecentExceptions());
                AppendSection(sb, "本次会话托管异常日志", ReadLatestErrorLogTail());
                AppendSection(sb, "已加载模块（Start/CDR 相关）", ModuleSnapshot());
                WriteTextAtomic(file, sb.ToString());
                WriteLatestCrash(file);
            }
            catch { }
        }

        private static string CrashFileName(string prefix, int pid)
        {
            // For example, crash-yyyyMMdd-HHmmss-fff-pid4321.log. The prefix contains "crash", so
            // BuildCrashForensicsSummary picks these files up.
            string name = prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-pid" + pid + ".log";
            return Path.Combine(EnsureLogDir(), name);
        }

        private static void WriteLatestCrash(string file)
        {
            try
            {
                // The locked counterpart of WriteLatestNoLock, used outside the native crash path.
                WriteTextAtomic(Path.Combine(EnsureLogDir(), "latest-crash.txt"),
                    "最近一次崩溃报告: " + file + "\r\n" +
                    "生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" +
                    "完整路径可直接发给开发者。\r\n");
            }
            catch { }
        }

        private static void WriteError(string category, Exception ex)
        {
            try
            {
                // One file per day, named error-yyyyMMdd.log. Entries are appended under _ioGate
                // and separated by a line of '=' characters.
                string file = Path.Combine(EnsureLogDir(), "error-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("============================================================");
                sb.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.AppendLine("位置: " + (category ?? "(未命名)"));
                sb.AppendLine("线程: " + ThreadIdentity());
                sb.AppendLine("进程: " + ProcessIdentity());
                sb.AppendLine("插件: " + PluginIdentity());
                sb.AppendLine("最近操作: " + _lastBreadcrumb);
                sb.AppendLine("------------------------------------------------------------");
                sb.AppendLine(DumpException(ex));
                AppendToFile(file, sb.ToString());
            }
            catch { }
        }

        // ------------------------------------------------------------
        // Windows 事件/WER 日志读取（用于归档历史）
        // ------------------------------------------------------------
        private static string CollectWindowsCrashEvents(DateTime since, int pid)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                using (EventLog log = new EventLog("Application"))
                {
                    // Walks from the newest entry backwards over at most 4000 entries and stops
                    // after 16 matches. For example, with 10000 entries, it visits indices 9999
                    // down to 6000.
                    int count = log.Entries.Count;
                    int enumerated = 0;
                    for (int i = count - 1; i >= 0 && i >= count - 4000 && enumerated < MaxEventMessages; i--)
                    {
                        EventLogEntry entry;
                        // If the log changes while it is read, an index can become invalid. The
                        // scan then ends with what it already has.
                        try { entry = log.Entries[i]; } catch { break; }
                        // Entries are stored oldest first, so reaching one more than five minutes
                        // before the session start ends the backward walk.
                        if (entry.TimeGenerated < since.AddMinutes(-5))
                        {
                            break; // 事件按时间升序，再往前就是更旧的
                        }
                        if (entry.TimeGenerated > DateTime.Now.AddMinutes(5))
                        {
                            continue;
                        }
                        string source = entry.Source ?? "";
                        string msg = "";
                        try { msg = entry.Message ?? ""; } catch { }
                        // An entry must mention the host, come from a crash-related source, and
                        // either match the pid or carry no readable pid.
                        if (msg.IndexOf("CorelDRW.exe", StringComparison.OrdinalIgnoreCase) < 0 &&
                            msg.IndexOf("CorelDRAW", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        if (!IsCrashSource(source) || !MessageMatchesPid(msg, pid))
                        {
                            continue;
                        }
                        enumerated++;
                        sb.AppendLine("[" + enumerated + "] " + entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                            "  来源=" + source + "  EventID=" + entry.InstanceId);
                        sb.AppendLine(Truncate(msg, 5000));
                        sb.AppendLine();
                    }
                    if (enumerated == 0)
                    {
                        sb.AppendLine("未在 Windows 应用程序事件日志中找到该 PID 的 CorelDRW 崩溃记录。");
                    }
                    else
                    {
                        sb.AppendLine("共找到 " + enumerated + " 条相关事件。");
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("读取 Windows 事件日志失败（可能需要管理员权限或事件日志服务不可用）：");
                sb.AppendLine(ex.ToString());
            }
            return sb.ToString();
        }

        private static bool IsCrashSource(string source)
        {
            // A case-insensitive substring test against known crash, hang and runtime error
            // sources, including a localized source name.
            if (string.IsNullOrEmpty(source)) { return false; }
            return source.IndexOf("Application Error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   source.IndexOf(".NET Runtime", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   source.IndexOf("Windows Error Reporting", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   source.IndexOf("Application Hang", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   source.IndexOf("应用程序错误", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool MessageMatchesPid(string message, int pid)
        {
            // Returns false only when a pid field is found and parses to a different number. An
            // empty message, an unknown pid, a missing field or a parse error all count as a
            // match.
            if (string.IsNullOrEmpty(message) || pid <= 0) { return true; }
            // Windows 已本地化成中文时，这类字段可能是“错误进程 id”，不能再只匹配英文字段。
            try
            {
                // The 0x-prefixed form is tried first. For example, "Faulting process id: 0x10e1"
                // parses to 4321, so it matches pid 4321.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(message,
                    "(?:faulting process id|process id|错误进程 id|进程 id)\\s*[:：]\\s*0x([0-9a-fA-F]+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    return Convert.ToInt32(m.Groups[1].Value, 16) == pid;
                }
                // Decimal fallback, such as "Process ID: 4321". Because the hex form was checked
                // first, a value starting with 0x is never read here as a bare 0.
                System.Text.RegularExpressions.Match m10 = System.Text.RegularExpressions.Regex.Match(message,
                    "(?:faulting process id|process id|错误进程 id|进程 id)\\s*[:：]\\s*(\\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m10.Success)
                {
                    return Convert.ToInt32(m10.Groups[1].Value) == pid;
                }
            }
            catch { }
            // 兜底：消息里找不到 PID 字段时也算相关，避免格式差异导致漏抓
            return true;
        }

        private static string CollectWerReports(DateTime since, int pid)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string[] candidates = new string[]
                {
                    Path.Combine(local, "Microsoft", "Windows", "WER", "ReportArchive"),
                    Path.Combine(local, "Microsoft", "Windows", "WER", "ReportQueue")
                };
                // One counter covers both report folders. count++ > 300 lets 301 folders through
                // in total; after that, the second folder stops at its first entry.
                int count = 0;
                foreach (string root in candidates)
                {
                    if (!Directory.Exists(root))
                    {
                        continue;
                    }
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        if (count++ > 300)
                        {
                            break;
                        }
                        try
                        {
                            // Report folders whose last write is more than ten minutes before the
                            // session start are skipped without opening the Report.wer inside
                            // them.
                            if (Directory.GetLastWriteTime(dir) < since.AddMinutes(-10))
                            {
                                continue;
                            }
                            string wer = Path.Combine(dir, "Report.wer");
                            if (!File.Exists(wer))
                            {
                                continue;
                            }
                            string content = File.ReadAllText(wer, Encoding.UTF8);
                            if (content.IndexOf("CorelDRW", StringComparison.OrdinalIgnoreCase) < 0 &&
                                content.IndexOf("CorelDRAW", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            if (!MessageMatchesPid(content, pid))
                            {
                                continue;
                            }
                            sb.AppendLine("报告目录: " + dir);
                            // Each matching report is cut to 7000 characters before it is added.
                            sb.AppendLine(Truncate(content, 7000));
                            sb.AppendLine();
                        }
                        catch { }
                    }
                }
                if (sb.Length == 0)
                {
                    sb.AppendLine("未找到与 CorelDRAW 对应的 WER 报告文件（可能被系统清理或未生成）。");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("读取 WER 报告失败: " + ex);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Searches temp folders for host files whose name contains the pid and a host or crash
        /// word, inside folders written since shortly before the session start, and stops after 16
        /// hits. Text files also get their tail. Finally, one fixed host log in the temp root is
        /// added whatever its pid or age. The pid test is a substring test, so pid 12 also matches
        /// names containing 123.
        /// </summary>
        private static string CollectCorelCrashArtifacts(DateTime since, int pid)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string temp = Path.GetTempPath();
                // crashpad / corel 日志常见位置
                List<string> roots = new List<string>();
                roots.Add(Path.Combine(local, "Temp", "Corel"));
                roots.Add(Path.Combine(temp, "Corel"));
                roots.Add(temp);
                int hits = 0;
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string root in roots)
                {
                    if (!Directory.Exists(root))
                    {
                        continue;
                    }
                    string[] files;
                    try
                    {
                        // Lists the whole tree of each root recursively before any filtering
                        // happens.
                        files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
                    }
                    catch
                    {
                        continue;
                    }
                    // A root with more than 3000 files is skipped entirely, after it has already
                    // been listed.
                    if (files.Length > 3000) { files = new string[0]; } // guard against bloated temp dirs
                    foreach (string f in files)
                    {
                        try
                        {
                            string name = Path.GetFileName(f);
                            // The roots overlap, since the temp root contains its Corel subfolder,
                            // so the seen set keeps each path from being counted twice.
                            if (!seen.Add(f))
                            {
                                continue; // <TEMP>\Corel 也会被上面的 GetFiles 扫到，同一批文件避免重复计数
                            }
                            if (name.IndexOf(pid.ToString(), StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            if (name.IndexOf("CORELDRW", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("CorelDRAW", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("crash", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            // The age test uses the folder's last write time, not the file's own.
                            if (Directory.GetLastWriteTime(Path.GetDirectoryName(f)) < since.AddMinutes(-10))
                            {
                                continue;
                            }
                            hits++;
                            sb.AppendLine("文件: " + f);
                            sb.AppendLine("大小: " + new FileInfo(f).Length + " 字节  最后写入: " +
                                File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm:ss.fff"));
                            if (f.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                            {
                                sb.AppendLine("----- 末尾内容 -----");
                                sb.AppendLine(ReadFileTail(f, MaxTextTailBytes));
                            }
                            sb.AppendLine();
                            if (hits >= MaxEventMessages) { break; }
                        }
                        catch { }
                    }
                    if (hits >= MaxEventMessages) { break; }
                }
                // Added regardless of pid or time, and not counted in hits, so the closing count
                // covers only the files matched above.
                string crashpad = Path.Combine(temp, "CorelDRW.exe.log");
                if (File.Exists(crashpad))
                {
                    sb.AppendLine("文件: " + crashpad + "  大小: " + new FileInfo(crashpad).Length + " 字节");
                    sb.AppendLine("----- 末尾内容 -----");
                    sb.AppendLine(ReadFileTail(crashpad, MaxTextTailBytes));
                    sb.AppendLine();
                }
                if (sb.Length == 0)
                {
                    sb.AppendLine("未找到该 PID 的 CorelDRAW crashpad 日志或转储文件。");
                }
                else
                {
                    sb.AppendLine("共找到 " + hits + " 个 crashpad 相关文件。");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("读取 CorelDRAW crashpad 文件失败: " + ex);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lists native-crash text and dump files for the pid, with the full text of .txt reports,
        /// then any WER dumps of the host or wpfhost written since shortly before the session
        /// start. The pid test is a substring test on "pid" plus the number, so pid12 also matches
        /// pid123.
        /// </summary>
        private static string CollectNativeCrashArtifacts(DateTime since, int pid)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                string dir = EnsureLogDir();
                string[] files;
                try
                {
                    files = Directory.GetFiles(dir, "native-crash-*", SearchOption.TopDirectoryOnly);
                }
                catch { files = new string[0]; }
                foreach (string f in files)
                {
                    try
                    {
                        if (Path.GetFileName(f).IndexOf("pid" + pid, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        if (File.GetLastWriteTime(f) < since.AddMinutes(-10))
                        {
                            continue;
                        }
                        sb.AppendLine("文件: " + f + "  大小: " + new FileInfo(f).Length + " 字节");
                        if (f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        {
                            sb.AppendLine("----- 原生崩溃现场 -----");
                            sb.AppendLine(ReadFileTail(f, MaxTextTailBytes));
                        }
                        sb.AppendLine();
                    }
                    catch { }
                }
                // The "nothing found" note is decided before the WER dump folders are scanned, so
                // it can be followed by dump entries.
                if (sb.Length == 0)
                {
                    sb.AppendLine("没有找到该 PID 的 AppGuard 原生崩溃文本或 minidump。如果本次是原生崩溃且过滤器未生效，请结合 Corel crashpad 日志和 WER 看。");
                }
                // The first folder is the one TryEnableWerLocalDumps registers. The second is the
                // per-user folder WER writes to by default.
                string[] dumpRoots = new string[]
                {
                    Path.Combine(EnsureLogDir(), "dumps"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps")
                };
                HashSet<string> seenDumps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string root in dumpRoots)
                {
                    if (!Directory.Exists(root))
                    {
                        continue;
                    }
                    string[] dumps;
                    try { dumps = Directory.GetFiles(root, "*.dmp", SearchOption.TopDirectoryOnly); }
                    catch { continue; }
                    foreach (string dmp in dumps)
                    {
                        try
                        {
                            if (!seenDumps.Add(dmp)) { continue; }
                            if (File.GetLastWriteTime(dmp) < since.AddMinutes(-10))
                            {
                                continue;
                            }
                            if (Path.GetFileName(dmp).IndexOf("CorelDRW", StringComparison.OrdinalIgnoreCase) < 0 &&
                                Path.GetFileName(dmp).IndexOf("wpfhost", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            sb.AppendLine("WER minidump: " + dmp);
                            sb.AppendLine("大小: " + new FileInfo(dmp).Length + " 字节  最后写入: " +
                                File.GetLastWriteTime(dmp).ToString("yyyy-MM-dd HH:mm:ss.fff"));
                            sb.AppendLine();
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("读取原生崩溃现场失败: " + ex);
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------
        // 环境/上下文快照
        // ------------------------------------------------------------
        private static string SnapshotBreadcrumbs()
        {
            try
            {
                lock (_gate)
                {
                    // The array copy is made under _gate, so the join never sees a list that is
                    // being trimmed.
                    return string.Join("\r\n", _breadcrumbs.ToArray());
                }
            }
            catch { return "(无法读取)"; }
        }

        private static string SnapshotRecentExceptions()
        {
            try
            {
                lock (_gate)
                {
                    // Entries are joined with a blank line between them because each entry can
                    // span several stack lines.
                    return string.Join("\r\n\r\n", _recentExceptions.ToArray());
                }
            }
            catch { return "(无法读取)"; }
        }

        private static string ReadLatestErrorLogTail()
        {
            try
            {
                string[] files = Directory.GetFiles(EnsureLogDir(), "error-*.log");
                if (files.Length == 0)
                {
                    return "(暂无托管异常日志)";
                }
                // Sorting by last write time, not by name, picks the error log that was appended
                // to most recently.
                Array.Sort(files, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                return ReadFileTail(files[0], MaxTextTailBytes);
            }
            catch { return "(读取异常日志失败)"; }
        }

        /// <summary>
        /// Returns at most the last maxBytes bytes decoded as UTF-8. For example, a 100 KiB file
        /// with a 48 KiB limit is read from offset 102400 - 49152 = 53248. Starting mid-file can
        /// split a multi-byte character, so the first characters may decode as replacement
        /// characters. A missing file or a read error comes back as a message, never as an
        /// exception.
        /// </summary>
        private static string ReadFileTail(string path, int maxBytes)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return "(文件不存在: " + path + ")";
                }
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long start = Math.Max(0, fs.Length - maxBytes);
                    fs.Seek(start, SeekOrigin.Begin);
                    using (StreamReader reader = new StreamReader(fs, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                return "(读取失败: " + ex.Message + ")";
            }
        }

        private static string DumpException(Exception ex)
        {
            if (ex == null)
            {
                return "(无异常对象，可能是非 Exception 的 ExceptionObject)";
            }
            StringBuilder sb = new StringBuilder();
            int depth = 0;
            Exception cur = ex;
            // Follows InnerException up to 12 levels, from [0] to [11]. Inner exceptions other
            // than the first in an AggregateException appear only in the ToString block that
            // follows.
            while (cur != null && depth < 12)
            {
                sb.AppendLine("[" + depth + "] 类型: " + cur.GetType().FullName);
                sb.AppendLine("    Message: " + SafeMessage(cur));
                sb.AppendLine("    HResult: 0x" + cur.HResult.ToString("X8"));
                sb.AppendLine("    Source: " + cur.Source);
                try
                {
                    MethodBase ts = cur.TargetSite;
                    if (ts != null)
                    {
                        sb.AppendLine("    TargetSite: " + (ts.DeclaringType != null ? ts.DeclaringType.ToString() : null) + "." + ts.Name);
                    }
                }
                catch { }
                if (cur.Data != null && cur.Data.Count > 0)
                {
                    sb.AppendLine("    Data:");
                    foreach (object key in cur.Data.Keys)
                    {
                        // Exception Data entries are printed with key and value converted to
                        // strings; null values show as an empty right-hand side.
                        sb.AppendLine("      " + (key != null ? key.ToString() : null) + " = " + (cur.Data[key] != null ? cur.Data[key].ToString() : null));
                    }
                }
                sb.AppendLine("    StackTrace:");
                sb.AppendLine(cur.StackTrace ?? "    (无 StackTrace)");
                sb.AppendLine();
                cur = cur.InnerException;
                depth++;
            }
            sb.AppendLine("===== Exception.ToString() =====");
            sb.AppendLine(ex.ToString());
            return sb.ToString();
        }

        private static string EnvironmentSnapshot()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // Each line is built independently. The process block has its own try, so process
                // details can be missing while the remaining lines still appear.
                sb.AppendLine("OS: " + (Environment.OSVersion != null ? Environment.OSVersion.ToString() : null));
                sb.AppendLine(".NET: " + (Environment.Version != null ? Environment.Version.ToString() : null));
                sb.AppendLine("64 位进程: " + Environment.Is64BitProcess);
                sb.AppendLine("CPU 核数: " + Environment.ProcessorCount);
                sb.AppendLine("当前目录: " + Environment.CurrentDirectory);
                sb.AppendLine("命令行: " + SafeCommandLine());
                sb.AppendLine("可执行文件: " + SafeMainModulePath());
                try
                {
                    Process current = Process.GetCurrentProcess();
                    sb.AppendLine("进程名: " + current.ProcessName);
                    sb.AppendLine("进程启动: " + current.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    sb.AppendLine("工作集: " + (current.WorkingSet64 / (1024 * 1024)) + " MB");
                    sb.AppendLine("私有内存: " + (current.PrivateMemorySize64 / (1024 * 1024)) + " MB");
                    sb.AppendLine("句柄数: " + current.HandleCount);
                    sb.AppendLine("线程数: " + current.Threads.Count);
                }
                catch { }
                sb.AppendLine("插件: " + PluginIdentity());
                sb.AppendLine("CDR 版本: " + CdrFileVersion());
                sb.AppendLine("线程: " + ThreadIdentity());
            }
            catch (Exception ex)
            {
                sb.AppendLine("环境读取失败: " + ex.Message);
            }
            return sb.ToString();
        }

        private static string PluginIdentity()
        {
            try
            {
                Assembly asm = typeof(AppGuard).Assembly;
                AssemblyName name = asm.GetName();
                // Name, version and location of the assembly that contains AppGuard.
                return name.Name + " " + (name.Version != null ? name.Version.ToString() : null) + " | " + asm.Location;
            }
            catch { return "Start (版本/路径读取失败)"; }
        }

        private static string ProcessIdentity()
        {
            try
            {
                Process p = Process.GetCurrentProcess();
                // PID, process name and main-module path of the current process.
                return "PID=" + p.Id + " 进程=" + p.ProcessName + " 路径=" + SafeMainModulePath();
            }
            catch { return "PID/进程读取失败"; }
        }

        private static string ThreadIdentity()
        {
            try
            {
                Thread t = Thread.CurrentThread;
                // Managed thread id, thread name and background flag, the same values shown in
                // error entries.
                return "Id=" + t.ManagedThreadId + " 名称=" + t.Name + " 后台=" + t.IsBackground;
            }
            catch { return "线程信息读取失败"; }
        }

        private static string CdrFileVersion()
        {
            try
            {
                // The main module is the host executable, so this reports the host's file version
                // and path, not the plugin's.
                string path = Process.GetCurrentProcess().MainModule.FileName;
                return FileVersionInfo.GetVersionInfo(path).FileVersion + " | " + path;
            }
            catch { return "读取失败"; }
        }

        private static string SafeMainModulePath()
        {
            // Returns a fixed failure word when the main module cannot be read.
            try { return Process.GetCurrentProcess().MainModule.FileName; }
            catch { return "读取失败"; }
        }

        private static string SafeCommandLine()
        {
            // Falls back to the same failure word when the command line cannot be read.
            try { return Environment.CommandLine; }
            catch { return "读取失败"; }
        }

        private static string ModuleSnapshot()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                {
                    try
                    {
                        string mn = m.ModuleName ?? "";
                        // Keeps modules whose names contain Start, Corel, mscorlib or clr,
                        // case-insensitively; the clr test also matches any other module with
                        // those letters in its name.
                        if (mn.IndexOf("Start", StringComparison.OrdinalIgnoreCase) < 0 &&
                            mn.IndexOf("Corel", StringComparison.OrdinalIgnoreCase) < 0 &&
                            mn.IndexOf("mscorlib", StringComparison.OrdinalIgnoreCase) < 0 &&
                            mn.IndexOf("clr", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        sb.AppendLine(mn + " | " +
                            (m.FileVersionInfo != null ? m.FileVersionInfo.FileVersion : "") + " | " + m.FileName);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("模块枚举失败: " + ex.Message);
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------
        // 内部工具
        // ------------------------------------------------------------
        private static string EnsureLogDir()
        {
            // Resolved without a lock. Concurrent first callers compute the same path, and once
            // _logDir is set, later calls return it without checking that the folder still exists.
            if (!string.IsNullOrEmpty(_logDir))
            {
                return _logDir;
            }
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                _logDir = Path.Combine(root, "Start", "logs");
                Directory.CreateDirectory(_logDir);
            }
            catch
            {
                // If AppData is unavailable or the folder cannot be created, all logs go straight
                // into the temp folder.
                _logDir = Path.GetTempPath();
            }
            return _logDir;
        }

        private static void AppendActivity(string line)
        {
            try
            {
                if (string.IsNullOrEmpty(_activityPath))
                {
                    return;
                }
                lock (_ioGate)
                {
                    File.AppendAllText(_activityPath, line + "\r\n", Utf8NoBom);
                    _activityWriteCount++;
                    // 简单的文件体积治理：超大轨迹滚动为 .old 文件，之后重新记录
                    if (_activityWriteCount % 200 == 0)
                    {
                        FileInfo fi = new FileInfo(_activityPath);
                        if (fi.Exists && fi.Length > 2 * 1024 * 1024) // 2 MB
                        {
                            string rollName = _activityPath + ".old";
                            try
                            {
                                if (File.Exists(rollName))
                                {
                                    File.Delete(rollName);
                                }
                                File.Move(_activityPath, rollName);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        private static void AppendToFile(string path, string text)
        {
            try
            {
                lock (_ioGate)
                {
                    // Appended under _ioGate so text from different threads never interleaves
                    // within one file.
                    File.AppendAllText(path, text, Utf8NoBom);
                }
            }
            catch { }
        }

        private static void WriteTextAtomic(string path, string text)
        {
            try
            {
                // Creates the parent folder, then overwrites the whole file under _ioGate; no
                // temporary file or rename is involved.
                lock (_ioGate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, text, Utf8NoBom);
                }
            }
            catch { }
        }

        private static void AppendSection(StringBuilder sb, string title, string content)
        {
            sb.AppendLine();
            sb.AppendLine("============================================================");
            sb.AppendLine(title);
            sb.AppendLine("============================================================");
            // A null content shows the empty placeholder, so every section keeps its title block.
            sb.AppendLine(content ?? "(空)");
        }

        private static string SafeTypeName(Exception ex)
        {
            // Full type name of the exception, or the plain word Exception if reading it throws.
            try { return ex.GetType().FullName; } catch { return "Exception"; }
        }

        private static string SafeMessage(Exception ex)
        {
            // Returns an empty string when Message is null or reading it throws.
            try { return ex.Message ?? ""; } catch { return ""; }
        }

        private static string Truncate(string text, int max)
        {
            // Cuts text longer than max and appends a truncation marker. For example, a
            // 6000-character event message with max 5000 keeps its first 5000 characters. Null or
            // empty text returns an empty string.
            if (string.IsNullOrEmpty(text)) { return ""; }
            if (text.Length > max)
            {
                return text.Substring(0, max) + "\r\n...(已截断)";
            }
            return text;
        }
    }
}
