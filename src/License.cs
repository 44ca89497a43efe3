using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

// Licenza annuale di questo utente per la dashboard: indirizzi e conferma del server, conservati in App.Profile.
sealed class License
{
    static readonly string Store = Path.Combine(App.Profile, "licenza.json");
    internal Dictionary<string, object> Values;

    internal License()
    {
        Values = App.Load(Store);
        if (Values.Str("license_server") == "") Values["license_server"] = TrialAccess.Origin;
    }

    internal bool Active { get { return Values.Str("license_confirmation") != "" && LicenseAccess.Current(Values); } }

    internal void Addresses(string server, string extra)
    {
        server = (server ?? "").Trim();
        Values["license_server"] = server == "" ? TrialAccess.Origin : server;
        Values["update_server"] = (extra ?? "").Trim();
        Keep();
    }

    void Keep() { App.Save(Store, App.Json().Serialize(Values)); }

    internal string Call(bool activate, string code)
    {
        code = (code ?? "").Trim();
        var body = new Dictionary<string, object> { { "edition", App.Edition } };
        if (activate)
        {
            if (code.Length == 0) throw new InvalidOperationException("Inserisci il codice di attivazione di 16 cifre.");
            if (code.Length != 16 || !code.All(c => c >= '0' && c <= '9')) throw new InvalidOperationException("Il codice di attivazione deve avere esattamente 16 cifre.");
            body["code"] = code;
        }
        else if (Values.Str("license_confirmation") == "") throw new InvalidOperationException("Nessuna licenza da verificare: inserisci il codice e scegli Attiva licenza.");
        else body["license_confirmation"] = Values.Str("license_confirmation");
        var answer = LicenseAccess.Ask(Values.Str("license_server").TrimEnd('/') + (activate ? "/license/activate" : "/license/verify"), body);
        if (!LicenseAccess.Confirmed(answer) || answer.Str("license_confirmation") == "" || answer.Str("grant") == "")
        {
            if (!activate && answer.Str("status") == "refused")
            {
                Values.Remove("license_confirmation");
                Values.Remove("expires");
                Keep();
            }
            throw new InvalidOperationException(LicenseAccess.Refusal(answer));
        }
        foreach (string key in new[] { "expires", "license_confirmation", "customer", "activated" })
            if (answer.ContainsKey(key)) Values[key] = answer[key];
        Keep();
        string result = "Licenza attiva fino al " + App.Date(Values.Str("expires")) + ".";
        try { return result + " " + App.Command("license:" + answer.Str("grant")); }
        catch (Exception e) { return result + " Il servizio non ha ricevuto la licenza: " + e.Message; }
    }

    internal string Receipt(bool write)
    {
        string text = "Nessuna licenza attiva per " + App.Name + " su questo computer.";
        if (Active)
        {
            var lines = new List<string> { "Conferma di attivazione · " + App.Name };
            if (Values.Str("customer") != "") lines.Add("Cliente: " + Values.Str("customer"));
            lines.Add("Codice di conferma: " + Values.Str("license_confirmation"));
            if (Values.Str("activated") != "") lines.Add("Attivata il: " + App.Date(Values.Str("activated")));
            lines.Add("Valida fino al: " + App.Date(Values.Str("expires")));
            lines.Add("Server licenze: " + Values.Str("license_server"));
            text = string.Join(Environment.NewLine, lines);
        }
        if (write)
            App.Save(Path.Combine(App.Profile, "conferma-attivazione.html"), "<!DOCTYPE html>\n<html lang=\"it\"><head><meta charset=\"utf-8\"><title>Conferma licenza RenveRio</title></head>\n<body><pre>"
                + WebUtility.HtmlEncode(text) + "</pre></body></html>\n");
        return text;
    }

    internal string Extra()
    {
        var answer = App.Obj(Http.JsonRequest(Values.Str("update_server").TrimEnd('/') + "/definitions/" + App.Edition + ".json"));
        object block;
        if (!answer.TryGetValue("hashes", out block)) throw new InvalidOperationException("Il server firme aggiuntive non ha inviato impronte.");
        List<string> hashes = App.Items(block).Select(h => Convert.ToString(h, CultureInfo.InvariantCulture).Trim().ToUpperInvariant())
            .Where(h => h.Length == 64 && h.All(Uri.IsHexDigit)).Distinct().ToList();
        App.Save(Path.Combine(App.Profile, "definitions.json"), App.Json().Serialize(new Dictionary<string, object> { { "hashes", hashes } }));
        return "Firme aggiuntive salvate: " + hashes.Count + " impronte SHA-256.";
    }
}

// Licenza della macchina come la conserva il servizio SYSTEM: una concessione confermata dal server licenze RenveRio, conservata in App.Data.
static class LicenseAccess
{
    static readonly string Store = Path.Combine(App.Data, "licenza-servizio.json");

    internal static bool PaidAllowed
    {
        get { var kept = App.Load(Store); return kept.Str("grant") != "" && Current(kept); }
    }

    internal static bool Allowed
    {
        get { return PaidAllowed || TrialAccess.Allowed || App.Read(Path.Combine(App.Data, "compatibilita-licenze.txt"), "").Trim() == "legacy"; }
    }

    internal static void AcceptGrant(string grant, string caller)
    {
        var answer = Confirm(grant);
        if (!Confirmed(answer)) throw new InvalidOperationException(Refusal(answer));
        App.Save(Store, App.Json().Serialize(new Dictionary<string, object> { { "grant", grant }, { "caller", caller }, { "expires", answer.Str("expires") } }));
    }

    internal static void RefreshService()
    {
        var kept = App.Load(Store);
        if (kept.Str("grant") == "") return;
        var answer = Confirm(kept.Str("grant"));
        if (answer.Str("status") == "refused") { File.Delete(Store); return; }
        if (!Confirmed(answer)) throw new InvalidOperationException(Refusal(answer));
        kept["expires"] = answer.Str("expires");
        App.Save(Store, App.Json().Serialize(kept));
    }

    // Il servizio interroga solo il server licenze di RenveRio, mai l’indirizzo scelto dall’utente.
    static Dictionary<string, object> Confirm(string grant)
    {
        return Ask(TrialAccess.Origin + "/license/grant", new Dictionary<string, object> { { "edition", App.Edition }, { "grant", grant } });
    }

    // La risposta del server, anche quando arriva con uno stato di errore HTTP e un messaggio nel corpo.
    internal static Dictionary<string, object> Ask(string url, object body)
    {
        try { return App.Obj(Http.JsonRequest(url, body)); }
        catch (WebException e) when (e.Response != null)
        {
            Dictionary<string, object> answer;
            try
            {
                using (WebResponse r = e.Response) using (Stream s = r.GetResponseStream()) using (MemoryStream ms = new MemoryStream())
                {
                    Http.Copy(s, ms, 65536);
                    answer = App.Obj(App.Utf.GetString(ms.ToArray()));
                }
            }
            catch (Exception) { answer = new Dictionary<string, object>(); }
            if (answer.Str("message") == "") throw;
            return answer;
        }
    }

    internal static bool Confirmed(Dictionary<string, object> answer)
    {
        return answer.Str("status") == "active" && answer.Str("edition") == App.Edition && Current(answer);
    }

    internal static bool Current(IDictionary<string, object> values)
    {
        DateTimeOffset until;
        return DateTimeOffset.TryParse(values.Str("expires"), CultureInfo.InvariantCulture, DateTimeStyles.None, out until) && until > DateTimeOffset.UtcNow;
    }

    internal static string Refusal(Dictionary<string, object> answer)
    {
        return answer.Str("message") != "" ? answer.Str("message") : "Il server licenze non ha confermato la licenza.";
    }
}
