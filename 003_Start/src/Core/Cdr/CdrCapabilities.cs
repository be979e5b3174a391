/*
 * Holds the capability bits for one host version together with its version profile. The Use*
 * properties are single-flag shortcuts over Has, and the two profile flags read as false until
 * Profile is set.
 */
namespace Start.Core.Cdr
{
    /// <summary>
    /// 按 CDR 主版本计算出的能力集。
    /// </summary>
    public sealed class CdrCapabilities
    {
        public CdrCap Caps;
        public int MajorVersion;
        public string VersionString;

        /// <summary>关联的版本画像（IsStable / AllowHighRiskFeatures）。</summary>
        public CdrVersionProfile Profile;

        /// <summary>
        /// Requires all bits of f to be present, not just any of them. With Caps = A|B, Has(A|C) is
        /// false; a flag value of zero is always true.
        /// </summary>
        public bool Has(CdrCap f) { return (Caps & f) == f; }

        /// <summary>
        /// A null Profile reads as not stable rather than throwing.
        /// </summary>
        public bool IsStable
        {
            get { return Profile != null && Profile.IsStable; }
        }

        /// <summary>
        /// A null Profile reads as false, so high-risk features stay off by default.
        /// </summary>
        public bool AllowHighRiskFeatures
        {
            get { return Profile != null && Profile.AllowHighRiskFeatures; }
        }

        public bool UseCqlFind { get { return Has(CdrCap.CqlFind); } }
        public bool UseNativeDimension { get { return Has(CdrCap.NativeDimension); } }
        public bool UseGetPointAt { get { return Has(CdrCap.GetPointAt); } }
        public bool UsePreferenceApi { get { return Has(CdrCap.PreferenceApi); } }
        public bool UseBoundingBoxArray { get { return Has(CdrCap.GetBoundingBox0); } }
        public bool UseSnapPointBBox { get { return Has(CdrCap.SnapPointBBox); } }
        public bool UseActiveViewRefresh { get { return Has(CdrCap.ActiveViewRefresh); } }

        public override string ToString()
        {
            return string.Format("CDR v{0} 能力位: {1}", VersionString, Caps);
        }
    }
}
