/*
 * Wraps batch work on a dynamic CorelDRAW application object so that body runs with app events off
 * and Optimization on, then restores both and refreshes once. Run also requires an active document
 * and brackets the work in one command group, so the batch undoes as a single step. The generic
 * overload passes the body's return value out through a closure. SuspendRedraw does the same
 * without a command group, and RequireSelection checks for a non-empty selection before a batch
 * starts.
 */
using System;

namespace Start
{
    /// <summary>
    /// 批量处理包装器：把对大量对象的循环封装在一个撤销组里，
    /// 中途关闭引擎优化与事件，结束时恢复，确保处理速度、错误隔离细粒度、撤销一次到位。
    /// </summary>
    public static class BatchRunner
    {
        /// <summary>
        /// 在 BeginCommandGroup/EndCommandGroup 包围内执行 body，
        /// 期间关闭刷新与 app 事件，结束时恢复。
        /// </summary>
        public static void Run(dynamic app, string groupName, Action body)
        {
            if (app == null)
                throw new InvalidOperationException("CorelDRAW 应用对象为空。");

            var doc = app.ActiveDocument;
            if (doc == null)
                throw new InvalidOperationException("没有打开的文档。");

            try { AppGuard.Breadcrumb("BatchRunner 开始: " + groupName); } catch { }

            // EndCommandGroup sits in finally so the group is closed even when body throws; the
            // exception still propagates after the refresh.
            doc.BeginCommandGroup(groupName);
            try
            {
                WithOptimization(app, body);
                try { AppGuard.Breadcrumb("BatchRunner 完成: " + groupName); } catch { }
            }
            finally
            {
                try { doc.EndCommandGroup(); } catch { }

                RefreshOnce(app);
            }
        }

        /// <summary>
        /// 带返回值的版本
        /// </summary>
        public static T Run<T>(dynamic app, string groupName, Func<T> body)
        {
            T result = default(T);
            Run(app, groupName, new Action(() => { result = body(); }));
            return result;
        }

        /// <summary>
        /// 临时关闭重绘（适合形状布尔、批量建形等）
        /// </summary>
        public static void SuspendRedraw(dynamic app, Action body)
        {
             try
             {
                 WithOptimization(app, body);
             }
             finally
             {
                 RefreshOnce(app);
             }
        }

        /// <summary>
        /// 在批处理入口前确保有“当前选择”可用。
        /// 如果选区为空，则抛出友好异常，提示用户先选中对象。
        /// </summary>
        public static dynamic RequireSelection(dynamic app)
        {
            var sel = app.ActiveSelectionRange;
            // A null selection and an empty one raise the same exception.
            if (sel == null || sel.Count == 0)
                throw new InvalidOperationException("请先选中至少一个对象。");
            return sel;
        }

        // ---------- 内部细节 ----------

        private static void WithOptimization(dynamic app, Action body)
        {
            bool oldEvents = (bool)app.EventsEnabled;
            // Optimization is read and set on the app object itself.
            dynamic doc = app;
            bool oldOpt = false;

            try
            {
                // If reading Optimization fails, oldOpt stays false, so the finally block later
                // writes false.
                oldOpt = (bool)doc.Optimization;
                doc.Optimization = true;      // 启用快速模式：关闭预览重绘以提速
            }
            catch { }

            try
            {
                app.EventsEnabled = false;    // 关闭应用事件，避免第三方关联逻辑拖慢
                body();
            }
            finally
            {
                // Saved values are put back rather than fixed ones, so a nested call, such as
                // SuspendRedraw inside Run's body, leaves the outer state intact.
                app.EventsEnabled = oldEvents;
                try { doc.Optimization = oldOpt; } catch { }
            }
        }

        private static void RefreshOnce(dynamic app)
        {
            // 合并多处 Refresh 为一次，最大化减少屏幕负担
            try { app.ActiveWindow.ActiveView.Refresh(); } catch { }
            // Each refresh level has its own try, so a missing view or window does not skip the
            // others.
            try { app.ActiveWindow.Refresh(); } catch { }
            try { app.Refresh(); } catch { }
        }
    }
}
