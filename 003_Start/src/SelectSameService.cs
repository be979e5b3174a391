/*
 * Selects every shape in the active document that shares chosen attributes with the active shape,
 * and also replaces selected shapes with copies of a source shape or swaps two shapes' positions.
 * SelectSame first tries TryFastPathCql, which handles a lone fill-colour or outline-colour
 * criterion with one query and an exact colour recheck. Otherwise it reads the reference
 * attributes once, gathers candidates by a CQL FindShapes query, by a flat walk or by a leaf walk
 * into groups, and filters them with Matches. Group descendants are pruned before selection, and
 * results are applied through SelectShapesBatch. ReplaceShapes and SwapPositions share one anchor
 * scheme that maps 0–8 to a 3×3 grid of points on a shape's bounding box.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace Start
{
    public class SelectSameService
    {
        /// <summary>
        /// Host application object; every public method reads the active document, shape or
        /// selection from it at call time, so nothing is cached between calls.
        /// </summary>
        private readonly Application _app;

        public SelectSameService(Application app)
        {
            _app = app;
        }

        /// <summary>
        /// Returns how many shapes end up selected. Throws when no document is open or nothing is
        /// selected. Reference values that cannot be read stay NaN, -1 or null, and the matching
        /// criterion then rejects every candidate, leaving the reference itself as the only shape
        /// added in the filtering path.
        /// </summary>
        public int SelectSame(SelectSameOptions opt)
        {
            Document doc = _app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("没有打开的文档。");

            // ActiveShape is the reference; every comparison below is made against values read
            // from it before any candidates are gathered.
            Shape refShape = _app.ActiveShape;
            if (refShape == null) throw new InvalidOperationException("请先选中一个参考对象。");

            var swTotal = System.Diagnostics.Stopwatch.StartNew();

            // --- CQL 快速路径 ---
            int fastCount = TryFastPathCql(doc, refShape, opt);
            // A non-negative result means the fast path already selected shapes and refreshed the
            // view; -1 means it did not apply or failed, so the general path continues.
            if (fastCount >= 0)
            {
                swTotal.Stop();
                return fastCount;
            }

            // Converts the millimetre tolerance into document units so it can be compared with
            // SizeWidth and SizeHeight directly; e.g. 2.54 mm in an inch document gives 2.54 /
            // 25.4 = 0.1.
            double tolDoc = opt.ToleranceMm / UnitToMm();

            // --- 读取视口矩形（用于过滤）---
            double vx1 = 0, vy1 = 0, vx2 = 0, vy2 = 0;
            // Viewport filtering is dropped when searching all pages, because the visible
            // rectangle only describes the active page; it is also dropped when no rectangle could
            // be obtained.
            bool hasViewport = opt.Viewport && !opt.AllPages && GetViewportRect(doc, out vx1, out vy1, out vx2, out vy2);

            // --- 提取参考对象属性 ---
            double refW = double.NaN, refH = double.NaN, refOutW = double.NaN, refRot = double.NaN;
            double refWMm = double.NaN, refHMm = double.NaN;
            int refFillType = -1, cqlType = -1;
            string refFont = null, refLayer = null;
            double refFontSize = double.NaN;
            Color refOutColor = null, refFillColor = null;

            // Each reference read is guarded separately so one failing property leaves only its
            // own value unset instead of aborting the whole search.
            if (opt.SameSize)
            {
                try { refW = refShape.SizeWidth; refH = refShape.SizeHeight;
                    // 转成 mm 用于 CQL
                    refWMm = doc.FromUnits(refW, cdrUnit.cdrMillimeter);
                    refHMm = doc.FromUnits(refH, cdrUnit.cdrMillimeter);
                } catch { }
            }
            if (opt.SameType)
            {
                try { cqlType = (int)refShape.Type; } catch { }
            }
            if (opt.SameOutlineW)
            {
                try { refOutW = refShape.Outline.Width; } catch { }
            }
            if (opt.SameRotation)
            {
                try { refRot = refShape.RotationAngle; } catch { }
            }
            if (opt.SameFillType || opt.SameFillColor)
            {
                // An unreadable reference fill is recorded as fill type 0, the same value the
                // candidate-side checks fall back to when a fill cannot be read.
                try { refFillType = (int)refShape.Fill.Type; } catch { refFillType = 0; }
            }
            if (opt.SameLayer)
            {
                try { refLayer = refShape.Layer.Name; } catch { }
            }
            if (opt.SameOutlineColor)
            {
                refOutColor = GetOutlineColor(refShape) as Color;
            }
            if (opt.SameFillColor)
            {
                refFillColor = GetFillColor(refShape) as Color;
            }
            // Font data is read through dynamic because GetFontName and GetFontSize probe several
            // property paths that are not all on the typed interface.
            if (opt.SameFont || opt.SameFontSize)
            {
                dynamic refDyn = refShape;
                if (opt.SameFont) refFont = GetFontName(refDyn);
                if (opt.SameFontSize) refFontSize = GetFontSize(refDyn);
            }

            // --- 判断是否需要遍历（文本/颜色等需要逐一判定）---
            bool typeNeedsTraversal = opt.SameType && CqlTypeName(cqlType) == null;
            // The query only encodes shape type and fill type, so every other enabled criterion,
            // or a type with no query name, forces a per-shape check after the candidates are
            // gathered.
            bool needsTraversal = opt.SameOutlineW || opt.SameRotation || opt.SameLayer ||
                                  opt.SameFont || opt.SameFontSize || typeNeedsTraversal ||
                                  opt.SameSize || opt.SameFillColor || opt.SameOutlineColor;

            // --- 构建 CQL 查询 ---
            string cql = BuildCqlQuery(opt, opt.ToleranceMm, refWMm, refHMm, cqlType, refFillType, refFillColor, refOutColor, hasViewport, vx1, vy1, vx2, vy2);

            var swEnum = System.Diagnostics.Stopwatch.StartNew();
            var matches = new List<Corel.Interop.VGCore.Shape>(1024);
            // A null query means neither type nor fill type could be expressed, so candidates come
            // from enumeration instead.
            bool useCql = !string.IsNullOrEmpty(cql);
            bool cqlOk = false;
            bool groupUnsupported = false;
            bool inGroup = false;

            // With IncludeGroups the query is skipped and candidates are the leaf shapes inside
            // groups at any depth; groups themselves are never candidates here.
            if (opt.IncludeGroups)
            {
                useCql = false;
                // A one-element array lets the recursive walk report back whether any leaf came
                // from inside a group.
                bool[] flag = new bool[] { false };
                try
                {
                    if (opt.AllPages)
                        foreach (Corel.Interop.VGCore.Page page in doc.Pages)
                            EnumerateLeafShapes(page.Shapes, matches, flag);
                    else
                        EnumerateLeafShapes(doc.ActivePage.Shapes, matches, flag);
                }
                catch (Exception ex)
                {
                    groupUnsupported = true;
                    string _ = ex.Message;
                }
                // When any leaf was inside a group, selection later goes shape by shape rather
                // than through one range.
                inGroup = flag[0];
            }
            else
            {
                bool oldOpt = false;
                // Optimization is switched on for the bulk search and restored to its prior value
                // once candidates are gathered.
                try { oldOpt = _app.Optimization; _app.Optimization = true; } catch { }

                if (useCql)
                {
                    try
                    {
                        ShapeRange found;
                        if (opt.AllPages)
                        {
                            foreach (Corel.Interop.VGCore.Page page in doc.Pages)
                            {
                                // An empty name and cdrNoShape leave the query string as the only
                                // filter; found ranges are 1-based.
                                found = page.Shapes.FindShapes("", cdrShapeType.cdrNoShape, false, cql);
                                if (found != null && found.Count > 0)
                                    for (int i = 1; i <= found.Count; i++) matches.Add(found[i]);
                            }
                        }
                        else
                        {
                            found = doc.ActivePage.Shapes.FindShapes("", cdrShapeType.cdrNoShape, false, cql);
                            if (found != null && found.Count > 0)
                                for (int i = 1; i <= found.Count; i++) matches.Add(found[i]);
                        }
                        cqlOk = true;
                    }
                    catch (Exception ex) { groupUnsupported = true; string _ = ex.Message; matches.Clear(); }
                }

                // On a query failure, or when no query was built, the candidate list is rebuilt
                // from a flat top-level enumeration of the page or pages, and every later check
                // runs shape by shape.
                if (!cqlOk || groupUnsupported)
                {
                    cqlOk = false;
                    matches.Clear();
                    if (opt.AllPages)
                        foreach (Corel.Interop.VGCore.Page page in doc.Pages)
                            EnumerateShapes(page.Shapes, false, matches);
                    else
                        EnumerateShapes(doc.ActivePage.Shapes, false, matches);
                }

                try { _app.Optimization = oldOpt; } catch { }
            }
            swEnum.Stop();
            long tEnum = swEnum.ElapsedMilliseconds;

            // A successful query with no hits clears the selection and returns 0 without adding
            // the reference shape.
            if (cqlOk && matches.Count == 0)
            {
                doc.ClearSelection();
                swTotal.Stop();
                return 0;
            }

            // --- 后处理 ---
            if (cqlOk && !needsTraversal)
            {
                // 视口过滤（只做位置 intersect，不做逐一属性）
                var swPost0 = System.Diagnostics.Stopwatch.StartNew();
                // Here the query alone decided attributes, so only the visible-area overlap is
                // tested before selecting.
                if (hasViewport)
                {
                    var filtered0 = new List<Corel.Interop.VGCore.Shape>(matches.Count);
                    foreach (var s in matches)
                    {
                        if (IntersectsViewport(s, vx1, vy1, vx2, vy2))
                            filtered0.Add(s);
                    }
                    matches = filtered0;
                }
                // The returned count is the number of shapes passed for selection after viewport
                // filtering.
                SelectShapesBatch(doc, matches);
                swPost0.Stop();
                long tPost0 = swPost0.ElapsedMilliseconds;
                swTotal.Stop();
                return matches.Count;
            }

            // --- 逐一过滤 ---
            var swPost = System.Diagnostics.Stopwatch.StartNew();
            bool oldEvents = true;
            // Events are suppressed while each candidate's properties are read; the finally block
            // restores the prior setting even if a check throws.
            try { oldEvents = _app.EventsEnabled; _app.EventsEnabled = false; } catch { }

            bool refIsGroup = IsGroupShape(refShape);
            var filtered = new List<Corel.Interop.VGCore.Shape>(matches.Count);
            // The reference is put first so it stays selected even when its own attributes cannot
            // be read; it is left out when it is a group and leaves are being matched, since group
            // shapes are not leaf candidates.
            if (!(opt.IncludeGroups && refIsGroup))
                filtered.Add(refShape);

            bool cqlAlreadyFilteredSize = cqlOk && !needsTraversal;

            try
            {
                foreach (var s in matches)
                {
                    // Skips the reference when it shows up among the candidates so it is not added
                    // twice.
                    if (ObjectFrameService.IsSameCom(s, refShape)) continue;
                    if (cqlAlreadyFilteredSize)
                    {
                        if (hasViewport && !IntersectsViewport(s, vx1, vy1, vx2, vy2)) continue;
                        if (MatchesRemaining(s, opt, tolDoc, refOutW, refRot, refFont, refFontSize, refLayer, cqlType, typeNeedsTraversal))
                            filtered.Add(s);
                        continue;
                    }
                    // The viewport overlap test comes before Matches so off-screen shapes skip the
                    // property reads.
                    if (hasViewport && !IntersectsViewport(s, vx1, vy1, vx2, vy2)) continue;
                    if (Matches(s, opt, tolDoc, refW, refH, cqlType, refOutW, refRot, refFillType, refFont, refFontSize, refLayer, refOutColor, refFillColor))
                        filtered.Add(s);
                }
            }
            finally
            {
                try { _app.EventsEnabled = oldEvents; } catch { }
            }

            swPost.Stop();
            long tPost = swPost.ElapsedMilliseconds;

            var swSel = System.Diagnostics.Stopwatch.StartNew();
            // Group and its descendant share a COM RCW; selecting both in one range
            // makes CorelDRAW reject with E_INVALIDARG on a Show(). Drop descendants.
            var safeSel = PruneGroupConflicts(filtered);
            // inGroup forces one-by-one selection when leaves inside groups are involved,
            // bypassing the range built from an array.
            SelectShapesBatch(doc, safeSel, inGroup);
            swSel.Stop();
            long tSel = swSel.ElapsedMilliseconds;

            RefreshViewTwice(doc);
            swTotal.Stop();
            // The count reflects the pruned list, so descendants of a matched group are not
            // counted separately.
            return safeSel.Count;
        }

        /// <summary>
        /// Refreshes the active view and then the window, falling back to an application-wide
        /// refresh when the window refresh throws; the pair of refreshes runs two times.
        /// </summary>
        private static void RefreshViewTwice(Document doc)
        {
            for (int i = 0; i < 2; i++)
            {
                try { dynamic v = doc.ActiveWindow.ActiveView; v.Refresh(); } catch { }
                try { doc.ActiveWindow.Refresh(); } catch { try { doc.Application.Refresh(); } catch { } }
            }
        }

        private static void EnumerateLeafShapes(Corel.Interop.VGCore.Shapes shapes,
                                                List<Corel.Interop.VGCore.Shape> result,
                                                bool[] inGroup)
        {
            EnumerateLeafShapes(shapes, result, false, inGroup);
        }

        /// <summary>
        /// Recursive walk that adds only non-group shapes; groups are opened through their own
        /// Shapes collection at every depth.
        /// </summary>
        private static void EnumerateLeafShapes(Corel.Interop.VGCore.Shapes shapes,
                                                List<Corel.Interop.VGCore.Shape> result,
                                                bool insideGroup,
                                                bool[] inGroup)
        {
            Corel.Interop.VGCore.ShapeRange shapeRange = null;
            int count = 0;
            // Prefers a ShapeRange snapshot from All(); when that fails, it indexes the Shapes
            // collection directly, and if even its Count fails the level is skipped.
            try { shapeRange = shapes.All(); } catch { }
            if (shapeRange != null)
            {
                try { count = shapeRange.Count; }
                catch { count = 0; }
            }
            else
            {
                try { count = shapes.Count; }
                catch { return; }
            }

            // Both collections are 1-based, so the loop runs 1..count; an item that cannot be
            // fetched is skipped.
            for (int i = 1; i <= count; i++)
            {
                Corel.Interop.VGCore.Shape s = null;
                try
                {
                    s = shapeRange != null ? shapeRange[i] : shapes[i];
                }
                catch { continue; }

                bool isGroup = false;
                // If the type cannot be read the shape is treated as a leaf and added.
                try { isGroup = (s.Type == cdrShapeType.cdrGroupShape); } catch { }

                if (isGroup)
                {
                    EnumerateLeafShapes(s.Shapes, result, true, inGroup);
                }
                else
                {
                    result.Add(s);
                    // Only leaves reached through a group set the flag; top-level leaves leave it
                    // unchanged.
                    if (insideGroup && inGroup != null) inGroup[0] = true;
                }
            }
        }

        /// <summary>
        /// Replaces the current selection with the given shapes while redraw is suspended through
        /// BatchRunner.
        /// </summary>
        private static void SelectShapesBatch(Document doc, List<Corel.Interop.VGCore.Shape> shapes,
                                              bool forceExact = false)
        {
            BatchRunner.SuspendRedraw(doc.Application, () =>
            {
                // Clearing first means an empty list results in nothing selected.
                doc.ClearSelection();
                if (shapes.Count == 0) return;

                // The bulk route builds one ShapeRange from an object array and is used only when
                // the range holds every input shape; otherwise the per-shape route below runs.
                if (!forceExact)
                {
                    try
                    {
                        var arr = new object[shapes.Count];
                        for (int i = 0; i < shapes.Count; i++) arr[i] = shapes[i];
                        ShapeRange range = doc.CreateShapeRangeFromArray(ref arr);
                        if (range != null && range.Count == shapes.Count)
                        {
                            range.AddToSelection();
                            return;
                        }
                    }
                    catch { }
                }

                bool first = true;
                foreach (var s in shapes)
                {
                    try
                    {
                        // CreateSelection on the first shape replaces any selection, and later
                        // shapes are added; a shape that throws is skipped, so the selection can
                        // be smaller than the list.
                        if (first) { s.CreateSelection(); first = false; }
                        else s.AddToSelection();
                    }
                    catch { }
                }
            });
        }

        private static string BuildCqlQuery(SelectSameOptions opt, double tol,
            double refW, double refH, int refType, int refFillType,
            Corel.Interop.VGCore.Color refFillColor, Corel.Interop.VGCore.Color refOutColor,
            bool hasViewport, double vx1, double vy1, double vx2, double vy2)
        {
            var parts = new List<string>();
            if (opt.SameType && refType >= 0)
            {
                string tn = CqlTypeName(refType);
                if (tn != null) parts.Add("@type = '" + tn + "'");
            }
            if (opt.SameFillType && refFillType >= 0)
            {
                string ft = CqlFillTypeName(refFillType);
                if (ft != null) parts.Add("@fill.type = '" + ft + "'");
            }
            // Null tells SelectSame to enumerate instead of querying.
            if (parts.Count <= 0) return null;
            return string.Join(" and ", parts);
        }

        /// <summary>
        /// Per-shape check for the criteria the query cannot express: layer, rotation, outline
        /// width, unnamed type, font and font size. A missing reference value or an unreadable
        /// candidate value rejects the shape.
        /// </summary>
        private static bool MatchesRemaining(Corel.Interop.VGCore.Shape s, SelectSameOptions opt,
            double tol, double refOutW, double refRot, string refFont, double refFontSize, string refLayer,
            int refType, bool typeNeedsTraversal)
        {
            if (opt.SameLayer)
            {
                if (refLayer == null) return false;
                string l = null;
                try { l = s.Layer.Name; } catch { return false; }
                if (l != refLayer) return false;
            }
            if (opt.SameRotation)
            {
                if (double.IsNaN(refRot)) return false;
                double r;
                try { r = (double)s.RotationAngle; } catch { return false; }
                // Rotation must agree within 0.5 of the RotationAngle value.
                if (Math.Abs(r - refRot) > 0.5) return false;
            }
            if (opt.SameOutlineW)
            {
                if (double.IsNaN(refOutW)) return false;
                double w;
                try { w = (double)s.Outline.Width; } catch { return false; }
                // Outline width tolerance is a tenth of the size tolerance with a floor of 0.001;
                // e.g. tol 0.1 allows widths within 0.01 of the reference.
                if (Math.Abs(w - refOutW) > Math.Max(tol * 0.1, 0.001)) return false;
            }
            if (typeNeedsTraversal && opt.SameType)
            {
                if (refType < 0) return false;
                int cqlType;
                try { cqlType = (int)s.Type; } catch { return false; }
                if (cqlType != refType) return false;
            }
            if (opt.SameFont || opt.SameFontSize)
            {
                // Font criteria reject any shape that is not a text shape before probing its text.
                try { if (s.Type != cdrShapeType.cdrTextShape) return false; } catch { return false; }
                dynamic shape = s;
                if (opt.SameFont)
                {
                    string sf = GetFontName(shape);
                    if (refFont == null || sf != refFont) return false;
                }
                if (opt.SameFontSize)
                {
                    if (double.IsNaN(refFontSize)) return false;
                    double sfs = GetFontSize(shape);
                    if (double.IsNaN(sfs) || Math.Abs(sfs - refFontSize) > 0.01) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps a numeric shape type to its CQL name; null means the type has no query form and
        /// SelectSame compares it shape by shape.
        /// </summary>
        private static string CqlTypeName(int cdrType)
        {
            switch (cdrType)
            {
                case 1: return "rectangle";
                case 2: return "ellipse";
                case 3: return "curve";
                case 6: return null;
                case 7: return "group";
                case 5: return "bitmap";
                case 4: return "polygon";
                case 19: return "connector";
                default: return null;
            }
        }

        /// <summary>
        /// Maps a numeric fill type to its CQL name; an unlisted value yields null and the
        /// fill-type clause is omitted.
        /// </summary>
        private static string CqlFillTypeName(int cdrFillType)
        {
            switch (cdrFillType)
            {
                case 0: return "none";
                case 1: return "uniform";
                case 2: return "fountain";
                case 3: return "postscript";
                case (int)Corel.Interop.VGCore.cdrFillType.cdrPatternFill: return "pattern";
                case (int)Corel.Interop.VGCore.cdrFillType.cdrTextureFill: return "texture";
                case (int)Corel.Interop.VGCore.cdrFillType.cdrHatchFill: return "hatch";
                default: return null;
            }
        }

        /// <summary>
        /// Confirms a query hit against the reference colour using IsSame. For fills, refNoFill
        /// accepts only no-fill shapes, and otherwise only uniform fills whose colour matches;
        /// outline checks compare the outline colour.
        /// </summary>
        private static bool ExactColorMatch(Corel.Interop.VGCore.Shape s, bool fillColor,
                                            Corel.Interop.VGCore.Color refColor, bool refNoFill)
        {
            if (fillColor)
            {
                Corel.Interop.VGCore.Fill fill = null;
                int ft = 0;
                try { fill = s.Fill; ft = (int)fill.Type; } catch { ft = 0; }
                // A fill that cannot be read leaves ft at 0 before this comparison.
                if (refNoFill) return ft == (int)cdrFillType.cdrNoFill;
                if (ft != (int)cdrFillType.cdrUniformFill) return false;
                Corel.Interop.VGCore.Color c = null;
                if (fill != null) { try { c = fill.UniformColor; } catch { } }
                return c != null && c.IsSame(refColor);
            }
            else
            {
                Corel.Interop.VGCore.Outline ol = null;
                try { ol = s.Outline; } catch { return false; }
                Corel.Interop.VGCore.Color c = null;
                try { c = ol.Color; } catch { }
                if (c != null) return c.IsSame(refColor);
                return false;
            }
        }

        /// <summary>
        /// Handles only the case where fill colour or outline colour is the single enabled
        /// criterion, with no groups and no viewport. Returns the number selected, 0 after clearing
        /// when nothing matched, or -1 to let SelectSame take the general path.
        /// </summary>
        private int TryFastPathCql(Document doc, Corel.Interop.VGCore.Shape refShape, SelectSameOptions opt)
        {
            // Leaf shapes inside groups need the walk in SelectSame, so this path declines.
            if (opt.IncludeGroups) return -1;

            // Both flags require every other criterion off; at most one can be true, since each
            // requires the other's option to be off.
            bool onlyFillColor = opt.SameFillColor && !opt.SameSize && !opt.SameType &&
                                 !opt.SameOutlineW && !opt.SameOutlineColor &&
                                 !opt.SameRotation && !opt.SameFillType &&
                                 !opt.SameFont && !opt.SameFontSize && !opt.SameLayer && !opt.Viewport;
            bool onlyOutlineColor = opt.SameOutlineColor && !opt.SameSize && !opt.SameType &&
                                    !opt.SameOutlineW && !opt.SameFillColor &&
                                    !opt.SameRotation && !opt.SameFillType &&
                                    !opt.SameFont && !opt.SameFontSize && !opt.SameLayer && !opt.Viewport;
            if (!onlyFillColor && !onlyOutlineColor) return -1;

            try
            {
                string clauseValue = null;
                Corel.Interop.VGCore.Color refColor = null;
                bool refNoFill = false;

                if (onlyFillColor)
                {
                    // An unreadable reference fill is treated as no fill, which selects no-fill
                    // shapes.
                    try { refNoFill = (refShape.Fill.Type == cdrFillType.cdrNoFill); }
                    catch { refNoFill = true; }

                    if (!refNoFill)
                    {
                        try
                        {
                            refColor = refShape.Fill.UniformColor;
                            clauseValue = BuildColorCqlExpr(refColor);
                        }
                        catch { }
                        if (clauseValue == null) return -1;
                    }
                }
                else
                {
                    try
                    {
                        refColor = refShape.Outline.Color;
                        clauseValue = BuildColorCqlExpr(refColor);
                    }
                    catch { }
                    if (clauseValue == null) return -1;
                }

                // The query compares RGB integers, e.g. "@fill.color.rgb = rgb(255,128,0)"; the
                // no-fill case matches on fill type instead.
                string query = refNoFill
                    ? "@fill.type = 'none'"
                    : ((onlyFillColor ? "@fill.color.rgb" : "@outline.color.rgb") + " = " + clauseValue);

                bool oldOpt = false;
                bool oldEvents = true;
                // Optimization and events are changed for the search and restored in the finally
                // block, before any selection is made.
                try { oldOpt = _app.Optimization; _app.Optimization = true; } catch { }
                try { oldEvents = _app.EventsEnabled; _app.EventsEnabled = false; } catch { }

                var matches = new List<Corel.Interop.VGCore.Shape>();
                bool ok = false;
                try
                {
                    if (opt.AllPages)
                    {
                        foreach (Corel.Interop.VGCore.Page page in doc.Pages)
                        {
                            try
                            {
                                // With all pages, a failing page is skipped and the rest are still
                                // searched; on the active page alone an error reaches the outer
                                // catch and returns -1.
                                ShapeRange found = page.Shapes.FindShapes(
                                    "", cdrShapeType.cdrNoShape, false, query);
                                if (found != null && found.Count > 0)
                                {
                                    for (int i = 1; i <= found.Count; i++)
                                    {
                                        var s = found[i];
                                        // CQL matches on the RGB projection only, so each hit is
                                        // rechecked with IsSame against the reference colour
                                        // before it is kept.
                                        if (ExactColorMatch(s, onlyFillColor, refColor, refNoFill))
                                            matches.Add(s);
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        ShapeRange found = doc.ActivePage.Shapes.FindShapes(
                            "", cdrShapeType.cdrNoShape, false, query);
                        if (found != null && found.Count > 0)
                        {
                            for (int i = 1; i <= found.Count; i++)
                            {
                                var s = found[i];
                                if (ExactColorMatch(s, onlyFillColor, refColor, refNoFill))
                                    matches.Add(s);
                            }
                        }
                    }
                    ok = true;
                }
                finally
                {
                    try { _app.EventsEnabled = oldEvents; } catch { }
                    try { _app.Optimization = oldOpt; } catch { }
                }

                if (!ok) return -1;

                // Returning 0 rather than -1 stops SelectSame from running the general path for an
                // empty result.
                if (matches.Count == 0)
                {
                    doc.ClearSelection();
                    RefreshViewTwice(doc);
                    return 0;
                }
                SelectShapesBatch(doc, matches);
                RefreshViewTwice(doc);
                return matches.Count;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Turns a colour's hex value into a CQL rgb() literal, or null when the colour is null or
        /// its hex text is shorter than six digits or unparsable.
        /// </summary>
        private static string BuildColorCqlExpr(Corel.Interop.VGCore.Color c)
        {
            if (c == null) return null;
            // 只走 rgb() 整型表达式
            try
            {
                // A leading '#' is removed and the first three digit pairs are read as red, green
                // and blue; e.g. "#FF8000" becomes rgb(255,128,0).
                string hex = (c.HexValue ?? "").Trim().TrimStart('#');
                if (hex.Length >= 6)
                {
                    int rv = Convert.ToInt32(hex.Substring(0, 2), 16);
                    int gv = Convert.ToInt32(hex.Substring(2, 2), 16);
                    int bv = Convert.ToInt32(hex.Substring(4, 2), 16);
                    return "rgb(" + rv + "," + gv + "," + bv + ")";
                }
            }
            catch { }
            return null;
        }

        private static string BuildColorCondition(string prop, Corel.Interop.VGCore.Color c)
        {
            string expr = BuildColorCqlExpr(c);
            if (expr == null) return null;
            bool isCmyk = false;
            try { isCmyk = (c.Type == cdrColorType.cdrColorCMYK); } catch { }
            if (!isCmyk) return prop + " = " + expr;
            return prop + ".type = 'cmyk' and " + prop + ".rgb = " + expr;
        }

        /// <summary>
        /// Full per-shape comparison used when the query could not filter. Checks run in a fixed
        /// order and the first failing criterion returns false; a missing reference value rejects
        /// the candidate.
        /// </summary>
        private static bool Matches(Corel.Interop.VGCore.Shape s, SelectSameOptions opt, double tol,
                                    double refW, double refH, int refType, double refOutW,
                                    double refRot, int refFillType, string refFont, double refFontSize,
                                    string refLayer, Corel.Interop.VGCore.Color refOutColor,
                                    Corel.Interop.VGCore.Color refFillColor)
        {
            if (opt.SameType)
            {
                if (refType < 0) return false;
                int cqlType;
                try { cqlType = (int)s.Type; } catch { return false; }
                if (cqlType != refType) return false;
            }

            if (opt.SameLayer)
            {
                if (refLayer == null) return false;
                string l = null;
                try { l = s.Layer.Name; } catch { return false; }
                if (l != refLayer) return false;
            }

            Corel.Interop.VGCore.Fill fill = null;
            int fillTypeValue = -2;
            if (opt.SameFillType || opt.SameFillColor)
            {
                // A fill that cannot be read counts as no fill, so it can still match a no-fill
                // reference.
                try { fill = s.Fill; fillTypeValue = (int)fill.Type; }
                catch { fillTypeValue = (int)cdrFillType.cdrNoFill; }
                if (opt.SameFillType)
                {
                    if (refFillType < 0) return false;
                    if (fillTypeValue != refFillType) return false;
                }
            }

            if (opt.SameSize)
            {
                if (double.IsNaN(refW) || double.IsNaN(refH)) return false;
                double sw, sh;
                try { sw = s.SizeWidth; sh = s.SizeHeight; }
                catch { return false; }
                // Width and height each must be within tol in document units; e.g. reference 50×30
                // with tol 0.5 accepts 50.4×30.2 but rejects 50.6×30.
                if (Math.Abs(sw - refW) > tol || Math.Abs(sh - refH) > tol) return false;
            }

            if (opt.SameRotation)
            {
                if (double.IsNaN(refRot)) return false;
                double rv;
                try { rv = (double)s.RotationAngle; }
                catch { return false; }
                if (Math.Abs(rv - refRot) > 0.5) return false;
            }

            Corel.Interop.VGCore.Outline outline = null;
            if (opt.SameOutlineW || opt.SameOutlineColor)
            {
                // The outline is fetched once and shared by the width and colour checks; failure
                // to get it rejects the shape when either is enabled.
                try { outline = s.Outline; } catch { return false; }
            }

            if (opt.SameOutlineW)
            {
                if (double.IsNaN(refOutW)) return false;
                double ow;
                try { ow = (double)outline.Width; }
                catch { return false; }
                if (Math.Abs(ow - refOutW) > Math.Max(tol * 0.1, 0.001)) return false;
            }

            if (opt.SameOutlineColor)
            {
                if (refOutColor == null) return false;
                Corel.Interop.VGCore.Color oc = null;
                try { dynamic d = outline; oc = d.Color; } catch { }
                if (oc == null || !oc.IsSame(refOutColor)) return false;
            }

            if (opt.SameFillColor)
            {
                // A no-fill reference matches only no-fill shapes; otherwise the shape must have a
                // uniform fill whose colour IsSame as the reference.
                if (refFillType == (int)cdrFillType.cdrNoFill)
                {
                    if (fillTypeValue != (int)cdrFillType.cdrNoFill) return false;
                }
                else
                {
                    if (refFillColor == null) return false;
                    if (fillTypeValue != (int)cdrFillType.cdrUniformFill) return false;
                    Corel.Interop.VGCore.Color fc = null;
                    // Color is tried first and UniformColor is tried if it yields nothing,
                    // matching the order GetFillColor uses for the reference.
                    try { dynamic f = fill; fc = f.Color; }
                    catch { }
                    if (fc == null)
                    {
                        try { dynamic f2 = fill; fc = f2.UniformColor; }
                        catch { }
                    }
                    if (fc == null || !fc.IsSame(refFillColor)) return false;
                }
            }

            if (opt.SameFont || opt.SameFontSize)
            {
                try { if (s.Type != cdrShapeType.cdrTextShape) return false; }
                catch { return false; }

                dynamic shape = s;

                if (opt.SameFont)
                {
                    string sf = GetFontName(shape);
                    if (refFont == null || sf != refFont) return false;
                }

                if (opt.SameFontSize)
                {
                    if (double.IsNaN(refFontSize)) return false;
                    double sfs = GetFontSize(shape);
                    if (double.IsNaN(sfs) || Math.Abs(sfs - refFontSize) > 0.01) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces every selected shape except ActiveShape with a resized duplicate of
        /// ActiveShape, keeping the chosen anchor point of each target fixed, then deletes the
        /// target. Returns the number replaced; throws when no document, no active shape or no
        /// other selected shape exists.
        /// </summary>
        public int ReplaceShapes(bool fitSize, bool fitHeight, bool fitWidth, int anchor)
        {
            Document doc = _app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("没有打开的文档。");

            Corel.Interop.VGCore.Shape source = _app.ActiveShape;
            if (source == null) throw new InvalidOperationException("请先选中对象，最后选中的作为替换源。");

            var targets = new List<Corel.Interop.VGCore.Shape>();
            // Targets are the selection minus the source, compared by COM identity.
            ShapeRange sel = _app.ActiveSelectionRange;
            for (int i = 1; i <= sel.Count; i++)
            {
                var sh = sel[i];
                if (!ObjectFrameService.IsSameCom(sh, source)) targets.Add(sh);
            }
            if (targets.Count == 0) throw new InvalidOperationException("没有可替换的目标对象。");

            // anchor 0–8 is read row-major: col 0/1/2 is left/centre/right, row 0/1/2 is
            // top/middle/bottom; e.g. anchor 5 gives col 2, row 1, the right-middle point.
            int col = anchor % 3;
            int row = anchor / 3;
            int count = 0;

            double srcW = source.SizeWidth;
            double srcH = source.SizeHeight;

            // All replacements run inside one BatchRunner.Run call under a single name.
            BatchRunner.Run(_app, "替换图形", () =>
            {
                foreach (var target in targets)
                {
                    // Anchor offsets use half the size; e.g. a 100×50 target centred at (200,300)
                    // with anchor 0 has its anchor at (150,325), assuming y grows upward.
                    double tw = target.SizeWidth;
                    double th = target.SizeHeight;
                    double tcx = target.CenterX;
                    double tcy = target.CenterY;

                    // 目标锚点世界坐标
                    double anchorX = tcx + (col - 1) * tw / 2.0;
                    double anchorY = tcy + (1 - row) * th / 2.0;

                    // 复制源
                    Corel.Interop.VGCore.Shape dup = source.Duplicate(0, 0);

                    // 尺寸适配
                    double newW = srcW;
                    double newH = srcH;
                    // fitSize wins over fitHeight, which wins over fitWidth; with none set the
                    // duplicate keeps the source size. fitHeight scales proportionally: a 20×10
                    // source on a 30-high target becomes 60×30.
                    if (fitSize)
                    {
                        newW = tw;
                        newH = th;
                    }
                    else if (fitHeight)
                    {
                        double s = th / srcH;
                        newW = srcW * s;
                        newH = th;
                    }
                    else if (fitWidth)
                    {
                        double s = tw / srcW;
                        newW = tw;
                        newH = srcH * s;
                    }
                    // Size is set before position because the centre offset below uses the new
                    // size; e.g. a 40×20 duplicate for anchor (150,325) gets centre (170,315),
                    // putting its top-left on that anchor.
                    dup.SizeWidth = newW;
                    dup.SizeHeight = newH;

                    // 同锚点对齐
                    dup.CenterX = anchorX - (col - 1) * newW / 2.0;
                    dup.CenterY = anchorY - (1 - row) * newH / 2.0;

                    // 删除目标
                    target.Delete();
                    count++;
                }
            });

            // count equals the number of targets processed inside the batch.
            return count;
        }

        /// <summary>
        /// Swaps two selected shapes so each one's chosen anchor point lands where the other's was,
        /// optionally matching the other's size. Throws unless exactly two shapes are selected.
        /// </summary>
        public void SwapPositions(bool fitSize, bool fitHeight, bool fitWidth, int anchor)
        {
            Document doc = _app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("没有打开的文档。");

            ShapeRange sel = _app.ActiveSelectionRange;
            if (sel == null || sel.Count != 2) throw new InvalidOperationException("请恰好选中两个对象。");

            var a = sel[1];
            var b = sel[2];

            double aw = a.SizeWidth, ah = a.SizeHeight;
            double bw = b.SizeWidth, bh = b.SizeHeight;
            // Same 3×3 anchor mapping as ReplaceShapes.
            int col = anchor % 3;
            int row = anchor / 3;

            // Both anchor points are taken from the original sizes and positions before anything
            // is changed, so the swap does not depend on which shape moves first.
            double aax = a.CenterX + (col - 1) * aw / 2.0;
            double aay = a.CenterY + (1 - row) * ah / 2.0;
            double bax = b.CenterX + (col - 1) * bw / 2.0;
            double bay = b.CenterY + (1 - row) * bh / 2.0;

            BatchRunner.Run(_app, "位置互换", () =>
            {
            // 尺寸适配
            if (fitSize)
            {
                // fitSize exchanges the exact dimensions of the two shapes.
                a.SizeWidth = bw; a.SizeHeight = bh;
                b.SizeWidth = aw; b.SizeHeight = ah;
            }
            else if (fitHeight)
            {
                // fitHeight scales each shape to the other's height keeping its own aspect; e.g. a
                // 10×20 and b 30×40 become 20×40 and 15×20.
                double s1 = bh / ah;
                a.SizeWidth = aw * s1; a.SizeHeight = bh;
                double s2 = ah / bh;
                b.SizeWidth = bw * s2; b.SizeHeight = ah;
            }
            else if (fitWidth)
            {
                double s1 = bw / aw;
                a.SizeWidth = bw; a.SizeHeight = ah * s1;
                double s2 = aw / bw;
                b.SizeWidth = aw; b.SizeHeight = bh * s2;
            }

            // Sizes are read back from the shapes after resizing, and those values drive the
            // centre offsets.
            double na = a.SizeWidth, nah = a.SizeHeight;
            double nb = b.SizeWidth, nbh = b.SizeHeight;

                // Each centre is set so its anchor point, at its new size, sits on the other
                // shape's original anchor.
                a.CenterX = bax - (col - 1) * na / 2.0;
                a.CenterY = bay - (1 - row) * nah / 2.0;
                b.CenterX = aax - (col - 1) * nb / 2.0;
                b.CenterY = aay - (1 - row) * nbh / 2.0;
            });
        }

        /// <summary>
        /// Returns the fill's Color, else its UniformColor, else null; the caller casts with "as
        /// Color", so any other object also ends up null.
        /// </summary>
        private static object GetFillColor(Corel.Interop.VGCore.Shape s)
        {
            dynamic f = null;
            try { f = s.Fill; } catch { return null; }
            if (f == null) return null;
            try { return f.Color; } catch { }
            try { return f.UniformColor; } catch { }
            return null;
        }

        /// <summary>
        /// Returns the outline colour or null when the outline or its colour cannot be read.
        /// </summary>
        private static object GetOutlineColor(Corel.Interop.VGCore.Shape s)
        {
            dynamic o = null;
            try { o = s.Outline; } catch { return null; }
            if (o == null) return null;
            try { return o.Color; } catch { }
            return null;
        }

        private static bool HasText(dynamic s)
        {
            try { return s.Text != null; } catch { return false; }
        }

        /// <summary>
        /// Turns a font value into a name: a non-empty string as is, else its Name property, else
        /// ToString; an empty string gives null.
        /// </summary>
        private static string FontToName(object f)
        {
            if (f == null) return null;
            var fs = f as string;
            if (fs != null) return fs.Length > 0 ? fs : null;
            try { return (string)((dynamic)f).Name; } catch { }
            try { return f.ToString(); } catch { }
            return null;
        }

        /// <summary>
        /// Probes several text paths in order and returns the first non-empty font name; null when
        /// the shape has no readable text or every path fails.
        /// </summary>
        private static string GetFontName(dynamic s)
        {
            dynamic t;
            try { t = s.Text; } catch { return null; }
            if (t == null) return null;
            try { dynamic st = t.Story; dynamic f = st.Font; string fn = FontToName(f); if (!string.IsNullOrEmpty(fn)) return fn; }
            catch { }
            try { dynamic st = t.Story; dynamic f = st.Text.Font; string fn = FontToName(f); if (!string.IsNullOrEmpty(fn)) return fn; }
            catch { }
            try { dynamic f = t.Style.Font; string fn = FontToName(f); if (!string.IsNullOrEmpty(fn)) return fn; }
            catch { }
            try { dynamic f = t.Font; string fn = FontToName(f); if (!string.IsNullOrEmpty(fn)) return fn; }
            catch { }
            try { dynamic st = t.Story; dynamic ch = st.Characters.Item(1); dynamic f = ch.Font; string fn = FontToName(f); if (!string.IsNullOrEmpty(fn)) return fn; }
            catch { }
            return null;
        }

        /// <summary>
        /// Probes several text paths in order and returns the first size that reads as a double;
        /// NaN when none does, which makes font-size checks reject the shape.
        /// </summary>
        private static double GetFontSize(dynamic s)
        {
            dynamic t;
            try { t = s.Text; } catch { return double.NaN; }
            if (t == null) return double.NaN;
            // A story font given as a plain string has no Size, so that path is skipped for
            // strings.
            try { dynamic st = t.Story; dynamic f = st.Font; if (!(f is string)) return (double)f.Size; } catch { }
            try { dynamic st = t.Story; return (double)st.Size; } catch { }
            try { dynamic st = t.Story; return (double)st.FontSize; } catch { }
            try { return (double)t.Font.Size; } catch { }
            try { return (double)t.FontSize; } catch { }
            try { return (double)t.Size; } catch { }
            try { dynamic st = t.Story; dynamic ch = st.Characters.Item(1); return (double)ch.Font.Size; } catch { }
            return double.NaN;
        }

        /// <summary>
        /// Adds shapes of one level to result. SelectSame calls it with includeGroups false, so
        /// groups are added as single shapes and not entered.
        /// </summary>
        private static void EnumerateShapes(Corel.Interop.VGCore.Shapes shapes, bool includeGroups, List<Corel.Interop.VGCore.Shape> result)
        {
            Corel.Interop.VGCore.ShapeRange shapeRange = null;
            int count = 0;
            try { shapeRange = shapes.All(); } catch { }
            if (shapeRange != null)
            {
                try { count = shapeRange.Count; }
                catch { count = 0; }
            }
            else
            {
                try { count = shapes.Count; }
                catch { return; }
            }
            for (int i = 1; i <= count; i++)
            {
                Corel.Interop.VGCore.Shape s = null;
                try { s = shapeRange != null ? shapeRange[i] : shapes[i]; } catch { continue; }
                // With includeGroups true a group is added and then its children, so both appear
                // in the list.
                if (includeGroups)
                {
                    try
                    {
                        if (s.Type == cdrShapeType.cdrGroupShape)
                        {
                            result.Add(s);
                            EnumerateShapes(s.Shapes, includeGroups, result);
                            continue;
                        }
                    }
                    catch { }
                }
                result.Add(s);
            }
        }

        // 当 IncludeGroups 时，组 COM 对象和它的子/孙 RCW 共用同一个 native 对象，
        // 把它们放进同一个 ShapeRange 再 Show() 会让 CorelDRAW 报
        // "The specified object or parameter is not valid"（E_INVALIDARG）。
        // 这里把落在任意匹配组内的后代从结果中剔除。
        private static System.Collections.Generic.List<Corel.Interop.VGCore.Shape>
            PruneGroupConflicts(System.Collections.Generic.List<Corel.Interop.VGCore.Shape> matches)
        {
            // Null or empty input is returned unchanged.
            if (matches == null || matches.Count == 0) return matches;

            // 1) 收集所有组内后代 IUnknown 指针
            var groupDescIds = new System.Collections.Generic.HashSet<System.IntPtr>();
            // Only shapes that read as groups contribute descendants; any error while collecting
            // one group is ignored and the rest continue.
            foreach (var s in matches)
            {
                if (!IsGroupShape(s)) continue;
                try { CollectDescendantIds(s, groupDescIds); } catch { }
            }
            // With no descendants collected the original list is returned, not a copy.
            if (groupDescIds.Count == 0) return matches;   // 没有组/无下级冲突

            // 2) 过滤掉匹配里落在任意组内的那些成员
            var pruned = new System.Collections.Generic.List<Corel.Interop.VGCore.Shape>(matches.Count);
            foreach (var s in matches)
            {
                System.IntPtr unk = System.IntPtr.Zero;
                bool isDesc = false;
                try
                {
                    // Identity is compared through IUnknown pointers, so distinct wrappers for one
                    // object count as the same shape.
                    unk = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(s);
                    isDesc = groupDescIds.Contains(unk);
                }
                catch { }
                finally
                {
                    if (unk != System.IntPtr.Zero)
                    {
                        // GetIUnknownForObject adds a reference, so it is released once the lookup
                        // is done.
                        try { System.Runtime.InteropServices.Marshal.Release(unk); } catch { }
                    }
                }
                if (!isDesc) pruned.Add(s);
            }
            return pruned;
        }

        /// <summary>
        /// Any failure to read the type counts as not a group.
        /// </summary>
        private static bool IsGroupShape(Corel.Interop.VGCore.Shape s)
        {
            try { return s.Type == cdrShapeType.cdrGroupShape; } catch { return false; }
        }

        /// <summary>
        /// Records the IUnknown pointer of every child at every depth into the set; only the
        /// pointer values are kept, each added reference being released straight away.
        /// </summary>
        private static void CollectDescendantIds(Corel.Interop.VGCore.Shape group, System.Collections.Generic.HashSet<System.IntPtr> into)
        {
            try
            {
                var children = group.Shapes;
                int n = children.Count;
                for (int i = 1; i <= n; i++)
                {
                    var child = children[i];
                    System.IntPtr unk = System.IntPtr.Zero;
                    // A child whose pointer cannot be taken is still searched below if it is a
                    // group.
                    try { unk = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(child); into.Add(unk); }
                    catch { }
                    finally
                    {
                        if (unk != System.IntPtr.Zero)
                        {
                            try { System.Runtime.InteropServices.Marshal.Release(unk); } catch { }
                        }
                    }
                    if (IsGroupShape(child)) CollectDescendantIds(child, into);
                }
            }
            catch { }
        }

        // --- 视口可见区检测 ---
        // 先尝试 ActiveView / ActiveWindow 的 GetViewRect，
        // 不成功再退回 ActiveWindow.ActiveView.Zoom / OriginX / OriginY 估算
        private static bool GetViewportRect(Document doc, out double x1, out double y1, out double x2, out double y2)
        {
            // Outputs start at zero so a false return leaves a defined, empty rectangle.
            x1 = y1 = x2 = y2 = 0;

            try
            {
                dynamic view = doc.ActiveWindow.ActiveView;
                double ux1 = 0, uy1 = 0, ux2 = 0, uy2 = 0;
                view.GetViewRect(ref ux1, ref uy1, ref ux2, ref uy2);
                double xa = Math.Min(ux1, ux2), xb = Math.Max(ux1, ux2);
                double ya = Math.Min(uy1, uy2), yb = Math.Max(uy1, uy2);
                // A rectangle counts only with positive width and height and a width under 100000,
                // so degenerate or absurd results fall through to the next attempt.
                if (xb > xa && yb > ya && Math.Abs(xb - xa) < 100000)
                {
                    x1 = xa; x2 = xb; y1 = ya; y2 = yb;
                    return true;
                }
            }
            catch { }

            try
            {
                dynamic view = doc.ActiveWindow.ActiveView;
                double ux1 = 0, uy1 = 0, ux2 = 0, uy2 = 0;
                // Same call with out arguments, for a view whose dynamic binding rejects ref
                // arguments.
                view.GetViewRect(out ux1, out uy1, out ux2, out uy2);
                double xa = Math.Min(ux1, ux2), xb = Math.Max(ux1, ux2);
                double ya = Math.Min(uy1, uy2), yb = Math.Max(uy1, uy2);
                if (xb > xa && yb > ya && Math.Abs(xb - xa) < 100000)
                {
                    x1 = xa; x2 = xb; y1 = ya; y2 = yb;
                    return true;
                }
            }
            catch { }

            try
            {
                dynamic win = doc.ActiveWindow;
                double ux1 = 0, uy1 = 0, ux2 = 0, uy2 = 0;
                // Third attempt asks the window rather than the view for the rectangle.
                win.GetViewRect(ref ux1, ref uy1, ref ux2, ref uy2);
                double xa = Math.Min(ux1, ux2), xb = Math.Max(ux1, ux2);
                double ya = Math.Min(uy1, uy2), yb = Math.Max(uy1, uy2);
                if (xb > xa && yb > ya && Math.Abs(xb - xa) < 100000)
                {
                    x1 = xa; x2 = xb; y1 = ya; y2 = yb;
                    return true;
                }
            }
            catch { }

            try
            {
                dynamic view = doc.ActiveWindow.ActiveView;
                // Last resort estimates the visible area from zoom, the view origin and the window
                // size in pixels.
                double zoom = (double)view.Zoom;
                double a = (double)view.OriginX;
                double b = (double)view.OriginY;
                int pw = (int)doc.ActiveWindow.Width;
                int ph = (int)doc.ActiveWindow.Height;

                double mmPerPx = 0.26458333333333334;
                // Treats Zoom as a percentage; e.g. 1000 px at zoom 100 spans 264.58 mm, and at
                // zoom 200 spans 132.29 mm.
                double wmm = pw * mmPerPx * 100.0 / zoom;
                double hmm = ph * mmPerPx * 100.0 / zoom;

                // Converts millimetres into the document unit for centimetres, inches, points and
                // pixels; any other unit keeps millimetre values.
                double vh = 1.0;
                try
                {
                    string us = doc.Unit.ToString();
                    if (us == "cdrCentimeter") vh = 0.1;
                    else if (us == "cdrInch") vh = 1.0 / 25.4;
                    else if (us == "cdrPoint") vh = 2.834645669291339;
                    else if (us == "cdrPixel") vh = 3.7795275590551185;
                }
                catch { }
                wmm *= vh; hmm *= vh;

                // The origin is taken as the centre of the visible rectangle.
                x1 = a - wmm / 2.0; x2 = a + wmm / 2.0;
                y1 = b - hmm / 2.0; y2 = b + hmm / 2.0;
                if (x2 > x1 && y2 > y1) return true;
            }
            catch { }

            // false disables viewport filtering in SelectSame.
            return false;
        }

        /// <summary>
        /// Bounding-box overlap test with inclusive edges, comparing the box spanning left..left+bw
        /// and top..top+bh with the viewport.
        /// </summary>
        private static bool IntersectsViewport(Corel.Interop.VGCore.Shape s, double vx1, double vy1, double vx2, double vy2)
        {
            try
            {
                double left, top, bw, bh;
                s.GetBoundingBox(out left, out top, out bw, out bh, false);
                return left + bw >= vx1 && left <= vx2 && top + bh >= vy1 && top <= vy2;
            }
            catch
            {
                // A shape whose box cannot be read is kept rather than dropped.
                return true;
            }
        }

        /// <summary>
        /// Millimetres per document unit, read from the active document each call; e.g. inches give
        /// 25.4, so SelectSame divides a millimetre tolerance by it.
        /// </summary>
        private double UnitToMm()
        {
            string u = "";
            try { u = _app.ActiveDocument.Unit.ToString(); } catch { }
            switch (u)
            {
                case "cdrMillimeter": return 1.0;
                case "cdrCentimeter": return 10.0;
                case "cdrMeter": return 1000.0;
                case "cdrInch": return 25.4;
                case "cdrFoot": return 304.8;
                case "cdrPoint": return 0.35277777777777775;
                case "cdrPica": return 4.233333333333333;
                case "cdrPixel": return 0.26458333333333334;
                // An unknown unit or a failed read is treated as millimetres.
                default: return 1.0;
            }
        }
    }
}
