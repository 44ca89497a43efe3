using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// A phone for the MediaDevices stand-in: a folder under RENVERIO_MTP_DEVICES.
public class PortableStorageTests : IDisposable
{
    const string Name = "Telefono di prova";
    readonly string devices = Path.Combine(Path.GetTempPath(), "renverio-mtp-" + Guid.NewGuid().ToString("N"));

    // No App member in the constructor: Mono sets App up while compiling it, before the module initializer runs.
    public PortableStorageTests()
    {
        string storage = Path.Combine(devices, Name, "Interna");
        Directory.CreateDirectory(Path.Combine(storage, "DCIM"));
        Directory.CreateDirectory(Path.Combine(storage, "avvio.ps1 vecchi"));
        string script = "$c = [Convert]::FromBase64String($x); powershell -NoProfile -Command $c\r\n";
        File.WriteAllText(Path.Combine(storage, "autorun.inf"), "[autorun]\r\nopen=setup.exe\r\n");
        File.WriteAllText(Path.Combine(storage, "avvio.ps1"), script);
        File.WriteAllText(Path.Combine(storage, "avvio.ps1 vecchi", "avvio.ps1"), script);
        File.WriteAllText(Path.Combine(storage, "setup.exe"), "MZ" + new string('\x90', 254));
        using (FileStream video = new FileStream(Path.Combine(storage, "DCIM", "video.mp4"), FileMode.Create)) video.SetLength(20L << 20);
        Environment.SetEnvironmentVariable("RENVERIO_MTP_DEVICES", devices);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RENVERIO_MTP_DEVICES", null);
        Directory.Delete(devices, true);
    }

    static string[] Copies()
    {
        return Directory.Exists(App.Profile) ? Directory.GetDirectories(App.Profile, "copia-periferica-*") : new string[0];
    }

    static DataDevice Phone()
    {
        DataDevice phone = Assert.Single((System.Collections.Generic.List<DataDevice>)typeof(Dashboard)
            .GetMethod("ListPortable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        Assert.True(phone.Portable);
        Assert.Equal(Name, phone.Label);
        return phone;
    }

    [Fact]
    public void QuickScanReportsDevicePathsAndLeavesNoCopy()
    {
        TestEngine.Install();
        string exe = Path.Combine(devices, Name, "Interna", "setup.exe");
        TestSetup.Run("sh", "-c " + App.Quote("sigtool --md5 " + App.Quote(exe) + " > " + App.Quote(Path.Combine(TestEngine.Database, "mtp.hdb"))));
        string report;
        try { report = PortableStorage.Scan(Phone(), () => false, new ScanProgress(), true); }
        finally { TestEngine.Remove(); }

        Assert.Contains("File selezionati: 4.", report);
        Assert.Contains(Name + @"\Interna\setup.exe: setup.exe.UNOFFICIAL FOUND", report);
        Assert.Contains(Name + @"\Interna\avvio.ps1 · Possibile offuscamento di script", report);
        Assert.Contains(Name + @"\Interna\avvio.ps1 vecchi\avvio.ps1 · Possibile offuscamento di script", report);
        Assert.Contains("Indicatori: 2 · Accessi non riusciti: 0", report);
        Assert.DoesNotContain(App.Profile, report);
        Assert.Empty(Copies());
    }

    [Fact]
    public void DeepScanTakesEveryFile()
    {
        string report = PortableStorage.Scan(Phone(), () => false, new ScanProgress(), false);

        Assert.StartsWith("FIRME UFFICIALI CLAMAV", report);
        Assert.DoesNotContain("File selezionati", report);
        Assert.Contains("File analizzati: 5", report);
        Assert.Empty(Copies());
    }

    [Fact]
    public void StoppedDuringCopyCancelsAndRemovesCopies()
    {
        DataDevice phone = Phone();
        int copied = 0;
        Func<bool> stopped = () => { foreach (string copy in Copies()) copied = Directory.GetFiles(copy, "*", SearchOption.AllDirectories).Length; return copied > 0; };

        Assert.Throws<OperationCanceledException>(() => PortableStorage.Scan(phone, stopped, new ScanProgress(), false));
        Assert.Equal(1, copied);
        Assert.Empty(Copies());
    }

    [Fact]
    public void ProgramLoadsMediaDevicesFromItsResource()
    {
        Assert.False(File.Exists(Path.Combine(App.Folder, "MediaDevices.dll")));
        Phone();
        Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "MediaDevices");
        Assert.Equal("", loaded.Location);
        Assembly resolved = PortableAssembly.Resolve(null, new ResolveEventArgs(loaded.FullName));
        Assert.NotNull(resolved.GetType("MediaDevices.MediaDevice"));
        Assert.Null(PortableAssembly.Resolve(null, new ResolveEventArgs("Other, Version=1.0.0.0")));
    }
}
