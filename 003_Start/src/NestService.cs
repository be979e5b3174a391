/*
 * Lays out the selected parts on sheets in two stages, and one static lock lets only one layout
 * run at a time. Parts that cannot fit the usable area even when turned are marked Oversize and
 * left out. The rest go to NestCore.SolveOnePass with an estimated sheet count. Any part still
 * unplaced is then packed one new sheet per round, up to a fixed round and time budget. All part
 * indices are mapped back to the full selection list, and callers may stop the work through
 * Cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Start
{
    internal sealed partial class NestService
    {
        /// <summary>
        /// Polled by the engine through the lambda passed to SolveOnePass and checked by the
        /// per-sheet loop; Solve clears it on entry, so a Cancel issued before Solve takes the gate
        /// has no effect.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// True only while a Solve call holds the gate; the finally block resets it even when
        /// validation throws.
        /// </summary>
        public volatile bool Busy;
        // CorelDRAW 的对象 API 和共享几何缓存不允许并发读取或修改。
        // 本工具按顺序排版多个板材，避免取消旧任务和启动新任务时出现重叠。
        private static readonly object EngineGate = new object();

        /// <summary>
        /// Only requests a stop: the running pass ends when the engine or the fill loop next reads
        /// the flag.
        /// </summary>
        public void Cancel() { _cancelRequested = true; }

        public NestSelectionData ReadSelection(Corel.Interop.VGCore.Application app, object excludeShape = null)
        {
            // Delegates to NestBoardReader.Read, passing the shape to exclude unchanged.
            return NestBoardReader.Read(app, excludeShape);
        }

        public NestResult Solve(NestSelectionData selection, NestRunOptions options, Action<string> status = null, Action<NestResult> progress = null)
        {
            lock (EngineGate)
            {
                // Cleared inside the lock so a cancel aimed at the previous run does not abort
                // this one.
                _cancelRequested = false;
                Busy = true;
                var total = Stopwatch.StartNew();
                try
                {
                    if (selection == null || selection.Parts.Count == 0) throw new InvalidOperationException("没有可排版的零件");
                    if (options.SheetWidth <= 0 || options.SheetHeight <= 0) throw new InvalidOperationException("板材尺寸必须大于 0");
                    // Usable area is the sheet minus the margin on both sides, e.g. a 1000 wide
                    // sheet with margin 10 leaves 980.
                    double fullW = options.SheetWidth - options.Margin * 2.0;
                    double fullH = options.SheetHeight - options.Margin * 2.0;
                    if (fullW <= 1 || fullH <= 1) throw new InvalidOperationException("板材边距过大，没有可用排版区域");

                    var fit = new List<NestPart>();
                    // fitToAll ist das Uebersetzungsarray zwischen dem Mini-Engine-Array (aufsteigend 0..N) und dem gesamten Selection-Array.
                    var fitToAll = new List<int>();
                    int oversizeCount = 0;
                    for (int i = 0; i < selection.Parts.Count; i++)
                    {
                        var p = selection.Parts[i];
                        // Parts that fail here are flagged on the shared selection object itself,
                        // so the flag stays visible to callers after Solve returns.
                        if (CanFit(p, fullW, fullH, options.Rotations))
                        {
                            fit.Add(p);
                            fitToAll.Add(i);
                        }
                        else
                        {
                            p.Oversize = true;
                            oversizeCount++;
                        }
                    }
                    if (fit.Count == 0) throw new InvalidOperationException("所有零件都超出可用板材范围");
                    var warnings = new List<string>();
                    warnings.AddRange(selection.Warnings);
                    if (oversizeCount > 0) warnings.Add(oversizeCount + " 件超出板材，未参与排版");

                    double packAreaHint = 0;
                    for (int i = 0; i < fit.Count; i++) packAreaHint += Math.Abs(NestGeometry.SignedArea(fit[i].Outer));
                    // Estimates sheets from total outer area over usable area at 62% packing, e.g.
                    // 1,000,000 of parts on 1000x500 usable gives 2 / 0.62 = 3.23, rounded up to
                    // 4; at least 1 and capped at 64 below.
                    int sheets = Math.Max(1, (int)Math.Ceiling(packAreaHint / Math.Max(1, fullW * fullH) / 0.62));
                    if (sheets > 64) sheets = 64;

                    // Teilresultate muessen das volle Selection-Array abdecken,
                    // daher uebersetzt der Snapshot-Callback
                    // den PartIndex von Mini-Engine-Indizes ins volle Array zurueck.
                    Action<NestResult> miniProgress = null;
                    if (progress != null)
                    {
                        // Rewrites the snapshot's placements in place from fit-list indices to
                        // selection indices; indices outside the fit list are left unchanged.
                        miniProgress = snap =>
                        {
                            for (int i = 0; i < snap.Placements.Count; i++)
                            {
                                var pl = snap.Placements[i];
                                if (pl.PartIndex >= 0 && pl.PartIndex < fitToAll.Count)
                                    pl.PartIndex = fitToAll[pl.PartIndex];
                            }
                            snap.Parts = selection.Parts;
                            snap.RequestedSheets = sheets;
                            progress(snap);
                        };
                    }

                    if (status != null) status("正在排版…");
                    var result = NestCore.SolveOnePass(fit, sheets, options, () => _cancelRequested, miniProgress);

                    // Ruecklauf: PartIndex zurück ins Volle-array (alle Selection-Parts ohne Dopplung).
                    var full = new NestResult();
                    full.Parts = selection.Parts;
                    full.Sheet = result.Sheet;
                    full.RequestedSheets = sheets;
                    var placedIndices = new HashSet<int>();
                    for (int i = 0; i < result.Placements.Count; i++)
                    {
                        var pl = result.Placements[i];
                        // Placements whose index is outside the fit list are dropped from the
                        // result.
                        if (pl.PartIndex >= 0 && pl.PartIndex < fit.Count)
                        {
                            pl.PartIndex = fitToAll[pl.PartIndex];
                            full.Placements.Add(pl);
                            placedIndices.Add(pl.PartIndex);
                        }
                    }

                    // Holds fit-list indices, not selection indices; placedIndices holds selection
                    // indices, hence the lookup through fitToAll.
                    var unplaced = new List<int>();
                    for (int i = 0; i < fit.Count; i++)
                        if (!placedIndices.Contains(fitToAll[i])) unplaced.Add(i);

                    // New sheets are numbered after the highest sheet the first pass used.
                    int sheetId = full.Placements.Count > 0 ? full.Placements.Max(p => p.SheetId) + 1 : 0;
                    int sequence = 0;
                    var started = DateTime.Now;
                    // Post-increment allows at most 256 rounds, and the whole fill stage is also
                    // limited to about 6 seconds of wall time.
                    while (unplaced.Count > 0 && !_cancelRequested && sequence++ < 256
                        && (DateTime.Now - started).TotalMilliseconds < 6000)
                    {
                        // Largest material area first, so each single-sheet pass tries the big
                        // parts before the small ones fill gaps.
                        var ordered = unplaced.OrderByDescending(i => NestResult.MaterialArea(fit[i])).ToList();
                        var orderedParts = ordered.Select(i => fit[i]).ToList();
                        var singleOptions = CloneForSheet(options, sheetId);
                        NestResult one;
                        try
                        {
                            // The engine sees positions in ordered, so its PartIndex maps ordered
                            // -> fit -> selection below.
                            one = NestCore.SolveOnePass(orderedParts, 1, singleOptions, () => _cancelRequested);
                        }
                        catch (InvalidOperationException)
                        {
                            // A throw from the single-sheet pass ends the fill stage; parts still
                            // unplaced are counted in the final warning.
                            break;
                        }

                        var done = new HashSet<int>();
                        for (int i = 0; i < one.Placements.Count; i++)
                        {
                            var pl = one.Placements[i];
                            if (pl.PartIndex < 0 || pl.PartIndex >= ordered.Count) continue;
                            int fitIdx = ordered[pl.PartIndex];
                            // sheetId aus dem Mini-Engine-Ergebnis brauchen wir nicht
                            // (Mini kennt maximal eine Bahn, Voll-Engine vergibt globale SheetIds).
                            pl.PartIndex = fitToAll[fitIdx];
                            pl.SheetId = sheetId;
                            full.Placements.Add(pl);
                            done.Add(fitIdx);
                        }
                        // If the engine placed nothing, the largest remaining part is put alone on
                        // the sheet so each round makes progress; if even that fails the stage
                        // stops.
                        if (done.Count == 0)
                        {
                            int fitIdx = ordered[0];
                            var direct = PlaceSingle(fit[fitIdx], options, sheetId);
                            if (direct == null)
                            {
                                fit[fitIdx].Oversize = true;
                                warnings.Add("有 1 件无法放入当前板材，已跳过");
                                break;
                            }
                            direct.PartIndex = fitToAll[fitIdx];
                            full.Placements.Add(direct);
                            done.Add(fitIdx);
                        }
                        // Removes this round's parts; sheetId then advances even if only one part
                        // was placed.
                        unplaced = unplaced.Where(i => !done.Contains(i)).ToList();
                        sheetId++;
                        if (status != null) status("逐板装填 · 已完成 " + sheetId + " 张板，剩余 " + unplaced.Count + " 件");
                    }

                    full.TotalInstances = selection.Parts.Count;
                    full.PlacedInstances = full.Placements.Count;
                    // Counted from the highest SheetId, so an unused number in between still
                    // counts as a sheet.
                    full.SheetCount = full.Placements.Count > 0 ? full.Placements.Max(p => p.SheetId) + 1 : 0;
                    full.ElapsedMs = total.ElapsedMilliseconds;
                    full.Warnings = warnings;
                    // Added after the list is assigned to full.Warnings; both refer to the same
                    // list, so the warning still appears in the result.
                    if (full.PlacedInstances < fit.Count) warnings.Add("有 " + (fit.Count - full.PlacedInstances) + " 件未能排入");
                    return full;
                }
                finally
                {
                    Busy = false;
                }
            }
        }

        /// <summary>
        /// Copies every option but gives each single-sheet pass a shorter budget: TimeSeconds is
        /// halved and clamped to 1..2.5 (10 gives 2.5, 1 gives 1), and RunDurationSeconds is
        /// clamped without halving. The seed is offset by sheet index so each sheet searches
        /// differently, and a negative seed becomes the index itself. One start, final compaction
        /// level 2, gap filling and maximum single-sheet fill are forced on, and sequential sheets
        /// are forced off.
        /// </summary>
        private static NestRunOptions CloneForSheet(NestRunOptions o, int sheetIndex)
        {
            return new NestRunOptions
            {
                SheetWidth = o.SheetWidth,
                SheetHeight = o.SheetHeight,
                Margin = o.Margin,
                Spacing = o.Spacing,
                Rotations = o.Rotations,
                AngleStep = o.AngleStep,
                SearchMode = o.SearchMode,
                TimeSeconds = Math.Min(2.5, Math.Max(1.0, o.TimeSeconds / 2.0)),
                Generations = o.Generations,
                UseHoles = o.UseHoles,
                HighPerformance = o.HighPerformance,
                Seed = o.Seed >= 0 ? o.Seed + sheetIndex : sheetIndex,
                XFirst = o.XFirst,
                PoleMax = o.PoleMax,
                FinalCompactLevel = 2,
                NStarts = 1,
                FillGaps = true,
                OneSheetMaxFill = true,
                SequentialSheets = false,
                OriginMode = o.OriginMode,
                ObjectiveMode = o.ObjectiveMode,
                RotationModeIndex = o.RotationModeIndex,
                NestingDirection = o.NestingDirection,
                RepeatPreference = o.RepeatPreference,
                BestResultMode = o.BestResultMode,
                MaximumIterations = o.MaximumIterations,
                LocalMaximumIterations = o.LocalMaximumIterations,
                RunDurationSeconds = Math.Min(2.5, Math.Max(1.0, o.RunDurationSeconds)),
                HighConsumption = o.HighConsumption,
                FloatingMode = o.FloatingMode,
                SheetGrainDirection = o.SheetGrainDirection,
                ShearNestingGap = o.ShearNestingGap,
                ShearNestingMode = o.ShearNestingMode,
                ShearNestingSheetEdgeRepulse = o.ShearNestingSheetEdgeRepulse,
                NoMixPreference = o.NoMixPreference,
                NoSheetMixPreference = o.NoSheetMixPreference,
                FillLastNestingStrategy = o.FillLastNestingStrategy,
                StrictPrioritiesOnParts = o.StrictPrioritiesOnParts,
                PriorityInterpenetration = o.PriorityInterpenetration,
                PriorityInterpenetrationStrength = o.PriorityInterpenetrationStrength,
                ReorganizeLongestPartNearOrigin = o.ReorganizeLongestPartNearOrigin,
                ReorganizeBiggestPartNearOrigin = o.ReorganizeBiggestPartNearOrigin,
                LocalEngine = o.LocalEngine,
                MoveObjects = o.MoveObjects,
                OutputLog = o.OutputLog,
                AddLegend = o.AddLegend,
                LegendSuffix = o.LegendSuffix,
                LegendFontSize = o.LegendFontSize
            };
        }

        /// <summary>
        /// Checks the bounding box unturned first, then turned 90 degrees when rotations is 0 or
        /// below, or 2 or more; with rotations 1, a 600x300 part on a 400x700 area is rejected
        /// although 300x600 would fit.
        /// </summary>
        private static bool CanFit(NestPart part, double w, double h, int rotations)
        {
            double pw = part.Width, ph = part.Height;
            if (pw <= w && ph <= h) return true;
            return (rotations >= 2 || rotations <= 0) && ph <= w && pw <= h;
        }

        /// <summary>
        /// Uses only the unturned bounding box, so a part that fits only when turned returns null
        /// here.
        /// </summary>
        private static NestPlacement PlaceSingle(NestPart part, NestRunOptions o, int sheetId)
        {
            double w = o.SheetWidth - o.Margin * 2.0;
            double h = o.SheetHeight - o.Margin * 2.0;
            double pw = part.Width, ph = part.Height;
            if (pw > w || ph > h) return null;
            double l, b, r, t;
            NestGeometry.RotatedBounds(part, 0, out l, out b, out r, out t);
            // Shifts the angle-0 bounds so their lower-left corner sits on the margin; PartIndex 0
            // is replaced by the caller with the selection index.
            return new NestPlacement { PartIndex = 0, Angle = 0, SheetId = sheetId, Tx = o.Margin - l, Ty = o.Margin - b };
        }

        public int Apply(Corel.Interop.VGCore.Application app, NestResult result, bool keepOriginal, out string error)
        {
            // Forwards to the five-argument Apply overload with null as the fourth argument.
            return Apply(app, result, keepOriginal, null, out error);
        }

    }
}
