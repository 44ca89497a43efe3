using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class MailGuard : IDisposable {
    static readonly string outlookFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "Windows", "INetCache", "Content.Outlook");
    internal static readonly string LogPath = Path.Combine(App.Profile, "protezione-email.log");
    internal static readonly string ResultPath = Path.Combine(App.Profile, "ultimo-controllo-email.txt");
    internal const string DownloadSource = "Download";
    internal const string OutlookAttachment = "Allegato Outlook";
    readonly Action<string, string> notify;
    readonly OutlookInbox.Cache outlookCache = new OutlookInbox.Cache();
    readonly ThunderbirdInbox thunderbird = new ThunderbirdInbox();
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
    readonly object gate = new object();
    readonly Dictionary<string, DateTime> files = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    readonly DateTime started = DateTime.UtcNow;
    string classicError = "", thunderError = "", context = "", fileJobSource;
    Task<string> attachments, classic, thunder;
    DateTime nextFolders, nextClassic, nextThunder;
    volatile bool overflow, draining;
    int runningJobs, startedLoop, disposed;
    internal volatile string Status = "Inizializzazione dei controlli email e download.";

    internal MailGuard(Action<string, string> notify) { this.notify = notify; }
    [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

    static string Downloads() {
        var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        IntPtr value;
        if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out value) == 0) {
            try { return Marshal.PtrToStringUni(value); }
            finally { Marshal.FreeCoTaskMem(value); }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
    internal bool Drain(bool requested) {
        draining = requested;
        return Interlocked.CompareExchange(ref runningJobs, 0, 0) == 0;
    }
    static string FileSource(string file) {
        return file.StartsWith(outlookFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? OutlookAttachment : DownloadSource;
    }
    internal static string Classify(string app, string title) {
        switch (app.ToLowerInvariant()) {
            case "outlook": return "Outlook classico";
            case "thunderbird":
            case "betterbird": return app.Equals("betterbird", StringComparison.OrdinalIgnoreCase) ? "Client di posta" : "Thunderbird";
            case "olk": return "Nuovo Outlook";
            case "winmail":
            case "hxoutlook":
            case "emclient":
            case "mailbird": return "Client di posta";
            case "firefox": case "vivaldi": case "chrome": case "msedge": case "brave": case "opera":
                string page = (title ?? "").ToLowerInvariant();
                if (page.Contains("gmail") || page.Contains("webmail") || page.Contains("roundcube") || page.Contains("yahoo mail") || page.Contains("proton mail") || page.Contains("protonmail") || page.Contains("libero mail") || page.Contains("icloud mail") || page.Contains("outlook.live.com") || page.Contains("outlook.office") || page.Contains(" - outlook") || page.Contains("posta in arrivo") || page.Contains("inbox") || page.Contains("alice mail") || page.Contains("aruba pec")) return "Webmail";
                break;
        }
        return "";
    }
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int max);

    static string Foreground() {
        IntPtr handle = GetForegroundWindow();
        uint pid; GetWindowThreadProcessId(handle, out pid);
        if (pid == 0) return "";
        try {
            using (var process = Process.GetProcessById((int)pid)) {
                var text = new StringBuilder(512);
                GetWindowText(handle, text, text.Capacity);
                return Classify(process.ProcessName, text.ToString());
            }
        } catch (ArgumentException) { return ""; } catch (InvalidOperationException) { return ""; }
    }
    static bool Running(string name) {
        var all = Process.GetProcessesByName(name); try { return all.Length > 0; }
        finally { foreach (var process in all) process.Dispose(); }
    }
    internal void Queue(string file) {
        if (!StorageVolumes.CanMonitor(file)) return;
        string ext = Path.GetExtension(file).ToLowerInvariant();
        if (ext == ".crdownload" || ext == ".part" || ext == ".partial" || ext == ".tmp" || ext == ".download") return;
        lock (gate) {
            if (files.Count >= 8192 && !files.ContainsKey(file)) { overflow = true; return; }
            files[file] = DateTime.UtcNow.AddSeconds(3);
        }
    }
    void WatchFolders(DateTime now) {
        if (now < nextFolders && !overflow) return;
        nextFolders = now.AddMinutes(2);
        bool rescan = overflow; overflow = false;
        foreach (string dir in new[] { Downloads(), outlookFolder }.Distinct(StringComparer.OrdinalIgnoreCase)) {
            if (!StorageVolumes.CanMonitor(dir) || !Directory.Exists(dir)) continue;
            try {
                bool created = !watchers.Any(w => string.Equals(w.Path, dir, StringComparison.OrdinalIgnoreCase));
                if (created) {
                    var watcher = new FileSystemWatcher(dir) {
                        IncludeSubdirectories = true, InternalBufferSize = 32768,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                    };
                    watcher.Created += (s, e) => Queue(e.FullPath);
                    watcher.Changed += (s, e) => Queue(e.FullPath);
                    watcher.Renamed += (s, e) => Queue(e.FullPath);
                    watcher.Error += (s, e) => overflow = true;
                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                }
                if (rescan || created) {
                    DateTime cut = rescan ? started : now.AddSeconds(-10);
                    foreach (string file in Scanning.Walk(dir, ignore => { }, () => stop.IsCancellationRequested, null)) {
                        if (File.GetLastWriteTimeUtc(file) >= cut) Queue(file);
                    }
                }
            } catch (IOException failure) { App.Log(LogPath, failure.Message); }
              catch (UnauthorizedAccessException failure) { App.Log(LogPath, failure.Message); }
        }
        if (watchers.Count == 0) nextFolders = now.AddSeconds(5);
        if (rescan) App.Log(LogPath, "Monitor file · rilettura dei download dopo una perdita di eventi.");
    }
    internal string ScanDownloads(string[] paths, CancellationToken token, string source) {
        var checked_ = new List<string>();
        var changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths) {
            token.ThrowIfCancellationRequested();
            try {
                if (!StorageVolumes.CanMonitor(path) || !File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (stream.Length == 0) continue;
                    changes[path] = stream.Length + "/" + File.GetLastWriteTimeUtc(path).Ticks;
                    checked_.Add(path);
                }
            } catch (IOException) { Queue(path); } catch (UnauthorizedAccessException) { App.Log(LogPath, "File non accessibile · " + path); }
        }
        if (checked_.Count == 0) return "";
        try {
            string result = MailScan.Files(checked_.ToArray(), token, new ScanProgress(), source);
            foreach (string path in checked_) {
                if (!result.Contains("Analisi incompleta") && !result.Contains("Copertura da verificare") && (!File.Exists(path) || changes[path] == new FileInfo(path).Length + "/" + File.GetLastWriteTimeUtc(path).Ticks)) continue;
                Queue(path);
            }
            return result;
        } catch {
            foreach (string path in checked_) Queue(path);
            throw;
        }
    }
    internal static string Detection(string report) {
        foreach (string raw in report.Split('\n')) {
            string line = raw.TrimEnd();
            if (line.Trim('-', ' ').Equals("SCAN SUMMARY", StringComparison.Ordinal)) break;
            if (!line.EndsWith(" FOUND", StringComparison.Ordinal)) continue;
            int index = line.LastIndexOf(": ", StringComparison.Ordinal);
            if (index < 0) continue;
            string name = line.Substring(index + 2);
            if (!name.StartsWith("Heuristics.Encrypted.", StringComparison.OrdinalIgnoreCase) &&
                !name.StartsWith("Heuristics.Limits.", StringComparison.OrdinalIgnoreCase)) return line;
        }
        return null;
    }
    void Finish(string source, ref Task<string> job) {
        if (job == null || !job.IsCompleted) return;
        var completed = job; job = null;
        if (source == "Outlook classico") classicError = "";
        if (source == "Thunderbird") thunderError = "";
        try {
            string report = completed.GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(report)) return;
            if (source == "Thunderbird" && (report.Contains("nessuna Posta") || report.Contains("Controllo parziale")))
                thunderError = "Alcuni messaggi non sono disponibili per il controllo locale. Consulta Ultimo controllo.";
            if (source == "Outlook classico" && (!report.Contains("elementi omessi o non accessibili: 0.") || report.Contains("Analisi incompleta")))
                classicError = "Una parte della posta non è stata verificata. Consulta Ultimo controllo.";
            string detection = Detection(report);
            if (detection != null) {
                string message = source + " · " + detection; App.Log(LogPath, message);
                App.Save(Path.Combine(App.Profile, "ultimo-avviso-email.txt"), DateTime.Now.ToString("g") + " · " + source + "\r\n" + report);
                string title = source == DownloadSource ? "Rilevamento nei download" : "Rilevamento nella posta";
                notify(title, message + "\r\nConsulta il rapporto in Email e download.");
            }
            App.Save(ResultPath, DateTime.Now.ToString("g") + " · " + source + "\r\n" + report);
            if (report.Contains("incompleta") || report.Contains("parziale") || report.Contains("nessuna Posta")) App.Log(LogPath, source + " · " + report.Split('\n').First().Trim());
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) { App.Log(LogPath, source + " · " + failure.Message);
            if (source == "Outlook classico") classicError = failure.Message;
            if (source == "Thunderbird") thunderError = failure.Message; }
    }
    internal void Start() {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT || Interlocked.Exchange(ref startedLoop, 1) != 0) return;
        Task.Run(new Action(Loop));
    }

    void Loop() {
        CancellationToken token = stop.Token;
        try {
            while (!token.IsCancellationRequested) {
                try { Step(DateTime.UtcNow, token); }
                catch (OperationCanceledException) { if (token.IsCancellationRequested) return; }
                catch (Exception failure) {
                    Status = "Protezione email da verificare · " + failure.Message;
                    App.Log(LogPath, Status);
                }
                if (token.WaitHandle.WaitOne(1200)) return;
            }
        } finally {
            foreach (var watcher in watchers) watcher.Dispose();
            foreach (var job in new Task<string>[] { attachments, classic, thunder })
                if (job != null) try { job.GetAwaiter().GetResult(); } catch (Exception) { }
            stop.Dispose();
        }
    }
    void Step(DateTime now, CancellationToken token) {
        Finish(fileJobSource, ref attachments);
        Finish("Outlook classico", ref classic);
        Finish("Thunderbird", ref thunder);
        Interlocked.Exchange(ref runningJobs,
            (attachments != null ? 1 : 0) + (classic != null ? 1 : 0) + (thunder != null ? 1 : 0));
        if (draining) return;
        WatchFolders(now);
        bool paused = App.Paused(), ready = Engine.Ready;
        string inbox = Foreground();
        string state = paused ? "Protezione email e download in pausa" :
            !ready ? "Protezione email e download in attesa delle firme" : "Protezione email e download attiva";
        string detail = inbox == "Outlook classico" ? "Posta in arrivo delle caselle aperte in Outlook classico." :
            inbox == "Thunderbird" ? "Posta in arrivo sincronizzata nei profili locali di Thunderbird." :
            "Controllo dei file salvati nella cartella Download di Windows.";
        bool downloads = watchers.Any(w => w.Path.Equals(Downloads(), StringComparison.OrdinalIgnoreCase));
        if (ready && !paused && inbox != "Outlook classico" && inbox != "Thunderbird" && !downloads) state = "Cartella Download non disponibile";
        string stateError = inbox == "Outlook classico" ? classicError : inbox == "Thunderbird" ? thunderError : "";
        if (stateError.Length > 0 && ready && !paused) { state = "Protezione email parziale"; detail = stateError; }
        if (inbox != context) {
            if (inbox == "Outlook classico" && nextClassic > now.AddSeconds(15)) nextClassic = now.AddSeconds(2);
            if (inbox == "Thunderbird" && nextThunder > now.AddSeconds(15)) nextThunder = now.AddSeconds(2);
        }
        context = inbox;
        Status = state + (inbox.Length == 0 ? "." : " · " + detail);
        if (!ready || paused) return;

        if (attachments == null) {
            string[] due; string source;
            lock (gate) {
                DateTime ripe = now;
                var first = files.Where(kv => kv.Value <= ripe).OrderBy(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
                if (first == null) due = Array.Empty<string>(); else {
                    fileJobSource = FileSource(first);
                    due = files.Where(kv => kv.Value <= ripe && FileSource(kv.Key) == fileJobSource)
                        .OrderBy(kv => kv.Value).Select(kv => kv.Key).Take(64).ToArray();
                    foreach (string item in due) files.Remove(item);
                }
            }
            if (due.Length > 0) { source = fileJobSource; Interlocked.Increment(ref runningJobs); attachments = Task.Run(() => ScanDownloads(due, token, source)); }
        }
        if (classic == null && now >= nextClassic) {
            nextClassic = now.AddSeconds(60);
            if (inbox == "Outlook classico" || Running("OUTLOOK")) {
                Interlocked.Increment(ref runningJobs);
                classic = Task.Run(() => OutlookInbox.Scan(token, new ScanProgress(), outlookCache));
            }
        }
        if (thunder == null && now >= nextThunder) {
            nextThunder = now.AddSeconds(60);
            if (inbox == "Thunderbird" || Running("thunderbird")) {
                Interlocked.Increment(ref runningJobs);
                thunder = Task.Run(() => thunderbird.Scan(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird"), token, new ScanProgress()));
            }
        }
    }
    public void Dispose() {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        if (Interlocked.CompareExchange(ref startedLoop, 0, 0) != 0) { stop.Cancel(); return; }
        stop.Dispose();
    }
}

internal sealed class MailPopup : Form {
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    readonly Font type, body;
    internal MailPopup(string title, string message) {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; BackColor = Ink.Navy;
        type = Ink.Font(12, FontStyle.Bold); body = Ink.Font(10);
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        int width = Math.Min(385, area.Width - 12);
        var heading = new Label { Font = type, ForeColor = Color.White, Text = title, AutoSize = true,
            MaximumSize = new Size(width - 36, 0), Location = new Point(16, 12) };
        var text = new Label { Font = body, ForeColor = Color.White, Text = message, AutoSize = true,
            MaximumSize = new Size(width - 36, 0), Location = new Point(16, heading.Bottom + 5) };
        Controls.Add(heading); Controls.Add(text); text.Top = heading.Bottom + 5;
        ClientSize = new Size(width, text.Bottom + 14);
        Controls.Add(new Panel { Width = 4, Dock = DockStyle.Left, BackColor = Color.OrangeRed });
        Location = new Point(area.Right - Width - 10, area.Bottom - Height - 10);
        foreach (Control control in Controls) control.Click += delegate { Close(); };
        timer.Interval = 12000; timer.Tick += delegate { Close(); };
        Shown += delegate { timer.Start(); };
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 128 | 134217728; return p; } }
    protected override void Dispose(bool disposing) {
        if (disposing) { timer.Dispose(); type.Dispose(); body.Dispose(); }
        base.Dispose(disposing);
    }
}

internal static class MailScan {
    static bool IsMessage(string path) {
        string extension = Path.GetExtension(path);
        return extension.Equals(".eml", StringComparison.OrdinalIgnoreCase) || extension.Equals(".mbox", StringComparison.OrdinalIgnoreCase);
    }
    static void CheckReady() {
        if (App.Paused()) throw new InvalidOperationException("Riattiva la protezione prima della scansione.");
        if (!Engine.Ready) throw new InvalidOperationException("Occorrono le firme ufficiali ClamAV. Apri Aggiornamenti e scegli Controlla adesso.");
    }
    static string Analyse(IEnumerable<string> paths, CancellationToken token, ScanProgress progress, string source) {
        var checked_ = new List<string>(); int unreadable = 0; bool truncated = false;
        foreach (string raw in paths.Distinct(StringComparer.OrdinalIgnoreCase)) {
            token.ThrowIfCancellationRequested();
            if (checked_.Count == 2000) { truncated = true; break; }
            if (!File.Exists(raw) || raw.IndexOfAny(new[] { '\r', '\n' }) >= 0) { unreadable++; continue; }
            checked_.Add(Path.GetFullPath(raw)); progress.Found();
        }
        progress.Begin(source + " · firme ClamAV", checked_.Count, 0);
        if (truncated || unreadable > 0 || checked_.Count == 0) progress.Warn();
        if (checked_.Count == 0) return "Nessun file disponibile per la scansione. File inaccessibili: " + unreadable + ".";
        Directory.CreateDirectory(App.Profile);
        string list = Path.Combine(App.Profile, "posta-" + Guid.NewGuid().ToString("N") + ".txt");
        try {
            File.WriteAllLines(list, checked_, App.Utf);
            string report; int code = Engine.Scan(list, true, () => token.IsCancellationRequested || App.Paused(), out report, true, progress);
            string state = code == 1 ? "Riscontri da verificare: consulta le righe FOUND." :
                code == 0 && Regex.IsMatch(report, @"(?im)^Scanned files:\s*[1-9]\d*\s*$") ? "Nessun rilevamento nei contenuti analizzati." : "Analisi incompleta: consulta il rapporto ClamAV.";
            if (state.StartsWith("Analisi incompleta")) progress.Warn();
            if (code == 1) App.Log(Path.Combine(App.Profile, "rilevamenti-locali.log"), source + " · riscontri da verificare · " + report.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.EndsWith(" FOUND", StringComparison.Ordinal)));
            string coverage = progress.Coverage(checked_.Count);
            if (coverage.Length > 0) state += "\r\n" + coverage;
            return source + "\r\n" + state + "\r\nFile selezionati: " + checked_.Count + " · Inaccessibili: " + unreadable +
                (truncated ? " · Limite di 2000 file raggiunto, analisi parziale." : "") + "\r\n" + report;
        } finally { if (File.Exists(list)) File.Delete(list); }
    }
    internal static string Files(string[] paths, CancellationToken token, ScanProgress progress, string source) { CheckReady(); return Analyse(paths, token, progress, source); }
    internal static string Folder(string folder, CancellationToken token, ScanProgress progress) {
        CheckReady(); int unread = 0;
        string result = Analyse(Scanning.Walk(folder, path => unread++, () => token.IsCancellationRequested).Where(IsMessage), token, progress, "Cartella di posta");
        if (unread > 0) progress.Warn(); return result + "\r\nPercorsi non accessibili: " + unread + ".";
    }
    internal static string Outlook(CancellationToken token, ScanProgress progress) { CheckReady(); return OutlookInbox.Scan(token, progress, null); }
}
