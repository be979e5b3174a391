/*
 * Converts lengths through the document's FromUnits or a cached factor, routes shape bounds to the
 * bitmap bounding routine, and trims message text for display.
 */
namespace Start
{
    internal static partial class NestBoardReader
    {
        private static double _mmPerUnit = 1.0;

        private static NestRing ShapeBox(dynamic shape, Corel.Interop.VGCore.Document doc)
        {
            return BitmapBox(shape, doc);
        }

        /// <summary>
        /// Calls the document's FromUnits with the millimetre unit until _unitReady is set; with no
        /// document, or once it is set, it multiplies by _mmPerUnit, which starts at 1.0.
        /// </summary>
        private static double Mm(Corel.Interop.VGCore.Document doc, double value)
        {
            return (doc != null && !_unitReady)
                ? doc.FromUnits(value, Corel.Interop.VGCore.cdrUnit.cdrMillimeter)
                : value * _mmPerUnit;
        }

        /// <summary>
        /// Null or empty text yields a fixed fallback message, and longer text is cut to its first
        /// 80 characters.
        /// </summary>
        private static string Short(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "未知错误";
            return text.Length <= 80 ? text : text.Substring(0, 80);
        }
    }
}
