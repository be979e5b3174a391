/*
 * Supports the align and distribute service by sampling a path segment into coordinate pairs,
 * flattening nested groups into individual shapes, and moving a shape so its center lands on a
 * target point. Run hands DoRun to BatchRunner under a label, logs any exception and then returns
 * 0. Read errors are mostly swallowed, so callers get partial results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace Start
{
    public partial class AlignDistributeService
    {
        private List<double[]> SampleSegment(dynamic seg)
        {
            // Returned even when reading fails, so an unreadable start node yields an empty list.
            List<double[]> arr = new List<double[]>();
            try
            {
                bool isBez = false;
                // If the type can't be read, the segment counts as non-curve and is not sampled.
                try { isBez = (int)seg.Type == (int)cdrSegmentType.cdrCurveSegment; } catch { }
                // The start node comes first and the end node last, so a curve gives up to 11
                // points and a line gives 2.
                dynamic start = (dynamic)seg.StartNode; arr.Add(new double[] { (double)(dynamic)start.PositionX, (double)(dynamic)start.PositionY });
                if (isBez)
                {
                    // Only curve segments get interior points, at t = 0.1 to 0.9; the first
                    // failing GetPointAt stops sampling and keeps the points already taken.
                    for (int k = 1; k <= 9; k++) { double t = k / 10.0; try { dynamic p = seg.GetPointAt(t); arr.Add(new double[] { (double)(dynamic)p.PositionX, (double)(dynamic)p.PositionY }); } catch { break; } }
                }
                dynamic end = (dynamic)seg.EndNode; arr.Add(new double[] { (double)(dynamic)end.PositionX, (double)(dynamic)end.PositionY });
            }
            catch { }
            return arr;
        }

        private void CollectLeaves(dynamic shapes, List<Shape> output)
        {
            try
            {
                int cnt = shapes.Count;
                // The collection is indexed from 1; if Count cannot be read, nothing is added.
                for (int i = 1; i <= cnt; i++)
                {
                    dynamic si = shapes[i];
                    try
                    {
                        string t = ((cdrShapeType)(int)si.Type).ToString();
                        if (t == "cdrGroupShape") { CollectLeaves(si.Shapes, output); } else { output.Add((Shape)si); }
                    }
                    catch
                    {
                        // A shape whose type cannot be read is treated as a leaf rather than
                        // skipped.
                        output.Add((Shape)si);
                    }
                }
            }
            catch { }
        }

        private void MoveTo(Shape s, double cx, double cy)
        {
            // Example: center (10, 4) with target (12, 1) moves by (2, -3).
            double dx = cx - s.CenterX; double dy = cy - s.CenterY; s.Move(dx, dy);
        }
        public int Run(AlignMode mode, AlignDistributeOptions o)
        {
            try { return BatchRunner.Run(_app, "对齐分布", () => DoRun(mode, o)); } catch (Exception ex) { Log("Run err: " + ex.Message); return 0; }
        }
    }
}
