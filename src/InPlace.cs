using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

internal static class InPlace
{
    private static readonly string[] Assets = { "RenveRio.ico", "home.png", "status.png", "check.png", "license.png",
        "layout.json" };

    private static void CopyAtomic(string from, string to)
    {
        string temp = to + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(from, temp);
            if (File.Exists(to)) File.Replace(temp, to, null);
            else File.Move(temp, to);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static void StartInstalled(string exe)
    {
        using (var service = Process.Start(App.Hidden(exe, "--start")))
        {
            if (!service.WaitForExit(90000) || service.ExitCode != 0)
                throw new IOException("Il servizio non ha confermato il riavvio.");
        }
    }

    internal static void Apply()
    {
        string target = Provision.InstallDir;
        string exe = Path.Combine(target, Path.GetFileName(App.Exe));
        if (!File.Exists(exe)) throw new IOException("L’edizione da aggiornare è assente.");
        if (String.Equals(target, App.Folder, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Avvia il pacchetto di aggiornamento dedicato.");
        string[] names = Assets.Concat(new[] { Path.GetFileName(exe) }).ToArray();
        foreach (string name in names)
            if (!File.Exists(Path.Combine(App.Folder, name))) throw new IOException("Pacchetto incompleto.");
        string backup = Path.Combine(target, ".ripristino-programma");
        string mark = Path.Combine(backup, "in-corso");
        string status = Path.Combine(target, "aggiornamento-programma.txt");
        using (var lock1 = new FileStream(Path.Combine(target, ".programma-applica.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            try
            {
                Version oldVersion = typeof(InPlace).Assembly.GetName().Version;
                Version installed = new Version(FileVersionInfo.GetVersionInfo(exe).FileVersion);
                if (!File.Exists(mark) && oldVersion <= installed)
                {
                    App.Save(status, "Programma già aggiornato · " + installed);
                    return;
                }
                if (installed.Major == 0 && installed.Minor < 8)
                    throw new IOException("Per questa versione precedente occorre il setup completo.");
                Provision.Setup("prepare");
                try
                {
                    if (installed < new Version(0, 10, 5, 0) && Assembly.ReflectionOnlyLoad(
                        File.ReadAllBytes(exe)).GetType("TrialAccess") == null)
                        App.Save(Path.Combine(target, "DatiServizio", "compatibilita-licenze.txt"), "legacy");
                    if (File.Exists(mark))
                    {
                        foreach (string name in names)
                            CopyAtomic(Path.Combine(backup, name), Path.Combine(target, name));
                    }
                    else
                    {
                        Directory.CreateDirectory(backup);
                        foreach (string name in names)
                            CopyAtomic(Path.Combine(target, name), Path.Combine(backup, name));
                        App.Save(mark, installed.ToString());
                    }
                    foreach (string name in names)
                        CopyAtomic(Path.Combine(App.Folder, name), Path.Combine(target, name));
                    StartInstalled(exe);
                    File.Delete(mark);
                }
                catch
                {
                    if (File.Exists(mark))
                    {
                        Provision.Setup("prepare");
                        foreach (string name in names)
                            CopyAtomic(Path.Combine(backup, name), Path.Combine(target, name));
                        StartInstalled(exe);
                        File.Delete(mark);
                    }
                    else StartInstalled(exe);
                    throw;
                }
                try { Directory.Delete(backup, true); } catch (IOException) { }
                Provision.RestartUserInterface();
                App.Save(status, "Aggiornamento completato · " + oldVersion + " · " +
                    DateTime.Now.ToString("g"));
            }
            catch (Exception ex)
            {
                App.Save(status, "Aggiornamento rinviato · " + ex.Message);
                throw;
            }
        }
    }
}
