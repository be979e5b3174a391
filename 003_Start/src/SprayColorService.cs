/*
 * Draws a grid of CMYK swatches on a dedicated layer of the active CorelDRAW page, with the chosen
 * base color in the center cell and a varied value in every other cell. Generate reads the page
 * bounds and clamps the options, writing the clamped Mode and Tone back into the options object.
 * It sizes cells in millimeters, converts them to document units, and places the grid near a
 * single selected shape or centers it on the page. It then creates rectangles, optional labels and
 * a timestamp line, and groups them. Each non-center value comes from BuildUniqueValue, which
 * shares one HashSet of color keys across the run so that repeats are avoided. Any exception while
 * drawing deletes the shapes created so far and rethrows, and the previously selected shape is
 * reselected in every case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Corel.Interop.VGCore;

namespace Start
{
    /// <summary>
    /// 喷印校色：生成 N×N 的 CMYK 校色矩阵色块，用于喷印机色彩管理/校准。
    /// 矩阵中心为当前所选 CMYK 基准色，邻近色块在该颜色基础上按差值梯度放大或缩小，
    /// 使喷印后可反推出每个色块对应的 CMYK 数值。
    /// </summary>
    public static class SprayColorService
    {
        /// <summary>
        /// EnsureLayer matches this name against the active page's layers ignoring case, and
        /// creates the layer when no match is found.
        /// </summary>
        private const string LayerName = "喷印校色";

        // 布局参数（毫米）
        private const double MaxCellMm = 60; // 单格最大边长
        /// <summary>
        /// This floor applies even when the page cannot hold cells this large; the placement clamps
        /// then pin the grid to the left and top margins and let it run past the other edges.
        /// </summary>
        private const double MinCellMm = 3;  // 单格最小边长
        private const double PageMarginMm = 8; // 矩阵与页面边缘的最小间距
        private const double GapMm = 2;        // 色块之间的间距
        /// <summary>
        /// Used only for automatic sizing on a dense grid, meaning 20 or more columns or rows, or
        /// 400 or more cells.
        /// </summary>
        private const double DenseGapMm = 1;   // 高密度时的间距

        /// <summary>
        /// Requires a connected application, an active document and an active page, and throws
        /// InvalidOperationException for each one that is missing. BuildValue and ApplyTone read
        /// Mode and Tone from o, which is why the clamped values are stored back into it.
        /// </summary>
        public static void Generate(Application app, SprayColorOptions o)
        {
            if (app == null) throw new InvalidOperationException("未连接到 CorelDRAW");
            Document doc = app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("请先打开文档");

            Page page = doc.ActivePage;
            if (page == null) throw new InvalidOperationException("当前文档没有页面");

            // 以页面边框作为可用范围
            double pageX = 0, pageY = 0, pageW = 0, pageH = 0;
            try
            {
                // Errors from GetBoundingBox are swallowed, and the zero width or height that
                // remains sends control to the page-property fallback below.
                page.GetBoundingBox(out pageX, out pageY, out pageW, out pageH);
            }
            catch
            {
            }
            if (pageW <= 0 || pageH <= 0)
            {
                pageX = page.LeftX;
                pageY = page.BottomY;
                pageW = page.SizeWidth;
                pageH = page.SizeHeight;
            }
            // Reached only when both the bounding box and the page size properties gave an empty
            // area.
            if (pageW <= 0 || pageH <= 0) throw new InvalidOperationException("页面尺寸无效");

            // 如有单个被选中的图形，记录为参照对象（结束后恢复选中）
            Shape originalSelection = null;
            try
            {
                // Only a selection of exactly one shape is remembered, and the finally block
                // reselects it.
                dynamic selRange = app.ActiveSelectionRange;
                if (selRange != null && (int)selRange.Count == 1)
                {
                    originalSelection = selRange[1];
                }
            }
            catch
            {
                originalSelection = null;
            }

            // Ranges: 2 to 30 columns and rows (at most 900 cells), strength 1 to 50, label mode 0
            // to 2, cell size 0 to 60 where 0 means automatic, and label size 0 to 24 where 0
            // means the default.
            int cols = ClampInt(o.Columns, 2, 30);
            int rows = ClampInt(o.Rows, 2, 30);
            int strength = ClampInt(o.Strength, 1, 50);
            int labelMode = ClampInt(o.LabelMode, 0, 2);
            int requestedCellMm = ClampInt(o.CellSizeMm, 0, 60);
            int labelSizePt = ClampInt(o.LabelSizePt, 0, 24);
            o.Mode = ClampInt(o.Mode, 0, 2);
            o.Tone = ClampInt(o.Tone, 0, 2);

            // The Cmyk constructor clamps each base channel into 0 to 100.
            var baseColor = new Cmyk(o.BaseC, o.BaseM, o.BaseY, o.BaseK);

            double matrixSideX = 0, matrixSideY = 0;
            double cellMm = 0;

            double margin = ToDoc(app, PageMarginMm);
            // For example, 19×21 is dense because one side reaches 20, while 19×19 (361 cells) is
            // not.
            bool dense = cols >= 20 || rows >= 20 || (cols * rows) >= 400; // 高密度：减小间距

            // 手动设置边长时按边长比例取间距，否则按密度取间距
            double gapMm = requestedCellMm > 0
                ? Math.Max(0.6, Math.Min(GapMm, requestedCellMm * 0.15))
                : (dense ? DenseGapMm : GapMm);
            // A manual size takes a gap of 15% of the cell, kept between 0.6 and 2 mm. For
            // example, a 10 mm cell gets 1.5 mm, a 3 mm cell gets 0.6 mm (0.45 raised), and a 20
            // mm cell gets 2 mm.
            double gap = ToDoc(app, gapMm);
            // Floored above zero because the available size is divided by it below to get back to
            // millimeters.
            double unitsPerMm = Math.Max(ToDoc(app, 1), 1e-6);
            // Vertical space between the bottom row of cells and the timestamp band. Both this gap
            // and the band height are subtracted from the height available for cells.
            double stampGap = ToDoc(app, 2.5);
            // 时间标记栏高度
            double labelRegionHeight = ToDoc(app, 3);

            // 先按页面最大可用范围求出最优单元格尺寸（毫米）
            double availW = (pageW - margin * 2 - gap * (cols - 1)) / cols;
            // Per-cell space on each axis is the page minus both margins and all inner gaps,
            // divided by the count. The height also gives up room for the timestamp gap and band.
            double availH = (pageH - margin * 2 - gap * (rows - 1) - stampGap - labelRegionHeight) / rows;
            // Example on a 210 mm wide page with 10 columns, 2 mm gaps and 8 mm margins: (210 − 16
            // − 18) / 10 = 17.6 mm, which is under the 60 mm cap, so the width allows 17.6 mm.
            double maxCell = Math.Min(MaxCellMm, Math.Min(availW, availH) / unitsPerMm);

            // 最小单格为 3mm
            if (maxCell < MinCellMm)
            {
                // Raising the size here is not checked against the page again; only the placement
                // clamps below react to an oversized grid.
                maxCell = MinCellMm;
            }

            // 若用户手动设置边长，以其为准
            cellMm = requestedCellMm > 0 ? requestedCellMm : maxCell;
            // A manually requested size is used as given and is not compared with the available
            // width or height.
            double cellDoc = ToDoc(app, cellMm);
            // The grid width is cols cells plus cols − 1 gaps; the height is built the same way
            // from rows.
            matrixSideX = cellDoc * cols + gap * (cols - 1);
            matrixSideY = cellDoc * rows + gap * (rows - 1);
            // placeY is treated as the top of this whole block, and rows and the stamp are placed
            // by subtracting from it.
            double totalH = matrixSideY + stampGap + labelRegionHeight;

            // 摆放：优先放在被选参照对象附近，否则居中
            double placeX, placeY;
            // Centered fallback example: with pageH 297 and totalH 100, the top is pageY + 198.5
            // and the bottom is 98.5, leaving 98.5 above and below.
            if (!TryPlaceNearSelection(app, pageY, matrixSideX, totalH, gap, margin, out placeX, out placeY))
            {
                placeX = pageX + (pageW - matrixSideX) / 2.0;
                placeY = pageY + (pageH + totalH) / 2.0;
            }
            // 保证不压出页面
            placeX = ClampDouble(placeX, pageX + margin, Math.Max(pageX + margin, pageX + pageW - matrixSideX - margin));
            // The lower bound keeps the stamp band above the bottom margin and the upper bound
            // keeps the top below the top margin. Min and Max order the two bounds so the range
            // stays valid when the block is taller than the page.
            placeY = ClampDouble(placeY,
                Math.Min(pageY + pageH - margin, pageY + totalH + margin),
                Math.Max(pageY + totalH + margin, pageY + pageH - margin));

            // EnsureLayer also makes the layer visible, editable and printable, and activates it
            // before any shape is created.
            Layer layer = EnsureLayer(doc, LayerName);

            // Seeded from the clock, so repeated runs with the same options give different
            // variations.
            var random = new Random((int)DateTime.Now.Ticks);
            // Every created shape goes in this list, which is used both for grouping and for
            // rollback.
            List<Shape> created = new List<Shape>();
            try
            {
                // 基准色在矩阵中央
                int centerCol = cols / 2;
                // With an even count the center is the later of the two middle indices. For
                // example, 4 columns give column 2 (the third), and row 0 is the top row.
                int centerRow = rows / 2;

                int totalCells = cols * rows;
                // Width used to zero-pad index labels. For example, 100 cells give 3 digits, so
                // the first label is "001".
                int digits = totalCells.ToString(CultureInfo.InvariantCulture).Length;

                var usedColors = new HashSet<string>(StringComparer.Ordinal);
                // The base color is reserved up front so that no generated cell can reproduce the
                // center swatch.
                usedColors.Add(ColorKey(baseColor));

                for (int row = 0; row < rows; row++)
                {
                    // Each row moves down by one cell plus one gap from placeY. refSide is the
                    // bottom edge of the cell.
                    double refTop = placeY - row * (cellDoc + gap);
                    double refSide = refTop - cellDoc;

                    for (int col = 0; col < cols; col++)
                    {
                        double refLeft = placeX + col * (cellDoc + gap);
                        double refRight = refLeft + cellDoc;

                        // One-based index in row-major order: left to right, then top to bottom.
                        int index = row * cols + col + 1;
                        Cmyk value = (col == centerCol && row == centerRow)
                            ? baseColor
                            : BuildUniqueValue(baseColor, col, row, cols, rows, centerCol, centerRow, strength, o, random, usedColors);

                        Color fillColor = app.CreateCMYKColor(value.C, value.M, value.Y, value.K);

                        // The rectangle is added to the list before it is filled, so a fill
                        // failure still lets rollback delete it.
                        Shape rect = layer.CreateRectangle(refLeft, refTop, refRight, refSide, 0, 0, 0, 0);
                        created.Add(rect);
                        try { rect.Name = "喷印色块"; } catch { }
                        // ApplyFill throws when neither fill method works, which aborts the run
                        // and triggers rollback.
                        ApplyFill(rect, fillColor);
                        try { rect.Outline.SetNoOutline(); } catch { }

                        // CMYK labels switch to the two-line "C…/M…" and "Y…/K…" form when cells
                        // are under 12 mm, for example an automatic 9 mm cell.
                        bool wrapBwLabel = (labelMode == 1) && cellMm < 12;
                        string label = BuildLabel(labelMode, index, digits, value, wrapBwLabel);
                        // Label mode 2 returns null, so no text is created.
                        if (!string.IsNullOrEmpty(label))
                        {
                            Shape text = CreateCenteredText(app, layer, refLeft, refTop, cellDoc, label, value, labelSizePt);
                            // CreateCenteredText returns null on any failure, and a missing label
                            // does not stop generation.
                            if (text != null)
                            {
                                try { text.Name = "喷印色块标签"; } catch { }
                                created.Add(text);
                            }
                        }

                    }
                }

                // 矩阵下方：生成时间（年-月-日 时:分:秒）
                {
                    // The same stamp string also names the group, so grids from different runs can
                    // be told apart down to the second.
                    DateTime now = DateTime.Now;
                    string stamp = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    // In CMYK label mode the line is prefixed with "C/M/Y/K", matching the channel
                    // order of the cell labels.
                    string stampLine = (labelMode == 1)
                        ? "C/M/Y/K   " + stamp
                        : stamp;
                    // 时间标签：与矩阵左侧对齐
                    Shape timeLabel = layer.CreateArtisticText(
                        placeX,
                        placeY - matrixSideY - stampGap - labelRegionHeight,
                        stampLine,
                        cdrTextLanguage.cdrLanguageNone,
                        cdrTextCharSet.cdrCharSetMixed,
                        null,
                        0f,
                        cdrTriState.cdrUndefined,
                        cdrTriState.cdrUndefined,
                        cdrFontLine.cdrMixedFontLine,
                        cdrAlignment.cdrMixedAlignment);
                    try { timeLabel.Name = "喷印时间标记"; } catch { }
                    // The text is anchored at the grid's left edge and at the bottom of the
                    // reserved band. Its size is 72% of the label size, clamped to 6.5–12 pt: 10
                    // pt gives 7.2, 0 gives 6.5, and 24 gives 17.28, which is cut to 12.
                    double timeSize = labelSizePt > 0 ? labelSizePt * 0.72 : 6.5;
                    timeSize = Math.Max(6.5, Math.Min(12, timeSize)); // 时间行略小于主色块标签
                    try { timeLabel.Text.Story.Size = (float)timeSize; } catch { }
                    try { timeLabel.Fill.ApplyUniformFill(app.CreateCMYKColor(0, 0, 0, 70)); } catch { }
                    try { timeLabel.Outline.SetNoOutline(); } catch { }
                    created.Add(timeLabel);

                    // 将本次生成的所有对象组合为一个组，便于整体移动与管理
                    try
                    {
                        // Grouping comes last and its own errors are caught here, so a grouping
                        // failure leaves loose shapes without triggering rollback.
                        ShapeRange createdRange = app.CreateShapeRange();
                        foreach (var p in created)
                        {
                            createdRange.Add(p);
                        }
                        if (createdRange.Count > 0)
                        {
                            Shape grouped = createdRange.Group();
                            if (grouped != null)
                            {
                                try { grouped.Name = "喷印校色 " + stamp; } catch { }
                            }
                        }
                    }
                    catch { /* 组合失败不影响生成结果 */ }
                }
            }
            catch
            {
                // 回滚：删除已创建的对象
                foreach (var shape in created)
                {
                    // Each delete is guarded separately so that one failing delete does not stop
                    // the rest. The original exception is then rethrown.
                    try { shape.Delete(); } catch { }
                }
                throw;
            }
            finally
            {
                // 恢复原始选区
                try { if (originalSelection != null) originalSelection.Selected = true; } catch { }
            }
        }



        /// <summary>生成不与已用值冲突的 CMYK 值（同一次生成内唯一）。</summary>
        private static Cmyk BuildUniqueValue(Cmyk baseColor, int col, int row, int cols, int rows, int baseCol, int baseRow, int strength, SprayColorOptions o, Random random, HashSet<string> usedColors)
        {
            // Up to 2000 fresh random candidates are tried. HashSet.Add both tests whether a key
            // is free and reserves it in one step.
            for (int i = 0; i < 2000; i++)
            {
                Cmyk value = BuildValue(baseColor, col, row, cols, rows, baseCol, baseRow, strength, o, random);
                if (usedColors.Add(ColorKey(value)))
                {
                    return value;
                }
            }

            // Reached only after 2000 collisions, which becomes likely when strength is low and
            // the grid is large.
            return BuildNearestUnique(baseColor, col, row, cols, rows, baseCol, baseRow, strength, o, random, usedColors);
        }

        /// <summary>从原始设定值附近寻找最近且未使用的 CMYK 值，避免生成重复色块。</summary>
        private static Cmyk BuildNearestUnique(Cmyk baseColor, int col, int row, int cols, int rows, int baseCol, int baseRow, int strength, SprayColorOptions o, Random random, HashSet<string> usedColors)
        {
            // First, a breadth-first search runs from one more candidate, moving only along
            // enabled channels. If no channel is enabled, only that candidate itself is tested.
            if (SearchNearest(BuildValue(baseColor, col, row, cols, rows, baseCol, baseRow, strength, o, random), o, usedColors, includeAllChannels: false, found: out Cmyk nearest))
            {
                return nearest;
            }

            // Second, a search runs from the base color across all four channels, so the whole
            // 0–100 space can be reached.
            if (SearchNearest(baseColor, o, usedColors, includeAllChannels: true, found: out nearest))
            {
                return nearest;
            }

            // 最后兜底：从 0 开始逐个枚举，寻找一个未使用的值
            return FindAnyUnique(usedColors);
        }

       
        /// <summary>
        /// Scans values in C, M, Y, K order starting from 0/0/0/0 and reserves the first free one.
        /// </summary>
        private static Cmyk FindAnyUnique(HashSet<string> usedColors)
        {
            for (int c = 0; c <= 100; c++)
            {
                for (int m = 0; m <= 100; m++)
                {
                    for (int y = 0; y <= 100; y++)
                    {
                        for (int k = 0; k <= 100; k++)
                        {
                            Cmyk v = new Cmyk(c, m, y, k);
                            if (usedColors.Add(ColorKey(v)))
                            {
                                return v;
                            }
                        }
                    }
                }
            }

            // 理论上几乎不会触发：真实页面不可能同时存在 101^4 个唯一色块。
            // 允许返回重复值而不是中断生成。
            return new Cmyk(0, 0, 0, 0);
        }

        /// <summary>
        /// Breadth-first search in steps of ±1 on a single channel, so the first free value found
        /// is the fewest steps from start. That value is reserved in usedColors. Returns false,
        /// with found set to start, once every reachable value has been seen.
        /// </summary>
        private static bool SearchNearest(Cmyk start, SprayColorOptions o, HashSet<string> usedColors, bool includeAllChannels, out Cmyk found)
        {
            var queue = new Queue<Cmyk>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            queue.Enqueue(start);
            seen.Add(ColorKey(start));

            while (queue.Count > 0)
            {
                Cmyk v = queue.Dequeue();
                if (usedColors.Add(ColorKey(v)))
                {
                    found = v;
                    return true;
                }

                // This neighbor order (C up, C down, M, Y, K) decides ties between values at equal
                // distance.
                EnqueueNeighbor(queue, seen, v.C + 1, v.M, v.Y, v.K, o, includeAllChannels, 0);
                EnqueueNeighbor(queue, seen, v.C - 1, v.M, v.Y, v.K, o, includeAllChannels, 0);
                EnqueueNeighbor(queue, seen, v.C, v.M + 1, v.Y, v.K, o, includeAllChannels, 1);
                EnqueueNeighbor(queue, seen, v.C, v.M - 1, v.Y, v.K, o, includeAllChannels, 1);
                EnqueueNeighbor(queue, seen, v.C, v.M, v.Y + 1, v.K, o, includeAllChannels, 2);
                EnqueueNeighbor(queue, seen, v.C, v.M, v.Y - 1, v.K, o, includeAllChannels, 2);
                EnqueueNeighbor(queue, seen, v.C, v.M, v.Y, v.K + 1, o, includeAllChannels, 3);
                EnqueueNeighbor(queue, seen, v.C, v.M, v.Y, v.K - 1, o, includeAllChannels, 3);
            }

            found = start;
            return false;
        }

        private static void EnqueueNeighbor(Queue<Cmyk> queue, HashSet<string> seen, int c, int m, int y, int k, SprayColorOptions o, bool includeAllChannels, int channel)
        {
            if (!includeAllChannels)
            {
                // Channel indices 0 to 3 map to VaryC through VaryK, and steps on a disabled
                // channel are dropped.
                bool enabled = channel == 0 ? o.VaryC : channel == 1 ? o.VaryM : channel == 2 ? o.VaryY : o.VaryK;
                if (!enabled) return;
            }

            // The constructor clamps, so a step past 0 or 100 lands on an already seen value and
            // is skipped. This keeps the search inside 0–100.
            var next = new Cmyk(c, m, y, k);
            if (seen.Add(ColorKey(next)))
            {
                queue.Enqueue(next);
            }
        }

        private static string ColorKey(Cmyk value)
        {
            // Produces keys such as "12/0/100/5"; equal channel values always give equal keys.
            return value.C + "/" + value.M + "/" + value.Y + "/" + value.K;
        }

        /// <summary>按到中心色块的距离，构建四色通道梯度值。</summary>
        private static Cmyk BuildValue(Cmyk baseColor, int col, int row, int cols, int rows, int baseCol, int baseRow, int strength, SprayColorOptions o, Random random)
        {
            // Jitter amplitude is round(0.16 × strength), at least 1: strength 1 gives 1, 20 gives
            // 3, and 50 gives 8.
            int c = baseColor.C, m = baseColor.M, y = baseColor.Y, k = baseColor.K;
            int jitterAmp = Math.Max(1, (int)Math.Round(strength * 0.16));

            // Mode 0 ignores cell position: each enabled channel moves by a uniform random amount
            // in [−strength, strength].
            if (o.Mode == 0)
            {
                // 完全随机
                if (o.VaryC) c = c + random.Next(-strength, strength + 1);
                if (o.VaryM) m = m + random.Next(-strength, strength + 1);
                if (o.VaryY) y = y + random.Next(-strength, strength + 1);
                if (o.VaryK) k = k + random.Next(-strength, strength + 1);
            }
            else
            {
                // 基准线性梯度
                double dx = NormalizeAxis(col, cols, baseCol);
                // dx and dy fall in [−1, 1]. For example, 5 columns with center 2 map column 0 to
                // −1 and column 4 to 1.
                double dy = NormalizeAxis(row, rows, baseRow);

                // 按模式调整强度分布
                double rowStrength = 1.0;
                if (o.Mode == 2) // 模式 2：水平取绝对值，并按行微调强度
                {
                    // Mode 2 folds the left side onto the right at 94%, so columns at equal
                    // distance still differ. rowStrength ranges from 0.92 at the top to 1.08 at
                    // the bottom.
                    dx = Math.Abs(dx) * (dx < 0 ? 0.94 : 1.0);
                    rowStrength = 1.0 + dy * 0.08;
                }

                // 方向权重（C, M, Y；K 单独按行变化）
                double[] wDir = DirectionWeight(o.Direction);
                // 整体强度系数
                const double globalRange = 0.85;

                // 模式 2 反向偏移；离中心越近变化越弱
                double sign = o.Mode == 2 ? -1.0 : 1.0;
                // Example in mode 1 with the default direction (C weight −0.5), strength 20 and dx
                // 1: round(−8.5) is −8 under Math.Round's default to-even rule. Jitter of ±1–3 is
                // then added. Mode 2 flips the sign.
                if (o.VaryC)
                    c = ApplyDirectionalChannel(c, (int)Math.Round(sign * wDir[0] * strength * dx * rowStrength * globalRange), sign * wDir[0], strength, o.Mode == 2, random, jitterAmp);
                if (o.VaryM)
                    m = ApplyDirectionalChannel(m, (int)Math.Round(sign * wDir[1] * strength * dx * rowStrength * globalRange), sign * wDir[1], strength, o.Mode == 2, random, jitterAmp);
                if (o.VaryY)
                    y = ApplyDirectionalChannel(y, (int)Math.Round(sign * wDir[2] * strength * dx * rowStrength * globalRange), sign * wDir[2], strength, o.Mode == 2, random, jitterAmp);
                // K follows rows instead of direction weights. For example, the top row (dy −1) at
                // strength 20 gets round(−7) = −7 less black, plus nonzero jitter.
                if (o.VaryK)
                {
                    // K 通道缩小偏移量（0.35x）
                    k += (int)Math.Round(dy * strength * 0.35);
                    k += NonZeroJitter(random, jitterAmp);
                }
            }

            // Tone is applied in every mode after the position-based change. The final Cmyk
            // constructor clamps all channels to 0–100.
            ApplyTone(baseColor, o.Tone, strength, o, random,
                      ref c, ref m, ref y, ref k);

            return new Cmyk(c, m, y, k);
        }

        /// <summary>
        /// Without spread, delta plus a nonzero jitter is added, so cells with zero delta, such as
        /// the center column, still vary.
        /// </summary>
        private static int ApplyDirectionalChannel(int value, int delta, double awayDirection, int strength, bool allowSpread, Random random, int jitter)
        {
            value += delta;

            // 允许漫射时：沿偏移方向追加随机漫射与微抖动
            if (allowSpread && Math.Abs(awayDirection) > 0.0001)
            {
                // With spread (mode 2 and a nonzero weight), a random 0 to strength − |delta| plus
                // 0 to jitter is added in the weight's direction, so the value only moves further
                // away. For example, delta −8 at strength 20 gives a total of −8 to −23.
                int remain = Math.Max(0, strength - Math.Abs(delta));
                if (remain > 0)
                {
                    int spread = random.Next(0, remain + 1);
                    value += awayDirection > 0 ? spread : -spread;
                }

                int extraJitter = random.Next(0, jitter + 1);
                value += awayDirection > 0 ? extraJitter : -extraJitter;
                return value;
            }

            // 非零抖动，避免相邻色块重复
            value += NonZeroJitter(random, jitter);
            return value;
        }

        /// <summary>
        /// Returns a magnitude of 1 to amplitude with a random sign; the result is never zero when
        /// amplitude is at least 1.
        /// </summary>
        private static int NonZeroJitter(Random random, int amplitude)
        {
            if (amplitude <= 0) return 0;
            int magnitude = random.Next(1, amplitude + 1);
            return random.Next(0, 2) != 0 ? magnitude : -magnitude;
        }

        /// <summary>
        /// Tone 1 lowers channels and tone 2 raises them. The room comes from the base color, not
        /// from the current value. For example, base C 10 at strength 20 with tone 1 gives a wobble
        /// of 7 and a span of min(7, 10), so 0–7 is subtracted.
        /// </summary>
        private static void ApplyTone(Cmyk baseColor, int tone, int strength, SprayColorOptions o, Random random,
                                      ref int c, ref int m, ref int y, ref int k)
        {
            if (tone == 0) return;

            int direction = tone == 1 ? -1 : 1;
            int wobble = Math.Max(1, (int)Math.Round(strength * 0.35));
            int blackSpread = Math.Max(1, (int)Math.Round(strength * 0.8));

            if (o.VaryC)
                c += direction * random.Next(0, ToneSpan(baseColor.C, tone, wobble) + 1);
            if (o.VaryM)
                m += direction * random.Next(0, ToneSpan(baseColor.M, tone, wobble) + 1);
            if (o.VaryY)
                y += direction * random.Next(0, ToneSpan(baseColor.Y, tone, wobble) + 1);
            if (o.VaryK)
            {
                k += direction * random.Next(0, ToneSpan(baseColor.K, tone, blackSpread) + 1);
                // K can spread further (80% of strength) but is then kept on the tone's side of
                // the base K: no higher for tone 1 and no lower for tone 2.
                k = tone == 1 ? Math.Min(k, baseColor.K) : Math.Max(k, baseColor.K);
            }
        }

        private static int ToneSpan(int source, int tone, int max)
        {
            // Room is the distance to 0 when lowering and the distance to 100 when raising.
            int room = tone == 1 ? source : (100 - source);
            if (room < 0) room = 0;
            return Math.Min(max, room);
        }

        // 方向权重（C, M, Y, K）
        private static double[] DirectionWeight(int direction)
        {
            // Signed weights for C, M and Y set how far and in which direction each channel moves
            // as dx grows. The default case covers 0 and any unlisted value.
            switch (direction)
            {
                case 1: return new[] { -0.30, +0.45, +0.65, 0 };
                case 2: return new[] { -0.20, -0.15, +0.85, 0 };
                case 3: return new[] { +0.60, -0.40, +0.55, 0 };
                case 4: return new[] { +0.85, -0.35, -0.25, 0 };
                case 5: return new[] { +0.75, +0.40, -0.45, 0 };
                case 6: return new[] { +0.45, +0.75, -0.20, 0 };
                case 7: return new[] { -0.15, +0.90, -0.10, 0 };
                default: return new[] { -0.50, +0.70, +0.20, 0 };
            }
        }

        private static string BuildLabel(int labelMode, int index, int digits, Cmyk value, bool wrapValue)
        {
            // Mode 0 gives the zero-padded index (index 7 with 2 digits gives "07"), mode 1 gives
            // the CMYK values, and any other mode gives null. On Windows, Environment.NewLine
            // contains '\n', which CreateCenteredText checks to detect two-line labels.
            switch (labelMode)
            {
                case 1:
                    {
                        if (wrapValue)
                        {
                            return string.Format(CultureInfo.InvariantCulture, "C{0}/M{1}" + Environment.NewLine + "Y{2}/K{3}", value.C, value.M, value.Y, value.K);
                        }
                        return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/{3}", value.C, value.M, value.Y, value.K);
                    }
                case 0:
                    return index.ToString("D" + digits.ToString(), CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        /// <summary>在色块中心生成该单元格的文字（CMYK 数值或序号）。</summary>
        private static Shape CreateCenteredText(Application app, Layer layer, double cellLeft, double cellTop, double cell, string text, Cmyk swatch, int labelSizePt)
        {
            // Any failure in this method returns null instead of throwing.
            try
            {
                // 固定基础字号（CorelDRAW 字号单位为磅）；色块较小时后续按格子缩放
                double fontPt = labelSizePt > 0 ? labelSizePt : 8;

                // 色块中心点
                double left = cellLeft + cell / 2.0;
                // The text is first created at the cell center and then moved so that its measured
                // bounding box is centered.
                double top = cellTop - cell / 2.0;

                Shape label = layer.CreateArtisticText(left, top, text,
                    cdrTextLanguage.cdrLanguageNone,
                    cdrTextCharSet.cdrCharSetMixed,
                    null, 0f,
                    cdrTriState.cdrUndefined,
                    cdrTriState.cdrUndefined,
                    cdrFontLine.cdrMixedFontLine,
                    cdrAlignment.cdrMixedAlignment);

                // The base size is set before FitTextToCell runs, so fitting starts from the size
                // the text will actually have.
                try { label.Text.Story.Size = (float)fontPt; }
                catch { }

                // 水平居中（多行文本同样按整体居中对齐）
                try { label.Text.Story.Alignment = cdrAlignment.cdrCenterAlignment; }
                catch { }

                // 文字需完整留在色块内部：按格子里的可用空间做缩放校验
                FitTextToCell(label, cell, text.IndexOf('\n') >= 0);

                // Dark swatches get white text (all channels 0) and light swatches get 100% black.
                try
                {
                    Color textColor;
                    // 按色块亮度自适应：浅色块用黑字，深色块用白字
                    textColor = IsDark(swatch) ? app.CreateCMYKColor(0, 0, 0, 0) : app.CreateCMYKColor(0, 0, 0, 100);
                    try { label.Fill.ApplyUniformFill(textColor); }
                    catch { try { label.Fill.UniformColor.CopyAssign(textColor); } catch { } }
                }
                catch { }

                try { label.Outline.SetNoOutline(); }
                catch { }

                // 精确居中到该色块（按实际包络盒中心定位）
                for (int pass = 0; pass < 2; pass++)
                {
                    // Each pass shifts the label by the distance between its bounding-box center
                    // and the cell center, treating ox and oy as the lower-left corner. The second
                    // pass corrects any remaining offset.
                    double ox, oy, w, h;
                    ((IVGShape)label).GetBoundingBox(out ox, out oy, out w, out h, false);

                    label.PositionX += (left - (ox + w / 2.0));
                    label.PositionY += (top - (oy + h / 2.0));
                }

                return label;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>将已创建的文字缩放到色块的可用区内（完整留在色块内而不是溢出相邻色块）。</summary>
        private static void FitTextToCell(Shape label, double cell, bool multiline)
        {
            // Text may take 90% of the cell width and 62% of its height, or 78% of the height for
            // two lines.
            double fitWidth = cell * 0.9;
            double fitChord = cell * (multiline ? 0.78 : 0.62);

            // Up to four passes each scale the font by the tighter ratio, never below 3 pt, and
            // re-measure. Fitting stops once the text fits or the change is under 0.1 pt. For
            // example, a 12-unit-wide label in a 10-unit cell gives a factor of 0.75, so 8 pt
            // becomes 6 pt.
            for (int pass = 0; pass < 4; pass++)
            {
                double w, h, story;
                try
                {
                    w = label.SizeWidth;
                    h = label.SizeHeight;
                    story = label.Text.Story.Size;
                }
                catch { break; }

                if (w <= fitWidth && h <= fitChord) return;

                double factor = Math.Min(fitWidth / Math.Max(w, 1e-6), fitChord / Math.Max(h, 1e-6));
                if (factor >= 1) return;

                double target = Math.Max(3.0, story * factor);
                if (Math.Abs(target - story) < 0.1) return;

                try { label.Text.Story.Size = (float)target; }
                catch { break; }
            }
        }

        /// <summary>按 CMYK 值估算视觉亮度：亮度低于阈值视为深色（用于自动选择文字色）。</summary>
        private static bool IsDark(Cmyk c)
        {
            // 近似 CMYK→RGB（常见 CMYK 转换公式简化版）
            // R = 255 * (1 - C) * (1 - K)，G = 255 * (1 - M) * (1 - K)，B = 255 * (1 - Y) * (1 - K)
            double r = 255 * (1 - c.C / 100.0) * (1 - c.K / 100.0);
            double g = 255 * (1 - c.M / 100.0) * (1 - c.K / 100.0);
            double b = 255 * (1 - c.Y / 100.0) * (1 - c.K / 100.0);

            // 标准亮度公式
            double luminance = 0.299 * r + 0.587 * g + 0.114 * b;
            return luminance < 145;
        }

        // ========================================================================
        // 低层辅助：填充/图层定位/坐标转换/色块定位
        // ========================================================================

        private static void ApplyFill(Shape shape, Color color)
        {
            // The fill is first applied with ApplyUniformFill, then tried with a copy into
            // UniformColor. If both fail it throws, which makes Generate roll back.
            bool applied = false;
            try
            {
                shape.Fill.ApplyUniformFill(color);
                applied = true;
            }
            catch { }
            if (!applied)
            {
                try
                {
                    shape.Fill.UniformColor.CopyAssign(color);
                    applied = true;
                }
                catch { }
            }
            if (!applied) throw new InvalidOperationException("色块填充失败");
        }

        private static Layer EnsureLayer(Document doc, string name)
        {
            Page page = doc.ActivePage;
            Layers layers = page.Layers;
            Layer target = null;

            // The Layers collection is indexed from 1. A layer whose name cannot be read is
            // skipped.
            for (int i = 1; i <= layers.Count; i++)
            {
                try
                {
                    if (string.Equals(layers[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        target = layers[i];
                        break;
                    }
                }
                catch { }
            }

            if (target == null)
            {
                target = page.CreateLayer(name);
            }

            // Each property is set on its own so that one failing setter does not stop the rest.
            try { target.Visible = true; } catch { }
            try { target.Editable = true; } catch { }
            try { target.Printable = true; } catch { }
            try { target.Activate(); } catch { }

            return target;
        }

        /// <summary>将矩阵放在被选对象附近（上/下避让），被选对象不存在时返回 false 由上层居中放置。</summary>
        private static bool TryPlaceNearSelection(Application app, double pageY, double matrixW, double totalH,
                                                  double gap, double margin, out double left, out double top)
        {
            // The grid is centered horizontally on the selected shape, with its top one gap below
            // the shape's bottom edge y. If the block would fall below the bottom margin, its
            // bottom goes one gap above the shape instead. For example, with y 20, h 30, totalH
            // 100 and margin 8, the top becomes 152. Generate still clamps the result.
            left = 0; top = 0;
            try
            {
                dynamic selRange = app.ActiveSelectionRange;
                if (selRange == null || (int)selRange.Count != 1) return false;

                double x = 0, y = 0, w = 0, h = 0;
                selRange[1].GetBoundingBox(out x, out y, out w, out h);
                left = x + (w - matrixW) / 2.0;
                top = y - gap;
                if (top - totalH < pageY + margin)
                {
                    top = (y + h) + gap + totalH;
                }
                return true;
            }
            catch { return false; }
        }

        private static double NormalizeAxis(int index, int count, int baseIndex)
        {
            // Divides by the larger distance from the center, so the farther side reaches ±1 and
            // the nearer side stays smaller. For example, 4 columns with center 2 map column 0 to
            // −1 and column 3 to 0.5.
            if (count <= 1) return 0;
            int denominator = Math.Max(baseIndex, (count - 1) - baseIndex);
            if (denominator <= 0) return 0;
            return (double)(index - baseIndex) / denominator;
        }

        private static double ToDoc(Application app, double mm)
        {
            // Converts millimeters into the active document's current units on every call.
            return app.ActiveDocument.ToUnits(mm, cdrUnit.cdrMillimeter);
        }

        private static int ClampInt(int value, int min, int max)
        {
            // Both bounds are inclusive.
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private static double ClampDouble(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Channels are clamped to 0–100 in the constructor, so overshooting arithmetic in
        /// BuildValue settles at the edge values.
        /// </summary>
        private struct Cmyk
        {
            public int C;
            public int M;
            public int Y;
            public int K;

            public Cmyk(int c, int m, int y, int k)
            {
                C = Clamp(c);
                M = Clamp(m);
                Y = Clamp(y);
                K = Clamp(k);
            }

            private static int Clamp(int v)
            {
                if (v < 0) return 0;
                if (v > 100) return 100;
                return v;
            }
        }
    }
}
