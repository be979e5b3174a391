/*
 * Names the alignment and distribution actions and the spacing unit; MM is 0 and CM follows as 1.
 */
namespace Start
{
    /// <summary>对齐与分布的各个动作（AlignDistributeService.Run）。</summary>
    public enum AlignMode
    {
        GridAlign, StepLeft, StepRight, StepUp, StepDown, StepTL, StepTR, StepBL, StepBR,
        HDistribute, VDistribute, HLeftRight, VTopBottom, HEven, VEven, HBigSmall, VBigSmall,
        BatchCenter, QuickArray, AlignAngle, Reset
    }

    /// <summary>间距单位：毫米或厘米。</summary>
    public enum AlignUnit { MM = 0, CM }
}
