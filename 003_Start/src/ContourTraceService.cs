/*
 * Wraps the contour-tracing pipeline behind static entry points: a Xara bitmap shape is turned
 * into BMP or PNG bytes, the bytes are analysed by ContourTraceEngine, the result is drawn as a
 * Skia preview or added to the document through ContourTraceCdr, and it can be summarised as text.
 * Analysis first makes sure the native OpenCV library can be reached, and the outcome of that
 * check is cached in one shared field. Callers are expected to pass the same encoded bytes and the
 * same options instance from Analyze to BuildPreview and ApplyToDocument. Diagnostic dumps are
 * written only when PixelDiag is enabled, and any failure while writing them is ignored.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Start
{
    /// <summary>
    /// 轮廓描摹 · 服务层：把算法链路「编码像素 → 分析 → 预览 → 应用到文档 → 测量」打成几个稳定 API。
    ///
    /// 用法示意：
    ///   var enc  = ContourTraceService.EncodeFromShape(shape);                    // BMP 字节
    ///   var opt  = new ContourTraceOptions();
    ///   var r    = ContourTraceService.Analyze(enc, opt);                          // 解读 r.Warnings
    ///   var prv  = ContourTraceService.BuildPreview(enc, r, opt);                  // 叠在位图上的 SKBitmap
    ///   var rep  = ContourTraceService.ApplyToDocument(app, doc, shape, r, opt);   // 造矢量
    ///   string m = ContourTraceService.MeasureText(shape);                         // 读位图对象的测量结果
    /// </summary>
    internal static class ContourTraceService
    {
        /// <summary>
        /// The result is cached for the life of the process, so once a load has failed (-1) later
        /// calls return false straight away and never try again.
        /// </summary>
        private static int _nativeState; // 0 未试 / 1 可用 / -1 不可用

        /// <summary>
        /// This is the Win32 loader, declared here so the x86 native library can be loaded by its
        /// full path instead of relying on the default DLL search.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Returns whether OpenCV's native side may be used, deciding this only once per process.
        /// </summary>
        private static bool EnsureNative()
        {
            if (_nativeState != 0) return _nativeState > 0;
            // A 64-bit process is marked usable without any check; only 32-bit hosts go through
            // the explicit preload below.
            if (IntPtr.Size == 8) { _nativeState = 1; return true; }
            string asmDir = null;
            // Assembly.Location can throw or be empty, for example for an assembly loaded from
            // bytes, and both cases end as "unavailable".
            try { asmDir = Path.GetDirectoryName(typeof(ContourTraceService).Assembly.Location); } catch { }
            if (string.IsNullOrEmpty(asmDir)) { _nativeState = -1; return false; }
            var path = Path.Combine(asmDir, Path.Combine("x86", "OpenCvSharpExtern.dll"));
            if (!File.Exists(path)) { _nativeState = -1; return false; }
            try
            {
                // Loading by full path keeps the module in the process, so later calls into it use
                // this copy; a zero handle means the load failed.
                if (LoadLibrary(path) == IntPtr.Zero) { _nativeState = -1; return false; }
            }
            catch { _nativeState = -1; return false; }
            _nativeState = 1;
            return true;
        }

        // ---------------- 编码 ----------------

        /// <summary>把 ARGB 像素编码成 BMP 字节；argb 长度须不少于 width*height。</summary>
        public static byte[] EncodeArgb(int[] argb, int width, int height)
        {
            // Each int is packed as 0xAARRGGBB, and the width*height check guarantees that
            // argb[y*width + x] stays in range.
            if (argb == null) throw new ArgumentNullException(nameof(argb));
            if (width <= 0 || height <= 0) throw new ArgumentException("图片尺寸无效。");
            if (argb.Length < width * height) throw new ArgumentException("像素数组长度不足。");
            using (var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                                      System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                      System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // At 32 bits per pixel the stride is width*4, so one reused row buffer of
                    // stride bytes holds a whole scan line.
                    int stride = Math.Abs(bd.Stride);
                    var row = new byte[stride];
                    for (int y = 0; y < height; y++)
                    {
                        int r0 = y * width;
                        for (int x = 0; x < width; x++)
                        {
                            int p = argb[r0 + x];
                            int o = x * 4;
                            // The bytes are written in B, G, R, A order, which is the memory
                            // layout of Format32bppArgb; for example p = 0x80FF0000 becomes 00 00
                            // FF 80.
                            row[o] = (byte)(p & 0xFF);           // B
                            row[o + 1] = (byte)((p >> 8) & 0xFF);  // G
                            row[o + 2] = (byte)((p >> 16) & 0xFF);  // R
                            row[o + 3] = (byte)((p >> 24) & 0xFF);  // A
                        }
                        // The offset is computed from the signed Stride, so this also works for
                        // bottom-up layouts, while the length copied uses the absolute value.
                        System.Runtime.InteropServices.Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, stride);
                    }
                }
                finally { bmp.UnlockBits(bd); }
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>从 Xara 位图**几何对象**编码出可分析的 BMP 字节。</summary>
        public static byte[] EncodeFromShape(object shape)
        {
            bool hasAlpha;
            // hasAlpha is discarded; callers that need it should use the overload with the out
            // parameter.
            return EncodeFromShape(shape, out hasAlpha);
        }

        /// <summary>从位图几何对象编码出 PNG 字节（保留 straight alpha）；hasAlpha 取自源像素。</summary>
        public static byte[] EncodeAlphaFromShape(object shape, out bool hasAlpha)
        {
            var px = BitmapPixels.FromShape(shape);
            hasAlpha = px.HasAlpha;
            // PNG is used here instead of BMP so the alpha channel comes through; the pixels are
            // packed exactly as in EncodeArgb.
            var encoded = EncodePngArgb(px.Pixels, px.Width, px.Height);
            // The diagnostic dump sits in its own try block so a missing directory or a write
            // error never stops the bytes from being returned.
            try
            {
                if (PixelDiag.Enabled)
                {
                    var dir = @"D:\Start\tools\diag";
                    File.WriteAllBytes(Path.Combine(dir, "encoded-alpha.png"), encoded);
                    PixelDiag.Note($"encoded-alpha {px.Width}x{px.Height} alpha={px.HasAlpha} bytes={encoded.Length}");
                }
            }
            catch { }
            return encoded;
        }

        /// <summary>ARGB 像素编 PNG（Format32bppArgb 按 A 解释、保留 straight alpha）——同 EncodeArgb 的
        /// stride/BGRA 编组，`Format=Png`。</summary>
        public static byte[] EncodePngArgb(int[] argb, int width, int height)
        {
            if (argb == null) throw new ArgumentNullException("argb");
            if (width <= 0 || height <= 0) throw new ArgumentException("图片尺寸无效。");
            if (argb.Length < width * height) throw new ArgumentException("像素数组长度不足。");
            using (var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                                      System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                      System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    int stride = Math.Abs(bd.Stride);
                    var row = new byte[stride];
                    for (int y = 0; y < height; y++)
                    {
                        int r0 = y * width;
                        for (int x = 0; x < width; x++)
                        {
                            int p = argb[r0 + x];
                            int o = x * 4;
                            row[o] = (byte)(p & 0xFF);           // B
                            row[o + 1] = (byte)((p >> 8) & 0xFF);  // G
                            row[o + 2] = (byte)((p >> 16) & 0xFF);  // R
                            row[o + 3] = (byte)((p >> 24) & 0xFF);  // A
                        }
                        System.Runtime.InteropServices.Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, stride);
                    }
                }
                finally { bmp.UnlockBits(bd); }
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>从位图几何对象编码出 BMP 字节；hasAlpha 取自源像素。诊断开启时另存编出的字节与像素。</summary>
        public static byte[] EncodeFromShape(object shape, out bool hasAlpha)
        {
            // The same pixels are encoded to BMP; with diagnostics on, both the encoded bytes and
            // a PNG of the source pixels are saved so the two can be compared.
            var pix = BitmapPixels.FromShape(shape);
            hasAlpha = pix.HasAlpha;
            var encoded = EncodeArgb(pix.Pixels, pix.Width, pix.Height);
            try
            {
                if (PixelDiag.Enabled)
                {
                    var dir = @"D:\Start\tools\diag";
                    File.WriteAllBytes(Path.Combine(dir, "encoded.bmp"), encoded);
                    pix.SavePng(Path.Combine(dir, "encoded.png"), false); // 编后像素面孔
                    PixelDiag.Note($"encoded {pix.Width}x{pix.Height} alpha={pix.HasAlpha} bytes={encoded.Length}");
                }
            }
            catch { }
            return encoded;
        }

        // ---------------- 分析 ----------------

        /// <summary>
        /// 描摹分析（纯算法；返回 <see cref="ContourTraceResult"/>，含诊断/层/几何/警告）。
        /// options 为 null 时用默认参数 <c>new ContourTraceOptions()</c>。
        /// </summary>
        public static ContourTraceResult Analyze(byte[] encoded, ContourTraceOptions options)
        {
            // A generic Exception is raised before the engine is touched, so a missing native
            // library shows up as a readable message rather than a failure inside OpenCV.
            if (!EnsureNative()) throw new Exception("OpenCV 原生库不可用（32 位宿主缺 x86\\OpenCvSharpExtern.dll）。");
            return ContourTraceEngine.Run(encoded, options ?? new ContourTraceOptions());
        }

        /// <summary>异步版：线程池里跑，不阻塞 UI。</summary>
        public static Task<ContourTraceResult> AnalyzeAsync(byte[] encoded, ContourTraceOptions options,
            CancellationToken token = default(CancellationToken))
        {
            // The token is checked only before the work starts and is passed to Task.Run; once
            // Analyze is running, cancelling does not interrupt it.
            return Task.Run(() => { token.ThrowIfCancellationRequested(); return Analyze(encoded, options); }, token);
        }

        // ---------------- 预览（png 交执行器脚本自取，不依赖 System.Windows.Media.Imaging） ----------------

        /// <summary>
        /// 把描摹结果叠在编码过的位图上。
        /// 返回 SKBitmap（调用方用 <see cref="PreviewToPng"/> 取 png 字节）。
        /// <paramref name="opt"/> 须与做出 <paramref name="result"/> 的那套**同一份实体**。
        /// </summary>
        public static SkiaSharp.SKBitmap BuildPreview(byte[] encoded, ContourTraceResult result, ContourTraceOptions opt, ContourPreviewStyle style = null)
        {
            // The argument order changes here: Render takes style before opt, and a null style is
            // passed through unchanged.
            return ContourTracePreview.Render(encoded, result, style, opt);
        }

        /// <summary>把预览 SKBitmap 编码成 PNG 字节（调用方自己写盘）；null 返回 null。</summary>
        public static byte[] PreviewToPng(SkiaSharp.SKBitmap bmp)
        {
            if (bmp == null) return null;
            // The bitmap is wrapped in an SKImage so it can be encoded; both wrappers are disposed
            // while the caller keeps ownership of bmp.
            using (var img = SkiaSharp.SKImage.FromBitmap(bmp))
            using (var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                return data.ToArray();
        }

        // ---------------- 应用到文档 ----------------

        /// <summary>
        /// 先测量位图对象，再把描摹结果加进位图所在图层；位图被旋转或宽高比被改过时抛出。
        /// </summary>
        public static ContourTraceCdr.ApplyReport ApplyToDocument(object app, object doc, object shape,
            ContourTraceResult result, ContourTraceOptions opt, bool fill = false, double outlineWidth = 0.01)
        {
            // 位图被旋转或宽高比被改过时外框映射会偏，先拦下。
            var measure = ContourTraceCdr.Measure(shape);
            // Transformed is converted with Convert.ToBoolean because Measure may return it as a
            // boxed or dynamic value; when it is true nothing is created.
            if (Convert.ToBoolean(measure.Transformed))
                throw new Exception("位图被旋转或宽高比被改过，外框映射会偏。请先把位图转正、恢复等比再描摹。");
            // The shape's Layer is read through dynamic binding, so the new vectors go into the
            // same layer as the bitmap, and they are placed using the measurement taken just
            // above.
            return ContourTraceCdr.Apply(app, doc, ((dynamic)shape).Layer, measure, result, fill, outlineWidth, opt);
        }

        // ---------------- 测量 ----------------

        /// <summary>测量文档里那块位图对象；异常转成一行说明。</summary>
        public static string MeasureText(object shape)
        {
            // This never lets a measurement exception escape; the message is returned as text with
            // a prefix instead.
            try { return ContourTraceCdr.Measure(shape).Diagnostic; }
            catch (Exception ex) { return "测量失败：" + ex.Message; }
        }

        /// <summary>把结果折成一行可读摘要（组数/孔数/节点/耗时/丢弃数），警告另起行。</summary>
        public static string Describe(ContourTraceResult r)
        {
            if (r == null) return "";
            var parts = new List<string>();
            // Example: three groups with 1, 0 and 2 holes give "图形 3 · 孔 3 · 节点 N · 耗时 Tms", while
            // the hole, speck and white-spot counts are left out whenever they are zero.
            parts.Add("图形 " + r.Groups.Count);
            int holes = 0;
            foreach (var g in r.Groups) holes += g.Holes.Count;
            if (holes > 0) parts.Add("孔 " + holes);
            parts.Add("节点 " + r.NodeCount);
            parts.Add("耗时 " + r.ElapsedMs + "ms");
            if (r.DroppedHoleCount > 0) parts.Add("剔除白斑 " + r.DroppedHoleCount);
            if (r.DroppedSpeckCount > 0) parts.Add("剔除碎点 " + r.DroppedSpeckCount);
            var head = string.Join(" · ", parts);
            // Each warning is appended on its own line after the summary, and a result with no
            // warnings returns the summary line alone.
            return r.Warnings.Count == 0 ? head : head + "\n" + string.Join("\n", r.Warnings);
        }
    }
}
