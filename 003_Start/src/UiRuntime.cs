/*
 * Logs slow UI operations and asks for garbage collection when private memory has grown or is
 * high. OperationCompleted hands qualifying operations to QueueTrim, which posts at most one
 * pending TrimNow to the host's dispatcher. TrimNow records the new memory size and time, which
 * set the next growth baseline and the minimum gap between trims. DelayCleanup separately calls an
 * owner's ReleaseHeavyResources once after a delay.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Start
{
    /// <summary>
    /// 全局运行时支撑：记录耗时操作、空闲时回收内存、延迟释放重资源。
    /// </summary>
    public static class UiRuntime
    {
        /// <summary>
        /// 1 while a trim is posted but not yet run; it is changed only through Interlocked, so
        /// concurrent callers queue at most one.
        /// </summary>
        private static int _trimQueued;
        private static DateTime _lastTrimUtc = DateTime.MinValue;
        /// <summary>
        /// Private bytes measured after the last trim; it stays 0 until the first trim, and while
        /// it is 0 the growth test cannot pass.
        /// </summary>
        private static long _lastTrimBytes;

        public static long PrivateBytes()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    return process.PrivateMemorySize64;
                }
            }
            catch
            {
                // 0 on failure, which then shows as 0 MB in the breadcrumbs.
                return 0;
            }
        }

        public static void OperationCompleted(FrameworkElement host, string name, long elapsedMs)
        {
            OperationCompleted(host, name, elapsedMs, false);
        }

        public static void OperationCompleted(FrameworkElement host, string name, long elapsedMs, bool forceTrim)
        {
            try
            {
                if (elapsedMs < 300) return;

                var bytes = PrivateBytes();
                var megabytes = bytes / (1024 * 1024);
                AppGuard.Breadcrumb($"耗时操作 {(string.IsNullOrEmpty(name) ? "未命名" : name)}: {elapsedMs}ms，私有内存 {megabytes}MB");

                var baseline = Interlocked.Read(ref _lastTrimBytes);
                // Example: a baseline of 500 MB and a reading of 600 MB is 100 MB of growth,
                // enough to queue a trim.
                var grewEnough = baseline > 0 && bytes - baseline >= 96L * 1024 * 1024;
                var memoryPressure = bytes >= 1400L * 1024 * 1024;
                if (forceTrim || grewEnough || memoryPressure)
                {
                    QueueTrim(host, name);
                }
            }
            catch
            {
            }
        }

        public static void TrimNow(string reason)
        {
            var before = PrivateBytes();
            try
            {
                // Optimized mode lets the runtime skip a collection it judges unproductive;
                // blocking and compacting are both off.
                GC.Collect(2, GCCollectionMode.Optimized, false, false);
            }
            catch
            {
            }

            var after = PrivateBytes();
            Interlocked.Exchange(ref _lastTrimBytes, after);
            _lastTrimUtc = DateTime.UtcNow;
            try
            {
                AppGuard.Breadcrumb($"内存回收 {(string.IsNullOrEmpty(reason) ? "空闲" : reason)}: {before / (1024 * 1024)}MB -> {after / (1024 * 1024)}MB");
            }
            catch
            {
            }
        }

        private static void QueueTrim(FrameworkElement host, string reason)
        {
            if (host == null) return;
            if (Interlocked.CompareExchange(ref _trimQueued, 1, 0) != 0) return;

            Dispatcher dispatcher = null;
            try
            {
                dispatcher = host.Dispatcher;
            }
            catch
            {
            }

            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                Interlocked.Exchange(ref _trimQueued, 0);
                return;
            }

            try
            {
                // ContextIdle runs the trim only after higher-priority dispatcher work is done.
                // The flag is cleared first so later operations can queue again even when this run
                // is skipped.
                dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    Interlocked.Exchange(ref _trimQueued, 0);
                    if ((DateTime.UtcNow - _lastTrimUtc).TotalMilliseconds < 1500) return;
                    TrimNow(reason);
                }));
            }
            catch
            {
                Interlocked.Exchange(ref _trimQueued, 0);
            }
        }

        public static DispatcherTimer DelayCleanup(FrameworkElement host, IStartResourceCleanup owner, int delayMilliseconds)
        {
            if (host == null || owner == null) return null;
            // The interval is never below 500 ms, and the returned timer lets the caller stop it
            // before it fires.
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(Math.Max(500, delayMilliseconds))
            };
            // The timer stops itself on its first tick, so the release runs once; exceptions from
            // either call are swallowed.
            timer.Tick += (s, e) =>
            {
                try
                {
                    timer.Stop();
                }
                catch
                {
                }

                try
                {
                    owner.ReleaseHeavyResources();
                }
                catch
                {
                }
            };
            timer.Start();
            return timer;
        }
    }
}
