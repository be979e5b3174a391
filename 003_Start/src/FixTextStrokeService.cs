using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Start
{
    /// <summary>
    /// 修复文字笔顺：把逐笔画独立叠加的文字/曲线合并成整体轮廓（文字先转曲，
    /// 每个对象的闭合子路径按非零规则求并集后重建为一条曲线）。
    /// </summary>
    public static class FixTextStrokeService
    {
        public static string Run(dynamic app)
        {
            dynamic sel = app.ActiveSelectionRange;
            if (sel == null || sel.Count == 0) return "请先选中要修复的文字或曲线";
            var shapes = new List<dynamic>();
            for (int i = 1; i <= (int)sel.Count; i++) shapes.Add(sel[i]);
            int merged = 0;
            BatchRunner.Run(app, "修复文字笔顺", new Action(() =>
            {
                foreach (var s in shapes)
                    if (Merge(app, s)) merged++;
            }));
            return merged == 0 ? "选中的对象没有可合并的笔画" : "已合并 " + merged + " 个对象的笔画";
        }

        private static bool Merge(dynamic app, dynamic s)
        {
            s.ConvertToCurves();
            dynamic curve = s.Curve;
            if (curve == null) return false;
            var paths = new PathsD();
            foreach (dynamic sp in curve.SubPaths)
            {
                if (!(bool)sp.Closed) return false;
                var path = new PathD();
                foreach (dynamic seg in sp.Segments)
                {
                    double x0 = seg.StartNode.PositionX, y0 = seg.StartNode.PositionY, x3 = seg.EndNode.PositionX, y3 = seg.EndNode.PositionY;
                    if ((int)seg.Type == 1)
                    {
                        // 贝塞尔段分成 8 小段
                        double x1 = seg.StartingControlPointX, y1 = seg.StartingControlPointY, x2 = seg.EndingControlPointX, y2 = seg.EndingControlPointY;
                        for (int k = 0; k < 8; k++)
                        {
                            double t = k / 8.0, u = 1 - t;
                            path.Add(new PointD(u * u * u * x0 + 3 * u * u * t * x1 + 3 * u * t * t * x2 + t * t * t * x3,
                                                u * u * u * y0 + 3 * u * u * t * y1 + 3 * u * t * t * y2 + t * t * t * y3));
                        }
                    }
                    else path.Add(new PointD(x0, y0));
                }
                if (path.Count >= 3) paths.Add(path);
            }
            if (paths.Count < 2) return false;
            PathsD union = Clipper.BooleanOp(ClipType.Union, paths, null, FillRule.NonZero, 4);
            if (union.Count >= paths.Count) return false;

            dynamic c = app.CreateCurve(s.Document);
            foreach (PathD p in union)
            {
                dynamic sub = c.CreateSubPath(p[0].x, p[0].y);
                for (int i = 1; i < p.Count; i++) sub.AppendLineSegment(p[i].x, p[i].y, false);
                sub.Closed = true;
            }
            dynamic ns = s.Layer.CreateCurve(c);
            ns.Fill.CopyAssign(s.Fill);
            ns.Outline.CopyAssign(s.Outline);
            ns.Name = s.Name;
            s.Delete();
            ns.AddToSelection();
            return true;
        }
    }
}
