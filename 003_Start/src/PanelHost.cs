using System;

namespace Start
{
    /// <summary>
    /// 承载当前要显示的功能面板。
    /// 切换功能 = 改 Current + 触发 Changed。
    /// </summary>
    public static class PanelHost
    {
        public static string CurrentTag = "select_same";

        public static event Action Changed;

        public static void SetTag(string tag)
        {
            CurrentTag = tag;
            // Copied to a local before the null check. The event is raised even when the tag is
            // unchanged.
            Action h = Changed;
            if (h != null) h();
        }
    }
}
