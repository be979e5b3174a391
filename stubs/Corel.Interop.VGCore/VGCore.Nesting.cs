// Stand-in for CorelDRAW (see VGCore.cs): the members that the nesting tools call
// (NestBoardReader reading the selection, NestService.Apply writing the result).
using System;

namespace Corel.Interop.VGCore
{
    public partial class Rectangle
    {
    }

    public partial class Shape
    {
        public bool Locked { get; set; }

        /// <summary>Moves the shape so that the reference point of its box lands on (x, y), document units.</summary>
        public void SetPositionEx(cdrReferencePoint ReferencePoint, double x, double y)
        {
            BoundsMm(out double a, out double b, out double c, out double d);
            RefPoint(ReferencePoint, a, b, c, d, out double px, out double py);
            Move(x - Document.Doc(px), y - Document.Doc(py));
        }
    }

    public partial class SubPath
    {
        /// <summary>The subpath as straight segments, each curve segment cut into Granularity pieces.</summary>
        public Curve GetPolyline(int Granularity)
        {
            var c = new Curve { Doc = Parent.Doc };
            var sp = new SubPath(c) { Closed = Closed };
            foreach (var p in Sample(Math.Max(1, Granularity))) sp.NodeList.Add(new Node(sp, p.x, p.y));
            c.SubPathList.Add(sp);
            return c;
        }
    }

    public partial class Page
    {
        public void GetCenterPosition(out double x, out double y) { x = SizeWidth / 2; y = SizeHeight / 2; }
    }

    public partial class Document
    {
        public ShapeRange CreateShapeRangeFromArray(ref object[] ShapeArray) => new ShapeRange(System.Linq.Enumerable.OfType<Shape>(ShapeArray));
    }

    public partial class Layer
    {
        /// <summary>Corner radii are kept by no shape of the stand-in: the plain rectangle.</summary>
        public Shape CreateRectangle(double Left, double Top, double Right, double Bottom, int CornerUL, int CornerUR, int CornerLR, int CornerLL) =>
            CreateRectangle(Left, Top, Right, Bottom);
    }
}
