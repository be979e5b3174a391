/*
 * Decides whether two non-null objects are the same shape by trying reference identity, then
 * Equals, then matching StaticID values read at runtime, treating any thrown exception as no
 * match.
 */
using System;

namespace Start
{
    internal static partial class NestBoardReader
    {
        private static bool SameShape(object a, object b)
        {
            if (a == null || b == null) return false;

            try
            {
                if (ReferenceEquals(a, b)) return true;
            }
            catch { }

            try
            {
                if (object.Equals(a, b)) return true;
            }
            catch { }

            try
            {
                int aid = (int)((dynamic)a).StaticID;
                int bid = (int)((dynamic)b).StaticID;
                // A StaticID of zero never matches, so two objects both reporting 0 return false.
                return aid != 0 && aid == bid;
            }
            catch { }

            return false;
        }
    }
}
