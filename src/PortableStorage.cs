using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MediaDevices;

// Telefoni e fotocamere (MTP) tramite la libreria MediaDevices, caricata da PortableAssembly dalla
// risorsa "MediaDevices.dll". I file scelti sono copiati in una cartella temporanea del profilo,
// analizzati con Scanning.QuickFiles (rapida) o Scanning.ScanContents (approfondita) e riportati
// nel rapporto con il percorso sulla periferica.
static class PortableStorage
{
    const int MaxFiles = 15000;

    internal static List<DataDevice> Snapshot()
    {
        return MediaDevice.GetDevices().Select(d => new DataDevice { Id = d.DeviceId, Label = d.FriendlyName, Portable = true }).ToList();
    }

    internal static string Scan(DataDevice target, Func<bool> stopped, ScanProgress progress, bool quick)
    {
        progress.Preparing("Connessione a " + target.Label);
        MediaDevice device = MediaDevice.GetDevices().FirstOrDefault(d => string.Equals(d.DeviceId, target.Id, StringComparison.OrdinalIgnoreCase));
        if (device == null) throw new IOException("La periferica " + target.Label + " non è più collegata.");
        string temp = Path.Combine(App.Profile, "copia-periferica-" + Guid.NewGuid().ToString("N"));
        device.Connect();
        try
        {
            if (stopped()) throw new OperationCanceledException();
            MediaDirectoryInfo root = device.GetRootDirectory();
            int errors; bool limited = false; List<MediaFileSystemInfo> files;
            if (quick)
            {
                progress.Preparing("Selezione dei file per la scansione rapida");
                files = QuickMedia.Select<MediaFileSystemInfo>(root, dir => ((MediaDirectoryInfo)dir).EnumerateFileSystemInfos(), item => item is MediaDirectoryInfo,
                    item => item.Name, item => (long)item.Length, item => false, stopped, out errors);
            }
            else files = Every(root, stopped, progress, out errors, out limited);

            progress.Preparing("Copia di " + files.Count + " file dalla periferica");
            Dictionary<string, string> devicePaths = new Dictionary<string, string>();
            string prefix = temp + Path.DirectorySeparatorChar;
            foreach (MediaFileSystemInfo file in files)
            {
                if (stopped()) throw new OperationCanceledException();
                try
                {
                    string copy = Path.GetFullPath(prefix + file.FullName.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar));
                    if (!copy.StartsWith(prefix, StringComparison.Ordinal)) throw new IOException("Nome non valido sulla periferica.");
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    using (FileStream stream = new FileStream(copy, FileMode.Create, FileAccess.Write, FileShare.None)) device.DownloadFile(file.FullName, stream);
                    devicePaths[copy] = target.Label + file.FullName;
                }
                catch (Exception error) when (QuickMedia.ReadError(error) || error is ArgumentException || error is NotSupportedException) { errors++; }
            }

            List<string> copies = devicePaths.Keys.ToList(); string scope = "Periferica · " + target.Label;
            string text = quick ? Scanning.QuickFiles(copies, errors, stopped, progress, scope) : Scanning.ScanContents(null, copies, copies.Count, errors, false, Engine.Ready, stopped, progress, scope, true);
            foreach (KeyValuePair<string, string> path in devicePaths.OrderByDescending(p => p.Key.Length)) text = text.Replace(path.Key, path.Value);
            if (limited) { progress.Warn(); text += "Limite raggiunto: analisi parziale dei primi " + MaxFiles + " file della periferica.\r\n"; }
            return text;
        }
        finally
        {
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
            finally { device.Disconnect(); }
        }
    }

    // Tutti i file della periferica, fino al limite della scansione manuale.
    static List<MediaFileSystemInfo> Every(MediaDirectoryInfo root, Func<bool> stopped, ScanProgress progress, out int errors, out bool limited)
    {
        progress.Preparing("Elenco dei file della periferica");
        List<MediaFileSystemInfo> files = new List<MediaFileSystemInfo>();
        Stack<MediaDirectoryInfo> pending = new Stack<MediaDirectoryInfo>();
        pending.Push(root); errors = 0; limited = false;
        while (pending.Count > 0 && !limited)
        {
            if (stopped()) throw new OperationCanceledException();
            try
            {
                foreach (MediaFileSystemInfo entry in pending.Pop().EnumerateFileSystemInfos())
                {
                    if (stopped()) throw new OperationCanceledException();
                    if (entry is MediaDirectoryInfo) pending.Push((MediaDirectoryInfo)entry);
                    else if (files.Count < MaxFiles) files.Add(entry);
                    else { limited = true; break; }
                }
            }
            catch (Exception error) when (QuickMedia.ReadError(error)) { errors++; }
        }
        return files;
    }
}
