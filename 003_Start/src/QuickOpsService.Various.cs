/*
 * Copies each selected shape's uniform fill color onto its outline through BatchRunner.Run, and
 * builds random RGB or CMYK colors.
 */
using System;

using Corel.Interop.VGCore;

namespace Start
{
 public partial class QuickOpsService
 {
 public void FillFromOutline()
 {
 var sel = Sel();
 BatchRunner.Run(AppTyped, "填充转轮廓", () =>
 {
 // Selection indexing here is one-based, so the loop runs from 1 through Count.
 for (int i = 1; i <= sel.Count; i++)
 {
 dynamic s = sel[i];
 try
 {
 if ((int)s.Fill.Type != (int)cdrFillType.cdrUniformFill)
 continue;
 dynamic uc = s.Fill.UniformColor;
 if (uc != null)
 s.Outline.Color = uc;
 }
 catch { }
 }
 });
 }
 private object MakeRandomColor(bool rgbMode)
 {
 dynamic c = ((dynamic)_app).CreateColor();
 // Next's upper bound is exclusive, so RGB channels span 0–255 and CMYK channels 0–100.
 if (rgbMode)
 c.RGBAssign(_rnd.Next(256), _rnd.Next(256), _rnd.Next(256));
 else
 c.CMYKAssign(_rnd.Next(101), _rnd.Next(101), _rnd.Next(101), _rnd.Next(101));
 return c;
 }
 }
}
