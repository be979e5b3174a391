using System.Linq;
using System.Windows.Forms;
using System.Windows;
using System.Collections.Concurrent;
using System.Resources;
using winsRect = System.Windows.Rect;

namespace Start
{
    public static partial class ObjectFrameService
    {
        // --- DIAGNOSTIC LOGGING ---
        private static readonly object _logLock = new object();
        private static string _logPath = null;
        
        /// <summary>
        /// Remove inner holes from shape paths - keep only outer contour
        /// </summary>
        private static void RemoveInnerHoles(dynamic shape)
        {
            // A failure outside the per-path guards stops the cleanup, and paths already deleted
            // stay deleted.
            try
            {
                var curve = shape.Curve;
                var allPaths = curve.SubPaths;
                int pathCount = allPaths.Count;
                
                if (pathCount < 2) return; // Only one contour - nothing to remove
                
                // Calculate areas and centroids for all paths
                double[] areas = new double[pathCount + 1];
                double[] centroidX = new double[pathCount + 1];
                double[] centroidY = new double[pathCount + 1];
                
                for (int p = 1; p <= pathCount; p++)
                {
                    try
                    {
                        areas[p] = (double)allPaths[p].Area;
                    }
                    catch
                    {
                        // A path whose area cannot be read counts as 0, so it never serves as the
                        // larger container, though it can still be removed itself.
                        areas[p] = 0;
                    }
                    
                    try
                    {
                        // Calculate centroid as the center of the nodes' bounding box
                        var nodes = allPaths[p].Nodes;
                        // With no nodes the bounds keep these start values, and the centre becomes
                        // (MaxValue + MinValue) / 2 = 0, that is (0, 0).
                        double minX = double.MaxValue, minY = double.MaxValue;
                        double maxX = double.MinValue, maxY = double.MinValue;
                        for (int n = 1; n <= nodes.Count; n++)
                        {
                            double x = (double)nodes[n].PositionX;
                            double y = (double)nodes[n].PositionY;
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                        centroidX[p] = (minX + maxX) / 2;
                        centroidY[p] = (minY + maxY) / 2;
                    }
                    catch { }
                }
                
                // Find paths that are inside another path (contained by others)
                // A path is "inside" if its centroid lies within another path
                // that has a larger area
                var holes = new System.Collections.Generic.List<int>();
                for (int i = pathCount; i >= 1; i--)
                {
                    bool isInsideAnother = false;
                    
                    for (int j = 1; j <= pathCount; j++)
                    {
                        // The comparison is strict, so two paths of equal area never remove each
                        // other.
                        if (i != j && areas[j] > areas[i]) // Other is larger
                        {
                            // Check if path i's centroid is inside path j
                            try
                            {
                                // With zero tolerance, only the single centre point of path i is
                                // tested against path j.
                                int isInside = (int)allPaths[j].IsOnSubPath(centroidX[i], centroidY[i], 0.0);
                                if (isInside == 2) // Fully inside other path
                                {
                                    isInsideAnother = true;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                    
                    if (isInsideAnother) holes.Add(i);
                }

                // Holes are deleted after the scan, highest index first, so no deletion renumbers
                // a path still to be tested or deleted.
                foreach (int i in holes)
                {
                    try { allPaths[i].Delete(); } catch { } // Remove inner hole
                }
            }
            catch { }
        }
        
    }
}
