// Stand-in for CorelDRAW and its interop assembly Corel.Interop.VGCore (a host program: not rebuilt).
// A plain in-memory document: pages, layers and shapes with position, size, rotation, colours and
// curves, a selection and unit conversion. Only the members that the add-in calls are declared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public enum cdrTriState { cdrTrue = -1, cdrFalse = 0, cdrUndefined = -2 }

    public enum cdrUnit
    {
        cdrTenthMicron = 0, cdrInch = 1, cdrFoot = 2, cdrMillimeter = 3, cdrCentimeter = 4, cdrPixel = 5,
        cdrMile = 6, cdrMeter = 7, cdrKilometer = 8, cdrDidots = 9, cdrAgate = 10, cdrYard = 11,
        cdrPica = 12, cdrCicero = 13, cdrPoint = 14, cdrUnitQ = 15, cdrUnitH = 16
    }

    public struct CurveElement
    {
        public cdrCurveElementType ElementType;
        public cdrNodeType NodeType;
        public double PositionX;
        public double PositionY;
        public cdrCurveElementFlags Flags;
    }

    [Flags]
    public enum cdrCurveElementFlags { cdrFlagNone = 0, cdrFlagSelected = 1, cdrFlagUser = 2, cdrFlagClosed = 4, cdrFlagValid = 8 }

    public class Node
    {
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public cdrNodeType Type { get; set; }
    }

    public class Nodes : IEnumerable
    {
        internal readonly List<Node> Items = new List<Node>();
        public int Count => Items.Count;
        public Node this[int index] => Items[index - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class Segment
    {
        public Node StartNode { get; set; }
        public Node EndNode { get; set; }
        public cdrSegmentType Type { get; set; }
    }

    public class Segments : IEnumerable
    {
        internal readonly List<Segment> Items = new List<Segment>();
        public int Count => Items.Count;
        public Segment this[int index] => Items[index - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class Shape
    {
        public string Name { get; set; } = "";
        public cdrShapeType Type { get; set; } = cdrShapeType.cdrRectangleShape;
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double SizeWidth { get; set; }
        public double SizeHeight { get; set; }
    }

    public class ShapeRange : IVGShapeRange
    {
        internal readonly List<Shape> Items = new List<Shape>();
        public ShapeRange() { }
        public ShapeRange(IEnumerable<Shape> shapes) { Items.AddRange(shapes); }
        public Shape this[object IndexOrName] => IndexOrName is string n ? Items.FirstOrDefault(s => s.Name == n) : Items[Convert.ToInt32(IndexOrName) - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        public int Count => Items.Count;
        public void Add(Shape Shape) { if (Shape != null && !Items.Contains(Shape)) Items.Add(Shape); }
        public void AddToSelection() { }
        public void ConvertToCurves() { }
        public Shape Group() => null;
        public double SizeWidth { get; set; }
        public double SizeHeight { get; set; }
        public void AddToPowerClip(Shape Shape, cdrTriState CenterInContainer = cdrTriState.cdrUndefined) { }
        public Shape Combine() => null;
        public void CreateSelection() { }
        public void Ungroup() { }
    }
}
