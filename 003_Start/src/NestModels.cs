/*
 * Data model for nesting jobs: points, rings with cached area and bounds, parts made of outer and
 * hole rings, placements, sheet, run and output settings, a result that reports utilization and
 * occupied bounds, and the parts gathered from a selection. NestRing's Area and bounds are valid
 * only after RecalcBounds. A placement points into NestResult.Parts by PartIndex, and the result's
 * statistics skip placements whose index falls outside that list. Placing a part mirrors y when
 * Flip is set, rotates by Angle degrees about the part's local origin, and then positions the part
 * on its sheet.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Start
{
    /// <summary>
    /// A mutable reference type, so a point added to several lists is shared, and changing it
    /// changes every list that holds it.
    /// </summary>
    internal sealed class NestPoint
    {
        public double X;
        public double Y;

        public NestPoint()
        {
        }

        public NestPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    internal sealed class NestRing
    {
        public List<NestPoint> Points = new List<NestPoint>();
        public List<NestPoint> PreviewPoints;
        /// <summary>
        /// Absolute shoelace area of Points, cached. Along with the four bounds below, it is stale
        /// until RecalcBounds runs.
        /// </summary>
        public double Area;
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;

        /// <summary>
        /// An empty ring sets its area and bounds to zero.
        /// </summary>
        public void RecalcBounds()
        {
            if (Points.Count == 0)
            {
                Area = 0.0;
                MinX = MinY = MaxX = MaxY = 0.0;
                return;
            }
            double minX = Points[0].X, maxX = minX;
            double minY = Points[0].Y, maxY = minY;
            for (int i = 1; i < Points.Count; i++)
            {
                NestPoint p = Points[i];
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
            MinX = minX; MaxX = maxX;
            MinY = minY; MaxY = maxY;
            Area = Math.Abs(NestGeometry.SignedArea(Points));
        }

        /// <summary>
        /// Subtracts the offset, moving the ring by (-dx, -dy); Offset(MinX, MinY) moves the
        /// bounding box's minimum corner to the origin.
        /// </summary>
        public NestRing Offset(double dx, double dy)
        {
            NestRing r = new NestRing();
            r.Points.Capacity = Points.Count;
            for (int i = 0; i < Points.Count; i++)
                r.Points.Add(new NestPoint(Points[i].X - dx, Points[i].Y - dy));
            r.RecalcBounds();
            return r;
        }
    }

    /// <summary>
    /// One outer ring with its direct holes, as built by NestGeometry.Classify.
    /// </summary>
    internal sealed class NestRingGroup
    {
        public NestRing Outer;
        public List<NestRing> Holes = new List<NestRing>();
    }

    internal sealed class NestPart
    {
        public int Id;
        public string Name;
        public object SourceShape;
        /// <summary>
        /// Outer and hole rings are in part-local coordinates. The placement transform in
        /// NestResult rotates them about this local origin.
        /// </summary>
        public List<NestPoint> Outer = new List<NestPoint>();
        public List<List<NestPoint>> Holes = new List<List<NestPoint>>();
        public double OriginX;
        public double OriginY;
        /// <summary>
        /// When a part has no usable ring, Width and Height size the box that TryActualSheetBounds
        /// builds in its place.
        /// </summary>
        public double Width;
        public double Height;
        public bool Oversize;
        public bool Approximate;
        public string Note;
        public int RotationCount;
        /// <summary>Original line segments after reping/combine/split, before smooth collapse; display only.</summary>
        public List<List<NestPoint>> PreviewRings;
        public int SplitIndex = -1;
    }

    /// <summary>
    /// PartIndex indexes NestResult.Parts and SheetId is zero-based in the result's per-sheet
    /// reports. Angle is in degrees, and Flip mirrors y before rotation.
    /// </summary>
    internal sealed class NestPlacement
    {
        public int PartIndex;
        public double Tx;
        public double Ty;
        public double Angle;
        public int SheetId;
        public bool Flip;
    }

    internal sealed class NestSheetSpec
    {
        public double Width;
        public double Height;
        public double Margin;
        public double Spacing;
        public List<NestPoint> Outline;
        public object SourceShape;
        /// <summary>
        /// An outline counts only when it has at least 3 points.
        /// </summary>
        public bool HasOutline { get { return Outline != null && Outline.Count >= 3; } }
        public List<List<NestPoint>> Holes = new List<List<NestPoint>>();
    }

    internal sealed class NestOutputOptions
    {
        public bool BoundingBox;
        public bool GroupPerSheet;
        public bool Legend;
        public bool MarkWithFilename;
        public int Barcode;
        public int SheetOrder;
        public int RotateAfter;
        public bool OriginRightBottom;
        public string LegendSuffix = "";
        public double LegendFontSize = 18.0;
        public double BlockSpacing = 100.0;
        public double BorderWidth = 0.2;
        public string BorderColor = "#E02020";
        public object SheetSource;
    }

    internal sealed class NestRunOptions
    {
        public double SheetWidth, SheetHeight, Margin, Spacing;
        public double AngleStep = 15.0;
        public int Rotations;
        public int RunCount = 1;
        public int Seed = -1;
        public NestSearchMode SearchMode;
        public bool XFirst = true;
        public int PoleMax = 24;
        public int FinalCompactLevel = 2;
        public int NStarts = 1;
        public bool SequentialSheets = true;
        public double TimeSeconds;
        public int Generations;
        public bool UseHoles;
        public bool HighPerformance;

        // 当前教程/詳細設定使用的調校項。
        public int OriginMode = 1;                 // 0=右下 1=左上 2=左下
        public int ObjectiveMode = 2;              // 0=較密實(包圍盒) 1=較省料(自動) 2=快速/交錯
        public bool FillGaps = false;
        public int RotationModeIndex = -1;         // -1=未指定 0=None 1=自動 2=正交90 3=正交180 4=略角 5=全角
        public bool OneSheetMaxFill = false;
        public int MaximumIterations = 1000;
        public int LocalMaximumIterations = 1000;
        public int NestingDirection = 0;           // 0=同一方向, 1=每層交錯
        public int RepeatPreference = 0;           // 0=自動, 1=爆發模式
        public int BestResultMode = 0;             // 0高密度 1折衷/較省料
        public double RunDurationSeconds = 100.0;  // 0=無限
        public bool HighConsumption = false;       // 教程：優先使用剩餘面積
        public bool MoveObjects = true;
        public bool FloatingMode = false;
        public bool SheetGrainDirection = false;
        public double ShearNestingGap = 0.0;
        public int ShearNestingMode = 0;
        public bool ShearNestingSheetEdgeRepulse = false;
        public double NoMixPreference = 0.0;
        public double NoSheetMixPreference = 0.0;
        public int FillLastNestingStrategy = 0;
        public bool AllowMirror = false;
        public bool StrictPrioritiesOnParts = false;
        public bool PriorityInterpenetration = false;
        public double PriorityInterpenetrationStrength = 0.0;
        public bool ReorganizeLongestPartNearOrigin = false;
        public bool ReorganizeBiggestPartNearOrigin = false;

        // 右側「輸出」
        public bool OutputLog = false;
        public bool AddLegend = false;
        public string LegendSuffix = "";
        public double LegendFontSize = 18.0;

        public List<NestPoint> SheetOutline;
        public List<List<NestPoint>> SheetHoles = new List<List<NestPoint>>();
        public object SheetSource;

        public int LocalEngine = 0;
    }

    internal sealed class NestResult
    {
        public List<NestPart> Parts = new List<NestPart>();
        public List<NestPlacement> Placements = new List<NestPlacement>();
        public int SheetCount;
        public int RequestedSheets;
        public int TotalInstances;
        public int PlacedInstances;
        /// <summary>
        /// Clamped so more placed than total instances reports 0, not a negative count.
        /// </summary>
        public int UnplacedCount { get { return Math.Max(0, TotalInstances - PlacedInstances); } }
        public double Fitness;
        public double ElapsedMs;
        public NestSheetSpec Sheet;
        public List<string> Warnings = new List<string>();
        public bool Canceled;
        public bool Partial;

        /// <summary>
        /// Outer area minus each hole of 3 or more points, clamped at zero; a 100×50 outer with a
        /// 10×10 hole gives 5000 - 100 = 4900.
        /// </summary>
        public static double MaterialArea(NestPart part)
        {
            if (part == null || part.Outer == null) return 0.0;
            double a = Math.Abs(NestGeometry.SignedArea(part.Outer));
            if (part.Holes != null)
            {
                for (int i = 0; i < part.Holes.Count; i++)
                {
                    List<NestPoint> h = part.Holes[i];
                    if (h != null && h.Count >= 3) a -= Math.Abs(NestGeometry.SignedArea(h));
                }
            }
            return Math.Max(0.0, a);
        }

        /// <summary>
        /// Counts each placement separately, so a part placed three times adds its material three
        /// times.
        /// </summary>
        public double UsedMaterialArea
        {
            get
            {
                double s = 0.0;
                for (int i = 0; i < Placements.Count; i++)
                {
                    NestPlacement pl = Placements[i];
                    if (pl.PartIndex < 0 || pl.PartIndex >= Parts.Count) continue;
                    s += MaterialArea(Parts[pl.PartIndex]);
                }
                return s;
            }
        }

        // 利用率用「材料 / (板面積 × 實際用掉張數)」。若 6 個塊其實沒放滿第一張，
        // 只能算實際用掉的張數，不能分母算成 3 張或 4 張。
        public double Utilization
        {
            get
            {
                // The 1e-6 floor avoids division by zero for a sheet of zero size. For example,
                // three placements of 4900 on a 1000×500 sheet with SheetCount 1 give 14700 /
                // 500000 = 2.94%.
                double sheetArea = Math.Max(1e-6, Sheet.Width * Sheet.Height);
                if (SheetCount <= 0) return 0.0;
                return Math.Min(100.0, UsedMaterialArea / (sheetArea * SheetCount) * 100.0);
            }
        }


        /// <summary>
        /// Actual occupied bounds of the placed geometry on the selected sheet.
        /// </summary>
        public bool TryActualSheetBounds(int sheetId, out double minX, out double minY, out double maxX, out double maxY)
        {
            // Each ring of every placed part on the sheet is transformed exactly as it is placed,
            // and the extremes are accumulated; the sheet's own size plays no part.
            minX = double.MaxValue; minY = double.MaxValue;
            maxX = double.MinValue; maxY = double.MinValue;
            bool any = false;

            for (int i = 0; i < Placements.Count; i++)
            {
                NestPlacement pl = Placements[i];
                if (pl == null || pl.SheetId != sheetId || pl.PartIndex < 0 || pl.PartIndex >= Parts.Count) continue;
                NestPart part = Parts[pl.PartIndex];
                if (part == null) continue;

                List<List<NestPoint>> rawRings = new List<List<NestPoint>>();
                // Preview rings take precedence over Outer/Holes, so the bounds follow the
                // geometry as displayed.
                if (part.PreviewRings != null && part.PreviewRings.Count > 0)
                {
                    for (int r0 = 0; r0 < part.PreviewRings.Count; r0++)
                    {
                        List<NestPoint> ring0 = part.PreviewRings[r0];
                        if (ring0 != null && ring0.Count >= 3) rawRings.Add(ring0);
                    }
                }
                else
                {
                    if (part.Outer != null && part.Outer.Count >= 3) rawRings.Add(part.Outer);
                    for (int h = 0; h < part.Holes.Count; h++)
                    {
                        List<NestPoint> ring = part.Holes[h];
                        if (ring != null && ring.Count >= 3) rawRings.Add(ring);
                    }
                }

                // Oversized records may only carry descriptive width/height.  Synthesize a box for
                // those records only; normal records must use their exported geometry.
                if (rawRings.Count == 0)
                {
                    double w0 = Math.Max(0.01, part.Width), h0 = Math.Max(0.01, part.Height);
                    rawRings.Add(new List<NestPoint> { new NestPoint(0, 0), new NestPoint(w0, 0), new NestPoint(w0, h0), new NestPoint(0, h0) });
                }

                // The aligning ring is Outer when it is valid; otherwise it is the ring with the
                // largest bounding box. Its rotated minimum corner is what lands at (Tx, Ty).
                List<NestPoint> alignRing = (part.Outer != null && part.Outer.Count >= 3) ? part.Outer : null;
                if (alignRing == null)
                {
                    double bestBox = -1.0;
                    for (int r0 = 0; r0 < rawRings.Count; r0++)
                    {
                        double box = RingBoxArea(rawRings[r0]);
                        if (box > bestBox) { bestBox = box; alignRing = rawRings[r0]; }
                    }
                }
                // Worked example: an outer square from (0,0) to (10,10) rotated 90° gives the
                // corners (0,0), (0,10), (-10,10) and (-10,0), so the local minimum is (-10,0).
                // With Tx=5 and Ty=5 the part spans x 5..15 and y 5..15.
                double localMinX = 0.0, localMinY = 0.0;
                bool hasAlign = false;
                if (alignRing != null)
                {
                    for (int p = 0; p < alignRing.Count; p++)
                    {
                        NestPoint rp = RotateForPlacement(alignRing[p], pl);
                        if (!hasAlign) { localMinX = rp.X; localMinY = rp.Y; hasAlign = true; }
                        else
                        {
                            if (rp.X < localMinX) localMinX = rp.X;
                            if (rp.Y < localMinY) localMinY = rp.Y;
                        }
                    }
                }

                for (int ri = 0; ri < rawRings.Count; ri++)
                {
                    List<NestPoint> ring = rawRings[ri];
                    for (int p = 0; p < ring.Count; p++)
                    {
                        NestPoint rp = RotateForPlacement(ring[p], pl);
                        // Each ring is positioned relative to the part's aligning ring local minimum.
                        double finalX = (rp.X - localMinX) + pl.Tx;
                        double finalY = (rp.Y - localMinY) + pl.Ty;
                        AccumulatePoint(finalX, finalY, ref minX, ref minY, ref maxX, ref maxY, ref any);
                    }
                }
            }

            // When no placement contributes a point, the bounds are zeroed so callers never see
            // the MaxValue/MinValue starting values.
            if (!any) { minX = minY = maxX = maxY = 0.0; return false; }
            return true;
        }

        /// <summary>
        /// Mirrors y first and then rotates; reversing this order would give a different
        /// orientation for flipped, rotated parts.
        /// </summary>
        private static NestPoint RotateForPlacement(NestPoint p, NestPlacement pl)
        {
            return NestGeometry.Rotate(new NestPoint(p.X, pl.Flip ? -p.Y : p.Y), pl.Angle);
        }

        /// <summary>
        /// Axis-aligned bounding-box area, used only to pick the aligning ring when Outer is
        /// unusable.
        /// </summary>
        private static double RingBoxArea(List<NestPoint> ring)
        {
            if (ring == null || ring.Count < 3) return 0.0;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < ring.Count; i++)
            {
                if (ring[i].X < minX) minX = ring[i].X;
                if (ring[i].Y < minY) minY = ring[i].Y;
                if (ring[i].X > maxX) maxX = ring[i].X;
                if (ring[i].Y > maxY) maxY = ring[i].Y;
            }
            return Math.Max(0.0, maxX - minX) * Math.Max(0.0, maxY - minY);
        }

        private static void AccumulatePoint(double x, double y,
            ref double minX, ref double minY, ref double maxX, ref double maxY, ref bool any)
        {
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
            any = true;
        }

        /// <summary>
        /// Returns 0 for a sheet that has no valid placements.
        /// </summary>
        public double ActualSheetHeight(int sheetId)
        {
            double minX, minY, maxX, maxY;
            if (!TryActualSheetBounds(sheetId, out minX, out minY, out maxX, out maxY)) return 0.0;
            return Math.Max(0.0, maxY - minY);
        }

        public double ActualSheetWidth(int sheetId)
        {
            double minX, minY, maxX, maxY;
            if (!TryActualSheetBounds(sheetId, out minX, out minY, out maxX, out maxY)) return 0.0;
            return Math.Max(0.0, maxX - minX);
        }

        public double LastSheetActualHeight
        {
            get
            {
                // int.MinValue marks that no valid placement has been seen yet. The largest
                // SheetId among valid placements is taken as the last sheet.
                int lastSheetId = int.MinValue;
                for (int i = 0; i < Placements.Count; i++)
                {
                    NestPlacement pl = Placements[i];
                    if (pl != null && pl.PartIndex >= 0 && pl.PartIndex < Parts.Count && pl.SheetId > lastSheetId)
                        lastSheetId = pl.SheetId;
                }
                if (lastSheetId != int.MinValue) return ActualSheetHeight(lastSheetId);
                return 0.0;
            }
        }

        /// <summary>
        /// Adds Tx and Ty straight to the rotated point, with no local-minimum alignment, unlike
        /// the placement in TryActualSheetBounds.
        /// </summary>
        private static void AccumulateTransformedPoint(NestPoint p, NestPlacement pl,
            ref double minX, ref double minY, ref double maxX, ref double maxY, ref bool any)
        {
            double y = pl.Flip ? -p.Y : p.Y;
            NestPoint rp = NestGeometry.Rotate(new NestPoint(p.X, y), pl.Angle);
            double x = rp.X + pl.Tx, py = rp.Y + pl.Ty;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (py < minY) minY = py;
            if (py > maxY) maxY = py;
            any = true;
        }

        /// <summary>
        /// Per-sheet material over a single sheet's area, capped at 100; it does not depend on
        /// SheetCount.
        /// </summary>
        public double SheetUtilization(int sheetId)
        {
            double sheetArea = Math.Max(1e-6, Sheet.Width * Sheet.Height);
            double material = 0.0;
            for (int i = 0; i < Placements.Count; i++)
            {
                NestPlacement pl = Placements[i];
                if (pl.SheetId != sheetId || pl.PartIndex < 0 || pl.PartIndex >= Parts.Count) continue;
                material += MaterialArea(Parts[pl.PartIndex]);
            }
            return Math.Min(100.0, material / sheetArea * 100.0);
        }

        /// <summary>
        /// Reports sheets 0 to SheetCount-1 with one-based labels and one-decimal percentages,
        /// joined by " · ".
        /// </summary>
        public string SheetUtilizationText
        {
            get
            {
                if (SheetCount <= 0) return "";
                List<string> items = new List<string>();
                for (int i = 0; i < SheetCount; i++)
                {
                    items.Add("板" + (i + 1).ToString() + " " + SheetUtilization(i).ToString("0.0") + "%");
                }
                return string.Join(" · ", items.ToArray());
            }
        }

        /// <summary>
        /// The minimum number of sheets by area alone, never below 1. Material of 1,200,000 on a
        /// 1,000,000 sheet gives ceil(1.2) = 2, and subtracting 1e-9 keeps an exact 2.0 with
        /// rounding noise from becoming 3.
        /// </summary>
        public int AreaLowerBound
        {
            get
            {
                double sheetArea = Math.Max(1e-6, Sheet.Width * Sheet.Height);
                return Math.Max(1, (int)Math.Ceiling(UsedMaterialArea / sheetArea - 1e-9));
            }
        }
    }

    internal sealed class NestSelectionData
    {
        public List<NestPart> Parts = new List<NestPart>();
        public double PageWidth;
        public double PageHeight;
        public int LeafCount;
        public List<string> Warnings = new List<string>();
    }
}
