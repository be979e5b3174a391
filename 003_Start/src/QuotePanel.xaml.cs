/*
 * Code-behind for a WPF quote panel hosted in CorelDRAW. It loads quote rows from the current
 * selection through QuoteService, shows them in the RowsItems list, and lets the user edit them
 * inline. When data linkage is on, an edit is copied to every other row with the same name,
 * material and calc mode. Rows can also be sent to the price-library windows, totalled, or
 * exported to CSV or to an HTML table saved as .xls. The .xls export adds per-row JPEG thumbnails
 * and two VBS scripts that embed or clear the pictures through Excel COM. The _items collection is
 * the shared state behind every feature. The _loading and _suppressEditEvent flags keep change
 * handlers quiet while the code itself rewrites rows or controls.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Start.Core.Cdr;

namespace Start
{
    public partial class QuotePanel : UserControl
    {
        /// <summary>
        /// Cast with as, so it is null when the constructor receives anything other than a VGCore
        /// Application; every document, selection and export call goes through this reference.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// Loads rows from the selection, merges, sorts, builds the max-area row and computes
        /// totals; it is built on top of _propsSvc, so the constructor creates _propsSvc first.
        /// </summary>
        private readonly QuoteService _svc;
        private readonly AdvancedPropsService _propsSvc;
        private readonly ThemeManager _theme;
        /// <summary>
        /// True while the code fills the table or sets controls itself; ChkDataLink_Changed and the
        /// edit handlers return early while it is set, so programmatic changes are not treated as
        /// user edits.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Makes DisposeTheme run its unsubscribe and dispose steps only once, even if Unloaded
        /// fires again.
        /// </summary>
        private bool _themeDisposed;
        /// <summary>
        /// Bound as RowsItems.ItemsSource; the constructor hooks CollectionChanged, so every Add,
        /// Clear or remove recomputes the total. Edits to a row's own properties do not raise
        /// CollectionChanged.
        /// </summary>
        private ObservableCollection<QuoteItem> _items = new ObservableCollection<QuoteItem>();
        /// <summary>
        /// Last unit picked in CboUnit; starts as mm and is only written by
        /// CboUnit_SelectionChanged.
        /// </summary>
        private string _currentUnit = "mm";
        // 配置项
        private bool _dataLinkage = true; // 数据联动（默认开启）
        // 引用我的价格库/引用平台价格库 窗口引用
        private FactoryQuoteWindow _priceLibWindow;
        private FactoryQuoteWindow _factoryQuoteWindow;
        // 表格悬浮高亮
        private static readonly Brush HighlightBrush = new SolidColorBrush(Color.FromArgb(40, 242, 152, 61));
        private static readonly Brush TransparentBrush = Brushes.Transparent;
        /// <summary>
        /// Holds the cell Border last entered, not the row Grid that gets painted.
        /// </summary>
        private Border _lastHighlightRow;
        /// <summary>
        /// Lets ClearHighlight repaint the previously highlighted column transparent before a new
        /// column is lit.
        /// </summary>
        private string _lastHighlightCol; // 当前高亮的列 Tag
        // 编辑追踪
        private string _editingOldValue;
        /// <summary>
        /// Name captured on focus; it is needed because by LostFocus the row's own Name may already
        /// hold the edited text.
        /// </summary>
        private string _editingOldName;
        /// <summary>
        /// Material captured on focus, used as the match key when the Material field itself is
        /// edited.
        /// </summary>
        private string _editingOldMaterial;
        /// <summary>
        /// Calc mode captured on focus along with name and material.
        /// </summary>
        private string _editingOldCalcMode;
        /// <summary>
        /// Set while ApplySameField writes to other rows, so focus and selection events raised by
        /// those writes do not start another round of propagation.
        /// </summary>
        private bool _suppressEditEvent;

        /// <summary>
        /// Lives under the roaming AppData folder at CDRPlugin\quote_config.txt; the file holds
        /// key=value lines, of which only DataLinkage is read.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(dir, "CDRPlugin", "quote_config.txt");
            }
        }

        /// <summary>
        /// The order matters: controls exist only after InitializeComponent, and theme brushes are
        /// applied before the list is bound. The saved config is loaded before the checkbox is set,
        /// under _loading, so that restoring it does not write it back. CollectionChanged is hooked
        /// last.
        /// </summary>
        public QuotePanel(object app)
        {
            // Wrapped so a logging failure can never stop the panel from being built.
            try { AppGuard.Breadcrumb("QuotePanel 构造开始"); } catch { }
            InitializeComponent();
            TextInputFix.Attach(this); // TextBox 文本输入兼容修复（平台/版本无关）
            _app = app as Corel.Interop.VGCore.Application;
            // The adapter comes from CdrAdapterFactory for the add-in host; QuoteService receives
            // the same props service instance.
            _propsSvc = new AdvancedPropsService(_app, CdrAdapterFactory.CreateForAddon(_app));
            _svc = new QuoteService(_app, _propsSvc);
            _theme = new ThemeManager(_app);
            // Subscribes to both the instance and the static global theme event; the static one
            // keeps this panel reachable until DisposeTheme removes it.
            _theme.ThemeChanged += SafeApply;
            ThemeManager.GlobalThemeChanged += SafeApply;
            // Unloading releases the theme subscriptions and the ThemeManager.
            Unloaded += (s, e) => DisposeTheme();
            // Reapplies the theme and rechecks the factory button each time the panel is loaded,
            // since login state may have changed while it was hidden.
            Loaded += (s, e) => { SafeApply(); UpdateFactoryButton(); };
            SafeApply();
            RowsItems.ItemsSource = _items;
            LoadConfig();
            _loading = true;
            // Selecting index 0 raises CboUnit_SelectionChanged, which does not check _loading, so
            // QuoteItem.DisplayUnit is set to the first unit here.
            CboUnit.SelectedIndex = 0;
            ChkDataLink.IsChecked = _dataLinkage;
            _loading = false;
            // Hooked after setup so any later row add, remove or clear refreshes TxtTotal.
            _items.CollectionChanged += (s, e) => UpdateTotal();
            UpdateFactoryButton();
        }

        private void DisposeTheme()
        {
            // Guard set before the work, so a second call returns at once even if a step below
            // throws.
            if (_themeDisposed) return;
            _themeDisposed = true;
            // Each step has its own try, so a failure removing one handler still lets the others
            // and Dispose run.
            try { _theme.ThemeChanged -= SafeApply; } catch { }
            try { ThemeManager.GlobalThemeChanged -= SafeApply; } catch { }
            try { _theme.Dispose(); } catch { }
        }

        // ========== 引用平台价格库按钮：仅在已登录且有权限时显示 ==========
        private void UpdateFactoryButton()
        {
            // Shown only when both the token check and the factory-quote permission check pass; if
            // either throws, the visibility is left unchanged.
            try { BtnFactoryQuote.Visibility = Cloud.CloudSession.HasValidToken() && Cloud.CloudSession.CanUseFactoryQuote() ? Visibility.Visible : Visibility.Collapsed; } catch { }
        }

        /// <summary>
        /// Dispatcher.Invoke runs ApplyTheme synchronously on the UI thread; if marshalling throws,
        /// the direct call is tried, and its errors are swallowed too.
        /// </summary>
        private void SafeApply()
        {
            // 跨线程打通：ThemeManager 的换肤事件可能在非 UI 线程触发
            try { if (Dispatcher.CheckAccess()) ApplyTheme(); else Dispatcher.Invoke(ApplyTheme); }
            catch { try { ApplyTheme(); } catch { } }
        }

        private void ApplyTheme()
        {
            try
            {
                // Decides which of the two triples each Brush call below uses.
                bool dark = _theme.IsDark;
                // Replaces entries in this control's Resources under fixed keys, so anything
                // looking them up gets the new brushes.
                var res = this.Resources;
                res["PnlBg"] = Brush(dark, 45, 45, 48, 244, 244, 244);
                res["PnlText"] = Brush(dark, 214, 214, 214, 43, 43, 43);
                res["PnlInputBg"] = Brush(dark, 31, 31, 31, 255, 255, 255);
                res["PnlBorder"] = Brush(dark, 85, 85, 85, 170, 170, 170);
                res["PnlBtnBg"] = Brush(dark, 58, 58, 60, 236, 236, 236);
                res["PnlHeader"] = Brush(dark, 58, 58, 60, 228, 228, 228);
                res["PnlCellBorder"] = Brush(dark, 69, 69, 69, 200, 200, 200);
                res["PnlHover"] = Brush(dark, 74, 74, 74, 224, 224, 224);
                res["PnlImgBg"] = Brush(dark, 37, 37, 38, 232, 232, 232);
                res["PnlDim"] = Brush(dark, 136, 136, 136, 119, 119, 119);
                // RootBorder is set directly as well, in case it is null-safe only after the
                // template has loaded.
                if (RootBorder != null)
                    RootBorder.Background = (Brush)this.Resources["PnlBg"];
            }
            catch { }
        }

        /// <summary>
        /// Picks the dark RGB triple when dark is true, otherwise the light one; for example
        /// Brush(true, 45,45,48, 244,244,244) gives RGB 45,45,48. Ints are cast to byte, so values
        /// outside 0–255 wrap.
        /// </summary>
        private static Brush Brush(bool dark, int dr, int dg, int db, int lr, int lg, int lb)
        {
            return new SolidColorBrush(dark
                ? Color.FromRgb((byte)dr, (byte)dg, (byte)db)
                : Color.FromRgb((byte)lr, (byte)lg, (byte)lb));
        }

        // ========== 配置存储（数据联动开关） ==========
        private void LoadConfig()
        {
            // A missing file, unreadable file or any exception keeps the default of linkage on.
            try
            {
                if (File.Exists(ConfigPath))
                {
                    foreach (string line in File.ReadAllLines(ConfigPath))
                    {
                        // The prefix "DataLinkage=" is 12 characters, so Substring(12) is the
                        // value; only exactly "1" means on, and a later matching line overrides an
                        // earlier one.
                        if (line.StartsWith("DataLinkage=")) _dataLinkage = line.Substring(12) == "1";
                    }
                }
            }
            catch { }
        }

        private void SaveConfig()
        {
            try
            {
                // Creates the CDRPlugin folder if needed; the file is then overwritten with the
                // single DataLinkage line. Errors are swallowed, so the setting may just not
                // persist.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, "DataLinkage=" + (_dataLinkage ? "1" : "0"));
            }
            catch { }
        }

        private void ChkDataLink_Changed(object sender, RoutedEventArgs e)
        {
            // Returns while the constructor restores the checkbox, so loading the config does not
            // immediately save it again.
            if (_loading) return;
            _dataLinkage = ChkDataLink.IsChecked == true;
            SaveConfig();
        }

        // ========== 图片单击框选当前行对应图形 ==========
        private void ImgCell_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicking a row's image replaces the document selection with that row's shape and
            // zooms the active view to it; rows without a ShapeRef do nothing, and COM failures
            // are swallowed.
            Border border = sender as Border;
            if (border == null) return;
            QuoteItem item = border.DataContext as QuoteItem;
            if (item == null || item.ShapeRef == null) return;
            // 框选当前行对应图形
            try
            {
                _app.ActiveDocument.ClearSelection();
                item.ShapeRef.Selected = true;
                _app.ActiveWindow.ActiveView.ToFitSelection();
            }
            catch { }
        }

        // ========== 表格悬浮高亮 ==========
        private void Cell_MouseEnter(object sender, MouseEventArgs e)
        {
            // Cells whose Tag is not a non-empty string are not part of the highlight scheme and
            // are ignored.
            Border cell = sender as Border;
            if (cell == null) return;
            string colTag = cell.Tag as string;
            if (string.IsNullOrEmpty(colTag)) return;

            // sender 是单元格 Border → DataTemplate 内的 Grid（行容器）
            Grid rowGrid = FindParent<Grid>(cell);
            if (rowGrid == null) return;

            // 清除上次高亮
            ClearHighlight();

            // 高亮行容器（整行跟随）
            rowGrid.Background = HighlightBrush;
            // Only the cell is stored; ClearHighlight repaints all rows rather than just this one.
            _lastHighlightRow = cell;
            _lastHighlightCol = colTag;

            // 高亮所有行的该列单元格
            HighlightColumn(colTag);
        }

        /// <summary>
        /// Visits each item index; ContainerFromIndex gives null for containers not generated yet,
        /// and those are skipped. The first Grid found inside each presenter is taken as that row's
        /// grid.
        /// </summary>
        private void ClearHighlight()
        {
            try
            {
                for (int i = 0; i < RowsItems.Items.Count; i++)
                {
                    ContentPresenter preset = RowsItems.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                    if (preset == null) continue;
                    Grid gridBg = FindVisualChild<Grid>(preset);
                    if (gridBg != null) gridBg.Background = TransparentBrush;
                }
                // 恢复上次高亮列
                if (!string.IsNullOrEmpty(_lastHighlightCol))
                    HighlightColumn(_lastHighlightCol, true);
            }
            catch { }
        }

        /// <summary>
        /// Only direct Border children of each row Grid whose Tag equals colTag are painted: the
        /// highlight brush normally, transparent when clear is true.
        /// </summary>
        private void HighlightColumn(string colTag, bool clear = false)
        {
            try
            {
                for (int i = 0; i < RowsItems.Items.Count; i++)
                {
                    ContentPresenter preset = RowsItems.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                    if (preset == null) continue;
                    Grid gridBg = FindVisualChild<Grid>(preset);
                    if (gridBg == null) continue;
                    foreach (object child in gridBg.Children)
                    {
                        Border b = child as Border;
                        if (b != null && (b.Tag as string) == colTag)
                            b.Background = clear ? TransparentBrush : HighlightBrush;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tests obj itself first, then walks VisualTreeHelper parents; returns null when no
        /// ancestor is of type T.
        /// </summary>
        private T FindParent<T>(DependencyObject obj) where T : DependencyObject
        {
            while (obj != null)
            {
                if (obj is T) return (T)obj;
                obj = VisualTreeHelper.GetParent(obj);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search in child order that returns the first descendant of type T; the
        /// parent itself is not tested.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T) return (T)child;
                T result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        // ========== 引用刷新 ==========
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the whole table with rows read from the current selection, merged by
            // property first when ChkPropImg is checked. _loading is held during the rebuild so
            // edit handlers ignore the churn, and it is reset in the catch so an error cannot
            // leave handlers silenced.
            try
            {
                AppGuard.Breadcrumb("报价-引用刷新 开始");
                _loading = true;
                var items = _svc.LoadFromSelection();
                if (ChkPropImg.IsChecked == true)
                    items = _svc.MergeSameProps(items);
                // Clear and each Add raise CollectionChanged, so the total is recalculated per
                // change; the explicit UpdateTotal afterwards leaves the final figure.
                _items.Clear();
                foreach (var it in items)
                    _items.Add(it);
                _loading = false;
                UpdateTotal();
            }
            catch (Exception ex)
            {
                _loading = false;
                AppGuard.Report("报价-引用刷新", ex);
                MessageBox.Show("引用刷新失败: " + ex.Message);
            }
        }

        // 引用我的价格库：需登录，把当前行载入报价窗口
        private void BtnPriceLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Opens the personal price-library window, which needs a valid cloud token and at
            // least one row. It gets a new list holding the same QuoteItem instances, no export
            // callback, UpdateTotal as a callback, and true as its last argument.
            try
            {
                AppGuard.Breadcrumb("报价-引用我的价格库 开始");
                if (!Cloud.CloudSession.HasValidToken())
                {
                    MessageBox.Show("请先登录云端账号后再使用引用我的价格库。",
                        "引用我的价格库", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (_items.Count == 0)
                {
                    MessageBox.Show("表格里还没有报价行，请先「引用刷新」载入对象。",
                        "引用我的价格库", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // A window that is still loaded is just activated, so at most one of these windows
                // exists at a time.
                if (_priceLibWindow != null && _priceLibWindow.IsLoaded)
                {
                    _priceLibWindow.Activate();
                    return;
                }
                var items = _items.ToList();
                var win = new FactoryQuoteWindow(items, null, UpdateTotal, true);
                // On close the reference is cleared so the next click opens a fresh window, and
                // the total is recomputed from the rows.
                win.Closed += (s, _) => { _priceLibWindow = null; UpdateTotal(); };
                _priceLibWindow = win;
                win.Show();
                UpdateTotal();
            }
            catch (Exception ex)
            {
                AppGuard.Report("报价-引用我的价格库", ex);
                MessageBox.Show("引用我的价格库失败: " + ex.Message);
            }
        }

        // 引用平台价格库：需登录，弹出窗口选择各工厂价格
        private void BtnFactoryQuote_Click(object sender, RoutedEventArgs e)
        {
            // Same gating and single-window logic as the price library. This window also gets an
            // export callback that runs ExportOneSheetAsync with this panel's current export
            // settings, and false as its last argument.
            try
            {
                AppGuard.Breadcrumb("报价-引用平台价格库 开始");
                if (!Cloud.CloudSession.HasValidToken())
                {
                    MessageBox.Show("请先登录云端账号后再使用引用平台价格库。",
                        "引用平台价格库", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (_items.Count == 0)
                {
                    MessageBox.Show("表格里还没有报价行，请先「引用刷新」载入对象。",
                        "引用平台价格库", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (_factoryQuoteWindow != null && _factoryQuoteWindow.IsLoaded)
                {
                    _factoryQuoteWindow.Activate();
                    return;
                }
                var items = _items.ToList();
                // The lambda forwards path, row list and progress straight to ExportOneSheetAsync.
                var win = new FactoryQuoteWindow(items, (path, it, progress) => ExportOneSheetAsync(path, it, progress), UpdateTotal, false);
                win.Closed += (s, _) => { _factoryQuoteWindow = null; UpdateTotal(); };
                _factoryQuoteWindow = win;
                win.Show();
                UpdateTotal();
            }
            catch (Exception ex)
            {
                AppGuard.Report("报价-引用平台价格库", ex);
                MessageBox.Show("引用平台价格库失败: " + ex.Message);
            }
        }

        // ========== 添加行 ==========
        private void BtnAddRow_Click(object sender, RoutedEventArgs e)
        {
            // A blank QuoteItem is appended; the collection change updates the total.
            AppGuard.Breadcrumb("报价-手动加行");
            _items.Add(new QuoteItem());
        }

        private void BtnAppendMaxArea_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AppGuard.Breadcrumb("报价-以最大面积追加对象 开始");
                // Returns null when nothing is selected, which the message below reports.
                var item = _svc.BuildMaxAreaItem();
                if (item == null)
                {
                    MessageBox.Show("请先选中至少一个对象。");
                    return;
                }

                _items.Add(item);
                // The rows are copied out, sorted by QuoteService and re-added, because
                // ObservableCollection has no in-place sort; each Clear and Add fires
                // CollectionChanged.
                var ordered = _items.ToList();
                _svc.SortItems(ordered);
                _items.Clear();
                foreach (var sorted in ordered)
                    _items.Add(sorted);
                UpdateTotal();
            }
            catch (Exception ex)
            {
                AppGuard.Report("报价-以最大面积追加对象", ex);
                MessageBox.Show("追加失败: " + ex.Message);
            }
        }

        // ========== 单位切换 ==========
        private void CboUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Falls back to mm when nothing is selected or the item is not a string. DisplayUnit
            // is static, so it affects every QuoteItem, and each row is asked to refresh its shown
            // values.
            string unit = CboUnit.SelectedItem as string ?? "mm";
            _currentUnit = unit;
            QuoteItem.DisplayUnit = unit; // 全局切换单位同步到所有行显示
            foreach (var item in _items)
                item.RefreshUnitDisplay();
        }

        // ========== 合计 ==========
        private void UpdateTotal()
        {
            // Formats the service total with two decimals in the current culture; for example
            // 1234.5 shows as 1234.50.
            TxtTotal.Text = _svc.CalcTotal(_items).ToString("F2");
        }

        // ========== 导出 ==========
        private async void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Asks for a target file, then branches on its extension. For .csv it writes a flat
            // text table. Otherwise it writes the HTML sheet, thumbnails and scripts into a new
            // folder while the button shows progress and is disabled.
            try
            {
                AppGuard.Breadcrumb("报价-导出数据 开始");
                // The default file name carries a yyyyMMdd_HHmmss timestamp so repeated exports do
                // not collide.
                var sfd = new SaveFileDialog { Filter = "Excel文件|*.xls|CSV文件|*.csv", FileName = "报价表_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") };
                if (sfd.ShowDialog() != true) return;

                bool outputImg = ChkOutImg.IsChecked == true;
                bool outputFormula = ChkOutFormula.IsChecked == true;
                bool reuseByProps = ChkPropImg.IsChecked == true;

                // The choice follows the extension typed or picked, compared case-insensitively;
                // any name not ending in .csv takes the Excel path.
                if (sfd.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    ExportCsv(sfd.FileName);
                    MessageBox.Show("导出成功: " + sfd.FileName);
                }
                else
                {
                    // 导出缩略图为独立文件夹，与试墙一致
                    BtnExport.IsEnabled = false;
                    string oldContent = BtnExport.Content as string;
                    // The folder is named after the chosen file without its extension, next to it;
                    // choosing D:\q\a.xls gives folder D:\q\a, workbook D:\q\a\a.xls, and images
                    // plus scripts inside that folder.
                    string exportDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(sfd.FileName), System.IO.Path.GetFileNameWithoutExtension(sfd.FileName));
                    try { System.IO.Directory.CreateDirectory(exportDir); } catch { }
                    string finalPath = System.IO.Path.Combine(exportDir, System.IO.Path.GetFileName(sfd.FileName));
                    // Thumbnail resolution: 10 for 低, 40 for 高, and 20 for any other choice or no
                    // selection.
                    int imgRes = 20;
                    string resStr = CboImgRes.SelectedItem as string;
                    if (resStr == "低") imgRes = 10;
                    else if (resStr == "高") imgRes = 40;
                    // The progress callback rewrites the button text, for example 导出中 3/10.
                    await ExportExcelHtmlAsync(finalPath, _items.ToList(), outputFormula, outputImg, reuseByProps, imgRes,
                        (cur, total) => BtnExport.Content = $"导出中 {cur}/{total}");
                    BtnExport.Content = oldContent;
                    BtnExport.IsEnabled = true;
                    MessageBox.Show("导出成功: " + exportDir);
                }
            }
            catch (Exception ex)
            {
                // On failure the button is re-enabled and given a fixed caption instead of the
                // saved one.
                BtnExport.IsEnabled = true;
                BtnExport.Content = "导出数据";
                AppGuard.Report("报价-导出数据", ex);
                MessageBox.Show("导出失败: " + ex.Message);
            }
        }

        // 报价工厂「导出报价Excel明细」调用：把给定行列表导出为一份 Excel（与「导出数据」走同一导出核心）
        internal async System.Threading.Tasks.Task ExportOneSheetAsync(string path, List<QuoteItem> items, Action<int, int> progress)
        {
            // Uses the same resolution mapping and the checkbox states at the time of the call,
            // but writes straight to path, so the images folder and scripts go beside that file
            // rather than into a new subfolder.
            int imgRes = 20;
            string resStr = CboImgRes.SelectedItem as string;
            if (resStr == "低") imgRes = 10;
            else if (resStr == "高") imgRes = 40;
            await ExportExcelHtmlAsync(path, items, ChkOutFormula.IsChecked == true, ChkOutImg.IsChecked == true, ChkPropImg.IsChecked == true, imgRes, progress);
        }

        private void ExportCsv(string path)
        {
            // Columns follow the header order. Name and material are wrapped in double quotes,
            // other values are written as they format in the current culture, and only the area is
            // fixed to four decimals.
            var lines = new List<string>();
            lines.Add("名称,材质,宽(mm),高(mm),周长(mm),数量,总面积(㎡),计价方式,单价,总价");
            foreach (var item in _items)
            {
                lines.Add($"\"{item.Name}\",\"{item.Material}\",{item.WidthMm},{item.HeightMm},{item.PerimeterMm},{item.Quantity},{item.TotalAreaM2.ToString("F4")},{item.CalcMode},{item.UnitPrice},{item.TotalPrice}");
            }
            // Eight empty fields put the label in column 9 and the grand total in column 10, under
            // 单价 and 总价.
            lines.Add($",,,,,,,,合计," + _svc.CalcTotal(_items).ToString("F2"));
            // Encoding.UTF8 writes a byte-order mark, which helps spreadsheet programs detect
            // UTF-8 for the Chinese headers.
            File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Builds the sheet in three stages: thumbnails first when images are requested, then the
        /// HTML table, then the two VBS scripts. Sheet row numbers drive everything: row 1 is the
        /// title, row 2 the header, and data starts at row 3, so formulas, image file names and the
        /// script loop all use the same numbers.
        /// </summary>
        private async System.Threading.Tasks.Task ExportExcelHtmlAsync(string path, List<QuoteItem> items, bool outputFormula, bool outputImg, bool reuseByProps, int imgRes, Action<int, int> progress)
        {
            string baseDir = System.IO.Path.GetDirectoryName(path);
            string imgDir = "";
            if (outputImg)
            {
                imgDir = System.IO.Path.Combine(baseDir, "images");
                try { System.IO.Directory.CreateDirectory(imgDir); } catch { }
            }

            // Key is the sheet row; a row whose thumbnail failed has no entry and gets an empty
            // image cell.
            Dictionary<int, string> rowImgMap = new Dictionary<int, string>();   // row→filename（隐藏列用）
            int total = items.Count;
            int row = 3; // 数据从第3行开始（第1=总标题 第2=表头）

            if (outputImg)
            {
                foreach (var item in items)
                {
                    // Reports a 1-based position before each export: sheet row 3 reports 1 of
                    // total.
                    progress?.Invoke(row - 2, total);
                    try
                    {
                        // 不走属性查重缓存：每个对象分别导出自己的缩略图，避免「同图形/同属性」
                        // 时第二行复用第一行文件导致左右两列内容一样的问题
                        string fileName = "thumb_" + row + ".jpg";
                        string imgFilePath = System.IO.Path.Combine(imgDir, fileName);
                        bool ok = ExportShapeThumbnailLowRes(item, imgFilePath, imgRes);
                        if (ok) rowImgMap[row] = fileName;
                    }
                    catch { }
                    row++;
                    // 让 UI 线程有机会处理进度刷新，避免界面卡住
                    await System.Windows.Threading.Dispatcher.Yield();
                }
            }

            // 构建 HTML
            var sb = new System.Text.StringBuilder();
            // The factory column is added when at least one row has a factory name; rows without
            // one get an empty cell.
            bool anyFactoryName = items != null && items.Any(x => !string.IsNullOrEmpty(x.QuoteFactoryName));
            // 列数随「报价工厂」列一并 +1（该列是否存在于表格取决于是否有数据），保证合并列数与实际一致
            int totalColspan = (outputImg ? 12 : 11) + (anyFactoryName ? 1 : 0);
            bool anyBest = items != null && items.Any(x => x.IsBestPriceRow);
            var firstFactoryItem = items == null ? null : items.FirstOrDefault(x => !string.IsNullOrEmpty(x.QuoteFactoryName));
            string exportTitle; string leftExtra; string rightExtra;
            // Title and footer text: any best-price row gives 最低报价 with no footer. Otherwise the
            // first row with a factory name gives that factory and its contact details. Otherwise
            // the title is 报价表 with the cloud session's contact and location.
            if (anyBest) { exportTitle = "最低报价"; leftExtra = ""; rightExtra = ""; }
            else if (firstFactoryItem != null)
            {
                exportTitle = firstFactoryItem.QuoteFactoryName;
                // 从「联系人」中剔除已单独成列的电话，避免重复显示
                string contactOnly = firstFactoryItem.QuoteFactoryContact ?? "";
                string phoneOnly = firstFactoryItem.QuoteFactoryPhone ?? "";
                // When the contact text contains the phone, the phone is cut out and surrounding
                // spaces and commas or semicolons are trimmed; contact "A 123" with phone "123"
                // becomes "A".
                if (!string.IsNullOrEmpty(phoneOnly) && contactOnly.Contains(phoneOnly))
                    contactOnly = contactOnly.Replace(phoneOnly, "").Trim(' ', '，', ',', '；', ';');
                var contactParts = new List<string>();
                if (!string.IsNullOrEmpty(contactOnly)) contactParts.Add("联系人：" + contactOnly);
                if (!string.IsNullOrEmpty(phoneOnly)) contactParts.Add("电话：" + phoneOnly);
                leftExtra = contactParts.Count > 0 ? string.Join("  ", contactParts) : "";
                rightExtra = string.IsNullOrEmpty(firstFactoryItem.QuoteFactoryLocation) ? "" : "地址：" + firstFactoryItem.QuoteFactoryLocation;
            }
            else { exportTitle = "报价表"; leftExtra = "联系方式：" + Cloud.CloudSession.Contact; rightExtra = "地址：" + Cloud.CloudSession.Location; }
            // An HTML table carrying the Excel namespace, which Excel opens as a worksheet when
            // saved with an .xls extension.
            sb.AppendLine("<html xmlns:x=\"urn:schemas-microsoft-com:office:excel\">");
            sb.AppendLine("<head><meta charset=\"UTF-8\"><style>");
            sb.AppendLine("table{border-collapse:collapse;font-family:宋体;font-size:12px;}");
            sb.AppendLine("td{border:1px solid #999;padding:3px 6px;vertical-align:middle;}");
            sb.AppendLine("th{border:1px solid #999;padding:3px 6px;background:#3A3A3C;color:#fff;font-weight:bold;}");
            sb.AppendLine("</style></head><body><table>");
            // 第一行：报价工厂名或「报价表」（跨所有列）
            sb.AppendFormat("<tr><td colspan=\"{0}\" style=\"border:none;font-size:22px;font-weight:bold;text-align:center;padding:10px 0;\">{1}</td></tr>", totalColspan, System.Net.WebUtility.HtmlEncode(exportTitle));
            if (outputImg)
                sb.AppendLine("<tr><th>名称</th><th>材质</th><th>宽(mm)</th><th>高(mm)</th><th>周长(mm)</th><th>数量</th><th>总面积(㎡)</th><th>计价方式</th><th>单价</th>" + (anyFactoryName ? "<th>报价工厂</th>" : "") + "<th>总价</th><th>图示</th><th>备注</th></tr>");
            else
                sb.AppendLine("<tr><th>名称</th><th>材质</th><th>宽(mm)</th><th>高(mm)</th><th>周长(mm)</th><th>数量</th><th>总面积(㎡)</th><th>计价方式</th><th>单价</th>" + (anyFactoryName ? "<th>报价工厂</th>" : "") + "<th>总价</th><th>备注</th></tr>");

            // Reset to 3 so the formula rows match the keys used in rowImgMap.
            row = 3;
            foreach (var item in items)
            {
                // 总面积：= 宽*高*数量/1000000
                string areaFormula = outputFormula
                    ? $"=C{row}*D{row}*F{row}/1000000"
                    : item.TotalAreaM2.ToString("F4");

                // Name and material are HTML-encoded. The perimeter column uses
                // EffectivePerimeterMm, and widths, heights and perimeter are rounded to one
                // decimal, which is what the formulas will read.
                sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8}</td>",
                    System.Net.WebUtility.HtmlEncode(item.Name),
                    System.Net.WebUtility.HtmlEncode(item.Material),
                    item.WidthMm.ToString("F1"), item.HeightMm.ToString("F1"),
                    item.EffectivePerimeterMm.ToString("F1"), item.Quantity,
                    areaFormula, item.CalcMode, item.UnitPrice.ToString("F2"));

                // 「报价工厂」列（只在有数据时输出；表头已按 anyFactoryName 同步）
                if (anyFactoryName)
                    sb.AppendFormat("<td>{0}</td>", System.Net.WebUtility.HtmlEncode(item.QuoteFactoryName ?? ""));

                // 总价
                if (outputFormula)
                {
                    string totalFormula;
                    switch (item.CalcMode)
                    {
                        case "平方米": case "㎡":
                            totalFormula = $"=G{row}*I{row}"; break;           // 面积×单价
                        case "周长":
                            // For width 1000, height 500, quantity 2, price 10: 2×1500/1000 = 3
                            // metres, ×2 ×10 = 60.
                            totalFormula = $"=2*(C{row}+D{row})/1000*F{row}*I{row}"; break; // (宽+高)×2×数量×单价/1000
                        case "延米":
                            totalFormula = $"=E{row}/1000*F{row}*I{row}"; break;
                        case "周长延米":
                            // Rounds the perimeter in metres up to a whole number: 1200 by 400
                            // gives 3.2, which becomes 4 before multiplying by quantity and price.
                            totalFormula = $"=ROUNDUP(2*(C{row}+D{row})/1000,0)*F{row}*I{row}"; break; // 周长取整×数量×单价
                        case "最长边": case "最长边延米": case "米":
                            totalFormula = $"=MAX(C{row},D{row})/1000*F{row}*I{row}"; break; // 最长边/1000×数量×单价
                        case "长边延米":
                            // Rounds the longer side in metres up to a whole number: 1500 mm
                            // becomes 2.
                            totalFormula = $"=ROUNDUP(MAX(C{row},D{row})/1000,0)*F{row}*I{row}"; break; // 取整×数量×单价
                        case "最短边": case "最短边延米":
                            totalFormula = $"=MIN(C{row},D{row})/1000*F{row}*I{row}"; break; // 最短边/1000×数量×单价
                        case "宽延米": case "宽":
                            totalFormula = $"=C{row}/1000*F{row}*I{row}"; break; // 宽/1000×数量×单价
                        case "高延米": case "高":
                            totalFormula = $"=D{row}/1000*F{row}*I{row}"; break; // 高/1000×数量×单价
                        // Any mode not listed, including an empty one, is priced per piece as
                        // quantity × unit price.
                        default:
                            totalFormula = $"=F{row}*I{row}"; break;           // 件/个/项/套（不涉及宽高）
                    }
                    sb.AppendFormat("<td>{0}</td>", totalFormula);
                }
                else
                    sb.AppendFormat("<td>{0}</td>", item.TotalPrice.ToString("F2"));

                // 图示隐藏列：文件名
                if (outputImg)
                {
                    // The picture cell holds only the file name text; the embed script later reads
                    // it to place the image.
                    string fileNameStr = rowImgMap.ContainsKey(row) ? rowImgMap[row] : "";
                    sb.AppendFormat("<td>{0}</td>", fileNameStr);
                }

                sb.AppendFormat("<td>{0}</td>", System.Net.WebUtility.HtmlEncode(item.Remark ?? ""));
                sb.AppendLine("</tr>");
                row++;
            }
            // After the loop row is one past the last data row; with no items it would be 2, so it
            // is clamped to 3 to keep the SUM range and the script loop valid.
            int lastDataRow = row - 1;
            if (lastDataRow < 3) lastDataRow = 3;

            if (outputFormula)
            {
                // The label spans A–I, or A–J with the factory column, so the sum lands in the
                // total column: J normally, K with factories, for example =SUM(J3:J7).
                int totalColspan2 = anyFactoryName ? 10 : 9;
                string totalLetter = anyFactoryName ? "K" : "J";
                sb.AppendFormat("<tr><td colspan=\"{0}\" align=\"right\"><b>总项目合计</b></td><td>=SUM({1}3:{1}{2})</td>",
                    totalColspan2, totalLetter, lastDataRow);
                // Trailing empty cells keep the row as wide as the table: label span 9, one total
                // cell and two cells for picture and remark give 12.
                if (outputImg) sb.Append("<td></td><td></td>"); // 图示+备注 2列
                else sb.Append("<td></td>"); // 备注 1列
                sb.AppendLine("</tr>");
            }
            else
            {
                // Without formulas the grand total comes from QuoteService over the exported rows,
                // not over the whole table.
                sb.AppendFormat("<tr><td colspan=\"{0}\" align=\"right\"><b>总项目合计</b></td><td>{1}</td>",
                    anyFactoryName ? 10 : 9, _svc.CalcTotal(items).ToString("F2"));
                if (outputImg) sb.Append("<td></td><td></td>");
                else sb.Append("<td></td>");
                sb.AppendLine("</tr>");
            }

            // 报价表合计行下方附加信息行（顶部要同时写电话和地址）：
            // 非最低报价、非报价工厂报价时联系方式+地址；若有报价工厂数据则联系方式+地址；最低报价两者都不附加。都在同一行。
            if (!anyBest)
            {
                // Splits the full width into two cells; 12 columns give 6 and 6, 13 give 6 and 7.
                int leftSpan = totalColspan / 2;
                int rightSpan = totalColspan - leftSpan;
                sb.AppendFormat("<tr><td colspan=\"{0}\" align=\"left\">{1}</td><td colspan=\"{2}\" align=\"right\">{3}</td></tr>",
                    leftSpan, System.Net.WebUtility.HtmlEncode(leftExtra), rightSpan, System.Net.WebUtility.HtmlEncode(rightExtra));
            }

            sb.AppendLine("</table></body></html>");
            // Saved as UTF-8 to match the meta charset declared in the head.
            System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);

            // 生成 VBS 脚本通过 Excel COM API 嵌入图片（真实浮动图片，跳过图片格式警告）
            if (outputImg)
            {
                string xlsFileName = System.IO.Path.GetFileName(path);
                GenerateEmbedVbs(baseDir, xlsFileName, 3, lastDataRow);
                GenerateClearVbs(baseDir, xlsFileName);
            }
        }

        // 生成 VBS 脚本：通过 Excel COM API 将缩略图嵌入到图示列
        private void GenerateEmbedVbs(string baseDir, string xlsFileName, int firstDataRow, int lastDataRow)
        {
            // 双引号需要转义，避免 VBS 字符串被截断
            string safeXlsFileName = (xlsFileName ?? "").Replace("\"", "\"\"");
            // Builds a VBS script that opens the exported workbook and embeds each thumbnail as a
            // floating picture in the picture column. It looks for the workbook by name next to
            // the script, falling back to the first .xls there. It attaches to a running Excel, or
            // creates one, then tries Ket.Application. It takes the picture column as the one
            // before the last header column in row 2, adds pictures only for rows whose named file
            // exists, and saves as a real workbook.
            string vbsCode = "Set fso = CreateObject(\"Scripting.FileSystemObject\")\n" +
                "baseDir = fso.GetParentFolderName(WScript.ScriptFullName)\n" +
                "imgDir = fso.BuildPath(baseDir, \"images\")\n\n" +
                "' Prefer the exact exported workbook; fall back to the first xls in this folder.\n" +
                "xlsPath = fso.BuildPath(baseDir, \"__XLS_NAME__\")\n" +
                "If Not fso.FileExists(xlsPath) Then\n" +
                "    xlsPath = \"\"\n" +
                "    Set folder = fso.GetFolder(baseDir)\n" +
                "    For Each f In folder.Files\n" +
                "        If LCase(fso.GetExtensionName(f.Name)) = \"xls\" Then\n" +
                "            xlsPath = f.Path\n" +
                "            Exit For\n" +
                "        End If\n" +
                "    Next\n" +
                "End If\n" +
                "If xlsPath = \"\" Then\n" +
                "    MsgBox \"No xls file found\", 16, \"Error\"\n" +
                "    WScript.Quit\n" +
                "End If\n\n" +
                "On Error Resume Next\n" +
                "Set xl = GetObject(, \"Excel.Application\")\n" +
                "If xl Is Nothing Then Set xl = CreateObject(\"Excel.Application\")\n" +
                "If xl Is Nothing Then Set xl = GetObject(, \"Ket.Application\")\n" +
                "If xl Is Nothing Then Set xl = CreateObject(\"Ket.Application\")\n" +
                "On Error GoTo 0\n" +
                "If xl Is Nothing Then\n" +
                "    MsgBox \"Excel/WPS not available\", 16, \"Error\"\n" +
                "    WScript.Quit\n" +
                "End If\n\n" +
                "' Suppress the HTML-format warning when opening the exported .xls.\n" +
                "alreadyOpen = False\n" +
                "If xl.Workbooks.Count > 0 Then alreadyOpen = True\n" +
                "xl.DisplayAlerts = False\n" +
                "xl.Visible = True\n" +
                "Set wb = xl.Workbooks.Open(xlsPath)\n" +
                "Set ws = wb.Sheets(1)\n\n" +
                "' Factory/best-price exports insert the source column before total,\n" +
                "' so the picture column shifts from K to L. Find the last header column;\n" +
                "' the picture column is the one before the final remark column.\n" +
                "lastCol = ws.Cells(2, ws.Columns.Count).End(-4159).Column\n" +
                "imgCol = lastCol - 1\n" +
                "If imgCol < 1 Then\n" +
                "    MsgBox \"Image column not found\", 16, \"Error\"\n" +
                "    wb.Close False\n" +
                "    If Not alreadyOpen Then xl.Quit\n" +
                "    WScript.Quit\n" +
                "End If\n\n" +
                "ws.Columns(imgCol).ColumnWidth = 12\n\n" +
                "added = 0\n" +
                "For r = __FIRST__ To __LAST__\n" +
                "    fileName = ws.Cells(r, imgCol).Value\n" +
                "    If fileName <> \"\" Then\n" +
                "        imgPath = fso.BuildPath(imgDir, fileName)\n" +
                "        If fso.FileExists(imgPath) Then\n" +
                "            ws.Rows(r).RowHeight = 45\n" +
                "            Set shp = ws.Shapes.AddPicture(imgPath, False, True, _\n" +
                "                ws.Cells(r, imgCol).Left + 1, ws.Cells(r, imgCol).Top + 1, _\n" +
                "                70, 43)\n" +
                "            shp.Placement = 2\n" +
                "            added = added + 1\n" +
                "        End If\n" +
                "    End If\n" +
                "Next\n\n" +
                "' Save as a real Excel 97-2003 workbook. The exported file is HTML with an\n" +
                "' .xls extension; a plain Save can keep HTML format and lose embedded pictures.\n" +
                "On Error Resume Next\n" +
                "wb.SaveAs xlsPath, 56\n" +
                "If Err.Number <> 0 Then\n" +
                "    MsgBox \"Save failed: \" & Err.Description, 16, \"Error\"\n" +
                "    Err.Clear\n" +
                "    xl.DisplayAlerts = True\n" +
                "    wb.Close False\n" +
                "    If Not alreadyOpen Then xl.Quit\n" +
                "    WScript.Quit\n" +
                "End If\n" +
                "On Error GoTo 0\n\n" +
                "' Keep the workbook open after import so the user can inspect the pictures.\n" +
                "xl.DisplayAlerts = True\n" +
                "wb.Activate\n" +
                "Set ws = Nothing\n" +
                "Set wb = Nothing\n" +
                "Set xl = Nothing\n" +
                "MsgBox \"Done - added \" & added & \" pictures\", 64, \"OK\"\n";
            // The three placeholders are filled in. The file name has its quotes doubled so it
            // stays one VBS string literal; a"b.xls becomes a""b.xls.
            vbsCode = vbsCode.Replace("__XLS_NAME__", safeXlsFileName)
                .Replace("__FIRST__", firstDataRow.ToString())
                .Replace("__LAST__", lastDataRow.ToString());
            // Written with Encoding.Default, the system ANSI code page, unlike the UTF-8 sheet.
            System.IO.File.WriteAllText(System.IO.Path.Combine(baseDir, "导入缩略图.vbs"), vbsCode, System.Text.Encoding.Default);
        }

        private void GenerateClearVbs(string baseDir, string xlsFileName)
        {
            string safeXlsFileName = (xlsFileName ?? "").Replace("\"", "\"\"");
            // Builds a companion VBS script that opens the same workbook the same way, deletes
            // shapes of one type, and saves. The loop runs from the last shape down so deleting
            // does not shift the indexes still to be visited.
            string vbsCode = "Set fso = CreateObject(\"Scripting.FileSystemObject\")\n" +
                "baseDir = fso.GetParentFolderName(WScript.ScriptFullName)\n\n" +
                "xlsPath = fso.BuildPath(baseDir, \"__XLS_NAME__\")\n" +
                "If Not fso.FileExists(xlsPath) Then\n" +
                "    xlsPath = \"\"\n" +
                "    Set folder = fso.GetFolder(baseDir)\n" +
                "    For Each f In folder.Files\n" +
                "        If LCase(fso.GetExtensionName(f.Name)) = \"xls\" Then\n" +
                "            xlsPath = f.Path\n" +
                "            Exit For\n" +
                "        End If\n" +
                "    Next\n" +
                "End If\n" +
                "If xlsPath = \"\" Then\n" +
                "    MsgBox \"No xls file found\", 16, \"Error\"\n" +
                "    WScript.Quit\n" +
                "End If\n\n" +
                "On Error Resume Next\n" +
                "Set xl = GetObject(, \"Excel.Application\")\n" +
                "If xl Is Nothing Then Set xl = CreateObject(\"Excel.Application\")\n" +
                "If xl Is Nothing Then Set xl = GetObject(, \"Ket.Application\")\n" +
                "If xl Is Nothing Then Set xl = CreateObject(\"Ket.Application\")\n" +
                "On Error GoTo 0\n" +
                "If xl Is Nothing Then\n" +
                "    MsgBox \"Excel/WPS not available\", 16, \"Error\"\n" +
                "    WScript.Quit\n" +
                "End If\n\n" +
                "alreadyOpen = False\n" +
                "If xl.Workbooks.Count > 0 Then alreadyOpen = True\n" +
                "xl.DisplayAlerts = False\n" +
                "xl.Visible = True\n" +
                "Set wb = xl.Workbooks.Open(xlsPath)\n" +
                "Set ws = wb.Sheets(1)\n\n" +
                "removed = 0\n" +
                "For i = ws.Shapes.Count To 1 Step -1\n" +
                "    If ws.Shapes(i).Type = 13 Then\n" +
                "        ws.Shapes(i).Delete\n" +
                "        removed = removed + 1\n" +
                "    End If\n" +
                "Next\n\n" +
                "wb.Save\n" +
                "' Keep the workbook open after clearing so the user can inspect the result.\n" +
                "xl.DisplayAlerts = True\n" +
                "wb.Activate\n" +
                "Set ws = Nothing\n" +
                "Set wb = Nothing\n" +
                "Set xl = Nothing\n" +
                "MsgBox \"Done - removed \" & removed & \" pictures\", 64, \"OK\"\n";
            // Only the workbook name is substituted; this script has no row range.
            vbsCode = vbsCode.Replace("__XLS_NAME__", safeXlsFileName);
            System.IO.File.WriteAllText(System.IO.Path.Combine(baseDir, "清除缩略图.vbs"), vbsCode, System.Text.Encoding.Default);
        }

        /// <summary>
        /// If the row has no ShapeRefs list, its single ShapeRef is exported. If the list has one
        /// shape, that shape is exported. For several shapes, a grid of duplicates is exported with
        /// redraw suspended. If that fails or throws, the first shape alone is exported so the row
        /// still gets a picture.
        /// </summary>
        private bool ExportShapeThumbnailLowRes(QuoteItem item, string imgPath, int resolution)
        {
            var shapes = item.ShapeRefs;
            if (shapes == null || shapes.Count == 0)
            {
                object one = item.ShapeRef;
                return one != null && ExportSingleThumb(one, imgPath, resolution);
            }

            if (shapes.Count == 1)
                return ExportSingleThumb(shapes[0], imgPath, resolution);

            bool ok = false;
            try
            {
                BatchRunner.SuspendRedraw(_app, () => { ok = ExportThumbArray(shapes, imgPath, resolution); });
            }
            catch
            {
                ok = false;
            }

            if (!ok)
                ok = ExportSingleThumb(shapes[0], imgPath, resolution);
            return ok;
        }

        /// <summary>
        /// Replaces the document selection with the shape and exports the selection as an RGB JPEG
        /// at the given resolution on both axes. Success means the file exists afterwards; any COM
        /// error returns false. The selection is left changed.
        /// </summary>
        private bool ExportSingleThumb(dynamic shape, string imgPath, int resolution)
        {
            if (shape == null) return false;
            try
            {
                _app.ActiveDocument.ClearSelection();
                shape.Selected = true;
                var filter = _app.ActiveDocument.ExportBitmap(
                    imgPath,
                    Corel.Interop.VGCore.cdrFilter.cdrJPEG,
                    Corel.Interop.VGCore.cdrExportRange.cdrSelection,
                    Corel.Interop.VGCore.cdrImageType.cdrRGBColorImage,
                    0, 0, resolution, resolution,
                    Corel.Interop.VGCore.cdrAntiAliasingType.cdrNoAntiAliasing,
                    false, false, true, false,
                    Corel.Interop.VGCore.cdrCompressionType.cdrCompressionNone);
                // Finish completes the export that ExportBitmap set up.
                if (filter != null) filter.Finish();
                return File.Exists(imgPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lays duplicates of the shapes in a grid starting at the first shape's bounding-box
        /// corner, exports them as one selection, and deletes them in the finally block. A command
        /// group is wrapped around the work when the document allows it.
        /// </summary>
        private bool ExportThumbArray(List<dynamic> shapes, string imgPath, int resolution)
        {
            var doc = _app.ActiveDocument;
            dynamic document = doc;
            int count = shapes.Count;
            // At most five per row: seven shapes fill one row of 5 and a second row of 2.
            int columns = Math.Min(count, 5);
            double gap = 4.0;
            List<dynamic> arrayItems = new List<dynamic>();
            bool grouped = false;
            // The same document object, kept so EndCommandGroup is called on the object that began
            // the group.
            dynamic sourceDocument = document;
            try
            {
                document.BeginCommandGroup("quote_thumb_array");
                grouped = true;
            }
            catch
            {
            }

            try
            {
                double sourceLeft, sourceBottom, width, height;
                // The first shape's left and bottom become the grid origin and the start of every
                // new row.
                shapes[0].GetBoundingBox(out sourceLeft, out sourceBottom, out width, out height);

                double x = sourceLeft;
                double y = sourceBottom;
                double rowHeight = 0;
                double prevWidth = 0;

                for (int i = 0; i < count; i++)
                {
                    double left, bottom, itemWidth, itemHeight;
                    shapes[i].GetBoundingBox(out left, out bottom, out itemWidth, out itemHeight);
                    if (i > 0)
                    {
                        // Every fifth item starts a new row back at the origin's x, moved by the
                        // tallest height in the previous row plus the 4-unit gap.
                        if (i % columns == 0)
                        {
                            x = sourceLeft;
                            y += rowHeight + gap;
                            rowHeight = 0;
                        }
                        else
                        {
                            // Within a row each item starts after the previous item's width plus
                            // the gap; widths 10 and 20 put the second at origin x + 14.
                            x += prevWidth + gap;
                        }
                    }
                    // Updated after any row reset, so it tracks only the current row's tallest
                    // item.
                    rowHeight = Math.Max(rowHeight, itemHeight);
                    prevWidth = itemWidth;

                    dynamic dup = null;
                    try { dup = shapes[i].Duplicate(); }
                    catch { dup = null; }
                    if (dup != null)
                    {
                        try
                        {
                            // Centers are offset by half the size, putting each duplicate's
                            // left-bottom corner at (x, y).
                            dup.CenterX = x + itemWidth / 2.0;
                            dup.CenterY = y + itemHeight / 2.0;
                        }
                        catch { }
                        // A duplicate is kept even if moving it failed, so it still appears in the
                        // export.
                        arrayItems.Add(dup);
                    }
                }

                // No duplicates means nothing to export; the caller then falls back to the first
                // shape alone.
                if (arrayItems.Count == 0) return false;

                doc.ClearSelection();
                foreach (var item in arrayItems)
                {
                    try { item.Selected = true; } catch { }
                }
                var filter = doc.ExportBitmap(
                    imgPath,
                    Corel.Interop.VGCore.cdrFilter.cdrJPEG,
                    Corel.Interop.VGCore.cdrExportRange.cdrSelection,
                    Corel.Interop.VGCore.cdrImageType.cdrRGBColorImage,
                    0, 0, resolution, resolution,
                    Corel.Interop.VGCore.cdrAntiAliasingType.cdrNoAntiAliasing,
                    false, false, true, false,
                    Corel.Interop.VGCore.cdrCompressionType.cdrCompressionNone);
                if (filter != null) filter.Finish();
                return File.Exists(imgPath);
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every exit, including the early false return, so no duplicates stay in
                // the document; the group is ended only if it was begun.
                foreach (var item in arrayItems)
                {
                    try { item.Delete(); }
                    catch { }
                }
                if (grouped)
                {
                    try { sourceDocument.EndCommandGroup(); }
                    catch { }
                }
            }
        }

        // ========== 编辑事件 ==========
        private void EditableCell_GotFocus(object sender, RoutedEventArgs e)
        {
            // Captures the text and the row's name, material and calc mode before editing, which
            // LostFocus needs to find rows that matched before the change.
            if (_suppressEditEvent || _loading) return;
            TextBox tb = sender as TextBox;
            if (tb == null) return;
            try { AppGuard.Breadcrumb("报价-单元格进入编辑: " + (tb.Tag as string ?? "?") + " 原长度=" + (tb.Text ?? "").Length); } catch { }
            _editingOldValue = tb.Text;
            QuoteItem item = tb.DataContext as QuoteItem;
            if (item != null)
            {
                _editingOldName = item.Name;
                _editingOldMaterial = item.Material;
                _editingOldCalcMode = item.CalcMode;
            }
        }

        // 多行单元格回车处理：Ctrl+Enter 在光标处插入换行；单独 Enter 结束编辑并移到下一个输入框。
        private void EditableCell_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is intercepted. With exactly Ctrl held, a line break is inserted at the
            // caret. Any other Enter is swallowed and focus moves to the next control, queued at
            // Input priority so the current key event finishes first.
            TextBox tb = sender as TextBox;
            if (tb == null) return;
            if (e.Key != Key.Enter) return; // 仅拦截 Enter；其它按键交给 TextBox 自身处理

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                int pos = tb.SelectionStart;
                // Inserts at SelectionStart and then places the caret after the two inserted
                // characters.
                tb.Text = tb.Text.Insert(pos, "\r\n");
                tb.SelectionStart = pos + 2;
                e.Handled = true;
            }
            else
            {
                e.Handled = true;
                Dispatcher.BeginInvoke(new Action(() => tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next))),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void EditableCombo_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_suppressEditEvent || _loading) return;
            ComboBox cb = sender as ComboBox;
            if (cb == null) return;
            // The old value is the selected string, or empty when nothing or a non-string is
            // selected.
            _editingOldValue = cb.SelectedItem as string ?? "";
            QuoteItem item = cb.DataContext as QuoteItem;
            if (item != null)
            {
                _editingOldName = item.Name;
                _editingOldMaterial = item.Material;
                _editingOldCalcMode = item.CalcMode;
            }
        }

        /// <summary>
        /// Runs when a text cell loses focus. Unchanged text is ignored. A manual material edit
        /// clears the fuzzy flag even with linkage off. With linkage on, the new value is copied to
        /// matching rows while _suppressEditEvent is held.
        /// </summary>
        private void EditableCell_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_suppressEditEvent || _loading) return;
            TextBox tb = sender as TextBox;
            if (tb == null) return;
            string field = tb.Tag as string ?? "";
            string newValue = tb.Text;
            try { AppGuard.Breadcrumb("报价-单元格编辑结束: " + field + " 新长度=" + (newValue ?? "").Length); } catch { }

            if (newValue == _editingOldValue) return; // 值没变不处理

            QuoteItem source = tb.DataContext as QuoteItem;
            if (source == null) return;

            // 手动编辑材质后清除模糊标记
            if (field == "Material") source.MaterialFuzzy = false;

            if (!_dataLinkage) return;

            // 数据联动：查找所有相同名称+材质+计价方式的行并更新该字段
            _suppressEditEvent = true;
            // If the edited field is Name or Material, the captured old value is the match key,
            // because the row itself may already hold the new text; the calc mode always comes
            // from the row.
            string oldName = field == "Name" ? _editingOldName : source.Name;
            string oldMaterial = field == "Material" ? _editingOldMaterial : source.Material;
            string oldCalcMode = source.CalcMode;

            ApplySameField(source, field, newValue, oldName, oldMaterial, oldCalcMode);
            _suppressEditEvent = false;
        }

        private void EditableCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEditEvent || _loading) return;
            ComboBox cb = sender as ComboBox;
            if (cb == null) return;
            // A change while the dropdown is closed comes from code or binding, such as
            // ItemsSource updates, so it is not treated as an edit.
            bool isDropdownOpen = cb.IsDropDownOpen;
            // 非下拉态的选择变化不是用户操作（如切换行时 ItemsSource 更新引起的），忽略
            if (!isDropdownOpen) return;
            string field = cb.Tag as string ?? "";
            string newValue = cb.SelectedItem as string ?? "";
            // The value that was replaced is read from RemovedItems first, and falls back to the
            // value captured on focus.
            string oldValue = e.RemovedItems != null && e.RemovedItems.Count > 0
                ? (e.RemovedItems[0] as string ?? "")
                : _editingOldValue;

            if (newValue == oldValue) return;

            QuoteItem item = cb.DataContext as QuoteItem;
            if (item == null) return;

            if (!_dataLinkage) return;

            _suppressEditEvent = true;
            // oldValue is passed in the calc-mode slot, so the targets are rows with this row's
            // name and material whose CalcMode equals the value before the change.
            ApplySameField(item, field, newValue, item.Name, item.Material, oldValue);
            _suppressEditEvent = false;
        }

        /// <summary>
        /// Copies one field to every other row whose name, material and calc mode all equal the
        /// given old values; the source row is skipped. Quantity and UnitPrice are parsed in the
        /// current culture, and a value that does not parse leaves the targets unchanged. For
        /// example, pricing one row at 12.5 sets 12.5 on each matching row; an unknown field name
        /// changes nothing.
        /// </summary>
        private void ApplySameField(QuoteItem source, string field, string newValue, string oldName, string oldMaterial, string oldCalcMode)
        {
            foreach (var target in _items)
            {
                if (target == source) continue;
                bool matchAll = target.Name == oldName && target.Material == oldMaterial && target.CalcMode == oldCalcMode;
                if (!matchAll) continue;

                switch (field)
                {
                    case "Name":
                        target.Name = newValue;
                        break;
                    case "Material":
                        target.Material = newValue;
                        break;
                    case "Quantity":
                        int qty;
                        if (int.TryParse(newValue, out qty)) target.Quantity = qty;
                        break;
                    case "CalcMode":
                        target.CalcMode = newValue;
                        break;
                    case "UnitPrice":
                        double price;
                        if (double.TryParse(newValue, out price)) target.UnitPrice = price;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the raw typed value of a field, such as an int for Quantity or a double for
        /// UnitPrice, or null for any other field name.
        /// </summary>
        private object GetCellValue(QuoteItem item, string field)
        {
            switch (field)
            {
                case "Name": return item.Name;
                case "Material": return item.Material;
                case "Quantity": return item.Quantity;
                case "CalcMode": return item.CalcMode;
                case "UnitPrice": return item.UnitPrice;
                default: return null;
            }
        }
    }
}
