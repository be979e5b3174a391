/*
 * Implements a chat panel with three views: a group chat, a friends list with friend requests, and
 * one-to-one private chats, all backed by ChatService calls. A four-second timer drives Poll,
 * which refreshes whichever view is showing. Each load runs its service call on a worker task and
 * applies the reply on the UI thread through the Dispatcher. The loaders use busy flags so they
 * never overlap, and the identity, voice and private-chat replies compare a captured id or
 * sequence number so stale answers are dropped. Message elements take their colours from resource
 * keys that ApplyTheme rewrites, so existing bubbles follow theme changes. Images are staged and
 * compressed locally before upload, voice is recorded and later cached in a temp folder for
 * playback, and avatar changes reach the user's own messages through a tracked list of images.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Start.Cloud;
using Path = System.IO.Path;

namespace Start
{
    public partial class ChatPanel : UserControl
    {
        /// <summary>
        /// Polling timer, created on the first load and reused afterwards. It ticks every four
        /// seconds into Poll, and unloading only stops it.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// One-second timer used only while recording, to show the elapsed time and enforce the
        /// length cap.
        /// </summary>
        private DispatcherTimer _voiceTimer;
        /// <summary>
        /// Set while a group load is in flight. LoadChat, RecallMessage and BtnClear_Click return
        /// early while it is set, so group polls never overlap.
        /// </summary>
        private bool _busy;
        private bool _loadedOnce;
        /// <summary>
        /// Highest group message id shown so far. Incremental loads ask for messages after it and
        /// skip ids at or below it; zero means nothing has been loaded yet.
        /// </summary>
        private long _lastId;
        /// <summary>
        /// First row added below the viewport while the reader was scrolled up. The unread button
        /// jumps to it, and it is cleared once the reader reaches the bottom.
        /// </summary>
        private FrameworkElement _firstUnreadView;
        /// <summary>
        /// Index of a built-in avatar; _myAvatarUrl, when not empty, points to a custom uploaded
        /// picture instead.
        /// </summary>
        private int _myAvatar;
        private string _myAvatarUrl = "";
        /// <summary>
        /// Every Image showing the current user's avatar in group or private rows, so
        /// RefreshMyAvatarViews can swap the source in place after an avatar change. It is cleared
        /// whenever the group list is rebuilt.
        /// </summary>
        private readonly List<Image> _myAvatarViews = new List<Image>();
        /// <summary>
        /// Path of the image waiting in the input bar, or empty for none. _pendingImageTemporary
        /// marks a file this panel created and must delete.
        /// </summary>
        private string _pendingImagePath = "";
        private bool _pendingImageTemporary;
        /// <summary>
        /// Hard size limit, checked again on the staged file at send time: 2 * 1024 * 1024 =
        /// 2,097,152 bytes.
        /// </summary>
        private const long ChatImageMaxBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Compression target. An image at or under 700 * 1024 = 716,800 bytes whose longer side is
        /// within ChatImageMaxEdge is sent untouched.
        /// </summary>
        private const long ChatImageTargetBytes = 700 * 1024;
        private const int ChatImageMaxEdge = 1600;
        /// <summary>
        /// Decoded pixel budget. For example, 8000 x 6000 = 48,000,000 pixels is rejected before
        /// any resizing is tried.
        /// </summary>
        private const int ChatImageMaxPixels = 40000000;
        /// <summary>
        /// Send permission from the last snapshot. _isAdmin also counts the exec flag, while
        /// _chatAdmin below holds only the chat admin flag.
        /// </summary>
        private bool _enabled;
        private bool _isAdmin;
        private AppTheme _lastTheme;
        private bool _themeSubscribed;
        /// <summary>
        /// Account whose identity popup is open. Replies for any other account are dropped.
        /// </summary>
        private long _identityAccountId;
        private string _group = "Cdr.StArt内部交流";
        /// <summary>
        /// Last message count written to the status line. Starting at -1 makes the first load
        /// always write it.
        /// </summary>
        private int _lastCount = -1;

        /// <summary>
        /// Gates the friends tab, private chats and friend polling. _friendMode is true while
        /// either the friends list or a private chat is showing.
        /// </summary>
        private bool _canFriend;
        private bool _chatAdmin;
        private bool _friendMode;
        /// <summary>
        /// _friendsBusy and _privateBusy keep friend-list loads and private-chat loads from
        /// overlapping, as _busy does for the group.
        /// </summary>
        private bool _friendsBusy;
        private bool _privateBusy;
        /// <summary>
        /// Peer number to open in a private chat when the next friends load completes. -1 means
        /// none; 0 is a real value, used by StartOfficialChat.
        /// </summary>
        private int _pendingOpenNo = -1;
        private ChatFriend _currentFriend;
        private ChatFriend _remarkFriend;
        /// <summary>
        /// Highest private message id shown for _currentFriend. It is reset to 0 whenever the
        /// private pane opens or closes.
        /// </summary>
        private long _privateLastId;
        private readonly List<ChatFriend> _friends = new List<ChatFriend>();
        private readonly List<ChatFriendRequest> _requests = new List<ChatFriendRequest>();
        private VoiceRecorder _recorder;
        private bool _recording;
        private DateTime _recordStart;
        private System.Windows.Media.MediaPlayer _voicePlayer;
        /// <summary>
        /// Incremented on each play request. A download that finishes after a newer request sees a
        /// different value and does not play.
        /// </summary>
        private int _voiceSeq;
        /// <summary>
        /// Target of the friend action popup, captured when a sender's avatar is clicked.
        /// </summary>
        private int _actionNo;
        private string _actionLabel = "";
        private int _actionAvatar;
        private string _actionAvatarUrl = "";

        /// <summary>
        /// Wires up everything that does not depend on server data: the theme, popup anchors, the
        /// voice player's status messages, the input placeholder and paste handling. Server state
        /// arrives later, through the first load that ChatPanel_Loaded starts.
        /// </summary>
        public ChatPanel()
        {
            InitializeComponent();
            TextInputFix.Attach(this);
            ApplyTheme();
            // Recorded so OnGlobalTheme can ignore events that do not change the effective theme.
            _lastTheme = EffectiveTheme;
            AvatarPopup.PlacementTarget = BtnAvatar;
            EmojiPopup.PlacementTarget = BtnEmoji;
            BtnEmojiIcon.Source = PixelEmoji.Get(0);
            _voicePlayer = new System.Windows.Media.MediaPlayer();
            _voicePlayer.MediaOpened += delegate
            {
                if (_voicePlayer.NaturalDuration.HasTimeSpan)
                    ChatStatus.Text = "正在播放语音";
            };
            _voicePlayer.MediaFailed += delegate
            {
                ChatStatus.Text = "语音播放失败";
            };
            _voicePlayer.MediaEnded += delegate
            {
                ChatStatus.Text = "语音播放完成";
            };
            BuildAvatarChoices();
            BuildEmojiChoices();
            SetVoiceButton(false);
            ChatInput.TextChanged += delegate { UpdateInputPlaceholder(); };
            ChatInput.GotFocus += delegate { UpdateInputPlaceholder(); };
            ChatInput.LostFocus += delegate { UpdateInputPlaceholder(); };
            // Pastes are intercepted in two places. The DataObject pasting handler catches menu
            // and command pastes, and PreviewKeyDown catches Ctrl+V. Both send clipboard images to
            // StageClipboardImage instead of inserting text.
            DataObject.AddPastingHandler(ChatInput, ChatInput_Pasting);
            ChatInput.PreviewKeyDown += ChatInput_PreviewKeyDown;
            // Registers this input and its image handler with TextInputFix. ChatPanel_Loaded
            // repeats this, and Unloaded clears it only if it still points here.
            TextInputFix.ClipboardImageTarget = ChatInput;
            TextInputFix.ClipboardImagePaste = StageClipboardImage;
            // Each clip size matches the element's width and corner radius, so the rounded square
            // fits the avatar exactly.
            ApplyRoundedClip(MeAvatar, 40, 12);
            ApplyRoundedClip(IdentityAvatar, 46, 12);
            ApplyRoundedClip(PrivateAvatar, 34, 10);
            ApplyRoundedClip(FriendActionAvatar, 42, 11);
            FriendActionPopup.PlacementTarget = BtnFriends;
            RemarkPopup.PlacementTarget = BtnPrivateRemark;
            UpdateInputPlaceholder();
            Loaded += ChatPanel_Loaded;
            Unloaded += ChatPanel_Unloaded;
        }

        /// <summary>
        /// Uses the main instance's theme when one exists, otherwise the theme manager's global
        /// one.
        /// </summary>
        private static AppTheme EffectiveTheme
        {
            get
            {
                return ControlUI.MainInstance == null ? ThemeManager.CurrentTheme : ControlUI.MainInstance.ThemeNow;
            }
        }

        /// <summary>
        /// Handler for the global theme event. It compares against _lastTheme, so repeated
        /// notifications of the same theme do not rebuild every brush.
        /// </summary>
        private void OnGlobalTheme()
        {
            AppTheme current = EffectiveTheme;
            if (current != _lastTheme)
            {
                _lastTheme = current;
                ApplyTheme();
            }
        }

        /// <summary>
        /// Replaces the brush under every C-prefixed key in this control's Resources. Message
        /// elements bind to these keys with SetResourceReference, so bubbles, tabs and rows that
        /// are already built pick up the new colours without being rebuilt. Any exception is
        /// swallowed, so a theme switch cannot break the panel.
        /// </summary>
        internal void ApplyTheme()
        {
            try
            {
                // Both Dark and Black map to the dark palette; every other theme gets the light
                // one.
                UiThemePalette p = UiThemePalette.For(EffectiveTheme == AppTheme.Dark || EffectiveTheme == AppTheme.Black);
                System.Windows.ResourceDictionary r = Resources;
                r["CPanel"] = new SolidColorBrush(p.PanelBg);
                r["CCard"] = new SolidColorBrush(p.CardBg);
                r["CCardBorder"] = new SolidColorBrush(p.Dark ? Color.FromRgb(74, 74, 74) : p.CardBorder);
                r["CLine"] = new SolidColorBrush(p.CardBorder);
                r["CText"] = new SolidColorBrush(p.Text);
                r["CSub"] = new SolidColorBrush(p.SubText);
                r["CTeal"] = new SolidColorBrush(p.Accent);
                r["CMine"] = new SolidColorBrush(p.MineBubble);
                r["COther"] = new SolidColorBrush(p.OtherBubble);
                r["CMineBorder"] = new SolidColorBrush(p.MineBorder);
                r["COtherBorder"] = new SolidColorBrush(p.OtherBorder);
                r["CHover"] = new SolidColorBrush(p.Hover);
                r["CInputBar"] = new SolidColorBrush(p.WindowBg);
                r["CField"] = new SolidColorBrush(p.FieldBg);
                r["CFieldBorder"] = new SolidColorBrush(p.FieldBorder);
                r["CFieldDisabled"] = new SolidColorBrush(p.FieldDisabled);
                r["CInputText"] = new SolidColorBrush(p.InputText);
                r["CPopupBg"] = new SolidColorBrush(p.PopupBg);
                r["CPopupBorder"] = new SolidColorBrush(p.PopupBorder);
                r["CVoiceBg"] = new SolidColorBrush(p.VoiceBg);
                r["CVoiceBorder"] = new SolidColorBrush(p.VoiceBorder);
                r["CVoiceHover"] = new SolidColorBrush(p.VoiceHover);
                r["CNameMine"] = new SolidColorBrush(p.Dark ? Color.FromRgb(184, 230, 214) : Color.FromRgb(31, 91, 67));
                r["CNameOther"] = new SolidColorBrush(p.Dark ? Color.FromRgb(160, 168, 162) : Color.FromRgb(94, 107, 102));
                r["CAvatarBg"] = new SolidColorBrush(p.Dark ? Color.FromRgb(49, 49, 49) : Color.FromRgb(243, 245, 244));
                r["CAvatarBorder"] = new SolidColorBrush(p.Dark ? Color.FromRgb(70, 70, 70) : Color.FromRgb(214, 220, 218));
                r["CPermission"] = new SolidColorBrush(p.Permission);
                // White content on the accent colour, used by the play mark and the selected tab,
                // is the same in both palettes.
                r["COnAccent"] = Brushes.White;
                r["CGhost"] = new SolidColorBrush(p.GhostText);
                r["CTransparent"] = Brushes.Transparent;
                // Tabs also use resource references, but they are restyled here so their selection
                // state stays in step.
                UpdateChatTabs();
            }
            catch { }
        }

        /// <summary>
        /// Runs on every load, not just the first, because the panel can be unloaded and loaded
        /// again. The theme subscription, clipboard hook and timer are restored each time, while
        /// the first full load happens only once.
        /// </summary>
        private void ChatPanel_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_themeSubscribed)
            {
                ThemeManager.GlobalThemeChanged += OnGlobalTheme;
                _themeSubscribed = true;
            }
            ApplyTheme();
            TextInputFix.ClipboardImageTarget = ChatInput;
            TextInputFix.ClipboardImagePaste = StageClipboardImage;
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                _timer.Tick += delegate { Poll(); };
            }
            _timer.Start();
            if (!_loadedOnce)
            {
                _loadedOnce = true;
                // A reset load with manual status, so the user sees the sync message when the
                // panel first opens.
                LoadChat(true, true);
            }
        }

        /// <summary>
        /// Undoes what Loaded set up: it stops polling, unsubscribes from the theme event, cancels
        /// any recording and closes the player. The clipboard hook is cleared only when it still
        /// targets this input, so a panel that has since taken it keeps it.
        /// </summary>
        private void ChatPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_timer != null) _timer.Stop();
            if (_themeSubscribed)
            {
                ThemeManager.GlobalThemeChanged -= OnGlobalTheme;
                _themeSubscribed = false;
            }
            CancelVoice();
            try { if (_voicePlayer != null) _voicePlayer.Close(); } catch { }
            if (TextInputFix.ClipboardImageTarget == ChatInput)
            {
                TextInputFix.ClipboardImageTarget = null;
                TextInputFix.ClipboardImagePaste = null;
            }
        }

        /// <summary>
        /// Loads group messages and applies them on the UI thread. With reset it asks for
        /// everything (after 0) and rebuilds the list; otherwise it asks only for ids after _lastId
        /// and appends them. The scroll state is sampled before the request, so the reply can
        /// choose between keeping the reader's position, following to the bottom, or marking an
        /// unread point. manual makes the status line show progress and always repeat the count.
        /// </summary>
        private void LoadChat(bool reset, bool manual = false)
        {
            // _busy is cleared at the start of the reply, failures included, so a failed request
            // does not block later polls.
            if (_busy) return;
            _busy = true;
            // An empty list counts as being at the bottom, so the first load scrolls to the newest
            // message.
            bool wasAtBottom = _lastId == 0 || IsAtBottom();
            double keepOffset = MsgScroll.VerticalOffset;
            long after = reset ? 0 : _lastId;
            if (manual) ChatStatus.Text = "同步中…";
            // The service call runs on a worker thread. ContinueWith then posts the handling back
            // through the Dispatcher, because UI elements may only be touched on their own thread.
            Task.Run(() => ChatService.Load(after)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                _busy = false;
                ChatSnapshot s;
                // t.Result rethrows a worker exception wrapped in an AggregateException. Its
                // message is shown instead of letting the continuation fail.
                try { s = t.Result; }
                catch (Exception ex) { ChatStatus.Text = "读取异常：" + ex.Message; return; }
                if (!s.Ok)
                {
                    ChatStatus.Text = "读取失败：" + (s.Error ?? "网络不可达");
                    // The placeholder replaces only an empty list. Messages already shown stay
                    // visible when a later poll fails.
                    if (MsgPanel.Children.Count == 0)
                    {
                        ChatEmpty.Text = "暂时读不到交流消息";
                        ChatEmpty.Visibility = Visibility.Visible;
                    }
                    return;
                }
                int oldAvatar = _myAvatar;
                string oldAvatarUrl = _myAvatarUrl;
                _myAvatar = s.Avatar;
                _myAvatarUrl = s.AvatarUrl;
                _enabled = s.ChatEnabled;
                // _isAdmin (either flag) drives the permission text. _chatAdmin alone decides
                // avatar tooltips and the direct private chat option.
                _isAdmin = s.ChatAdmin || s.IsExec;
                _canFriend = s.CanFriend;
                _chatAdmin = s.ChatAdmin;
                UpdateChatTabs();
                // Without friend rights the group pane is forced, which also leaves any friends
                // list or private chat that was open.
                if (!_canFriend) ShowGroupPane();
                _group = string.IsNullOrEmpty(s.Group) ? "Cdr.StArt内部交流" : s.Group;
                GroupTitle.Text = _group;
                // Both the index and the URL are compared, so a new custom URL with the same index
                // still refreshes every tracked avatar image.
                bool avatarChanged = oldAvatar != _myAvatar || !string.Equals(oldAvatarUrl, _myAvatarUrl, StringComparison.Ordinal);
                MeAvatar.Source = PixelAvatar.Get(_myAvatar, _myAvatarUrl);
                if (avatarChanged) RefreshMyAvatarViews();
                MeName.Text = "我：" + s.Label;
                ApplyPermission(_enabled);
                int added = 0;
                FrameworkElement firstAdded = null;
                // A reset rebuild drops the tracked avatar images and the unread marker together
                // with the rows they belong to.
                if (reset)
                {
                    MsgPanel.Children.Clear();
                    _myAvatarViews.Clear();
                    _lastId = 0;
                    _firstUnreadView = null;
                }
                foreach (ChatMessage m in s.Messages)
                {
                    // Ids of zero or less are ignored. On incremental loads anything at or below
                    // _lastId is already shown, so a reply that repeats messages adds no
                    // duplicates. Example: with _lastId 120 and reply ids 119, 121 and 122, only
                    // 121 and 122 are added and _lastId ends at 122.
                    if (m.Id <= 0 || (!reset && m.Id <= _lastId)) continue;
                    FrameworkElement added_view = BuildMessage(m);
                    MsgPanel.Children.Add(added_view);
                    if (firstAdded == null) firstAdded = added_view;
                    if (m.Id > _lastId) _lastId = m.Id;
                    added++;
                }
                // Only the first batch that arrives while the reader is scrolled up becomes the
                // unread marker. Later batches keep it until the reader catches up.
                if (!reset && added > 0 && !wasAtBottom && _firstUnreadView == null)
                    _firstUnreadView = firstAdded;
                if (wasAtBottom) _firstUnreadView = null;
                ChatEmpty.Visibility = MsgPanel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (MsgPanel.Children.Count == 0) ChatEmpty.Text = "Cdr.StArt内部交流\n还没有人发言";
                int count = MsgPanel.Children.Count;
                // The count is written only when it changes, so routine polls do not overwrite
                // other status text such as send results, unless the load was manual.
                if (count != _lastCount) { _lastCount = count; ChatStatus.Text = count == 0 ? "" : "共 " + count + " 条"; }
                else if (manual) ChatStatus.Text = count == 0 ? "" : "共 " + count + " 条";
                if (added > 0)
                {
                    // A reset while scrolled up restores the old offset, a view at the bottom
                    // follows the new messages, and otherwise the position is left alone. Both
                    // scrolls run at Loaded priority, after the new rows are laid out and
                    // ScrollableHeight is current.
                    if (reset && !wasAtBottom)
                    {
                        double offset = keepOffset;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { MsgScroll.ScrollToVerticalOffset(offset); } catch { }
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                    else if (wasAtBottom)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { MsgScroll.ScrollToEnd(); } catch { }
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                }
                // The unread and bottom buttons are updated after layout for the same reason.
                Dispatcher.BeginInvoke(new Action(UpdateUnreadButtons), System.Windows.Threading.DispatcherPriority.Loaded);
            })));
        }

        /// <summary>
        /// Applies send permission to every input control. Send stays off while recording even with
        /// permission, and the tab buttons follow _canFriend rather than send permission.
        /// </summary>
        private void ApplyPermission(bool enabled)
        {
            _enabled = enabled;
            PermDot.SetResourceReference(Shape.FillProperty, enabled ? "CTeal" : "CGhost");
            PermText.Text = _isAdmin ? "内部管理员 · 可撤回其他账号消息" : (enabled ? "已开通 · 群聊发言" : "未开通 · 只读");
            // The read-only hint is hidden for admins even when sending is not enabled.
            PermissionHint.Visibility = enabled || _isAdmin ? Visibility.Collapsed : Visibility.Visible;
            BtnEmoji.IsEnabled = enabled;
            BtnImage.IsEnabled = enabled;
            BtnVoice.IsEnabled = enabled;
            BtnSend.IsEnabled = enabled && !_recording;
            BtnFriends.IsEnabled = _canFriend;
            BtnTabGroup.IsEnabled = _canFriend;
            UpdateChatTabs();
            ChatInput.IsEnabled = enabled;
            ChatInput.SetResourceReference(Control.BackgroundProperty, enabled ? "CTransparent" : "CFieldDisabled");
            ChatInput.ToolTip = enabled ? "Enter 发送，Shift+Enter 换行" : "暂无发言权限，只能查看群聊";
        }

        /// <summary>
        /// Square clip with rounded corners. size must match the element's width and height, or the
        /// picture is cut off or left unclipped at the edges.
        /// </summary>
        private static void ApplyRoundedClip(FrameworkElement el, double size, double radius)
        {
            el.Clip = new RectangleGeometry(new Rect(0, 0, size, size), radius, radius);
        }

        /// <summary>
        /// Computes the avatar image once and assigns it to the header and to each tracked message
        /// image, skipping null entries.
        /// </summary>
        private void RefreshMyAvatarViews()
        {
            ImageSource src = PixelAvatar.Get(_myAvatar, _myAvatarUrl);
            MeAvatar.Source = src;
            foreach (Image img in _myAvatarViews)
                if (img != null) img.Source = src;
        }

        /// <summary>
        /// Builds one group message row: an avatar, then a bubble holding a header (name, role tag,
        /// time, optional recall button) and the content. Own messages put the bubble before the
        /// avatar and align it right; others put the avatar first. Bubble colours are resource
        /// references, so ApplyTheme recolours rows that are already built.
        /// </summary>
        private FrameworkElement BuildMessage(ChatMessage m)
        {
            Border avatar = new Border
            {
                Width = 40, Height = 40,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Margin = new Thickness(3, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Top,
                ClipToBounds = true
            };
            bool hasUrl = !string.IsNullOrEmpty(m.AvatarUrl);
            Image img = new Image { Width = 40, Height = 40, Stretch = Stretch.Uniform,
                Source = PixelAvatar.Get(m.Avatar, m.AvatarUrl), SnapsToDevicePixels = true,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Built-in avatars are pixel art and stay crisp with nearest-neighbour scaling.
            // Uploaded pictures get smooth scaling.
            RenderOptions.SetBitmapScalingMode(img, hasUrl ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            avatar.Child = img;
            ApplyRoundedClip(avatar, 40, 12);
            // Tracked so a later avatar change updates this row too.
            if (m.Mine) _myAvatarViews.Add(img);
            // Avatar clicks follow a fixed order: friend actions when allowed, else the direct
            // official chat, else the identity popup. With friend actions enabled, the identity
            // popup moves to the right mouse button, and only when the account id is positive.
            if (m.CanFriend)
            {
                avatar.Cursor = Cursors.Hand;
                avatar.ToolTip = m.CanViewIdentity && m.AccountId > 0
                    ? (_chatAdmin ? "点击直接私聊 · 右键查看身份" : "点击加好友或私聊 · 右键查看身份")
                    : (_chatAdmin ? "点击直接私聊" : "点击加好友或私聊");
                avatar.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    ShowFriendAction(m.No, m.Label, m.Avatar, m.AvatarUrl);
                };
                if (m.CanViewIdentity && m.AccountId > 0)
                    avatar.MouseRightButtonUp += (s, e) =>
                    {
                        e.Handled = true;
                        ShowIdentity(m);
                    };
            }
            else if (m.CanDirectOfficial)
            {
                avatar.Cursor = Cursors.Hand;
                avatar.ToolTip = "点击私信 Start执行官";
                avatar.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    StartOfficialChat();
                };
            }
            else if (m.CanViewIdentity && m.AccountId > 0)
            {
                avatar.Cursor = Cursors.Hand;
                avatar.ToolTip = "点击查看成员身份";
                avatar.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    ShowIdentity(m);
                };
            }
            // The first tag comes from comparing the sender label with one fixed label. Any other
            // sender with the admin flag gets the admin tag.
            string identity = m.Label == "Start执行官" ? "  ·  官方" : (m.IsAdmin ? "  ·  管理员" : "");
            TextBlock name = new TextBlock { Text = m.Label + identity + "  " + ShortTime(m.CreatedAt), FontSize = 9.5, VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.ForegroundProperty, m.Mine ? "CNameMine" : "CNameOther");

            Grid header = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(name);
            if (m.CanRecall)
            {
                Button recall = new Button { Content = "撤回", Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 9.5,
                    Padding = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand, FocusVisualStyle = null, VerticalAlignment = VerticalAlignment.Center };
                recall.SetResourceReference(Control.ForegroundProperty, "CSub");
                // The closure keeps this message's id. RecallMessage asks the user to confirm
                // before calling the server.
                recall.Click += delegate { RecallMessage(m.Id); };
                Grid.SetColumn(recall, 1);
                header.Children.Add(recall);
            }
            header.HorizontalAlignment = m.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;

            StackPanel body = new StackPanel();
            body.Children.Add(header);
            // A missing kind is treated as text. Image or voice messages without a media URL also
            // fall back to text.
            string kind = m.Kind ?? "text";
            if (kind == "image" && !string.IsNullOrEmpty(m.MediaUrl))
            {
                Image pic = new Image { MaxWidth = 240, MaxHeight = 220, Stretch = Stretch.Uniform };
                try
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    // Relative media paths are made absolute against the configured server. A bad
                    // URI leaves the picture empty instead of dropping the message.
                    bi.UriSource = new Uri(AbsUrl(m.MediaUrl));
                    // OnLoad caches the whole image in memory once it has loaded.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    pic.Source = bi;
                }
                catch { pic.Source = null; }
                Border wrap = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand,
                    ToolTip = "点击查看或保存图片", Child = pic };
                wrap.SetResourceReference(Border.BackgroundProperty, "CField");
                wrap.SetResourceReference(Border.BorderBrushProperty, "CFieldBorder");
                wrap.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    // Marking the event handled stops the click from reaching handlers further up
                    // the tree.
                    OpenImageViewer(AbsUrl(m.MediaUrl), m.MediaName);
                };
                body.Children.Add(wrap);
                if (!string.IsNullOrEmpty(m.Text))
                {
                    TextBlock cap = new TextBlock { Text = m.Text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) };
                    cap.SetResourceReference(TextBlock.ForegroundProperty, "CText");
                    body.Children.Add(cap);
                }
            }
            else if (kind == "voice" && !string.IsNullOrEmpty(m.MediaUrl))
            {
                body.Children.Add(BuildVoiceBubble(m));
            }
            else
            {
                body.Children.Add(BuildRichText(m.Text));
            }

            Border bubble = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(m.Mine ? 12 : 12),
                Padding = new Thickness(10, 7, 10, 8),
                MaxWidth = 270,
                HorizontalAlignment = m.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Child = body
            };
            bubble.SetResourceReference(Border.BackgroundProperty, m.Mine ? "CMine" : "COther");
            bubble.SetResourceReference(Border.BorderBrushProperty, m.Mine ? "CMineBorder" : "COtherBorder");

            // Three columns: auto, star, auto. The star column takes the free width, and the
            // bubble's alignment inside it pushes own messages right and others left.
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (m.Mine)
            {
                Grid.SetColumn(bubble, 1); Grid.SetColumn(avatar, 2);
                row.Children.Add(bubble); row.Children.Add(avatar);
            }
            else
            {
                Grid.SetColumn(avatar, 0); Grid.SetColumn(bubble, 1);
                row.Children.Add(avatar); row.Children.Add(bubble);
            }
            return row;
        }

        /// <summary>
        /// Returns a panel whose pill plays the voice on left click and offers transcription from
        /// its context menu. The transcript line below it stays collapsed until a transcription is
        /// requested. The duration shown comes from the message, not from the audio file.
        /// </summary>
        private FrameworkElement BuildVoiceBubble(ChatMessage m)
        {
            // 语音会话的自绘播放条：圆按钮 + 波纹 + 时长。气泡本身承担点击播放。
            StackPanel panel = new StackPanel { MaxWidth = 280, HorizontalAlignment = m.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left };
            Border pill = new Border
            {
                MinWidth = 126, CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1), Padding = new Thickness(8, 5, 13, 5),
                Cursor = Cursors.Hand, ToolTip = "点击播放语音，右键转文字",
                HorizontalAlignment = m.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            pill.SetResourceReference(Border.BackgroundProperty, "CVoiceBg");
            pill.SetResourceReference(Border.BorderBrushProperty, "CVoiceBorder");
            Grid rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // 圆按钮
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // 波纹
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // 时长
            // 圆形播放按钮。
            Border circle = new Border { Width = 27, Height = 27, CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Center };
            circle.SetResourceReference(Border.BackgroundProperty, "CTeal");
            Polygon playMark = new Polygon
            {
                Points = new PointCollection { new System.Windows.Point(1, 1), new Point(10, 6), new Point(1, 11) },
                Width = 11, Height = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(1, 0, 0, 0)
            };
            playMark.SetResourceReference(Shape.FillProperty, "COnAccent");
            circle.Child = playMark;
            rowGrid.Children.Add(circle);
            // 波纹条
            StackPanel wave = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 9, 0) };
            // Fixed bar heights draw the same decorative wave for every message; it does not
            // reflect the recording.
            double[] heights = { 6, 11, 17, 9, 13, 7 };
            foreach (double h in heights)
            {
                Border bar = new Border { Width = 2, Height = h, CornerRadius = new CornerRadius(1), Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
                bar.SetResourceReference(Border.BackgroundProperty, "CTeal");
                bar.Opacity = 0.8;
                wave.Children.Add(bar);
            }
            Grid.SetColumn(wave, 1);
            rowGrid.Children.Add(wave);
            // 时长
            TextBlock dur = new TextBlock
            {
                Text = FmtDuration(m.Duration),
                FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, MinWidth = 27
            };
            dur.SetResourceReference(TextBlock.ForegroundProperty, "CNameMine");
            Grid.SetColumn(dur, 2);
            rowGrid.Children.Add(dur);
            pill.Child = rowGrid;
            // Hover swaps the resource key instead of setting a brush, so the hover colour also
            // follows theme changes.
            pill.MouseEnter += (s, e) => { pill.SetResourceReference(Border.BackgroundProperty, "CVoiceHover"); };
            pill.MouseLeave += (s, e) => { pill.SetResourceReference(Border.BackgroundProperty, "CVoiceBg"); };
            pill.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                // The message id doubles as the cache key for the downloaded file.
                PlayVoice(AbsUrl(m.MediaUrl), m.Id);
            };
            // 转写文字：默认隐藏，转写后在气泡下方展开。
            TextBlock transcript = new TextBlock
            {
                FontSize = 10.5,
                LineHeight = 16,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 3, 2, 0),
                Visibility = System.Windows.Visibility.Collapsed
            };
            transcript.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
            ContextMenu menu = new ContextMenu();
            MenuItem toText = new MenuItem { Header = "语音转文字" };
            // The raw media URL is passed on; TranscribeVoice makes it absolute and extracts the
            // media id itself.
            toText.Click += delegate { TranscribeVoice(m.MediaUrl, transcript); };
            menu.Items.Add(toText);
            pill.ContextMenu = menu;
            panel.Children.Add(pill);
            panel.Children.Add(transcript);
            return panel;
        }

        /// <summary>
        /// Takes the last path segment of a URL after removing any query. Example:
        /// "/media/a1b2?token=x" gives "a1b2". A string without "/" comes back whole, and null or
        /// empty gives "".
        /// </summary>
        private static string MediaIdFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            string clean = url;
            int q = clean.IndexOf('?');
            if (q >= 0) clean = clean.Substring(0, q);
            int slash = clean.LastIndexOf('/');
            return slash < 0 ? clean : clean.Substring(slash + 1);
        }

        /// <summary>
        /// Sends the voice media id for transcription and writes the result under the bubble. Ids
        /// shorter than 16 characters are rejected locally, without a request. The target TextBlock
        /// belongs to one bubble, so transcriptions of different messages each write to their own
        /// line.
        /// </summary>
        private void TranscribeVoice(string url, TextBlock target)
        {
            string mediaId = MediaIdFromUrl(AbsUrl(url));
            target.Visibility = System.Windows.Visibility.Visible;
            if (mediaId.Length < 16)
            {
                target.Text = "语音编号无效";
                return;
            }
            target.Text = "正在转写…";
            ChatStatus.Text = "正在转写语音…";
            Task.Run(() => ChatService.Transcribe(mediaId)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                CloudClient.Resp r;
                try { r = t.Result; }
                catch (Exception ex) { target.Text = "转写失败：" + ex.Message; ChatStatus.Text = "语音转文字失败"; return; }
                if (!r.Ok)
                {
                    target.Text = "转写失败：" + (r.Message ?? ("HTTP " + r.Status));
                    ChatStatus.Text = "语音转文字失败";
                    return;
                }
                string text = r.Get("text") ?? "";
                // A result of only whitespace counts as nothing recognised.
                target.Text = string.IsNullOrEmpty(text.Trim()) ? "未识别到文字" : text.Trim();
                ChatStatus.Text = "语音转文字完成";
            })));
        }

        /// <summary>
        /// Splits text into plain runs and inline emoji images. Each pass asks PixelEmoji for the
        /// next emoji at or after start, and consumed is the number of plain characters before it.
        /// Those characters become a Run, the emoji's characters become an 18 px image, and start
        /// moves past both. Example: two letters followed by one emoji give consumed 2, a Run of
        /// those letters, then one image.
        /// </summary>
        private TextBlock BuildRichText(string text)
        {
            // 图片文字混排：用 InlineUIContainer 内嵌表情图，消息里按编号落到对应的图。
            TextBlock tb = new TextBlock { FontSize = 12, LineHeight = 18, TextWrapping = TextWrapping.Wrap };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "CText");
            string src = text ?? "";
            int start = 0;
            while (start < src.Length)
            {
                int consumed;
                int idx = PixelEmoji.IndexOfChar(src, start, out consumed);
                // When there is no further match, or a negative count, the loop ends and the rest
                // of the text becomes one run.
                if (idx < 0 || consumed < 0)
                {
                    tb.Inlines.Add(new Run(src.Substring(start)));
                    break;
                }
                if (consumed > 0)
                    tb.Inlines.Add(new Run(src.Substring(start, consumed)));
                string emoji = PixelEmoji.Chars[idx];
                // A match that would extend past the end of the text gets no image.
                if (start + consumed + emoji.Length > src.Length) emoji = "";
                if (emoji.Length > 0)
                {
                    Image img = new Image
                    {
                        Width = 18, Height = 18, Stretch = Stretch.Uniform,
                        Source = PixelEmoji.Get(idx), SnapsToDevicePixels = true,
                        Margin = new Thickness(1, 0, 1, 0)
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    InlineUIContainer container = new InlineUIContainer(img) { BaselineAlignment = BaselineAlignment.Center };
                    tb.Inlines.Add(container);
                }
                start += consumed + Math.Max(0, emoji.Length);
            }
            // Empty or null text still yields a TextBlock with one empty run.
            if (tb.Inlines.Count == 0)
                tb.Inlines.Add(new Run(src));
            return tb;
        }

        /// <summary>
        /// Opens the image viewer modally, centred on the owning window when there is one. Failures
        /// go to the status line.
        /// </summary>
        private void OpenImageViewer(string url, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return;
                ImageViewerWindow w = new ImageViewerWindow(url, name);
                Window owner = Window.GetWindow(this);
                if (owner != null)
                {
                    w.Owner = owner;
                    w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                w.ShowDialog();
            }
            catch (Exception ex)
            {
                ChatStatus.Text = "打开图片失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Shows the identity popup at once with what the message carries, then fills in details
        /// from the server. _identityAccountId is set before the request and compared in the reply,
        /// so if another identity is opened meanwhile, the older reply is discarded.
        /// </summary>
        private void ShowIdentity(ChatMessage m)
        {
            if (m == null || m.AccountId <= 0) return;
            _identityAccountId = m.AccountId;
            IdentityAvatar.Source = PixelAvatar.Get(m.Avatar, m.AvatarUrl);
            IdentityName.Text = m.Label;
            IdentitySub.Text = (m.IsAdmin ? "管理员" : "普通成员") + " · 群编号 " + m.No;
            IdentityRows.Children.Clear();
            IdentityNote.Text = "正在读取身份…";
            IdentityPopup.IsOpen = true;
            long accountId = m.AccountId;
            Task.Run(() => ChatService.LoadIdentity(accountId))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_identityAccountId != accountId) return;
                    ChatIdentity identity;
                    try { identity = t.Result; } catch (Exception ex) { IdentityNote.Text = "读取失败：" + ex.Message; return; }
                    if (identity == null || !identity.Ok) { IdentityNote.Text = "读取失败：" + (identity == null ? "无返回" : (identity.Error ?? "没有权限")); return; }
                    IdentityName.Text = string.IsNullOrEmpty(identity.Nickname) ? identity.Label : identity.Nickname;
                    // The built-in avatar index still comes from the message; only a custom URL
                    // from the reply replaces the picture.
                    if (!string.IsNullOrEmpty(identity.AvatarUrl))
                        IdentityAvatar.Source = PixelAvatar.Get(m.Avatar, identity.AvatarUrl);
                    IdentitySub.Text = (string.IsNullOrEmpty(identity.RoleText) ? "未设置属性" : identity.RoleText) + " · " + identity.Label;
                    IdentityRows.Children.Clear();
                    // Rows are added in a fixed order, and AddIdentityRow shows a dash for empty
                    // values, so the layout is the same for every account.
                    AddIdentityRow("手机号", identity.Phone);
                    AddIdentityRow("群编号", identity.Label);
                    AddIdentityRow("属性", identity.RoleText);
                    AddIdentityRow("地区", identity.Location);
                    AddIdentityRow("联系方式", identity.Contact);
                    AddIdentityRow("套餐", identity.PlanText);
                    AddIdentityRow("到期", identity.ExpText);
                    AddIdentityRow("状态", identity.StatusText);
                    AddIdentityRow("注册时间", identity.CreatedAt);
                    IdentityNote.Text = "仅管理员和执行官可见；普通成员仍只能看到匿名编号。";
                }), null));
        }

        private void AddIdentityRow(string label, string value)
        {
            if (string.IsNullOrEmpty(value)) value = "—";
            Grid row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // A fixed 58 px label column keeps values aligned across rows; long values wrap in the
            // star column.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock key = new TextBlock { Text = label, FontSize = 10, VerticalAlignment = VerticalAlignment.Top };
            key.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
            TextBlock val = new TextBlock { Text = value, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top };
            val.SetResourceReference(TextBlock.ForegroundProperty, "CText");
            Grid.SetColumn(key, 0); Grid.SetColumn(val, 1);
            row.Children.Add(key); row.Children.Add(val);
            IdentityRows.Children.Add(row);
        }

        private void IdentityClose_Click(object sender, RoutedEventArgs e)
        {
            IdentityPopup.IsOpen = false;
        }

        /// <summary>
        /// Rounds to whole seconds and formats minutes:seconds with two-digit seconds. Example:
        /// 75.4 rounds to 75 and shows as "1:15"; zero or a negative value shows "0:00".
        /// </summary>
        private static string FmtDuration(double seconds)
        {
            int s = (int)Math.Round(seconds <= 0 ? 0 : seconds);
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        /// <summary>
        /// Leaves http and https URLs unchanged and joins any other path to the scheme, host and
        /// port of CloudConfig.BaseUrl, dropping the base's own path. Example: a base ending in
        /// "/api" with the path "media/7" gives the base origin plus "/media/7". If the base URL
        /// cannot be parsed, the path is returned unchanged.
        /// </summary>
        private static string AbsUrl(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return path;
            try
            {
                Uri u = new Uri(CloudConfig.BaseUrl);
                return u.GetLeftPart(UriPartial.Authority) + (path.StartsWith("/") ? path : "/" + path);
            }
            catch { return path; }
        }

        /// <summary>
        /// Plays a voice message, downloading it once into a temp cache. A cached file plays
        /// immediately. Otherwise the download runs on a worker, and the reply checks the sequence
        /// number: if another voice was clicked meanwhile, this older download is kept in the cache
        /// but not played.
        /// </summary>
        private void PlayVoice(string url, long id)
        {
            if (string.IsNullOrEmpty(url)) return;
            int seq = ++_voiceSeq;
            string local = VoiceCacheFile(id);
            if (System.IO.File.Exists(local)) { PlayVoiceFile(local); return; }
            ChatStatus.Text = "正在加载语音…";
            Task.Run(() => DownloadVoice(url, local)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (seq != _voiceSeq) return;
                // A faulted task and a missing file after download both count as failure; the
                // exception itself is not shown.
                if (t.IsFaulted || !System.IO.File.Exists(local))
                {
                    ChatStatus.Text = "语音播放失败";
                    return;
                }
                PlayVoiceFile(local);
            })));
        }

        /// <summary>
        /// One cache file per message id, in a StartVoice folder under the temp path; id 42 becomes
        /// voice_42.wav.
        /// </summary>
        private static string VoiceCacheFile(long id)
        {
            return System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StartVoice"), "voice_" + id + ".wav");
        }

        /// <summary>
        /// Downloads into a ".part" file and moves it to the final name only when complete, so a
        /// cached file is never half-written. Files under 512 bytes are treated as empty and
        /// rejected. On any failure the part file is removed and the exception is rethrown, so
        /// PlayVoice sees a faulted task.
        /// </summary>
        private static void DownloadVoice(string url, string local)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(local));
            string temp = local + ".part";
            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 15000;
                req.ReadWriteTimeout = 20000;
                req.UserAgent = "StartPlugin/26";
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (System.IO.Stream stream = resp.GetResponseStream())
                using (System.IO.FileStream fs = System.IO.File.Create(temp))
                    if (stream != null) stream.CopyTo(fs);
                if (new System.IO.FileInfo(temp).Length < 512) throw new System.IO.IOException("语音文件为空");
                // File.Move fails when the target exists, so a file from an earlier download is
                // removed first.
                if (System.IO.File.Exists(local)) System.IO.File.Delete(local);
                System.IO.File.Move(temp, local);
            }
            catch
            {
                try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Stops whatever is playing before opening the new file, so only one voice plays at a
        /// time. The MediaOpened, MediaFailed and MediaEnded handlers set in the constructor then
        /// report progress.
        /// </summary>
        private void PlayVoiceFile(string path)
        {
            try
            {
                _voicePlayer.Stop();
                _voicePlayer.Open(new Uri(path));
                _voicePlayer.Play();
                ChatStatus.Text = "正在播放语音";
            }
            catch { ChatStatus.Text = "语音播放失败"; }
        }

        /// <summary>
        /// Asks for confirmation, recalls the message on the server and then reloads the whole list
        /// so the recalled row disappears. Skipped while a group load is running and for ids of
        /// zero or less.
        /// </summary>
        private void RecallMessage(long id)
        {
            if (_busy || id <= 0) return;
            if (MessageBox.Show("撤回这条消息？", "Cdr.StArt内部交流", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            ChatStatus.Text = "撤回中…";
            Task.Run(() => ChatService.Recall(id)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                CloudClient.Resp r;
                try { r = t.Result; } catch (Exception ex) { ChatStatus.Text = "撤回失败：" + ex.Message; return; }
                if (!r.Ok) { ChatStatus.Text = "撤回失败：" + (r.Message ?? ("HTTP " + r.Status)); return; }
                ChatStatus.Text = "已撤回";
                LoadChat(true, true);
            })));
        }

        /// <summary>
        /// Anything within 40 px of the end counts as the bottom. Example: with ScrollableHeight
        /// 1000, an offset of 965 counts and 950 does not. Errors also count as the bottom.
        /// </summary>
        private bool IsAtBottom()
        {
            try { return MsgScroll.VerticalOffset >= MsgScroll.ScrollableHeight - 40; }
            catch { return true; }
        }

        /// <summary>
        /// The unread button is active only while an unread marker exists. The bottom button is
        /// active only when there is more than 8 px to scroll and the view is not already at the
        /// bottom. Disabled buttons are dimmed to opacity 0.38.
        /// </summary>
        private void UpdateUnreadButtons()
        {
            try
            {
                bool hasUnreadTarget = _firstUnreadView != null;
                BtnUnread.IsEnabled = hasUnreadTarget;
                BtnUnread.Opacity = hasUnreadTarget ? 1 : 0.38;
                bool hasScrollRange = MsgScroll.ScrollableHeight > 8;
                bool canGoBottom = hasScrollRange && !IsAtBottom();
                BtnBottom.IsEnabled = canGoBottom;
                BtnBottom.Opacity = canGoBottom ? 1 : 0.38;
            }
            catch { }
        }

        private void MsgScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                // Scrolling down to the bottom counts as reading the new messages. Because of the
                // 8 px test, a list too short to scroll does not clear the marker.
                if (MsgScroll.ScrollableHeight > 8 && IsAtBottom() && _firstUnreadView != null)
                    _firstUnreadView = null;
                UpdateUnreadButtons();
            }
            catch { }
        }

        private void BtnUnread_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_firstUnreadView == null) return;
                // BringIntoView makes the enclosing ScrollViewer scroll until the first unread row
                // is visible, and the marker is then used up.
                _firstUnreadView.BringIntoView();
                _firstUnreadView = null;
                UpdateUnreadButtons();
            }
            catch { }
        }

        private void BtnBottom_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MsgScroll.ScrollToEnd();
                _firstUnreadView = null;
                UpdateUnreadButtons();
            }
            catch { }
        }

        /// <summary>
        /// Timer tick. An open private chat is refreshed on its own, and a visible friends list is
        /// refreshed alone. Otherwise the group loads incrementally and, with friend rights, the
        /// friends list is reloaded too so the badge counts stay current.
        /// </summary>
        private void Poll()
        {
            if (PrivatePane.Visibility == Visibility.Visible && _currentFriend != null)
            {
                LoadPrivate(false);
                return;
            }
            if (_friendMode)
            {
                LoadFriends(false);
                return;
            }
            LoadChat(false, false);
            if (_canFriend) LoadFriends(true);
        }

        /// <summary>
        /// Switches to the group view and discards private chat state, including its rows and last
        /// id, so reopening a chat starts with a full load.
        /// </summary>
        private void ShowGroupPane()
        {
            _friendMode = false;
            _currentFriend = null;
            GroupPane.Visibility = Visibility.Visible;
            FriendsPane.Visibility = Visibility.Collapsed;
            PrivatePane.Visibility = Visibility.Collapsed;
            BtnClear.Visibility = Visibility.Visible;
            PrivatePanel.Children.Clear();
            _privateLastId = 0;
            UpdateChatTabs();
        }

        /// <summary>
        /// Shows the friends list and starts a load; a pending open request in _pendingOpenNo is
        /// picked up when that load completes.
        /// </summary>
        private void ShowFriendsPane()
        {
            _friendMode = true;
            _currentFriend = null;
            GroupPane.Visibility = Visibility.Collapsed;
            PrivatePane.Visibility = Visibility.Collapsed;
            FriendsPane.Visibility = Visibility.Visible;
            BtnClear.Visibility = Visibility.Collapsed;
            FriendActionPopup.IsOpen = false;
            UpdateChatTabs();
            LoadFriends(false);
        }

        private void BtnTabGroup_Click(object sender, RoutedEventArgs e)
        {
            if (!_canFriend) return;
            ShowGroupPane();
        }

        /// <summary>
        /// The friends tab button doubles as a back button while a private chat is open.
        /// </summary>
        private void BtnFriends_Click(object sender, RoutedEventArgs e)
        {
            if (!_canFriend) return;
            if (PrivatePane.Visibility == Visibility.Visible)
                ClosePrivate();
            else
                ShowFriendsPane();
        }

        /// <summary>
        /// Shows the tab bar only with friend rights and no private chat open, and shifts the group
        /// and friends panes down 47 px to make room for it. Returns early while any of the named
        /// elements is not yet available.
        /// </summary>
        private void UpdateChatTabs()
        {
            if (ChatSwitchBar == null || GroupPane == null || FriendsPane == null || PrivatePane == null) return;
            bool privateOpen = PrivatePane.Visibility == Visibility.Visible;
            bool visible = _canFriend && !privateOpen;
            ChatSwitchBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            Thickness paneMargin = visible ? new Thickness(0, 47, 0, 0) : new Thickness(0);
            GroupPane.Margin = paneMargin;
            FriendsPane.Margin = paneMargin;
            PrivatePane.Margin = new Thickness(0);
            // The group tab counts as selected whenever the friends tab does not, including while
            // a private chat is open.
            bool friendsSelected = _friendMode && !privateOpen;
            StyleChatTab(BtnTabGroup, !friendsSelected);
            StyleChatTab(BtnFriends, friendsSelected);
        }

        private void StyleChatTab(Button tab, bool selected)
        {
            if (tab == null) return;
            tab.SetResourceReference(Control.BackgroundProperty, selected ? "CTeal" : "CTransparent");
            tab.SetResourceReference(Control.ForegroundProperty, selected ? "COnAccent" : "CSub");
            tab.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// Fully reloads the open private chat if there is one, otherwise the friends list.
        /// </summary>
        private void BtnFriendRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (PrivatePane.Visibility == Visibility.Visible && _currentFriend != null)
                LoadPrivate(true);
            else
                LoadFriends(true);
        }

        /// <summary>
        /// Linear search by peer number over the last loaded list. It returns null when that peer
        /// is not a friend or no list has loaded yet.
        /// </summary>
        private ChatFriend FindFriendByNo(int no)
        {
            foreach (ChatFriend f in _friends)
                if (f.PeerNo == no) return f;
            return null;
        }

        private ChatFriendRequest FindRequestByNo(int no)
        {
            foreach (ChatFriendRequest q in _requests)
                if (q.PeerNo == no) return q;
            return null;
        }

        /// <summary>
        /// Reloads friends and requests, replacing both lists entirely, then redraws the list and
        /// the badge. If a private chat is open, its friend object is swapped for the fresh one
        /// with the same peer number and the header is redrawn. Finally any pending open request is
        /// handled. It is read when the reply arrives, so a load already running when the request
        /// was set also handles it.
        /// </summary>
        private void LoadFriends(bool manual)
        {
            if (_friendsBusy || !_canFriend) return;
            _friendsBusy = true;
            if (manual) FriendSummary.Text = "正在刷新好友…";
            Task.Run(() => ChatService.LoadFriends())
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    _friendsBusy = false;
                    ChatFriendsSnapshot s;
                    try { s = t.Result; }
                    catch (Exception ex) { FriendSummary.Text = "好友读取失败：" + ex.Message; return; }
                    if (!s.Ok)
                    {
                        FriendSummary.Text = "好友读取失败：" + (s.Error ?? "网络不可达");
                        return;
                    }
                    _friends.Clear();
                    _friends.AddRange(s.Friends);
                    _requests.Clear();
                    _requests.AddRange(s.Requests);
                    int incoming = 0;
                    foreach (ChatFriendRequest q in _requests)
                        if (q.Incoming) incoming++;
                    // Only incoming requests are counted. Example: 3 friends and 2 incoming
                    // requests give the friend count followed by the request count, while 0
                    // incoming shows the friend count alone.
                    FriendSummary.Text = _friends.Count + " 位好友" + (incoming > 0 ? " · " + incoming + " 条申请" : "");
                    RenderFriendList();
                    RefreshFriendBadge();
                    if (_currentFriend != null)
                    {
                        ChatFriend current = FindFriendByNo(_currentFriend.PeerNo);
                        if (current != null) _currentFriend = current;
                        UpdatePrivateHeader();
                    }
                    if (_pendingOpenNo >= 0)
                    {
                        int no = _pendingOpenNo;
                        _pendingOpenNo = -1;
                        ChatFriend target = FindFriendByNo(no);
                        if (target != null) OpenPrivate(target);
                    }
                }), null));
        }

        /// <summary>
        /// The badge total is incoming requests plus each friend's unread count, with each count
        /// capped at 99 before summing. Example: 2 requests and unread counts of 150 and 3 give 2 +
        /// 99 + 3 = 104, shown as "99+". A total of zero hides the badge.
        /// </summary>
        private void RefreshFriendBadge()
        {
            int n = 0;
            foreach (ChatFriendRequest q in _requests)
                if (q.Incoming) n++;
            foreach (ChatFriend f in _friends)
                n += (int)Math.Min(99L, f.Unread);
            if (n <= 0)
            {
                FriendBadge.Visibility = Visibility.Collapsed;
                return;
            }
            FriendBadge.Visibility = Visibility.Visible;
            FriendBadgeText.Text = n > 99 ? "99+" : n.ToString();
        }

        /// <summary>
        /// Avatars larger than 40 px get corner radius 12, smaller ones 10. The clip uses the same
        /// radius so the picture follows the rounded border.
        /// </summary>
        private Border FriendAvatarView(int avatar, string url, double size)
        {
            Image img = new Image
            {
                Width = size, Height = size, Stretch = Stretch.Uniform,
                Source = PixelAvatar.Get(avatar, url), SnapsToDevicePixels = true
            };
            RenderOptions.SetBitmapScalingMode(img, string.IsNullOrEmpty(url) ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            Border border = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size > 40 ? 12 : 10), Background = Brushes.Transparent, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
            border.Child = img;
            ApplyRoundedClip(border, size, size > 40 ? 12 : 10);
            return border;
        }

        /// <summary>
        /// Primary buttons use the SendBtn style at 28 px high; secondary ones use MiniBtn with
        /// auto width and field colours. click may be null for a button with no action.
        /// </summary>
        private Button FriendMiniButton(string text, bool primary, RoutedEventHandler click)
        {
            Button btn = new Button
            {
                Content = text,
                Height = 26,
                Padding = new Thickness(primary ? 11 : 9, 0, primary ? 11 : 9, 0),
                FontSize = 10,
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (primary)
            {
                btn.Style = (Style)FindResource("SendBtn");
                btn.Height = 28;
            }
            else
            {
                btn.Style = (Style)FindResource("MiniBtn");
                // NaN is WPF's auto size and overrides any fixed width from the style.
                btn.Width = double.NaN;
                btn.SetResourceReference(Control.BackgroundProperty, "CField");
                btn.SetResourceReference(Control.BorderBrushProperty, "CFieldBorder");
                btn.BorderThickness = new Thickness(1);
            }
            if (click != null) btn.Click += click;
            return btn;
        }

        /// <summary>
        /// Requests are listed above friends, each group under its own heading. The empty hint
        /// shows only when both lists are empty.
        /// </summary>
        private void RenderFriendList()
        {
            FriendListPanel.Children.Clear();
            bool any = _friends.Count > 0 || _requests.Count > 0;
            FriendEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            if (_requests.Count > 0)
            {
                TextBlock head = new TextBlock { Text = "好友申请", FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(3, 2, 0, 5) };
                head.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
                FriendListPanel.Children.Add(head);
                foreach (ChatFriendRequest q in _requests)
                    FriendListPanel.Children.Add(BuildFriendRequestRow(q));
                Border gap = new Border { Height = 7 };
                FriendListPanel.Children.Add(gap);
            }
            if (_friends.Count > 0)
            {
                TextBlock head = new TextBlock { Text = "我的好友", FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(3, 2, 0, 5) };
                head.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
                FriendListPanel.Children.Add(head);
                foreach (ChatFriend f in _friends)
                    FriendListPanel.Children.Add(BuildFriendRow(f));
            }
        }

        private FrameworkElement BuildFriendRequestRow(ChatFriendRequest q)
        {
            Border row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 7, 8, 7),
                Margin = new Thickness(0, 0, 0, 4)
            };
            row.SetResourceReference(Border.BackgroundProperty, "CField");
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Border av = FriendAvatarView(q.Avatar, q.AvatarUrl, 36);
            av.Margin = new Thickness(0, 0, 8, 0);
            grid.Children.Add(av);
            StackPanel mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            TextBlock name = new TextBlock { Text = q.Label, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(TextBlock.ForegroundProperty, "CText");
            mid.Children.Add(name);
            TextBlock hint = new TextBlock { Text = q.Incoming ? "申请加你为好友" : "申请已发送，等待对方同意", FontSize = 9, Margin = new Thickness(0, 3, 0, 0) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
            mid.Children.Add(hint);
            Grid.SetColumn(mid, 1);
            grid.Children.Add(mid);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Only incoming requests can be answered here; outgoing ones just show a pending
            // label.
            if (q.Incoming)
            {
                // Passing null for openNo makes AcceptFriend open the chat with the request's own
                // peer number.
                Button yes = FriendMiniButton("同意", true, delegate { AcceptFriend(q, null); });
                actions.Children.Add(yes);
                Button no = FriendMiniButton("拒绝", false, delegate { RejectFriend(q, null); });
                no.Margin = new Thickness(5, 0, 0, 0);
                actions.Children.Add(no);
            }
            else
            {
                TextBlock state = new TextBlock { Text = "待处理", FontSize = 9, VerticalAlignment = VerticalAlignment.Center };
                state.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
                actions.Children.Add(state);
            }
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);
            row.Child = grid;
            return row;
        }

        private FrameworkElement BuildFriendRow(ChatFriend f)
        {
            Border row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = Cursors.Hand
            };
            row.SetResourceReference(Border.BackgroundProperty, "CField");
            row.MouseEnter += (s, e) => row.SetResourceReference(Border.BackgroundProperty, "CHover");
            row.MouseLeave += (s, e) => row.SetResourceReference(Border.BackgroundProperty, "CField");
            // Clicking anywhere on the row opens the private chat with this friend object.
            row.MouseLeftButtonUp += (s, e) => OpenPrivate(f);
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Border av = FriendAvatarView(f.Avatar, f.AvatarUrl, 38);
            av.Margin = new Thickness(0, 0, 9, 0);
            grid.Children.Add(av);
            StackPanel mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
            TextBlock name = new TextBlock { Text = f.Name, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(TextBlock.ForegroundProperty, "CText");
            mid.Children.Add(name);
            // Falls back to the peer label when there is no last message.
            string preview = string.IsNullOrEmpty(f.LastText) ? f.Label : f.LastText;
            TextBlock last = new TextBlock { Text = preview, FontSize = 9, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            last.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
            mid.Children.Add(last);
            Grid.SetColumn(mid, 1);
            grid.Children.Add(mid);
            StackPanel right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            TextBlock time = new TextBlock { Text = ShortTime(f.LastAt), FontSize = 8.5, HorizontalAlignment = HorizontalAlignment.Right };
            time.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
            right.Children.Add(time);
            // The per-row count shows "99+" above 99, matching the badge.
            if (f.Unread > 0)
            {
                Border dot = new Border { Background = new SolidColorBrush(Color.FromRgb(196, 90, 90)), CornerRadius = new CornerRadius(7), MinWidth = 14, Height = 14, Padding = new Thickness(3, 0, 3, 0), Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
                TextBlock count = new TextBlock { Text = f.Unread > 99 ? "99+" : f.Unread.ToString(), FontSize = 8, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                dot.Child = count;
                right.Children.Add(dot);
            }
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            row.Child = grid;
            return row;
        }

        /// <summary>
        /// Fills the friend action popup for the clicked sender and picks one set of buttons by
        /// checking, in order: already a friend, an incoming request from them, an outgoing request
        /// to them, chat admin rights, and otherwise a plain friend request. Admins go through the
        /// same RequestFriend call; the reply status decides whether the chat opens at once.
        /// </summary>
        private void ShowFriendAction(int no, string label, int avatar, string avatarUrl)
        {
            _actionNo = no;
            // A missing label falls back to "Start_" plus the number.
            _actionLabel = string.IsNullOrEmpty(label) ? "Start_" + no : label;
            _actionAvatar = avatar;
            _actionAvatarUrl = avatarUrl ?? "";
            FriendActionName.Text = _actionLabel;
            FriendActionAvatar.Source = PixelAvatar.Get(_actionAvatar, _actionAvatarUrl);
            FriendActionButtons.Children.Clear();
            ChatFriend friend = FindFriendByNo(no);
            ChatFriendRequest req = FindRequestByNo(no);
            if (friend != null)
            {
                FriendActionStatus.Text = "已经是好友，可以直接进入私聊";
                FriendActionButtons.Children.Add(FriendMiniButton("进入私聊", true, delegate { FriendActionPopup.IsOpen = false; OpenPrivate(friend); }));
                Button remark = FriendMiniButton("设置备注", false, delegate { FriendActionPopup.IsOpen = false; OpenRemark(friend); });
                remark.Margin = new Thickness(7, 0, 0, 0);
                FriendActionButtons.Children.Add(remark);
            }
            else if (req != null && req.Incoming)
            {
                FriendActionStatus.Text = "对方申请加你为好友";
                FriendActionButtons.Children.Add(FriendMiniButton("同意", true, delegate { AcceptFriend(req, no); }));
                Button reject = FriendMiniButton("拒绝", false, delegate { RejectFriend(req, no); });
                reject.Margin = new Thickness(7, 0, 0, 0);
                FriendActionButtons.Children.Add(reject);
            }
            else if (req != null)
            {
                FriendActionStatus.Text = "好友申请已发送，等待对方同意";
                TextBlock pending = new TextBlock { Text = "已发送申请", FontSize = 9.5 };
                pending.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
                FriendActionButtons.Children.Add(pending);
            }
            else if (_chatAdmin)
            {
                FriendActionStatus.Text = "管理员可直接私聊任意账号，无需对方同意";
                FriendActionButtons.Children.Add(FriendMiniButton("直接私聊", true, delegate { RequestFriend(no); }));
            }
            else
            {
                FriendActionStatus.Text = "发送好友申请，对方同意后即可私聊";
                FriendActionButtons.Children.Add(FriendMiniButton("加好友", true, delegate { RequestFriend(no); }));
            }
            FriendActionPopup.IsOpen = true;
        }

        private void FriendActionClose_Click(object sender, RoutedEventArgs e)
        {
            FriendActionPopup.IsOpen = false;
        }

        /// <summary>
        /// Opens the private chat with peer number 0. If that friend already exists, the friends
        /// pane opens and the pending number makes its load open the chat. Otherwise a friend
        /// request to 0 is sent first, and the same path follows on success.
        /// </summary>
        private void StartOfficialChat()
        {
            if (!_canFriend) return;
            ChatFriend official = FindFriendByNo(0);
            if (official != null)
            {
                _pendingOpenNo = 0;
                ShowFriendsPane();
                return;
            }
            FriendSummary.Text = "正在开启官方私聊…";
            Task.Run(() => ChatService.RequestFriend(0))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudClient.Resp resp;
                    try { resp = t.Result; }
                    catch { FriendSummary.Text = "官方私聊开启失败"; return; }
                    if (!resp.Ok) { FriendSummary.Text = resp.Message ?? "官方私聊开启失败"; return; }
                    _pendingOpenNo = 0;
                    ShowFriendsPane();
                }), null));
        }

        /// <summary>
        /// Sends a friend request. An "accepted" status means the chat was opened straight away, so
        /// the popup closes and the friends load opens it through _pendingOpenNo. Any other success
        /// leaves the popup showing the pending state and refreshes the list.
        /// </summary>
        private void RequestFriend(int no)
        {
            FriendActionStatus.Text = "正在发送申请…";
            Task.Run(() => ChatService.RequestFriend(no))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudClient.Resp r;
                    try { r = t.Result; }
                    catch (Exception ex) { FriendActionStatus.Text = "申请发送失败：" + ex.Message; return; }
                    if (!r.Ok)
                    {
                        FriendActionStatus.Text = r.Message ?? "申请发送失败";
                        return;
                    }
                    if (r.Get("status") == "accepted")
                    {
                        FriendActionStatus.Text = "私聊已开启";
                        FriendActionPopup.IsOpen = false;
                        _pendingOpenNo = no;
                        ShowFriendsPane();
                        return;
                    }
                    FriendActionStatus.Text = "申请已发送，等待对方同意";
                    FriendActionButtons.Children.Clear();
                    TextBlock pending = new TextBlock { Text = "已发送申请", FontSize = 9.5 };
                    pending.SetResourceReference(TextBlock.ForegroundProperty, "CSub");
                    FriendActionButtons.Children.Add(pending);
                    LoadFriends(false);
                }), null));
        }

        /// <summary>
        /// Accepts by request id, then reloads friends and opens the chat with openNo when given,
        /// otherwise with the request's peer number.
        /// </summary>
        private void AcceptFriend(ChatFriendRequest q, int? openNo)
        {
            if (q == null) return;
            int peerNo = openNo.HasValue ? openNo.Value : q.PeerNo;
            FriendActionStatus.Text = "正在同意…";
            Task.Run(() => ChatService.AcceptFriend(q.Id))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudClient.Resp r;
                    try { r = t.Result; }
                    catch (Exception ex) { FriendActionStatus.Text = "操作失败：" + ex.Message; return; }
                    if (!r.Ok) { FriendActionStatus.Text = r.Message ?? "操作失败"; return; }
                    FriendActionPopup.IsOpen = false;
                    RefreshFriendsThenOpen(peerNo);
                }), null));
        }

        /// <summary>
        /// Rejects by request id and refreshes the list; no chat is opened.
        /// </summary>
        private void RejectFriend(ChatFriendRequest q, int? openNo)
        {
            if (q == null) return;
            FriendActionStatus.Text = "正在拒绝…";
            Task.Run(() => ChatService.RejectFriend(q.Id))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudClient.Resp r;
                    try { r = t.Result; }
                    catch (Exception ex) { FriendActionStatus.Text = "操作失败：" + ex.Message; return; }
                    if (!r.Ok) { FriendActionStatus.Text = r.Message ?? "操作失败"; return; }
                    FriendActionPopup.IsOpen = false;
                    LoadFriends(false);
                }), null));
        }

        /// <summary>
        /// Works like LoadFriends but opens the new friend directly, and it ignores _friendsBusy,
        /// so it runs even while a regular load is pending. A failed reply falls back to a normal
        /// load; an exception is dropped silently.
        /// </summary>
        private void RefreshFriendsThenOpen(int peerNo)
        {
            Task.Run(() => ChatService.LoadFriends())
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    ChatFriendsSnapshot s;
                    try { s = t.Result; } catch { return; }
                    if (!s.Ok) { LoadFriends(false); return; }
                    _friends.Clear();
                    _friends.AddRange(s.Friends);
                    _requests.Clear();
                    _requests.AddRange(s.Requests);
                    RenderFriendList();
                    RefreshFriendBadge();
                    ChatFriend target = FindFriendByNo(peerNo);
                    if (target != null) OpenPrivate(target);
                    else FriendSummary.Text = "已同意，正在同步好友列表…";
                }), null));
        }

        /// <summary>
        /// Switches to the private pane for this friend and starts a full load. The previous rows
        /// and last id are cleared first, so messages from another chat never mix in.
        /// </summary>
        private void OpenPrivate(ChatFriend f)
        {
            if (f == null) return;
            _currentFriend = f;
            _friendMode = true;
            GroupPane.Visibility = Visibility.Collapsed;
            FriendsPane.Visibility = Visibility.Collapsed;
            PrivatePane.Visibility = Visibility.Visible;
            BtnClear.Visibility = Visibility.Collapsed;
            UpdateChatTabs();
            PrivateInput.Text = "";
            PrivatePanel.Children.Clear();
            PrivateEmpty.Visibility = Visibility.Visible;
            PrivateEmpty.Text = "还没有私聊消息\n发第一条消息打个招呼";
            PrivateStatus.Text = "正在读取…";
            _privateLastId = 0;
            UpdatePrivateHeader();
            LoadPrivate(true);
        }

        private void UpdatePrivateHeader()
        {
            if (_currentFriend == null) return;
            PrivateTitle.Text = _currentFriend.Name;
            PrivateSub.Text = _currentFriend.Label + " · 好友私聊 · 匿名";
            PrivateAvatar.Source = PixelAvatar.Get(_currentFriend.Avatar, _currentFriend.AvatarUrl);
            // Private sending follows the same permission as the group.
            PrivateInput.IsEnabled = _enabled;
            BtnPrivateSend.IsEnabled = _enabled;
            PrivateInput.ToolTip = _enabled ? "Enter 发送，Shift+Enter 换行" : "暂无交流权限";
        }

        /// <summary>
        /// Returns from a private chat to the friends list and reloads it, so unread counts reflect
        /// what was just read.
        /// </summary>
        private void ClosePrivate()
        {
            PrivatePane.Visibility = Visibility.Collapsed;
            FriendsPane.Visibility = Visibility.Visible;
            _currentFriend = null;
            _privateLastId = 0;
            PrivatePanel.Children.Clear();
            UpdateChatTabs();
            LoadFriends(false);
        }

        private void BtnPrivateBack_Click(object sender, RoutedEventArgs e)
        {
            ClosePrivate();
        }

        /// <summary>
        /// Loads private messages for the current pair: all of them on reset, otherwise those after
        /// _privateLastId. The pair id is captured before the request and checked in the reply, so
        /// a reply that arrives after a switch to another chat is discarded.
        /// </summary>
        private void LoadPrivate(bool reset)
        {
            if (_privateBusy || _currentFriend == null) return;
            _privateBusy = true;
            long pairId = _currentFriend.Id;
            long after = reset ? 0 : _privateLastId;
            // A reset load or an empty chat counts as being at the bottom, so opening a chat
            // scrolls to the newest message.
            bool wasAtBottom = reset || _privateLastId == 0 || PrivateAtBottom();
            double keep = PrivateScroll.VerticalOffset;
            Task.Run(() => ChatService.LoadPrivate(pairId, after))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    _privateBusy = false;
                    ChatPrivateSnapshot s;
                    try { s = t.Result; }
                    catch (Exception ex) { PrivateStatus.Text = "读取异常：" + ex.Message; return; }
                    if (!s.Ok)
                    {
                        PrivateStatus.Text = "读取失败：" + (s.Error ?? "网络不可达");
                        return;
                    }
                    if (_currentFriend == null || _currentFriend.Id != pairId) return;
                    // Newer peer details replace the cached friend fields only when the reply
                    // carries a name.
                    if (!string.IsNullOrEmpty(s.Peer.Name))
                    {
                        _currentFriend.Label = s.Peer.Label;
                        _currentFriend.Remark = s.Peer.Remark;
                        _currentFriend.Name = s.Peer.Name;
                        _currentFriend.Avatar = s.Peer.Avatar;
                        _currentFriend.AvatarUrl = s.Peer.AvatarUrl;
                    }
                    if (reset)
                    {
                        PrivatePanel.Children.Clear();
                        _privateLastId = 0;
                    }
                    int added = 0;
                    foreach (ChatMessage m in s.Messages)
                    {
                        // Uses the same duplicate rule as the group list: ids at or below the last
                        // shown id are skipped. _privateLastId is set to each added id in turn, so
                        // a lower id that follows a higher one in the same reply is skipped.
                        if (m.Id <= 0 || m.Id <= _privateLastId) continue;
                        PrivatePanel.Children.Add(BuildPrivateMessage(m));
                        _privateLastId = m.Id;
                        added++;
                    }
                    PrivateEmpty.Visibility = PrivatePanel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    PrivateStatus.Text = PrivatePanel.Children.Count == 0 ? "" : "共 " + PrivatePanel.Children.Count + " 条";
                    UpdatePrivateHeader();
                    if (added > 0)
                    {
                        if (reset && !wasAtBottom)
                        {
                            double offset = keep;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try { PrivateScroll.ScrollToVerticalOffset(offset); } catch { }
                            }), DispatcherPriority.Loaded);
                        }
                        else if (wasAtBottom)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try { PrivateScroll.ScrollToEnd(); } catch { }
                            }), DispatcherPriority.Loaded);
                        }
                        // Only a reply that actually added messages sends a read marker.
                        MarkPrivateRead(pairId);
                    }
                }), null));
        }

        /// <summary>
        /// Bottom test for the private list with an 8 px tolerance. Example: offset 500, viewport
        /// 300 and extent 805 give 800 &gt;= 797, so the view counts as at the bottom.
        /// </summary>
        private bool PrivateAtBottom()
        {
            try
            {
                return PrivateScroll.VerticalOffset + PrivateScroll.ViewportHeight >= PrivateScroll.ExtentHeight - 8;
            }
            catch { return true; }
        }

        /// <summary>
        /// Reports the last shown id as read without waiting for the reply, and zeroes the local
        /// unread count for this pair at once so the badge drops immediately.
        /// </summary>
        private void MarkPrivateRead(long pairId)
        {
            long last = _privateLastId;
            Task.Run(() => ChatService.MarkPrivateRead(pairId, last));
            foreach (ChatFriend f in _friends)
                if (f.Id == pairId) f.Unread = 0;
            RefreshFriendBadge();
        }

        /// <summary>
        /// Private counterpart of BuildMessage. Own messages use the current user's avatar and are
        /// tracked for avatar changes; the other side uses the open friend's avatar and name. There
        /// is no recall button and no avatar action.
        /// </summary>
        private FrameworkElement BuildPrivateMessage(ChatMessage m)
        {
            Border avatar = FriendAvatarView(
                m.Mine ? _myAvatar : (_currentFriend != null ? _currentFriend.Avatar : 0),
                m.Mine ? _myAvatarUrl : (_currentFriend != null ? _currentFriend.AvatarUrl : ""), 38);
            avatar.Margin = m.Mine ? new Thickness(8, 0, 3, 0) : new Thickness(3, 0, 8, 0);
            // Registering the inner Image lets RefreshMyAvatarViews update private rows as well.
            if (m.Mine) _myAvatarViews.Add(avatar.Child as Image);
            TextBlock name = new TextBlock { Text = (m.Mine ? "我" : (_currentFriend != null ? _currentFriend.Name : "好友")) + "  " + ShortTime(m.CreatedAt), FontSize = 9, VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.ForegroundProperty, m.Mine ? "CNameMine" : "CNameOther");
            Grid head = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            head.Children.Add(name);
            head.HorizontalAlignment = m.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            StackPanel body = new StackPanel { MaxWidth = 270 };
            body.Children.Add(head);
            if (m.Kind == "image" && !string.IsNullOrEmpty(m.MediaUrl))
            {
                Image pic = new Image { MaxWidth = 230, MaxHeight = 210, Stretch = Stretch.Uniform };
                try
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(AbsUrl(m.MediaUrl));
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    pic.Source = bi;
                }
                catch { }
                Border wrap = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand, Child = pic };
                wrap.SetResourceReference(Border.BackgroundProperty, "CField");
                wrap.SetResourceReference(Border.BorderBrushProperty, "CFieldBorder");
                wrap.MouseLeftButtonUp += (s, e) => OpenImageViewer(AbsUrl(m.MediaUrl), m.MediaName);
                body.Children.Add(wrap);
            }
            else if (m.Kind == "voice" && !string.IsNullOrEmpty(m.MediaUrl))
            {
                body.Children.Add(BuildVoiceBubble(m));
            }
            else
            {
                body.Children.Add(BuildRichText(m.Text));
            }
            Border bubble = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 7, 10, 8), HorizontalAlignment = m.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left, Child = body };
            bubble.SetResourceReference(Border.BackgroundProperty, m.Mine ? "CMine" : "COther");
            bubble.SetResourceReference(Border.BorderBrushProperty, m.Mine ? "CMineBorder" : "COtherBorder");
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (m.Mine)
            {
                Grid.SetColumn(bubble, 1);
                Grid.SetColumn(avatar, 2);
                row.Children.Add(bubble);
                row.Children.Add(avatar);
            }
            else
            {
                Grid.SetColumn(avatar, 0);
                Grid.SetColumn(bubble, 1);
                row.Children.Add(avatar);
                row.Children.Add(bubble);
            }
            return row;
        }

        private void BtnPrivateSend_Click(object sender, RoutedEventArgs e)
        {
            SendPrivateText();
        }

        private void PrivateInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return || e.Key == Key.Return) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;
                SendPrivateText();
            }
        }

        private void PrivateInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;
                SendPrivateText();
            }
        }

        /// <summary>
        /// Sends trimmed text of up to 500 characters. The input is cleared before the request and
        /// restored on failure, so a failed send does not lose the message. Success triggers an
        /// incremental load that shows it.
        /// </summary>
        private void SendPrivateText()
        {
            if (_currentFriend == null || !_enabled || _privateBusy) return;
            string text = (PrivateInput.Text ?? "").Trim();
            if (text.Length == 0) return;
            // Longer text is cut to its first 500 characters rather than rejected.
            if (text.Length > 500) text = text.Substring(0, 500);
            long pairId = _currentFriend.Id;
            PrivateInput.Text = "";
            PrivateStatus.Text = "发送中…";
            Task.Run(() => ChatService.SendPrivate(pairId, text))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudClient.Resp r;
                    try { r = t.Result; }
                    catch (Exception ex) { PrivateStatus.Text = "发送失败：" + ex.Message; PrivateInput.Text = text; return; }
                    if (!r.Ok)
                    {
                        PrivateStatus.Text = "发送失败：" + (r.Message ?? "网络不可达");
                        PrivateInput.Text = text;
                        return;
                    }
                    LoadPrivate(false);
                }), null));
        }

        private void BtnPrivateRemark_Click(object sender, RoutedEventArgs e)
        {
            if (_currentFriend != null) OpenRemark(_currentFriend);
        }

        /// <summary>
        /// Opens the remark popup for a friend, filled with the current remark and with the caret
        /// at its end. _remarkFriend remembers the target because the popup can be opened from the
        /// action popup as well as from the private header.
        /// </summary>
        private void OpenRemark(ChatFriend f)
        {
            if (f == null) return;
            _remarkFriend = f;
            RemarkTarget.Text = f.Label + (string.IsNullOrEmpty(f.Remark) ? "" : " · 当前备注「" + f.Remark + "」");
            RemarkInput.Text = f.Remark ?? "";
            RemarkPopup.IsOpen = true;
            RemarkInput.Focus();
            RemarkInput.CaretIndex = RemarkInput.Text.Length;
        }

        private void RemarkCancel_Click(object sender, RoutedEventArgs e)
        {
            RemarkPopup.IsOpen = false;
        }

        private void RemarkInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                SaveRemark();
            }
            else if (e.Key == Key.Escape)
            {
                RemarkPopup.IsOpen = false;
            }
        }

        private void RemarkSave_Click(object sender, RoutedEventArgs e)
        {
            SaveRemark();
        }

        /// <summary>
        /// Saves a remark of up to 20 characters for _remarkFriend, or for the open chat's friend
        /// when there is none. An empty remark clears it, and the display name then falls back to
        /// the label. The popup closes before the request, and results appear in the private status
        /// line.
        /// </summary>
        private void SaveRemark()
        {
            ChatFriend target = _remarkFriend ?? _currentFriend;
            if (target == null) return;
            string remark = (RemarkInput.Text ?? "").Trim();
            if (remark.Length > 20) remark = remark.Substring(0, 20);
            long id = target.Id;
            RemarkPopup.IsOpen = false;
            Task.Run(() => ChatService.SetRemark(id, remark))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloudClient.Resp r;
                    try { r = t.Result; }
                    catch (Exception ex) { PrivateStatus.Text = "备注保存失败：" + ex.Message; return; }
                    if (!r.Ok)
                    {
                        PrivateStatus.Text = "备注保存失败：" + (r.Message ?? "网络不可达");
                        return;
                    }
                    if (_currentFriend != null && _currentFriend.Id == id)
                    {
                        _currentFriend.Remark = remark;
                        _currentFriend.Name = remark.Length > 0 ? remark : _currentFriend.Label;
                        UpdatePrivateHeader();
                    }
                    PrivateStatus.Text = "备注已保存";
                    LoadFriends(false);
                }), null));
        }

        /// <summary>
        /// Reloads whichever view is showing, in the same order of precedence as Poll, using full
        /// loads.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (PrivatePane.Visibility == Visibility.Visible)
            {
                LoadPrivate(true);
                return;
            }
            if (_friendMode)
            {
                LoadFriends(true);
                return;
            }
            LoadChat(true, true);
        }

        /// <summary>
        /// The placeholder shows only while the input is empty and unfocused.
        /// </summary>
        private void UpdateInputPlaceholder()
        {
            if (InputPlaceholder == null || ChatInput == null) return;
            InputPlaceholder.Visibility = (!ChatInput.IsFocused && string.IsNullOrEmpty(ChatInput.Text))
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChatInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;
                SendCurrent();
            }
        }

        private void BtnSend_Click(object sender, RoutedEventArgs e) { SendCurrent(); }

        /// <summary>
        /// Sends the input text, the staged image, or both. With an image, the upload and the media
        /// message with its caption run in one worker task. The image is checked again first,
        /// because the staged file may have been removed or changed since staging. Inputs are
        /// disabled during the request and re-enabled from _enabled in the reply.
        /// </summary>
        private void SendCurrent()
        {
            if (!_enabled) return;
            string text = (ChatInput.Text ?? "").Trim();
            // Example: 620 characters are cut to the first 500.
            if (text.Length > 500) text = text.Substring(0, 500);
            string pending = _pendingImagePath;
            if (text.Length == 0 && string.IsNullOrEmpty(pending))
            {
                ChatStatus.Text = "消息不能为空";
                return;
            }
            BtnSend.IsEnabled = false; ChatInput.IsEnabled = false;

            // 有图片：先上传拿 media id，再发一条 kind=image 的消息。图片附带的文字一起带上。
            if (!string.IsNullOrEmpty(pending))
            {
                try
                {
                    if (!System.IO.File.Exists(pending))
                    {
                        ChatStatus.Text = "待发送图片已不存在，请重新选择";
                        return;
                    }
                    if (new System.IO.FileInfo(pending).Length > ChatImageMaxBytes)
                    {
                        ChatStatus.Text = "图片超过 2MB，请重新选择让插件自动压缩";
                        return;
                    }
                }
                catch
                {
                    ChatStatus.Text = "读取待发送图片失败";
                    return;
                }
                ChatStatus.Text = "图片上传中…";
                // The content type is chosen from the file extension.
                string mime = MimeForImage(pending);
                Task.Run(() =>
                {
                    CloudClient.Resp up = ChatService.Upload(pending, mime);
                    if (!up.Ok) return up;
                    string id = up.Get("id");
                    // A success reply without an id becomes a failed response with status -1, so
                    // the UI reports it through the same error path.
                    if (string.IsNullOrEmpty(id)) return new CloudClient.Resp { Status = -1, Body = "{\"ok\":false,\"message\":\"上传返回缺少 id\"}" };
                    return ChatService.SendMedia("image", id, 0.0, text);
                }).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    ChatInput.IsEnabled = _enabled; BtnSend.IsEnabled = _enabled;
                    CloudClient.Resp r;
                    try { r = t.Result; } catch (Exception ex) { ChatStatus.Text = "图片发送失败：" + ex.Message; return; }
                    if (!r.Ok) { ChatStatus.Text = "图片发送失败：" + (r.Message ?? ("HTTP " + r.Status)); return; }
                    ChatInput.Text = "";
                    // The staged file is deleted only after a successful send; on failure it stays
                    // staged for another try.
                    ClearPendingImage(true);
                    ChatStatus.Text = "图片已发送";
                    // An incremental load, so the new message appears without rebuilding the list.
                    LoadChat(false);
                })));
                return;
            }

            ChatStatus.Text = "发送中…";
            Task.Run(() => ChatService.Send(text)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                ChatInput.IsEnabled = _enabled;
                BtnSend.IsEnabled = _enabled;
                CloudClient.Resp r;
                try { r = t.Result; } catch (Exception ex) { ChatStatus.Text = "发送失败：" + ex.Message; return; }
                if (!r.Ok) { ChatStatus.Text = "发送失败：" + (r.Message ?? ("HTTP " + r.Status)); return; }
                ChatInput.Text = "";
                ChatStatus.Text = "已发送";
                LoadChat(false);
            })));
        }

        /// <summary>
        /// Maps the extension to a content type, ignoring case. ".jpg", ".jpeg" and any unknown
        /// extension all give image/jpeg.
        /// </summary>
        private static string MimeForImage(string path)
        {
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            if (ext == ".png") return "image/png";
            if (ext == ".gif") return "image/gif";
            if (ext == ".webp") return "image/webp";
            if (ext == ".bmp") return "image/bmp";
            return "image/jpeg";
        }

        /// <summary>
        /// Enter without Shift sends. Shift+Enter falls through and inserts a line break.
        /// </summary>
        private void ChatInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return || e.Key == Key.Return) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;
                SendCurrent();
                return;
            }
            // Ctrl+V：剪贴板有图片就走暂存，不走默认粘贴。
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && !e.Handled)
            {
                try
                {
                    if (TextInputFix.HasClipboardImage())
                    {
                        e.Handled = true;
                        StageClipboardImage();
                    }
                }
                catch { }
            }
        }

        private void ChatInput_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // 粘贴图片：取消默认粘贴，改走图片暂存。
            try
            {
                if (TextInputFix.HasClipboardImage())
                {
                    e.CancelCommand();
                    StageClipboardImage();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first file in the clipboard's file drop list with an image extension, or ""
        /// when there is none or the clipboard cannot be read.
        /// </summary>
        private static string ClipboardImageFile()
        {
            try
            {
                System.Collections.Specialized.StringCollection files = Clipboard.GetFileDropList();
                if (files == null) return "";
                foreach (string path in files)
                {
                    string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp" || ext == ".bmp")
                        return path;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Stages an image from the clipboard, trying in order: a copied image file (staged in
        /// place and never deleted), a bitmap, and raw "PNG" clipboard data. Bitmaps are written to
        /// a timestamped PNG in the StartChatPaste temp folder and staged as temporary.
        /// </summary>
        private void StageClipboardImage()
        {
            try
            {
                string file = ClipboardImageFile();
                if (!string.IsNullOrEmpty(file)) { StageImage(file, false); return; }

                BitmapSource bmp = Clipboard.GetImage();
                if (bmp == null)
                {
                    object png = null;
                    try { png = Clipboard.GetData("PNG"); } catch { }
                    MemoryStream ms = png as MemoryStream;
                    if (ms != null)
                    {
                        // OnLoad caches the frame fully, so the byte copy can be disposed as soon
                        // as decoding returns.
                        using (MemoryStream copy = new MemoryStream(ms.ToArray()))
                        {
                            BitmapDecoder decoder = BitmapDecoder.Create(copy, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            if (decoder.Frames.Count > 0) bmp = decoder.Frames[0];
                        }
                    }
                }
                if (bmp == null) { ChatStatus.Text = "剪贴板里没有图片"; return; }

                string dir = Path.Combine(Path.GetTempPath(), "StartChatPaste");
                Directory.CreateDirectory(dir);
                // The millisecond timestamp keeps successive paste files from colliding.
                string tmp = Path.Combine(dir, "paste_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".png");
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    PngBitmapEncoder enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    enc.Save(fs);
                }
                StageImage(tmp, true);
                // If staging did not keep this file, because it was compressed into a new one or
                // staging failed, the PNG is no longer needed and is removed.
                if (!string.Equals(_pendingImagePath, tmp, StringComparison.OrdinalIgnoreCase))
                    TryDelete(tmp);
            }
            catch (Exception ex)
            {
                ChatStatus.Text = "粘贴图片失败：" + ex.Message;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Scales so the longer side is at most maxEdge, keeping the aspect ratio. Example: 3200 x
        /// 1800 with maxEdge 1600 gives scale 0.5 and 1600 x 900. Images already within the limit
        /// are returned as they are. The result is frozen so it can be used on any thread.
        /// </summary>
        private static BitmapSource ResizeForChat(BitmapSource source, int maxEdge)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            double scale = Math.Min(1, (double)maxEdge / Math.Max(width, height));
            if (scale >= 1) return source;
            TransformedBitmap resized = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            resized.Freeze();
            return resized;
        }

        /// <summary>
        /// Draws the image over a white rectangle into a 96 DPI Pbgra32 bitmap, so transparent
        /// areas come out white in the JPEG, which has no alpha channel.
        /// </summary>
        private static BitmapSource FlattenForJpeg(BitmapSource source)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                context.DrawImage(source, new Rect(0, 0, width, height));
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Returns the path to send. That is the original file when it is at most 700 KB and
        /// neither side exceeds 1600 px, and otherwise a new JPEG in the StartChatPaste temp
        /// folder, with temporary set to true. Compression tries edges 1600, 1400, 1200 and 1000,
        /// each at quality 82, 74 and 66, and keeps the first result within the target. It throws
        /// if the file is missing, has no frame, exceeds the pixel budget, or no attempt fits.
        /// </summary>
        private static string PrepareChatImage(string path, out bool temporary, out string note)
        {
            temporary = false;
            note = "";
            FileInfo originalInfo = new FileInfo(path);
            if (!originalInfo.Exists) throw new FileNotFoundException("图片文件不存在", path);
            BitmapSource original;
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0) throw new InvalidOperationException("图片没有可读取的画面");
                original = decoder.Frames[0];
            }
            // Cast to long so the product cannot overflow int for very large images.
            if ((long)original.PixelWidth * original.PixelHeight > ChatImageMaxPixels)
                throw new InvalidOperationException("图片尺寸过大，请先缩小后再发");
            int maxSide = Math.Max(original.PixelWidth, original.PixelHeight);
            if (originalInfo.Length <= ChatImageTargetBytes && maxSide <= ChatImageMaxEdge)
                return path;

            string dir = Path.Combine(Path.GetTempPath(), "StartChatPaste");
            Directory.CreateDirectory(dir);
            int[] edges = { ChatImageMaxEdge, 1400, 1200, 1000 };
            int[] qualities = { 82, 74, 66 };
            foreach (int edge in edges)
            {
                // Edges larger than the image's own longer side are skipped, except the first.
                // Example: a 1300 px image tries 1600 (no scaling), then 1200 and 1000, for up to
                // nine encodes.
                if (edge > maxSide && edge != ChatImageMaxEdge) continue;
                BitmapSource resized = FlattenForJpeg(ResizeForChat(original, edge));
                foreach (int quality in qualities)
                {
                    string output = Path.Combine(dir, "send_" + Guid.NewGuid().ToString("N") + ".jpg");
                    JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = quality };
                    encoder.Frames.Add(BitmapFrame.Create(resized));
                    using (FileStream outputStream = new FileStream(output, FileMode.Create, FileAccess.Write))
                        encoder.Save(outputStream);
                    if (new FileInfo(output).Length <= ChatImageTargetBytes)
                    {
                        temporary = true;
                        note = "已压缩";
                        return output;
                    }
                    // Each attempt writes a new uniquely named file, and any attempt over the
                    // target is deleted at once.
                    TryDelete(output);
                }
            }
            throw new InvalidOperationException("图片压缩后仍超过 700KB，请裁剪后再发");
        }

        /// <summary>
        /// Prepares the image and shows it in the pending bar. temporary says this panel created
        /// the source file. Such a file, and any compressed output, is deleted when the staged
        /// image is replaced, cancelled or sent. Preparation happens before the previous image is
        /// cleared, so a failure leaves the earlier staged image in place.
        /// </summary>
        private void StageImage(string path, bool temporary)
        {
            // 暂存到输入框：点「发送」才真正上传并发。
            try
            {
                string name = Path.GetFileName(path);
                bool compressed;
                string note;
                string stagedPath = PrepareChatImage(path, out compressed, out note);
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad plus Freeze reads the thumbnail fully, so the staged file is not kept
                // open.
                bi.UriSource = new Uri(stagedPath, UriKind.Absolute);
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                // 换图时先把上一张临时文件清掉，否则每贴一次就漏一个文件。
                ClearPendingImage(true);
                _pendingImagePath = stagedPath;
                _pendingImageTemporary = temporary || compressed;
                PendingImageThumb.Source = bi;
                PendingImageName.Text = note.Length > 0 ? name + " · " + note : name;
                PendingImageBar.Visibility = Visibility.Visible;
                ChatStatus.Text = note.Length > 0 ? "图片已压缩到 2MB 内，点发送即可" : "图片已加入输入框，点发送即可";
                ChatInput.Focus();
                // A temporary source that was compressed into a new file is deleted now, since
                // only the new file is staged.
                if (temporary && !string.Equals(path, stagedPath, StringComparison.OrdinalIgnoreCase)) TryDelete(path);
            }
            catch (Exception ex) { ChatStatus.Text = "读取图片失败：" + ex.Message; }
        }

        /// <summary>
        /// Clears the staged image and hides the bar. The file is deleted only when requested and
        /// only if this panel created it, so a file the user picked is never removed.
        /// </summary>
        private void ClearPendingImage(bool deleteTemp)
        {
            if (deleteTemp && _pendingImageTemporary && !string.IsNullOrEmpty(_pendingImagePath))
            {
                try { if (System.IO.File.Exists(_pendingImagePath)) System.IO.File.Delete(_pendingImagePath); } catch { }
            }
            _pendingImagePath = "";
            _pendingImageTemporary = false;
            if (PendingImageThumb != null) PendingImageThumb.Source = null;
            if (PendingImageBar != null) PendingImageBar.Visibility = Visibility.Collapsed;
        }

        private void BtnPendingCancel_Click(object sender, RoutedEventArgs e)
        {
            ClearPendingImage(true);
            ChatStatus.Text = "已取消这张图片";
        }

        /// <summary>
        /// Picks a file and stages it as not temporary, so the chosen file itself is never deleted.
        /// </summary>
        private void BtnImage_Click(object sender, RoutedEventArgs e)
        {
            if (!_enabled) return;
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "发送图片",
                Filter = "图片 (*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp",
                Multiselect = false
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            StageImage(dlg.FileName, false);
        }

        // --- 语音消息 ---

        private void BtnVoice_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts a recording and, while one is running, stops and sends it.
            if (_recording) { StopAndSendVoice(); return; }
            StartVoice();
        }

        /// <summary>
        /// Starts the microphone through VoiceRecorder, which is created on first use. Send is
        /// disabled during recording, and the one-second timer updates the elapsed time.
        /// </summary>
        private void StartVoice()
        {
            if (!_enabled || _recording) return;
            if (_recorder == null) _recorder = new VoiceRecorder();
            if (!_recorder.Start())
            {
                ChatStatus.Text = "无法打开麦克风";
                return;
            }
            _recording = true;
            _recordStart = DateTime.Now;
            SetVoiceButton(true);
            BtnSend.IsEnabled = false;
            ChatStatus.Text = "录音中 0:00 · 点 ● 结束";
            if (_voiceTimer == null)
            {
                _voiceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _voiceTimer.Tick += delegate
                {
                    if (!_recording) return;
                    // Elapsed time comes from the wall clock, not from counting ticks. Example: 75
                    // seconds shows as 1:15.
                    int sec = (int)(DateTime.Now - _recordStart).TotalSeconds;
                    ChatStatus.Text = "录音中 " + (sec / 60) + ":" + (sec % 60).ToString("00") + " · 点 ● 结束";
                    if (sec >= 30) StopAndSendVoice();   // 最长 30 秒
                };
            }
            _voiceTimer.Start();
        }

        /// <summary>
        /// Stops recording, saves the file, uploads it as audio/wav and sends a voice message with
        /// the measured duration. The recording flag is cleared before saving, so a second stop,
        /// such as a timer tick and a click together, returns at the first check. A null or empty
        /// path from the recorder ends with a status message, and nothing is sent.
        /// </summary>
        private void StopAndSendVoice()
        {
            if (!_recording) return;
            _recording = false;
            if (_voiceTimer != null) _voiceTimer.Stop();
            SetVoiceButton(false);
            double duration = Math.Max(0, (DateTime.Now - _recordStart).TotalSeconds);
            string path = _recorder != null ? _recorder.StopAndSave() : null;
            BtnSend.IsEnabled = _enabled;
            if (string.IsNullOrEmpty(path)) { ChatStatus.Text = "录音太短或保存失败"; return; }
            // Voice stays disabled until the upload reply, so another recording cannot start in
            // the meantime.
            BtnVoice.IsEnabled = false;
            ChatStatus.Text = "语音上传中…";
            Task.Run(() =>
            {
                CloudClient.Resp up = ChatService.Upload(path, "audio/wav");
                if (!up.Ok) return up;
                string id = up.Get("id");
                if (string.IsNullOrEmpty(id)) return new CloudClient.Resp { Status = -1, Body = "{\"ok\":false,\"message\":\"上传返回缺少 id\"}" };
                return ChatService.SendMedia("voice", id, duration, "");
            }).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                BtnVoice.IsEnabled = _enabled;
                CloudClient.Resp r;
                try { r = t.Result; }
                catch (Exception ex) { ChatStatus.Text = "语音发送失败：" + ex.Message; return; }
                if (!r.Ok) { ChatStatus.Text = "语音发送失败：" + (r.Message ?? ("HTTP " + r.Status)); return; }
                ChatStatus.Text = "语音已发送";
                LoadChat(false);
            })));
        }

        /// <summary>
        /// Rebuilds the voice button content for its two states, using a stop mark and a reddish
        /// colour while recording. The tooltip mentions the 30-second cap.
        /// </summary>
        private void SetVoiceButton(bool recording)
        {
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new TextBlock { Text = recording ? "■" : "\uE720", FontFamily = new System.Windows.Media.FontFamily(recording ? "Segoe UI" : "Segoe MDL2 Assets"), FontSize = recording ? 12 : 12, Margin = new Thickness(0, 0, 3, 0), Foreground = new SolidColorBrush(recording ? Color.FromRgb(240, 138, 138) : Color.FromRgb(154, 154, 154)) });
            content.Children.Add(new TextBlock { Text = recording ? "结束" : "语音", FontSize = 9.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(recording ? Color.FromRgb(240, 138, 138) : Color.FromRgb(154, 154, 154)) });
            BtnVoice.Content = content;
            BtnVoice.ToolTip = recording ? "结束并发送语音" : "录制语音（最长 30 秒）";
        }

        /// <summary>
        /// Stops recording without sending and restores the buttons. It is called when the panel
        /// unloads.
        /// </summary>
        private void CancelVoice()
        {
            if (_voiceTimer != null) _voiceTimer.Stop();
            _recording = false;
            SetVoiceButton(false);
            try { if (_recorder != null) _recorder.Cancel(); } catch { }
            BtnSend.IsEnabled = _enabled;
            BtnVoice.IsEnabled = _enabled;
        }

        /// <summary>
        /// After the user confirms that only their own view is affected, asks the server to clear
        /// the history and then empties the local list. _lastCount is set to 0 to match the empty
        /// list.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (MessageBox.Show("只清空你自己看到的聊天记录，其他人仍然可以看到。继续？", "Cdr.StArt内部交流", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            ChatStatus.Text = "清空中…";
            Task.Run(() => ChatService.Clear()).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                CloudClient.Resp r;
                try { r = t.Result; }
                catch (Exception ex) { ChatStatus.Text = "清空失败：" + ex.Message; return; }
                if (!r.Ok) { ChatStatus.Text = "清空失败：" + (r.Message ?? ("HTTP " + r.Status)); return; }
                MsgPanel.Children.Clear();
                _myAvatarViews.Clear();
                _lastId = 0;
                _lastCount = 0;
                ChatEmpty.Text = "Cdr.StArt内部交流\n还没有人发言";
                ChatEmpty.Visibility = Visibility.Visible;
                ChatStatus.Text = "已清空你看到的记录";
            })));
        }

        private void BtnAvatar_Click(object sender, RoutedEventArgs e)
        {
            BuildAvatarChoices();
            AvatarPopup.IsOpen = !AvatarPopup.IsOpen;
            EmojiPopup.IsOpen = false;
        }

        private void BtnEmoji_Click(object sender, RoutedEventArgs e)
        {
            EmojiPopup.IsOpen = !EmojiPopup.IsOpen;
            AvatarPopup.IsOpen = false;
        }

        /// <summary>
        /// Builds the two built-in avatar choices, highlighting the current one only when no custom
        /// avatar URL is set. The list is rebuilt before each opening, so the highlight follows the
        /// latest choice.
        /// </summary>
        private void BuildAvatarChoices()
        {
            AvatarGrid.Children.Clear();
            for (int i = 0; i < 2; i++)
            {
                int index = i;
                Image pic = new Image
                {
                    Width = 38,
                    Height = 38,
                    Stretch = Stretch.Uniform,
                    Source = PixelAvatar.Get(index),
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.NearestNeighbor);
                Button btn = new Button
                {
                    Style = (Style)FindResource("AvatarChoice"),
                    Content = pic,
                    ToolTip = "头像 " + (index + 1),
                    BorderBrush = new SolidColorBrush(index == _myAvatar && string.IsNullOrEmpty(_myAvatarUrl) ? Color.FromRgb(119, 214, 184) : Color.FromRgb(70, 70, 70))
                };
                btn.Click += delegate { ChooseAvatar(index); };
                AvatarGrid.Children.Add(btn);
            }
        }

        /// <summary>
        /// Saves a built-in avatar. On success the custom URL is cleared locally and every tracked
        /// avatar image updates.
        /// </summary>
        private void ChooseAvatar(int index)
        {
            AvatarPopup.IsOpen = false;
            BtnAvatar.IsEnabled = false;
            ChatStatus.Text = "保存头像…";
            Task.Run(() => ChatService.SetAvatar(index))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    BtnAvatar.IsEnabled = true;
                    CloudClient.Resp resp;
                    try { resp = t.Result; }
                    catch (Exception ex) { ChatStatus.Text = "头像保存失败：" + ex.Message; return; }
                    if (!resp.Ok) { ChatStatus.Text = "头像保存失败：" + (resp.Message ?? ("HTTP " + resp.Status)); return; }
                    _myAvatar = index;
                    _myAvatarUrl = "";
                    BuildAvatarChoices();
                    RefreshMyAvatarViews();
                    ChatStatus.Text = "头像已保存";
                })));
        }

        /// <summary>
        /// Uploads a custom avatar. Files over 10 MB are refused, the crop window produces the file
        /// to upload, and the reply's avatarUrl is adopted. The cropped output is a separate file
        /// and is deleted in the worker's finally block whether or not the upload succeeds; the
        /// user's original file is kept.
        /// </summary>
        private void BtnAvatarUpload_Click(object sender, RoutedEventArgs e)
        {
            if (!_enabled) return;
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "选择自定义头像",
                Filter = "图片 (*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp",
                Multiselect = false
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            string path = dlg.FileName;
            string uploadPath = path;
            try
            {
                // 10 * 1024 * 1024 = 10,485,760 bytes.
                if (new System.IO.FileInfo(path).Length > 10 * 1024 * 1024)
                {
                    ChatStatus.Text = "头像图片不能超过 10MB";
                    return;
                }
                AvatarCropWindow crop = new AvatarCropWindow(path);
                if (!crop.IsValid)
                {
                    ChatStatus.Text = "无法读取这张头像图片";
                    return;
                }
                Window owner = Window.GetWindow(this);
                if (owner != null) crop.Owner = owner;
                if (!crop.ShowDialog().GetValueOrDefault() || string.IsNullOrEmpty(crop.OutputPath)) return;
                uploadPath = crop.OutputPath;
            }
            catch { ChatStatus.Text = "读取头像失败"; return; }
            AvatarPopup.IsOpen = false;
            BtnAvatar.IsEnabled = false;
            BtnAvatarUpload.IsEnabled = false;
            ChatStatus.Text = "头像上传中…";
            string mime = MimeForImage(uploadPath);
            Task.Run(() =>
            {
                try
                {
                    CloudClient.Resp up = ChatService.Upload(uploadPath, mime);
                    if (!up.Ok) return up;
                    string id = up.Get("id");
                    if (string.IsNullOrEmpty(id)) return new CloudClient.Resp { Status = -1, Body = "{\"ok\":false,\"message\":\"上传返回缺少 id\"}" };
                    return ChatService.SetAvatarMedia(id);
                }
                finally
                {
                    if (!string.Equals(uploadPath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        try { if (System.IO.File.Exists(uploadPath)) System.IO.File.Delete(uploadPath); }
                        catch { }
                    }
                }
            })
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    BtnAvatar.IsEnabled = _enabled;
                    BtnAvatarUpload.IsEnabled = _enabled;
                    CloudClient.Resp resp;
                    try { resp = t.Result; }
                    catch (Exception ex) { ChatStatus.Text = "头像保存失败：" + ex.Message; return; }
                    if (!resp.Ok) { ChatStatus.Text = "头像保存失败：" + (resp.Message ?? ("HTTP " + resp.Status)); return; }
                    // Only the URL is replaced; the built-in index keeps its previous value.
                    _myAvatarUrl = resp.Get("avatarUrl");
                    BuildAvatarChoices();
                    RefreshMyAvatarViews();
                    ChatStatus.Text = "自定义头像已保存";
                })));
        }

        /// <summary>
        /// Creates one button per entry in PixelEmoji.Chars. Each button inserts its character
        /// string, which BuildRichText later turns back into the image.
        /// </summary>
        private void BuildEmojiChoices()
        {
            EmojiGrid.Children.Clear();
            for (int i = 0; i < PixelEmoji.Chars.Length; i++)
            {
                int index = i;
                Image pic = new Image
                {
                    Width = 28,
                    Height = 28,
                    Stretch = Stretch.Uniform,
                    Source = PixelEmoji.Get(index),
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.HighQuality);
                Button btn = new Button
                {
                    Style = (Style)FindResource("MiniBtn"),
                    Width = 42,
                    Height = 38,
                    Margin = new Thickness(2),
                    Content = pic,
                    ToolTip = "插入表情"
                };
                btn.Click += delegate { InsertEmoji(PixelEmoji.Chars[index]); };
                EmojiGrid.Children.Add(btn);
            }
        }

        /// <summary>
        /// Replaces the current selection with the emoji and puts the caret after it. Example: text
        /// "hello" with selection start 2 and length 1 gives "he" + emoji + "lo". A start outside
        /// the text appends at the end.
        /// </summary>
        private void InsertEmoji(string emoji)
        {
            EmojiPopup.IsOpen = false;
            if (!_enabled) return;
            int start = ChatInput.SelectionStart;
            string value = ChatInput.Text ?? "";
            if (start < 0 || start > value.Length) start = value.Length;
            int len = ChatInput.SelectionLength;
            if (len < 0) len = 0;
            ChatInput.Text = value.Substring(0, start) + emoji + value.Substring(start + len);
            ChatInput.SelectionStart = start + emoji.Length;
            ChatInput.SelectionLength = 0;
            ChatInput.Focus();
        }

        /// <summary>
        /// Shows only the hours and minutes of a parsable timestamp. Text that does not parse is
        /// returned unchanged, and null gives "".
        /// </summary>
        private static string ShortTime(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return "";
                DateTime dt = DateTime.Parse(s);
                return dt.ToString("HH:mm");
            }
            catch { return s ?? ""; }
        }
    }
}
