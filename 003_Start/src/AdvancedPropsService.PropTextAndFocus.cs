/*
 * Builds a labelled multi-line text summary of a property record, and selects a given shape in the
 * active document before fitting the view to the selection. Focusing works through late-bound
 * calls on the class's _app and _cdr members.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Start.Core.Cdr;

namespace Start
{
    public partial class AdvancedPropsService
    {
        /// <summary>
        /// Only non-blank fields are emitted, one line each in fixed order, joined by CRLF. If
        /// every field is blank, the result is an empty string.
        /// </summary>
        private string BuildPropText(AdvancedPropsData p)
        {
            List<string> lines = new List<string>();

            if (!string.IsNullOrWhiteSpace(p.Name))
                lines.Add("名称: " + p.Name);
            if (!string.IsNullOrWhiteSpace(p.Material))
                lines.Add("材质: " + p.Material);
            if (!string.IsNullOrWhiteSpace(p.Craft))
                lines.Add("工艺: " + p.Craft);
            if (!string.IsNullOrWhiteSpace(p.Price))
                lines.Add("单价: " + p.Price);
            if (!string.IsNullOrWhiteSpace(p.Quantity))
                lines.Add("数量: " + p.Quantity);
            if (!string.IsNullOrWhiteSpace(p.Remark))
                lines.Add("备注: " + p.Remark);
            if (!string.IsNullOrWhiteSpace(p.CalcMode))
                lines.Add("计价: " + p.CalcMode);

            return string.Join("\r\n", lines);
        }

        public void FocusShape(object shape)
        {
            if (shape == null) return;

            // Any exception from the late-bound calls is swallowed, so a failed focus leaves no
            // error behind.
            try
            {
                dynamic app = _app;

                // Clearing first makes the fit below cover only the target shape, not shapes
                // selected earlier.
                app.ActiveDocument.ClearSelection();

                dynamic targetShape = shape;
                targetShape.Selected = true;

                _cdr.ToFitSelection();
            }
            catch
            {
            }
        }
    }
}
