/*
 * Produces pseudo-random numbers with the standard MT19937 generator. Seed fills the 624-word
 * state, Twist regenerates it whenever all words have been used, and NextUInt32 tempers one word
 * per call. NextDouble, Prob and NextIndex build on that, and equal seeds give equal sequences.
 */
namespace Start.Nesting.Cns
{
    /// <summary>Mersenne Twister MT19937 üreteci.</summary>
    sealed class CnsRandom
    {
        const int N = 624, M = 397;
        const uint MatrixA = 0x9908b0df, UpperMask = 0x80000000, LowerMask = 0x7fffffff;

        readonly uint[] _mt = new uint[N];
        /// <summary>
        /// The constructor always calls Seed, which sets this to N, so the first draw triggers a
        /// Twist.
        /// </summary>
        int _mti = N + 1;

        public CnsRandom(uint seed) { Seed(seed); }

        public void Seed(uint seed)
        {
            _mt[0] = seed;
            for (int i = 1; i < N; i++)
            {
                // Standard MT19937 initialisation; uint arithmetic wraps modulo 2^32.
                _mt[i] = 1812433253u * (_mt[i - 1] ^ (_mt[i - 1] >> 30)) + (uint)i;
            }
            _mti = N;
        }

        void Twist()
        {
            for (int i = 0; i < N; i++)
            {
                uint y = (_mt[i] & UpperMask) | (_mt[(i + 1) % N] & LowerMask);
                // Combines the upper bit of word i with the lower 31 bits of the next word;
                // indices wrap with modulo N.
                _mt[i] = _mt[(i + M) % N] ^ (y >> 1) ^ ((y & 1u) != 0u ? MatrixA : 0u);
            }
            _mti = 0;
        }

        public uint NextUInt32()
        {
            if (_mti >= N) Twist();
            uint y = _mt[_mti++];
            y ^= y >> 11;
            y ^= (y << 7) & 0x9d2c5680;
            y ^= (y << 15) & 0xefc60000;
            y ^= y >> 18;
            return y;
        }

        const double TwoPow32 = 4294967296.0;
        const double TwoPowNeg64 = 5.42101086242752217E-20;   // 2^-64
        const double ClampMax = 0.99999999999999989;

        /// <summary>[0,1) aralığında değer; yuvarlama 1.0 verirse ClampMax döner.</summary>
        public double NextDouble()
        {
            double a = NextUInt32();
            // Two draws form a 64-bit value scaled by 2^-64; the double sum can round up to 2^64
            // and give exactly 1.0, which is replaced by ClampMax.
            double res = (NextUInt32() * TwoPow32 + a) * TwoPowNeg64;
            return res >= 1.0 ? ClampMax : res;
        }

        public bool Prob(double p)
        {
            if (p == 0) return false;
            if (p == 1) return true;
            // A p of exactly 0 or 1 returns without consuming state; otherwise two words are used
            // and the comparison is inclusive.
            return NextDouble() <= p;
        }

        /// <summary>[0, count) aralığında indeks; count ≤ 1 ise durum tüketilmeden 0 döner.</summary>
        public int NextIndex(int count)
        {
            if (count <= 1) return 0;
            // Example: NextDouble 0.73 with count 5 gives 3.65, which is truncated to index 3.
            return (int)(NextDouble() * count);
        }
    }
}
