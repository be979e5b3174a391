// Stand-in for CorelDRAW (see VGCore.cs): members called by the select-same, uniform-size, dimension,
// align, advanced-props, object-frame, mark-point and spray-colour tools.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public enum cdrTools { cdrToolPick = 1, cdrToolEyeDropper = 31 }

    public interface IVGShape
    {
        void GetBoundingBox(out double x, out double y, out double Width, out double Height, bool UseOutline = false);
        void Stretch(double StretchX, double StretchY = 0, bool StretchCharactersSize = false);
    }

    public interface IVGLayer
    {
        Shape CreateRectangle(double Left, double Top, double Right, double Bottom, int CornerUL, int CornerUR, int CornerLR, int CornerLL);
        Shape CreateEllipse(double Left, double Top, double Right, double Bottom, double StartAngle, double EndAngle, bool Pie);
    }

    public partial class Application
    {
        public cdrTools ActiveTool { get; set; } = cdrTools.cdrToolPick;
        public Window ActiveWindow => ActiveDocument?.ActiveWindow;
    }

    public partial class Document
    {
        Window _window;
        public Window ActiveWindow => _window ?? (_window = new Window(this));
        public Curve CreateCurve() => Application.CreateCurve(this);
        public ShapeRange CreateShapeRangeFromArray(ref object[] ShapeArray) => new ShapeRange(ShapeArray.OfType<Shape>());

        /// <summary>The stand-in keeps no undo history.</summary>
        public void Undo(int Levels = 1) => throw new NotSupportedException("撤销记录不可用");

        /// <summary>The fill colour of the topmost filled shape whose box holds the point, converted to the type asked for.</summary>
        public Color SampleColorAtPoint(double x, double y, cdrColorType Type = cdrColorType.cdrColorRGB)
        {
            var s = ActivePage?.Shapes.Items.SelectMany(t => t.SelfAndDescendants()).FirstOrDefault(t => t.IsSimpleShape && t.Fill.Type == cdrFillType.cdrUniformFill && t.Contains(x, y));
            if (s == null) return null;
            var c = s.Fill.UniformColor.Clone();
            if (Type == cdrColorType.cdrColorCMYK) c.ConvertToCMYK(); else if (Type == cdrColorType.cdrColorRGB) c.ConvertToRGB();
            return c;
        }
    }

    /// <summary>A document window: a view of the page, 1000 × 700 pixels at 100 % zoom (96 dpi).</summary>
    public partial class Window
    {
        internal Window(Document doc) { Document = doc; ActiveView = new View(doc); }
        public Document Document { get; }
        public View ActiveView { get; }
        public int Width { get; set; } = 1000;
        public int Height { get; set; } = 700;
        public void Refresh() { }

        public void ScreenToDocument(short XScreen, short YScreen, out double XDoc, out double YDoc)
        {
            ActiveView.GetViewRect(out double x1, out _, out double x2, out double y2);
            XDoc = x1 + XScreen * (x2 - x1) / Width;
            YDoc = y2 - YScreen * (x2 - x1) / Width;
        }
    }

    public partial class View
    {
        readonly Document _doc;
        internal View(Document doc) { _doc = doc; OriginX = doc.ActivePage.SizeWidth / 2; OriginY = doc.ActivePage.SizeHeight / 2; }
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double Zoom { get; set; } = 100;
        public void Refresh() { }

        /// <summary>The visible rectangle in document units, centred on the origin.</summary>
        public void GetViewRect(out double x1, out double y1, out double x2, out double y2)
        {
            var w = _doc.ActiveWindow;
            double mmPerPx = 25.4 / 96 * 100 / Zoom, hw = _doc.Doc(w.Width * mmPerPx) / 2, hh = _doc.Doc(w.Height * mmPerPx) / 2;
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

        /// <summary>Corner radii are kept by no shape of the stand-in: the plain rectangle.</summary>
        public Shape CreateRectangle(double Left, double Top, double Right, double Bottom, int CornerUL, int CornerUR, int CornerLR, int CornerLL) =>
            CreateRectangle(Left, Top, Right, Bottom);

        /// <summary>A whole ellipse; arcs and pies are not drawn by the stand-in.</summary>
        public Shape CreateEllipse(double Left, double Top, double Right, double Bottom, double StartAngle, double EndAngle, bool Pie) =>
            CreateEllipse(Left, Top, Right, Bottom);
    }

    public partial class Shape : IVGShape
    {
        internal bool Contains(double x, double y) => x >= LeftX && x <= RightX && y >= BottomY && y <= TopY;
    }

    public partial class Curve
    {
        public SubPaths Subpaths => SubPaths;
    }

    public partial class Color
    {
        public bool IsCMYK => Type == cdrColorType.cdrColorCMYK;
        public bool IsSpot => Type == cdrColorType.cdrColorSpot || Type == cdrColorType.cdrColorPantone;
    }
}
