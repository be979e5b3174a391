/*
 * Plain mutable settings holder with public fields and defaults for size, X/Y counts and spacings,
 * note text, grouping, color and layer name; no code here validates or uses them.
 */
using System;
using System.Drawing;

namespace Start
{
    public class MarkPointOptions
    {
        public int Type;
        public double L, R, T, B;
        public double Size = 5;
        public int CountX = 2;
        public int CountY = 2;
        public bool CountMode;
        public double SpaceX = 300;
        public double SpaceY = 300;
        public bool SpaceMode;
        public bool NoteEnabled = true;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Note = "";
        public int NotePos;
        public int GroupMode = 2;
        public Color Color = Color.Red;
        public string LayerName = "定位点";
    }
}
