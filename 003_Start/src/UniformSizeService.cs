/*
 * Resizes the shapes in the current CorelDRAW selection in several ways: to typed sizes, to match
 * a reference shape, by percentage, by a fixed delta, by rounding to whole millimetres, or by
 * random amounts. Sizes come in and go out in millimetres, but shape sizes are read and written in
 * document units, so each method converts through UnitToMm before it touches a shape. Every resize
 * method first gets the selection from GetRange. It then works out a target size for each shape
 * inside a named Batch, skips any shape whose current or new size is not positive, and passes the
 * result to ApplySize. ApplySize keeps the chosen anchor point fixed while the size changes.
 */
using System;

namespace Start
{
    // 统一尺寸核心服务：手动/按参考/缩放/加减尺寸/取整/随机尺寸。
    // 原始尺寸 SizeWidth/SizeHeight 为文档单位；传入的尺寸按 mm 解析并换算。
    public class UniformSizeService
    {
        private readonly Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// One Random is shared across calls, so successive RandomSize calls continue a single
        /// sequence instead of creating a new generator each time.
        /// </summary>
        private readonly Random _random = new Random();

        public UniformSizeService(Corel.Interop.VGCore.Application app)
        {
            _app = app;
        }

        // 当前文档单位相对毫米的系数。
        private double UnitToMm()
        {
            // Returns millimetres per document unit, matched on the name of the unit enum. If the
            // document or its unit cannot be read, u stays empty and the default returns 1, so
            // values are treated as mm. Example: in an inch document, 25.4 mm divided by 25.4
            // gives 1.
            string u = "";
            try { u = _app.ActiveDocument.Unit.ToString(); }
            catch { }
            switch (u)
            {
                case "cdrMillimeter": return 1.0;
                case "cdrCentimeter": return 10.0;
                case "cdrMeter": return 1000.0;
                case "cdrInch": return 25.4;
                case "cdrFoot": return 304.8;
                case "cdrPoint": return 0.35277777777777775;
                case "cdrPica": return 4.233333333333333;
                case "cdrCicero": return 4.51162791;
                case "cdrDidots": return 0.37596899;
                case "cdrUnitQ": return 0.25;
                case "cdrPixel": return 0.26458333333333334;
                default: return 1.0;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no document is open or nothing is selected.
        /// Callers call it before Batch, so the error reaches them before any shape changes.
        /// </summary>
        private Corel.Interop.VGCore.ShapeRange GetRange()
        {
            var doc = _app.ActiveDocument;
            if (doc == null)
                throw new InvalidOperationException("没有打开的文档。");
            var sr = _app.ActiveSelectionRange;
            if (sr == null || sr.Count == 0)
                throw new InvalidOperationException("请先选中至少一个对象。");
            return sr;
        }

        /// <summary>
        /// Gives the selection's overall width and height in mm. Any exception, including one from
        /// the unit or selection lookup, returns false with its message in error instead of
        /// propagating.
        /// </summary>
        public bool TryGetSelectionMm(out double wMm, out double hMm, out string error)
        {
            wMm = hMm = 0;
            error = null;
            try
            {
                var sel = _app.ActiveSelection;
                if (sel == null)
                {
                    error = "请先选中对象。";
                    return false;
                }
                double f = UnitToMm();
                wMm = sel.SizeWidth * f;
                hMm = sel.SizeHeight * f;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs body through BatchRunner under the given group name. Every resize loop in this
        /// class goes through it.
        /// </summary>
        private void Batch(string groupName, Action body)
        {
            BatchRunner.Run(_app, groupName, body);
        }

        public void ApplyManual(SizeMatchMode mode, double? wMm, double? hMm,
            Anchor anchor)
        {
            // A null width or height leaves that dimension alone. Typed values are converted from
            // mm to document units once, before the loop.
            double f = UnitToMm();
            double? tw = wMm.HasValue ? wMm.Value / f : (double?)null;
            double? th = hMm.HasValue ? hMm.Value / f : (double?)null;
            var range = GetRange();
            Batch("统一尺寸-手动", () =>
            {
                foreach (Corel.Interop.VGCore.Shape s in range)
                {
                    double w = s.SizeWidth, h = s.SizeHeight;
                    if (w <= 0 || h <= 0) continue;
                    double nw = w, nh = h;
                    switch (mode)
                    {
                        case SizeMatchMode.Width:
                            if (tw.HasValue) nw = tw.Value;
                            break;
                        case SizeMatchMode.Height:
                            if (th.HasValue) nh = th.Value;
                            break;
                        case SizeMatchMode.Both:
                            if (tw.HasValue) nw = tw.Value;
                            if (th.HasValue) nh = th.Value;
                            break;
                        // With both targets, a 40 × 20 shape and targets 20 × 20 give min(0.5, 1)
                        // = 0.5, so the result is 20 × 10. If neither target is given, the size
                        // stays as it is.
                        case SizeMatchMode.Proportional:
                            if (tw.HasValue && th.HasValue && w > 0 && h > 0)
                            {
                                // 等比：取较小比例因子，确保两个尺寸同时满足。
                                double kp = Math.Min(tw.Value / w, th.Value / h);
                                nw = w * kp;
                                nh = h * kp;
                            }
                            else if (tw.HasValue && w > 0)
                            {
                                // 仅填宽 → 等比缩放，高度随宽度同比变化。
                                double kw = tw.Value / w;
                                nw = tw.Value;
                                nh = h * kw;
                            }
                            else if (th.HasValue && h > 0)
                            {
                                // 仅填高 → 等比缩放，宽度随高度同比变化。
                                double kh = th.Value / h;
                                nw = w * kh;
                                nh = th.Value;
                            }
                            break;
                    }
                    // Non-positive results, such as a zero or negative typed size, skip the shape
                    // instead of calling SetSize.
                    if (nw <= 0 || nh <= 0) continue;
                    ApplySize(s, w, h, nw, nh, anchor);
                }
            });
        }

        // 取当前活动对象宽/高（mm）。
        public double? GetRefWidthMm()
        {
            try
            {
                // Returns null when there is no active shape or when any exception occurs.
                var r = _app.ActiveShape;
                if (r == null) return null;
                double f = UnitToMm();
                return r.SizeWidth * f;
            }
            catch { return null; }
        }
        public double? GetRefHeightMm()
        {
            try
            {
                var r = _app.ActiveShape;
                if (r == null) return null;
                double f = UnitToMm();
                return r.SizeHeight * f;
            }
            catch { return null; }
        }

        public void ApplyReference(SizeMatchMode mode, Anchor anchor)
        {
            var range = GetRange();
            // The active shape is the reference. If there is none, the last shape in the selection
            // is used, because the range is indexed from 1. Reference sizes are already in
            // document units, so no mm conversion is needed.
            var ref1 = _app.ActiveShape ?? range[range.Count];
            double tw = ref1.SizeWidth;
            double th = ref1.SizeHeight;
            Batch("统一尺寸-参考", () =>
            {
                foreach (Corel.Interop.VGCore.Shape s in range)
                {
                    double w = s.SizeWidth, h = s.SizeHeight;
                    if (w <= 0 || h <= 0) continue;
                    double nw = w, nh = h;
                    switch (mode)
                    {
                        case SizeMatchMode.Width: nw = tw; break;
                        case SizeMatchMode.Height: nh = th; break;
                        case SizeMatchMode.Both: nw = tw; nh = th; break;
                        case SizeMatchMode.Proportional:
                            // Uses the same fit-inside rule as ApplyManual. If the reference is
                            // part of the selection, it keeps its own size.
                            double kp = Math.Min(tw / w, th / h);
                            nw = w * kp;
                            nh = h * kp;
                            break;
                    }
                    if (nw <= 0 || nh <= 0) continue;
                    ApplySize(s, w, h, nw, nh, anchor);
                }
            });
        }

        public void Scale(double wPct, double hPct, Anchor anchor)
        {
            // Percentages are changes, not final sizes: wPct 10 gives a factor of 1.1, and -100
            // gives 0, which the check below skips.
            double fx = 1.0 + wPct / 100.0;
            double fh = 1.0 + hPct / 100.0;
            var range = GetRange();
            Batch("统一尺寸-比例缩放", () =>
            {
                foreach (Corel.Interop.VGCore.Shape s in range)
                {
                    double w = s.SizeWidth, h = s.SizeHeight;
                    if (w <= 0 || h <= 0) continue;
                    if (w * fx <= 0 || h * fh <= 0) continue;
                    ApplySize(s, w, h, w * fx, h * fh, anchor);
                }
            });
        }

        public void Adjust(double dwMm, double dhMm, Anchor anchor)
        {
            double f = UnitToMm();
            // Deltas are converted from mm to document units. A shape that would shrink to zero or
            // below is skipped entirely, not clamped.
            double dw = dwMm / f;
            double dh = dhMm / f;
            var range = GetRange();
            Batch("统一尺寸-加减尺寸", () =>
            {
                foreach (Corel.Interop.VGCore.Shape s in range)
                {
                    double w = s.SizeWidth, h = s.SizeHeight;
                    if (w <= 0 || h <= 0) continue;
                    if (w + dw <= 0 || h + dh <= 0) continue;
                    ApplySize(s, w, h, w + dw, h + dh, anchor);
                }
            });
        }

        // 将尺寸按毫米取整（四舍五入/向下/向上）。
        public void Round(SizeRoundMode mode, Anchor anchor)
        {
            double f = UnitToMm();
            var range = GetRange();
            Batch("统一尺寸-取整", () =>
            {
                // Rounding happens in mm, and the result is converted back. In an inch document, a
                // 1-inch width is 25.4 mm; Round gives 25, which is stored as 25/25.4 ≈ 0.984
                // inch. AwayFromZero turns 12.5 into 13. Any mode other than Round and Floor
                // rounds up.
                Func<double, double> R = (v) =>
                {
                    double y = v * f;
                    double q;
                    switch (mode)
                    {
                        case SizeRoundMode.Round: q = Math.Round(y, MidpointRounding.AwayFromZero); break;
                        case SizeRoundMode.Floor: q = Math.Floor(y); break;
                        default: q = Math.Ceiling(y); break;
                    }
                    return q / f;
                };
                foreach (Corel.Interop.VGCore.Shape s in range)
                {
                    double w = s.SizeWidth, h = s.SizeHeight;
                    if (w <= 0 || h <= 0) continue;
                    double nw = R(w), nh = R(h);
                    if (nw <= 0 || nh <= 0) continue;
                    ApplySize(s, w, h, nw, nh, anchor);
                }
            });
        }

        public void RandomSize(double magMm, int basis, Anchor anchor)
        {
            // A magnitude of zero or near zero makes no change. A negative magnitude acts as its
            // absolute value.
            if (Math.Abs(magMm) < 1e-9) return;
            double u = UnitToMm();
            double mag = Math.Abs(magMm) / u;
            var doc = _app.ActiveDocument;
            var range = GetRange();
            if (range.Count == 1)
            {
                var only = range[1];
                // 仅选中一个对象时，复制 10 份并加入选择，作为随机尺寸的对象集合。
                only.CreateSelection();
                // The 10 copies are made at the same position, before Batch starts. The range is
                // then read again, so the original and its copies, 11 shapes in all, are resized.
                for (int j = 0; j < 10; j++) only.Duplicate(0, 0).AddToSelection();
                range = _app.ActiveSelectionRange;
            }
            var rnd = _random;
            Batch("统一尺寸-随机尺寸", () =>
            {
                foreach (Corel.Interop.VGCore.Shape s in range)
                {
                    double w = s.SizeWidth, h = s.SizeHeight;
                    if (w <= 0 || h <= 0) continue;
                    double nw, nh;
                    // With basis 2, width and height change by independent offsets, so the shape's
                    // proportions change.
                    if (basis == 2)
                    {
                        // 随机宽度 / 随机高度
                        nw = w + SymmetricRandom(rnd, mag);
                        nh = h + SymmetricRandom(rnd, mag);
                    }
                    else
                    {
                        // 随机因子
                        double factor = SymmetricRandom(rnd, mag);
                        // The offset is applied to the height when basis is 1, otherwise to the
                        // width, and the resulting ratio scales both. Example: w 20, h 10, basis
                        // 0, offset 5 gives k = 1.25, so the result is 25 × 12.5.
                        double k = (basis == 1) ? (h + factor) / h : (w + factor) / w;
                        nw = w * k;
                        nh = h * k;
                    }
                    if (nw <= 0 || nh <= 0) continue;
                    ApplySize(s, w, h, nw, nh, anchor);
                }
            });
        }

        // (Random.NextDouble * 2 - 1) * magDoc ∈ [-magDoc, +magDoc]
        private static double SymmetricRandom(Random rnd, double magDoc)
        {
            // NextDouble lies in [0, 1), so the result lies in [-magDoc, +magDoc), in the same
            // document units as magDoc.
            return rnd.NextDouble() * 2.0 * magDoc - magDoc;
        }

        // 按锚点缩放对象，保持锚点位置不动。
        private static void ApplySize(Corel.Interop.VGCore.Shape s, double w, double h,
            double nw, double nh, Anchor a)
        {
            double cx = s.CenterX, cy = s.CenterY;
            // Col − 1 and Row − 1 move from the centre in half-sizes to the anchor point, which is
            // computed from the old size. After SetSize, the centre is placed so the new half-size
            // ends at that same point. Example: Col 2, CenterX 50 and w 20 give an anchor of 60; a
            // new width of 30 puts CenterX at 45, so x = 60 stays put. Col 1 keeps the centre, and
            // Row works the same way on Y.
            double oxn = a.Col - 1, oyn = a.Row - 1;
            double ax = cx + oxn * w / 2.0;
            double ay = cy + oyn * h / 2.0;
            s.SetSize(nw, nh);
            s.CenterX = ax - oxn * nw / 2.0;
            s.CenterY = ay - oyn * nh / 2.0;
        }

        // 最多保留 3 位小数，末尾的 0 省略。
        public static string Fmt(double v)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the system locale. For
            // example, 1.23456 becomes "1.235" and 2.0 becomes "2".
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
