/*
 * Plain data types that carry values read from a CDR host: host version details, colors, shape
 * geometry, rectangles, fill and outline state, curve nodes, export settings, data fields and
 * search criteria for matching shapes. They hold no references to one another apart from CdrColor,
 * which is embedded by value in the fill, outline and criteria types. Logic is limited to ToString
 * formatting, the two color factories and the computed rectangle size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Start.Core.Cdr {

/// <summary>CDR 版本信息。</summary>
public sealed class CdrHostInfo {
    public CdrHostKind Kind { get; set; }
    public string ProgId { get; set; }
    public string Version { get; set; }
    public int MajorVersion { get; set; }
    public bool Is64Bit { get; set; }
    public override string ToString() {
        return string.Format("{0} (ProgID={1}, Ver={2})", Kind, ProgId, Version);
    }
}

/// <summary>CDR 颜色 — 基于官方 "CdrColor 对象" + CdrUniformColorModel。</summary>
public struct CdrColor {
    /// <summary>
    /// False marks the absence of a color; a default-constructed CdrColor has it false, so it
    /// matches None.
    /// </summary>
    public bool HasValue;
    /// <summary>false = RGB, true = CMYK。</summary>
    public bool UseCmyk;
    /// <summary>
    /// Both channel sets always exist, and UseCmyk decides which one is meaningful; the unused set
    /// stays zero.
    /// </summary>
    public int C, M, Y, K;  // CMYK: 0-100
    public int R, G, B;     // RGB: 0-255

    /// <summary>
    /// Same as default(CdrColor), which makes every field zero or false.
    /// </summary>
    public static readonly CdrColor None = new CdrColor { HasValue = false };

    /// <summary>
    /// Values are stored exactly as passed, with no clamping to the 0-100 range.
    /// </summary>
    public static CdrColor FromCmyk(int c, int m, int y, int k) {
        CdrColor cc = new CdrColor();
        cc.HasValue = true;
        cc.UseCmyk = true;
        cc.C = c; cc.M = m; cc.Y = y; cc.K = k;
        return cc;
    }

    /// <summary>
    /// Values are stored as passed, with no clamping to 0-255; the CMYK fields stay zero.
    /// </summary>
    public static CdrColor FromRgb(int r, int g, int b) {
        CdrColor cc = new CdrColor();
        cc.HasValue = true;
        cc.UseCmyk = false;
        cc.R = r; cc.G = g; cc.B = b;
        return cc;
    }

    public override string ToString() {
        // Only UseCmyk is checked, not HasValue, so None prints as "RGB(0,0,0)".
        if (!UseCmyk) {
            return "RGB(" + R + "," + G + "," + B + ")";
        }
        return "CMYK(" + C + "," + M + "," + Y + "," + K + ")";
    }
}

/// <summary>CDR 形状尺寸与位置 — 基于官方 Shape 对象。</summary>
public sealed class CdrShapeInfo {
    public double Width;
    public double Height;
    public double PosX;
    public double PosY;
    public double CenterX;
    public double CenterY;
    public double Rotation;
    /// <summary>CdrShapeProp 枚举值。</summary>
    public int ShapeType;
    public bool HasFill;
    public bool HasOutline;
    public bool IsGroup;
    public int NodeCount;
    public double CurveLength;
    public override string ToString() {
        // Size and position use two decimals and rotation one, e.g. Rotation 12.345 prints as
        // 12.3; the flags and counts are left out.
        return string.Format("W={0:F2} H={1:F2} X={2:F2} Y={3:F2} Rot={4:F1}", Width, Height, PosX, PosY, Rotation);
    }
}

/// <summary>CDR 矩形区域（X1/Y1 左下 → X2/Y2 右上）。</summary>
public struct CdrRect {
    public double X1, Y1, X2, Y2;
    /// <summary>
    /// Plain difference of the corners, so swapped corners give a negative size, e.g. X1=10 and
    /// X2=4 give -6.
    /// </summary>
    public double Width { get { return X2 - X1; } }
    public double Height { get { return Y2 - Y1; } }
    public override string ToString() {
        return string.Format("({0:F2},{1:F2})-({2:F2},{3:F2})", X1, Y1, X2, Y2);
    }
}

/// <summary>填充种类 — 基于 CdrFillStatus。</summary>
public sealed class CdrFillInfo {
    public CdrFillKind Kind;
    public CdrColor Color;
}

/// <summary>轮廓种类 — 基于 CdrOutlineStatus + CdrOutline.Width。</summary>
public sealed class CdrOutlineInfo {
    public bool HasOutline;
    public double Width;
    public CdrColor Color;
}

/// <summary>曲线分析结果 — 基于 CdrCurve 对象 + CdrCurveSegment。</summary>
public sealed class CdrCurveInfo {
    public double Length;
    public int NodeCount;       // CdrSubPath.Nodes.Count
    public int SubPathCount;    // CdrCurve.SubPaths.Count
    public List<CdrNodeInfo> Nodes = new List<CdrNodeInfo>();
}

/// <summary>曲线节点信息。</summary>
public sealed class CdrNodeInfo {
    public double X;
    public double Y;
    public int Type;
}

/// <summary>导出选项。</summary>
public sealed class CdrExportOptions {
    public bool Transparent;
    public int Compression;
    /// <summary>
    /// Field initializers make a new instance target the selection at 300 DPI unless the caller
    /// changes these values.
    /// </summary>
    public bool UseSelection = true;
    public int Dpi = 300;
}

/// <summary>数据字段信息 — 基于 CdrDataField。</summary>
public sealed class CdrDataField {
    public string Name;
    public string Value;
    public bool Exists;
}

/// <summary>印章检索的复杂条件。</summary>
public sealed class CdrMatchCriteria {
    public bool MatchType;
    public int ShapeType;
    public bool MatchFillColor;
    public CdrColor FillColor;
    public bool MatchOutlineColor;
    public CdrColor OutlineColor;
    public bool MatchWidth;
    public double Width;
    public double Height;
    public bool MatchNoFill;
    public bool MatchNoOutline;
    public bool IncludeGroups;
}
}
