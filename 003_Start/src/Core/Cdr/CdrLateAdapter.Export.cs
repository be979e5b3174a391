/*
 * Wraps late-bound COM calls on the drawing application's active document: exporting a bitmap,
 * setting a text story's font size, and checking, defining and reading named data fields. COM
 * errors during export reach the caller. The font-size and data-field helpers swallow every
 * exception and return false or null where a value is expected. DefineDataField uses the same
 * presence check as DataFieldExists, so calling it twice adds the field once.
 */
using System;
using System.Runtime.InteropServices;

namespace Start.Core.Cdr
{
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        public void ExportBitmap(dynamic rangeOrShape, string path, int widthPx, int heightPx, CdrExportOptions opts)
        {
            dynamic doc = _app.ActiveDocument;
            try
            {
                if (opts.UseSelection)
                {
                    // A failed selection stops the export, so it never goes ahead with whatever
                    // the document already has selected.
                    doc.CreateSelection(rangeOrShape);
                }

                // The range argument depends only on opts.UseSelection, so it matches whether a
                // selection was just created above.
                int exportRange = opts.UseSelection ? 2 : 1;

                dynamic filter = doc.ExportBitmap(path, 802, exportRange, 4, widthPx, heightPx,
                    opts.Dpi, opts.Dpi, 1, false, opts.Transparent, true, false, 0);

                // Finish runs only when the export returned a filter object; a null result skips
                // it without error.
                if (filter != null)
                {
                    filter.Finish();
                }
            }
            catch (COMException)
            {
                // Rethrowing keeps the original COMException and its stack trace for the caller.
                throw;
            }
        }

        public void SetStoryFontSize(dynamic textShape, double pt)
        {
            try
            {
                textShape.Text.Story.Size = pt;
            }
            catch
            {
                // best-effort
            }
        }

        public bool DataFieldExists(dynamic doc, string name)
        {
            try
            {
                return (bool)doc.DataFields.IsPresent(name);
            }
            catch
            {
                return false;
            }
        }

        public void DefineDataField(dynamic doc, string name, string defaultValue)
        {
            try
            {
                dynamic coll = doc.DataFields;
                if (!(bool)coll.IsPresent(name))
                {
                    // A null default becomes an empty string before the field is added.
                    coll.AddEx(name, 0, defaultValue ?? "");
                }
            }
            catch
            {
                // best-effort
            }
        }

        public string ReadDataField(dynamic shape, string name)
        {
            try
            {
                dynamic od = shape.ObjectData;
                // Items whose field name or value can't be read are skipped. The first exact,
                // case-sensitive name match wins, and no match or a failed enumeration returns
                // null.
                foreach (object o in Enumerate(od))
                {
                    try
                    {
                        dynamic item = o;
                        if ((string)item.DataField.Name == name)
                        {
                            return (string)item.Value;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

    }
}
