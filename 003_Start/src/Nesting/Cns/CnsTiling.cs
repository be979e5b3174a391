/*
 * Packs the listed part instances onto successive sheets by greedy block tiling. PackTiling opens
 * one sheet per round. For every free rectangle, part and variant, MakeChoice scores a flat strip,
 * a grid or a four-rotation windmill block. BuildRecord and CnsTilingRecord supply the grid
 * block's extent and piece origins. PlaceChoice places the highest-scoring block, and the leftover
 * space is split into a right strip and a top strip. Whatever stays free is then filled piece by
 * piece with FillShelf and up to two CnsPlacement.TryPlace passes, all decrementing one shared
 * array of remaining counts.
 */
using System;
using System.Collections.Generic;

namespace Start.Nesting.Cns
{
    internal static class CnsTiling
    {
        /// <summary>
        /// Affine description of a block: each piece origin combines Cell with the column-step term
        /// for its y index, the row-step term for its x index and a final (OffsetX, OffsetY)
        /// translation. Rows and Cols are the counts along the two steps.
        /// </summary>
        internal sealed class CnsTile
        {
            public CnsAffine Cell;      // tile tabanı
            public CnsAffine RowStep;
            public CnsAffine ColStep;
            public long OffsetX, OffsetY;
            public int Cols, Rows;
        }

        /// <summary>
        /// Output of BuildRecord for one variant: pitches that include the gap, the size of the
        /// rotated bounding block, a text key and the tile used to enumerate piece origins.
        /// </summary>
        internal sealed class CnsTilingRecord
        {
            public long StepX;
            public long StepY;
            public long StepXOnly;
            public double StepYCos;
            public double StepYSin;
            /// <summary>
            /// Ticks are 1e-10 degree, as in BuildRecord, so this default reads as 90 degrees.
            /// </summary>
            public double AngleTicks = 0.9e12;
            public long BlockW, BlockH;
            public string Key;
            public CnsTile Tile;
            /// <summary>
            /// Counts whole pitches in a span with a 10-unit tolerance. Example: StepX 100 and span
            /// 295 give floor(305 / 100) = 3. A non-positive pitch gives 0 instead of dividing.
            /// </summary>
            public int RowsFor(long spanU) { return StepX <= 0 ? 0 : (int)Math.Floor((spanU + 10) / (double)StepX); }

            /// <summary>
            /// Yields at most limit origins relative to the block. Within each column index it
            /// yields all row indices before moving on. A null tile, or a limit of zero or below,
            /// yields nothing.
            /// </summary>
            public IEnumerable<(long x, long y)> Placements(int limit)
            {
                if (Tile == null) yield break;
                int n = 0;
                for (int j = 0; j < Tile.Cols; j++)
                {
                    for (int i = 0; i < Tile.Rows; i++)
                    {
                        // n counts origins already handed out, so iteration ends right after the
                        // limit-th yield.
                        if (n++ >= limit) yield break;
                        CnsAffine m = CnsAffine.Translate(Tile.OffsetX, Tile.OffsetY);
                        // Cell is innermost and the tile offset outermost. The origin of the
                        // combined transform is the piece position for indices (i, j).
                        CnsAffine t = CnsAffine.Compose(m,
                                       CnsAffine.Compose(CnsAffine.Step(Tile.RowStep, i),
                                       CnsAffine.Compose(CnsAffine.Step(Tile.ColStep, j), Tile.Cell)));
                        double ox, oy;
                        t.Origin(out ox, out oy);
                        // Origins are rounded half away from zero to whole units before the caller
                        // checks them with FitsExact.
                        yield return ((long)Math.Round(ox, MidpointRounding.AwayFromZero),
                                      (long)Math.Round(oy, MidpointRounding.AwayFromZero));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a rows × cols record whose pitch is the variant's bounds plus the gap; rows run
        /// along x and cols along y. Returns null when either pitch is not positive. Example:
        /// bounds 100×50, gap 10, rows 3, cols 2 give pitches 110 and 60 and, unrotated, a 320×110
        /// block.
        /// </summary>
        private static CnsTilingRecord BuildRecord(CnsVariant v, int rows, int cols, long gapU,
                                                   long angleTicks = 0, bool mirror = false)
        {
            long a = v.BoundsW + gapU;
            long b = v.BoundsH + gapU;
            if (a <= 0 || b <= 0) return null;
            // A zero angle without mirroring skips the rotation and uses the identity directly.
            CnsAffine rot = angleTicks == 0 && !mirror ? CnsAffine.Identity : CnsAffine.RotateTicks(angleTicks, mirror);
            CnsAffine rowStep = CnsAffine.Compose(rot, CnsAffine.Translate(a, 0));
            CnsAffine colStep = CnsAffine.Compose(rot, CnsAffine.Translate(0, b));
            // The last piece in each direction needs no trailing gap, so one gap is removed from
            // each span.
            double spanX = rows * a - gapU;
            double spanY = cols * b - gapU;
            // The box starts at zero so it always contains the origin; the four rotated corners of
            // the span rectangle then widen it.
            double minX = 0, maxX = 0, minY = 0, maxY = 0;
            double[] corners = { 0, spanX, 0, spanX };
            double[] corners2 = { 0, 0, spanY, spanY };
            for (int i = 0; i < 4; i++)
            {
                rot.Apply(corners[i], corners2[i], out double px, out double py);
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;
            }
            long bw = (long)Math.Round(maxX - minX, MidpointRounding.AwayFromZero);
            long bh = (long)Math.Round(maxY - minY, MidpointRounding.AwayFromZero);
            double angleDeg = angleTicks / 1e10;
            double ca, sa;
            // Reduces ticks into [0, 3.6e12), one full turn; the second modulo brings negative
            // angles into range, e.g. -9e11 becomes 2.7e12. Quarter turns take exact cosine and
            // sine, since Math.Cos of a right angle is a tiny nonzero value rather than 0.
            switch (((angleTicks % 3600000000000L) + 3600000000000L) % 3600000000000L)
            {
                case 0L: ca = 1; sa = 0; break;
                case 900000000000L: ca = 0; sa = 1; break;
                case 1800000000000L: ca = -1; sa = 0; break;
                case 2700000000000L: ca = 0; sa = -1; break;
                default: ca = Math.Cos(angleDeg * Math.PI / 180.0); sa = Math.Sin(angleDeg * Math.PI / 180.0); break;
            }
            return new CnsTilingRecord
            {
                StepX = a,
                StepY = b,
                StepXOnly = a,
                StepYCos = b * ca,
                StepYSin = b * sa,
                AngleTicks = angleTicks == 0 ? 0.9e12 : angleTicks,
                BlockW = Math.Max(0, bw),
                BlockH = Math.Max(0, bh),
                Key = "T" + rows + "x" + cols + (angleTicks == 0 ? "" : "@" + angleTicks),
                Tile = new CnsTile { Cell = CnsAffine.Identity, RowStep = rowStep, ColStep = colStep, Rows = rows, Cols = cols },
            };
        }

        /// <summary>
        /// Returns a solution that holds the pieces of every sheet that received any. instances
        /// holds one part index per copy to place. angleOffset rotates which variant is tried
        /// first, anyAngle adds a random start in the fill passes, and windmill enables the
        /// four-rotation block.
        /// </summary>
        public static CnsSolution PackTiling(CnsContext ctx, List<int> instances, int angleOffset,
                                             bool anyAngle, bool windmill)
        {
            CnsSolution best = new CnsSolution { Problem = ctx.Problem, Strategy = "Tiling" };
            // With no sheets in the problem, a fixed 1200×2400 template without margin is used.
            CnsSheet tmpl = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0]
                : new CnsSheet { WidthMm = 1200, HeightMm = 2400, MarginMm = 0, Quantity = 1 };
            int[] remaining = new int[ctx.Problem.Parts.Count];
            for (int i = 0; i < instances.Count; i++) remaining[instances[i]]++;
            long gapU = CnsGeom.U(ctx.GapMm);
            // Hard cap on rounds, i.e. on sheets opened by one call.
            const int maxSheetsPerPattern = 256;
            int sheet = 0;
            int round = 0;
            for (; round < maxSheetsPerPattern && !ctx.StopRequested() && ctx.ElapsedSeconds < ctx.BudgetSeconds;
                 round++)
            {
                int left = 0;
                for (int i = 0; i < remaining.Length; i++) left += remaining[i];
                if (left == 0) break;
                // Sheets are taken in list order, and the last one is reused once the list runs
                // out.
                CnsSheet sh = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[Math.Min(sheet, ctx.Problem.Sheets.Count - 1)] : tmpl;
                sheet++;
                CnsSheetState state = new CnsSheetState(
                    new CnsSheet { Id = round, WidthMm = sh.WidthMm, HeightMm = sh.HeightMm, MarginMm = sh.MarginMm },
                    round, ctx.GapMm);
                // Free space begins as the whole usable area, in usable-area coordinates.
                List<FreeRect> blocks = new List<FreeRect> { new FreeRect { X = 0, Y = 0, W = state.UsableW, H = state.UsableH } };
                while (!ctx.StopRequested() && ctx.ElapsedSeconds < ctx.BudgetSeconds)
                {
                    Choice bestChoice = null;
                    FreeRect chosenBlock = null;
                    for (int bi = 0; bi < blocks.Count; bi++)
                    {
                        FreeRect r = blocks[bi];
                        if (r.W <= 0 || r.H <= 0) continue;
                        for (int part = 0; part < remaining.Length; part++)
                        {
                            if (remaining[part] <= 0) continue;
                            CnsVariant[] vars = ctx.Variants[part];
                            if (vars == null || vars.Length == 0) continue;
                            for (int k = 0; k < vars.Length; k++)
                            {
                                CnsVariant v = vars[(angleOffset + k) % vars.Length];
                                Choice c = MakeChoice(ctx, part, v, vars, r, remaining[part], gapU, windmill);
                                if (c == null) continue;
                                // Strict comparison keeps the first candidate on ties, so block,
                                // part and angleOffset variant order decide between equal scores.
                                if (bestChoice == null || c.Score > bestChoice.Score) { bestChoice = c; chosenBlock = r; }
                            }
                        }
                    }
                    if (bestChoice == null) break;
                    // The chosen block is consumed even if FitsExact rejects some of its pieces;
                    // remaining drops only by pieces actually placed.
                    PlaceChoice(state, bestChoice, chosenBlock, gapU, remaining);
                    blocks.Remove(chosenBlock);
                    // The right strip keeps the chosen block's full height and the top strip its
                    // full width. Example: a 1000×800 block holding a 320×110 tile with gap 10
                    // leaves 670×800 at x+330 and 1000×680 at y+120.
                    long right = chosenBlock.W - bestChoice.BW - gapU;
                    if (right > 0) blocks.Add(new FreeRect { X = chosenBlock.X + bestChoice.BW + gapU, Y = chosenBlock.Y, W = right, H = chosenBlock.H });
                    long top = chosenBlock.H - bestChoice.BH - gapU;
                    if (top > 0) blocks.Add(new FreeRect { X = chosenBlock.X, Y = chosenBlock.Y + bestChoice.BH + gapU, W = chosenBlock.W, H = top });
                }
                // Leftover rectangles are then packed one piece at a time in shelves.
                for (int bi = 0; bi < blocks.Count && !ctx.StopRequested(); bi++)
                    FillShelf(ctx, state, blocks[bi], remaining, angleOffset, anyAngle, gapU);
                // Final passes try every part anywhere on the sheet, placing at most one piece per
                // part per pass and stopping early when a pass places nothing.
                for (int attempt = 0; attempt < 2 && !ctx.StopRequested() && ctx.ElapsedSeconds < ctx.BudgetSeconds; attempt++)
                {
                    bool placedAny = false;
                    for (int part = 0; part < remaining.Length && !ctx.StopRequested(); part++)
                    {
                        if (remaining[part] <= 0) continue;
                        CnsVariant[] vars = ctx.Variants[part];
                        int n = vars.Length;
                        int start = (angleOffset + (anyAngle ? ctx.Rng.NextIndex(n) : 0)) % n;
                        for (int k = 0; k < n; k++)
                        {
                            CnsPiece piece = CnsPlacement.TryPlace(state, vars[(start + k) % n],
                                ctx.Cache, ctx.Settings.Origin, ctx.Settings.Objective, false, out double fit);
                            if (piece != null) { state.Add(piece); remaining[part]--; placedAny = true; break; }
                        }
                    }
                    if (!placedAny) break;
                }
                // A sheet that got no pieces ends packing; the break skips round++, so SheetCount
                // counts only filled sheets.
                if (state.Pieces.Count == 0) break;
                best.Pieces.AddRange(state.Pieces);
            }
            best.SheetCount = round;
            best.Count = best.Pieces.Count;
            CnsPacker.StampKey(best);
            return best;
        }

        /// <summary>
        /// Free rectangle in usable-sheet coordinates, created by the splits in PackTiling.
        /// </summary>
        private sealed class FreeRect
        {
            public long X, Y, W, H;
            public long Area { get { return W <= 0 || H <= 0 ? 0 : W * H; } }
        }

        /// <summary>
        /// Candidate block built by MakeChoice. Rows counts pieces (or windmill cells) along x and
        /// Cols along y. Count caps what PlaceChoice may place. Score is count times part area and
        /// picks the winner.
        /// </summary>
        private sealed class Choice
        {
            public int PartId;
            public CnsVariant V, V90, V180, V270;
            public bool Windmill;
            public int Rows, Cols;
            public int Count;
            public long BW, BH;
            public double Score;
            public CnsTilingRecord Tiling;
        }

        /// <summary>
        /// Shelf fill inside r. cx and cy are offsets from r's corner, and shelfH is the tallest
        /// piece on the current shelf. Each pass places at most one piece per part, using the first
        /// variant that fits. A pass with no placement opens the next shelf.
        /// </summary>
        private static void FillShelf(CnsContext ctx, CnsSheetState sheet, FreeRect r, int[] remaining,
                                      int angleOffset, bool anyAngle, long gapU)
        {
            long cx = 0, cy = 0, shelfH = 0;
            while (true)
            {
                bool placed = false;
                for (int part = 0; part < remaining.Length && !ctx.StopRequested(); part++)
                {
                    if (remaining[part] <= 0) continue;
                    CnsVariant[] vars = ctx.Variants[part];
                    int n = vars.Length;
                    int start = (angleOffset + (anyAngle ? ctx.Rng.NextIndex(n) : 0)) % n;
                    for (int k = 0; k < n; k++)
                    {
                        CnsVariant v = vars[(start + k) % n];
                        long vw = v.BoundsW, vh = v.BoundsH;
                        // The variant must lie inside r; overlaps with placed pieces are left to
                        // FitsExact.
                        if (cx + vw > r.W || cy + vh > r.H) continue;
                        long tx = r.X + cx, ty = r.Y + cy;
                        if (CnsPlacement.FitsExact(sheet, v, tx, ty))
                        {
                            sheet.Add(CnsPlacement.MakePiece(sheet, v, tx, ty));
                            remaining[part]--;
                            cx += vw + gapU;
                            if (vh > shelfH) shelfH = vh;
                            placed = true;
                            break;
                        }
                    }
                }
                if (!placed)
                {
                    long ny = cy + shelfH + gapU;
                    // Example: cy 0, shelfH 300 and gap 10 put the next shelf at 310. Packing ends
                    // when the shelf was empty or not even one unit of height remains.
                    if (shelfH <= 0 || ny + 1 > r.H) break;
                    cy = ny;
                    shelfH = 0;
                    cx = 0;
                }
            }
        }

        /// <summary>
        /// Scores one variant in rectangle r and returns the best of a flat strip along x, a grid,
        /// and optionally a windmill. Returns null when not even one piece fits.
        /// </summary>
        private static Choice MakeChoice(CnsContext ctx, int partId, CnsVariant v, CnsVariant[] vars,
                                         FreeRect r, int remaining, long gapU, bool windmill)
        {
            long vw = v.BoundsW + gapU;
            long vh = v.BoundsH + gapU;
            if (vw <= 0 || vh <= 0) return null;
            // Example: width 320 with pitch 110 gives floor(330 / 110) = 3, i.e. three 100-wide
            // pieces and two 10-unit gaps.
            int maxCols = (int)Math.Min(4096, Math.Floor((r.W + 10) / (double)vw));
            int maxRows = (int)Math.Min(4096, Math.Floor((r.H + 10) / (double)vh));
            if (maxCols < 1 || maxRows < 1) return null;
            Choice bestFlat = new Choice { PartId = partId, V = v, Rows = maxCols, Cols = 1 };
            int flatCount = Math.Min(maxCols, remaining);
            bestFlat.Count = flatCount;
            bestFlat.Score = flatCount * v.AreaMm2;
            // BuildRecord cannot return null here, because its pitch equals vw, which is already
            // positive.
            bestFlat.Tiling = BuildRecord(v, flatCount, 1, gapU);
            bestFlat.BW = bestFlat.Tiling.BlockW;
            bestFlat.BH = bestFlat.Tiling.BlockH;
            Choice bestGrid = new Choice { PartId = partId, V = v, Rows = maxCols, Cols = maxRows };
            int gridCount = Math.Min(maxCols * maxRows, remaining);
            bestGrid.Count = gridCount;
            // x count shrinks to what the capped count needs. Example: 5×4 capacity with 7
            // remaining gives Rows ceil(7 / 4) = 2, Cols 4.
            bestGrid.Rows = Math.Max(1, (gridCount + bestGrid.Cols - 1) / bestGrid.Cols);
            bestGrid.Score = gridCount * v.AreaMm2;
            bestGrid.Tiling = BuildRecord(v, bestGrid.Rows, bestGrid.Cols, gapU);
            bestGrid.BW = bestGrid.Tiling.BlockW;
            bestGrid.BH = bestGrid.Tiling.BlockH;
            // Both scores are count times the same area, so the grid wins only with strictly more
            // pieces; ties keep the strip.
            Choice best = bestGrid.Score > bestFlat.Score * 1.0001 ? bestGrid : bestFlat;
            if (!windmill) return best;
            CnsVariant v90 = FindRotation(vars, v.Angle + 90);
            CnsVariant v180 = FindRotation(vars, v.Angle + 180);
            CnsVariant v270 = FindRotation(vars, v.Angle + 270);
            if (v90 == null || v180 == null || v270 == null) return bestGrid;
            // A windmill cell is a square with side width plus height, holding four pieces turned
            // in quarter steps.
            long m = v.BoundsW + v.BoundsH;
            int wmCols = (int)((r.W + gapU) / (m + gapU));
            int wmRows = (int)((r.H + gapU) / (m + gapU));
            if (wmCols < 1 || wmRows < 1) return bestGrid;
            int cnt = Math.Min(4 * wmCols * wmRows, remaining);
            if (cnt < 4) return bestGrid;
            // Example: width 100, height 50, gap 10, r.W 500 gives m 150 and 3 cells across. With
            // 10 remaining, 3 cells are needed in one row, the block is 470×150 and Count becomes
            // 8.
            long cellsNeeded = (long)Math.Ceiling(cnt / 4.0);
            long gridRows = Math.Min(wmCols, cellsNeeded);
            long gridCols = (long)Math.Ceiling((double)cellsNeeded / gridRows);
            long wmW = Math.Max(0, gridRows * (m + gapU) - gapU);
            long wmH = Math.Max(0, gridCols * (m + gapU) - gapU);
            double wmScore = cnt * v.AreaMm2;
            if (wmScore <= best.Score) return best;
            return new Choice { PartId = partId, V = v, V90 = v90, V180 = v180, V270 = v270, Windmill = true,
                                Rows = (int)gridRows, Cols = (int)gridCols, Count = cnt - cnt % 4,
                                BW = wmW, BH = wmH, Score = wmScore };
        }

        /// <summary>
        /// Places a chosen block at r's corner, checking each piece with FitsExact and subtracting
        /// only placed pieces from remaining. Pieces that fail are skipped, so fewer than Count may
        /// land.
        /// </summary>
        private static void PlaceChoice(CnsSheetState sheet, Choice c, FreeRect r, long gapU, int[] remaining)
        {
            int placed = 0;
            if (!c.Windmill)
            {
                if (c.Tiling != null)
                {
                    foreach ((long x, long y) in c.Tiling.Placements(c.Count))
                    {
                        long tx = r.X + x, ty = r.Y + y;
                        if (CnsPlacement.FitsExact(sheet, c.V, tx, ty))
                        {
                            sheet.Add(CnsPlacement.MakePiece(sheet, c.V, tx, ty));
                            placed++;
                        }
                    }
                    remaining[c.PartId] -= placed;
                    return;
                }
                // Without a tiling record, pieces step on a plain grid with pitch equal to bounds
                // plus gap, y outer and x inner.
                long dx = c.V.BoundsW + gapU;
                long dy = c.V.BoundsH + gapU;
                for (int j = 0; j < c.Cols && placed < c.Count; j++)
                    for (int i = 0; i < c.Rows && placed < c.Count; i++)
                    {
                        long tx = r.X + i * dx, ty = r.Y + j * dy;
                        if (CnsPlacement.FitsExact(sheet, c.V, tx, ty))
                        {
                            sheet.Add(CnsPlacement.MakePiece(sheet, c.V, tx, ty));
                            placed++;
                        }
                    }
                remaining[c.PartId] -= placed;
                return;
            }
            long cell = c.V.BoundsW + c.V.BoundsH + gapU;
            for (int j = 0; j < c.Cols && placed < c.Count; j++)
                for (int i = 0; i < c.Rows && placed < c.Count; i++)
                {
                    long tx = r.X + i * cell, ty = r.Y + j * cell;
                    // The four poses are the base variant at the cell corner, the 90° variant
                    // shifted right by the width, the 180° variant at (height, width) and the 270°
                    // variant up by the height. Each is checked separately, so a cell may be
                    // filled only in part.
                    long vw = c.V.BoundsW, vh = c.V.BoundsH;
                    (long x, long y, CnsVariant v)[] poses =
                    {
                        (tx, ty, c.V),
                        (tx + vw, ty, c.V90),
                        (tx + vh, ty + vw, c.V180),
                        (tx, ty + vh, c.V270),
                    };
                    for (int k = 0; k < 4 && placed < c.Count; k++)
                    {
                        if (!CnsPlacement.FitsExact(sheet, poses[k].v, poses[k].x, poses[k].y)) continue;
                        sheet.Add(CnsPlacement.MakePiece(sheet, poses[k].v, poses[k].x, poses[k].y));
                        placed++;
                    }
                }
            remaining[c.PartId] -= placed;
        }

        /// <summary>
        /// Finds the variant whose angle equals the requested one modulo 360 within 1e-6 degrees.
        /// Example: -90 matches a variant at 270. Returns null when none matches.
        /// </summary>
        private static CnsVariant FindRotation(CnsVariant[] vars, double angle)
        {
            double target = angle % 360.0;
            if (target < 0) target += 360.0;
            for (int i = 0; i < vars.Length; i++)
            {
                double a = vars[i].Angle % 360.0;
                if (a < 0) a += 360.0;
                if (Math.Abs(a - target) < 1e-6) return vars[i];
            }
            return null;
        }
    }
}
