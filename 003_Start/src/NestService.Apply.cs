/*
 * Places a computed nesting result onto the active document of the vector application through its
 * COM interop, and returns how many placements were written. Apply creates one new layer, then
 * picks a single anchor offset for the whole result: below the page's existing content when both
 * bounds helpers succeed, otherwise at the smallest part origin. Each placement then takes the
 * source shape, a duplicate, or the best-matching curve piece of a split part, and flips and
 * rotates it. It then positions it by sheet offset plus placement translation and files it in a
 * per-sheet bucket. Those buckets then drive optional outline boxes, legend text, barcodes and
 * per-sheet grouping, and finally one selection of every placed shape, while the out error string
 * carries the summary message.
 */
using System;
using System.Collections.Generic;

namespace Start
{
    /// <summary>
    /// 把计算好的排样结果放到矢量软件的当前文档上。
    /// 需要复制的件复制一份，其余直接移动原件，旋转、镜射后移到落位。
    /// 多张板块按各自的偏移依次排开。
    /// </summary>
    internal sealed partial class NestService
    {
        /// <summary>
        /// 把每件排样结果的位置写进矢量软件。
        /// 结果放到新建的图层「异形排版结果 时间」上。
        /// </summary>
        public int Apply(Corel.Interop.VGCore.Application app, NestResult result, bool keepOriginal,
            NestOutputOptions output, out string error)
        {
            // C# requires every out parameter to be assigned before any return, including the
            // early one just below.
            error = "";
            // With no document nothing can be placed, so the method reports zero applied.
            if (app == null || app.ActiveDocument == null) { error = "没有打开的文档"; ALog("no doc"); return 0; }
            Corel.Interop.VGCore.Document doc = app.ActiveDocument;

            // 辅助元素的颜色
            dynamic borderRGB = null;
            byte br, bg2, bb;
            // borderRGB stays null when no options are given, the color string does not parse, or
            // CreateRGBColor throws; each later use checks for null and then leaves the outline or
            // text color as created.
            if (output != null && TryParseHexColor(output.BorderColor, out br, out bg2, out bb))
                try { borderRGB = app.CreateRGBColor(br, bg2, bb); } catch { }

            // applied counts placements that reached a sheet bucket and is the return value;
            // failed counts placements abandoned after a part was found.
            int applied = 0, failed = 0;
            // Anything not caught further in is logged here and its message goes into error; the
            // count reached so far is still returned.
            try
            {
                // The suffix is the local time as hours, minutes and seconds, so 14:05:09 yields
                // 140509.
                string layerName = "异形排版结果 " + DateTime.Now.ToString("HHmmss");
                ALog("start layers=" + DocLayers(doc) + " parts=" + result.Parts.Count + " placements=" + result.Placements.Count);
                // The layer is created before any shape is moved so every placed shape and
                // auxiliary element can go onto it; it is removed at the end only when nothing was
                // applied and it is still empty.
                Corel.Interop.VGCore.Layer lay = doc.ActivePage.CreateLayer(layerName);
                ALog("layer created: " + layerName);
                // rot is an extra rotation of the whole block; it changes BlockW, BlockH and the
                // result bounds, and every shape is later rotated by it around its sheet centre.
                int rot = output == null ? 0 : output.RotateAfter;

                // 整组锚点：排版结果整体的偏移（文档单位）
                double anchorX = 0, anchorY = 0;
                double qx, qy, qr, qt;
                // Both sets of bounds are used as millimetres, since their differences are later
                // converted with ToUnits from millimetres.
                bool haveResult = TryGetResultBounds(result, output, rot, out qx, out qy, out qr, out qt);
                double pgL, pgB, pgR, pgT;
                bool havePage = TryGetPageBounds(doc, out pgL, out pgB, out pgR, out pgT);
                // The single & evaluates both calls; the content-relative placement is used only
                // when both succeed.
                if (haveResult & havePage)
                {
                    // 放到现有内容下方，左侧对齐，留 20mm 间距
                    double tgtLeft = pgL;
                    // The result's top lands 20 mm below the existing content: with pgB = 0 and a
                    // result 300 mm tall, tgtBottom is -320 and the top edge is at -20.
                    double tgtBottom = pgB - (qt - qy) - 20.0;
                    // The anchor is the shift that moves the result's lower-left corner (qx, qy)
                    // onto the target; with qx = 5 and pgL = 100 it is 95 mm, converted to
                    // document units.
                    anchorX = doc.ToUnits(tgtLeft - qx, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                    anchorY = doc.ToUnits(tgtBottom - qy, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                    ALog("free placement: existing=[" + pgL.ToString("F1") + "," + pgB.ToString("F1") + ".." + pgR.ToString("F1") + "," + pgT.ToString("F1") + "] result=" + (qr - qx).ToString("F1") + "x" + (qt - qy).ToString("F1") + " target=" + tgtLeft.ToString("F1") + "," + tgtBottom.ToString("F1"));
                }
                else
                {
                    // Fallback anchor is the smallest part origin in each axis, taken separately;
                    // with no parts the sentinel survives and is reset to zero so the anchor is
                    // not enormous.
                    double minX = double.MaxValue, minY = double.MaxValue;
                    for (int k = 0; k < result.Parts.Count; k++)
                    {
                        NestPart pp = result.Parts[k];
                        if (pp.OriginX < minX) minX = pp.OriginX;
                        if (pp.OriginY < minY) minY = pp.OriginY;
                    }
                    if (minX == double.MaxValue) { minX = 0; minY = 0; }
                    anchorX = doc.ToUnits(minX, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                    anchorY = doc.ToUnits(minY, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                }
                ALog("anchor=" + anchorX.ToString("F2") + "," + anchorY.ToString("F2") + " (doc units)");
                // Unit probing is diagnostic only; a failure is logged and placement continues.
                try
                {
                    ALog("unit=" + doc.Unit.ToString() + " FromUnits(1mm)=" + doc.FromUnits(1, Corel.Interop.VGCore.cdrUnit.cdrMillimeter).ToString("F5")
                        + " ToUnits(1)=" + doc.ToUnits(1, Corel.Interop.VGCore.cdrUnit.cdrMillimeter).ToString("F5"));
                }
                catch (Exception ue) { ALog("unit probe fail: " + ue.Message); }
                try { double pcx = 0, pcy = 0; doc.ActivePage.GetCenterPosition(out pcx, out pcy); ALog("pageCenter=" + pcx.ToString("F1") + "," + pcy.ToString("F1")); } catch (Exception pe) { ALog("page center fail: " + pe.Message); }
                // Maps sheet id to the shapes placed on it; filled by the placement loop and read
                // by the auxiliary pass and the final selection.
                Dictionary<int, List<object>> perSheet = new Dictionary<int, List<object>>();
                try
                {
                    // Diagnostic dump to a fixed file path; any exception from writing it is
                    // swallowed so it cannot affect placement.
                    System.IO.File.WriteAllText(
                        @"D:\Start\NestingCore\apply_debug.log",
                        "sheets=" + result.SheetCount + " boardW=" + result.Sheet.Width.ToString("F3") + " boardH=" + result.Sheet.Height.ToString("F3")
                        + " docUnit=" + doc.Unit.ToString() + " parts=" + result.Parts.Count + " placements=" + result.Placements.Count + "\r\n");
                }
                catch { }
                // Each placement names a part by index; an index outside the part list is skipped
                // without counting as a failure.
                for (int i = 0; i < result.Placements.Count; i++)
                {
                    NestPlacement pl = result.Placements[i];
                    if (pl.PartIndex < 0 || pl.PartIndex >= result.Parts.Count) continue;
                    NestPart part = result.Parts[pl.PartIndex];

                    dynamic src = part.SourceShape;
                    dynamic shape = null;
                    try
                    {
                        // 不保留原件且本件无切割块时 → 移动原件本身
                        bool needCopy = keepOriginal || part.SplitIndex >= 0;
                        // Step-by-step logging is limited to the first three placements to keep
                        // the log short.
                        if (i < 3) { ALog("i=" + i + " needCopy=" + needCopy + " split=" + part.SplitIndex + " type=" + ShapeTypeOf(src)); }
                        // Without a copy the source itself is moved, so every placement that
                        // refers to this part works on the same object.
                        if (!needCopy) { shape = src; }
                        else shape = src.Duplicate(0, 0);
                        if (i < 3) { ALog("i=" + i + " dup ok=" + (shape != null)); }
                        if (shape == null) { failed++; continue; }
                        // Split parts: the working copy is converted to curves, broken into
                        // pieces, and only the piece whose position and size best match this part
                        // is kept.
                        if (part.SplitIndex >= 0)
                        {
                            dynamic flat = null;
                            // If conversion throws or returns null, the unconverted copy is
                            // flattened instead.
                            try { flat = shape.ConvertToCurves(); } catch { }
                            if (flat != null) shape = flat;
                            List<object> flatPieces = new List<object>();
                            FlattenPieces(shape, flatPieces, 0);
                            // No pieces means nothing to place; the working copy is deleted and
                            // the placement counts as failed.
                            if (flatPieces.Count == 0) { try { shape.Delete(); } catch { } failed++; continue; }
                            // Expected size and lower-left corner of the wanted piece in document
                            // units, taken from the part's millimetre width, height and origin.
                            double wDoc = doc.ToUnits(part.Width, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                            double hDoc = doc.ToUnits(part.Height, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                            double wantLeft = doc.ToUnits(part.OriginX, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                            double wantBottom = doc.ToUnits(part.OriginY, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                            int bestIdx = -1; double bestScore = double.MaxValue; double bw = 0; double bh = 0;
                            for (int fp = 0; fp < flatPieces.Count; fp++)
                            {
                                try
                                {
                                    dynamic fpObj = flatPieces[fp];
                                    double fw = (double)fpObj.SizeWidth;
                                    double fh = (double)fpObj.SizeHeight;
                                    double fL = 0, fB = 0, fR = 0, fT = 0;
                                    fpObj.GetBoundingBox(ref fL, ref fB, ref fR, ref fT, false);
                                    // Position error weighs four times as much as size error: a
                                    // piece 1 and 2 units off in position and 3 units too wide
                                    // scores (1+2)*4+3 = 15.
                                    double score = (Math.Abs(fL - wantLeft) + Math.Abs(fB - wantBottom)) * 4.0 + Math.Abs(fw - wDoc) + Math.Abs(fh - hDoc);
                                    // Strict less-than keeps the earliest piece on a tie; pieces
                                    // whose properties throw are skipped.
                                    if (score < bestScore) { bestScore = score; bestIdx = fp; bw = fw; bh = fh; }
                                }
                                catch { }
                            }
                            // Tolerance is the larger of 1.5 mm and 12% of the expected size: a 50
                            // mm width allows 6 mm, a 10 mm width allows 1.5 mm.
                            double wTol = Math.Max(doc.ToUnits(1.5, Corel.Interop.VGCore.cdrUnit.cdrMillimeter), wDoc * 0.12); double hTol = Math.Max(doc.ToUnits(1.5, Corel.Interop.VGCore.cdrUnit.cdrMillimeter), hDoc * 0.12);
                            // With no scored piece or a size outside tolerance, all pieces and the
                            // working copy are removed, the source being spared by the reference
                            // check.
                            if (bestIdx < 0 || Math.Abs(bw - wDoc) > wTol || Math.Abs(bh - hDoc) > hTol)
                            {
                                for (int fp = 0; fp < flatPieces.Count; fp++) { try { ((dynamic)flatPieces[fp]).Delete(); } catch { } }
                                try { if (!object.ReferenceEquals(shape, src)) shape.Delete(); } catch { }
                                failed++;
                                continue;
                            }
                            // Only the chosen piece survives; the rest of the broken-up copy is
                            // deleted.
                            for (int fp = 0; fp < flatPieces.Count; fp++) if (fp != bestIdx) { try { ((dynamic)flatPieces[fp]).Delete(); } catch { } }
                            shape = flatPieces[bestIdx];
                        }
                        else
                        {
                            // A non-split shape whose Type reads 6 is converted to curves; any
                            // other type, or a Type that cannot be read (treated as 0), is used as
                            // is.
                            int shp = 0;
                            try { shp = (int)shape.Type; } catch { shp = 0; }
                            if (shp == 6)
                            {
                                dynamic flatShape = null;
                                try { flatShape = shape.ConvertToCurves(); } catch { }
                                if (flatShape != null) shape = flatShape;
                            }
                        }
                        // MoveToLayer is tried first, then assigning Layer; if both throw the
                        // shape stays on its current layer and is still counted.
                        try { shape.MoveToLayer(lay); } catch { try { shape.Layer = lay; } catch { } }
                        if (i < 3)
                        {
                            dynamic preDoc = BBoxOf(shape);
                            ALog("i=" + i + " preDoc=(" + preDoc[0].ToString("F1") + "," + preDoc[1].ToString("F1") + ") wh=" + preDoc[2].ToString("F1") + "x" + preDoc[3].ToString("F1")
                                + " partOrigin=(" + part.OriginX.ToString("F1") + "," + part.OriginY.ToString("F1") + ")mm");
                        }
                        // The part origin in document units serves as the rotation pivot below.
                        double originXDoc = doc.ToUnits(part.OriginX, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                        double originYDoc = doc.ToUnits(part.OriginY, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                        // 镜射：垂直翻转
                        if (pl.Flip)
                        {
                            // Flipping comes before rotation; a vertical flip followed by rotating
                            // by a equals rotating by -a and then flipping, so swapping the order
                            // mirrors the angle.
                            try { shape.Flip(Corel.Interop.VGCore.cdrFlipAxes.cdrFlipVertical); } catch { }
                        }
                        // Angles within 1e-6 of zero skip the call; the pivot only shifts the
                        // shape, which SetPositionEx repositions next, and an exception here ends
                        // the placement as failed.
                        if (Math.Abs(pl.Angle) > 1e-6)
                            shape.RotateEx(pl.Angle, originXDoc, originYDoc);
                        // SheetOffset gives this sheet's millimetre offset from the block size, so
                        // sheets are laid out apart; the placement's own Tx, Ty is added to it.
                        double dtx2, dty2; NestOutput.SheetOffset(output, pl.SheetId, BlockW(result, rot), BlockH(result, rot), out dtx2, out dty2);
                        double totalTxDoc = dtx2 + pl.Tx;
                        double totalTyDoc = dty2 + pl.Ty;
                        // The lower-left corner of the shape's bounding box is set absolutely; for
                        // example a zero sheet offset and Tx = 35 puts the left edge 35 mm right
                        // of the anchor.
                        shape.SetPositionEx(Corel.Interop.VGCore.cdrReferencePoint.cdrBottomLeft,
                            anchorX + doc.ToUnits(totalTxDoc, Corel.Interop.VGCore.cdrUnit.cdrMillimeter),
                            anchorY + doc.ToUnits(totalTyDoc, Corel.Interop.VGCore.cdrUnit.cdrMillimeter));
                        // 占位排版整体绕板块中心旋转
                        if (rot != 0)
                        {
                            // Pivot is this sheet's centre: with a zero offset and a 1220 x 2440
                            // mm sheet it lies 610, 1220 mm from the anchor.
                            double rcx = anchorX + doc.ToUnits(dtx2 + result.Sheet.Width / 2.0, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                            double rcy = anchorY + doc.ToUnits(dty2 + result.Sheet.Height / 2.0, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                            try { shape.RotateEx(rot, rcx, rcy); } catch { }
                        }
                        if (i < 3)
                        {
                            dynamic postDoc = BBoxOf(shape);
                            ALog("i=" + i + " want=(" + totalTxDoc.ToString("F1") + "," + totalTyDoc.ToString("F1") + ")mm postDoc=(" + postDoc[0].ToString("F1") + "," + postDoc[1].ToString("F1")
                                + ") wh=" + postDoc[2].ToString("F1") + "x" + postDoc[3].ToString("F1"));
                        }
                        // Only copies get the result name; a moved original keeps its own name.
                        if (needCopy) { try { shape.Name = "异形排版"; } catch { } }
                        // Shapes are deselected here because the whole set is selected once at the
                        // end.
                        try { shape.Selected = false; } catch { }
                        // A shape is counted and bucketed only after every step above has
                        // succeeded.
                        applied++;
                        if (!perSheet.TryGetValue(pl.SheetId, out List<object> bucket))
                        {
                            bucket = new List<object>();
                            perSheet[pl.SheetId] = bucket;
                        }
                        bucket.Add(shape);
                    }
                    catch (Exception ex)
                    {
                        // Only the first five failures are logged; a partly built copy is removed,
                        // but never the source object.
                        failed++;
                        if (failed <= 5) { ALog("fail i=" + i + " type=" + ShapeTypeOf(src) + " ex=" + ex.GetType().Name + ": " + ex.Message); }
                        try { if (shape != null && shape != src) shape.Delete(); } catch { }
                    }
                }
                ALog("loop done applied=" + applied + " failed=" + failed);
                if (output != null)
                {
                    // The auxiliary pass runs only if at least one of bounding box, legend,
                    // barcode or grouping is requested.
                    if (output.BoundingBox || output.Legend || output.Barcode != 0 || output.GroupPerSheet)
                    {
                        // 每张板块的辅助元素 + 分组
                        foreach (var kv in perSheet)
                        {
                            int sid = kv.Key;
                            List<object> shapes = kv.Value;
                            double offX, offY;
                            // Same sheet offset as the placements, so outline, legend and barcode
                            // line up with that sheet's shapes.
                            NestOutput.SheetOffset(output, sid, BlockW(result, rot), BlockH(result, rot), out offX, out offY);
                            // rounds starts as a copy of the sheet's shapes, gets the auxiliary
                            // elements appended, and is what gets grouped.
                            List<object> rounds = new List<object>(shapes);

                            // 测量这张板块图案的边界盒（用于材料说明尺寸）
                            double pW = 0, pH = 0;
                            // The union of the shapes' boxes, read as left, bottom, width, height,
                            // skips zero-size boxes; pW and pH stay 0 when nothing measurable
                            // remains and are passed to LegendText.
                            if (shapes.Count > 0)
                            {
                                double minL = double.MaxValue, minB = double.MaxValue, maxR = double.MinValue, maxT = double.MinValue;
                                bool any = false;
                                foreach (object sp in shapes)
                                {
                                    double[] bbox = BBoxOf(sp);
                                    if (bbox[2] <= 0 || bbox[3] <= 0) continue;
                                    any = true;
                                    if (bbox[0] < minL) minL = bbox[0];
                                    if (bbox[1] < minB) minB = bbox[1];
                                    if (bbox[0] + bbox[2] > maxR) maxR = bbox[0] + bbox[2];
                                    if (bbox[1] + bbox[3] > maxT) maxT = bbox[1] + bbox[3];
                                }
                                if (any && maxR > minL && maxT > minB)
                                {
                                    pW = doc.FromUnits(maxR - minL, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                                    pH = doc.FromUnits(maxT - minB, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                                }
                            }

                            // ① 边界外框（边线色）
                            if (output.BoundingBox && shapes.Count > 0)
                            {
                                double bw = BlockW(result, rot), bh = BlockH(result, rot);
                                dynamic bg = null;
                                try
                                {
                                    // 有板材原件时复制一份作外框，无填充
                                    if (output.SheetSource != null)
                                    {
                                        try
                                        {
                                            dynamic sheetSrc = output.SheetSource;
                                            bg = sheetSrc.Duplicate(0, 0);
                                            if (bg != null)
                                            {
                                                try { bg.MoveToLayer(lay); } catch { try { bg.Layer = lay; } catch { } }
                                                try { bg.Fill.ApplyNoFill(); } catch { }
                                                bg.SetPositionEx(Corel.Interop.VGCore.cdrReferencePoint.cdrBottomLeft, anchorX + doc.ToUnits(offX, Corel.Interop.VGCore.cdrUnit.cdrMillimeter), anchorY + doc.ToUnits(offY, Corel.Interop.VGCore.cdrUnit.cdrMillimeter));
                                            }
                                        }
                                        catch { bg = null; }
                                    }
                                    if (bg == null)
                                    {
                                        // The rectangle spans the block from the sheet offset to
                                        // offset plus block width and height.
                                        bg = lay.CreateRectangle(anchorX + doc.ToUnits(offX, Corel.Interop.VGCore.cdrUnit.cdrMillimeter), anchorY + doc.ToUnits(offY + bh, Corel.Interop.VGCore.cdrUnit.cdrMillimeter),
                                            anchorX + doc.ToUnits(offX + bw, Corel.Interop.VGCore.cdrUnit.cdrMillimeter), anchorY + doc.ToUnits(offY, Corel.Interop.VGCore.cdrUnit.cdrMillimeter), 0, 0, 0, 0);
                                    }
                                    try { bg.Name = "排版外框"; } catch { }
                                    // Outline width is at least 0.01 mm, even when the option is
                                    // zero or negative.
                                    try { bg.Outline.Width = doc.ToUnits(Math.Max(0.01, output.BorderWidth), Corel.Interop.VGCore.cdrUnit.cdrMillimeter); } catch { }
                                    // Direct assignment of the color is tried first, CopyAssign
                                    // second; both failing leaves the default outline color.
                                    if (borderRGB != null) { try { bg.Outline.Color = borderRGB; } catch { try { bg.Outline.Color.CopyAssign(borderRGB); } catch { } } }
                                    rounds.Add(bg);
                                }
                                catch { }
                            }
                            // The legend text is built even when the legend is off, because the
                            // barcode is drawn from the same text.
                            string legend = NestOutput.LegendText(result, sid, output, BlockW(result, rot), BlockH(result, rot), pW, pH);
                            // ② 材料规格说明
                            if (output.Legend)
                            {
                                try
                                {
                                    // Point size to millimetres is pt * 25.4 / 72, scaled by 0.95,
                                    // plus 4 mm: 12 pt gives about 4.02 + 4 = 8.02 mm below the
                                    // sheet's bottom edge, 2 mm in from its left.
                                    double fsDoc = Math.Max(1.0, output.LegendFontSize) * 25.4 / 72.0 * 0.95 + 4.0;  // 文字高度（mm）+4mm 间距
                                    dynamic txt = lay.CreateArtisticText(anchorX + doc.ToUnits(offX + 2, Corel.Interop.VGCore.cdrUnit.cdrMillimeter),
                                        anchorY + doc.ToUnits(offY - fsDoc, Corel.Interop.VGCore.cdrUnit.cdrMillimeter),
                                        legend, Corel.Interop.VGCore.cdrTextLanguage.cdrLanguageNone, Corel.Interop.VGCore.cdrTextCharSet.cdrCharSetMixed,
                                        null, 0f, Corel.Interop.VGCore.cdrTriState.cdrUndefined, Corel.Interop.VGCore.cdrTriState.cdrUndefined,
                                        Corel.Interop.VGCore.cdrFontLine.cdrMixedFontLine, Corel.Interop.VGCore.cdrAlignment.cdrMixedAlignment);
                                    try { txt.Name = "备注"; } catch { }
                                    // The story size is set after creation so the text uses the
                                    // configured font size.
                                    try { txt.Text.Story.Size = output.LegendFontSize; } catch { }
                                    if (borderRGB != null) { try { txt.Fill.ApplyUniformFill(borderRGB); } catch { try { txt.Fill.UniformColor.CopyAssign(borderRGB); } catch { } } }
                                    rounds.Add(txt);
                                }
                                catch { }
                            }
                            // ③ 条码
                            if (output.Barcode != 0)
                            {
                                try
                                {
                                    // The barcode goes 20 mm below the sheet's bottom edge and 2
                                    // mm in; the 8 mm and 0.3 mm lengths are passed in document
                                    // units.
                                    dynamic bar = NestOutput.DrawBarcode(lay, legend, anchorX + doc.ToUnits(offX + 2, Corel.Interop.VGCore.cdrUnit.cdrMillimeter), anchorY + doc.ToUnits(offY - 20, Corel.Interop.VGCore.cdrUnit.cdrMillimeter),
                                        doc.ToUnits(8, Corel.Interop.VGCore.cdrUnit.cdrMillimeter), doc.ToUnits(0.3, Corel.Interop.VGCore.cdrUnit.cdrMillimeter));
                                    // A null barcode is simply left out of the group.
                                    if (bar != null) rounds.Add(bar);
                                }
                                catch { }
                            }
                            // ④ 每张板块分组
                            if (output.GroupPerSheet && rounds.Count > 0)
                            {
                                try
                                {
                                    object[] groupArr = rounds.ToArray();
                                    dynamic grpAll = doc.CreateShapeRangeFromArray(ref groupArr);
                                    if (grpAll != null) grpAll.Group();
                                }
                                catch { }
                            }
                        }
                    }
                }
                // With nothing applied the layer is removed only if it is empty, since auxiliary
                // elements are never created in that case.
                if (applied == 0)
                {
                    try { if (lay.Shapes.Count == 0) lay.Delete(); } catch { }
                    error = "没有可应用的结果";
                }
                else if (failed > 0) { error = "有 " + failed + " 件写入失败，其余已放到「" + layerName + "」"; }
                else error = "已放到「" + layerName + "」，共 " + applied + " 件";
                // 最后把排好的全部件选中，方便直接导出
                if (applied > 0)
                {
                    // Every bucketed shape on all sheets is selected together; a failure here is
                    // logged and leaves the count and message unchanged.
                    try
                    {
                        List<object> all = new List<object>();
                        foreach (List<object> bk in perSheet.Values) all.AddRange(bk);
                        if (all.Count > 0)
                        {
                            object[] allArr = all.ToArray();
                            dynamic allRg = doc.CreateShapeRangeFromArray(ref allArr);
                            if (allRg != null) allRg.CreateSelection();
                        }
                    }
                    catch (Exception se) { ALog("select fail: " + se.Message); }
                }
            }
            catch (Exception oe) { ALog("outer fail: " + oe.GetType().Name + ": " + oe.Message); error = "应用失败：" + oe.Message; }
            // The applied count is returned even when the outer catch fired, so callers should
            // read error as well.
            return applied;
        }
    }
}
