using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using StringDictionary = System.Collections.Generic.Dictionary<string, object>;
using Win = System.Windows.Forms;
using File = System.IO.File;

internal static class Program {
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args) {
        AppDomain.CurrentDomain.AssemblyResolve += PortableAssembly.Resolve;
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        string mode = args.Length == 0 ? "" : args[0];
        try {
            if (mode == "--service") { ServiceBase.Run(new SecurityService()); return 0; }
            if (mode == "--monitor") { new MonitorLoop().Run(); return 0; }
            if (mode == "--update" || mode == "--update-force") {
                bool force = mode.EndsWith("-force");
                bool ok = true;
                StringBuilder report = new StringBuilder();
                try { report.AppendLine(RootkitCatalog.Update(force)); }
                catch (Exception err) { ok = false; report.AppendLine("LOLDrivers · aggiornamento rinviato: " + err.Message); }
                try { report.AppendLine(Engine.Update(force)); }
                catch (Exception err) { ok = false; report.AppendLine("ClamAV · " + err.Message); }
                App.Save(Path.Combine(App.Data, "ultimo-aggiornamento.txt"), report.ToString());
                return ok ? 0 : 1;
            }
            if (mode == "--upgrade-installed") { InPlace.Apply(); return 0; }
            if (mode == "--prepare" || mode == "--start" || mode == "--remove") {
                Provision.Setup(mode.Substring(2));
                return 0;
            }
            if (mode == "--program-update") { Provision.UpdateProgram(); return 0; }
            if (mode == "--channel" && args.Length == 3) {
                Provision.SetChannel(App.Utf.GetString(Convert.FromBase64String(args[1])),
                                     App.Utf.GetString(Convert.FromBase64String(args[2])));
                return 0;
            }
            if (mode != "" && mode != "--tray" && mode != "--after-update") { return 2; }

            if (Environment.OSVersion.Platform == PlatformID.Win32NT) { SetProcessDPIAware(); }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Directory.CreateDirectory(App.Profile);
            string sid = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? System.Security.Principal.WindowsIdentity.GetCurrent().User.Value : Environment.UserName;
            string key = "Local\\RenveRio08-BASE-" + sid;
            bool first;
            using (Mutex guard = new Mutex(true, key, out first))
            using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, key + "-mostra")) {
                if (!first) {
                    if (mode != "--tray" && mode != "--after-update") { show.Set(); }
                    return 0;
                }
                Task.Run(new Action(Migration.RetireOldStartup));
                using (Dashboard window = new Dashboard(mode == "--tray" || (mode == "--after-update" && RestartSessions.StartHidden()), show)) {
                    Application.Run(window);
                }
                guard.ReleaseMutex();
            }
            return 0;
        } catch (Exception err) {
            if (mode == "--update" || mode == "--update-force") { App.Save(Path.Combine(App.Data, "ultimo-aggiornamento.txt"), err.Message); }
            else if (mode == "--program-update" || mode == "--channel") { App.Save(Path.Combine(App.Folder, "aggiornamento-programma.txt"), err.Message); }
            else if (mode == "--upgrade-installed" || mode == "--prepare" || mode == "--start" || mode == "--remove") {
                if (mode == "--start" && string.Equals(App.Folder, Provision.InstallDir, StringComparison.OrdinalIgnoreCase)) {
                    App.Log(Path.Combine(App.Folder, "installazione-diagnostica.txt"), err.ToString());
                }
                Console.WriteLine(err.Message);
                return 1;
            }
            else if (mode == "--monitor" || mode == "--service") { App.Log(Path.Combine(App.Data, "servizio.log"), err.ToString()); }
            else {
                App.Log(Path.Combine(App.Profile, "avvio-ui.log"), err.ToString());
                MessageBox.Show(err.Message, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}

internal static class Migration {
    internal static void RetireOldStartup() {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) { return; }
        string folder = Path.GetDirectoryName(App.Profile);
        string marker = Path.Combine(folder, "installation-BASE.json");
        string state = Path.Combine(App.Profile, "migrazione-monitor-08.txt");
        if (!File.Exists(marker) || File.Exists(state)) { return; }
        string script = Path.Combine(folder, "RenveRioSecurity.ps1");
        string args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + App.Quote(script) + " -Edition BASE -Monitor";
        string exe = Path.Combine(folder, Path.GetFileName(App.Exe));
        string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        try {
            RetireLink(Environment.SpecialFolder.Startup, App.Name + " Monitor", powershell, args);
            RetireLink(Environment.SpecialFolder.Programs, App.Name, exe, "");
            int session = Process.GetCurrentProcess().SessionId;
            using (ManagementObjectSearcher processes = new ManagementObjectSearcher(
                "SELECT ProcessId,SessionId,ExecutablePath,CommandLine FROM Win32_Process WHERE Name='powershell.exe'")) {
                using (ManagementObjectCollection found = processes.Get()) {
                    foreach (ManagementObject process in found) {
                        using (process) {
                            string commandLine = Convert.ToString(process["CommandLine"]);
                            string processPath = Convert.ToString(process["ExecutablePath"]);
                            if (Convert.ToInt32(process["SessionId"]) != session ||
                                !string.Equals(powershell, processPath, StringComparison.OrdinalIgnoreCase) ||
                                !commandLine.EndsWith(" " + args, StringComparison.OrdinalIgnoreCase)) { continue; }
                            using (Process live = Process.GetProcessById(Convert.ToInt32(process["ProcessId"]))) {
                                try { if (!live.HasExited) { live.Kill(); } } catch (InvalidOperationException) { }
                            }
                        }
                    }
                }
            }
            App.Save(state, DateTime.UtcNow.ToString("o"));
        } catch (Exception err) {
            App.Log(Path.Combine(App.Profile, "events.log"), "Passaggio dal vecchio monitor · " + err.Message);
        }
    }

    private static void RetireLink(Environment.SpecialFolder folder, string name, string expected, string args) {
        string path = Path.Combine(Environment.GetFolderPath(folder), name + ".lnk");
        if (!File.Exists(path)) { return; }
        Type type = Type.GetTypeFromProgID("WScript.Shell", true);
        object shell = Activator.CreateInstance(type);
        object link = null;
        try {
            link = type.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            string target = Convert.ToString(link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null));
            string linkArgs = Convert.ToString(link.GetType().InvokeMember("Arguments", System.Reflection.BindingFlags.GetProperty, null, link, null));
            if (string.Equals(target, expected, StringComparison.OrdinalIgnoreCase) && linkArgs == args) {
                File.Move(path, path + ".precedente-" + Guid.NewGuid().ToString("N"));
            }
        } finally {
            if (link != null) { Marshal.ReleaseComObject(link); }
            Marshal.ReleaseComObject(shell);
        }
    }
}

internal sealed class OutlookInboxUnavailableException : IOException {
    internal OutlookInboxUnavailableException(string message, Exception cause) : base(message, cause) { }
}

internal static class OutlookInbox {
    static object Get(object obj, string name, params object[] args) {
        return obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod |
            System.Reflection.BindingFlags.GetProperty, null, obj, args);
    }
    static object Call(object obj, string name, params object[] args) {
        return obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, obj, args);
    }
    static void Release(object obj) {
        if (obj != null && Marshal.IsComObject(obj)) { Marshal.ReleaseComObject(obj); }
    }
    static Exception Cause(Exception ex) {
        while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) { ex = ex.InnerException; }
        return ex;
    }
    static IOException Explain(string stage, Exception ex) {
        Exception cause = Cause(ex);
        switch ((uint)cause.HResult) {
            case 0x80040154: case 0x800401F3:
                return new OutlookInboxUnavailableException("Outlook classico non è disponibile su questo PC. Per un controllo manuale, salva il messaggio o l’allegato e scegli il file in RenveRio.", cause);
            case 0x80070005:
                return new IOException("Accesso a Outlook negato. Apri Outlook e RenveRio con lo stesso utente e con i normali permessi di Windows.", cause);
            case 0x80040111: case 0x8004011C:
                return new IOException("Outlook classico non ha aperto il profilo di posta. Apri la Posta in arrivo e riprova.", cause);
            case 0x80010001: case 0x8001010A:
                return new IOException("Outlook è occupato. Completa eventuali finestre aperte e riprova.", cause);
            default:
                return new IOException(stage + " · " + cause.Message + " (0x" + cause.HResult.ToString("X8") + ")", cause);
        }
    }
    static bool RunningInSession(string name) {
        int session;
        using (Process current = Process.GetCurrentProcess()) { session = current.SessionId; }
        Process[] processes = Process.GetProcessesByName(name);
        try {
            foreach (Process found in processes) {
                try { if (found.SessionId == session) { return true; } }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
            return false;
        } finally { foreach (Process found in processes) { found.Dispose(); } }
    }

    internal static object Connect(Func<object> active, Func<object> attachClassic,
        Func<string, bool> running, bool manual) {
        try { return active(); }
        catch (COMException err) when (err.HResult == unchecked((int)0x800401E3) ||
                                       err.HResult == unchecked((int)0x80040154) ||
                                       err.HResult == unchecked((int)0x800401F3)) {
            if (running("OUTLOOK")) {
                if (manual && err.HResult == unchecked((int)0x800401E3)) {
                    return attachClassic();
                }
                if (err.HResult != unchecked((int)0x800401E3)) { throw; }
                throw new OutlookInboxUnavailableException("Outlook classico è aperto e si sta collegando alla posta. Attendi che la Posta in arrivo sia visibile.", err);
            }
            if (running("olk")) {
                throw new OutlookInboxUnavailableException("Nuovo Outlook rilevato. Puoi analizzare un messaggio o un allegato salvato con Scegli messaggi. Il controllo automatico riguarda i file salvati in Download.", err);
            }
            throw new OutlookInboxUnavailableException("Per analizzare la casella, apri Outlook (classico) e attendi la Posta in arrivo. Se usi la webmail, salva il messaggio o l’allegato e usa Scegli messaggi.", err);
        }
    }

    internal static string Scan(CancellationToken token, ScanProgress progress, Cache cache) {
        string result = null; Exception error = null;
        Thread worker = new Thread(delegate() {
            try {
                result = Read(delegate() {
                    return Connect(delegate() { return Marshal.GetActiveObject("Outlook.Application"); },
                        delegate() { return Activator.CreateInstance(Type.GetTypeFromProgID(
                            "Outlook.Application", true)); }, RunningInSession, cache == null);
                }, token, progress, cache);
            }
            catch (Exception err) { error = err; }
        }) { IsBackground = true };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start(); worker.Join();
        if (error != null) { ExceptionDispatchInfo.Capture(error).Throw(); }
        return result;
    }

    internal static string Read(Func<object> connect, CancellationToken token,
        ScanProgress progress, Cache cache) {
        const int olFolderInbox = 6, olItem = 43;
        object app = null, session = null, stores = null;
        string folder = Path.Combine(App.Profile, "posta-" + Guid.NewGuid().ToString("N"));
        List<string> inventory = new List<string>();
        Dictionary<string, DateTime> seen = new Dictionary<string, DateTime>();
        Dictionary<string, DateTime> since = new Dictionary<string, DateTime>();
        int found = 0, unavailable = 0, readable = 0;
        long bytes = 0;
        string stage = "Collegamento a Outlook classico";
        Directory.CreateDirectory(folder);
        try {
            token.ThrowIfCancellationRequested();
            progress.Preparing(stage);
            app = connect();
            session = Call(app, "GetNamespace", "MAPI");
            stage = "Lettura delle caselle di Outlook";
            stores = Get(session, "Stores");
            int storeCount = Convert.ToInt32(Get(stores, "Count"));
            for (int s = 1; s <= storeCount; s++) {
                token.ThrowIfCancellationRequested();
                object store = null, root = null, inbox = null;
                try {
                    store = Get(stores, "Item", s);
                    string storeId = Convert.ToString(Get(store, "StoreID"));
                    try { root = Call(store, "GetDefaultFolder", olFolderInbox); }
                    catch (Exception err) when (Cause(err).HResult == unchecked((int)0x8004010F)) { continue; }
                    if (root == null) { continue; }
                    readable++;
                    inbox = Get(root, "Items");
                    Call(inbox, "Sort", "[ReceivedTime]", true);
                    int count = Convert.ToInt32(Get(inbox, "Count"));
                    DateTime observedAt = DateTime.Now;
                    DateTime notBefore = DateTime.MinValue; bool incremental = cache != null && cache.Since.TryGetValue(storeId, out notBefore);
                    int storeTake = 0; bool updateWatermark = true;
                    for (int i = 1; i <= count; i++) {
                        token.ThrowIfCancellationRequested();
                        object item = null, attachments = null;
                        try {
                            item = Get(inbox, "Item", i);
                            if (Convert.ToInt32(Get(item, "Class")) != olItem) { continue; }
                            DateTime received = Convert.ToDateTime(Get(item, "ReceivedTime"));
                            if (incremental && received < notBefore && i > 25) { break; }
                            string id = storeId + "/" + Convert.ToString(Get(item, "EntryID"));
                            if (cache != null && cache.Seen.ContainsKey(id)) { continue; }
                            if (storeTake == 25) { updateWatermark = !incremental; break; }
                            storeTake++; found++;
                            string stem = "msg-" + s.ToString("D2") + "-" + storeTake.ToString("D2");
                            string subject = Convert.ToString(Get(item, "Subject")).Replace("\r", " ").Replace("\n", " ");
                            inventory.Add(stem + " · " + subject);
                            progress.Preparing("Outlook · " + found.ToString() + " messaggi");
                            string body = Convert.ToString(Get(item, "HTMLBody"));
                            if (string.IsNullOrEmpty(body)) {
                                body = WebUtility.HtmlEncode(Convert.ToString(Get(item, "Body")));
                            }
                            if (body.Length <= 4194304) { File.WriteAllText(Path.Combine(folder, stem + ".html"), body, App.Utf); }
                            else { unavailable++; }
                            attachments = Get(item, "Attachments");
                            int attachmentCount = Convert.ToInt32(Get(attachments, "Count"));
                            for (int a = 1; a <= attachmentCount; a++) {
                                token.ThrowIfCancellationRequested();
                                if (a > 50) { unavailable += attachmentCount - a + 1; break; }
                                object attachment = null;
                                try {
                                    attachment = Get(attachments, "Item", a);
                                    long size = Convert.ToInt64(Get(attachment, "Size"));
                                    if (size < 0 || size > 33554432 || bytes + size > 167772160) {
                                        unavailable++; continue;
                                    }
                                    string label = stem + "-all-" + a.ToString("D2") + ".scan";
                                    Call(attachment, "SaveAsFile", Path.Combine(folder, label));
                                    bytes += size;
                                    inventory.Add(label + " · " + Convert.ToString(Get(attachment, "FileName")).Replace("\r", " ").Replace("\n", " "));
                                }
                                catch (Exception err) when (Cause(err) is COMException) { unavailable++; }
                                finally { Release(attachment); }
                            }
                            seen[id] = received;
                        }
                        catch (Exception err) when (Cause(err) is COMException) { unavailable++; }
                        finally { Release(attachments); Release(item); }
                    }
                    if (updateWatermark) { since[storeId] = observedAt.AddMinutes(-5); }
                }
                catch (Exception err) when (Cause(err) is COMException) { unavailable++; }
                finally { Release(inbox); Release(root); Release(store); }
            }
            if (readable == 0) { throw new IOException("Nessuna cartella Posta in arrivo accessibile nella sessione di Outlook classico."); }
            string[] files = Directory.GetFiles(folder);
            string report = readable + " cartelle Posta in arrivo · " + found + " messaggi · elementi omessi o non accessibili: " + unavailable + ".";
            if (files.Length == 0) {
                progress.Begin("Posta in arrivo", 0, 0);
                report += unavailable == 0 ? "\r\nNessun nuovo contenuto locale da analizzare." : "\r\nAnalisi incompleta.";
            } else {
                string analysis = MailScan.Files(files, token, progress, "Posta Outlook");
                report = report + "\r\n" + analysis.Replace(folder + Path.DirectorySeparatorChar, "") +
                    "\r\n" + string.Join("\r\n", inventory);
            }
            if (unavailable > 0) { progress.Warn(); }
            if (cache != null && !report.Contains("Analisi incompleta") && !report.Contains("Copertura da verificare")) {
                foreach (KeyValuePair<string, DateTime> item in seen) { cache.Seen[item.Key] = item.Value; }
                foreach (KeyValuePair<string, DateTime> scope in since) { cache.Since[scope.Key] = scope.Value; }
                if (cache.Seen.Count > 8192) {
                    foreach (string id in cache.Seen.OrderBy(kv => kv.Value).Take(cache.Seen.Count - 4096).Select(kv => kv.Key).ToArray()) {
                        cache.Seen.Remove(id);
                    }
                }
            }
            return report;
        }
        catch (Exception err) when (Cause(err) is COMException || Cause(err) is UnauthorizedAccessException) {
            throw Explain(stage, err);
        }
        finally {
            Release(stores); Release(session); Release(app);
            Directory.Delete(folder, true);
        }
    }

    internal sealed class Cache {
        internal readonly Dictionary<string, DateTime> Since = new Dictionary<string, DateTime>();
        internal readonly Dictionary<string, DateTime> Seen = new Dictionary<string, DateTime>();
    }
}

internal static class PortableAssembly {
    internal static Assembly Resolve(object sender, ResolveEventArgs args) {
        if (new AssemblyName(args.Name).Name != "MediaDevices") { return null; }
        using (Stream stream = typeof(PortableAssembly).Assembly.GetManifestResourceStream("MediaDevices.dll"))
        using (MemoryStream image = new MemoryStream()) {
            stream.CopyTo(image);
            return Assembly.Load(image.ToArray());
        }
    }
}
