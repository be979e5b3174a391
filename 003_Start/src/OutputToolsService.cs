/*
 * Offers three actions that each take the application object and return null on success or a
 * message for the user otherwise. FitPageToSelection resizes the active page to the selection's
 * bounding box and moves the selection to the page origin, and CopyToAI copies the selection to
 * the clipboard. PasteFromAI reads the clipboard's format list and takes the first vector format
 * it finds, in the order PDF, EPS, EMF. It turns that format into bytes with GetClipboardBytes,
 * writes them to a temporary file with WriteTemp and imports the file into the active layer. If
 * that does not happen it falls back to PasteSpecial and then plain Paste, and every document
 * change is wrapped in BatchRunner.Run with a label.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Corel.Interop.VGCore;

namespace Start
{
    /// <summary>
    /// 输出工具：页面适配对象、AI专用剪贴板（从AI粘贴 / 复制到AI）。
    /// </summary>
    public static class OutputToolsService
    {
        /// <summary>将页面适配为当前选中对象的尺寸。</summary>
        public static string FitPageToSelection(dynamic app)
        {
            dynamic sel = app.ActiveSelectionRange;
            // An empty or missing selection is reported before anything in the document is
            // changed.
            if (sel == null || sel.Count == 0)
                return "请先选中要适配的对象";
            try
            {
                BatchRunner.Run(app, "页面适配", new Action(() =>
                {
                    double left = 0, bottom = 0, width = 0, height = 0;
                    sel.GetBoundingBox(out left, out bottom, out width, out height);
                    // A zero or negative extent leaves the page untouched, and the method still
                    // returns null because no exception was raised.
                    if (width <= 0 || height <= 0) return;
                    dynamic page = app.ActiveDocument.ActivePage;
                    page.SetSize(width, height);
                    // Orientation follows the box: 200 wide by 100 high gives landscape, while a
                    // square box gives portrait.
                    page.Orientation = width > height ? cdrPageOrientation.cdrLandscape : cdrPageOrientation.cdrPortrait;
                    // 将选区左下角移到页面 (0,0)
                    sel.GetBoundingBox(out left, out bottom, out width, out height);
                    // The box is read again after the page is resized, and each shape (indexed 1
                    // to Count) is shifted by that left and bottom; with left 10 and bottom 20, a
                    // shape at (15, 30) moves to (5, 10), which puts the selection's lower-left
                    // corner at (0, 0).
                    int count = sel.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        dynamic shape = sel[i];
                        shape.PositionX = shape.PositionX - left;
                        shape.PositionY = shape.PositionY - bottom;
                    }
                }));
                return null;
            }
            catch (Exception ex) { return "页面适配失败: " + ex.Message; }
        }

        /// <summary>从AI剪贴板粘贴。</summary>
        public static string PasteFromAI(dynamic app)
        {
            // formats stays empty if the clipboard cannot be read, so all three vector branches
            // are skipped and only the fallback runs.
            string[] formats = new string[0];
            try { formats = Clipboard.GetDataObject().GetFormats(); } catch { }
            string diag = formats.Length > 0 ? "格式: " + string.Join(",", formats) : "剪贴板无可粘贴内容";
            // The format list is also written, one name per line, to a fixed file in the temp
            // folder; any failure to write it is ignored.
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "start_ai_paste_diag.txt"), string.Join("\r\n", formats)); } catch { }

            // AI 数据同时存在矢量格式(PDF/EPS/EMF) 和 Bitmap，必须优先矢量直通，
            // 否则会走图片粘贴(bmp)，导进来的看起来是图片。
            // PDF
            string pdfFmt = formats.FirstOrDefault(f =>
                f.IndexOf("Portable Document Format", StringComparison.OrdinalIgnoreCase) >= 0
                || f.Equals("PDF", StringComparison.OrdinalIgnoreCase));
            // A PDF format is matched case-insensitively, either as a substring or exactly; a
            // payload of 8 bytes or fewer, or one that cannot be read, falls through to the EPS
            // check.
            if (pdfFmt != null)
            {
                byte[] b = GetClipboardBytes(pdfFmt);
                if (b != null && b.Length > 8)
                {
                    // Import reads from a file, so the bytes go to a uniquely named temp file, and
                    // the finally block deletes it whether the import succeeds or fails.
                    string tmp = WriteTemp(b, ".pdf");
                    try
                    {
                        BatchRunner.Run(app, "从AI粘贴", new Action(() =>
                        {
                            dynamic filter = app.CreateStructImportOptions();
                            // PDF bytes are imported with the cdrAI9 filter and freshly created
                            // import options.
                            app.ActiveLayer.Import(tmp, cdrFilter.cdrAI9, filter);
                        }));
                        return null;
                    }
                    catch (Exception ex) { return "从AI粘贴失败: " + ex.Message + " | " + diag; }
                    finally { try { File.Delete(tmp); } catch { } }
                }
            }

            // EPS
            string epsFmt = formats.FirstOrDefault(f =>
                f.IndexOf("Encapsulated PostScript", StringComparison.OrdinalIgnoreCase) >= 0
                || f.Equals("EPS", StringComparison.OrdinalIgnoreCase));
            if (epsFmt != null)
            {
                byte[] b = GetClipboardBytes(epsFmt);
                // Unlike the PDF branch, any non-empty EPS payload is accepted.
                if (b != null && b.Length > 0)
                {
                    string tmp = WriteTemp(b, ".eps");
                    try
                    {
                        BatchRunner.Run(app, "从AI粘贴", new Action(() =>
                        {
                            dynamic filter = app.CreateStructImportOptions();
                            app.ActiveLayer.Import(tmp, cdrFilter.cdrEPS, filter);
                        }));
                        return null;
                    }
                    catch (Exception ex) { return "从AI粘贴失败: " + ex.Message + " | " + diag; }
                    finally { try { File.Delete(tmp); } catch { } }
                }
            }

            // EMF
            string emfFmt = formats.FirstOrDefault(f =>
                f.IndexOf("Metafile", StringComparison.OrdinalIgnoreCase) >= 0
                || f.Equals("EMF", StringComparison.OrdinalIgnoreCase));
            // Any format whose name contains Metafile qualifies, and this is the last vector
            // attempt before the fallback.
            if (emfFmt != null)
            {
                byte[] b = GetClipboardBytes(emfFmt);
                if (b != null && b.Length > 0)
                {
                    string tmp = WriteTemp(b, ".emf");
                    try
                    {
                        BatchRunner.Run(app, "从AI粘贴", new Action(() =>
                        {
                            dynamic filter = app.CreateStructImportOptions();
                            app.ActiveLayer.Import(tmp, cdrFilter.cdrEMF, filter);
                        }));
                        return null;
                    }
                    catch (Exception ex) { return "从AI粘贴失败: " + ex.Message + " | " + diag; }
                    finally { try { File.Delete(tmp); } catch { } }
                }
            }

            // 其余情况：
            //  - 优先按已知格式 PasteSpecial 到当前图层
            //  - 不成再退 Paste
            bool pasted = false;
            try
            {
                BatchRunner.Run(app, "从AI粘贴", new Action(() =>
                {
                    string[] order = new[] { "PDF", "Portable Document Format", "Encapsulated PostScript", "Enhanced Metafile", "EnhancedMetafile", "EMF", "Bitmap" };
                    foreach (var fmt in order)
                    {
                        // Contains here is an exact, case-sensitive match against the names in
                        // order, unlike the substring matching used above.
                        if (formats.Contains(fmt))
                        {
                            try
                            {
                                app.ActiveLayer.PasteSpecial(fmt, false, false, "", null);
                                pasted = true;
                            }
                            catch { continue; }
                            // A PasteSpecial that throws moves on to the next name, and the first
                            // one that succeeds ends the loop.
                            break;
                        }
                    }
                    if (!pasted)
                    {
                        // Plain Paste runs only when no named format worked, and it leaves pasted
                        // false.
                        app.ActiveLayer.Paste();
                    }
                }));
            }
            catch (Exception ex)
            {
                return "从AI粘贴失败: " + ex.Message + " | " + diag;
            }
            if (pasted)
            {
                // The bitmap notice depends only on Bitmap being in the list, not on which format
                // was actually pasted, so a clipboard offering both PDF and Bitmap also gets it.
                return formats.Contains("Bitmap") ? ("已按图片粘贴 | " + diag) : null;
            }
            // Reached after the plain Paste, or when nothing was pasted.
            return "从AI粘贴未生效 | " + diag;
        }

        /// <summary>
        /// Turns whatever Clipboard.GetData returns into a byte array; any other type, a null
        /// result or any exception gives null, and callers then move on to the next format.
        /// </summary>
        private static byte[] GetClipboardBytes(string format)
        {
            try
            {
                var d = Clipboard.GetData(format);
                if (d is MemoryStream ms) return ms.ToArray();
                if (d is byte[] bb) return bb;
                if (d is Stream s) { using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }
                if (d is System.Drawing.Imaging.Metafile mf)
                {
                    // The handle taken here is released by DeleteEnhMetaFile in the finally block,
                    // even if copying the bits throws.
                    IntPtr h = mf.GetHenhmetafile();
                    try
                    {
                        // This is a two-call pattern: the first call, with a null buffer, returns
                        // the size in bytes, and the second fills a buffer of that size.
                        uint n = GetEnhMetaFileBits(h, 0, null);
                        byte[] buf = new byte[n];
                        GetEnhMetaFileBits(h, n, buf);
                        return buf;
                    }
                    finally { DeleteEnhMetaFile(h); }
                }
            }
            catch { }
            return null;
        }

        [DllImport("gdi32.dll")]
        private static extern uint GetEnhMetaFileBits(IntPtr hemf, uint cbBuffer, byte[] lpbBuffer);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteEnhMetaFile(IntPtr hemf);

        private static string WriteTemp(byte[] bytes, string ext)
        {
            // ToString("N") gives 32 hex digits without hyphens, so each call gets a new name; ext
            // must include its leading dot.
            string p = Path.Combine(Path.GetTempPath(), "start_ai_paste_" + Guid.NewGuid().ToString("N") + ext);
            File.WriteAllBytes(p, bytes);
            return p;
        }

        /// <summary>复制当前选中对象到剪贴板，供AI粘贴。</summary>
        public static string CopyToAI(dynamic app)
        {
            dynamic sel = app.ActiveSelectionRange;
            // Nothing is copied when the selection is missing or empty; otherwise the selection's
            // own Copy puts it on the clipboard.
            if (sel == null || sel.Count == 0)
                return "请先选中要复制的对象";
            try
            {
                BatchRunner.Run(app, "复制到AI", new Action(() => sel.Copy()));
                return null;
            }
            catch (Exception ex) { return "复制到AI失败: " + ex.Message; }
        }
    }
}
