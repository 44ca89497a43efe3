// RenveRio Security BASE · protezione web.
// Indicatori di phishing in un indirizzo. Lo stesso file serve check.html (caricato con <script src>)
// e l'estensione di collaudo (content script in tutte le pagine e i frame, webmail comprese).

// Marchi imitati spesso e i loro domini veri.
var MARCHI = {
    paypal: ["paypal.com", "paypal.me"],
    poste: ["poste.it", "posteitaliane.it"],
    amazon: ["amazon.it", "amazon.com"],
    apple: ["apple.com"],
    microsoft: ["microsoft.com", "microsoftonline.com"],
    netflix: ["netflix.com"],
    intesasanpaolo: ["intesasanpaolo.com"],
    unicredit: ["unicredit.it"]
};
var PAROLE_RISERVATE = /\b(log-?in|sign-?in|accedi|password|passwd|credenziali|pagamento|payment|checkout|carta-?di-?credito|credit-?card)/i;

// Restituisce i motivi trovati (elenco vuoto se nessuno) oppure null se l'indirizzo non è valido.
function indicatori(indirizzo) {
    var url;
    try { url = new URL(String(indirizzo).trim()); } catch (e) { return null; }
    var motivi = [];
    var host = url.hostname.toLowerCase();
    if (url.protocol === "data:" || url.protocol === "javascript:")
        motivi.push("Usa lo schema " + url.protocol + " che non apre un sito ma contiene direttamente codice o contenuti.");
    if (/^\d+\.\d+\.\d+\.\d+$/.test(host) || host.charAt(0) === "[")
        motivi.push("Il sito è indicato con un indirizzo IP (" + host + ") invece che con un nome.");
    if (host.split(".").some(function (parte) { return parte.indexOf("xn--") === 0; }))
        motivi.push("Il nome del sito usa caratteri internazionali (punycode xn--) che possono imitare un nome noto.");
    if (url.username || url.password)
        motivi.push("L’indirizzo contiene credenziali o una parte prima di «@» (" + url.username + "): il sito vero è " + host + ".");
    Object.keys(MARCHI).forEach(function (marchio) {
        var domini = MARCHI[marchio];
        var vero = domini.some(function (d) { return host === d || host.endsWith("." + d); });
        if (host.indexOf(marchio) >= 0 && !vero)
            motivi.push("Il nome del sito contiene «" + marchio + "» ma non è un dominio di quel marchio (" + domini.join(", ") + ").");
    });
    if (host.split(".").length > 4)
        motivi.push("Il nome del sito ha molti sottodomini (" + host + "): conta solo la parte finale.");
    if (url.protocol === "http:" && PAROLE_RISERVATE.test(url.href))
        motivi.push("La pagina chiede accesso, password o pagamento ma non usa una connessione protetta (http invece di https).");
    if (url.href.length > 200)
        motivi.push("L’indirizzo è molto lungo (" + url.href.length + " caratteri): può nascondere la destinazione vera.");
    var codificati = (url.href.match(/%[0-9a-f]{2}/gi) || []).length;
    if (codificati > 10)
        motivi.push("L’indirizzo contiene molti caratteri codificati con % (" + codificati + "): può nascondere la destinazione vera.");
    return motivi;
}

// Come content script dell'estensione (solo lì esiste chrome.runtime.id): controlla l'indirizzo della pagina
// al caricamento e i link che l'utente clicca, e avvisa con una striscia rossa in cima alla pagina.
// Un link segnalato non si apre al primo clic; dopo l’avviso, un secondo clic sullo stesso link lo apre.
if (typeof chrome !== "undefined" && chrome.runtime && chrome.runtime.id) {
    var avvisa = function (titolo, indirizzo, motivi) {
        var vecchia = document.getElementById("renverio-avviso");
        if (vecchia) vecchia.remove();
        var striscia = document.createElement("div");
        striscia.id = "renverio-avviso";
        striscia.style.cssText = "position:fixed;top:0;left:0;right:0;z-index:2147483647;background:#b00020;color:#fff;" +
            "font:15px/1.4 sans-serif;padding:10px 16px;text-align:left";
        var testa = document.createElement("strong");
        testa.textContent = "RenveRio Security BASE · " + titolo;
        var dove = document.createElement("div");
        dove.textContent = indirizzo;
        dove.style.wordBreak = "break-all";
        var elenco = document.createElement("ul");
        motivi.forEach(function (motivo) {
            var voce = document.createElement("li");
            voce.textContent = motivo;
            elenco.appendChild(voce);
        });
        var chiudi = document.createElement("button");
        chiudi.textContent = "Chiudi";
        chiudi.onclick = function () { striscia.remove(); };
        striscia.append(testa, dove, elenco, chiudi);
        document.documentElement.appendChild(striscia);
    };

    var pagina = indicatori(location.href);
    if (pagina && pagina.length)
        avvisa("Questa pagina ha indicatori di phishing.", location.href, pagina);

    // I link javascript: sono pulsanti della pagina, non aprono un indirizzo: restano fuori dal controllo dei clic.
    document.addEventListener("click", function (evento) {
        var link = evento.target.closest ? evento.target.closest("a[href]") : null;
        if (!link || !/^(https?|data):/i.test(link.href) || link.dataset.renverio === "avvisato") return;
        var motivi = indicatori(link.href);
        if (!motivi || !motivi.length) return;
        evento.preventDefault();
        evento.stopPropagation();
        link.dataset.renverio = "avvisato";
        avvisa("Link con indicatori di phishing: non è stato aperto. Se sei sicuro, chiudi questo avviso e clicca di nuovo il link.", link.href, motivi);
    }, true);
}
