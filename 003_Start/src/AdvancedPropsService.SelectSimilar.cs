/*
 * Selects the shapes on the active page whose properties match those of the first selected shape,
 * and returns how many were selected. Each shape is handled in its own try, so one failing shape
 * is skipped. The selection is replaced only when something matched; a zero result leaves the
 * current selection untouched.
 */
using System;
using System.Collections.Generic;

namespace Start
{
    public partial class AdvancedPropsService
    {
        public int SelectSimilar()
        {
            var r = _app.ActiveSelectionRange;
            if (r == null || r.Count == 0) return 0;
            // 取第 1 个对象的属性作为基准
            dynamic src = r[1];
            if (!HasProps(src)) return 0; // 兜底
            var sprop = GetProps(src);
            var app = _app.ActiveDocument;
            if (app == null) return 0;
            var matched = new List<dynamic>();
            try
            {
                var page = app.ActivePage;
                var shapes = page.Shapes;
                // Shape collections are indexed from 1, so the loop runs up to Count inclusive.
                for (int i = 1; i <= shapes.Count; i++)
                {
                    try
                    {
                        dynamic s = shapes[i];
                        if (s == null) continue;
                        // Type 7 shapes also pass their child shapes to ScanGroupSame with the
                        // same list, and the shape itself is still compared below.
                        if ((int)s.Type == 7) {
                            try { ScanGroupSame(s.Shapes, sprop, matched); }
                            catch { }
                        }
                        if (!HasProps(s)) continue;
                        var p = GetProps(s);
                        if (!(bool)p.EqualsAll(sprop)) continue;
                        matched.Add(s); // 命中则加入
                    }
                    catch { }
                }
            }
            catch { }
            if (matched.Count == 0) return 0;
            try { app.ClearSelection(); } catch { }
            foreach (var m in matched)
                { try { m.Selected = true; } catch { } }
            return matched.Count;
        }
    }
}
