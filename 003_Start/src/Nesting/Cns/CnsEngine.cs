/*
 * Runs the nesting search as one or more parallel workers and keeps the best layout any of them
 * finds. Run optionally throttles the progress callback, and RunCore checks the input, starts the
 * workers and merges their results under a lock. Each worker builds its own context with a seeded
 * random source, cache, database and variants. It then loops, choosing a packing strategy from the
 * iteration number and settings, dropping empty, invalid or non-positive candidates, and keeping
 * the best by a jittered comparison. After the loop it compacts or shifts the winner, or falls
 * back to a plain pack if nothing was accepted. Rectangle and Tiling are shelf packers working on
 * bounding boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Start.Nesting.Cns
{
    /// <summary>
    /// 套料主循环：多个线程各自搜索，取其中最优解。
    /// </summary>
    internal static class CnsEngine
    {
        public static CnsEngineResult Run(CnsProblem problem, CnsSettings settings,
            CnsParameters p, Func<bool> canceled)
        {
            // Runs without progress reporting.
            return Run(problem, settings, p, canceled, null);
        }

        public static CnsEngineResult Run(CnsProblem problem, CnsSettings settings,
            CnsParameters p, Func<bool> canceled, Action<CnsSolution> onPartial)
        {
            Action<CnsSolution> reporter = null;
            if (onPartial != null)
            {
                // The gate and last timestamp are captured once and shared by every call to the
                // reporter, so the 200 ms throttle holds across threads.
                object gate = new object();
                DateTime last = DateTime.MinValue;
                reporter = sol =>
                {
                    lock (gate)
                    {
                        // A call arriving within 200 ms of the last one passed on is dropped, e.g.
                        // calls at 0, 150 and 250 ms forward only the first and third.
                        if ((DateTime.Now - last).TotalMilliseconds < 200) return;
                        last = DateTime.Now;
                    }
                    // The callback runs outside the lock, and any exception it throws is swallowed
                    // so a failing progress handler does not end the worker.
                    try { onPartial(sol); } catch { }
                };
            }
            return RunCore(problem, settings, p, canceled, reporter);
        }

        static CnsEngineResult RunCore(CnsProblem problem, CnsSettings settings,
            CnsParameters parameters, Func<bool> canceled, Action<CnsSolution> reporter)
        {
            var result = new CnsEngineResult();
            // The result object is created before these checks but is discarded when one of them
            // throws.
            if (problem == null || problem.Parts.Count == 0)
                throw new InvalidOperationException("没有可排版的零件");
            if (problem.Sheets.Count == 0)
                throw new InvalidOperationException("没有板材");

            int workers = 1;
            // Parallel workers need both the flag and a thread limit above 1; the count is capped
            // at cores minus one, e.g. 8 cores and a limit of 16 give 7, and at least 1 is kept.
            if (parameters.B("enable_multi_thread") && parameters.I("nb_max_threads") > 1)
            {
                workers = Math.Max(1, Math.Min(parameters.I("nb_max_threads"),
                    Environment.ProcessorCount - 1));
            }

            // 充分利用材料时至少使用多线程。
            if (settings.HighConsumption)
                workers = Math.Max(workers, Math.Min(4, Environment.ProcessorCount - 1));

            CnsSolution best = null;
            double bestScore = 0;
            object lockObj = new object();
            int totalIter = 0;

            DateTime t0 = DateTime.Now;
            var tasks = new List<Task>();
            for (int w = 0; w < workers; w++)
            {
                int workerIndex = w;
                tasks.Add(Task.Run(() =>
                {
                    var outcome = RunWorker(problem, settings, parameters, canceled,
                        workerIndex, workers, reporter);
                    // Workers finish concurrently, so the shared best, its score and the iteration
                    // total change only inside this lock.
                    lock (lockObj)
                    {
                        // Compares with weight 1.0, so merging uses no random jitter.
                        if (outcome.Best != null && CnsEvaluator.IsBetter(best, outcome.Best, 1.0))
                        {
                            best = outcome.Best;
                            bestScore = outcome.Score;
                        }
                        totalIter += outcome.Iterations;
                    }
                }));
            }
            // An exception thrown in any worker surfaces here as an AggregateException.
            Task.WaitAll(tasks.ToArray());

            if (best == null)
            {
                // 至少给出一个可用解
                var ctx = MakeContext(problem, settings, parameters, canceled, 0, 1, null);
                var instances = CnsPacker.Instances(problem);
                CnsPacker.SortByArea(problem, instances, ctx.Rng, false);
                best = CnsPacker.Pack(ctx, instances, 0, false);
                bestScore = CnsEvaluator.Evaluate(problem, best);
            }
            // Recomputes derived fields of the chosen layout before its counts are copied into the
            // result.
            CnsEvaluator.Fill(problem, best, false);

            result.Best = best;
            result.Iterations = totalIter;
            result.Seconds = (DateTime.Now - t0).TotalSeconds;
            // Total counts every instance, so Placed being smaller shows that parts were left out.
            result.Total = CnsPacker.Instances(problem).Count;
            result.Placed = best.Pieces.Count;
            result.Log.Add(string.Format(
                "workers={0} iter={1} bestSheets={2} score={3:0.0000}",
                workers, totalIter, best.SheetCount, bestScore));
            return result;
        }

        static CnsContext MakeContext(CnsProblem problem, CnsSettings settings,
            CnsParameters p, Func<bool> canceled, int workerIndex, int workers,
            Action<CnsSolution> reporter)
        {
            // A fixed seed gives each worker a distinct seed that is the same on every run, e.g.
            // Seed 5 for worker 2 gives 5 + 2 × 7919 = 15843. A negative seed is built from the
            // tick count instead.
            uint seed = settings.Seed >= 0
                ? (uint)(settings.Seed + workerIndex * 7919)
                : (uint)(Environment.TickCount + workerIndex * 104729 + 1);
            // Each context owns its random source, cache, database and variants, so workers share
            // only the problem, settings, parameters, cancel callback and reporter. The budget is
            // counted from this context's own StartTime and is never below 0.5 s, and at least one
            // iteration is allowed.
            var ctx = new CnsContext
            {
                Problem = problem,
                Params = p,
                Settings = settings,
                Rng = new CnsRandom(seed),
                Cache = new CnsNfpCache(),
                Database = null,           // 下方统一建
                GapMm = settings.GapMm,
                MaxIterations = Math.Max(1, settings.MaximumIterations),
                StartTime = DateTime.Now,
                BudgetSeconds = Math.Max(0.5, settings.RunDurationSeconds),
                Canceled = canceled,
            };
            // 仅 0 号线程上报进度。
            ctx.OnPartial = workerIndex == 0 ? reporter : null;
            // The database is built after the context exists so it can draw from the same random
            // source.
            ctx.Database = new CnsDatabase(ctx.Rng);
            ctx.Variants = CnsVariantBuilder.Build(problem, settings, settings.GapMm);
            return ctx;
        }

        /// <summary>
        /// 单个搜索线程的主循环。
        /// </summary>
        static WorkerOutcome RunWorker(CnsProblem problem, CnsSettings settings,
            CnsParameters p, Func<bool> canceled, int workerIndex, int workers,
            Action<CnsSolution> reporter)
        {
            var ctx = MakeContext(problem, settings, p, canceled, workerIndex, workers, reporter);
            var instances = CnsPacker.Instances(problem);
            // The base order is area order without randomization; strategies that reorder work on
            // copies of this list.
            CnsPacker.SortByArea(problem, instances, ctx.Rng, false);

            var outcome = new WorkerOutcome();
            double stall = 0;
            int unimproved = 0;
            // The stall limit is 60 × "database_relax_every" but never below 50, e.g. a value of 2
            // gives 120 and 0 gives 50.
            int termination = Math.Max(50, p.I("database_relax_every") * 60);

            for (int iter = 0; iter < ctx.MaxIterations; iter++)
            {
                if (ctx.StopRequested()) break;
                ctx.Iteration = iter;
                // Counts every pass that starts, including those whose candidate is later dropped.
                outcome.Iterations = iter + 1;

                CnsSolution cand = null;
                // Branch order decides the strategy. A forced engine wins; then greedy runs for
                // the first "nb_iterations_first" passes; then shelf tiling up to
                // "nb_iterations_before_tiling" + 3; then wide beam search in high-consumption
                // mode. After that, every 7th pass is a narrow beam, every 5th pass that is not a
                // multiple of 7 is Rectangle (35 goes to the beam), and the rest are randomized
                // greedy.
                if (ctx.Settings.LocalEngine > 0)
                {
                    cand = ByEngineId(ctx, ctx.Settings.LocalEngine, instances, iter);
                }
                else if (iter < p.I("nb_iterations_first"))
                {
                    // Passing iter as mode cycles the greedy sort order through iter % 4, e.g.
                    // pass 5 sorts by height with randomization, while passes divisible by 3 keep
                    // the order fixed.
                    cand = NestGreedy(ctx, instances, iter, iter % 3 != 0, iter, true);
                }
                else if (iter < p.I("nb_iterations_before_tiling") + 3)
                {
                    cand = Tiling(ctx, instances, iter);
                }
                else if (ctx.Settings.HighConsumption
                         && iter >= p.I("nb_iterations_before_beam_advanced"))
                {
                    cand = CnsPacker.PackBeam(ctx, instances,
                        p.I("beam_advanced_width"), iter);
                }
                else if (iter >= p.I("nb_iterations_before_enlarge") && iter % 7 == 0)
                {
                    // Beam width is capped at 4 here.
                    cand = CnsPacker.PackBeam(ctx, instances,
                        Math.Min(4, p.I("beam_width")), iter);
                }
                else if (iter % 5 == 0)
                {
                    cand = Rectangle(ctx, instances, iter);
                }
                else
                {
                    cand = NestGreedy(ctx, instances, iter, true, iter, true);
                }
                if (cand == null || cand.Pieces.Count == 0) continue;
                if (!CnsPacker.IsValid(cand)) continue;

                stall = ctx.SlackThreshold(stall);
                if (!AcceptByRatio(ctx, cand, stall)) continue;

                double score = CnsEvaluator.Evaluate(problem, cand);
                // Only candidates with a positive score go on to comparison and into the database.
                if (score <= 0) continue;

                // Fill runs before the comparison so the candidate's derived totals are current
                // when IsBetter reads them.
                CnsEvaluator.Fill(problem, cand, false);
                double radius = ctx.JitterRadius();
                // The weight spreads around 1.0 by up to the radius; a radius of 0 gives 1.0, the
                // same weight used when merging workers.
                double jitter = ctx.JitterWeight(radius);
                if (CnsEvaluator.IsBetter(outcome.Best, cand, jitter))
                {
                    outcome.Best = cand;
                    outcome.Score = score;
                    unimproved = 0;
                    // Trace lines are written only when the environment variable CNS_DEBUG is
                    // exactly "1".
                    if (Environment.GetEnvironmentVariable("CNS_DEBUG") == "1")
                        Console.WriteLine(string.Format(
                            "ACC sheets={0} count={1} ratio={2:0.000} w={3:0.000}",
                            cand.SheetCount, cand.Count, cand.TotalRatio, jitter));
                }
                else
                {
                    unimproved++;
                    if (Environment.GetEnvironmentVariable("CNS_DEBUG") == "1")
                        Console.WriteLine(string.Format(
                            "REJ sheets={0} (inc={1}) count={2} ratio={3:0.000} incRatio={4:0.000} w={5:0.000}",
                            cand.SheetCount, outcome.Best?.SheetCount, cand.Count,
                            cand.TotalRatio,
                            outcome.Best != null ? outcome.Best.TotalRatio : 0.0, jitter));
                }

                if (p.B("enable_database"))
                    ctx.Database.Add(cand, score, p.B("limited") && (iter % 4) == 0);

                // 终止判据
                if (p.B("stable_results") && unimproved > termination)
                    break;
                // StopFast stops after half the limit, e.g. 26 unimproved passes when the limit is
                // 50.
                if (ctx.Settings.BestResult == CnsBestResult.StopFast && unimproved > termination / 2)
                    break;
                // Any mode other than DoNotStop stops after twice the limit, but only once more
                // than 100 passes have run.
                if (ctx.Settings.BestResult != CnsBestResult.DoNotStop
                    && unimproved > termination * 2 && iter > 100)
                    break;
            }

            if (outcome.Best != null)
            {
                // Post-processing is skipped while strip packing is on. Compaction runs before the
                // origin shift, and the layout is then refilled and rescored because piece
                // positions may have moved.
                if (p.B("enable_last_compaction") && !CnsPacker.UseStrips)
                    outcome.Best = Postop(ctx, outcome.Best, true);
                if (p.B("enable_last_postop") && !CnsPacker.UseStrips)
                    outcome.Best = Postop(ctx, outcome.Best, false);
                CnsEvaluator.Fill(ctx.Problem, outcome.Best, false);
                outcome.Score = CnsEvaluator.Evaluate(ctx.Problem, outcome.Best);
                if (Environment.GetEnvironmentVariable("CNS_DEBUG") == "1")
                    Console.WriteLine(string.Format("WORKER-END sheets={0} pieces={1} strips={2}",
                        outcome.Best.SheetCount, outcome.Best.Count, CnsPacker.UseStrips));
            }
            if (outcome.Best == null)
            {
                // With nothing accepted, the worker returns a plain mode-0 pack in area order, so
                // it reports a layout.
                var inst = CnsPacker.Instances(problem);
                CnsPacker.SortByArea(problem, inst, ctx.Rng, false);
                outcome.Best = CnsPacker.Pack(ctx, inst, 0, false);
                outcome.Score = CnsEvaluator.Evaluate(problem, outcome.Best);
            }
            return outcome;
        }

        /// <summary>
        /// Gives sheet area times sheet count divided by placed part area, e.g. 2 sheets of
        /// 1,000,000 mm² holding 1,600,000 mm² of parts give 1.25. It uses the best's sheet count
        /// when a best is given, and returns 1.0 when part or sheet area is not positive.
        /// </summary>
        static double SheetRatio(CnsProblem problem, CnsSolution cand, CnsSolution best)
        {
            double area = 0;
            for (int i = 0; i < cand.Pieces.Count; i++)
                area += cand.Pieces[i].Variant.AreaMm2;
            if (area <= 0) return 1.0;
            int s = best != null ? Math.Max(1, best.SheetCount) : Math.Max(1, cand.SheetCount);
            double sa = problem.SheetArea(0);
            if (sa <= 0) return 1.0;
            return s * sa / area;   // 越小越好
        }

        /// <summary>
        /// Several ids map to the same strategy. Greedy runs here use mode 0, so the sort order
        /// does not cycle, and beam runs pass 0 as their iteration.
        /// </summary>
        static CnsSolution ByEngineId(CnsContext ctx, int id,
            List<int> instances, int iter)
        {
            switch (id)
            {
                case 1: return NestGreedy(ctx, instances, iter, false, 0, true);
                case 2: return NestGreedy(ctx, instances, iter, true, 0, true);
                case 3: return Tiling(ctx, instances, iter);
                case 4: return Rectangle(ctx, instances, iter);
                case 5: return CnsPacker.PackBeam(ctx, instances, 2, 0);
                case 6: return CnsPacker.PackBeam(ctx, instances, 4, 0);
                case 7: return NestGreedy(ctx, instances, iter, true, 0, true);
                case 8: return NestGreedy(ctx, instances, iter, false, 0, true);
                case 9: return NestGreedy(ctx, instances, iter, false, 0, true);
                case 10: return Tiling(ctx, instances, iter);
                case 11: return Rectangle(ctx, instances, iter);
                case 12: return CnsPacker.PackBeam(ctx, instances, 3, 0);
            }
            // 其它编号：随机贪心后压实
            return Postop(ctx, NestGreedy(ctx, instances, iter, true, 0, true), true);
        }

        /// <summary>
        /// 板材总面积与零件面积之比不低于阈值时接受；阈值不大于 0 时总是接受。
        /// </summary>
        static bool AcceptByRatio(CnsContext ctx, CnsSolution sol, double threshold)
        {
            // Uses the first sheet's full size, or 1 mm² without sheets, e.g. 2 sheets of 1200 ×
            // 2400 over 4,000,000 mm² of parts give 1.44. A candidate with no part area is
            // rejected whenever a threshold is set.
            if (threshold <= 0) return true;
            double area = 0;
            for (int i = 0; i < sol.Pieces.Count; i++)
                area += sol.Pieces[i].Variant.AreaMm2;
            if (area <= 0) return false;
            var sheet = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0] : null;
            double sheetArea = sheet == null ? 1.0 : sheet.WidthMm * sheet.HeightMm;
            return sheetArea * Math.Max(1, sol.SheetCount) / area >= threshold;
        }

        static CnsSolution NestGreedy(CnsContext ctx, List<int> instances,
            int iter, bool randomize, int mode = 0, bool fill = true)
        {
            // Works on a copy so the caller's base order stays unchanged.
            var sorted = new List<int>(instances);
            CnsPacker.SortByArea(ctx.Problem, sorted, ctx.Rng, randomize);
            if (randomize && sorted.Count > 4)
            {
                // Reverses a run between two random positions, capped at 24 items, e.g. i1 = 3 and
                // i2 = 10 reverse the 8 items 3 to 10. The list is left as it was when both draws
                // match.
                int half = 24;
                int i1 = ctx.Rng.NextIndex(sorted.Count);
                int i2 = ctx.Rng.NextIndex(sorted.Count);
                if (i1 > i2) { int t = i1; i1 = i2; i2 = t; }
                var seg = sorted.GetRange(i1, Math.Min(half, i2 - i1 + 1));
                seg.Reverse();
                sorted.RemoveRange(i1, seg.Count);
                sorted.InsertRange(i1, seg);
            }
            int strategyMode = Math.Abs(mode) % 4;
            // Modes 1 to 3 fully re-sort the list, so the random order above mainly shapes mode 0.
            // Only the angle-0 variant bounds are used.
            if (strategyMode == 1 || strategyMode == 2)
            {
                bool byHeight = strategyMode == 1;
                sorted.Sort((a, b) =>
                {
                    long wa = byHeight ? ctx.Variants[a][0].BoundsH : ctx.Variants[a][0].BoundsW;
                    long wb = byHeight ? ctx.Variants[b][0].BoundsH : ctx.Variants[b][0].BoundsW;
                    // Sorts descending by height (mode 1) or width (mode 2), and larger area first
                    // on ties.
                    if (wa != wb) return wb.CompareTo(wa);
                    return ctx.Problem.Parts[b].AreaMm2.CompareTo(ctx.Problem.Parts[a].AreaMm2);
                });
            }
            else if (strategyMode == 3)
            {
                sorted.Sort((a, b) =>
                {
                    // Area is scaled by 0.001 and added to both bound sizes, with larger totals
                    // placed first.
                    double sa = ctx.Problem.Parts[a].AreaMm2 * 0.001
                        + ctx.Variants[a][0].BoundsH + ctx.Variants[a][0].BoundsW;
                    double sb = ctx.Problem.Parts[b].AreaMm2 * 0.001
                        + ctx.Variants[b][0].BoundsH + ctx.Variants[b][0].BoundsW;
                    return sb.CompareTo(sa);   // 降序
                });
            }
            // Rotation modes of 4 and above, the stepped-angle range, pack parts in pairs.
            bool inPairs = ctx.Settings.RotationMode >= 4;
            int computedMode = Math.Abs(mode);
            // The static packer flags are checked in order: tiling, then strips, then buckets.
            // Without fill a plain pack runs, and the full mode is passed on, not the mode % 4.
            if (fill
                && CnsPacker.UseTiling)
            {
                return CnsTiling.PackTiling(ctx, sorted, computedMode,
                    inPairs, CnsPacker.TilingWindmill);
            }
            if (fill && CnsPacker.UseStrips)
            {
                return CnsPacker.PackStrips(ctx, sorted, computedMode, inPairs);
            }
            if (fill && CnsPacker.UseBuckets)
            {
                return CnsPacker.PackBuckets(ctx, sorted, computedMode, inPairs);
            }
            if (!fill)
                return CnsPacker.Pack(ctx, sorted, computedMode, inPairs);
            return CnsPacker.PackFill(ctx, sorted, computedMode, inPairs);
        }

        /// <summary>
        /// Places angle-0 bounding boxes in rows, tallest first and widest first on equal height. A
        /// row wraps when the next box would pass the usable width and a new sheet starts when it
        /// would pass the usable height. Boxes larger than the usable area are skipped and left
        /// unplaced.
        /// </summary>
        static CnsSolution Rectangle(CnsContext ctx, List<int> instances, int iter)
        {
            var sol = new CnsSolution { Problem = ctx.Problem, Strategy = "Rectangle" };
            var sh = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0]
                : new CnsSheet { WidthMm = 1200, HeightMm = 2400 };
            int usableW = (int)CnsGeom.U(sh.WidthMm - 2 * sh.MarginMm);
            int usableH = (int)CnsGeom.U(sh.HeightMm - 2 * sh.MarginMm);
            int sheetIndex = 0, curX = 0, curY = 0, rowH = 0;

            var sorted = new List<int>(instances);
            sorted.Sort((a, b) =>
            {
                var va = ctx.Variants[a][0];
                var vb = ctx.Variants[b][0];
                if (vb.BoundsH == va.BoundsH) return vb.BoundsW.CompareTo(va.BoundsW);
                return vb.BoundsH.CompareTo(va.BoundsH);
            });
            int gap = (int)CnsGeom.U(ctx.GapMm);
            for (int idx = 0; idx < sorted.Count; idx++)
            {
                var v = ctx.Variants[sorted[idx]][0];
                int w = (int)v.BoundsW, h = (int)v.BoundsH;
                if (w <= usableW && h <= usableH)
                {
                    // E.g. a usable width of 1000, gap 10 and boxes 400 wide give x = 0 and 410;
                    // the third box wraps to a new row.
                    if (curX + w > usableW) { curX = 0; curY += rowH + gap; rowH = 0; }
                    if (curY + h > usableH) { sheetIndex++; curX = 0; curY = 0; rowH = 0; }
                    // Each piece gets a fresh single-piece sheet state, so spacing comes from the
                    // row arithmetic alone.
                    var st = new CnsSheetState(
                        new CnsSheet { Id = sheetIndex, WidthMm = sh.WidthMm, HeightMm = sh.HeightMm, MarginMm = sh.MarginMm },
                        sheetIndex, ctx.GapMm);
                    var piece = CnsPlacement.MakePiece(st, v, curX, curY);
                    st.Add(piece);
                    sol.Pieces.Add(piece);
                    curX += w + gap;
                    if (h > rowH) rowH = h;
                }
            }
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            CnsPacker.StampKey(sol);
            return sol;
        }

        /// <summary>按面积排序后逐行从左向右推入。</summary>
        static CnsSolution Tiling(CnsContext ctx, List<int> instances, int iter)
        {
            var sol = new CnsSolution { Problem = ctx.Problem, Strategy = "Tiling" };
            var sh = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0]
                : new CnsSheet { WidthMm = 1200, HeightMm = 2400 };
            int usableW = (int)CnsGeom.U(sh.WidthMm - 2 * sh.MarginMm);
            int usableH = (int)CnsGeom.U(sh.HeightMm - 2 * sh.MarginMm);
            int gap = (int)CnsGeom.U(ctx.GapMm);
            var sorted = new List<int>(instances);
            // Same row placement as Rectangle; only the order differs, coming from the non-random
            // area sort.
            CnsPacker.SortByArea(ctx.Problem, sorted, ctx.Rng, false);
            int sheetIndex = 0, curX = 0, curY = 0, rowH = 0;
            for (int idx = 0; idx < sorted.Count; idx++)
            {
                var v = ctx.Variants[sorted[idx]][0];
                int w = (int)v.BoundsW, h = (int)v.BoundsH;
                if (w <= usableW && h <= usableH)
                {
                    if (curX + w > usableW) { curX = 0; curY += rowH + gap; rowH = 0; }
                    if (curY + h > usableH) { sheetIndex++; curX = 0; curY = 0; rowH = 0; }
                    var st = new CnsSheetState(
                        new CnsSheet { Id = sheetIndex, WidthMm = sh.WidthMm, HeightMm = sh.HeightMm, MarginMm = sh.MarginMm },
                        sheetIndex, ctx.GapMm);
                    var piece = CnsPlacement.MakePiece(st, v, curX, curY);
                    st.Add(piece);
                    sol.Pieces.Add(piece);
                    curX += w + gap;
                    if (h > rowH) rowH = h;
                }
            }
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            CnsPacker.StampKey(sol);
            return sol;
        }

        /// <summary>
        /// 按板分组；compact=true 时压实，否则按设置把零件整体平移到原点。
        /// </summary>
        static CnsSolution Postop(CnsContext ctx, CnsSolution src, bool compact)
        {
            if (src == null) return null;
            // Works on a shallow clone and replaces its piece list, leaving the source's list
            // untouched.
            var sol = src.CloneShallow();
            // 按板拆分
            var per = new Dictionary<int, CnsSheetState>();
            var sh = ctx.Problem.Sheets.Count > 0 ? ctx.Problem.Sheets[0]
                : new CnsSheet { WidthMm = 1200, HeightMm = 2400 };
            for (int i = 0; i < sol.Pieces.Count; i++)
            {
                var p = sol.Pieces[i];
                if (!per.TryGetValue(p.SheetId, out var st))
                {
                    // Each sheet state is rebuilt with the first sheet's size and margin, keyed by
                    // the piece's sheet id.
                    st = new CnsSheetState(
                        new CnsSheet { Id = p.SheetId, WidthMm = sh.WidthMm, HeightMm = sh.HeightMm, MarginMm = sh.MarginMm },
                        p.SheetId, ctx.GapMm);
                    per[p.SheetId] = st;
                }
                st.Add(p);
            }
            var pieces = new List<CnsPiece>(sol.Pieces.Count);
            foreach (var kv in per)
            {
                var st = kv.Value;
                if (compact)
                {
                    CnsPlacement.Compact(st, ctx.Cache);
                }
                else if (ctx.Settings.ReorganizeBiggestPartNearOrigin
                    || ctx.Settings.ReorganizeLongestPartNearOrigin)
                {
                    // 整板平移，最小坐标贴齐原点
                    ShiftNearOrigin(st);
                }
                for (int i = 0; i < st.Pieces.Count; i++)
                    pieces.Add(st.Pieces[i]);
            }
            sol.Pieces = pieces;
            CnsEvaluator.Fill(ctx.Problem, sol, false);
            CnsPacker.StampKey(sol);
            return sol;
        }

        /// <summary>整板平移，使最小坐标贴齐原点。</summary>
        static void ShiftNearOrigin(CnsSheetState st)
        {
            if (st.Pieces.Count == 0) return;
            // E.g. with MinX 30 and MinY 12, a piece at (130, 40) moves to (100, 28); a sheet
            // already at the origin is left as is.
            long dx = st.MinX, dy = st.MinY;
            if (dx == 0 && dy == 0) return;
            var fresh = new List<CnsPiece>(st.Pieces.Count);
            for (int i = 0; i < st.Pieces.Count; i++)
            {
                var p = st.Pieces[i];
                // New pieces are built before the list is cleared, because they are made from the
                // old ones.
                fresh.Add(CnsPlacement.MakePiece(st, p.Variant, p.X - dx, p.Y - dy));
            }
            st.Pieces.Clear();
            // Bounds are reset to sentinels before re-adding, so they reflect only the moved
            // pieces.
            st.MinX = long.MaxValue; st.MinY = long.MaxValue;
            st.MaxX = long.MinValue; st.MaxY = long.MinValue;
            for (int i = 0; i < fresh.Count; i++)
                st.Add(fresh[i]);
        }

        /// <summary>
        /// One worker's result: its best layout, that layout's score, and how many passes it
        /// started.
        /// </summary>
        sealed class WorkerOutcome
        {
            public CnsSolution Best;
            public double Score;
            public int Iterations;
        }
    }
}
