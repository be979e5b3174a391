/*
 * Enumerations shared by the drawing-host code. CdrCap is a flag set whose single-bit values
 * combine into one capability mask for a host version, for example FromUnits | CqlFind = 1 + 512 =
 * 513, and are tested with bitwise AND. The other enums list risk levels, host kinds, fill kinds,
 * support levels and linear dimension directions.
 */
using System;

namespace Start.Core.Cdr
{
    /// <summary>CDR 能力位（按主版本给出，见 CdrCapTable）。</summary>
    [Flags]
    public enum CdrCap
    {
        FromUnits = 1 << 0,
        GetBoundingBox4 = 1 << 1,
        SnapPointItem = 1 << 2,
        DataFieldsDoc = 1 << 3,
        DataItemValue = 1 << 4,
        ExportBitmap16 = 1 << 5,
        StorySize = 1 << 6,
        ActiveWindowRefresh = 1 << 7,
        CreateSelection = 1 << 8,
        CqlFind = 1 << 9,
        NativeDimension = 1 << 10,
        GetPointAt = 1 << 11,
        PreferenceApi = 1 << 12,
        GetBoundingBox0 = 1 << 13,
        SnapPointBBox = 1 << 14,
        /// <summary>
        /// The highest bit is 1 &lt;&lt; 15 = 32768, so all 16 flags fit well within an int.
        /// </summary>
        ActiveViewRefresh = 1 << 15
    }

    /// <summary>功能风险等级。</summary>
    public enum CdrFeatureRisk
    {
        Low,
        High
    }

    /// <summary>宿主来源：COM 晚绑定或插件传入的 app。</summary>
    public enum CdrHostKind
    {
        ComLateBind,
        Addon2025
    }

    /// <summary>填充种类。</summary>
    public enum CdrFillKind
    {
        None,
        Uniform,
        Other
    }

    /// <summary>版本支持级别。</summary>
    public enum CdrSupportLevel
    {
        Unknown,
        Stable,
        Compat,
        Experimental
    }

    /// <summary>线性标注方向（0 水平，1 垂直，2 倾斜）。</summary>
    public enum CdrDimensionKind
    {
        /// <summary>
        /// Explicit values keep the 0, 1, 2 mapping fixed for casts to and from int.
        /// </summary>
        Horizontal = 0,
        Vertical = 1,
        Slanted = 2
    }
}
