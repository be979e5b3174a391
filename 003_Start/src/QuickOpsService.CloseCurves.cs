/*
 * Merges the current selection into one shape and, inside a single batch run, repeatedly applies a
 * closing step to it. The loop stops when no open subpaths remain, when a pass leaves the open
 * count unchanged, or after 50 passes.
 */
using Corel.Interop.VGCore;

namespace Start
{
    public partial class QuickOpsService
    {
        public void CloseOpenCurves(string method, double toleranceMm, double radiusMm, bool loop)
        {
            var sel = Sel();
            BatchRunner.Run(AppTyped, "闭合路径", () =>
            {
                dynamic s = null;
                try
                {
                    s = sel.Combine();
                }
                catch
                {
                    // If combining throws, only the first selected item is processed, converted to
                    // a curve.
                    s = EnsureCurve(sel[1]);
                }
                double tol = toleranceMm / MM;
                for (int pass = 0; pass < 50; pass++)
                {
                    int before = CountOpenSubPaths(s);
                    if (before == 0)
                    {
                        break;
                    }
                    CloseOnce(s, method, tol * tol, radiusMm);
                    int after = CountOpenSubPaths(s);
                    // No progress means further passes would repeat the same result, so stop.
                    if (after == before)
                    {
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Counts subpaths whose Closed is false, skipping any that throw; returns 0 if the curve
        /// cannot be read.
        /// </summary>
        private int CountOpenSubPaths(dynamic sh)
        {
            int c = 0;
            try
            {
                var cu = sh.Curve;
                int n = cu.SubPaths.Count;
                // Subpath indexes start at 1.
                for (int i = 1; i <= n; i++)
                {
                    try
                    {
                        if (!cu.SubPaths[i].Closed)
                        {
                            c += 1;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return c;
        }
    }
}
