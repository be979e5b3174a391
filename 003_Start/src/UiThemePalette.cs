using System.Windows.Media;

namespace Start
{
    /// <summary>云端窗口（情报、聊天、看图、必读）共用的明/暗两套配色。</summary>
    public sealed class UiThemePalette
    {
        public bool Dark;
        public Color WindowBg, PanelBg, CardBg, CardBorder, Border, Text, SubText, Body, GhostText, Accent, Hover;
        public Color MineBubble, OtherBubble, MineBorder, OtherBorder;
        public Color FieldBg, FieldBorder, FieldDisabled, InputText, PopupBg, PopupBorder;
        public Color VoiceBg, VoiceBorder, VoiceHover, Permission;
        public Color VoteBg, VoteBorder, VoteSelected;

        private static readonly UiThemePalette DarkPalette = new UiThemePalette
        {
            Dark = true,
            WindowBg = Rgb(0x1E, 0x1F, 0x22), PanelBg = Rgb(0x25, 0x26, 0x29), CardBg = Rgb(0x2B, 0x2C, 0x30),
            CardBorder = Rgb(0x3A, 0x3B, 0x40), Border = Rgb(0x3A, 0x3B, 0x40), Text = Rgb(0xF2, 0xF2, 0xF2),
            SubText = Rgb(0x9A, 0x9B, 0xA0), Body = Rgb(0xD6, 0xD6, 0xD6), GhostText = Rgb(0x70, 0x72, 0x78),
            Accent = Rgb(0x3F, 0xA7, 0xA0), Hover = Rgb(0x2C, 0x2D, 0x32),
            MineBubble = Rgb(0x1F, 0x4D, 0x45), OtherBubble = Rgb(0x2F, 0x30, 0x34),
            MineBorder = Rgb(0x2D, 0x6B, 0x60), OtherBorder = Rgb(0x42, 0x43, 0x48),
            FieldBg = Rgb(0x2A, 0x2B, 0x2F), FieldBorder = Rgb(0x45, 0x46, 0x4B), FieldDisabled = Rgb(0x33, 0x34, 0x38),
            InputText = Rgb(0xEE, 0xEE, 0xEE), PopupBg = Rgb(0x26, 0x27, 0x2B), PopupBorder = Rgb(0x45, 0x46, 0x4B),
            VoiceBg = Rgb(0x2F, 0x30, 0x34), VoiceBorder = Rgb(0x45, 0x46, 0x4B), VoiceHover = Rgb(0x3A, 0x3B, 0x40),
            Permission = Rgb(0xE0, 0xA0, 0x50),
            VoteBg = Rgb(0x2A, 0x2B, 0x2F), VoteBorder = Rgb(0x45, 0x46, 0x4B), VoteSelected = Rgb(0x3F, 0xA7, 0xA0)
        };

        private static readonly UiThemePalette LightPalette = new UiThemePalette
        {
            Dark = false,
            WindowBg = Rgb(0xFF, 0xFF, 0xFF), PanelBg = Rgb(0xF4, 0xF7, 0xF5), CardBg = Rgb(0xFA, 0xFB, 0xFC),
            CardBorder = Rgb(0xE3, 0xE6, 0xEA), Border = Rgb(0xD0, 0xD4, 0xDA), Text = Rgb(0x1F, 0x23, 0x28),
            SubText = Rgb(0x6B, 0x72, 0x80), Body = Rgb(0x37, 0x41, 0x51), GhostText = Rgb(0x9C, 0xA3, 0xAF),
            Accent = Rgb(0x2F, 0x7D, 0x7D), Hover = Rgb(0xEE, 0xF1, 0xF4),
            MineBubble = Rgb(0xD9, 0xF2, 0xE8), OtherBubble = Rgb(0xFF, 0xFF, 0xFF),
            MineBorder = Rgb(0xB5, 0xE0, 0xCF), OtherBorder = Rgb(0xDD, 0xE3, 0xE0),
            FieldBg = Rgb(0xFF, 0xFF, 0xFF), FieldBorder = Rgb(0xD0, 0xD4, 0xDA), FieldDisabled = Rgb(0xF0, 0xF2, 0xF4),
            InputText = Rgb(0x17, 0x22, 0x1B), PopupBg = Rgb(0xFF, 0xFF, 0xFF), PopupBorder = Rgb(0xD0, 0xD4, 0xDA),
            VoiceBg = Rgb(0xF3, 0xF5, 0xF4), VoiceBorder = Rgb(0xDD, 0xE3, 0xE0), VoiceHover = Rgb(0xE6, 0xEB, 0xE8),
            Permission = Rgb(0xB4, 0x6A, 0x10),
            VoteBg = Rgb(0xFF, 0xFF, 0xFF), VoteBorder = Rgb(0xD0, 0xD4, 0xDA), VoteSelected = Rgb(0x2F, 0x7D, 0x7D)
        };

        public static UiThemePalette For(bool dark)
        {
            return dark ? DarkPalette : LightPalette;
        }

        /// <summary>跟随当前全局主题。</summary>
        public static UiThemePalette Current
        {
            get { return For(ThemeManager.IsDarkNow); }
        }

        private static Color Rgb(byte r, byte g, byte b)
        {
            return Color.FromRgb(r, g, b);
        }
    }
}
