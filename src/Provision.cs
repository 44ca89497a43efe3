using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;

// Installazione: servizio Windows, avvio della dashboard all'accesso, canale del programma.
internal static class Provision
{
    internal const string Name = "RenveRioSecurityBASE";
    // Attività pianificata dell'avvio all'accesso, usata anche per riaprire la dashboard dopo un aggiornamento.
    private const string Logon = "RenveRio Security BASE";

    // Sotto Mono ProgramFiles è vuoto: il percorso resta relativo e non coincide mai con App.Folder.
    internal static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenveRio Security", App.Edition); } }
    private static string InstalledExe { get { return Path.Combine(InstallDir, Path.GetFileName(App.Exe)); } }
    private static string ChannelFile { get { return Path.Combine(App.Folder, "canale-programma.json"); } }

    internal static void Setup(string step)
    {
        if (step == "prepare")
        {
            using (ServiceController service = new ServiceController(Name))
                if (Installed(service)) Stop(service);
            WaitForInstalledProcesses();
            Directory.CreateDirectory(Path.Combine(InstallDir, "DatiServizio"));
        }
        else if (step == "start")
        {
            using (ServiceController service = new ServiceController(Name))
            {
                if (!Installed(service))
                    Run("sc.exe", "create " + Name + " binPath= " + App.Quote(App.Quote(InstalledExe) + " --service") +
                        " start= auto DisplayName= " + App.Quote(App.Name), true);
                if (Run("schtasks.exe", "/Query /TN " + App.Quote(Logon), false) != 0) CreateLogonTask();
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Stopped) service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            }
        }
        else if (step == "remove")
        {
            using (ServiceController service = new ServiceController(Name))
                if (Installed(service))
                {
                    Stop(service);
                    Run("sc.exe", "delete " + Name, true);
                }
            if (Run("schtasks.exe", "/Query /TN " + App.Quote(Logon), false) == 0)
                Run("schtasks.exe", "/Delete /TN " + App.Quote(Logon) + " /F", true);
        }
        else throw new ArgumentException("Operazione di installazione sconosciuta: " + step);
    }

    private static bool Installed(ServiceController service)
    {
        try { return service.Status != 0; }
        // 1060: ERROR_SERVICE_DOES_NOT_EXIST.
        catch (InvalidOperationException err) when ((err.InnerException as Win32Exception)?.NativeErrorCode == 1060) { return false; }
    }

    // Il monitor e l'aggiornatore stanno nel job del servizio e terminano con esso.
    private static void Stop(ServiceController service)
    {
        if (service.Status == ServiceControllerStatus.Stopped) return;
        if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
    }

    private static void WaitForInstalledProcesses()
    {
        int self = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(App.Exe)))
        {
            using (process)
            {
                try { if (process.Id == self || !String.Equals(process.MainModule.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase)) continue; }
                catch (Win32Exception) { continue; }
                catch (InvalidOperationException) { continue; }
                if (!process.WaitForExit(60000)) throw new IOException("Il programma installato è ancora in esecuzione (processo " + process.Id + ").");
            }
        }
    }

    // Gruppo Utenti (S-1-5-32-545), privilegi minimi; istanze parallele per le diverse sessioni.
    private static void CreateLogonTask()
    {
        string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
            "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
            "<Triggers><LogonTrigger><Enabled>true</Enabled></LogonTrigger></Triggers>" +
            "<Principals><Principal id=\"Utenti\"><GroupId>S-1-5-32-545</GroupId><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>" +
            "<Settings><MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" +
            "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings>" +
            "<Actions Context=\"Utenti\"><Exec><Command>" + SecurityElement.Escape(InstalledExe) + "</Command>" +
            "<Arguments>--after-update</Arguments></Exec></Actions></Task>";
        string file = Path.Combine(Path.GetTempPath(), "renverio-attivita-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            File.WriteAllText(file, xml, Encoding.Unicode);
            Run("schtasks.exe", "/Create /TN " + App.Quote(Logon) + " /XML " + App.Quote(file), true);
        }
        finally { File.Delete(file); }
    }

    private static int Run(string tool, string args, bool check)
    {
        ProcessStartInfo info = App.Hidden(Path.Combine(Environment.SystemDirectory, tool), args);
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (check && process.ExitCode != 0)
                throw new IOException(tool + " non riuscito (" + process.ExitCode + "): " + output.Trim());
            return process.ExitCode;
        }
    }

    // Il canale personalizzato non pubblica un manifest: vale la versione in uso, quindi nulla da annunciare.
    internal static Version PublishedVersion()
    {
        if (App.Load(ChannelFile).Count > 0) return typeof(Provision).Assembly.GetName().Version;
        return ReleaseChannel.Latest().Version;
    }

    internal static void UpdateProgram()
    {
        Dictionary<string, object> channel = App.Load(ChannelFile);
        if (channel.Count == 0)
        {
            ReleaseChannel.FetchAndApply();
            return;
        }
        if (!String.Equals(App.Folder, InstallDir, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Occorre la copia installata.");
        using (var lock1 = new FileStream(Path.Combine(App.Folder, ".programma-download.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            string store = Path.Combine(App.Folder, "PacchettiProgramma");
            Directory.CreateDirectory(store);
            string part = Path.Combine(store, Guid.NewGuid().ToString("N") + ".part");
            string package;
            try
            {
                Http.Download(App.Str(channel, "url"), part, 134217728, false);
                Verify(part, App.Str(channel, "cert_sha256"));
                package = Path.Combine(store, App.Hash(part) + ".exe");
                if (!File.Exists(package)) File.Move(part, package);
            }
            finally { if (File.Exists(part)) File.Delete(part); }
            App.Save(ReleaseChannel.StatusFile, "Setup del canale personalizzato scaricato. L’aggiornamento avviene quando la dashboard è chiusa e le operazioni sono terminate.");
            using (var started = Process.Start(App.Hidden(package, "/S /TNUPDATE"))) { }
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile { internal int Size; internal string Path; internal IntPtr Handle; internal IntPtr Subject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData { internal int Size; internal IntPtr Policy, Sip; internal int UiChoice, Revocation, UnionChoice; internal IntPtr File; internal int StateAction; internal IntPtr State, Url; internal int Flags, UiContext; }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    // Firma Authenticode valida (WINTRUST_ACTION_GENERIC_VERIFY_V2, WTD_UI_NONE, WTD_CHOICE_FILE), poi il certificato del canale.
    private static void Verify(string file, string certificate)
    {
        TrustFile info = new TrustFile { Size = Marshal.SizeOf(typeof(TrustFile)), Path = file };
        IntPtr pointer = Marshal.AllocHGlobal(info.Size);
        Marshal.StructureToPtr(info, pointer, false);
        try
        {
            Guid action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            TrustData data = new TrustData { Size = Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, UnionChoice = 1, File = pointer };
            if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) throw new InvalidDataException("Firma Authenticode del setup non valida.");
        }
        finally { Marshal.DestroyStructure(pointer, typeof(TrustFile)); Marshal.FreeHGlobal(pointer); }
        using (SHA256 sha = SHA256.Create())
            if (!App.Hex(sha.ComputeHash(X509Certificate.CreateFromSignedFile(file).GetRawCertData())).Equals(certificate, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Il setup non è firmato con il certificato del canale.");
    }

    internal static void SetChannel(string url, string cert)
    {
        Uri address;
        if (!Uri.TryCreate(url, UriKind.Absolute, out address) || address.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("L’indirizzo del setup deve essere un URL HTTPS.");
        if (!Regex.IsMatch(cert, "\\A[0-9A-Fa-f]{64}\\z"))
            throw new ArgumentException("L’impronta SHA-256 del certificato deve avere 64 cifre esadecimali.");
        App.Save(ChannelFile, App.Json().Serialize(new Dictionary<string, object> { { "url", url }, { "cert_sha256", cert } }));
    }

    internal static void RestartUserInterface()
    {
        RestartSessions.Launch(Logon);
    }
}
