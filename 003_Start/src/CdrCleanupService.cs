/*
 * Cleans the active document of an automation application object and reports the outcome as a
 * status string. Clean resolves the active document and decides whether undo history may be
 * cleared. It then runs the symbol purge and the optional undo clearing inside
 * BatchRunner.SuspendRedraw. PurgeUnusedSymbols returns how many symbols disappeared, and
 * FirstLine trims error text for the failure message.
 */
using System;
using System.Text;

namespace Start
{
    // 清理 CDR 文档中未使用的符号，并按需清空撤销记录。
    public static class CdrCleanupService
    {
        // forceUndoClear=true 时无论有无未保存修改都清空撤销记录。
        public static string Clean(dynamic app, bool forceUndoClear)
        {
            if (app == null) return "CDR 未就绪";

            dynamic doc = null;
            try { doc = app.ActiveDocument; } catch { }
            if (doc == null)
            {
                try { BatchRunner.SuspendRedraw(app, (Action)delegate { /* 让 CDR 刷新界面 */ }); } catch { }
                return "未打开文档，已刷新 CDR";
            }

            bool hadUnsaved = true;
            // If Dirty cannot be read, the document counts as unsaved, so undo history is kept
            // unless forced.
            try { hadUnsaved = (bool)doc.Dirty; } catch { }
            // Example: forceUndoClear false with Dirty true gives false; with Dirty false it gives
            // true.
            bool clearUndo = forceUndoClear || !hadUnsaved;

            bool undoCleared = false;
            int purgedSymbols = 0;
            Exception failure = null;
            try
            {
                BatchRunner.SuspendRedraw(app, (Action)delegate
                {
                    purgedSymbols = PurgeUnusedSymbols(doc);
                    if (clearUndo)
                    {
                        // A failed ClearUndoList is swallowed and leaves undoCleared false, so the
                        // summary then leaves out the undo note.
                        try { doc.ClearUndoList(); undoCleared = true; } catch { }
                    }
                });
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            if (failure != null)
            {
                return "清理失败：" + FirstLine(failure.Message);
            }

            var summary = new StringBuilder("已清理 CDR");
            if (purgedSymbols > 0) summary.Append("，清理未使用符号 ").Append(purgedSymbols).Append(" 个");
            if (undoCleared) summary.Append("，撤销记录已清空");
            else if (hadUnsaved && !forceUndoClear) summary.Append("；有未保存修改，撤销记录保留");

            return summary.ToString();
        }

        private static int PurgeUnusedSymbols(dynamic doc)
        {
            try
            {
                dynamic symbolLibrary = doc.SymbolLibrary;
                if (symbolLibrary == null) return 0;

                int before = 0;
                try { before = (int)symbolLibrary.Symbols.Count; } catch { }
                symbolLibrary.PurgeUnusedSymbols();
                int after = 0;
                try { after = (int)symbolLibrary.Symbols.Count; } catch { }
                // Unreadable counts default to 0 and the difference is floored at 0; 12 symbols
                // before and 9 after reports 3.
                return Math.Max(0, before - after);
            }
            catch
            {
                return 0;
            }
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Split('\n')[0];
        }
    }
}
