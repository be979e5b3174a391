/*
 * Runs the object menu's quick operations on the host application's current selection: converting
 * shapes to bitmaps, changing color modes, and copying outline color into the fill. Each public
 * operation first gets the selection through helpers that throw InvalidOperationException with a
 * user message when nothing is there. The bitmap operation also checks for an open document the
 * same way. Each operation then passes its per-shape loop as a lambda, with a step name, to
 * BatchRunner.Run. Shapes are addressed by 1-based index, and in the color and outline operations
 * a failure on one shape is caught so the remaining shapes still run.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Start
{
    // 对象菜单"快捷"项。
    public partial class QuickOpsService
    {
        /// <summary>
        /// Held as dynamic so late-bound members can be called directly; AppTyped casts it to the
        /// typed Application that BatchRunner.Run receives.
        /// </summary>
        readonly dynamic _app;
        const double MM = 25.4;
        List<object> _pendingPickTargets;

        public QuickOpsService(object app) { _app = app; }

        Corel.Interop.VGCore.Application AppTyped => (Corel.Interop.VGCore.Application)_app;

        /// <summary>
        /// Appends a timestamped line, from hours down to milliseconds, to QuickOps.log in the temp
        /// folder; any I/O error is swallowed so logging cannot break an operation.
        /// </summary>
        public static void Log(string msg)
        {
            try { File.AppendAllText(Environment.ExpandEnvironmentVariables("%TEMP%\\QuickOps.log"),
                DateTime.Now.ToString("HH:mm:ss.fff  ") + msg + Environment.NewLine); } catch { }
        }

        // ---------- 通用 ----------
        Corel.Interop.VGCore.ShapeRange Sel()
        {
            dynamic sel = _app.ActiveSelectionRange;
            // A null selection and an empty one are both rejected, so callers can rely on at least
            // one shape.
            if (sel == null || sel.Count == 0) throw new InvalidOperationException("请先选中对象");
            return sel;
        }
        Corel.Interop.VGCore.IVGDocument Doc()
        {
            dynamic d = _app.ActiveDocument;
            if (d == null) throw new InvalidOperationException("没有打开的文档");
            return d;
        }

        // ---------- 转位图 ----------
        // 当前实现采用 ConvertToBitmapEx。
        public void ConvertSelectionToBitmaps(string color, int dpi, bool transparent, bool smooth, bool overprint, bool deleteSource)
        {
            // Called only for its check, so a missing document is reported before the selection is
            // read.
            Doc();
            var sel = Sel();
            // Count is taken once before the batch, so the loop covers exactly the shapes selected
            // on entry.
            int n = sel.Count;
            Corel.Interop.VGCore.cdrImageType imageType;
            switch (color)
            {
                case "RGB": imageType = Corel.Interop.VGCore.cdrImageType.cdrRGBColorImage; break;
                case "灰度": imageType = Corel.Interop.VGCore.cdrImageType.cdrGrayscaleImage; break;
                case "黑白": imageType = Corel.Interop.VGCore.cdrImageType.cdrBlackAndWhiteImage; break;
                // Any value other than the three above, including "CMYK", gives a CMYK image.
                default: imageType = Corel.Interop.VGCore.cdrImageType.cdrCMYKColorImage; break;
            }
            BatchRunner.Run(AppTyped, "转换为位图", () =>
            {
                for (int i = 1; i <= n; i++)
                {
                    dynamic sh = sel[i];
                    // 不删源时先复制一份，原件原地保留，转换的是复制件
                    dynamic src = deleteSource ? sh : sh.Duplicate();
                    // Transparency is requested only for RGB output. For example, color "灰度" with
                    // transparent true still passes false.
                    src.ConvertToBitmapEx(imageType, false,
                        transparent && color == "RGB", dpi,
                        smooth ? Corel.Interop.VGCore.cdrAntiAliasingType.cdrNormalAntiAliasing : Corel.Interop.VGCore.cdrAntiAliasingType.cdrNoAntiAliasing,
                        false, overprint, 95);
                }
            });
        }

        // ---------- 转颜色模式 ----------
        public void ConvertColorMode(string tag)
        {
            var sel = Sel();
            // Bitmaps use this mode, while other shapes go through ApplyColorMode with the raw
            // tag. So "richblack" makes bitmaps CMYK, and an unknown tag turns bitmaps RGB but
            // leaves vector colors unchanged.
            Corel.Interop.VGCore.cdrImageType bmpMode; switch (tag)
            {
                case "rgb": bmpMode = Corel.Interop.VGCore.cdrImageType.cdrRGBColorImage; break;
                case "cmyk": bmpMode = Corel.Interop.VGCore.cdrImageType.cdrCMYKColorImage; break;
                case "gray": bmpMode = Corel.Interop.VGCore.cdrImageType.cdrGrayscaleImage; break;
                case "black": bmpMode = Corel.Interop.VGCore.cdrImageType.cdrBlackAndWhiteImage; break;
                case "richblack": bmpMode = Corel.Interop.VGCore.cdrImageType.cdrCMYKColorImage; break;
                default: bmpMode = Corel.Interop.VGCore.cdrImageType.cdrRGBColorImage; break;
            }
            int processed = 0;
            BatchRunner.Run(AppTyped, "转换颜色模式", () =>
            {
                int n = sel.Count;
                for (int i = 1; i <= n; i++)
                {
                    Corel.Interop.VGCore.Shape sh = sel[i];
                    // A bitmap is counted only if its conversion succeeds, and it skips the fill
                    // and outline steps.
                    if (sh.Type == Corel.Interop.VGCore.cdrShapeType.cdrBitmapShape) { try { sh.Bitmap.ConvertTo(bmpMode); processed++; } catch { } continue; }
                    // 填充
                    Corel.Interop.VGCore.Fill fill = null; try { fill = sh.Fill; } catch { }
                    if (fill != null)
                    {
                        var ft = Corel.Interop.VGCore.cdrFillType.cdrNoFill;
                        try { ft = fill.Type; } catch { }
                        // Only uniform fills change. Fountain, pattern and other fills are left
                        // alone, as is a fill whose type can't be read, since that reads as no
                        // fill.
                        if (ft == Corel.Interop.VGCore.cdrFillType.cdrUniformFill)
                        {
                            Corel.Interop.VGCore.Color col = null; try { col = fill.UniformColor; } catch { }
                            if (col != null) { ApplyColorMode(col, tag); processed++; }
                        }
                    }
                    // 轮廓
                    Corel.Interop.VGCore.Outline outl = null; try { outl = sh.Outline; } catch { }
                    if (outl != null)
                    {
                        var ot = Corel.Interop.VGCore.cdrOutlineType.cdrNoOutline;
                        try { ot = outl.Type; } catch { }
                        if (ot != Corel.Interop.VGCore.cdrOutlineType.cdrNoOutline)
                        {
                            Corel.Interop.VGCore.Color col = null; try { col = outl.Color; } catch { }
                            // processed counts color edits, not shapes: a shape with both a
                            // uniform fill and an outline adds 2.
                            if (col != null) { ApplyColorMode(col, tag); try { outl.Color = col; } catch { } processed++; }
                        }
                    }
                }
            });
            Log($"转颜色模式[{tag}] 处理对象数={processed}");
        }

        static void ApplyColorMode(Corel.Interop.VGCore.Color col, string tag)
        {
            // Tags not listed below fall through the switch and leave the color as it was.
            if (col == null) return;
            switch (tag)
            {
                case "rgb": try { col.ConvertToRGB(); } catch { } break;
                case "cmyk": try { col.ConvertToCMYK(); } catch { } break;
                case "gray": try { col.ConvertToGray(); } catch { } break;
                case "black":
                    // 纯黑：C=0, M=0, Y=0, K=100。
                    try { col.CMYKAssign(0, 0, 0, 100); } catch { } break;
                case "richblack":
                    // 高级黑：C=100, M=100, Y=100, K=100，总墨量 400%
                    try { col.CMYKAssign(100, 100, 100, 100); } catch { } break;
            }
        }

        // ---------- 轮廓转填充 ----------
        // OutlineToFill：把轮廓线颜色变成形状的填充色，不删原轮廓。
        // 实际是读每个对象的轮廓颜色，转成等量的填充色赋上。
        public void OutlineToFill()
        {
            var sel = Sel();
            BatchRunner.Run(AppTyped, "轮廓转填充", () =>
            {
                // Count is reread on each pass, and a shape whose outline color can't be read or
                // applied is skipped without a message.
                for (int i = 1; i <= sel.Count; i++)
                {
                    dynamic sh = sel[i];
                    try
                    {
                        dynamic c = sh.Outline.Color;   // 取轮廓颜色
                        sh.Fill.ApplyUniformFill(c);    // 赋为填充
                    }
                    catch { }
                }
            });
        }
    }
}
