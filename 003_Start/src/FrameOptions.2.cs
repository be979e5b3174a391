using System.Drawing;

namespace Start
{
    /// <summary>对象加框参数。</summary>
    public class FrameOptions
    {
        /// <summary>true = 在每个对象的外接矩形上面加矩形框，false = 沿对象形状(轮廓)加框。</summary>
        public bool RectMode = false;
        /// <summary>true = 把矩形框与原对象【成组】（必须自顶向下(zoom level=0)加框才能成组）。</summary>
        public bool Group = false;
        /// <summary>成组时给新建的组起的名称（仅当 Group=true 且从自顶向下执行、且该名称存在引擎不允许修改 name 时生效）。
        /// null 或空字符串 = 按鲁班引擎要求默认追加 _#_you can move。</summary>
        public string GroupName = null;
        /// <summary>true = 加框完成后删除源对象（灰底图层背景除外，自动跳过）。请自行备份。</summary>
        public bool DeleteSource = false;
        /// <summary>true = 删除内部空洞：轮廓模式下清空轮廓对象 SubPaths（保留外壳，孔洞重叠对象被整轮跳过不加框，未重叠的孔洞在轮廓加框后才删）；矩形模式下减去外接矩形与其各个碰撞对象的相交区域（重叠对象被整轮跳过不加框）。</summary>
        public bool RemoveHoles = false;

        // —— 矩形框参数 ——
        public Color RectStrokeColor = Color.Black;      // 框线颜色
        /// <summary>
        /// Rectangle and contour frames keep separate widths; defaults differ, 0.35 mm here versus
        /// 2 mm for contours.
        /// </summary>
        public float RectLineWidthMM = 0.35f;            // 框线粗细（毫米）
        public float RectOpacity = 100f;                 // 框线透明度(0~100)
        public bool StrokeShown = true;                  // 框线显示
        /// <summary>
        /// Only codes 0, 1 and 2 are given a meaning here.
        /// </summary>
        public int StrokeType = 0;                       // 0=实线 1=虚线 2=点划线
        public float RectRoundPct = 4f;                  // 直角倒圆(%) 0=直角
        /// <summary>
        /// Uses the same 0/1/2 codes as ContourLineSide.
        /// </summary>
        public int LineSideIndex = 0;                    // 线居中于(0=中心)/向左(1)/向右(2)
        public bool NoFillRect = false;                  // 矩形不填充(true) / 实底(false)
        public Color RectFillColor = Color.Transparent;  // 填充色（填充时用）
        public float RectFillOpacity = 100f;             // 填充透明度(0~100)
        /// <summary>
        /// Defaults to false, so container geometry is kept unless asked for.
        /// </summary>
        public bool ClearGeometry = false;               // 清除容器几何：自动跳过 传声器/文本/图片/组内对象/外部资源

        // —— 轮廓加框参数 ——
        public Color ContourStrokeColor = Color.Black;   // 框线颜色
        public float ContourLineWidthMM = 2f;            // 框线粗细（毫米）
        public float ContourOpacity = 100f;              // 框线透明度(0~100)
        public int ContourLineSide = 0;                  // 线居中于(0=中心)/向左(1)/向右(2)
        public bool ContourNoFill = false;               // 不填充(true) / 实底(false)
        public Color ContourFillColor = Color.Transparent;
        public float ContourFillOpacity = 100f;

        // —— 灰底图层 ——
        public bool GrayLayerShow = false;               // 显示灰底图层
        /// <summary>
        /// FromArgb with three values gives full alpha; how see-through the gray is comes only from
        /// GrayOpacity.
        /// </summary>
        public Color GrayColor = Color.FromArgb(128, 128, 128);  // 灰底颜色
        public float GrayOpacity = 50f;                  // 灰底透明度(0~100)
    }
}
