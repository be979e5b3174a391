/*
 * Tests polygon nesting from start to finish against an in-process drawing Application. MakeApp
 * draws six selected parts, plus optional extra rectangles. NestService.ReadSelection turns the
 * selection into parts, and either CNSNestService or NestService.Solve places them on 200 x 160
 * sheets. CheckAndApply then rebuilds each placed outline with Placed, checks bounds, overlap and
 * gaps with Clipper2 and Gap, and calls Apply. It checks where each shape lands on the result
 * layer. Further tests cover output decorations, oversized parts, cancellation and preset
 * renaming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Corel.Interop.VGCore;
using Start;
using Xunit;

namespace Start.Tests
{
    public class NestingTests
    {
        /// <summary>
        /// The usable area of each sheet is 190 x 150 once the 5-unit margin is taken off both
        /// sides.
        /// </summary>
        const double SheetW = 200, SheetH = 160, Margin = 5, Spacing = 2;

        // Rectangles of several sizes, an L-shaped curve and a square frame (a curve with a hole wound
        // the other way), all selected.
        static Application MakeApp(params double[] extraRect)
        {
            var app = new Application();
            var doc = app.CreateDocument();
            var lay = doc.ActiveLayer;
            var shapes = new List<Shape>
            {
                lay.CreateRectangle2(0, 0, 100, 50),
                lay.CreateRectangle2(120, 0, 60, 60),
                lay.CreateRectangle2(0, 70, 80, 30),
                lay.CreateRectangle2(200, 0, 40, 120),
            };
            var l = app.CreateCurve(doc);
            var sp = l.CreateSubPath(300, 0);
            sp.AppendLineSegment(360, 0); sp.AppendLineSegment(360, 25); sp.AppendLineSegment(325, 25);
            sp.AppendLineSegment(325, 60); sp.AppendLineSegment(300, 60); sp.Closed = true;
            shapes.Add(lay.CreateCurve(l));
            var f = app.CreateCurve(doc);
            var o = f.CreateSubPath(400, 0);
            o.AppendLineSegment(470, 0); o.AppendLineSegment(470, 70); o.AppendLineSegment(400, 70); o.Closed = true;
            var h = f.CreateSubPath(415, 15);
            h.AppendLineSegment(415, 55); h.AppendLineSegment(455, 55); h.AppendLineSegment(455, 15); h.Closed = true;
            shapes.Add(lay.CreateCurve(f));
            // Reads extraRect as (width, height) pairs and ignores a trailing odd value. Pair k
            // sits at y = 300 + 100k, so that the extra rectangles stay clear of the six parts
            // above: the first pair at 300, the second at 400.
            for (int i = 0; i + 1 < extraRect.Length; i += 2) shapes.Add(lay.CreateRectangle2(0, 300 + i * 50, extraRect[i], extraRect[i + 1]));
            // Selects every shape, because ReadSelection reads the current selection.
            new ShapeRange(shapes).CreateSelection();
            return app;
        }

        /// <summary>
        /// Allows four rotations in 90° steps, runs one iteration in ByCount mode with seed 0, and
        /// stops each run after 1 second. Tests override single fields as they need.
        /// </summary>
        static NestRunOptions Options() => new NestRunOptions
        {
            SheetWidth = SheetW, SheetHeight = SheetH, Margin = Margin, Spacing = Spacing,
            Rotations = 4, AngleStep = 90, SearchMode = NestSearchMode.ByCount,
            TimeSeconds = 0, RunDurationSeconds = 1, MaximumIterations = 1, Seed = 0
        };

        // The part's outline as placed: flipped, rotated, its box's minimum corner at (Tx, Ty).
        static PathD Placed(NestResult r, NestPlacement pl)
        {
            // Flips by negating Y, then rotates by Angle degrees about the origin. For example,
            // (10, 5) at 90° with no flip becomes (-5, 10).
            var pts = r.Parts[pl.PartIndex].Outer.Select(p =>
            {
                double a = pl.Angle * Math.PI / 180, y = pl.Flip ? -p.Y : p.Y;
                return (x: p.X * Math.Cos(a) - y * Math.Sin(a), y: p.X * Math.Sin(a) + y * Math.Cos(a));
            }).ToList();
            // Shifts the outline so its box's minimum corner lands on (Tx, Ty). This matches what
            // Apply uses as a part's place.
            double mx = pts.Min(p => p.x), my = pts.Min(p => p.y);
            return new PathD(pts.Select(p => new PointD(p.x - mx + pl.Tx, p.y - my + pl.Ty)));
        }

        // Smallest distance between two outlines that do not overlap: a vertex of one to an edge of
        // the other.
        static double Gap(PathD a, PathD b)
        {
            // Stays double.MaxValue if either outline has no points.
            double gap = double.MaxValue;
            // Runs both directions, because the closest approach can be a vertex of either outline
            // against an edge of the other.
            foreach (var (pts, edges) in new[] { (a, b), (b, a) })
                for (int i = 0; i < edges.Count; i++)
                {
                    PointD u = edges[i], v = edges[(i + 1) % edges.Count];
                    double dx = v.x - u.x, dy = v.y - u.y, len = dx * dx + dy * dy;
                    foreach (var p in pts)
                    {
                        // Here t is where p projects onto edge u→v, clamped to [0, 1] so the
                        // nearest point stays on the segment. A zero-length edge uses u. For
                        // example, p = (3, 4) on edge (0, 0)→(10, 0) gives t = 0.3 and a distance
                        // of 4.
                        double t = len == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.x - u.x) * dx + (p.y - u.y) * dy) / len));
                        gap = Math.Min(gap, Math.Sqrt(Math.Pow(p.x - u.x - t * dx, 2) + Math.Pow(p.y - u.y - t * dy, 2)));
                    }
                }
            return gap;
        }

        // Every part placed once, inside the usable sheet, none overlapping; then Apply puts each
        // (moved original) on the new result layer at its place on its sheet. Returns the smallest
        // gap between two parts on one sheet.
        static double CheckAndApply(Application app, NestService svc, NestResult res, int parts, double margin = Margin)
        {
            Assert.Equal(parts, res.Placements.Count);
            // Sorting the part indices and comparing them to 0..parts-1 shows that each part is
            // placed exactly once, with none repeated or missing.
            Assert.Equal(Enumerable.Range(0, parts), res.Placements.Select(p => p.PartIndex).OrderBy(i => i));
            Assert.Equal(0, res.UnplacedCount);
            var polys = res.Placements.Select(pl => Placed(res, pl)).ToList();
            foreach (var poly in polys)
                Assert.All(poly, p => Assert.True(p.x >= margin - 0.01 && p.x <= SheetW - margin + 0.01 && p.y >= margin - 0.01 && p.y <= SheetH - margin + 0.01, "outside sheet"));
            double gap = double.MaxValue;
            for (int i = 0; i < polys.Count; i++)
                for (int j = i + 1; j < polys.Count; j++)
                {
                    // Parts on different sheets may share coordinates, so only pairs on the same
                    // sheet are compared. If no two parts share a sheet, the returned gap stays
                    // double.MaxValue.
                    if (res.Placements[i].SheetId != res.Placements[j].SheetId) continue;
                    // The area of the Clipper intersection must be about zero. Parts that merely
                    // touch give no area, so this tests overlap rather than contact.
                    double overlap = Clipper.Area(Clipper.Intersect(new PathsD { polys[i] }, new PathsD { polys[j] }, FillRule.NonZero));
                    Assert.True(Math.Abs(overlap) < 0.01, "parts " + i + " and " + j + " overlap");
                    gap = Math.Min(gap, Gap(polys[i], polys[j]));
                }

            // Apply is called with false and no output options, so no frame, legend or barcode is
            // added and the layer holds only the moved shapes.
            int applied = svc.Apply(app, res, false, null, out string error);
            Assert.Equal(parts, applied);
            var doc = app.ActiveDocument;
            var layer = doc.ActivePage.Layers.Cast<Layer>().Single(x => x.Name.StartsWith("异形排版结果"));
            Assert.Equal(parts, layer.Shapes.Count);
            double? ax = null, ay = null;
            for (int i = 0; i < res.Placements.Count; i++)
            {
                var pl = res.Placements[i];
                // SourceShape holds the original selected shape, which Apply moves onto the result
                // layer rather than copying.
                var s = (Shape)res.Parts[pl.PartIndex].SourceShape;
                Assert.Same(layer, s.Layer);
                // SheetOffset gives each sheet's offset in the document, so that shapes on sheet n
                // sit apart from those on sheet 0.
                NestOutput.SheetOffset(null, pl.SheetId, SheetW, SheetH, out double ox, out double oy);
                // Folds the placed outline into its box (x, y, r, t) = (min X, min Y, max X, max
                // Y).
                var box = polys[i].Aggregate((x: double.MaxValue, y: double.MaxValue, r: double.MinValue, t: double.MinValue),
                    (b, p) => (Math.Min(b.x, p.x), Math.Min(b.y, p.y), Math.Max(b.r, p.x), Math.Max(b.t, p.y)));
                // One anchor for the whole layout: each shape sits at anchor + sheet offset + its place.
                ax = ax ?? s.LeftX - ox - box.x;
                // The anchor is taken from the first placement only. Every later shape must then
                // match anchor + sheet offset + box corner, which shows the whole layout moves as
                // one.
                ay = ay ?? s.BottomY - oy - box.y;
                Assert.Equal(ax.Value + ox + box.x, s.LeftX, 2);
                Assert.Equal(ay.Value + oy + box.y, s.BottomY, 2);
                // The width and height only need to match to 1 decimal place, a looser check than
                // the position check.
                Assert.Equal(box.r - box.x, s.SizeWidth, 1);
                Assert.Equal(box.t - box.y, s.SizeHeight, 1);
            }
            return gap;
        }

        // The closest two copies are exactly the spacing apart, and a fractional margin is kept.
        [Theory]
        [InlineData(Spacing, Margin)]
        [InlineData(1, 0.5)]
        [InlineData(7, 2.5)]
        public void CnsService_NestsSelectionAndAppliesResultLayer(double spacing, double margin)
        {
            var app = MakeApp();
            var svc = new NestService();
            var sel = svc.ReadSelection(app);
            // The parts are the four rectangles, the L shape and the frame, in drawing order.
            Assert.Equal(6, sel.Parts.Count);
            // Part 5, the frame, keeps its inner subpath as one hole instead of becoming a
            // separate part.
            Assert.Single(sel.Parts[5].Holes);
            var opt = Options();
            opt.Spacing = spacing;
            opt.Margin = margin;
            // Both callbacks are null, so the run has no progress or snapshot handlers.
            var res = new CNSNestService().Solve(sel, opt, null, null);
            Assert.False(res.Canceled);
            // The closest pair must be exactly the spacing apart to 2 decimals. Three spacing and
            // margin pairs are tried, two of them with fractional margins.
            Assert.Equal(spacing, CheckAndApply(app, svc, res, 6, margin), 2);
        }

        [Fact]
        public void NestService_NestsSelectionThroughNestCoreAndApplies()
        {
            var app = MakeApp();
            var svc = new NestService();
            var sel = svc.ReadSelection(app);
            var opt = Options();
            // ByTime with up to 40 iterations sends the run through NestService's own solver
            // instead of CNSNestService.
            opt.SearchMode = NestSearchMode.ByTime;
            opt.MaximumIterations = 40;
            var res = svc.Solve(sel, opt);
            CheckAndApply(app, svc, res, 6);
        }

        [Fact]
        public void Apply_WithOutputOptions_GroupsFrameLegendAndBarcodePerSheet()
        {
            var app = MakeApp();
            var svc = new NestService();
            var res = new CNSNestService().Solve(svc.ReadSelection(app), Options(), null, null);
            // Asks for a frame, a legend with suffix A1, barcode type 1 and one group per sheet.
            var output = new NestOutputOptions { BoundingBox = true, Legend = true, Barcode = 1, GroupPerSheet = true, LegendSuffix = "A1" };
            Assert.Equal(6, svc.Apply(app, res, true, output, out string error));
            var layer = app.ActiveDocument.ActivePage.Layers.Cast<Layer>().Single(x => x.Name.StartsWith("异形排版结果"));
            var groups = layer.Shapes.Cast<Shape>().ToList();
            // With GroupPerSheet the layer holds one group per sheet and no loose shapes.
            Assert.Equal(res.SheetCount, groups.Count);
            foreach (var g in groups)
            {
                var kids = g.Shapes.Cast<Shape>().ToList();
                Assert.Contains(kids, k => k.Name == "排版外框");
                var note = kids.Single(k => k.Name == "备注");
                Assert.Contains("利用率", note.Text.Story.Text);
                Assert.EndsWith("A1", note.Text.Story.Text);
                // The barcode is itself a group, built from more than ten shapes.
                Assert.True(kids.Single(k => k.Name == "条码").Shapes.Count > 10);
            }
        }

        [Fact]
        public void PartLargerThanSheet_IsReportedUnplaced()
        {
            // Adds a 500 x 20 rectangle as part 6, wider than the 200-unit sheet at any of the
            // allowed rotations.
            var app = MakeApp(500, 20);
            var svc = new NestService();
            var sel = svc.ReadSelection(app);
            var cns = new CNSNestService().Solve(sel, Options(), null, null);
            // The core solver gets a new selection object carrying only the parts.
            var core = svc.Solve(new NestSelectionData { Parts = sel.Parts }, Options());
            foreach (var res in new[] { cns, core })
            {
                // Both solvers count all 7 instances, report the oversize one as unplaced and
                // place the other six.
                Assert.Equal(7, res.TotalInstances);
                Assert.Equal(1, res.UnplacedCount);
                Assert.DoesNotContain(res.Placements, p => p.PartIndex == 6);
            }
            // ReadSelection flags part 6 as Oversize before any solving starts.
            Assert.True(sel.Parts[6].Oversize);
        }

        [Fact]
        public void Cancel_StopsCnsRun()
        {
            // Eight 90 x 70 parts take two sheets; cancelling when the first sheet is reported ends the run there.
            var app = MakeApp(90, 70, 90, 70, 90, 70, 90, 70, 90, 70, 90, 70, 90, 70, 90, 70);
            var sel = new NestService().ReadSelection(app);
            // Drops the six parts from MakeApp, leaving only the eight 90 x 70 rectangles. Two fit
            // across the sheet (90 + 2 + 90 = 182 ≤ 190) and two down (70 + 2 + 70 = 142 ≤ 150),
            // so four fit per sheet.
            sel.Parts.RemoveRange(0, 6);
            var cns = new CNSNestService();
            // The fourth argument is called with each snapshot. Cancelling from inside it stops
            // the run after the first report.
            var res = cns.Solve(sel, Options(), null, snap => cns.Cancel());
            Assert.True(res.Canceled);
            // A cancelled run still returns what it placed so far: more than none, but not all
            // eight.
            Assert.True(res.PlacedInstances > 0 && res.PlacedInstances < 8);
        }

        [Fact]
        public void PresetRenamedToAnotherPresetsName_KeepsThatPresetsValues()
        {
            // Here "Distance" is set to 1 on the first profile, then to 2 after profile "B" is
            // added.
            var presets = new NestPresetStore();
            presets.Set("Distance", "1");
            presets.AddProfile("B");
            presets.Set("Distance", "2");
            // Renaming profile 1 to profile 0's name in upper case is refused, so names clash
            // regardless of case.
            Assert.False(presets.RenameProfile(1, presets.Names[0].ToUpper()));
            presets.SelectedIndex = 0;
            // Profile 0 keeps its own value of 1 after the refused rename.
            Assert.Equal("1", presets.Get("Distance", ""));
        }
    }
}
