/*
 * Wraps late-bound calls on CorelDRAW COM shape and document objects for positioning,
 * transforming, duplicating, unit conversion and reading or applying uniform fills. Each method
 * casts its argument to dynamic, so a wrong object or missing member only fails at runtime, where
 * most methods catch and discard the error. The fallbacks differ: SetShapePosition retries through
 * properties, ToMm returns its input unchanged, and GetFillInfo reports None. ApplyUniformFill
 * relies on the shared _app field to build the color object.
 */
using System;

namespace Start.Core.Cdr
{
    /// <summary>
    /// Acesso late binding ao CorelDRAW.
    /// Todo acesso ao objeto COM usa dynamic para evitar referências tipadas.
    /// </summary>
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        // ── Posicionamento ────────────────────────────────────────────────────

        public void SetShapePosition(object shape, double x, double y)
        {
            try   { dynamic s = shape; s.SetPosition(x, y); }
            catch { /* fallback: PositionX / PositionY */
                // This fallback has no try of its own, so an exception here reaches the caller.
                dynamic s = shape; s.PositionX = x; s.PositionY = y;
            }
        }

        public void MoveShape(object shape, double dx, double dy)
        {
            // The caller gets no signal when a move, rotate, stretch or duplicate fails.
            try   { dynamic s = shape; s.Move(dx, dy); }
            catch { /* silencioso */ }
        }

        public void RotateShape(object shape, double angle)
        {
            try   { dynamic s = shape; s.Rotate(angle); }
            catch { /* silencioso */ }
        }

        public void StretchShape(object shape, double sx, double sy)
        {
            try   { dynamic s = shape; s.Stretch(sx, sy); }
            catch { /* silencioso */ }
        }

        public void DuplicateShape(object shape)
        {
            try   { dynamic s = shape; s.Duplicate(); }
            catch { /* silencioso */ }
        }

        // ── Unidades ──────────────────────────────────────────────────────────
        // Document.FromUnits(value, 3) → mm

        public double ToMm(object docOrShape, double value)
        {
            try
            {
                dynamic doc = docOrShape;
                dynamic u   = doc.FromUnits(value, 3); // 3 = cdrMillimeter
                // If conversion fails, the catch returns the original value unconverted, so
                // callers cannot tell a failure from a real result.
                return (double)u;
            }
            catch { return value; }
        }

        // ── Preenchimento ─────────────────────────────────────────────────────

        public CdrFillInfo GetFillInfo(object shape)
        {
            // Starts as None, so no-fill shapes (type 0) and any exception both give None.
            var result = new CdrFillInfo { Kind = CdrFillKind.None };
            try
            {
                dynamic s    = shape;
                int     type = (int)s.Fill.Type;

                if (type == 1) // cdrUniformFill
                {
                    result.Kind = CdrFillKind.Uniform;

                    dynamic color = s.Fill.UniformColor;
                    int c = (int)color.CMYKC;
                    int m = (int)color.CMYKM;
                    int y = (int)color.CMYKY;
                    int k = (int)color.CMYKK;
                    result.Color = CdrColor.FromCmyk(c, m, y, k);
                }
                else if (type != 0) // cdrNoFill
                {
                    // Any type other than 0 or 1, e.g. 2, becomes Other without a color.
                    result.Kind = CdrFillKind.Other;
                }
            }
            catch { result.Kind = CdrFillKind.None; }

            return result;
        }

        public void ApplyUniformFill(object shape, CdrColor color)
        {
            object swatchObj;
            // When UseCmyk is false, only R, G and B are used; otherwise only C, M, Y and K are
            // used.
            if (!color.UseCmyk)
                swatchObj = ((dynamic)_app).CreateRGBColor(color.R, color.G, color.B);
            else
                swatchObj = ((dynamic)_app).CreateCMYKColor(color.C, color.M, color.Y, color.K);

            // Only this call is guarded, so errors from creating the color still propagate.
            try   { ((dynamic)shape).Fill.ApplyUniformFill(swatchObj); }
            catch { /* silencioso — shape bloqueado ou grupo */ }
        }
    }
}
