using System;
using System.Collections.Generic;

namespace Start.Core.Cdr
{
    /// <summary>
    /// CorelDRAW 访问层：CdrEarlyAdapter（interop）与 CdrLateAdapter（dynamic）各实现一份。
    /// </summary>
    public interface ICdrAdapter
    {
        CdrHostInfo Host { get; }
        CdrCapabilities Capabilities { get; }
        bool IsAvailable { get; }

        object GetActiveDocument();
        object GetActiveLayer();
        object GetActiveSelection();
        int GetSelectionCount();
        object GetDocumentShapes();
        object GetPageShapes(object page);
        int GetShapeCount(object shapes);
        object GetShapeByIndex(object shapes, int index);

        CdrShapeInfo GetShapeInfo(object shape);
        CdrRect GetBoundingBox(object shape);
        bool IsShapeGroup(object shape);
        void SetShapeSize(object shape, double w, double h);
        void SetShapePosition(object shape, double x, double y);
        void MoveShape(object shape, double dx, double dy);
        void RotateShape(object shape, double angle);
        void StretchShape(object shape, double sx, double sy);
        void DuplicateShape(object shape);
        double ToMm(object docOrShape, double value);

        CdrFillInfo GetFillInfo(object shape);
        void ApplyUniformFill(object shape, CdrColor color);
        void ApplyNoFill(object shape);
        CdrOutlineInfo GetOutlineInfo(object shape);
        void SetOutline(object shape, double width, CdrColor color, bool enabled);
        void SetNoOutline(object shape);

        void ConvertToCurves(object shape);
        CdrCurveInfo GetCurveInfo(object shape);
        void SetNodePosition(object shape, int nodeIndex, double x, double y);
        double GetCurvePointParam(object shape, double t);
        int GetSubPathCount(object shape);
        int GetSegmentCount(object shape, int subPathIndex);

        object CreateShapeRange(object[] shapes);
        object GroupShapes(object[] shapes);
        object CombineShapes(object[] shapes);
        void Ungroup(object group);
        void BreakApart(object shape);
        object GetSnapPoint(object shape, int index);
        object CreateDimension(object shape, CdrDimensionKind kind, double offset);

        void ExportBitmap(object rangeOrShape, string path, int widthPx, int heightPx, CdrExportOptions opts);
        void SetStoryFontSize(object textShape, double pt);

        bool DataFieldExists(object doc, string name);
        void DefineDataField(object doc, string name, string defaultValue);
        string ReadDataField(object shape, string name);
        void WriteDataField(object shape, string name, string value);
        List<CdrDataField> ListDataFields(object shape);
        List<object> FindMatches(object doc, CdrMatchCriteria criteria, out bool usedCql);

        IDisposable BeginCommandGroup(string name);
        int GetPreferenceValue(string name, int defaultValue);
        void ToFitSelection();
        void Refresh();
    }
}
