namespace Start
{
    public class BatchExportOptions
    {
        public string FileName = "";
        public double Resolution = 230;
        public string OutputPath = "";
        public string PageRange = "";
        /// <summary>
        /// With no initializer, ColorMode starts at the enum's zero value. Format, Scope and Order
        /// below also start there unless a caller sets them.
        /// </summary>
        public ExportColorMode ColorMode;
        public bool Smooth = true;
        public bool AutoNumber = true;
        public string NumberPrefix = "";
        public int SizeDecimals = 2;
        public string Belong = "";
        public string Material = "";
        public string Craft = "";
        public string Count = "";
        public string Size = "";
        public ExportFormat Format;
        public ExportScope Scope;
        public ExportOrder Order;
        public bool PrintBlack = false;
        public bool ExportBoth = false;
        public bool UserConfig = false;
        public double PreviewResolution = 30;
        public bool MergePdf = false;
        public bool SizeEnabled = false;
        public bool SizeFirst = false;
    }
}
