/*
 * Read turns the active document's current selection into a NestSelectionData for the nester. It
 * first sets the shared unit factor and the page size. It then filters the selected shapes and
 * passes each one to ReadTopShape. A shape that fails to read adds a warning, and the other shapes
 * are still read.
 */
using System;
using System.Collections.Generic;

namespace Start
{
    /// <summary>
    /// 读取 CorelDRAW 当前选择的对象，整理成排版器需要的边界和开放轮廓。
    /// </summary>
    internal static partial class NestBoardReader
    {
        private const int TypeBitmap = 5;
        private const int TypeText = 6;
        private const int TypeGroup = 7;

        /// <summary>
        /// Set to false when FromUnits throws, in which case _mmPerUnit falls back to 1.0.
        /// </summary>
        private static bool _unitReady;

        public static NestSelectionData Read(Corel.Interop.VGCore.Application app, object excludeShape = null)
        {
            if (app == null) throw new InvalidOperationException("没有可用的 CorelDRAW 应用");

            Corel.Interop.VGCore.Document doc = app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("请先打开一个文档");

            try
            {
                // This factor is static state, so it must be set before the Mm calls below and
                // before ReadTopShape runs.
                _mmPerUnit = doc.FromUnits(1.0, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                _unitReady = true;
            }
            catch
            {
                _mmPerUnit = 1.0;
                _unitReady = false;
            }

            NestSelectionData data = new NestSelectionData();

            try
            {
                // If the page size cannot be read, the page is recorded as 0 by 0 instead of
                // aborting the read.
                data.PageWidth = Mm(doc, doc.ActivePage.SizeWidth);
                data.PageHeight = Mm(doc, doc.ActivePage.SizeHeight);
            }
            catch
            {
                data.PageWidth = 0.0;
                data.PageHeight = 0.0;
            }

            Corel.Interop.VGCore.ShapeRange selection = null;
            selection = app.ActiveSelectionRange;
            if (selection == null || selection.Count <= 0)
            {
                throw new InvalidOperationException("请先选中要排版的对象");
            }

            List<object> selectedShapes = new List<object>();
            // ShapeRange indexing starts at 1, so the loop runs from 1 to Count.
            for (int i = 1; i <= selection.Count; i++)
            {
                object shape = null;
                try { shape = selection[i]; }
                catch { shape = null; }

                if (shape == null) continue;
                if (SameShape(shape, excludeShape)) continue;

                bool locked = false;
                try { locked = (bool)((dynamic)shape).Locked; }
                catch { locked = false; }

                if (locked)
                {
                    // Each locked shape adds its own warning, so three locked shapes give three
                    // identical entries.
                    data.Warnings.Add("有 1 个对象已锁定，已跳过");
                    continue;
                }

                selectedShapes.Add(shape);
            }

            // With excludeShape given, an empty result is returned instead of throwing, for
            // example when only the excluded shape was selected.
            if (selectedShapes.Count == 0 && excludeShape == null)
            {
                throw new InvalidOperationException("选中对象里没有可参与排版的图形");
            }

            for (int i = 0; i < selectedShapes.Count; i++)
            {
                try { ReadTopShape(doc, selectedShapes[i], data); }
                catch (Exception ex) { data.Warnings.Add("有 1 个对象读取失败：" + Short(ex.Message)); }
            }

            // Counts accepted top-level shapes, not the parts read from them.
            data.LeafCount = selectedShapes.Count;
            if (data.Parts.Count == 0 && excludeShape == null)
            {
                throw new InvalidOperationException("没有读到可排版的轮廓");
            }

            return data;
        }
    }
}
