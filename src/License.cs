using System;
using System.Collections.Generic;

// PLACEHOLDER (skeleton): replaced by the real implementation.
sealed class License
{
    internal Dictionary<string, object> Values = new Dictionary<string, object>();
    internal bool Active { get { return false; } }
    internal void Addresses(string server, string extra) { }
    internal string Call(bool activate, string code) { throw new NotImplementedException(); }
    internal string Receipt(bool write) { return ""; }
    internal string Extra() { throw new NotImplementedException(); }
}

static class LicenseAccess
{
    internal static bool PaidAllowed { get { return false; } }
    internal static bool Allowed { get { return false; } }
    internal static void AcceptGrant(string grant, string caller) { throw new NotImplementedException(); }
    internal static void RefreshService() { }
}
