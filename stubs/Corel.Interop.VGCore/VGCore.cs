// Stand-in for CorelDRAW and its interop assembly Corel.Interop.VGCore (a host program: not rebuilt).
// A plain in-memory document: pages, layers and shapes with position, size, rotation, fill and
// outline colours, curves made of subpaths and nodes, a selection and unit conversion. Geometry is
// kept in millimetres, y pointing up as in CorelDRAW; the API reads and writes it in the document's
// Unit. Only the members that the add-in calls are declared; other files of this folder add more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public enum cdrTriState { cdrTrue = -1, cdrFalse = 0, cdrUndefined = -2 }

    public enum cdrTextLanguage { cdrLanguageNone = 0 }

    public enum cdrUnit
    {
        cdrTenthMicron = 0, cdrInch = 1, cdrFoot = 2, cdrMillimeter = 3, cdrCentimeter = 4, cdrPixel = 5,
        cdrMile = 6, cdrMeter = 7, cdrKilometer = 8, cdrDidots = 9, cdrAgate = 10, cdrYard = 11,
        cdrPica = 12, cdrCicero = 13, cdrPoint = 14, cdrUnitQ = 15, cdrUnitH = 16
    }

    [Flags]
    public enum cdrCurveElementFlags { cdrFlagNone = 0, cdrFlagSelected = 1, cdrFlagUser = 2, cdrFlagClosed = 4, cdrFlagValid = 8 }

    public struct CurveElement
    {
        public cdrCurveElementType ElementType;
        public cdrNodeType NodeType;
        public double PositionX;
        public double PositionY;
        public cdrCurveElementFlags Flags;
    }

    internal static class Units
    {
        static readonly double[] Mm = { 0.0001, 25.4, 304.8, 1, 10, 25.4 / 96, 1609344, 1000, 1000000, 0.376, 25.4 / 14, 914.4, 25.4 / 6, 4.512, 25.4 / 72, 0.25, 0.25 };
        public static double PerUnit(cdrUnit u) => (int)u >= 0 && (int)u < Mm.Length ? Mm[(int)u] : 1;
        public static double PerUnit(Document d) => PerUnit(d?.Unit ?? cdrUnit.cdrMillimeter);
    }

    public partial class Application
    {
        public Application() { Documents = new Documents(this); }
        /// <summary>
        /// Reads 25.0 unless a caller sets it, whereas CorelDRAW reports the version that is
        /// installed.
        /// </summary>
        public string Version { get; set; } = "25.0";
        public int VersionMajor => int.Parse(Version.Split('.')[0]);
        public int VersionMinor => Version.Contains(".") ? int.Parse(Version.Split('.')[1]) : 0;
        public Documents Documents { get; }
        public Document ActiveDocument { get; set; }
        public Page ActivePage => ActiveDocument?.ActivePage;
        public Layer ActiveLayer => ActiveDocument?.ActiveLayer;
        public Shape ActiveShape => ActiveDocument?.SelectionRange.Items.LastOrDefault();
        public Shape ActiveSelection => ActiveDocument?.Selection();
        public ShapeRange ActiveSelectionRange => ActiveDocument?.SelectionRange;
        /// <summary>
        /// Optimization and EventsEnabled are only stored here and change nothing, while in
        /// CorelDRAW turning Optimization on holds back screen redraws and turning EventsEnabled
        /// off stops events from firing.
        /// </summary>
        public bool Optimization { get; set; }
        public bool EventsEnabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public Document CreateDocument()
        {
            var doc = new Document(this);
            Documents.Items.Add(doc);
            ActiveDocument = doc;
            return doc;
        }

        public Color CreateRGBColor(int Red, int Green, int Blue) { var c = new Color(); c.RGBAssign(Red, Green, Blue); return c; }
        public Color CreateCMYKColor(int Cyan, int Magenta, int Yellow, int Black) { var c = new Color(); c.CMYKAssign(Cyan, Magenta, Yellow, Black); return c; }
        public Curve CreateCurve(Document Document = null) => new Curve { Doc = Document ?? ActiveDocument };
        public ShapeRange CreateShapeRange() => new ShapeRange();
        public ShapeRange CreateShapeRangeFromArray(params Shape[] ShapeArray) => new ShapeRange(ShapeArray);
        public double ConvertUnits(double Value, cdrUnit FromUnit, cdrUnit ToUnit) => Value * Units.PerUnit(FromUnit) / Units.PerUnit(ToUnit);
        /// <summary>
        /// Does nothing in this stub, whereas CorelDRAW's Refresh redraws its windows.
        /// </summary>
        public void Refresh() { }
    }

    public partial class Documents : IEnumerable
    {
        internal readonly List<Document> Items = new List<Document>();
        internal Documents(Application app) { Application = app; }
        public Application Application { get; }
        public int Count => Items.Count;
        public Document this[int Index] => Items[Index - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        public Document Add() => Application.CreateDocument();
    }

    public partial class Document
    {
        internal readonly List<Page> PageList = new List<Page>();
        internal readonly ShapeRange SelectionRangeData = new ShapeRange();
        internal int CommandGroupDepth;

        public Document(Application app)
        {
            Application = app;
            Pages = new Pages(this);
            AddPages(1);
            ActivePage = PageList[0];
        }

        public Application Application { get; }
        public Pages Pages { get; }
        /// <summary>
        /// Starts as millimetres here, whereas the unit CorelDRAW gives automation for a new
        /// document starts as inches. Code that never sets Unit therefore reads other numbers in
        /// the host.
        /// </summary>
        public cdrUnit Unit { get; set; } = cdrUnit.cdrMillimeter;
        public cdrReferencePoint ReferencePoint { get; set; } = cdrReferencePoint.cdrBottomLeft;
        public string Name { get; set; } = "未命名 -1";
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string FullFileName => FilePath + FileName;
        public bool Dirty { get; set; }
        public Page ActivePage { get; set; }
        public Layer ActiveLayer => ActivePage?.ActiveLayer;

        /// <summary>The live selection: shapes deleted since are dropped from it.</summary>
        public ShapeRange SelectionRange
        {
            get { SelectionRangeData.Items.RemoveAll(s => s.Deleted); return new ShapeRange(SelectionRangeData.Items); }
        }

        public Shape Selection() => Shape.SelectionOf(this);
        public void ClearSelection() => SelectionRangeData.Items.Clear();
        public void Activate() => Application.ActiveDocument = this;
        /// <summary>
        /// CommandName is ignored here, while CorelDRAW shows it as the name of the undo step.
        /// Nested calls only raise the depth, and only the outermost call takes a snapshot.
        /// </summary>
        public void BeginCommandGroup(string CommandName = "") { if (CommandGroupDepth++ == 0) UndoSnapshots.Add(Snapshot()); }
        public void EndCommandGroup() => CommandGroupDepth = Math.Max(0, CommandGroupDepth - 1);
        public double ToUnits(double Value, cdrUnit FromUnit) => Value * Units.PerUnit(FromUnit) / Units.PerUnit(Unit);
        public double FromUnits(double Value, cdrUnit ToUnit) => Value * Units.PerUnit(Unit) / Units.PerUnit(ToUnit);

        public Page AddPages(int NumberOfPages)
        {
            Page last = null;
            for (int i = 0; i < NumberOfPages; i++)
            {
                last = new Page(this) { Index = PageList.Count + 1, Name = "页面 " + (PageList.Count + 1) };
                PageList.Add(last);
            }
            return last;
        }

        internal double Mm(double docValue) => docValue * Units.PerUnit(Unit);
        internal double Doc(double mm) => mm / Units.PerUnit(Unit);

        /// <summary>Every shape of the document, top-level and inside groups.</summary>
        internal IEnumerable<Shape> AllShapes() => PageList.SelectMany(p => p.LayerList).SelectMany(l => l.ShapeList).SelectMany(s => s.SelfAndDescendants());
    }

    public partial class Pages : IEnumerable
    {
        readonly Document _doc;
        internal Pages(Document doc) { _doc = doc; }
        public int Count => _doc.PageList.Count;
        public Page this[int Index] => _doc.PageList[Index - 1];
        public Page First => _doc.PageList.FirstOrDefault();
        public Page Last => _doc.PageList.LastOrDefault();
        public IEnumerator GetEnumerator() => _doc.PageList.GetEnumerator();
    }

    public partial class Page
    {
        internal readonly List<Layer> LayerList = new List<Layer>();
        internal double WidthMm = 210, HeightMm = 297;

        internal Page(Document doc)
        {
            Parent = doc;
            ActiveLayer = CreateLayer("图层 1");
        }

        public Document Parent { get; }
        public Document Document => Parent;
        public int Index { get; internal set; }
        public string Name { get; set; }
        public Layer ActiveLayer { get; set; }
        public Layers Layers => new Layers(LayerList);
        public double SizeWidth { get => Parent.Doc(WidthMm); set => WidthMm = Parent.Mm(value); }
        public double SizeHeight { get => Parent.Doc(HeightMm); set => HeightMm = Parent.Mm(value); }
        public void SetSize(double Width, double Height) { SizeWidth = Width; SizeHeight = Height; }

        /// <summary>All shapes on all layers of the page, the top one first.</summary>
        public Shapes Shapes => new Shapes(() => LayerList.AsEnumerable().Reverse().SelectMany(l => l.ShapeList.AsEnumerable().Reverse()).ToList());

        public Layer CreateLayer(string LayerName)
        {
            var layer = new Layer(this) { Name = LayerName };
            LayerList.Add(layer);
            return layer;
        }

        public void Activate() { Parent.ActivePage = this; Parent.Application.ActiveDocument = Parent; }
    }

    public partial class Layers : IEnumerable
    {
        readonly List<Layer> _items;
        internal Layers(List<Layer> items) { _items = items; }
        public int Count => _items.Count;
        public Layer this[object IndexOrName] => IndexOrName is string n ? _items.FirstOrDefault(l => l.Name == n) : _items[Convert.ToInt32(IndexOrName) - 1];
        public Layer Find(string LayerName) => _items.FirstOrDefault(l => l.Name == LayerName);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Layer
    {
        internal readonly List<Shape> ShapeList = new List<Shape>();
        internal Layer(Page page) { Page = page; }

        public Page Page { get; }
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        public bool Printable { get; set; } = true;
        public bool Editable { get; set; } = true;
        public bool IsSpecialLayer { get; set; }
        public Shapes Shapes => new Shapes(() => ShapeList.AsEnumerable().Reverse().ToList());
        internal Document Doc => Page.Parent;

        public void Activate() { Page.ActiveLayer = this; Page.Activate(); }
        public void Delete() { Page.LayerList.Remove(this); foreach (var s in ShapeList.ToList()) s.Delete(); }

        internal Shape Add(Shape s)
        {
            s.LayerData = this;
            ShapeList.Add(s);
            return s;
        }

        public Shape CreateRectangle(double Left, double Top, double Right, double Bottom) =>
            CreateRectangle2(Math.Min(Left, Right), Math.Min(Top, Bottom), Math.Abs(Right - Left), Math.Abs(Top - Bottom));

        /// <summary>x, y: the bottom-left corner in document units.</summary>
        public Shape CreateRectangle2(double x, double y, double Width, double Height)
        {
            var c = new Curve { Doc = Doc };
            var sp = c.CreateSubPath(x, y);
            sp.AppendLineSegment(x + Width, y);
            sp.AppendLineSegment(x + Width, y + Height);
            sp.AppendLineSegment(x, y + Height);
            sp.Closed = true;
            return Add(new Shape(cdrShapeType.cdrRectangleShape, c));
        }

        public Shape CreateEllipse(double Left, double Top, double Right, double Bottom) =>
            CreateEllipse2((Left + Right) / 2, (Top + Bottom) / 2, Math.Abs(Right - Left) / 2, Math.Abs(Top - Bottom) / 2);

        /// <summary>An ellipse as four Bézier quarters.</summary>
        public Shape CreateEllipse2(double CenterX, double CenterY, double Radius1, double Radius2 = 0)
        {
            if (Radius2 <= 0) Radius2 = Radius1;
            const double k = 0.5522847498;
            double cx = CenterX, cy = CenterY, a = Radius1, b = Radius2;
            var c = new Curve { Doc = Doc };
            var sp = c.CreateSubPath(cx + a, cy);
            sp.AppendCurveSegment2(cx, cy + b, cx + a, cy + k * b, cx + k * a, cy + b);
            sp.AppendCurveSegment2(cx - a, cy, cx - k * a, cy + b, cx - a, cy + k * b);
            sp.AppendCurveSegment2(cx, cy - b, cx - a, cy - k * b, cx - k * a, cy - b);
            sp.AppendCurveSegment2(cx + a, cy, cx + k * a, cy - b, cx + a, cy - k * b);
            sp.Closed = true;
            return Add(new Shape(cdrShapeType.cdrEllipseShape, c));
        }

        public Shape CreateLineSegment(double StartX, double StartY, double EndX, double EndY)
        {
            var c = new Curve { Doc = Doc };
            c.CreateSubPath(StartX, StartY).AppendLineSegment(EndX, EndY);
            return Add(new Shape(cdrShapeType.cdrCurveShape, c));
        }

        public Shape CreateCurve(Curve Source) => Add(new Shape(cdrShapeType.cdrCurveShape, Source.CopyTo(Doc)));

        /// <summary>Artistic text: a box as wide as its characters (0.6 em each) from the baseline.</summary>
        public Shape CreateArtisticText(double Left, double Bottom, string Text, cdrTextLanguage LanguageID = cdrTextLanguage.cdrLanguageNone,
            cdrTextCharSet CharSet = cdrTextCharSet.cdrCharSetMixed, string Font = "", float Size = 0, cdrTriState Bold = cdrTriState.cdrUndefined,
            cdrTriState Italic = cdrTriState.cdrUndefined, cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, cdrAlignment Alignment = cdrAlignment.cdrMixedAlignment)
        {
            // LanguageID, CharSet, Bold, Italic and Underline are ignored here, while CorelDRAW
            // applies them to the new text.
            var s = Add(new Shape(cdrShapeType.cdrTextShape, null));
            s.Text = new Text(s) { Story = new TextRange { Text = Text ?? "", Font = Font ?? "", Size = Size > 0 ? Size : 24, Alignment = Alignment } };
            s.Text.PlaceAt(Doc.Mm(Left), Doc.Mm(Bottom));
            return s;
        }
    }

    public partial class Shapes : IVGShapes
    {
        readonly Func<List<Shape>> _items;
        internal Shapes(Func<List<Shape>> items) { _items = items; }
        internal List<Shape> Items => _items();
        public Shape this[object IndexOrName] => IndexOrName is string n ? Items.FirstOrDefault(s => s.Name == n) : Items[Convert.ToInt32(IndexOrName) - 1];
        public int Count => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        public ShapeRange All() => new ShapeRange(Items);

        public ShapeRange FindShapes(string Name = null, cdrShapeType Type = cdrShapeType.cdrNoShape, bool Recursive = true, string Query = null) =>
            new ShapeRange((Recursive ? Items.SelectMany(s => s.SelfAndDescendants()) : Items)
                .Where(s => (string.IsNullOrEmpty(Name) || s.Name == Name) && (Type == cdrShapeType.cdrNoShape || s.Type == Type) && Cql.Matches(s, Query)));
    }

    /// <summary>
    /// The few CQL clauses the add-in writes, joined with "and": @type, @fill.type = 'name' and
    /// @fill.color.rgb / @outline.color.rgb = rgb(r,g,b). Any other query is refused, as CorelDRAW refuses a bad one.
    /// </summary>
    internal static class Cql
    {
        static readonly string[] TypeNames = { "", "rectangle", "ellipse", "curve", "polygon", "bitmap", "text", "group" };

        public static bool Matches(Shape s, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            foreach (string clause in query.Split(new[] { " and " }, StringSplitOptions.None))
            {
                string[] kv = clause.Split('=');
                if (kv.Length != 2) throw new ArgumentException("CQL: " + clause);
                string key = kv[0].Trim(), value = kv[1].Trim().Trim('\'').Replace(" ", "");
                string actual;
                switch (key)
                {
                    case "@type": actual = s.Type == cdrShapeType.cdrConnectorShape ? "connector" : (int)s.Type < TypeNames.Length ? TypeNames[(int)s.Type] : ""; break;
                    case "@fill.type": actual = s.Fill.Type == cdrFillType.cdrNoFill ? "none" : s.Fill.Type.ToString().Substring(3).Replace("Fill", "").ToLowerInvariant(); break;
                    case "@fill.color.rgb": actual = s.Fill.Type == cdrFillType.cdrUniformFill ? Rgb(s.Fill.UniformColor) : null; break;
                    case "@outline.color.rgb": actual = s.Outline.Type != cdrOutlineType.cdrNoOutline ? Rgb(s.Outline.Color) : null; break;
                    default: throw new ArgumentException("CQL: " + clause);
                }
                if (actual != value) return false;
            }
            return true;
        }

        static string Rgb(Color c)
        {
            string h = c.HexValue;
            return "rgb(" + Convert.ToInt32(h.Substring(1, 2), 16) + "," + Convert.ToInt32(h.Substring(3, 2), 16) + "," + Convert.ToInt32(h.Substring(5, 2), 16) + ")";
        }
    }

    /// <summary>A 1-based list over the stand-in's own list, as the host's collections are.</summary>
    public class OneBasedList<T> : IEnumerable
    {
        protected readonly List<T> _items;
        internal OneBasedList(List<T> items) { _items = items; }
        public int Count => _items.Count;
        public T this[int Index] => _items[Index - 1];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class ShapeRange : IVGShapeRange
    {
        internal readonly List<Shape> Items = new List<Shape>();
        public ShapeRange() { }
        public ShapeRange(IEnumerable<Shape> shapes) { Items.AddRange(shapes.Where(s => s != null)); }
        public Shape this[object IndexOrName] => IndexOrName is string n ? Items.FirstOrDefault(s => s.Name == n) : Items[Convert.ToInt32(IndexOrName) - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        public int Count => Items.Count;
        public Shape FirstShape => Items.FirstOrDefault();
        public Shape LastShape => Items.LastOrDefault();
        public void Add(Shape Shape) { if (Shape != null && !Items.Contains(Shape)) Items.Add(Shape); }
        public void AddRange(ShapeRange ShapeRange) { foreach (var s in ShapeRange.Items) Add(s); }
        public void Remove(int Index) => Items.RemoveAt(Index - 1);
        public void RemoveAll() => Items.Clear();
        public int IndexOf(Shape Shape) => Items.IndexOf(Shape) + 1;
        public bool Exists(Shape Shape) => Items.Contains(Shape);
        public void AddToSelection() { foreach (var s in Items) s.AddToSelection(); }
        public void RemoveFromSelection() { foreach (var s in Items) s.RemoveFromSelection(); }
        public void CreateSelection() { var d = Items.FirstOrDefault()?.Document; d?.ClearSelection(); AddToSelection(); }
        public void ConvertToCurves() { foreach (var s in Items) s.ConvertToCurves(); }
        public void Delete() { foreach (var s in Items.ToList()) s.Delete(); }
        public void Move(double DeltaX, double DeltaY) { foreach (var s in Items) s.Move(DeltaX, DeltaY); }
        public ShapeRange Duplicate(double OffsetX = 0, double OffsetY = 0) => new ShapeRange(Items.Select(s => s.Duplicate(OffsetX, OffsetY)).ToList());
        public void Ungroup() { foreach (var s in Items.ToList()) s.Ungroup(); }
        public void UngroupAll() { foreach (var s in Items.ToList()) s.UngroupAll(); }
        /// <summary>Moves the shapes off their layer, and out of the selection, into the container's PowerClip; they keep their place.</summary>
        public void AddToPowerClip(Shape Shape, cdrTriState CenterInContainer = cdrTriState.cdrUndefined)
        {
            // CenterInContainer is ignored, so the shapes always keep their place, whereas
            // CorelDRAW can centre them in the container according to it.
            foreach (var s in Items) { s.Detach(); s.RemoveFromSelection(); s.SetOwner(Shape.LayerData, null); Shape.ClipShapes.Add(s); }
        }

        public Shape Group()
        {
            if (Items.Count == 0) return null;
            var layer = Items[0].LayerData;
            var g = new Shape(cdrShapeType.cdrGroupShape, null);
            // The members keep their stacking order; the group takes the topmost one's place.
            var members = Items.OrderBy(s => layer.ShapeList.IndexOf(s)).ToList();
            int at = layer.ShapeList.IndexOf(members.Last(s => s.LayerData == layer && s.ParentData == null));
            layer.ShapeList.Insert(Math.Max(0, at + 1), g);
            g.LayerData = layer;
            foreach (var s in members) { s.Detach(); s.ParentData = g; s.LayerData = layer; g.Children.Add(s); }
            return g;
        }

        /// <summary>Combines every shape's subpaths into one curve shape in place of the first.</summary>
        public Shape Combine()
        {
            if (Items.Count == 0) return null;
            var first = Items[0];
            var c = new Curve { Doc = first.Document };
            foreach (var s in Items) foreach (var sp in s.CurveData().SubPathList) c.SubPathList.Add(sp.CopyTo(c));
            foreach (var s in Items.Skip(1)) s.Delete();
            first.SetCurveData(c, cdrShapeType.cdrCurveShape);
            return first;
        }

        internal bool Bounds(out double x1, out double y1, out double x2, out double y2)
        {
            x1 = y1 = double.MaxValue; x2 = y2 = double.MinValue;
            foreach (var s in Items)
            {
                if (!s.BoundsMm(out double a, out double b, out double c, out double d)) continue;
                x1 = Math.Min(x1, a); y1 = Math.Min(y1, b); x2 = Math.Max(x2, c); y2 = Math.Max(y2, d);
            }
            return x1 <= x2;
        }

        Document Doc => Items.FirstOrDefault()?.Document;
        double Dim(bool w) => Bounds(out double a, out double b, out double c, out double d) ? Doc.Doc(w ? c - a : d - b) : 0;
        public double SizeWidth { get => Dim(true); set => SetSize(value, SizeHeight); }
        public double SizeHeight { get => Dim(false); set => SetSize(SizeWidth, value); }
        public double PositionX { get { GetPosition(out double x, out _); return x; } set => SetPosition(value, PositionY); }
        public double PositionY { get { GetPosition(out _, out double y); return y; } set => SetPosition(PositionX, value); }
        public double LeftX => Bounds(out double a, out _, out _, out _) ? Doc.Doc(a) : 0;
        public double RightX => Bounds(out _, out _, out double c, out _) ? Doc.Doc(c) : 0;
        public double BottomY => Bounds(out _, out double b, out _, out _) ? Doc.Doc(b) : 0;
        public double TopY => Bounds(out _, out _, out _, out double d) ? Doc.Doc(d) : 0;
        public double CenterX => (LeftX + RightX) / 2;
        public double CenterY => (BottomY + TopY) / 2;

        /// <summary>
        /// UseOutline is ignored, so the box never grows by the outline's width, unlike
        /// CorelDRAW's, which takes the outline in when it is true.
        /// </summary>
        public void GetBoundingBox(out double x, out double y, out double Width, out double Height, bool UseOutline = false)
        {
            x = y = Width = Height = 0;
            if (!Bounds(out double a, out double b, out double c, out double d)) return;
            x = Doc.Doc(a); y = Doc.Doc(b); Width = Doc.Doc(c - a); Height = Doc.Doc(d - b);
        }

        public void GetPosition(out double PositionX, out double PositionY)
        {
            PositionX = PositionY = 0;
            if (!Bounds(out double a, out double b, out double c, out double d)) return;
            Shape.RefPoint(Doc.ReferencePoint, a, b, c, d, out double x, out double y);
            PositionX = Doc.Doc(x); PositionY = Doc.Doc(y);
        }

        public void SetPosition(double PositionX, double PositionY)
        {
            GetPosition(out double x, out double y);
            Move(PositionX - x, PositionY - y);
        }

        /// <summary>Scales the range about its reference point.</summary>
        public void SetSize(double Width = 0, double Height = 0)
        {
            if (!Bounds(out double a, out double b, out double c, out double d)) return;
            double sx = Width > 0 && c > a ? Doc.Mm(Width) / (c - a) : 1, sy = Height > 0 && d > b ? Doc.Mm(Height) / (d - b) : 1;
            Shape.RefPoint(Doc.ReferencePoint, a, b, c, d, out double ox, out double oy);
            foreach (var s in Items) s.Transform(p => (ox + (p.x - ox) * sx, oy + (p.y - oy) * sy));
        }
    }

    public partial class Color
    {
        public cdrColorType Type { get; set; } = cdrColorType.cdrColorRGB;
        public int RGBRed { get; set; }
        public int RGBGreen { get; set; }
        public int RGBBlue { get; set; }
        public int CMYKCyan { get; set; }
        public int CMYKMagenta { get; set; }
        public int CMYKYellow { get; set; }
        public int CMYKBlack { get; set; }
        public int Gray { get; set; }
        public string Name { get; set; } = "";
        /// <summary>The fill whose uniform colour this is: assigning the colour makes that fill uniform.</summary>
        internal Fill Owner;

        public void RGBAssign(int Red, int Green, int Blue) { Type = cdrColorType.cdrColorRGB; RGBRed = Red; RGBGreen = Green; RGBBlue = Blue; Assigned(); }
        public void CMYKAssign(int Cyan, int Magenta, int Yellow, int Black) { Type = cdrColorType.cdrColorCMYK; CMYKCyan = Cyan; CMYKMagenta = Magenta; CMYKYellow = Yellow; CMYKBlack = Black; Assigned(); }
        public void GrayAssign(int GrayValue) { Type = cdrColorType.cdrColorGray; Gray = GrayValue; }
        public void CopyAssign(Color Source)
        {
            Type = Source.Type; RGBRed = Source.RGBRed; RGBGreen = Source.RGBGreen; RGBBlue = Source.RGBBlue;
            CMYKCyan = Source.CMYKCyan; CMYKMagenta = Source.CMYKMagenta; CMYKYellow = Source.CMYKYellow; CMYKBlack = Source.CMYKBlack;
            Gray = Source.Gray; Name = Source.Name;
            Assigned();
        }

        void Assigned() { if (Owner != null) Owner.Type = cdrFillType.cdrUniformFill; }

        /// <summary>
        /// A plain formula without colour management, so results can differ from CorelDRAW's
        /// conversion. Example: C0 M100 Y100 K0 gives 255·1·1 = 255 for red and 255·0·1 = 0 for
        /// green and blue.
        /// </summary>
        public void ConvertToRGB()
        {
            if (Type == cdrColorType.cdrColorCMYK)
                RGBAssign(To255(CMYKCyan), To255(CMYKMagenta), To255(CMYKYellow));
            else if (Type == cdrColorType.cdrColorGray || Type == cdrColorType.cdrColorBlackAndWhite)
                RGBAssign(Gray, Gray, Gray);
            int To255(int ink) => (int)Math.Round(255 * (1 - ink / 100.0) * (1 - CMYKBlack / 100.0));
        }

        /// <summary>
        /// Goes through RGB and a plain black-extraction formula rather than CorelDRAW's
        /// colour-managed conversion. White gives k = 0, so every ink is 0; black gives k = 1,
        /// which takes the early return to 0, 0, 0, 100.
        /// </summary>
        public void ConvertToCMYK()
        {
            if (Type == cdrColorType.cdrColorCMYK) return;
            ConvertToRGB();
            double r = RGBRed / 255.0, g = RGBGreen / 255.0, b = RGBBlue / 255.0, k = 1 - Math.Max(r, Math.Max(g, b));
            if (k >= 1) { CMYKAssign(0, 0, 0, 100); return; }
            CMYKAssign(Pct((1 - r - k) / (1 - k)), Pct((1 - g - k) / (1 - k)), Pct((1 - b - k) / (1 - k)), Pct(k));
            int Pct(double v) => (int)Math.Round(v * 100);
        }

        public void ConvertToGray() { ConvertToRGB(); GrayAssign((int)Math.Round(0.299 * RGBRed + 0.587 * RGBGreen + 0.114 * RGBBlue)); }

        public bool IsSame(Color Color) => Color != null && Color.Type == Type && Color.HexValue == HexValue
            && (Type != cdrColorType.cdrColorCMYK || (Color.CMYKCyan == CMYKCyan && Color.CMYKMagenta == CMYKMagenta && Color.CMYKYellow == CMYKYellow && Color.CMYKBlack == CMYKBlack));

        public string HexValue
        {
            get { var c = new Color(); c.CopyAssign(this); c.ConvertToRGB(); return "#" + c.RGBRed.ToString("X2") + c.RGBGreen.ToString("X2") + c.RGBBlue.ToString("X2"); }
        }

        internal Color Clone() { var c = new Color(); c.CopyAssign(this); return c; }
    }

    public partial class Fill
    {
        public cdrFillType Type { get; set; } = cdrFillType.cdrNoFill;
        internal Color UniformColorData = new Color();
        public Color UniformColor { get { UniformColorData.Owner = this; return UniformColorData; } set => UniformColorData = value; }
        public void ApplyNoFill() => Type = cdrFillType.cdrNoFill;
        /// <summary>The colour comes as object, as the host's late binding takes it from an object variable.</summary>
        public void ApplyUniformFill(object Color) { Type = cdrFillType.cdrUniformFill; UniformColor = ((Color)Color).Clone(); }
        public void CopyAssign(Fill Source) { Type = Source.Type; UniformColor = Source.UniformColor.Clone(); FountainData = Source.FountainData?.Clone(); }
    }

    public partial class Outline
    {
        public cdrOutlineType Type { get; set; } = cdrOutlineType.cdrOutline;
        /// <summary>Width in document units (0.2 mm by default).</summary>
        public double Width { get; set; } = 0.2;
        public Color Color { get; set; } = new Color();
        /// <summary>The arrowheads at the path's first and last node (null: none).</summary>
        public ArrowHead StartArrow { get; set; }
        public ArrowHead EndArrow { get; set; }
        public void SetNoOutline() => Type = cdrOutlineType.cdrNoOutline;
        /// <summary>
        /// Style is ignored here, whereas CorelDRAW sets the outline style from it.
        /// </summary>
        public void SetProperties(double Width = -1, object Style = null, Color Color = null)
        {
            Type = cdrOutlineType.cdrOutline;
            if (Width >= 0) this.Width = Width;
            if (Color != null) this.Color = Color.Clone();
        }
        public void CopyAssign(Outline Source) { Type = Source.Type; Width = Source.Width; Color = Source.Color.Clone(); StartArrow = Source.StartArrow; EndArrow = Source.EndArrow; }
    }
}
