/*
 * Places registration marks around each selected CorelDRAW shape, and removes them again. Apply
 * sorts the selection into rows. For each shape it builds a frame from the bounding box plus
 * margins and spreads positions along the frame edges. It draws one mark per position on a named
 * layer of the active page, can add a note text, and may group the results, all inside one
 * BatchRunner.Run call. ClearPoints and ClearNotes rebuild search boxes from the current
 * selection, walk every page and layer, and delete shapes whose name marks them as points or notes
 * and whose centre lies inside a box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using Color = Corel.Interop.VGCore.Color;

namespace Start
{
    // 定位点与备注：在选中对象四周放置定位点与备注文字，并按范围清除
    public static class MarkPointService
    {
        /// <summary>
        /// A mark position in document units, used only to collect and deduplicate positions in
        /// Apply.
        /// </summary>
        private struct Pt { public double X, Y; public Pt(double x, double y) { X = x; Y = y; } }
        /// <summary>
        /// Axis-aligned box with X1/Y1 as the lower-left corner and X2/Y2 as the upper-right
        /// corner, as BuildRegions fills it and InRegion tests it.
        /// </summary>
        private struct Region { public double X1, Y1, X2, Y2; }

        // 毫米 → 文档单位（按文档实际单位换算）
        private static double ToDoc(dynamic app, double mm)
        {
            // The second argument selects millimetres as the source unit, so every option value
            // below is read as millimetres and returned in the document's own unit.
            return (double)app.ActiveDocument.ToUnits(mm, 3); // cdrMillimeter = 3
        }

        /// <summary>
        /// Only R, G and B are passed on, so the alpha of the source colour is dropped.
        /// </summary>
        private static Color Rgb(dynamic app, System.Drawing.Color c)
        {
            return (Color)app.CreateRGBColor(c.R, c.G, c.B);
        }

        // 按名在当前页查找图层
        private static Layer FindLayer(Document doc, string name)
        {
            // Only the active page's layers are searched, by 1-based index; a layer that throws
            // while being read is skipped, and names match regardless of case.
            Layers layers = doc.ActivePage.Layers;
            int cnt = layers.Count;
            for (int i = 1; i <= cnt; i++)
            {
                try
                {
                    Layer l = (Layer)layers[i];
                    if (string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)) return l;
                }
                catch { }
            }
            // Null means no layer on the active page carries the name.
            return null;
        }

        private static Layer EnsureLayer(Document doc, string name)
        {
            Layer existing = FindLayer(doc, name);
            // Reusing an existing match means repeated calls with the same name draw onto the same
            // layer of the active page.
            return existing != null ? existing : doc.ActivePage.CreateLayer(name);
        }

        // 清除定位点：删除范围内的"定位点_"形状
        public static string ClearPoints(dynamic app, string layerName, MarkPointOptions o)
        {
            // Returns null on success, otherwise a message for the user; exceptions become a
            // message instead of propagating.
            try
            {
                dynamic regions = BuildRegions(app, o);

                // Null comes back when nothing is selected, and an empty list when no selected
                // shape could report its bounds; both cases get the same message.
                if (regions == null || regions.Count == 0) return "请先选中要清除的对象";

                int removed = 0;
                // The lambda writes into removed, which is read only after Run has returned.
                BatchRunner.Run((object)app, "清除定位点", () =>
                {
                    // Flags select point shapes only: names starting with the point prefix.
                    removed = DeleteInDocument(app, regions, true, false);
                });

                // A run that finds nothing is reported as a message, not as success.
                return removed > 0 ? null : "没有可清除的定位点";
            }
            catch (Exception ex) { return "清除定位点失败: " + ex.Message; }
        }

        // 清除备注：删除范围内的 名称="定位点备注" 文字
        public static string ClearNotes(dynamic app, string layerName, MarkPointOptions o)
        {
            try
            {
                dynamic regions = BuildRegions(app, o);

                if (regions == null || regions.Count == 0) return "请先选中要清除的对象";

                int removed = 0;
                BatchRunner.Run((object)app, "清除备注", () =>
                {
                    // Flags select note texts only: shapes named exactly with the note name.
                    removed = DeleteInDocument(app, regions, false, true);
                });

                // As with points, zero deletions yields a message instead of null.
                return removed > 0 ? null : "没有备注文字可清除";
            }
            catch (Exception ex) { return "清除备注失败: " + ex.Message; }
        }

        // 清除模式：在整个文档所有页中按范围删除定位点/备注（递归组内对象）
        private static int DeleteInDocument(dynamic app, List<Region> regions, bool points, bool notes)
        {
            // Regions come from the active page's selection but are applied on every page, so
            // matching marks at the same coordinates on other pages are removed too.
            int removed = 0;
            Document doc = app.ActiveDocument;
            int pagesCount = doc.Pages.Count;
            for (int p = 1; p <= pagesCount; p++)
            {
                Page page = doc.Pages[p];
                int layersCount = page.Layers.Count;
                // Layers are visited by 1-based index; a layer that throws is skipped and the
                // count from the others is kept.
                for (int li = 1; li <= layersCount; li++)
                {
                    try
                    {
                        dynamic layer = page.Layers[li];
                        removed += DeleteMatches(layer.Shapes, regions, points, notes);
                    }
                    catch { }
                }
            }
            return removed;
        }

        // 构建选中范围的定位框：每个选中对象按边距外扩，再外扩"定位点大小"距离
        private static List<Region> BuildRegions(dynamic app, MarkPointOptions o)
        {
            // Returns null only when the selection is empty; otherwise one region per shape whose
            // bounds could be read.
            List<Region> regions = new List<Region>();
            dynamic selObj = app.ActiveSelectionRange;
            if (selObj == null || selObj.Count == 0) return null;

            int n = (int)selObj.Count;
            for (int i = 1; i <= n; i++)
            {
                double x0 = 0, y0 = 0, w0 = 0, h0 = 0;
                // y0 is treated as the bottom edge, so the box grows downward by the bottom margin
                // and upward by height plus top margin.
                try { selObj[i].GetBoundingBox(out x0, out y0, out w0, out h0); }
                catch { continue; }

                // Margins and size are millimetre options converted to document units; they are
                // the same for every shape.
                double leftD  = (double)ToDoc(app, o.L);
                double rightD = (double)ToDoc(app, o.R);
                double topD   = (double)ToDoc(app, o.T);
                double botD   = (double)ToDoc(app, o.B);
                double size   = (double)ToDoc(app, o.Size);

                // Example in a millimetre document: x0=10, y0=20, w0=30, h0=40, all margins 5,
                // Size 3 gives X1=2, Y1=12, X2=48, Y2=68. Marks and notes are centred on the frame
                // edges, so the extra Size distance leaves their centres inside with room to
                // spare.
                regions.Add(new Region { X1 = x0 - leftD - size, Y1 = y0 - botD - size, X2 = x0 + w0 + rightD + size, Y2 = y0 + h0 + topD + size });
            }
            return regions;
        }

        // 中心点是否落在任一定位框内（组对象取包围盒中心）
        private static bool InRegion(Shape sh, List<Region> regions)
        {
            try
            {
                double cx, cy;
                // Groups use their bounding-box centre; other shapes use PositionX/PositionY plus
                // half their width and height.
                if (sh.Type == cdrShapeType.cdrGroupShape)
                {
                    double bx, by, bw, bh;
                    ((IVGShape)sh).GetBoundingBox(out bx, out by, out bw, out bh, false);
                    cx = bx + (double)bw / 2; cy = by + (double)bh / 2;
                }
                else
                {
                    cx = (double)sh.PositionX + (double)sh.SizeWidth / 2;
                    cy = (double)sh.PositionY + (double)sh.SizeHeight / 2;
                }
                foreach (var r in regions)
                {
                    // Borders count as inside, so a centre lying exactly on an edge matches.
                    if (cx >= r.X1 && cx <= r.X2 && cy >= r.Y1 && cy <= r.Y2) return true;
                }
            }
            catch { }
            // Any error while reading the shape counts as outside, so that shape is never deleted.
            return false;
        }

        private static int DeleteMatches(dynamic shapes, List<Region> regions, bool points, bool notes)
        {
            int removed = 0;
            int count = (int)shapes.Count;
            // Walking from the last index down keeps the indexes of not-yet-visited shapes valid
            // after a deletion.
            for (int i = count; i >= 1; i--)
            {
                Shape sh = null;
                try { sh = (Shape)shapes[i]; } catch { continue; }

                try
                {
                    // A null name becomes empty so neither test matches; the prefix test accepts
                    // any numbering after the prefix.
                    string nm = sh.Name ?? "";
                    bool isNote  = nm == "定位点备注";
                    bool isPoint = nm.StartsWith("定位点_");

                    // Groups themselves are never deleted, only their matching children, so marks
                    // grouped with the source object by Apply are found without removing the
                    // object.
                    if (sh.Type == cdrShapeType.cdrGroupShape)
                    {
                        try
                        {
                            Shapes sub = sh.Shapes;
                            if (sub != null && sub.Count > 0) removed += DeleteMatches(sub, regions, points, notes);
                        }
                        catch { }
                        continue;
                    }

                    // 清除按大小的定位框（而非选中对象）划定范围
                    bool match = (points && isPoint) || (notes && isNote);
                    // A failed delete is ignored and not counted.
                    if (match && InRegion(sh, regions)) { try { sh.Delete(); removed++; } catch { } }
                }
                catch { }
            }
            return removed;
        }

        // X 方向插入点：点数模式均分，定间距模式按间距插入
        private static List<double> XPositions(dynamic app, MarkPointOptions o, double left, double right)
        {
            var list = new List<double>();
            double span = right - left;
            // Count mode spreads CountX positions evenly and includes both ends; left=0, right=90,
            // CountX=4 gives 0, 30, 60, 90. A CountX of 1 or less falls through to the other
            // rules.
            if (o.CountMode && o.CountX >= 2)
            {
                for (int i = 0; i < o.CountX; i++) list.Add(left + i * span / (o.CountX - 1));
                return list;
            }
            if (o.SpaceMode && o.SpaceX > 0 && span > 0)
            {
                double step = (double)ToDoc(app, o.SpaceX);
                // Interior points split the span into equal parts no longer than the step; span
                // 100 with step 30 gives ceil(3.33)-1=2... rather 3 interior points at 25, 50 and
                // 75, and span 90 with step 30 gives 2 points at 30 and 60.
                int countX = (int)System.Math.Ceiling(span / step) - 1; // 首尾各留一个边距
                if (countX > 0)
                    for (int i = 0; i < countX; i++) list.Add(left + (i + 1) * span / (countX + 1));
            }
            // Outside count mode both edges are always added, and in neither mode these two are
            // the only positions.
            list.Add(left); // 始终包含左右边缘，保证四角都有定位点
            // A zero span yields the single left position.
            if (span > 0) list.Add(right);
            return list;
        }

        /// <summary>
        /// Same rules as XPositions along Y from bottom to top; bottom=0, top=60, CountY=3 gives 0,
        /// 30, 60.
        /// </summary>
        private static List<double> YPositions(dynamic app, MarkPointOptions o, double bottom, double top)
        {
            var list = new List<double>();
            double span = top - bottom;
            if (o.CountMode && o.CountY >= 2)
            {
                for (int i = 0; i < o.CountY; i++) list.Add(bottom + i * span / (o.CountY - 1));
                return list;
            }
            if (o.SpaceMode && o.SpaceY > 0 && span > 0)
            {
                double step = (double)ToDoc(app, o.SpaceY);
                int countY = (int)System.Math.Ceiling(span / step) - 1;
                if (countY > 0)
                    for (int i = 0; i < countY; i++) list.Add(bottom + (i + 1) * span / (countY + 1));
            }
            list.Add(bottom);
            if (span > 0) list.Add(top);
            return list;
        }

        // 定位点形状：0 圆形、1 十字、2 半幅圆、3 实心圆、4 实心方块、5 菱形、6 三角形
        private static List<Shape> MakePoint(Layer layer, double cx, double cy, double size, int type)
        {
            var list = new List<Shape>();
            // Every type fits a square of side size centred on (cx, cy); a list is returned
            // because the cross consists of two shapes, each styled and named by the caller.
            double r = size / 2.0;
            if (type == 1) // 十字：水平线 + 垂直线
            {
                list.Add(layer.CreateLineSegment(cx - r, cy, cx + r, cy));
                list.Add(layer.CreateLineSegment(cx, cy - r, cx, cy + r));
            }
            else if (type == 2) // 半幅圆：" ) "
            {
                // Both ellipses share the centre; the inner one has radius 0.2×size, which is 0.4
                // of r.
                double inr = size * 0.2;
                list.Add(((IVGLayer)layer).CreateEllipse(cx - r, cy + r, cx + r, cy - r, 90, 90, false));
                list.Add(((IVGLayer)layer).CreateEllipse(cx - inr, cy + inr, cx + inr, cy - inr, 90, 90, false));
            }
            else if (type == 4 || type == 5) // 方块 / 菱形（菱形=方块旋转45°，使对角线横平竖直）
            {
                Shape sq = ((IVGLayer)layer).CreateRectangle(cx - r, cy + r, cx + r, cy - r, 0, 0, 0, 0);
                // Type 5 is the same square as type 4, rotated by 45 degrees.
                if (type == 5) sq.Rotate(45);
                list.Add(sq);
            }
            else if (type == 6) // 三角形：底边 + 顶点
            {
                // The curve is created through the document reached from the layer's Application.
                Curve crv = layer.Application.ActiveDocument.CreateCurve();
                IVGSubPath sp = (IVGSubPath)crv.CreateSubPath(cx - r, cy - r);
                // Base runs from (cx−r, cy−r) to (cx+r, cy−r) and the apex sits at (cx, cy+r).
                sp.AppendLineSegment(cx + r, cy - r, false);
                sp.AppendLineSegment(cx, cy + r, false);
                sp.Closed = true;
                list.Add(layer.CreateCurve(crv));
            }
            else // 0 圆形、3 实心圆：( )
            {
                // Any type value not handled above, including 0 and 3, gives this ellipse; type 3
                // differs only in the fill Apply gives it.
                list.Add(((IVGLayer)layer).CreateEllipse(cx - r, cy + r, cx + r, cy - r, 90, 90, false));
            }
            return list;
        }

        // 备注文字放在定位框某一边的中部，并判断是否与被选对象重叠
        private static Shape MakeEdgeNote(dynamic app, Layer layer, MarkPointOptions o,
            double left, double right, double bottom, double top, double size, Color col, string text,
            double objX, double objY, double objW, double objH, out bool overlapped)
        {
            overlapped = false;
            try
            {
                // Target text height is Size−1 mm with a floor of 1 mm: Size 3 gives 2 mm, Size
                // 1.5 gives 1 mm.
                double fontSize = (double)ToDoc(app, System.Math.Max(o.Size - 1, 1));
                double cx = (left + right) / 2, cy = (bottom + top) / 2;
                // Created at the frame centre and moved onto an edge below.
                Shape txt = layer.CreateArtisticText(cx, cy, text,
                    cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed, null, 0f,
                    cdrTriState.cdrUndefined, cdrTriState.cdrUndefined,
                    cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);
                try { txt.Name = "定位点备注"; }
                catch { }
                try
                {
                    double origSize = txt.Text.Story.Size;
                    double baseH = System.Math.Max(txt.SizeHeight, 0.001);
                    // Scales the point size by target height over measured height: 24pt measuring
                    // 8 units with a target of 2 becomes 6pt. The 0.001 floor avoids division by
                    // zero.
                    txt.Text.Story.Size = (float)(origSize * fontSize / baseH);
                }
                catch { }

                // 竖排（左/右）：文字旋转90°，贴于侧边中部
                try
                {
                    // NotePos 2 and 3 rotate the text; any value other than 0, 1 or 2 is placed on
                    // the right edge, but only 3 rotates.
                    if (o.NotePos == 2) txt.Rotate(-90);   // 左侧
                    else if (o.NotePos == 3) txt.Rotate(90); // 右侧
                }
                catch { }

                try
                {
                    // 迭代求参考矩形中心在当前坐标下的位置，保证精确落于目标区域内部
                    for (int it = 0; it < 2; it++)
                    {
                        double bx, by, bw, bh;
                        ((IVGShape)txt).GetBoundingBox(out bx, out by, out bw, out bh, false);
                        double tcx = bx + bw / 2, tcy = by + bh / 2;
                        if (o.NotePos == 0) { txt.PositionX += cx - tcx; txt.PositionY += top - tcy; }
                        else if (o.NotePos == 1) { txt.PositionX += cx - tcx; txt.PositionY += bottom - tcy; }
                        else if (o.NotePos == 2) { txt.PositionX += left - tcx; txt.PositionY += cy - tcy; }
                        else { txt.PositionX += right - tcx; txt.PositionY += cy - tcy; }
                    }

                    // 判断是否与选中对象重叠：竖排按宽度，其它按高度
                    double tx, ty, tw, th;
                    ((IVGShape)txt).GetBoundingBox(out tx, out ty, out tw, out th, false);
                    // ty is the bottom of the text box and ty+th its top, despite the variable
                    // names.
                    double txL = tx, txT = ty, txR = tx + tw, txY = ty + th;
                    double oxL = objX, oxT = objY, oxR = objX + objW, oxY = objY + objH;
                    // Intersection extents of the text box and the object box; a negative value
                    // means no overlap on that axis.
                    double interW = System.Math.Min(txR, oxR) - System.Math.Max(txL, oxL);
                    double interH = System.Math.Min(txY, oxY) - System.Math.Max(txT, oxT);
                    double ratio = 0;
                    // Vertical notes measure the overlapped share of their width, horizontal notes
                    // of their height. A horizontal note 2 units high that shares 1.5 units
                    // vertically gives 0.75 and is flagged.
                    if (o.NotePos == 2 || o.NotePos == 3)
                        ratio = (interH > 0) ? System.Math.Min(interW, tw) / tw : 0;
                    else
                        ratio = (interW > 0) ? System.Math.Min(interH, th) / th : 0;
                    // Only a flag is raised; the note stays in place.
                    if (ratio > 0.55) overlapped = true;
                }
                catch { }

                // Text takes the mark colour with no outline; failures in any step after creation
                // are swallowed and the text is still returned.
                try { txt.Fill.UniformColor.CopyAssign(col); } catch { }
                try { txt.Outline.SetNoOutline(); } catch { }   // 无轮廓
                return txt;
            }
            catch { return null; }
        }

        // 将选中对象按位置排序：从上到下分行，行内从左到右
        private static List<Shape> SortByZ(dynamic sel, int n)
        {
            // Unreadable selection items are dropped; fewer than two readable shapes are returned
            // unsorted.
            var src = new List<Shape>();
            for (int i = 1; i <= n; i++)
            {
                try { src.Add((Shape)sel[i]); }
                catch { continue; }
            }
            if (src.Count < 2) return src;

            // Compares b to a, so shapes sort by descending Y, top first.
            src.Sort((a, b) => {
                double ay = ZY(b), by = ZY(a);
                return ay.CompareTo(by);
            });

            // 分行阈值：平均高度的 0.6 倍
            double sumH = 0;
            int cnt = 0;
            foreach (var s in src) {
                try { sumH += s.SizeHeight; cnt++; } catch { }
            }
            // Rows break when a shape's Y differs from the first shape of the current row by more
            // than 0.6 of the mean height; with heights 10, Y values 100 and 97 share a row and 80
            // starts a new one. The fallback of 50 applies when no height could be read.
            double threshold = cnt > 0 ? (sumH / cnt) * 0.6 : 50.0;
            
            var rows = new List<List<Shape>>();
            foreach (var s in src)
            {
                if (rows.Count == 0 || System.Math.Abs(ZY(s) - ZY(rows.Last()[0])) > threshold)
                {
                    rows.Add(new List<Shape>());
                }
                rows.Last().Add(s);
            }

            var sorted = new List<Shape>();
            foreach (var row in rows)
            {
                // Within each row shapes go left to right by ascending X.
                row.Sort((a, b) => ZX(a).CompareTo(ZX(b)));
                sorted.AddRange(row);
            }
            return sorted;
        }

        // 安全读取坐标，用于排序比较
        private static double ZY(Shape s) { try { return s.PositionY; } catch { return 0; } }
        /// <summary>
        /// Both readers return 0 when the position cannot be read, so such a shape sorts as if at
        /// the origin.
        /// </summary>
        private static double ZX(Shape s) { try { return s.PositionX; } catch { return 0; } }

        /// <summary>
        /// Returns null on success, "NOTE_OVERLAP" when any note was flagged, or an error message;
        /// objectCount counts objects that received marks.
        /// </summary>
        public static string Apply(dynamic app, MarkPointOptions o, out int objectCount)
        {
            objectCount = 0;
            dynamic selObj0 = app.ActiveSelectionRange;
            // This early return leaves objectCount at 0.
            if (selObj0 == null || selObj0.Count == 0) return "请先选中对象";
            bool noteOverlap = false;
            try
            {
                Document doc = app.ActiveDocument;
                Color col = (Color)Rgb(app, o.Color);
                // An empty or null note falls back to the default label.
                string noteText = string.IsNullOrEmpty(o.Note) ? "定位点" : o.Note;
                int n = (int)selObj0.Count;
                // Sorting runs before the batch so note numbers follow row order.
                List<Shape> srcs = SortByZ(selObj0, n);
                int total = 0;

                BatchRunner.Run((object)app, "放置定位点", () =>
                {
                    Layer layer = EnsureLayer(doc, o.LayerName);
                    // Shared across all objects, so point names are unique within one call; each
                    // call restarts from 1.
                    int pointIndex = 0; // 定位点按放置顺序连续编号
                    
                    for (int si = 0; si < srcs.Count; si++)
                    {
                        var groupShapes = new List<Shape>();
                        Shape sel = srcs[si];
                        double ox = 0.0, oy = 0.0, ow = 0.0, oh = 0.0;
                        try { ((IVGShape)sel).GetBoundingBox(out ox, out oy, out ow, out oh, false); }
                        catch { continue; }

                        double mL = (double)ToDoc(app, o.L);
                        double mR = (double)ToDoc(app, o.R);
                        double mT = (double)ToDoc(app, o.T);
                        double mB = (double)ToDoc(app, o.B);
                        double size = (double)ToDoc(app, o.Size);

                        // Example: ox=10, ow=30, mL=mR=5 gives left=5, right=45; the frame is the
                        // bounding box grown by the four margins.
                        double left  = ox - mL;
                        double right = ox + ow + mR;
                        double top   = oy + oh + mT;
                        double bottom = oy - mB;

                        var pts = new List<Pt>();
                        // Top and bottom edges get a point for each X, and the side edges a point
                        // for each Y, so the corners appear twice until deduplicated.
                        foreach (var x in XPositions(app, o, left, right))
                        {
                            pts.Add(new Pt(x, top));
                            pts.Add(new Pt(x, bottom));
                        }
                        foreach (var y in YPositions(app, o, bottom, top))
                        {
                            pts.Add(new Pt(left, y));
                            pts.Add(new Pt(right, y));
                        }

                        // 去重
                        var uniq = new List<Pt>();
                        foreach (var p in pts)
                            if (!uniq.Exists(q => System.Math.Abs(q.X - p.X) < 1e-6 && System.Math.Abs(q.Y - p.Y) < 1e-6))
                                uniq.Add(p);
                        // Frames with zero width or zero height produce only one or two unique
                        // points, so those objects are skipped and not counted.
                        if (uniq.Count < 4) continue;

                        // Counts the objects that get marks, before any shape is created.
                        total++;

                        foreach (var pt in uniq)
                        {
                            pointIndex++;
                            List<Shape> shps = MakePoint(layer, pt.X, pt.Y, size, o.Type);
                            foreach (Shape shp in shps)
                            {
                                if (shp == null) continue;
                                // Types 3 and 4 are filled and have no outline; every other type
                                // is drawn as an outline only.
                                if (o.Type == 3 || o.Type == 4)
                                {
                                    try { shp.Fill.UniformColor.CopyAssign(col); } catch { }
                                    try { shp.Outline.SetNoOutline(); } catch { }
                                }
                                else
                                {
                                    try { shp.Fill.ApplyNoFill(); } catch { }
                                    try { shp.Outline.Color = col; } catch { }
                                    if (o.Type == 1)
                                    {
                                        // Cross lines get a width of 8% of Size: Size 3 gives 0.24
                                        // mm.
                                        try { shp.Outline.Width = (double)ToDoc(app, o.Size * 0.08); } catch { }
                                    }
                                }
                                // pointIndex advances per position, so both lines of a cross carry
                                // the same name.
                                try { shp.Name = "定位点_" + pointIndex; } catch { }
                                groupShapes.Add(shp);
                            }
                        }

                        // 备注按排序后的对象序号编号（多选时加序号前缀）
                        Shape noteShp = null;
                        if (o.NoteEnabled)
                        {
                            // The number prefix appears only when more than one shape was
                            // selected; skipped objects still advance si, so the third sorted
                            // shape is always numbered 3.
                            string txt = n > 1 ? (si + 1) + "_" + noteText : noteText;
                            bool noteOv = false;
                            noteShp = (Shape)MakeEdgeNote(app, layer, o, left, right, bottom, top, size, col, txt,
                                ox, oy, ow, oh, out noteOv);
                            // One overlapping note flags the whole call.
                            if (noteOv) noteOverlap = true;
                            if (noteShp != null) groupShapes.Add(noteShp);
                        }

                        // 成组：模式 1 含原始对象，模式 2 仅定位点与备注
                        if (o.GroupMode == 1 || o.GroupMode == 2)
                        {
                            try
                            {
                                // Mode 1 groups the source object with its marks and note, mode 2
                                // only the marks and note; other values leave everything
                                // ungrouped, and a failed grouping is ignored.
                                ShapeRange sr = ((Application)app).CreateShapeRange();
                                if (o.GroupMode == 1) sr.Add(sel);
                                foreach (Shape p in groupShapes) sr.Add(p);
                                if (sr.Count > 0) sr.Group();
                            }
                            catch { }
                        }
                    }
                });
                
                // Set only after the batch finishes, so an exception leaves the count at 0.
                objectCount = total;
                // This marker string is returned instead of null when any note was flagged as
                // overlapping; objectCount is already set.
                if (noteOverlap) return "NOTE_OVERLAP";
                return null;
            }
            catch (Exception ex)
            {
                return "放置定位点失败: " + ex.Message;
            }
        }
    }
}
