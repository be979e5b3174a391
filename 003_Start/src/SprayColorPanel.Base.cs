/*
 * Declares the nested types the panel keeps its state in: a mutable record for one base colour
 * held as RGB bytes, CMYK integers, a hex string and a model label, and four enums for generation
 * mode, tone, label style and hue-shift direction.
 */
using System;

namespace Start
{
    public partial class SprayColorPanel
    {
        /// <summary>
        /// The panel sets Model to "RGB" or "CMYK", and Hex is always in uppercase #RRGGBB form.
        /// </summary>
        private sealed class SprayColorBaseColor
        {
            public byte R;
            public byte G;
            public byte B;
            public int C;
            public int M;
            public int Y;
            public int K;
            public string Hex;
            public string Model;
        }

        /// <summary>
        /// Generate casts these enums to int for the options object, so their numeric values are
        /// what the generator receives.
        /// </summary>
        private enum SprayModeType
        {
            Random = 0,
            Directional = 1,
            Weaken = 2,
        }

        private enum SprayToneMode
        {
            Normal = 0,
            Light = 1,
            Dark = 2,
        }

        private enum SprayLabelMode
        {
            Number = 0,
            Value = 1,
            None = 2,
        }

        private enum ShiftDirection
        {
            Red = 0,
            Orange = 1,
            Yellow = 2,
            Green = 3,
            Cyan = 4,
            Blue = 5,
            Purple = 6,
            Magenta = 7,
        }
    }
}
