/*
 * Walks a dynamic, one-based shapes collection depth-first. Each shape whose properties match a
 * keyword is added to a caller-supplied list, and every non-null shape visited is counted. Shapes
 * reporting type code 7 are searched through their own Shapes collection before their own
 * properties are checked, so nested matches land in the result ahead of their container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.IO.Compression;
using MessageBox = System.Windows.MessageBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using RadioButton = System.Windows.Controls.RadioButton;
using Point = System.Windows.Point;
using FontFamily = System.Windows.Media.FontFamily;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Clipboard = System.Windows.Clipboard;
using Path = System.IO.Path;
using File = System.IO.File;
using CheckBox = System.Windows.Controls.CheckBox;
using DragEventArgs = System.Windows.DragEventArgs;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using GradientStop = System.Windows.Media.GradientStop;

namespace Start {
    public partial class AdvancedPropsService
    {
        /// <summary>
        /// The scanned counter is passed by ref so totals add up across recursive calls, and result
        /// is only appended to, never cleared.
        /// </summary>
        private void ScanGroupShapes(dynamic shapes, string keyword, List<object> result, ref int scanned)
        {
            if (shapes == null) return;
            // This outer try covers reading Count; if that throws, nothing at this level is
            // scanned.
            try
            {
                int count = shapes.Count;
                // Indexes run from 1 through Count inclusive, and a zero count skips the loop.
                for (int j = 1; j <= count; j++)
                {
                    // If one shape throws, only that shape is skipped and the loop moves on to the
                    // next index.
                    try
                    {
                        dynamic sub = shapes[j];
                        if (sub == null) continue;
                        scanned++;

                        if ((int)sub.Type == 7)
                        {
                            // This inner catch means a failed descent still lets this shape's own
                            // property check run.
                            try { ScanGroupShapes(sub.Shapes, keyword, result, ref scanned); } catch { }
                        }

                        if (HasProps(sub))
                        {
                            dynamic pn = GetProps(sub);
                            if (pn.Match(keyword))
                                result.Add(sub);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
