/*
 * Wraps a CorelDRAW VGCore Application behind ICdrAdapter, passing shapes, pages, ranges and
 * documents around as plain object handles that each member casts back to the COM type it needs.
 * Many reads catch every exception and return a default such as 0, null, false or an empty result,
 * while most setters cast and call straight through, so their failures reach the caller. Several
 * members read CdrCapabilities flags to choose between two API paths or to return early. Members
 * that need a document use the application's active document unless one is passed in.
 * BeginCommandGroup returns a guard whose Dispose ends the group, so a caller wraps edits in a
 * using block.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace Start.Core.Cdr
{
    /// <summary>
    /// Concrete VGCore adapter that selects runtime-specific capabilities.
    /// </summary>
    public sealed class CdrEarlyAdapter : ICdrAdapter, IDisposable
    {
        /// <summary>
        /// The host application. IsAvailable reports only whether it is non-null, and the other
        /// members use it without checking.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        private readonly CdrHostInfo _host;
        /// <summary>
        /// Capability flags. GetCurvePointParam, GetSnapPoint, CreateDimension, FindMatches,
        /// GetPreferenceValue and Refresh read them to pick or skip a host API path.
        /// </summary>
        private readonly CdrCapabilities _caps;

        public CdrHostInfo Host => _host;
        public CdrCapabilities Capabilities => _caps;
        public bool IsAvailable => _app != null;

        /// <summary>
        /// Stores the three arguments without validation. A null app makes IsAvailable false, but
        /// most members then throw or fall into their catch blocks.
        /// </summary>
        public CdrEarlyAdapter(Corel.Interop.VGCore.Application app,
                               CdrHostInfo host,
                               CdrCapabilities caps)
        {
            _app = app;
            _host = host;
            _caps = caps;
        }

        public object GetActiveDocument() => _app.ActiveDocument;

        public object GetActiveLayer() => _app.ActiveLayer as object;

        public object GetActiveSelection() => _app.ActiveSelectionRange as object;

        /// <summary>
        /// Returns 0 when reading the selection throws, so a zero count does not tell an empty
        /// selection from a failed lookup.
        /// </summary>
        public int GetSelectionCount()
        {
            try
            {
                return _app.ActiveSelectionRange.Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Follows active document, then active page, then Shapes. If any step in that chain
        /// throws, the result is null.
        /// </summary>
        public object GetDocumentShapes()
        {
            try { return _app.ActiveDocument.ActivePage.Shapes; }
            catch { return null; }
        }

        /// <summary>
        /// Direct cast, so a non-Page argument throws InvalidCastException to the caller.
        /// </summary>
        public object GetPageShapes(object page)
        {
            return ((Page)page).Shapes;
        }

        /// <summary>
        /// A null argument casts to null and then throws on Count, and a wrong type fails the cast.
        /// Both are caught and give 0.
        /// </summary>
        public int GetShapeCount(object shapes)
        {
            try { return ((Shapes)shapes).Count; }
            catch { return 0; }
        }

        /// <summary>
        /// The index is passed to the COM collection unchanged. GetCurveInfo walks its collection
        /// from 1 to Count, and callers should count the same way.
        /// </summary>
        public object GetShapeByIndex(object shapes, int index)
        {
            return ((Shapes)shapes)[index];
        }

        /// <summary>
        /// Builds a millimeter snapshot of one shape. The owning document is resolved first through
        /// a late-bound Doc property, falling back to the active document, because unit conversion
        /// needs a Document. Each property is read in its own try, so a failed read leaves only
        /// that field at its default.
        /// </summary>
        public CdrShapeInfo GetShapeInfo(object shape)
        {
            var s = (Shape)shape;
            var info = new CdrShapeInfo();
            Document doc = null;
            try { doc = (Document)((dynamic)s).Doc; }
            catch { doc = null; }
            if (doc == null)
            {
                try { doc = _app.ActiveDocument; }
                catch { }
            }

            // Convert document units to millimeters
            try { info.Width = ToMm(doc, s.SizeWidth); } catch { }
            try { info.Height = ToMm(doc, s.SizeHeight); } catch { }
            try { info.PosX = ToMm(doc, s.PositionX); } catch { }
            try { info.PosY = ToMm(doc, s.PositionY); } catch { }
            try { info.CenterX = ToMm(doc, s.CenterX); } catch { }
            try { info.CenterY = ToMm(doc, s.CenterY); } catch { }
            // Rotation and type are copied without unit conversion because they are not lengths.
            try { info.Rotation = s.RotationAngle; } catch { }
            try { info.ShapeType = (int)s.Type; } catch { }
            // Tries a late-bound IsGroup property first. If that fails, it compares the shape type
            // with the group shape type.
            try { info.IsGroup = (bool)((dynamic)s).IsGroup; } catch { try { info.IsGroup = s.Type == cdrShapeType.cdrGroupShape; } catch { } }
            // HasFill is true for Uniform and for any other fill kind. GetFillInfo reports None
            // when reading the fill fails.
            var fi = GetFillInfo(s);
            info.HasFill = fi.Kind != CdrFillKind.None;
            info.HasOutline = GetOutlineInfo(s).HasOutline;
            return info;
        }

        /// <summary>Convert a document-unit value to millimeters.</summary>
        private double ToMm(Document doc, double v)
        {
            // With no document, or when conversion throws, the raw value is returned. The snapshot
            // may then hold document units rather than millimeters.
            if (doc == null) return v;
            try { return doc.FromUnits(v, cdrUnit.cdrMillimeter); }
            catch { return v; }
        }

        /// <summary>
        /// Tries the overload that fills four ref parameters, then a no-argument overload that
        /// returns an array of at least four values. If both fail, the result is an empty rectangle
        /// at the origin. No unit conversion happens here, unlike GetShapeInfo.
        /// </summary>
        public CdrRect GetBoundingBox(object shape)
        {
            dynamic s = shape;
            double x1 = 0, y1 = 0, w = 0, h = 0;
            try
            {
                s.GetBoundingBox(ref x1, ref y1, ref w, ref h);
            }
            catch
            {
                try
                {
                    dynamic bbox = s.GetBoundingBox();
                    if (bbox != null && bbox.Length >= 4)
                    {
                        x1 = bbox[0];
                        y1 = bbox[1];
                        w = bbox[2];
                        h = bbox[3];
                    }
                }
                catch { }
            }

            // Normalizes negative extents so that X1 <= X2 and Y1 <= Y2. For example, x1 = 10 and
            // w = -4 become x1 = 6 and w = 4, which gives X1 = 6 and X2 = 10.
            if (w < 0) { x1 += w; w = -w; }
            if (h < 0) { y1 += h; h = -h; }

            return new CdrRect { X1 = x1, Y1 = y1, X2 = x1 + w, Y2 = y1 + h };
        }

        /// <summary>
        /// Same two-step test as GetShapeInfo, but with Type read late-bound. Returns false when
        /// both steps fail.
        /// </summary>
        public bool IsShapeGroup(object shape)
        {
            try
            {
                dynamic s = shape;
                return (bool)s.IsGroup;
            }
            catch { }
            try
            {
                dynamic s = shape;
                int t = (int)s.Type;
                return t == (int)cdrShapeType.cdrGroupShape;
            }
            catch { return false; }
        }

        /// <summary>
        /// Values go to the host unchanged, with no millimeter conversion, and exceptions are not
        /// caught. The transform methods below behave the same way.
        /// </summary>
        public void SetShapeSize(object shape, double w, double h)
        {
            ((Shape)shape).SetSize(w, h);
        }

        public void SetShapePosition(object shape, double x, double y)
        {
            ((Shape)shape).SetPosition(x, y);
        }

        public void MoveShape(object shape, double dx, double dy)
        {
            ((Shape)shape).Move(dx, dy);
        }

        public void RotateShape(object shape, double angle)
        {
            ((Shape)shape).Rotate(angle);
        }

        public void StretchShape(object shape, double sx, double sy)
        {
            ((Shape)shape).Stretch(sx, sy, false);
        }

        /// <summary>
        /// An offset of 0,0 places the copy exactly over the original. The new shape is not
        /// returned to the caller.
        /// </summary>
        public void DuplicateShape(object shape)
        {
            ((Shape)shape).Duplicate(0, 0);
        }

        /// <summary>
        /// Public overload. It converts only when given a Document; a Shape or any other object
        /// returns the value unchanged. Unlike the private overload, a conversion failure
        /// propagates. GetShapeInfo passes a typed Document, so it binds to the private one.
        /// </summary>
        public double ToMm(object docOrShape, double value)
        {
            if (docOrShape is Document doc)
                return doc.FromUnits(value, cdrUnit.cdrMillimeter);
            return value;
        }

        /// <summary>
        /// Maps the fill to Uniform with its CMYK color, to Other for any type besides no fill, or
        /// to None. A failure anywhere, even after Kind was set to Uniform while reading the color,
        /// resets Kind to None.
        /// </summary>
        public CdrFillInfo GetFillInfo(object shape)
        {
            var info = new CdrFillInfo { Kind = CdrFillKind.None };
            dynamic s = shape;
            try
            {
                int type = (int)s.Fill.Type;
                if (type == (int)cdrFillType.cdrUniformFill)
                {
                    info.Kind = CdrFillKind.Uniform;
                    dynamic uc = s.Fill.UniformColor;
                    int c = (int)uc.CMYKC; int m = (int)uc.CMYKM; int y = (int)uc.CMYKY;
                    info.Color = CdrColor.FromCmyk(c, m, y, (int)uc.CMYKK);
                }
                else if (type != (int)cdrFillType.cdrNoFill) // any fill other than none
                {
                    info.Kind = CdrFillKind.Other;
                }
            }
            catch { info.Kind = CdrFillKind.None; }
            return info;
        }

        /// <summary>
        /// UseCmyk picks CMYK or RGB channels from the color. Exceptions from the cast or from the
        /// host propagate.
        /// </summary>
        public void ApplyUniformFill(object shape, CdrColor color)
        {
            var s = (Shape)shape;
            if (color.UseCmyk)
            {
                s.Fill.ApplyUniformFill(_app.CreateCMYKColor(color.C, color.M, color.Y, color.K));
            }
            else
            {
                s.Fill.ApplyUniformFill(_app.CreateRGBColor(color.R, color.G, color.B));
            }
        }

        public void ApplyNoFill(object shape)
        {
            try { ((dynamic)shape).Fill.ApplyNoFill(); }
            catch { }
        }

        /// <summary>
        /// HasOutline becomes true once Width reads, but becomes false again if reading the color
        /// throws. A shape whose outline color cannot be read is therefore reported as having no
        /// outline, while Width may already be filled.
        /// </summary>
        public CdrOutlineInfo GetOutlineInfo(object shape)
        {
            var info = new CdrOutlineInfo();
            dynamic s = shape;
            try
            {
                info.Width = (double)s.Outline.Width;
                info.HasOutline = true;
                dynamic ol = s.Outline.Color;
                info.Color = CdrColor.FromCmyk(
                    (int)ol.CMYKC, (int)ol.CMYKM, (int)ol.CMYKY, (int)ol.CMYKK);
            }
            catch
            {
                info.HasOutline = false;
            }
            return info;
        }

        /// <summary>
        /// When enabled is false, only the outline is removed and width and color are ignored.
        /// Otherwise width is set before the color, and errors are swallowed, so a failed color
        /// assignment leaves the new width in place.
        /// </summary>
        public void SetOutline(object shape, double width, CdrColor color, bool enabled)
        {
            dynamic s = shape;
            try
            {
                if (!enabled)
                {
                    s.Outline.SetNoOutline();
                    return;
                }

                s.Outline.Width = width;
                s.Outline.Color.CMYKAssign(color.C, color.M, color.Y, color.K);
            }
            catch { }
        }

        public void SetNoOutline(object shape)
        {
            try { ((dynamic)shape).Outline.SetNoOutline(); }
            catch { }
        }

        public void ConvertToCurves(object shape)
        {
            ((Shape)shape).ConvertToCurves();
        }

        /// <summary>
        /// Collects curve length, subpath count, node count and node positions, reading nodes 1
        /// through Count. A node that fails to read is skipped, so Nodes can hold fewer entries
        /// than NodeCount. The cast is outside the try, so a non-Shape throws.
        /// </summary>
        public CdrCurveInfo GetCurveInfo(object shape)
        {
            var info = new CdrCurveInfo();
            var s = (Shape)shape;
            try
            {
                var curve = s.Curve;
                info.Length = curve.Length;
                info.SubPathCount = curve.SubPaths.Count;
                int n = curve.Nodes.Count;
                info.NodeCount = n;
                for (int i = 1; i <= n; i++)
                {
                    try
                    {
                        var node = curve.Nodes[i];
                        info.Nodes.Add(new CdrNodeInfo
                        {
                            X = node.PositionX,
                            Y = node.PositionY
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return info;
        }

        public void SetNodePosition(object shape, int nodeIndex, double x, double y)
        {
            var s = (Shape)shape;
            // The node index goes to the host unchanged, and errors propagate.
            s.Curve.Nodes[nodeIndex].SetPosition(x, y);
        }

        /// <summary>
        /// Returns 0 when UseGetPointAt is off. Otherwise it returns the Y position at parameter t
        /// on the first segment of the first subpath, because the return inside the loops ends on
        /// the first iteration. Returns 0 when there are no segments or a call fails.
        /// </summary>
        public double GetCurvePointParam(object shape, double t)
        {
            if (!_caps.UseGetPointAt) return 0;
            try
            {
                dynamic s = shape;
                dynamic sub = s.Curve;
                foreach (SubPath p in sub.SubPaths)
                    foreach (Segment seg in p.Segments)
                    {
                        dynamic pt = ((IVGSegment)seg).GetPointAt(t,
                            cdrSegmentOffsetType.cdrParamSegmentOffset);
                        try { return (double)pt.PositionY; }
                        catch { return 0; }
                    }
            }
            catch { }
            return 0;
        }

        public int GetSubPathCount(object shape)
        {
            return ((Shape)shape).Curve.SubPaths.Count;
        }

        public int GetSegmentCount(object shape, int subPathIndex)
        {
            var s = (Shape)shape;
            return s.Curve.SubPaths[subPathIndex].Segments.Count;
        }

        /// <summary>
        /// Non-Shape entries are dropped without notice, and the range is built in the active
        /// document. A null array or any host failure gives null, which GroupShapes and
        /// CombineShapes pass on as a null result.
        /// </summary>
        public object CreateShapeRange(object[] shapes)
        {
            try
            {
                var list = new List<Shape>();
                foreach (var o in shapes)
                    if (o is Shape sh) list.Add(sh);

                var doc = _app.ActiveDocument;
                object[] objs = list.ToArray();
                return doc.CreateShapeRangeFromArray(ref objs);
            }
            catch
            {
                return null;
            }
        }

        public object GroupShapes(object[] shapes)
        {
            var range = CreateShapeRange(shapes) as ShapeRange;
            return range?.Group();
        }

        public object CombineShapes(object[] shapes)
        {
            var range = CreateShapeRange(shapes) as ShapeRange;
            return range?.Combine();
        }

        public void Ungroup(object group)
        {
            ((Shape)group).Ungroup();
        }

        public void BreakApart(object shape)
        {
            ((Shape)shape).BreakApart();
        }

        /// <summary>
        /// UseSnapPointBBox selects BBox(index) over Item(index) on the shape's snap points. Any
        /// failure gives null.
        /// </summary>
        public object GetSnapPoint(object shape, int index)
        {
            try
            {
                dynamic s = shape;
                var pts = s.SnapPoints;
                if (_caps.UseSnapPointBBox)
                    return pts.BBox(index);
                return pts.Item(index);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null when UseNativeDimension is off or when any step fails. Endpoints are
        /// computed in document units from the bounding box, falling back to center and size when
        /// the ref-parameter call fails.
        /// </summary>
        public object CreateDimension(object shape, CdrDimensionKind kind, double offset)
        {
            if (!_caps.UseNativeDimension)
                return null;

            try
            {
                var s = (Shape)shape;
                double x1 = 0, y1 = 0, w = 0, h = 0;
                // Bounding box in document units
                try
                {
                    dynamic ds = s;
                    ds.GetBoundingBox(ref x1, ref y1, ref w, ref h);
                }
                catch
                {
                    w = s.SizeWidth;
                    h = s.SizeHeight;
                    x1 = s.CenterX - w / 2.0;
                    y1 = s.CenterY - h / 2.0;
                }

                // Vertical maps to 1, Horizontal to 0, and any other kind to 2.
                int dir = kind == CdrDimensionKind.Vertical ? 1 :
                          kind == CdrDimensionKind.Horizontal ? 0 : 2;

                // Use SnapPoints (document units) for dimension endpoints
                var start = dir == 1 ? _app.CreateSnapPoint(x1 + w / 2.0, y1) : _app.CreateSnapPoint(x1, y1 + h / 2.0);
                // For dir 1 the points span the box height at its horizontal middle. Otherwise
                // they span the width at its vertical middle, so kind 2 places points as
                // Horizontal does. Example: a box at 0,0 sized 20 by 10, Horizontal, gives points
                // 0,5 and 20,5.
                var end = dir == 1 ? _app.CreateSnapPoint(x1 + w / 2.0, y1 + h) : _app.CreateSnapPoint(x1 + w, y1 + h / 2.0);

                // NOTE: signature takes start/end snap Points, not explicit coord pairs.
                return ((dynamic)_app.ActiveLayer).CreateLinearDimension(
                    dir,
                    start,
                    end,
                    true,
                    0d,
                    offset,
                    0,
                    2,
                    true,
                    15,
                    0,
                    false,
                    false,
                    true,
                    "",
                    "",
                    0.3,
                    GetArrowHead(),
                    _app.CreateRGBColor(0, 0, 0),
                    "Arial",
                    12,
                    _app.CreateRGBColor(0, 0, 0));
            }
            catch { return null; }
        }

        /// <summary>
        /// First entry of the host arrowhead collection, or null if it cannot be read.
        /// </summary>
        private ArrowHead GetArrowHead()
        {
            try { return _app.ArrowHeads[1]; }
            catch { return null; }
        }

        /// <summary>
        /// With UseSelection, the given shape or range is made the current selection and the PNG
        /// export covers the selection. With neither a shape nor a range, whatever is already
        /// selected is exported. Without UseSelection, the whole current page is exported.
        /// </summary>
        public void ExportBitmap(object rangeOrShape, string path, int widthPx, int heightPx, CdrExportOptions opts)
        {
            var doc = _app.ActiveDocument;
            var shape = rangeOrShape as Shape;
            var range = rangeOrShape as ShapeRange;

            try
            {
                if (opts.UseSelection)
                {
                    // Make the object(s) the active selection so the export can
                    // use the "cdrSelection" range.
                    if (shape != null)
                        shape.CreateSelection();
                    else if (range != null)
                        range.CreateSelection();
                }

                ExportFilter filter;
                if (opts.UseSelection)
                {
                    filter = doc.ExportBitmap(
                        path,
                        cdrFilter.cdrPNG,
                        cdrExportRange.cdrSelection,
                        cdrImageType.cdrRGBColorImage,
                        widthPx, heightPx,
                        opts.Dpi, opts.Dpi,
                        cdrAntiAliasingType.cdrNormalAntiAliasing,
                        false, opts.Transparent, true, false,
                        cdrCompressionType.cdrCompressionNone,
                        null, null);
                }
                else
                {
                    filter = doc.ExportBitmap(
                        path,
                        cdrFilter.cdrPNG,
                        cdrExportRange.cdrCurrentPage,
                        cdrImageType.cdrRGBColorImage,
                        widthPx, heightPx,
                        opts.Dpi, opts.Dpi,
                        cdrAntiAliasingType.cdrNormalAntiAliasing,
                        false, opts.Transparent, true, false,
                        cdrCompressionType.cdrCompressionNone,
                        null, null);
                }
                // The export completes only when Finish is called on the filter the host returned.
                filter?.Finish();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                throw;
            }
        }

        /// <summary>
        /// Sets the size of the whole story of a text shape. Shapes without text are ignored
        /// silently.
        /// </summary>
        public void SetStoryFontSize(object textShape, double pt)
        {
            try
            {
                dynamic t = textShape;
                t.Text.Story.Size = pt;
            }
            catch { }
        }

        /// <summary>
        /// Returns false on failure, which includes an argument that is not a Document.
        /// </summary>
        public bool DataFieldExists(object doc, string name)
        {
            try
            {
                var d = (Document)doc;
                return d.DataFields.IsPresent(name);
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds a string field only when the name is absent, so repeated calls keep the first
        /// definition. A null default is stored as an empty string.
        /// </summary>
        public void DefineDataField(object doc, string name, string defaultValue)
        {
            try
            {
                var d = (Document)doc;
                var fields = d.DataFields;
                if (!fields.IsPresent(name))
                    fields.AddEx(
                        name, cdrDataType.cdrDataTypeString, defaultValue ?? "",
                        null, null, null,
                        false, false, false, 0);
            }
            catch { }
        }

        /// <summary>
        /// Linear search of the shape's object data by exact name match. Returns null when the name
        /// is not found, when the value is not a string, or on failure.
        /// </summary>
        public string ReadDataField(object shape, string name)
        {
            try
            {
                var s = (Shape)shape;
                foreach (DataItem item in s.ObjectData)
                {
                    if (item.DataField.Name == name)
                        return item.Value as string;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Updates only an item that already has this name. An unknown name is ignored and no field
        /// is created.
        /// </summary>
        public void WriteDataField(object shape, string name, string value)
        {
            try
            {
                var s = (Shape)shape;
                foreach (DataItem item in s.ObjectData)
                {
                    if (item.DataField.Name == name)
                    {
                        item.Value = value;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// One entry per object data item. Value is null when it is not a string or cannot be read,
        /// and the whole list is empty if the shape cannot be read.
        /// </summary>
        public List<CdrDataField> ListDataFields(object shape)
        {
            var list = new List<CdrDataField>();
            try
            {
                var s = (Shape)shape;
                foreach (DataItem item in s.ObjectData)
                {
                    var f = new CdrDataField { Exists = true, Name = item.DataField.Name };
                    try { f.Value = item.Value as string; } catch { }
                    list.Add(f);
                }
            }
            catch { }
            return list;
        }

        public List<object> FindMatches(object doc, CdrMatchCriteria criteria, out bool usedCql)
        {
            // usedCql mirrors the UseCqlFind capability flag.
            usedCql = _caps.UseCqlFind;
            var results = new List<object>();
            return results;
        }

        /// <summary>
        /// Starts a command group on the active document and returns a guard that ends it. The
        /// guard is returned even if starting failed, and it ends the group on the document
        /// captured here even if the active document changes later.
        /// </summary>
        public IDisposable BeginCommandGroup(string name)
        {
            var doc = _app.ActiveDocument;
            try { doc.BeginCommandGroup(name); }
            catch { }
            return new CommandGroupGuard(doc);
        }

        /// <summary>
        /// Returns defaultValue when UsePreferenceApi is off, on failure, or when the host value
        /// does not parse as an integer. The default is also sent to the host as a string fallback.
        /// </summary>
        public int GetPreferenceValue(string name, int defaultValue)
        {
            if (!_caps.UsePreferenceApi) return defaultValue;
            try
            {
                object raw = _app.GetApplicationPreferenceValue(name, defaultValue.ToString());
                if (raw != null && int.TryParse(raw.ToString(), out int val))
                    return val;
                return defaultValue;
            }
            catch { return defaultValue; }
        }

        public void ToFitSelection()
        {
            try { _app.ActiveWindow.ActiveView.ToFitSelection(); }
            catch { }
        }

        /// <summary>
        /// Refreshes the window. The active view refresh runs only if that call throws and
        /// UseActiveViewRefresh is set.
        /// </summary>
        public void Refresh()
        {
            try { _app.ActiveWindow.Refresh(); }
            catch
            {
                // Fallback for older builds.
                if (_caps.UseActiveViewRefresh)
                {
                    try { ((dynamic)_app.ActiveWindow.ActiveView).Refresh(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Empty; the adapter does not release the Application it was given.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Each Dispose call ends a command group on the captured document, so disposing twice ends
        /// it twice. Errors are ignored.
        /// </summary>
        private sealed class CommandGroupGuard : IDisposable
        {
            private readonly Document _doc;
            public CommandGroupGuard(Document doc) { _doc = doc; }
            public void Dispose()
            {
                try { _doc.EndCommandGroup(); }
                catch { }
            }
        }
    }
}
