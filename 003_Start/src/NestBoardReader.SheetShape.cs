/*
 * Turns a selected CorelDRAW shape into a sheet spec for nesting. It checks the application,
 * document and shape type, then records the millimetre factor in class-level fields. It reads the
 * shape's rings and splits them into an outer outline and holes. The outline's bounding box sets
 * the sheet size, and the outline and each kept hole are shifted by that box's lower-left corner
 * and given the same winding.
 */
using System;
using corel = Corel.Interop.VGCore;

namespace Start
{
    // 从选中的异形板材对象读取板材轮廓（外轮廓 + 可用内孔）。
    internal static partial class NestBoardReader
    {
        public static NestSheetSpec ReadSheetShape(corel.Application app, dynamic shape)
        {
            if (app == null) throw new InvalidOperationException("没有可用的 CorelDRAW 应用");
            if (shape == null) throw new InvalidOperationException("请先选中异形板材对象");
            corel.Document d = app.ActiveDocument;
            if (d == null) throw new InvalidOperationException("请先打开一个文档");

            // 记下毫米与当前文档单位的换算系数
            try
            {
                // These fields are written before ReadRings runs. If FromUnits throws, the factor
                // falls back to 1 and the flag is cleared to mark that no conversion is known.
                _mmPerUnit = d.FromUnits(1, corel.cdrUnit.cdrMillimeter);
                _unitReady = true;
            }
            catch
            {
                _mmPerUnit = 1;
                _unitReady = false;
            }

            dynamic s = shape;
            int sType = ShapeType(s);
            if (sType == (int)corel.cdrShapeType.cdrTextShape)
                throw new InvalidOperationException("文字不能作为板材");
            if (sType == (int)corel.cdrShapeType.cdrBitmapShape)
                throw new InvalidOperationException("位图不能作为异形板材，请先转为曲线");

            // 读取轮廓并分成外轮廓和内孔
            dynamic rings = ReadRings(s, d, false);
            dynamic grouped = GroupFromRings(rings, "sheet-shape");
            // Fewer than three points cannot enclose an area, so such an outline, or no outline at
            // all, stops here.
            if ((grouped == null) || (grouped.Outer == null)
                || (grouped.Outer.Points.Count < 3))
                throw new InvalidOperationException("选中的对象没有可用的闭合外轮廓");

            // 外轮廓的外边界矩形
            dynamic outer0 = grouped.Outer;
            double minX = outer0.MinX;
            double minY = outer0.MinY;

            NestSheetSpec s2 = new NestSheetSpec();
            // Clamped to 0.01 so a flat outline, e.g. MaxX equal to MinX, still yields a positive
            // width.
            s2.Width = Math.Max(0.01, outer0.MaxX - outer0.MinX);
            s2.Height = Math.Max(0.01, outer0.MaxY - outer0.MinY);

            s2.SourceShape = shape;

            NestSheetSpec sheet = s2;

            // 外轮廓平移到以外框左下角为原点
            sheet.Outline = outer0.Offset(minX, minY).Points;
            NestGeometry.EnsureWinding(sheet.Outline, true);

            // 内孔：跳过贴边、过小或点数不足的，其余同样平移并限制顶点数
            int k = 0;
            while (k < grouped.Holes.Count)
            {
                dynamic hole = grouped.Holes[k];
                if ((hole != null) && (hole.Points != null) && (hole.Points.Count >= 3))
                {
                    // Checked against the outer bounding box with a 0.5 margin: with outer MinX 0,
                    // a hole whose MinX is 0.4 counts as touching and is skipped.
                    bool touchesEdge = hole.MinX <= outer0.MinX + 0.5
                        || hole.MaxX >= outer0.MaxX - 0.5
                        || hole.MinY <= outer0.MinY + 0.5
                        || hole.MaxY >= outer0.MaxY - 0.5;
                    if (!touchesEdge)
                    {
                        // A hole under 1.0 in either direction is dropped, e.g. one measuring 20
                        // by 0.8.
                        bool tooSmall = hole.MaxX - hole.MinX < 1.0
                            || hole.MaxY - hole.MinY < 1.0;
                        if (!tooSmall)
                        {
                            dynamic moved = hole.Offset(minX, minY);
                            // Vertex limiting can leave too few points, so the count is checked
                            // again before the hole is kept.
                            moved = NestGeometry.LimitVertices(moved, 128, 0.12);
                            if (moved.Points.Count >= 3)
                            {
                                // Holes are passed the same winding flag as the outline.
                                NestGeometry.EnsureWinding(moved.Points, true);
                                sheet.Holes.Add(moved.Points);
                            }
                        }
                    }
                }
                k++;
            }

            return sheet;
        }
    }
}
