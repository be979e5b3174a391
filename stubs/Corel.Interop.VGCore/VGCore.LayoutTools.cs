// Stand-in for CorelDRAW (see VGCore.cs): members called by the select-same, uniform-size, dimension,
// align, advanced-props, object-frame, mark-point and spray-colour tools.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public enum cdrTools { cdrToolPick = 1, cdrToolEyeDropper = 31 }

    public enum cdrPositionOfPointOverShape { cdrOutsideShape = 0, cdrOnMarginOfShape = 1, cdrInsideShape = 2 }

    public interface IVGShape
    {
        void GetBoundingBox(out double x, out double y, out double Width, out double Height, bool UseOutline = false);
        void ClearTransformations();
    }

    public interface IVGLayer
    {
        Shape CreateRectangle(double Left, double Top, double Right, double Bottom, int CornerUL, int CornerUR, int CornerLR, int CornerLL);
        Shape CreateEllipse(double Left, double Top, double Right, double Bottom, double StartAngle, double EndAngle, bool Pie);
        Shape CreateRectangle2(double x, double y, double Width, double Height, double RadiusUL, double RadiusUR, double RadiusLR, double RadiusLL);
        Shape CreateEllipse2(double CenterX, double CenterY, double Radius1, double Radius2, double StartAngle, double EndAngle, bool Pie);
        Shape CreateArtisticText(double Left, double Bottom, string Text, cdrTextLanguage LanguageID, cdrTextCharSet CharSet, string Font, float Size,
            cdrTriState Bold, cdrTriState Italic, cdrFontLine Underline, cdrAlignment Alignment);
    }

    public partial class Application
    {
        public cdrTools ActiveTool { get; set; } = cdrTools.cdrToolPick;

        /// <summary>Late-bound callers may pass the values as doubles: the host rounds them to whole numbers.</summary>
        public Color CreateCMYKColor(double Cyan, double Magenta, double Yellow, double Black) =>
            CreateCMYKColor((int)Math.Round(Cyan), (int)Math.Round(Magenta), (int)Math.Round(Yellow), (int)Math.Round(Black));
    }

    public partial class Document
    {
        Window _window;
        public Window ActiveWindow => _window ?? (_window = new Window { Doc = this });
        public Curve CreateCurve() => Application.CreateCurve(this);
        // Late-bound callers pass the unit as its number (cdrMillimeter = 3).
        public double ToUnits(double Value, int FromUnit) => ToUnits(Value, (cdrUnit)FromUnit);

        /// <summary>The snapshots kept as outermost command groups begin, the latest last.</summary>
        internal readonly List<Action> UndoSnapshots = new List<Action>();

        /// <summary>Takes back the last Levels command groups (0 or 1: the last one): restores the snapshot kept as the earliest of them began.</summary>
        public void Undo(int Levels = 1)
        {
            int n = Math.Min(Math.Max(1, Levels), UndoSnapshots.Count);
            if (n == 0) return;
            var restore = UndoSnapshots[UndoSnapshots.Count - n];
            UndoSnapshots.RemoveRange(UndoSnapshots.Count - n, n);
            restore();
        }

        /// <summary>
        /// The layers' shapes as they are now, with their members and PowerClip contents. Calling
        /// the result puts them back; shapes made since are deleted.
        /// </summary>
        internal Action Snapshot()
        {
            IEnumerable<Shape> Tree(Shape s) => new[] { s }.Concat(s.Children.Concat(s.ClipShapes).SelectMany(Tree));
            var layers = PageList.SelectMany(p => p.LayerList).Select(l => (l, shapes: l.ShapeList.ToList())).ToList();
            var kept = layers.SelectMany(x => x.shapes).SelectMany(Tree).ToList();
            var states = kept.Select(s => s.Keep()).ToList();
            return () =>
            {
                var made = AllShapes().Except(kept).ToList();
                foreach (var (l, shapes) in layers) { l.ShapeList.Clear(); l.ShapeList.AddRange(shapes); }
                foreach (var put in states) put();
                foreach (var s in made) s.Deleted = true;
            };
        }

        /// <summary>The fill colour of the topmost filled shape whose box holds the point, converted to the type asked for.</summary>
        public Color SampleColorAtPoint(double x, double y, cdrColorType Type = cdrColorType.cdrColorRGB)
        {
            var s = ActivePage?.Shapes.Items.SelectMany(t => t.SelfAndDescendants().Reverse()).FirstOrDefault(t => t.IsSimpleShape && t.Fill.Type == cdrFillType.cdrUniformFill && t.Contains(x, y));
            if (s == null) return null;
            var c = s.Fill.UniformColor.Clone();
            if (Type == cdrColorType.cdrColorCMYK) c.ConvertToCMYK(); else if (Type == cdrColorType.cdrColorRGB) c.ConvertToRGB();
            return c;
        }
    }

    /// <summary>
    /// A document window, 1000 × 700 pixels (96 dpi); its view shows the page centre at 100 %.
    /// </summary>
    public partial class Window
    {
        Document _doc;
        internal Document Doc { get => _doc; set { _doc = value; ActiveView.Window = this; ActiveView.OriginX = value.ActivePage.SizeWidth / 2; ActiveView.OriginY = value.ActivePage.SizeHeight / 2; } }
        public int Width { get; set; } = 1000;
        public int Height { get; set; } = 700;

        public void ScreenToDocument(short XScreen, short YScreen, out double XDoc, out double YDoc)
        {
            ActiveView.GetViewRect(out double x1, out _, out double x2, out double y2);
            XDoc = x1 + XScreen * (x2 - x1) / Width;
            YDoc = y2 - YScreen * (x2 - x1) / Width;
        }
    }

    public partial class ActiveView
    {
        internal Window Window;
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double Zoom { get; set; } = 100;
        public void Refresh() { }

        /// <summary>The visible rectangle in document units, centred on the origin.</summary>
        public void GetViewRect(out double x1, out double y1, out double x2, out double y2)
        {
            double mmPerPx = 25.4 / 96 * 100 / Zoom, w = (Window?.Width ?? 1000) * mmPerPx, h = (Window?.Height ?? 700) * mmPerPx;
            var doc = Window?.Doc;
            double hw = (doc != null ? doc.Doc(w) : w) / 2, hh = (doc != null ? doc.Doc(h) : h) / 2;
            x1 = OriginX - hw; x2 = OriginX + hw; y1 = OriginY - hh; y2 = OriginY + hh;
        }
    }

    public partial class Page
    {
        public double LeftX => 0;
        public double BottomY => 0;
        public void GetBoundingBox(out double x, out double y, out double Width, out double Height) { x = LeftX; y = BottomY; Width = SizeWidth; Height = SizeHeight; }

        /// <summary>The topmost shape whose box holds the point (document units).</summary>
        public Shape FindShapeAtPoint(double x, double y, bool TreatAsFilled = false) => Shapes.Items.FirstOrDefault(s => s.Contains(x, y));
    }

    public partial class Layer : IVGLayer
    {
        public Application Application => Doc.Application;

        /// <summary>A whole ellipse; arcs and pies are not drawn by the stand-in.</summary>
        public Shape CreateEllipse(double Left, double Top, double Right, double Bottom, double StartAngle, double EndAngle, bool Pie) =>
            CreateEllipse(Left, Top, Right, Bottom);
    }

    public partial class Layer
    {
        /// <summary>The corners are drawn with the radii given, round as CorelDRAW's default corner type.</summary>
        public Shape CreateRectangle2(double x, double y, double Width, double Height, double RadiusUL, double RadiusUR, double RadiusLR, double RadiusLL)
        {
            var s = CreateRectangle2(x, y, Width, Height);
            s.Radii = new[] { RadiusLL, RadiusLR, RadiusUR, RadiusUL }.Select(Doc.Mm).ToArray();
            s.DrawCorners();
            return s;
        }
    }

    public partial class Rectangle
    {
        internal Shape Shape;

        /// <summary>Setting it redraws the rectangle's corners.</summary>
        public cdrCornerType CornerType { get => Shape.CornerTypeData; set { Shape.CornerTypeData = value; Shape.DrawCorners(); } }
    }

    public partial class Shape : IVGShape
    {
        /// <summary>A rectangle's corner radii (millimetres) from its bottom-left corner anticlockwise.</summary>
        internal double[] Radii = new double[4];
        internal cdrCornerType CornerTypeData;
        public Rectangle Rectangle => Type == cdrShapeType.cdrRectangleShape ? new Rectangle { Shape = this } : null;

        /// <summary>Redraws a rectangle from its box with its corners cut by their radii.</summary>
        internal void DrawCorners()
        {
            BoundsMm(out double a, out double b, out double c, out double e);
            CurveStore.SubPathList.Clear();
            CurveStore.SubPathList.Add(SubPath.Cornered(CurveStore, new[] { (a, b), (c, b), (c, e), (a, e) }, Radii, CornerTypeData));
        }

        internal bool Contains(double x, double y) => x >= LeftX && x <= RightX && y >= BottomY && y <= TopY;

        List<Shape> Siblings => ParentData != null ? ParentData.Children : LayerData.ShapeList;
        public void OrderToBack() { var l = Siblings; l.Remove(this); l.Insert(0, this); }
        public void OrderBackOf(Shape Shape) { var l = Siblings; if (!l.Contains(Shape)) return; l.Remove(this); l.Insert(l.IndexOf(Shape), this); }

        /// <summary>
        /// The contour is the outline scaled about its centre so that its box grows (or shrinks) by
        /// Offset on each side, exact for rectangles. Direction as CorelDRAW numbers it: 1 outside,
        /// 0 inside and 2 to the centre both shrink it. Growing, the outward corners of straight
        /// paths are cut by Offset as CornerType says: round (2), bevel (0), others mitered. It is
        /// held in a group placed behind the shape, and the effect is listed in the shape's Effects.
        /// </summary>
        public Effect CreateContour(object Direction, double Offset, int Steps, object BlendType, Color OutlineColor, Color FillColor, Color FillColor2,
            int SpacingAccel, int ColorAccel, object EndCapType, object CornerType, double MiterLimit)
        {
            double d = Document.Mm(Convert.ToInt32(Direction) == 1 ? Offset : -Offset);
            BoundsMm(out double a, out double b, out double c, out double e);
            double cx = (a + c) / 2, cy = (b + e) / 2, sx = c > a ? (c - a + 2 * d) / (c - a) : 1, sy = e > b ? (e - b + 2 * d) / (e - b) : 1;
            var curve = CurveData().CopyTo(Document);
            curve.Transform(p => (cx + (p.x - cx) * sx, cy + (p.y - cy) * sy));
            int corner = Convert.ToInt32(CornerType);
            if (d > 0 && (corner == 2 || corner == 0))
                for (int i = 0; i < curve.SubPathList.Count; i++)
                {
                    var sp = curve.SubPathList[i];
                    if (!sp.Closed || sp.NodeList.Any(n => n.IsCurve)) continue;
                    var pts = sp.NodeList.Select(n => (n.X, n.Y)).ToList();
                    double turn = Math.Sign(Geo.Area(pts));
                    double Cross(int k) { var (q, p, n) = (pts[(k + pts.Count - 1) % pts.Count], pts[k], pts[(k + 1) % pts.Count]); return (p.X - q.X) * (n.Y - p.Y) - (p.Y - q.Y) * (n.X - p.X); }
                    var r = pts.Select((p, k) => Cross(k) * turn > 0 ? d : 0).ToList();
                    curve.SubPathList[i] = SubPath.Cornered(curve, pts, r, corner == 2 ? cdrCornerType.cdrCornerTypeRound : cdrCornerType.cdrCornerTypeChamfer);
                }
            var contour = new Shape(cdrShapeType.cdrCurveShape, curve);
            if (FillColor != null) contour.Fill.ApplyUniformFill(FillColor);
            if (OutlineColor != null) contour.Outline.SetProperties(-1, null, OutlineColor);
            var g = new Shape(cdrShapeType.cdrContourGroupShape, null);
            var l = Siblings;
            l.Insert(l.IndexOf(this), g);
            g.SetOwner(LayerData, ParentData);
            contour.ParentData = g; contour.LayerData = LayerData; g.Children.Add(contour);
            var fx = new Effect { Owner = this, Contour = new EffectContour { ContourGroup = g } };
            EffectList.Add(fx);
            return fx;
        }

        /// <summary>
        /// What a command group may change on the shape: its place, members, PowerClip contents,
        /// effects, geometry, name, fill, outline and text. Calling the result puts them back.
        /// </summary>
        internal Action Keep()
        {
            var (layer, parent, deleted, kids, clip, fx) = (LayerData, ParentData, Deleted, Children.ToList(), ClipShapes.ToList(), EffectList.ToList());
            var (curve, putCurve, type, name, rotation, linear, text, bitmap) = (CurveStore, CurveStore?.Keep(), Type, Name, RotationData, LinearData, Text?.CloneFor(this), BitmapData);
            var fill = new Fill(); fill.CopyAssign(Fill);
            var outline = new Outline(); outline.CopyAssign(Outline);
            return () =>
            {
                (LayerData, ParentData, Deleted, CurveStore, Type, Name, RotationData, LinearData, Text, BitmapData) = (layer, parent, deleted, curve, type, name, rotation, linear, text, bitmap);
                putCurve?.Invoke();
                Children.Clear(); Children.AddRange(kids);
                ClipShapes.Clear(); ClipShapes.AddRange(clip);
                EffectList.Clear(); EffectList.AddRange(fx);
                Fill.CopyAssign(fill);
                Outline.CopyAssign(outline);
            };
        }

        /// <summary>Splits a contour group: its shape takes the group's place and name.</summary>
        public ShapeRange Separate()
        {
            var kids = Split();
            foreach (var k in kids.Items) k.Name = Name;
            return kids;
        }
    }

    public partial class Effect
    {
        internal Shape Owner;
        public EffectContour Contour { get; internal set; }

        /// <summary>Deletes the contour group and drops the effect from its shape.</summary>
        public void Clear() { Contour.ContourGroup.Delete(); Owner.EffectList.Remove(this); }
    }

    public partial class EffectContour { public Shape ContourGroup { get; internal set; } }

    public partial class Curve
    {
        public SubPaths Subpaths => SubPaths;

        /// <summary>The subpaths and nodes as they are now; calling the result puts them back, the same objects.</summary>
        internal Action Keep()
        {
            var paths = SubPathList.Select(sp => (sp, sp.Closed, nodes: sp.NodeList.Select(n => (n, n.X, n.Y, n.Type, n.IsCurve, n.C1, n.C2)).ToList())).ToList();
            return () =>
            {
                SubPathList.Clear();
                foreach (var (sp, closed, nodes) in paths)
                {
                    SubPathList.Add(sp); sp.Closed = closed; sp.NodeList.Clear();
                    foreach (var (n, x, y, type, isCurve, c1, c2) in nodes) { (n.X, n.Y, n.Type, n.IsCurve, n.C1, n.C2) = (x, y, type, isCurve, c1, c2); sp.NodeList.Add(n); }
                }
            };
        }

        public bool IsPointInside(double x, double y) => SubPathList.Count(sp => sp.Closed && sp.Inside(Mm(x), Mm(y))) % 2 == 1;

        /// <summary>True when the outlines cross or one lies inside the other.</summary>
        public bool IntersectsWith(Curve Curve)
        {
            var a = SubPathList.Select(sp => sp.Sample(16).ToList()).ToList();
            var b = Curve.SubPathList.Select(sp => sp.Sample(16).ToList()).ToList();
            foreach (var p in a) foreach (var q in b)
                for (int i = 1; i < p.Count; i++) for (int j = 1; j < q.Count; j++)
                    if (Cross(p[i - 1], p[i], q[j - 1], q[j])) return true;
            return a.Any(p => p.Count > 0 && Curve.IsPointInside(D(p[0].x), D(p[0].y))) || b.Any(q => q.Count > 0 && IsPointInside(Curve.D(q[0].x), Curve.D(q[0].y)));
        }

        static bool Cross((double x, double y) p1, (double x, double y) p2, (double x, double y) q1, (double x, double y) q2)
        {
            double Side((double x, double y) o, (double x, double y) u, (double x, double y) v) => (u.x - o.x) * (v.y - o.y) - (u.y - o.y) * (v.x - o.x);
            return Side(p1, p2, q1) * Side(p1, p2, q2) < 0 && Side(q1, q2, p1) * Side(q1, q2, p2) < 0;
        }
    }

    public partial class SubPath
    {
        /// <summary>Even-odd test on the sampled outline (millimetres).</summary>
        internal bool Inside(double x, double y) => Geo.Inside(Sample(16).ToList(), x, y);

        public cdrPositionOfPointOverShape IsOnSubPath(double x, double y, double HotArea = 0) =>
            Closed && Inside(Parent.Mm(x), Parent.Mm(y)) ? cdrPositionOfPointOverShape.cdrInsideShape : cdrPositionOfPointOverShape.cdrOutsideShape;

        /// <summary>Enclosed area in square document units.</summary>
        public double Area
        {
            get { return Math.Abs(Geo.Area(Sample(16).ToList())) / (Parent.Mm(1) * Parent.Mm(1)); }
        }

        public void Delete() => Parent.SubPathList.Remove(this);

        /// <summary>
        /// A closed path through the points (millimetres), each corner cut by its radius: round (a
        /// quarter circle at right angles), scallop (an arc about the corner) or chamfer (a line).
        /// </summary>
        internal static SubPath Cornered(Curve c, IList<(double x, double y)> pts, IList<double> r, cdrCornerType type)
        {
            const double k = 0.5523;
            var sp = new SubPath(c) { Closed = true };
            for (int i = 0; i < pts.Count; i++)
            {
                var (q, p, n) = (pts[(i + pts.Count - 1) % pts.Count], pts[i], pts[(i + 1) % pts.Count]);
                double lu = Math.Sqrt((p.x - q.x) * (p.x - q.x) + (p.y - q.y) * (p.y - q.y)), lv = Math.Sqrt((n.x - p.x) * (n.x - p.x) + (n.y - p.y) * (n.y - p.y));
                if (r[i] <= 0 || lu == 0 || lv == 0) { sp.NodeList.Add(new Node(sp, p.x, p.y)); continue; }
                (double x, double y) u = ((p.x - q.x) / lu, (p.y - q.y) / lu), v = ((n.x - p.x) / lv, (n.y - p.y) / lv);
                var end = new Node(sp, p.x + v.x * r[i], p.y + v.y * r[i]);
                sp.NodeList.Add(new Node(sp, p.x - u.x * r[i], p.y - u.y * r[i]));
                sp.NodeList.Add(end);
                if (type == cdrCornerType.cdrCornerTypeChamfer) continue;
                var (t1, t2) = type == cdrCornerType.cdrCornerTypeRound ? (u, v) : (v, u);
                end.IsCurve = true;
                end.C1 = (p.x - u.x * r[i] + t1.x * r[i] * k, p.y - u.y * r[i] + t1.y * r[i] * k);
                end.C2 = (end.X - t2.x * r[i] * k, end.Y - t2.y * r[i] * k);
            }
            return sp;
        }
    }

    public partial class Color
    {
        public bool IsCMYK => Type == cdrColorType.cdrColorCMYK;
        public bool IsSpot => Type == cdrColorType.cdrColorSpot || Type == cdrColorType.cdrColorPantone;
    }
}
