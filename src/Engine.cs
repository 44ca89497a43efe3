using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

// Motore ClamAV nella cartella condivisa MotoreClamAV: clamscan per le scansioni, freshclam per le firme in database.
static class Engine
{
    static readonly HashSet<string> Formats = new HashSet<string>(".cvd .cld .cud .hdb .hsb .mdb .msb .ndb .ldb .cdb .pdb .wdb .yar .yara .cbc".Split(' '), StringComparer.OrdinalIgnoreCase);
    static string Scanner { get { return Path.Combine(App.Shared, "clamscan.exe"); } }
    static string Updater { get { return Path.Combine(App.Shared, "freshclam.exe"); } }
    static string Database { get { return Path.Combine(App.Shared, "database"); } }

    static FileInfo[] Signatures()
    {
        DirectoryInfo folder = new DirectoryInfo(Database);
        return folder.Exists ? folder.GetFiles().Where(f => Formats.Contains(f.Extension)).ToArray() : new FileInfo[0];
    }

    internal static bool Ready { get { return File.Exists(Scanner) && Signatures().Length > 0; } }

    internal static string State
    {
        get
        {
            if (!File.Exists(Scanner)) return "Motore ClamAV non installato in " + App.Shared + ".";
            FileInfo[] files = Signatures();
            if (files.Length == 0) return "Firme ufficiali ClamAV da scaricare: scegli Controlla adesso.";
            string version = "";
            try { Run(Scanner, "--version " + App.Quote("--database=" + Database), null, (line, error) => { if (!error && line.Trim().Length > 0) version = line.Trim(); }); }
            catch (IOException) { }
            // clamscan --version: "ClamAV 1.4.6/27466/Thu Dec 12 09:33:01 2024" con daily.cvd/.cld, altrimenti "ClamAV 1.4.6".
            string[] parts = version.Split('/');
            string engine = "Motore " + (parts[0].Length > 0 ? parts[0] : "ClamAV");
            if (parts.Length == 3) return engine + " · firme versione " + parts[1] + " · " + parts[2];
            return engine + " · firme del " + files.Max(f => f.LastWriteTime).ToString("dd/MM/yyyy HH:mm");
        }
    }

    // Codice di uscita di clamscan: 0 pulito, 1 rilevamenti, 2 errore. output conserva righe FOUND, errori e riepilogo.
    internal static int Scan(string target, bool list, Func<bool> cancel, out string output, bool alertEncrypted, ScanProgress progress, bool alertExceedsMax = true)
    {
        string args = App.Quote("--database=" + Database) + (alertEncrypted ? " --alert-encrypted=yes" : "") + (alertExceedsMax ? " --alert-exceeds-max=yes" : "")
            + (list ? " " + App.Quote("--file-list=" + target) : " -r " + App.Quote(target));
        StringBuilder report = new StringBuilder(); bool summary = false;
        int code = Run(Scanner, args, cancel, (line, error) =>
        {
            if (!error && !summary)
            {
                if (line.StartsWith("----------- SCAN SUMMARY", StringComparison.Ordinal)) summary = true;
                else
                {
                    int colon = line.LastIndexOf(": ", StringComparison.Ordinal);
                    string result = colon > 0 ? line.Substring(colon + 2) : "";
                    if (result == "Symbolic link") return;
                    if (result.Length > 0 && progress != null) progress.Advance();
                    if (result == "OK" || result == "Empty file") return;
                }
            }
            report.AppendLine(line);
        });
        output = report.ToString();
        return code;
    }

    internal static int ScanQuick(List<string> files, Func<bool> cancel, out string output, ScanProgress progress)
    {
        Directory.CreateDirectory(App.Profile);
        string list = Path.Combine(App.Profile, "rapida-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            File.WriteAllLines(list, files, App.Utf);
            return Scan(list, true, cancel, out output, false, progress, false);
        }
        finally { File.Delete(list); }
    }

    // force: richiesta dell'utente. Senza force (timer del servizio) il controllo è rinviato se le firme hanno meno di un'ora.
    internal static string Update(bool force)
    {
        FileInfo[] files = Signatures();
        if (!force && files.Length > 0 && DateTime.Now - files.Max(f => f.LastWriteTime) < TimeSpan.FromHours(1))
            return "ClamAV · firme aggiornate da meno di un’ora, controllo rinviato · " + State;
        Directory.CreateDirectory(Database);
        string config = Path.Combine(App.Shared, "freshclam.conf");
        App.Save(config, "DatabaseDirectory " + Database + "\nDatabaseOwner " + Environment.UserName + "\nDatabaseMirror database.clamav.net\n");
        List<string> lines = new List<string>();
        int code = Run(Updater, App.Quote("--config-file=" + config), null, (line, error) => { if (line.Trim().Length > 0) lines.Add(line.Trim()); });
        if (code > 1)
        {
            string reason = lines.FirstOrDefault(l => l.StartsWith("ERROR:", StringComparison.Ordinal)) ?? lines.LastOrDefault() ?? "freshclam terminato con codice " + code;
            throw new IOException(reason.StartsWith("ERROR:", StringComparison.Ordinal) ? reason.Substring(6).Trim() : reason);
        }
        return "ClamAV · firme verificate · " + State;
    }

    // Avvia un programma del motore, passa le righe di stdout ed stderr (error) man mano, lo termina se cancel() lo chiede.
    static int Run(string file, string args, Func<bool> cancel, Action<string, bool> line)
    {
        if (!File.Exists(file)) throw new IOException("Motore ClamAV non trovato: " + file);
        ProcessStartInfo info = App.Hidden(file, args);
        info.RedirectStandardOutput = true; info.RedirectStandardError = true;
        object gate = new object();
        using (Process process = new Process { StartInfo = info })
        {
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (gate) line(e.Data, false); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (gate) line(e.Data, true); };
            try { process.Start(); }
            catch (Win32Exception error) { throw new IOException("Avvio di " + Path.GetFileName(file) + " non riuscito: " + error.Message, error); }
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            while (!process.WaitForExit(200))
            {
                if (cancel == null || !cancel()) continue;
                try { process.Kill(); } catch (InvalidOperationException) { }
                process.WaitForExit();
                throw new OperationCanceledException();
            }
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
