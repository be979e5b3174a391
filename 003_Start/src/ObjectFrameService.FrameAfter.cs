/*
 * Draws an optional rounded rectangle behind a reference object, sized from its bounding box grown
 * outward by a gap.
 */
using Corel.Interop.VGCore;
using System.Windows;
using System.Windows.Controls;

namespace Start
{
    // 通用工具：为某个参照对象生成矩形底框
    public static partial class ObjectFrameService
    {
        // 以参照对象外框为基准外扩生成一个圆角矩形，并置于参照对象之后
        private static void ApplyFrameAfter(dynamic app, dynamic layer, dynamic contourObj, FrameOptions o)
        {
            // Skips when disabled or when the gap is below 0.0001, including zero or negative
            // gaps.
            if (!o.FrameAfter || o.FrameAfterDist <= 0.0001) return;
            try
            {
                double l = 0, bt = 0, wtmp = 0, htmp = 0;
                contourObj.GetBoundingBox(out l, out bt, out wtmp, out htmp);
                double newGap = ObjectFrameService.ToDoc(app, o.FrameAfterDist);
                // Each edge moves out by newGap, so a box at l=10, bt=20, 30 wide and 40 high with
                // gap 2 spans 8,18 to 42,62.
                var frame = ObjectFrameService.MakeRect(app, layer, l - newGap, bt - newGap, l + wtmp + newGap, bt + htmp + newGap, cdrCornerType.cdrCornerTypeRound, 0, o.Outline, o.Fill, o);
                // A failed reorder is ignored and the frame is kept; any earlier failure is
                // swallowed by the outer catch.
                try { frame.OrderBackOf(contourObj); } catch { }
            }
            catch { }
        }
    }
}
