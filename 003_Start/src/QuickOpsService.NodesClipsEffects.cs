/*
 * Each public method reads the selection, then works through it by index from 1 to Count inside a
 * single BatchRunner.Run call labelled with the operation's name. The methods share no state and
 * need no call order.
 */
using System;
using Corel.Interop.VGCore;

namespace Start
{
    /// <summary>
    /// B组快捷操作服务：断开全部节点、提取/清除图框、去除效果、全部取消群组。
    /// </summary>
    public partial class QuickOpsService
    {
        /// <summary>断开全部节点（对所有选中图形生效）</summary>
        public void BreakAllNodes()
        {
            var sel = Sel();
            BatchRunner.Run(AppTyped, "断开全部节点", () =>
            {
                for (int i = 1; i <= sel.Count; i++)
                {
                    dynamic shp = EnsureCurve(sel[i]);
                    // An exception for one shape is logged and the loop moves on to the next
                    // selected shape.
                    try
                    {
                        // 一次性逐一断开；用 Shape.Curve.Nodes.Count 作上界，已断后的继续断会抛异常并中止，故加 try/catch
                        int nodeCount = shp.Curve.Nodes.Count;
                        // This walks from the last node down to the first, and the first failure
                        // ends only this shape's loop. For example, with 5 nodes, a throw at node
                        // 3 leaves nodes 2 and 1 untried.
                        for (int n = nodeCount; n >= 1; n--)
                        {
                            try { shp.Curve.Nodes[n].BreakApart(); }
                            catch { break; }
                        }
                    }
                    catch (Exception ex) { Log("BreakAllNodes: " + ex.Message); }
                }
            });
        }

        /// <summary>提取图框内容（选中对象属于图框时提取出来）</summary>
        public void ExtractPowerClip()
        {
            var sel = Sel();
            BatchRunner.Run(AppTyped, "提取图框内容", () =>
            {
                for (int i = 1; i <= sel.Count; i++)
                {
                    dynamic shp = sel[i];
                    // Shapes whose PowerClip is null are skipped without error.
                    if (shp.PowerClip != null) shp.PowerClip.ExtractShapes();
                }
            });
        }

        /// <summary>清除图框属性：提取内容后以父对象曲线重建图形并删除原图框</summary>
        public void ClearPowerClip()
        {
            var sel = Sel();
            var doc = Doc();
            BatchRunner.Run(AppTyped, "清除图框属性", () =>
            {
                for (int i = 1; i <= sel.Count; i++)
                {
                    dynamic clipParent = sel[i];
                    // The steps run in order, and the first one that throws skips the rest. For
                    // example, if ExtractShapes throws, no curve is created and the parent stays.
                    // A failed Delete is ignored, so the new curve and the old parent can both
                    // remain.
                    try
                    {
                        // 先把 PowerClip 内容提取回文档
                        clipParent.PowerClip.ExtractShapes();
                        // 取得父对象曲线的副本
                        var content = clipParent.Curve.GetCopy();
                        // 在当前图层用该曲线新建图形
                        doc.ActivePage.ActiveLayer.CreateCurve(content);
                        // 删除原有父框（提取出的内部对象已经在 activePage 中）
                        try { clipParent.Delete(); } catch { }
                    }
                    catch (Exception ex) { Log("ClearPowerClip: " + ex.Message); }
                }
            });
        }

        /// <summary>去除效果：清除所选图形的所有效果</summary>
        public void RemoveEffects()
        {
            var sel = Sel();
            BatchRunner.Run(AppTyped, "去除效果", () =>
            {
                for (int i = 1; i <= sel.Count; i++)
                {
                    dynamic shp = sel[i];
                    var effects = shp.Effects;
                    // Counting down keeps the lower indices valid if Clear shrinks the collection.
                    // A failing effect is skipped silently.
                    for (int e = (int)effects.Count; e >= 1; e--)
                    {
                        try { effects[e].Clear(); }
                        catch { }
                    }
                }
            });
        }

        /// <summary>全部取消群组：对每个选中图形执行深度解组</summary>
        public void UngroupDeep()
        {
            var sel = Sel();
            BatchRunner.Run(AppTyped, "全部取消群组", () =>
            {
                for (int i = 1; i <= sel.Count; i++)
                {
                    dynamic shp = sel[i];
                    // Nothing is caught here, so an exception from UngroupToInner leaves the
                    // lambda and reaches BatchRunner.Run.
                    UngroupToInner(shp);
                }
            });
        }
    }
}
