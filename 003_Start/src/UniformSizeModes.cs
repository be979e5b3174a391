namespace Start
{
    /// <summary>统一尺寸：只改宽、只改高、宽高都改、等比。</summary>
    public enum SizeMatchMode { Width, Height, Both, Proportional }

    /// <summary>取整方式：四舍五入（面板称 Near）、向下、向上。</summary>
    public enum SizeRoundMode { Round = 0, Near = Round, Floor, Ceil }
}
