using System;

namespace Start.Core.Cdr
{
    /// <summary>
    /// יצירת adapter ל-CorelDRAW: מתוך ה-addon app אם התקבל, אחרת דרך חיבור COM.
    /// </summary>
    public static class CdrAdapterFactory
    {
        public static ICdrAdapter CreateForAddon(Corel.Interop.VGCore.Application app)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            dynamic pid = app;
            dynamic host = CdrProbe.BuildAddonHost(pid);
            dynamic caps = CdrProbe.BuildCapabilities(host.MajorVersion, host.Version);

            // גרסאות עד 20 עובדות דרך ה-adapter הדינמי; גרסאות חדשות דרך ה-interop המוקדם.
            if (host.MajorVersion > 0 && host.MajorVersion <= 20)
                return new CdrLateAdapter(pid, host, caps);
            // A major version of zero or below also lands here, so an unreadable version gets the
            // early interop adapter.
            return new CdrEarlyAdapter(app, host, caps);
        }

        public static ICdrAdapter TryCreateCom()
        {
            dynamic resolver = CdrProbe.TryConnect(out CdrHostInfo host, out CdrCapabilities caps);
            // Any missing part counts as no reachable application, so callers get null instead of
            // an exception.
            if (resolver == null || host == null || caps == null) return null;

            // The COM path always uses the late adapter, whatever the version.
            return new CdrLateAdapter(resolver, host, caps);
        }

        public static ICdrAdapter Create(Corel.Interop.VGCore.Application addonApp)
        {
            if (addonApp != null) return CreateForAddon(addonApp); // 1. addon app
            return TryCreateCom();                                 // 2. resolver/probe
        }
    }
}
