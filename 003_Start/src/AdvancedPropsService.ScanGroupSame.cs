/*
 * Recursively searches a 1-based shape collection, descending into type-7 shapes, and adds each
 * shape whose props EqualsAll refProps to found, silently skipping any shape or collection that
 * throws.
 */
using System;
using System.Collections.Generic;
using D = System.Drawing;

namespace Start
{
    public partial class AdvancedPropsService
    {
        private void ScanGroupSame(dynamic shapes, AdvancedPropsData refProps, List<object> found)
        {
            if (shapes == null) return;
            try
            {
                int count = shapes.Count;
                // The collection is indexed from 1 through count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        dynamic shp = shapes[i];
                        if (shp == null) continue;
                        if ((int)shp.Type == 7)
                        {
                            // A type-7 shape's children are searched before the shape itself is
                            // tested, so matching children land in found ahead of it.
                            try { ScanGroupSame(shp.Shapes, refProps, found); } catch { }
                        }
                        if (HasProps(shp) && GetProps(shp).EqualsAll(refProps)) found.Add(shp);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
