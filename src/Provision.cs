using System;

// PLACEHOLDER (skeleton): replaced by the real implementation.
static class Provision
{
    internal const string Name = "RenveRioSecurityBASE";
    internal static string InstallDir { get { return ""; } }
    internal static void Setup(string step) { throw new NotImplementedException(); }
    internal static Version PublishedVersion() { throw new NotImplementedException(); }
    internal static void UpdateProgram() { throw new NotImplementedException(); }
    internal static void SetChannel(string url, string cert) { throw new NotImplementedException(); }
    internal static void RestartUserInterface() { throw new NotImplementedException(); }
}
