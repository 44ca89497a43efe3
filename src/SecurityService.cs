using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

// Servizio SYSTEM: gestisce pausa e aggiornamenti indipendentemente da utenti, GUI e icona.
sealed class SecurityService : ServiceBase {
    NamedPipeServerStream listener;
    readonly object gate = new object();
    readonly ManualResetEvent stopping = new ManualResetEvent(false);
    Thread commandThread;
    System.Threading.Timer timer;
    Process monitor, updater;
    DateTime nextUpdate, nextLicenseCheck;
    int checkingLicense;
    string boot;
    IntPtr job;

    public SecurityService() {
        ServiceName = "RenveRioSecurityBASE"; CanShutdown = true;
    }
    string PathInData(string name) { return Path.Combine(App.Data, name); }
    void WriteState(string name, string value) {
        string final = PathInData(name);
        string temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, value, new UTF8Encoding(false));
            if (File.Exists(final)) File.Replace(temp, final, null);
            else File.Move(temp, final);
        }
        finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    void Log(string value) {
        try {
            File.AppendAllText(PathInData("servizio.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            + "  " + value + Environment.NewLine);
        }
        catch (IOException) { }
    }
    static string ReadBoot() {
        try {
            using (var s = new System.Management.ManagementObjectSearcher(
            "SELECT LastBootUpTime FROM Win32_OperatingSystem"))
            using (var r = s.Get()) foreach (System.Management.ManagementObject o in r)
            using (o) return (string)o["LastBootUpTime"];
        }
        catch (System.Management.ManagementException) { }
        catch (UnauthorizedAccessException) { }
        return "";
    }
    protected override void OnStart(string[] args) {
        Directory.CreateDirectory(App.Data);
        job = Native.CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero) throw new Win32Exception();
        var l = new Native.JobLimits();
        l.Basic.Flags = 0x2000;
        if (!Native.SetInformationJobObject(job, 9, ref l,
            (uint)System.Runtime.InteropServices.Marshal.SizeOf(l))) {
            Native.CloseHandle(job); job = IntPtr.Zero; throw new Win32Exception();
        }
        boot = ReadBoot();
        // Una pausa legata al riavvio non sopravvive a un avvio successivo.
        string pause = PathInData("pausa.txt");
        if (File.Exists(pause)) {
            string saved = File.ReadAllText(pause);
            if (saved.StartsWith("boot:") && boot.Length > 0 && saved != "boot:" + boot)
            WriteState("pausa.txt", "off");
        }
        nextUpdate = DateTime.UtcNow;
        commandThread = new Thread(Listen) {
            IsBackground = true, Name = "RenveRio comandi" };
        commandThread.Start();
        timer = new System.Threading.Timer(Tick, null, 0, 4000);
        Log("Servizio avviato.");
    }
    Process StartChild(string mode) {
        var p = Process.Start(App.Hidden(App.Exe, mode));
        try {
            if (!p.HasExited && !Native.AssignProcessToJobObject(job, p.Handle)
            && !p.HasExited) throw new Win32Exception();
            return p;
        }
        catch { try { if (!p.HasExited) p.Kill(); } catch { } p.Dispose(); throw; }
    }
    internal static DateTime NextSignatureCheck(DateTime now, bool success) {
        return now.AddHours(success ? 6 : 1);
    }
    void Tick(object unused) {
        if (DateTime.UtcNow >= nextLicenseCheck && Interlocked.CompareExchange(
            ref checkingLicense, 1, 0) == 0) {
            nextLicenseCheck = DateTime.UtcNow.AddHours(6);
            ThreadPool.QueueUserWorkItem(delegate {
            try { LicenseAccess.RefreshService(); } catch {
                nextLicenseCheck = DateTime.UtcNow.AddMinutes(10); }
            finally { Interlocked.Exchange(ref checkingLicense, 0); }
            });
        }
        lock (gate) {
            if (stopping.WaitOne(0)) return;
            try {
                if (monitor == null || monitor.HasExited) {
                    if (monitor != null) {
                        Log("Riavvio monitor dopo uscita " + monitor.ExitCode);
                        monitor.Dispose();
                        monitor = null;
                    }
                    monitor = StartChild("--monitor");
                }
                if (updater != null && updater.HasExited) {
                    int code = updater.ExitCode;
                    updater.Dispose();
                    updater = null;
                    WriteState("aggiornamento.txt", code == 0 ? "OK" : "ERRORE");
                    nextUpdate = NextSignatureCheck(DateTime.UtcNow, code == 0);
                }
                if (updater == null && DateTime.UtcNow >= nextUpdate) BeginUpdate(false);
            } catch (Exception e) { Log(e.Message); }
        }
    }
    string BeginUpdate(bool force) {
        if (updater != null) return "OK Aggiornamento in corso.";
        WriteState("aggiornamento.txt", "IN CORSO");
        try { updater = StartChild(force ? "--update-force" : "--update"); }
        catch { nextUpdate = DateTime.UtcNow.AddHours(1);
        WriteState("aggiornamento.txt", "ERRORE"); throw; }
        return "OK Aggiornamento avviato.";
    }
    string Handle(string command, string authenticatedCaller) {
        if (command.StartsWith("license:", StringComparison.Ordinal)) {
            try {
                LicenseAccess.AcceptGrant(command.Substring(8), authenticatedCaller);
                return "OK Licenza sincronizzata con il servizio.";
            } catch { return "ERR La verifica della licenza per il servizio non è riuscita. Riprova da Licenza."; }
        }
        lock (gate) {
            if (stopping.WaitOne(0)) return "ERR Servizio in arresto.";
            if (command == "update") return BeginUpdate(true);
            string value;
            if (command == "resume") value = "off";
            else if (command == "pause:manual") value = "manual";
            else if (command == "pause:boot") {
                if (String.IsNullOrEmpty(boot))
                return "ERR Ora di avvio non disponibile. Scegli una durata in minuti.";
                value = "boot:" + boot;
            }
            else {
                int minutes;
                if (!command.StartsWith("pause:") || !Int32.TryParse(command.Substring(6),
                    System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
                    out minutes) || minutes < 1 || minutes > 10080) return "ERR Durata non valida.";
                value = DateTime.UtcNow.AddMinutes(minutes).ToString("o");
            }
            WriteState("pausa.txt", value);
            Log(command == "resume" ? "Protezione riattivata." : "Pausa protezione: " + value);
            return "OK Impostazione salvata.";
        }
    }
    void Listen() {
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Deny));
        acl.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl,
            AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        while (!stopping.WaitOne(0)) {
            try {
                using (var s = new NamedPipeServerStream("RenveRioSecurity08-BASE",
                    PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    256, 256, acl)) {
                    lock (gate) { if (stopping.WaitOne(0)) return; listener = s; }
                    s.WaitForConnection();
                    var bytes = new byte[8192]; int total = 0;
                    while (total < bytes.Length) {
                        var read = s.ReadAsync(bytes, total, bytes.Length - total);
                        if (!read.Wait(2000) || read.Result == 0) break;
                        total += read.Result;
                        if (Array.IndexOf(bytes, (byte)'\n', 0, total) >= 0) {
                            var raw = Encoding.ASCII.GetString(bytes, 0, total).Trim();
                            string caller = raw.StartsWith("license:", StringComparison.Ordinal)
                            ? s.GetImpersonationUserName() : null;
                            var reply = Encoding.UTF8.GetBytes(Handle(raw, caller) + "\n");
                            s.Write(reply, 0, reply.Length);
                            break;
                        }
                    }
                }
            }
            catch (Exception e) { if (!stopping.WaitOne(0)) { Log("Canale comandi: " + e.Message); stopping.WaitOne(250); } }
            finally { lock (gate) listener = null; }
        }
    }
    protected override void OnShutdown() { OnStop(); }
    protected override void OnStop() {
        stopping.Set();
        if (timer != null) timer.Dispose();
        lock (gate) {
            if (listener != null) listener.Dispose();
            // Nessun Kill diretto: la chiusura dell'handle ferma monitor e
            // aggiornatore.
            if (job != IntPtr.Zero) { Native.CloseHandle(job); job = IntPtr.Zero; }
            if (monitor != null) monitor.Dispose();
            if (updater != null) updater.Dispose();
            Log("Servizio arrestato.");
        }
    }
}
