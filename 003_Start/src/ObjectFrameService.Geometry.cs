/*
 * Geometry helpers for dynamic COM shape objects, which return false or 0 instead of throwing when
 * a COM call fails.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using SkiaSharp;

namespace Start
{
    public static partial class ObjectFrameService
    {
        // ── COM 객체가 동일 인스턴스인지 IUnknown 기준으로 비교 ─────────
        internal static bool IsSameCom(object a, object b)
        {
            try
            {
                // GetIUnknownForObject adds a reference, so both pointers are released after
                // comparing; equal IUnknown pointers identify one COM object even through
                // different wrappers.
                IntPtr ptrA = Marshal.GetIUnknownForObject(a);
                IntPtr ptrB = Marshal.GetIUnknownForObject(b);
                bool result = ptrA == ptrB;
                Marshal.Release(ptrA);
                Marshal.Release(ptrB);
                return result;
            }
            catch { return false; }
        }
        // ── Shape 넓이 (Bounding Box 기반) ──────────────────────────────
        private static double ShapeArea(dynamic shape)
        {
            try
            {
                double left = 0, top = 0, w = 0, h = 0;
                // Uses the bounding box's width times height, so non-rectangular shapes report
                // their box area, not their filled area.
                shape.GetBoundingBox(out left, out top, out w, out h);
                return w * h;
            }
            catch { return 0; }
        }

        // ── SubPath 중 하나라도 내부 판단하면 true ──────────────────────
        private static bool PointInAnySubPath(dynamic curve, double x, double y)
        {
            try
            {
                dynamic subPaths = curve.SubPaths;
                // Sub-paths are indexed from 1, so the loop runs from 1 through Count inclusive.
                for (int count = subPaths.Count, i = 1; i <= count; i++)
                {
                    if ((int)subPaths[i].IsOnSubPath(x, y, 0.0) == 2)
                        return true;
                }
            }
            catch { }
            // Reached when no sub-path matched, when there are none, or when any COM call threw.
            return false;
        }
    }
}
