/*
 * Turns shape geometry into polygon rings for nesting. ReadCurve flattens each sub-path of a curve
 * through GetPolyline, converts points with Mm, drops repeated points and degenerate rings, caps
 * vertex counts and appends the results to the caller's list. GroupFromRings unions those rings,
 * sorts them into outer-plus-holes groups and keeps the group with the largest outer area.
 * BitmapBox builds a four-corner ring from a shape's bounding box, and LooksLikeRectangle checks
 * that a four-point ring has only horizontal or vertical edges.
 */
using System;
using System.Collections.Generic;

namespace Start
{
    internal static partial class NestBoardReader
    {
        /// <summary>
        /// Reads each sub-path of a shape curve as a polyline ring.
        /// </summary>
        private static void ReadCurve(dynamic curve, List<NestRing> dst)
        {
            dynamic paths;
            int pathCount;
            // If SubPaths cannot be read, the whole curve is abandoned and nothing is added.
            try { paths = curve.SubPaths; pathCount = (int)paths.Count; }
            catch { return; }

            // The interop collections are indexed from 1, so the loop runs from 1 through Count.
            for (int p = 1; p <= pathCount; p++)
            {
                dynamic path;
                try { path = paths[p]; }
                catch { continue; }

                dynamic nodes = null;
                // A failed or null polyline skips only this sub-path.
                try { nodes = path.GetPolyline(10); } catch { }
                if (nodes == null) continue;

                dynamic nodeList;
                int nodeCount;
                try { nodeList = nodes.Nodes; nodeCount = (int)nodeList.Count; }
                catch { continue; }
                // Fewer than three nodes cannot enclose an area.
                if (nodeCount < 3) continue;

                NestRing ring = new NestRing();
                for (int n = 1; n <= nodeCount; n++)
                {
                    double px = 0, py = 0;
                    // If GetPosition throws, PositionX and PositionY are tried instead; if those
                    // fail too, the node is skipped.
                    try { nodeList[n].GetPosition(out px, out py); }
                    catch
                    {
                        try
                        {
                            px = (double)nodeList[n].PositionX;
                            py = (double)nodeList[n].PositionY;
                        }
                        catch { continue; }
                    }
                    // Here Mm gets a null document, while BitmapBox passes the real one.
                    NestPoint pt = new NestPoint(Mm(null, px), Mm(null, py));
                    // Consecutive points closer than 0.01 collapse: (0,0) followed by (0.005,0)
                    // keeps only (0,0).
                    if (ring.Points.Count > 0 &&
                        NestGeometry.Distance(ring.Points[ring.Points.Count - 1], pt) < 0.01)
                        continue;
                    ring.Points.Add(pt);
                }
                // A last point lying within 0.01 of the first is removed, so rings are stored
                // without a repeated closing vertex.
                if (ring.Points.Count > 1 &&
                    NestGeometry.Distance(ring.Points[0], ring.Points[ring.Points.Count - 1]) < 0.01)
                    ring.Points.RemoveAt(ring.Points.Count - 1);
                if (ring.Points.Count < 3) continue;

                // Bounds are recalculated before Area is checked, and rings under 0.01 are
                // discarded.
                ring.RecalcBounds();
                if (ring.Area < 0.01) continue;

                // Every ring that reaches this point passes through LimitVertices with 96 and 0.12
                // before it is stored.
                NestRing limited = NestGeometry.LimitVertices(ring, 96, 0.12);
                dst.Add(limited);
            }
        }

        private static int ShapeType(dynamic shape)
        {
            // Any failure reading Type gives 0.
            try { return (int)shape.Type; } catch { return 0; }
        }

        /// <summary>
        /// Merge all rings into groups of outer + holes and return
        /// the group with the largest outer ring.
        /// </summary>
        private static NestRingGroup GroupFromRings(List<NestRing> rings, string tag)
        {
            if (rings == null || rings.Count == 0)
            {
                BLog(tag + ": no rings");
                return null;
            }
            try
            {
                List<NestRing> cleaned = NestGeometry.Union(rings);
                // If the union returns nothing, the original rings are classified instead.
                if (cleaned.Count == 0) cleaned = rings;
                List<NestRingGroup> groups = NestGeometry.Classify(cleaned);
                NestRingGroup best = null;
                // The strict comparison keeps the first of several groups with equal outer area.
                for (int i = 0; i < groups.Count; i++)
                    if (best == null || groups[i].Outer.Area > best.Outer.Area) best = groups[i];
                // A best group whose outer ring has fewer than 3 points or an area of 1.0 or less
                // is logged and yields null.
                if (best != null && best.Outer.Points.Count >= 3 && best.Outer.Area > 1.0)
                {
                    BLog(tag + ": rings=" + rings.Count + " pts=" + best.Outer.Points.Count +
                         " area=" + best.Outer.Area.ToString("F1") +
                         " bbox=" + (best.Outer.MaxX - best.Outer.MinX).ToString("F1") +
                         "x" + (best.Outer.MaxY - best.Outer.MinY).ToString("F1"));
                    return best;
                }
                BLog(tag + ": rings=" + rings.Count + " but no usable group");
            }
            catch (Exception ex) { BLog(tag + " group fail: " + ex.Message); }
            // Exceptions from Union or Classify are logged and also end here with null.
            return null;
        }

        private static bool LooksLikeRectangle(NestRing r)
        {
            if (r == null || r.Points.Count != 4) return false;
            for (int i = 0; i < 4; i++)
            {
                NestPoint a = r.Points[i];
                NestPoint b = r.Points[(i + 1) % 4];
                // Each edge must be nearly horizontal or vertical. An edge from (0,0) to (1,1)
                // differs by more than 0.05 in both X and Y, so the ring is rejected.
                if (Math.Abs(a.X - b.X) > 0.05 && Math.Abs(a.Y - b.Y) > 0.05) return false;
            }
            return true;
        }

        private static void BLog(string text)
        {
            try
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nest_bitmap.log");
                // Each call appends one timestamped line. Any I/O failure is swallowed, so logging
                // never throws.
                System.IO.File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff ") + text + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Fallback: bounding box rectangle.
        /// GetBoundingBox returns document units, not always mm.
        /// </summary>
        private static NestRing BitmapBox(dynamic shape, Corel.Interop.VGCore.Document doc)
        {
            double left = 0, top = 0, width = 0, height = 0;
            // If GetBoundingBox fails, the method returns null.
            try { shape.GetBoundingBox(ref left, ref top, ref width, ref height, false); }
            catch { return null; }

            double x1 = Mm(doc, left);
            double y1 = Mm(doc, top);
            double x2 = Mm(doc, left + width);
            double y2 = Mm(doc, top + height);

            // Corners are listed in order around the box, so consecutive edges are axis-aligned,
            // as LooksLikeRectangle expects.
            NestRing r = new NestRing
            {
                Points = {
                    new NestPoint(x1, y1), new NestPoint(x2, y1),
                    new NestPoint(x2, y2), new NestPoint(x1, y2)
                }
            };
            r.RecalcBounds();
            return r;
        }
    }
}
