/*
 * Holds the settings for one batch export as public fields with default values, together with the
 * enums that several of those fields take.
 */
namespace Start
{
    public class BatchExportOptions
    {
        public string FileName = "";
        public double Resolution = 230;
        public string OutputPath = "";
        public string PageRange = "";
        /// <summary>
        /// When left unset, ColorMode, Format, Scope and Order each start at their enum's first
        /// member: CMYK, JPG, Selected and ZOrder.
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

    // 下拉框顺序
    public enum ExportFormat { JPG, PNG, PDF, TIF, PLT, DXF, DWG, SVG, AI, PSD }

    public enum ExportColorMode { CMYK, RGB, BW, Gray }

    /// <summary>
    /// The values are written out, so casting a stored int back gives the same member even if the
    /// members are reordered.
    /// </summary>
    public enum ExportOrder { ZOrder = 0, NOrder = 1, SnakeOrder = 2 }

    // 面板上的中文名与服务里的英文名是同一组值
    public enum ExportScope
    {
        Selected, SelectedObjects, View, CurrentPage, AllPages, Pages,
        /// <summary>
        /// Each alias reuses an English member's value, so parsing either name gives the same
        /// number. AllPages has no alias, and ToString on an aliased value may return either name.
        /// </summary>
        全选 = Selected, 选中对象 = SelectedObjects, 视图 = View, 当前页 = CurrentPage, 自定义页 = Pages
    }
}
