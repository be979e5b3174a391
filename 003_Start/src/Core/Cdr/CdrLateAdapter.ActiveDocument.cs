/*
 * Wraps a late-bound host application object and exposes its active document, layer, selection and
 * shape collections through the adapter interface. Each accessor catches every exception and
 * returns null or 0, so a missing document, an empty selection and a failed call all look the same
 * to callers.
 */
using System;

namespace Start.Core.Cdr {

public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable {
    /// <summary>
    /// dynamic resolves member names only at run time, so a wrong or unsupported member fails when
    /// called and is absorbed by the surrounding catch.
    /// </summary>
    private readonly dynamic _app;
    private readonly CdrHostInfo _host;
    private readonly CdrCapabilities _caps;

    public CdrLateAdapter(object app, CdrHostInfo host, CdrCapabilities caps) {
        _app = app;
        _host = host;
        _caps = caps;
    }

    public CdrHostInfo Host { get { return _host; } }
    public CdrCapabilities Capabilities { get { return _caps; } }
    /// <summary>
    /// Reports only that an application object was supplied, not that it still responds.
    /// </summary>
    public bool IsAvailable { get { return _app != null; } }

    public object GetActiveDocument() {
        try { return _app.ActiveDocument; } catch { return null; }
    }

    public object GetActiveLayer() {
        try { return _app.ActiveLayer; } catch { return null; }
    }

    public object GetActiveSelection() {
        try { return _app.ActiveSelectionRange; } catch { return null; }
    }

    public int GetSelectionCount() {
        // The explicit cast is needed because a dynamic member returns an untyped value.
        try { return (int)_app.ActiveSelectionRange.Count; } catch { return 0; }
    }

    public object GetDocumentShapes() {
        // Any missing link in the chain, such as no open document, throws and yields null.
        try { return _app.ActiveDocument.ActivePage.Shapes; } catch { return null; }
    }

    public object GetPageShapes(object page) {
        try { return ((dynamic)page).Shapes; } catch { return null; }
    }

    public int GetShapeCount(object shapes) {
        try { return (int)((dynamic)shapes).Count; } catch { return 0; }
    }

    /// <summary>
    /// Returns null if both lookups fail, such as for an index outside the collection.
    /// </summary>
    public object GetShapeByIndex(object shapes, int index) {
        // Collections are 1-based; Item(index) is the fallback when indexing fails.
        try { return ((dynamic)shapes)[index]; }
        catch { try { return ((dynamic)shapes).Item(index); } catch { return null; } }
    }
}
}
