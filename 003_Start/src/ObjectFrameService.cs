/*
 * Frames the host application's current selection, then optionally deletes the original objects.
 * Selected items are captured first, and one BatchRunner.Run batch then calls the rectangle or
 * contour routine chosen by RectMode. Null is returned on success and a message string on an empty
 * selection or a failure. Log appends timestamped lines to a debug file, resolves its path once,
 * serializes writes with a lock and swallows its own errors.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Start
{
    /// <summary>
    /// 对象加框：在选中对象外接矩形上方加矩形框，或沿对象形状加框。
    /// </summary>
    public static partial class ObjectFrameService
    {
        // ── 调试日志：不依赖 EventLog（EventLog.Log 经常不落盘）。日志文件：D:\Start\ObjectFrame_debug.log（目录不存在时写到临时目录）
        private static void Log(string msg)
        {
            try
            {
                if (_logPath == null)
                {
                    string dir = @"D:\Start";
                    if (!Directory.Exists(dir)) dir = Path.GetTempPath();
                    _logPath = Path.Combine(dir, "ObjectFrame_debug.log");
                }
                lock (_logLock)
                {
                    File.AppendAllText(_logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + "\r\n");
                }
            }
            catch {}
        }

        public static string Apply(dynamic app, FrameOptions o)
        {
            dynamic sel = app.ActiveSelectionRange;
            Log("== Apply 入口  RectMode=" + o.RectMode + " RemoveHoles=" + o.RemoveHoles + " Group=" + o.Group + " 选区Count=" + (sel==null?0:(object)sel.Count));
            if (sel == null || sel.Count == 0)
                return "请先选中对象";

            // 记录选中的源对象对象，加框完成后按需删除
            List<object> srcs = new List<object>();
            // The selection is indexed from 1; items that throw on access are skipped, so srcs can
            // hold fewer than sel.Count entries.
            for (int i = 1; i <= sel.Count; i++)
            {
                try { srcs.Add(sel[i]); } catch {}
            }

            try
            {
                BatchRunner.Run(app, "对象加框", new Action(delegate
                {
                    if (o.RectMode)
                        ApplyRect(app, sel, o);
                    else
                        ApplyContour(app, sel, o);

                    // 删除源对象（放在加框之后删，避免干扰）
                    if (o.DeleteSource)
                    {
                        // Only the items captured before framing are deleted, not the new frames;
                        // each failed delete is logged and the loop goes on.
                        foreach (dynamic src in srcs)
                        {
                            try { src.Delete(); } catch (Exception ex) { Log("   删源异常: " + ex.Message); }
                        }
                        Log("   已删除源对象 " + srcs.Count + " 个");
                    }
                }));
                Log("== Apply 正常完成");
                return null;
            }
            catch (Exception ex)
            {
                // Errors that escape the batch reach here; the full trace goes to the log and only
                // the message is returned.
                Log("== Apply 异常: " + ex.ToString());
                return "对象加框失败: " + ex.Message;
            }
        }
    }
}
