/*
 * Finds the open ends of a shape's subpaths and repeatedly takes the closest remaining pair of
 * ends. Pairs within tolerance are connected by the operation named in method. Errors are logged,
 * not thrown, and a failed connection stops further pairing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Corel.Interop.VGCore;
namespace Start
{
    public partial class QuickOpsService
    {
        private void CloseOnce(dynamic sh, string method, double tolSq, double radiusMm)
        {
            try
            {
                dynamic c = sh.Curve, subs = c.SubPaths;
                var list = new System.Collections.Generic.List<dynamic>();
                // Both the start and end node of each open subpath go into the pool, so two ends
                // of one subpath can be paired. A subpath that throws is skipped.
                for (int i = 1; i <= (int)subs.Count; i++) { try { dynamic sp = subs[i]; if (!(bool)sp.Closed) { list.Add(sp.StartNode); list.Add(sp.EndNode); } } catch { } }
                while (list.Count >= 2)
                {
                    // Distances stay squared so they compare directly with tolSq; a 0.5 tolerance
                    // arrives as 0.25.
                    double best = double.MaxValue; int bi = 0, bj = 1;
                    for (int i = 0; i < list.Count; i++)
                    {
                        double ax = (double)list[i].PositionX, ay = (double)list[i].PositionY;
                        for (int j = i + 1; j < list.Count; j++)
                        {
                            double dx = (double)list[j].PositionX - ax, dy = (double)list[j].PositionY - ay;
                            double d2 = dx * dx + dy * dy;
                            if (d2 < best) { best = d2; bi = i; bj = j; }
                        }
                    }
                    // Since best is the minimum over all pairs, exceeding tolSq means every
                    // remaining pair is too far.
                    if (best > tolSq) { list.RemoveAt(bj); list.RemoveAt(bi); continue; }
                    try
                    {
                        // An unrecognised method connects nothing, yet the pair is still removed
                        // below.
                        switch (method)
                        {
                            case "join": list[bi].JoinWith(list[bj]); break;
                            case "extend": list[bi].ExtendSubPaths(list[bj], true); break;
                            case "fillet":
                                list[bi].ExtendSubPaths(list[bj], true);
                                // A fillet failure is logged but still counts as connected.
                                try { list[bi].Fillet(radiusMm / MM, false); } catch(Exception e) { Log("fillet: " + e.Message); }
                                break;
                            case "bezier": list[bi].ConnectWith(list[bj]); try { list[bi].Type = cdrNodeType.cdrSmoothNode; } catch { } try { list[bj].Type = cdrNodeType.cdrSmoothNode; } catch { } break;
                        }
                    }
                    catch (Exception e) { Log("connect pair: " + e.Message); break; }
                    // Removing bj first keeps bi valid, because bj is always greater than bi.
                    list.RemoveAt(bj); list.RemoveAt(bi);
                }
            }
            catch (Exception e) { Log("CloseOnce: " + e.Message); }
        }
    }
}
