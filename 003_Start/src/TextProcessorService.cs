using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Corel.Interop.VGCore;

namespace Start
{
    /// <summary>文本处理：作用于当前选中的文本对象（含群组内的文本）。</summary>
    public static class TextProcessorService
    {
        public enum CaseMode { Upper, Lower, Title }

        private static readonly Random _rnd = new Random();

        // 英文标点 ↔ 中文标点
        private static readonly string[][] Punct =
        {
            new[] { ",", "，" }, new[] { ";", "；" }, new[] { ":", "：" }, new[] { "?", "？" }, new[] { "!", "！" },
            new[] { "(", "（" }, new[] { ")", "）" }, new[] { "[", "【" }, new[] { "]", "】" }, new[] { "<", "《" }, new[] { ">", "》" },
        };

        public static List<dynamic> GetTextShapes(dynamic app)
        {
            var list = new List<dynamic>();
            dynamic sel = app.ActiveSelectionRange;
            if (sel == null) return list;
            for (int i = 1; i <= (int)sel.Count; i++) Collect(sel[i], list);
            return list;
        }

        private static void Collect(dynamic s, List<dynamic> list)
        {
            if ((cdrShapeType)s.Type == cdrShapeType.cdrTextShape) { list.Add(s); return; }
            if ((cdrShapeType)s.Type == cdrShapeType.cdrGroupShape)
                for (int i = 1; i <= (int)s.Shapes.Count; i++) Collect(s.Shapes[i], list);
        }

        private static void Each(object app, string name, Action<dynamic> act)
        {
            List<dynamic> shapes = GetTextShapes(app);
            if (shapes.Count == 0) return;
            BatchRunner.Run(app, name, new Action(() => { foreach (var s in shapes) act(s); }));
        }

        public static void ApplyFont(dynamic app, string font)
        {
            Each((object)app, "套用字体", s => { s.Text.Story.Font = font; });
        }

        /// <summary>每个文本对象从候选里各随机取一种字体。</summary>
        public static void ApplyRandomFont(dynamic app, IList<string> fonts)
        {
            if (fonts == null || fonts.Count == 0) return;
            Each((object)app, "随机字体", s => { s.Text.Story.Font = fonts[_rnd.Next(fonts.Count)]; });
        }

        public static void ConvertCase(dynamic app, CaseMode mode)
        {
            Each((object)app, "大小写转换", s =>
            {
                string t = s.Text.Story.Text;
                s.Text.Story.Text = mode == CaseMode.Upper ? t.ToUpperInvariant()
                    : mode == CaseMode.Lower ? t.ToLowerInvariant()
                    : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t.ToLowerInvariant());
            });
        }

        /// <summary>toChinese：英文标点转中文标点；否则反之。数字之间的小数点不转。</summary>
        public static void ConvertSymbols(dynamic app, bool toChinese)
        {
            Each((object)app, "标点转换", s => { s.Text.Story.Text = Symbols((string)s.Text.Story.Text, toChinese); });
        }

        private static string Symbols(string t, bool toChinese)
        {
            var sb = new StringBuilder(t.Length);
            bool open = true;
            for (int i = 0; i < t.Length; i++)
            {
                string c = t[i].ToString();
                var pair = Punct.FirstOrDefault(p => p[toChinese ? 0 : 1] == c);
                if (pair != null) { sb.Append(pair[toChinese ? 1 : 0]); continue; }
                bool digits = i > 0 && i < t.Length - 1 && char.IsDigit(t[i - 1]) && char.IsDigit(t[i + 1]);
                if (toChinese && c == "." && !digits) sb.Append("。");
                else if (!toChinese && c == "。") sb.Append(".");
                else if (toChinese && c == "\"") { sb.Append(open ? "“" : "”"); open = !open; }
                else if (!toChinese && (c == "“" || c == "”")) sb.Append("\"");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>toParagraph：美术字转段落文本；否则段落文本转美术字。</summary>
        public static void ConvertTextType(dynamic app, bool toParagraph)
        {
            Each((object)app, toParagraph ? "转段落文本" : "转美术字", s =>
            {
                if (toParagraph) s.Text.ConvertToParagraph(); else s.Text.ConvertToArtistic();
            });
        }

        /// <summary>以最后选中的文本对象的字体为准，统一其余选中文本的字体。</summary>
        public static void MakeSameFont(dynamic app)
        {
            List<dynamic> shapes = GetTextShapes(app);
            if (shapes.Count < 2) return;
            string font = shapes[shapes.Count - 1].Text.Story.Font;
            Each((object)app, "统一字体", s => { s.Text.Story.Font = font; });
        }

        /// <summary>key：left / center / right / justify / force。</summary>
        public static void SetAlignment(dynamic app, string key)
        {
            cdrAlignment a;
            switch (key)
            {
                case "left": a = cdrAlignment.cdrLeftAlignment; break;
                case "center": a = cdrAlignment.cdrCenterAlignment; break;
                case "right": a = cdrAlignment.cdrRightAlignment; break;
                case "justify": a = cdrAlignment.cdrFullJustifyAlignment; break;
                case "force": a = cdrAlignment.cdrForceJustifyAlignment; break;
                default: return;
            }
            Each((object)app, "文本对齐", s => { s.Text.Story.Alignment = a; });
        }
    }
}
