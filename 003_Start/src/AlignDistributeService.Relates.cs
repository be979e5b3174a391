/*
 * Decides whether two shapes relate: via geometric tests on dcA and dcB when both are given,
 * otherwise by overlap of their boxes.
 */
namespace Start
{
    public partial class AlignDistributeService
    {
        private bool Relates(dynamic a, dynamic b, dynamic dcA, dynamic dcB)
        {
            if (dcA != null && dcB != null)
            {
                // Each test has its own catch, so a throwing call just falls through to the next
                // test.
                try { if ((bool)dcA.IntersectsWith(dcB)) return true; } catch { }
                try { if ((bool)dcA.IsPointInside(b.CenterX, b.CenterY)) return true; } catch { }
                try { if ((bool)dcB.IsPointInside(a.CenterX, a.CenterY)) return true; } catch { }
                try { if (PointInAnySubPath(dcA, b.CenterX, b.CenterY) || PointInAnySubPath(dcB, a.CenterX, a.CenterY)) return true; } catch { }
                return false;
            }
            try
            {
                Box ba = new Box((Corel.Interop.VGCore.Shape)a);
                Box bb = new Box((Corel.Interop.VGCore.Shape)b);
                // The comparisons are strict, so boxes that only touch, with ba.R equal to bb.L,
                // do not relate; any throw also yields false.
                return ba.L < bb.R && ba.R > bb.L && ba.B < bb.T && ba.T > bb.B;
            }
            catch { return false; }
        }
    }
}
