using System;
using System.Collections.Generic;
using System.Diagnostics;
using Clipper2Lib;
using Start.Nesting.Cns;

namespace Start
{
    internal enum NestSearchMode
    {
        ByCount,
        ByTime
    }

    /// <summary>
    /// NestService 的单轮排版：把零件交给 CnsEngine 跑一轮，结果最多用 sheets 张板。
    /// PartIndex 指向传入的 parts。
    /// </summary>
    internal static class NestCore
    {
        public static NestResult SolveOnePass(List<NestPart> parts, int sheets, NestRunOptions options, Func<bool> cancel, Action<NestResult> progress = null)
        {
            if (parts == null || parts.Count == 0) throw new InvalidOperationException("没有可排版的零件");
            var watch = Stopwatch.StartNew();
            var settings = new CnsSettings
            {
                SheetWidthMm = options.SheetWidth,
                SheetHeightMm = options.SheetHeight,
                SheetMarginMm = options.Margin,
                PartSpacingMm = options.Spacing,
                SheetCount = sheets,
                Origin = (CnsOrigin)options.OriginMode,
                Objective = (CnsObjective)options.ObjectiveMode,
                BestResult = (CnsBestResult)options.BestResultMode,
                RotationMode = -1,
                AngleStep = AngleStep(options),
                AllowFlip = options.AllowMirror,
                RunDurationSeconds = options.RunDurationSeconds,
                MaximumIterations = options.MaximumIterations,
                LocalMaximumIterations = options.LocalMaximumIterations,
                WithHole = options.UseHoles,
                MoveObjects = options.MoveObjects,
                Seed = options.Seed,
                NestingDirection = options.NestingDirection,
                HighConsumption = options.HighConsumption,
                FloatingMode = options.FloatingMode,
                SheetGrainDirection = options.SheetGrainDirection,
                ShearNestingGapMm = options.ShearNestingGap,
                ShearNestingMode = options.ShearNestingMode,
                ShearNestingSheetEdgeRepulse = options.ShearNestingSheetEdgeRepulse,
                NoMixPreference = options.NoMixPreference,
                NoSheetMixPreference = options.NoSheetMixPreference,
                FillLastNestingStrategy = options.FillLastNestingStrategy,
                StrictPrioritiesOnParts = options.StrictPrioritiesOnParts,
                PriorityInterpenetration = options.PriorityInterpenetration,
                PriorityInterpenetrationStrength = options.PriorityInterpenetrationStrength,
                ReorganizeLongestPartNearOrigin = options.ReorganizeLongestPartNearOrigin,
                ReorganizeBiggestPartNearOrigin = options.ReorganizeBiggestPartNearOrigin,
                AddLegend = options.AddLegend,
                OutputLog = options.OutputLog,
                LegendSuffix = options.LegendSuffix,
                LocalEngine = options.LocalEngine
            };

            var problem = new CnsProblem();
            for (int i = 0; i < parts.Count; i++)
            {
                NestPart p = parts[i];
                var path = new Path64();
                for (int k = 0; k < p.Outer.Count; k++) path.Add(new Point64(CnsGeom.U(p.Outer[k].X), CnsGeom.U(p.Outer[k].Y)));
                problem.Parts.Add(new CnsPart
                {
                    Id = i,
                    Name = p.Name,
                    Shape = new Paths64 { path },
                    AreaMm2 = NestResult.MaterialArea(p),
                    WidthMm = p.Width,
                    HeightMm = p.Height
                });
            }
            for (int s = 0; s < Math.Max(1, sheets); s++)
                problem.Sheets.Add(new CnsSheet { Id = s, WidthMm = options.SheetWidth, HeightMm = options.SheetHeight, MarginMm = options.Margin });

            Action<CnsSolution> partial = null;
            if (progress != null) partial = sol => progress(ToResult(sol, parts, sheets, options, watch, cancel));
            CnsEngineResult run = CnsEngine.Run(problem, settings, new CnsParameters(), cancel, partial);
            return ToResult(run.Best, parts, sheets, options, watch, cancel);
        }

        /// <summary>
        /// 角度步长：Rotations 个方向均分一圈（4 → 90°，24 → 15°），AngleStep 更大时取 AngleStep。
        /// </summary>
        internal static double AngleStep(NestRunOptions o)
        {
            return Math.Max(o.AngleStep, 360.0 / Math.Max(1, o.Rotations));
        }

        private static NestResult ToResult(CnsSolution sol, List<NestPart> parts, int sheets, NestRunOptions o, Stopwatch watch, Func<bool> cancel)
        {
            var r = new NestResult
            {
                Parts = parts,
                RequestedSheets = sheets,
                TotalInstances = parts.Count,
                Sheet = new NestSheetSpec
                {
                    Width = o.SheetWidth, Height = o.SheetHeight, Margin = o.Margin, Spacing = o.Spacing,
                    Outline = o.SheetOutline, Holes = o.SheetHoles ?? new List<List<NestPoint>>(), SourceShape = o.SheetSource
                }
            };
            if (sol != null)
            {
                for (int i = 0; i < sol.Pieces.Count; i++)
                {
                    CnsPiece pc = sol.Pieces[i];
                    // 超出本轮张数的件算未排
                    if (pc.SheetId >= Math.Max(1, sheets)) continue;
                    // 引擎坐标从边距内侧算起，NestPlacement 从板边算起
                    r.Placements.Add(new NestPlacement
                    {
                        PartIndex = pc.Variant.Part.Id,
                        Angle = pc.Variant.Angle,
                        Tx = o.Margin + CnsGeom.Mm(pc.X),
                        Ty = o.Margin + CnsGeom.Mm(pc.Y),
                        SheetId = pc.SheetId
                    });
                    if (pc.SheetId + 1 > r.SheetCount) r.SheetCount = pc.SheetId + 1;
                }
            }
            r.PlacedInstances = r.Placements.Count;
            r.ElapsedMs = watch.ElapsedMilliseconds;
            r.Canceled = cancel != null && cancel();
            return r;
        }
    }
}
