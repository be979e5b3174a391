using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace Start
{
    // Reads vector rings (closed paths) from CorelDRAW shapes
    internal static partial class NestBoardReader
    {
        /// <summary>
        /// Returns an empty list, never null, when nothing can be read.
        /// </summary>
        private static List<NestRing> ReadRings(dynamic shape, Document doc, bool allowText)
        {
            var rings = new List<NestRing>();
            int type = ShapeType(shape);

            // cdrBitmapShape -> bitmap outline if present, otherwise the bitmap box
            if (type == (int)cdrShapeType.cdrBitmapShape)
            {
                dynamic bmp = BitmapBox(shape, doc);
                dynamic outline = BitmapOutline(shape, doc, bmp);
                if (outline != null)
                    rings.Add(outline.Outer);
                else if (bmp != null)
                    rings.Add(bmp);
                return rings;
            }

            // groups -> children
            if (type == (int)cdrShapeType.cdrGroupShape)
            {
                int n = 0;
                // If Count cannot be read, the group gives no rings.
                try { n = (int)shape.Shapes.Count; } catch { n = 0; }
                // The Shapes collection is indexed from 1 to Count.
                for (int i = 1; i <= n; i++)
                {
                    dynamic child = null;
                    try { child = shape.Shapes[i]; } catch { }
                    if (child == null) continue;
                    var childRings = ReadRings(child, doc, allowText);
                    for (int k = 0; k < childRings.Count; k++) rings.Add(childRings[k]);
                }
                return rings;
            }

            // fallback: any shape with Curve (unknown types sometimes behave like curves)
            try
            {
                dynamic curve = shape.Curve;
                if (curve != null)
                    ReadCurve(curve, rings);
            }
            catch { }
            // Text is outlined only when reading its curve gave no rings.
            if (rings.Count > 0)
                return rings;

            // fallback: convert text to curves on a temp duplicate, then delete duplicate
            if (allowText && type == (int)cdrShapeType.cdrTextShape)
            {
                dynamic dup = null;
                try
                {
                    // Temp duplicate so the original text is kept
                    dup = shape.Duplicate(0, 0);
                    if (dup != null)
                    {
                        try { dup.ConvertToCurves(); } catch { }
                        // False stops a copy that failed to convert from being duplicated again,
                        // which would recurse without end.
                        rings = ReadRings(dup, doc, false);
                    }
                }
                catch { }
                finally
                {
                    // Deleting in finally removes the temporary copy even when reading it throws.
                    try { if (dup != null) dup.Delete(); } catch { }
                }
            }
            return rings;
        }
    }
}
