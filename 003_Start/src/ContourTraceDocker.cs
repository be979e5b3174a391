/*
 * Declares the contour-trace feature docker: the attribute supplies its id, title, group and panel
 * type, and the constructor passes the host app to the base class.
 */
using System.Windows;
using System.Windows.Controls;

namespace Start
{
    /// <summary>
    /// 把位图的边缘描成闭合折线轮廓，紧贴边缘、保留尖角。
    /// 面板为 ContourTracePanel，归入 "矢量工具" 分组。
    /// </summary>
    [StartFeature("contour_trace", "轮廓描摹",
        "矢量工具", typeof(ContourTracePanel),
        Desc = "把位图边缘描成闭合折线轮廓，紧贴边缘、保留尖角，用于毛笔字 / Logo / 刀板雕刻。")]
    public sealed class ContourTraceDocker : FeatureDockerBase
    {
        /// <summary>
        /// The id string passed to the base matches the first argument of the StartFeature
        /// attribute above.
        /// </summary>
        public ContourTraceDocker(object app) : base(app, "contour_trace") { }
    }
}
