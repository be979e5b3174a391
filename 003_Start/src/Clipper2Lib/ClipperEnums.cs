/*
 * Declares the enumerations shared by the clipping and offsetting code. Each member is pinned to
 * an explicit integer, so the numeric values stay fixed even if members are reordered.
 */
using System;

namespace Clipper2Lib
{
    public enum ClipType
    {
        NoClip = 0,
        Intersection = 1,
        Union = 2,
        Difference = 3,
        Xor = 4
    }

    internal enum EdgeContainsResult
    {
        neither = 0,
        left = 1,
        right = 2
    }

    internal enum EdgeKind
    {
        loose = 0,
        ascend = 1,
        descend = 2
    }

    public enum EndType
    {
        Polygon = 0,
        Joined = 1,
        Butt = 2,
        Square = 3,
        Round = 4
    }

    public enum FillRule
    {
        EvenOdd = 0,
        NonZero = 1,
        Positive = 2,
        Negative = 3
    }

    internal enum HorzPosition
    {
        Bottom = 0,
        Middle = 1,
        Top = 2
    }

    internal enum IntersectKind
    {
        none = 0,
        collinear = 1,
        intersect = 2
    }

    public enum JoinType
    {
        Miter = 0,
        Square = 1,
        Bevel = 2,
        Round = 3
    }

    internal enum JoinWith
    {
        None = 0,
        Left = 1,
        Right = 2
    }

    public enum PathType
    {
        Subject = 0,
        Clip = 1
    }

    /// <summary>
    /// IsOn has the value 0, so HasFlag(IsOn) is true for every value; test it by equality instead.
    /// </summary>
    [Flags]
    public enum PointInPolygonResult
    {
        IsOn = 0,
        IsInside = 1,
        IsOutside = 2
    }

    public enum TriangulateResult
    {
        success = 0,
        fail = 1,
        noPolygons = 2,
        pathsIntersect = 3
    }

    /// <summary>
    /// Members are distinct bits, so a vertex can carry several at once and each is checked by
    /// masking, e.g. OpenStart | LocalMin gives 1 + 8 = 9.
    /// </summary>
    [Flags]
    internal enum VertexFlags
    {
        None = 0,
        OpenStart = 1,
        OpenEnd = 2,
        LocalMax = 4,
        LocalMin = 8
    }
}
