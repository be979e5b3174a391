/*
 * Builds a WPF panel that collects batch-export settings, turns the current control values into a
 * BatchExportOptions and passes it to BatchExportService.Run, which reports progress back through
 * a callback. The four attribute buttons and the size button keep their state in private fields,
 * which DoExport reads alongside the controls. Attribute picks are also appended to the file-name
 * box. During a run, a ProgressWin overlay draws on its own STA thread and is fed through
 * thread-safe counters. A few settings go to a key=value file in the user's application-data
 * folder: they are loaded once during InitUi and saved only after an export that found targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Start
{
    public partial class BatchExportPanel : UserControl
    {
        /// <summary>
        /// Host object, used late-bound; every member access on it is resolved at run time and
        /// fails only when the call executes.
        /// </summary>
        private readonly dynamic _app;
        private readonly BatchExportService _svc;
        private readonly ThemeManager _theme;
        /// <summary>
        /// Letter chosen in the ChkNaming popup; passed on as NumberPrefix only while ChkNaming is
        /// checked, otherwise an empty string is sent.
        /// </summary>
        private string _numberPrefix = "";

        /// <summary>
        /// Last value picked for each attribute popup; each stays null until picked and becomes ""
        /// after ResetAll.
        /// </summary>
        private string _belong, _material, _craft, _count;
        private Brush _grayBtn = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        private Brush _greenBtn = new SolidColorBrush(Color.FromRgb(46, 158, 79));
        private Brush _orangeBtn = new SolidColorBrush(Color.FromRgb(0xE8, 0x8B, 0x2A));
        /// <summary>
        /// One counter shared by all four attribute buttons, so right-clicking different buttons
        /// continues the same colour sequence rather than each button starting at its own.
        /// </summary>
        private int _paletteIdx = 0;
        /// <summary>
        /// _sizeEnabled turns size output on; _sizeOrange picks 0 decimals (orange) instead of 2
        /// (green) and can be toggled while disabled, taking effect when size is next enabled.
        /// </summary>
        private bool _sizeEnabled;
        private bool _sizeOrange;

        /// <summary>
        /// ShowPoem picks one entry at random; each "\n" marks where the entry is split into
        /// separate TextBlocks.
        /// </summary>
        private static readonly string[] _poems = new[]
        {
            "空山新雨后，天气晚来秋。\n明月松间照，清泉石上流。",
            "海上生明月，天涯共此时。\n情人怨遥夜，竟夕起相思。",
            "野旷天低树，江清月近人。",
            "会当凌绝顶，一览众山小。",
            "行到水穷处，坐看云起时。",
            "春风又绿江南岸，明月何时照我还。",
            "不畏浮云遮望眼，自缘身在最高层。",
            "人生得意须尽欢，莫使金樽空对月。\n天生我材必有用，千金散尽还复来。",
            "大漠孤烟直，长河落日圆。",
            "采菊东篱下，悠然见南山。",
            "山气日夕佳，飞鸟相与还。",
            "此中有真意，欲辨已忘言。",
            "月出惊山鸟，时鸣春涧中。",
            "千山鸟飞绝，万径人踪灭。\n孤舟蓑笠翁，独钓寒江雪。",
            "夕阳无限好，只是近黄昏。",
            "身无彩凤双飞翼，心有灵犀一点通。",
            "春蚕到死丝方尽，蜡炬成灰泪始干。",
            "曾经沧海难为水，除却巫山不是云。",
            "取次花丛懒回顾，半缘修道半缘君。",
            "人面不知何处去，桃花依旧笑春风。",
            "春风得意马蹄疾，一日看尽长安花。",
            "无边落木萧萧下，不尽长江滚滚来。",
            "感时花溅泪，恨别鸟惊心。",
            "烽火连三月，家书抵万金。",
            "出师未捷身先死，长使英雄泪满襟。",
            "三顾频烦天下计，两朝开济老臣心。",
            "大江东去，浪淘尽，千古风流人物。",
            "但愿人长久，千里共婵娟。",
            "人生如梦，一尊还酹江月。",
            "莫听穿林打叶声，何妨吟啸且徐行。",
            "竹杖芒鞋轻胜马，谁怕？\n一蓑烟雨任平生。",
            "回首向来萧瑟处，归去，\n也无风雨也无晴。",
            "十年生死两茫茫，不思量，自难忘。",
            "相顾无言，惟有泪千行。",
            "众里寻他千百度，蓦然回首，\n那人却在，灯火阑珊处。",
            "醉里挑灯看剑，梦回吹角连营。",
            "了却君王天下事，赢得生前身后名。\n可怜白发生！",
            "少年不识愁滋味，爱上层楼。\n爱上层楼，为赋新词强说愁。",
            "而今识尽愁滋味，欲说还休。\n欲说还休，却道天凉好个秋。",
            "问君能有几多愁？\n恰似一江春水向东流。",
            "春花秋月何时了？往事知多少。",
            "小楼昨夜又东风，\n故国不堪回首月明中。",
            "剪不断，理还乱，是离愁。\n别是一般滋味在心头。",
            "无边丝雨细如愁，宝帘闲挂小银钩。",
            "可堪孤馆闭春寒，杜鹃声里斜阳暮。",
            "两情若是久长时，又岂在朝朝暮暮。",
            "金风玉露一相逢，便胜却人间无数。",
            "衣带渐宽终不悔，为伊消得人憔悴。",
            "昨夜西风凋碧树，独上高楼，望尽天涯路。",
            "拟把疏狂图一醉，对酒当歌，强乐还无味。",
            "满目山河空念远，落花风雨更伤春。\n不如怜取眼前人。",
            "无可奈何花落去，似曾相识燕归来。",
            "小园香径独徘徊。",
            "落霞与孤鹜齐飞，秋水共长天一色。",
            "老当益壮，宁移白首之心？\n穷且益坚，不坠青云之志。",
            "先天下之忧而忧，后天下之乐而乐。",
            "不以物喜，不以己悲。",
            "醉翁之意不在酒，在乎山水之间也。",
            "出淤泥而不染，濯清涟而不妖。",
        };

        /// <summary>
        /// Right-click colour cycle for the attribute buttons; the null first entry means clear the
        /// local Background so the button falls back to its styled default.
        /// </summary>
        private static readonly Brush[] _palette = new Brush[]
        {
            null,
            new SolidColorBrush(Color.FromRgb(107, 142, 78)),
            new SolidColorBrush(Color.FromRgb(78, 126, 182)),
            new SolidColorBrush(Color.FromRgb(192, 107, 78)),
            new SolidColorBrush(Color.FromRgb(142, 78, 182)),
            new SolidColorBrush(Color.FromRgb(182, 142, 78)),
            new SolidColorBrush(Color.FromRgb(78, 182, 142)),
            new SolidColorBrush(Color.FromRgb(182, 78, 107)),
            new SolidColorBrush(Color.FromRgb(126, 126, 182)),
            new SolidColorBrush(Color.FromRgb(153, 102, 51)),
            new SolidColorBrush(Color.FromRgb(51, 153, 102)),
        };

        public BatchExportPanel(dynamic app)
        {
            // ApplyTheme must run before InitUi because ShowPoem uses FindResource("PnlText"),
            // which would fail if the Pnl* resources were not yet defined.
            InitializeComponent();
            _app = app;
            _svc = new BatchExportService(app);
            _theme = new ThemeManager(app);
            // Subscribed so the Pnl* resources are replaced whenever the theme switches; elements
            // that hold a brush already fetched with FindResource keep the old one until they are
            // rebuilt.
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();
            InitUi();
        }

        private void ApplyTheme()
        {
            bool dark = _theme.IsDark;
            // Each resource key gets a new brush per call, with a dark and a light colour picked
            // by IsDark; three keys reuse brushes taken directly from ThemeManager.
            Resources["PnlBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x2D, 0x2D, 0x30) : Color.FromRgb(0xF0, 0xF0, 0xF0));
            Resources["PnlText"] = new SolidColorBrush(dark ? Color.FromRgb(0xD6, 0xD6, 0xD6) : Color.FromRgb(0x22, 0x22, 0x22));
            Resources["PnlSubText"] = new SolidColorBrush(dark ? Color.FromRgb(0x9A, 0x9A, 0x9A) : Color.FromRgb(0x66, 0x66, 0x66));
            Resources["PnlInputBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x1F, 0x1F, 0x1F) : Color.FromRgb(0xFF, 0xFF, 0xFF));
            Resources["PnlBorder"] = _theme.MenuBorderBrush;
            Resources["PnlBtnBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x3A, 0x3A, 0x3C) : Color.FromRgb(0xEC, 0xEC, 0xEC));
            Resources["PnlHover"] = _theme.HoverBrush;
            Resources["PnlChecked"] = _theme.CheckedBrush;
            Resources["PnlAccent"] = new SolidColorBrush(dark ? Color.FromRgb(0xF2, 0x98, 0x3D) : Color.FromRgb(0xD9, 0x8A, 0x00));
            Resources["PnlSep"] = new SolidColorBrush(dark ? Color.FromRgb(0x3F, 0x3F, 0x46) : Color.FromRgb(0xD0, 0xD0, 0xD0));
        }

        private void InitUi()
        {
            // DoExport casts SelectedIndex straight to ExportColorMode, ExportFormat and
            // ExportOrder, so these item lists must stay in the same order as those enums.
            CboColorMode.ItemsSource = new[] { "CMYK", "RGB", "黑白", "灰度" };
            CboColorMode.SelectedIndex = 0;
            CboFormat.ItemsSource = new[] { "JPG", "PNG", "PDF", "TIF", "PLT", "DXF", "DWG", "SVG", "AI", "PSD" };
            CboFormat.SelectedIndex = 0;
            CboOrder.ItemsSource = new[] { "Z序（左右后上下）", "N序（上下后左右）", "蛇形序" };
            CboOrder.SelectedIndex = 0;

            // Defaults are set first and LoadSettings runs after them, so any saved value
            // overrides its default and any key absent from the file keeps it.
            TxtResolution.Text = "230";
            TxtOutPath.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            ChkSelected.IsChecked = true;

            LoadSettings();
            ShowPoem();

            // The box uses "输入文件名" as placeholder text: focus clears it, leaving it empty restores
            // it, and AppendAttr and DoExport both treat it as an empty name.
            TxtFileName.GotFocus += (s, e) => { if (TxtFileName.Text == "输入文件名") TxtFileName.Text = ""; };
            TxtFileName.LostFocus += (s, e) => { if (string.IsNullOrEmpty(TxtFileName.Text)) TxtFileName.Text = "输入文件名"; };
            // Each pick stores the value and also appends it to the file name; picking the same
            // attribute twice replaces the field but appends the text a second time.
            BtnBelong.Click += (s, e) => OpenAttrPopup("归属", v => { _belong = v; AppendAttr(v); });
            BtnMaterial.Click += (s, e) => OpenAttrPopup("材料", v => { _material = v; AppendAttr(v); });
            BtnCraft.Click += (s, e) => OpenAttrPopup("工艺", v => { _craft = v; AppendAttr(v); });
            BtnCount.Click += (s, e) => OpenAttrPopup("数量", v => { _count = v; AppendAttr(v); });
            BtnSize.Click += (s, e) => ToggleSize();
            BtnSize.MouseRightButtonUp += (s, e) => ToggleSizeOrange();
            BtnBelong.MouseRightButtonUp += CycleColor;
            BtnMaterial.MouseRightButtonUp += CycleColor;
            BtnCraft.MouseRightButtonUp += CycleColor;
            BtnCount.MouseRightButtonUp += CycleColor;
            BtnExport.Click += (s, e) => DoExport(false);
            // Right-click runs the same export with preview = true; marking it handled stops the
            // event from routing further.
            BtnExport.MouseRightButtonUp += (s, e) => { DoExport(true); e.Handled = true; };
            BtnBrowse.Click += (s, e) => BrowseFolder();
            BtnPreset.Click += (s, e) => { var pp = new PresetPopup(_app); pp.Owner = Window.GetWindow(this); pp.ShowDialog(); };
        }

        private void ToggleSize()
        {
            _sizeEnabled = !_sizeEnabled;
            // The colour shows the combined state: grey when off, otherwise orange or green
            // depending on _sizeOrange.
            BtnSize.Background = _sizeEnabled ? (_sizeOrange ? _orangeBtn : _greenBtn) : _grayBtn;
        }

        private void ToggleSizeOrange()
        {
            _sizeOrange = !_sizeOrange;
            // The colour is only repainted while size is enabled; a disabled button stays grey and
            // picks up the new mode on its next ToggleSize.
            if (_sizeEnabled)
                BtnSize.Background = _sizeOrange ? _orangeBtn : _greenBtn;
        }

        private void CycleColor(object sender, MouseButtonEventArgs e)
        {
            var btn = (Button)sender;
            // The modulo wraps the ever-growing counter: with 11 palette entries, a counter of 11
            // maps back to index 0, the null entry, and clears the background again.
            var c = _palette[_paletteIdx % _palette.Length];
            if (c == null) btn.ClearValue(Control.BackgroundProperty);
            else btn.Background = c;
            _paletteIdx++;
            // Marked handled so the right-click does not route further.
            e.Handled = true;
        }

        private void ShowPoem()
        {
            string poem = _poems[new System.Random().Next(_poems.Length)];
            PoemPanel.Children.Clear();
            // Longer poems get a slightly smaller font: a 31-character entry is drawn at 14, a
            // 30-character one at 15.
            double fs = poem.Length > 30 ? 14 : 15;
            foreach (string ln in poem.Split('\n'))
            {
                // Lines are kept unwrapped so each line of the poem stays on one row; the
                // foreground brush is the one current at this moment, fetched with FindResource.
                var tb = new TextBlock { Text = ln, FontSize = fs, Foreground = (Brush)FindResource("PnlText"), Margin = new Thickness(3, 0, 3, 0), TextWrapping = TextWrapping.NoWrap };
                PoemPanel.Children.Add(tb);
            }
        }

        private void AppendSize()
        {
            try
            {
                // Only the item at sel[1] is measured, even when more objects are selected.
                dynamic sel = _app.ActiveSelectionRange;
                if (sel == null || sel.Count == 0) { MessageBox.Show("请先选中物体"); return; }
                double w = (double)sel[1].SizeWidth, h = (double)sel[1].SizeHeight;
                // If ActiveDocument.Unit cannot be read, 25.4 is used instead; for example, a
                // width of 2 gives 50.8, which "F0" formats as "51".
                double unit = 25.4;
                try { unit = (double)_app.ActiveDocument.Unit; } catch { }
                double wmm = w * unit, hmm = h * unit;
                AppendAttr(string.Format("{0:F0}x{1:F0}mm", wmm, hmm));
            }
            catch (Exception ex) { MessageBox.Show("获取尺寸失败: " + ex.Message); }
        }

        private void AppendAttr(string v)
        {
            // An empty box or the placeholder is replaced outright; otherwise values are joined
            // with "_", so "A" followed by "B" gives "A_B".
            if (TxtFileName.Text == "输入文件名" || string.IsNullOrEmpty(TxtFileName.Text))
                TxtFileName.Text = v;
            else
                TxtFileName.Text += "_" + v;
        }

        private void OpenAttrPopup(string title, Action<string> onPick)
        {
            var pp = new AttrPopup(title, _app);
            pp.Owner = Window.GetWindow(this);
            // The callback is attached before ShowDialog, which blocks until the popup closes, so
            // any Selected event raised while it is open reaches the handler.
            pp.Selected += onPick;
            pp.ShowDialog();
        }

        private void BrowseFolder()
        {
            try
            {
                // The folder dialog type is loaded by full assembly name and driven through
                // dynamic, so its result is compared as the string "OK" rather than as an enum
                // value.
                var dlg = Activator.CreateInstance(System.Reflection.Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").GetType("System.Windows.Forms.FolderBrowserDialog"));
                dynamic d = dlg;
                if (d.ShowDialog().ToString() == "OK")
                    TxtOutPath.Text = d.SelectedPath;
            }
            catch (Exception ex) { MessageBox.Show("浏览失败: " + ex.Message); }
        }

        private void DoExport(bool preview)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                double res = 230;
                // Any text that does not parse, including an empty box, falls back to 230.
                if (!double.TryParse(TxtResolution.Text.Trim(), out res)) res = 230;

                // The scope is taken from the first checked box in the fixed order shown; if none
                // is checked, 全选 is used. AutoNumber is always sent as true.
                var opts = new BatchExportOptions
                {
                    FileName = TxtFileName.Text == "输入文件名" ? "" : TxtFileName.Text,
                    Resolution = res,
                    ColorMode = (ExportColorMode)CboColorMode.SelectedIndex,
                    Format = (ExportFormat)CboFormat.SelectedIndex,
                    OutputPath = TxtOutPath.Text,
                    Belong = _belong,
                    Material = _material,
                    Craft = _craft,
                    Count = _count,
                    Scope = ChkSelected.IsChecked == true ? ExportScope.全选 :
                            ChkSelObj.IsChecked == true ? ExportScope.选中对象 :
                            ChkView.IsChecked == true ? ExportScope.视图 :
                            ChkCurPage.IsChecked == true ? ExportScope.当前页 :
                            ChkPages.IsChecked == true ? ExportScope.自定义页 : ExportScope.全选,
                    PageRange = TxtPageRange.Text,
                    Order = (ExportOrder)CboOrder.SelectedIndex,
                    Smooth = ChkSmooth.IsChecked == true,
                    PrintBlack = ChkPrintBlack.IsChecked == true,
                    ExportBoth = ChkBoth.IsChecked == true,
                    UserConfig = ChkUserCfg.IsChecked == true,
                    MergePdf = ChkMergePdf.IsChecked == true,
                    AutoNumber = true,
                    NumberPrefix = ChkNaming.IsChecked == true ? _numberPrefix : "",
                    SizeEnabled = _sizeEnabled,
                    SizeDecimals = _sizeOrange ? 0 : 2,
                };

                // SetBusy(true) does nothing; SetBusy(false) shows a new poem, so the poem changes
                // once the run ends.
                SetBusy(true);
                var prog = ShowProgress();
                int n;
                try
                {
                    // The callback is invoked from wherever Run raises it; ProgressWin.Update only
                    // writes counters, so it can be called from any thread.
                    n = _svc.Run(opts, preview, (done, total) => prog.Update(done, total));
                }
                finally
                {
                    // Runs even if Run throws, so the overlay thread is told to close and is
                    // joined for up to 600 ms before the exception reaches the outer catch.
                    prog.Close();
                    SetBusy(false);
                }
                // A count of 0 shows a two-second tip and returns early, so settings are not saved
                // and no folder is opened.
                if (n == 0)
                {
                    ShowAutoCloseTip("无导出目标");
                    return;
                }
                SaveSettings();
                // The output folder is opened in Explorer only when PDF merging was requested and
                // the folder exists.
                if (ChkMergePdf.IsChecked == true && Directory.Exists(opts.OutputPath))
                    System.Diagnostics.Process.Start("explorer.exe", opts.OutputPath);
            }
            catch (Exception ex)
            {
                // Also reached when building the options fails before the inner try, so the panel
                // is returned to its idle state here as well.
                SetBusy(false);
                MessageBox.Show("导出失败: " + ex.Message);
            }
            finally { try { UiRuntime.OperationCompleted(this, "批量导出", sw.ElapsedMilliseconds, true); } catch { } }
        }

        private void ShowAutoCloseTip(string text)
        {
            var w = new Window
            {
                Width = 200, Height = 80,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(43, 43, 43)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(242, 152, 61)),
                BorderThickness = new Thickness(1),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Topmost = true,
            };
            var tb = new TextBlock { Text = text, FontSize = 16, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            w.Content = tb;
            // The timer is started before ShowDialog; its ticks run inside the modal dispatcher
            // loop, and after 2 seconds it stops itself and closes the window, which ends
            // ShowDialog.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, e) => { timer.Stop(); w.Close(); };
            timer.Start();
            w.ShowDialog();
        }

        #region settings persistence

        /// <summary>
        /// Stored as one key=value pair per line in the user's roaming application-data folder.
        /// </summary>
        private string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StartBatchExport.cfg");

        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                // Each line is split at its first '=', so a value may itself contain '='; lines
                // without '=' or with an empty key are skipped, and unknown keys are ignored.
                foreach (var ln in File.ReadAllLines(SettingsPath))
                {
                    int i = ln.IndexOf('=');
                    if (i <= 0) continue;
                    string k = ln.Substring(0, i), v = ln.Substring(i + 1);
                    switch (k)
                    {
                        case "res": TxtResolution.Text = v; break;
                        case "out": TxtOutPath.Text = v; break;
                        // An int.Parse failure ends the outer try, and the empty catch leaves
                        // every key after that line unapplied.
                        case "color": CboColorMode.SelectedIndex = int.Parse(v); break;
                        case "fmt": CboFormat.SelectedIndex = int.Parse(v); break;
                        case "order": CboOrder.SelectedIndex = int.Parse(v); break;
                        case "smooth": ChkSmooth.IsChecked = v == "1"; break;
                        case "merge": ChkMergePdf.IsChecked = v == "1"; break;
                    }
                }
            }
            catch { }
        }

        private void SaveSettings()
        {
            try
            {
                // Writes the same seven keys that LoadSettings reads, with indices as numbers and
                // check boxes as "1" or "0"; any write error is ignored.
                var lines = new List<string>
                {
                    "res=" + TxtResolution.Text,
                    "out=" + TxtOutPath.Text,
                    "color=" + CboColorMode.SelectedIndex,
                    "fmt=" + CboFormat.SelectedIndex,
                    "order=" + CboOrder.SelectedIndex,
                    "smooth=" + (ChkSmooth.IsChecked == true ? "1" : "0"),
                    "merge=" + (ChkMergePdf.IsChecked == true ? "1" : "0"),
                };
                File.WriteAllLines(SettingsPath, lines);
            }
            catch { }
        }

        #endregion

        private void ChkNaming_Checked(object sender, RoutedEventArgs e)
        {
            var win = new Window { Title = "编号前缀", Width = 320, Height = 200, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), Background = (Brush)FindResource("PnlBg"), WindowStyle = WindowStyle.ToolWindow };
            // 26 letters in 2 rows of 13 fit exactly A–Z.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 2, Columns = 13, Margin = new Thickness(10) };
            for (char c = 'A'; c <= 'Z'; c++)
            {
                // The loop variable of a for statement is one variable shared by every iteration,
                // so each button captures its own copy; without it every click would see the value
                // left after the loop.
                char cc = c;
                var b = new Button { Content = cc.ToString(), Margin = new Thickness(2), Padding = new Thickness(4), Background = (Brush)FindResource("PnlBtnBg"), Foreground = (Brush)FindResource("PnlText"), BorderBrush = (Brush)FindResource("PnlBorder") };
                // Closing the window without clicking keeps the previous prefix.
                b.Click += (s, ev) => { _numberPrefix = cc.ToString(); win.Close(); };
                grid.Children.Add(b);
            }
            win.Content = grid;
            win.ShowDialog();
        }

        private void ResetAll()
        {
            // Restores the defaults set by InitUi for these controls and clears the attribute and
            // size state; CboOrder, the other check boxes and _sizeOrange are left as they are.
            TxtFileName.Text = "输入文件名";
            TxtResolution.Text = "230";
            TxtOutPath.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            CboColorMode.SelectedIndex = 0;
            CboFormat.SelectedIndex = 0;
            ChkSelected.IsChecked = true;
            ChkSmooth.IsChecked = true;
            ChkBoth.IsChecked = false;
            _belong = _material = _craft = _count = "";
            _sizeEnabled = false;
            BtnSize.Background = _grayBtn;
        }

        #region progress window

        /// <summary>
        /// 导出进度浮层。在独立 STA 线程里建一个 WinForms Form（ShowWithoutActivation，
        /// 不抢宿主焦点）。12px 圆角，圆点旋转 spinner、状态文字与细进度条。
        /// Update() 线程安全（仅写 Volatile 字段+Interlocked）。
        /// </summary>
        public class ProgressWin
        {
            /// <summary>
            /// Created and used on the overlay thread only; other threads reach the form through
            /// BeginInvoke in Close.
            /// </summary>
            private System.Windows.Forms.Form _win;
            private System.Windows.Forms.Label _tb;
            private System.Windows.Forms.Timer _timer;
            private System.Threading.Thread _thread;
            /// <summary>
            /// Set once the form is shown, or in Run's finally block if building it fails, so Show
            /// never waits past its timeout.
            /// </summary>
            private System.Threading.ManualResetEventSlim _ready = new System.Threading.ManualResetEventSlim(false);
            private OrbitSparkSpinner _spinner;
            private ThinTweenProgressBar _bar;
            /// <summary>
            /// Spinner step 0–7; Tick multiplies it by 45 to give the angle.
            /// </summary>
            private int _frame;
            /// <summary>
            /// Written by Update on the caller's thread and read by Tick on the overlay thread;
            /// _closing becomes 1 once and is never reset.
            /// </summary>
            private int _done, _total, _closing;
            private string _lastStatus = "";
            private readonly System.Drawing.Color _bg, _fg, _sub, _accent, _border;

            public ProgressWin(ResourceDictionary res)
            {
                // Colours are read from the panel's WPF resources once, at construction, so a
                // theme change during a run does not reach the overlay.
                _bg = ColorOf(res, "PnlBg", System.Drawing.Color.FromArgb(45, 45, 48));
                _fg = ColorOf(res, "PnlText", System.Drawing.Color.FromArgb(214, 214, 214));
                _sub = ColorOf(res, "PnlSubText", System.Drawing.Color.FromArgb(154, 154, 154));
                _accent = ColorOf(res, "PnlAccent", System.Drawing.Color.FromArgb(242, 152, 61));
                _border = ColorOf(res, "PnlBorder", System.Drawing.Color.FromArgb(85, 85, 85));
            }

            /// <summary>从 WPF 资源字典取画笔颜色；取不到则用暗色兜底。</summary>
            private static System.Drawing.Color ColorOf(ResourceDictionary res, string key, System.Drawing.Color fallback)
            {
                try
                {
                    // Returns the fallback when the key is missing or holds anything other than a
                    // SolidColorBrush; the ARGB channels are copied one by one into a
                    // System.Drawing colour.
                    if (!res.Contains(key)) return fallback;
                    var sb = res[key] as System.Windows.Media.SolidColorBrush;
                    if (sb == null) return fallback;
                    var c = sb.Color; return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
                }
                catch { return fallback; }
            }

            public void Show()
            {
                // Repeated calls after the first do nothing; the thread needs STA because it hosts
                // WinForms controls.
                if (_thread != null) return;
                _thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "StartBatchExportProgress" };
                _thread.SetApartmentState(System.Threading.ApartmentState.STA);
                _thread.Start();
                // Blocks for up to 800 ms until the form is shown, then returns anyway, so the
                // export is not held up by a slow start.
                _ready.Wait(800);
            }

            public void Update(int done, int total)
            {
                // Updates arriving after Close are dropped, and a total of 0 or less leaves the
                // last known total in place, so the bar never loses its scale.
                if (System.Threading.Volatile.Read(ref _closing) != 0) return;
                System.Threading.Interlocked.Exchange(ref _done, done);
                if (total > 0) System.Threading.Interlocked.Exchange(ref _total, total);
            }

            #region nested WinForms classes

            /// <summary>WinForms Form 开启双缓冲 + UserPaint，圆角在显示时由 GDI 区域设置。</summary>
            private sealed class ProgressForm : System.Windows.Forms.Form
            {
                public ProgressForm() { DoubleBuffered = true; SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true); }

                /// <summary>不抢焦点：进度浮层显示时宿主保持焦点。</summary>
                protected override bool ShowWithoutActivation { get { return true; } }

                protected override void OnShown(EventArgs e)
                {
                    base.OnShown(e);
                    try
                    {
                        // The region is one pixel larger than the form so the right and bottom
                        // edges are not clipped; 12 is the corner ellipse size. The native handle
                        // is deleted once the managed Region has been built from it.
                        IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 12, 12);
                        Region = System.Drawing.Region.FromHrgn(rgn);
                        DeleteObject(rgn);
                    }
                    catch { }
                }
                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int width, int height);
                [System.Runtime.InteropServices.DllImport("gdi32.dll")]
                private static extern bool DeleteObject(IntPtr hObject);
            }

            /// <summary>8 颗绕圆心分布的圆点：透明度由高到低，颜色取 DotColor。</summary>
            private sealed class OrbitSparkSpinner : System.Windows.Forms.Control
            {
                public int Angle;
                public System.Drawing.Color DotColor;
                public OrbitSparkSpinner() { SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true); }
                protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
                {
                    base.OnPaint(e);
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    float cx = Width / 2f, cy = Height / 2f;
                    for (int i = 0; i < 8; i++)
                    {
                        // Dots sit 45° apart on a circle of radius 9 around the control's centre,
                        // with a dot diameter of 4.8.
                        double a = (Angle + i * 45) * Math.PI / 180.0;
                        // Opacity falls by 24 per dot, from 235 for the leading dot down to 67 for
                        // the eighth.
                        int alpha = 235 - i * 24; if (alpha < 50) alpha = 50;
                        using (var dotBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(alpha, DotColor.R, DotColor.G, DotColor.B)))
                        {
                            float x = cx + (float)Math.Cos(a) * 9f, y = cy + (float)Math.Sin(a) * 9f;
                            e.Graphics.FillEllipse(dotBrush, x - 2.4f, y - 2.4f, 4.8f, 4.8f);
                        }
                    }
                }
            }

            /// <summary>细进度条：按 Value/Total 填充。</summary>
            private sealed class ThinTweenProgressBar : System.Windows.Forms.Control
            {
                public int Value;
                public int Total;
                public System.Drawing.Color TrackColor;
                public System.Drawing.Color FillColor;
                public ThinTweenProgressBar() { SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true); }
                protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
                {
                    base.OnPaint(e);
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var tb = new System.Drawing.SolidBrush(TrackColor)) e.Graphics.FillRectangle(tb, 0, 0, Width, Height);
                    if (Total > 0 && Value > 0)
                    {
                        // The fraction is clamped to 0–1 and rounded to whole pixels: Value 3 of
                        // Total 12 on a width of 254 gives 63.5, which Math.Round turns into 64.
                        double t = Math.Max(0.0, Math.Min(1.0, (double)Value / Total));
                        int w = (int)Math.Round(Width * t);
                        if (w > 0) using (var fb = new System.Drawing.SolidBrush(FillColor)) e.Graphics.FillRectangle(fb, 0, 0, w, Height);
                    }
                }
            }

            #endregion

            private void Run()
            {
                try
                {
                    var f = new ProgressForm();
                    // Manual start position with the form centred on the primary screen's working
                    // area; on a 1920-wide area, Left is (1920 − 286) / 2 = 817.
                    f.Width = 286; f.Height = 112; f.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None; f.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                    f.TopMost = true; f.ShowInTaskbar = false; f.BackColor = _bg; f.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
                    var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    f.Left = wa.Left + (wa.Width - f.Width) / 2; f.Top = wa.Top + (wa.Height - f.Height) / 2;

                    // Draws a 1-pixel border inset by one pixel so the right and bottom lines stay
                    // inside the form.
                    f.Paint += (s, e) => { using (var pen = new System.Drawing.Pen(_border, 1f)) e.Graphics.DrawRectangle(pen, 0, 0, f.Width - 1, f.Height - 1); };

                    _spinner = new OrbitSparkSpinner { Left = 16, Top = 20, Width = 32, Height = 32, DotColor = _accent };
                    _tb = new System.Windows.Forms.Label
                    {
                        Text = "正在导出…",
                        Left = 54, Top = 24, Width = 210, Height = 26,
                        TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                        ForeColor = _fg, BackColor = System.Drawing.Color.Transparent,
                        Font = new System.Drawing.Font("Microsoft YaHei UI", 9.5f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point)
                    };
                    _bar = new ThinTweenProgressBar { Left = 16, Top = 76, Width = 254, Height = 6, TrackColor = System.Drawing.Color.FromArgb(80, _sub.R, _sub.G, _sub.B), FillColor = _accent };

                    f.Controls.Add(_spinner); f.Controls.Add(_tb); f.Controls.Add(_bar);
                    // _win is assigned before _ready is set, so once Show returns, Close can see
                    // the form.
                    _win = f; f.Show(); _ready.Set();

                    _timer = new System.Windows.Forms.Timer { Interval = 80 };
                    _timer.Tick += (s, e) => Tick();
                    _timer.Start();

                    // Hand-pumped message loop: DoEvents handles queued messages, including the
                    // timer ticks and the BeginInvoke from Close, and the 12 ms sleep limits CPU
                    // use until the form is disposed.
                    while (!f.IsDisposed) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(12); }
                    _timer.Stop();
                }
                catch (Exception) { }
                finally
                {
                    // Teardown runs on every exit path and signals _ready again, so a Show still
                    // waiting is released even when creating the form threw.
                    try { if (_timer != null) { _timer.Stop(); _timer.Dispose(); } } catch { }
                    try { if (_win != null) { _win.Dispose(); _win = null; } } catch { }
                    _ready.Set();
                }
            }

            /// <summary>每 80ms 刷新：spinner 转 45°，状态文字与进度条值更新。</summary>
            private void Tick()
            {
                // Also closes the form from this thread once _closing is set, covering the case
                // where Close ran before _win was assigned and so could not post its BeginInvoke.
                if (System.Threading.Volatile.Read(ref _closing) != 0) { try { if (_win != null && !_win.IsDisposed) _win.Close(); } catch { } return; }
                _frame = (_frame + 1) % 8;
                _spinner.Angle = _frame * 45; _spinner.Invalidate();
                int done = System.Threading.Volatile.Read(ref _done), total = System.Threading.Volatile.Read(ref _total);
                string status = total > 0 ? "正在导出 " + done + "/" + total : "正在导出…";
                // Only reassigned when the text changes, so the Label is not repainted on every 80
                // ms tick.
                if (status != _lastStatus) { _lastStatus = status; _tb.Text = status; } // 仅文本变化时重刷 Label
                _bar.Value = done; _bar.Total = total; _bar.Invalidate();
            }

            public void Close()
            {
                // Interlocked.Exchange makes Close run its body once; later calls return
                // immediately.
                if (System.Threading.Interlocked.Exchange(ref _closing, 1) != 0) return;
                try { if (_win != null && !_win.IsDisposed) _win.BeginInvoke((Action)(() => { try { _win.Close(); } catch { } })); } catch { }
                // Waits at most 600 ms for the overlay thread; it is a background thread, so one
                // that has not finished by then does not keep the process alive.
                try { if (_thread != null) _thread.Join(600); } catch { }
            }
        }

        private ProgressWin ShowProgress()
        {
            // Passes the panel's own Resources, so the overlay uses the Pnl* colours that
            // ApplyTheme set most recently.
            var prog = new ProgressWin(Resources);
            prog.Show();
            return prog;
        }

        /// <summary>
        /// Busy 切换。结束时换一首诗。
        /// </summary>
        private void SetBusy(bool busy)
        {
            // Only the end of a run has an effect here: a new random poem is shown.
            if (!busy)
                ShowPoem();
        }

        #endregion
    }
}
