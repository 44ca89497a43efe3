// Stand-in for RenveRio's two servers, on http://127.0.0.1:PORT/ (start: mono RenveRioServer.exe PORT FOLDER).
// Licence server: POST /license/activate {edition, code}, /license/verify {edition, license_confirmation} and
// /license/grant {edition, grant}; it refuses every one (403, {"status":"refused","message":...}).
// Additional-signature server: GET /definitions/BASE.json answers {"hashes":[SHA-256 of each file in FOLDER]}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RenveRioServer
{
    public static class Program
    {
        public const string Refusal = "Richiesta rifiutata dal server licenze: codice, licenza o autorizzazione non riconosciuti.";
        static readonly Dictionary<string, string> Needs = new Dictionary<string, string> { { "/license/activate", "code" }, { "/license/verify", "license_confirmation" }, { "/license/grant", "grant" } };

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port) || !Directory.Exists(args[1]))
            { Console.Error.WriteLine("Uso: mono RenveRioServer.exe PORTA CARTELLA"); return 2; }
            Console.WriteLine("In ascolto su http://127.0.0.1:" + port + "/ · firme aggiuntive da " + args[1]);
            Serve(Start(port), args[1]);
            return 0;
        }
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start(); return listener;
        }

        // Answers requests one at a time until the listener is stopped.
        public static void Serve(HttpListener listener, string folder)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) when (!listener.IsListening) { return; }
                try { Answer(context, folder); }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
                finally { context.Response.Close(); }
            }
        }

        static void Answer(HttpListenerContext context, string folder)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath, field;
            Dictionary<string, object> body = null;
            object edition, value;
            if (request.HttpMethod == "GET" && path == "/definitions/BASE.json")
                Reply(context, 200, new Dictionary<string, object> { { "hashes", Directory.GetFiles(folder).Select(Hash).ToArray() } });
            else if (request.HttpMethod != "POST" || !Needs.TryGetValue(path, out field))
                Reply(context, 404, new Dictionary<string, object> { { "message", "Percorso sconosciuto: " + path } });
            else
            {
                if (request.ContentLength64 > 0 && request.ContentLength64 <= 65536)
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        try { body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); } catch (ArgumentException) { }
                if (body == null || !body.TryGetValue("edition", out edition) || !"BASE".Equals(edition) || !body.TryGetValue(field, out value) || string.IsNullOrEmpty(value as string))
                    Reply(context, 400, new Dictionary<string, object> { { "message", "Richiesta incompleta: servono edition \"BASE\" e " + field + "." } });
                else Reply(context, 403, new Dictionary<string, object> { { "status", "refused" }, { "message", Refusal } });
            }
        }
        static string Hash(string file)
        {
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        static void Reply(HttpListenerContext context, int status, Dictionary<string, object> body)
        {
            byte[] data = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(body));
            context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8"; context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
