/*
 * Writes or strips the advanced properties on each shape of the active selection, walking the
 * range with 1-based indexes; a null range returns 0 or does nothing.
 */
namespace Start
{
    public partial class AdvancedPropsService
    {
        /// <summary>把属性写入每个选中对象；返回写入成功的对象数。</summary>
        public int ApplyToSelection(AdvancedPropsData data)
        {
            dynamic sel = _app.ActiveSelectionRange;
            if (sel == null) return 0;
            int ok = 0;
            for (int i = 1; i <= sel.Count; i++)
            {
                dynamic shape = sel[i];
                WriteProps(shape, data);
                // A shape is counted only when HasProps finds properties after the write.
                if (HasProps(shape)) ok++;
            }
            return ok;
        }

        /// <summary>去掉选中对象名称里的属性，只留显示名。</summary>
        public void ClearSelection()
        {
            dynamic sel = _app.ActiveSelectionRange;
            if (sel == null) return;
            for (int i = 1; i <= sel.Count; i++)
            {
                dynamic shape = sel[i];
                if (HasProps(shape)) shape.Name = (string)GetDisplayName(shape);
            }
        }
    }
}
