// ObjectFrameService.cs  —— 对象轮廓
// 对选中的 CDR 对象生成内缩/外扩轮廓，并放回原图层。

using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Start
{
    public static partial class ObjectFrameService
    {
        #region CDR 专用工具
        /// <summary>
        /// Builds a contour for each originally selected shape and finds the resulting shape on the
        /// active layer. It first compares COM identities before and after the contour group is
        /// separated, and if that finds nothing it falls back to a unique name tag. It then styles
        /// the found shape, places it behind its source and can remove inner holes. Finally it
        /// optionally groups the shape with its source and selects the result. Selection snapshot,
        /// layer snapshot, separation and lookup must run in that order for each object.
        /// </summary>
        static void ApplyContour(dynamic app, dynamic sel, FrameOptions o)
        {
            dynamic outline = MakeColor(app, o.Outline, o.OutlineIsCmyk, o.OutlineC, o.OutlineM, o.OutlineY, o.OutlineK);
            dynamic fill = MakeColor(app, o.Fill, o.FillIsCmyk, o.FillC, o.FillM, o.FillY, o.FillK);
            // 按所选角类型设置轮廓角：圆角→Round，尖角→MiteredBevel，倒角→Bevel。
            object contourCorner = (cdrContourCornerType)(o.ContourCorner == 1 ? 3 : o.ContourCorner == 2 ? 0 : 2);
            // A negative offset means outward (cdrContourOutside) and its magnitude becomes the step
            // distance. For example, -2 gives outward with steps 2, and 3 gives inward with steps 3.
            double steps = (double)ToDoc(app, o.ContourOffset);
            bool outward = steps < 0;
            if (steps < 0) steps = -steps;
            object direction = outward ? (object)cdrContourDirection.cdrContourOutside : (object)cdrContourDirection.cdrContourInside;
            object blend = cdrBlendMode.cdrBlendSteps;
            object cap = cdrContourEndCapType.cdrContourButtCap;

            // 记录原选区
            List<dynamic> originals = new List<dynamic>();
            // Snapshots the selection with the 1-based indexing used by CorelDRAW collections,
            // because each iteration clears the active selection and replaces it. An item that
            // cannot be read is skipped silently.
            for (int i = 1; i <= sel.Count; i++)
                try { originals.Add(sel[i]); } catch { }

            for (int j = 0; j < originals.Count; j++)
            {
                dynamic orig = originals[j];
                Log($"  [对象{j + 1}/{originals.Count}] 开始处理 RemoveHoles={o.RemoveHoles}");
                dynamic shapeLayer = app.ActiveDocument.ActiveLayer;
                dynamic layerShapes = shapeLayer.Shapes;
                // beforeCount is only logged; it stays 0 if the count cannot be read.
                int beforeCount = 0;
                try { beforeCount = (int)layerShapes.Count; } catch { }
                Log($"   beforeCount(图层对象数)={beforeCount}");

                dynamic ct = null;
                try
                {
                    // The computed distance is passed in the offset position with a step count of
                    // 1, so exactly one contour ring is requested. On failure ct stays null, and
                    // the next read throws and is logged.
                    ct = orig.CreateContour(direction, steps, 1, blend, outline, fill, fill, 0, 0, cap, contourCorner, 10);
                    Log("   CreateContour OK");
                }
                catch (Exception ex) { Log("   CreateContour 异常: " + ex.Message); }

                // CreateContour 返回效果对象，轮廓组从其 Contour.ContourGroup 读取。
                dynamic contourGroup = null;
                try { contourGroup = ct.Contour.ContourGroup; Log("   Contour.ContourGroup OK"); } catch (Exception ctEx) { Log("   Contour.ContourGroup 异常: " + ctEx.Message); }

                // 生成唯一标记
                string tag = "__OBJFRAME_" + Guid.NewGuid().ToString("N");

                if (contourGroup != null)
                {
                    // The name is set before separating, so the fallback can still find a shape
                    // carrying the tag if the identity scan misses.
                    try { contourGroup.Name = tag; Log("   grp.Name 已设为 tag"); }
                    catch (Exception nameEx) { Log("   grp.Name 设置异常: " + nameEx.Message); }
                }

                // 记录当前全部 Shape，并用 IUnknown 指针识别新增对象。
                HashSet<nint> knownShapes = new HashSet<nint>();
                // The snapshot is taken after contour creation but before Separate, so any shape
                // that appears later must come from separating the group. GetIUnknownForObject
                // adds a COM reference per pointer, and those references are released after the
                // scan. An exception stops the snapshot partway through.
                try
                {
                    for (int i = 1; i <= layerShapes.Count; i++)
                        knownShapes.Add(Marshal.GetIUnknownForObject(layerShapes[i]));
                }
                catch { }

                if (contourGroup != null)
                {
                    // 拆散轮廓组
                    try {
                        contourGroup.Separate();
                        Log("   Separate OK");
                    } catch (Exception spEx) {
                        Log("   Separate 异常: " + spEx.Message);
                    }
                }

                dynamic contourShape = null;

                // 1. 按“拆分后本轮刚出现的新 Shape”定位轮廓；不能直接取图层中的
                // 任意对象，否则会命中原对象。
                try
                {
                    // Identity is compared through IUnknown pointers because, under COM rules, two
                    // wrappers for the same object yield the same IUnknown. The pointer obtained
                    // here is released at once, and only the first unseen shape is taken.
                    for (int i = 1; i <= layerShapes.Count; i++)
                    {
                        nint handle = Marshal.GetIUnknownForObject(layerShapes[i]);
                        bool isNew = !knownShapes.Contains(handle);
                        Marshal.Release(handle);
                        if (isNew)
                        {
                            contourShape = layerShapes[i];
                            Log("   按新增身份命中轮廓");
                            break;
                        }
                    }
                }
                catch { }

                try
                {
                    // Balances the references added when the snapshot was built; each release
                    // failure is ignored on its own.
                    foreach (nint known in knownShapes)
                    {
                        try { Marshal.Release(known); }
                        catch { }
                    }
                }
                catch { }

                // 2. 回退：按 Name 匹配
                if (contourShape == null)
                {
                    try
                    {
                        for (int i = 1; i <= layerShapes.Count; i++)
                        {
                            dynamic s = layerShapes[i];
                            string name = "";
                            try { name = Convert.ToString(s.Name); } catch { }
                            if (name == tag)
                            {
                                contourShape = s;
                                Log("   按 Name 命中轮廓对象");
                                break;
                            }
                        }
                    }
                    catch { }
                }

                // 收集本轮轮廓生成的形状
                List<dynamic> frameShapes = new List<dynamic>();
                // Nothing below is styled or collected when no contour was found, so frameShapes
                // stays empty.
                if (contourShape != null)
                {
                    frameShapes.Add(contourShape);
                    if (!o.NoOutline)
                    {
                        // If direct assignment fails, CopyAssign is tried to copy the color values
                        // into the existing outline color.
                        try { contourShape.Outline.Color = outline; }
                        catch
                        {
                            try { contourShape.Outline.Color.CopyAssign(outline); } catch { }
                        }
                    }
                    else { try { contourShape.Outline.SetNoOutline(); } catch { } }
                    if (o.NoFill) { try { contourShape.Fill.ApplyNoFill(); } catch { } }
                    // Places the contour directly behind its source, so an outward frame does not
                    // cover the original.
                    try { contourShape.OrderBackOf(orig); } catch { }

                    // 去内孔
                    if (o.RemoveHoles)
                    {
                        // These subpath counts are used only for the log line; either one stays 0
                        // if the curve cannot be read, for example on a non-curve shape.
                        int cpBefore = 0, cpAfter = 0;
                        try
                        {
                            var curveCount = contourShape.Curve;
                            var spCountPre = curveCount.SubPaths;
                            cpBefore = (int)spCountPre.Count;
                        }
                        catch { }
                        RemoveInnerHoles(contourShape);
                        try
                        {
                            var curveCount = contourShape.Curve;
                            var spCountPost = curveCount.SubPaths;
                            cpAfter = (int)spCountPost.Count;
                        }
                        catch { }
                        Log($"   [去内孔] 子路径 {cpBefore} -> {cpAfter}");
                    }

                    // Runs last in the found branch, after color, order and hole removal have been
                    // applied.
                    ApplyFrameAfter(app, shapeLayer, contourShape, o);
                }
                else
                {
                    Log("   未找到轮廓对象！");
                }

                dynamic keep = null;
                // With grouping on, the original and its frame are grouped. If grouping fails,
                // keep stays null and the selection is left as it was.
                if (o.Group)
                {
                    dynamic shapeRange = app.CreateShapeRange();
                    shapeRange.Add(orig);
                    foreach (dynamic frameShape in frameShapes) shapeRange.Add(frameShape);
                    try { keep = shapeRange.Group(); } catch { }
                }
                else if (frameShapes.Count > 0)
                    keep = frameShapes[0];

                if (keep != null)
                {
                    // The selection is cleared on every iteration, so after the loop it holds only
                    // the keep of the last object that produced one. For example, with three
                    // originals it holds only the third result.
                    try { app.ActiveSelection.Clear(); } catch { }
                    try { keep.AddToSelection(); } catch (Exception exAdd) { Log("   设置选区异常: " + exAdd.Message); }
                }
            }
        }
        #endregion
    }
}
