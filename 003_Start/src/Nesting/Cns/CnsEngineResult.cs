/*
 * Carries a run's merged outcome: best layout, passes, seconds, placed and total counts, log
 * lines.
 */
using System.Collections.Generic;

namespace Start.Nesting.Cns
{
    internal sealed class CnsEngineResult
    {
        public CnsSolution Best;
        public int Iterations;
        public double Seconds;
        public int Total;
        public int Placed;
        public List<string> Log = new List<string>();
    }
}
