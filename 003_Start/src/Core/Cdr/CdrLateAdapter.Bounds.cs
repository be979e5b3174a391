/*
 * Reads shape bounds and group status and sets shape size through late-bound calls, trying
 * alternative member forms in turn and falling back when one throws.
 */
using System;
using Microsoft.CSharp.RuntimeBinder;

namespace Start.Core.Cdr
{
    /// <summary>
    /// Late-bound COM adapter — CAPABILITY-PROBING edition.
    /// Probes each shape member separately so that a member throwing
    /// late-bind doesn't kill a simple read like shape.Type or shape.IsGroup.
    /// </summary>
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        public CdrRect GetBoundingBox(object shape)
        {
            dynamic s = shape;
            double a = 0, b = 0, c = 0, d = 0;
            bool ok = false;

            // If every form throws, all four values stay zero, giving a zero-size rectangle at the
            // origin.
            try { s.GetBoundingBox(ref a, ref b, ref c, ref d, false); ok = true; } catch { }
            if (!ok) { try { s.GetBoundingBox(ref a, ref b, ref c, ref d); ok = true; } catch { } }
            if (!ok && _caps.UseBoundingBoxArray)
            {
                try
                {
                    var arr = s.GetBoundingBox();
                    // The array form counts only when it has at least four elements.
                    if (arr != null && arr.Length >= 4)
                    {
                        a = (double)(arr[0]); b = (double)(arr[1]);
                        c = (double)(arr[2]); d = (double)(arr[3]);
                        ok = true;
                    }
                }
                catch { }
            }
            // Negative extents are flipped so X1/Y1 is the low corner: x=10, width=-4 becomes x=6,
            // width=4, X2=10.
            if (c < 0) { a += c; c = -c; }
            if (d < 0) { b += d; d = -d; }
            return new CdrRect { X1 = a, Y1 = b, X2 = a + c, Y2 = b + d };
        }

        public bool IsShapeGroup(object shape)
        {
            dynamic s = shape;
            // A missing member or a failed cast falls through to the type check, and then to
            // false.
            try { return (bool)s.IsGroup; } catch { }
            try { return (int)s.Type == 7; } catch { }    // cdrGroupShape = 7
            return false;
        }

        public void SetShapeSize(object shape, double w, double h)
        {
            dynamic s = shape;
            try { s.SetSize(w, h); }
            catch
            {
                // These writes aren't guarded, so a failure here reaches the caller.
                s.SizeWidth = w;
                s.SizeHeight = h;
            }
        }

    }
}
