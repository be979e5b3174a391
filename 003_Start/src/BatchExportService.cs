/*
 * Exports the active CorelDRAW document's selected shapes, whole selection, view, current page,
 * all pages or a typed page range to image or vector files, one file per item or a full file plus
 * a low-resolution preview. Run builds a list of export items for the chosen scope, orders shape
 * items by position into rows or columns, then exports each item inside BatchRunner.SuspendRedraw.
 * Each item is made current by changing the document's selection or active page before its export
 * call, so the export range it passes refers to that item. File names combine an optional running
 * number, a cleaned base name and an optional millimetre size tag. Size readings and failures are
 * appended to a log file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Start
{
    /// <summary>
    /// Talks to CorelDRAW late-bound through a dynamic application object, casting to the interop
    /// types where typed calls are needed.
    /// </summary>
    public class BatchExportService
    {
        /// <summary>
        /// May be null after construction; only Run checks it, throwing before any export begins.
        /// </summary>
        private readonly dynamic _app;
        /// <summary>
        /// Expanded on each write, so the path follows the current user's temp folder.
        /// </summary>
        private const string LogFile = @"%TEMP%\StartBatchExport.log";

        public BatchExportService(object app)
        {
            _app = (dynamic)app;
        }

        /// <summary>
        /// Appends a timestamped entry followed by a dashed separator line, and swallows any I/O
        /// error so a logging failure never interrupts an export.
        /// </summary>
        private void WriteLog(string msg)
        {
            try
            {
                File.AppendAllText(Environment.ExpandEnvironmentVariables(LogFile),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n" + msg + "\n" +
                    "----------------------------------------\n");
            }
            catch { }
        }

        /// <summary>
        /// Returns the number of files written: ExportBoth counts two per item, other modes one.
        /// The first failing item is logged and rethrown wrapped, which stops the batch; files
        /// already written are kept. previewOnly takes effect only when ExportBoth is false.
        /// </summary>
        public int Run(BatchExportOptions o, bool previewOnly, Action<int, int> progress = null)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));
            if (_app == null) throw new InvalidOperationException("CorelDRAW 应用程序对象为空。");

            Corel.Interop.VGCore.IVGDocument doc = (Corel.Interop.VGCore.IVGDocument)_app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("当前没有打开 CorelDRAW 文档。");

            // An empty or whitespace OutputPath falls back to the desktop folder.
            string outputDirectory = o.OutputPath;
            if (string.IsNullOrWhiteSpace(outputDirectory))
                outputDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // Runs before the item list is built, so the folder is created even when nothing gets
            // exported.
            Directory.CreateDirectory(outputDirectory);

            List<ExportItem> items = BuildExportItems(doc, o);
            if (items.Count == 0) return 0;

            int successCount = 0;
            int itemCount = 0;

            BatchRunner.SuspendRedraw((Corel.Interop.VGCore.Application)_app, () =>
            {
                foreach (ExportItem item in items)
                {
                    // The number passed in is the item's place in the export order, not its Index;
                    // the full file and its preview share it.
                    string fileName = BuildFileName(item, o, ++itemCount);
                    // Every item in a batch gets the same extension; the preview differs only by
                    // the suffix added before it.
                    string extension = GetExtension(o.Format);
                    string fullPath = Path.Combine(outputDirectory, fileName + extension);
                    string previewPath = Path.Combine(outputDirectory, fileName + "_预览" + extension);

                    try
                    {
                        if (o.ExportBoth)
                        {
                            // Full
                            ExportItemToFile(doc, item, fullPath, o);
                            // Preview at low resolution
                            double origRes = o.Resolution;
                            // Resolution is read by ExportBitmap, so it is lowered to 30 for the
                            // preview and set back afterwards so the next item's full file uses
                            // the user's value.
                            o.Resolution = 30;
                            ExportItemToFile(doc, item, previewPath, o);
                            o.Resolution = origRes;
                            successCount += 2;
                        }
                        else if (previewOnly)
                        {
                            double origRes = o.Resolution;
                            o.Resolution = 30;
                            ExportItemToFile(doc, item, previewPath, o);
                            o.Resolution = origRes;
                            successCount += 1;
                        }
                        else
                        {
                            ExportItemToFile(doc, item, fullPath, o);
                            successCount += 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog("导出失败：" + fullPath + "\n" + ex.ToString());
                        // The original exception stays as InnerException, and its message is
                        // joined to the path in the new message.
                        throw new Exception("导出失败：\n" + fullPath + "\n" + ex.Message, ex);
                    }

                    // Progress counts items done, not files written.
                    progress?.Invoke(itemCount, items.Count);
                }
            });

            return successCount;
        }

        /// <summary>
        /// Each scope creates items of one kind: single shapes, one whole-selection item, one view
        /// item, or page items. Only when the first item holds a shape is the list reordered by
        /// position, so page items keep their page order.
        /// </summary>
        private List<ExportItem> BuildExportItems(Corel.Interop.VGCore.IVGDocument doc, BatchExportOptions o)
        {
            var items = new List<ExportItem>();

            switch (o.Scope)
            {
                case ExportScope.Selected:
                    {
                        // One item per selected shape, indexed by its 1-based position in the
                        // selection range, each with its own size tag.
                        dynamic selRange = (dynamic)_app.ActiveSelectionRange;
                        if (selRange != null)
                        {
                            int cnt = (int)selRange.Count;
                            for (int i = 1; i <= cnt; i++)
                            {
                                dynamic shp = (dynamic)selRange[i];
                                if (shp != null)
                                    items.Add(new ExportItem
                                    {
                                        Shape = shp,
                                        Index = i,
                                        SizeText = GetShapeSizeText(shp, o.SizeDecimals)
                                    });
                            }
                        }
                        break;
                    }

                case ExportScope.SelectedObjects:
                    {
                        dynamic selRange = (dynamic)_app.ActiveSelectionRange;
                        // The whole selection becomes a single item, so it exports to one file.
                        if (selRange != null && selRange.Count > 0)
                        {
                            // Compute bounding box size in mm
                            string sizeText = "";
                            try
                            {
                                double w = (double)_app.ActiveDocument
                                    .FromUnits((double)selRange.SizeWidth, 3);
                                double h = (double)_app.ActiveDocument
                                    .FromUnits((double)selRange.SizeHeight, 3);
                                // If reading the selection's size fails, sizeText stays empty and
                                // BuildFileName adds no size tag.
                                sizeText = FmtSize(w, h, o.SizeDecimals);
                            }
                            catch { }

                            items.Add(new ExportItem
                            {
                                Selection = selRange,
                                Index = 1,
                                SizeText = sizeText
                            });
                        }
                        break;
                    }

                case ExportScope.View:
                    // A view item has no shape, selection or page, so ExportItemToFile changes
                    // nothing before exporting it and it falls back to the current-page range.
                    items.Add(new ExportItem { IsView = true, Index = 1 });
                    break;

                case ExportScope.CurrentPage:
                    items.Add(new ExportItem
                    {
                        Page = doc.ActivePage,
                        Index = 1,
                        SizeText = GetPageSizeText(doc.ActivePage, o.SizeDecimals)
                    });
                    break;

                case ExportScope.AllPages:
                    {
                        dynamic pages = doc.Pages;
                        if (pages != null)
                        {
                            int cnt = (int)pages.Count;
                            for (int i = 1; i <= cnt; i++)
                            {
                                dynamic page = pages[i];
                                if (page != null)
                                    items.Add(new ExportItem
                                    {
                                        Page = page,
                                        Index = i,
                                        SizeText = GetPageSizeText(page, o.SizeDecimals)
                                    });
                            }
                        }
                        break;
                    }

                case ExportScope.Pages:
                    {
                        // Example: "5-3, 7；5" parses to pages 3, 4, 5, 7, each added as an item
                        // with Index set to its page number.
                        var pageNumbers = ParsePageRange(o.PageRange);
                        dynamic pages = doc.Pages;
                        if (pages != null)
                        {
                            foreach (int pageNum in pageNumbers)
                            {
                                // Page numbers outside 1 to Count are skipped. Pages follow the
                                // order of the parsed range: the position sort below skips them.
                                if (pageNum >= 1 && pageNum <= (int)pages.Count)
                                {
                                    dynamic page = pages[pageNum];
                                    if (page != null)
                                        items.Add(new ExportItem
                                        {
                                            Page = page,
                                            Index = pageNum,
                                            SizeText = GetPageSizeText(page, o.SizeDecimals)
                                        });
                                }
                            }
                        }
                        break;
                    }
            }

            // Sort by position (shape items only)
            if (items.Count > 1 && items[0].Shape != null)
            {
                // Order 0 sorts higher Y first, groups into rows and orders each row left to
                // right; any other value sorts by X, groups into columns, and reverses every
                // second column when the order is SnakeOrder.
                if ((int)o.Order == 0)
                {
                    items.Sort((a, b) => GetY(b).CompareTo(GetY(a)));
                    items = ClusterRows(items);
                }
                else
                {
                    items.Sort((a, b) => GetX(a).CompareTo(GetX(b)));
                    items = ClusterCols(items, o.Order == ExportOrder.SnakeOrder);
                }
            }

            return items;
        }

        /// <summary>
        /// Shape items clear the selection and select only that shape, so the selection range holds
        /// just it; page items activate their page so the current-page range is that page.
        /// Whole-selection items rely on the selection still being what it was when the list was
        /// built.
        /// </summary>
        private void ExportItemToFile(Corel.Interop.VGCore.IVGDocument doc, ExportItem item, string path,
            BatchExportOptions o)
        {
            // Select objects for selected-range export
            if (item.Shape != null)
            {
                doc.ClearSelection();
                item.Shape.AddToSelection();
            }
            else if (item.Page != null)
            {
                if (item.Page != doc.ActivePage)
                    item.Page.Activate();
            }

            switch (o.Format)
            {
                case ExportFormat.JPG:
                case ExportFormat.PNG:
                case ExportFormat.TIF:
                case ExportFormat.PSD:
                    ExportBitmap(doc, item, path, o, GetImageType(o.ColorMode));
                    break;

                case ExportFormat.PDF:
                    {
                        // CorelDRAW may report an error
                        // but still produce the file
                        try
                        {
                            // The PDF branch passes its filter straight to doc.Export; if
                            // CorelDRAW throws but the file exists on disk, the error is logged
                            // and the export still counts as done.
                            doc.Export(path, Corel.Interop.VGCore.cdrFilter.cdrAI9,
                                GetExportRange(item));
                        }
                        catch (Exception pdfEx)
                        {
                            if (File.Exists(path))
                                WriteLog("PDF Export returned error but file created: " + pdfEx.Message);
                            else
                                throw;
                        }
                    }
                    break;

                case ExportFormat.PLT:
                case ExportFormat.DXF:
                case ExportFormat.DWG:
                case ExportFormat.SVG:
                case ExportFormat.AI:
                    ExportVector(doc, item, path, o);
                    break;
            }
        }

        /// <summary>
        /// The page rectangle, the ExportFilter from doc.ExportBitmap and its Finish call go
        /// together; both COM objects are released in finally whether or not the export succeeds.
        /// </summary>
        private void ExportBitmap(Corel.Interop.VGCore.IVGDocument doc, ExportItem item, string path,
            BatchExportOptions o, Corel.Interop.VGCore.cdrImageType imageType)
        {
            Corel.Interop.VGCore.cdrFilter filter = GetBitmapFilter(o.Format);
            Corel.Interop.VGCore.cdrExportRange exportRange = GetExportRange(item);
            // Resolution is rounded to whole DPI, 29.6 giving 30; zero or negative values become
            // 72. The same value is used for both axes.
            int dpi = (int)Math.Round(o.Resolution);
            if (dpi <= 0) dpi = 72;

            Corel.Interop.VGCore.cdrAntiAliasingType aa =
                o.Smooth ?
                    Corel.Interop.VGCore.cdrAntiAliasingType.cdrNormalAntiAliasing :
                    Corel.Interop.VGCore.cdrAntiAliasingType.cdrNoAntiAliasing;

            // Only PNG is asked for an alpha channel.
            bool alphaChannel = (o.Format == ExportFormat.PNG);

            // Limit the export area to the page bounds
            Corel.Interop.VGCore.Rect exportRect = null;
            Corel.Interop.VGCore.ExportFilter exportFilter = null;
            try
            {
                // Only page items get an explicit rectangle; for shapes, selections and the view
                // exportRect stays null and the export range alone decides the area.
                if (item.Page != null)
                {
                    try
                    {
                        dynamic page = item.Page;
                        double left   = (double)page.LeftX;
                        double bottom = (double)page.BottomY;
                        double right  = (double)page.RightX;
                        double top    = (double)page.TopY;
                        WriteLog($"page bounds: L={left} B={bottom} R={right} T={top}");
                        // CreateRect takes left and bottom plus width and height, derived here as
                        // right minus left and top minus bottom.
                        exportRect = (Corel.Interop.VGCore.Rect)_app.CreateRect(left, bottom, right - left, top - bottom);
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"page rect fail: {ex.Message}");
                        // A failed bounds read leaves no rectangle, so the page is exported by its
                        // range alone rather than failing the item.
                        exportRect = null;
                    }
                }

                exportFilter =
                    doc.ExportBitmap(
                        path, filter, exportRange, imageType,
                        0, 0, dpi, dpi, aa,
                        false, alphaChannel, true, false,
                        Corel.Interop.VGCore.cdrCompressionType.cdrCompressionNone,
                        null, exportRect);

                if (exportFilter == null)
                    throw new InvalidOperationException("CorelDRAW 没有返回 ExportFilter。");

                // Finish is called on the returned filter; a null filter throws instead.
                exportFilter.Finish();
            }
            finally
            {
                ReleaseCom(exportFilter);
                ReleaseCom(exportRect);
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime wrapper reference at once; non-COM values and
        /// release errors are ignored.
        /// </summary>
        private static void ReleaseCom(object value)
        {
            if (value == null) return;
            try
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(value))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(value);
            }
            catch { }
        }

        private void ExportVector(Corel.Interop.VGCore.IVGDocument doc, ExportItem item, string path,
            BatchExportOptions o)
        {
            Corel.Interop.VGCore.cdrFilter filter = GetVectorFilter(o.Format);

            // Vector formats go through the general Export call with the same selection or
            // current-page range rule as bitmaps.
            doc.Export(path, filter, GetExportRange(item));
        }

        /// <summary>
        /// Only the four raster formats map here; ExportItemToFile routes only those formats to
        /// ExportBitmap.
        /// </summary>
        private Corel.Interop.VGCore.cdrFilter GetBitmapFilter(ExportFormat f)
        {
            switch (f)
            {
                case ExportFormat.JPG: return Corel.Interop.VGCore.cdrFilter.cdrJPEG;
                case ExportFormat.PNG: return Corel.Interop.VGCore.cdrFilter.cdrPNG;
                case ExportFormat.TIF: return Corel.Interop.VGCore.cdrFilter.cdrTIFF;
                case ExportFormat.PSD: return Corel.Interop.VGCore.cdrFilter.cdrPSD;
                default: throw new NotSupportedException("不是位图格式：" + f);
            }
        }

        private Corel.Interop.VGCore.cdrFilter GetVectorFilter(ExportFormat f)
        {
            switch (f)
            {
                case ExportFormat.SVG: return Corel.Interop.VGCore.cdrFilter.cdrSVG;
                case ExportFormat.AI:  return Corel.Interop.VGCore.cdrFilter.cdrAI;
                case ExportFormat.PLT: return Corel.Interop.VGCore.cdrFilter.cdrHPGL;
                case ExportFormat.DXF: return Corel.Interop.VGCore.cdrFilter.cdrDXF;
                case ExportFormat.DWG: return Corel.Interop.VGCore.cdrFilter.cdrDWG;
                default: throw new NotSupportedException("不支持：" + f);
            }
        }

        /// <summary>
        /// Any item holding a shape or whole selection exports the selection; pages and the view
        /// export the current page.
        /// </summary>
        private Corel.Interop.VGCore.cdrExportRange GetExportRange(ExportItem item)
        {
            if (item.Shape != null || item.Selection != null)
                return Corel.Interop.VGCore.cdrExportRange.cdrSelection;
            return Corel.Interop.VGCore.cdrExportRange.cdrCurrentPage;
        }

        /// <summary>
        /// An unlisted colour mode falls back to RGB.
        /// </summary>
        private Corel.Interop.VGCore.cdrImageType GetImageType(ExportColorMode m)
        {
            switch (m)
            {
                case ExportColorMode.CMYK: return Corel.Interop.VGCore.cdrImageType.cdrCMYKColorImage;
                case ExportColorMode.RGB: return Corel.Interop.VGCore.cdrImageType.cdrRGBColorImage;
                case ExportColorMode.Gray: return Corel.Interop.VGCore.cdrImageType.cdrGrayscaleImage;
                case ExportColorMode.BW: return Corel.Interop.VGCore.cdrImageType.cdrBlackAndWhiteImage;
                default: return Corel.Interop.VGCore.cdrImageType.cdrRGBColorImage;
            }
        }

        private string GetExtension(ExportFormat f)
        {
            switch (f)
            {
                case ExportFormat.JPG: return ".jpg";
                case ExportFormat.PNG: return ".png";
                case ExportFormat.PDF: return ".pdf";
                case ExportFormat.TIF: return ".tif";
                case ExportFormat.PLT: return ".plt";
                case ExportFormat.DXF: return ".dxf";
                case ExportFormat.DWG: return ".dwg";
                case ExportFormat.SVG: return ".svg";
                case ExportFormat.AI: return ".ai";
                case ExportFormat.PSD: return ".psd";
                // Formats without a case get ".dat".
                default: return ".dat";
            }
        }

        /// <summary>
        /// Example: FileName "A/B", AutoNumber on, NumberPrefix "P", number 3 and size tag
        /// "210X297mm" give "P3_A_B_210X297mm". Character replacement runs on the base name before
        /// the size tag is appended.
        /// </summary>
        private string BuildFileName(ExportItem item, BatchExportOptions o, int number)
        {
            // An empty or whitespace FileName becomes "Export".
            string baseName = string.IsNullOrWhiteSpace(o.FileName) ? "Export" : o.FileName;

            string numberPart =
                o.AutoNumber ? o.NumberPrefix + number + "_" : "";

            // Remove invalid path characters
            foreach (char c in Path.GetInvalidFileNameChars())
                baseName = baseName.Replace(c.ToString(), "_");

            // Append size tag
            if (o.SizeEnabled && !string.IsNullOrEmpty(item.SizeText))
            {
                baseName = baseName + "_" + item.SizeText;
            }

            return numberPart + baseName;
        }

        /// <summary>
        /// Splits on ASCII and full-width commas and semicolons. Each part is a single number or a
        /// two-ended range; reversed ranges are swapped, duplicates are dropped and first-seen
        /// order is kept. A part like "-2" splits into an empty and a numeric end, fails to parse
        /// and is skipped, as is "1-2-3".
        /// </summary>
        private List<int> ParsePageRange(string text)
        {
            var result = new List<int>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            foreach (string part in text.Split(new[] { ',', '，', ';', '；' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                if (p.Contains("-"))
                {
                    string[] ends = p.Split('-');
                    if (ends.Length == 2 &&
                        int.TryParse(ends[0].Trim(), out int from) &&
                        int.TryParse(ends[1].Trim(), out int to))
                    {
                        if (from > to) { int tmp = from; from = to; to = tmp; }
                        for (int i = from; i <= to; i++)
                            if (!result.Contains(i)) result.Add(i);
                    }
                }
                else
                {
                    if (int.TryParse(p, out int num) && !result.Contains(num))
                        result.Add(num);
                }
            }

            return result;
        }

        private double UnitToMm()
        {
            return 25.4;
        }

        /// <summary>
        /// A negative decimal count means 2. Example with 2 decimals: 210.001 and 297.5 give
        /// "210X297.50mm", because values within 0.005 of a whole number lose their decimals.
        /// Formatting uses the current culture's decimal separator.
        /// </summary>
        private string FmtSize(double w, double h, int decimals)
        {
            int d = decimals < 0 ? 2 : decimals;
            string FmtE(double v)
            {
                if (d == 0)
                    return Math.Round(v).ToString("0");
                // Near-whole values are shown without decimals
                if (Math.Abs(v - Math.Round(v)) < 0.005)
                    return Math.Round(v).ToString("0");
                return v.ToString("F" + d);
            }
            return FmtE(w) + "X" + FmtE(h) + "mm";
        }

        /// <summary>
        /// Returns an empty string on any failure, which suppresses the size tag for that page.
        /// </summary>
        private string GetPageSizeText(dynamic page, int decimals)
        {
            try
            {
                dynamic doc = (dynamic)_app.ActiveDocument;
                double w = (double)doc.FromUnits((double)page.SizeWidth, 3);
                double h = (double)doc.FromUnits((double)page.SizeHeight, 3);
                return FmtSize(w, h, decimals);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Logs every shape's size and name. If the raw size cannot be read the result is empty, so
        /// the file name gets no size tag.
        /// </summary>
        private string GetShapeSizeText(dynamic shape, int decimals)
        {
            try
            {
                double rawW = (double)shape.SizeWidth;
                double rawH = (double)shape.SizeHeight;
                dynamic docS = (dynamic)_app.ActiveDocument;
                double w, h;
                try
                {
                    w = (double)docS.FromUnits(rawW, 3);
                    h = (double)docS.FromUnits(rawH, 3);
                }
                catch (Exception unitEx)
                {
                    // Fallback: treat the values as inches and convert to mm
                    w = rawW * 25.4;
                    h = rawH * 25.4;
                    WriteLog("size: FromUnits fail(" + unitEx.Message + "), fallback *25.4");
                }
                string result = FmtSize(w, h, decimals);
                // Log raw values for debugging
                string name = "";
                try { name = shape.Name; } catch { }
                WriteLog($"size: {result} | raw SW={rawW} SH={rawH} | name={name}");
                return result;
            }
            catch (Exception ex)
            {
                WriteLog("size fail: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Expects items sorted by descending Y. A new row starts when an item's Y differs from the
        /// first item of the current row by more than the threshold. Example: threshold 6 and Ys
        /// 100, 97, 80 give rows {100, 97} and {80}. Each row is then sorted by ascending X.
        /// </summary>
        private List<ExportItem> ClusterRows(List<ExportItem> items)
        {
            var rows = new List<List<ExportItem>>();
            // Threshold: use 60% of average shape height
            double threshold = RowThreshold(items);
            foreach (ExportItem item in items)
            {
                double iy = GetY(item);
                if (rows.Count == 0 || Math.Abs(iy - GetY(rows[rows.Count - 1][0])) > threshold)
                    rows.Add(new List<ExportItem>());
                rows[rows.Count - 1].Add(item);
            }

            var result = new List<ExportItem>();
            foreach (var row in rows)
            {
                row.Sort((a, b) => GetX(a).CompareTo(GetX(b)));
                result.AddRange(row);
            }
            return result;
        }

        /// <summary>
        /// Expects items sorted by ascending X. The threshold is twice the median gap between
        /// sorted X positions, or 100 with two items or fewer. Example: X 0, 10, 20, 100 give gaps
        /// 10, 10, 80, median 10, threshold 20; 0, 10 and 20 share a column, since 20 is not over
        /// the threshold, and 100 starts a new one.
        /// </summary>
        private List<ExportItem> ClusterCols(List<ExportItem> items, bool snake)
        {
            var cols = new List<List<ExportItem>>();
            // Compute median gap between consecutive X positions
            var xs = items.Select(GetX).OrderBy(x => x).ToList();
            double e = 50;
            if (xs.Count > 2)
            {
                var gaps = new List<double>();
                for (int i = 1; i < xs.Count; i++)
                    gaps.Add(xs[i] - xs[i - 1]);
                gaps.Sort();
                // With an even gap count this picks the upper of the two middle gaps.
                e = gaps[gaps.Count / 2]; // median gap
            }
            double threshold = e * 2;
            foreach (ExportItem item in items)
            {
                double ix = GetX(item);
                if (cols.Count == 0 || Math.Abs(ix - GetX(cols[cols.Count - 1][0])) > threshold)
                    cols.Add(new List<ExportItem>());
                cols[cols.Count - 1].Add(item);
            }

            var result = new List<ExportItem>();
            for (int c = 0; c < cols.Count; c++)
            {
                // Each column runs from higher Y to lower; in snake mode the second, fourth and
                // later even-numbered columns run the other way.
                cols[c].Sort((a, b) => GetY(b).CompareTo(GetY(a)));
                if (snake && c % 2 == 1)
                    cols[c].Reverse();
                result.AddRange(cols[c]);
            }
            return result;
        }

        /// <summary>
        /// Uses the shapes' raw SizeHeight values; shapes whose height can't be read are left out
        /// of the average, and 50 is returned when none can be read.
        /// </summary>
        private double RowThreshold(List<ExportItem> items)
        {
            // Use 0.6 * average shape height as threshold
            double sum = 0; int cnt = 0;
            foreach (var it in items)
            {
                try { sum += (double)it.Shape.SizeHeight; cnt++; } catch { }
            }
            return cnt > 0 ? sum / cnt * 0.6 : 50;
        }

        /// <summary>
        /// Returns 1.5 times the average raw shape width, or 50 when no width can be read.
        /// </summary>
        private double ColThreshold(List<ExportItem> items)
        {
            double sum = 0; int cnt = 0;
            foreach (var it in items)
            {
                try { sum += (double)it.Shape.SizeWidth; cnt++; } catch { }
            }
            return cnt > 0 ? sum / cnt * 1.5 : 50;
        }

        /// <summary>
        /// Returns 0 when the position cannot be read. Only shape items are sorted by position, so
        /// page items never reach here.
        /// </summary>
        private double GetX(ExportItem it)
        {
            try
            {
                if (it.Shape != null) return (double)it.Shape.PositionX;
            }
            catch { }
            return 0;
        }

        private double GetY(ExportItem it)
        {
            try
            {
                if (it.Shape != null) return (double)it.Shape.PositionY;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// One export unit; the scope decides which of Shape, Selection, Page or IsView is set.
        /// Index holds the selection position or page number, while file numbering uses Run's
        /// running count.
        /// </summary>
        private class ExportItem
        {
            public dynamic Shape;
            public dynamic Selection;
            public dynamic Page;
            public bool IsView;
            public int Index;
            /// <summary>
            /// Starts empty so BuildFileName can test it without a null check when no size was
            /// measured.
            /// </summary>
            public string SizeText = "";
        }
    }
}
