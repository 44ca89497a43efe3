using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
static class App
{
    internal const string Edition = "BASE";
    internal static string Name { get { return "RenveRio Security " + Edition; } }
    internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    internal static readonly string Data = Path.Combine(Folder, "DatiServizio");
    internal static readonly string Shared = Path.Combine(Path.GetDirectoryName(Folder), "MotoreClamAV");
    internal static readonly UTF8Encoding Utf = new UTF8Encoding(false);
    internal static readonly string Profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenveRioSecurity", Edition);
    internal static string Exe { get { return Path.Combine(Folder, "RenveRio-Security-BASE.exe"); } }
    internal static string Read(string path, string fallback = "")
    {
        try { return File.ReadAllText(path, Encoding.UTF8); }
        catch (IOException) { return fallback; }
        catch (UnauthorizedAccessException) { return fallback; }
    }
    internal static void Save(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(tmp, value, Utf);
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    internal static void Log(string path, string text)
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.AppendAllText(path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + text + Environment.NewLine, Utf); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    internal static List<string> Tail(string path, int n)
    {
        Queue<string> q = new Queue<string>(n);
        try {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                if (fs.Length > 100000) fs.Seek(-100000, SeekOrigin.End);
                using (StreamReader r = new StreamReader(fs, Encoding.UTF8, true))
                    for (string l; (l = r.ReadLine()) != null;) { if (q.Count == n) q.Dequeue(); q.Enqueue(l); }
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return q.ToList();
    }
    internal static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 96 * 1024 * 1024 }; }
    internal static Dictionary<string, object> Obj(string json) { return Json().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>(); }
    internal static Dictionary<string, object> Load(string path) { string t = Read(path, ""); return t.Length == 0 ? new Dictionary<string, object>() : Obj(t); }
    internal static string Str(this IDictionary<string, object> d, string key) { object v; return d == null || !d.TryGetValue(key, out v) || v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture); }
    internal static IEnumerable<object> Items(object value) { return value is IEnumerable && !(value is string) ? ((IEnumerable)value).Cast<object>() : Enumerable.Empty<object>(); }
    internal static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }
    internal static string Hash(string path) { using (var h = SHA256.Create()) using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hex(h.ComputeHash(s)); }
    internal static string HashText(string s) { using (var h = SHA256.Create()) return Hex(h.ComputeHash(Utf.GetBytes(s))); }
    internal static string Quote(string value)
    {
        StringBuilder b = new StringBuilder(); b.Append('"'); int slashes = 0;
        foreach (char c in value) {
            if (c == '\\') slashes++;
            else if (c == '"') { b.Append('\\', slashes * 2 + 1); b.Append('"'); slashes = 0; }
            else { b.Append('\\', slashes); b.Append(c); slashes = 0; }
        }
        b.Append('\\', slashes * 2); b.Append('"'); return b.ToString();
    }
    internal static bool Paused()
    {
        if (!LicenseAccess.Allowed) return true;
        string value = Read(Path.Combine(Data, "pausa.txt"), "").Trim(); DateTimeOffset until;
        return value == "manual" || value.StartsWith("boot:") || (DateTimeOffset.TryParse(value, out until) && until > DateTimeOffset.UtcNow);
    }
    internal static string Command(string cmd, int timeoutMilliseconds = 5000)
    {
        using (var pipe = new NamedPipeClientStream(".", "RenveRioSecurity08-BASE", PipeAccessRights.ReadWrite, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None))
        {
            pipe.Connect(2000); byte[] data = Utf.GetBytes(cmd + "\n"); pipe.Write(data, 0, data.Length); pipe.Flush();
            using (var r = new StreamReader(pipe)) {
                Task<string> read = r.ReadLineAsync();
                if (!read.Wait(timeoutMilliseconds)) throw new TimeoutException("Il servizio non risponde.");
                string answer = read.Result ?? ""; if (!answer.StartsWith("OK ")) throw new IOException(answer.StartsWith("ERR ") ? answer.Substring(4) : "Servizio non raggiungibile."); return answer.Substring(3);
            }
        }
    }
    internal static ProcessStartInfo Hidden(string file, string args) { return new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }; }
    internal static string Date(string input) { DateTimeOffset d; return DateTimeOffset.TryParse(input, out d) ? d.ToLocalTime().ToString("dd/MM/yyyy") : "—"; }
    internal static string Join(params string[] x) { return Path.Combine(x); }
}
static class Http
{
    internal static HttpWebRequest Request(string url, string method, int timeout, bool redirect = false)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url); r.Method = method; r.AllowAutoRedirect = redirect; r.Timeout = timeout; r.ReadWriteTimeout = timeout; r.UserAgent = "RenveRio-Security/0.10.5"; return r;
    }
    internal static string JsonRequest(string url, object body = null)
    {
        HttpWebRequest r = Request(url, body == null ? "GET" : "POST", 20000);
        if (body != null) { byte[] payload = App.Utf.GetBytes(App.Json().Serialize(body)); r.ContentType = "application/json; charset=utf-8"; r.ContentLength = payload.Length; using (Stream s = r.GetRequestStream()) s.Write(payload, 0, payload.Length); }
        using (WebResponse resp = r.GetResponse()) using (Stream s = resp.GetResponseStream()) using (MemoryStream ms = new MemoryStream()) { Copy(s, ms, 4194304); return App.Utf.GetString(ms.ToArray()); }
    }
    internal static void Copy(Stream src, Stream dst, long limit)
    {
        byte[] b = new byte[81920]; long total = 0; int n;
        while ((n = src.Read(b, 0, b.Length)) > 0) { total += n; if (total > limit) throw new IOException("Download oltre il limite previsto."); dst.Write(b, 0, n); }
    }
    internal static void Download(string url, string dest, long limit, bool redirects)
    {
        using (WebResponse resp = Request(url, "GET", 120000, redirects).GetResponse()) using (Stream src = resp.GetResponseStream()) using (FileStream fs = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { if (resp.ResponseUri.Scheme != Uri.UriSchemeHttps) throw new IOException("È richiesto HTTPS."); Copy(src, fs, limit); }
    }
}
