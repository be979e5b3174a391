/*
 * Declares four docker-and-panel pairs that expose presets of one quick-operations panel. Each
 * docker's attribute gives a key, a title, a category, a panel type and a description, and its
 * constructor passes the same key to FeatureDockerBase. Each panel only forwards a fixed
 * QuickOpsMode to QuickOpsPanel, which picks the preset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Wf = System.Windows.Forms;
using Gd = System.Drawing;

namespace Start
{
    // -------------------------------------------------------------------
    // 快捷操作面板类族。
    // -------------------------------------------------------------------

    // None：完整面板；其余为各预设子面板
    public enum QuickOpsMode { None, Bitmap, Color, Group, Object }

    /// <summary>
    /// The key in the attribute must equal the key given to the base constructor, as in each docker
    /// here; a mismatch would split one feature across two keys.
    /// </summary>
    [StartFeature("qops_bitmap", "批量转换位图", "调整输出",
        typeof(QopsBitmapPanel), Desc = "把选中对象批量转为指定分辨率与色彩模式的位图")]
    public sealed class QopsBitmapDocker : FeatureDockerBase
    {
        public QopsBitmapDocker(object app) : base(app, "qops_bitmap") { }
    }

    [StartFeature("qops_color", "颜色转换", "调整输出",
        typeof(QopsColorPanel), Desc = "批量转换颜色模式、吸取颜色、填充与轮廓、随机颜色/渐变")]
    public sealed class QopsColorDocker : FeatureDockerBase
    {
        public QopsColorDocker(object app) : base(app, "qops_color") { }
    }

    [StartFeature("qops_group", "批量群组", "调整输出",
        typeof(QopsGroupPanel), Desc = "解至小群组 / 矩形群组 / 异形群组 / 相交群组，四选一执行")]
    public sealed class QopsGroupDocker : FeatureDockerBase
    {
        public QopsGroupDocker(object app) : base(app, "qops_group") { }
    }

    [StartFeature("qops_object", "对象转换", "调整输出",
        typeof(QopsObjectPanel), Desc = "轮廓转实体、批量转曲、闭合路径、PowerClip、去除效果")]
    public sealed class QopsObjectDocker : FeatureDockerBase
    {
        public QopsObjectDocker(object app) : base(app, "qops_object") { }
    }

    /// <summary>
    /// The panels differ only in the mode they pass; None, the full panel, has no subclass in this
    /// set.
    /// </summary>
    public sealed class QopsBitmapPanel : QuickOpsPanel
    {
        public QopsBitmapPanel(object app) : base(app, QuickOpsMode.Bitmap) { }
    }

    public sealed class QopsColorPanel : QuickOpsPanel
    {
        public QopsColorPanel(object app) : base(app, QuickOpsMode.Color) { }
    }

    public sealed class QopsGroupPanel : QuickOpsPanel
    {
        public QopsGroupPanel(object app) : base(app, QuickOpsMode.Group) { }
    }

    public sealed class QopsObjectPanel : QuickOpsPanel
    {
        public QopsObjectPanel(object app) : base(app, QuickOpsMode.Object) { }
    }
}
