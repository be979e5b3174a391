// Stand-in for CorelDRAW (see VGCore.cs): shapes, curves, subpaths, nodes, segments and text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public partial class Shape
    {
        static int _nextId;
        internal Curve CurveStore;
        internal readonly List<Shape> Children = new List<Shape>();
        internal Layer LayerData;
        internal Shape ParentData;
        internal bool Deleted;
        Document _selectionOf;

        internal Shape(cdrShapeType type, Curve curve)
        {
            Type = type;
            CurveStore = curve;
            StaticID = ++_nextId;
            Outline.Owner = this;
            if (type == cdrShapeType.cdrTextShape) Fill.ApplyUniformFill(new Color());
        }

        internal static Shape SelectionOf(Document doc) => new Shape(cdrShapeType.cdrSelectionShape, null) { _selectionOf = doc };

        public cdrShapeType Type { get; internal set; }
        public string Name { get; set; } = "";
        public int StaticID { get; }
        public Fill Fill { get; } = new Fill();
        public Outline Outline { get; } = new Outline();
        public Text Text { get; internal set; }
        internal double RotationData;
        /// <summary>The scale, rotation, skew and mirror applied since the shape was made: x' = a x + b y, y' = c x + d y.</summary>
        internal (double a, double b, double c, double d) LinearData = (1, 0, 0, 1);
        public double RotationAngle { get => RotationData; set => Rotate(value - RotationData); }
        public Layer Layer { get => LayerData ?? _selectionOf?.ActiveLayer; set => MoveToLayer(value); }
        public Page Page => Layer?.Page;
        public Document Document => _selectionOf ?? LayerData?.Doc;
        public Shape ParentGroup => ParentData;
        public bool IsSimpleShape => Type != cdrShapeType.cdrGroupShape && Type != cdrShapeType.cdrSelectionShape;

        /// <summary>A group's members, or for the selection shape the selected shapes.</summary>
        public Shapes Shapes => _selectionOf != null ? new Shapes(() => _selectionOf.SelectionRange.Items) : new Shapes(() => Children.AsEnumerable().Reverse().ToList());

        public Curve Curve => CurveStore;
        public Curve DisplayCurve => CurveData().CopyTo(Document);

        public bool Selected
        {
            get => Document != null && Document.SelectionRangeData.Items.Contains(this);
            set { if (value) AddToSelection(); else RemoveFromSelection(); }
        }

        public void AddToSelection() { if (_selectionOf == null) Document?.SelectionRangeData.Add(this); }
        public void RemoveFromSelection() => Document?.SelectionRangeData.Items.Remove(this);
        public void CreateSelection() { Document?.ClearSelection(); AddToSelection(); }

        internal IEnumerable<Shape> SelfAndDescendants() => new[] { this }.Concat(Children.SelectMany(c => c.SelfAndDescendants()));
        IEnumerable<Shape> Members => _selectionOf != null ? _selectionOf.SelectionRange.Items : new[] { this };

        /// <summary>The shape's outline as a curve in millimetres: groups join their members' curves.</summary>
        internal Curve CurveData()
        {
            if (CurveStore != null) return CurveStore;
            var c = new Curve { Doc = Document };
            if (Text != null)
            {
                Text.BoxMm(out double a, out double b, out double w, out double h);
                var sp = new SubPath(c);
                sp.NodeList.AddRange(new[] { new Node(sp, a, b), new Node(sp, a + w, b), new Node(sp, a + w, b + h), new Node(sp, a, b + h) });
                sp.Closed = true;
                c.SubPathList.Add(sp);
            }
            foreach (var ch in Children.Concat(_selectionOf != null ? _selectionOf.SelectionRange.Items : new List<Shape>()))
                foreach (var sp in ch.CurveData().SubPathList) c.SubPathList.Add(sp.CopyTo(c));
            return c;
        }

        internal void SetCurveData(Curve c, cdrShapeType type) { c.Doc = Document; CurveStore = c; Type = type; Text = null; }

        /// <summary>
        /// The box comes from points sampled along each subpath, 16 to a Bézier segment, so a
        /// curve's extreme can fall slightly outside it, unlike CorelDRAW, whose bounds follow the
        /// curve exactly.
        /// </summary>
        internal bool BoundsMm(out double x1, out double y1, out double x2, out double y2) => CurveData().BoundsMm(out x1, out y1, out x2, out y2);

        /// <summary>Applies a point mapping (millimetres) to the geometry of the shape and its members.</summary>
        internal void Transform(Func<(double x, double y), (double x, double y)> f)
        {
            var o = f((0, 0)); var ex = f((1, 0)); var ey = f((0, 1));
            double la = ex.x - o.x, lb = ey.x - o.x, lc = ex.y - o.y, ld = ey.y - o.y;
            foreach (var s in Members)
            {
                s.CurveStore?.Transform(f);
                s.Text?.Transform(f);
                var m = s.LinearData;
                s.LinearData = (la * m.a + lb * m.c, la * m.b + lb * m.d, lc * m.a + ld * m.c, lc * m.b + ld * m.d);
                foreach (var ch in s.Children) ch.Transform(f);
            }
        }

        internal static void RefPoint(cdrReferencePoint rp, double x1, double y1, double x2, double y2, out double x, out double y)
        {
            switch (rp)
            {
                case cdrReferencePoint.cdrTopLeft: x = x1; y = y2; break;
                case cdrReferencePoint.cdrTopMiddle: x = (x1 + x2) / 2; y = y2; break;
                case cdrReferencePoint.cdrTopRight: x = x2; y = y2; break;
                case cdrReferencePoint.cdrMiddleLeft: x = x1; y = (y1 + y2) / 2; break;
                case cdrReferencePoint.cdrMiddleRight: x = x2; y = (y1 + y2) / 2; break;
                case cdrReferencePoint.cdrBottomMiddle: x = (x1 + x2) / 2; y = y1; break;
                case cdrReferencePoint.cdrBottomRight: x = x2; y = y1; break;
                case cdrReferencePoint.cdrCenter: x = (x1 + x2) / 2; y = (y1 + y2) / 2; break;
                default: x = x1; y = y1; break;
            }
        }

        double D(double mm) => Document.Doc(mm);
        double Box(int i) { BoundsMm(out double a, out double b, out double c, out double d); return D(new[] { a, b, c, d }[i]); }
        public double LeftX => Box(0);
        public double BottomY => Box(1);
        public double RightX => Box(2);
        public double TopY => Box(3);
        public double CenterX { get => (LeftX + RightX) / 2; set => Move(value - CenterX, 0); }
        public double CenterY { get => (BottomY + TopY) / 2; set => Move(0, value - CenterY); }
        /// <summary>
        /// Always the box centre and read-only in this stub, while CorelDRAW keeps a rotation
        /// centre that can be moved and set; Rotate below likewise always turns about the box
        /// centre.
        /// </summary>
        public double RotationCenterX => CenterX;
        public double RotationCenterY => CenterY;
        public double SizeWidth { get => RightX - LeftX; set => SetSize(value, SizeHeight); }
        public double SizeHeight { get => TopY - BottomY; set => SetSize(SizeWidth, value); }
        public double PositionX { get { GetPosition(out double x, out _); return x; } set => SetPosition(value, PositionY); }
        public double PositionY { get { GetPosition(out _, out double y); return y; } set => SetPosition(PositionX, value); }

        /// <summary>
        /// UseOutline is ignored here, so the box never grows by the outline width as it does in
        /// CorelDRAW when UseOutline is true.
        /// </summary>
        public void GetBoundingBox(out double x, out double y, out double Width, out double Height, bool UseOutline = false)
        {
            BoundsMm(out double a, out double b, out double c, out double d);
            x = D(a); y = D(b); Width = D(c - a); Height = D(d - b);
        }

        public void GetPosition(out double PositionX, out double PositionY)
        {
            BoundsMm(out double a, out double b, out double c, out double d);
            RefPoint(Document.ReferencePoint, a, b, c, d, out double x, out double y);
            PositionX = D(x); PositionY = D(y);
        }

        public void SetPosition(double PositionX, double PositionY)
        {
            GetPosition(out double x, out double y);
            Move(PositionX - x, PositionY - y);
        }

        public void GetSize(out double Width, out double Height) { Width = SizeWidth; Height = SizeHeight; }

        /// <summary>Scales about the document's reference point; 0 keeps that side.</summary>
        public void SetSize(double Width = 0, double Height = 0)
        {
            BoundsMm(out double a, out double b, out double c, out double d);
            RefPoint(Document.ReferencePoint, a, b, c, d, out double ox, out double oy);
            Scale(ox, oy, Width > 0 && c > a ? Document.Mm(Width) / (c - a) : 1, Height > 0 && d > b ? Document.Mm(Height) / (d - b) : 1);
        }

        public void SetSizeEx(double CenterX, double CenterY, double Width = 0, double Height = 0)
        {
            BoundsMm(out double a, out double b, out double c, out double d);
            Scale(Document.Mm(CenterX), Document.Mm(CenterY), Width > 0 && c > a ? Document.Mm(Width) / (c - a) : 1, Height > 0 && d > b ? Document.Mm(Height) / (d - b) : 1);
        }

        internal void Scale(double ox, double oy, double sx, double sy)
        {
            Transform(p => (ox + (p.x - ox) * sx, oy + (p.y - oy) * sy));
            foreach (var s in Members) s.Text?.ScaleFont(Math.Sqrt(Math.Abs(sx * sy)));
        }

        public void Stretch(double StretchX, double StretchY = 0, bool StretchCharactersSize = false)
        {
            BoundsMm(out double a, out double b, out double c, out double d);
            RefPoint(Document.ReferencePoint, a, b, c, d, out double ox, out double oy);
            Scale(ox, oy, StretchX, StretchY == 0 ? StretchX : StretchY);
        }

        public void Move(double DeltaX, double DeltaY)
        {
            double dx = Document.Mm(DeltaX), dy = Document.Mm(DeltaY);
            Transform(p => (p.x + dx, p.y + dy));
        }

        public void Rotate(double Angle)
        {
            BoundsMm(out double a, out double b, out double c, out double d);
            RotateMm(Angle, (a + c) / 2, (b + d) / 2);
        }

        public void RotateEx(double Angle, double CenterX, double CenterY) => RotateMm(Angle, Document.Mm(CenterX), Document.Mm(CenterY));

        void RotateMm(double angle, double cx, double cy)
        {
            double r = angle * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
            Transform(p => (cx + (p.x - cx) * cos - (p.y - cy) * sin, cy + (p.x - cx) * sin + (p.y - cy) * cos));
            foreach (var s in Members) s.RotationData = ((s.RotationData + angle) % 360 + 360) % 360;
        }

        public void Flip(cdrFlipAxes Axes)
        {
            BoundsMm(out double a, out double b, out double c, out double d);
            bool h = (Axes & cdrFlipAxes.cdrFlipHorizontal) != 0, v = (Axes & cdrFlipAxes.cdrFlipVertical) != 0;
            Transform(p => (h ? a + c - p.x : p.x, v ? b + d - p.y : p.y));
        }

        /// <summary>Undoes the scale, rotation, skew and mirror applied since the shape was made, about its centre; moves stay.</summary>
        public void ClearTransformations()
        {
            foreach (var s in Members.ToList())
            {
                var (a, b, c, d) = s.LinearData;
                double det = a * d - b * c;
                if (det == 0) continue;
                s.BoundsMm(out double x1, out double y1, out double x2, out double y2);
                double cx = (x1 + x2) / 2, cy = (y1 + y2) / 2;
                s.Transform(p => (cx + (d * (p.x - cx) - b * (p.y - cy)) / det, cy + (a * (p.y - cy) - c * (p.x - cx)) / det));
                s.Text?.ScaleFont(Math.Sqrt(1 / Math.Abs(det)));
                s.LinearData = (1, 0, 0, 1);
                s.RotationData = 0;
            }
        }

        /// <summary>A deep copy placed just above the original, moved by the offset.</summary>
        public Shape Duplicate(double OffsetX = 0, double OffsetY = 0)
        {
            var copy = Clone();
            PlaceAbove(copy);
            copy.Move(OffsetX, OffsetY);
            return copy;
        }

        /// <summary>Puts a new shape just above this one, in the same layer or group.</summary>
        internal void PlaceAbove(Shape s)
        {
            var list = ParentData != null ? ParentData.Children : LayerData.ShapeList;
            list.Insert(list.IndexOf(this) + 1, s);
            s.SetOwner(LayerData, ParentData);
        }

        internal Shape Clone()
        {
            var copy = new Shape(Type, CurveStore?.CopyTo(CurveStore.Doc)) { Name = Name, RotationData = RotationData, LinearData = LinearData };
            copy.Fill.CopyAssign(Fill);
            copy.Outline.CopyAssign(Outline);
            if (Text != null) copy.Text = Text.CloneFor(copy);
            foreach (var ch in Children) { var c = ch.Clone(); c.ParentData = copy; copy.Children.Add(c); }
            CloneExtra(copy);
            return copy;
        }

        partial void CloneExtra(Shape copy);

        internal void SetOwner(Layer layer, Shape parent)
        {
            LayerData = layer; ParentData = parent;
            foreach (var ch in Children) ch.SetOwner(layer, this);
        }

        internal void Detach()
        {
            if (ParentData != null) ParentData.Children.Remove(this);
            else LayerData?.ShapeList.Remove(this);
            ParentData = null;
        }

        public void Delete()
        {
            foreach (var s in Members.ToList())
            {
                s.Detach();
                foreach (var x in s.SelfAndDescendants()) { x.Deleted = true; x.RemoveFromSelection(); }
            }
        }

        public void MoveToLayer(Layer Layer)
        {
            foreach (var s in Members.ToList()) { s.Detach(); Layer.ShapeList.Add(s); s.SetOwner(Layer, null); }
        }

        /// <summary>Moves the members up to the group's place; returns them.</summary>
        public ShapeRange Ungroup() => Type == cdrShapeType.cdrGroupShape ? Split() : new ShapeRange(new[] { this });

        /// <summary>Moves the members up to the shape's place and deletes it; returns them.</summary>
        internal ShapeRange Split()
        {
            var list = ParentData != null ? ParentData.Children : LayerData.ShapeList;
            int at = list.IndexOf(this);
            var kids = Children.ToList();
            Children.Clear();
            list.InsertRange(at, kids);
            foreach (var k in kids) k.SetOwner(LayerData, ParentData);
            list.Remove(this);
            Deleted = true;
            return new ShapeRange(kids);
        }

        public ShapeRange UngroupEx() => Ungroup();

        public void UngroupAll()
        {
            foreach (var s in Members.ToList())
                foreach (var k in s.Ungroup().Items) if (k.Type == cdrShapeType.cdrGroupShape) k.UngroupAll();
        }

        public Shape ConvertToCurves()
        {
            foreach (var s in Members.ToList())
                if (s.IsSimpleShape && s.Type != cdrShapeType.cdrBitmapShape) s.SetCurveData(s.CurveData().CopyTo(s.Document), cdrShapeType.cdrCurveShape);
            return this;
        }
    }

    public partial class Curve
    {
        internal readonly List<SubPath> SubPathList = new List<SubPath>();
        internal Document Doc;

        internal double Mm(double v) => Doc != null ? Doc.Mm(v) : v;
        internal double D(double mm) => Doc != null ? Doc.Doc(mm) : mm;

        public SubPaths SubPaths => new SubPaths(SubPathList);
        public Nodes Nodes => new Nodes(SubPathList.SelectMany(s => s.NodeList).ToList());
        public Segments Segments => new Segments(SubPathList.SelectMany(s => s.SegmentList()).ToList());
        public int SubPathCount => SubPathList.Count;
        public int NodeCount => SubPathList.Sum(s => s.NodeList.Count);
        public bool Closed => SubPathList.Count > 0 && SubPathList.All(s => s.Closed);
        public double Length => SubPathList.Sum(s => s.Length);

        public SubPath CreateSubPath(double x, double y)
        {
            var sp = new SubPath(this);
            sp.NodeList.Add(new Node(sp, Mm(x), Mm(y)));
            SubPathList.Add(sp);
            return sp;
        }

        internal Curve CopyTo(Document doc)
        {
            var c = new Curve { Doc = doc };
            foreach (var sp in SubPathList) c.SubPathList.Add(sp.CopyTo(c));
            return c;
        }

        internal void Transform(Func<(double x, double y), (double x, double y)> f)
        {
            foreach (var n in SubPathList.SelectMany(s => s.NodeList)) n.Transform(f);
        }

        internal bool BoundsMm(out double x1, out double y1, out double x2, out double y2)
        {
            x1 = y1 = double.MaxValue; x2 = y2 = double.MinValue;
            foreach (var p in SubPathList.SelectMany(s => s.Sample(16)))
            {
                x1 = Math.Min(x1, p.x); y1 = Math.Min(y1, p.y); x2 = Math.Max(x2, p.x); y2 = Math.Max(y2, p.y);
            }
            if (x1 > x2) { x1 = y1 = x2 = y2 = 0; return false; }
            return true;
        }
    }

    public partial class SubPaths : OneBasedList<SubPath>
    {
        internal SubPaths(List<SubPath> items) : base(items) { }
    }

    public partial class SubPath : IVGSubPath
    {
        internal readonly List<Node> NodeList = new List<Node>();
        internal SubPath(Curve curve) { Parent = curve; }

        public Curve Parent { get; internal set; }
        public bool Closed { get; set; }
        public int Index => Parent.SubPathList.IndexOf(this) + 1;
        public Nodes Nodes => new Nodes(NodeList);
        public Segments Segments => new Segments(SegmentList());
        public Node StartNode => NodeList.FirstOrDefault();
        public Node EndNode => NodeList.LastOrDefault();
        public double Length => SegmentList().Sum(s => s.Length);

        internal List<Segment> SegmentList()
        {
            var list = new List<Segment>();
            for (int i = 1; i < NodeList.Count; i++) list.Add(new Segment(NodeList[i - 1], NodeList[i]));
            if (Closed && NodeList.Count > 1) list.Add(new Segment(NodeList[NodeList.Count - 1], NodeList[0]));
            return list;
        }

        /// <summary>Points along the path (millimetres), each curve segment cut into n pieces.</summary>
        internal IEnumerable<(double x, double y)> Sample(int n)
        {
            if (NodeList.Count > 0) yield return (NodeList[0].X, NodeList[0].Y);
            foreach (var s in SegmentList())
                foreach (var p in s.Sample(n)) yield return p;
        }

        public Segment AppendLineSegment(double x, double y, bool AppendAtBeginning = false)
        {
            var n = new Node(this, Parent.Mm(x), Parent.Mm(y));
            if (AppendAtBeginning)
            {
                var first = NodeList[0];
                NodeList.Insert(0, n);
                first.IsCurve = false;
                return new Segment(n, first);
            }
            NodeList.Add(n);
            return new Segment(NodeList[NodeList.Count - 2], n);
        }

        public Segment AppendCurveSegment2(double x, double y, double StartingControlPointX, double StartingControlPointY, double EndingControlPointX, double EndingControlPointY, bool AppendAtBeginning = false)
        {
            var seg = AppendLineSegment(x, y, AppendAtBeginning);
            var end = seg.EndNode;
            end.IsCurve = true;
            // Appended at the beginning the path runs from the new node, so the controls swap ends.
            var (c1x, c1y, c2x, c2y) = AppendAtBeginning
                ? (EndingControlPointX, EndingControlPointY, StartingControlPointX, StartingControlPointY)
                : (StartingControlPointX, StartingControlPointY, EndingControlPointX, EndingControlPointY);
            end.C1 = (Parent.Mm(c1x), Parent.Mm(c1y));
            end.C2 = (Parent.Mm(c2x), Parent.Mm(c2y));
            return seg;
        }

        /// <summary>Replaces the nodes with the elements given (positions in document units).</summary>
        public int PutCurveInfo(ref CurveElement[] Source, int NumElements = -1)
        {
            int count = NumElements < 0 ? Source.Length : NumElements;
            NodeList.Clear();
            var controls = new List<(double, double)>();
            for (int i = 0; i < count; i++)
            {
                var e = Source[i];
                var p = (Parent.Mm(e.PositionX), Parent.Mm(e.PositionY));
                if (e.ElementType == cdrCurveElementType.cdrElementControl) { controls.Add(p); continue; }
                var n = new Node(this, p.Item1, p.Item2) { Type = e.NodeType };
                if (e.ElementType == cdrCurveElementType.cdrElementCurve && controls.Count >= 2) { n.IsCurve = true; n.C1 = controls[0]; n.C2 = controls[1]; }
                controls.Clear();
                NodeList.Add(n);
                if ((e.Flags & cdrCurveElementFlags.cdrFlagClosed) != 0) Closed = true;
            }
            return NodeList.Count;
        }

        internal SubPath CopyTo(Curve c)
        {
            var sp = new SubPath(c) { Closed = Closed };
            foreach (var n in NodeList) sp.NodeList.Add(new Node(sp, n.X, n.Y) { Type = n.Type, IsCurve = n.IsCurve, C1 = n.C1, C2 = n.C2 });
            return sp;
        }
    }

    public partial class Node
    {
        internal double X, Y;
        /// <summary>The segment that ends at this node is a Bézier with controls C1 (start side) and C2.</summary>
        internal bool IsCurve;
        internal (double x, double y) C1, C2;

        internal Node(SubPath sp, double x, double y) { SubPath = sp; X = x; Y = y; }

        public SubPath SubPath { get; }
        public cdrNodeType Type { get; set; }
        public int Index => SubPath.Parent.SubPathList.TakeWhile(s => s != SubPath).Sum(s => s.NodeList.Count) + SubPath.NodeList.IndexOf(this) + 1;
        public double PositionX { get => SubPath.Parent.D(X); set => X = SubPath.Parent.Mm(value); }
        public double PositionY { get => SubPath.Parent.D(Y); set => Y = SubPath.Parent.Mm(value); }
        public bool IsEnding => !SubPath.Closed && (this == SubPath.StartNode || this == SubPath.EndNode);
        public Node Previous { get { int i = SubPath.NodeList.IndexOf(this); return i > 0 ? SubPath.NodeList[i - 1] : SubPath.Closed ? SubPath.EndNode : null; } }
        public Node Next { get { int i = SubPath.NodeList.IndexOf(this); return i < SubPath.NodeList.Count - 1 ? SubPath.NodeList[i + 1] : SubPath.Closed ? SubPath.StartNode : null; } }
        public void GetPosition(out double x, out double y) { x = PositionX; y = PositionY; }
        public void SetPosition(double x, double y) { PositionX = x; PositionY = y; }

        internal void Transform(Func<(double x, double y), (double x, double y)> f)
        {
            (X, Y) = f((X, Y));
            if (IsCurve) { C1 = f(C1); C2 = f(C2); }
        }
    }

    public partial class Nodes : OneBasedList<Node>
    {
        internal Nodes(List<Node> items) : base(items) { }
        public Node First => _items.FirstOrDefault();
        public Node Last => _items.LastOrDefault();
    }

    public partial class Segment
    {
        internal Segment(Node start, Node end) { StartNode = start; EndNode = end; }
        public Node StartNode { get; }
        public Node EndNode { get; }
        public SubPath SubPath => StartNode.SubPath;
        public cdrSegmentType Type => EndNode.IsCurve ? cdrSegmentType.cdrCurveSegment : cdrSegmentType.cdrLineSegment;
        /// <summary>
        /// Length adds up 32 chords of a Bézier, slightly shorter than the true arc length that
        /// CorelDRAW reports.
        /// </summary>
        public double Length { get { double len = 0; var prev = (StartNode.X, StartNode.Y); foreach (var p in Sample(32)) { len += Math.Sqrt((p.x - prev.X) * (p.x - prev.X) + (p.y - prev.Y) * (p.y - prev.Y)); prev = p; } return SubPath.Parent.D(len); } }
        public double StartingControlPointX => SubPath.Parent.D(EndNode.IsCurve ? EndNode.C1.x : StartNode.X);
        public double StartingControlPointY => SubPath.Parent.D(EndNode.IsCurve ? EndNode.C1.y : StartNode.Y);
        public double EndingControlPointX => SubPath.Parent.D(EndNode.IsCurve ? EndNode.C2.x : EndNode.X);
        public double EndingControlPointY => SubPath.Parent.D(EndNode.IsCurve ? EndNode.C2.y : EndNode.Y);

        /// <summary>Points after the start node up to the end node (millimetres).</summary>
        internal IEnumerable<(double x, double y)> Sample(int n)
        {
            if (!EndNode.IsCurve) { yield return (EndNode.X, EndNode.Y); yield break; }
            for (int i = 1; i <= n; i++)
            {
                double t = (double)i / n, u = 1 - t;
                yield return (u * u * u * StartNode.X + 3 * u * u * t * EndNode.C1.x + 3 * u * t * t * EndNode.C2.x + t * t * t * EndNode.X,
                              u * u * u * StartNode.Y + 3 * u * u * t * EndNode.C1.y + 3 * u * t * t * EndNode.C2.y + t * t * t * EndNode.Y);
            }
        }
    }

    public partial class Segments : OneBasedList<Segment>
    {
        internal Segments(List<Segment> items) : base(items) { }
    }

    /// <summary>A text shape's text: one story placed from its baseline origin; its box is 0.6 em a character.</summary>
    public partial class Text
    {
        internal double X, Y;
        internal Text(Shape owner) { Owner = owner; }
        internal Shape Owner { get; }
        public TextRange Story { get; set; }
        internal void PlaceAt(double x, double y) { X = x; Y = y; }
        internal void Transform(Func<(double x, double y), (double x, double y)> f) { (X, Y) = f((X, Y)); }
        internal void ScaleFont(double k) { Story.Size = (float)(Story.Size * k); }

        internal void BoxMm(out double x, out double y, out double w, out double h)
        {
            double em = Story.Size * 25.4 / 72;
            x = X; y = Y; h = em; w = Math.Max(1, Story.Text.Length) * 0.6 * em;
        }

        internal Text CloneFor(Shape s) => new Text(s) { X = X, Y = Y, Story = new TextRange { Text = Story.Text, Font = Story.Font, Size = Story.Size, Alignment = Story.Alignment } };
    }

    public partial class TextRange
    {
        public string Text { get; set; } = "";
        public string Font { get; set; } = "";
        public float Size { get; set; } = 24;
        public cdrAlignment Alignment { get; set; }
    }
}
