/*
 * Gives the current CorelDRAW selection random uniform or two-colour fills, copies one shape's
 * uniform fill to the rest of the selection, converts outlines to objects, and converts shapes to
 * curves. Each public method reads the selection with Sel() first, then does its work inside
 * BatchRunner.Run under a named label. Selection indexes start at 1, so loops run from 1 to Count.
 * Most per-shape failures are swallowed so the other shapes still get processed.
 */
using System;
using System.Windows;
using Corel.Interop.VGCore;

namespace Start
{
    public partial class QuickOpsService
    {
        /// <summary>
        /// 随机颜色：逐物体随机填色；gradient=true 时为线性渐变；rgbMode 选择RGB/CMYK/HSB。
        /// </summary>
        public void RandomColor(bool gradient, bool rgbMode)
        {
            var sel = Sel();
            BatchRunner.Run(AppTyped, "随机颜色", () =>
            {
                for (int i = 1; i <= sel.Count; i++)
                {
                    try
                    {
                        // Each shape gets its own fresh colour, so neighbouring shapes almost
                        // never match.
                        dynamic sh = sel[i];
                        object col = MakeRandomColor(rgbMode);
                        if (!gradient)
                        {
                            sh.Fill.ApplyUniformFill(col);
                        }
                        else
                        {
                            // A second colour is drawn for the end of the gradient. Three ways of
                            // applying it are tried in turn, and each runs only while done is
                            // still false.
                            object col2 = MakeRandomColor(rgbMode);
                            bool done = false;
                            if (!done)
                            {
                                try
                                {
                                    // The first attempt sets the colours on the shape's existing
                                    // Fountain object and writes that object back to the fill.
                                    dynamic fountain = sh.Fill.Fountain;
                                    fountain.StartColor = col;
                                    fountain.EndColor = col2;
                                    sh.Fill.Fountain = fountain;
                                    done = true;
                                }
                                catch { }
                            }
                            if (!done)
                            {
                                // The second attempt calls ApplyFountainFill with the two colours.
                                try { sh.Fill.ApplyFountainFill(col, col2); done = true; } catch { }
                            }
                            if (!done)
                            {
                                try
                                {
                                    // The last attempt applies a uniform fill first, then sets and
                                    // writes back the Fountain colours as in the first attempt.
                                    sh.Fill.ApplyUniformFill(col);
                                    dynamic g = sh.Fill.Fountain;
                                    g.StartColor = col;
                                    g.EndColor = col2;
                                    sh.Fill.Fountain = g;
                                    done = true;
                                }
                                catch { }
                            }
                            // When all three attempts fail, this is only logged and the loop goes
                            // on to the next shape.
                            if (!done)
                                Log("gradient all branches failed");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("RandomColor grad=" + gradient + " rgb=" + rgbMode + " : " + ex.Message);
                        // Any other exception is rethrown after logging, so the loop stops at this
                        // shape and the exception passes to BatchRunner.Run.
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// 吸取颜色：选中至少2个对象，把第1个对象的填充色吸取并应用到其余对象。
        /// </summary>
        public void PickColorApply()
        {
            var sel = Sel();
            // The list is filled from the whole selection before the count is checked, including
            // when fewer than two shapes are selected.
            _pendingPickTargets = new System.Collections.Generic.List<object>();
            for (int i = 1; i <= sel.Count; i++)
                _pendingPickTargets.Add(sel[i]);
            if (sel.Count >= 2)
            {
                var src = sel[1];
                // The colour is read once, before the batch, from the first selected shape. With
                // three shapes selected, sel[1] is the source and sel[2] and sel[3] receive its
                // colour.
                var col = src.Fill.UniformColor;
                BatchRunner.Run(AppTyped, "吸取颜色", () =>
                {
                    for (int i = 2; i <= sel.Count; i++)
                    {
                        var sh = sel[i];
                        // Shapes that reject the fill are skipped silently.
                        try { sh.Fill.ApplyUniformFill(col); } catch { }
                    }
                });
                // This message appears once the batch returns, even if some targets were skipped.
                System.Windows.MessageBox.Show("已把源物体颜色应用到其余选中对象");
            }
            else System.Windows.MessageBox.Show("请同时选中【源颜色物体】和【要变色的目标物体】。");
        }

        /// <summary>
        /// 轮廓转成对象：把轮廓线转为普通填充对象（新增填充物体）。
        /// 如果某对象无法转换，会跳过。
        /// </summary>
        public void OutlineToObject()
        {
            var sel = Sel();
            BatchRunner.Run(AppTyped, "轮廓转对象", () =>
            {
                for (int i = 1; i <= sel.Count; i++)
                {
                    object sh = sel[i];
                    try
                    {
                        ((dynamic)sh).Outline.ConvertToObject();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// 转换为曲线：把图形物体（矩形/椭圆/文字等）转换为曲线。
        /// </summary>
        public void ConvertToCurves()
        {
            var sel = Sel();
            BatchRunner.Run(AppTyped, "转换为曲线", () =>
            {
                // The whole selection is converted in one call. If that throws, the selection is
                // ungrouped, read again with Sel() and converted again, and a second failure is
                // only logged.
                try { sel.ConvertToCurves(); }
                catch
                {
                    // Fallback: try ungroup
                    try { sel.Ungroup(); Sel().ConvertToCurves(); }
                    catch (Exception ex) { Log("ConvertToCurves : " + ex.Message); }
                }
            });
        }

        /// <summary>
        /// 确保对象是曲线
        /// </summary>
        private object EnsureCurve(object sh)
        {
            try
            {
                // Returns whatever the conversion call gives back. If it throws, the original
                // object is returned unchanged.
                return ((dynamic)sh).ConvertToCurves();
            }
            catch { }
            return sh;
        }
    }
}
