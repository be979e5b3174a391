/*
 * Exercises the layout services against an in-memory CorelDRAW object model and checks their
 * results in millimetres. xUnit builds a new instance for every test, so each test gets its own
 * Application and document from the constructor. The Rect, Near, Texts and Part helpers create
 * selected rectangles, compare doubles with a tolerance, and read text or pick one child of a
 * group. Each test builds shapes, selects some, runs a service, then asserts on positions, sizes,
 * names, layers or returned counts. Several tests chain calls on one document, so each later step
 * starts from the geometry the earlier step left.
 */
using System;
using System.Linq;
using Corel.Interop.VGCore;
using Start;
using Xunit;

namespace Start.Tests
{
    /// <summary>The align/distribute, uniform-size, select-same, dimension, advanced-props, object-frame, mark-point and spray-colour tools, run on the CorelDRAW stand-in (millimetre documents).</summary>
    public class LayoutToolsTests
    {
        /// <summary>
        /// One application per test instance; _doc is created from it in the constructor, so shapes
        /// never carry over between tests.
        /// </summary>
        readonly Application _app = new Application();
        readonly Document _doc;

        public LayoutToolsTests() { _doc = _app.CreateDocument(); }

        /// <summary>
        /// The x and y arguments give the left-bottom corner: in the frame test, Rect(10, 10, 20,
        /// 10) spans x 10..30 and y 10..20. Pass select false to build neighbours that the service
        /// must find without their being in the selection.
        /// </summary>
        Shape Rect(double x, double y, double w, double h, bool select = true)
        {
            var s = _doc.ActiveLayer.CreateRectangle2(x, y, w, h);
            if (select) s.AddToSelection();
            return s;
        }

        /// <summary>
        /// Assert.InRange is inclusive at both ends; the default 1e-6 absorbs rounding from unit
        /// conversions, and looser values are passed where curves are sampled.
        /// </summary>
        static void Near(double expected, double actual, double tol = 1e-6) => Assert.InRange(actual, expected - tol, expected + tol);

        /// <summary>
        /// The list is taken before filtering, and only shapes with a Text object count. The
        /// dimension tests rely on this reaching texts nested inside the label groups.
        /// </summary>
        static string[] Texts(Page page) => page.Shapes.FindShapes().Cast<Shape>().ToList().Where(s => s.Text != null).Select(s => s.Text.Story.Text).ToArray();

        // ---- align & distribute ----

        [Fact]
        public void GridAlign_moves_the_others_to_the_reference_anchor_and_HDistribute_spaces_edges()
        {
            // a spans y 0..10 and is the reference. Anchor 0 aligns top-left corners, and the
            // count returned is the two shapes that moved.
            var a = Rect(0, 0, 10, 10); var b = Rect(30, 20, 20, 5); var c = Rect(70, -5, 4, 4);
            var svc = new AlignDistributeService(_app);
            Assert.Equal(2, svc.Run(AlignMode.GridAlign, new AlignDistributeOptions { Anchor = 0 }));
            Near(0, b.LeftX); Near(10, b.TopY); Near(0, c.LeftX); Near(10, c.TopY);

            // b moves from left 0 to 30 (30..50) and c to 60..64. The right-click flag is static,
            // so it is shared by every service instance and reset here so the left-click form
            // runs.
            b.Move(30, 0); c.Move(60, 0);
            AlignDistributeService._lastRightClick = false;
            // HGap 2 in CM is 20 mm. So b.LeftX = a.RightX 10 + 20 = 30, and c.LeftX = b.RightX 50
            // + 20 = 70.
            svc.Run(AlignMode.HDistribute, new AlignDistributeOptions { HGap = 2, HUnit = AlignUnit.CM });
            Near(10 + 20, b.LeftX); Near(b.RightX + 20, c.LeftX);
        }

        [Fact]
        public void Step_needs_a_single_shape_and_stops_a_gap_before_the_neighbour()
        {
            // Both rectangles start selected, so the first StepRight does nothing and returns 0.
            // The neighbour spans x 50..60 and y -3..14, covering a's whole height.
            var a = Rect(0, 0, 10, 10); Rect(50, -3, 10, 17);
            var svc = new AlignDistributeService(_app);
            Assert.Equal(0, svc.Run(AlignMode.StepRight, new AlignDistributeOptions()));
            _doc.ClearSelection(); a.AddToSelection();
            // With a alone selected and HGap 5, a's right edge stops at 50 − 5 = 45.
            Assert.Equal(1, svc.Run(AlignMode.StepRight, new AlignDistributeOptions { HGap = 5 }));
            Near(45, a.RightX);

            // Level neighbours of the same size: a sample point of their outline lies on the scan line.
            var b = Rect(100, 0, 10, 10, false); Rect(130, 0, 10, 10, false); Rect(115, 30, 10, 10, false);
            _doc.ClearSelection(); b.AddToSelection();
            // b (100..110) slides right until its right edge is 130 − 5 = 125, giving left 115.
            // The shape above at x 115..125 is now straight over it.
            svc.Run(AlignMode.StepRight, new AlignDistributeOptions { HGap = 5 });
            Near(115, b.LeftX);
            // That shape's bottom is 30, so b rises until its top is 25 and its bottom is 15.
            svc.Run(AlignMode.StepUp, new AlignDistributeOptions { VGap = 5 });
            Near(15, b.BottomY);

            // A round neighbour: the gap is kept to its arc, not to the chord between its nodes.
            var c = Rect(200, 5, 10, 10, false); _doc.ActiveLayer.CreateEllipse2(260, 0, 20, 20);
            _doc.ClearSelection(); c.AddToSelection();
            svc.Run(AlignMode.StepRight, new AlignDistributeOptions { HGap = 5 });
            // c's centre line is y = 10, and the circle of radius 20 about (260, 0) meets it at x
            // = 260 − √(400 − 100) ≈ 242.68. c's right edge stops 5 before that, about 237.68.
            Near(260 - Math.Sqrt(300) - 5, c.RightX, 0.1);
        }

        [Fact]
        public void BatchCenter_groups_touching_shapes_and_centres_them()
        {
            // a (0..20) and b (15..35) overlap; c (100..105) touches nothing. The cluster box of a
            // and b is 0..25, centre 12.5, and both are centred on it.
            var a = Rect(0, 0, 20, 20); var b = Rect(15, 15, 10, 10); var c = Rect(100, 0, 5, 5);
            new AlignDistributeService(_app).Run(AlignMode.BatchCenter, new AlignDistributeOptions());
            // c forms a cluster on its own, keeps its own centre 102.5 and is left ungrouped.
            Near(12.5, a.CenterX); Near(12.5, b.CenterX); Near(12.5, b.CenterY); Near(102.5, c.CenterX);
            Assert.NotNull(a.ParentGroup); Assert.Same(a.ParentGroup, b.ParentGroup); Assert.Null(c.ParentGroup);
        }

        [Fact]
        public void QuickArray_lays_shapes_in_rows_of_five_and_AlignAngle_copies_the_first_rotation()
        {
            // Shape i sits at x = 100·i and y = 7·i with width 10 + i. shapes[5] is the widest
            // (15) and has the highest top, 35 + 10 = 45.
            var shapes = Enumerable.Range(0, 6).Select(i => Rect(i * 100, i * 7, 10 + i, 10)).ToList();
            var svc = new AlignDistributeService(_app);
            Assert.Equal(6, svc.Run(AlignMode.QuickArray, new AlignDistributeOptions()));
            // Largest first from its own top-left corner, 30 mm apart; the sixth starts the second row.
            Near(500, shapes[5].LeftX); Near(45, shapes[5].TopY);
            // The row runs from the largest shape's top-left (500, 45). shapes[4] comes next, one
            // width (15) plus a 30 mm gap to the right.
            Near(500 + 15 + 30, shapes[4].LeftX);
            // The sixth shape, shapes[0], opens row two at left 500, top 45 − row height 10 − gap
            // 30 = 5.
            Near(500, shapes[0].LeftX); Near(45 - 10 - 30, shapes[0].TopY);

            // shapes[0] was selected first, and AlignAngle copies its 30° to the other five.
            shapes[0].Rotate(30);
            svc.Run(AlignMode.AlignAngle, new AlignDistributeOptions());
            Assert.All(shapes, s => Near(30, s.RotationAngle));
        }

        // ---- uniform size ----

        [Fact]
        public void ApplyManual_sets_sizes_about_the_anchor()
        {
            // a is 10 by 20 at the origin, b is 40 by 10 at x 50. Anchor(0, 0) holds the left and
            // bottom edges while only the width changes.
            var a = Rect(0, 0, 10, 20); var b = Rect(50, 0, 40, 10);
            var svc = new UniformSizeService(_app);
            svc.ApplyManual(SizeMatchMode.Width, 30, null, new Anchor(0, 0));
            Near(30, a.SizeWidth); Near(20, a.SizeHeight); Near(0, a.LeftX); Near(0, a.BottomY);
            Near(30, b.SizeWidth); Near(50, b.LeftX);
            // a, now 30 by 20, scales by half to 15 by 10 and keeps its aspect ratio. Anchor(2, 2)
            // holds its right edge (30) and top edge (20).
            svc.ApplyManual(SizeMatchMode.Proportional, 15, 15, new Anchor(2, 2));
            Near(15, a.SizeWidth); Near(10, a.SizeHeight); Near(30, a.RightX); Near(20, a.TopY);
        }

        [Fact]
        public void ApplyReference_matches_the_active_shape_and_Round_uses_each_mode()
        {
            var a = Rect(0, 0, 10.4, 20.5); var r = Rect(50, 0, 12.5, 3.2);
            var svc = new UniformSizeService(_app);
            // Near rounds halves upward: 10.4→10, 20.5→21, 12.5→13, 3.2→3. The sizes are reset
            // before each later mode.
            svc.Round(SizeRoundMode.Near, Anchor.Center);
            Near(10, a.SizeWidth, 1e-9); Near(21, a.SizeHeight, 1e-9); Near(13, r.SizeWidth, 1e-9); Near(3, r.SizeHeight, 1e-9);
            a.SetSize(10.4, 20.5); r.SetSize(12.5, 3.2);
            svc.Round(SizeRoundMode.Floor, Anchor.Center);
            Near(10, a.SizeWidth, 1e-9); Near(20, a.SizeHeight, 1e-9); Near(3, r.SizeHeight, 1e-9);
            a.SetSize(10.4, 20.5);
            svc.Round(SizeRoundMode.Ceil, Anchor.Center);
            Near(11, a.SizeWidth, 1e-9); Near(21, a.SizeHeight, 1e-9);
            // r was created last and is expected to be the reference, so a takes r's width and
            // height.
            svc.ApplyReference(SizeMatchMode.Both, Anchor.Center);
            Near(r.SizeWidth, a.SizeWidth); Near(r.SizeHeight, a.SizeHeight);
        }

        [Fact]
        public void Uniform_size_leaves_a_shape_that_would_shrink_to_nothing()
        {
            // Each call below would leave a 0.6 mm-wide shape at zero or negative width. 0.6 − 1,
            // floor 0.6 = 0, and −150 % are all expected to leave it untouched at left 0.
            var a = Rect(0, 0, 0.6, 5);
            var svc = new UniformSizeService(_app);
            svc.Adjust(-1, 0, new Anchor(0, 0));
            Near(0.6, a.SizeWidth); Near(0, a.LeftX);
            svc.Round(SizeRoundMode.Floor, new Anchor(0, 0));
            Near(0.6, a.SizeWidth); Near(0, a.LeftX);
            svc.Scale(-150, 0, new Anchor(0, 0));
            Near(0.6, a.SizeWidth); Near(0, a.LeftX);
        }

        [Fact]
        public void Uniform_size_needs_a_selection()
        {
            // With nothing selected the service throws; only part of the message text is checked.
            var ex = Assert.Throws<InvalidOperationException>(() => new UniformSizeService(_app).Scale(10, 10, Anchor.Center));
            Assert.Contains("选中", ex.Message);
        }

        // ---- select same ----

        [Fact]
        public void SelectSame_picks_exactly_the_shapes_matching_the_reference()
        {
            // a, b and c share a red fill, c is 12 mm wide instead of 10, and d is blue. Only a is
            // selected as the reference.
            var red = _app.CreateRGBColor(255, 0, 0);
            var a = Rect(0, 0, 10, 10, false); a.Fill.ApplyUniformFill(red);
            var b = Rect(20, 0, 10, 10, false); b.Fill.ApplyUniformFill(red);
            var c = Rect(40, 0, 12, 10, false); c.Fill.ApplyUniformFill(red);
            var d = Rect(60, 0, 10, 10, false); d.Fill.ApplyUniformFill(_app.CreateRGBColor(0, 0, 255));
            a.AddToSelection();
            var svc = new SelectSameService(_app);
            Assert.Equal(3, svc.SelectSame(new SelectSameOptions { SameFillColor = true }));
            // Both sides are sorted by StaticID, so the check ignores the order in which shapes
            // were selected.
            Assert.Equal(new[] { a, b, c }.OrderBy(s => s.StaticID), _doc.SelectionRange.Cast<Shape>().OrderBy(s => s.StaticID));
            _doc.ClearSelection(); a.AddToSelection();
            Assert.Equal(2, svc.SelectSame(new SelectSameOptions { SameFillColor = true, SameSize = true }));
            Assert.Equal(new[] { a, b }.OrderBy(s => s.StaticID), _doc.SelectionRange.Cast<Shape>().OrderBy(s => s.StaticID));
            // Same type goes through the CQL query: the ellipse is left out.
            _doc.ActiveLayer.CreateEllipse2(90, 5, 5); _doc.ClearSelection(); a.AddToSelection();
            // Same type matches the four rectangles, d included despite its blue fill, and leaves
            // the new ellipse out.
            Assert.Equal(4, svc.SelectSame(new SelectSameOptions { SameType = true }));
        }

        [Fact]
        public void ReplaceShapes_puts_the_last_selected_in_place_of_the_others_and_Swap_exchanges_places()
        {
            // t spans 0..20 by 0..10, centre (10, 5). The ellipse source is selected last and is
            // taken as the replacement.
            var t = Rect(0, 0, 20, 10); var src = _doc.ActiveLayer.CreateEllipse2(100, 100, 5); src.AddToSelection();
            var svc = new SelectSameService(_app);
            Assert.Equal(1, svc.ReplaceShapes(true, false, false, 4));
            Assert.DoesNotContain(t, _doc.ActiveLayer.Shapes.Cast<Shape>());
            var copy = _doc.ActiveLayer.Shapes.Cast<Shape>().Single(s => s != src);
            // The copy lands on t's centre at t's width, and t itself is deleted.
            Near(10, copy.CenterX, 1e-3); Near(5, copy.CenterY, 1e-3); Near(20, copy.SizeWidth, 1e-3);

            _doc.ClearSelection(); copy.AddToSelection(); src.AddToSelection();
            // copy and src swap centres: copy goes to (100, 100) and src to (10, 5).
            svc.SwapPositions(false, false, false, 4);
            Near(100, copy.CenterX, 1e-3); Near(10, src.CenterX, 1e-3);
        }

        [Fact]
        public void ReplaceShapes_is_taken_back_by_the_panel_undo()
        {
            var t = Rect(0, 0, 20, 10); var src = _doc.ActiveLayer.CreateEllipse2(100, 100, 5); src.AddToSelection();
            new SelectSameService(_app).ReplaceShapes(true, false, false, 4);
            _app.ActiveDocument.Undo(0);                        // 撤销, as the select-same panel calls it
            // One undo step restores t and removes the copy, leaving src then t in layer order and
            // t back at (10, 5).
            Assert.Equal(new[] { src, t }, _doc.ActiveLayer.Shapes.Cast<Shape>());
            Near(10, t.CenterX); Near(5, t.CenterY);
        }

        // ---- dimension ----

        [Fact]
        public void OuterFrame_labels_width_and_height_in_the_chosen_unit_and_Clear_removes_them()
        {
            // 120 by 35 mm; DimUnit 1 with Precision 1 gives "12.0cm" and "3.5cm", each behind the
            // W prefix.
            Rect(0, 0, 120, 35);
            var svc = new DimensionService(_app);
            var o = new DimensionOptions { Anchor = 0, DimUnit = 1, Precision = 1, Prefix = "W", ArrowSize = 2, Gap = 5 };
            Assert.Equal(2, svc.Run(DimensionMode.OuterFrame, o));
            // Sorting by length, then text, puts the 7-character width label first, so the order
            // of page enumeration does not matter.
            Assert.Equal(new[] { "W12.0cm", "W3.5cm" }, Texts(_doc.ActivePage).OrderByDescending(t => t.Length).ThenByDescending(t => t).ToArray());
            var groups = _doc.ActivePage.Shapes.FindShapes(DimensionService.DimTag).Cast<Shape>().ToList();
            Assert.Equal(2, groups.Count);
            // Anchor 0 (top-left): the width above the shape, the height on its left.
            Assert.Single(groups, g => g.BottomY >= 35 - 1e-6);
            Assert.Single(groups, g => g.RightX <= 1e-6);
            Assert.All(groups, g => Assert.Equal(3 + 4 + 1, g.Shapes.Count)); // lines, arrow strokes, text
            // Clear returns the two removed groups and leaves only the rectangle on the page.
            Assert.Equal(2, svc.Clear());
            Assert.Empty(Texts(_doc.ActivePage));
            Assert.Single(_doc.ActivePage.Shapes.Cast<Shape>().ToList());
        }

        [Fact]
        public void Area_labels_the_box_and_AreaActual_the_enclosed_area()
        {
            // Radius 10 about (50, 50). The box is 20 × 20 = 400 mm², and the enclosed area π·100
            // ≈ 314.16 shows as 314 at Precision 0.
            var e = _doc.ActiveLayer.CreateEllipse2(50, 50, 10);
            e.AddToSelection();
            var svc = new DimensionService(_app);
            var o = new DimensionOptions { DimUnit = 0, Precision = 0, ShowUnit = true };
            svc.Run(DimensionMode.Area, o);
            svc.AreaActual(o);
            var texts = Texts(_doc.ActivePage);
            Assert.Contains("400mm²", texts);
            Assert.Contains("314mm²", texts);
        }

        [Fact]
        public void Spacing_labels_centre_or_edge_distance_between_neighbours()
        {
            Rect(0, 0, 10, 10); Rect(30, 0, 10, 10);
            var svc = new DimensionService(_app);
            // Centres 5 and 35 are 30 mm apart, shown as 3cm because DimUnit is left at its
            // default.
            svc.Run(DimensionMode.Spacing, new DimensionOptions { Spacing = SpacingKind.Center, Precision = 0 });
            // Edge gap 30 − 10 = 20 mm, shown in mm because DimUnit is 0.
            svc.Run(DimensionMode.Spacing, new DimensionOptions { Spacing = SpacingKind.Edge, Precision = 0, DimUnit = 0 });
            var texts = Texts(_doc.ActivePage);
            Assert.Contains("3cm", texts);
            Assert.Contains("20mm", texts);
        }

        [Fact]
        public void Length_and_parallel_node_labels_use_the_drawing_unit_for_the_right_click_forms()
        {
            var line = _doc.ActiveLayer.CreateLineSegment(0, 0, 50, 0); line.AddToSelection();
            var svc = new DimensionService(_app);
            // A 50 mm line in CM with two decimals reads 5.00cm; the count is one labelled shape.
            Assert.Equal(1, svc.Length(new DimensionOptions { DrawUnit = SelfDrawUnit.CM, Precision = 2 }));
            Assert.Contains("5.00cm", Texts(_doc.ActivePage));
            _doc.ClearSelection();

            Rect(100, 0, 40, 20);
            // The 40 by 20 rectangle gives one label per side, four in all. Two of them are the 40
            // mm sides.
            Assert.Equal(4, svc.Run(DimensionMode.ParallelNode, new DimensionOptions { DimUnit = 0, Precision = 0 }));
            Assert.Equal(2, Texts(_doc.ActivePage).Count(t => t == "40mm"));
            _doc.ClearSelection();

            var e = _doc.ActiveLayer.CreateEllipse2(300, 0, 20); e.AddToSelection();
            Assert.Equal(0, svc.Run(DimensionMode.ParallelNode, new DimensionOptions()));
            // ParallelNode labels nothing on the circle, while the arc form labels each of its
            // four arcs. A quarter of 2π·20 ≈ 125.66 is 31.4 at one decimal.
            Assert.Equal(4, svc.ParallelNodeArc(new DimensionOptions { DrawUnit = SelfDrawUnit.MM, Precision = 1 }));
            Assert.Equal(4, Texts(_doc.ActivePage).Count(t => t == "31.4mm"));
        }

        /// <summary>
        /// Single throws unless exactly one child of the group matches, so each call also checks
        /// that the part is unique.
        /// </summary>
        static Shape Part(Shape group, Func<Shape, bool> which) => group.Shapes.Cast<Shape>().Single(which);

        [Fact]
        public void OuterFrame_options_set_the_arrowhead_text_start_auto_font_common_position_and_link()
        {
            // a is 100 by 20; the second shape is 50 by 40, so its top (40) is the highest.
            var a = Rect(0, 0, 100, 20); Rect(200, 0, 50, 40);
            var o = new DimensionOptions { Anchor = 1, DimUnit = 0, Precision = 0, Gap = 5, ArrowStyle = 13, CenterText = false,
                AutoFont = true, AutoFontRatio = 10, PosUnify = true, LinkSize = true };
            Assert.Equal(2, new DimensionService(_app).Run(DimensionMode.OuterFrame, o));
            var g = _doc.ActivePage.Shapes.FindShapes(DimensionService.DimTag).Cast<Shape>().Single(x => Part(x, p => p.Text != null).Text.Story.Text == "100mm");
            var line = Part(g, p => p.Outline.StartArrow != null);
            var txt = Part(g, p => p.Text != null);
            // Style 13 is expected as arrow index 14, with the same arrow object at both ends of
            // the line.
            Assert.Equal(14, line.Outline.StartArrow.Index); Assert.Same(line.Outline.StartArrow, line.Outline.EndArrow);
            // With PosUnify, a's width line sits at 40, the common top, rather than a's own top of
            // 20. The text starts at a's left edge (CenterText false), and AutoFontRatio 10 gives
            // a 100 / 10 = 10 mm text height.
            Near(40, line.TopY); Near(0, txt.LeftX); Near(10, txt.SizeHeight, 1e-4);
            // LinkSize puts a and its label into one group.
            Assert.NotNull(a.ParentGroup); Assert.Same(a.ParentGroup, g.ParentGroup);
        }

        [Fact]
        public void Spacing_labels_avoid_each_other_and_break_their_lines()
        {
            // The centres are 0, 30 and 34, so the spans are 30 mm and 4 mm. At font size 24 the
            // two labels would overlap without avoidance.
            Rect(-1, 0, 2, 10); Rect(29, 0, 2, 10); Rect(33, 0, 2, 10);
            var o = new DimensionOptions { Spacing = SpacingKind.Center, DimUnit = 0, Precision = 0, FontSize = 24, BreakDim = true, SmartAvoid = true };
            Assert.Equal(2, new DimensionService(_app).Run(DimensionMode.Spacing, o));
            var groups = _doc.ActivePage.Shapes.FindShapes(DimensionService.DimTag).Cast<Shape>().OrderBy(x => x.LeftX).ToList();
            Shape t1 = Part(groups[0], p => p.Text != null), t2 = Part(groups[1], p => p.Text != null);
            Assert.True(t2.LeftX >= t1.RightX);
            // BreakDim cuts the dimension line around the text: the start-arrow part ends at the
            // text's left and the end-arrow part starts at its right.
            Near(t1.LeftX, Part(groups[0], p => p.Outline.StartArrow != null).RightX);
            Near(t1.RightX, Part(groups[0], p => p.Outline.EndArrow != null).LeftX);
        }

        // ---- advanced props ----

        [Fact]
        public void AdvancedProps_applied_are_read_back_found_selected_and_cleared()
        {
            // a has its own name and b has none; c is left unselected, so only two shapes receive
            // props.
            var a = Rect(0, 0, 10, 10); a.Name = "门板"; var b = Rect(20, 0, 10, 10); var c = Rect(40, 0, 10, 10, false);
            var svc = new AdvancedPropsService(_app, Start.Core.Cdr.CdrAdapterFactory.CreateForAddon(_app));
            Assert.Equal(2, svc.ApplyToSelection(new AdvancedPropsData { Name = "衣柜", Material = "橡木", Price = "12" }));
            Assert.Equal("橡木", svc.GetProps(a).Material);
            // The display name is the shape's own Name, not the Name stored in the props.
            Assert.Equal("门板", svc.GetDisplayName(a));
            Assert.False(svc.HasProps(c));

            var found = svc.FindShapes("橡木", out int scanned);
            // Two of the three rectangles on the page match the material; all three are scanned.
            Assert.Equal(2, found.Count); Assert.Equal(3, scanned);

            _doc.ClearSelection(); a.AddToSelection();
            Assert.Equal(2, svc.SelectSimilar());

            // The mark is a named group whose text lists the props.
            svc.MarkSelection();
            var mark = _doc.ActiveLayer.Shapes.Cast<Shape>().Single(s => s.Name == "⌘MARK:标记框");
            Assert.Contains(mark.Shapes.Cast<Shape>(), s => s.Text != null && s.Text.Story.Text.Contains("材质: 橡木"));

            _doc.ClearSelection(); a.AddToSelection();
            // Clearing acts only on the selection: a keeps its shape name, and b keeps its props.
            svc.ClearSelection();
            Assert.Equal("门板", a.Name);
            Assert.True(svc.HasProps(b));
        }

        // ---- object frame ----

        [Fact]
        public void ObjectFrame_rectangle_adds_a_padded_frame_behind_each_shape()
        {
            var s = Rect(10, 10, 20, 10);
            // s spans 10..30 by 10..20. A null return means success; Group puts the frame and s
            // together.
            Assert.Null(ObjectFrameService.Apply(_app, new FrameOptions { L = 1, R = 2, T = 3, B = 4, Group = true, RectCorner = 1, RectRadius = 2 }));
            var g = s.ParentGroup;
            Assert.NotNull(g);
            var frame = g.Shapes.Cast<Shape>().ToList().Single(x => x != s);
            // s is at index 1 of the group, in front of the frame.
            Assert.Same(s, g.Shapes[1]); // the frame stays behind its shape
            // Padding L1 R2 T3 B4 gives 9..32 by 6..23, a 23 by 17 box.
            Near(9, frame.LeftX); Near(32, frame.RightX); Near(23, frame.TopY); Near(6, frame.BottomY);
            // Rounding four corners of radius 2 removes (4 − π)·2² ≈ 3.43 mm² from 391.
            Near(23 * 17 - (4 - Math.PI) * 4, frame.Curve.SubPaths[1].Area, 0.05); // 圆角: quarter circles of radius 2

            _doc.ClearSelection();
            var t = Rect(50, 50, 10, 10);
            Assert.Null(ObjectFrameService.Apply(_app, new FrameOptions { Group = true, RectCorner = 0, RectRadius = 2 }));
            // With no padding set, the frame around a 10 mm square is 12 by 12, and corner type 0
            // ignores the radius.
            Near(12 * 12, t.ParentGroup.Shapes.Cast<Shape>().ToList().Single(x => x != t).Curve.SubPaths[1].Area); // 直角: no radius
        }

        [Fact]
        public void ObjectFrame_contour_adds_an_outline_offset_around_the_shape()
        {
            var s = Rect(10, 10, 20, 10);
            // An offset of −2 grows the outline 2 mm outward: 8..32 by 8..22, a 24 by 14 box with
            // round corners of radius 2.
            Assert.Null(ObjectFrameService.Apply(_app, new FrameOptions { RectMode = false, ContourOffset = -2 }));
            var contour = _doc.ActiveLayer.Shapes.Cast<Shape>().ToList().Single(x => x != s);
            Near(8, contour.LeftX); Near(32, contour.RightX); Near(22, contour.TopY); Near(8, contour.BottomY);
            Near(24 * 14 - (4 - Math.PI) * 4, contour.Curve.SubPaths[1].Area, 0.05); // 圆角 (ContourCorner 0): round corners
        }

        // ---- mark points ----

        [Fact]
        public void MarkPoints_puts_corner_marks_and_a_note_on_their_layer_and_clear_removes_them()
        {
            Rect(0, 0, 100, 50);
            var o = new MarkPointOptions { Type = 4, L = 5, R = 5, T = 5, B = 5, Note = "A" };
            // The four marks sit 5 mm outside each corner of the 0..100 by 0..50 box; n counts one
            // processed shape.
            Assert.Null(MarkPointService.Apply(_app, o, out int n));
            Assert.Equal(1, n);
            var layer = _doc.ActivePage.Layers.Find("定位点");
            var all = layer.Shapes.FindShapes().Cast<Shape>().ToList();
            var points = all.Where(s => s.Name.StartsWith("定位点_")).ToList();
            Assert.Equal(4, points.Count);
            // The top-left mark is centred at (−5, 55).
            Assert.Contains(points, p => Math.Abs(p.CenterX + 5) < 1e-6 && Math.Abs(p.CenterY - 55) < 1e-6);
            Assert.All(points, p => { Assert.Equal(cdrShapeType.cdrRectangleShape, p.Type); Assert.Equal(cdrOutlineType.cdrNoOutline, p.Outline.Type); Assert.Equal(cdrFillType.cdrUniformFill, p.Fill.Type); });
            Assert.Single(all, s => s.Name == "定位点备注" && s.Text.Story.Text == "A");

            Assert.Null(MarkPointService.ClearPoints(_app, "定位点", o));
            Assert.DoesNotContain(layer.Shapes.FindShapes().Cast<Shape>().ToList(), s => s.Name.StartsWith("定位点_"));
            // A second clear finds nothing and returns a message instead of null.
            Assert.Equal("没有可清除的定位点", MarkPointService.ClearPoints(_app, "定位点", o));
            Assert.Null(MarkPointService.ClearNotes(_app, "定位点", o));
            Assert.DoesNotContain(layer.Shapes.FindShapes().Cast<Shape>().ToList(), s => s.Name == "定位点备注");

            // 位置 左 (index 2): the note sits at the middle of the mark box's left edge.
            o.NotePos = 2;
            Assert.Null(MarkPointService.Apply(_app, o, out n));
            var note = layer.Shapes.FindShapes().Cast<Shape>().Single(s => s.Name == "定位点备注");
            // The mark box is −5..105 by −5..55, so the middle of its left edge is (−5, 25).
            Near(-5, note.CenterX); Near(25, note.CenterY);
        }

        // ---- spray colour ----

        [Fact]
        public void SprayColor_makes_a_labelled_swatch_grid_around_the_base_colour_on_its_layer()
        {
            // A 3 by 3 grid that varies only cyan around C40 M20 Y10 K5 with 10 mm cells. The
            // rectangle spans y 200..220.
            var o = new SprayColorOptions { Columns = 3, Rows = 3, Mode = 0, Strength = 10, LabelMode = 0, VaryC = true, BaseC = 40, BaseM = 20, BaseY = 10, BaseK = 5, CellSizeMm = 10 };
            Rect(50, 200, 60, 20);
            SprayColorService.Generate(_app, o);
            var layer = _doc.ActivePage.Layers.Find("喷印校色");
            var all = layer.Shapes.FindShapes().Cast<Shape>().ToList();
            var swatches = all.Where(s => s.Name == "喷印色块").ToList();
            Assert.Equal(9, swatches.Count);
            Assert.Equal(9, all.Count(s => s.Name == "喷印色块标签"));
            var colors = swatches.Select(s => s.Fill.UniformColor).ToList();
            Assert.All(colors, c => { Assert.Equal(cdrColorType.cdrColorCMYK, c.Type); Assert.InRange(c.CMYKCyan, 30, 50); Assert.Equal(20, c.CMYKMagenta); Assert.Equal(10, c.CMYKYellow); Assert.Equal(5, c.CMYKBlack); });
            // All nine cyan values differ and stay within 40 ± 10; M, Y and K are unchanged.
            Assert.Equal(9, colors.Select(c => c.CMYKCyan).Distinct().Count());
            // The centre swatch is the one with the least Manhattan distance to the mean centre,
            // and it keeps the base cyan of 40.
            var centre = swatches.OrderBy(s => Math.Abs(s.CenterX - swatches.Average(x => x.CenterX)) + Math.Abs(s.CenterY - swatches.Average(x => x.CenterY))).First();
            Assert.Equal(40, centre.Fill.UniformColor.CMYKCyan);
            Near(10, swatches[0].SizeWidth);
            // The grid's top edge is expected 1.5 mm below the rectangle's bottom edge at 200.
            Near(198.5, swatches.Max(s => s.TopY));
        }
    }
}
