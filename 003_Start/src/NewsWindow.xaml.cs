/*
 * Shows announcements fetched from the cloud server as cards on the left and a chat pane on the
 * right, with title-bar buttons that hide either side. The constructor makes the window follow the
 * launcher's theme. It repaints a set of named brush resources whenever the global theme event
 * fires or a 500 ms poll sees a change. LoadNews fetches the list on a thread-pool task, then
 * returns to the dispatcher to rebuild the cards through BuildCard. Read, hide and vote state per
 * item goes through NewsService, and a successful vote closes the window. SetChatCollapsed and
 * SetChatOnly share _bothWidth so the side-by-side width survives either single-pane mode.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Start.Cloud;

namespace Start
{
    /// <summary>
    /// 情报 + 交流：窗口里左边是情报列表，右边是聊天面板。
    /// 右边可以独立隐藏（只看情报）或隐藏左边（只看聊天）。状态保存在窗口实例里，每次打开默认并排。
    /// </summary>
    public partial class NewsWindow : Window
    {
        /// <summary>
        /// Theme last painted; both the timer and the global event compare against it so ApplyTheme
        /// runs once per actual change.
        /// </summary>
        private AppTheme _lastTheme;
        /// <summary>
        /// Polls EffectiveTheme every 500 ms so a theme change on the launcher main window is
        /// picked up even when no GlobalThemeChanged event is raised.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _themeTimer;
        /// <summary>
        /// The two flags are kept mutually exclusive: collapsing the chat clears _chatOnly, and
        /// SetChatOnly first expands a collapsed chat before going chat-only.
        /// </summary>
        private bool _chatOnly;
        private bool _chatCollapsed;
        /// <summary>
        /// Number of shown cards whose item is read; LoadNews resets and recounts it, and a card's
        /// read button increments it.
        /// </summary>
        private int _readCount;

        public NewsWindow() : this(false) { }

        /// <summary>
        /// Width restored when leaving either single-pane mode; the constructor overwrites this
        /// default with the width set in XAML.
        /// </summary>
        private double _bothWidth = 1180; // “情报 · 交流”并排的基准宽度
        /// <summary>
        /// Width applied every time the chat column is collapsed; it is only read, never
        /// reassigned.
        /// </summary>
        private double _collapsedWidth = 760; // 仅情报时的宽度

        /// <param name="hideChat">为 true 时打开即折叠右侧聊天栏，只看情报。</param>
        public NewsWindow(bool hideChat)
        {
            InitializeComponent();
            // Captured before any collapse so that expanding later returns to the designed width.
            _bothWidth = Width;
            MinWidth = 900;
            ApplyTheme();
            _lastTheme = EffectiveTheme;
            // The Closed handler stops the timer and removes this subscription; the static event
            // would otherwise keep a reference to the closed window.
            ThemeManager.GlobalThemeChanged += OnGlobalTheme;
            _themeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _themeTimer.Tick += (s, e) =>
            {
                var cur = EffectiveTheme;
                if (cur != _lastTheme) { _lastTheme = cur; ApplyTheme(); }
            };
            _themeTimer.Start();
            Closed += (s, e) => { try { _themeTimer.Stop(); } catch { } ThemeManager.GlobalThemeChanged -= OnGlobalTheme; };
            // 应用“隐藏聊天栏”：右栏置空，左栏有多大占多大
            if (hideChat) SetChatCollapsed(true);
            LoadNews();
        }

        /// <summary>跟随启动器主窗口当前的主题；主窗口不存在时用全局主题。</summary>
        private static AppTheme EffectiveTheme
        {
            get
            {
                // Without a main window, falls back to the global theme so the window still gets a
                // palette.
                if (ControlUI.MainInstance == null) return ThemeManager.CurrentTheme;
                return ControlUI.MainInstance.ThemeNow;
            }
        }

        /// <summary>
        /// Same change check as the timer, so an event and a tick reporting the same theme repaint
        /// only once.
        /// </summary>
        private void OnGlobalTheme()
        {
            var cur = EffectiveTheme;
            if (cur != _lastTheme) { _lastTheme = cur; ApplyTheme(); }
        }

        /// <summary>把主题画刷写进资源，XAML 里的 Border/按钮会跟着换；聊天面板自己也重刷一遍。</summary>
        private void ApplyTheme()
        {
            try
            {
                // Dark and Black both select the dark palette; every other theme gets the light
                // one.
                var p = UiThemePalette.For(EffectiveTheme == AppTheme.Dark || EffectiveTheme == AppTheme.Black);
                var r = Resources;
                // Elements bound with SetResourceReference pick up these replaced brushes, so
                // existing cards recolour without being rebuilt.
                r["WBg"] = new SolidColorBrush(p.WindowBg);
                r["WBorder"] = new SolidColorBrush(p.Border);
                r["WText"] = new SolidColorBrush(p.Text);
                r["WHover"] = new SolidColorBrush(p.Hover);
                r["WSubText"] = new SolidColorBrush(p.SubText);
                r["WChecked"] = new SolidColorBrush(p.Accent);
                r["WAccent"] = new SolidColorBrush(p.Accent);
                // Fixed white in every theme; it is the text colour of the selected vote button
                // over the accent background.
                r["WOnAccent"] = Brushes.White;
                r["WCardBg"] = new SolidColorBrush(p.CardBg);
                r["WCardBorder"] = new SolidColorBrush(p.CardBorder);
                r["WBody"] = new SolidColorBrush(p.Body);
                r["WVoteBg"] = new SolidColorBrush(p.VoteBg);
                r["WVoteBorder"] = new SolidColorBrush(p.VoteBorder);
                r["WVoteSelected"] = new SolidColorBrush(p.VoteSelected);
                // The chat pane is its own control and does not read these keys, so it is told to
                // repaint separately.
                if (ChatPane != null) ChatPane.ApplyTheme();
            }
            catch { }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed; the empty catch ignores
            // that.
            try { DragMove(); } catch { }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>标题栏按钮：在“只看聊天”和“情报与聊天并排”之间切换。</summary>
        private void BtnLayoutToggle_Click(object sender, RoutedEventArgs e)
        {
            SetChatOnly(!_chatOnly);
        }

        private void BtnChatToggle_Click(object sender, RoutedEventArgs e) => SetChatCollapsed(!_chatCollapsed);

        /// <summary>折叠/展开右侧聊天栏：折叠后只剩情报（且上下铺开），再点一下恢复并排。</summary>
        public void SetChatCollapsed(bool collapsed)
        {
            // Repeated calls with the current state do nothing, including the layout writes and
            // the fade.
            if (_chatCollapsed == collapsed) return;
            _chatCollapsed = collapsed;
            if (collapsed)
            {
                // Skipped in chat-only mode, where Width is already narrow. For example,
                // side-by-side at 1300, chat-only shrinks to 620; storing 620 here would make a
                // later expand return to max(900, 620) = 900 instead of 1300.
                if (!_chatOnly) _bothWidth = Math.Max(Width, MinWidth); // 记下并排时的宽度以便恢复
                _chatOnly = false;                               // 聊天栏收掉后不再“只看聊天”
                // Must be lowered before Width is set to 760, or the 900 minimum would keep the
                // window at 900.
                MinWidth = 760;                                  // 允许窗口变窄到只看情报
                // 列定义不是界面元素，没有 Visibility，只能直接改宽度。
                IntelPane.Visibility = Visibility.Visible;
                IntelColumn.Width = new GridLength(1, GridUnitType.Star);
                SepColumn.Width = new GridLength(0);
                IntelSep.Visibility = Visibility.Collapsed;
                ChatColumn.Width = new GridLength(0);
                ChatPane.Visibility = Visibility.Collapsed;
                // The chat-only toggle is hidden because it has nothing to show while chat is
                // collapsed.
                BtnLayoutToggle.Visibility = Visibility.Collapsed;
                TitleText.Text = "情报";
                CountText.Visibility = Visibility.Visible;
                ChatToggleLabel.Text = "显示聊天"; BtnChatToggle.ToolTip = "恢复右侧聊天";
                 Width = _collapsedWidth;                         // 窗口收窄（4:3 左右）
            }
            else
            {
                // Restoring the 900 minimum first means the Max below can never restore a width
                // under it.
                MinWidth = 900;
                IntelPane.Visibility = Visibility.Visible;
                IntelColumn.Width = new GridLength(1, GridUnitType.Star);
                SepColumn.Width = new GridLength(1);
                IntelSep.Visibility = Visibility.Visible;
                ChatColumn.Width = new GridLength(420);
                ChatPane.Visibility = Visibility.Visible;
                BtnLayoutToggle.Visibility = Visibility.Visible;
                LayoutLabel.Text = "只看聊天"; BtnLayoutToggle.ToolTip = "切换为只看聊天，或恢复情报与聊天并排";
                TitleText.Text = "情报 · 交流";
                CountText.Visibility = Visibility.Visible;
                ChatToggleLabel.Text = "隐藏聊天"; BtnChatToggle.ToolTip = "隐藏右侧聊天，只留情报";
                // For example, _bothWidth 1180 gives 1180, while a remembered 800 gives 900.
                Width = Math.Max(MinWidth, _bothWidth);          // 恢复并排时的宽度
            }
            // Brief fade from 0.72 to full opacity after each layout switch; starting a new
            // animation on the property replaces one still running.
            ChatPane.Opacity = 0.72;
            ChatPane.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160))
                { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }

        /// <summary>左右两侧可以分别独立隐藏，但至少要保留一侧，避免筛选后窗口没东西可看。</summary>
        private void SetChatOnly(bool chatOnly)
        {
            // Expanding first returns to side-by-side with _chatOnly false. A request for false
            // then stops at the equality check, and a request for true continues from a clean
            // side-by-side state.
            if (_chatCollapsed) SetChatCollapsed(false);
            if (_chatOnly == chatOnly) return;
            _chatOnly = chatOnly;
            if (chatOnly)
            {
                // Saved so that leaving chat-only returns to the width the window had side by
                // side.
                _bothWidth = Math.Max(Width, MinWidth);    // 记下并排时的宽度，以便再切回去
                // Lowered so the narrower chat-only width below is not clamped back up to 900.
                MinWidth = 520;
                IntelPane.Visibility = Visibility.Collapsed;
                IntelSep.Visibility = Visibility.Collapsed;
                IntelColumn.Width = new GridLength(0);
                SepColumn.Width = new GridLength(0);
                ChatColumn.Width = new GridLength(1, GridUnitType.Star);
                TitleText.Text = "交流";
                CountText.Visibility = Visibility.Collapsed;
                LayoutLabel.Text = "显示情报"; BtnLayoutToggle.ToolTip = "恢复情报与聊天并排";
                // Only wide windows shrink: 1180 becomes 620, while 650 stays 650.
                if (Width > 700) Width = 620;               // 聊天独立显示时窗口收窄
            }
            else
            {
                // Both panes are shown again with the fixed 420-wide chat column and a 1-pixel
                // separator, matching the expanded layout of SetChatCollapsed.
                MinWidth = 900;
                IntelPane.Visibility = Visibility.Visible;
                IntelSep.Visibility = Visibility.Visible;
                IntelColumn.Width = new GridLength(1, GridUnitType.Star);
                SepColumn.Width = new GridLength(1);
                ChatColumn.Width = new GridLength(420);
                TitleText.Text = "情报 · 交流";
                CountText.Visibility = Visibility.Visible;
                LayoutLabel.Text = "只看聊天"; BtnLayoutToggle.ToolTip = "切换为只看聊天，或恢复情报与聊天并排";
                Width = Math.Max(MinWidth, _bothWidth);     // 恢复并排时的宽度
            }
            ChatPane.Opacity = 0.72;
            ChatPane.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160))
                { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadNews();
        }

        /// <summary>三处手柄拖拽调整窗口大小，不小于最小宽高。</summary>
        private void GripE_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Grows from the rendered width and clamps at MinWidth. With MinWidth 900, ActualWidth
            // 950 and a drag of -100, the result is 900.
            try { Width = Math.Max(MinWidth, ActualWidth + e.HorizontalChange); }
            catch { }
        }

        private void GripS_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Same clamp vertically against MinHeight.
            try { Height = Math.Max(MinHeight, ActualHeight + e.VerticalChange); }
            catch { }
        }

        private void GripSE_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            try
            {
                // The corner grip applies both clamps independently, so one axis can stop at its
                // minimum while the other keeps changing.
                Width = Math.Max(MinWidth, ActualWidth + e.HorizontalChange);
                Height = Math.Max(MinHeight, ActualHeight + e.VerticalChange);
            }
            catch { }
        }

        /// <summary>读公告。线程池里拿结果，切回 UI 线程再填列表。</summary>
        private void LoadNews()
        {
            // Clearing the cards and disabling refresh before the request keeps the button from
            // starting another load while one is pending.
            EmptyHint.Text = "正在读取情报…";
            EmptyHint.Visibility = Visibility.Visible;
            ListPanel.Children.Clear();
            BtnRefresh.IsEnabled = false;
            System.Threading.Tasks.Task
                .Run(() => CloudClient.Get("/news", CloudSession.Token, 8000))
                .ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Re-enabled before any outcome is checked, so refresh stays usable after
                    // failures and empty results.
                    BtnRefresh.IsEnabled = true;
                    try
                    {
                        var r = t.Result;
                        if (!r.Ok)
                        {
                            // Uses the server message when present, otherwise falls back to the
                            // HTTP status.
                            EmptyHint.Text = "读取失败：" + (r.Message ?? ("HTTP " + r.Status)) + "\n（服务端没开或网络不通时会出现）";
                            return;
                        }
                        // Entries arrive as loosely typed objects; anything that is not a
                        // dictionary is skipped below.
                        var list = r.Arr("news");
                        if (list == null || list.Count == 0)
                        {
                            EmptyHint.Text = "还没有发布的情报。";
                            CountText.Text = "";
                            return;
                        }
                        EmptyHint.Visibility = Visibility.Collapsed;
                        // Reset before the loop so a reload recounts read items rather than adding
                        // to the previous total.
                        _readCount = 0;
                        foreach (var o in list)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            int id = 0;
                            // A missing or unconvertible id stays 0. That skips the hidden check,
                            // so such an item is always shown.
                            try { id = Convert.ToInt32(d["id"]); } catch { }
                            if (id > 0 && NewsService.IsHidden(id)) continue;   // 这台机子删过不显示
                            ListPanel.Children.Add(BuildCard(d));
                            if (NewsService.IsRead(d)) _readCount++;
                        }
                        // Counts only the cards actually added, so locally hidden items are
                        // excluded from both numbers.
                        CountText.Text = "共 " + ListPanel.Children.Count + " 条 · 已读 " + _readCount;
                        // The server returned items, but every one was hidden on this machine.
                        if (ListPanel.Children.Count == 0)                   // 全是本机删过的
                        {
                            EmptyHint.Text = "公告已全部被你本机删除（只影响你自己显示，后台和其他账号不受影响）。";
                            EmptyHint.Visibility = Visibility.Visible;
                        }
                    }
                    catch (Exception ex)
                    {
                        EmptyHint.Text = "读取异常：" + ex.Message;
                    }
                })));
        }

        /// <summary>一条情报卡片：标题、时间、级别角标、正文、可选的图片和投票。</summary>
        private FrameworkElement BuildCard(Dictionary<string, object> d)
        {
            var title = Str(d, "title");
            var body = Str(d, "body");
            var level = Str(d, "level");
            var created = Str(d, "createdAt");
            // Level matching ignores case. Any other value, including a missing one, gets the
            // plain announcement badge in teal.
            bool mustread = string.Equals(level, "mustread", StringComparison.OrdinalIgnoreCase);
            bool force = string.Equals(level, "force", StringComparison.OrdinalIgnoreCase);
            bool warn = string.Equals(level, "warn", StringComparison.OrdinalIgnoreCase);
            string badge = mustread ? "必读" : (force ? "重要" : (warn ? "提醒" : "公告"));
            var badgeColor = mustread ? Color.FromRgb(158, 47, 47) : (force ? Color.FromRgb(200, 91, 91) : (warn ? Color.FromRgb(224, 138, 46) : Color.FromRgb(47, 125, 125)));

            var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 12), Margin = new Thickness(0, 0, 0, 10) };
            // Resource references, not fixed brushes, let later ApplyTheme calls recolour this
            // card.
            card.SetResourceReference(Border.BackgroundProperty, "WCardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "WCardBorder");

            var panel = new StackPanel();
            var headerGrid = new Grid();
            // Header columns: the title stretches, then read button, time and delete take only the
            // space they need.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Clipping and the title's ellipsis keep a long title from pushing the buttons off the
            // card.
            var left = new Grid { VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
            left.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            left.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var badgeRule = new Border { Background = new SolidColorBrush(badgeColor), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            badgeRule.Child = new TextBlock { Text = badge, Foreground = Brushes.White, FontSize = 10 };
            left.Children.Add(badgeRule);
            Grid.SetColumn(badgeRule, 0);
            var tbTitle = new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            tbTitle.SetResourceReference(TextBlock.ForegroundProperty, "WText");
            left.Children.Add(tbTitle);
            Grid.SetColumn(tbTitle, 1);
            Grid.SetColumn(left, 0);
            headerGrid.Children.Add(left);
            int newsId = 0;
            // With no usable id, newsId stays 0, and the read, hide and vote calls below all use
            // 0.
            try { newsId = Convert.ToInt32(d["id"]); } catch { }
            // Read state is checked once here to set the initial look; the click handlers re-check
            // it through the id.
            bool alreadyRead = NewsService.IsRead(d);
            var readBtn = new Button { Content = alreadyRead ? "已读" : "确认已读",
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                FontSize = 11, Padding = new Thickness(8, 0, 8, 0),
                Cursor = Cursors.Hand, IsEnabled = !alreadyRead, Opacity = alreadyRead ? 0.55 : 1,
                ToolTip = alreadyRead ? "已确认已读" : "确认后才会从红点里消失，也才能删除" };
            readBtn.SetResourceReference(Control.ForegroundProperty, alreadyRead ? "WSubText" : "WAccent");
            Grid.SetColumn(readBtn, 1);
            headerGrid.Children.Add(readBtn);
            var tbTime = new TextBlock { Text = ShortTime(created), FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            tbTime.SetResourceReference(TextBlock.ForegroundProperty, "WSubText");
            Grid.SetColumn(tbTime, 2);
            headerGrid.Children.Add(tbTime);
            // Delete is never disabled; until the item is read it only looks dimmed, and its click
            // handler enforces the rule.
            var del = new Button { Content = "删除", Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                FontSize = 11.5, Padding = new Thickness(4, 0, 4, 0), MinWidth = 36, Focusable = false,
                Cursor = alreadyRead ? Cursors.Hand : Cursors.Arrow, Opacity = alreadyRead ? 1 : .55,
                ToolTip = alreadyRead ? "只删除你本机的显示，不影响后台和其他账号" : "先确认已读，才能删除" };
            del.SetResourceReference(Control.ForegroundProperty, "WSubText");
            readBtn.Click += (s, e) =>
            {
                var wasRead = NewsService.IsRead(newsId);
                NewsService.MarkRead(newsId);
                // The wasRead check prevents double counting if the item was already marked read
                // elsewhere.
                if (!wasRead) _readCount++;
                readBtn.Content = "已读";
                readBtn.IsEnabled = false;
                readBtn.Opacity = 0.55;
                readBtn.SetResourceReference(Control.ForegroundProperty, "WSubText");
                del.Cursor = Cursors.Hand;
                del.Opacity = 1;
                del.ToolTip = "只删除你本机的显示，不影响后台和其他账号";
                // Only the count text is rewritten; the card is updated in place instead of
                // reloading the list.
                CountText.Text = "共 " + ListPanel.Children.Count + " 条 · 已读 " + _readCount;
            };
            del.Click += (s, e) =>
            {
                // This guard is what actually blocks deleting an unread item, since the button
                // stays clickable.
                if (!NewsService.IsRead(newsId)) return;
                NewsService.Hide(newsId);
                // Reloads the whole list from the server; the hidden id is then filtered out in
                // LoadNews.
                LoadNews();                 // 永久藏掉，重新读一下列表（列表里已没它）
            };
            Grid.SetColumn(del, 3);
            headerGrid.Children.Add(del);
            panel.Children.Add(headerGrid);

            if (!string.IsNullOrEmpty(body))
            {
                var tb = new TextBlock { Text = body, FontSize = 12.5, LineHeight = 21, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0) };
                tb.SetResourceReference(TextBlock.ForegroundProperty, "WBody");
                panel.Children.Add(tb);
            }

            var imageUrl = NewsService.ImageUrl(d);
            if (!string.IsNullOrEmpty(imageUrl))
            {
                try
                {
                    // Starts collapsed and is shown only when the bitmap arrives, so a failed load
                    // leaves no empty gap.
                    var img = new System.Windows.Controls.Image
                    {
                        MaxHeight = 320,
                        MaxWidth = 660,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        Margin = new System.Windows.Thickness(0, 10, 0, 0),
                        Visibility = System.Windows.Visibility.Collapsed
                    };
                    Start.Cloud.NewsImageLoader.LoadAsync(imageUrl,
                        bmp => { img.Source = bmp; img.Visibility = System.Windows.Visibility.Visible; },
                        ex => { });
                    panel.Children.Add(img);
                }
                catch { }
            }

            var votes = NewsService.VoteOptions(d);
            // Vote buttons appear only for exactly two options; any other count shows no voting
            // UI.
            if (votes.Count == 2)
            {
                // A negative value means no vote recorded here; otherwise it indexes the chosen
                // option for the prompt.
                int my = NewsService.MyVote(d);
                var tip = new TextBlock { Text = my >= 0 ? "你已选择「" + votes[my] + "」，可以改选：" : "请选择一项：",
                    FontSize = 11.5, Margin = new Thickness(0, 10, 0, 6) };
                tip.SetResourceReference(TextBlock.ForegroundProperty, "WAccent");
                panel.Children.Add(tip);
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
                for (int i = 0; i < votes.Count; i++)
                {
                    // Copied because the for-loop variable is shared by every closure created in
                    // the loop.
                    int choice = i;
                    bool sel = (my == i);
                    var btn = new Button { Content = votes[i], BorderThickness = new Thickness(1),
                        Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand,
                        FontSize = 12, FontWeight = FontWeights.SemiBold };
                    btn.SetResourceReference(Control.BackgroundProperty, sel ? "WVoteSelected" : "WVoteBg");
                    btn.SetResourceReference(Control.BorderBrushProperty, sel ? "WAccent" : "WVoteBorder");
                    btn.SetResourceReference(Control.ForegroundProperty, sel ? "WOnAccent" : "WText");
                    btn.Click += (s, e) =>
                    {
                        // Disabled while the request is in flight so one button cannot send
                        // overlapping votes.
                        btn.IsEnabled = false;
                        // The JSON body is built by concatenating the two integers.
                        var voteBody = "{\"newsId\":" + newsId + ",\"optionIndex\":" + choice + "}";
                        System.Threading.Tasks.Task
                            .Run(() => CloudClient.Post("/news/vote", voteBody, CloudSession.Token, 10000))
                            .ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
                            {
                                btn.IsEnabled = true;
                                var r = t.Result;
                                if (!r.Ok)
                                {
                                    MessageBox.Show("投票失败：" + (r.Message ?? ("HTTP " + r.Status)), "Start 情报", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    return;
                                }
                                // The vote is recorded locally only after the server accepts it,
                                // and then the window closes.
                                NewsService.SetVote(newsId, choice);     // 记一下这台机子投过
                                Close();
                            })));
                    };
                    row.Children.Add(btn);
                }
                panel.Children.Add(row);
            }

            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Current-year times show month-day and hour:minute; other years show the full date. Empty
        /// input gives an empty string, and unparseable input is returned as it came.
        /// </summary>
        private static string ShortTime(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return "";
                var dt = DateTime.Parse(s);
                return dt.Year == DateTime.Now.Year ? dt.ToString("MM-dd HH:mm") : dt.ToString("yyyy-MM-dd");
            }
            catch { return s ?? ""; }
        }

        /// <summary>
        /// Returns null, not an empty string, for a missing key or a null value; callers test with
        /// IsNullOrEmpty or string.Equals.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return (d != null && d.TryGetValue(key, out v) && v != null) ? v.ToString() : null;
        }
    }
}
