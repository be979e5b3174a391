/*
 * Holds dimension-drawing settings as public fields with defaults, and can copy itself so one set
 * can change without altering another.
 */
namespace Start;

public class DimensionOptions {
    public int Anchor = 4;
    public double FontSize = 20;
    public string LineWidthKey = "细线";
    public double LineWidthPt = 0.2;
    /// <summary>
    /// Only ColorG has an initializer; ColorR and ColorB start at zero.
    /// </summary>
    public byte ColorR, ColorG = 200, ColorB;
    public int Precision = 2;
    public int DimUnit = 1;
    public string Prefix = "";
    public string Suffix = "";
    public bool FontUnitMm;
    public bool ShowUnit = true;
    public int ArrowStyle = 1;
    public double ArrowSize = 2.5;
    public bool CenterText = true;
    public double AutoFontRatio = 3;
    public double Gap;
    public int TextPlacement;
    public double LabelGap;
    public double AnchorGap;
    public double Overhang;
    public bool HorizontalText;
    public bool BoxText;
    public bool LinkSize;
    public bool PosUnify;
    public bool BreakDim;
    public bool AutoFont;
    public bool RandomColor;
    public bool SmartAvoid;
    public SpacingKind Spacing;
    public SelfDrawUnit DrawUnit;

    /// <summary>
    /// A shallow copy: if SpacingKind or SelfDrawUnit is a reference type, the clone shares that
    /// object.
    /// </summary>
    public DimensionOptions Clone() => (DimensionOptions)MemberwiseClone();
}
