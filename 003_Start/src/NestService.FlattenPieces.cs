/*
 * Flattens a nested dynamic Shapes hierarchy into a list of its leaf objects.
 */
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using OpenCvSharp;

namespace Start
{
    internal sealed partial class NestService
    {
        private static void FlattenPieces(dynamic obj, List<dynamic> dst, int depth)
        {
            // Past depth six an object is dropped, not added as a leaf.
            if (obj == null || depth > 6) return;
            try
            {
                dynamic d = obj;
                int n = 0;
                // A missing or failing Shapes.Count makes the object a leaf.
                try { n = (int)d.Shapes.Count; } catch { n = 0; }
                if (n > 0)
                {
                    // Indexed from 1 to Count; a failing child is skipped.
                    for (int i = 1; i <= n; i++)
                    {
                        try { FlattenPieces(d.Shapes[i], dst, depth + 1); } catch { }
                    }
                    return;
                }
            }
            catch { }
            dst.Add(obj);
        }
    }
}
