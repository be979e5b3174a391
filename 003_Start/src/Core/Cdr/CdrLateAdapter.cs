/*
 * Reads a shape's size, position, centre, rotation, type, group flag and fill/outline presence
 * through late binding, converting lengths to millimetres using the shape's own document, or else
 * the application's active document. Each read is guarded separately, so a failing property keeps
 * its default and the rest still fill in.
 */
using System;

namespace Start.Core.Cdr
{
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        public CdrShapeInfo GetShapeInfo(object shape)
        {
            dynamic s = shape; // позднее связывание
            object d = null;

            try { d = s.Doc; } catch { } // если объект сам дал Document
            if (d == null) { try { d = ((dynamic)_app).ActiveDocument; } catch { } } // иначе — активный документ

            var info = new CdrShapeInfo();
            try { info.Width = ToMmSafe(d, (double)s.SizeWidth); } catch { }
            try { info.Height = ToMmSafe(d, (double)s.SizeHeight); } catch { }
            try { info.PosX = ToMmSafe(d, (double)s.PositionX); } catch { }
            try { info.PosY = ToMmSafe(d, (double)s.PositionY); } catch { }
            try { info.CenterX = ToMmSafe(d, (double)s.CenterX); } catch { }
            try { info.CenterY = ToMmSafe(d, (double)s.CenterY); } catch { }
            // Rotation is copied as is, with no unit conversion.
            try { info.Rotation = (double)s.RotationAngle; } catch { }
            try { info.ShapeType = (int)s.Type; } catch { }
            try { info.IsGroup = IsShapeGroup(s); } catch { }

            try { info.HasFill = GetFillInfo(s).Kind != CdrFillKind.None; } catch { }
            try { info.HasOutline = GetOutlineInfo(s).HasOutline; } catch { }

            return info;
        }

        private double ToMmSafe(object doc, double v)
        {
            // Without a document, values stay in the application's native units.
            if (doc == null) return v;
            // If conversion throws, the unconverted value is returned.
            try { return (double)((dynamic)doc).FromUnits(v, 3); } catch { return v; } // 3 = cdrMillimeter
        }
    }
}
