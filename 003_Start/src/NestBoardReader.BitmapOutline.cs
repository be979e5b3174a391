/*
 * Tries up to four ways in turn to get a shape's outline as a NestRingGroup and returns the first
 * group that GroupFromRings produces. Each attempt starts with a fresh ring list. Each error is
 * logged through BLog, and then the next attempt runs. The DisplayCurve and bitmap results are
 * also discarded when their outer ring looks like a rectangle. If every attempt fails, the method
 * returns null.
 */
using Corel.Interop.VGCore;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Start
{
    internal static partial class NestBoardReader
    {
        private static NestRingGroup BitmapOutline(dynamic shape, Corel.Interop.VGCore.Document doc, NestRing box)
        {
            // ---- 方法 A：shape.Curve ----
            try
            {
                var rings = new List<NestRing>();
                try
                {
                    dynamic curve = shape.Curve;
                    if (curve != null) ReadCurve(curve, rings);
                }
                catch (Exception ex) { BLog("shape.Curve fail: " + ex.Message); }
                // A null group from the Curve rings falls through to method B.
                var g = GroupFromRings(rings, "shape.Curve");
                if (g != null) return g;
            }
            catch { }

            // ---- 方法 B：shape.DisplayCurve（跳过矩形，避免被裹框）----
            try
            {
                var rings = new List<NestRing>();
                try
                {
                    dynamic displayCurve = shape.DisplayCurve;
                    if (displayCurve != null) ReadCurve(displayCurve, rings);
                }
                catch (Exception ex) { BLog("DisplayCurve fail: " + ex.Message); }
                var g = GroupFromRings(rings, "DisplayCurve");
                // A group whose outer ring passes LooksLikeRectangle is dropped here as well as a
                // null one.
                if (g != null && !LooksLikeRectangle(g.Outer)) return g;
            }
            catch { }

            // ---- 方法 C：位图外边界曲线 ----
            try
            {
                var rings = new List<NestRing>();
                dynamic bitmap = null;
                try { bitmap = shape.Bitmap; }
                catch (Exception ex) { BLog("shape.Bitmap fail: " + ex.Message); }
                dynamic bbPath = null;
                // BoundingBoxPath is read only when Bitmap returned an object, so if either read
                // fails, rings stays empty.
                if (bitmap != null)
                {
                    try { bbPath = bitmap.BoundingBoxPath; }
                    catch (Exception ex) { BLog("BoundingBoxPath fail: " + ex.Message); }
                }
                if (bbPath != null)
                    ReadCurve(bbPath, rings);
                var g = GroupFromRings(rings, "BoundingBoxPath");
                if (g != null && !LooksLikeRectangle(g.Outer)) return g;
            }
            catch { }

            // ---- 方法 D：shape.CreateBoundary(0, 0, True, False) ----
            try
            {
                dynamic boundary = null;
                try
                {
                    // CreateBoundary makes a separate shape, so the finally block deletes it
                    // whether or not reading its rings succeeds.
                    boundary = shape.CreateBoundary(0, 0, true, false);
                }
                catch (Exception ex) { BLog("CreateBoundary fail: " + ex.Message); }
                if (boundary != null)
                {
                    var rings = new List<NestRing>();
                    try
                    {
                        // ReadRings replaces the empty list, and if it throws, rings stays empty.
                        rings = ReadRings(boundary, doc, false);
                    }
                    catch (Exception ex) { BLog("boundary read fail: " + ex.Message); }
                    finally { try { boundary.Delete(); } catch { } }
                    var g = GroupFromRings(rings, "CreateBoundary");
                    if (g != null) return g;
                }
            }
            catch { }

            // Returning null tells the caller that no outline path was found.
            BLog("no real boundary path, fallback to box");
            return null;
        }

    }
}
