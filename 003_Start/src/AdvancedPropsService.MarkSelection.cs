/*
 * For each shape in the active selection that HasProps accepts, draws an unfilled rectangle around
 * its bounding box, padded by 2% of its larger side. When BuildPropText returns text, it also
 * places artistic text under that rectangle. All new shapes go into one list. A single shape is
 * named directly; two or more are grouped and the group is named. Errors on one shape are
 * swallowed, so the loop moves on to the next.
 */
using System;
using System.Collections.Generic;

namespace Start
{
    public partial class AdvancedPropsService
    {
        public void MarkSelection()
        {
            dynamic sel = _app.ActiveSelectionRange;
            // Returns before reading the layer or document when nothing is selected.
            if (sel == null || sel.Count == 0) return;

            dynamic layer = _app.ActiveLayer;
            dynamic doc = _app.ActiveDocument;

            var markedShapes = new List<dynamic>();

            double outline = 0.3;
            // Falls back to the raw 0.3 if conversion throws.
            try { outline = (double)doc.ToUnits(0.3, 3); } catch { }

            dynamic magenta = null;
            try { magenta = _app.CreateCMYKColor(0, 100, 100, 0); } catch { }

            // The selection range is indexed from 1 to Count.
            for (int i = 1; i <= sel.Count; i++)
            {
                try
                {
                    dynamic shape = sel[i];
                    if (HasProps(shape))
                    {
                        dynamic p = GetProps(shape);
                        dynamic bb = _cdr.GetBoundingBox(shape);

                        double x1 = bb.X1, y1 = bb.Y1, w = bb.Width, h = bb.Height;
                        // A box with both width and height zero gets no mark.
                        if (w > 0 || h > 0)
                        {
                            if (w <= 0) w = 0;
                            if (h <= 0) h = 0;
                            // Example: w=50, h=20 gives offset 1, so the rectangle extends 1 past
                            // every edge.
                            double offset = Math.Max(w, h) * 0.02;
                            if (offset <= 0) offset = 0;

                            dynamic rect = layer.CreateRectangle(x1 - offset, y1 + h + offset, x1 + w + offset, y1 - offset);

                            try { rect.Fill.ApplyNoFill(); } catch { }
                            try { rect.Outline.Width = outline; } catch { }
                            try { rect.Outline.Color = magenta; } catch { }

                            string text = BuildPropText(p);
                            if (!string.IsNullOrEmpty(text))
                            {
                                double fontSize = 0;
                                // Falls back to the raw width when conversion fails. Example: 50
                                // becomes 5, while 30 becomes 3 and is raised to the floor of 4.
                                try { fontSize = (double)_cdr.ToMm(doc, w); } catch { fontSize = w; }
                                fontSize *= 0.1;
                                if (fontSize < 4) fontSize = 4;

                                // Baseline sits one more offset plus the outline width below the
                                // rectangle's bottom edge.
                                dynamic artistic = layer.CreateArtisticText(x1 - offset, y1 - offset - offset - outline, text);
                                try { artistic.Text.Story.Size = (float)fontSize; } catch { }
                                try { artistic.Fill.ApplyUniformFill(magenta); } catch { }
                                try { artistic.Outline.SetNoOutline(); } catch { }

                                markedShapes.Add(artistic);
                            }

                            markedShapes.Add(rect);
                        }
                    }
                }
                catch { }
            }

            // Zero marks leaves nothing to name or group.
            if (markedShapes.Count == 1)
            {
                try { markedShapes[0].Name = "⌘MARK:标记框"; } catch { }
            }
            else if (markedShapes.Count > 1)
            {
                try
                {
                    dynamic shapeRange = _app.CreateShapeRange();
                    foreach (dynamic s in markedShapes) shapeRange.Add(s);
                    dynamic group = shapeRange.Group();
                    try { group.Name = "⌘MARK:标记框"; } catch { }
                }
                catch { }
            }
        }
    }
}
