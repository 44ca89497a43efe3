using System;
using System.Collections.Generic;

// PLACEHOLDER (skeleton): replaced by the real implementation.
static class PortableStorage
{
    internal static List<DataDevice> Snapshot() { return new List<DataDevice>(); }
    internal static string Scan(DataDevice target, Func<bool> stopped, ScanProgress progress, bool quick) { throw new NotImplementedException(); }
}
