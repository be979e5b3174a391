/*
 * Collects shapes on the active page whose properties match a keyword, recursing into type 7
 * shapes via ScanGroupShapes, which shares the result list and scanned counter.
 */
using System;
using System.Collections.Generic;

namespace Start
{
    /// <summary>
    /// 高阶属性服务 — 纯读取（扫描）
    /// </summary>
    public partial class AdvancedPropsService
    {
        /// <summary>
        /// 扫描当前页上所有形状（组形状递归进入），收集 HasProps 且属性与关键字匹配的形状引用列表
        /// scanned 为累积计数，组内形状同样计入
        /// </summary>
        public List<dynamic> FindShapes(string keyword, out int scanned)
        {
            // Set before the null-document return, so callers get 0 and an empty list.
            scanned = 0;
            var results = new List<dynamic>();
            dynamic doc = _app.ActiveDocument;
            if (doc == null) return results;

            try
            {
                dynamic shapes = doc.ActivePage.Shapes;
                int count = (int)shapes.Count;
                // Shape indices run from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        dynamic shape = shapes[i];
                        if (shape == null) continue;
                        // Counted before any property check, so non-matching shapes are included.
                        scanned++;

                        // 组形状：进入组内部递归扫描
                        if ((int)shape.Type == 7)
                        {
                            try
                            {
                                ScanGroupShapes(shape.Shapes, keyword, results, ref scanned);
                            }
                            catch { }
                        }

                        // A type 7 shape is tested here too, after its contents, so its matching
                        // inner shapes come before it in results.
                        if (HasProps(shape))
                        {
                            var props = GetProps(shape);
                            if (props.Match(keyword))
                            {
                                results.Add(shape);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // Swallowed errors skip a failing shape, or end the scan early, returning what was
            // gathered so far.
            return results;
        }
    }
}
