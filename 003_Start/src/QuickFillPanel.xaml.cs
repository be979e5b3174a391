/*
 * A docker panel that fills regions of the host drawing with a chosen hatch pattern, scale and
 * border colour. The user picks a pattern from QuickFillPatterns, previewed with the same
 * HatchVectorBuilder.ComputeSegs segments the fill uses, then either fills everything through
 * QuickFillService.FillOverall or enters pick mode. In pick mode a subtree mouse capture and a 10
 * ms key-state poll both watch for a left click outside the panel, and TriggerCanvasClick
 * debounces the two. HandleCanvasClick then maps the screen point to page coordinates and calls
 * FillAtPoint. Settings are saved to PanelSettingsStore, gated by _prefsReady and _loadingPrefs. A
 * row of quick-action buttons dispatches to other panels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Corel.Interop.VGCore;
using Color = System.Windows.Media.Color;

namespace Start
{
    /// <summary>CAD样式填充面板：图案库 + 比例 + 边线色，拾取区域 → 图案填充（带边线）</summary>
    public partial class QuickFillPanel : UserControl
    {
        /// <summary>
        /// Eight border-colour choices; BuildPalette turns each into a clickable chip whose Tag
        /// keeps the hex string, parsed later by ParseHex.
        /// </summary>
        private static readonly string[] PaletteHex = new string[]
        {
            "#000000", "#FFFFFF", "#FF0000", "#FF8000",
            "#FFD800", "#00A651", "#0070C0", "#C000C0"
        };

        /// <summary>
        /// Last-resort lookup used by RunQuickAction, keyed by a quick button's tag or its caption,
        /// giving the docker GUID passed to ShowDocker. The four qops entries are computed by
        /// CustomDockerIds when the type is initialised.
        /// </summary>
        private static readonly Dictionary<string, string> ControlGuids =
            new Dictionary<string, string>
            {
                { "select_same", "fd794426-292d-4c06-a8bc-5394c9c6bf0d" },
                { "uniform_size", "d36b2c4e-16be-45e5-b49f-8403435052cf" },
                { "dimension", "c4d5e6f7-1111-4a22-b333-888899990000" },
                { "uniform_font", "5fc8f392-b39f-40ed-bec0-64ed2222929a" },
                { "perimeter", "95a7fe45-968d-4aa7-950e-735b90855956" },
                { "align_distribute", "f5a1b2c3-4d5e-6f70-8a9b-0c1d2e3f4a6b" },
                { "batch_export", "a8b2c3d4-5e6f-7a8b-9c0d-1e2f3a4b5c6d" },
                { "qops_bitmap", CustomDockerIds.DockerGuidStr("qops_bitmap") },
                { "qops_color", CustomDockerIds.DockerGuidStr("qops_color") },
                { "qops_group", CustomDockerIds.DockerGuidStr("qops_group") },
                { "qops_object", CustomDockerIds.DockerGuidStr("qops_object") },
                { "close_path", "e3f4a5b6-7c8d-9e0f-1a2b-3c4d5e6f7081" },
                { "convert_to_x4", "c9d8e7f6-5a4b-3c2d-1e0f-9a8b7c6d5e4f" },
                { "advanced_props", "b2c3d4e5-6f7a-8b9c-0d1e-2f3a4b5c6d7e" },
                { "quote", "d4e5f6a7-8b9c-0d1e-2f3a-4b5c6d7e8f9a" },
                { "text_processor", "e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b" },
                { "advanced_rotate", "f8367221-c42d-4893-9ff9-ca95fad0ad48" },
                { "quick_fillet", "95626dce-c859-4321-a594-a2b4184b4cfc" }
            };

        /// <summary>
        /// Null when the constructor argument is not a VGCore Application; StartPick and
        /// BtnAll_Click check this before doing anything.
        /// </summary>
        private Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// Stays null if ThemeManager construction throws; every reader checks for null and falls
        /// back to light-theme colours or skips theming.
        /// </summary>
        private ThemeManager _theme;

        /// <summary>
        /// True only while LoadPrefs applies stored values. Setting ScaleBox.Text there raises
        /// ScaleBox_Changed, and this flag stops that handler from saving a half-loaded state.
        /// </summary>
        private bool _loadingPrefs;
        /// <summary>
        /// Set at the end of LoadPrefs (in its finally block). Until then SavePrefs does nothing,
        /// so handlers fired during construction cannot overwrite stored settings with defaults.
        /// </summary>
        private bool _prefsReady;

        /// <summary>
        /// Kept as a System.Drawing colour because it goes straight into QuickFillOptions.Border;
        /// only the RGB part is persisted.
        /// </summary>
        private System.Drawing.Color _borderColor = System.Drawing.Color.Black;
        /// <summary>
        /// Looked up through QuickFillPatterns.Find on every access. A name that does not resolve
        /// makes CurrentPattern null, so the preview stays empty and the label shows nothing.
        /// </summary>
        private string _patternName = "ANSI31";
        /// <summary>
        /// Last positive value typed into ScaleBox. It drives the preview, and Collect falls back
        /// to it when the box text does not parse.
        /// </summary>
        private double _scale = 1.0;

        /// <summary>
        /// Replaced on every ShowStatus call so that only the newest message's timer can hide the
        /// status line.
        /// </summary>
        private DispatcherTimer _statusTimer;

        // ---- 拾取状态 ----
        private bool _pickMode;
        /// <summary>
        /// Created on the first StartPick and reused afterwards; StopPick only stops it.
        /// </summary>
        private DispatcherTimer _pickTimer;
        /// <summary>
        /// Edge detector for the polled left button. StartPick sets it to true, so a press counts
        /// only after the poller has seen the button released at least once.
        /// </summary>
        private bool _prevDown = true;
        /// <summary>
        /// Environment.TickCount of the last handled canvas click, with 0 meaning none yet;
        /// TriggerCanvasClick compares against it to drop the duplicate from the second detection
        /// path.
        /// </summary>
        private int _lastClickTick;

        /// <summary>
        /// Win32 calls used while picking: cursor position, raw button state, window bounds, and
        /// setting the system cursor directly, which WPF's Cursor property cannot do outside the
        /// control.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")]
        private static extern IntPtr LoadCursor(IntPtr hInstance, int cursorId);
        [DllImport("user32.dll")]
        private static extern IntPtr SetCursor(IntPtr hCursor);
        /// <summary>
        /// Virtual-key code of the left mouse button, followed by the standard arrow and cross
        /// cursor IDs passed to LoadCursor.
        /// </summary>
        private const int VK_LBUTTON = 1;
        private const int IDC_ARROW = 32512;
        private const int IDC_CROSS = 32515;

        /// <summary>
        /// Sequential layouts matching the Win32 POINT and RECT structures expected by GetCursorPos
        /// and GetWindowRect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

        /// <summary>
        /// Favourite pattern names. ToggleFav inserts new ones at the front, LoadPrefs keeps the
        /// saved order, and SavePrefs stores them comma-joined.
        /// </summary>
        private readonly List<string> _favs = new List<string>();

        /// <summary>
        /// The host passes its application object untyped; every later host call goes through _app.
        /// </summary>
        public QuickFillPanel(object app)
        {
            // If the XAML fails to load, the user is told and construction stops, leaving the
            // control without handlers or content.
            try { InitializeComponent(); }
            catch (Exception ex)
            {
                MessageBox.Show("CAD样式填充面板加载失败：\n" + ex.Message, "CAD样式填充");
                return;
            }

            // The as-cast yields null for anything that is not a VGCore Application instead of
            // throwing.
            _app = app as Corel.Interop.VGCore.Application;

            try
            {
                _theme = new ThemeManager(_app);
                // ThemeChanged is raised by ThemeManager, so the handler marshals ApplyTheme onto
                // this control's dispatcher and swallows any failure.
                _theme.ThemeChanged += () => { try { Dispatcher.Invoke(ApplyTheme); } catch { } };
            }
            catch { }

            // Order matters here. The palette and first list are built, then LoadPrefs fills _favs
            // and _patternName, and the list is rebuilt so the stars and favourites section match
            // the loaded data. Finally UpdatePatternUI shows the loaded pattern.
            BuildPalette();
            BuildPatternList();
            LoadPrefs();
            try { BuildPatternList(); } catch { }
            UpdatePatternUI();

            // ActualWidth and ActualHeight are only meaningful after layout, so the preview is
            // redrawn on Loaded and whenever the size changes.
            Loaded += (s, e) => { ApplyTheme(); DrawPreview(); };
            SizeChanged += (s, e) => DrawPreview();

            // Leaving the visual tree ends any active pick (timer, capture, cursor) without a
            // status message and saves the current settings.
            Unloaded += (s, e) =>
            {
                StopPick(false);
                TrySavePrefs();
            };
        }

        // ============================================================
        // 图案库
        // ============================================================

        private HatchPatternDef CurrentPattern
        {
            get { return QuickFillPatterns.Find(_patternName); }
        }

        private void UpdatePatternUI()
        {
            // The label shows the localised name followed by the pattern name when PatNames.Of
            // returns one; otherwise it shows the pattern name followed by its description.
            HatchPatternDef d = CurrentPattern;
            // 名称旁显示中文
            if (PatternNameText != null)
                PatternNameText.Text = d == null ? "" :
                    (string.IsNullOrEmpty(PatNames.Of(d.Name)) ? (d.Name + " · " + d.Desc)
                                                              : (PatNames.Of(d.Name) + " · " + d.Name));
            DrawPreview();
        }

        /// <summary>把当前图案画进预览框：用与运行时相同的向量构造器（ComputeSegs）绘制，预览即所见。</summary>
        private void DrawPreview()
        {
            // Clears the canvas and rebuilds it from scratch; any exception leaves whatever was
            // drawn so far.
            try
            {
                if (PreviewCanvas == null) return;
                PreviewCanvas.Children.Clear();
                HatchPatternDef p = CurrentPattern;
                if (p == null) return;

                double w = PreviewCanvas.ActualWidth, h = PreviewCanvas.ActualHeight;
                // Before layout the canvas reports zero size, so a 220×90 pixel area is assumed to
                // keep the scale maths finite.
                if (w < 20 || h < 20) { w = 220; h = 90; }

                // One brush, light on a dark theme and dark otherwise, is shared by every shape
                // drawn below.
                Brush b = new SolidColorBrush(_theme != null && _theme.IsDark
                    ? Color.FromRgb(232, 232, 232) : Color.FromRgb(35, 35, 35));

                // Solid and vector patterns are not built from line families; solid becomes one
                // filled rectangle and vector kinds use the pixel-space sketch in
                // DrawVectorPreview.
                if (p.IsSolid) { PreviewCanvas.Children.Add(new System.Windows.Shapes.Rectangle { Width = w, Height = h, Fill = b }); return; }
                if (p.IsVector) { DrawVectorPreview(p.Vector, w, h, b); return; }

                // The preview window spans at least three repeats of the widest line spacing and
                // at least 60 mm, with its height following the canvas aspect ratio. It is then
                // converted to inches for ComputeSegs. For example, spacing 3.175 at scale 1 gives
                // 9.525×3 = 28.6, so wmm = 60; on a 220×90 canvas hmm ≈ 24.5, win ≈ 2.362, hin ≈
                // 0.966 and scX ≈ 93.1 pixels per inch.
                double s = _scale; if (s <= 0.01) s = 0.01;
                double mx = QuickFillPatterns.MaxSpacing(p) * s;
                if (mx <= 0) mx = 3.175;
                double wmm = Math.Max(mx * 3, 60.0);
                double cx0 = w / 2.0, cy0 = h / 2.0;
                double hmm = wmm * h / w;
                double win = wmm / 25.4, hin = hmm / 25.4;

                // One factor serves both axes, so the pattern keeps its true proportions.
                double scX = w / win;
                var segs = HatchVectorBuilder.ComputeSegs(p, 0, 0, win, hin, s, 1.0);

                // At most the first 3000 segments are drawn; the dot loop below also looks only
                // within this range.
                int cap = segs.Count > 3000 ? 3000 : segs.Count;
                var geo = new StreamGeometry();
                using (StreamGeometryContext ctx = geo.Open())
                {
                    for (int i = 0; i < cap; i++)
                    {
                        var seg = segs[i];
                        if (seg.IsDot) continue;
                        // The window centre maps to the canvas centre, and the Y difference is
                        // subtracted because document Y grows upward while canvas Y grows
                        // downward.
                        var p0 = new System.Windows.Point(cx0 + (seg.X1 - win / 2.0) * scX, cy0 - (seg.Y1 - hin / 2.0) * scX);
                        var p1 = new System.Windows.Point(cx0 + (seg.X2 - win / 2.0) * scX, cy0 - (seg.Y2 - hin / 2.0) * scX);
                        // Each segment is its own open, unfilled figure inside one StreamGeometry,
                        // which is far cheaper than one Line element per segment.
                        ctx.BeginFigure(p0, false, false);
                        ctx.LineTo(p1, true, false);
                    }
                }
                // Frozen geometry cannot change, which lets WPF render it without tracking
                // changes.
                geo.Freeze();
                PreviewCanvas.Children.Add(new System.Windows.Shapes.Path { Data = geo, Stroke = b, StrokeThickness = 1, IsHitTestVisible = false });

                // Dots become separate ellipses, capped at 900. Their radius is kept at no less
                // than 1.2 pixels so tiny dots stay visible.
                int db = 0;
                for (int i = 0; i < cap; i++)
                {
                    var seg = segs[i];
                    if (!seg.IsDot) continue;
                    if (++db > 900) break;
                    double rr = seg.R * scX; if (rr < 1.2) rr = 1.2;
                    double cx = cx0 + (seg.X1 - win / 2.0) * scX, cy = cy0 - (seg.Y1 - hin / 2.0) * scX;
                    var e = new System.Windows.Shapes.Ellipse { Width = rr * 2, Height = rr * 2, Fill = b, IsHitTestVisible = false };
                    Canvas.SetLeft(e, cx - rr); Canvas.SetTop(e, cy - rr);
                    PreviewCanvas.Children.Add(e);
                }

                // Caption giving the preview window width in millimetres, rounded to a whole
                // number, in the bottom-left corner.
                var lb = new TextBlock { Text = "窗口 " + wmm.ToString("0") + "mm", FontSize = 9, Foreground = b, Opacity = 0.55, IsHitTestVisible = false };
                Canvas.SetLeft(lb, 4); Canvas.SetTop(lb, h - 15);
                PreviewCanvas.Children.Add(lb);
            }
            catch { }
        }

        /// <summary>
        /// A pixel-space impression of the vector kinds rather than the real geometry. The fixed
        /// Random seed makes every redraw produce the same picture.
        /// </summary>
        private void DrawVectorPreview(QuickFillVectorKind kind, double w, double h, Brush brush)
        {
            Random rnd = new Random(7);
            if (kind == QuickFillVectorKind.Grass)
            {
                // Grass: two strokes per 16-pixel cell at random offsets, 7 to 13 pixels long,
                // leaning at 62° or 118°; the sine is subtracted because canvas Y points down.
                for (double y = 0; y < h; y += 16)
                    for (double x = 0; x < w; x += 16)
                        for (int k = 0; k < 2; k++)
                        {
                            double ox = x + rnd.NextDouble() * 16, oy = y + rnd.NextDouble() * 16;
                            double len = 7 + rnd.NextDouble() * 6;
                            double ang = (rnd.Next(2) == 0 ? 62 : 118) * Math.PI / 180.0;
                            PreviewCanvas.Children.Add(new System.Windows.Shapes.Line
                            {
                                X1 = ox, Y1 = oy,
                                X2 = ox + len * Math.Cos(ang), Y2 = oy - len * Math.Sin(ang),
                                Stroke = brush, StrokeThickness = 1
                            });
                        }
            }
            else if (kind == QuickFillVectorKind.Brick)
            {
                int row = 0;
                // Brick: 34×12 rectangles every 36 pixels on rows 14 pixels apart, with odd rows
                // shifted 18 pixels. Starting at −36 and running past w+36 keeps both edges
                // covered after the shift.
                for (double y = 0; y < h + 14; y += 14)
                {
                    double off = (row % 2 == 0) ? 0 : 18;
                    for (double x = -36; x < w + 36; x += 36)
                    {
                        var r = new System.Windows.Shapes.Rectangle { Width = 34, Height = 12, Stroke = brush, StrokeThickness = 1 };
                        Canvas.SetLeft(r, x + off); Canvas.SetTop(r, y);
                        PreviewCanvas.Children.Add(r);
                    }
                    row++;
                }
            }
            else
            {
                // Sand packs small dots every 7 pixels with little size variation; the remaining
                // kind uses 15-pixel cells and larger dots. Each radius is jit × (0.55 to 1.55).
                double step = kind == QuickFillVectorKind.Sand ? 7 : 15;
                double jit = kind == QuickFillVectorKind.Sand ? 1.3 : 4.2;
                for (double y = 0; y < h + step; y += step)
                    for (double x = 0; x < w + step; x += step)
                    {
                        double rx = jit * (0.55 + rnd.NextDouble());
                        double ry = jit * (0.55 + rnd.NextDouble());
                        var dot = new System.Windows.Shapes.Ellipse { Width = rx * 2, Height = ry * 2, Fill = brush };
                        // The random point inside the cell is treated as the dot centre, so the
                        // radius is subtracted to get the ellipse's top-left corner.
                        Canvas.SetLeft(dot, x + rnd.NextDouble() * step - rx);
                        Canvas.SetTop(dot, y + rnd.NextDouble() * step - ry);
                        PreviewCanvas.Children.Add(dot);
                    }
            }
        }

        // ---------------- 预览框 → 图案列表 ----------------

        private void PreviewBox_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Toggles the pattern list. Opening it rebuilds the list (fresh stars) and closes
                // the colour panel, so at most one of the two drop-downs is open.
                if (PatternPanel.Visibility == Visibility.Visible)
                    PatternPanel.Visibility = Visibility.Collapsed;
                else
                {
                    BuildPatternList();
                    PatternPanel.Visibility = Visibility.Visible;
                    ColorPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        private void BuildPatternList()
        {
            // Shows every pattern; PatNames.Hit is expected to accept an empty query.
            BuildPatternList(string.Empty);
        }

        private void BuildPatternList(string filter)
        {
            try
            {
                BuildFavList();
                PatternList.Children.Clear();
                // The favourites strip is rebuilt together with the list so both reflect _favs at
                // the same moment.
                string q = string.IsNullOrEmpty(filter) ? string.Empty : filter.Trim();
                int shown = 0;
                foreach (HatchPatternDef d in QuickFillPatterns.All)
                {
                    // 非空字母可命中名称、示例名、英文名或中文名
                    if (!PatNames.Hit(d.Name, d.Desc, q)) continue;

                    Grid row = new Grid { Margin = new Thickness(2, 1, 2, 1) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // The pattern name rides in Tag, and the click handler reads it back from the
                    // sender.
                    Button host = new Button
                    {
                        Style = (Style)Resources["QuickBtn"],
                        Content = PatNames.Label(d.Name, d.Desc),
                        Tag = d.Name,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(8, 0, 8, 0),
                        Margin = new Thickness(0)
                    };
                    // Choosing a pattern closes the list, redraws the preview, saves, and reports
                    // the localised name together with the pattern name.
                    host.Click += (s2, e2) =>
                    {
                        PatternPanel.Visibility = Visibility.Collapsed;
                        _patternName = (string)((Button)s2).Tag;
                        UpdatePatternUI();
                        TrySavePrefs();
                        HatchPatternDef found = QuickFillPatterns.Find(_patternName);
                        ShowStatus(string.IsNullOrEmpty(PatNames.Of(_patternName)) ? _patternName : (PatNames.Of(_patternName) + "  " + _patternName), false);
                    };
                    shown++;
                    Grid.SetColumn(host, 0);
                    row.Children.Add(host);

                    // Star colour and tooltip are fixed when the row is built; ToggleFav rebuilds
                    // the whole list so they update.
                    bool fav = _favs.Contains(d.Name);
                    bool isDk = (_theme != null && _theme.IsDark);
                    Button star = new Button
                    {
                        Content = fav ? "★" : "☆",
                        Tag = d.Name,
                        Width = 24,
                        FontSize = 13,
                        // 未收藏时用明显的亮灰，避免暗黑下发黑找不到
                        Foreground = new SolidColorBrush(fav ? Color.FromRgb(230, 168, 20)
                                                             : (isDk ? Color.FromRgb(120, 120, 120) : Color.FromRgb(150, 150, 150))),
                        Background = System.Windows.Media.Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(0),
                        Cursor = Cursors.Hand,
                        IsHitTestVisible = true,
                        ToolTip = fav ? "取消收藏" : "收藏"
                    };
                    // Rebuilding inside ToggleFav replaces this button, so no state needs updating
                    // here.
                    star.Click += (s2, e2) =>
                    {
                        ToggleFav((string)((Button)s2).Tag);
                    };
                    Grid.SetColumn(star, 1);
                    row.Children.Add(star);

                    PatternList.Children.Add(row);
                }
                // The "no match" note appears only for a non-empty query; an empty library with no
                // query leaves the list blank.
                if (shown == 0 && q.Length > 0)
                {
                    TextBlock empty = new TextBlock
                    {
                        Text = "没有匹配的图案：" + q,
                        Margin = new Thickness(8),
                        Foreground = (Brush)Resources["PnlSubText"]
                    };
                    PatternList.Children.Add(empty);
                }
            }
            catch { }
        }

        /// <summary>搜索图案（名称/示例名/中文）。绑定在 PatternSearch.TextChanged。</summary>
        private void PatternSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                // Rebuilds on every keystroke, passing the raw text; BuildPatternList trims it.
                BuildPatternList(PatternSearch != null ? PatternSearch.Text : string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Lists favourites whose names still resolve in the library, in _favs order. The section
        /// and its divider collapse when none are left.
        /// </summary>
        private void BuildFavList()
        {
            try
            {
                if (FavList != null) FavList.Children.Clear();
                bool any = false;
                if (FavList != null)
                {
                    foreach (string n in _favs)
                    {
                        if (QuickFillPatterns.Find(n) == null) continue;
                        string lab = PatNames.Of(n);
                        Button b = new Button
                        {
                            Style = (Style)Resources["QuickBtn"],
                            Content = "★ " + (lab.Length > 0 ? lab : n),
                            Tag = n,
                            Height = 22,
                            Padding = new Thickness(6, 0, 6, 0),
                            Margin = new Thickness(0, 0, 3, 3),
                            HorizontalContentAlignment = HorizontalAlignment.Left
                        };
                        // Same selection steps as a list row, without the status message.
                        b.Click += (s2, e2) =>
                        {
                            PatternPanel.Visibility = Visibility.Collapsed;
                            _patternName = (string)((Button)s2).Tag;
                            UpdatePatternUI();
                            TrySavePrefs();
                        };
                        FavList.Children.Add(b);
                        any = true;
                    }
                }
                if (FavSection != null)
                    FavSection.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
                if (FavDivider != null)
                    FavDivider.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// New favourites go to the front of _favs, and removal drops every match. The list is
        /// rebuilt with the current search text so the user's filter survives.
        /// </summary>
        private void ToggleFav(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return;
                bool wasFav = _favs.Contains(name);
                if (wasFav) _favs.Remove(name); else _favs.Insert(0, name);
                // 重建列表时保留当前搜索词
                BuildPatternList(PatternSearch != null ? PatternSearch.Text : string.Empty);
                TrySavePrefs();
                ShowStatus((wasFav ? "已取消收藏 " : "已收藏 ") + PatNames.Label(name, ""), false);
            }
            catch { }
        }

        // ============================================================
        // 边线色板
        // ============================================================

        private void BuildPalette()
        {
            try
            {
                // Chips are rebuilt from PaletteHex each time; their border brush is read once
                // from resources at build time.
                ColorGrid.Children.Clear();
                foreach (string hex in PaletteHex)
                {
                    Border chip = new Border
                    {
                        Width = 32,
                        Height = 26,
                        Margin = new Thickness(3),
                        Background = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(hex)),
                        BorderBrush = (Brush)Resources["PnlBorder"],
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand,
                        Tag = hex
                    };
                    // Picking a chip closes the palette, parses its hex (black if parsing fails),
                    // repaints the swatch and saves.
                    chip.MouseLeftButtonUp += (s2, e2) =>
                    {
                        ColorPanel.Visibility = Visibility.Collapsed;
                        string h = (string)((Border)s2).Tag;

                        _borderColor = ParseHex(h);
                        UpdateBorderSwatch();
                        TrySavePrefs();
                    };
                    ColorGrid.Children.Add(chip);
                }
            }
            catch { }
        }

        /// <summary>
        /// Toggles the colour palette and closes the pattern list when opening, mirroring
        /// PreviewBox_Click.
        /// </summary>
        private void BorderSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (ColorPanel.Visibility == Visibility.Visible)
                {
                    ColorPanel.Visibility = Visibility.Collapsed;
                    return;
                }
                PatternPanel.Visibility = Visibility.Collapsed;
                ColorPanel.Visibility = Visibility.Visible;
            }
            catch { }
        }

        /// <summary>
        /// Converts the System.Drawing border colour to a WPF brush for the swatch; alpha is not
        /// carried over.
        /// </summary>
        private void UpdateBorderSwatch()
        {
            try
            {
                BorderSwatch.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(_borderColor.R, _borderColor.G, _borderColor.B));
            }
            catch { }
        }

        // ============================================================
        // 收集参数 & 事件
        // ============================================================

        private QuickFillOptions Collect()
        {
            // Rereads ScaleBox with current-culture parsing and falls back to _scale when that
            // fails. The result is clamped to at least 0.01. Fill colour is always black; only the
            // border colour is user-chosen.
            double scale = _scale;
            if (!double.TryParse(ScaleBox.Text, out scale)) scale = _scale;
            if (scale <= 0.01) scale = 0.01;

            return new QuickFillOptions
            {
                Scale = scale,
                Border = _borderColor,
                Fill = System.Drawing.Color.Black,
                Pattern = _patternName
            };
        }

        /// <summary>
        /// Only positive numeric text updates _scale, so a half-typed or invalid value keeps the
        /// previous scale while the preview redraws.
        /// </summary>
        private void ScaleBox_Changed(object sender, TextChangedEventArgs e)
        {
            double v;
            if (double.TryParse(ScaleBox.Text, out v) && v > 0) _scale = v;
            DrawPreview();
            // Skipped while LoadPrefs sets ScaleBox.Text, so loading does not trigger a save.
            if (!_loadingPrefs) TrySavePrefs();
        }

        /// <summary>
        /// The same button starts and cancels pick mode.
        /// </summary>
        private void BtnFind_Click(object sender, RoutedEventArgs e)
        {
            if (_pickMode) StopPick(true);
            else StartPick();
        }

        /// <summary>
        /// 开始拾取：捕获鼠标并启动轮询，在画板上单击完成填充。
        /// </summary>
        private void StartPick()
        {
            // Pick mode needs the host application for coordinate conversion and filling, so it
            // refuses to start without it.
            if (_app == null) { ShowStatus("未连接到 CorelDRAW", true); return; }

            _pickMode = true;
            // Reset so the poller ignores the button until it has seen it released, and a click
            // right after starting is not dropped as a duplicate.
            _prevDown = true;
            _lastClickTick = 0;

            // 启动窗口本地捕获：后续鼠标左键路由到本面板（捕获丢失则靠轮询）
            bool captured = false;
            try { this.Cursor = Cursors.Cross; } catch { }
            try
            {
                // Subtree capture routes the next mouse press to this panel even when the pointer
                // is over the canvas. If the host takes capture away, captured stays false and the
                // poll timer does the work alone.
                Mouse.Capture(this, CaptureMode.SubTree);
                captured = (Mouse.Captured == this);
            }
            catch (Exception ex) { LogD("捕获异常：" + ex.Message); }
            LogD("拾取开始 captured=" + captured);

            if (_pickTimer == null)
            {
                // Polling every 10 ms keeps the cursor updated and catches clicks that never reach
                // WPF.
                _pickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
                _pickTimer.Tick += PickTick;
            }
            _pickTimer.Start();

            ShowStatus("请在画面上点击要填充的区域（点中即自动结束）", false);
        }

        /// <summary>
        /// Undoes everything StartPick set: timer, capture, WPF cursor, and the system cursor
        /// forced by SetCursor during polling.
        /// </summary>
        private void StopPick(bool notify)
        {
            _pickMode = false;
            try { if (_pickTimer != null) _pickTimer.Stop(); } catch { }
            try { Mouse.Capture(null); } catch { }
            try { this.Cursor = null; } catch { }
            try { SetCursor(LoadCursor(IntPtr.Zero, IDC_ARROW)); } catch { }
            LogD("拾取结束");
            if (notify) ShowStatus("已结束拾取", false);
        }

        /// <summary>捕获被 CDR 视图或其它地方夺走 → 用屏幕轮询兜底</summary>
        private void Panel_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Only logs; PickTick keeps running, so losing capture does not end pick mode.
            if (_pickMode) LogD("捕获丢失，转轮询兜底");
        }

        /// <summary>预览隧道在本控件树上监听左键按下；拾取态下只拦截画布点击（不吞面板自身/滚动条的交互）。</summary>
        private void Panel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside the panel pass through untouched, so the Find button can still cancel
            // picking. Clicks outside are marked handled and treated as canvas clicks.
            if (!_pickMode) return;
            if (IsPointInPanel()) return;
            e.Handled = true;
            TriggerCanvasClick("捕获事件");
        }

        /// <summary>轮询兜底，同时持续显示 cross 光标直到点击完成。表面无捕获时用光标坐标判面板命中。</summary>
        private void PickTick(object sender, EventArgs e)
        {
            try
            {
                // Runs only while pick mode is active.
                if (!_pickMode) return;

                // 无表面捕获时：坐标在面板内 → 箭头光标，方便操作；否则 → 十字
                if (Mouse.Captured != this)
                {
                    POINT mp;
                    if (GetCursorPos(out mp))
                        SetCursor(LoadCursor(IntPtr.Zero, IsPointInPanelRect(mp) ? IDC_ARROW : IDC_CROSS));
                    else
                        SetCursor(LoadCursor(IntPtr.Zero, IDC_ARROW));
                }

                // The high bit of GetAsyncKeyState means the button is down now. A click is the
                // rising edge, when down follows a tick where _prevDown was false.
                bool down = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
                if (down && !_prevDown)
                {
                    // A press inside the panel still sets _prevDown, so it cannot fire as a canvas
                    // click later while held.
                    _prevDown = true;
                    // 仅在画布区域才处理（面板内的点击交给面板自身）
                    if (!IsPointInPanel()) TriggerCanvasClick("轮询");
                }
                else if (!down)
                    _prevDown = false;
            }
            catch { }
        }

        /// <summary>捕获/轮询 双路径都可能各自成功，用时间防抖只处理一次</summary>
        private void TriggerCanvasClick(string source)
        {
            // Both detection paths can see the same click, so a second trigger within 250 ms is
            // dropped. For example, capture fires at tick 1000 and polling at 1012; the difference
            // is 12, which is under 250, so only one fill runs.
            int now = Environment.TickCount;
            if (_lastClickTick != 0 && Math.Abs(now - _lastClickTick) < 250)
            {
                LogD("重复点击已忽略（来源 " + source + "）");
                return;
            }
            _lastClickTick = now;
            LogD("画布点击（来源 " + source + "）");
            HandleCanvasClick();
        }

        /// <summary>屏幕坐标是否落在面板界面内</summary>
        private bool IsPointInPanel()
        {
            try
            {
                POINT pt;
                // If the cursor position is unknown, the point is treated as inside the panel, so
                // nothing is filled.
                if (!GetCursorPos(out pt)) return true;
                // Compares the cursor against the panel's top-left screen point plus its actual
                // width and height.
                System.Windows.Point tl = this.PointToScreen(new System.Windows.Point(0, 0));
                return pt.X >= tl.X && pt.X <= tl.X + this.ActualWidth
                    && pt.Y >= tl.Y && pt.Y <= tl.Y + this.ActualHeight;
            }
            catch { return true; }
        }

        /// <summary>
        /// Same bounds test for an already-read point; PickTick uses it only to choose between the
        /// arrow and cross cursors.
        /// </summary>
        private bool IsPointInPanelRect(POINT pt)
        {
            try
            {
                System.Windows.Point tl = this.PointToScreen(new System.Windows.Point(0, 0));
                return pt.X >= tl.X && pt.X <= tl.X + this.ActualWidth
                    && pt.Y >= tl.Y && pt.Y <= tl.Y + this.ActualHeight;
            }
            catch { return true; }
        }

        /// <summary>
        /// Tags panel messages in the shared QuickFillService log; logging failures are ignored.
        /// </summary>
        private void LogD(string msg)
        {
            try { QuickFillService.Log("[面板] " + msg); } catch { }
        }

        /// <summary>处理画板单击：屏幕坐标 → 文档坐标 → 在该点填充。</summary>
        private void HandleCanvasClick()
        {
            // Reads the cursor again rather than using WPF event coordinates, so both detection
            // paths go through the same conversion.
            POINT pt;
            if (!GetCursorPos(out pt)) { LogD("GetCursorPos 失败"); return; }
            LogD("屏幕点 " + pt.X + "," + pt.Y);

            // 只处理位于 CDR 窗口内的点击（过滤面板控件上的误触）
            Corel.Interop.VGCore.Window cwin = null;
            try { cwin = _app.ActiveWindow; } catch { }
            if (cwin == null) { LogD("没有活动窗口"); return; }

            IntPtr hWnd = IntPtr.Zero;
            try { hWnd = new IntPtr(cwin.Handle); } catch { }
            RECT wr;
            // The click must fall inside the active window's screen rectangle. If the handle or
            // rectangle cannot be read, this check is skipped rather than failing.
            if (hWnd != IntPtr.Zero && GetWindowRect(hWnd, out wr))
            {
                if (pt.X < wr.Left || pt.X > wr.Right || pt.Y < wr.Top || pt.Y > wr.Bottom)
                { LogD("点击在 CDR 窗口外，忽略"); return; }
            }

            double pageW = 0, pageH = 0;
            try
            {
                Document aDoc = _app.ActiveDocument;
                pageW = aDoc.ActivePage.SizeWidth;
                pageH = aDoc.ActivePage.SizeHeight;
            }
            catch { }
            // Page size is needed both for calibration and for the out-of-page note, so a missing
            // or empty page stops here.
            if (pageW <= 0 || pageH <= 0) { LogD("没有活动页面"); ShowStatus("没有活动页面", true); return; }

            double dx = 0, dy = 0;
            bool converted = false;

            // 首选：两个文档参考点转屏幕坐标，算出精确缩放
            try
            {
                int sl = 0, sb = 0, sr = 0, st = 0;
                // Maps the page origin and the far corner to the screen, giving document units per
                // pixel on each axis. The signed Y span absorbs screen Y running downward.
                // Example: page 210×297, origin at screen (100,800), corner at (520,206): sdx =
                // 420, sdy = −594, and a click at (310,503) gives dx = 210×0.5 = 105 and dy =
                // (−297)×(−0.5) = 148.5.
                cwin.DocumentToScreen(0.0, 0.0, out sl, out sb);
                cwin.DocumentToScreen(pageW, pageH, out sr, out st);
                double sdx = (double)(sr - sl);
                double sdy = (double)(st - sb);
                // Spans of two pixels or less would give huge or infinite ratios, so the code
                // falls back to ScreenToDocument instead.
                if (Math.Abs(sdx) > 2 && Math.Abs(sdy) > 2)
                {
                    dx = (pt.X - sl) * (pageW / sdx);
                    dy = (pt.Y - sb) * (pageH / sdy);
                    converted = true;
                    LogD("校准 页面 0,0→屏幕 " + sl + "," + sb + " ; " + pageW.ToString("F2") + "," + pageH.ToString("F2") + "→屏幕 " + sr + "," + st);
                }
            }
            catch (Exception clx) { LogD("校准失败：" + clx.Message); }

            // 兜底：ScreenToDocument
            if (!converted)
            {
                // Host conversion used when calibration threw or was too small; a failure here
                // reports an error and keeps pick mode on.
                try { cwin.ScreenToDocument(pt.X, pt.Y, out dx, out dy); }
                catch (Exception cex)
                {
                    LogD("坐标转换异常：" + cex.Message);
                    ShowStatus("坐标转换失败：" + cex.Message, true);
                    return;
                }
            }

            // A NaN coordinate aborts silently and pick mode stays active.
            if (double.IsNaN(dx) || double.IsNaN(dy)) { LogD("坐标转换得到 NaN"); return; }
            LogD("文档坐标 " + dx.ToString("F4") + "," + dy.ToString("F4"));
            // Points more than 0.2 units outside the page are only logged; the fill is still
            // attempted.
            if (dx < -0.2 || dy < -0.2 || dx > pageW + 0.2 || dy > pageH + 0.2)
                LogD("提示：点位在页面外（页面 " + pageW.ToString("F3") + "x" + pageH.ToString("F3") + "），仍尝试填充");

            int filled = 0;
            string err = null;
            // FillAtPoint returns null on success, a "MSG:"-prefixed text for an informational
            // outcome, and any other text for an error. Thrown exceptions are turned into the
            // error form.
            try { err = QuickFillService.FillAtPoint(_app, Collect(), dx, dy, out filled); }
            catch (Exception ex) { err = "填充失败：" + ex.Message; }
            LogD("FillAtPoint 返回：" + (err ?? "成功"));

            // 填充后必须刷新所有视图，否则视图会停留在"无填充"状态直到再次操作
            RefreshCanvas();

            // Success or an informational message ends picking; an error keeps pick mode on so the
            // user can click again.
            if (err == null || err.StartsWith("MSG:"))
            {
                ShowStatus(err == null ? "已填充点击位置的区域" : err.Substring(4), false);
                StopPick(false); // 点填完成 → 结束拾取
            }
            else
                ShowStatus(err, true);
        }

        /// <summary>让所有视图重绘，避免填充后画布停留在"无填充"状态</summary>
        private void RefreshCanvas()
        {
            // Refreshes the active view through late binding and then the window, twice, each call
            // guarded on its own so one failure does not skip the rest.
            try
            {
                Document doc = _app.ActiveDocument;
                if (doc == null) return;
                // 多种机制并用，确保单次操作即刷出填充：视图层 + 窗口层
                for (int k = 0; k < 2; k++)
                {
                    try { dynamic v = doc.ActiveWindow.ActiveView; v.Refresh(); } catch { }
                    try { doc.ActiveWindow.Refresh(); } catch { }
                }
            }
            catch { }
        }

        // ============================================================
        // 一键整体填充（复用同一套图案/比例/色板）
        // ============================================================

        private void BtnAll_Click(object sender, RoutedEventArgs e)
        {
            // Fills using the same options as point filling. A "MSG:" result is shown as a success
            // alongside the count, and any other text as an error.
            if (_app == null) { ShowStatus("未连接到 CorelDRAW", true); return; }

            int cnt = 0;
            string err = null;
            try { err = QuickFillService.FillOverall(_app, Collect(), out cnt); }
            catch (Exception ex) { err = "填充失败：" + ex.Message; }

            if (err != null && err.StartsWith("MSG:"))
                ShowStatus("已填充 " + cnt + " 个区域（" + err.Substring(4) + "）", false);
            else if (err != null)
                ShowStatus(err, true);
            else
                ShowStatus("已整体填充 " + cnt + " 个区域", false);

            // Runs whether or not the fill succeeded.
            RefreshCanvas();
        }

        // ============================================================
        // 提示 & 日志
        // ============================================================

        private void ShowStatus(string msg, bool error)
        {
            // Shows the message in red for errors or the themed sub-text colour otherwise, then
            // hides it after 2.5 seconds.
            try
            {
                StatusText.Text = msg;
                StatusText.Foreground = error
                    ? new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#FF6B6B"))
                    : (Brush)Resources["PnlSubText"];
                StatusText.Visibility = Visibility.Visible;

                // The previous timer is stopped first so it cannot hide this newer message early.
                if (_statusTimer != null) _statusTimer.Stop();
                _statusTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(2500)
                };
                _statusTimer.Tick += (s, e) =>
                {
                    _statusTimer.Stop();
                    StatusText.Visibility = Visibility.Collapsed;
                };
                _statusTimer.Start();
            }
            catch { }
        }

        // ============================================================
        // 主题：深浅明暗自动跟随 CorelDRAW
        // ============================================================

        private void ApplyTheme()
        {
            // Writes theme brushes into this control's resource dictionary under the keys the XAML
            // and code look up. It then repaints the swatch and preview, whose brushes are
            // computed in code.
            try
            {
                if (_theme == null) return;
                ResourceDictionary r = Resources;
                bool dk = _theme.IsDark;

                r["PnlBg"] = _theme.MenuBgBrush;
                Background = _theme.MenuBgBrush;
                SetColor(r, "PnlText", dk ? "#D6D6D6" : "#1F1F1F");
                SetColor(r, "PnlSubText", dk ? "#9A9A9A" : "#6E6E6E");
                SetColor(r, "PnlInputBg", dk ? "#000000" : "#FFFFFF");
                SetColor(r, "PnlBorder", dk ? "#555555" : "#C8C8C8");
                SetColor(r, "PnlBtnBg", dk ? "#3A3A3C" : "#E4E4E4");
                SetColor(r, "PnlHover", dk ? "#4A4A4A" : "#D4D4D4");
                SetColor(r, "PnlChecked", dk ? "#003C78" : "#B0D0F0");
                SetColor(r, "PnlGreen", "#2E9E4F");

                UpdateBorderSwatch();
                DrawPreview();
            }
            catch { }
        }

        /// <summary>
        /// An unparsable hex leaves the existing resource unchanged.
        /// </summary>
        private void SetColor(ResourceDictionary r, string key, string hex)
        {
            try
            {
                r[key] = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(hex));
            }
            catch { }
        }

        // ============================================================
        // 快捷功能按钮（与调用面板共用同一套：快速操作 + 可扩展更多）
        // ============================================================

        private void QuickBtn_Click(object sender, RoutedEventArgs e)
        {
            // The caption is used only when Content is a plain string; the tag may be null for
            // buttons without one.
            Button b = sender as Button;
            if (b == null) return;
            string tag = b.Tag == null ? null : b.Tag.ToString();
            string n = b.Content is string ? (string)b.Content : "";
            RunQuickAction(n, tag);
        }

        /// <summary>右键移除按钮（不能删 + 按钮）。</summary>
        private void QuickBtn_RightClick(object sender, MouseButtonEventArgs e)
        {
            // The "__add__" tag marks the + button, which cannot be removed. Removal only affects
            // the current grid and is not saved.
            Button b = sender as Button;
            if (b == null || b.Tag == null || b.Tag.ToString() == "__add__") return;
            QuickGrid.Children.Remove(b);
        }

        /// <summary>+ 弹出"更多功能"列表（FunctionCatalog.All 中除"快速操作"外的项）。</summary>
        private void AddQuick_Click(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt on each open from FunctionCatalog.All. The "quick_fill" entry is
            // skipped, and the popup opens under the clicked + button.
            try
            {
                AddFuncList.Children.Clear();
                foreach (FunctionDef f in FunctionCatalog.All)
                {
                    // 与调用面板共用元件时，“快速操作”本身就是快捷元件，不再重复放进可添加列表
                    if (f.Tag == "quick_fill") continue;

                    Button b = new Button
                    {
                        Style = (Style)Resources["QuickBtn"],
                        Content = f.Name,
                        Tag = f.Tag,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(8, 0, 8, 0)
                    };
                    b.Click += (s2, e2) =>
                    {
                        AddFuncPopup.IsOpen = false;
                        AddQuickButton(f.Name, f.Tag);
                    };
                    AddFuncList.Children.Add(b);
                }
                AddFuncPopup.PlacementTarget = (Button)sender;
                AddFuncPopup.Placement = PlacementMode.Bottom;
                AddFuncPopup.IsOpen = true;
            }
            catch { }
        }

        /// <summary>
        /// Inserts just before the last child, which keeps the + button at the end provided it is
        /// the grid's final child.
        /// </summary>
        private void AddQuickButton(string name, string tag)
        {
            Button b = new Button
            {
                Style = (Style)Resources["QuickBtn"],
                Content = name,
                Tag = tag
            };
            b.Click += QuickBtn_Click;
            b.MouseRightButtonUp += QuickBtn_RightClick;
            // 插到 + 按钮之前（保持 + 在末尾）
            QuickGrid.Children.Insert(QuickGrid.Children.Count - 1, b);
        }

        /// <summary>
        /// Resolution happens in three tiers. Quick-ops extras matched by caption run directly,
        /// then a resolved tag goes to the main control UI when it exists, then ControlGuids is
        /// tried by tag and then by caption. Any exception becomes an error status.
        /// </summary>
        private void RunQuickAction(string name, string tag)
        {
            try
            {
                // 快速操作面板内集成的元件，直接执行
                foreach (FunctionDef x in FunctionCatalog.SearchExtras)
                    if (FunctionCatalog.IsQuickOpsTag(x.Tag) && x.Name == name)
                    { QuickOpsPanel.ExecuteDirect(name, _app); return; }

                // 规范用 tag 对照统一 ID（兼容旧 id/名）
                string resolved = FunctionCatalog.ResolveTag(tag, name);
                if (!string.IsNullOrEmpty(resolved) && resolved != "__add__"
                    && ControlUI.MainInstance != null)
                {
                    ControlUI.MainInstance.RunFunctionExternal(resolved);
                    return;
                }

                // 兜底：按钮自带 GUID / 控件名直接显示面板
                {
                    string guid;
                    if (ControlGuids.TryGetValue(tag, out guid) ||
                        (!string.IsNullOrEmpty(name) && ControlGuids.TryGetValue(name, out guid)))
                        _app.FrameWork.ShowDocker(guid);
                }
            }
            catch (Exception ex)
            {
                ShowStatus("快捷功能执行失败：" + ex.Message, true);
            }
        }

        // ============================================================
        // 设置持久化
        // ============================================================

        private void TrySavePrefs()
        {
            // Save failures are swallowed so UI handlers never throw because of persistence.
            try { SavePrefs(); } catch { }
        }

        private void SavePrefs()
        {
            // Values are stored as strings: scale in invariant culture, border as #RRGGBB,
            // favourites comma-joined, and the pattern defaulting to ANSI31 when null.
            if (!_prefsReady) return;
            try
            {
                Dictionary<string, string> d = new Dictionary<string, string>
                {
                    { "pattern", _patternName ?? "ANSI31" },
                    { "scale", _scale.ToString(CultureInfo.InvariantCulture) },
                    { "border", "#" + _borderColor.R.ToString("X2") + _borderColor.G.ToString("X2") + _borderColor.B.ToString("X2") },
                    { "favs", string.Join(",", _favs.ToArray()) }
                };
                PanelSettingsStore.Save("CAD样式填充", d);
            }
            catch { }
        }

        /// <summary>
        /// Reads the "CAD样式填充" section, falling back to the "快速填充" section when the first is empty.
        /// When that fallback supplies data, it is saved under the first name once loading is done.
        /// </summary>
        private void LoadPrefs()
        {
            bool migrate = false;
            try
            {
                Dictionary<string, string> d = PanelSettingsStore.Load("CAD样式填充");
                if (d.Count == 0)
                {
                    Dictionary<string, string> old = PanelSettingsStore.Load("快速填充");
                    if (old.Count > 0)
                    {
                        d = old;
                        migrate = true;
                    }
                }
                if (d.Count == 0) return;

                _loadingPrefs = true;
                try
                {
                    // The stored pattern name is taken as is; if the library lacks it,
                    // CurrentPattern is null.
                    if (d.ContainsKey("pattern")) _patternName = d["pattern"];

                    double sc;
                    if (d.ContainsKey("scale") &&
                        double.TryParse(d["scale"], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out sc) && sc > 0)
                    {
                        _scale = sc;
                        // The box text is written in the current culture so that ScaleBox_Changed
                        // and Collect, which parse with the current culture, read the same number
                        // back.
                        if (ScaleBox != null) ScaleBox.Text = sc.ToString(CultureInfo.CurrentCulture);
                    }
                    if (d.ContainsKey("border"))
                    {
                        // An unparsable border string leaves the default black.
                        if (HexToColor(d["border"]) is System.Drawing.Color cc) _borderColor = cc;
                    }
                    if (d.ContainsKey("favs"))
                    {
                        _favs.Clear();
                        // Keeps saved order but drops empty names, names missing from the library
                        // and duplicates.
                        foreach (string f in d["favs"].Split(','))
                        {
                            string n = f.Trim();
                            if (n.Length > 0 && QuickFillPatterns.Find(n) != null && !_favs.Contains(n))
                                _favs.Add(n);
                        }
                    }
                }
                finally
                {
                    _loadingPrefs = false;
                }
            }
            catch { }
            finally
            {
                // Set even when loading failed or found nothing, so later changes can be saved.
                _prefsReady = true;
                if (migrate)
                {
                    try { SavePrefs(); }
                    catch { }
                }
            }
        }

        // ============================================================
        // 颜色解析
        // ============================================================

        private static System.Drawing.Color ParseHex(string hex)
        {
            // Any text HexToColor rejects becomes black.
            if (HexToColor(hex) is System.Drawing.Color c) return c;
            return System.Drawing.Color.Black;
        }

        /// <summary>
        /// Accepts whatever WPF's ColorConverter parses, including named colours and #AARRGGBB, but
        /// keeps only the RGB channels. It returns null instead of throwing on bad input.
        /// </summary>
        private static System.Drawing.Color? HexToColor(string hex)
        {
            try
            {
                System.Windows.Media.Color mc = (System.Windows.Media.Color)
                    System.Windows.Media.ColorConverter.ConvertFromString(hex);
                return System.Drawing.Color.FromArgb(mc.R, mc.G, mc.B);
            }
            catch { return null; }
        }
    }
}
