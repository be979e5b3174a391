/*
 * Helpers for a CorelDRAW alignment service that read the active selection, convert gap values
 * given in millimetres or centimetres into document units, and locate where a shape's outline
 * meets a horizontal line. Every application call is wrapped in try/catch, so a failed read yields
 * an empty list, a factor of 1 or NaN instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Drawing;
using System.Windows.Interop;
using Corel.Interop.VGCore;
using Brush = System.Windows.Media.Brush;

namespace Start
{
    public partial class AlignDistributeService
    {
        private readonly Corel.Interop.VGCore.Application _app;

        private const string LogFile = "StartAlign.log";

        public static bool _lastRightClick;

        public AlignDistributeService(Corel.Interop.VGCore.Application app) => _app = app;

        private static void Log(string msg)
        {
            try
            {
                // Each line gets a millisecond timestamp and goes to a file in the temp folder;
                // write errors are swallowed so logging never throws.
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), LogFile),
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        private List<Shape> Selected()
        {
            var list = new List<Shape>();
            var sr = _app.ActiveSelectionRange;
            if (sr == null) return list;
            // The selection range is indexed from 1; an item that throws on read is skipped, so
            // the list can be shorter than Count.
            for (int i = 1; i <= sr.Count; i++)
            {
                try { list.Add(sr[i]); } catch { }
            }
            return list;
        }

        private double ToDoc(double mm)
        {
            double factor = MmPerDoc();
            // A non-positive factor leaves the value unchanged, and a factor of 1 (a failed read)
            // returns it as is.
            return factor > 0 ? mm / factor : mm;
        }
        private double MmPerDoc()
        {
            try
            {
                return _app.ActiveDocument.FromUnits(1, cdrUnit.cdrMillimeter);
            }
            catch { }
            // A failed read is treated as millimetres.
            return 1.0;
        }

        private double GapToDoc(double val, AlignUnit unit)
        {
            // Centimetres are scaled by 10 (2.5 cm becomes 25 mm); any other unit is taken as
            // millimetres.
            double mm = unit == AlignUnit.CM ? val * 10 : val;
            return ToDoc(mm);
        }

        /// <summary>Nearest crossing of this shape's outline with the horizontal line through the centre of bs, beyond its right edge (dir>0) or its left edge (dir<0). NaN if the shape does not span that line or no crossing is found.</summary>
        private double ActualEdgeX(dynamic shape, Box bs, int dir)
        {
            try
            {
                Shape corelShape = (Shape)shape;
                Box bsh = new Box(corelShape);
                // Rejects shapes whose vertical extent does not include the centre line bs.Cy.
                if (bsh.T < bs.Cy || bsh.B > bs.Cy) return double.NaN;
                dynamic curve = corelShape.Curve;
                if (curve == null) return double.NaN;
                // Starting at infinity in the search direction lets the first qualifying crossing
                // replace it, keeping the minimum to the right or the maximum to the left.
                double best = dir > 0 ? double.PositiveInfinity : double.NegativeInfinity;
                double y = bs.Cy;
                for (int si = 1; si <= curve.Subpaths.Count; si++)
                {
                    dynamic segs = curve.Subpaths[si].Segments;
                    for (int ti = 1; ti <= segs.Count; ti++)
                    {
                        dynamic pts = SampleSegment(segs[ti]);
                        for (int pt = 0; pt + 1 < pts.Count; pt++)
                        {
                            double x = RayH(pts[pt], pts[pt + 1], y);
                            if (!double.IsNaN(x))
                            {
                                if (dir > 0 && x > bs.R && x < best) best = x;
                                if (dir < 0 && x < bs.L && x > best) best = x;
                            }
                        }
                    }
                }
                // A still-infinite value means no crossing was found.
                return double.IsInfinity(best) ? double.NaN : best;
            }
            catch { return double.NaN; }
        }
    }
}
