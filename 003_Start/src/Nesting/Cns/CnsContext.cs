/*
 * Holds the state one search thread works with: the problem, parameters, its own random source,
 * NFP cache, database and rotation variants, plus the running best and iteration counters. Stop
 * checks combine an optional cancel callback with a wall-clock budget counted from StartTime, and
 * the threshold and jitter helpers read elapsed time, Iteration and Rng so acceptance changes as
 * the run goes on.
 */
using System;

namespace Start.Nesting.Cns
{
    /// <summary>
    /// 套料运行上下文（运行时状态与全局参数）。
    /// </summary>
    internal sealed class CnsContext
    {
        public CnsProblem Problem;
        public CnsParameters Params;
        public CnsSettings Settings;
        public CnsRandom Rng;
        public CnsNfpCache Cache;
        public CnsDatabase Database;
        public CnsVariant[][] Variants;          // [partIndex][angleIndex]

        public double GapMm;
        public int MaxIterations;

        public DateTime StartTime;
        public double BudgetSeconds;
        public Func<bool> Canceled;              // 外部中止（UI 取消）

        public Action<CnsSolution> OnPartial;    // 进度上报（主线程刷新界面）

        // 运行时状态
        public CnsSolution Best;
        public double BestScore;
        public int Iteration;
        public int SinceImprovement;
        public int SheetsUsed;

        /// <summary>
        /// Returns b only when IsBetter says b beats a under weight w; otherwise a is kept.
        /// </summary>
        public CnsSolution BestOf(CnsSolution a, CnsSolution b, double w)
        {
            return CnsEvaluator.IsBetter(a, b, w) ? b : a;
        }

        public bool StopRequested()
        {
            if (Canceled != null && Canceled()) return true;
            // A budget of zero or less stops at the first check, since elapsed seconds are never
            // negative.
            return (DateTime.Now - StartTime).TotalSeconds >= BudgetSeconds;
        }

        public double ElapsedSeconds => (DateTime.Now - StartTime).TotalSeconds;

        /// <summary>
        /// 前 1/3 预算内不设阈值，之后按已用时间比例放大阈值。
        /// </summary>
        public double SlackThreshold(double threshold)
        {
            // Ratio is elapsed time over budget, capped at 1; a budget of zero or less counts as
            // fully spent.
            double ratio = BudgetSeconds <= 0 ? 1.0 : Math.Min(1.0,
                ElapsedSeconds / BudgetSeconds);
            if (ratio < 0.33)
                return 0;            // 前 1/3 预算：不设下限，任何正评价都收
            // Past the first third the multiplier grows from about 1.1 to 1.3, e.g. 50 s of a 100
            // s budget gives ratio 0.5 and threshold × 1.15.
            return threshold * (ratio * 0.3 + 1.0);
        }

        /// <summary>
        /// 选择本次迭代的抖动半径。
        /// </summary>
        public double JitterRadius()
        {
            int start = Params.I("nb_iterations_before_relaxed_mono");
            int iter = Iteration;
            // Jitter applies only while Iteration is below "nb_iterations_before_relaxed_mono";
            // from then on the radius is 0.
            if (start <= iter) return 0.0;
            double prob = Params.D("random_price_frequency");
            if (!Rng.Prob(prob)) return 0.0;
            // When the "random_price_frequency" draw succeeds, the radius is a random fraction of
            // "mono_relaxed_frequency".
            return Params.D("mono_relaxed_frequency") * Rng.NextDouble();
        }

        /// <summary>在 1-lo 与 1+lo 之间随机取一个权重。</summary>
        public double JitterWeight(double lo)
        {
            double hi = 1.0;
            double w = Rng.NextDouble();
            // Maps a draw w to 1 - lo + 2·lo·w, e.g. lo = 0.2 and w = 0.25 give 0.9; lo = 0 always
            // gives 1.0.
            return hi - lo + 2 * lo * w;
        }
    }
}
