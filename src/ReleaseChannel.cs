using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class ReleaseChannel
{
    internal const string Origin = "https://updates.example";
    internal Version Version;
    internal int Size;
    internal string Digest;
    internal bool IsNewer
    {
        get { return Version > typeof(ReleaseChannel).Assembly.GetName().Version; }
    }

    internal static ReleaseChannel Latest()
    {
        return Parse(Http.JsonRequest(Origin + "/stable/BASE.json", null));
    }

    internal static ReleaseChannel Parse(string json)
    {
        var fields = App.Obj(json);
        string edition = App.Str(fields, "edition");
        string text = App.Str(fields, "version");
        string digest = App.Str(fields, "sha256");
        string sizeText = App.Str(fields, "size");
        Version version;
        int size;
        if (edition != "BASE" || !Version.TryParse(text, out version) || version.Revision < 0 ||
            version.ToString(4) != text || !Int32.TryParse(sizeText, NumberStyles.None,
            CultureInfo.InvariantCulture, out size) || size.ToString(CultureInfo.InvariantCulture) != sizeText || size <= 0 ||
            size > 134217728 || !Regex.IsMatch(digest, "\\A[0-9a-f]{64}\\z"))
            throw new InvalidDataException("Manifest della versione non valido per questa edizione.");
        string message = "RenveRio Security release v1\n" + edition + "\n" + text + "\n" +
            size + "\n" + digest + "\n";
        const string modulus = "yqPwMmbOAm6SM8CnKbxDOyF2z5UDqWGBqevlTI/duML5GPzzvNpQwykgSzTltJlauyF7MMhW4H/hz/sHZpeZkd2259ifElA+DzoFtEBsTD3cGkLhxuIif1x19ogAqx1UxYBhjaVzEJiSToMEqa/2JdlhWVzkjRZBsVOf/wtX+EPzMYbpnn/w6TBYKCqUsmma771aoNCTgIHLC7/1s7rtADFeRonFPxw6Qr+QtuVBW3gEEC6nXcW1OFHlu+k3/i/53kdB592YRidPDuy0RGKrsdzzIAncA2Z/0aonKibN/MdIqh6ucd1DlUspQiMTlwkFJWOuRCZoav7m1mfA1/UuyQti3iLAlgrSgTycSYIRZeag0Cqxx2jPNlw/zkYXnhiSZDnWUi1+zOKje2BCPO/Uzt05lhz5EExLFYQnavK7hgS7+J6U6fUSXaeNmGydUF9uVxFk16KxJQP0tPfxuM/nviBDqNWDg2XkZnlawW/83pwSZAoKpFaAgRTvgWh/ELoZ";
        const string exponent = "AQAB";
        using (RSA rsa = RSA.Create())
        {
            rsa.ImportParameters(new RSAParameters {
                Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(App.Str(fields, "signature")),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("Firma del manifest RenveRio non valida.");
        }
        return new ReleaseChannel { Version = version, Size = size, Digest = digest };
    }

    internal string Url
    {
        get { return Origin + "/releases/" + Version.ToString(4) + "/BASE.exe"; }
    }

    internal void VerifyPackage(string file)
    {
        if (new FileInfo(file).Length != Size || !App.Hash(file).Equals(Digest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Verifica del pacchetto non riuscita.");
        var info = FileVersionInfo.GetVersionInfo(file);
        if (info.ProductName != App.Name || new Version(info.FileVersion) != Version)
            throw new InvalidDataException("Prodotto, edizione o versione del pacchetto errati.");
    }

    internal static string StatusFile
    {
        get { return Path.Combine(App.Folder, "aggiornamento-programma.txt"); }
    }

    internal static void FetchAndApply()
    {
        if (!String.Equals(App.Folder, Provision.InstallDir, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Occorre la copia installata.");
        using (var lock1 = new FileStream(Path.Combine(App.Folder, ".programma-download.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            ReleaseChannel latest = Latest();
            if (!latest.IsNewer)
            {
                App.Save(StatusFile, "Programma aggiornato · " + latest.Version + " · " + DateTime.Now.ToString("g"));
                return;
            }
            string store = Path.Combine(App.Folder, "PacchettiProgramma");
            Directory.CreateDirectory(store);
            string package = Path.Combine(store, latest.Version.ToString(4) + "-" + latest.Digest + ".exe");
            if (!File.Exists(package))
            {
                string part = Path.Combine(store, Guid.NewGuid().ToString("N") + ".part");
                try
                {
                    Http.Download(latest.Url, part, latest.Size, false);
                    latest.VerifyPackage(part);
                    File.Move(part, package);
                }
                finally { if (File.Exists(part)) File.Delete(part); }
            }
            latest.VerifyPackage(package);
            App.Save(StatusFile, "Versione " + latest.Version + " scaricata. L’aggiornamento avviene quando la dashboard è chiusa e le operazioni sono terminate.");
            using (var started = Process.Start(App.Hidden(package, "/S /TNUPDATE"))) { }
        }
    }
}
