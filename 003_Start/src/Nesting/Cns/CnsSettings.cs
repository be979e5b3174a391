/*
 * Holds user-facing nesting options and their defaults. GapMm turns part spacing into a gap that
 * is never negative, and Angles turns RotationMode into the list of rotation angles used to build
 * part variants.
 */
using System;
using System.Collections.Generic;

namespace Start.Nesting.Cns
{
    /// <summary>
    /// 用户可见设置。
    /// </summary>
    internal sealed class CnsSettings
    {
        public double SheetMarginMm = 0;
        public double PartSpacingMm;                // 零件间距
        public double ShearNestingGapMm = 0;
        public bool SheetGrainDirection = false;

        public int NestingDirection;

        public double NoMixPreference = 0;
        public double NoSheetMixPreference = 0;

        public bool StrictPrioritiesOnParts = false;

        public bool PriorityInterpenetration = false;
        public double PriorityInterpenetrationStrength;

        public int FillLastNestingStrategy = 0;

        public CnsBestResult BestResult;

        /// <summary>材料充分利用模式。</summary>
        public bool HighConsumption = false;

        public bool FloatingMode = false;

        public int ShearNestingMode = 0;

        public bool ShearNestingSheetEdgeRepulse = false;

        public bool ReorganizeLongestPartNearOrigin = false;
        public bool ReorganizeBiggestPartNearOrigin = false;
        public bool AddLegend = false;
        public bool OutputLog = false;

        /// <summary>0 = 自动选择；大于 0 强制使用对应引擎。</summary>
        public int LocalEngine = 0;

        /// <summary>
        /// A negative spacing gives 0.
        /// </summary>
        public double GapMm { get { return Math.Max(0, PartSpacingMm); } }

        public List<double> Angles()
        {
            var list = new List<double>();
            // Modes 0 to 3 give one to four quarter-turn angles; any other value, negatives
            // included, steps from 0 to below 360. The step is never below 1°, e.g. 15 gives 24
            // angles from 0 to 345, and 0.5 gives 360. The 1e-9 margin stops rounding drift from
            // adding an angle at 360.
            switch (RotationMode)
            {
                case 0: list.Add(0); break;
                case 1: list.Add(0); list.Add(90); break;
                case 2: list.Add(0); list.Add(90); list.Add(180); break;
                case 3: list.Add(0); list.Add(90); list.Add(180); list.Add(270); break;
                default:
                {
                    double step = Math.Max(1.0, AngleStep);
                    for (double a = 0; a < 360 - 1e-9; a += step)
                        list.Add(a);
                    break;
                }
            }
            return list;
        }
        public double SheetWidthMm = 1200;
        public double SheetHeightMm = 2400;
        public int SheetCount = 1;
        public CnsOrigin Origin = CnsOrigin.BottomLeft;
        public CnsObjective Objective = CnsObjective.MinimizeYThenX;
        /// <summary>
        /// Values of 4 and above also make the greedy search pack parts in pairs.
        /// </summary>
        public int RotationMode = 1;
        public double AngleStep = 15;
        public bool AllowFlip = true;
        /// <summary>
        /// The engine raises any budget below 0.5 s to 0.5 s.
        /// </summary>
        public double RunDurationSeconds = 100.0;
        public int MaximumIterations = 1000;
        public int LocalMaximumIterations = 1000;
        public bool WithHole = true;
        public bool MoveObjects = true;
        public string LegendSuffix = "";
        /// <summary>
        /// A negative seed makes each run use a time-based seed.
        /// </summary>
        public int Seed = -1;
    }
}
