/*
 * A WPF panel that collects chart settings (grid size, label style, mode, direction, channels,
 * strength, cell and label size) into fields that mirror its controls. When one of the three
 * generate buttons is pressed, it reads the single selected object's uniform fill from the host
 * application and turns it into CMYK. It then clamps every setting into a SprayColorOptions object
 * and passes that to SprayColorService.Generate inside RunAction. The _loading and _syncingCounts
 * flags stop change handlers from reacting while code writes into controls. A shared timer puts
 * the status text back to the ready message 3.2 s after each message.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Start
{
    public partial class SprayColorPanel : BaseFunctionPanel
    {
        private SprayColorBaseColor _baseColor;
        private bool _hasRealColor;
        private bool _loading = true;
        private bool _syncingCounts;

        private int _columns = 5;
        private int _rows = 5;
        private int _cellSizeMm;
        private int _labelSizePt = 10;
        private SprayLabelMode _labelMode = SprayLabelMode.Value;
        private SprayModeType _mode = SprayModeType.Random;
        private ShiftDirection _direction = ShiftDirection.Red;
        private bool _varyC = true;
        private bool _varyM = true;
        private bool _varyY = true;
        private bool _varyK = true;

        private System.Windows.Threading.DispatcherTimer _statusTimer;

        /// <summary>
        /// _loading starts true so that handlers fired during InitializeComponent return early. It
        /// is cleared only after the timer exists, and then the display texts are refreshed once
        /// from the control values.
        /// </summary>
        public SprayColorPanel(object app)
            : base(app)
        {
            InitializeComponent();

            _statusTimer = new System.Windows.Threading.DispatcherTimer();
            _statusTimer.Interval = TimeSpan.FromSeconds(3.2);
            // The timer fires once: its tick stops it and restores the ready text. SetStatus
            // restarts it for each new message.
            _statusTimer.Tick += delegate (object s, EventArgs e)
            {
                _statusTimer.Stop();
                if (StatusText != null)
                {
                    StatusText.Text = "就绪";
                }
            };

            _loading = false;
            UpdateStrengthText();
            UpdateSizeText();
            UpdateModeVisibility();
            UpdateOutputSummary();

            // 首次 Loaded 时再刷新一次尺寸文本与可见性
            this.Loaded += delegate (object s, RoutedEventArgs e)
            {
                UpdateSizeText();
                UpdateModeVisibility();
                UpdateOutputSummary();
            };

            // Stops the status timer before DisposeTheme runs; the empty catch lets unloading go
            // on even if stopping throws.
            this.Unloaded += delegate
            {
                try { _statusTimer.Stop(); } catch { }
                DisposeTheme();
            };
        }

        /// <summary>
        /// Fills the panel's brush resources with the dark or light variant according to
        /// Theme.IsDark, and a null Theme counts as light. The accent and white brushes are the
        /// same in both themes. Any exception is swallowed.
        /// </summary>
        protected override void OnApplyTheme()
        {
            try
            {
                ResourceDictionary r = this.Resources;
                bool dark = Theme != null && Theme.IsDark;
                r["PnlAccent"] = Brush("#E2447A");
                r["PnlAccentSoft"] = Brush(dark ? "#3A2230" : "#FCE8F0");
                r["PnlCard"] = Brush(dark ? "#242428" : "#FFFFFF");
                r["PnlCardBorder"] = Brush(dark ? "#35353B" : "#E3E4E8");
                r["PnlTrack"] = Brush(dark ? "#4A4A50" : "#E5E6EA");
                r["PnlWhite"] = Brush("#FFFFFF");
            }
            catch { }
        }

        /// <summary>
        /// Uses WPF's ColorConverter; a string it cannot parse yields a transparent brush instead
        /// of an exception.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch { return new SolidColorBrush(Colors.Transparent); }
        }

        #region 颜色

        /// <summary>
        /// Fallback base colour, the same pink as the accent brush, with its CMYK derived by
        /// RgbToCmyk. It is stored as not real, so Generate refuses to use it.
        /// </summary>
        private void LoadDemoColor()
        {
            int c, m, y, k;
            RgbToCmyk(0xE2, 0x44, 0x7A, out c, out m, out y, out k);

            SetBaseColor(new SprayColorBaseColor
            {
                R = 0xE2,
                G = 0x44,
                B = 0x7A,
                C = c,
                M = m,
                Y = y,
                K = k,
                Hex = "#E2447A",
                Model = "RGB",
            }, false);
        }

        /// <summary>
        /// Resolves the base colour from the host's active selection. Having no app, zero or
        /// several selected objects, a non-uniform fill, or any exception all fall back to the demo
        /// colour, marked not real. Only exactly one object with a uniform fill sets a real colour.
        /// announce decides whether the outcome is shown as status; Generate passes false and
        /// reports its own message.
        /// </summary>
        private void ReadSelectedColor(bool announce)
        {
            try
            {
                if (App == null)
                {
                    LoadDemoColor();
                    if (announce) SetStatus("预览模式未连接 CorelDRAW");
                    return;
                }

                dynamic application = App;
                dynamic selection = application.ActiveSelectionRange;
                // A null selection range counts as zero objects.
                int count = selection == null ? 0 : (int)selection.Count;

                if (count == 0)
                {
                    LoadDemoColor();
                    if (announce) SetStatus("未选择对象");
                    return;
                }

                if (count > 1)
                {
                    LoadDemoColor();
                    if (announce) SetStatus("请只选择一个对象");
                    return;
                }

                // With Count equal to 1, index 1 addresses the single selected shape in the
                // one-based collection.
                dynamic shape = selection[1];
                Corel.Interop.VGCore.cdrFillType fillType = Corel.Interop.VGCore.cdrFillType.cdrNoFill;
                // If reading the fill type throws, it stays cdrNoFill and the object is treated as
                // not uniformly filled.
                try
                {
                    fillType = (Corel.Interop.VGCore.cdrFillType)shape.Fill.Type;
                }
                catch { }

                if (fillType != Corel.Interop.VGCore.cdrFillType.cdrUniformFill)
                {
                    LoadDemoColor();
                    if (announce) SetStatus("所选对象不是均匀填充");
                    return;
                }

                dynamic uniformColor = shape.Fill.UniformColor;

                // Each property read is wrapped on its own, so a failing property leaves only that
                // value at its default (false or 0) instead of abandoning the whole read.
                bool isCmyk = false;
                try { isCmyk = (bool)uniformColor.IsCMYK; } catch { }

                int cc = 0, mm = 0, yy = 0, kk = 0;
                if (isCmyk)
                {
                    try { cc = (int)uniformColor.CMYKCyan; } catch { }
                    try { mm = (int)uniformColor.CMYKMagenta; } catch { }
                    try { yy = (int)uniformColor.CMYKYellow; } catch { }
                    try { kk = (int)uniformColor.CMYKBlack; } catch { }
                }

                // RGB is taken from HexValue when it parses. Otherwise it is recomputed from CMYK
                // for CMYK colours, or read from the RGB channels and clamped to 0–255.
                string hex = null;
                try { hex = Convert.ToString(uniformColor.HexValue); } catch { }
                byte r, g, b;
                if (!TryParseHex(hex, out r, out g, out b))
                {
                    if (isCmyk)
                    {
                        CmykToRgb(cc, mm, yy, kk, out r, out g, out b);
                    }
                    else
                    {
                        r = g = b = 0;
                        try { r = (byte)ClampInt((int)uniformColor.RGBRed, 0, 255); } catch { }
                        try { g = (byte)ClampInt((int)uniformColor.RGBGreen, 0, 255); } catch { }
                        try { b = (byte)ClampInt((int)uniformColor.RGBBlue, 0, 255); } catch { }
                    }
                }

                // For RGB colours the CMYK used for generation is derived here. CMYK colours keep
                // their channel values as read.
                if (!isCmyk)
                {
                    RgbToCmyk(r, g, b, out cc, out mm, out yy, out kk);
                }

                SetBaseColor(new SprayColorBaseColor
                {
                    R = r,
                    G = g,
                    B = b,
                    C = cc,
                    M = mm,
                    Y = yy,
                    K = kk,
                    Hex = ToHex(r, g, b),
                    Model = isCmyk ? "CMYK" : "RGB",
                }, true);

                if (announce) SetStatus("已读取选中填充色");
            }
            catch
            {
                LoadDemoColor();
                if (announce) SetStatus("读取填充色失败");
            }
        }

        /// <summary>
        /// Both fields are written together; Generate checks _hasRealColor before using _baseColor.
        /// </summary>
        private void SetBaseColor(SprayColorBaseColor color, bool isReal)
        {
            _baseColor = color;
            _hasRealColor = isReal;
        }

        #endregion

        #region 色卡数量

        private void HorizontalMinus_Click(object sender, RoutedEventArgs e)
        {
            StepCount(HorizontalCountBox, -1);
        }

        private void HorizontalPlus_Click(object sender, RoutedEventArgs e)
        {
            StepCount(HorizontalCountBox, 1);
        }

        private void VerticalMinus_Click(object sender, RoutedEventArgs e)
        {
            StepCount(VerticalCountBox, -1);
        }

        private void VerticalPlus_Click(object sender, RoutedEventArgs e)
        {
            StepCount(VerticalCountBox, 1);
        }

        /// <summary>
        /// Unparsable text falls back to the stored count, and the result is clamped to 2–30, so
        /// pressing plus at 30 stays at 30. _syncingCounts keeps CountBox_TextChanged from reacting
        /// to this write, and ApplyCounts then runs once explicitly.
        /// </summary>
        private void StepCount(TextBox box, int delta)
        {
            if (box == null) return;
            int value;
            if (!int.TryParse(box.Text, out value))
            {
                value = (box == HorizontalCountBox) ? _columns : _rows;
            }
            value = ClampInt(value + delta, 2, 30);
            _syncingCounts = true;
            box.Text = value.ToString(CultureInfo.InvariantCulture);
            _syncingCounts = false;
            ApplyCounts();
        }

        /// <summary>
        /// Typed counts are applied live only when both boxes parse. A half-typed or empty box
        /// leaves the stored counts unchanged until LostFocus normalises it.
        /// </summary>
        private void CountBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading || _syncingCounts) return;
            int v1, v2;
            if (TryParseCount(HorizontalCountBox, out v1) && TryParseCount(VerticalCountBox, out v2))
            {
                ApplyCounts();
            }
        }

        /// <summary>
        /// Rewrites the box to a clamped valid value when focus leaves it: 45 becomes 30, and
        /// non-numeric text becomes the current stored count.
        /// </summary>
        private void CountBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox box = sender as TextBox;
            if (box == null) return;
            int value;
            if (!int.TryParse(box.Text, out value))
            {
                value = (box == HorizontalCountBox) ? _columns : _rows;
            }
            value = ClampInt(value, 2, 30);
            _syncingCounts = true;
            box.Text = value.ToString(CultureInfo.InvariantCulture);
            _syncingCounts = false;
            ApplyCounts();
        }

        /// <summary>
        /// A box that fails to parse keeps its previous count, so one bad box does not reset the
        /// other dimension.
        /// </summary>
        private void ApplyCounts()
        {
            int columns, rows;
            if (!TryParseCount(HorizontalCountBox, out columns)) columns = _columns;
            if (!TryParseCount(VerticalCountBox, out rows)) rows = _rows;
            _columns = columns;
            _rows = rows;
            UpdateOutputSummary();
        }

        /// <summary>
        /// Any integer text succeeds and is silently clamped to 2–30; for example "1" yields 2. On
        /// failure the out value is 0.
        /// </summary>
        private static bool TryParseCount(TextBox box, out int value)
        {
            value = 0;
            if (box == null) return false;
            if (!int.TryParse(box.Text, out value)) return false;
            value = ClampInt(value, 2, 30);
            return true;
        }

        #endregion

        #region 模式与通道

        /// <summary>
        /// Reads which radio is checked rather than which one sent the event; when neither Number
        /// nor Value is checked, the mode is None.
        /// </summary>
        private void LabelMode_Checked(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            if (LabelNumberRadio.IsChecked == true) _labelMode = SprayLabelMode.Number;
            else if (LabelValueRadio.IsChecked == true) _labelMode = SprayLabelMode.Value;
            else _labelMode = SprayLabelMode.None;
            UpdateOutputSummary();
        }

        /// <summary>
        /// Random is the result whenever neither of the other two radios exists or is checked.
        /// </summary>
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            if (DirectionModeRadio != null && DirectionModeRadio.IsChecked == true)
                _mode = SprayModeType.Directional;
            else if (WeakenModeRadio != null && WeakenModeRadio.IsChecked == true)
                _mode = SprayModeType.Weaken;
            else
                _mode = SprayModeType.Random;
            UpdateModeVisibility();
            UpdateOutputSummary();
        }

        /// <summary>
        /// The channel section is visible in every mode. The direction section shows for
        /// Directional and Weaken, and the hint wording changes for Weaken.
        /// </summary>
        private void UpdateModeVisibility()
        {
            if (ChannelSection == null || DirectionSection == null) return;
            bool directional = _mode != SprayModeType.Random;

            ChannelSection.Visibility = Visibility.Visible;
            DirectionSection.Visibility = directional ? Visibility.Visible : Visibility.Collapsed;

            if (DirectionHintText != null)
            {
                DirectionHintText.Text = (_mode == SprayModeType.Weaken)
                    ? "减弱选中色系 · 竖向明暗"
                    : "横向色系 · 竖向明暗";
            }
        }

        /// <summary>
        /// Copies all four toggles together; Generate refuses to run if all four end up off.
        /// </summary>
        private void Channel_Toggled(object sender, RoutedEventArgs e)
        {
            if (_loading || ChannelCRadio == null) return;
            _varyC = ChannelCRadio.IsChecked == true;
            _varyM = ChannelMRadio.IsChecked == true;
            _varyY = ChannelYRadio.IsChecked == true;
            _varyK = ChannelKRadio.IsChecked == true;
        }

        /// <summary>
        /// Ignores senders that are unchecked or have no Tag; the Tag text selects the direction.
        /// </summary>
        private void Direction_Checked(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            RadioButton box = sender as RadioButton;
            if (box == null || box.IsChecked != true || box.Tag == null) return;
            _direction = ParseDirection(Convert.ToString(box.Tag));
        }

        /// <summary>
        /// Matching is case-sensitive on lowercase tags; "red" and any unknown tag both map to Red.
        /// </summary>
        private static ShiftDirection ParseDirection(string tag)
        {
            switch (tag)
            {
                case "orange": return ShiftDirection.Orange;
                case "yellow": return ShiftDirection.Yellow;
                case "green": return ShiftDirection.Green;
                case "cyan": return ShiftDirection.Cyan;
                case "blue": return ShiftDirection.Blue;
                case "purple": return ShiftDirection.Purple;
                case "magenta": return ShiftDirection.Magenta;
                default: return ShiftDirection.Red;
            }
        }

        #endregion

        #region 强度与尺寸

        private void StrengthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateStrengthText();
        }

        /// <summary>
        /// Strength is only displayed here, not cached; Generate reads the slider again when it
        /// runs.
        /// </summary>
        private void UpdateStrengthText()
        {
            if (StrengthSlider == null) return;
            int value = (int)Math.Round(StrengthSlider.Value);
            if (StrengthValueText != null)
            {
                StrengthValueText.Text = value.ToString(CultureInfo.InvariantCulture);
            }
            if (StrengthScaleText != null)
            {
                StrengthScaleText.Text = string.Format(CultureInfo.InvariantCulture, "±{0} CMYK", value);
            }
        }

        private void SizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateSizeText();
            UpdateOutputSummary();
        }

        private void UpdateSizeText()
        {
            // 滑块可能在 XAML 初始化阶段赋值触发 Changed 事件，此时 CellSizeValueText 等尚未构造
            if (CellSizeSlider != null) _cellSizeMm = (int)Math.Round(CellSizeSlider.Value);
            if (LabelSizeSlider != null) _labelSizePt = (int)Math.Round(LabelSizeSlider.Value);

            // A cell size of 0 or less means automatic sizing and is shown with the auto text
            // instead of millimetres.
            if (CellSizeValueText != null)
            {
                CellSizeValueText.Text = _cellSizeMm <= 0
                    ? "自动"
                    : string.Format(CultureInfo.InvariantCulture, "{0} mm", _cellSizeMm);
            }
            if (LabelSizeValueText != null)
            {
                LabelSizeValueText.Text = string.Format(CultureInfo.InvariantCulture, "{0} pt", _labelSizePt);
            }
        }

        #endregion

        #region 输出摘要与动作

        /// <summary>
        /// With a fixed cell size, estimates the chart footprint. The gap is 15% of the cell, kept
        /// between 0.6 and 2 mm. For example, 10 mm cells in 5 columns give a gap of 1.5 and a
        /// width of 10×5 + 1.5×4 = 56 mm. Otherwise it shows the auto-fit hint.
        /// </summary>
        private void UpdateOutputSummary()
        {
            int total = _columns * _rows;
            if (OutputSummaryText != null)
            {
                OutputSummaryText.Text = string.Format(CultureInfo.InvariantCulture,
                    "{0} × {1} · {2} 色", _columns, _rows, total);
            }
            if (OutputHintText != null)
            {
                if (_cellSizeMm > 0)
                {
                    double gap = Math.Max(0.6, Math.Min(2.0, _cellSizeMm * 0.15));
                    double width = _cellSizeMm * _columns + gap * (_columns - 1);
                    double height = _cellSizeMm * _rows + gap * (_rows - 1);
                    OutputHintText.Text = string.Format(CultureInfo.InvariantCulture,
                        "当前页面 · 约 {0:0} × {1:0} mm", width, height);
                    // FindResource throws for a missing key, so the catch skips the colour change
                    // instead of failing the update.
                    try { OutputHintText.Foreground = (Brush)this.FindResource("PnlAccent"); } catch { }
                }
                else
                {
                    OutputHintText.Text = "当前页面 · 自动适应尺寸";
                    try { OutputHintText.Foreground = (Brush)this.FindResource("PnlSubText"); } catch { }
                }
            }
            if (HorizontalHint != null) HorizontalHint.Text = _columns + " 列";
            if (VerticalHint != null) VerticalHint.Text = _rows + " 行";
        }

        /// <summary>
        /// Both flags are raised while the controls are reset, so the count, radio and channel
        /// handlers ignore these writes. The fields are then set directly to the same defaults, and
        /// every display is refreshed.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            _loading = true;
            _syncingCounts = true;

            HorizontalCountBox.Text = "5";
            VerticalCountBox.Text = "5";
            LabelValueRadio.IsChecked = true;
            RandomModeRadio.IsChecked = true;
            DirectionRedRadio.IsChecked = true;
            ChannelCRadio.IsChecked = true;
            ChannelMRadio.IsChecked = true;
            ChannelYRadio.IsChecked = true;
            ChannelKRadio.IsChecked = true;
            StrengthSlider.Value = 6;
            CellSizeSlider.Value = 0;
            LabelSizeSlider.Value = 10;

            _syncingCounts = false;
            _columns = 5;
            _rows = 5;
            _cellSizeMm = 0;
            _labelSizePt = 10;
            _labelMode = SprayLabelMode.Value;
            _mode = SprayModeType.Random;
            _direction = ShiftDirection.Red;
            _varyC = _varyM = _varyY = _varyK = true;
            _loading = false;

            UpdateStrengthText();
            UpdateSizeText();
            UpdateModeVisibility();
            UpdateOutputSummary();
            SetStatus("已重置");
        }

        private void NormalGenerateButton_Click(object sender, RoutedEventArgs e)
        {
            Generate(SprayToneMode.Normal);
        }

        private void LightGenerateButton_Click(object sender, RoutedEventArgs e)
        {
            Generate(SprayToneMode.Light);
        }

        private void DarkGenerateButton_Click(object sender, RoutedEventArgs e)
        {
            Generate(SprayToneMode.Dark);
        }

        /// <summary>
        /// Steps run in order: the host must be connected, and the selection is re-read silently so
        /// the colour is current at click time. A real colour and at least one channel must be
        /// present. Only then are the settings clamped into options and generation run inside
        /// RunAction.
        /// </summary>
        private void Generate(SprayToneMode tone)
        {
            if (App == null)
            {
                SetStatus("预览模式未连接 CorelDRAW");
                return;
            }

            ReadSelectedColor(false);

            if (!_hasRealColor || _baseColor == null)
            {
                SetStatus("请先选中一个均匀填充对象");
                return;
            }

            if (!_varyC && !_varyM && !_varyY && !_varyK)
            {
                SetStatus("至少选择一个参与波动的通道");
                return;
            }

            // Falls back to 6, the reset default, when the slider does not exist.
            int strength = StrengthSlider == null ? 6 : (int)Math.Round(StrengthSlider.Value);

            // Ranges applied here: grid 2–30, strength 1–50, cell size 0–60 mm (0 being the auto
            // setting shown in the UI), label size 4–24 pt, base CMYK 0–100.
            SprayColorOptions options = new SprayColorOptions
            {
                Columns = ClampInt(_columns, 2, 30),
                Rows = ClampInt(_rows, 2, 30),
                Mode = (int)_mode,
                Tone = (int)tone,
                Direction = (int)_direction,
                Strength = ClampInt(strength, 1, 50),
                LabelMode = (int)_labelMode,
                CellSizeMm = ClampInt(_cellSizeMm, 0, 60),
                LabelSizePt = ClampInt(_labelSizePt, 4, 24),
                VaryC = _varyC,
                VaryM = _varyM,
                VaryY = _varyY,
                VaryK = _varyK,
                BaseC = ClampInt(_baseColor.C, 0, 100),
                BaseM = ClampInt(_baseColor.M, 0, 100),
                BaseY = ClampInt(_baseColor.Y, 0, 100),
                BaseK = ClampInt(_baseColor.K, 0, 100),
            };

            bool ok = RunAction("喷印校色 · 生成色卡", delegate
            {
                SprayColorService.Generate(App, options);
            });

            // The success message is set only when RunAction returns true.
            if (ok)
            {
                string prefix;
                switch (tone)
                {
                    case SprayToneMode.Light: prefix = "已生成亮部"; break;
                    case SprayToneMode.Dark: prefix = "已生成暗部"; break;
                    default: prefix = "已生成"; break;
                }
                SetStatus(string.Format(CultureInfo.InvariantCulture,
                    "{0} {1} × {2} · {3} 色",
                    prefix, options.Columns, options.Rows, options.Columns * options.Rows));
            }
        }

        /// <summary>
        /// A null or empty message shows the ready text. Restarting the timer gives each message a
        /// full 3.2 s before the tick clears it.
        /// </summary>
        protected override void SetStatus(string text)
        {
            if (StatusText == null) return;
            StatusText.Text = string.IsNullOrEmpty(text) ? "就绪" : text;
            if (_statusTimer != null)
            {
                _statusTimer.Stop();
                _statusTimer.Start();
            }
        }

        #endregion

        #region 工具

        /// <summary>
        /// Bounds are inclusive; if min exceeds max, values below min return min.
        /// </summary>
        private static int ClampInt(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Uppercase hex; for example 226, 68, 122 gives #E2447A.
        /// </summary>
        private static string ToHex(byte r, byte g, byte b)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b);
        }

        /// <summary>
        /// Accepts surrounding whitespace and leading # signs. Eight digits keep only the last six,
        /// and three-digit shorthand doubles each digit, so F0A becomes FF00AA. Any other length,
        /// or a bad digit pair, returns false with all outputs 0.
        /// </summary>
        private static bool TryParseHex(string value, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;

            string hex = value.Trim().TrimStart('#');
            if (hex.Length == 8) hex = hex.Substring(hex.Length - 6);
            if (hex.Length == 3)
            {
                hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            }
            if (hex.Length != 6) return false;

            int rr, gg, bb;
            if (!int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rr)) return false;
            if (!int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out gg)) return false;
            if (!int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bb)) return false;

            r = (byte)ClampInt(rr, 0, 255);
            g = (byte)ClampInt(gg, 0, 255);
            b = (byte)ClampInt(bb, 0, 255);
            return true;
        }

        /// <summary>
        /// K is 1 minus the largest channel, and C, M and Y scale each channel's missing share to
        /// the non-black part, rounded to whole percent. Worked example: #E2447A gives K = 1 −
        /// 0.886 ≈ 11 and M = (1 − 0.267 − 0.114) / 0.886 ≈ 70, for C0 M70 Y46 K11.
        /// </summary>
        private static void RgbToCmyk(byte rr, byte gg, byte bb, out int c, out int m, out int y, out int k)
        {
            double r = rr / 255.0;
            double g = gg / 255.0;
            double b = bb / 255.0;
            double kk = 1.0 - Math.Max(r, Math.Max(g, b));

            // Near-black short-circuits to K100 with no CMY, which keeps the 1 − K divisor below
            // from reaching zero.
            if (kk >= 0.9999)
            {
                c = 0; m = 0; y = 0; k = 100;
                return;
            }

            double cc = (1.0 - r - kk) / (1.0 - kk);
            double mm = (1.0 - g - kk) / (1.0 - kk);
            double yy = (1.0 - b - kk) / (1.0 - kk);

            c = (int)Math.Round(cc * 100.0);
            m = (int)Math.Round(mm * 100.0);
            y = (int)Math.Round(yy * 100.0);
            k = (int)Math.Round(kk * 100.0);

            c = ClampInt(c, 0, 100);
            m = ClampInt(m, 0, 100);
            y = ClampInt(y, 0, 100);
            k = ClampInt(k, 0, 100);
        }

        /// <summary>
        /// Each channel is 255 × (1 − ink) × (1 − K). For example, C0 M70 Y46 K11 gives R 227, G
        /// 68, B 123, close to but not exactly the #E2447A it came from.
        /// </summary>
        private static void CmykToRgb(int c, int m, int y, int k, out byte r, out byte g, out byte b)
        {
            double cc = ClampInt(c, 0, 100) / 100.0;
            double mm = ClampInt(m, 0, 100) / 100.0;
            double yy = ClampInt(y, 0, 100) / 100.0;
            double kk = ClampInt(k, 0, 100) / 100.0;

            r = (byte)ClampInt((int)Math.Round(255.0 * (1.0 - cc) * (1.0 - kk)), 0, 255);
            g = (byte)ClampInt((int)Math.Round(255.0 * (1.0 - mm) * (1.0 - kk)), 0, 255);
            b = (byte)ClampInt((int)Math.Round(255.0 * (1.0 - yy) * (1.0 - kk)), 0, 255);
        }

        #endregion
    }
}
