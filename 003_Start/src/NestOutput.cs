using System;
using System.Collections.Generic;
using System.Text;
using Corel.Interop.VGCore;

namespace Start
{
    /// <summary>
    /// 排版结果写回时的多板布局、材料说明文字与条码。
    /// </summary>
    internal static class NestOutput
    {
        /// <summary>
        /// 第 sheet 张板块左下角相对第一张的偏移（毫米），按 SheetOrder 方向排开，间距 BlockSpacing。
        /// </summary>
        public static void SheetOffset(NestOutputOptions output, int sheet, double w, double h, out double x, out double y)
        {
            if (output == null) output = new NestOutputOptions();
            double gap = output.BlockSpacing;
            x = 0; y = 0;
            switch (output.SheetOrder)
            {
                case 1: x = -sheet * (w + gap); break;  // 从右到左
                case 2: y = sheet * (h + gap); break;   // 从下到上
                case 3: y = -sheet * (h + gap); break;  // 从上到下
                default: x = sheet * (w + gap); break;  // 从左到右
            }
        }

        /// <summary>
        /// 材料说明：板材尺寸、第几张、件数、利用率，第二行为实际用料尺寸与后缀。
        /// </summary>
        public static string LegendText(NestResult result, int sheet, NestOutputOptions output, double w, double h, double usedW, double usedH)
        {
            int count = 0;
            var names = new List<string>();
            for (int i = 0; i < result.Placements.Count; i++)
            {
                NestPlacement pl = result.Placements[i];
                if (pl.SheetId != sheet || pl.PartIndex < 0 || pl.PartIndex >= result.Parts.Count) continue;
                count++;
                string n = result.Parts[pl.PartIndex].Name;
                if (!string.IsNullOrEmpty(n) && !names.Contains(n)) names.Add(n);
            }
            var sb = new StringBuilder();
            sb.Append("板材 ").Append(w.ToString("0.#")).Append("x").Append(h.ToString("0.#")).Append("mm  ")
              .Append("第 ").Append(sheet + 1).Append("/").Append(Math.Max(1, result.SheetCount)).Append(" 张  ")
              .Append(count).Append(" 件  利用率 ").Append(result.SheetUtilization(sheet).ToString("0.0")).Append("%");
            sb.Append("\r用料 ").Append(usedW.ToString("0.#")).Append("x").Append(usedH.ToString("0.#")).Append("mm");
            if (output != null && output.MarkWithFilename && names.Count > 0) sb.Append("  ").Append(string.Join(",", names.ToArray()));
            if (output != null && !string.IsNullOrEmpty(output.LegendSuffix)) sb.Append("  ").Append(output.LegendSuffix);
            return sb.ToString();
        }

        /// <summary>
        /// 在 layer 上画 Code 128 条码（只编码文字里的 ASCII 字符），左下角在 (x, y)，
        /// 高 h，最窄条宽 module（文档单位）。返回条组成的群组；无可编码字符时返回 null。
        /// </summary>
        public static Shape DrawBarcode(Layer layer, string text, double x, double y, double h, double module)
        {
            var ascii = new StringBuilder();
            foreach (char c in text ?? "") if (c >= 32 && c < 127) ascii.Append(c);
            string data = ascii.ToString().Trim();
            if (data.Length == 0) return null;
            bool[] bars = new ZXing.OneD.Code128Writer().encode(data);
            var range = new ShapeRange();
            for (int i = 0; i < bars.Length; i++)
            {
                if (!bars[i]) continue;
                int run = 1;
                while (i + run < bars.Length && bars[i + run]) run++;
                Shape bar = layer.CreateRectangle2(x + i * module, y, run * module, h);
                bar.Fill.ApplyUniformFill(layer.Page.Parent.Application.CreateRGBColor(0, 0, 0));
                bar.Outline.SetNoOutline();
                range.Add(bar);
                i += run - 1;
            }
            Shape group = range.Group();
            try { group.Name = "条码"; } catch { }
            return group;
        }
    }
}
