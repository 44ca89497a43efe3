using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

// Catalogo LOLDrivers: impronte SHA-256 dei driver Windows vulnerabili o malevoli.
// Il servizio lo scarica (--update); dashboard e MonitorLoop leggono l'elenco salvato.
static class RootkitCatalog
{
    const string Source = "https://www.loldrivers.io/api/drivers.json";
    static readonly string SetPath = Path.Combine(App.Data, "loldrivers-sha256.txt");
    static readonly object gate = new object();
    static HashSet<string> cache = new HashSet<string>(StringComparer.Ordinal);
    static DateTime stamp; static long size = -1;

    // Senza force, un catalogo salvato da meno di un'ora resta valido e non si scarica di nuovo.
    internal static string Update(bool force)
    {
        FileInfo saved = new FileInfo(SetPath);
        if (!force && saved.Exists && DateTime.UtcNow - saved.LastWriteTimeUtc < TimeSpan.FromHours(1))
            return "LOLDrivers · catalogo già aggiornato nell’ultima ora: " + Load().Count + " impronte SHA-256.";
        Directory.CreateDirectory(App.Data);
        string download = Path.Combine(App.Data, "loldrivers-" + Guid.NewGuid().ToString("N") + ".json.tmp");
        try
        {
            Http.Download(Source, download, 96L * 1024 * 1024, true);
            return "LOLDrivers · catalogo aggiornato: " + Import(download) + " impronte SHA-256.";
        }
        finally { File.Delete(download); }
    }

    // Dal file scaricato (drivers.json: elenco di voci con KnownVulnerableSamples) all'elenco salvato.
    internal static int Import(string downloaded)
    {
        HashSet<string> hashes = new HashSet<string>(StringComparer.Ordinal);
        foreach (object entry in App.Items(App.Json().DeserializeObject(File.ReadAllText(downloaded, Encoding.UTF8))))
        {
            IDictionary<string, object> driver = entry as IDictionary<string, object>; object samples;
            if (driver == null || !driver.TryGetValue("KnownVulnerableSamples", out samples)) continue;
            foreach (object sample in App.Items(samples))
            {
                string hash = App.Str(sample as IDictionary<string, object>, "SHA256").Trim().ToUpperInvariant();
                if (hash.Length > 0) hashes.Add(hash);
            }
        }
        if (hashes.Count == 0) throw new InvalidDataException("il catalogo scaricato non contiene impronte SHA-256.");
        App.Save(SetPath, string.Join("\n", hashes) + "\n");
        return hashes.Count;
    }

    internal static HashSet<string> Load()
    {
        FileInfo file = new FileInfo(SetPath);
        DateTime time = file.Exists ? file.LastWriteTimeUtc : DateTime.MinValue; long length = file.Exists ? file.Length : -1;
        lock (gate)
        {
            if (time == stamp && length == size) return cache;
            string text = file.Exists ? App.Read(SetPath, null) : "";
            if (text == null) return cache;
            cache = new HashSet<string>(text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.Trim().ToUpperInvariant()).Where(h => h.Length > 0), StringComparer.Ordinal);
            stamp = time; size = length;
            return cache;
        }
    }

    internal static bool Candidate(string ext) { return string.Equals(ext, ".sys", StringComparison.OrdinalIgnoreCase); }

    internal static string Scan(CancellationToken token, ScanProgress progress)
    {
        StringBuilder report = new StringBuilder("ANTI-ROOTKIT RENVERIO · DRIVER E CATALOGO LOLDRIVERS\r\n");
        HashSet<string> listed = Load();
        if (listed.Count == 0)
        {
            progress.Begin("Catalogo LOLDrivers assente", 0); progress.Warn();
            return report.Append("Catalogo LOLDrivers vuoto: nessun confronto possibile. Avvia Aggiorna firme.").ToString();
        }
        report.AppendLine("Catalogo: " + listed.Count + " impronte SHA-256.");
        progress.Preparing("Elenco dei driver");
        HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int errors = 0, matches = 0, hashed = 0;
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (StorageVolumes.IsWindows)
        {
            using (ManagementObjectSearcher drivers = new ManagementObjectSearcher("SELECT PathName FROM Win32_SystemDriver"))
                foreach (ManagementBaseObject driver in drivers.Get())
                {
                    string path = Convert.ToString(driver["PathName"]).Trim().Trim('"');
                    if (path.StartsWith(@"\??\", StringComparison.Ordinal)) path = path.Substring(4);
                    if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) path = path.Substring(12);
                    if (path.Length > 0 && !Path.IsPathRooted(path)) path = windows.Length > 0 ? Path.Combine(windows, path) : "";
                    if (path.Length > 0 && files.Add(path)) progress.Found();
                }
        }
        else report.AppendLine("Driver registrati: elenco disponibile solo su Windows.");
        foreach (string folder in new[] { @"System32\drivers", @"System32\DriverStore\FileRepository" })
        {
            string root = windows.Length == 0 ? "" : Path.Combine(windows, folder.Replace('\\', Path.DirectorySeparatorChar));
            if (root.Length == 0 || !Directory.Exists(root)) { report.AppendLine("Cartella assente: " + (root.Length == 0 ? folder : root)); progress.Warn(); continue; }
            foreach (string file in Scanning.Walk(root, _ => errors++, () => token.IsCancellationRequested))
                if (Candidate(Path.GetExtension(file)) && files.Add(file)) progress.Found();
        }
        progress.Begin("Confronto con LOLDrivers", files.Count);
        foreach (string file in files)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                string hash = App.Hash(file); hashed++;
                if (listed.Contains(hash)) { matches++; report.AppendLine("Driver malevolo noto · " + file + " · SHA-256 " + hash); }
            }
            catch (IOException) { errors++; }
            catch (UnauthorizedAccessException) { errors++; }
            progress.Advance();
        }
        if (matches > 0 || errors > 0) progress.Warn();
        report.Append("Driver analizzati: " + hashed + " · Corrispondenze: " + matches + " · Accessi non riusciti: " + errors);
        return report.ToString();
    }
}
