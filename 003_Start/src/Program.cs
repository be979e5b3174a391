/*
 * Declares a sealed options type made only of public fields and no logic, so each value starts at
 * its C# default, 0 or false, until a caller sets it.
 */
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Windows;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using OpenCvSharp;
using WpfApplication = System.Windows.Application;

namespace Start
{
    /// <summary>
    /// The type checks no ranges, so any int value, including zero or a negative, is stored as
    /// given.
    /// </summary>
    public sealed class SprayColorOptions
    {
        public int Columns;
        public int Rows;
        public int Mode;
        public int Tone;
        public int Direction;
        public int Strength;
        public int LabelMode;
        public bool VaryC;
        public bool VaryM;
        public bool VaryY;
        public bool VaryK;
        public int BaseC;
        public int BaseM;
        public int BaseY;
        public int BaseK;
        public int CellSizeMm;
        public int LabelSizePt;
    }
}
