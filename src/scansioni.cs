using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Scanning
{
    internal static readonly HashSet<string> Watched = new HashSet<string>(".exe .dll .com .msi .scr .ps1 .bat .cmd .js .jse .vbs .vbe .hta .lnk .pif .pdf .doc .docx .docm .xls .xlsx .xlsm .ppt .pptx .pptm .rtf .zip .7z .rar .iso .eml .jar .sys .drv .efi .dat .bin".Split(' '), StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> Scripts = new HashSet<string>(".ps1 .bat .cmd .js .vbs .hta".Split(' '), StringComparer.OrdinalIgnoreCase);
    internal static IEnumerable<string> Walk(string root, Action<string> unread, Func<bool> cancel, string skip = null, bool allowMountRoot = false)
    {
        Stack<string> pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            if (cancel()) throw new OperationCanceledException();
            string path = pending.Pop();
            if (skip != null && string.Equals(path, skip, StringComparison.OrdinalIgnoreCase)) continue;
            FileAttributes attrs;
            try { attrs = File.GetAttributes(path); }
            catch (IOException) { unread(path); continue; }
            catch (UnauthorizedAccessException) { unread(path); continue; }
            bool mounted = allowMountRoot && path == root && (attrs & FileAttributes.ReparsePoint) != 0;
            if ((attrs & FileAttributes.ReparsePoint) != 0 && !mounted) continue;
            if ((attrs & FileAttributes.Directory) == 0) yield return path;
            else try { foreach (string entry in Directory.GetFileSystemEntries(path)) pending.Push(entry); }
            catch (IOException) { unread(path); }
            catch (UnauthorizedAccessException) { unread(path); }
        }
    }
    static bool Match(string s, string pattern) { return Regex.IsMatch(s, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
    internal static string Inspect(string path, HashSet<string> hashes, HashSet<string> driverHashes = null)
    {
        List<string> reasons = new List<string>();
        string name = Path.GetFileName(path), ext = Path.GetExtension(path);
        if (Match(name, @"\.(pdf|jpg|jpeg|png|docx|xlsx|txt)\.(exe|scr|js|vbs|cmd|bat)$")) reasons.Add("Doppia estensione sospetta");
        if (Match(path, "startup|esecuzione automatica") && (Scripts.Contains(ext) || Match(ext, @"^\.(exe|scr)$"))) reasons.Add("Esecuzione automatica");
        if (Scripts.Contains(ext) && new FileInfo(path).Length < 2048 * 1024)
        {
            string text = File.ReadAllText(path);
            if (Match(text, "frombase64string|encodedcommand") && Match(text, "powershell|iex|invoke-expression")) reasons.Add("Possibile offuscamento di script");
            if (Match(text, "downloadstring|invoke-webrequest") && Match(text, "iex|invoke-expression")) reasons.Add("Download ed esecuzione dinamica");
        }
        bool driver = driverHashes != null && RootkitCatalog.Candidate(ext), exchanged = hashes != null && hashes.Count > 0 && Watched.Contains(ext);
        if (driver || exchanged)
        {
            string x = App.Hash(path);
            if (driver && driverHashes.Contains(x)) reasons.Add("Driver malevolo noto · LOLDrivers · SHA-256 " + x);
            if (hashes != null && hashes.Contains(x)) reasons.Add("Hash presente nelle definizioni aggiuntive");
        }
        return string.Join(" · ", reasons);
    }
    internal static HashSet<string> Hashes(string root)
    {
        HashSet<string> hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        object block; if (App.Load(Path.Combine(root, "definitions.json")).TryGetValue("hashes", out block)) foreach (object h in App.Items(block)) hashes.Add(Convert.ToString(h));
        return hashes;
    }

    internal static string MountedVolume(DataDevice target, CancellationToken token, ScanProgress progress, bool quick = false)
    {
        string root = target.Path; Stopwatch clock = Stopwatch.StartNew();
        progress.Preparing("Attesa disponibilità di " + root);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (target.Removed || App.Paused()) throw new OperationCanceledException();
            string identity = StorageVolumes.Identity(root);
            if (identity.Length > 0)
            {
                if (!string.Equals(identity, target.Id, StringComparison.OrdinalIgnoreCase)) throw new IOException("L’unità " + root + " ora appartiene a un’altra periferica.");
                if (Directory.Exists(root)) break;
            }
            if (clock.ElapsedMilliseconds >= 5000) throw new IOException("Impossibile accedere all’unità " + root + ". Verifica che sia collegata e sbloccata.");
            token.WaitHandle.WaitOne(150);
        }
        clock.Restart(); bool stopped = false;
        Func<bool> stop = () =>
        {
            if (token.IsCancellationRequested || target.Removed || stopped) return true;
            if (clock.ElapsedMilliseconds >= 200) { stopped = !string.Equals(StorageVolumes.Identity(root), target.Id, StringComparison.OrdinalIgnoreCase); clock.Restart(); }
            return stopped;
        };
        string scope = "Periferica · " + target.Label, text;

        if (quick)
        {
            progress.Preparing("Selezione dei file per la scansione rapida");
            Stopwatch pauseClock = Stopwatch.StartNew();
            Func<bool> cancel = () =>
            {
                if (stop()) return true;
                if (pauseClock.ElapsedMilliseconds < 250) return false;
                pauseClock.Restart(); return App.Paused();
            };
            int errors; List<string> files = QuickMedia.Select<FileSystemInfo>(new DirectoryInfo(root), dir => ((DirectoryInfo)dir).EnumerateFileSystemInfos(), item => item is DirectoryInfo,
                item => item.Name, item => ((FileInfo)item).Length, item => (item.Attributes & FileAttributes.ReparsePoint) != 0, cancel, out errors).Select(f => f.FullName).ToList();
            text = QuickFiles(files, errors, cancel, progress, scope);
        }
        else text = Manual(root, stop, progress, scope, true);

        if (target.Removed || !string.Equals(StorageVolumes.Identity(root), target.Id, StringComparison.OrdinalIgnoreCase)) throw new OperationCanceledException();
        return text;
    }

    internal static string Manual(string path, Func<bool> stop, ScanProgress progress, string source = null, bool allowMountRoot = false)
    {
        Stopwatch pauseClock = Stopwatch.StartNew(); bool paused = App.Paused(); Func<bool> cancel = () =>
        {
            if (pauseClock.ElapsedMilliseconds >= 250) { paused = App.Paused(); pauseClock.Restart(); }
            return stop() || paused;
        };
        if (cancel()) throw new OperationCanceledException();
        if (!Directory.Exists(path) && !File.Exists(path)) throw new IOException("Percorso inesistente.");
        bool signatures = Engine.Ready;
        List<string> files = new List<string>();
        long fileCount = 0;
        int errors = 0;
        bool limited = false;
        foreach (string file in Walk(path, _ => errors++, cancel, null, allowMountRoot))
        {
            fileCount++; progress.Found();
            if (files.Count < 15000) files.Add(file); else { limited = true; if (!signatures) break; }
        }
        return ScanContents(path, files, fileCount, errors, limited, signatures, cancel, progress, source, false);
    }

    internal static string QuickFiles(List<string> files, int errors, Func<bool> cancel, ScanProgress progress, string source)
    {
        if (cancel()) throw new OperationCanceledException();
        foreach (string _ in files) progress.Found();
        string text = "Controllo mirato della radice e dei primi due livelli di cartelle. Priorità ad avvio automatico, script, collegamenti ed eseguibili. Archivi e file oltre 16 MiB sono riservati all’approfondita.\r\nFile selezionati: " + files.Count + ".\r\n";
        if (files.Count == 0)
        {
            progress.Begin("Nessun file selezionato", 0);
            if (errors > 0) progress.Warn();
            return text + "Nessun file selezionato per il controllo rapido. Accessi non riusciti: " + errors;
        }
        return text + ScanContents(null, files, files.Count, errors, false, Engine.Ready, cancel, progress, source, true);
    }

    internal static string ScanContents(string path, List<string> localFiles, long fileCount, int errors, bool limited, bool signatures, Func<bool> cancel, ScanProgress progress, string source, bool quick)
    {
        StringBuilder report = new StringBuilder();
        report.AppendLine("FIRME UFFICIALI CLAMAV");
        bool official = false;
        if (cancel()) throw new OperationCanceledException();
        if (signatures)
        {
            progress.Begin("Firme ClamAV · fase 1 di 2", fileCount, localFiles.Count);
            try
            {
                string output; int code = quick ? Engine.ScanQuick(localFiles, cancel, out output, progress) : Engine.Scan(path, false, cancel, out output, false, progress, false);
                if (code != 0 && code != 1) progress.Warn(); official = code == 1;
                report.AppendLine(code == 1 ? "Minacce rilevate" : code == 0 ? "Nessun rilevamento nei file analizzati" : "Scansione ClamAV incompleta");
                report.AppendLine(output);
            }
            catch (IOException error) { progress.Warn(); report.AppendLine("Scansione ClamAV incompleta · " + error.Message); }
            string gap = progress.Coverage(fileCount); if (gap.Length > 0) report.AppendLine(gap);
        }
        else report.AppendLine("Firme ufficiali ClamAV da scaricare. Avvia Aggiorna firme.");

        report.AppendLine("\r\nANALISI EURISTICA RENVERIO");
        HashSet<string> hashes = Hashes(App.Profile);
        HashSet<string> driverHashes = RootkitCatalog.Load();
        int inspected = 0, findings = 0;
        progress.Begin(signatures ? "Analisi euristica · fase 2 di 2" : "Analisi euristica", localFiles.Count);
        foreach (string file in localFiles)
        {
            if (cancel()) throw new OperationCanceledException();
            inspected++;
            try
            {
                string finding = Inspect(file, hashes, driverHashes);
                if (finding.Length > 0)
                {
                    findings++;
                    if (findings <= 300) report.AppendLine(file + " · " + finding);
                }
            }
            catch (IOException) { errors++; }
            catch (UnauthorizedAccessException) { errors++; }
            progress.Advance();
        }
        if (cancel()) throw new OperationCanceledException();
        if (limited) report.AppendLine("Limite raggiunto: analisi euristica parziale.");
        if (errors > 0 || limited || !signatures) progress.Warn();
        report.AppendLine("File analizzati: " + inspected + " · Indicatori: " + findings + " · Accessi non riusciti: " + errors);
        if (official || findings > 0) App.Log(Path.Combine(App.Profile, "rilevamenti-locali.log"), (source ?? "Scansione manuale · " + path) + " · riscontri da verificare");
        return report.ToString();
    }
}

// Monitoraggio in tempo reale: operazioni del file system, coda limitata, batch e stato JSON.
sealed class MonitorLoop
{
    static readonly string log = Path.Combine(App.Data, "servizio.log"), alerts = Path.Combine(App.Data, "realtime-alerts.log");
    readonly object gate = new object();
    readonly HashSet<string> pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, FileSystemWatcher> watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
    DateTime overflow;

    private void Changed(object sender, FileSystemEventArgs e)
    {
        string path = e.FullPath;
        if (!Scanning.Watched.Contains(Path.GetExtension(path)) || path.StartsWith(App.Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || path.StartsWith(App.Shared + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || App.Paused()) return;
        lock (gate) { if (pending.Count < 2500) pending.Add(path); else if (DateTime.UtcNow - overflow > TimeSpan.FromMinutes(5)) { overflow = DateTime.UtcNow; App.Log(log, "Coda monitor piena. Verificare con scansione manuale."); } }
    }

    void Drives()
    {
        List<DataDevice> drives = StorageVolumes.Snapshot(); StorageVolumes.ObserveForMonitor(drives);
        HashSet<string> roots = new HashSet<string>(drives.Where(d => d.Internal && StorageVolumes.Trusted(d.Id)).Select(d => d.Path), StringComparer.OrdinalIgnoreCase);
        foreach (string old in watchers.Keys.Where(k => !roots.Contains(k)).ToArray()) { watchers[old].Dispose(); watchers.Remove(old); }
        foreach (string root in roots) try
        {
            if (watchers.ContainsKey(root)) continue;
            FileSystemWatcher watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true, InternalBufferSize = 65536, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
            watcher.Created += Changed; watcher.Changed += Changed; watcher.Renamed += (s, e) => Changed(s, e);
            watcher.Error += (s, e) => App.Log(log, "Monitor volume · " + e.GetException().Message);
            watcher.EnableRaisingEvents = true; watchers.Add(root, watcher);
        }
        catch (Exception error) { App.Log(log, "Monitor volume · " + error.Message); }
    }

    private void Check(string[] paths)
    {
        try
        {
            HashSet<string> driverHashes = RootkitCatalog.Load();
            List<string> current = new List<string>();
            foreach (string observed in paths)
            {
                if (App.Paused()) return;
                try
                {
                    string path = StorageVolumes.MonitorPath(observed);
                    if (path == null || !File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                    current.Add(path);
                    string result = Scanning.Inspect(path, null, driverHashes);
                    if (result != "") App.Log(alerts, "Da verificare · " + path + " · " + result);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            if (current.Count == 0 || !Engine.Ready || App.Paused()) return;
            string list = Path.Combine(App.Data, "verifica-in-corso.txt"); App.Save(list, string.Join(Environment.NewLine, current));
            int code; string output;
            try { code = Engine.Scan(list, true, App.Paused, out output, false, null, false); }
            catch (IOException) { lock (gate) { foreach (string file in current) if (pending.Count < 2500) pending.Add(file); } return; }
            foreach (string row in output.Split('\n')) if (row.TrimEnd().EndsWith(" FOUND", StringComparison.Ordinal)) App.Log(alerts, "ClamAV · " + row.TrimEnd());
            if (code > 1) App.Log(log, "Analisi firme incompleta · " + code);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { App.Log(log, error.Message); }
    }

    DateTime nextDrives, nextBeat, nextBatch;
    Task batch;
    internal void Run()
    {
        string heartbeatPath = Path.Combine(App.Data, "monitor-heartbeat-BASE.json");
        try
        {
            while (true)
            {
                DateTime now = DateTime.UtcNow;
                if (now >= nextDrives) { try { Drives(); } catch (Exception error) { App.Log(log, "Inventario volumi · " + error.Message); } nextDrives = now.AddSeconds(5); }
                bool paused = App.Paused();
                if (now >= nextBeat) { App.Save(heartbeatPath, App.Json().Serialize(new { utc = now.ToString("o"), edition = "BASE", version = "0.10.5", pid = Process.GetCurrentProcess().Id, paused, watchers = watchers.Count })); nextBeat = now.AddSeconds(5); }
                lock (gate) if (paused) pending.Clear(); else if (pending.Count > 0 && now >= nextBatch && (batch == null || batch.IsCompleted)) { string[] next = pending.Take(256).ToArray(); pending.ExceptWith(next); nextBatch = now.AddSeconds(15); batch = Task.Run(() => Check(next)); }
                Thread.Sleep(700);
            }
        }
        finally { foreach (FileSystemWatcher watcher in watchers.Values) watcher.Dispose(); }
    }
}

sealed class ScanProgress
{
    readonly object gate = new object(); readonly Stopwatch clock = Stopwatch.StartNew();
    string phase = "Conteggio dei file";
    long found, count, previous, previousPlan, total = -1, later;
    TimeSpan firstResult;
    string outcome;
    bool partial, success;

    internal void Preparing(string text) { lock (gate) phase = text; }
    internal void Found() { lock (gate) found++; }
    internal void Begin(string text, long files, long following = 0)
    {
        lock (gate) { if (total >= 0) { if (count < total) partial = true; previous += Math.Min(count, total); previousPlan += total; } phase = text; count = 0; total = files; later = following; }
    }
    internal void Advance() { lock (gate) { if (++count == 1) firstResult = clock.Elapsed; if (count > total) total = count; } }
    internal string Coverage(long inventoried) { lock (gate) { if (count == inventoried) return ""; partial = true; return "Copertura da verificare · file individuati: " + inventoried + ", esiti individuali ricevuti da ClamAV: " + count + "."; } }
    internal void Warn() { lock (gate) partial = true; }
    internal void End(string interrupted = null) { lock (gate) { clock.Stop(); success = interrupted == null && previous == previousPlan && total >= 0 && count >= total; outcome = interrupted ?? (!partial && success ? "Completata" : "Terminata con avvisi · consulta il rapporto"); } }
    internal static string Duration(TimeSpan t) { return t.TotalHours >= 1 ? ((long)t.TotalHours) + " h " + t.Minutes + " min" : t.TotalMinutes >= 1 ? ((int)t.TotalMinutes) + " min " + t.Seconds + " s" : ((int)t.TotalSeconds) + " s"; }
    internal sealed class View { internal int Percent; internal string Head, Info; internal bool Running; }
    internal View Read()
    {
        lock (gate)
        {
            TimeSpan elapsed = clock.Elapsed; long done = previous + Math.Min(count, Math.Max(0, total)), plan = previousPlan + Math.Max(0, total) + later;
            int percent = success ? 100 : total < 0 ? -1 : plan == 0 ? 0 : (int)Math.Min(99, Math.Floor(100.0 * done / plan));
            string head = (outcome ?? phase) + (percent < 0 ? "" : "   ·   " + percent + (outcome == null && (previousPlan > 0 || later > 0) ? "% complessivo" : "%"));
            string info = (total < 0 ? "File individuati: " + found.ToString("N0") : "File della fase: " + count.ToString("N0") + " / " + total.ToString("N0")) + "   ·   Trascorso: " + Duration(elapsed);
            if (outcome == null && total >= 0)
            {
                string label = later > 0 ? "Residuo fase" : "Tempo residuo"; long remaining = total - count; double observed = (elapsed - firstResult).TotalSeconds;
                if (count >= 3 && observed >= 1 && remaining > 0) { double seconds = Math.Ceiling(observed * remaining / (count - 1)); if (seconds < TimeSpan.MaxValue.TotalSeconds - 1) info += "   ·   " + label + " stimato: circa " + Duration(TimeSpan.FromSeconds(seconds)); }
                else if (count >= total && count > 0) info += "   ·   Finalizzazione fase";
                else if (total > 0) info += "   ·   " + label + ": in calcolo";
            }
            return new View { Percent = percent, Head = head, Info = info, Running = outcome == null };
        }
    }
}
sealed class ScanBar : Control
{
    bool running; int percent = -1;
    internal ScanBar()
    {
        DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.ProgressBar; AccessibleName = "Avanzamento scansione";
        Height = 14; Margin = new Padding(0, 3, 0, 5); BackColor = Ink.Paper;
    }
    internal void ShowProgress(ScanProgress.View view) { percent = view.Percent; running = view.Running; AccessibleDescription = view.Head + ". " + view.Info; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 2 || Height < 2) return;
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; RectangleF r = new RectangleF(0, 0, Width - 1, Height - 1);
        using (GraphicsPath path = Ink.Round(r, 12)) using (SolidBrush track = new SolidBrush(Ink.Line)) using (SolidBrush fill = new SolidBrush(Ink.Gold))
        {
            g.FillPath(track, path); g.SetClip(path);
            if (percent >= 0) g.FillRectangle(fill, 0, 0, r.Width * percent / 100f, Height);
            else if (running) { float width = r.Width / 4f; float x = (Environment.TickCount & 0x7fffffff) % 3200 / 3200f * (r.Width + width) - width; g.FillRectangle(fill, x, 0, width, Height); }
        }
    }
}
