using System;

namespace Start.Core.Cdr {

public sealed partial class CdrLateAdapter : ICdrAdapter, IDisposable {
}
}
