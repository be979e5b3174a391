/*
 * Runs one nesting pass for the selected parts. It checks the inputs, sets aside parts that cannot
 * fit the usable sheet in either orientation, builds the allowed rotation angles, and calls
 * CNSCore.Solve. Each intermediate solution the kernel reports, and the final one, goes through
 * the same toResult mapping into a NestResult whose placements point back at indexes in
 * selection.Parts. Cancel sets a volatile flag that the kernel polls through a callback, and Solve
 * clears it at the start of each run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Start.Nesting.CnsKernel;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Start.Tests")]

namespace Start
{
    /// <summary>
    /// CNSNestPanel（nestfab / cnshigh）的排料服务：把选中零件交给 CNSCore.Solve，
    /// 结果整理成 NestResult 供预览与 NestService.Apply 使用。
    /// </summary>
    internal sealed class CNSNestService
    {
        private volatile bool _cancelRequested;

        public void Cancel() { _cancelRequested = true; }

        public NestResult Solve(NestSelectionData selection, NestRunOptions options, Action<string> status, Action<NestResult> progress)
        {
            _cancelRequested = false;
            var watch = Stopwatch.StartNew();
            if (selection == null || selection.Parts.Count == 0) throw new InvalidOperationException("没有可排版的零件");
            if (options.SheetWidth <= 0 || options.SheetHeight <= 0) throw new InvalidOperationException("板材尺寸必须大于 0");
            // The margin is removed on both sides; for example, a 1220-wide sheet with a 10 margin
            // leaves 1200.
            double usableW = options.SheetWidth - options.Margin * 2.0;
            double usableH = options.SheetHeight - options.Margin * 2.0;

            // 放不进板材的件不交给内核（内核会给它另开加大的板），记为未排
            var pieces = new List<CNSCore.Piece>();
            var warnings = new List<string>(selection.Warnings);
            int oversize = 0;
            for (int i = 0; i < selection.Parts.Count; i++)
            {
                NestPart p = selection.Parts[i];
                double s = options.Spacing;
                // Spacing is added once per axis, and a part fits if it fits either as is or
                // turned 90°. For example, with a usable area of 1200×2420 and spacing 5, a
                // 2000×1000 part fails as is but fits turned.
                bool fits = (p.Width + s <= usableW && p.Height + s <= usableH) || (p.Height + s <= usableW && p.Width + s <= usableH);
                // The Oversize flag is set on the shared part, which stays in Parts but gets no
                // placement.
                if (!fits) { p.Oversize = true; oversize++; continue; }
                var outer = new List<double[]>(p.Outer.Count);
                for (int k = 0; k < p.Outer.Count; k++) outer.Add(new[] { p.Outer[k].X, p.Outer[k].Y });
                // Pid is the index in selection.Parts, not in pieces, so placements map back to
                // the right part.
                pieces.Add(new CNSCore.Piece { Pid = i, W = p.Width, H = p.Height, Outer = outer });
            }
            if (oversize > 0) warnings.Add(oversize + " 件超出板材，未参与排版");

            var angles = new List<double>();
            double step = NestCore.AngleStep(options);
            // Angles start at 0 and go up by step while staying below 360; a step of 90 gives 0,
            // 90, 180 and 270, and the 1e-9 keeps a rounding result just under 360 out.
            for (int k = 0; k * step < 360.0 - 1e-9; k++) angles.Add(k * step);

            var sheet = new NestSheetSpec
            {
                Width = options.SheetWidth, Height = options.SheetHeight,
                Margin = options.Margin, Spacing = options.Spacing,
                Outline = options.SheetOutline, Holes = options.SheetHoles ?? new List<List<NestPoint>>(), SourceShape = options.SheetSource
            };
            Func<CNSCore.Solution, NestResult> toResult = sol =>
            {
                // TotalInstances counts every part, including oversize ones, so PlacedInstances
                // can be lower when parts were set aside.
                var r = new NestResult { Parts = selection.Parts, Sheet = sheet, TotalInstances = selection.Parts.Count, Warnings = warnings };
                for (int si = 0; si < sol.Sheets.Count; si++)
                {
                    foreach (CNSCore.P it in sol.Sheets[si].Items)
                        r.Placements.Add(new NestPlacement { PartIndex = it.Pid, Tx = it.X, Ty = it.Y, Angle = it.Rot, Flip = it.Flip, SheetId = si });
                }
                r.SheetCount = sol.Sheets.Count;
                r.RequestedSheets = r.SheetCount;
                r.PlacedInstances = r.Placements.Count;
                r.ElapsedMs = watch.ElapsedMilliseconds;
                // Canceled records the flag at the moment each result is built.
                r.Canceled = _cancelRequested;
                return r;
            };

            // This is checked after oversize parts are set aside, so a selection where nothing
            // fits fails here.
            if (pieces.Count == 0) throw new InvalidOperationException("所有零件都超出可用板材范围");
            if (status != null) status("正在排料…");
            Action<CNSCore.Solution> onSheet = null;
            // Each intermediate solution is converted in full before it is passed to progress.
            if (progress != null) onSheet = sol => progress(toResult(sol));
            // 面板按轮传 Seed = run*7919，内核以 seedBase/7919 选排序方案
            CNSCore.Solution best = CNSCore.Solve(pieces, options.SheetWidth, options.SheetHeight, options.Margin, options.Spacing,
                pieces.Count, options.TimeSeconds, options.MaximumIterations, angles,
                () => _cancelRequested, onSheet, options.Seed, options.NestingDirection);
            return toResult(best);
        }
    }
}
