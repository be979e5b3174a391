using System;

namespace Start.Core.Cdr
{
    /// <summary>
    /// CorelDRAW COM 어댑터 — Late Binding(dynamic)으로 CorelDRAW COM 객체 조작.
    /// </summary>
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        // ────────────────────────────────────────────
        // ICdrAdapter 구현
        // ────────────────────────────────────────────

        /// <summary>선택 객체의 Fill을 "없음"으로 변경 (Macros: SetNoFill)</summary>
        public void ApplyNoFill(object shape)
        {
            // A failure leaves the fill unchanged and is never reported to the caller.
            try { ((dynamic)shape).Fill.ApplyNoFill(); }
            catch { /* 오류 무시 */ }
        }

        /// <summary>
        /// 선택 객체의 Outline 정보 조회.
        /// Width와 Outline 색상의 CMYK 정수 값을 읽음.
        /// </summary>
        public CdrOutlineInfo GetOutlineInfo(object shape)
        {
            var info = new CdrOutlineInfo();
            dynamic d = shape;
            // Any exception while reading width or colour leaves HasOutline false, even when Width
            // was already filled in.
            try
            {
                double w = (double)d.Outline.Width;
                info.HasOutline = true;
                info.Width = w;

                dynamic col = d.Outline.Color;
                // Each CMYK channel is read as an integer and passed to CdrColor.FromCmyk
                // unchanged.
                int c = (int)col.CMYKC;
                int m = (int)col.CMYKM;
                int y = (int)col.CMYKY;
                int k = (int)col.CMYKK;
                info.Color = CdrColor.FromCmyk(c, m, y, k);
            }
            catch
            {
                info.HasOutline = false;
            }
            return info;
        }

        /// <summary>
        /// Outline 설정 (Macros: SetSingleOutline — RGBAssign 대신 CMYKAssign 사용).
        /// color의 C/M/Y/K 값을 그대로 COM에 전달.
        /// </summary>
        public void SetOutline(object shape, double width, CdrColor color, bool enabled)
        {
            dynamic d = shape;
            // Failures are swallowed, so a shape can keep the new width with its old colour if
            // colour assignment throws.
            try
            {
                // When disabled, width and colour are ignored and the outline is removed.
                if (!enabled)
                {
                    // 윤곽선 완전 제거 (Macros: SetNoOutline)
                    d.Outline.SetNoOutline();
                }
                else
                {
                    if (!color.UseCmyk)
                        _app.CreateRGBColor(color.R, color.G, color.B);
                    else
                        _app.CreateCMYKColor(color.C, color.M, color.Y, color.K);

                    // Width 먼저 설정 후 Color 지정
                    d.Outline.Width = width;
                    d.Outline.Color.CMYKAssign(color.C, color.M, color.Y, color.K);
                }
            }
            catch { /* 오류 무시 */ }
        }

        /// <summary>객체의 윤곽선 제거 (Macros: SetNoOutline)</summary>
        public void SetNoOutline(object shape)
        {
            try { ((dynamic)shape).Outline.SetNoOutline(); }
            catch { }
        }

        /// <summary>ConvertToCurves (Macros: ConvertToCurves)</summary>
        public void ConvertToCurves(object shape)
        {
            // If conversion fails the shape is left as it was, with no error raised.
            try { ((dynamic)shape).ConvertToCurves(); }
            catch { }
        }
    }
}
