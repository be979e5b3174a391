/*
 * Holds the output of a contour trace: outlines as a flat list with hole flag, depth, area and
 * bounds, the same shapes grouped as an outer ring with its holes, and the source and work sizes
 * plus run statistics. Point coordinates are in work-resolution pixels, which the preview renderer
 * relies on when drawing onto a WorkWidth by WorkHeight canvas.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Start
{
    // ============================================================
    // 结果数据模型：分组结果。
    // 点坐标一律为"工作分辨率下的像素坐标"（动态分辨率策略）。
    // ============================================================
    internal sealed class ContourOutline
    {
        public List<PointF> Points = new List<PointF>();
        public bool IsHole;
        public int Depth;
        public double AreaPx;
        public RectangleF Bounds;
        public bool TouchesEdge;
        /// <summary>
        /// Starts at -1, which is outside the valid range of indices into Groups.
        /// </summary>
        public int GroupIndex = -1;
    }

    internal sealed class ContourGroup
    {
        public List<PointF> Outer = new List<PointF>();
        public List<List<PointF>> Holes = new List<List<PointF>>();
        public double AreaPx;
        public RectangleF Bounds;
        public bool TouchesEdge;
    }

    internal sealed class ContourTraceResult
    {
        public List<ContourOutline> Outlines = new List<ContourOutline>();
        public List<ContourGroup> Groups = new List<ContourGroup>();

        public int SourceWidth, SourceHeight;
        public int WorkWidth, WorkHeight;
        public double WorkScale = 1.0;      // workPx = srcPx * WorkScale
        public int AlphaBackground = -1;
        public long ElapsedMs;
        public int NodeCount;
        public double UsedSimplifyPx;

        public double MaskAreaPx;
        public bool UsedAlphaMask;

        public double OutputAreaPx;
        public double AreaErrorRatio;
        public int DroppedHoleCount, DroppedSpeckCount;
        public List<string> Warnings = new List<string>();

        /// <summary>
        /// Looks only at Groups, returning true at the first group that touches the edge and false
        /// when Groups is empty.
        /// </summary>
        public bool HasEdgeTouch
        {
            get
            {
                foreach (var g in Groups) if (g.TouchesEdge) return true;
                return false;
            }
        }
    }
}
