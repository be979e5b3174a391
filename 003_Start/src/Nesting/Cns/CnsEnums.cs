namespace Start.Nesting.Cns
{
    /// <summary>放置原点；顺序同面板 OriginCN。</summary>
    internal enum CnsOrigin
    {
        TopLeft,
        BottomLeft,
        TopRight,
        BottomRight,
        MinimizeArea,
        MinimizeXThenY,
        MinimizeYThenX,
        IntelligentMinimizeX,
        IntelligentMinimizeY
    }

    /// <summary>排料目标；顺序同面板 ObjectiveCN。</summary>
    internal enum CnsObjective
    {
        MinimizeArea,
        MinimizeXThenY,
        MinimizeYThenX
    }

    /// <summary>最佳结果停止方式；顺序同面板 BestResultCN。</summary>
    internal enum CnsBestResult
    {
        StopSlow,
        DoNotStop,
        StopFast
    }
}
