/*
 * Shows a generic feature panel whose title and body text come from the catalog entry matching a
 * fixed tag, and lists the entry types that bind each feature panel to the host application
 * object. The theme subscription is tied to the control's lifetime: the constructor creates a
 * ThemeManager, Unloaded disposes it and clears the field, and Loaded builds a new one if it was
 * cleared. ApplyTheme skips work while no ThemeManager exists. Refresh runs once at construction
 * and again on every Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Start
{
    /// <summary>
    /// 功能面板通用类。
    /// </summary>
    public partial class PanelUI : UserControl
    {
        private Corel.Interop.VGCore.Application _app;
        private ThemeManager _theme;
        /// <summary>
        /// Lookup key into FunctionCatalog; also the text shown by the execute button.
        /// </summary>
        private readonly string _tag;
        /// <summary>
        /// Set by Unloaded so a repeated Unloaded does not dispose twice; cleared again when Loaded
        /// creates a new ThemeManager.
        /// </summary>
        private bool _themeDisposed;

        public PanelUI(object app) : this(app, "select_same")
        {
        }

        /// <summary>留给各功能面板（如统一字体）的构造入口，固定自己的 Tag。</summary>
        public PanelUI(object app, string fixedTag)
        {
            InitializeComponent();
            // The `as` cast leaves _app null when the argument is not a VGCore Application, and
            // that null is passed on to ThemeManager.
            _app = app as Corel.Interop.VGCore.Application;
            _tag = fixedTag;
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += ApplyTheme;
            // Applied once here so the resources exist before the first layout, not only after a
            // theme change.
            ApplyTheme();
            Loaded += (s, e) =>
            {
                // A control can be loaded again after being unloaded, for example when
                // re-parented. The cleared field marks that the previous manager was disposed and
                // must be replaced.
                if (_theme == null)
                {
                    _themeDisposed = false;
                    _theme = new ThemeManager(_app);
                    _theme.ThemeChanged += ApplyTheme;
                }
                Refresh();
                ApplyTheme();
            };
            Unloaded += (s, e) =>
            {
                if (_themeDisposed) return;
                _themeDisposed = true;
                // The field is cleared before Dispose runs, so an ApplyTheme triggered meanwhile
                // returns early; any exception from Dispose is swallowed.
                var t = _theme;
                _theme = null;
                try { t?.Dispose(); } catch { }
            };
            // Fills the texts before the first Loaded, so the panel is not blank if it is shown
            // before loading completes.
            Refresh();
        }

        private void Refresh()
        {
            var def = FunctionCatalog.All.Find(d => d.Tag == _tag);
            // An unknown tag falls back to the raw tag as the display name.
            var name = def != null ? def.Name : _tag;
            TitleText.Text = name;
            BodyText.Text = "功能面板：" + name + "（这里接入具体算法/操作）";
        }

        private void ApplyTheme()
        {
            if (_theme == null) return;
            Resources["PanelBg"] = _theme.MenuBgBrush;
            Resources["PanelTitleText"] = _theme.TextBrush;
            // The body text is a fixed mid-gray that is lighter on dark themes and darker on light
            // ones.
            Resources["PanelBodyText"] = new SolidColorBrush(
                _theme.IsDark ? Color.FromRgb(0xAA, 0xAA, 0xAA) : Color.FromRgb(0x64, 0x64, 0x64));
        }

        private void Execute_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("执行：" + _tag, "Start");
        }
    }

    /// <summary>
    /// 各功能面板的入口类型。
    /// </summary>
    public class PanelSelectSame : SelectSamePanel
    {
        public PanelSelectSame(object app) : base(app) { }
    }

    public class PanelUniformSize : UniformSizePanel
    {
        public PanelUniformSize(object app) : base(app) { }
    }

    public class PanelDimension : DimensionPanel
    {
        public PanelDimension(object app) : base(app) { }
    }

    public class PanelAlignDistribute : AlignDistributePanel
    {
        public PanelAlignDistribute(object app) : base(app) { }
    }

    public class PanelBatchExport : BatchExportPanel
    {
        public PanelBatchExport(object app) : base(app) { }
    }

    public class PanelQuickOps : QuickOpsPanel
    {
        /// <summary>
        /// Passes QuickOpsMode.None as the fixed mode for this entry.
        /// </summary>
        public PanelQuickOps(object app) : base(app, QuickOpsMode.None) { }
    }

    public class PanelClosePath : ClosePathPanel
    {
        public PanelClosePath(object app) : base(app) { }
    }

    public class PanelConvertToX4 : ConvertToX4Panel
    {
        public PanelConvertToX4(object app) : base(app) { }
    }

    public class PanelUniformFont : PanelUI
    {
        /// <summary>
        /// These PanelUI entries differ only in the fixed tag, which selects their catalog title.
        /// </summary>
        public PanelUniformFont(object app) : base(app, "uniform_font") { }
    }

    public class PanelPerimeter : PanelUI
    {
        public PanelPerimeter(object app) : base(app, "perimeter") { }
    }

    public class PanelTextSplit : PanelUI
    {
        public PanelTextSplit(object app) : base(app, "text_split") { }
    }

    public class PanelAdvancedProps : AdvancedPropsPanel
    {
        /// <summary>
        /// Unlike the other entries, this casts app directly, so a non-Application argument throws
        /// here before the base constructor runs.
        /// </summary>
        public PanelAdvancedProps(object app) : base(app, Core.Cdr.CdrAdapterFactory.CreateForAddon((Corel.Interop.VGCore.Application)app)) { }
    }

    public class PanelQuote : QuotePanel
    {
        public PanelQuote(object app) : base(app) { }
    }

    public class PanelTextProcessor : TextProcessorPanel
    {
        public PanelTextProcessor(object app) : base(app) { }
    }

    public class PanelAdvancedRotate : AdvancedRotatePanel
    {
        public PanelAdvancedRotate(object app) : base(app) { }
    }

    public class PanelObjectFrame : ObjectFramePanel
    {
        public PanelObjectFrame(object app) : base(app) { }
    }

    public class PanelSprayColor : SprayColorPanel
    {
        public PanelSprayColor(object app) : base(app) { }
    }
}
