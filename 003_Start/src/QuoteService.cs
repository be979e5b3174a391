/*
 * Builds quote line items from the current CorelDRAW selection. Each selected shape's bounding box
 * is converted to millimetres and a perimeter is derived for it. Advanced properties read through
 * the props service then override the item's name, material, mode, price, quantity, priority and
 * sequence. Loaded items are sorted by priority, then by their group's highest sequence, then by
 * group key, then by sequence. Static helpers normalize calculation-mode aliases and convert
 * between mm and display units, while the instance methods need an application with an active
 * document and selection.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;
using Application = Corel.Interop.VGCore.Application;

namespace Start
{
    /// <summary>
    /// 报价服务 — 管理报价数据 + 与CorelDRAW交互：
    /// 权限组读取(AdvancedPropsService) + 自动计算宽高/面积 + 属性修改
    /// </summary>
    public class QuoteService
    {
        /// <summary>
        /// Source of ActiveDocument and ActiveSelection; the loaders return an empty list or null
        /// whenever either is missing or throws.
        /// </summary>
        private readonly Application _app;
        /// <summary>
        /// May be null; ShapeToItem checks it before use, so items then keep their default name,
        /// mode and quantity.
        /// </summary>
        private readonly AdvancedPropsService _propsSvc;
        public QuoteService(Application app, AdvancedPropsService propsSvc)
        {
            _app = app;
            _propsSvc = propsSvc;
        }

        // 计算方式
        public static readonly string[] CalcModes = { "㎡", "周长", "周长延米", "个", "套", "支", "项", "米", "长边延米", "台班", "件", "组", "箱", "张" };
        /// <summary>
        /// The unit keys MmToUnit and UnitToMm recognize; any other string, including null, is
        /// treated as mm.
        /// </summary>
        public static readonly string[] Units = { "mm", "cm", "m" };

        /// <summary>
        /// 将旧的/别名计算方式统一为标准计算方式，无法识别时返回空字符串
        /// </summary>
        public static string NormalizeMode(string mode)
        {
            // Null becomes empty and surrounding spaces are trimmed, so " 平方米 " still maps to "㎡",
            // while empty input falls to the default and returns "".
            string m = (mode ?? "").Trim();
            switch (m)
            {
                case "平方米":
                    return "㎡";
                case "延米":
                    return "周长";
                case "最长边":
                case "最短边":
                case "宽延米":
                case "高延米":
                case "最长边延米":
                case "最短边延米":
                case "宽":
                case "高":
                    // All of these length-style aliases collapse to plain 米.
                    return "米";
                case "件":
                    return "件";
                case "周长":
                case "台班":
                case "周长延米":
                case "长边延米":
                case "㎡":
                case "个":
                case "套":
                case "张":
                case "支":
                case "箱":
                case "米":
                case "组":
                case "项":
                    return m;
                default:
                    return "";
            }
        }

        /// <summary>
        /// mm 转为指定单位显示值
        /// </summary>
        public static double MmToUnit(double mm, string unit)
        {
            // Rounding applies only here, so for 1234.5678 mm "cm" gives 123.457 and "m" gives
            // 1.2346; converting these back with UnitToMm does not restore the dropped digits.
            switch (unit)
            {
                case "cm": return Math.Round(mm / 10d, 3);
                case "m": return Math.Round(mm / 1000d, 4);
                default: return Math.Round(mm, 2);
            }
        }

        /// <summary>
        /// 指定单位的值转回 mm
        /// </summary>
        public static double UnitToMm(double val, string unit)
        {
            // No rounding is done, so 1.2346 m returns 1234.6 mm.
            switch (unit)
            {
                case "cm": return val * 10d;
                case "m": return val * 1000d;
                default: return val;
            }
        }

        /// <summary>
        /// 从选区加载报价项（读权限组 + 自动计算宽高面积）
        /// </summary>
        public List<QuoteItem> LoadFromSelection()
        {
            // Each COM access is guarded, and any failure returns the list collected so far (empty
            // here) instead of throwing.
            var items = new List<QuoteItem>();
            var doc = _app.ActiveDocument;
            if (doc == null) return items;
            dynamic sel = null;
            try
            {
                sel = _app.ActiveSelection;
            }
            catch
            {
                return items;
            }
            if (sel == null) return items;
            dynamic shapes = null;
            try
            {
                shapes = sel.Shapes;
            }
            catch
            {
                return items;
            }
            if (shapes == null) return items;
            int count = 0;
            try { count = shapes.Count; } catch { return items; }
            if (count == 0) return items;

            // Indexes run from 1 to count, following the selection collection's one-based
            // indexing.
            for (int i = 1; i <= count; i++)
            {
                dynamic shape = null;
                try { shape = shapes[i]; } catch { continue; }
                if (shape == null) continue;

                // A shape whose conversion throws, or that ShapeToItem rejects for having no width
                // or height, is skipped without stopping the loop.
                try
                {
                    var item = ShapeToItem(shape, doc);
                    if (item != null) items.Add(item);
                }
                catch { }
            }
            // 按优先级升序 + 组内次数降序排序（次数越多排越前）
            SortItems(items);
            return items;
        }

        /// <summary>
        /// 按优先级升序 + 组内次数降序排序（规则：主要排序字段为优先级，次要为次数 — 次数越多越靠前）
        /// </summary>
        public void SortItems(List<QuoteItem> items)
        {
            if (items == null || items.Count <= 1) return;
            // Maps each property key (null counted as "") to the highest Seq in that group, so a
            // whole group sorts by its best member.
            Dictionary<string, int> groupMax = new Dictionary<string, int>();
            foreach (var it in items)
            {
                string k = it.PropKey ?? "";
                if (!groupMax.TryGetValue(k, out var cur) || it.Seq > cur) groupMax[k] = it.Seq;
            }
            // Example: priority 1 sorts before 2; at equal priority, group A with max Seq 30 comes
            // before group B with max 20; equal maxima fall back to ordinal key order, which keeps
            // each group contiguous; inside a group higher Seq comes first. List.Sort is unstable,
            // so items tied on all four keys may swap.
            items.Sort((a, b) =>
            {
                // 优先级升序（1→2→3）
                int c = a.Priority.CompareTo(b.Priority);
                if (c != 0) return c;
                // 组间：次数降序（A组30次排B组30次前）
                c = groupMax[b.PropKey ?? ""].CompareTo(groupMax[a.PropKey ?? ""]);
                if (c != 0) return c;
                // 组名字母序
                c = string.CompareOrdinal(a.PropKey ?? "", b.PropKey ?? "");
                if (c != 0) return c;
                // 组内：次数降序（组内次数越多越靠前）
                return b.Seq.CompareTo(a.Seq);
            });
        }

        /// <summary>
        /// 找当前选区中面积最大的图形，转为报价项（可从任意选中图形调用，自动从全选区找最大）
        /// </summary>
        public QuoteItem BuildMaxAreaItem()
        {
            // Same guard chain as LoadFromSelection, but failures return null.
            var doc = _app.ActiveDocument;
            if (doc == null) return null;
            dynamic sel = null;
            try
            {
                sel = _app.ActiveSelection;
            }
            catch
            {
                return null;
            }
            if (sel == null) return null;
            dynamic shapes = null;
            try
            {
                shapes = sel.Shapes;
            }
            catch
            {
                return null;
            }
            if (shapes == null) return null;
            int count = 0;
            try { count = shapes.Count; } catch { return null; }
            if (count == 0) return null;
            dynamic best = null;
            // Starting at MinValue lets the first measurable shape win, and the strict comparison
            // keeps the earlier shape when areas tie.
            double bestArea = double.MinValue;
            for (int i = 1; i <= count; i++)
            {
                dynamic s = null;
                try { s = shapes[i]; } catch { continue; }
                if (s == null) continue;
                // 用宽高算面积 → 取最大
                try
                {
                    double l = 0, t = 0, w = 0, h = 0;
                    // Areas stay in document units because they are only compared with each other.
                    s.GetBoundingBox(out l, out t, out w, out h);
                    double area = w * h;
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = s;
                    }
                }
                catch { }
            }
            if (best == null) return null;
            // 转为正规报价项（读权限组、算宽高）
            var item = ShapeToItem(best, doc);
            if (item == null) return null;
            // Drops the single reference ShapeToItem added so the item can list every selected
            // shape instead.
            item.ShapeRefs.Clear();
            // 次数 = 选区中的图形总数
            for (int i = 1; i <= count; i++)
            {
                dynamic s = null;
                try { s = shapes[i]; } catch { continue; }
                if (s != null)
                {
                    item.ShapeRefs.Add(s);
                }
            }
            // Overrides any quantity read from properties; count also includes shapes that failed
            // to fetch, so 5 selected shapes give Quantity 5 even if ShapeRefs holds only 4.
            item.Quantity = count;
            return item;
        }

        /// <summary>
        /// Returns null when the bounding box cannot be read or has no positive width and height;
        /// otherwise returns an item with defaults that are then overlaid by properties.
        /// </summary>
        private QuoteItem ShapeToItem(dynamic shape, Document doc)
        {
            double l = 0, t = 0, w = 0, h = 0;
            try { shape.GetBoundingBox(out l, out t, out w, out h); }
            catch { return null; }
            if (w <= 0 || h <= 0) return null;

            // 宽高换算为 mm
            double wMm = 0, hMm = 0;
            // If conversion throws, the raw document-unit value is used as mm.
            try { wMm = doc.FromUnits(w, cdrUnit.cdrMillimeter); }
            catch { wMm = w; }
            try { hMm = doc.FromUnits(h, cdrUnit.cdrMillimeter); }
            catch { hMm = h; }
            double perimeterMm = GetPerimeterMm(shape, wMm, hMm, doc);

            // Defaults of quantity 1 and mode ㎡ remain unless the shape's properties supply valid
            // replacements.
            var item = new QuoteItem
            {
                WidthMm = wMm, HeightMm = hMm,
                PerimeterMm = perimeterMm,
                Quantity = 1, CalcMode = "㎡",
                ShapeRef = shape
            };
            item.ShapeRefs.Add(shape);

            // 读取图形上的高级属性
            try
            {
                // An exception partway through keeps the fields already assigned and still returns
                // the item, with HasProps left false.
                bool hasProps = _propsSvc != null && _propsSvc.HasProps(shape);
                if (hasProps)
                {
                    dynamic props = _propsSvc.GetProps(shape);
                    item.Name = props.Name ?? "";
                    item.Material = props.Material ?? "";
                    item.Remark = props.Remark ?? "";
                    if (!string.IsNullOrEmpty(props.CalcMode))
                    {
                        item.CalcMode = props.CalcMode;
                    }
                    // Price and quantity arrive as text; an unparsable price keeps the default,
                    // and a parsed quantity is used only when it is above 0.
                    if (double.TryParse(props.Price, out double pr)) item.UnitPrice = pr;
                    if (int.TryParse(props.Quantity, out int qt))
                    {
                        if (qt > 0) item.Quantity = qt;
                    }
                    // True only when the text is exactly "是".
                    item.LoadImage = (props.LoadImage == "是");
                    item.Priority = props.Priority;
                    item.Seq = props.Seq;
                    // Group key used by SortItems for grouping and ordering.
                    item.PropKey = props.ContentKey();
                    item.HasProps = true;
                }
            }
            catch { }

            return item;
        }

        /// <summary>
        /// 获取图形周长 mm：类型 1~4 的图形取曲线长度（doc.FromUnits 转为 mm），
        /// 否则按宽高计算 2*(宽+高)
        /// </summary>
        private double GetPerimeterMm(dynamic shape, double wMm, double hMm, Document doc)
        {
            try
            {
                // -1 means the type could not be read, which leads to the rectangle formula.
                int shapeType = -1;
                try
                {
                    shapeType = (int)shape.Type;
                }
                catch { /* 使用 -1 兜底 */ }
                // 类型 1~4 取曲线长度
                if (shapeType >= 1 && shapeType <= 4)
                {
                    dynamic curve = null;
                    try { curve = shape.Curve; } catch { }
                    // Without a curve the method falls through to the rectangle formula, so 100 ×
                    // 50 mm gives 300 mm.
                    if (curve != null)
                    {
                        double lenUnits = (double)curve.Length;
                        return doc.FromUnits(lenUnits, cdrUnit.cdrMillimeter);
                    }
                }
                // 默认为周长
                return 2 * (wMm + hMm);
            }
            catch { return 2 * (wMm + hMm); }
        }

        /// <summary>
        /// 同属性图形应用修改：名称/材质/次数/计算方式/单价
        /// </summary>
        public void ApplySameProps(List<QuoteItem> items, QuoteItem source, string field, object value)
        {
            // Peers are matched against the source's current Name, Material and CalcMode. If the
            // source was already edited in the field being propagated, its former peers no longer
            // match.
            if (items == null || source == null) return;
            foreach (var item in items)
            {
                if (item == source) continue;
                if (item.Name != source.Name || item.Material != source.Material
                    || item.CalcMode != source.CalcMode) continue;
                // Unrecognized field names change nothing.
                SetField(item, field, value);
            }
        }

        private void SetField(QuoteItem item, string field, object value)
        {
            switch (field)
            {
                // A value that is not a string becomes "".
                case "Name": item.Name = value as string ?? ""; break;
                case "Material": item.Material = value as string ?? ""; break;
                // Convert throws for values that are not numeric, which stops the loop partway.
                case "Quantity": item.Quantity = Convert.ToInt32(value); break;
                // Null or a value that is not a string falls back to ㎡.
                case "CalcMode": item.CalcMode = value as string ?? "㎡"; break;
                case "UnitPrice": item.UnitPrice = Convert.ToDouble(value); break;
            }
        }

        /// <summary>
        /// 计算报价总价
        /// </summary>
        public double CalcTotal(IEnumerable<QuoteItem> items)
        {
            if (items == null) return 0;
            double total = 0;
            // TotalPrice comes from each item, and the sum is rounded to 2 decimals once, after
            // all items are added.
            foreach (var item in items) total += item.TotalPrice;
            return Math.Round(total, 2);
        }

        /// <summary>
        /// 合并重复项（同名称+同材质+同尺寸+同计算方式+同单价）
        /// </summary>
        public List<QuoteItem> MergeSameProps(List<QuoteItem> items)
        {
            // Zero or one item returns the same list instance; otherwise a new list is built whose
            // first item of each group is kept and mutated.
            if (items == null || items.Count <= 1) return items;
            var result = new List<QuoteItem>();
            foreach (var item in items)
            {
                QuoteItem found = null;
                foreach (var r in result)
                {
                    // Sizes match within 0.01 mm and prices within 0.001, so widths of 100.004 and
                    // 100.009 merge; the first matching result wins.
                    if (r.Name == item.Name && r.Material == item.Material
                        && Math.Abs(r.WidthMm - item.WidthMm) < 0.01
                        && Math.Abs(r.HeightMm - item.HeightMm) < 0.01
                        && r.CalcMode == item.CalcMode
                        && Math.Abs(r.UnitPrice - item.UnitPrice) < 0.001)
                    { found = r; break; }
                }
                if (found != null)
                {
                    // Quantities add up, so items with quantities 1 and 3 become one item with 4.
                    found.Quantity += item.Quantity;
                    // Contains checks keep each shape reference listed once in the merged item.
                    if (item.ShapeRef != null && !found.ShapeRefs.Contains(item.ShapeRef))
                        found.ShapeRefs.Add(item.ShapeRef);
                    if (item.ShapeRefs != null)
                        foreach (var sr in item.ShapeRefs)
                            if (sr != null && !found.ShapeRefs.Contains(sr))
                                found.ShapeRefs.Add(sr);
                }
                else
                {
                    result.Add(item);
                }
            }
            return result;
        }
    }
}
