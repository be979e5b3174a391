// 剖面线（矢量）—— 按图案里的线族现场生成直线段 / 点，置入区域容器（PowerClip）。
//
// 做法：对每个线族，把区域包围盒四角投影到线族法向，求出要画的级数范围；
// 逐级求该级直线与包围盒的交段，再按虚线元素切段（0 长元素画成小圆点）。
// 线段估算总量超过 SegmentLimit 时统一放大间距稀化；每族线段数封顶 HardSegLimit / 族数（至少 400）。

using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace Start {
    /// <summary>
    /// Keeps no mutable state: the constants set the size limits and every method works only on its
    /// arguments, so Build and ComputeSegs can be called in any order and give the same segments
    /// for the same inputs and thinning factor.
    /// </summary>
    internal static class HatchVectorBuilder {
        private const int SegmentLimit = 3000;       // 软上限，超过才自动稀化
        private const int HardSegLimit = 6000;       // 各族线段数硬上限之和
        /// <summary>
        /// The chunk size also sets the node count that the Combine check in Build expects, which
        /// is two nodes per segment.
        /// </summary>
        private const int ChunkSegs = 800;           // 每一块 Curve 内的线段数（供 ShapeRange.Combine）

        // mm → CDR 单位（英寸）
        private static double Mm(double v) { return v / 25.4; }

        // 返回 null 表示成功，否则是失败原因。
        // col 为剖面线颜色。
        public static string Build(Corel.Interop.VGCore.Application app,
                                   Shape region, HatchPatternDef pat, double scale, Color col) {
            // A pattern with no families is rejected before any document call, so neither the
            // region nor the application settings change.
            if (pat == null || pat.Lines == null || pat.Lines.Length == 0)
                return "图案没有线族";

            double rx, ry, rw, rh;
            // Segment coordinates are later compared directly with these box values, so they must
            // share the inch unit that Mm produces; clipping is to this box, and the PowerClip
            // trims to the real outline.
            try { region.GetBoundingBox(out rx, out ry, out rw, out rh, false); }
            catch (Exception ex) { return "包围盒失败：" + ex.Message; }
            // A degenerate box is reported here, before any application setting is touched.
            if (rw <= 0 || rh <= 0) return "区域尺寸异常";

            Layer lyr = null;
            try { lyr = app.ActivePage.ActiveLayer; } catch { }
            if (lyr == null) return "没有活动图层";

            // Clamping stops a zero or negative scale from collapsing the spacing and a huge one
            // from blowing it up: 0.005 becomes 0.01 and 500 becomes 200.
            double s = scale;
            if (s < 0.01) s = 0.01;
            if (s > 200) s = 200;

            // ----- 自动稀化：按线段总量超上限时统一放大线族间距 -----
            double diag = Math.Sqrt(rw * rw + rh * rh);
            // widen stays 1 unless the estimate is too high; it multiplies spacing, origin and
            // dash lengths alike, so the pattern keeps its shape and only grows.
            double widen = 1.0;
            double estimated = 0;
            // Per family, the estimate is the number of lines across the box diagonal times the
            // number of dash periods along it. Example: a 100 x 100 mm box has a diagonal of about
            // 5.57 inches; a solid family with DeltaY 3.175 mm at scale 1 has spacing 0.125, which
            // gives 45.5 lines times 1.
            for (int i = 0; i < pat.Lines.Length; i++) {
                HatchLineDef l = pat.Lines[i];
                double spacing = Mm(Math.Abs(l.DeltaY)) * s;       // 族间距（按 scale）
                double period = Mm(DashPeriod(l)) * s;              // 虚线一周（非实线族）
                double lines = spacing > 1e-06 ? (diag / spacing) + 1 : 1;
                double alongs = period > 1e-06 ? (diag / period) + 1 : 1;
                estimated += lines * alongs;
            }
            // Both line count and dashes per line shrink by widen, so the total shrinks by about
            // widen squared: an estimate of 12000 gives widen 2 and brings the total back near
            // 3000.
            if (estimated > SegmentLimit && estimated > 0) {
                widen = Math.Sqrt(estimated / SegmentLimit);
            }

            // 性能选项：关优化与事件。失败不影响正确性，静默忽略。
            bool prevOpt = false, prevEv = true, canOpt = false, canEv = false;
            // Each setting is flagged as changed only after its old value was read and the new one
            // written, so the finally block restores only what actually changed.
            try { prevOpt = app.Optimization; app.Optimization = true; canOpt = true; } catch { }
            try { prevEv = app.EventsEnabled; app.EventsEnabled = false; canEv = true; }
            catch { }

            // The stopwatch is cumulative; tCurves and tFill are taken later as differences so
            // each reports only its own phase.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            long tCompute = 0, tCurves = 0, tFill = 0;
            try {
                // ============ 按图案线族生成线段 / 点 ============
                List<Seg> segs = new List<Seg>(4096);
                // HardSegLimit is split evenly but never below 400: 2 families get 3000 each,
                // while 20 families get 400 rather than 300.
                int hardPerLine = Math.Max(400, HardSegLimit / Math.Max(1, pat.Lines.Length));

                for (int li = 0; li < pat.Lines.Length; li++) {
                    int before = segs.Count;
                    HatchLineDef ln = pat.Lines[li];

                    double angle = Rad(ln.Angle);
                    double ca = Math.Cos(angle), sa = Math.Sin(angle);
                    double nx = -sa, ny = ca;             // 线族的法向：Rot(angle) 的 Y 轴
                    // Pattern values are in mm and go through scale and widen before conversion;
                    // DeltaX slides each successive line along its own direction, and DeltaY sets
                    // the perpendicular spacing.
                    double vdx = Mm(ln.DeltaX * s * widen);
                    double vdy = Mm(ln.DeltaY * s * widen);
                    double uorgX = Mm(ln.OriginX * s * widen);
                    double uorgY = Mm(ln.OriginY * s * widen);
                    double nspacing = Math.Abs(vdy);

                    // proj is the origin's offset along the normal; level q lies at proj + q * vdy
                    // on that axis, and the bounds below solve for that.
                    double proj = nx * uorgX + ny * uorgY;

                    // 每族的级数边界：包围盒四角在法向上的投影范围
                    int qMin = 0, qMax = 0;
                    // With near-zero spacing the range stays 0..0, so only the line through the
                    // origin is tried.
                    if (nspacing > 1e-07) {
                        double nMin = Math.Min(Math.Min(nx * rx + ny * ry, nx * (rx + rw) + ny * ry),
                                               Math.Min(nx * rx + ny * (ry + rh), nx * (rx + rw) + ny * (ry + rh)));
                        double nMax = Math.Max(Math.Max(nx * rx + ny * ry, nx * (rx + rw) + ny * ry),
                                               Math.Max(nx * rx + ny * (ry + rh), nx * (rx + rw) + ny * (ry + rh)));
                        // Dividing by vdy rather than its absolute value lets a negative DeltaY
                        // count levels downward; min and max keep the range ordered, and the extra
                        // level on each side covers rounding at the corners.
                        double qLow = (nMin - proj) / vdy;
                        double qHigh = (nMax - proj) / vdy;
                        qMin = (int)Math.Floor(Math.Min(qLow, qHigh)) - 1;
                        qMax = (int)Math.Ceiling(Math.Max(qLow, qHigh)) + 1;
                    }

                    // Dash lengths get the same scale and widen as the spacing; period2 sums
                    // absolute values, so gaps count toward the repeat length.
                    double[] dashes = DashesScaled(ln, s * widen);
                    double period2 = 0;
                    if (dashes != null) for (int i = 0; i < dashes.Length; i++) period2 += Math.Abs(dashes[i]);

                    // Example: angle 0 gives direction (1, 0) and normal (0, 1), so level q is a
                    // horizontal line at height uorgY + q * vdy whose anchor also moves right by q
                    // * vdx, shifting the dash phase from level to level.
                    for (int q = qMin; q <= qMax; q++) {
                        // 本级锚点
                        double lx = uorgX + q * (vdx * ca + vdy * nx);
                        double ly = uorgY + q * (vdx * sa + vdy * ny);

                        // 与包围盒 X、Y 范围求参数区间
                        double tLo = double.NegativeInfinity, tHi = double.PositiveInfinity;
                        double iLow, iHigh;
                        // A direction component near zero cannot be divided by, so that axis only
                        // decides whether the whole line is in or out, with a tolerance of 1e-06
                        // inch.
                        if (Math.Abs(ca) < 1e-09) {
                            // 线族竖直：不在 X 范围内的线跳过
                            if (lx < rx - 1e-06 || lx > rx + rw + 1e-06) continue;
                        } else {
                            double coef1 = (rx - lx) / ca, coef2 = (rx + rw - lx) / ca;
                            iLow = coef1 <= coef2 ? coef1 : coef2;
                            iHigh = coef1 <= coef2 ? coef2 : coef1;
                            if (iLow > tLo) tLo = iLow;
                            if (iHigh < tHi) tHi = iHigh;
                        }
                        if (Math.Abs(sa) < 1e-09) {
                            if (ly < ry - 1e-06 || ly > ry + rh + 1e-06) continue;
                        } else {
                            double coef1 = (ry - ly) / sa, coef2 = (ry + rh - ly) / sa;
                            iLow = coef1 <= coef2 ? coef1 : coef2;
                            iHigh = coef1 <= coef2 ? coef2 : coef1;
                            if (iLow > tLo) tLo = iLow;
                            if (iHigh < tHi) tHi = iHigh;
                        }
                        // An empty or reversed interval means the line misses the box; the
                        // infinity check rejects any line whose interval no axis bounded.
                        if (tLo >= tHi || double.IsInfinity(tLo) || double.IsInfinity(tHi)) continue;

                        // The line is solid when there are no dash elements or they sum to
                        // nothing; otherwise the dash pattern is cut inside the clipped interval,
                        // with dot radius 0.7 mm scaled like the spacing.
                        if (dashes == null || period2 <= 1e-09) {
                            AddSeg(segs, lx + ca * tLo, ly + sa * tLo, lx + ca * tHi, ly + sa * tHi);
                        } else {
                            AddDashed(segs, lx, ly, ca, sa, tLo, tHi, dashes, period2, Mm(0.7 * s * widen));
                        }
                        // The break stops only this family; the next family counts again from its
                        // own before value.
                        if (segs.Count - before >= hardPerLine) break;
                    }
                }

                // This returns inside the try, so the finally block still restores the application
                // settings.
                if (segs.Count == 0) return "未生成线段";

                // ============ 分块建曲线，一块合并成一个 Curve ============
                bool anyDot = false;
                // 检测点（0 长虚线元素）
                for (int i = 0; i < segs.Count; i++) {
                    // Fill is applied to every object later only if a dot exists; patterns made
                    // only of lines stay unfilled.
                    if (segs[i].IsDot) { anyDot = true; break; }
                }

                tCompute = sw.ElapsedMilliseconds;

                // 先清掉区域的填充，容器里后建的对象才显示出来
                try { region.Fill.ApplyNoFill(); } catch { }

                // csr gets one shape per chunk when combining works, or the chunk's separate
                // shapes when it does not; any exception sets it to null so the per-segment path
                // below runs.
                ShapeRange csr = null;
                int cblocks = 0;
                try {
                    Document doc0 = app.ActiveDocument;
                    int tn = segs.Count;
                    csr = app.CreateShapeRange();
                    // Example: 2000 segments give chunks of 800, 800 and 400 at offsets 0, 800 and
                    // 1600.
                    for (int off = 0; off < tn; off += ChunkSegs) {
                        int cnt = Math.Min(ChunkSegs, tn - off);
                        ShapeRange one = BuildChunk(app, lyr, segs, off, cnt);
                        // A chunk whose shapes could not be created is skipped and not counted.
                        if (one == null || one.Count == 0) continue;
                        // 块内合并；合并后节点明显变少则不用合并结果
                        Shape merged = null;
                        if (one.Count > 1) {
                            try { merged = one.Combine(); } catch { merged = null; }
                            if (merged != null) {
                                int ncount = 0;
                                try { ncount = merged.Curve.Nodes.Count; } catch { ncount = 0; }
                                // Each segment should give two nodes, so 800 segments expect 1600.
                                // Below 85% (1360), Combine has joined touching ends or shapes
                                // were dropped, so the combined curve is deleted and the chunk is
                                // built again as separate shapes.
                                if (ncount > 0 && ncount < cnt * 2 * 0.85) {
                                    QuickFillService.Log("块合并掉节点：" + ncount + "/" + (cnt * 2) + "，改为逐条保留");
                                    try { merged.Delete(); } catch { }
                                    // After the merged curve is deleted, the chunk is built again
                                    // from the same segments; if no range can be created, an empty
                                    // one is used and this chunk adds nothing.
                                    one = BuildChunk(app, lyr, segs, off, cnt) ?? app.CreateShapeRange();
                                    merged = null;
                                }
                            }
                        } else {
                            // ShapeRange indexing starts at 1; a chunk with one shape is used as
                            // is, without Combine.
                            merged = one[1];
                        }
                        if (merged != null) {
                            try { csr.Add(merged); } catch { }
                        } else {
                            // 合并不成时逐条保留
                            for (int i = 1; i <= one.Count; i++) {
                                try { csr.Add(one[i]); } catch { }
                            }
                        }
                        // This counts every chunk that reached here, including any whose shapes
                        // all failed to be added.
                        cblocks++;
                    }
                    int ccount = csr.Count;
                } catch (Exception ex) {
                    QuickFillService.Log("分块建曲线失败，回退逐段：" + ex.Message);
                    csr = null;
                }
                tCurves = sw.ElapsedMilliseconds - tCompute;

                // Color and width are set before the shapes go into the container; fill is added
                // when dots exist, so the dot ellipses appear solid.
                if (csr != null && csr.Count > 0) {
                    // 着色、线宽，然后置入容器
                    for (int i = 1; i <= csr.Count; i++) {
                        try { csr[i].Outline.Color = col; }                        catch { }
                        // The fixed 0.06 mm outline does not follow scale or widen.
                        try { csr[i].Outline.Width = Mm(0.06); }                   catch { }
                        if (anyDot) {
                            try { csr[i].Fill.ApplyUniformFill(col); } catch { }
                        }
                    }
                    // A placement failure is returned as an error even though the shapes already
                    // exist on the layer.
                    try { csr.AddToPowerClip(region, cdrTriState.cdrTrue); }
                    catch (Exception ex) {
                        return "置入容器失败：" + ex.Message;
                    }
                    // tFill is the elapsed time minus the two earlier phases.
                    tFill = sw.ElapsedMilliseconds - tCurves - tCompute;
                    // widen is logged as the thinning factor, and the region size is converted
                    // back from inches to mm.
                    QuickFillService.Log("矢量剖面线完成 图案=" + pat.Name
                        + " 线段数=" + segs.Count
                        + " 对象数=" + csr.Count
                        + " 块数=" + cblocks
                        + " 族数=" + pat.Lines.Length
                        + " 缩放=" + widen.ToString("F2")
                        + " 耗时 计算=" + tCompute
                        + "ms 建曲线=" + tCurves
                        + "ms 置入=" + tFill
                        + "ms 区域=" + (rw * 25.4).ToString("F0") + "x" + (rh * 25.4).ToString("F0") + "mm");
                    return null;
                }

                // 回退：分块建不成时逐段建直线
                ShapeRange all = null;
                // In this path every Seg, dots included, becomes a plain line segment, and any
                // segment that fails is skipped on its own.
                try { all = app.CreateShapeRange(); } catch { }
                if (all == null) return "无法创建 ShapeRange";
                foreach (Seg sg in segs) {
                    try {
                        Shape sh = lyr.CreateLineSegment(sg.X1, sg.Y1, sg.X2, sg.Y2);
                        try { all.Add(sh); } catch { }
                    } catch { }
                }
                if (all.Count == 0) return "未生成线段";
                // Here color and width are set after placement, the reverse of the chunked path,
                // and no fill is applied.
                try { all.AddToPowerClip(region, cdrTriState.cdrTrue); }
                catch (Exception ex) {
                    return "置入容器失败：" + ex.Message;
                }
                tFill = sw.ElapsedMilliseconds - tCurves - tCompute;
                for (int i = 1; i <= all.Count; i++) {
                    try { all[i].Outline.Color = col; }
                    catch { }
                    try { all[i].Outline.Width = Mm(0.06); }
                    catch { }
                }
                QuickFillService.Log("矢量剖面线完成（兜底逐段）图案=" + pat.Name
                    + " 线段数=" + segs.Count
                    + " 对象数=" + all.Count
                    + " 族数=" + pat.Lines.Length);
                return null;
            }
            finally {
                // Events are restored before the optimization flag, and each only if it was
                // changed.
                try { if (canEv) app.EventsEnabled = prevEv; } catch { }
                try { if (canOpt) app.Optimization = prevOpt; } catch { }
            }
        }

        // 为一块线段逐个建直线（点建成小椭圆），返回这些对象组成的 ShapeRange。
        private static ShapeRange BuildChunk(Corel.Interop.VGCore.Application app, Layer layer,
                                             List<Seg> segs, int off, int cnt) {
            ShapeRange grp = null;
            // Returns null only when the range itself cannot be created; shapes that fail twice
            // are left out, so the range may hold fewer than cnt shapes.
            try { grp = app.CreateShapeRange(); } catch { return null; }
            if (grp == null) return null;
            for (int i = 0; i < cnt; i++) {
                Seg sg = segs[off + i];
                Shape sh = null;
                // Each shape gets at most two tries; the second runs only if the first threw or
                // returned null.
                for (int attempt = 0; attempt < 2 && sh == null; attempt++) {
                    try {
                        if (sg.IsDot) {
                            // A dot is an ellipse centered on X1, Y1 with both radii R over a full
                            // 0 to 360 sweep; the cast reaches CreateEllipse2 through the layer
                            // interface.
                            sh = ((IVGLayer)(object)layer).CreateEllipse2(sg.X1, sg.Y1, sg.R, sg.R, 0, 360, false);
                        } else {
                            sh = layer.CreateLineSegment(sg.X1, sg.Y1, sg.X2, sg.Y2);
                        }
                    } catch { sh = null; }
                }
                if (sh != null) { try { grp.Add(sh); } catch { } }
            }
            return grp;
        }

        // 仅计算（不落文档），用于自检。与 Build 的计算一致，wIn 为稀化倍数。
        internal static List<Seg> ComputeSegs(HatchPatternDef pat, double x, double y,
                                              double w, double h, double s, double wIn) {
            // Unlike Build, there is no bounding box call, scale clamp or thinning estimate here:
            // x, y, w, h, s and wIn are used as given, and a null pattern or family list returns
            // an empty list instead of an error.
            List<Seg> segs = new List<Seg>(4096);
            if (pat == null || pat.Lines == null) return segs;
            int hardPerLine = Math.Max(400, HardSegLimit / Math.Max(1, pat.Lines.Length));
            // Level bounds, anchor, slab clipping and the per-family cap repeat Build step for
            // step, so a change to one must be made to the other for the self-check to match.
            for (int li = 0; li < pat.Lines.Length; li++) {
                int before = segs.Count;
                HatchLineDef ln = pat.Lines[li];

                double angle = Rad(ln.Angle);
                double ca = Math.Cos(angle), sa = Math.Sin(angle);
                double nx = -sa, ny = ca;             // 线族的法向：Rot(angle) 的 Y 轴
                double vdx = Mm(ln.DeltaX * s * wIn);
                double vdy = Mm(ln.DeltaY * s * wIn);
                double uorgX = Mm(ln.OriginX * s * wIn);
                double uorgY = Mm(ln.OriginY * s * wIn);
                double nspacing = Math.Abs(vdy);

                double proj = nx * uorgX + ny * uorgY;

                // 每族的级数边界：包围盒四角在法向上的投影范围
                int qMin = 0, qMax = 0;
                if (nspacing > 1e-07) {
                    double nMin = Math.Min(Math.Min(nx * x + ny * y, nx * (x + w) + ny * y),
                                           Math.Min(nx * x + ny * (y + h), nx * (x + w) + ny * (y + h)));
                    double nMax = Math.Max(Math.Max(nx * x + ny * y, nx * (x + w) + ny * y),
                                           Math.Max(nx * x + ny * (y + h), nx * (x + w) + ny * (y + h)));
                    double qLow = (nMin - proj) / vdy;
                    double qHigh = (nMax - proj) / vdy;
                    qMin = (int)Math.Floor(Math.Min(qLow, qHigh)) - 1;
                    qMax = (int)Math.Ceiling(Math.Max(qLow, qHigh)) + 1;
                }

                double[] dashes = DashesScaled(ln, s * wIn);
                double period2 = 0;
                if (dashes != null) for (int i = 0; i < dashes.Length; i++) period2 += Math.Abs(dashes[i]);

                for (int q = qMin; q <= qMax; q++) {
                    // 本级锚点
                    double lx = uorgX + q * (vdx * ca + vdy * nx);
                    double ly = uorgY + q * (vdx * sa + vdy * ny);

                    // 与包围盒 X、Y 范围求参数区间
                    double tLo = double.NegativeInfinity, tHi = double.PositiveInfinity;
                    double iLow, iHigh;
                    if (Math.Abs(ca) < 1e-09) {
                        // 线族竖直：不在 X 范围内的线跳过
                        if (lx < x - 1e-06 || lx > x + w + 1e-06) continue;
                    } else {
                        double coef1 = (x - lx) / ca, coef2 = (x + w - lx) / ca;
                        iLow = coef1 <= coef2 ? coef1 : coef2;
                        iHigh = coef1 <= coef2 ? coef2 : coef1;
                        if (iLow > tLo) tLo = iLow;
                        if (iHigh < tHi) tHi = iHigh;
                    }
                    if (Math.Abs(sa) < 1e-09) {
                        if (ly < y - 1e-06 || ly > y + h + 1e-06) continue;
                    } else {
                        double coef1 = (y - ly) / sa, coef2 = (y + h - ly) / sa;
                        iLow = coef1 <= coef2 ? coef1 : coef2;
                        iHigh = coef1 <= coef2 ? coef2 : coef1;
                        if (iLow > tLo) tLo = iLow;
                        if (iHigh < tHi) tHi = iHigh;
                    }
                    if (tLo >= tHi || double.IsInfinity(tLo) || double.IsInfinity(tHi)) continue;

                    if (dashes == null || period2 <= 1e-09) {
                        AddSeg(segs, lx + ca * tLo, ly + sa * tLo, lx + ca * tHi, ly + sa * tHi);
                    } else {
                        AddDashed(segs, lx, ly, ca, sa, tLo, tHi, dashes, period2, Mm(0.7 * s * wIn));
                    }
                    if (segs.Count - before >= hardPerLine) break;
                }
            }
            return segs;
        }

        // 用 PutCurveInfo 一次建出一条多重路径：每条线段 = START 落点 + LINE 落点。
        // 失败返回 null。
        private static Shape BuildByPutCurveInfo(Document doc, Layer layer, List<Seg> segs, int off, int cnt) {
            try {
                // Each segment becomes its own subpath, a start element at one end and a line
                // element at the other; 800 segments give 1600 elements.
                int nodeCount = cnt * 2;              // 每条线段 = START + LINE 两个落点
                CurveElement[] info = new CurveElement[nodeCount];
                int k = 0;
                for (int i = 0; i < cnt; i++) {
                    Seg sg = segs[off + i];
                    info[k]     = El(sg.X1, sg.Y1, cdrCurveElementType.cdrElementStart);
                    info[k + 1] = El(sg.X2, sg.Y2, cdrCurveElementType.cdrElementLine);
                    k += 2;
                }
                Curve curve = doc.CreateCurve();
                if (curve == null) return null;
                // The element array is passed by reference with its count; a non-positive return
                // counts as failure and no shape is made.
                int n = curve.PutCurveInfo(ref info, nodeCount);
                if (n <= 0) return null;
                // A shape reaches the layer only at this step, so earlier failures leave the
                // document unchanged.
                return layer.CreateCurve(curve);
            }
            catch (Exception ex) {
                QuickFillService.Log("PutCurveInfo 失败：" + ex.Message);
                return null;
            }
        }

        private static CurveElement El(double px, double py,
                                       cdrCurveElementType t) {
            CurveElement e = new CurveElement();
            e.PositionX = px; e.PositionY = py;
            // Every node is a cusp with zero flags, whatever its element type.
            e.ElementType = t; e.NodeType = cdrNodeType.cdrCuspNode;
            e.Flags = 0;
            return e;
        }

        // ------------- 线族虚线 → CDR 单位 -------------
        private static double[] DashesScaled(HatchLineDef l, double s) {
            // Null for a missing or empty list tells callers to draw the family solid.
            if (l.Dashes == null || l.Dashes.Length == 0) return null;
            double[] d = new double[l.Dashes.Length];
            for (int k = 0; k < l.Dashes.Length; k++) {
                double v = l.Dashes[k];
                // Zero stays zero so AddDashed still places a dot; otherwise the sign (dash or
                // gap) is kept and the magnitude converted from mm with scale applied, so -2 mm at
                // scale 1 becomes about -0.0787.
                if (v == 0) d[k] = 0;
                else d[k] = (v > 0 ? 1 : -1) * Mm(Math.Abs(v) * s);
            }
            return d;
        }

        private static double DashPeriod(HatchLineDef l) {
            // This works in unscaled mm and feeds only the thinning estimate, where the caller
            // applies scale and conversion.
            if (l.Dashes == null) return 0;
            double p = 0;
            for (int i = 0; i < l.Dashes.Length; i++) p += Math.Abs(l.Dashes[i]);
            return p;
        }

        // 一条线段或一个点
        internal struct Seg { public double X1, Y1, X2, Y2; public bool IsDot; public double R; }

        private static void AddSeg(List<Seg> segs, double x1, double y1, double x2, double y2) {
            // Length is in inches, so anything under 1e-6 inch is dropped before it becomes a
            // degenerate shape.
            double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            if (len < 1e-6) return; // 太短的线段不要
            Seg x; x.X1 = x1; x.Y1 = y1; x.X2 = x2; x.Y2 = y2; x.IsDot = false; x.R = 0;
            segs.Add(x);
        }

        // 按虚线元素沿直线推进切段，返回本条切出的段数（含点）。
        private static int AddDashed(List<Seg> segs, double px, double py,
                                     double ux, double uy, double t0, double t1,
                                     double[] dashes, double period, double dotR) {
            int n = dashes.Length;
            int count = 0;
            // Starting at the last multiple of the period at or before t0 ties the dash phase to
            // the anchor, so clipping does not shift the pattern. Example: dashes 0.1 and -0.05
            // give period 0.15; with t0 0.32 and t1 0.6, the walk starts at 0.3, draws 0.32 to
            // 0.4, skips to 0.45, draws 0.45 to 0.55 and stops at 0.6.
            double t = period > 1e-09 ? Math.Floor(t0 / period) * period : t0;
            int di = 0;
            int guard = 0;
            // guard caps the walk at 60000 elements per line, which bounds the work when very
            // short dashes meet a long line.
            while (t < t1 && guard < 60000) {
                guard++;
                double d = dashes[di];
                // A zero element places a dot but does not advance t, so the next element starts
                // at the same spot.
                if (d == 0) {
                    if (t >= t0 && t <= t1) { AddDot(segs, px + ux * t, py + uy * t, dotR); count++; }
                    di = (di + 1) % n; continue;
                }
                double len = Math.Abs(d);
                if (len <= 0) { di = (di + 1) % n; continue; }
                double a = t, b = t + len;
                // Negative elements are gaps that only move t; positive ones are clipped to [t0,
                // t1] before being added.
                if (d > 0) {
                    double oa = a > t0 ? a : t0, ob = b < t1 ? b : t1;
                    if (ob > oa) {
                        AddSeg(segs, px + ux * oa, py + uy * oa, px + ux * ob, py + uy * ob);
                        count++;
                    }
                }
                t = b; di = (di + 1) % n;
            }
            return count;
        }

        private static void AddDot(List<Seg> segs, double cx, double cy, double r) {
            // A non-positive radius adds no dot.
            if (r <= 0) return;
            Seg s; s.X1 = cx; s.Y1 = cy; s.X2 = cx; s.Y2 = cy; s.IsDot = true; s.R = r;
            segs.Add(s);
        }

        private static double Rad(double deg) { return deg * Math.PI / 180.0; }
    }
}
