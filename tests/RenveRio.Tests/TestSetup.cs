using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

static class TestSetup
{
    // Before App is touched: App.Profile (LocalApplicationData) goes to a folder of the test run.
    [ModuleInitializer]
    internal static void Isolate()
    {
        string home = Path.Combine(Path.GetTempPath(), "renverio-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        AppDomain.CurrentDomain.AssemblyResolve += PortableAssembly.Resolve;
    }

    internal static void Run(string file, string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            p.WaitForExit();
    }
}

// A real engine folder (App.Shared): links to Debian's ClamAV and a one-signature database made with sigtool.
static class TestEngine
{
    internal static string Infected { get { return Path.Combine(App.Profile, "campione-test.bin"); } }
    internal static string Database { get { return Path.Combine(App.Shared, "database"); } }

    internal static void Install()
    {
        Directory.CreateDirectory(Database);
        TestSetup.Run("ln", "-sf /usr/bin/clamscan " + App.Quote(Path.Combine(App.Shared, "clamscan.exe")));
        TestSetup.Run("ln", "-sf /usr/bin/freshclam " + App.Quote(Path.Combine(App.Shared, "freshclam.exe")));
        Directory.CreateDirectory(App.Profile);
        File.WriteAllText(Infected, "Campione di prova RenveRio, non dannoso.\n");
        string hdb = Path.Combine(Database, "test.hdb");
        TestSetup.Run("sh", "-c " + App.Quote("sigtool --md5 " + App.Quote(Infected) + " > " + App.Quote(hdb)));
    }

    internal static void Remove()
    {
        if (Directory.Exists(App.Shared)) Directory.Delete(App.Shared, true);
    }
}
