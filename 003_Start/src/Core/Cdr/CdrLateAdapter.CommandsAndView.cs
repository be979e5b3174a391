/*
 * Runs CorelDRAW command grouping, preference lookup, zoom-to-selection and redraw through
 * reflection InvokeMember calls on the late-bound application object. BeginCommandGroup opens a
 * group on the active document and returns a guard whose Dispose ends it, so edits belong inside a
 * using block. Automation errors are caught, so these calls either fall back to a default or do
 * nothing. Flags in _caps decide whether preferences are queried and which object is refreshed.
 */
using System;

namespace Start.Core.Cdr
{
    /// <summary>
    /// Late-bound (IDispatch) adapter around the CorelDRAW automation object.
    /// </summary>
    public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable
    {
        /// <summary>
        /// Colors match only when both use the same model, and then only that model's channels are
        /// compared, so two CMYK colors with different R, G or B values still count as equal.
        /// </summary>
        private static bool SameColor(CdrColor a, CdrColor b)
        {
            if (a.UseCmyk != b.UseCmyk) return false;
            return a.UseCmyk
                ? a.C == b.C && a.M == b.M && a.Y == b.Y && a.K == b.K
                : a.R == b.R && a.G == b.G && a.B == b.B;
        }

        public IDisposable BeginCommandGroup(string name)
        {
            var doc = _app.GetType().InvokeMember("ActiveDocument",
                System.Reflection.BindingFlags.GetProperty, null, _app, null);
            // The guard is returned even if BeginCommandGroup throws, so EndCommandGroup is still
            // attempted when it is disposed.
            try { doc.GetType().InvokeMember("BeginCommandGroup", System.Reflection.BindingFlags.InvokeMethod, null, doc, new object[] { name }); }
            catch (Exception) { }
            return new CommandGroupGuard(doc);
        }

        public int GetPreferenceValue(string name, int defaultValue)
        {
            // With the capability off, the application is never queried.
            if (!_caps.UsePreferenceApi)
                return defaultValue;

            try
            {
                // Going through dynamic lets the runtime convert the boxed COM result; a value
                // that cannot become int throws and yields defaultValue.
                return (int)(dynamic)_app.GetType().InvokeMember("GetApplicationPreferenceValue",
                    System.Reflection.BindingFlags.InvokeMethod, null, _app, new object[] { name });
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public void ToFitSelection()
        {
            try
            {
                object window = _app.GetType().InvokeMember("ActiveWindow", System.Reflection.BindingFlags.GetProperty, null, _app, null);
                object view   = window.GetType().InvokeMember("ActiveView", System.Reflection.BindingFlags.GetProperty, null, window, null);
                view.GetType().InvokeMember("ToFitSelection", System.Reflection.BindingFlags.InvokeMethod, null, view, null);
            }
            catch (Exception) { }
        }

        public void Refresh()
        {
            try
            {
                object win;
                // With the flag set, Refresh goes to the window's ActiveView; otherwise the window
                // itself is refreshed.
                if (_caps.UseActiveViewRefresh)
                {
                    win = _app.GetType().InvokeMember("ActiveWindow", System.Reflection.BindingFlags.GetProperty, null, _app, null);
                    var view = win.GetType().InvokeMember("ActiveView", System.Reflection.BindingFlags.GetProperty, null, win, null);
                    view.GetType().InvokeMember("Refresh", System.Reflection.BindingFlags.InvokeMethod, null, view, null);
                }
                else
                {
                    win = _app.GetType().InvokeMember("ActiveWindow", System.Reflection.BindingFlags.GetProperty, null, _app, null);
                    win.GetType().InvokeMember("Refresh", System.Reflection.BindingFlags.InvokeMethod, null, win, null);
                }
            }
            catch (Exception) { }
        }

        public void Dispose() { }

        private sealed class CommandGroupGuard : IDisposable
        {
            private readonly object _doc;
            public CommandGroupGuard(object doc) { _doc = doc; }
            public void Dispose()
            {
                // Errors are swallowed so disposing the guard never throws.
                try { _doc.GetType().InvokeMember("EndCommandGroup", System.Reflection.BindingFlags.InvokeMethod, null, _doc, null); }
                catch (Exception) { }
            }
        }
    }
}
