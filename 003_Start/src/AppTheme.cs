namespace Start
{
    /// <summary>界面主题，跟随 CorelDRAW 的明暗（ThemeManager 默认 Black）。</summary>
    public enum AppTheme
    {
        Lightest,
        Medium,
        Dark,
        Black
    }
}
