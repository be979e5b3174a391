using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace Start
{
    /// <summary>
    /// 객체 프레임 서비스
    /// - 선택된 객체(들)의 바운딩박스를 계산
    /// - 캔버스 최상단에 프레임 사각형/원을 생성
    /// - 설정값(필라, 색상 등) 반영
    /// - 자동 그룹화 선택적 지원
    /// </summary>
    public static partial class ObjectFrameService
    {
        /// <summary>
        /// 사각형 생성 및 바운딩박스 설정
        /// </summary>
        private static void ApplyRect(dynamic app, dynamic sel, FrameOptions o)
        {
            var cmd = app.ActiveDocument.ActiveLayer; // 대상 컨테이너(활성 레이어)
            // 0 直角 has no corner radius, 1 圆角 gives round corners and 2 倒角 chamfered ones.
            dynamic cornerType = (o.RectCorner == 2 ? Corel.Interop.VGCore.cdrCornerType.cdrCornerTypeChamfer
                                : Corel.Interop.VGCore.cdrCornerType.cdrCornerTypeRound);
            // The corner radius is converted to document units, like the padding.
            double corner = o.RectCorner == 0 ? 0 : (double)ToDoc(app, o.RectRadius);
            // 필라 변환(문서 단위 기준)
            double leftPad = (double)ToDoc(app, o.L);
            double rightPad = (double)ToDoc(app, o.R);
            double topPad = (double)ToDoc(app, o.T);
            double bottomPad = (double)ToDoc(app, o.B);

            // Copy the selected shapes first so the per-shape loop works from a fixed list. A
            // shape that throws when read by index is left out.
            var newObjects = new List<dynamic>();

            // 선택된 객체 목록 수집
            for (int i = 1; i <= sel.Count; i++)
            {
                try { newObjects.Add(sel[i]); } catch { }
            }

            if (o.Overall)
            {
                // 전체 바운딩박스 계산
                double overallX = 0, overallY = 0, overallW = 0, overallH = 0;
                sel.GetBoundingBox(out overallX, out overallY, out overallW, out overallH);

                // 전체 프레임 생성
                dynamic overallFrame = MakeRect(app, cmd, overallX - leftPad, overallY - bottomPad,
                    overallX + overallW + rightPad, overallY + overallH + topPad,
                    cornerType, corner, o.Outline, o.Fill, o);

                // 최하단으로 이동
                try { overallFrame.OrderToBack(); } catch { }

                if (o.Group)
                {
                    // 그룹에 추가
                    sel.Add(overallFrame);
                    sel.Group();
                }
            }
            else
            {
                // 각 선택된 객체에 대해 프레임 생성
                foreach (dynamic selectedItem in newObjects)
                {
                    double objX = 0, objY = 0, objW = 0, objH = 0;
                    selectedItem.GetBoundingBox(out objX, out objY, out objW, out objH);
                    // The frame grows outward by each pad. With x=10, w=20, L=2, R=3, it runs from
                    // 8 to 33. Bottom padding lowers y and top padding raises y+h.
                    dynamic objFrame = MakeRect(app, cmd, objX - leftPad, objY - bottomPad,
                        objX + objW + rightPad, objY + objH + topPad,
                        cornerType, corner, o.Outline, o.Fill, o);

                    // 대상 객체 바로 뒤로
                    try { objFrame.OrderBackOf(selectedItem); } catch { }

                    if (o.Group)
                    {
                        // 그룹
                        var objSel = app.CreateShapeRange();
                        objSel.Add(selectedItem);
                        objSel.Add(objFrame);
                        objSel.Group();
                    }
                }
            }
        }
    }
}
