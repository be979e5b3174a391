/*
 * Takes the first bitmap in the current CorelDRAW selection and encodes its bytes. It then runs an
 * asynchronous contour analysis with options read from the panel controls, shows the rendered
 * result in a separate preview window, and writes contours into the document on request.
 * CaptureBitmap fills _encoded, _encodedAlpha and _target. RunPreview records the bytes, the
 * option snapshot and the result together in _analysisSource, _opt and _result, and Apply_Click
 * reuses exactly those. _stale controls writing: any parameter change or capture sets it and
 * disables Apply, a finished preview clears it, and a write sets it again. Parameter changes rerun
 * the preview through a 350 ms debounce only while the preview window is open, and Unloaded or
 * ReleaseHeavyResources cancel pending work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Start
{
    public partial class ContourTracePanel : UserControl, IStartResourceCleanup
    {
        /// <summary>
        /// FirstBitmapIn returns the first shape whose Type equals this value.
        /// </summary>
        private const int BitmapTypeId = 5;
        /// <summary>
        /// Null when the constructor argument is not this interop type; CaptureBitmap and
        /// Apply_Click check for that before touching the document.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// May stay null if construction throws; ApplyTheme then falls back to the dark palette.
        /// </summary>
        private ThemeManager _theme;
        /// <summary>
        /// Stops DisposeTheme from running twice; EnsureTheme resets it when it builds a new
        /// manager.
        /// </summary>
        private bool _themeDisposed;
        /// <summary>
        /// Set on Unloaded and cleared on Loaded; RunPreview and ShowPreview check it so a result
        /// that arrives after unloading is dropped.
        /// </summary>
        private bool _closed;

        private object _shape;           // 当前钉住的位图形状的 COM 引用
        /// <summary>
        /// CaptureBitmap reuses cached bytes only when this key is positive and unchanged, so -1
        /// always forces a fresh read.
        /// </summary>
        private long _shapeKey = -1L;    // 它的稳定标识(取不到时为 -1,仍然靠 _shape 是否 null 区分)
        private byte[] _encoded;         // 实际参与分析的字节
        private byte[] _encodedAlpha;    // 同一位图的"完整 alpha"版本(只有带透明时才有)
        /// <summary>
        /// ShowPreview renders from these bytes, falling back to _encoded, so the overlay matches
        /// what was analysed.
        /// </summary>
        private byte[] _analysisSource;  // 最近一次分析真正用的字节(预览与它必须对齐)
        private string _srcInfo = "";    // 选中位图的说明文字
        /// <summary>
        /// Decides whether the cached path in CaptureBitmap fetches the alpha bytes later.
        /// </summary>
        private bool _srcHasAlpha;
        /// <summary>
        /// PixelsPerMm and the kerf label read its W, ImageW and ImageH.
        /// </summary>
        private ContourTraceCdr.Target _target;  // 落地要用的几何
        /// <summary>
        /// The window's Closed handler clears this field, so a non-null value means the window is
        /// still open.
        /// </summary>
        private ContourPreviewWindow _bigPreview;
        /// <summary>
        /// Kept so the preview window can be fed the last rendered image.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource _previewBitmap;

        private ContourTraceResult _result;  // 最近一次分析结果
        private ContourTraceOptions _opt;    // 生成它用的参数快照,落地必须用同一份
        private bool _stale = true;          // 参数改了、还没重算
        private bool _alphaMode;             // 当前最近一次预览是否是"按透明度描摹"
        private bool _ready;                 // 控件已就位,可以响应事件

        /// <summary>
        /// Each RunPreview creates its own source and cancels the previous one, so only the newest
        /// run commits its result.
        /// </summary>
        private CancellationTokenSource _cts;
        private readonly DispatcherTimer _debounce;

        /// <summary>
        /// Resolves the host application, builds the theme manager and the debounce timer, and
        /// wires Loaded/Unloaded so the panel can be unloaded and loaded again without losing its
        /// cached result.
        /// </summary>
        public ContourTracePanel(object app)
        {
            InitializeComponent();
            _app = app as Corel.Interop.VGCore.Application;
            // Failures here are ignored and the panel keeps its default scaling.
            try { Start.Dpi.ApplyCrisp(this); } catch { }

            try
            {
                _theme = new ThemeManager(_app);
                // ApplyTheme is run through Dispatcher.Invoke so the resource dictionary is
                // changed on the UI thread.
                _theme.ThemeChanged += () => { try { Dispatcher.Invoke(ApplyTheme); } catch { } };
            }
            catch { }

            // 参数变化 350ms 后自动重算一次预览(绝不自动回写文档)
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // Stopping inside the tick makes the timer fire once per burst; each OnParamChanged
            // restart pushes the tick another 350 ms out.
            _debounce.Tick += (s, e) => { _debounce.Stop(); RunPreview(); };

            // Handlers raised while InitializeComponent builds the controls reach OnParamChanged
            // while this is false and are ignored. Later-named controls may still be null at that
            // point, which is why the helpers check for null.
            _ready = true;
            ApplyTheme();
            UpdateSliderLabels();
            UpdateEnabledStates();

            // Unloaded disposed the theme manager, so it is rebuilt here before the colours are
            // applied again.
            Loaded += (s, e) =>
            {
                // 切换回来时不要把上一份结果吹掉,只重读一遍主题
                _closed = false;
                EnsureTheme();
                ApplyTheme();
                UpdateSliderLabels();
                UpdateEnabledStates();
            };

            // Stops the debounce and cancels any analysis in flight, but keeps the cached bytes
            // and result for when the panel returns.
            Unloaded += (s, e) =>
            {
                _closed = true;
                try { if (_debounce != null) _debounce.Stop(); } catch { }
                try { if (_cts != null) _cts.Cancel(); } catch { }
                DisposeTheme();
            };

            SetStatus("");
        }

        /// <summary>
        /// Rebuilds the theme manager only when DisposeTheme has cleared it; a failed build leaves
        /// it null.
        /// </summary>
        private void EnsureTheme()
        {
            if (_theme != null) return;
            _themeDisposed = false;
            try
            {
                _theme = new ThemeManager(_app);
                _theme.ThemeChanged += () => { try { Dispatcher.Invoke(ApplyTheme); } catch { } };
            }
            catch { }
        }

        /// <summary>
        /// Clears the field before disposing, so an ApplyTheme call that follows uses the fallback
        /// palette and not a disposed manager.
        /// </summary>
        private void DisposeTheme()
        {
            if (_themeDisposed) return;
            _themeDisposed = true;
            ThemeManager t = _theme;
            _theme = null;
            try { t?.Dispose(); } catch { }
        }

        /// <summary>
        /// Drops every cached byte array, result, shape reference and the preview window, so the
        /// next preview must capture again. The theme manager is left alone.
        /// </summary>
        public void ReleaseHeavyResources()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Re-enters on the UI thread because the fields and controls below belong to
                    // it; if the thread check itself throws, nothing is released.
                    Dispatcher.BeginInvoke(new Action(ReleaseHeavyResources));
                    return;
                }
            }
            catch { return; }

            try { if (_debounce != null) _debounce.Stop(); } catch { }
            // The field is cleared before cancelling, so an awaiting RunPreview sees its own token
            // cancelled and commits nothing.
            CancellationTokenSource cancel = _cts;
            _cts = null;
            try { if (cancel != null) cancel.Cancel(); } catch { }

            ContourPreviewWindow preview = _bigPreview;
            _bigPreview = null;
            // Closing fires the Closed handler, which sets the field to null; it is already null
            // at that point.
            try { preview?.Close(); } catch { }

            _encoded = null;
            _encodedAlpha = null;
            _analysisSource = null;
            _result = null;
            _opt = null;
            _previewBitmap = null;
            _shape = null;
            _shapeKey = -1L;
            _target = null;
            _srcInfo = "";
            _stale = true;

            try { BtnApply.IsEnabled = false; } catch { }
            try { SetStatus(""); } catch { }
        }

        /// <summary>
        /// Copies the five theme brushes when a manager exists, otherwise leaves them as they are.
        /// The remaining entries are rebuilt from fixed dark or light colours each time.
        /// </summary>
        private void ApplyTheme()
        {
            ResourceDictionary r = Resources;
            // With no theme manager the dark palette is used.
            bool dark = (_theme == null || _theme.IsDark);
            if (_theme != null)
            {
                r["PnlBg"] = _theme.MenuBgBrush;
                r["PnlText"] = _theme.TextBrush;
                r["PnlBorder"] = _theme.MenuBorderBrush;
                r["PnlHover"] = _theme.HoverBrush;
                r["PnlChecked"] = _theme.CheckedBrush;
            }
            r["PnlSubText"] = new SolidColorBrush(dark ? Color.FromRgb(143, 148, 156) : Color.FromRgb(102, 107, 115));
            r["PnlInputBg"] = new SolidColorBrush(dark ? Color.FromRgb(24, 25, 28) : Colors.White);
            r["PnlBtnBg"] = new SolidColorBrush(dark ? Color.FromRgb(42, 44, 48) : Color.FromRgb(236, 238, 241));
            r["PnlAccent"] = new SolidColorBrush(dark ? Color.FromRgb(53, 215, 122) : Color.FromRgb(14, 156, 78));
            r["PnlAccentSoft"] = new SolidColorBrush(dark ? Color.FromRgb(23, 51, 38) : Color.FromRgb(227, 245, 234));
            r["PnlCard"] = new SolidColorBrush(dark ? Color.FromRgb(39, 41, 45) : Colors.White);
            r["PnlCardBorder"] = new SolidColorBrush(dark ? Color.FromRgb(53, 56, 61) : Color.FromRgb(216, 221, 226));
            r["PnlTrack"] = new SolidColorBrush(dark ? Color.FromRgb(66, 69, 75) : Color.FromRgb(201, 207, 214));
            r["PnlWhite"] = new SolidColorBrush(Colors.White);
            // These two entries are stored as Color values, not brushes.
            r["Accent1"] = dark ? Color.FromRgb(65, 226, 136) : Color.FromRgb(24, 179, 92);
            r["Accent2"] = dark ? Color.FromRgb(18, 163, 79) : Color.FromRgb(10, 132, 64);

            Background = (Brush)r["PnlBg"];
        }

        // -------- 取图 --------

        private void SetStatus(string text)
        {
            // Can run before TxtStatus exists during construction, so null is ignored and null
            // text becomes empty.
            if (TxtStatus != null) TxtStatus.Text = text ?? "";
        }

        /// <summary>拿住当前选中的位图并取字节。返回 false 表示没有可用的位图。</summary>
        private bool CaptureBitmap()
        {
            if (_app == null)
            {
                SetStatus("没有连接到 CorelDRAW。");
                return false;
            }

            // Any exception from the COM calls or the encoders ends here as a status message and a
            // false return.
            try
            {
                dynamic shape = PickBitmap();
                if (shape == null)
                {
                    SetStatus("请先在文档里用挑选工具选中一张位图。");
                    return false;
                }

                // A positive key equal to _shapeKey means the same bitmap is still selected.
                long key = ShapeKey(shape);

                // 没换图,不重读字节。点"描摹透明度"时也在这里按需补取 alpha 版本。
                if (_encoded != null && key > 0 && key == _shapeKey)
                {
                    // Fetches the alpha version only in alpha mode, only when the source reported
                    // transparency, and only once per bitmap. The flag is then replaced by whether
                    // that encoding found any.
                    if (_alphaMode && _encodedAlpha == null && _srcHasAlpha)
                    {
                        bool _any = false;
                        _encodedAlpha = ContourTraceService.EncodeAlphaFromShape(shape, out _any);
                        _srcHasAlpha = _any;
                    }

                    // Re-measured on every capture so _target follows the current geometry; on
                    // failure the previous measurement is kept.
                    try { _target = ContourTraceCdr.Measure(shape); }
                    catch { /* 保留上次取到的 */ }
                    return true;
                }

                bool hasAlpha = false;
                // A different bitmap: the alpha bytes and the analysis source from the old one are
                // discarded.
                _encoded = ContourTraceService.EncodeFromShape(shape, out hasAlpha);
                _encodedAlpha = null;
                _analysisSource = null;
                _srcHasAlpha = hasAlpha;

                _shape = shape;
                _shapeKey = key;

                // 透明度描摹:完整 alpha 版本(按需)。
                if (_alphaMode && hasAlpha)
                    _encodedAlpha = ContourTraceService.EncodeAlphaFromShape(shape, out hasAlpha);
                // In alpha mode hasAlpha now holds the alpha encoder's answer, so a bitmap whose
                // alpha pass finds nothing is shown as having no transparency.
                _srcHasAlpha = hasAlpha;

                try { _target = ContourTraceCdr.Measure(shape); }
                catch { _target = null; }

                // A new source invalidates any earlier result, so Apply stays off until a preview
                // completes.
                _result = null;
                _previewBitmap = null;
                _stale = true;
                BtnApply.IsEnabled = false;
                // For example, a 1200 by 800 image with transparency gives "1200×800 · 带透明";
                // without a measurement both sizes show 0.
                _srcInfo = string.Format("{0}×{1} · {2}",
                    _target != null ? _target.ImageW : 0,
                    _target != null ? _target.ImageH : 0,
                    _srcHasAlpha ? "带透明" : "无透明");
                TxtMetrics.Text = _srcInfo;

                try
                {
                    // Diagnostic note only; any failure while building it is ignored.
                    if (PixelDiag.Enabled && _target != null)
                    {
                        PixelDiag.Note(string.Format(
                            "target X={0:F3} Y={1:F3} W={2:F3} H={3:F3} img={4}x{5} unit={6} docUnit={7} pxPerMm={8:F3} kerfPx={9:F2}",
                            _target.X, _target.Y, _target.W, _target.H, _target.ImageW, _target.ImageH,
                            _app == null ? "?" : _app.Unit.ToString(),
                            _app == null || _app.ActiveDocument == null ? "?" : _app.ActiveDocument.Unit.ToString(),
                            PixelsPerMm(), ClampDouble(KerfBox.Text, -10, 10, 0) * PixelsPerMm()));
                    }
                }
                catch { }

                // Marks the result stale and refreshes the kerf pixel label, which depends on the
                // new _target.
                OnParamChanged();
                return true;
            }
            catch (Exception ex)
            {
                SetStatus("取图失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads StaticID as an int; any failure, including a missing shape, yields -1.
        /// </summary>
        private static long ShapeKey(object shape)
        {
            try { return (int)((dynamic)shape).StaticID; }
            catch { return -1L; }
        }

        /// <summary>
        /// 依次查看挑选工具选中的对象,返回第一张位图(组合内的也会逐层找)。
        /// </summary>
        private object PickBitmap()
        {
            // Selection and child collections are indexed from 1, and the first match in selection
            // order wins.
            dynamic sel = _app.ActiveSelectionRange;
            if (sel == null) return null;

            int n = (int)sel.Count;
            for (int i = 1; i <= n; i++)
            {
                object picked = FirstBitmapIn(sel[i]);
                if (picked != null) return picked;
            }
            return null;
        }

        private object FirstBitmapIn(object shape)
        {
            try
            {
                // Depth-first search; shapes without a Shapes collection throw, are caught, and
                // count as no match.
                if ((int)((dynamic)shape).Type == BitmapTypeId) return shape;

                int children = (int)((dynamic)shape).Shapes.Count;
                for (int i = 1; i <= children; i++)
                {
                    object picked = FirstBitmapIn(((dynamic)shape).Shapes[i]);
                    if (picked != null) return picked;
                }
            }
            catch { }
            return null;
        }

        // -------- 预览 / 应用 --------

        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            // Leaves alpha mode and invalidates the current result before capturing, so Apply
            // stays disabled until this preview finishes.
            _alphaMode = false;
            _stale = true;
            BtnApply.IsEnabled = false;
            UpdateEnabledStates();
            if (!CaptureBitmap()) return;

            // 已经有有效结果且参数未改:不必重算,直接把窗口拉回来。
            if (_result != null && !_stale && _previewBitmap != null && _bigPreview == null)
            {
                OpenBigPreview(_previewBitmap);
                return;
            }

            if (_bigPreview != null && _result != null && !_stale)
            {
                try { _bigPreview.Activate(); } catch { }
                return;
            }

            RunPreview();
        }

        private void Alpha_Click(object sender, RoutedEventArgs e)
        {
            // Alpha mode is set before capturing so CaptureBitmap also fetches the alpha bytes; if
            // capture fails the mode is reverted.
            _alphaMode = true;
            _stale = true;
            BtnApply.IsEnabled = false;
            UpdateEnabledStates();
            if (!CaptureBitmap()) { _alphaMode = false; UpdateEnabledStates(); return; }
            RunPreview();
        }

        /// <summary>
        /// async void because it is called from click and timer handlers; all errors are handled
        /// here. A run that gets cancelled or arrives after unloading leaves the panel state
        /// untouched.
        /// </summary>
        private async void RunPreview()
        {
            if (!_ready || _closed || _encoded == null) return;

            // Cancels the earlier run; its continuation then sees its own token cancelled and
            // returns without committing.
            if (_cts != null)
            {
                try { _cts.Cancel(); } catch { }
            }
            CancellationTokenSource cts = new CancellationTokenSource();
            _cts = cts;

            TxtMetrics.Text = _srcInfo + " · 计算中…";
            // Manual slider at 42.5 gives the label "42.5%"; alpha mode and auto mode use fixed
            // words.
            string modeLabel = _alphaMode ? "透明度" :
                (AutoSwitch.IsChecked == true ? "自动" : ThreshSlider.Value.ToString("0.#") + "%");
            SetStatus("正在计算（" + modeLabel + "阈值）…");

            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // In alpha mode without alpha bytes, the plain encoding is analysed instead.
                byte[] src = (_alphaMode && _encodedAlpha != null) ? _encodedAlpha : _encoded;
                ContourTraceOptions opt = BuildOptions();
                ContourTraceResult r = await ContourTraceService.AnalyzeAsync(src, opt, cts.Token);
                // Compares against this run's own token, so a newer run or ReleaseHeavyResources
                // discards this result.
                if (_closed || cts.IsCancellationRequested) return;

                // The options, bytes and result are committed together, because both the preview
                // and Apply_Click rely on them matching.
                _opt = opt;
                _analysisSource = src;
                _result = r;
                _stale = false;
                BtnApply.IsEnabled = true;
                ShowPreview(r);
                SetStatus(WarningsOf(r));
            }
            catch (OperationCanceledException) { /* 参数又变了,等下一次 */ }
            catch (Exception ex)
            {
                // After unloading, a failure changes nothing.
                if (_closed) return;
                _result = null;
                _previewBitmap = null;
                _stale = true;
                BtnApply.IsEnabled = false;
                TxtMetrics.Text = "尚未预览";
                SetStatus("分析失败：" + ex.Message);
            }
            finally
            {
                // Runs on every exit path, including cancellation and early returns.
                try { UiRuntime.OperationCompleted(this, "轮廓描摹", watch.ElapsedMilliseconds); } catch { }
            }
        }

        /// <summary>
        /// Renders the analysis over its source bytes, converts it to a frozen WPF image, updates
        /// the metrics text, and passes the image to the preview window.
        /// </summary>
        private void ShowPreview(ContourTraceResult r)
        {
            try
            {
                if (_closed) return;

                ContourPreviewStyle style = new ContourPreviewStyle();
                style.ShowFill = false;
                // The slider is in percent and the preview uses 0–255, so 40 becomes round(102.0)
                // = 102, clamped to the byte range.
                style.OriginalOpacity = (byte)Math.Max(0, Math.Min(255, Math.Round(OpacitySlider.Value * 2.55)));

                System.Windows.Media.Imaging.BitmapImage bmp = null;
                // Without a committed snapshot it falls back to the plain bytes and options built
                // from the current controls.
                using (SkiaSharp.SKBitmap skBmp = ContourTraceService.BuildPreview(_analysisSource ?? _encoded, r, _opt ?? BuildOptions(), style))
                {
                    byte[] png = ContourTraceService.PreviewToPng(skBmp);
                    // When the PNG conversion returns null, the metrics and preview window keep
                    // their previous contents.
                    if (png == null) return;

                    bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, and Freeze makes the image
                    // immutable so the window can hold it.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new MemoryStream(png);
                    bmp.EndInit();
                    bmp.Freeze();
                }

                int holes = 0;
                // Holes are summed across all groups, for example groups with 2 and 1 holes show
                // "3 孔".
                foreach (ContourGroup g in r.Groups) holes += g.Holes.Count;
                TxtMetrics.Text = string.Format("{0} 图形 · {1} 孔 · {2} 节点 · {3}ms{4}",
                    r.Groups.Count, holes, r.NodeCount, r.ElapsedMs,
                    r.UsedAlphaMask ? " · 透明度" : "");

                try
                {
                    // With diagnostics on, the preview is rendered a second time and written to
                    // disk as a PNG; errors are ignored.
                    if (PixelDiag.Enabled)
                    {
                        PixelDiag.Note(string.Format("result usedAlpha={0} alphaBg={1} groups={2} holes={3} nodes={4}",
                            r.UsedAlphaMask, r.AlphaBackground, r.Groups.Count, holes, r.NodeCount));
                        using (SkiaSharp.SKBitmap dbg = ContourTraceService.BuildPreview(_analysisSource ?? _encoded, r, _opt ?? BuildOptions(), style))
                        {
                            byte[] png = ContourTraceService.PreviewToPng(dbg);
                            if (png != null) File.WriteAllBytes(@"D:\Start\tools\diag\preview.png", png);
                        }
                    }
                }
                catch { }

                _previewBitmap = bmp;

                if (_bigPreview != null)
                {
                    // 窗口还开着时只刷新它,保留当前的视图。
                    _bigPreview.SetImage(bmp, TxtMetrics.Text, keepView: true);
                }
                else
                {
                    OpenBigPreview(bmp);
                }
            }
            catch (Exception ex)
            {
                SetStatus("预览渲染失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Creates the window on first use; its Closed handler clears the field so a later call
        /// opens a new window. keepView false resets the view, unlike the refresh in ShowPreview.
        /// </summary>
        private void OpenBigPreview(System.Windows.Media.Imaging.BitmapSource source)
        {
            if (source == null) return;
            if (_bigPreview == null)
            {
                _bigPreview = new ContourPreviewWindow();
                _bigPreview.Closed += (s, a) => _bigPreview = null;
                _bigPreview.Show();
            }
            _bigPreview.SetImage(source, TxtMetrics.Text, keepView: false);
            try { _bigPreview.Activate(); } catch { }
        }

        /// <summary>
        /// No warnings gives the fixed success text; otherwise the warnings are joined one per
        /// line.
        /// </summary>
        private static string WarningsOf(ContourTraceResult r)
        {
            if (r.Warnings.Count == 0) return "贴合正常，可写入文档。";
            var sb = new System.Text.StringBuilder();
            foreach (string w in r.Warnings)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(w);
            }
            return sb.ToString();
        }

        // -------- 参数事件 --------

        private void ParamToggle(object sender, RoutedEventArgs e) { UpdateEnabledStates(); OnParamChanged(); }
        /// <summary>
        /// Text edits, such as the kerf box, only invalidate; slider moves also refresh their
        /// labels.
        /// </summary>
        private void ParamText(object sender, TextChangedEventArgs e) { OnParamChanged(); }

        private void ParamSlider(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateSliderLabels();
            OnParamChanged();
        }

        /// <summary>
        /// In alpha mode the auto, invert, blur and threshold controls are disabled. The threshold
        /// slider is enabled only in manual mode outside alpha mode.
        /// </summary>
        private void UpdateEnabledStates()
        {
            bool alpha = _alphaMode;
            if (AutoSwitch != null) AutoSwitch.IsEnabled = !alpha;
            if (InvertSwitch != null) InvertSwitch.IsEnabled = !alpha;
            if (BlurSlider != null) BlurSlider.IsEnabled = !alpha;
            if (AutoSwitch != null && ThreshSlider != null)
            {
                bool manual = !alpha && AutoSwitch.IsChecked != true;
                ThreshSlider.IsEnabled = manual;
                Dim(ThreshValue, manual);
            }
        }

        /// <summary>
        /// 按是否生效给数值标签换透明度和字色。
        /// </summary>
        private void Dim(TextBlock tb, bool active)
        {
            // Active labels get full opacity and the accent brush, inactive ones 0.55 and the
            // sub-text brush; if the resource is missing only the opacity changes.
            if (tb == null) return;
            tb.Opacity = active ? 1 : 0.55;
            object acc = TryFindResource(active ? "PnlAccent" : "PnlSubText");
            if (acc is Brush) tb.Foreground = (Brush)acc;
        }

        /// <summary>
        /// Each label is written only when both controls exist. For example, blur 2.6 shows "3 px"
        /// and opacity 39.5 shows "40%".
        /// </summary>
        private void UpdateSliderLabels()
        {
            if (ThreshValue != null && ThreshSlider != null)
                ThreshValue.Text = (AutoSwitch != null && AutoSwitch.IsChecked == true) ? "自动" : ThreshSlider.Value.ToString("0.#") + "%";

            if (BlurValue != null && BlurSlider != null)
                BlurValue.Text = ((int)Math.Round(BlurSlider.Value)).ToString() + " px";

            if (OpacityValue != null && OpacitySlider != null)
                OpacityValue.Text = ((int)Math.Round(OpacitySlider.Value)).ToString() + "%";
        }

        /// <summary>
        /// Refreshes the kerf pixel label, invalidates the current result, and restarts the
        /// debounce only when there is a source and an open preview window; otherwise the user must
        /// click preview.
        /// </summary>
        private void OnParamChanged()
        {
            if (!_ready) return;

            // 扩边/收缩单位是 mm,折成"选中位图像素"
            if (KerfPxValue != null)
            {
                double mm = ClampDouble(KerfBox.Text, -10, 10, 0);
                // For example, 0.5 mm at 11.81 px/mm shows "5.9 px"; the label is blank without a
                // target or below 0.005 mm.
                KerfPxValue.Text = (_target == null || Math.Abs(mm) < 0.005) ? "" : string.Format("{0:F1} px", mm * PixelsPerMm());
            }

            // 结果作废,在下一次预览完成前不允许写回
            _stale = true;
            // Apply is disabled immediately so a result that no longer matches the controls can't
            // be written.
            BtnApply.IsEnabled = false;

            if (_encoded != null && _bigPreview != null)
            {
                _debounce.Stop();
                _debounce.Start();
            }
        }

        /// <summary>
        /// Reads every control into a new options object; the values not taken from controls are
        /// fixed here on each call.
        /// </summary>
        private ContourTraceOptions BuildOptions()
        {
            var opt = new ContourTraceOptions();

            opt.UseAlphaAsShape = true;
            opt.Invert = InvertSwitch.IsChecked == true;
            opt.ThresholdMode = (AutoSwitch.IsChecked == true) ? ContourThresholdMode.Otsu : ContourThresholdMode.Manual;
            // 滑块是 0~100%,内部灰度是 0~255
            opt.ManualThreshold = (int)Math.Round(ThreshSlider.Value * 2.55);
            // 50% gives round(127.5) = 128, and the clamp keeps the threshold within 1–254, so 0%
            // gives 1 and 100% gives 254.
            opt.ManualThreshold = Math.Max(1, Math.Min(254, opt.ManualThreshold));
            int blur = (int)Math.Round(BlurSlider.Value);
            // The kernel is always odd or 0: slider 0 turns denoising off, and 3 gives 3×2+1 = 7.
            opt.DenoiseKernel = blur <= 0 ? 0 : blur * 2 + 1;
            opt.CloseKernel = 0;
            opt.MinPathPx = 0.0;
            opt.OuterOnly = OuterOnlySwitch.IsChecked == true;
            // Small holes are dropped only when inner contours are kept at all.
            opt.DropSmallHoles = !opt.OuterOnly;
            opt.MinHoleAreaPx = 15;
            opt.FuseAdaptive = (FuseSwitch != null && FuseSwitch.IsChecked == true);
            opt.EnableBezier = true;
            opt.BezierSmoothness = 0.85;
            opt.ArcMergePx = 1.2;
            opt.SharpAngleDeg = 75;
            opt.SimplifyPx = 1.2;
            opt.MinAreaPx = 8.0;
            opt.EdgeCompensatePx = 0.7;
            opt.KeepSharpCorners = true;
            // Alpha mode is passed on in its own flag, in addition to the alpha bytes RunPreview
            // picks.
            opt.AlphaOnly = _alphaMode;
            // mm → 像素 = 偏移(mm) × 每 mm 像素数
            opt.KerfOffsetPx = ClampDouble(KerfBox.Text, -10, 10, 0) * PixelsPerMm();
            return opt;
        }

        /// <summary>
        /// Parses with the current culture; empty or unparsable text gives def, and out-of-range
        /// values clamp, so "12" with a 10 maximum gives 10.
        /// </summary>
        private static double ClampDouble(string s, double min, double max, double def)
        {
            double v;
            if (!double.TryParse((s ?? "").Trim(), out v)) return def;
            return v < min ? min : (v > max ? max : v);
        }

        /// <summary>选中位图上 1 毫米对应多少像素。</summary>
        private double PixelsPerMm()
        {
            // Without a usable measurement the ratio is 1. For example, 1200 image pixels across a
            // 100 mm wide shape gives 12 px/mm; across 4 inches it gives 300/25.4 ≈ 11.81.
            if (_target == null || _target.W <= 0 || _target.ImageW <= 0) return 1;
            double bmpPerUnit = _target.ImageW / _target.W;   // 图像像素 / 文档单位
            double mmPerUnit = MmPerUnit();                   // mm / 文档单位
            // When MmPerUnit returns 0 (pixel units), image pixels per document unit is returned
            // unchanged.
            if (mmPerUnit <= 0) return bmpPerUnit;
            return bmpPerUnit / mmPerUnit;
        }

        /// <summary>文档当前单位折合几毫米。取不到按毫米处理,表里没有的单位也按毫米。</summary>
        private double MmPerUnit()
        {
            // Uses the active document's unit, then the application's unit if that is empty; the
            // lower-cased enum name is matched by substring.
            string unit = "";
            try { unit = _app.ActiveDocument == null ? "" : _app.ActiveDocument.Unit.ToString(); } catch { }
            if (unit.Length == 0) { try { unit = _app == null ? "" : _app.Unit.ToString(); } catch { } }
            unit = unit.ToLowerInvariant();

            if (unit.Contains("centimet")) return 10;
            if (unit.Contains("inch")) return 25.4;
            if (unit.Contains("millimet")) return 1;
            if (unit.Contains("point")) return 0.352778;
            if (unit.Contains("pixel")) return 0;       // 取不到换算关系,宁可不扩也别扩错
            // No unit found, or a name matching none of the above, counts as millimetres.
            return 1;
        }

        /// <summary>
        /// Writes the committed result into the document under BatchRunner, then marks it used so
        /// the same result can't be written twice.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // 只有"最近一次点预览、参数还没动过"的结果才允许落地。
            if (_result == null || _stale)
            {
                SetStatus("参数改动后需要重新预览，确认无误再写入。");
                return;
            }
            if (_app == null || _shape == null)
            {
                SetStatus("没有可写入的位图，请重新取图。");
                return;
            }
            // When EnsureLicensed is false, the method returns without changing the status text.
            if (!LicenseManager.EnsureLicensed()) return;

            // 只写轮廓,原位图保留不动
            bool fill = false;

            ContourTraceCdr.ApplyReport report = null;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                object appObj = _app;
                dynamic doc = _app.ActiveDocument;
                if (doc == null) throw new Exception("请先打开一个文档。");

                // Uses the shape captured with the bytes and the committed option snapshot, so the
                // document geometry matches the preview; report is set only if the action runs.
                Action action = () => report = ContourTraceService.ApplyToDocument(
                    appObj, doc, _shape, _result, _opt ?? BuildOptions(), fill, 0.0);
                // The action runs inside BatchRunner.Run; report stays null if it does not run,
                // which DescribeApply handles.
                BatchRunner.Run(appObj, "轮廓描摹", action);

                // 这一份已经落地了;再点一次按钮就必须先重新预览,不能反复写同一份。
                _stale = true;
                // Apply stays disabled until another preview completes.
                BtnApply.IsEnabled = false;

                SetStatus(DescribeApply(report));
            }
            catch (Exception ex)
            {
                // Reporting errors are ignored so the status message is still shown.
                try { AppGuard.Report("轮廓描摹", ex); } catch { }
                SetStatus("写入失败：" + ex.Message);
            }
            finally
            {
                try { UiRuntime.OperationCompleted(this, "轮廓描摹落地", watch.ElapsedMilliseconds); } catch { }
            }
        }

        /// <summary>
        /// Builds the status line from the report. The largest absolute deviation of X, Y, width
        /// and height decides the outcome: up to 0.05 document units counts as aligned.
        /// </summary>
        private static string DescribeApply(ContourTraceCdr.ApplyReport r)
        {
            if (r == null) return "已写入，但没有拿到结果。";

            string curve = r.CurveSegs > 0
                ? "，曲线段 " + r.CurveSegs
                : "，折线";
            if (r.FailedCurveSegs > 0)
                curve += "（" + r.FailedCurveSegs + " 段曲线接口被拒，已退回直线）";

            if (!r.HasProbe)
                return "已写入 " + r.Created + " 个轮廓" + curve + "（原位图保留），未回读到轮廓外框。";

            // For example, DevX 0.02 and DevW -0.08 give a worst value of 0.08, which selects the
            // large-deviation message.
            double worst = Math.Max(Math.Max(Math.Abs(r.DevX), Math.Abs(r.DevY)),
                                    Math.Max(Math.Abs(r.DevW), Math.Abs(r.DevH)));
            // The format shows explicit signs with two decimals, so 0.02 prints "+0.02", -0.08
            // prints "-0.08" and exactly 0 prints "0".
            string detail = string.Format("X{0:+0.00;-0.00;0} Y{1:+0.00;-0.00;0} 宽{2:+0.00;-0.00;0} 高{3:+0.00;-0.00;0}",
                r.DevX, r.DevY, r.DevW, r.DevH);

            if (worst <= 0.05)
                return "已写入 " + r.Created + " 个轮廓，对齐正常（偏差 " + detail + " 文档单位）。";

            return "已写入 " + r.Created + " 个轮廓，但对齐偏差偏大（" + detail + " 文档单位），把这段数字发我。";
        }
    }
}
