/*
 * Converts a CDR document to an older file version chosen in a combo box and writes it to the
 * desktop as name_suffix.cdr. One button converts the active document. Another opens each file
 * picked in a dialog in turn, saves it, can close it, and counts successes and failures. Every
 * save goes through SaveAsVersion: tag 14 flattens effects inside a command group, writes a
 * temporary X5 file, calls Undo and hands that file to CdrX4Converter, while other tags call
 * SaveAs directly with that version. Theme brushes are applied at construction and whenever the
 * theme changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Start
{
    /// <summary>
    /// CDR 版本转换面板
    /// 功能：单文件转换 + 批量转换（保存到桌面）
    /// </summary>
    public partial class ConvertToX4Panel : UserControl
    {
        /// <summary>
        /// This is null when the constructor argument is not an interop Application;
        /// UpdateCurrentDocName and BtnConvertCurrent_Click test for that.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        private readonly ThemeManager _theme;
        /// <summary>
        /// Holds the paths from the last accepted file dialog, replaced as a whole each time, and
        /// read by the batch loop.
        /// </summary>
        private readonly List<string> _selectedFiles = new List<string>();

        public ConvertToX4Panel(object app)
        {
            InitializeComponent();
            _app = app as Corel.Interop.VGCore.Application;
            _theme = new ThemeManager(_app);
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();
            // This Loaded handler is the only place in this panel where the current document name
            // is filled in.
            Loaded += ConvertToX4Panel_Loaded;
        }

        private void ConvertToX4Panel_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateCurrentDocName();
        }

        private void ApplyTheme()
        {
            var r = this.Resources;
            bool isDark = _theme.IsDark;
            r["PnlBg"]        = _theme.MenuBgBrush;
            r["PnlText"]      = _theme.TextBrush;
            r["PnlSubText"]   = new System.Windows.Media.SolidColorBrush(isDark ? System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A) : System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
            r["PnlInputBg"]   = new System.Windows.Media.SolidColorBrush(isDark ? System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x1E) : System.Windows.Media.Colors.White);
            r["PnlBorder"]    = _theme.MenuBorderBrush;
            r["PnlBtnBg"]     = new System.Windows.Media.SolidColorBrush(isDark ? System.Windows.Media.Color.FromRgb(0x3A, 0x3A, 0x3C) : System.Windows.Media.Color.FromRgb(0xEC, 0xEC, 0xEC));
            r["PnlHover"]     = _theme.HoverBrush;
            r["PnlChecked"]   = _theme.CheckedBrush;
            r["PnlSep"]       = new System.Windows.Media.SolidColorBrush(isDark ? System.Windows.Media.Color.FromRgb(0x3F, 0x3F, 0x46) : System.Windows.Media.Color.FromRgb(0xD0, 0xD0, 0xD0));
            this.Background   = _theme.MenuBgBrush;
        }

        // ===== I/O 接口 =====

        private void UpdateCurrentDocName()
        {
            try
            {
                // For an unsaved document, FullFileName may be empty, which gives an empty name
                // rather than the placeholder. Any COM failure falls back to the placeholder.
                if (_app != null && _app.ActiveDocument != null)
                    TxtCurrentName.Text = Path.GetFileName(_app.ActiveDocument.FullFileName);
                else
                    TxtCurrentName.Text = "（未打开文档）";
            }
            catch
            {
                TxtCurrentName.Text = "（未打开文档）";
            }
        }

        /// <summary>
        /// The version number comes from the selected item's Tag. With nothing selected or no Tag
        /// it is 14, which routes saves through the X5 detour. A non-numeric Tag makes int.Parse
        /// throw.
        /// </summary>
        private int GetSelectedVersion()
        {
            var item = CmbVersion.SelectedItem as ComboBoxItem;
            if (item != null && item.Tag != null)
                return int.Parse(item.Tag.ToString());
            return 14;
        }

        /// <summary>获取目标版本对应的后缀名</summary>
        private string GetVersionSuffix(int version)
        {
            // Maps 14 to 18 onto the suffixes X4 to X8; any other number, such as 19, becomes
            // "v19".
            switch (version)
            {
                case 14: return "X4";
                case 15: return "X5";
                case 16: return "X6";
                case 17: return "X7";
                case 18: return "X8";
                default: return "v" + version;
            }
        }

        /// <summary>获取输出路径（智能命名：在源文件名追加版本后缀，保存到桌面）</summary>
        private string GetOutputPath(string srcPath, int version)
        {
            // For example, a source named logo.cdr with version 15 gives logo_X5.cdr on the
            // desktop. Sources with the same base name from different folders map to the same
            // output path.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string name = Path.GetFileNameWithoutExtension(srcPath);
            string suffix = GetVersionSuffix(version);
            return Path.Combine(desktop, $"{name}_{suffix}.cdr");
        }

        // ===== 按钮事件 =====

        private void BtnConvertCurrent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_app == null || _app.ActiveDocument == null)
                {
                    StatusText.Text = "错误：没有打开的文档";
                    return;
                }

                Document doc = _app.ActiveDocument;
                var srcPath = doc.FullFileName;

                // An unsaved document has no source name to build the output name from.
                if (string.IsNullOrEmpty(srcPath))
                {
                    StatusText.Text = "错误：文档尚未保存，请先保存";
                    return;
                }

                var version = GetSelectedVersion();
                // 智能命名：追加版本后缀，保存到桌面
                var outputPath = GetOutputPath(srcPath, version);

                // 覆盖检查
                if (File.Exists(outputPath))
                {
                    // SaveAs runs with Overwrite set and the X4 converter replaces the file, so this
                    // check is the only thing that keeps an existing file from being replaced.
                    if (!ChkOverwrite.IsChecked.GetValueOrDefault())
                    {
                        StatusText.Text = "文件已存在，勾选覆盖后重试";
                        return;
                    }
                }

                StatusText.Text = "正在转换...";
                SaveAsVersion(doc, outputPath, version);
                StatusText.Text = $"完成：{outputPath}";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"错误：{ex.Message}";
            }
        }

        private void BtnSelectFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "CorelDRAW 文件 (*.cdr)|*.cdr",
                Multiselect = true,
                Title = "选择要转换的 CDR 文件"
            };

            if (dlg.ShowDialog() == true)
            {
                // Cancelling the dialog keeps the previous list, while accepting it replaces the
                // list.
                _selectedFiles.Clear();
                _selectedFiles.AddRange(dlg.FileNames);

                TxtFileCount.Text = $"已选择 {_selectedFiles.Count} 个文件";
                BtnBatchConvert.IsEnabled = _selectedFiles.Count > 0;
            }
        }

        private void BtnBatchConvert_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedFiles.Count == 0) return;

            var version = GetSelectedVersion();
            int success = 0, failed = 0;

            // Both buttons stay disabled while the loop runs and pumps messages, and the finally
            // block turns them back on even after an exception.
            BtnBatchConvert.IsEnabled = false;
            BtnConvertCurrent.IsEnabled = false;

            try
            {
                for (int i = 0; i < _selectedFiles.Count; i++)
                {
                    var srcPath = _selectedFiles[i];
                    StatusText.Text = $"正在转换 ({i + 1}/{_selectedFiles.Count})：{Path.GetFileName(srcPath)}";
                    // Pumps the thread's message queue so the progress text can repaint between
                    // files.
                    WinForms.Application.DoEvents();

                    try
                    {
                        // 智能命名：追加版本后缀，保存到桌面
                        var newFileName = GetOutputPath(srcPath, version);
                        
                        // 覆盖检查
                        if (File.Exists(newFileName))
                        {
                            // An existing output without the overwrite box checked counts as a
                            // failure, and that source is never opened.
                            if (ChkOverwrite.IsChecked != true)
                            {
                                failed++;
                                continue;
                            }
                        }

                        // 打开文档
                        var doc = _app.OpenDocument(srcPath, 0);
                        if (doc == null)
                        {
                            failed++;
                            continue;
                        }

                        // 保存为目标版本
                        SaveAsVersion(doc, newFileName, version);

                        // 关闭文档
                        if (ChkCloseAfter.IsChecked == true)
                        {
                            // A failure to close is swallowed, so a save that already finished is
                            // still counted as a success.
                            try { doc.Close(); } catch { }
                        }

                        success++;
                    }
                    catch
                    {
                        // Any exception while opening or saving one file counts that file as
                        // failed, and the loop moves on to the next one.
                        failed++;
                    }
                }

                // For example, with 5 files, one skipped because its output exists and one that
                // throws, the result is 3 successes and 2 failures.
                StatusText.Text = $"批量完成：成功 {success} 个，失败 {failed} 个";
            }
            finally
            {
                BtnBatchConvert.IsEnabled = true;
                BtnConvertCurrent.IsEnabled = true;
            }
        }

        /// <summary>
        /// 核心转换方法：用 CorelDRAW COM SaveAs 保存为目标版本
        /// </summary>
        private void SaveAsVersion(Document doc, string outputPath, int version)
        {
            // Version 14 is routed through SaveAsX4ViaX5, and every other number is cast straight
            // to cdrFileVersion.
            if (version == 14)
            { SaveAsX4ViaX5(doc, outputPath); return; }

            var opts = _app.CreateStructSaveAsOptions();
            opts.Filter = cdrFilter.cdrCDR;
            opts.Overwrite = true;
            opts.Range = cdrExportRange.cdrAllPages;
            // The cast relies on the tag number matching the enum value, as 15 matches
            // cdrVersion15 in SaveAsX4ViaX5.
            opts.Version = (cdrFileVersion)version;
            opts.KeepAppearance = true;
            opts.EmbedICCProfile = false;
            opts.EmbedVBAProject = true;
            opts.IncludeCMXData = false;
            doc.SaveAs(outputPath, opts);
            // A return from SaveAs is not taken as proof. A missing file becomes an exception,
            // which the callers report or count as a failure.
            if (!File.Exists(outputPath))
                throw new Exception($"SaveAs成功但文件未生成: {outputPath}");
        }

        /// <summary>先用 COM 导出 X5 中间文件，再转换为 X4</summary>
        private void SaveAsX4ViaX5(Document doc, string outputPath)
        {
            // The GUID name keeps temporary files apart, and the finally block deletes the file
            // whether or not conversion succeeds.
            var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_X5.cdr");
            try
            {
                // 先拆分效果对象并转曲，保存后再撤销
                doc.BeginCommandGroup("X4效果降级");
                try
                {
                    // The separating and curve conversion run inside one command group, and their
                    // errors are swallowed so EndCommandGroup and the save still run.
                    DowngradeEffectsForX4(doc);
                }
                catch { }
                doc.EndCommandGroup();

                // SaveAs到X5
                var opts = _app.CreateStructSaveAsOptions();
                opts.Filter = cdrFilter.cdrCDR;
                opts.Overwrite = true;
                opts.Range = cdrExportRange.cdrAllPages;
                opts.Version = cdrFileVersion.cdrVersion15; // X5
                opts.KeepAppearance = true;
                opts.EmbedICCProfile = false;
                opts.EmbedVBAProject = true;
                opts.IncludeCMXData = false;
                doc.SaveAs(tempPath, opts);

                // 撤销
                try { doc.Undo(0); } catch { }

                // This is checked only after Undo, so the document has already been reverted even
                // when the temporary file is missing.
                if (!File.Exists(tempPath))
                    throw new Exception("X5中间文件生成失败");

                // 由 X5 中间文件转换为 X4
                if (!CdrX4Converter.ConvertX5ToX4(tempPath, outputPath) || !File.Exists(outputPath))
                    throw new Exception("X4转换失败");
            }
            finally
            {
                try { File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>拆分效果对象并转为曲线</summary>
        private void DowngradeEffectsForX4(Document doc)
        {
            // 临时开启优化、关闭事件
            bool oldOpt = false, oldEvt = true;
            // The current settings are read first so the finally block can restore them; if a read
            // fails, false and true are restored instead.
            try { oldOpt = _app.Optimization; } catch { }
            try { oldEvt = _app.EventsEnabled; } catch { }
            try { _app.Optimization = true; } catch { }
            try { _app.EventsEnabled = false; } catch { }

            try
            {
                // 三轮拆分：逐页选中全部对象后 Separate
                for (int pass = 0; pass < 3; pass++)
                {
                    // Separate is applied three times across every page, and each pass reselects
                    // every shape in each layer's Shapes, so shapes produced by one pass can be
                    // separated again in the next.
                    for (int p = 1; p <= doc.Pages.Count; p++)
                    {
                        try
                        {
                            // Activating the page and clearing the selection start each page with
                            // an empty selection; shapes that cannot be added are skipped one by
                            // one.
                            doc.Pages[p].Activate();
                            doc.ClearSelection();
                            var page = doc.Pages[p];
                            for (int l = 1; l <= page.Layers.Count; l++)
                            {
                                var layer = page.Layers[l];
                                for (int s = 1; s <= layer.Shapes.Count; s++)
                                {
                                    try { layer.Shapes[s].AddToSelection(); }
                                    catch { }
                                }
                            }
                            // A failure anywhere on a page skips only that page for this pass.
                            _app.ActiveSelection.Separate();
                        }
                        catch { }
                    }
                }

                // 最后一轮：转为曲线
                for (int p = 1; p <= doc.Pages.Count; p++)
                {
                    // The selection is built the same way as above, and then the page's whole
                    // selection is converted to curves.
                    try
                    {
                        doc.Pages[p].Activate();
                        doc.ClearSelection();
                        var page = doc.Pages[p];
                        for (int l = 1; l <= page.Layers.Count; l++)
                        {
                            var layer = page.Layers[l];
                            for (int s = 1; s <= layer.Shapes.Count; s++)
                            {
                                try { layer.Shapes[s].AddToSelection(); }
                                catch { }
                            }
                        }
                        try { _app.ActiveSelection.ConvertToCurves(); }
                        catch { }
                    }
                    catch { }
                }
            }
            finally
            {
                // 恢复优化与事件设置
                try { _app.Optimization = oldOpt; } catch { }
                try { _app.EventsEnabled = oldEvt; } catch { }
                // Each restore step has its own try, so one failure does not skip the steps after
                // it.
                try { doc.ClearSelection(); } catch { }
                try { _app.ActiveWindow.Refresh(); } catch { }
            }
        }
    }
}
