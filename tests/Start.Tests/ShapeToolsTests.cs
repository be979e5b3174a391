/*
 * Tests the add-in's shape tools against an in-process drawing Application: batch export, quick
 * operations, curve closing, contour tracing, quick fill, tube piercing, text processing, stroke
 * merging, page fitting and cleanup. Each test gets a new document and its own temp folder from
 * the constructor. Rect and Line draw shapes and select them, since most services act on the
 * selection. X64FactAttribute skips the trace test away from x64. WpfMessageBox answers a request
 * for the WPF assembly under Mono with a small generated one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Corel.Interop.VGCore;
using Start;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises this attribute by its full name, so declaring it here is enough for
    /// Register below to run when the module loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Start.Tests
{
    /// <summary>Skipped off x64: OpenCvSharp's native runtime is served for linux-x64 only.</summary>
    public sealed class X64FactAttribute : FactAttribute
    {
        /// <summary>
        /// Setting Skip makes xUnit report the test as skipped instead of running it.
        /// </summary>
        public X64FactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                Skip = "OpenCvSharp's native runtime is served for linux-x64 only; this machine is not x64";
        }
    }

    /// <summary>
    /// WPF does not load under Mono. The quick-ops panel's grouping methods name MessageBox (shown
    /// for a selection of one): from the start of the run, an assembly made here gives just that
    /// class and its result type, since Mono does not ask again for an assembly it once missed.
    /// </summary>
    static class WpfMessageBox
    {
        /// <summary>
        /// This runs at module load, before any test touches the grouping methods, so the handler
        /// is already in place when the missing assembly is first requested.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register() => AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            // Returning null for any other name lets normal resolution carry on.
            if (!e.Name.StartsWith("PresentationFramework,")) return null;
            var mod = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run).DefineDynamicModule("PresentationFramework");
            // An int-based enum with no members is enough to give Show a return type.
            var result = mod.DefineEnum("System.Windows.MessageBoxResult", TypeAttributes.Public, typeof(int)).CreateType();
            var box = mod.DefineType("System.Windows.MessageBox", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var il = box.DefineMethod("Show", MethodAttributes.Public | MethodAttributes.Static, result, new[] { typeof(string) }).GetILGenerator();
            // Show(string) loads 0 and returns it, the enum's default value.
            il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ret);
            // The type must be created before the assembly is returned, or the MessageBox type
            // would be incomplete.
            box.CreateType();
            return mod.Assembly;
        };
    }

    public class ShapeToolsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test has its own empty output folder.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "toolsb_" + Guid.NewGuid().ToString("N"))).FullName;
        readonly Application _app = new Application();
        readonly Document _doc;

        public ShapeToolsTests() { _doc = _app.CreateDocument(); }

        /// <summary>
        /// Errors while deleting the temp folder are ignored.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Selects the new rectangle unless select is false. PowerClip contents and fill frames
        /// pass false so they stay unselected.
        /// </summary>
        Shape Rect(double x, double y, double w, double h, bool select = true)
        {
            var s = _doc.ActiveLayer.CreateRectangle2(x, y, w, h);
            if (select) s.AddToSelection();
            return s;
        }

        /// <summary>
        /// The first pair in xy is the start point; each later pair appends a line segment. The
        /// curve is left open.
        /// </summary>
        Shape Line(params double[] xy)
        {
            var c = _app.CreateCurve(_doc);
            var sp = c.CreateSubPath(xy[0], xy[1]);
            for (int i = 2; i < xy.Length; i += 2) sp.AppendLineSegment(xy[i], xy[i + 1]);
            var s = _doc.ActiveLayer.CreateCurve(c);
            s.AddToSelection();
            return s;
        }

        [Fact]
        public void BatchExport_writes_one_file_per_selected_shape_numbered_in_row_order()
        {
            // Sizes are given in inches, and the file names show them in mm rounded to 0 decimals:
            // 1 in → 25, 2 in → 51.
            _doc.Unit = cdrUnit.cdrInch;
            Rect(3, 0, 2, 1);     // bottom row
            Rect(3, 3, 1, 1);     // top row, right
            Rect(0, 3, 1, 2);     // top row, left
            // Here 全选 is the export scope, and the size is added to each name with 0 decimals.
            var o = new BatchExportOptions { FileName = "件", OutputPath = _dir, Resolution = 50, Format = ExportFormat.PNG, Scope = ExportScope.全选, SizeEnabled = true, SizeDecimals = 0 };

            Assert.Equal(3, new BatchExportService(_app).Run(o, false));

            var names = Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            // The top row (y = 3) comes first, left to right, then the bottom row: the 1 x 2 in
            // shape is 1, the 1 x 1 in shape 2, and the 2 x 1 in shape 3.
            Assert.Equal(new[] { "1_件_25X51mm.png", "2_件_25X25mm.png", "3_件_51X25mm.png" }, names);
            // At 50 dpi the 2 x 1 in shape becomes 100 x 50 pixels.
            using (var png = new System.Drawing.Bitmap(Path.Combine(_dir, names[2]))) Assert.Equal(new[] { 100, 50 }, new[] { png.Width, png.Height });

            // with previews the full file and its preview share the item's number; progress counts items
            foreach (Shape s in _doc.ActiveLayer.Shapes) s.AddToSelection();
            // ExportBoth writes a full file and a 预览 preview for each item.
            o.ExportBoth = true;
            int done = 0;
            // The callback receives (done, total). Its last done value must be 3, so the full file
            // and its preview count as one item.
            new BatchExportService(_app).Run(o, false, (d, t) => done = d);
            Assert.Equal(3, done);
            Assert.True(File.Exists(Path.Combine(_dir, "3_件_51X25mm_预览.png")));
        }

        [Fact]
        public void BatchExport_orders_columns_and_snakes_and_exports_chosen_pages_as_vectors()
        {
            _doc.Unit = cdrUnit.cdrInch;
            Rect(0, 3, 1, 1); Rect(0, 0, 1, 2); Rect(3, 3, 2, 1); Rect(3, 0, 2, 2);
            // Snake order is used, with numbers and sizes in names.
            var o = new BatchExportOptions { OutputPath = _dir, Format = ExportFormat.SVG, Scope = ExportScope.Selected, Order = ExportOrder.SnakeOrder, SizeEnabled = true, SizeDecimals = 0 };
            new BatchExportService(_app).Run(o, false);
            var names = Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            // left column top to bottom, right column bottom to top
            Assert.Equal(new[] { "1_Export_25X25mm.svg", "2_Export_25X51mm.svg", "3_Export_51X51mm.svg", "4_Export_51X25mm.svg" }, names);
            // The third file is the 2 x 2 in shape at x = 3 in, and 3 in is 76.2 mm, where its SVG
            // path starts.
            Assert.Contains("<path d=\"M76.2,0", File.ReadAllText(Path.Combine(_dir, names[2])));

            foreach (var f in Directory.GetFiles(_dir)) File.Delete(f);
            _doc.AddPages(2);
            // The page range uses a full-width comma and lists page 3 before page 1. Files are
            // numbered in that order with prefix P.
            o = new BatchExportOptions { OutputPath = _dir, Format = ExportFormat.DXF, Scope = ExportScope.Pages, PageRange = "3，1", NumberPrefix = "P" };
            Assert.Equal(2, new BatchExportService(_app).Run(o, false));
            // P1 is page 3, which is empty, so it has no path.
            Assert.DoesNotContain("<path", File.ReadAllText(Path.Combine(_dir, "P1_Export.dxf")));   // page 3 is empty
            // P2 is page 1, which holds all four rectangles. Splitting on "<path" and subtracting
            // one counts the occurrences.
            Assert.Equal(4, File.ReadAllText(Path.Combine(_dir, "P2_Export.dxf")).Split(new[] { "<path" }, StringSplitOptions.None).Length - 1);

            // 40 pages (past the 16 that sort in place): each file carries its page, page k being k mm wide
            _doc.Unit = cdrUnit.cdrMillimeter;
            // The document had 1 + 2 pages, so 37 more makes 40.
            _doc.AddPages(37);
            // Gives each page its own width, page k being k mm wide, so that a file's name shows
            // which page it came from.
            foreach (Page p in _doc.Pages) p.SizeWidth = p.Index;
            o = new BatchExportOptions { OutputPath = _dir, Format = ExportFormat.DXF, Scope = ExportScope.Pages, PageRange = "1-40", SizeEnabled = true, SizeDecimals = 0 };
            Assert.Equal(40, new BatchExportService(_app).Run(o, false));
            // Every page keeps a height of 297 mm, so page k must produce k_Export_kX297mm.dxf.
            for (int k = 1; k <= 40; k++) Assert.True(File.Exists(Path.Combine(_dir, k + "_Export_" + k + "X297mm.dxf")), "page " + k);
        }

        [Fact]
        public void QuickOps_colour_mode_converts_fills_and_outlines_as_asked()
        {
            var a = Rect(0, 0, 10, 10);
            // A pure red fill and a pure blue outline, both RGB.
            a.Fill.ApplyUniformFill(_app.CreateRGBColor(255, 0, 0));
            a.Outline.Color = _app.CreateRGBColor(0, 0, 255);
            var svc = new QuickOpsService(_app);

            // Red maps to C0 M100 Y100 K0, and the outline is converted too.
            svc.ConvertColorMode("cmyk");
            Assert.Equal(cdrColorType.cdrColorCMYK, a.Fill.UniformColor.Type);
            Assert.Equal(new[] { 0, 100, 100, 0 }, new[] { a.Fill.UniformColor.CMYKCyan, a.Fill.UniformColor.CMYKMagenta, a.Fill.UniformColor.CMYKYellow, a.Fill.UniformColor.CMYKBlack });
            Assert.Equal(cdrColorType.cdrColorCMYK, a.Outline.Color.Type);

            // Rich black sets all four channels to 100 on the fill converted above.
            svc.ConvertColorMode("richblack");
            Assert.Equal(new[] { 100, 100, 100, 100 }, new[] { a.Fill.UniformColor.CMYKCyan, a.Fill.UniformColor.CMYKMagenta, a.Fill.UniformColor.CMYKYellow, a.Fill.UniformColor.CMYKBlack });

            // Going by these two calls, the first argument chooses a fountain fill over a uniform
            // RGB one.
            svc.RandomColor(false, true);
            Assert.Equal(cdrColorType.cdrColorRGB, a.Fill.UniformColor.Type);
            svc.RandomColor(true, true);
            Assert.Equal(cdrFillType.cdrFountainFill, a.Fill.Type);
        }

        [Fact]
        public void QuickOps_bitmap_conversion_replaces_each_shape_by_a_bitmap_of_its_size()
        {
            _doc.Unit = cdrUnit.cdrInch;
            Rect(0, 0, 2, 1).Fill.ApplyUniformFill(_app.CreateRGBColor(0, 0, 0));
            // Only the 100 dpi argument is checked here. The 2 x 1 in shape should become 200 x
            // 100 pixels.
            new QuickOpsService(_app).ConvertSelectionToBitmaps("灰度", 100, false, true, false, true);
            var s = _doc.ActivePage.Shapes[1];
            Assert.Equal(1, _doc.ActivePage.Shapes.Count);
            Assert.Equal(cdrShapeType.cdrBitmapShape, s.Type);
            // The vector shape is gone, and one bitmap shape of the same size in pixels takes its
            // place.
            Assert.Equal(new[] { 200, 100 }, new[] { s.Bitmap.Image.Width, s.Bitmap.Image.Height });
        }

        [Fact]
        public void QuickOps_rectangle_grouping_groups_each_frame_with_the_shapes_inside_its_box()
        {
            var frame = Rect(0, 0, 12, 10);
            var tilted = Rect(1, 3, 10, 4);
            tilted.RotationAngle = 30;          // its box is 10.66 × 8.46 about the frame's centre
            Rect(50, 0, 5, 5);
            // The frame's 12 x 10 box holds the tilted shape's 10.66 x 8.46 box, and the 5 x 5
            // rectangle at x = 50 lies outside it.
            var r = new QuickOpsService(_app).GroupByBBox(0);
            Assert.Equal(1, r.Groups);
            Assert.Equal(2, r.Objects);
            // The result also reports the elapsed time, which must be more than zero.
            Assert.True(r.ElapsedSec > 0);
            Assert.NotNull(frame.ParentGroup);
            Assert.Equal(frame.ParentGroup, tilted.ParentGroup);
        }

        [Fact]
        public void QuickOps_shape_and_intersect_grouping_join_shapes_whose_outlines_meet_or_nest()
        {
            // Five rectangles, of which the fifth meets no other.
            Rect(0, 0, 10, 10); Rect(5, 5, 10, 10);      // outlines cross
            Rect(30, 0, 10, 10); Rect(32, 2, 2, 2);      // one inside the other
            Rect(50, 0, 10, 10);
            var svc = new QuickOpsService(_app);
            // GroupByShape makes one group of two objects from this selection.
            var r = svc.GroupByShape(0);
            Assert.Equal(new[] { 1, 2 }, new[] { r.Groups, r.Objects });

            _doc.ClearSelection();
            // Grouping changed the selection, so every top-level shape is selected again.
            foreach (Shape s in _doc.ActiveLayer.Shapes) s.AddToSelection();
            r = svc.GroupByIntersect();
            Assert.Equal(new[] { 1, 2 }, new[] { r.Groups, r.Objects });
            // Each call makes one group of two, so the five rectangles end up as three top-level
            // shapes.
            Assert.Equal(3, _doc.ActiveLayer.Shapes.Count);
        }

        [Fact]
        public void QuickOps_rectangle_grouping_puts_two_equal_boxes_in_one_group()
        {
            // Two identical boxes, each inside the other.
            Rect(0, 0, 10, 10); Rect(0, 0, 10, 10);
            var r = new QuickOpsService(_app).GroupByBBox(0);
            Assert.Equal(new[] { 1, 2 }, new[] { r.Groups, r.Objects });
            // Both go into one group, which is the only shape left on the layer.
            Assert.Equal(1, _doc.ActiveLayer.Shapes.Count);
        }

        [Fact]
        public void QuickOps_intersect_grouping_leaves_shapes_whose_boxes_overlap_but_outlines_do_not()
        {
            Line(0, 0, 10, 10);
            // The line runs y = x, so over x = 8..10 it stays at y = 8..10, above this rectangle's
            // 0..2.
            Rect(8, 0, 2, 2);                            // in the line's box, clear of the line
            Assert.Equal(0, new QuickOpsService(_app).GroupByIntersect().Groups);
        }

        [Fact]
        public void QuickOps_PowerClip_extracts_the_contents_and_clearing_leaves_them_with_a_curve_of_the_frame()
        {
            var frame = Rect(0, 0, 20, 10);
            var inner = Rect(5, 2, 4, 4, false);
            // The inner rectangle is put inside the frame's PowerClip, leaving only the frame on
            // the layer.
            _app.CreateShapeRangeFromArray(inner).AddToPowerClip(frame);
            var svc = new QuickOpsService(_app);
            svc.ExtractPowerClip();
            Assert.Null(frame.PowerClip);
            // After extraction the content sits on the layer above the frame, in that order, and
            // the frame has no PowerClip.
            Assert.Equal(new[] { inner, frame }, _doc.ActiveLayer.Shapes.Cast<Shape>());

            _app.CreateShapeRangeFromArray(inner).AddToPowerClip(frame);
            // Clearing keeps the contents and replaces the frame with a plain curve.
            svc.ClearPowerClip();                               // right-click 清除图框属性
            var left = _doc.ActiveLayer.Shapes.Cast<Shape>().ToList();
            Assert.Equal(2, left.Count);
            Assert.Contains(inner, left);
            var curve = left.Single(s => s != inner);
            Assert.Equal(cdrShapeType.cdrCurveShape, curve.Type);
            // The curve covers the frame's old box, 0..20 by 0..10.
            Assert.Equal(new[] { 0.0, 0, 20, 10 }, new[] { curve.LeftX, curve.BottomY, curve.RightX, curve.TopY });
        }

        [Fact]
        public void QuickOps_PowerClip_extract_passes_over_a_selected_shape_without_contents()
        {
            // A selected shape without PowerClip contents must not stop the frame after it from
            // being handled.
            Rect(30, 0, 5, 5);
            var frame = Rect(0, 0, 20, 10);
            _app.CreateShapeRangeFromArray(Rect(5, 2, 4, 4, false)).AddToPowerClip(frame);
            new QuickOpsService(_app).ExtractPowerClip();
            Assert.Null(frame.PowerClip);
        }

        [Fact]
        public void QuickOps_RemoveEffects_deletes_a_contour()
        {
            var s = Rect(0, 0, 10, 10);
            // Adds a contour group to the rectangle.
            s.CreateContour(1, 2, 1, 0, null, null, null, 0, 0, 0, 2, 10);
            new QuickOpsService(_app).RemoveEffects();
            // Removing effects leaves only the rectangle on the layer, with no effects.
            Assert.Equal(new[] { s }, _doc.ActiveLayer.Shapes.Cast<Shape>());
            Assert.Equal(0, s.Effects.Count);
        }

        [Fact]
        public void ClosePath_joins_ends_within_tolerance_and_leaves_those_beyond()
        {
            _doc.Unit = cdrUnit.cdrInch;
            // The start (0, 0) and the end (0, 0.02) in are 0.508 mm apart.
            Line(0, 0, 1, 0, 1, 1, 0, 1, 0, 0.02);   // ends 0.5 mm apart
            Line(3, 0, 3, 1);                        // ends 25 mm apart
            // The tolerance of 1.0 lies between the two gaps, 0.5 mm and 25 mm.
            new QuickOpsService(_app).CloseOpenCurves("join", 1.0, 0, false);
            var c = _doc.ActiveLayer.Shapes[1].Curve;
            // Both selected curves end up as subpaths of one curve.
            Assert.Equal(2, c.SubPaths.Count);
            Assert.True(c.SubPaths[1].Closed);
            // Five points whose ends meet join into 4 nodes.
            Assert.Equal(4, c.SubPaths[1].Nodes.Count);
            Assert.False(c.SubPaths[2].Closed);
        }

        [Fact]
        public void ClosePath_extend_meets_the_two_end_segments_where_they_cross()
        {
            _doc.Unit = cdrUnit.cdrInch;
            Line(0, 0, 1, 0);
            // The first line's end (1, 0) and the second's end (1.02, 0.02) are about 0.72 mm
            // apart, within the tolerance.
            Line(1.02, 1, 1.02, 0.02);
            new QuickOpsService(_app).CloseOpenCurves("extend", 1.0, 0, false);
            var sp = _doc.ActiveLayer.Shapes[1].Curve.SubPaths[1];
            Assert.Equal(1, _doc.ActiveLayer.Shapes[1].Curve.SubPaths.Count);
            var pts = sp.Nodes.Cast<Node>().Select(n => (Math.Round(n.PositionX, 3), Math.Round(n.PositionY, 3))).ToList();
            Assert.Contains((1.02, 0.0), pts);
            // Extending y = 0 and x = 1.02 until they meet gives the corner (1.02, 0). The two
            // lines become one open path with 3 nodes: (0, 0), (1.02, 0) and (1.02, 1).
            Assert.Equal(3, pts.Count);
        }

        [X64Fact]
        public void ContourTrace_finds_the_outline_of_a_drawn_square()
        {
            // A white 40 x 40 ground behind a black 20 x 20 square, both grouped and turned into
            // an RGB bitmap.
            var bg = Rect(0, 0, 40, 40);
            bg.Fill.ApplyUniformFill(_app.CreateRGBColor(255, 255, 255));
            var sq = Rect(10, 10, 20, 20);
            sq.Fill.ApplyUniformFill(_app.CreateRGBColor(0, 0, 0));
            var g = _doc.SelectionRange.Group();
            var bmp = g.ConvertToBitmapEx(cdrImageType.cdrRGBColorImage, false, false, 254);

            // the trace classes are internal to Start: reached by reflection
            var asm = typeof(BatchExportService).Assembly;
            var svc = asm.GetType("Start.ContourTraceService");
            var opt = Activator.CreateInstance(asm.GetType("Start.ContourTraceOptions"), true);
            // OuterOnly is set on the options object created by reflection, since its type is
            // internal too.
            opt.GetType().GetField("OuterOnly").SetValue(opt, true);
            var enc = svc.GetMethod("EncodeFromShape", new[] { typeof(object) }).Invoke(null, new object[] { bmp });
            var result = svc.GetMethod("Analyze").Invoke(null, new[] { enc, opt });
            // ApplyToDocument takes the app, the document, the bitmap, the analysis result, the
            // options, false and 0.01.
            var rep = svc.GetMethod("ApplyToDocument").Invoke(null, new[] { _app, _doc, bmp, result, opt, false, 0.01 });

            // The report's Created field counts traced shapes; exactly one is made.
            Assert.Equal(1, rep.GetType().GetField("Created").GetValue(rep));
            var traced = _doc.ActiveLayer.Shapes.Cast<Shape>().Single(s => s.Name == "轮廓描摹");
            traced.GetBoundingBox(out double x, out double y, out double w, out double h);
            // The traced square must lie within 0.5 of (10, 10) and measure 20 ± 1 on each side.
            Assert.InRange(x, 9.5, 10.5); Assert.InRange(y, 9.5, 10.5);
            Assert.InRange(w, 19, 21); Assert.InRange(h, 19, 21);

            // a rotated bitmap is refused before anything is drawn
            bmp.RotationAngle = 30;
            // Reflection wraps the service's exception, so its message is read from
            // InnerException.
            var ex = Assert.Throws<TargetInvocationException>(() => svc.GetMethod("ApplyToDocument").Invoke(null, new[] { _app, _doc, bmp, result, opt, false, 0.01 }));
            Assert.StartsWith("位图被旋转", ex.InnerException.Message);

            // a dot inside the ring's dropped hole stays solid: one filled outline, no hole cut for the dot
            traced.Delete(); _doc.ClearSelection();
            // Draws four nested squares: (0, 0, 80, 80) white, (10, 10, 60, 60) black, (20, 20,
            // 40, 40) white and (30, 30, 20, 20) black. All are selected by Rect for the grouping
            // below.
            for (int i = 0; i < 4; i++)   // white ground, black ring, white hole, black dot
                Rect(10 * i, 10 * i, 80 - 20 * i, 80 - 20 * i).Fill.ApplyUniformFill(i % 2 == 0 ? _app.CreateRGBColor(255, 255, 255) : _app.CreateRGBColor(0, 0, 0));
            bmp = _doc.SelectionRange.Group().ConvertToBitmapEx(cdrImageType.cdrRGBColorImage, false, false, 254);
            enc = svc.GetMethod("EncodeFromShape", new[] { typeof(object) }).Invoke(null, new object[] { bmp });
            result = svc.GetMethod("Analyze").Invoke(null, new[] { enc, opt });
            svc.GetMethod("ApplyToDocument").Invoke(null, new[] { _app, _doc, bmp, result, opt, false, 0.01 });
            // With OuterOnly the trace gives one subpath, with no hole cut for the dot.
            Assert.Equal(1, _doc.ActiveLayer.Shapes.Cast<Shape>().Single(s => s.Name == "轮廓描摹").Curve.SubPaths.Count);
        }

        [Fact]
        public void QuickFill_hatches_the_region_round_the_point_at_the_pattern_angle_and_spacing()
        {
            _doc.Unit = cdrUnit.cdrInch;
            // The frame is left unselected: FillAtPoint finds the region from the point, not from
            // the selection.
            var frame = Rect(0, 0, 2, 1, false);
            // A null return means success; count reports one filled region.
            Assert.Null(QuickFillService.FillAtPoint(_app, new QuickFillOptions { Pattern = "ANSI31" }, 1, 0.5, out int count));
            Assert.Equal(1, count);

            // the pattern sits inside the region's PowerClip: on the layer only the frame and the region
            Assert.Equal(2, _doc.ActiveLayer.Shapes.Count);
            // Picks the hatch lines by their 0.06 mm outline width, converted to inches, then
            // takes every subpath.
            var lines = _doc.ActiveLayer.Shapes[1].PowerClip.Shapes.Cast<Shape>().Where(s => Math.Abs(s.Outline.Width - 0.06 / 25.4) < 1e-9)
                .SelectMany(s => s.Curve.SubPaths.Cast<SubPath>()).ToList();
            Assert.True(lines.Count > 10);
            // Each line must run at 45°, with the angle taken modulo 180 so direction does not
            // matter.
            foreach (var sp in lines)
                Assert.Equal(45, Math.Atan2(sp.EndNode.PositionY - sp.StartNode.PositionY, sp.EndNode.PositionX - sp.StartNode.PositionX) * 180 / Math.PI % 180, 6);
            // distance of each line from the 45° line through the origin: 3.175 mm apart
            var offsets = lines.Select(sp => Math.Round((sp.StartNode.PositionY - sp.StartNode.PositionX) / Math.Sqrt(2) * 25.4, 3)).Distinct().OrderBy(d => d).ToList();
            // The perpendicular distance from y = x is (y − x)/√2, times 25.4 for mm. Adjacent
            // lines must be 3.175 mm apart, which is 1/8 in.
            for (int i = 1; i < offsets.Count; i++) Assert.InRange(offsets[i] - offsets[i - 1], 3.17, 3.18);
            // (5, 5) lies outside the frame, so a message is returned instead of null.
            Assert.Equal("该位置没有可填充的闭合区域", QuickFillService.FillAtPoint(_app, new QuickFillOptions(), 5, 5, out count));

            // a vector pattern: staggered 19 × 7.6 mm bricks
            Rect(3, 0, 2, 1, false);
            // A second frame at x = 3..5 is filled at (4, 0.5) inside it.
            Assert.Null(QuickFillService.FillAtPoint(_app, new QuickFillOptions { Pattern = "BRICK" }, 4, 0.5, out count));
            var bricks = _doc.ActiveLayer.Shapes[1].PowerClip.Shapes.Cast<Shape>().Where(s => Math.Abs(s.Outline.Width - 0.08 / 25.4) < 1e-9).ToList();
            Assert.True(bricks.Count > 10);
            // The bricks are picked by their 0.08 mm outline, and each measures 19 x 7.6 mm.
            Assert.All(bricks, b => { Assert.Equal(19, b.SizeWidth * 25.4, 6); Assert.Equal(7.6, b.SizeHeight * 25.4, 6); });
        }

        [Fact]
        public void TubePierce_unrolls_a_closed_outline_to_its_perimeter_length()
        {
            // Neither shape is selected; both are passed in directly as lists.
            var outline = Rect(0, 0, 40, 20, false);
            var tube = Rect(15, 15, 5, 10, false);
            string msg = new TubePierceService(_app).Execute(new List<Shape> { outline }, new List<Shape> { tube }, new TubePierceOptions { ThicknessMm = 10 });
            Assert.StartsWith("已展开 1 条轮廓", msg);
            var strips = _doc.ActivePage.Layers.Find("字体穿管_展开").Shapes.Cast<Shape>().Where(s => s.Name == "穿管展开条").ToList();
            // The 40 x 20 outline unrolls to 2 × (40 + 20) = 120 across all strips. Each strip is
            // as tall as the 10 mm thickness.
            Assert.Equal(120, strips.Sum(s => s.SizeWidth), 3);
            Assert.All(strips, s => Assert.Equal(10, s.SizeHeight, 6));
            // An empty tube list returns a message and unrolls nothing.
            Assert.Equal("选区里没有管件：先选中矩形点“设为管件”", new TubePierceService(_app).Execute(new List<Shape> { outline }, new List<Shape>(), new TubePierceOptions()));
        }

        [Fact]
        public void TubePierce_adds_no_second_closing_line_to_an_outline_with_a_zero_length_segment()
        {
            var c = _app.CreateCurve(_doc);
            var sp = c.CreateSubPath(0, 0);
            // The repeated (40, 0) node adds a segment of zero length.
            sp.AppendLineSegment(40, 0); sp.AppendLineSegment(40, 0); sp.AppendLineSegment(40, 20); sp.AppendLineSegment(0, 20);
            sp.Closed = true;
            var outline = _doc.ActiveLayer.CreateCurve(c);
            new TubePierceService(_app).Execute(new List<Shape> { outline }, new List<Shape> { Rect(15, 15, 5, 10, false) }, new TubePierceOptions { ThicknessMm = 10 });
            var strips = _doc.ActivePage.Layers.Find("字体穿管_展开").Shapes.Cast<Shape>().Where(s => s.Name == "穿管展开条");
            // The total still comes to 120, so the zero segment adds no extra closing length.
            Assert.Equal(120, strips.Sum(s => s.SizeWidth), 3);
        }

        [Fact]
        public void TubePierce_draws_a_hole_across_the_start_node_at_both_strip_ends()
        {
            var outline = Rect(0, 0, 40, 20, false);      // starts at (0, 0)
            var tube = Rect(-2, -2, 6, 4, false);         // holds 0–4 and 118–120 of the 120 mm outline
            // The tube covers x and y from -2 to 4 and from -2 to 2. This takes in the first 4 mm
            // of the bottom edge and the last 2 mm of the left edge, which runs down into the
            // start node.
            new TubePierceService(_app).Execute(new List<Shape> { outline }, new List<Shape> { tube }, new TubePierceOptions { ThicknessMm = 10 });
            var layer = _doc.ActivePage.Layers.Find("字体穿管_展开").Shapes.Cast<Shape>().ToList();
            var strip = layer.Single(s => s.Name == "穿管展开条");
            var holes = layer.Single(s => s.Name == "穿管孔");
            // The hole is split into two subpaths, one at each strip end.
            Assert.Equal(2, holes.Curve.SubPaths.Count);
            Assert.Equal(strip.LeftX, holes.LeftX, 3);
            // The holes reach both ends of the strip, to 3 decimals.
            Assert.Equal(strip.RightX, holes.RightX, 3);
        }

        [Fact]
        public void TextProcessor_changes_case_punctuation_and_alignment_of_selected_text()
        {
            // The text includes a decimal point and a unit, so the case and punctuation rules are
            // tested on them.
            var a = _doc.ActiveLayer.CreateArtisticText(0, 0, "hello world, 3.5 mm.");
            var b = _doc.ActiveLayer.CreateArtisticText(0, 20, "Second LINE");
            a.AddToSelection(); b.AddToSelection();
            Rect(0, 50, 5, 5);

            // The selected rectangle is not counted; only the two text shapes are.
            Assert.Equal(2, TextProcessorService.GetTextShapes(_app).Count);
            TextProcessorService.ConvertCase(_app, TextProcessorService.CaseMode.Title);
            TextProcessorService.SetAlignment(_app, "center");
            // Title case capitalises each word, "mm" included.
            Assert.Equal("Hello World, 3.5 Mm.", a.Text.Story.Text);
            Assert.Equal("Second Line", b.Text.Story.Text);
            Assert.Equal(cdrAlignment.cdrCenterAlignment, b.Text.Story.Alignment);

            TextProcessorService.ConvertSymbols(_app, true);
            // The comma and the full stop become full-width, while the decimal point in 3.5 stays.
            Assert.Equal("Hello World， 3.5 Mm。", a.Text.Story.Text);
            TextProcessorService.ConvertCase(_app, TextProcessorService.CaseMode.Upper);
            Assert.Equal("SECOND LINE", b.Text.Story.Text);
        }

        [Fact]
        public void FixTextStroke_merges_overlapping_strokes_into_one_outline()
        {
            // Two rectangles that cross, combined below into one curve with two overlapping
            // subpaths.
            var h = Rect(0, 0, 30, 10); var v = Rect(10, -10, 10, 30);     // a plus sign drawn as two strokes
            Rect(50, 0, 10, 10);                                            // one stroke: nothing to merge
            _app.CreateShapeRangeFromArray(h, v).Combine();

            // The third rectangle has a single subpath, so the message counts one object merged.
            Assert.Equal("已合并 1 个对象的笔画", FixTextStrokeService.Run(_app));
            var merged = _doc.ActiveLayer.Shapes.Cast<Shape>().Single(s => s.Curve.SubPaths.Count == 1 && s.SizeWidth > 29);
            // The union of the two crossing rectangles is a plus sign with 12 corners.
            Assert.Equal(12, merged.Curve.Nodes.Count);
            // A new Application with no selection returns the prompt message.
            Assert.Equal("请先选中要修复的文字或曲线", FixTextStrokeService.Run(new Application()));
        }

        [Fact]
        public void OutputTools_page_fit_sizes_the_page_to_the_selection_and_moves_it_to_the_origin()
        {
            // The union of the two boxes is x 20..70 and y 30..70, which is 50 x 40.
            var a = Rect(20, 30, 50, 10); Rect(40, 50, 10, 20);
            // A null return means success.
            Assert.Null(OutputToolsService.FitPageToSelection(_app));
            Assert.Equal(50, _doc.ActivePage.SizeWidth, 6);
            Assert.Equal(40, _doc.ActivePage.SizeHeight, 6);
            // Being wider than tall, the page becomes landscape.
            Assert.Equal(cdrPageOrientation.cdrLandscape, _doc.ActivePage.Orientation);
            // Shape a held the union's minimum corner, so moving the selection to the origin puts
            // a at (0, 0).
            Assert.Equal(0, a.LeftX, 6); Assert.Equal(0, a.BottomY, 6);
            _doc.ClearSelection();
            // With nothing selected, a prompt message is returned instead of null.
            Assert.Equal("请先选中要适配的对象", OutputToolsService.FitPageToSelection(_app));
        }

        [Fact]
        public void CdrCleanup_keeps_undo_of_unsaved_work_unless_forced()
        {
            _doc.Dirty = true;
            // The document has unsaved changes, so without forcing the undo history is kept.
            Assert.Equal("已清理 CDR；有未保存修改，撤销记录保留", CdrCleanupService.Clean(_app, false));
            Assert.Equal("已清理 CDR，撤销记录已清空", CdrCleanupService.Clean(_app, true));
            // A new Application with no document open only refreshes and reports that.
            Assert.Equal("未打开文档，已刷新 CDR", CdrCleanupService.Clean(new Application(), false));
        }
    }
}
