/*
 * Reads and writes named data fields on a CorelDRAW shape by reaching its ObjectData collection
 * through dynamic calls. Both public methods walk that collection via Enumerate and swallow every
 * error, so a failed call yields nothing rather than throwing.
 */
using System;
using System.Collections.Generic;

namespace Start.Core.Cdr
{
    /// <summary>
    /// Talks to CorelDRAW's object model through late-bound dynamic dispatch.
    /// </summary>
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        /// <summary>
        /// Only the first entry whose field name equals name exactly is set; a missing field, a
        /// null shape or any failure leaves the shape unchanged without an error.
        /// </summary>
        public void WriteDataField(object shape, string name, string value)
        {
            try
            {
                dynamic dyn = shape;
                dynamic data = dyn.ObjectData;
                foreach (dynamic d in Enumerate(data))
                {
                    try
                    {
                        if ((string)d.DataField.Name == name)
                        {
                            d.Value = value;
                            return;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        public List<CdrDataField> ListDataFields(object shape)
        {
            var list = new List<CdrDataField>();
            try
            {
                dynamic dyn = shape;
                dynamic data = dyn.ObjectData;
                foreach (dynamic d in Enumerate(data))
                {
                    try
                    {
                        // An entry whose name can't be read is dropped, but one whose value can't
                        // be read is kept with Value unset.
                        var f = new CdrDataField { Exists = true };
                        f.Name = (string)d.DataField.Name;
                        try { f.Value = (string)d.Value; } catch { }
                        list.Add(f);
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        private static List<object> Enumerate(object col)
        {
            var list = new List<object>();
            if (col == null) return list;
            try
            {
                // Indices run from 1 to Count, trying the indexer first and Item(i) if that
                // throws; an empty or failing pass falls through to plain enumeration.
                int n = (int)((dynamic)col).Count;
                for (int i = 1; i <= n; i++)
                {
                    try { list.Add(((dynamic)col)[i]); }
                    catch { list.Add(((dynamic)col).Item(i)); }
                }
                if (list.Count > 0) return list;
            }
            catch { }
            try
            {
                foreach (var item in (System.Collections.IEnumerable)col) list.Add(item);
            }
            catch { }
            return list;
        }
    }
}
