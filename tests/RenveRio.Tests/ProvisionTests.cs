using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ProvisionTests : IDisposable
{
    static readonly string Channel = Path.Combine(App.Folder, "canale-programma.json");
    static readonly string Status = Path.Combine(App.Folder, "aggiornamento-programma.txt");
    const string Url = "https://127.0.0.1/RenveRio-setup.exe";
    static readonly string Cert = new string('a', 32) + new string('F', 32);

    // The built exe, started as the dashboard starts it (Mono runs a managed exe itself).
    static int Run(string args, out string output)
    {
        var info = new ProcessStartInfo(Path.Combine(App.Folder, "RenveRio-Security-BASE.exe"), args)
        { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(info))
        {
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static string ChannelArgs(string url, string cert)
    {
        return "--channel " + Convert.ToBase64String(App.Utf.GetBytes(url)) + " " + Convert.ToBase64String(App.Utf.GetBytes(cert));
    }

    public void Dispose()
    {
        File.Delete(Channel);
        File.Delete(Status);
    }

    [Fact]
    public void ChannelIsSavedForAggiornamentiAndAnnouncesNothing()
    {
        string output;
        Assert.Equal(0, Run(ChannelArgs(Url, Cert), out output));
        var channel = App.Load(Channel);
        Assert.Equal(Url, App.Str(channel, "url"));
        Assert.Equal(Cert, App.Str(channel, "cert_sha256"));
        // A custom channel has no manifest: the published version is the running one.
        Assert.Equal(typeof(Provision).Assembly.GetName().Version, Provision.PublishedVersion());
    }

    [Fact]
    public void ErrorsExitWithTheirReason()
    {
        string output;
        Assert.Equal(1, Run(ChannelArgs("http://127.0.0.1/setup.exe", Cert), out output));
        Assert.Contains("HTTPS", App.Read(Status));
        Assert.Equal(1, Run(ChannelArgs(Url, Cert.Substring(1)), out output));
        Assert.Contains("64 cifre esadecimali", App.Read(Status));
        Assert.False(File.Exists(Channel));

        // Outside InstallDir: the public channel (ReleaseChannel) and the custom one both refuse.
        Assert.Equal(1, Run("--program-update", out output));
        Assert.Equal("Occorre la copia installata.", App.Read(Status));
        File.Delete(Status);
        Assert.Equal(0, Run(ChannelArgs(Url, Cert), out output));
        Assert.Equal(1, Run("--program-update", out output));
        Assert.Equal("Occorre la copia installata.", App.Read(Status));

        // The in-place upgrade needs the installed copy.
        Assert.Equal(1, Run("--upgrade-installed", out output));
        Assert.Contains("da aggiornare è assente", output);

        // Service control is Windows-only: each step prints the first Windows call's error.
        foreach (string step in new[] { "--prepare", "--start", "--remove" })
        {
            Assert.Equal(1, Run(step, out output));
            Assert.Contains("not implemented", output);
        }
    }
}
