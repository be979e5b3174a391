/*
 * Holds mutable settings for tracing contours from an image, grouped as ink thresholding,
 * denoising, topology filtering, geometry and runtime limits, with defaults supplied by field
 * initializers. Callers read and write the public fields directly, and Clone gives an independent
 * copy to vary without touching the source.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using OpenCvSharp;
using SkiaSharp;

namespace Start
{
    /// <summary>
    /// As the first member, Manual is the zero value, so ThresholdMode starts as Manual in a new
    /// instance.
    /// </summary>
    public enum ContourThresholdMode { Manual, Otsu, Adaptive }

    /// <summary>
    /// 轮廓提取参数（可配置参数集）。
    /// </summary>
    internal sealed class ContourTraceOptions
    {
        // ---- 墨迹阈值 ----
        public ContourThresholdMode ThresholdMode;

        /// <summary>
        /// 融合/混合阈值：同时计算 Manual + Adaptive，并用 max(manual, adaptive) 的保守并集。
        /// 适用于 RGBA：避免纸张/暗区误判导致复刻偏移。
        /// </summary>
        public bool FuseAdaptive = false;

        /// <summary>
        /// RGBA：仅用阴影层轮廓（作为 Alpha 的替代）。
        /// 适合“纸张纹理很强”或光照分布很散时。
        /// </summary>
        public bool AlphaOnly = false;
        public bool UseAlphaAsShape = true;
        public bool InkIsDark = true;
        public int ManualThreshold = 128;

        // ---- 自适应阈值 ----
        public int AdaptiveBlockSize = 31;
        public double AdaptiveC = 5;

        // ---- 去噪 ----
        public int CloseKernel;
        public int DenoiseKernel = 3;
        /// <summary>
        /// Having no initializer, this starts at 0, as do CloseKernel, MinAreaRatio,
        /// MinHoleAreaRatio and KerfOffsetPx.
        /// </summary>
        public double MinPathPx;
        public double MinAreaPx = 8;

        // ---- 拓扑过滤 ----
        public bool OuterOnly = false;       // 去掉孔洞
        public bool DropSmallHoles = true;
        public bool Invert = false;
        public double MinAreaRatio;
        public double MinHoleAreaRatio;
        public double MinHoleAreaPx = 15;

        // ---- 几何优化 ----
        public double SimplifyPx = 1.2;
        public double EdgeCompensatePx = 0.7;
        public bool KeepSharpCorners = true;
        public double MiterLimit = 2.0;

        // ---- 自动非均匀补偿（按局部尖度）----
        public double KerfOffsetPx;
        public bool EnableDirtySplit = false;

        // ---- 运行时 ----
        public int MaxWorkingSide = 6000;
        public int NodeBudget = 6000;
        public bool EnableBezier = true;
        public double BezierSmoothness = 0.85;
        public double ArcMergePx = 1.2;
        public double SharpAngleDeg = 75;

        /// <summary>
        /// Every field is an enum, bool, int or double, so this shallow MemberwiseClone copy shares
        /// nothing with the original.
        /// </summary>
        public ContourTraceOptions Clone()
        {
            return (ContourTraceOptions)MemberwiseClone();
        }
    }
}
