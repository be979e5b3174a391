using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;   // 官方类型库（右键 > 添加引用 > COM > Corel VGCore）
using SkiaSharp;              // 官方 NuGet 包
using Shape = Corel.Interop.VGCore.Shape; // 解决与 System.Drawing.Shape 的歧义

namespace Start
{
    /// <summary>
    /// 调整 & 分布 统一服务
    /// </summary>
    public partial class AlignDistributeService
    {
        #region 子路径点击检测
        /// <summary>
        /// 判断坐标点是否位于曲线的任一子路径上
        /// </summary>
        private static bool PointInAnySubPath(dynamic curve, double x, double y)
        {
            // Any exception from the COM calls is swallowed, and the point is then treated as not
            // on the curve.
            try
            {
                var subPaths = curve.SubPaths;
                int count = subPaths.Count;
                // SubPaths is walked with indices from 1 to Count inclusive. The method returns
                // true as soon as one subpath's IsOnSubPath result equals 2, with 0.0 passed as
                // the third argument.
                for (int i = 1; i <= count; i++)
                {
                    var sp = subPaths[i];
                    if ((int)sp.IsOnSubPath(x, y, 0.0) == 2)
                        return true;
                }
            }
            catch { }
            return false;
        }
        #endregion
        // ==========================  1. 调整：快速排列（按面积，每行 5 个）  ==========================
        private int QuickArray(List<Shape> shapes, AlignDistributeOptions o)
        {
            // Empty input returns 0 before any layout; otherwise the result is the shape count,
            // not the number of shapes actually moved.
            int n = shapes.Count;
            if (n == 0) return 0;

            double gapX = GapToDoc(3, AlignUnit.CM);
            double gapY = GapToDoc(3, AlignUnit.CM);


            var boxes = shapes.Select(s => new Box(s)).ToList();
            // Shapes are ordered by box area, largest first, and the areas are measured before any
            // shape is moved.
            var sorted = shapes.Zip(boxes, (s, b) => new { s, area = b.W * b.H })
                               .OrderByDescending(x => x.area)
                               .ToList();

            var first = new Box(sorted[0].s);
            // The grid starts at the largest shape's current left and top edges.
            double left = first.L, top = first.T;
            double x0 = left;
            double rowH = 0;
            int cnt = 0;

            for (int i = 0; i < sorted.Count; i++)
            {
                // After five shapes a new row starts: top drops by the tallest height in the
                // finished row plus gapY. For example, heights 2 and 4 with a gapY of 1 put the
                // new top 5 below the old one, and x0 returns to the left edge.
                if (cnt == 5)
                {
                    top = top - rowH - gapY;
                    x0 = left;
                    rowH = 0;
                    cnt = 0;
                }
                var shape = sorted[i].s;
                var b = new Box(shape);
                // The target center is taken from the running left edge x0 and the row top. This
                // places each shape's left edge at x0 and its top edge at top; x0 then advances by
                // the width plus gapX.
                double cx = x0 + b.W / 2;
                double cy = top - b.H / 2;
                MoveTo(shape, cx, cy);
                x0 = x0 + b.W + gapX;
                rowH = Math.Max(rowH, b.H);
                cnt++;
            }
            return n;
        }

        // ==========================  2. 调整：同步角度  ==========================
        private int AlignAngle(List<Shape> shapes, AlignDistributeOptions o)
        {
            // Fewer than two shapes, or a failure while reading the first shape's angle, returns
            // 0.
            if (shapes.Count < 2) return 0;
            double angle = 0;
            try { angle = shapes[0].RotationAngle; }
            catch { return 0; }

            int cnt = 0;
            // Every other shape gets the first shape's RotationAngle. Failures are skipped, so the
            // result counts only successful assignments.
            for (int i = 1; i < shapes.Count; i++)
            {
                try { shapes[i].RotationAngle = angle; ++cnt; }
                catch { }
            }
            return cnt;
        }

        // ==========================  辅助结构  ==========================
        private struct Box
        {
            /// <summary>
            /// Edges are derived from the center and size with Y growing upward, so T lies above
            /// the center and B below it.
            /// </summary>
            public double L, R, T, B, Cx, Cy, W, H;
            public Box(Shape s)
            {
                W = s.SizeWidth; H = s.SizeHeight;
                Cx = s.CenterX; Cy = s.CenterY;
                L = Cx - W / 2; R = Cx + W / 2;
                B = Cy - H / 2; T = Cy + H / 2;
            }
        }

        private static readonly Random _rnd = new Random();
    }
}
