/*
 * Fills closed regions on the active page of the host drawing application with a solid colour, a
 * hatch or a generated vector texture. FillAtPoint and FillOverall find a region by running the
 * application's SmartFill boundary command at a point: the click point, the centre of the grouped
 * selection, or each selected shape's centre. The new region shape goes to ApplyFill, which looks
 * up the pattern by name in QuickFillPatterns. It then applies a uniform fill, calls
 * HatchVectorBuilder.Build, or draws jittered primitives and places them in the region's
 * PowerClip. Public methods return null on success and a user message otherwise, and diagnostics
 * go to Log.
 */
using Corel.Interop.VGCore;

namespace Start
{
    /// <summary>
    /// Border is used both for the boundary search and for the outline; Fill colours solid fills
    /// and the hatch or vector primitives.
    /// </summary>
    public class QuickFillOptions
    {
        public double Scale = 1;
        public System.Drawing.Color Border = System.Drawing.Color.Black;
        public System.Drawing.Color Fill = System.Drawing.Color.Black;
        /// <summary>
        /// Resolved through QuickFillPatterns.Find, so an unknown name falls back to the default
        /// pattern instead of failing.
        /// </summary>
        public string Pattern = "ANSI31";
    }

    public static class QuickFillService
    {
        /// <summary>
        /// Millimetre sizes below are divided by this, so shape sizes are treated as inches, the
        /// unit the SmartFill log converts back from.
        /// </summary>
        const double MmPerInch = 25.4;
        static readonly string LogPath = @"D:\Start\QuickFill_debug.log";

        static double Mm(double v) { return v / MmPerInch; }

        /// <summary>
        /// Works on the active document and page, and each missing link returns its own message
        /// with count left at 0. x and y go straight to SmartFill, so they must be in the same
        /// space as shape positions.
        /// </summary>
        public static string FillAtPoint(Application app, QuickFillOptions o, double x, double y, out int count)
        {
            count = 0;
            if (app == null) return "未连接到 CorelDRAW";
            Document doc = null; try { doc = app.ActiveDocument; } catch { }
            if (doc == null) return "没有打开的文档";
            Page page = null; try { page = doc.ActivePage; } catch { }
            if (page == null) return "没有活动页面";
            Shape region = SmartFill(page, x, y, o);
            if (region == null) { Log("SmartFill 返回空：点位 " + x.ToString("F4") + ", " + y.ToString("F4")); return "该位置没有可填充的闭合区域"; }
            Log("SmartFill 区域 type=" + region.Type.ToString() + " 宽=" + region.SizeWidth.ToString("F4") + " 高=" + region.SizeHeight.ToString("F4") + " 位置=" + region.PositionX.ToString("F4") + "," + region.PositionY.ToString("F4"));
            ApplyFill(app, region, o);
            count = 1;
            return null;
        }

        /// <summary>
        /// Tries one region for the whole selection first, then one per selected shape. Returns
        /// null for a single fill, an error when nothing was filled, or a message prefixed MSG:
        /// with the count when more than one region was filled.
        /// </summary>
        public static string FillOverall(Application app, QuickFillOptions o, out int count)
        {
            count = 0;
            if (app == null) return "未连接到 CorelDRAW";
            ShapeRange sel = null; try { sel = app.ActiveSelectionRange; } catch { }
            if (sel == null || sel.Count == 0) return "请先选中需要填充的对象";
            Page page = app.ActivePage;
            // 先整体：组合后 SmartFill，得到一个区域布满整体选区。
            Shape group = null, region = null;
            // Grouping gives SmartFill the centre of the whole selection. The group is dissolved
            // right after the boundary search, whether or not a region was found.
            try { group = sel.Group(); } catch { group = null; }
            if (group != null)
            {
                // SmartFill already logs its own exceptions and returns null; this guard also
                // covers reading the group's centre.
                try { region = SmartFill(page, group.CenterX, group.CenterY, o); } catch { }
                // 解组原始对象。
                try { group.Ungroup(); } catch { }
            }
            if (region != null)
            {
                Log("整体填充：区域 宽=" + region.SizeWidth.ToString("F4") + " 高=" + region.SizeHeight.ToString("F4"));
                ApplyFill(app, region, o);
                count = 1;
                return null;
            }
            // 整体失败则逐对象回退。
            Log("整体填充回退为逐对象");
            // ShapeRange indexing is 1-based. A shape whose item access throws is skipped, and a
            // centre outside any closed area adds nothing to count.
            for (int i = 1; i <= sel.Count; i++)
            {
                Shape sh = null; try { sh = sel[i]; } catch { continue; }
                Shape r = SmartFill(page, sh.CenterX, sh.CenterY, o);
                if (r != null) { ApplyFill(app, r, o); count++; }
            }
            if (count == 0) return "没有可填充的闭合区域";
            // A single fill from the fallback loop is reported as plain success, the same as the
            // grouped path.
            return count == 1 ? null : "MSG:已逐个填充 " + count + " 个区域";
        }

        // -------- 智能填充 --------

        static Shape SmartFill(Page page, double x, double y, QuickFillOptions o)
        {
            // Uses the application that owns the page to create colours and run the command.
            Application app = null; try { app = page.Application; } catch { }
            if (app == null) return null;
            try
            {
                Color white = app.CreateRGBColor(255, 255, 255);
                Color bc = app.CreateRGBColor(o.Border.R, o.Border.G, o.Border.B);
                // Boundary；bmpColor=白；bmpResolution=0.2mm。
                object[] args = new object[] { x, y, white, Mm(0.2), bc };
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Arguments are the point, the bitmap background colour, the 0.2 mm resolution
                // converted to inches, and the boundary colour; the interface takes the array by
                // ref.
                object r1 = ((IVGPage)page).CustomCommand("Boundary", "SmartFill", ref args);
                long elapsed = sw.ElapsedMilliseconds;
                Shape region = r1 as Shape;
                // Any result that is not a Shape, including null, is logged by type name and
                // treated as no region.
                if (region == null) { Log("SmartFill 返回值不是 Shape：" + (r1 == null ? "null" : r1.GetType().Name)); return null; }
                // A region 0.0001 or smaller in either dimension is deleted, so the command leaves
                // no empty shape on the page.
                if (region.SizeWidth <= 0.0001 || region.SizeHeight <= 0.0001)
                {
                    Log("SmartFill 区域尺寸为空，已删除");
                    try { region.Delete(); } catch { }
                    return null;
                }
                Log("SmartFill 耗时=" + elapsed + "ms 区域=" + (region.SizeWidth*MmPerInch).ToString("F0") + "x" + (region.SizeHeight*MmPerInch).ToString("F0") + "mm");
                return region;
            }
            catch (System.Exception ex) { Log("SmartFill 异常：" + ex.Message); return null; }
        }

        // -------- 填充 + 轮廓 --------

        static void ApplyFill(Application app, Shape sh, QuickFillOptions o)
        {
            // Find returns null only for an empty library; in that case no fill is applied, but
            // the outline is still set.
            var pat = QuickFillPatterns.Find(o.Pattern);
            Corel.Interop.VGCore.Color fillCol = null, outCol = null;
            // A colour that cannot be created stays null and is passed on as is.
            try { fillCol = app.CreateRGBColor(o.Fill.R, o.Fill.G, o.Fill.B); } catch { }
            try { outCol = app.CreateRGBColor(o.Border.R, o.Border.G, o.Border.B); } catch { }
            if (pat != null && pat.IsSolid)
            {
                try { sh.Fill.ApplyUniformFill(fillCol); } catch { }
            }
            else if (pat != null)
            {
                // 矢量剖面线；矢量图案（砖、草、碎石、砂）没有线族，走 ApplyVectorFill。
                string hatchErr = pat.IsVector ? ApplyVectorFill(app, sh, o, pat.Vector, fillCol) : HatchVectorBuilder.Build(app, sh, pat, o.Scale, fillCol);
                if (hatchErr != null)
                {
                    Log("矢量剖面线失败：" + hatchErr + "（区域保持无填充）");
                    try { sh.Fill.ApplyNoFill(); } catch { }
                }
            }
            // Direct assignment is tried first; if it throws, the colour is copied into the
            // existing outline colour instead.
            try { sh.Outline.Color = outCol; }
            catch { try { sh.Outline.Color.CopyAssign(outCol); } catch { } }
            // Only a zero or near-zero outline is raised to 0.1 mm; a wider existing outline is
            // kept.
            try { if (sh.Outline.Width <= 0.0001) sh.Outline.Width = Mm(0.1); } catch { }
        }


        /// <summary>
        /// Covers the region's bounding box with a grid of cells, one or two primitives per cell
        /// jittered by a seeded generator, then clips them into the region. Returns null on success
        /// or a message, on which the caller strips the fill.
        /// </summary>
        static string ApplyVectorFill(Application app, Shape region, QuickFillOptions o, QuickFillVectorKind kind, Corel.Interop.VGCore.Color col)
        {
            // 目标区域的包围盒作为花样铺装范围。
            double rx, ry, rw, rh;
            try { ((IVGShape)region).GetBoundingBox(out rx, out ry, out rw, out rh, false); }
            catch (System.Exception ex) { return "包围盒失败：" + ex.Message; }
            // Boxes larger than 120 in either dimension are refused rather than filled.
            if (rw <= 0 || rh <= 0) return "区域尺寸异常";
            if (rw > 120 || rh > 120) return "区域过大";
            Layer layer = null; try { layer = app.ActivePage.ActiveLayer; } catch { }
            if (layer == null) return "没有活动图层";
            // Scale is clamped to 0.05–20, bounding both the pitch and the primitive sizes that it
            // multiplies.
            double s = o.Scale;
            if (s < 0.05) s = 0.05;
            if (s > 20) s = 20;
            bool oldOpt = false, oldEvents = true; bool optTouched = false, evTouched = false;
            // Optimization is turned on and events are turned off for the bulk creation. The
            // finally block restores each only if switching it succeeded, so a property that could
            // not be read is never written back.
            try { oldOpt = app.Optimization; app.Optimization = true; optTouched = true; } catch { }
            try { oldEvents = app.EventsEnabled; app.EventsEnabled = false; evTouched = true; } catch { }
            try
            {
            ShapeRange prims = null;
            try { prims = app.CreateShapeRange(); } catch { }
            if (prims == null) return "无法创建 ShapeRange";
            // A fixed seed makes the same region produce the same texture on every run.
            var rnd = new System.Random(20261106);
            int made = 0;
            // 按种类挑几何参数。
            double pitch;
            int cap;
            // Pitch is the cell size and scales with s; cap limits how many primitives are created
            // and does not change with s.
            switch (kind)
            {
                case QuickFillVectorKind.Sand:  pitch = Mm(4.5)*s; cap = 240; break; // 小点
                case QuickFillVectorKind.Grass: pitch = Mm(8)*s;   cap = 320; break; // 小短线
                case QuickFillVectorKind.Brick: pitch = Mm(11)*s;  cap = 260; break; // 砖块
                default:                        pitch = Mm(9)*s;   cap = 450; break; // Conc 椭圆
            }
            if (pitch <= 0) pitch = Mm(9);
            // 网格：单元中心在各格中点。
            int nx = (int)System.Math.Ceiling(rw / pitch); int ny = (int)System.Math.Ceiling(rh / pitch);
            // A box narrower than one pitch still gets one cell per axis.
            if (nx < 1) nx = 1; if (ny < 1) ny = 1;
            double total = (double)nx*ny;
            // Multiplying the pitch by the square root of total/cap aims at cap cells, but
            // rounding up can leave a few more, so the made < cap tests stop creation. For Sand at
            // s = 1 on a 4 × 4 box, pitch 0.177 gives 23 × 23 = 529 cells; the pitch grows to
            // about 0.263, giving 16 × 16 = 256 cells, and only 240 dots are drawn.
            if (total > cap)
            {
                // 降采样：放大间距，使总数不超 cap 上限。
                pitch = pitch * System.Math.Sqrt(total / (double)cap);
                nx = (int)System.Math.Ceiling(rw / pitch); ny = (int)System.Math.Ceiling(rh / pitch);
                if (nx < 1) nx = 1; if (ny < 1) ny = 1;
            }
            // Offsets use (NextDouble() - 0.5) * jit, so each centre moves at most 0.225 pitch
            // either way and stays inside its cell.
            double jit = pitch * 0.45; // 随机抖动幅度
            for (int j = 0; j < ny && made < cap; j++)
            {
                double y = ry + (j+0.5)*pitch; // 单元中心
                for (int i = 0; i < nx && made < cap; i++)
                {
                    double x = rx + (i+0.5)*pitch;
                    // A failure on one primitive is logged and the grid continues; made counts
                    // only shapes already added to prims.
                    try
                    {
                        if (kind == QuickFillVectorKind.Grass)
                        {
                            // 每格画两条短线，随机取 62° 或 118°。
                            for (int g=0; g<2 && made<cap; g++, made++)
                            {
                                double cx = x + (rnd.NextDouble()-0.5)*jit;
                                double cy = y + (rnd.NextDouble()-0.5)*jit;
                                // Blade length ranges from 0.7 to 1.5 times 3.2 mm × s.
                                double L = Mm(3.2)*s*(0.7 + rnd.NextDouble()*0.8);
                                // Each blade leans 28° to one side of vertical or the other,
                                // chosen at random.
                                double ang2 = (rnd.Next(2)==0? 62 : 118) * System.Math.PI/180;
                                Shape ln = layer.CreateLineSegment(cx, cy, cx + L*System.Math.Cos(ang2), cy + L*System.Math.Sin(ang2));
                                try { ln.Outline.Color = col; } catch { }
                                try { ln.Outline.Width = Mm(0.08); } catch { }
                                prims.Add(ln);
                            }
                        }
                        else if (kind == QuickFillVectorKind.Brick)
                        {
                            // 砖按横向单元铺，奇数行交错半砖。
                            double bw = Mm(19)*s, bh = Mm(7.6)*s;
                            // Odd rows shift by half a brick width, giving the staggered courses.
                            double bx = (j % 2==0) ? x : x + bw/2;
                            Shape rect = layer.CreateRectangle2(bx, y, bw, bh, 0,0,0,0);
                            try { rect.Fill.ApplyNoFill(); } catch { }
                            try { rect.Outline.Color = col; } catch { }
                            try { rect.Outline.Width = Mm(0.08); } catch { }
                            prims.Add(rect); made++;
                        }
                        else // Sand / Conc -> 小椭圆实心
                        {
                            // Sand dots start from 0.45 mm and concrete stones from 1.9 mm, both
                            // times s; each axis is then scaled independently by 0.55–1.65, giving
                            // irregular ellipses.
                            double er = (kind==QuickFillVectorKind.Sand? Mm(0.45) : Mm(1.9)) * s;
                            double er1 = er * (0.55 + rnd.NextDouble()*1.1);
                            double er2 = er * (0.55 + rnd.NextDouble()*1.1);
                            double cx = x + (rnd.NextDouble()-0.5)*jit;
                            double cy = y + (rnd.NextDouble()-0.5)*jit;
                            Shape el = layer.CreateEllipse2(cx, cy, er1, er2, 0, 0, false);
                            try { el.Fill.ApplyUniformFill(col); } catch { }
                            try { el.Outline.SetNoOutline(); } catch { }
                            prims.Add(el); made++;
                        }
                    }
                    catch (System.Exception ex) { Log("图元生成异常：" + ex.Message); }
                }
            }
            // Nothing is clipped if no primitive was made; the finally block still restores the
            // application state.
            if (made == 0) return "未生成图元";
            // 目标区域去除填充，图元置入其 PowerClip。
            try { region.Fill.ApplyNoFill(); } catch { }
            // The primitives become the region's PowerClip contents, so the parts outside the
            // region are not shown.
            try { ((IVGShapeRange)prims).AddToPowerClip(region, cdrTriState.cdrTrue); }
            catch (System.Exception ex) { return "置入容器失败：" + ex.Message; }
            Log("矢量图案完成 种类=" + kind + " 图元数=" + made + " 间距=" + (pitch*MmPerInch).ToString("F1") + "mm 区域=" + rw.ToString("F2") + "x" + rh.ToString("F2"));
            return null;
            }
            finally
            {
                // Restored in the reverse order of being switched.
                try { if (evTouched) app.EventsEnabled = oldEvents; } catch { }
                try { if (optTouched) app.Optimization = oldOpt; } catch { }
            }
        }

        /// <summary>
        /// Returns the fill type name for diagnostics, or "?" when reading it throws.
        /// </summary>
        static string SafeFillType(Shape sh)
        {
            try { cdrFillType t = sh.Fill.Type; return t.ToString(); } catch { return "?"; }
        }

        // 自带日志：保留冗余日志用于实战排查。
        internal static void Log(string msg)
        {
            // Log is called from both files, including inside catch blocks, so every failure here
            // is swallowed and logging never throws.
            try
            {
                // 日志封顶：超过 512KB 就清空重来。
                var fi = new System.IO.FileInfo(LogPath);
                // Once the file exceeds 512 KB (524,288 bytes), it is emptied before the next line
                // is appended.
                if (fi.Exists && fi.Length > 512 * 1024) System.IO.File.WriteAllText(LogPath, "");
                // Each entry starts with the local time to the millisecond.
                System.IO.File.AppendAllText(LogPath,
                    System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + System.Environment.NewLine);
            }
            catch { }
        }
    }
}
