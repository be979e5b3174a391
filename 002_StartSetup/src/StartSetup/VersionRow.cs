using System.Drawing;

namespace StartSetup {
    internal sealed class VersionRow {
        public int       Major;
        public string    Name;
        public string    Path;       // empty when only downloadable
        public string    Badge;      // "installed" | "downloadable" | null
        public Rectangle Rect;       // hit area (in client coords)
        public Suite     Suite;      // non-null for downloadable rows
        /// <summary>
        /// Starts true, so each new row begins ticked until the user clears its checkbox.
        /// </summary>
        public bool      Selected = true; // checkbox state when Badge==downloadable
    }
}
