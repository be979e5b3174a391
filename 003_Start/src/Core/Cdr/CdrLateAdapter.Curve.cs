/*
 * Reads and edits a shape's curve through late-bound dynamic calls, swallowing failures so callers
 * get defaults instead of exceptions. GetCurveInfo gathers length, subpath and node counts and
 * node positions. InterpolateParam builds on it to return a Y value along the node polyline.
 */
using System;

namespace Start.Core.Cdr
{
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        public CdrCurveInfo GetCurveInfo(dynamic shape)
        {
            var info = new CdrCurveInfo();
            dynamic s = shape;
            try
            {
                dynamic curve = s.Curve;
                info.Length = (double)curve.Length;
                info.SubPathCount = (int)curve.SubPaths.Count;
                info.NodeCount = (int)curve.Nodes.Count;
                // Nodes use 1-based indexes, and a node that fails to read is skipped, so Nodes
                // may hold fewer entries than NodeCount.
                for (int i = 1; i <= info.NodeCount; i++)
                {
                    try
                    {
                        dynamic node = curve.Nodes[i];
                        info.Nodes.Add(new CdrNodeInfo
                        {
                            X = (double)node.PositionX,
                            Y = (double)node.PositionY
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return info;
        }

        public void SetNodePosition(dynamic shape, int nodeIndex, double x, double y)
        {
            try
            {
                dynamic node = shape.Curve.Nodes[nodeIndex];
                node.SetPosition(x, y);
            }
            catch { }
        }

        public double GetCurvePointParam(dynamic shape, double t)
        {
            return InterpolateParam(shape, t);
        }

        private double InterpolateParam(dynamic shape, double t)
        {
            CdrCurveInfo info = GetCurveInfo(shape);
            if (info.Nodes.Count < 2) return 0;
            // Nodes count as evenly spaced in t. With 3 nodes and t=0.75, scaledT is 1.5, giving
            // segment 1 at segT 0.5, the midpoint of nodes 1 and 2.
            double scaledT = t * (info.Nodes.Count - 1);
            int segIndex = (int)Math.Floor(scaledT);
            // For t=1 this keeps the last segment with segT 1, returning the final node's Y.
            if (segIndex >= info.Nodes.Count - 1) segIndex = info.Nodes.Count - 2;
            double segT = scaledT - segIndex;
            var n1 = info.Nodes[segIndex];
            var n2 = info.Nodes[segIndex + 1];
            return n1.Y + (n2.Y - n1.Y) * segT;
        }

        public int GetSubPathCount(dynamic shape)
        {
            try { return (int)shape.Curve.SubPaths.Count; }
            catch { return 0; }
        }
    }
}
