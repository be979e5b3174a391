/*
 * Defines solution and problem records and the rules that score and rank solutions.
 * CnsEvaluator.Fill derives a solution's sheet count, capped profit, scrap, per-sheet fill ratios
 * and mandatory flags from its pieces. UsedPrice and ProductionCost then compute and cache costs,
 * and IsBetter orders two solutions through a chain of tie-breakers. Evaluate gives a separate
 * profit-per-cost figure. CnsDatabase keeps one solution per key pair and returns the stored one
 * when a key repeats.
 */
using System;
using System.Collections.Generic;

namespace Start.Nesting.Cns
{
    internal sealed class CnsSolution
    {
        public CnsProblem Problem;
        public List<CnsPiece> Pieces = new List<CnsPiece>();
        public int SheetCount;
        public int Count;
        public double Price;
        public double Scrap;
        /// <summary>
        /// Cost and UsedPrice also act as caches for ProductionCost and UsedPrice, where 0 means
        /// not yet computed.
        /// </summary>
        public double Cost;
        public double UsedPrice;
        public double UnitCostFactor;
        public double CostBase;
        public double UnitFactor;
        public double TotalRatio;
        public double[] SheetRatios;
        public bool CountSatisfied;
        public bool MandatoryHit;
        public string Strategy = "";
        public long KeyInt;
        public long KeyLong;

        public double Value { get { return Price; } }
        public int Empty { get { return Pieces.Count == 0 ? 1 : 0; } }

        /// <summary>
        /// Pieces gets a new list holding the same piece objects, and SheetRatios is copied;
        /// Problem and the other references stay shared.
        /// </summary>
        public CnsSolution CloneShallow()
        {
            CnsSolution c = (CnsSolution)MemberwiseClone();
            c.Pieces = new List<CnsPiece>(Pieces);
            c.SheetRatios = SheetRatios == null ? null : (double[])SheetRatios.Clone();
            return c;
        }
    }

    internal sealed class CnsProblem
    {
        public List<CnsPart> Parts = new List<CnsPart>();
        public List<CnsSheet> Sheets = new List<CnsSheet>();
        public double CutCostPerSheet = 1.0;
        public double MaterialCostPerArea;
        public double BonusThreshold = 1e-6;

        /// <summary>
        /// Indices past the sheet list give zero area.
        /// </summary>
        public double SheetArea(int sheetIndex)
        {
            if (sheetIndex >= Sheets.Count) return 0;
            return Sheets[sheetIndex].AreaMm2;
        }
    }

    internal static class CnsEvaluator
    {
        /// <summary>
        /// Relative tolerance of 1e-7 used as a factor in IsBetter comparisons.
        /// </summary>
        public const double Eps = 1.0000001;

        /// <summary>
        /// Profit per cost. Example: profit 50 over 2 sheets with cut cost 1 and no material cost
        /// gives 25. A missing mandatory quantity or non-positive profit gives 0.
        /// </summary>
        public static double Evaluate(CnsProblem problem, CnsSolution sol)
        {
            if (sol == null || sol.Pieces.Count == 0) return 0;
            int[] count = CountPerPart(problem, sol);
            double profit = 0;
            for (int i = 0; i < problem.Parts.Count; i++)
            {
                CnsPart p = problem.Parts[i];
                // Copies beyond a part's quantity earn nothing.
                int c = Math.Min(count[i], p.Quantity);
                if (c < p.Quantity && p.Mandatory) return 0;
                profit += c * p.Price;
            }
            if (profit <= 0) return 0;
            double cost = problem.CutCostPerSheet * sol.SheetCount;
            for (int i = 0; i < sol.SheetCount && i < problem.Sheets.Count; i++)
                cost += problem.MaterialCostPerArea * problem.Sheets[i].AreaMm2 / 1e6;
            // Non-positive cost falls back to the sheet count, or 1 with no sheets, so the
            // division stays finite.
            if (cost <= 0) cost = sol.SheetCount > 0 ? sol.SheetCount : 1;
            return profit / cost;
        }

        /// <summary>
        /// Counts pieces by part id; ids outside the part list are ignored.
        /// </summary>
        public static int[] CountPerPart(CnsProblem problem, CnsSolution sol)
        {
            int[] count = new int[problem.Parts.Count];
            for (int i = 0; i < sol.Pieces.Count; i++)
            {
                int pid = sol.Pieces[i].Variant.Part.Id;
                if (pid >= 0 && pid < count.Length) count[pid]++;
            }
            return count;
        }

        public static void Fill(CnsProblem problem, CnsSolution sol, bool enforceCounts)
        {
            int[] count = CountPerPart(problem, sol);
            sol.Count = sol.Pieces.Count;
            sol.SheetCount = 0;
            // SheetCount is recomputed as the highest piece SheetId plus one, replacing any
            // earlier value.
            for (int i = 0; i < sol.Pieces.Count; i++)
                if (sol.Pieces[i].SheetId + 1 > sol.SheetCount) sol.SheetCount = sol.Pieces[i].SheetId + 1;

            double profit = 0;
            for (int i = 0; i < problem.Parts.Count; i++)
            {
                CnsPart p = problem.Parts[i];
                profit += Math.Min(count[i], p.Quantity) * p.Price;
            }
            double scrap = 0;
            for (int s = 0; s < sol.SheetCount; s++)
            {
                double area = problem.SheetArea(s);
                double used = 0;
                for (int i = 0; i < sol.Pieces.Count; i++)
                    if (sol.Pieces[i].SheetId == s) used += sol.Pieces[i].Variant.AreaMm2;
                scrap += Math.Max(0, area - used);
            }
            sol.Price = profit;
            sol.Scrap = scrap;
            // Zeroing these clears the UsedPrice and ProductionCost caches, so they are recomputed
            // from the new figures.
            sol.Cost = 0;
            sol.UsedPrice = 0;
            sol.UnitCostFactor = problem.CutCostPerSheet;
            sol.CostBase = sol.SheetCount > 0 ? problem.CutCostPerSheet * sol.SheetCount : 0;
            sol.UnitFactor = sol.SheetCount;
            // profit / CostBase × SheetCount reduces to profit divided by the cut cost per sheet.
            sol.TotalRatio = sol.CostBase > 0 ? profit / sol.CostBase * sol.SheetCount : 0;
            // At least one ratio slot exists, so an empty solution still has SheetRatios[0] = 0.
            int k = Math.Max(1, sol.SheetCount);
            sol.SheetRatios = new double[k];
            for (int s = 0; s < k; s++)
            {
                double area = problem.SheetArea(s);
                double used = 0;
                for (int i = 0; i < sol.Pieces.Count; i++)
                    if (sol.Pieces[i].SheetId == s) used += sol.Pieces[i].Variant.AreaMm2;
                sol.SheetRatios[s] = area > 0 ? used / area : 0;
            }
            sol.CountSatisfied = true;
            for (int i = 0; i < problem.Parts.Count; i++)
            {
                if (count[i] < problem.Parts[i].Quantity && problem.Parts[i].Mandatory) { sol.CountSatisfied = false; break; }
            }
            sol.MandatoryHit = problem.Parts.Exists(p => p.Mandatory);
        }

        /// <summary>
        /// After Fill, UnitFactor equals SheetCount, so 3 sheets give 9.
        /// </summary>
        public static double UsedPrice(CnsSolution sol)
        {
            if (sol.UsedPrice != 0) return sol.UsedPrice;
            sol.UsedPrice = sol.UnitFactor > 0 ? sol.UnitFactor * Math.Max(1, sol.SheetCount) : 1;
            return sol.UsedPrice;
        }

        public static double ProductionCost(CnsSolution sol)
        {
            if (sol.Cost != 0) return sol.Cost;
            sol.Cost = sol.CostBase > 0 ? sol.CostBase : Math.Max(1, sol.SheetCount);
            return sol.Cost;
        }

        /// <summary>
        /// Relative equality to 1e-7 of |a|; the 1e-300 term lets two zeros compare equal.
        /// </summary>
        private static bool Within(double a, double b)
        {
            return Math.Abs(a - b) * 1e7 <= Math.Abs(a) + 1e-300;
        }

        /// <summary>
        /// Returns true when b should replace a. Checks in order: emptiness, mandatory flag, piece
        /// count and zero cost base. It then compares sheet ratios if either count is unsatisfied,
        /// otherwise used price (a's divided by w). Last come total ratio (a's times w), scrap,
        /// production cost and unit cost factor. A full tie returns false.
        /// </summary>
        public static bool IsBetter(CnsSolution a, CnsSolution b, double w = 1.0)
        {
            if (a == null) return b != null;
            if (b == null) return false;
            if (a.Empty != b.Empty) return a.Empty == 1;
            if (a.MandatoryHit != b.MandatoryHit) return b.MandatoryHit;
            if (a.Count != b.Count) return b.Count > a.Count;
            if (a.CostBase != 0 || b.CostBase != 0)
            {
                if (a.CostBase == 0) return true;
                if (b.CostBase == 0) return false;
            }
            if (!a.CountSatisfied || !b.CountSatisfied)
            {
                int n = Math.Min(a.SheetRatios?.Length ?? 0, b.SheetRatios?.Length ?? 0);
                // The loop stops before the last common sheet, so solutions with one sheet skip
                // this stage.
                for (int i = 0; i < n - 1; i++)
                {
                    double x = a.SheetRatios[i];
                    double y = b.SheetRatios[i];
                    if (x * Eps < y) return true;
                    if (y * Eps < x) return false;
                }
            }
            else
            {
                double u = UsedPrice(a) / w;
                double v = UsedPrice(b);
                if (v * Eps < u) return true;
                if (u * Eps < v) return false;
            }
            double ra = w * a.TotalRatio;
            double rb = b.TotalRatio;
            if (ra * Eps < rb) return true;
            if (rb * Eps < ra) return false;
            if (!Within(a.Scrap, b.Scrap)) return b.Scrap < a.Scrap;
            double ca = ProductionCost(a);
            double cb = ProductionCost(b);
            if (!Within(ca, cb)) return cb < ca;
            if (!Within(a.UnitCostFactor, b.UnitCostFactor)) return b.UnitCostFactor < a.UnitCostFactor;
            return false;
        }

        /// <summary>
        /// Equal count, exactly equal scrap and cost base within 1e-9 relative are required, and
        /// b's production cost may exceed a's by at most 1e-9 relative. Calling ProductionCost
        /// fills its cache on both solutions.
        /// </summary>
        public static bool SameSolution(CnsSolution a, CnsSolution b)
        {
            if (a.Count != b.Count || a.Scrap != b.Scrap) return false;
            if (Math.Abs(a.CostBase - b.CostBase) > 1e-9 * Math.Max(1.0, Math.Abs(a.CostBase))) return false;
            return ProductionCost(b) <= 1.000000001 * ProductionCost(a);
        }
    }

    /// <summary>
    /// Stores the first solution seen for each (KeyInt, KeyLong) pair.
    /// </summary>
    internal sealed class CnsDatabase
    {
        private readonly Dictionary<ValueTuple<long, long>, CnsSolution> _map = new Dictionary<ValueTuple<long, long>, CnsSolution>();
        private readonly CnsRandom _rng;

        public CnsDatabase(CnsRandom rng) { _rng = rng; }

        public int Count { get { return _map.Count; } }

        public CnsSolution Add(CnsSolution cand, double score, bool limited)
        {
            if (limited && cand.SheetCount > 0)
            {
                double hi = Math.Min(0.6, score);
                double hj = Math.Max(0.9, score);
                if (score < hi)
                {
                    double r = _rng.NextDouble();
                    if ((hj - hi) * r + hi <= 0.0) return cand;
                }
            }
            ValueTuple<long, long> k = new ValueTuple<long, long>(cand.KeyInt, cand.KeyLong);
            // On a repeated key the stored solution is returned and the candidate is dropped, so
            // callers receive the existing instance.
            if (_map.TryGetValue(k, out CnsSolution sol)) return sol;
            _map[k] = cand;
            return cand;
        }
    }
}
