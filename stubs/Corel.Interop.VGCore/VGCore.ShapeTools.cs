// Stand-in for CorelDRAW (see VGCore.cs): members called by batch export, quick ops, close path,
// quick fill, quick fillet, contour trace, text processor, tube pierce, output tools and CDR cleanup.
// Export writes the shapes out as SVG path data (bitmap export is VGCore.Cdr.cs's); bitmap
// conversion paints the shape's fill at the asked resolution; SmartFill takes the innermost closed
// outline around the point; an outline becomes an object by offsetting its stroke with Clipper2.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Corel.Interop.VGCore
{
    public interface IVGDocument
    {
        Page ActivePage { get; }
        Layer ActiveLayer { get; }
        Pages Pages { get; }
        cdrUnit Unit { get; set; }
        void ClearSelection();
        void BeginCommandGroup(string CommandName = "");
        void EndCommandGroup();
        Curve CreateCurve();
        ShapeRange CreateShapeRangeFromArray(ref object[] ShapeArray);
        void Export(string FileName, cdrFilter Filter, cdrExportRange Range = cdrExportRange.cdrCurrentPage, object Options = null, object PaletteOptions = null);
        ExportFilter ExportBitmap(string FileName, cdrFilter Filter, cdrExportRange Range = cdrExportRange.cdrCurrentPage, cdrImageType ImageType = cdrImageType.cdrRGBColorImage,
            int Width = 0, int Height = 0, int ResolutionX = 72, int ResolutionY = 72, cdrAntiAliasingType AntiAliasingType = cdrAntiAliasingType.cdrNormalAntiAliasing,
            bool Dithered = false, bool Transparent = false, bool UseColorProfile = true, bool MaintainLayers = false,
            cdrCompressionType Compression = cdrCompressionType.cdrCompressionNone, object PaletteOptions = null, object ExportArea = null);
    }

    public interface IVGPage
    {
        object CustomCommand(string ComponentID, string CommandID, ref object[] Parameters);
    }

    public partial class Application
    {
        /// <summary>
        /// ColorString is ignored and a default colour comes back, while CorelDRAW builds the
        /// colour the string describes.
        /// </summary>
        public Color CreateColor(string ColorString = "") => new Color();
        public Rect CreateRect(double x, double y, double Width, double Height) => new Rect { x = x, y = y, Width = Width, Height = Height };
        internal List<Shape> ClipboardShapes = new List<Shape>();
    }

    public class Rect
    {
        public double x { get; set; }
        public double y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public partial class Document : IVGDocument
    {
        public SymbolLibrary SymbolLibrary { get; } = new SymbolLibrary();

        /// <summary>Drops the snapshots that Undo would restore.</summary>
        public void ClearUndoList() => UndoSnapshots.Clear();

        /// <summary>The shapes an export range covers and the area (millimetres) it spans.</summary>
        internal List<Shape> RangeShapes(cdrExportRange range, out double x1, out double y1, out double x2, out double y2)
        {
            List<Shape> shapes;
            if (range == cdrExportRange.cdrSelection) shapes = SelectionRange.Items;
            else if (range == cdrExportRange.cdrAllPages) shapes = PageList.SelectMany(p => p.Shapes.Items).ToList();
            else shapes = ActivePage.Shapes.Items;
            shapes = shapes.AsEnumerable().Reverse().ToList();   // bottom first, as painted
            if (range == cdrExportRange.cdrSelection) new ShapeRange(shapes).Bounds(out x1, out y1, out x2, out y2);
            else { x1 = y1 = 0; x2 = ActivePage.WidthMm; y2 = ActivePage.HeightMm; }
            return shapes;
        }

        /// <summary>Vector filters: the shapes of the range as SVG path data (millimetres, y up).</summary>
        public void Export(string FileName, cdrFilter Filter, cdrExportRange Range = cdrExportRange.cdrCurrentPage, object Options = null, object PaletteOptions = null)
        {
            var shapes = RangeShapes(Range, out double x1, out double y1, out double x2, out double y2);
            var sb = new StringBuilder();
            // Whatever the filter, the file is SVG text: the filter only lands in a data-filter
            // attribute, and Options and PaletteOptions are ignored, while CorelDRAW writes the
            // format of the filter chosen.
            sb.AppendFormat(CultureInfo.InvariantCulture, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{0} {1} {2} {3}\" data-filter=\"{4}\">\n", x1, y1, x2 - x1, y2 - y1, Filter);
            foreach (var s in shapes.SelectMany(s => s.SelfAndDescendants()).Where(s => s.Type != cdrShapeType.cdrGroupShape))
                sb.AppendFormat("<path d=\"{0}\" fill=\"{1}\" stroke=\"{2}\"/>\n", Svg.PathData(s.CurveData()),
                    s.Fill.Type == cdrFillType.cdrUniformFill ? s.Fill.UniformColor.HexValue : "none",
                    s.Outline.Type == cdrOutlineType.cdrNoOutline ? "none" : s.Outline.Color.HexValue);
            sb.Append("</svg>\n");
            File.WriteAllText(FileName, sb.ToString());
        }
    }

    public partial class Window
    {
        /// <summary>The stand-in has no system window.</summary>
        public int Handle => 0;

        /// <summary>Document point to window pixel: the inverse of ScreenToDocument.</summary>
        public void DocumentToScreen(double XDoc, double YDoc, out int XScreen, out int YScreen)
        {
            ActiveView.GetViewRect(out double x1, out _, out double x2, out double y2);
            XScreen = (int)Math.Round((XDoc - x1) * Width / (x2 - x1));
            YScreen = (int)Math.Round((y2 - YDoc) * Width / (x2 - x1));
        }

        public void ScreenToDocument(int XScreen, int YScreen, out double XDoc, out double YDoc) => ScreenToDocument((short)XScreen, (short)YScreen, out XDoc, out YDoc);
    }

    public partial class Fill
    {
        /// <summary>The fountain's two colours while the fill is a fountain fill, else null.</summary>
        public FountainFill Fountain => Type == cdrFillType.cdrFountainFill ? FountainData : null;
        internal FountainFill FountainData;

        /// <summary>The colours come as object, as in ApplyUniformFill.</summary>
        public void ApplyFountainFill(object StartColor = null, object EndColor = null)
        {
            Type = cdrFillType.cdrFountainFill;
            FountainData = new FountainFill { StartColor = ((Color)StartColor ?? new Color()).Clone(), EndColor = ((Color)EndColor ?? new Color()).Clone() };
        }
    }

    public partial class FountainFill
    {
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }
        internal FountainFill Clone() => new FountainFill { StartColor = StartColor.Clone(), EndColor = EndColor.Clone() };
    }

    public partial class FontList
    {
        readonly List<string> _names;
        internal FontList() { using (var fc = new System.Drawing.Text.InstalledFontCollection()) _names = fc.Families.Select(f => f.Name).ToList(); }
        public int Count => _names.Count;
        public string Item(int Index) => _names[Index - 1];
    }

    public partial class SymbolLibrary
    {
        /// <summary>The stand-in has no symbol instances: every definition is unused.</summary>
        public ArrayList Symbols { get; } = new ArrayList();
        public void PurgeUnusedSymbols() => Symbols.Clear();
    }

    public partial class Page : IVGPage
    {
        public Application Application => Parent.Application;
        public double RightX => SizeWidth;
        public double TopY => SizeHeight;
        public cdrPageOrientation Orientation
        {
            get => WidthMm > HeightMm ? cdrPageOrientation.cdrLandscape : cdrPageOrientation.cdrPortrait;
            set { if ((value == cdrPageOrientation.cdrLandscape) != (WidthMm > HeightMm)) { var t = WidthMm; WidthMm = HeightMm; HeightMm = t; } }
        }

        /// <summary>
        /// "Boundary"/"SmartFill" (x, y, …): a new curve shape on the active layer traced from the
        /// innermost closed subpath of the page that holds the point; null when none does.
        /// </summary>
        public object CustomCommand(string ComponentID, string CommandID, ref object[] Parameters)
        {
            // Any other component or command throws NotSupportedException here, where CorelDRAW
            // runs the command of the installed component.
            if (ComponentID != "Boundary" || CommandID != "SmartFill") throw new NotSupportedException(ComponentID + "." + CommandID);
            double x = Parent.Mm(Convert.ToDouble(Parameters[0])), y = Parent.Mm(Convert.ToDouble(Parameters[1]));
            SubPath best = null; double bestArea = double.MaxValue;
            foreach (var s in Shapes.Items.SelectMany(s => s.SelfAndDescendants()).Where(s => s.IsSimpleShape))
                foreach (var sp in s.CurveData().SubPathList.Where(sp => sp.Closed && sp.Inside(x, y)))
                {
                    double a = sp.Area;
                    if (a < bestArea) { bestArea = a; best = sp; }
                }
            if (best == null) return null;
            var c = new Curve { Doc = Parent };
            c.SubPathList.Add(best.CopyTo(c));
            return ActiveLayer.Add(new Shape(cdrShapeType.cdrCurveShape, c));
        }
    }

    public partial class Layer
    {
        /// <summary>A whole ellipse; arcs and pies are not drawn by the stand-in.</summary>
        public Shape CreateEllipse2(double CenterX, double CenterY, double Radius1, double Radius2, double StartAngle, double EndAngle, bool Pie) =>
            CreateEllipse2(CenterX, CenterY, Radius1, Radius2);

        /// <summary>Pastes what ShapeRange.Copy put on the stand-in's clipboard.</summary>
        public ShapeRange Paste()
        {
            var app = Doc.Application;
            var pasted = app.ClipboardShapes.Select(s => Add(s.Clone())).ToList();
            if (pasted.Count == 0) throw new InvalidOperationException("剪贴板为空");
            return new ShapeRange(pasted);
        }

        /// <summary>
        /// Always throws here, while CorelDRAW pastes the system clipboard's content in the named
        /// format.
        /// </summary>
        public ShapeRange PasteSpecial(string FormatName, bool PasteLink = false, bool DisplayAsIcon = false, string Caption = "", object Icon = null) =>
            throw new NotSupportedException("替身没有系统剪贴板格式：" + FormatName);

        /// <summary>The stand-in reads no foreign file formats.</summary>
        public void Import(string FileName, cdrFilter Filter = cdrFilter.cdrAutoSense, object Options = null) =>
            throw new NotSupportedException("替身无法读取 " + Filter + " 文件");
    }

    public partial class ShapeRange
    {
        public void Copy()
        {
            // Copies go to a list on the Application, not to the system clipboard as in CorelDRAW,
            // so only Layer.Paste of this stub sees them; an empty range, or one whose first shape
            // has no document, leaves that list as it was.
            var app = Items.FirstOrDefault()?.Document?.Application;
            if (app != null) app.ClipboardShapes = Items.Select(s => s.Clone()).ToList();
        }
    }

    public partial class Application
    {
        /// <summary>
        /// A bare object with no option members, unlike CorelDRAW's StructImportOptions.
        /// </summary>
        public object CreateStructImportOptions() => new object();
        /// <summary>The font families installed on this machine.</summary>
        public FontList FontList => new FontList();
        /// <summary>The unit of the application's own settings (CorelDRAW's default: inches).</summary>
        public cdrUnit Unit { get; set; } = cdrUnit.cdrInch;
    }

    public partial class Shape
    {
        internal Bitmap BitmapData;
        public Bitmap Bitmap => BitmapData;
        internal readonly List<Effect> EffectList = new List<Effect>();
        public Effects Effects => new Effects(EffectList);
        /// <summary>The shapes inside the shape, bottom first; the shape has no PowerClip while it holds none.</summary>
        internal readonly List<Shape> ClipShapes = new List<Shape>();
        public PowerClip PowerClip => ClipShapes.Count > 0 ? new PowerClip { Container = this } : null;

        partial void CloneExtra(Shape copy) { if (BitmapData != null) copy.BitmapData = new Bitmap(BitmapData.Image.Clone()); }

        /// <summary>
        /// Replaces the shape by a bitmap shape of its box: its fill (or outline) painted at the
        /// resolution, in the mode asked for.
        /// </summary>
        public Shape ConvertToBitmapEx(cdrImageType Mode = cdrImageType.cdrRGBColorImage, bool Dithered = false, bool Transparent = false, int Resolution = 72,
            cdrAntiAliasingType AntiAliasing = cdrAntiAliasingType.cdrNormalAntiAliasing, bool UseColorProfile = true, bool AlwaysOverprintBlack = false, int OverprintBlackLimit = 95)
        {
            // Dithered, AntiAliasing, UseColorProfile and the overprint arguments are ignored, and
            // the painting has no antialiasing, unlike CorelDRAW.
            BoundsMm(out double x1, out double y1, out double x2, out double y2);
            int w = Math.Max(1, (int)Math.Round((x2 - x1) / 25.4 * Resolution)), h = Math.Max(1, (int)Math.Round((y2 - y1) / 25.4 * Resolution));
            var img = new Image(Raster.Paint(new List<Shape> { this }, x1, y1, x2, y2, w, h, Transparent), w, h);
            img.ConvertTo(Mode);
            var c = new Curve { Doc = Document };
            var sp = new SubPath(c) { Closed = true };
            sp.NodeList.AddRange(new[] { new Node(sp, x1, y1), new Node(sp, x2, y1), new Node(sp, x2, y2), new Node(sp, x1, y2) });
            c.SubPathList.Add(sp);
            var bmp = new Shape(cdrShapeType.cdrBitmapShape, c) { BitmapData = new Bitmap(img), Name = Name };
            PlaceAbove(bmp);
            bool sel = Selected;
            Delete();
            if (sel) bmp.AddToSelection();
            return bmp;
        }

        public void Fillet(double Radius, bool CombineSmoothSegments = true) => Corners(0, Radius);
        /// <summary>
        /// DistanceB and CombineSmoothSegments are ignored and the corner is cut DistanceA along
        /// both sides, where CorelDRAW cuts DistanceA along one side and DistanceB along the other.
        /// </summary>
        public void Chamfer(double DistanceA, double DistanceB, bool CombineSmoothSegments = true) => Corners(1, DistanceA);
        public void Scallop(double Radius, bool CombineSmoothSegments = true) => Corners(2, Radius);
        void Corners(int kind, double d) { foreach (var n in CurveData().SubPathList.SelectMany(sp => sp.NodeList).ToList()) n.Corner(kind, d); }
    }

    public partial class Effects : OneBasedList<Effect>
    {
        internal Effects(List<Effect> items) : base(items) { }
    }

    public partial class PowerClip
    {
        internal Shape Container;
        public Shapes Shapes => new Shapes(() => Container.ClipShapes.AsEnumerable().Reverse().ToList());

        /// <summary>Puts the contents back on the container's layer, just above it, and returns them.</summary>
        public ShapeRange ExtractShapes()
        {
            var kids = Container.ClipShapes.ToList();
            Container.ClipShapes.Clear();
            foreach (var s in kids.AsEnumerable().Reverse()) Container.PlaceAbove(s);
            return new ShapeRange(kids);
        }
    }

    /// <summary>A bitmap shape's image.</summary>
    public partial class Bitmap
    {
        internal Bitmap(Image img) { Image = img; }
        public Image Image { get; }
        public cdrImageType Mode => Image.Mode;
        public void ConvertTo(cdrImageType Mode) => Image.ConvertTo(Mode);
    }

    /// <summary>Pixels as ARGB ints, top row first; read through one tile that covers the whole image.</summary>
    public partial class Image
    {
        internal int[] Argb;
        internal Image(int[] argb, int w, int h) { Argb = argb; Width = w; Height = h; }
        public int Width { get; }
        public int Height { get; }
        public cdrImageType Mode { get; private set; } = cdrImageType.cdrRGBColorImage;
        public ImageTiles Tiles => new ImageTiles(this);
        internal Image Clone() => new Image((int[])Argb.Clone(), Width, Height) { Mode = Mode };

        /// <summary>Grey and black-and-white modes rewrite the pixels; other modes keep them.</summary>
        public void ConvertTo(cdrImageType mode)
        {
            Mode = mode;
            if (mode != cdrImageType.cdrGrayscaleImage && mode != cdrImageType.cdrBlackAndWhiteImage) return;
            for (int i = 0; i < Argb.Length; i++)
            {
                int p = Argb[i], g = (int)Math.Round(0.299 * ((p >> 16) & 255) + 0.587 * ((p >> 8) & 255) + 0.114 * (p & 255));
                if (mode == cdrImageType.cdrBlackAndWhiteImage) g = g < 128 ? 0 : 255;
                Argb[i] = (int)(p & 0xFF000000) | (g << 16) | (g << 8) | g;
            }
        }
    }

    public partial class ImageTiles
    {
        readonly Image _img;
        internal ImageTiles(Image img) { _img = img; }
        public int Count => 1;
        public ImageTile Item(int Index) => Index == 1 ? new ImageTile(_img) : throw new ArgumentOutOfRangeException(nameof(Index));
    }

    /// <summary>Rows top first, 4 bytes a pixel in B, G, R, A order.</summary>
    public partial class ImageTile
    {
        readonly Image _img;
        internal ImageTile(Image img) { _img = img; }
        public int Left => 0;
        public int Top => 0;
        public int Right => _img.Width;
        public int Bottom => _img.Height;
        public int Width => _img.Width;
        public int Height => _img.Height;
        public int BytesPerPixel => 4;
        public int BytesPerLine => _img.Width * 4;
        public byte[] PixelData
        {
            get
            {
                var b = new byte[_img.Argb.Length * 4];
                Buffer.BlockCopy(_img.Argb, 0, b, 0, b.Length);
                return b;
            }
        }
    }

    public partial class Curve
    {
        /// <summary>The selected nodes.</summary>
        public NodeRange Selection() => new NodeRange(SubPathList.SelectMany(sp => sp.NodeList).Where(n => n.Selected).ToList());
    }

    public partial class NodeRange : OneBasedList<Node>
    {
        internal NodeRange(List<Node> items) : base(items) { }
        public void Fillet(double Radius, bool CombineSmoothSegments = true) { foreach (var n in _items.ToList()) n.Corner(0, Radius); }
        /// <summary>
        /// As on Shape, DistanceB is ignored here, so both sides are cut DistanceA.
        /// </summary>
        public void Chamfer(double DistanceA, double DistanceB, bool CombineSmoothSegments = true) { foreach (var n in _items.ToList()) n.Corner(1, DistanceA); }
        public void Scallop(double Radius, bool CombineSmoothSegments = true) { foreach (var n in _items.ToList()) n.Corner(2, Radius); }
    }

    public partial class Node
    {
        public int AbsoluteIndex => Index;
        public bool Selected { get; set; }

        /// <summary>Joins this end node with another: both meet at their midpoint as one node.</summary>
        public void JoinWith(Node Target)
        {
            double mx = (X + Target.X) / 2, my = (Y + Target.Y) / 2;
            var kept = Link(Target, true);
            kept.X = mx; kept.Y = my;
        }

        /// <summary>Adds a straight segment from this end node to the other.</summary>
        public void ConnectWith(Node Target) => Link(Target, false);

        /// <summary>Extends both end segments to where their lines cross, then joins there.</summary>
        public void ExtendSubPaths(Node Target, bool CombineSubPaths = true)
        {
            var a = Neighbour(); var b = Target.Neighbour();
            if (a != null && b != null)
            {
                double d1x = X - a.X, d1y = Y - a.Y, d2x = Target.X - b.X, d2y = Target.Y - b.Y, den = d1x * d2y - d1y * d2x;
                if (Math.Abs(den) > 1e-12)
                {
                    double t = ((Target.X - X) * d2y - (Target.Y - Y) * d2x) / den, u = ((Target.X - X) * d1y - (Target.Y - Y) * d1x) / den;
                    if (t >= 0 && u >= 0) { X += t * d1x; Y += t * d1y; Target.X = X; Target.Y = Y; }
                }
            }
            JoinWith(Target);
        }

        /// <summary>
        /// Breaks the path at this node: a closed subpath opens here; an open one splits in two
        /// (the node is doubled). An end node of an open subpath has nothing to break.
        /// </summary>
        public void BreakApart()
        {
            var sp = SubPath; var list = sp.NodeList; int i = list.IndexOf(this);
            if (sp.Closed)
            {
                var rot = list.Skip(i).Concat(list.Take(i)).ToList();
                list.Clear(); list.AddRange(rot);
                list.Add(new Node(sp, X, Y) { Type = Type, IsCurve = IsCurve, C1 = C1, C2 = C2 });
                IsCurve = false;
                sp.Closed = false;
                return;
            }
            if (i <= 0 || i >= list.Count - 1) return;
            var second = new SubPath(sp.Parent);
            second.NodeList.Add(new Node(second, X, Y) { Type = Type });
            foreach (var n in list.Skip(i + 1)) second.NodeList.Add(new Node(second, n.X, n.Y) { Type = n.Type, IsCurve = n.IsCurve, C1 = n.C1, C2 = n.C2 });
            list.RemoveRange(i + 1, list.Count - i - 1);
            sp.Parent.SubPathList.Insert(sp.Parent.SubPathList.IndexOf(sp) + 1, second);
        }

        /// <summary>Rounds the corner at this node (document units).</summary>
        public void Fillet(double Radius, bool CombineSmoothSegments = true) => Corner(0, Radius);

        Node Neighbour() => this == SubPath.StartNode ? (SubPath.NodeList.Count > 1 ? SubPath.NodeList[1] : null) : Previous;

        /// <summary>
        /// Links two end nodes. On one subpath it closes it; otherwise the target's subpath is
        /// appended to this one. merge: the two nodes become one. Returns the node standing there.
        /// </summary>
        Node Link(Node target, bool merge)
        {
            var a = SubPath; var b = target.SubPath;
            if (!a.Parent.SubPathList.Contains(a) || !b.Parent.SubPathList.Contains(b) || !IsEnding || !target.IsEnding)
                throw new InvalidOperationException("节点不是开放路径的端点");
            if (a == b)
            {
                if (merge)
                {
                    // This node stays and the other goes; kept as start, it takes the end's incoming segment.
                    if (this == a.StartNode) { IsCurve = target.IsCurve; C1 = target.C1; C2 = target.C2; }
                    a.NodeList.Remove(target);
                    a.Closed = true;
                    return this;
                }
                a.Closed = true;
                return this;
            }
            if (this == a.StartNode) a.Reverse();
            if (target == b.EndNode) b.Reverse();
            var nodes = b.NodeList.ToList();
            if (merge) nodes.RemoveAt(0);
            else nodes[0].IsCurve = false;
            foreach (var n in nodes) a.NodeList.Add(new Node(a, n.X, n.Y) { Type = n.Type, IsCurve = n.IsCurve, C1 = n.C1, C2 = n.C2 });
            b.Parent.SubPathList.Remove(b);
            return a.EndNode == this || merge ? this : target;
        }

        /// <summary>
        /// Cuts the corner at a node between two segments: the node becomes two nodes d along each
        /// side, joined by a round (0), straight (1) or inward round (2) segment.
        /// </summary>
        internal void Corner(int kind, double d)
        {
            var prev = Previous; var next = Next;
            if (prev == null || next == null || d <= 0) return;
            double dm = SubPath.Parent.Mm(d);
            double ax = prev.X - X, ay = prev.Y - Y, bx = next.X - X, by = next.Y - Y;
            double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
            if (la < 1e-9 || lb < 1e-9 || Math.Abs(ax * by - ay * bx) < 1e-9 * la * lb) return;
            dm = Math.Min(dm, Math.Min(la, lb) / 2);
            double p1x = X + ax / la * dm, p1y = Y + ay / la * dm, p2x = X + bx / lb * dm, p2y = Y + by / lb * dm;
            var list = SubPath.NodeList; int i = list.IndexOf(this);
            var n1 = new Node(SubPath, p1x, p1y) { IsCurve = false };
            list.Insert(i, n1);
            double x0 = X, y0 = Y;
            X = p2x; Y = p2y;
            IsCurve = kind != 1;
            const double k = 0.5522847498;
            // Round: controls toward the corner; inward: away from it, mirrored about the chord.
            double cx = kind == 2 ? p1x + p2x - x0 : x0, cy = kind == 2 ? p1y + p2y - y0 : y0;
            C1 = (p1x + (cx - p1x) * k, p1y + (cy - p1y) * k);
            C2 = (p2x + (cx - p2x) * k, p2y + (cy - p2y) * k);
            next.IsCurve = next.IsCurve && next != n1;
        }
    }

    public partial class SubPath
    {
        /// <summary>Runs the subpath the other way; each Bézier keeps its controls.</summary>
        internal void Reverse()
        {
            var old = NodeList.Select(n => (n.IsCurve, n.C1, n.C2)).ToList();
            NodeList.Reverse();
            int c = NodeList.Count;
            for (int i = 0; i < c; i++)
            {
                // Segment old[j-1]→old[j] becomes new i→i+1 with i = c-1-j.
                int j = c - 1 - (i - 1);
                var n = NodeList[i];
                if (i == 0 || j >= c) { n.IsCurve = false; continue; }
                n.IsCurve = old[j].IsCurve; n.C1 = old[j].C2; n.C2 = old[j].C1;
            }
        }
    }

    public partial class Outline
    {
        internal Shape Owner;

        /// <summary>
        /// A new curve shape just above the owner covering the stroke at its width, filled with the
        /// outline's colour; the owner keeps its fill and loses its outline.
        /// </summary>
        public Shape ConvertToObject()
        {
            var doc = Owner.Document;
            double half = doc.Mm(Width) / 2;
            var closed = new Clipper2Lib.PathsD(); var open = new Clipper2Lib.PathsD();
            foreach (var sp in Owner.CurveData().SubPathList)
                (sp.Closed ? closed : open).Add(new Clipper2Lib.PathD(sp.Sample(16).Select(p => new Clipper2Lib.PointD(p.x, p.y))));
            // The stroke is built from polygons sampled 16 to a Bézier, with mitred joins and butt
            // ends whatever the outline's own join and cap settings, so the object only
            // approximates the smooth outline that CorelDRAW converts.
            var stroke = Clipper2Lib.Clipper.Union(
                Clipper2Lib.Clipper.InflatePaths(closed, half, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Joined, 2, 4),
                Clipper2Lib.Clipper.InflatePaths(open, half, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Butt, 2, 4), Clipper2Lib.FillRule.NonZero, 4);
            var c = new Curve { Doc = doc };
            foreach (var path in stroke)
            {
                var sp = new SubPath(c) { Closed = true };
                sp.NodeList.AddRange(path.Select(p => new Node(sp, p.x, p.y)));
                c.SubPathList.Add(sp);
            }
            var obj = new Shape(cdrShapeType.cdrCurveShape, c);
            obj.Fill.ApplyUniformFill(Color);
            obj.Outline.SetNoOutline();
            Owner.PlaceAbove(obj);
            SetNoOutline();
            return obj;
        }

        /// <summary>The least distance between the outlines of this outline's shape and another (document units).</summary>
        public double GetDistance(Shape Shape)
        {
            var owner = Shape.Document.AllShapes().FirstOrDefault(x => x.Outline == this);
            if (owner == null) throw new InvalidOperationException("轮廓不属于任何对象");
            var a = owner.CurveData().SubPathList.Select(sp => sp.Sample(16).ToList()).ToList();
            var b = Shape.CurveData().SubPathList.Select(sp => sp.Sample(16).ToList()).ToList();
            double best = double.MaxValue;
            foreach (var p in a) foreach (var q in b)
                for (int i = 1; i < p.Count; i++) for (int j = 1; j < q.Count; j++)
                    best = Math.Min(best, Geo.SegDist(p[i - 1], p[i], q[j - 1], q[j]));
            return Shape.Document.Doc(best);
        }
    }

    public partial class Curve
    {
        public Curve GetCopy() => CopyTo(Doc);

        /// <summary>Replaces the curve with the elements given: each cdrElementStart opens a subpath.</summary>
        public int PutCurveInfo(ref CurveElement[] Source, int NumElements = -1)
        {
            int count = NumElements < 0 ? Source.Length : NumElements;
            SubPathList.Clear();
            int start = 0;
            for (int i = 1; i <= count; i++)
            {
                if (i < count && Source[i].ElementType != cdrCurveElementType.cdrElementStart) continue;
                var part = Source.Skip(start).Take(i - start).ToArray();
                var sp = new SubPath(this);
                sp.PutCurveInfo(ref part);
                SubPathList.Add(sp);
                start = i;
            }
            return count;
        }
    }

    public enum cdrTextType { cdrArtisticText = 0, cdrParagraphText = 1 }

    public partial class Text
    {
        public cdrTextType Type { get; internal set; }
        /// <summary>
        /// Only Type changes here, while CorelDRAW converts the text object itself.
        /// </summary>
        public void ConvertToParagraph() => Type = cdrTextType.cdrParagraphText;
        public void ConvertToArtistic() => Type = cdrTextType.cdrArtisticText;
    }

    public partial class Application
    {
        public StructSaveAsOptions CreateStructSaveAsOptions() => new StructSaveAsOptions();

        /// <summary>Opens a file the stand-in saved (SaveAs): its shapes come back from the SVG it holds.</summary>
        public Document OpenDocument(string FileName, int CodePage = 0)
        {
            string svg;
            // Only packages written by SaveAs of this stub can be read. The SVG inside is parsed
            // back into curve shapes, and only the path and fill attributes are read back.
            // CodePage is ignored, while CorelDRAW reads real CDR drawing data.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(FileName))
            {
                var e = zip.GetEntry("content/riffData.cdr") ?? throw new InvalidDataException("不是 CDR 文件");
                using (var r = new StreamReader(e.Open(), Encoding.UTF8)) svg = r.ReadToEnd();
            }
            var doc = CreateDocument();
            doc.FilePath = Path.GetDirectoryName(FileName) + Path.DirectorySeparatorChar;
            doc.FileName = Path.GetFileName(FileName);
            doc.Name = doc.FileName;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(svg, "<path d=\"([^\"]*)\" fill=\"([^\"]*)\""))
            {
                var c = Svg.Parse(m.Groups[1].Value, doc);
                var sh = doc.ActiveLayer.Add(new Shape(cdrShapeType.cdrCurveShape, c));
                if (m.Groups[2].Value != "none")
                {
                    int rgb = Convert.ToInt32(m.Groups[2].Value.Substring(1), 16);
                    sh.Fill.ApplyUniformFill(CreateRGBColor((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255));
                }
            }
            return doc;
        }
    }

    public class StructSaveAsOptions
    {
        public cdrFilter Filter { get; set; } = cdrFilter.cdrCDR;
        public bool Overwrite { get; set; }
        public cdrExportRange Range { get; set; } = cdrExportRange.cdrAllPages;
        public cdrFileVersion Version { get; set; } = cdrFileVersion.cdrCurrentVersion;
        public bool KeepAppearance { get; set; }
        public bool EmbedICCProfile { get; set; }
        public bool EmbedVBAProject { get; set; }
        public bool IncludeCMXData { get; set; }
    }

    public partial class Document
    {
        /// <summary>
        /// Writes a CDR package: mimetype, metadata with the version asked for, and RIFF data whose
        /// form type carries the version letter and whose "cmpr" list holds the shapes as SVG.
        /// </summary>
        public void SaveAs(string FileName, StructSaveAsOptions Options = null)
        {
            int v = Options == null || Options.Version == cdrFileVersion.cdrCurrentVersion ? Application.VersionMajor : (int)Options.Version;
            if (File.Exists(FileName)) { if (Options != null && !Options.Overwrite) throw new IOException("文件已存在"); File.Delete(FileName); }
            string tmp = Path.GetTempFileName();
            // The shapes are stored as the SVG of Export, not as CorelDRAW drawing data. Options
            // other than Version and Overwrite are ignored, so Range, KeepAppearance and the embed
            // flags change nothing.
            Export(tmp, cdrFilter.cdrSVG, cdrExportRange.cdrAllPages);
            byte[] body = File.ReadAllBytes(tmp);
            File.Delete(tmp);
            var riff = new MemoryStream();
            var w = new BinaryWriter(riff);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("CDR" + (char)(v < 10 ? '0' + v : 'A' + v - 10)));
            w.Write(Encoding.ASCII.GetBytes("vrsn")); w.Write(2); w.Write((short)(v * 100));
            w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(4 + body.Length); w.Write(Encoding.ASCII.GetBytes("cmpr")); w.Write(body);
            if (body.Length % 2 == 1) w.Write((byte)0);
            w.Flush(); riff.Position = 4; w.Write((int)riff.Length - 8);
            using (var zip = System.IO.Compression.ZipFile.Open(FileName, System.IO.Compression.ZipArchiveMode.Create))
            {
                void Add(string name, byte[] data) { using (var st = zip.CreateEntry(name).Open()) st.Write(data, 0, data.Length); }
                Add("mimetype", Encoding.ASCII.GetBytes("application/vnd.corel-draw"));
                Add("content/riffData.cdr", riff.ToArray());
                Add("metadata/metadata.xml", Encoding.UTF8.GetBytes("<CoreVersion>" + v * 100 + "</CoreVersion><AppVersion>" + Application.VersionMajor * 100 + "</AppVersion><ProductName>CorelDRAW</ProductName>"));
            }
            FilePath = Path.GetDirectoryName(FileName) + Path.DirectorySeparatorChar;
            this.FileName = Path.GetFileName(FileName);
            Dirty = false;
        }

        public void Close()
        {
            Application.Documents.Items.Remove(this);
            if (Application.ActiveDocument == this) Application.ActiveDocument = Application.Documents.Items.LastOrDefault();
        }
    }

    public partial class Segment
    {
        /// <summary>
        /// The point at Offset along the segment (document units): a length (absolute), a fraction
        /// of the length (relative) or the curve parameter.
        /// </summary>
        public void GetPointPositionAt(out double x, out double y, double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset)
        {
            var pts = new List<(double x, double y)> { (StartNode.X, StartNode.Y) };
            pts.AddRange(Sample(64));
            double t = OffsetType == cdrSegmentOffsetType.cdrParamSegmentOffset ? Offset : 0;
            if (OffsetType != cdrSegmentOffsetType.cdrParamSegmentOffset)
            {
                var cum = new List<double> { 0 };
                for (int i = 1; i < pts.Count; i++) cum.Add(cum[i - 1] + Math.Sqrt(Math.Pow(pts[i].x - pts[i - 1].x, 2) + Math.Pow(pts[i].y - pts[i - 1].y, 2)));
                double want = OffsetType == cdrSegmentOffsetType.cdrAbsoluteSegmentOffset ? SubPath.Parent.Mm(Offset) : Offset * cum[cum.Count - 1];
                int k = 1;
                while (k < cum.Count - 1 && cum[k] < want) k++;
                double f = cum[k] > cum[k - 1] ? Math.Max(0, Math.Min(1, (want - cum[k - 1]) / (cum[k] - cum[k - 1]))) : 0;
                x = SubPath.Parent.D(pts[k - 1].x + (pts[k].x - pts[k - 1].x) * f);
                y = SubPath.Parent.D(pts[k - 1].y + (pts[k].y - pts[k - 1].y) * f);
                return;
            }
            // The parameter offset snaps up to the next of 64 sampled points rather than
            // evaluating the curve at that parameter as CorelDRAW does; the length offsets above
            // interpolate along the same 64 chords.
            int j = Math.Max(1, Math.Min(pts.Count - 1, (int)Math.Ceiling(t * 64)));
            x = SubPath.Parent.D(pts[j].x); y = SubPath.Parent.D(pts[j].y);
        }
    }

    public partial class Curve
    {
        /// <summary>Adds a closed elliptical subpath (document units).</summary>
        public SubPath AppendSubpathEllipse(double CenterX, double CenterY, double Radius1, double Radius2 = 0)
        {
            if (Radius2 <= 0) Radius2 = Radius1;
            const double k = 0.5522847498;
            double cx = CenterX, cy = CenterY, a = Radius1, b = Radius2;
            var sp = CreateSubPath(cx + a, cy);
            sp.AppendCurveSegment2(cx, cy + b, cx + a, cy + k * b, cx + k * a, cy + b);
            sp.AppendCurveSegment2(cx - a, cy, cx - k * a, cy + b, cx - a, cy + k * b);
            sp.AppendCurveSegment2(cx, cy - b, cx - a, cy - k * b, cx - k * a, cy - b);
            sp.AppendCurveSegment2(cx + a, cy, cx + k * a, cy - b, cx + a, cy - k * b);
            sp.NodeList.RemoveAt(sp.NodeList.Count - 1);
            sp.NodeList[0].IsCurve = true; sp.NodeList[0].C1 = (Mm(cx + k * a), Mm(cy - b)); sp.NodeList[0].C2 = (Mm(cx + a), Mm(cy - k * b));
            sp.Closed = true;
            return sp;
        }

        /// <summary>Adds a closed rectangular subpath between two corners (document units).</summary>
        public SubPath AppendSubpathRectangle(double x1, double y1, double x2, double y2)
        {
            var sp = CreateSubPath(x1, y1);
            sp.AppendLineSegment(x2, y1); sp.AppendLineSegment(x2, y2); sp.AppendLineSegment(x1, y2);
            sp.Closed = true;
            return sp;
        }
    }

    internal static class Geo
    {
        public static bool Inside(List<(double x, double y)> p, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].y > y) != (p[j].y > y) && x < p[j].x + (y - p[j].y) * (p[i].x - p[j].x) / (p[i].y - p[j].y)) inside = !inside;
            return inside;
        }

        public static double Area(List<(double x, double y)> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += p[i].x * q.y - q.x * p[i].y; }
            return a / 2;
        }

        static double PtSeg((double x, double y) p, (double x, double y) a, (double x, double y) b)
        {
            double dx = b.x - a.x, dy = b.y - a.y, l = dx * dx + dy * dy;
            double t = l > 0 ? Math.Max(0, Math.Min(1, ((p.x - a.x) * dx + (p.y - a.y) * dy) / l)) : 0;
            double ex = a.x + t * dx - p.x, ey = a.y + t * dy - p.y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>Least distance between two segments (0 when they cross).</summary>
        public static double SegDist((double x, double y) a1, (double x, double y) a2, (double x, double y) b1, (double x, double y) b2)
        {
            double S((double x, double y) o, (double x, double y) u, (double x, double y) v) => (u.x - o.x) * (v.y - o.y) - (u.y - o.y) * (v.x - o.x);
            if (S(a1, a2, b1) * S(a1, a2, b2) < 0 && S(b1, b2, a1) * S(b1, b2, a2) < 0) return 0;
            return Math.Min(Math.Min(PtSeg(a1, b1, b2), PtSeg(a2, b1, b2)), Math.Min(PtSeg(b1, a1, a2), PtSeg(b2, a1, a2)));
        }
    }

    internal static class Svg
    {
        public static string PathData(Curve c)
        {
            var sb = new StringBuilder();
            foreach (var sp in c.SubPathList)
            {
                if (sp.NodeList.Count == 0) continue;
                sb.Append(string.Format(CultureInfo.InvariantCulture, "M{0:0.###},{1:0.###}", sp.NodeList[0].X, sp.NodeList[0].Y));
                foreach (var seg in sp.SegmentList())
                {
                    var e = seg.EndNode;
                    if (e.IsCurve) sb.Append(string.Format(CultureInfo.InvariantCulture, " C{0:0.###},{1:0.###} {2:0.###},{3:0.###} {4:0.###},{5:0.###}", e.C1.x, e.C1.y, e.C2.x, e.C2.y, e.X, e.Y));
                    else sb.Append(string.Format(CultureInfo.InvariantCulture, " L{0:0.###},{1:0.###}", e.X, e.Y));
                }
                if (sp.Closed) sb.Append(" Z");
            }
            return sb.ToString();
        }

        /// <summary>Reads back path data written by PathData (M, L, C, Z; millimetres).</summary>
        public static Curve Parse(string d, Document doc)
        {
            var c = new Curve { Doc = doc };
            SubPath sp = null;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(d, "([MLCZ])([^MLCZ]*)"))
            {
                var v = m.Groups[2].Value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                switch (m.Groups[1].Value)
                {
                    case "M": sp = new SubPath(c); sp.NodeList.Add(new Node(sp, v[0], v[1])); c.SubPathList.Add(sp); break;
                    case "L": sp.NodeList.Add(new Node(sp, v[0], v[1])); break;
                    case "C": sp.NodeList.Add(new Node(sp, v[4], v[5]) { IsCurve = true, C1 = (v[0], v[1]), C2 = (v[2], v[3]) }); break;
                    case "Z": sp.Closed = true; break;
                }
            }
            return c;
        }
    }

    /// <summary>Paints shapes into ARGB pixels: closed subpaths filled even-odd, open ones or outlines traced.</summary>
    internal static class Raster
    {
        public static int[] Paint(List<Shape> shapes, double x1, double y1, double x2, double y2, int w, int h, bool transparent)
        {
            var px = Enumerable.Repeat(transparent ? 0 : -1, w * h).ToArray();
            double sx = w / Math.Max(1e-9, x2 - x1), sy = h / Math.Max(1e-9, y2 - y1);
            foreach (var s in shapes.SelectMany(s => s.SelfAndDescendants()).Where(s => s.IsSimpleShape))
            {
                var polys = s.CurveData().SubPathList.Select(sp => (sp.Closed, pts: sp.Sample(16).Select(p => ((p.x - x1) * sx, (y2 - p.y) * sy)).ToList())).ToList();
                if (s.Fill.Type == cdrFillType.cdrUniformFill)
                {
                    int argb = Argb(s.Fill.UniformColor);
                    var closed = polys.Where(p => p.Closed).Select(p => p.pts).ToList();
                    for (int row = 0; row < h; row++)
                    {
                        double yc = row + 0.5;
                        var xs = new List<double>();
                        foreach (var p in closed)
                            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                                if ((p[i].Item2 > yc) != (p[j].Item2 > yc)) xs.Add(p[j].Item1 + (yc - p[j].Item2) * (p[i].Item1 - p[j].Item1) / (p[i].Item2 - p[j].Item2));
                        xs.Sort();
                        for (int k = 0; k + 1 < xs.Count; k += 2)
                            for (int col = Math.Max(0, (int)Math.Ceiling(xs[k] - 0.5)); col < w && col + 0.5 <= xs[k + 1]; col++) px[row * w + col] = argb;
                    }
                }
                if (s.Outline.Type != cdrOutlineType.cdrNoOutline && (s.Fill.Type != cdrFillType.cdrUniformFill || polys.Any(p => !p.Closed)))
                {
                    int argb = Argb(s.Outline.Color);
                    foreach (var p in polys)
                        for (int i = 1; i < p.pts.Count + (p.Closed ? 1 : 0); i++)
                        {
                            var a = p.pts[i - 1]; var b = p.pts[i % p.pts.Count];
                            int n = (int)Math.Ceiling(Math.Max(Math.Abs(b.Item1 - a.Item1), Math.Abs(b.Item2 - a.Item2))) + 1;
                            for (int t = 0; t <= n; t++)
                            {
                                int cx = (int)(a.Item1 + (b.Item1 - a.Item1) * t / n), cy = (int)(a.Item2 + (b.Item2 - a.Item2) * t / n);
                                if (cx >= 0 && cx < w && cy >= 0 && cy < h) px[cy * w + cx] = argb;
                            }
                        }
                }
            }
            return px;
        }

        static int Argb(Color c)
        {
            var hex = c.HexValue;
            return unchecked((int)0xFF000000) | Convert.ToInt32(hex.Substring(1), 16);
        }
    }
}
