/*
 * Runs one alignment, stepping, distribution or array command on the current shape selection, then
 * optionally groups, recolours outlines and reframes the view. DoRun is the single entry point: it
 * reads the selection, sends it to a mode-specific method that returns how many shapes it changed,
 * and uses that count to decide on the follow-up steps. GridAlign moves every other shape so that
 * the same anchor point lines up with the first shape's. Step moves a single shape next to its
 * nearest neighbour in one direction, leaving a configured gap.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace Start
{
    public partial class AlignDistributeService
    {
        /// <summary>
        /// Returns the count reported by the mode method. Exceptions thrown by a mode method, such
        /// as Step's selection check, are not caught here and reach the caller.
        /// </summary>
        private int DoRun(AlignMode mode, AlignDistributeOptions o)
        {
            // Reset is handled before the selection is read, so it also works when nothing is
            // selected.
            if (mode == AlignMode.Reset) return Reset(o);
            var sel = Selected();
            // An empty selection returns 0 and skips grouping, recolouring and zooming.
            if (sel.Count == 0) return 0;
            int r = 0;
            switch (mode)
            {
                case AlignMode.GridAlign:
                    r = GridAlign(sel, o, o.SingleDir); break;
                // Step takes direction signs: left is dx -1, right dx +1, down dy +1 and up dy -1.
                // The four corner modes pass both signs.
                case AlignMode.StepLeft:
                    r = Step(sel, o, -1, 0); break;
                case AlignMode.StepRight:
                    r = Step(sel, o, +1, 0); break;
                case AlignMode.StepDown:
                    r = Step(sel, o, 0, +1); break;
                case AlignMode.StepUp:
                    r = Step(sel, o, 0, -1); break;
                case AlignMode.StepTL:
                    r = Step(sel, o, -1, -1); break;
                case AlignMode.StepTR:
                    r = Step(sel, o, +1, -1); break;
                case AlignMode.StepBL:
                    r = Step(sel, o, -1, +1); break;
                case AlignMode.StepBR:
                    r = Step(sel, o, +1, +1); break;
                case AlignMode.HDistribute:
                    r = HDistribute(sel, o); break;
                case AlignMode.VDistribute:
                    r = VDistribute(sel, o); break;
                case AlignMode.HLeftRight:
                    r = HLeftRight(sel, o); break;
                case AlignMode.VTopBottom:
                    r = VTopBottom(sel, o); break;
                // Even and BigSmall receive only an axis flag and the options, not the selection
                // list.
                case AlignMode.HEven:
                    r = Even(true, o); break;
                case AlignMode.VEven:
                    r = Even(false, o); break;
                case AlignMode.HBigSmall:
                    r = BigSmall(true, o); break;
                case AlignMode.VBigSmall:
                    r = BigSmall(false, o); break;
                case AlignMode.BatchCenter:
                    r = BatchCenter(sel, o); break;
                case AlignMode.QuickArray:
                    r = QuickArray(sel, o); break;
                case AlignMode.AlignAngle:
                    r = AlignAngle(sel, o); break;
            }
            // Grouping needs at least two shapes and is never done for BatchCenter. A failed group
            // is logged and does not change the returned count.
            if (o.GroupAfter && sel.Count > 1
                             && mode != AlignMode.BatchCenter)
            {
                try
                {
                    var gr = _app.CreateShapeRange();
                    foreach (var s in sel) gr.Add(s);
                    gr.Group();
                }
                catch (Exception ge) { Log("group fail: " + ge.Message); }
            }
            if (o.RandomOutline)
            {
                try
                {
                    // Random.Next excludes its upper bound, so each channel falls in 60..255. One
                    // colour is shared by every selected shape, and a shape that rejects it is
                    // skipped.
                    var col = _app.CreateRGBColor(
                        _rnd.Next(0x3C, 256), _rnd.Next(0x3C, 256), _rnd.Next(0x3C, 256));
                    foreach (var s in sel)
                    {
                        try { s.Outline.Color = col; } catch { }
                    }
                }
                catch { }
            }
            // This runs only when the mode reported at least one change. A diagonal Step returns
            // 0, so it never re-selects or zooms.
            if (o.OuterBoxStep && r > 0)
            {
                // 动作完成后把物体重新加入选择，
                // 并尽力将视图缩放到包含这些物体（ZoomToFit）。
                try
                {
                    var sr = _app.CreateShapeRange();
                    foreach (var s in sel) sr.Add(s);
                    sr.AddToSelection();          // 恢复点击前的框选
                    dynamic v = _app.ActiveWindow.ActiveView;
                    // The view is late-bound, so ZoomToFitSelection is tried only when ZoomToFit
                    // throws. If both fail, the shapes stay selected without zooming.
                    try { v.ZoomToFit(); }
                    catch
                    {
                        try { v.ZoomToFitSelection(); } catch { }
                    }
                }
                catch { }
            }
            return r;
        }

        /// <summary>网格对齐：按锚点把其余物体对齐到参照物；<paramref name="singleDir"/>
        /// 为真时，锚点 1/7 只在纵向移动，锚点 3/5 只在横向移动。</summary>
        private int GridAlign(List<Shape> shapes, AlignDistributeOptions o,
                              bool singleDir = false)
        {
            // At least two shapes are needed, one reference and one to move. Otherwise 0 is
            // returned.
            if (shapes.Count < 2) return 0;
            var t = shapes[0];                 // 参照物
            var tb = new Box(t);
            int a = o.Anchor;
            // Anchors 0..8 read row by row. For example, anchor 5 gives col 2, row 1, so right
            // edges and vertical centres are matched.
            int col = a % 3, row = a / 3;         // 0左 1中 2右 / 0上 1中 2下
            double tx = col == 2 ? tb.R : (col == 0 ? tb.L : tb.Cx);
            double ty = row == 2 ? tb.B : (row == 0 ? tb.T : tb.Cy);
            // 单向模式：锚点 1/7 不做横向移动，锚点 3/5 不做纵向移动。
            bool mx = true, my = true;
            if (singleDir)
            {
                if (a == 1 || a == 7) mx = false;
                else if (a == 3 || a == 5) my = false;
            }
            int n = 0;
            foreach (var s in shapes)
            {
                if (s == t) continue;
                var sb = new Box(s);
                double sx = col == 2 ? sb.R : (col == 0 ? sb.L : sb.Cx);
                double sy = row == 2 ? sb.B : (row == 0 ? sb.T : sb.Cy);
                // The offset is computed between anchor points but applied to the shape's centre.
                // Size differences are therefore kept, and only the chosen edges or centres
                // coincide.
                double dx = mx ? tx - sx : 0, dy = my ? ty - sy : 0;
                MoveTo(s, s.CenterX + dx, s.CenterY + dy);
                n++;
            }
            // The result counts every shape other than the reference.
            return n;
        }

        /// <summary>步进：dx/dy 为 -1/0/1，同时非零时拆成竖直、水平两次步进。
        /// 只能选中一个物体；物体移到该方向最近物体的边缘并留出间距。</summary>
        private int Step(List<Shape> shapes, AlignDistributeOptions o,
                         int dx, int dy)
        {
            // A timestamped trace line is appended to a log file in the temp folder. Write
            // failures are ignored.
            try
            {
                System.IO.File.AppendAllText(
                    Environment.ExpandEnvironmentVariables(@"%TEMP%\StartAlign.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " Step dx=" + dx + " dy=" + dy + "\n");
            }
            catch { }
            // Exactly one shape must be selected. Otherwise this throws, and DoRun passes the
            // exception on.
            if (shapes.Count != 1) throw new Exception("步进模式请只选中一个物体");
            var t = shapes[0];
            var tb = new Box(t);
            bool diag = dx != 0 && dy != 0;
            // Horizontal moves use the horizontal gap and unit. Pure vertical moves use the
            // vertical ones.
            double gp = dx != 0 ? GapToDoc(o.HGap, o.HUnit) : GapToDoc(o.VGap, o.VUnit);

            // 斜方向：先做竖直方向的步进，再做水平方向的步进。
            if (diag)
            {
                // A corner step becomes two straight steps, vertical first. Each one may fail
                // without stopping the other. The combined call returns 0.
                try { Step(shapes, o, 0, dy); } catch { }
                try { Step(shapes, o, dx, 0); } catch { }
                return 0;
            }

            // 寻找 dx/dy 方向上最近的物体。
            Shape target = null;
            double best = double.MaxValue;
            double bndEdge = double.NaN;

            var leaves = new List<Shape>();
            // Candidates are collected from the whole active page, not only from the selection.
            CollectLeaves(_app.ActivePage.Shapes, leaves);           // 跳过组容器
            // 扫描期间关闭屏幕刷新，结束后恢复原状态。
            bool su = false;
            try
            {
                dynamic da = _app;
                // The current ScreenUpdating value is saved so the finally block can restore it
                // after the scan, even if scanning throws.
                su = (bool)da.ScreenUpdating;
                da.ScreenUpdating = false;
            }
            catch { }
            try
            {
            foreach (dynamic sh in leaves)
            {
                if (sh == t) continue;
                Box sb;
                // A shape whose bounds cannot be read is dropped instead of aborting the scan.
                try { sb = new Box((Shape)sh); } catch { continue; }
                // For a left step (dx -1), any shape whose right edge reaches tb.L or beyond is
                // dropped. A shape that strictly encloses the moving shape on all four sides is
                // kept. The containment test treats T as numerically above B.
                if (!diag)
                {
                    // 跳过不在移动方向一侧的物体（完全包住参照物的物体除外）
                    bool skip =
                        !(sb.L < tb.L && sb.R > tb.R && sb.B < tb.B && sb.T > tb.T)
                        && ((dx < 0 && sb.R >= tb.L)
                        || (dx > 0 && sb.L <= tb.R)
                        || (dy > 0 && sb.B >= tb.T)
                        || (dy < 0 && sb.T <= tb.B));
                    if (skip) continue;
                }
                // 斜方向：相反象限匹配，按中心距离排序。
                double dist = 0;
                bool ok = false;
                double targetEdge = double.NaN;
                if (diag)
                {
                    bool xOk = dx > 0 ? sb.L > tb.R : sb.R < tb.L;
                    bool yOk = dy > 0 ? sb.B > tb.T : sb.T < tb.B;
                    if (xOk && yOk)
                    {
                        dist = Math.Sqrt(
                            Math.Pow(sb.Cx - tb.Cx, 2)
                            + Math.Pow(sb.Cy - tb.Cy, 2));
                        ok = true;
                    }
                }
                else if (dx < 0)
                {
                    // ActualEdgeX and ActualEdgeY return NaN when the shape offers no usable edge.
                    // Such candidates are ignored.
                    targetEdge = ActualEdgeX(sh, tb, -1);
                    if (!double.IsNaN(targetEdge))
                    {
                        dist = tb.L - targetEdge;
                        ok = true;
                    }
                }
                else if (dx > 0)
                {
                    targetEdge = ActualEdgeX(sh, tb, +1);
                    if (!double.IsNaN(targetEdge))
                    {
                        dist = targetEdge - tb.R;
                        ok = true;
                    }
                }
                else if (dy > 0)
                {
                    targetEdge = ActualEdgeY(sh, tb, -1);
                    if (!double.IsNaN(targetEdge))
                    {
                        dist = tb.T - targetEdge;
                        ok = true;
                    }
                }
                else
                {
                    targetEdge = ActualEdgeY(sh, tb, +1);
                    if (!double.IsNaN(targetEdge))
                    {
                        dist = targetEdge - tb.B;
                        ok = true;
                    }
                }
                // The smallest non-negative distance wins. A strict less-than keeps the first of
                // equal candidates, and a negative distance is never chosen.
                if (ok && dist >= 0 && dist < best)
                {
                    best = dist;
                    target = (Shape)sh;
                    bndEdge = targetEdge;
                }


            }
            }
            finally
            {
                // 恢复屏幕更新
                try { dynamic da = _app; da.ScreenUpdating = su; } catch { }
            }

            // If no candidate qualifies, the shape's bounds are logged and an exception is thrown,
            // so the shape is not moved.
            if (target == null)
            {
                try { System.IO.File.AppendAllText(Environment.ExpandEnvironmentVariables(@"%TEMP%\StartAlign.log"), "  NO TARGET dx="+dx+" dy="+dy+" bs="+tb.L+","+tb.B+","+tb.R+","+tb.T+"\n"); } catch {}
                throw new Exception("该方向没有找到可对齐的物体");
            }
            if (diag) return 0;          // 从已完成的分量步进返回
            // 间距从目标边缘算起
            double bnd = bndEdge;
            if (dx > 0)
            {
                // For example, with bnd 100, gap 5 and width 20, the centre goes to 85 and the
                // right edge lands at 95. In CenterStep mode the centre itself goes to 95.
                double e = bnd - gp;     // 目标边缘减去间距
                if (o.CenterStep) MoveTo(t, e, t.CenterY);
                else MoveTo(t, e - tb.W / 2d, t.CenterY);
            }
            else if (dx < 0)
            {
                double e = bnd + gp;     // 目标边缘加上间距
                if (o.CenterStep) MoveTo(t, e, t.CenterY);
                else MoveTo(t, e + tb.W / 2d, t.CenterY);
            }
            else if (dy > 0)
            {
                // The edge at centre minus half the height is placed at bnd + gp. With CenterStep
                // set, the centre goes there instead.
                double e = bnd + gp;
                if (o.CenterStep) MoveTo(t, t.CenterX, e);
                else MoveTo(t, t.CenterX, e + tb.H / 2d);
            }
            else
            {
                double e = bnd - gp;
                if (o.CenterStep) MoveTo(t, t.CenterX, e);
                else MoveTo(t, t.CenterX, e - tb.H / 2d);
            }
            // Only a successful straight step reports 1, which lets DoRun's zoom step run.
            return 1;
        }
    }
}
