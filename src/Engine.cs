using System;
using System.Collections.Generic;

// PLACEHOLDER (skeleton): replaced by the real implementation.
static class Engine
{
    internal static bool Ready { get { return false; } }
    internal static string State { get { return ""; } }
    internal static int Scan(string target, bool list, Func<bool> cancel, out string output, bool alertEncrypted, ScanProgress progress, bool alertExceedsMax = true) { throw new NotImplementedException(); }
    internal static int ScanQuick(List<string> files, Func<bool> cancel, out string output, ScanProgress progress) { throw new NotImplementedException(); }
    internal static string Update(bool force) { throw new NotImplementedException(); }
}
