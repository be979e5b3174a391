/*
 * Builds sheet layouts from a list of part instances, where each instance is a part index repeated
 * by that part's quantity. Instances expands the parts and SortByArea orders them. Pack,
 * PackBuckets, PackStrips and PackFill commit pieces through TryAllAngles onto CnsSheetState
 * objects and draw sheet specs from NextSheet. PackBeam, PackBeamPool and PackSheetBeam instead
 * keep several candidate layouts and return the best one. Every packer that returns a solution
 * runs CnsEvaluator.Fill and then StampKey on it, and most push progress to the context's
 * OnPartial callback while swallowing its exceptions. IsValid re-checks a finished solution for
 * overlapping pieces on each sheet.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Start.Nesting.Cns
{
    /// <summary>
    /// Sheet packers over the expanded part instances: greedy, size-bucketed, shelf,
    /// sheet-by-sheet fill and beam strategies.
    /// </summary>
    internal static class CnsPacker
    {
        /// <summary>
        /// Expands each part into Quantity copies of its index, with one copy even when Quantity is
        /// zero or negative. For quantities 2, 0 and 3 the list is 0, 0, 1, 2, 2, 2. The rest of
        /// the class treats an instance as this part index, so duplicate values are expected.
        /// </summary>
        public static List<int> Instances(CnsProblem problem)
        {
            var list = new List<int>();
            for (int p = 0; p < problem.Parts.Count; p++)
                for (int q = 0; q < Math.Max(1, problem.Parts[p].Quantity); q++)
                    list.Add(p);
            return list;
        }

        // descending area, stable tie-break by expanded index so layouts are deterministic
        public static void SortByArea(CnsProblem problem, List<int> instances, CnsRandom rng, bool randomize)
        {
            // Areas within 1e-9 count as equal and are then ordered by the part index value
            // itself. Equal-area parts therefore come out in ascending index order whatever their
            // input position.
            instances.Sort((a, b) =>
            {
                double aa = problem.Parts[a].AreaMm2, bb = problem.Parts[b].AreaMm2;
                if (Math.Abs(aa - bb) > 1e-9) return bb.CompareTo(aa);
                return a.CompareTo(b);
            });
            // Without randomize the order depends only on the part list.
            if (!randomize) return;
            // only swap near-equal areas: keeps the descending-area guarantee exact
            for (int i = 0; i + 1 < instances.Count; i++)
            {
                double aa = problem.Parts[instances[i]].AreaMm2;
                double bb = problem.Parts[instances[i + 1]].AreaMm2;
                // A single left-to-right pass of coin-flip swaps between neighbours whose areas
                // differ by under 1e-6. A part swapped forward is compared again at the next step,
                // so inside a run of equal areas it can drift several places.
                if (Math.Abs(aa - bb) < 1e-6 && rng.NextDouble() < 0.5)
                {
                    int t = instances[i]; instances[i] = instances[i + 1]; instances[i + 1] = t;
                }
            }
        }

        /// <summary>Greedy pack of ordered instances into the problem's sheets, opening more sheets on demand.</summary>
        public static CnsSolution Pack(CnsContext ctx, List<int> instances, int angleOffset, bool anyAngle)
        {
            // Holds one state per opened sheet. The last entry is the sheet being filled, and
            // earlier entries are never offered parts again.
            var states = new List<CnsSheetState>();
            // With no declared sheets, every sheet is 1200 by 2400 mm with no margin, and
            // NextSheet keeps returning this template.
            CnsSheet template = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0]
                                : new CnsSheet { WidthMm = 1200, HeightMm = 2400, MarginMm = 0, Quantity = 1 };
            // Creates the first sheet lazily from the template, so an empty instance list opens no
            // sheet at all. After that it returns the last state.
            CnsSheetState CurrentSheet()
            {
                if (states.Count > 0) return states[states.Count - 1];
                var first = NewState(template, 0);
                states.Add(first);
                return first;
            }
            int sheetCursor = 1;
            int unplaced = 0;
            // Counts placements only, so failed instances never trigger a partial report.
            int sincePartial = 0;
            for (int i = 0; i < instances.Count; i++)
            {
                // Stopping mid-list still falls through to build and report a solution from the
                // sheets opened so far.
                if (ctx.StopRequested()) break;
                int pi = instances[i];
                CnsVariant[] vars = ctx.Variants[pi];
                int n = vars.Length;
                bool placed = false;
                CnsSheetState cur = CurrentSheet();
                // The first attempt always goes to the open sheet. A part that no longer fits
                // there opens a new sheet, even if an earlier sheet still had room.
                placed = TryAllAngles(ctx, cur, vars, angleOffset, anyAngle);
                if (!placed)
                {
                    // sheetCursor starts at 1, since the first sheet already took Sheets[0]. The
                    // fresh sheet is kept only if the part fits on it.
                    var fresh = NewState(NextSheet(ctx.Problem, ref sheetCursor, template), states.Count);
                    // the current sheet did not take this part: report it as closed
                    if (states[states.Count - 1].Pieces.Count > 0) Report(ctx, states, states.Count);
                    // If the part also fails on the empty fresh sheet, that sheet is dropped. The
                    // current sheet stays open for later, smaller parts.
                    placed = TryAllAngles(ctx, fresh, vars, angleOffset, anyAngle);
                    // Only a sheet that received the part joins states. The one exception is the
                    // lazily created first sheet, which can stay empty.
                    if (placed) states.Add(fresh);
                }
                if (!placed) unplaced++;
                else if (++sincePartial >= 24)
                {
                    // a partial report every 24th placed part keeps the live view moving
                    sincePartial = 0;
                    Report(ctx, states, states.Count);
                }
            }
            // Pieces are concatenated sheet by sheet, so they are ordered by sheet index and then
            // by placement order.
            var sol = new CnsSolution { Problem = ctx.Problem, Strategy = "Pack" };
            for (int s = 0; s < states.Count; s++)
                for (int k = 0; k < states[s].Pieces.Count; k++) sol.Pieces.Add(states[s].Pieces[k]);
            // Counts every opened sheet, including an empty first sheet when no part fit at all.
            sol.SheetCount = states.Count;
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            StampKey(sol);
            // The final report passes the whole solution rather than a rebuilt partial.
            Report(ctx, states, states.Count, sol);
            return sol;
        }

        /// <summary>
        /// Size-bucketed packer: disjoint area bands are packed from the largest band down,
        /// each band filling its own sheets.
        /// </summary>
        public static bool UseBuckets = false;
        /// <summary>0 = derive the band count from total part area per sheet area.</summary>
        public static int BucketCount = 0;

        /// <summary>
        /// Packs each area band on its own sheets, largest band first, until the context's elapsed
        /// time reaches at most 1.5 seconds. Sheets are never shared between bands, so a band's
        /// last sheet can be left part-empty while a smaller band opens a new one.
        /// </summary>
        public static CnsSolution PackBuckets(CnsContext ctx, List<int> instances, int angleOffset, bool anyAngle)
        {
            var sol = new CnsSolution { Problem = ctx.Problem, Strategy = "Bucket" };
            CnsSheet template = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0]
                                : new CnsSheet { WidthMm = 1200, HeightMm = 2400, MarginMm = 0, Quantity = 1 };

            int cursor = 0, sheetId = 0;
            var all = new List<CnsPiece>();
            int stranded = 0;
            // maxArea sets the band width, and totalArea sets the automatic band count.
            double maxArea = 0, totalArea = 0;
            for (int i = 0; i < instances.Count; i++)
            {
                double a = ctx.Problem.Parts[instances[i]].AreaMm2;
                if (a > maxArea) maxArea = a;
                totalArea += a;
            }
            int nb = BucketCount;
            if (nb <= 0)
            {   // auto: nominal sheet count scaled by the buckets-per-part parameter
                // Usable template area in mm², floored at 1 so a zero or inverted sheet cannot
                // divide by zero. For example, 1200 by 2400 with no margin gives 2,880,000, so
                // parts totalling 5,760,000 mm² with a beam_buckets_per_part of 1 give 2 bands.
                // Parameter values below 1 count as 1.
                double sheetArea = Math.Max(1, (template.WidthMm - 2 * template.MarginMm) * (template.HeightMm - 2 * template.MarginMm));
                nb = (int)Math.Round(totalArea / sheetArea * Math.Max(1, ctx.Params.D("beam_buckets_per_part")));
            }
            // Clamped to 1..64 whether the count came from BucketCount or from the automatic rule.
            if (nb < 1) nb = 1;
            if (nb > 64) nb = 64;
            // Bands are equal slices of the range up to the largest area; with maxArea 1000 and 4
            // bands, each band spans 250 mm². When every area is zero the width falls back to 1 so
            // the division below stays finite.
            double bucketArea = maxArea / nb;
            if (bucketArea <= 0) bucketArea = 1;

            var buckets = new List<List<int>>(nb);
            for (int b = 0; b < nb; b++) buckets.Add(new List<int>());
            for (int i = 0; i < instances.Count; i++)
            {
                // Band index by truncation, clamped at both ends. In the example above, an area of
                // 600 lands in band 2, and the largest part (1000 / 250 = 4) is pulled back into
                // the top band 3.
                int b = (int)(ctx.Problem.Parts[instances[i]].AreaMm2 / bucketArea);
                if (b < 0) b = 0;
                if (b > nb - 1) b = nb - 1;
                buckets[b].Add(instances[i]);
            }
            for (int b = 0; b < nb; b++)
                // biggest-first within the band
                buckets[b].Sort((x, y) => ctx.Problem.Parts[y].AreaMm2.CompareTo(ctx.Problem.Parts[x].AreaMm2));

            // Budget and the stop flag are checked at band, sheet and sweep level, so an expired
            // budget leaves the smaller bands unpacked.
            double budget = Math.Min(ctx.BudgetSeconds, 1.5);
            for (int b = nb - 1; b >= 0; b--)
            {
                if (ctx.StopRequested() || ctx.ElapsedSeconds >= budget) break;
                var remaining = buckets[b];
                while (remaining.Count > 0 && !ctx.StopRequested() && ctx.ElapsedSeconds < budget)
                {
                    // cursor starts at 0 here, so the first band's first sheet is Sheets[0].
                    // sheetId only advances for sheets that kept a piece.
                    var spec = NextSheet(ctx.Problem, ref cursor, template);
                    var sheet = new CnsSheetState(new CnsSheet { Id = sheetId, WidthMm = spec.WidthMm, HeightMm = spec.HeightMm, MarginMm = spec.MarginMm }, sheetId, ctx.GapMm);
                    int placedOnSheet = 0; bool progress = true;
                    // Sweeps repeat until one full pass places nothing, so a part skipped early is
                    // retried after later parts have been placed.
                    while (progress && !ctx.StopRequested() && ctx.ElapsedSeconds < budget)
                    {
                        progress = false;
                        for (int ri = 0; ri < remaining.Count; ri++)
                        {
                            if (ctx.StopRequested()) break;
                            if (TryAllAngles(ctx, sheet, ctx.Variants[remaining[ri]], angleOffset, anyAngle))
                            {
                                // TryAllAngles appends the committed piece to the sheet, so the
                                // last entry is the one just placed.
                                all.Add(sheet.Pieces[sheet.Pieces.Count - 1]);
                                // Stepping ri back keeps the scan on the element that shifted into
                                // this slot.
                                remaining.RemoveAt(ri); ri--;
                                placedOnSheet++; progress = true;
                            }
                        }
                    }
                    // A sheet that accepts none of the band's parts ends that band. Its parts
                    // count as stranded, and the empty sheet is discarded without using a sheet
                    // id.
                    if (placedOnSheet == 0) { stranded += remaining.Count; break; }
                    sheetId++;
                    // The solution shares the all list, so each per-sheet report shows the running
                    // layout.
                    sol.Pieces = all; sol.SheetCount = sheetId;
                    Report(ctx, null, 0, sol);
                }
            }

            // SheetCount keeps the value set after the last completed sheet; only the piece list
            // is rebound here before scoring.
            sol.Pieces = all;
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            StampKey(sol);
            return sol;
        }

        public static bool UseStrips = false;
        public static int StripSort = 0;                 // 0 keep order, 1 longest side first

        /// <summary>
        /// Horizontal shelves: parts run left to right along a shelf; when nothing more fits,
        /// the next shelf starts above the tallest part of the current one. Remaining gaps
        /// are then offered to the regular placement for a short, time-capped fill.
        /// </summary>
        public static CnsSolution PackStrips(CnsContext ctx, List<int> instances, int angleOffset, bool anyAngle)
        {
            var sol = new CnsSolution { Problem = ctx.Problem, Strategy = "Strip" };
            CnsSheet template = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0]
                                : new CnsSheet { WidthMm = 1200, HeightMm = 2400, MarginMm = 0, Quantity = 1 };
            // cursor indexes the declared sheets, while sheetId numbers the sheets actually
            // produced and caps the loop at 256.
            int cursor = 0, sheetId = 0;
            var all = new List<CnsPiece>();
            var rest = new List<int>(instances);
            if (StripSort == 1)
                // longest side first
                rest.Sort((a, b) =>
                {
                    // The sort key uses only each part's first variant, so extents of its other
                    // angles do not affect its rank.
                    CnsVariant va = ctx.Variants[a][0], vb = ctx.Variants[b][0];
                    long xa = Math.Max(va.BoundsW, va.BoundsH), xb = Math.Max(vb.BoundsW, vb.BoundsH);
                    return xb.CompareTo(xa);
                });
            // Gap converted from mm to geometry units, the same units as the variant bounds and
            // the shelf cursor.
            long gU = CnsGeom.U(ctx.GapMm);
            double budget = Math.Min(ctx.BudgetSeconds, 3.0);
            // Ends at 256 sheets, when all parts are placed, or on stop or a 3-second budget.
            // Parts still in rest are left out of the result.
            while (rest.Count > 0 && sheetId < 256 && !ctx.StopRequested() && ctx.ElapsedSeconds < budget)
            {
                var spec = NextSheet(ctx.Problem, ref cursor, template);
                var sheet = new CnsSheetState(new CnsSheet { Id = sheetId, WidthMm = spec.WidthMm, HeightMm = spec.HeightMm, MarginMm = spec.MarginMm }, sheetId, ctx.GapMm);
                // Shelf cursor in geometry units inside the usable area. cursorX is the next free
                // x on the current shelf, cursorY is the shelf's base, and shelfH is the tallest
                // part on the shelf so far.
                long cursorX = 0, cursorY = 0, shelfH = 0;
                int placedOnSheet = 0;
                // Each pass sweeps every remaining part at the moving cursor. A pass that places
                // nothing either starts a new shelf or ends the sheet.
                while (!ctx.StopRequested() && ctx.ElapsedSeconds < budget)
                {
                    bool shelfStarted = false;
                    for (int i = 0; i < rest.Count; i++)
                    {
                        CnsVariant[] vars = ctx.Variants[rest[i]];
                        CnsVariant v = null;
                        for (int k = 0; k < vars.Length; k++)
                        {
                            // Angles are tried from angleOffset without the random start that
                            // TryAllAngles can add. A variant must fit the remaining box and pass
                            // the exact check at the cursor.
                            CnsVariant cand = vars[(angleOffset + k) % vars.Length];
                            if (cursorX + cand.BoundsW <= sheet.UsableW && cursorY + cand.BoundsH <= sheet.UsableH
                                && CnsPlacement.FitsExact(sheet, cand, cursorX, cursorY)) { v = cand; break; }
                        }
                        if (v == null) continue;
                        CnsPiece p = CnsPlacement.MakePiece(sheet, v, cursorX, cursorY);
                        sheet.Add(p); all.Add(p);
                        // The next slot starts one gap past this part's bounding width.
                        cursorX += v.BoundsW + gU;
                        if (v.BoundsH > shelfH) shelfH = v.BoundsH;
                        rest.RemoveAt(i); i--; placedOnSheet++; shelfStarted = true;
                    }
                    if (!shelfStarted)
                    {
                        // Next shelf base: with cursorY 0, shelfH 300 and gU 5 it is 305. An empty
                        // shelf (shelfH 0) or a base with no room left ends the sheet, which stops
                        // the loop from stacking empty shelves.
                        long ny = cursorY + shelfH + gU;
                        if (shelfH <= 0 || ny + 1 > sheet.UsableH) break;
                        cursorY = ny; shelfH = 0; cursorX = 0;
                    }
                }
                if (placedOnSheet == 0) break;   // nothing admits a part on an empty sheet — stop cleanly
                // gap fill: offer the remaining parts to the regular placement, time-capped
                var fillClock = DateTime.Now;
                // Both gap-fill passes share one 250 ms wall-clock window, and the second pass
                // runs only if the first placed something.
                for (int pass = 0; pass < 2 && !ctx.StopRequested() && ctx.ElapsedSeconds < budget; pass++)
                {
                    bool any = false;
                    for (int i = 0; i < rest.Count; i++)
                    {
                        if (ctx.StopRequested() || ctx.ElapsedSeconds >= budget) break;
                        if ((DateTime.Now - fillClock).TotalMilliseconds > 250) break;
                        // Uses CnsPlacement.TryPlace instead of the shelf cursor, so parts can
                        // land anywhere the placement finds room on this sheet.
                        if (TryAllAngles(ctx, sheet, ctx.Variants[rest[i]], angleOffset, anyAngle))
                        {
                            all.Add(sheet.Pieces[sheet.Pieces.Count - 1]);
                            rest.RemoveAt(i); i--; placedOnSheet++; any = true;
                        }
                    }
                    if (!any) break;
                }
                // The sheet is counted even if only the shelf phase placed parts on it.
                sheetId++;
                sol.Pieces = all; sol.SheetCount = sheetId;
                Report(ctx, null, 0, sol);
            }
            sol.Pieces = all;
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            StampKey(sol);
            // Setting the CNS_DEBUG environment variable to 1 prints the sheet, placed and
            // remaining counts with the elapsed time.
            if (Environment.GetEnvironmentVariable("CNS_DEBUG") == "1")
                Console.WriteLine("STRIP sheets=" + sheetId + " placed=" + all.Count + " rest=" + rest.Count + " t=" + ctx.ElapsedSeconds.ToString("0.00"));
            return sol;
        }

        public static bool UseTiling = false;
        public static bool TilingWindmill = true;

        /// <summary>
        /// Sheet-by-sheet fill: keep one sheet open and place every remaining part that fits,
        /// then re-offer the stranded parts for two short passes before opening the next sheet.
        /// </summary>
        public static CnsSolution PackFill(CnsContext ctx, List<int> instances, int angleOffset, bool anyAngle)
        {
            var sol = new CnsSolution { Problem = ctx.Problem, Strategy = "Fill" };
            CnsSheet template = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0]
                                : new CnsSheet { WidthMm = 1200, HeightMm = 2400, MarginMm = 0, Quantity = 1 };
            int cursor = 0;
            var rest = new List<int>(instances);
            int sheetId = 0;
            var all = new List<CnsPiece>();
            // Counts placements since the last partial report.
            int sinceReport = 0;
            // Route every placement through one spot so the live-viewport cadence is identical
            // to the other packers (a partial every 24th part), instead of a clone per part.
            void AfterPlace(CnsSheetState sheet)
            {
                all.Add(sheet.Pieces[sheet.Pieces.Count - 1]);
                // Without a callback the method returns before the counter advances, so no partial
                // is ever built.
                if (ctx.OnPartial == null || ++sinceReport < 24) return;
                sinceReport = 0;
                var partial = new CnsSolution { Problem = ctx.Problem, Strategy = "Fill" };
                partial.Pieces = all;                                              // all is already finalized mm coords
                // Counts the sheet being filled, even while it is still open.
                partial.SheetCount = Math.Max(1, sheet.Index + 1);
                // A throwing callback is ignored, so packing continues.
                try { ctx.OnPartial(partial); } catch { }
            }
            double budget = Math.Min(ctx.BudgetSeconds, 1.5);
            // Ends when all parts are placed, at 256 sheets, on stop or on the 1.5-second budget,
            // or when a sheet takes nothing.
            while (rest.Count > 0 && sheetId < 256 && !ctx.StopRequested() && ctx.ElapsedSeconds < budget)
            {
                var spec = NextSheet(ctx.Problem, ref cursor, template);
                // Each sheet copies the declared spec's size and margin under its own id and uses
                // the context gap.
                var sheet = new CnsSheetState(new CnsSheet { Id = sheetId, WidthMm = spec.WidthMm, HeightMm = spec.HeightMm, MarginMm = spec.MarginMm }, sheetId, ctx.GapMm);
                // one sweep in the given order; parts that don't fit stay for the next sheet
                for (int i = 0; i < rest.Count; i++)
                {
                    if (ctx.StopRequested() || ctx.ElapsedSeconds >= budget) break;
                    if (TryAllAngles(ctx, sheet, ctx.Variants[rest[i]], angleOffset, anyAngle))
                    {
                        AfterPlace(sheet);
                        // Stepping i back keeps the scan on the part that shifted into this index.
                        rest.RemoveAt(i); i--;
                    }
                }
                // then re-admit the stranded parts, capped by wall clock
                var fillClock = DateTime.Now;
                // These passes check the stop flag and a 500 ms wall-clock window shared by both
                // passes. The second pass runs only if the first placed something.
                for (int pass = 0; pass < 2 && !ctx.StopRequested(); pass++)
                {
                    bool any = false;
                    for (int i = 0; i < rest.Count; i++)
                    {
                        if (ctx.StopRequested()) break;
                        if ((DateTime.Now - fillClock).TotalMilliseconds > 500) break;
                        if (TryAllAngles(ctx, sheet, ctx.Variants[rest[i]], angleOffset, anyAngle))
                        {
                            AfterPlace(sheet);
                            rest.RemoveAt(i); i--; any = true;
                        }
                    }
                    if (!any) break;
                }
                // A sheet left empty, whether because no remaining part fits or because time ran
                // out first, ends packing without being counted.
                if (sheet.Pieces.Count == 0) break;
                sheetId++;
                sol.Pieces = all; sol.SheetCount = sheetId;
                Report(ctx, null, 0, sol);
            }
            sol.Pieces = all;
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            StampKey(sol);
            return sol;
        }

        public static bool UseBeamPool = false;
        /// <summary>
        /// Used by PackBeamPool when its width argument is 0 or less. A value of 0 here falls back
        /// to 25 or 10 by the consumption setting.
        /// </summary>
        public static int BeamPoolWidth = 0;

        // Sheet-level beam: states are sequences of whole sheets, ranked by sheet count and used area.
        public static int SheetBeamWidth = 30;
        /// <summary>
        /// SheetBeamWidth applies when PackSheetBeam gets a width of 0 or less. SheetBeamOrders is
        /// the number of part orderings tried per candidate sheet, raised to at least 1.
        /// </summary>
        public static int SheetBeamOrders = 3;

        /// <summary>
        /// Returns a sorted copy of the remaining instances, largest first: order 0 by area, 1 by
        /// height, and any other value by width, so orders 3 and above repeat the width ordering.
        /// List.Sort is not stable, so equal keys can come out in any order.
        /// </summary>
        private static List<int> OrderFor(CnsContext ctx, List<int> remaining, int o)
        {
            var seq = new List<int>(remaining);
            if (o == 0) seq.Sort((a, b) => ctx.Problem.Parts[b].AreaMm2.CompareTo(ctx.Problem.Parts[a].AreaMm2));
            else if (o == 1) seq.Sort((a, b) => ctx.Problem.Parts[b].HeightMm.CompareTo(ctx.Problem.Parts[a].HeightMm));
            else seq.Sort((a, b) => ctx.Problem.Parts[b].WidthMm.CompareTo(ctx.Problem.Parts[a].WidthMm));
            return seq;
        }

        /// <summary>
        /// A sheet-beam candidate: its completed sheets plus the instances not yet placed. Clone
        /// copies both lists but shares the sheet objects, so a sheet must not change after it
        /// joins a state; PackSheetBeam adds only snapshots.
        /// </summary>
        private sealed class SBState
        {
            public List<CnsSheetState> Sheets = new List<CnsSheetState>();
            public List<int> Remaining = new List<int>();
            public double Used;  // sum of placed area reported by the placement
            public SBState Clone()
            {
                var c = new SBState();
                for (int i = 0; i < Sheets.Count; i++) c.Sheets.Add(Sheets[i]);
                c.Remaining.AddRange(Remaining);
                c.Used = Used;
                return c;
            }

            public double PoolKey()
            {
                double used = 0;
                for (int i = 0; i < Sheets.Count; i++) used += Sheets[i].UsedAreaUnits2;
                // Lower is better. Each sheet adds 1e13 and used area subtracts, so fewer sheets
                // rank first while used area stays below 1e13. For example, two sheets with 4e9
                // used give 1.9999996e13, which beats every three-sheet state.
                return Sheets.Count * 1e13 - used;
            }
        }

        /// <summary>
        /// A per-instance beam candidate. Placed counts the instances placed, and only PackBeamPool
        /// updates it.
        /// </summary>
        private sealed class BeamState
        {
            public List<CnsSheetState> Sheets = new List<CnsSheetState>();
            public int Placed;
            /// <summary>
            /// Starts with one empty sheet, id 0, copying the spec's size and margin.
            /// </summary>
            public BeamState(CnsSheet spec, double gap)
            {
                Sheets.Add(new CnsSheetState(new CnsSheet { Id = 0, WidthMm = spec.WidthMm, HeightMm = spec.HeightMm, MarginMm = spec.MarginMm }, 0, gap));
            }
            public BeamState Clone()
            {
                // The constructor's sheet is cleared, and every sheet is re-added through
                // Snapshot, so a child can add to its last sheet without touching the parent's
                // list.
                var c = new BeamState(new CnsSheet { WidthMm = Sheets[0].Sheet.WidthMm, HeightMm = Sheets[0].Sheet.HeightMm, MarginMm = Sheets[0].Sheet.MarginMm }, Sheets[0].GapMm);
                c.Sheets.Clear();
                for (int i = 0; i < Sheets.Count; i++) c.Sheets.Add(Sheets[i].Snapshot());
                c.Placed = Placed;
                return c;
            }
            // Bounding-box cost minus a share of the used area, plus a cost per open sheet:
            // the beam prefers small placed boxes, high fill and few sheets.
            public double Score(CnsContext ctx)
            {
                double cost = 0, area = 0;
                for (int s = 0; s < Sheets.Count; s++)
                {
                    var sh = Sheets[s];
                    long w = sh.BoxW, h = sh.BoxH;
                    // Adds each sheet's BoxW times BoxH, so smaller boxes score lower.
                    cost += (double)w * h;
                    area += sh.UsedAreaUnits2;
                }
                // Per-sheet charge of the first sheet's mm area times 1e8 times 1.2. For 1200 by
                // 2400 that is about 3.456e14 per sheet.
                double openCost = Sheets.Count * Sheets[0].Sheet.WidthMm * Sheets[0].Sheet.HeightMm * 10000 * 10000 * 1.2;
                return cost - area * 0.15 + openCost;
            }
            public double PoolKey()
            {
                double used = 0;
                for (int i = 0; i < Sheets.Count; i++) used += Sheets[i].UsedAreaUnits2;
                return Sheets.Count * 1e13 - used;
            }
            // Signature for deduplication: sheet count, the last sheet's box rounded to
            // 400 units, and the number of placed parts.
            public string Sig()
            {
                var last = Sheets[Sheets.Count - 1];
                // Integer division floors the box to a multiple of 400, so a 1234-wide box becomes
                // 1200 and near-identical layouts share one signature.
                long bw = last.BoxW / 400 * 400, bh = last.BoxH / 400 * 400;
                return Sheets.Count + ":" + bw + ":" + bh + ":" + Placed;
            }
        }

        /// <summary>
        /// A small beam: keeps `width` states per placed instance and scores by sheet bounding
        /// boxes. For width 1 it reduces to a greedy that prefers placements that share a
        /// bounding box rather than opening sheets.
        /// </summary>
        public static CnsSolution PackBeam(CnsContext ctx, List<int> instances, int width, int angleOffset)
        {
            // Width is clamped to 1..25 when HighConsumption is set and to 1..10 otherwise.
            width = Math.Max(1, Math.Min(width, ctx.Settings.HighConsumption ? 25 : 10));
            var beam = new List<BeamState>();
            CnsSheet template; if (ctx.Problem.Sheets.Count>0) template = ctx.Problem.Sheets[0]; else { template = new CnsSheet { WidthMm = 1200, HeightMm = 2400, MarginMm = 0 }; }
            beam.Add(new BeamState(template, ctx.GapMm));
            for (int i = 0; i < instances.Count; i++)
            {
                if (ctx.StopRequested()) break;
                int pi = instances[i];
                CnsVariant[] vars = ctx.Variants[pi];
                var next = new List<BeamState>();
                // Every surviving state is expanded with every variant, so each step makes at most
                // width times the variant count of candidates.
                for (int bi = 0; bi < beam.Count; bi++)
                {
                    var st = beam[bi];
                    for (int k = 0; k < vars.Length; k++)
                    {
                        CnsVariant v = vars[(angleOffset + k) % vars.Length];
                        // try placing on the last sheet
                        var sheet = st.Sheets[st.Sheets.Count - 1];
                        double mm;
                        // Each variant is tried on the state's last sheet only; earlier sheets are
                        // never revisited.
                        CnsPiece p = CnsPlacement.TryPlace(sheet, v, ctx.Cache, ctx.Settings.Origin, ctx.Settings.Objective, false, out mm);
                        if (p != null)
                        {
                            // The parent state keeps its own sheets, and the piece goes onto the
                            // clone's last sheet.
                            var ns = st.Clone();
                            ns.Sheets[ns.Sheets.Count - 1].Add(p);
                            next.Add(ns);
                        }
                        else
                        {
                            // open a fresh sheet
                            var ns = st.Clone();
                            // A fresh sheet is opened only when this variant fails on the last
                            // sheet, and it copies that sheet's size and margin.
                            var fresh = new CnsSheetState(new CnsSheet { Id = ns.Sheets.Count, WidthMm = sheet.Sheet.WidthMm, HeightMm = sheet.Sheet.HeightMm, MarginMm = sheet.Sheet.MarginMm }, ns.Sheets.Count, ctx.GapMm);
                            p = CnsPlacement.TryPlace(fresh, v, ctx.Cache, ctx.Settings.Origin, ctx.Settings.Objective, false, out mm);
                            if (p != null)
                            {
                                fresh.Add(p);
                                ns.Sheets.Add(fresh);
                                next.Add(ns);
                            }
                        }
                    }
                }
                // If no state can take this instance, even on a fresh sheet, the beam stops and
                // the later instances are left out.
                if (next.Count == 0) break;
                // Sorted by ascending Score, so the lowest cost comes first before truncation to
                // width.
                next.Sort((a, b) => a.Score(ctx).CompareTo(b.Score(ctx)));
                if (next.Count > width) next.RemoveRange(width, next.Count - width);
                beam = next;
            }
            // beam[0] is the lowest-scored state of the last completed step, or the empty starting
            // state if no instance was placed.
            if (beam.Count == 0) return null;
            var sol = new CnsSolution { Problem = ctx.Problem, Strategy = "Beam" };
            for (int s = 0; s < beam[0].Sheets.Count; s++)
                for (int k = 0; k < beam[0].Sheets[s].Pieces.Count; k++) sol.Pieces.Add(beam[0].Sheets[s].Pieces[k]);
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            StampKey(sol);
            return sol;
        }

        /// <param name="width">0 = BeamPoolWidth if set, else 25 or 10 by the consumption setting.</param>
        public static CnsSolution PackBeamPool(CnsContext ctx, List<int> instances, int width, int angleOffset)
        {
            if (width <= 0) width = BeamPoolWidth > 0 ? BeamPoolWidth : (ctx.Settings.HighConsumption ? 25 : 10);
            // Whether explicit or derived, the width ends up in 1..60.
            width = Math.Max(1, Math.Min(width, 60));
            var beam = new List<BeamState>();
            CnsSheet bs; if (ctx.Problem.Sheets.Count>0) bs = ctx.Problem.Sheets[0]; else { bs = new CnsSheet { WidthMm = 1200, HeightMm = 2400, MarginMm = 0, Quantity = 1 }; }
            var template = bs;
            beam.Add(new BeamState(template, ctx.GapMm));
            for (int i = 0; i < instances.Count; i++)
            {
                if (ctx.StopRequested()) break;
                int pi = instances[i];
                CnsVariant[] vars = ctx.Variants[pi];
                // Instances with no variants are skipped and do not count as placed.
                if (vars == null || vars.Length == 0) continue;
                var next = new List<BeamState>();  // every child; dedup picks the best per signature
                int vk = Math.Min(vars.Length, 12);  // at most 12 angles
                for (int bi = 0; bi < beam.Count; bi++)
                {
                    var st = beam[bi];
                    // Only this frontier sheet receives pieces; earlier sheets are closed.
                    var sheet = st.Sheets[st.Sheets.Count - 1];
                    // every angle on the frontier sheet
                    for (int k = 0; k < vk; k++)
                    {
                        CnsVariant v = vars[(angleOffset + k) % vars.Length];
                        double mm;
                        CnsPiece p = CnsPlacement.TryPlace(sheet, v, ctx.Cache, ctx.Settings.Origin, ctx.Settings.Objective, false, out mm);
                        if (p != null)
                        {
                            var ns = st.Clone();
                            ns.Sheets[ns.Sheets.Count - 1].Add(p);
                            ns.Placed = st.Placed + 1;
                            next.Add(ns);
                        }
                    }
                    // plus one fresh sheet, with the first angle only
                    var fv = vars[angleOffset % vars.Length];
                    // A fresh-sheet child is made for every state, even when the frontier sheet
                    // accepted the part, so opening a sheet early stays a candidate.
                    var fresh = new CnsSheetState(new CnsSheet { Id = st.Sheets.Count, WidthMm = sheet.Sheet.WidthMm, HeightMm = sheet.Sheet.HeightMm, MarginMm = sheet.Sheet.MarginMm, Quantity = 1 }, st.Sheets.Count, ctx.GapMm);
                    double mmf;
                    CnsPiece pf = CnsPlacement.TryPlace(fresh, fv, ctx.Cache, ctx.Settings.Origin, ctx.Settings.Objective, false, out mmf);
                    if (pf != null)
                    {
                        var nsFull = st.Clone();
                        // fresh is a new sheet, so it joins the clone directly without a snapshot.
                        fresh.Add(pf);
                        nsFull.Sheets.Add(fresh);
                        nsFull.Placed = st.Placed + 1;
                        next.Add(nsFull);
                    }
                }
                if (next.Count == 0) break;
                // deduplicate by signature, keeping the best pool key
                var bestByKey = new Dictionary<string, BeamState>();
                for (int n = 0; n < next.Count; n++)
                {
                    var c = next[n];
                    string k = c.Sig();
                    BeamState cur;
                    // Among states with the same signature, the lowest PoolKey wins. On a tie, the
                    // first one generated stays.
                    if (!bestByKey.TryGetValue(k, out cur) || c.PoolKey() < cur.PoolKey()) bestByKey[k] = c;
                }
                var ranked = new List<BeamState>(bestByKey.Values);
                // Ascending PoolKey groups the states by sheet count, fewest sheets first.
                ranked.Sort((a, b) => a.PoolKey().CompareTo(b.PoolKey()));
                // at most two survivors per sheet count, `width` in total
                {
                    var perSheet = new Dictionary<int, int>();
                    var kept = new List<BeamState>();
                    for (int n = 0; n < ranked.Count && kept.Count < width; n++)
                    {
                        int sc = ranked[n].Sheets.Count;
                        int have;
                        perSheet.TryGetValue(sc, out have);
                        // With width 10 and ranked sheet counts 3, 3, 3, 4, 4, 5, the kept states
                        // are 3, 3, 4, 4, 5. The cap of two per count keeps states with more
                        // sheets alive next to the leaders.
                        if (have < 2) { perSheet[sc] = have + 1; kept.Add(ranked[n]); }
                    }
                    beam = kept;
                }
            }
            if (beam.Count == 0) return null;
            var sol = new CnsSolution { Problem = ctx.Problem, Strategy = "BeamPool" };
            // The result comes from the first survivor, which has the lowest PoolKey among the
            // kept states.
            for (int s = 0; s < beam[0].Sheets.Count; s++)
                for (int k = 0; k < beam[0].Sheets[s].Pieces.Count; k++) sol.Pieces.Add(beam[0].Sheets[s].Pieces[k]);
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            StampKey(sol);
            return sol;
        }

        /// <summary>
        /// Beam over whole sheets: each state fills its next sheet once per part ordering,
        /// and the pool keeps the `width` best states by sheet count and used area.
        /// </summary>
        public static CnsSolution PackSheetBeam(CnsContext ctx, List<int> instances, int width, int angleOffset)
        {
            if (width <= 0) width = SheetBeamWidth;
            int orders = Math.Max(1, SheetBeamOrders);
            CnsSheet template = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0]
                                : new CnsSheet { WidthMm = 1200, HeightMm = 2400, MarginMm = 0, Quantity = 1 };
            var pool = new List<SBState>();
            var root = new SBState();
            root.Remaining.AddRange(instances);
            pool.Add(root);
            // The template's Quantity caps the sheets when it is above 1; otherwise the cap is
            // 200.
            int sheetCap = template.Quantity > 1 ? template.Quantity : 200;
            // Each round appends one sheet to every open state, while finished states carry over
            // unchanged.
            while (pool.Count > 0 && !ctx.StopRequested())
            {
                bool open = false;
                for (int s = 0; s < pool.Count; s++)
                    if (pool[s].Remaining.Count > 0 && pool[s].Sheets.Count < sheetCap) { open = true; break; }
                // Stops once no state has parts left and room under the cap.
                if (!open) break;
                var next = new List<SBState>();
                for (int s = 0; s < pool.Count; s++)
                {
                    var st = pool[s];
                    // Finished or capped states pass through, so they keep competing with the open
                    // ones.
                    if (st.Remaining.Count == 0) { next.Add(st); continue; }
                    if (st.Sheets.Count >= sheetCap) { next.Add(st); continue; }
                    for (int o = 0; o < orders; o++)
                    {
                        // Each ordering fills a brand-new sheet from scratch, giving up to orders
                        // children per state.
                        List<int> seq = OrderFor(ctx, st.Remaining, o);
                        var sheet = new CnsSheetState(new CnsSheet { Id = st.Sheets.Count, WidthMm = template.WidthMm, HeightMm = template.HeightMm, MarginMm = template.MarginMm, Quantity = 1 }, st.Sheets.Count, ctx.GapMm);
                        var placed = new List<int>();
                        double used = 0;
                        // First fit: each part in the order takes the first of up to 12 angles
                        // that places, and parts that fail stay in Remaining for later sheets.
                        for (int i = 0; i < seq.Count; i++)
                        {
                            int pi = seq[i];
                            CnsVariant[] vars = ctx.Variants[pi];
                            int vk = Math.Min(vars.Length, 12);
                            for (int k = 0; k < vk; k++)
                            {
                                CnsVariant v = vars[(angleOffset + k) % vars.Length];
                                double mm;
                                CnsPiece p = CnsPlacement.TryPlace(sheet, v, ctx.Cache, ctx.Settings.Origin, ctx.Settings.Objective, false, out mm);
                                if (p != null)
                                {
                                    sheet.Add(p);
                                    // Sums the value that TryPlace reports through its out
                                    // parameter.
                                    used += mm;
                                    placed.Add(pi);
                                    break;
                                }
                            }
                        }
                        // An ordering that places nothing yields no child, and a state with no
                        // placing ordering is dropped from the next round.
                        if (placed.Count == 0) continue;
                        var child = st.Clone();
                        // Stored as a snapshot because Clone shares sheet objects between states.
                        child.Sheets.Add(sheet.Snapshot());
                        child.Used += used;
                        // Remove drops one matching part index per placement, which matches
                        // repeated instances of the same part.
                        for (int r = 0; r < placed.Count; r++) child.Remaining.Remove(placed[r]);
                        next.Add(child);
                    }
                }
                if (next.Count == 0) break;
                // deduplicate by sheet count, placed count and the last sheet's used area
                var bestByKey = new Dictionary<string, SBState>();
                for (int n = 0; n < next.Count; n++)
                {
                    var c = next[n];
                    var last = c.Sheets[c.Sheets.Count - 1];
                    // The area term is the raw quotient, not rounded, so only children with
                    // identical last-sheet area are merged.
                    string key = c.Sheets.Count + ":" + (instances.Count - c.Remaining.Count) + ":" + (last.UsedAreaUnits2 / 100000d);
                    SBState cur;
                    if (!bestByKey.TryGetValue(key, out cur) || c.PoolKey() < cur.PoolKey()) bestByKey[key] = c;
                }
                var ranked = new List<SBState>(bestByKey.Values);
                ranked.Sort((a, b) => a.PoolKey().CompareTo(b.PoolKey()));
                if (ranked.Count > width) ranked.RemoveRange(width, ranked.Count - width);
                pool = ranked;
            }
            if (pool.Count == 0) return null;
            // The pool is already sorted, but the scan still picks the lowest PoolKey explicitly.
            SBState best = pool[0];
            for (int s = 1; s < pool.Count; s++)
                if (pool[s].PoolKey() < best.PoolKey()) best = pool[s];
            var sol = new CnsSolution { Problem = ctx.Problem, Strategy = "SheetBeam" };
            for (int s = 0; s < best.Sheets.Count; s++)
                for (int k = 0; k < best.Sheets[s].Pieces.Count; k++) sol.Pieces.Add(best.Sheets[s].Pieces[k]);
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            StampKey(sol);
            return sol;
        }


        /// <summary>
        /// When full is given it is forwarded unchanged. Otherwise a partial is built from the
        /// first completed sheets of states and reports at least one sheet. Exceptions from the
        /// callback are swallowed so a failing callback cannot abort packing.
        /// </summary>
        private static void Report(CnsContext ctx, List<CnsSheetState> states, int completed, CnsSolution full = null)
        {
            if (ctx.OnPartial == null) return;
            try
            {
                if (full != null) { ctx.OnPartial(full); return; }
                var partial = new CnsSolution { Problem = ctx.Problem, Strategy = "Pack" };
                for (int s = 0; s < completed && s < states.Count; s++)
                    for (int k = 0; k < states[s].Pieces.Count; k++)
                        partial.Pieces.Add(states[s].Pieces[k]);
                partial.SheetCount = Math.Max(1, completed);
                ctx.OnPartial(partial);
            }
            catch { }
        }

        /// <summary>Try every angle from the offset on the sheet and commit the first fit.</summary>
        private static bool TryAllAngles(CnsContext ctx, CnsSheetState sheet, CnsVariant[] vars, int angleOffset, bool anyAngle)
        {
            int n = vars.Length;
            // The start angle is the offset plus ctx.Rng.NextIndex(n) when anyAngle is set. With 8
            // variants, offset 3 and index 6, it starts at 1 and tries 1 to 7, then 0. An empty
            // array makes % n divide by zero.
            int start = (angleOffset + (anyAngle ? ctx.Rng.NextIndex(n) : 0)) % n;
            for (int k = 0; k < n; k++)
            {
                CnsVariant v = vars[(start + k) % n];
                double mm;
                CnsPiece p = CnsPlacement.TryPlace(sheet, v, ctx.Cache, ctx.Settings.Origin, ctx.Settings.Objective, false, out mm);
                // The first non-null placement is committed to the sheet at once, and the reported
                // value is ignored.
                if (p != null) { sheet.Add(p); return true; }
            }
            return false;
        }

        /// <summary>
        /// Copies size and margin under the given index with a gap of 0; Quantity is not copied.
        /// </summary>
        private static CnsSheetState NewState(CnsSheet spec, int index) =>
            new CnsSheetState(new CnsSheet { Id = index, WidthMm = spec.WidthMm, HeightMm = spec.HeightMm, MarginMm = spec.MarginMm }, index, 0);

        /// <summary>
        /// Returns the declared sheet at cursor and advances the cursor; past the end it repeats
        /// the last one, so with 2 declared sheets cursors 0, 1, 2, 3 give sheets 0, 1, 1, 1.
        /// Without declared sheets it returns the template and leaves the cursor alone.
        /// </summary>
        private static CnsSheet NextSheet(CnsProblem problem, ref int cursor, CnsSheet template)
        {
            if (problem.Sheets.Count > 0)
            {
                // past the end of the declared sheets, repeat the last one
                CnsSheet s = problem.Sheets[Math.Min(cursor, problem.Sheets.Count - 1)];
                cursor++;
                return s;
            }
            return template;
        }

        /// <summary>
        /// Exact re-check: no two pieces on the same sheet may overlap.
        /// </summary>
        public static bool IsValid(CnsSolution sol)
        {
            // A null solution is invalid. An empty one is valid.
            if (sol == null) return false;
            var bySheet = new Dictionary<int, List<CnsPiece>>();
            for (int i = 0; i < sol.Pieces.Count; i++)
            {
                CnsPiece p = sol.Pieces[i];
                if (!bySheet.TryGetValue(p.SheetId, out var li)) { li = new List<CnsPiece>(); bySheet[p.SheetId] = li; }
                li.Add(p);
            }
            foreach (var kv in bySheet)
            {
                var lst = kv.Value;
                // Every pair of pieces on a sheet is checked, quadratic in that sheet's piece
                // count, and the first overlap returns false.
                for (int i = 0; i < lst.Count; i++)
                {
                    Rect64 bi = CnsGeom.Bounds(lst[i].WorldShape);
                    for (int j = i + 1; j < lst.Count; j++)
                    {
                        Rect64 bj = CnsGeom.Bounds(lst[j].WorldShape);
                        // The comparisons are strict, so boxes that only touch along an edge skip
                        // the exact test.
                        bool boostBounds = bi.right > bj.left && bj.right > bi.left && bi.bottom > bj.top && bj.bottom > bi.top;
                        // bounding boxes first, then the exact polygon overlap test
                        if (boostBounds && CnsGeom.Overlaps(lst[i].WorldShape, lst[j].WorldShape)) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Stamp the comparison keys the session uses.</summary>
        public static void StampKey(CnsSolution sol)
        {
            // Sheet count dominates: 2 sheets with Count 15 give 2,000,021, which beats any
            // 3-sheet key while Count stays below 1000003.
            sol.KeyInt = (long)sol.SheetCount * 1000003L + sol.Count;
            // FNV-style hash over the placements
            long h = 1469598103934665603L;
            for (int i = 0; i < sol.Pieces.Count; i++)
            {
                CnsPiece p = sol.Pieces[i];
                unchecked
                {
                    h = (h ^ ((p.X * 31L + p.Y * 17L + (long)(p.Variant.Angle * 1000003L) + p.SheetId))) * 1099511628211L;
                }
            }
            sol.KeyLong = h;
        }
    }
}
