/*
 * Wraps late-bound calls into the host application's shape model for counting subpath segments,
 * building shape ranges, grouping, combining, ungrouping, breaking apart, reading snap points and
 * creating linear dimensions. Most calls sit in catch-all blocks, so failures come back as 0, null
 * or no effect rather than exceptions. GroupShapes and CombineShapes first build a range from the
 * active document through CreateShapeRange. CreateDimension reads snap points 1 and 2 through
 * GetSnapPoint, and the _caps flags decide which snap point lookup is used and whether a dimension
 * is tried at all.
 */
using System;
namespace Start.Core.Cdr
{
public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
{
    public int GetSegmentCount(object shape, int subPathIndex)
    {
        try
        {
            // Any failure, such as a shape without a curve or an index outside the subpath list,
            // yields 0.
            return (int)((dynamic)shape).Curve.SubPaths[subPathIndex].Segments.Count;
        }
        catch
        {
            return 0;
        }
    }
    public object CreateShapeRange(object[] shapes)
    {
        dynamic app = _app;
        // ActiveDocument is read outside the try, so its failure still throws.
        dynamic doc = app.ActiveDocument;
        try
        {
            return doc.CreateShapeRangeFromArray((object[])shapes);
        }
        catch
        {
            return null;
        }
    }
    public object GroupShapes(object[] shapes)
    {
        dynamic sr = CreateShapeRange(shapes);
        // A null range means creation failed, so null is passed on without grouping.
        if (sr == null) return null;
        try
        {
            return sr.Group();
        }
        catch
        {
            return null;
        }
    }
    public object CombineShapes(object[] shapes)
    {
        dynamic sr = CreateShapeRange(shapes);
        if (sr == null) return null;
        try
        {
            return sr.Combine();
        }
        catch
        {
            return null;
        }
    }
    public void Ungroup(object group)
    {
        try
        {
            ((dynamic)group).Ungroup();
        }
        catch
        {
        }
    }
    public void BreakApart(object shape)
    {
        try
        {
            ((dynamic)shape).BreakApart();
        }
        catch
        {
        }
    }

    public object GetSnapPoint(object shape, int index)
    {
        dynamic s = shape;
        try
        {
            // The capability flag chooses between BBox and Item for the same index.
            if (_caps.UseSnapPointBBox)
            {
                return s.SnapPoints.BBox(index);
            }
            return s.SnapPoints.Item(index);
        }
        catch
        {
            return null;
        }
    }
    public object CreateDimension(object shape, CdrDimensionKind kind, double offset)
    {
        if (!_caps.UseNativeDimension)
        {
            return null;
        }
        try
        {
            object start = GetSnapPoint(shape, 1);
            object end = GetSnapPoint(shape, 2);
            // Both endpoints are required, so a missing snap point gives no dimension.
            if (start == null || end == null)
            {
                return null;
            }
            dynamic doc = ((dynamic)_app).ActiveLayer;
            // The kind's values are the host's linear dimension types: horizontal 0, vertical 1, slanted 2.
            return doc.CreateLinearDimension(
                (int)kind,
                (object)start,
                (object)end,
                true,
                (double)offset,
                30
            );
        }
        catch
        {
            return null;
        }
    }
}
}
