using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

public class EngineTests
{
    static string Sample(string name, string text)
    {
        string path = Path.Combine(App.Profile, name);
        File.WriteAllText(path, text);
        return path;
    }

    static string Quick(List<string> files, ScanProgress progress)
    {
        string report = Scanning.QuickFiles(files, 0, () => false, progress, "Prova motore");
        progress.End();
        return report;
    }

    [Fact]
    public void QuickScanReportsTheTestSignatureAndPassesCleanFiles()
    {
        TestEngine.Install();
        var progress = new ScanProgress();
        string report = Quick(new List<string> { TestEngine.Infected }, progress);
        Assert.Contains("Minacce rilevate", report);
        Assert.Contains(TestEngine.Infected + ": ", MailGuard.Detection(report));
        Assert.StartsWith("Completata", progress.Read().Head);

        // An empty file is a per-file result too: the progress stays warning-free; clean lines stay out of the report.
        string clean = Sample("pulito.txt", "niente da segnalare\n"), empty = Sample("vuoto.bin", "");
        progress = new ScanProgress();
        report = Quick(new List<string> { clean, empty }, progress);
        Assert.Contains("Nessun rilevamento nei file analizzati", report);
        Assert.Contains("Scanned files: 1", report);
        Assert.DoesNotContain(clean + ": OK", report);
        Assert.StartsWith("Completata", progress.Read().Head);
    }

    [Fact]
    public void MailFlagsAlertOnEncryptedArchives()
    {
        TestEngine.Install();
        string zip = Path.Combine(App.Profile, "cifrato.zip"), output;
        File.Delete(zip);
        TestSetup.Run("zip", "-q -j -P segreto " + App.Quote(zip) + " " + App.Quote(TestEngine.Infected));
        Assert.Equal(1, Engine.Scan(zip, false, () => false, out output, true, null));
        Assert.Contains("Heuristics.Encrypted.Zip FOUND", output);
        Assert.Null(MailGuard.Detection(output));
        Assert.Equal(0, Engine.Scan(zip, false, () => false, out output, false, null, false));
    }

    [Fact]
    public void CancelStopsClamscan()
    {
        TestEngine.Install();
        // clamscan waits on a list that is a named pipe nobody writes to, until it is killed.
        string fifo = Path.Combine(App.Profile, "lista-bloccata");
        File.Delete(fifo);
        TestSetup.Run("mkfifo", App.Quote(fifo));
        Stopwatch clock = Stopwatch.StartNew(); string output;
        Assert.Throws<OperationCanceledException>(() => Engine.Scan(fifo, true, () => clock.ElapsedMilliseconds > 1000, out output, false, null, false));
        Assert.InRange(clock.ElapsedMilliseconds, 1000, 5000);
        using (Process check = Process.Start(new ProcessStartInfo("pgrep", "-f " + fifo) { UseShellExecute = false }))
        {
            check.WaitForExit();
            Assert.Equal(1, check.ExitCode);
        }
    }

    [Fact]
    public void ReadyAndStateFollowTheEngineFolder()
    {
        TestEngine.Install();
        Assert.True(Engine.Ready);
        Assert.Matches(@"^Motore ClamAV \d+\.\d+\.\d+ · firme del \d\d/\d\d/\d{4}", Engine.State);

        File.Delete(Path.Combine(TestEngine.Database, "test.hdb"));
        Assert.False(Engine.Ready);
        Assert.Contains("da scaricare", Engine.State);

        // An engine that cannot start is an IOException, said in the scan report.
        TestEngine.Install();
        string scanner = Path.Combine(App.Shared, "clamscan.exe");
        File.Delete(scanner);
        File.WriteAllText(scanner, "non eseguibile");
        string report = Quick(new List<string> { TestEngine.Infected }, new ScanProgress());
        Assert.Contains("Scansione ClamAV incompleta · Avvio di clamscan.exe non riuscito", report);

        TestEngine.Remove();
        Assert.False(Engine.Ready);
        Assert.Contains("non installato", Engine.State);
        string output;
        Assert.Throws<IOException>(() => Engine.Scan(TestEngine.Infected, false, () => false, out output, false, null, false));
        Assert.Contains("Firme ufficiali ClamAV da scaricare", Quick(new List<string> { TestEngine.Infected }, new ScanProgress()));
    }

    [Fact]
    public void UpdateForceOfflineReportsFreshclamReason()
    {
        TestEngine.Install();
        // Without force a database younger than an hour is not checked again.
        Assert.Contains("controllo rinviato", Engine.Update(false));

        string result = Path.Combine(App.Data, "ultimo-aggiornamento.txt");
        File.Delete(result);
        try
        {
            using (Process child = Process.Start(new ProcessStartInfo(App.Exe, "--update-force") { UseShellExecute = false }))
            {
                Assert.True(child.WaitForExit(120000));
                Assert.Equal(1, child.ExitCode);
            }
            Assert.Matches(@"(?m)^ClamAV · .*clamav\.net", File.ReadAllText(result));
        }
        finally { File.Delete(result); TestEngine.Remove(); }
    }
}
