/*
 * Represents 2D affine transforms as a 2×3 matrix and builds them from translations, an x-mirror
 * and rotations given in 1e-10 degree ticks or in degrees. RotateDegrees converts to ticks so that
 * quarter turns get exact sine and cosine values. RotateTicks can mirror before rotating through
 * Compose, and Step repeats a transform n times. Apply maps a point and Origin reads the
 * translation column.
 */
using System;

namespace Start.Nesting.Cns
{
    /// <summary>Afin dönüşüm: x' = A·x + B·y + C, y' = D·x + E·y + F.</summary>
    struct CnsAffine
    {
        /// <summary>
        /// A default-constructed value has every coefficient zero and sends every point to (0,0),
        /// which is why Identity and Translate set A and E to 1.
        /// </summary>
        public double A, B, C, D, E, F;

        public static CnsAffine Identity => new CnsAffine { A = 1, E = 1 };
        public static CnsAffine Translate(double dx, double dy) => new CnsAffine { A = 1, E = 1, C = dx, F = dy };
        public static CnsAffine MirrorX => new CnsAffine { A = -1, B = 0, C = 0, D = 0, E = 1, F = 0 };

        /// <summary>ticks (1e-10 derece birimi) kadar saat yönünün tersine döndür; 90° katlarında
        /// trigonometri yerine tam sin/cos değerleri kullanılır.</summary>
        public static CnsAffine RotateTicks(long ticks, bool mirror)
        {
            // One full turn is 360 × 1e10 ticks, so this wraps any tick count into [0, 3.6e12);
            // for example −9e11 becomes 2.7e12, which the switch maps to cos 0, sin −1.
            long t = ticks % 3600000000000L;
            if (t < 0) t += 3600000000000L;
            double cos, neg, sin;
            switch (t)
            {
                case 0L: cos = 1; sin = 0; break;
                case 900000000000L: cos = 0; sin = 1; break;
                case 1800000000000L: cos = -1; sin = 0; break;
                case 2700000000000L: cos = 0; sin = -1; break;
                default:
                    double rad = t * 1e-10 * Math.PI / 180.0;
                    cos = Math.Cos(rad);
                    sin = Math.Sin(rad);
                    break;
            }
            neg = -sin;
            var r = new CnsAffine { A = cos, B = neg, C = 0, D = sin, E = cos, F = 0 };
            // Compose applies its right operand first, so the point is mirrored in x before it is
            // rotated.
            return mirror ? Compose(r, MirrorX) : r;
        }

        /// <summary>
        /// Rounding to whole ticks turns 90.0 into exactly 9e11, so it reaches the exact-value
        /// case.
        /// </summary>
        public static CnsAffine RotateDegrees(double degrees, bool mirror) =>
            RotateTicks((long)Math.Round(degrees * 1e10), mirror);

        /// <summary>left·right (önce right uygulanır).</summary>
        public static CnsAffine Compose(CnsAffine left, CnsAffine right)
        {
            // Example: Compose(Translate(5, 0), MirrorX) gives A = −1 and C = 5, so (2, 0) maps to
            // (3, 0).
            return new CnsAffine
            {
                A = left.A * right.A + left.B * right.D,
                B = left.A * right.B + left.B * right.E,
                C = left.A * right.C + left.B * right.F + left.C,
                D = left.D * right.A + left.E * right.D,
                E = left.D * right.B + left.E * right.E,
                F = left.D * right.C + left.E * right.F + left.F,
            };
        }

        /// <summary>m'nin n kez uygulanışı (m^n). Saf öteleme doğrudan çarpılarak hesaplanır.</summary>
        public static CnsAffine Step(CnsAffine m, int n)
        {
            // For a pure translation, n applications add n times the offset, so (2, 3) with n = 4
            // gives (8, 12); negative n gives the reverse shift here, but Identity in the loop
            // below.
            if (m.A == 1 && m.B == 0 && m.D == 0 && m.E == 1)
            {
                return Translate(m.C * n, m.F * n);
            }
            var r = Identity;
            // Each pass costs one Compose, so the time grows linearly with n; n ≤ 0 returns
            // Identity.
            for (int i = 0; i < n; i++) r = Compose(m, r);
            return r;
        }

        public void Apply(double x, double y, out double ox, out double oy)
        {
            ox = A * x + B * y + C;
            oy = D * x + E * y + F;
        }

        /// <summary>Öteleme terimi (C, F).</summary>
        public void Origin(out double ox, out double oy)
        {
            ox = C; oy = F;
        }
    }
}
