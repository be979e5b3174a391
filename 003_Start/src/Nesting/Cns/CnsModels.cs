/*
 * Plain data holders for a nesting run: input parts and sheets, per-angle variants of a part with
 * their prepared geometry, and placed pieces that pair a variant with a position and a sheet.
 */
using Clipper2Lib;

namespace Start.Nesting.Cns
{
    /// <summary>Bir nesting çalışması için parça girdisi.</summary>
    sealed class CnsPart
    {
        public int Id;
        public string Name;
        public Paths64 Shape;        // parça konturları
        public double AreaMm2;
        public double WidthMm;
        public double HeightMm;
        public bool Mandatory;
        public int Priority;
        public int Quantity = 1;
        public double Price = 1;
    }

    sealed class CnsSheet
    {
        public int Id;
        public double WidthMm;
        public double HeightMm;
        public double MarginMm;
        public double AreaMm2 => WidthMm * HeightMm;
        public int Quantity = 1;
    }

    /// <summary>Bir parçanın belirli bir açıdaki duruş varyantı.</summary>
    sealed class CnsVariant
    {
        public CnsPart Part;
        public double Angle;
        public Paths64 Local;
        public Path64 Hull;          // dışbükey zarf
        public Paths64 Inflated;     // şişirilmiş konturlar (NFP girdisi)
        public long BoundsW, BoundsH;
        public long InflatedW, InflatedH;
        public long MinX, MinY;
        public double AreaMm2;
        /// <summary>
        /// Forms part of the CnsNfpCache key together with the other variant's Key and the gap, so
        /// two variants with different geometry must not share a value.
        /// </summary>
        public int Key;                     // önbellek id'si

        Path64[] _pieces;
        /// <summary>
        /// The convex pieces of Inflated are computed on the first call and reused afterwards;
        /// Inflated must be final before that call because later changes are not picked up.
        /// </summary>
        public Path64[] Pieces() => _pieces ?? (_pieces = CnsNfp.Pieces(Inflated));
    }

    /// <summary>Yerleştirilmiş parça = varyant + konum.</summary>
    sealed class CnsPiece
    {
        public CnsVariant Variant;
        public long X, Y;
        public Paths64 World;
        public Paths64 WorldShape;
        public int SheetId;
    }
}
