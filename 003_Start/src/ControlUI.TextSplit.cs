/*
 * Splits selected text into separately editable letter shapes, all inside one undoable command
 * group. The selection is turned into curves and fully ungrouped, and each resulting object is
 * broken apart into its subpaths. The pieces are then re-joined by containment, so each outline is
 * combined with the holes directly inside it. The finally block closes the spinner, ends the
 * command group and restores Optimization, whether the work finishes, returns early or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Start
{
    public partial class ControlUI : UserControl
    {
        private void BtnTextSplit_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is touched unless the license check passes.
            if (!LicenseManager.EnsureLicensed()) return;

            dynamic activeDoc = null;
            // Holds the Optimization value from before it is forced on, so the finally block can
            // put it back.
            bool oldOpt = false;
            ControlUI.SpinnerWin spin = null;
            try
            {
                activeDoc = _app.ActiveDocument;
                dynamic sel = _app.ActiveSelectionRange;
                // An empty selection stops here with a toast, before the spinner is shown or
                // Optimization is changed.
                if (sel == null || sel.Count == 0) { ShowToast("请先选中文字"); return; }

                spin = new SpinnerWin();
                spin.Show(); spin.Activate();

                oldOpt = (bool)_app.Optimization;
                _app.Optimization = true;
                activeDoc.BeginCommandGroup("文字拆单");

                // 1) 文字→曲线
                sel.ConvertToCurves();

                // 2) 一次性打散
                dynamic broken = sel.UngroupAllEx();
                var list = new List<dynamic>();
                // The ungrouped range is indexed from 1, and items that throw on access are
                // skipped.
                for (int i = 1; i <= broken.Count; i++) { try { list.Add(broken[i]); } catch { } }

                int removed = 0;
                foreach (var ch in list)
                {
                    try
                    {
                        spin.Tick();
                        // Clearing the selection and then adding only this object makes
                        // BreakApartEx act on it alone.
                        _app.ActiveDocument.ClearSelection();
                        ch.AddToSelection();
                        dynamic ss = _app.ActiveSelection.BreakApartEx();
                        // An object that yields fewer than two pieces has nothing to regroup, but
                        // it still counts toward removed.
                        if (ss == null || ss.Count < 2) { removed++; continue; }

                        // 打散后按包含关系重新组合
                        try
                        {
                            int cnt = (int)ss.Count;
                            var caps = new dynamic[cnt];
                            var colBounds = new double[cnt][];
                            double[] cxA = new double[cnt], cyA = new double[cnt], cAreaA = new double[cnt];
                            for (int ci = 0; ci < cnt; ci++)
                            {
                                caps[ci] = ss[ci + 1];
                                double l, t, r, b;
                                // Bounds are kept as left, top, right, bottom, and each piece's
                                // centre and bounding-box area drive the containment test below.
                                GetBBox(caps[ci], out l, out t, out r, out b);
                                colBounds[ci] = new double[] { l, t, r, b };
                                cxA[ci] = (l + r) * 0.5; cyA[ci] = (t + b) * 0.5;
                                cAreaA[ci] = (r - l) * (b - t);
                            }
                            var jgAssign = new int[cnt];
                            for (int a = 0; a < cnt; a++) jgAssign[a] = -1;
                            // A piece's container is the smallest strictly larger piece whose
                            // bounds hold its centre and whose curve reports that centre inside;
                            // -1 means it has none. If IsPointInside throws, the bounding-box hit
                            // alone is accepted.
                            for (int a = 0; a < cnt; a++)
                            {
                                int bestJ = -1; double bestArea = double.MaxValue;
                                for (int b = 0; b < cnt; b++)
                                {
                                    if (a == b) continue;
                                    if (cAreaA[b] <= cAreaA[a]) continue; // 只接受更大的
                                    if (cxA[a] >= colBounds[b][0] && cxA[a] <= colBounds[b][2] &&
                                        cyA[a] >= colBounds[b][1] && cyA[a] <= colBounds[b][3])
                                    {
                                        bool inside = false;
                                        try {
                                            dynamic dc = caps[b].DisplayCurve;
                                            if (dc != null) inside = (bool)dc.IsPointInside(cxA[a], cyA[a]);
                                        } catch { inside = true; }
                                        if (inside && cAreaA[b] < bestArea) { bestArea = cAreaA[b]; bestJ = b; }
                                    }
                                }
                                jgAssign[a] = bestJ;
                            }
                            var jgDepth = new int[cnt];
                            // Depth counts the containers up the chain. For a square inside a
                            // square, the pieces get 0 for the outer square, 1 for its hole, 2 for
                            // the inner square and 3 for the inner hole. The walk stops once the
                            // depth exceeds cnt.
                            for (int a = 0; a < cnt; a++)
                            {
                                int d = 0; int p = jgAssign[a];
                                while (p >= 0) { d++; p = jgAssign[p]; if (d > cnt) break; }
                                jgDepth[a] = d;
                            }
                            // 并查集合并孔洞
                            var jgParent = Enumerable.Range(0, cnt).ToArray();
                            // jgFind returns a root and rewrites every parent it visits to point
                            // at that root, and jgUnion hangs a2's root under b2's root.
                            Func<int,int> jgFind = null;
                            jgFind = (x) => (jgParent[x]==x)?x:(jgParent[x]=jgFind(jgParent[x]));
                            Action<int,int> jgUnion = (a2,b2) => { jgParent[jgFind(a2)]=jgFind(b2); };
                            // Only odd-depth pieces join their container. In the example above,
                            // the hole joins the outer square and the inner hole joins the inner
                            // square, while the inner square stays separate.
                            for (int ci=0; ci<cnt; ci++) { int p=jgAssign[ci]; if(p>=0&&jgDepth[ci]%2==1) jgUnion(ci,p); }
                            // 分组
                            var jgGroups=new System.Collections.Generic.Dictionary<int,System.Collections.Generic.List<int>>();
                            for(int ci=0;ci<cnt;ci++){int r=jgFind(ci);if(!jgGroups.ContainsKey(r))jgGroups[r]=new System.Collections.Generic.List<int>();jgGroups[r].Add(ci);}
                            _app.ActiveDocument.ClearSelection();
                            foreach (var grp in jgGroups.Values)
                            {
                                // Single pieces are left alone, and a failed combine leaves that
                                // group as loose pieces.
                                if (grp.Count < 2) continue;
                                try {
                                    var arr = System.Array.CreateInstance(typeof(object), grp.Count);
                                    for (int k = 0; k < grp.Count; k++) arr.SetValue(caps[grp[k]], k);
                                    dynamic sr = _app.ActiveDocument.CreateShapeRangeFromArray(arr);
                                    sr.Combine();
                                } catch { }
                            }
                            removed++;
                        }
                        catch { /* 拆单失败就跳过 */ }
                    }
                    catch { /* 对象拆分失败就跳过 */ }
                }
                // removed stays zero only when the list was empty or every object threw.
                if (removed == 0) ShowToast("没有可拆单的对象");
            }
            catch (Exception ex)
            {
                MessageBox.Show("拆单失败: " + ex.Message, "文字拆单");
            }
            finally
            {
                // Each cleanup step has its own try, so a failure in one does not skip the others.
                try { if (spin != null) spin.Close(); } catch { }
                try { if (activeDoc != null) activeDoc.EndCommandGroup(); } catch { }
                try { _app.Optimization = oldOpt; } catch { }
            }
        }
    }
}
