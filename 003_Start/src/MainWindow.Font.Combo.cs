/*
 * Pairs a font family name with a favorite flag for font listings.
 */
namespace Start
{
    public class FontEntry
    {
        public string Name { get; set; }       // 폰트 패밀리명
        public bool IsFavorite { get; set; }
    }
}
