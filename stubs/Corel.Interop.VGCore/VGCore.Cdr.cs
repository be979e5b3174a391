// Stand-in for CorelDRAW (see VGCore.cs): the members that the version layer (003_Start/src/Core/Cdr) calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public partial class Application
    {
        public ArrowHeads ArrowHeads { get; } = new ArrowHeads();
        public Window ActiveWindow => ActiveDocument?.ActiveWindow;
        public SnapPoint CreateSnapPoint(double PositionX, double PositionY) => new SnapPoint { PositionX = PositionX, PositionY = PositionY };
        /// <summary>The stand-in keeps no preferences: nothing is found.</summary>
        public object GetApplicationPreferenceValue(string PreferenceName, string PreferenceSection = null) => null;
    }

    public partial class Document
    {
        internal readonly List<DataField> DataFieldList = new List<DataField>();

        public DataFields DataFields => new DataFields(this);

        /// <summary>COM takes the unit as a plain number from late-bound callers.</summary>
        public double FromUnits(double Value, int ToUnit) => FromUnits(Value, (cdrUnit)ToUnit);

        public ShapeRange CreateShapeRangeFromArray(params object[] ShapeArray) => new ShapeRange(ShapeArray.OfType<Shape>());

        /// <summary>No renderer here: Finish writes a blank bitmap of the export's size.</summary>
        public ExportFilter ExportBitmap(string FileName, cdrFilter Filter, cdrExportRange Range = cdrExportRange.cdrCurrentPage,
            cdrImageType ImageType = cdrImageType.cdrRGBColorImage, int Width = 0, int Height = 0, int ResolutionX = 72, int ResolutionY = 72,
            cdrAntiAliasingType AntiAliasingType = cdrAntiAliasingType.cdrNormalAntiAliasing, bool Dithered = false, bool Transparent = false,
            bool UseColorProfile = true, bool MaintainLayers = false, cdrCompressionType Compression = cdrCompressionType.cdrCompressionNone,
            object PaletteOptions = null, object ExportArea = null)
        {
            // ImageType, anti-aliasing, dithering, colour profile, layers, compression, palette
            // and export area are ignored in this stub, unlike CorelDRAW, which applies them to
            // the exported image.
            double wMm, hMm;
            if (Range == cdrExportRange.cdrSelection && SelectionRange.Bounds(out double a, out double b, out double c, out double d)) { wMm = c - a; hMm = d - b; }
            else { wMm = ActivePage.WidthMm; hMm = ActivePage.HeightMm; }
            if (Width <= 0) Width = Math.Max(1, (int)Math.Round(wMm / 25.4 * ResolutionX));
            if (Height <= 0) Height = Math.Max(1, (int)Math.Round(hMm / 25.4 * ResolutionY));
            return new ExportFilter { FileName = FileName, Filter = Filter, Width = Width, Height = Height, Transparent = Transparent };
        }

        /// <summary>COM takes the enums as plain numbers from late-bound callers.</summary>
        public ExportFilter ExportBitmap(string FileName, int Filter, int Range, int ImageType, int Width, int Height, int ResolutionX, int ResolutionY,
            int AntiAliasingType, bool Dithered, bool Transparent, bool UseColorProfile, bool MaintainLayers, int Compression, object PaletteOptions = null, object ExportArea = null) =>
            ExportBitmap(FileName, (cdrFilter)Filter, (cdrExportRange)Range, (cdrImageType)ImageType, Width, Height, ResolutionX, ResolutionY,
                (cdrAntiAliasingType)AntiAliasingType, Dithered, Transparent, UseColorProfile, MaintainLayers, (cdrCompressionType)Compression, PaletteOptions, ExportArea);
    }

    public partial class Shape
    {
        internal readonly Dictionary<string, object> DataValues = new Dictionary<string, object>();

        public DataItems ObjectData => new DataItems(this);

        /// <summary>Late-bound callers pass the box by ref, as COM allows.</summary>
        public void GetBoundingBox(ref double x, ref double y, ref double Width, ref double Height, object UseOutline = null) =>
            GetBoundingBox(out x, out y, out Width, out Height, UseOutline is bool b && b);

        /// <summary>Each subpath after the first becomes its own curve shape, placed above this one.</summary>
        public void BreakApart()
        {
            if (CurveStore == null || CurveStore.SubPathList.Count < 2) return;
            var list = ParentData != null ? ParentData.Children : LayerData.ShapeList;
            int at = list.IndexOf(this);
            foreach (var sp in CurveStore.SubPathList.Skip(1).ToList())
            {
                CurveStore.SubPathList.Remove(sp);
                var c = new Curve { Doc = CurveStore.Doc };
                c.SubPathList.Add(sp.CopyTo(c));
                var piece = new Shape(cdrShapeType.cdrCurveShape, c);
                piece.Fill.CopyAssign(Fill);
                piece.Outline.CopyAssign(Outline);
                list.Insert(++at, piece);
                piece.SetOwner(LayerData, ParentData);
            }
        }
    }

    public partial class Color
    {
        int Cmyk(int i) { var c = Clone(); if (Type != cdrColorType.cdrColorCMYK) c.ConvertToCMYK(); return new[] { c.CMYKCyan, c.CMYKMagenta, c.CMYKYellow, c.CMYKBlack }[i]; }
        public int CMYKC => Cmyk(0);
        public int CMYKM => Cmyk(1);
        public int CMYKY => Cmyk(2);
        public int CMYKK => Cmyk(3);
    }

    public interface IVGSegment
    {
        SnapPoint GetPointAt(double Offset, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrParamSegmentOffset);
        void GetPointPositionAt(out double x, out double y, double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset);
    }

    public partial class Segment : IVGSegment
    {
        /// <summary>The point at curve parameter Offset (0–1), in document units.</summary>
        public SnapPoint GetPointAt(double Offset, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrParamSegmentOffset)
        {
            // OffsetType is ignored here and Offset is always read as the curve parameter, unlike
            // CorelDRAW, where the offset type can also make it an absolute or relative length
            // along the segment.
            double t = Offset, u = 1 - t;
            var (c1, c2) = EndNode.IsCurve ? (EndNode.C1, EndNode.C2) : ((StartNode.X, StartNode.Y), (EndNode.X, EndNode.Y));
            double x = u * u * u * StartNode.X + 3 * u * u * t * c1.Item1 + 3 * u * t * t * c2.Item1 + t * t * t * EndNode.X;
            double y = u * u * u * StartNode.Y + 3 * u * u * t * c1.Item2 + 3 * u * t * t * c2.Item2 + t * t * t * EndNode.Y;
            return new SnapPoint { PositionX = SubPath.Parent.D(x), PositionY = SubPath.Parent.D(y) };
        }
    }

    public partial class SnapPoint
    {
        public double PositionX { get; set; }
        public double PositionY { get; set; }
    }

    /// <summary>The installed arrowheads, numbered from 1 as CorelDRAW numbers its list.</summary>
    public partial class ArrowHeads : OneBasedList<ArrowHead>
    {
        /// <summary>
        /// The list is a fixed 30 entries in this stub, unlike CorelDRAW, whose count follows the
        /// arrowheads installed.
        /// </summary>
        public ArrowHeads() : base(Enumerable.Range(1, 30).Select(i => new ArrowHead { Index = i }).ToList()) { }
    }

    public partial class ArrowHead
    {
        public int Index { get; internal set; }
    }

    /// <summary>No view is drawn in the stand-in.</summary>
    public partial class Window
    {
        public ActiveView ActiveView { get; } = new ActiveView();
        public void Refresh() { }
    }

    public partial class ActiveView
    {
        public void ToFitSelection() { }
    }

    public partial class ExportFilter
    {
        internal string FileName;
        internal cdrFilter Filter;
        internal int Width, Height;
        internal bool Transparent;

        public void Finish()
        {
            using (var bmp = new System.Drawing.Bitmap(Width, Height))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(Transparent ? System.Drawing.Color.Transparent : System.Drawing.Color.White);
                // Every filter other than JPEG and BMP is saved as PNG in this stub, unlike
                // CorelDRAW, which writes the format its filter names.
                var format = Filter == cdrFilter.cdrJPEG ? System.Drawing.Imaging.ImageFormat.Jpeg
                    : Filter == cdrFilter.cdrBMP ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Png;
                bmp.Save(FileName, format);
            }
        }
    }

    public partial class DataFields : IEnumerable
    {
        readonly Document _doc;
        internal DataFields(Document doc) { _doc = doc; }
        public int Count => _doc.DataFieldList.Count;
        public DataField this[object IndexOrName] => IndexOrName is string n ? _doc.DataFieldList.FirstOrDefault(f => f.Name == n) : _doc.DataFieldList[Convert.ToInt32(IndexOrName) - 1];
        public IEnumerator GetEnumerator() => _doc.DataFieldList.GetEnumerator();
        public bool IsPresent(string FieldName) => _doc.DataFieldList.Any(f => f.Name == FieldName);

        /// <summary>
        /// Only the name, type and default are kept; this stub ignores the format, elements,
        /// defaults, read-only flag and width, which CorelDRAW stores with the field.
        /// </summary>
        public DataField AddEx(string Name, cdrDataType FieldType = cdrDataType.cdrDataTypeString, string DefaultValue = "", object Format = null,
            object Elements = null, object Reserved = null, bool AppDefault = false, bool DocDefault = false, bool ReadOnly = false, int Width = 0)
        {
            var f = new DataField { Name = Name, FieldType = FieldType, DefaultValue = DefaultValue };
            _doc.DataFieldList.Add(f);
            return f;
        }
    }

    public partial class DataField
    {
        public string Name { get; set; }
        public cdrDataType FieldType { get; internal set; }
        public object DefaultValue { get; set; }
    }

    /// <summary>A shape's data: one item for each field of its document.</summary>
    public partial class DataItems : OneBasedList<DataItem>
    {
        internal DataItems(Shape s) : base((s.Document?.DataFieldList ?? new List<DataField>()).Select(f => new DataItem(s, f)).ToList()) { }
    }

    public partial class DataItem
    {
        readonly Shape _shape;
        internal DataItem(Shape s, DataField f) { _shape = s; DataField = f; }
        public DataField DataField { get; }
        public object Value
        {
            get => _shape.DataValues.TryGetValue(DataField.Name, out object v) ? v : DataField.DefaultValue;
            set => _shape.DataValues[DataField.Name] = value;
        }
    }
}
