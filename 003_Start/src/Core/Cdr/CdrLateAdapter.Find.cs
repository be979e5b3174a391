/*
 * Collects the shapes that match the given criteria, either through a CQL path when the
 * capabilities allow it or by testing each shape on the active page with MatchShape. The out flag
 * reports which path ran.
 */
using System;
using System.Collections.Generic;

namespace Start.Core.Cdr
{
    /// <summary>
    /// Adapter CDR via late binding (sans DLL Corel).
    /// </summary>
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        public List<object> FindMatches(object doc, CdrMatchCriteria criteria, out bool usedCql)
        {
            usedCql = false;
            var results = new List<object>();

            // When the capability flag is set, the CQL branch returns its own list and the shape
            // loop is skipped.
            if (_caps.UseCqlFind)
            {
                usedCql = true;
                return FindMatchesCql(doc, criteria);
            }

            // Members are bound through dynamic at run time, so a missing member fails only when
            // it is called. Only the active page's shapes are searched.
            dynamic document = doc;
            dynamic target = document.ActivePage.Shapes;

            foreach (var shape in Enumerate(target))
            {
                if (MatchShape(shape, criteria))
                {
                    results.Add(shape);
                }
            }

            return results;
        }

        private List<object> FindMatchesCql(object doc, CdrMatchCriteria criteria)
        {
            return new List<object>();
        }
    }
}
