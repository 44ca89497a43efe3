using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class RootkitCatalogTests
{
    static readonly string Saved = Path.Combine(App.Data, "loldrivers-sha256.txt"), Report = Path.Combine(App.Data, "ultimo-aggiornamento.txt");
    // SHA-256 of the test driver's content; the sample lists it in lower case, once more in upper case.
    const string Content = "Driver di prova RenveRio, non dannoso.\n", Listed = "914B635060DCE0BA76E8094DAAB2101F8107B2835B743E6C26B8123213899DD3";
    const string Other = "8DFD52EDD46D8BAABE5F3AA53BDB48917FB29B992E4365C8E448930BE8B0A8E7", Mixed = "D52D736899A344B74149F7863C8DED0CC75310EF7919E8D19608A3F7A7213419";

    static string Sample([CallerFilePath] string source = "") { return Path.Combine(Path.GetDirectoryName(source), "loldrivers-sample.json"); }
    static void Clean() { File.Delete(Saved); File.Delete(Report); }

    // The downloaded catalogue becomes the saved set in App.Hash's case; Inspect, as MonitorLoop and the scans call it, flags a listed .sys.
    [Fact]
    public void PublishedCatalogueFlagsListedDriver()
    {
        Clean();
        try
        {
            Assert.Empty(RootkitCatalog.Load());
            Assert.Equal(3, RootkitCatalog.Import(Sample()));
            Assert.Equal(new[] { Other, Listed, Mixed }, RootkitCatalog.Load().OrderBy(h => h, StringComparer.Ordinal));
            Directory.CreateDirectory(App.Profile);
            string driver = Path.Combine(App.Profile, "prova.sys"), text = Path.Combine(App.Profile, "prova.txt");
            File.WriteAllText(driver, Content); File.WriteAllText(text, Content);
            Assert.Equal("Driver malevolo noto · LOLDrivers · SHA-256 " + Listed, Scanning.Inspect(driver, null, RootkitCatalog.Load()));
            Assert.Equal("", Scanning.Inspect(text, null, RootkitCatalog.Load()));
            File.WriteAllText(Saved, Other.ToLowerInvariant() + "\n");
            Assert.Equal(new[] { Other }, RootkitCatalog.Load());
            Assert.Equal("", Scanning.Inspect(driver, null, RootkitCatalog.Load()));
        }
        finally { Clean(); }
    }

    // A failed download (offline here, or a file with no samples) keeps the saved set; without force a set saved within the hour is kept.
    [Fact]
    public void FailedUpdateKeepsSavedSet()
    {
        Clean();
        try
        {
            App.Save(Saved, Listed + "\n");
            Assert.Contains("ultima ora: 1 impronte", RootkitCatalog.Update(false));
            Assert.ThrowsAny<Exception>(() => RootkitCatalog.Update(true));
            string bogus = Path.Combine(App.Profile, "non-catalogo.json");
            Directory.CreateDirectory(App.Profile);
            File.WriteAllText(bogus, "{\"KnownVulnerableSamples\": [{\"SHA256\": \"" + Other + "\"}]}");
            Assert.Throws<InvalidDataException>(() => RootkitCatalog.Import(bogus));
            File.SetLastWriteTimeUtc(Saved, DateTime.UtcNow.AddHours(-2));
            TestSetup.Run(App.Exe, "--update");
            Assert.StartsWith("LOLDrivers · aggiornamento rinviato: ", File.ReadAllText(Report));
            Assert.Equal(Listed + "\n", File.ReadAllText(Saved));
            Assert.Equal(new[] { Listed }, RootkitCatalog.Load());
            Assert.Empty(Directory.GetFiles(App.Data, "*.tmp"));
        }
        finally { Clean(); }
    }

    // "Analizza driver" here: an empty catalogue, then the absent Windows folders, are said in a report that runs to its end.
    [Fact]
    public void ScanReportsEmptyCatalogueAndAbsentFolders()
    {
        Clean();
        try
        {
            Assert.Contains("Catalogo LOLDrivers vuoto", RootkitCatalog.Scan(CancellationToken.None, new ScanProgress()));
            App.Save(Saved, Listed + "\n");
            ScanProgress progress = new ScanProgress();
            string report = RootkitCatalog.Scan(CancellationToken.None, progress);
            Assert.Contains("Catalogo: 1 impronte SHA-256.", report);
            Assert.Equal(2, Regex.Matches(report, "Cartella assente: ").Count);
            Assert.EndsWith("Driver analizzati: 0 · Corrispondenze: 0 · Accessi non riusciti: 0", report);
            progress.End();
            Assert.StartsWith("Terminata con avvisi", progress.Read().Head);
        }
        finally { Clean(); }
    }
}
