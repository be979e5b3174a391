/*
 * Maps a CorelDRAW major version to a baseline capability mask. Version 26 gets every bit, and
 * every other major version, including unknown future ones and ones below 14, gets the same
 * conservative subset, because ModernBase is assigned from LegacyBase.
 */
namespace Start.Core.Cdr
{
    /// <summary>
    /// 按 CDR 主版本给"保守基线能力"。
    /// </summary>
    public static class CdrCapTable
    {
        /// <summary>14–25 通用保守子集。</summary>
        public static readonly CdrCap LegacyBase =
              CdrCap.FromUnits
            | CdrCap.GetBoundingBox4
            | CdrCap.SnapPointItem
            | CdrCap.DataFieldsDoc
            | CdrCap.DataItemValue
            | CdrCap.ExportBitmap16
            | CdrCap.StorySize
            | CdrCap.ActiveWindowRefresh
            | CdrCap.CreateSelection;

        /// <summary>21–25 默认保守切换位。</summary>
        public static readonly CdrCap ModernBase = LegacyBase;

        /// <summary>26：全部能力位。</summary>
        public static readonly CdrCap All2025 = (CdrCap)(-1);

        /// <summary>
        /// Branches are checked in order and the final return catches anything below 14. For
        /// example, 24 returns ModernBase, 30 returns ModernBase, and 13 returns LegacyBase, which
        /// are the same bits; only 26 returns All2025.
        /// </summary>
        public static CdrCap BaselineForMajor(int major)
        {
            if (major == 26)
                return All2025;
            if (major >= 21 && major <= 25)
                return ModernBase;
            if (major >= 14 && major <= 20)
                return LegacyBase;
            if (major > 26)
                return ModernBase; // 未来大版本：先走现代子集
            return LegacyBase;
        }
    }
}
