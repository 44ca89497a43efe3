using System;
using System.Collections.Generic;
using System.Threading;

// PLACEHOLDER (skeleton): replaced by the real implementation.
static class RootkitCatalog
{
    internal static string Update(bool force) { throw new NotImplementedException(); }
    internal static HashSet<string> Load() { return new HashSet<string>(); }
    internal static bool Candidate(string ext) { return false; }
    internal static string Scan(CancellationToken token, ScanProgress progress) { throw new NotImplementedException(); }
}
