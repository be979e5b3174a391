/*
 * Plain mutable settings holder for building a frame, either a rectangle or a contour offset, with
 * outline and fill colours given as RGB or CMYK.
 */
using System.Drawing;

namespace Start
{
    public class FrameOptions
    {
        /// <summary>
        /// The corner codes differ from ContourCorner, where 0 means rounded rather than square.
        /// </summary>
        public int RectCorner; // 0=直角,1=圆角,2=倒角
        public bool RectMode = true; // true=固定四边, false=指定框
        public double L = 1, R = 1, T = 1, B = 1; // 四边留白 mm
        public double RectRadius = 0; // 外框圆角
        public bool Overall = false; // 整体
        public bool Group = false; // 组
        public int ContourCorner; // 0=圆角,1=尖角,2=倒角
        public double ContourOffset = 1; // 轮廓边距 mm
        public bool RemoveHoles = false; // 排除内孔
        public bool DeleteSource = false; // 删除原图形
        public bool FrameAfter = false; // 生成后框选
        public double FrameAfterDist = 1; // 框选距离 mm
        public bool NoFill = false;
        public bool NoOutline = false;
        public Color Outline = Color.Black;
        /// <summary>
        /// Default fill is opaque white, with alpha and RGB all 255.
        /// </summary>
        public Color Fill = Color.FromArgb(255, 255, 255, 255);
        public bool OutlineIsCmyk = false;
        /// <summary>
        /// Every CMYK component starts at 0.
        /// </summary>
        public double OutlineC = 0, OutlineM = 0, OutlineY = 0, OutlineK = 0;
        public bool FillIsCmyk = false;
        public double FillC = 0, FillM = 0, FillY = 0, FillK = 0; // 白色默认(K=0)
    }
}
