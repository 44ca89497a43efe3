using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class LicenseTests
{
    // The Licenza and Aggiornamenti pages' jobs against the stand-in for RenveRio's two servers (stubs/RenveRioServer).
    [Fact]
    public void LicensePageAgainstStandIn()
    {
        string folder = Path.Combine(App.Profile, "firme-stand-in");
        Directory.CreateDirectory(folder);
        string sample = Path.Combine(folder, "campione.exe");
        File.WriteAllText(sample, "Campione per le firme aggiuntive, non dannoso.\n");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener server = RenveRioServer.Program.Start(port);
        new Thread(() => RenveRioServer.Program.Serve(server, folder)) { IsBackground = true }.Start();
        try
        {
            string address = "http://127.0.0.1:" + port;
            var license = new License();
            license.Addresses(address, address);
            Assert.Contains("16 cifre", Assert.Throws<InvalidOperationException>(() => license.Call(true, "")).Message);
            Assert.Contains("16 cifre", Assert.Throws<InvalidOperationException>(() => license.Call(true, "12345")).Message);
            Assert.Equal(RenveRioServer.Program.Refusal, Assert.Throws<InvalidOperationException>(() => license.Call(true, "1234567890123456")).Message);
            Assert.False(license.Active);
            Assert.Contains("Nessuna licenza attiva", license.Receipt(true));
            Assert.Contains("Nessuna licenza attiva", File.ReadAllText(Path.Combine(App.Profile, "conferma-attivazione.html")));

            Assert.Contains("1 impronte", new License().Extra());
            Assert.Contains("Hash presente nelle definizioni aggiuntive", Scanning.Inspect(sample, Scanning.Hashes(App.Profile)));
            Assert.True(App.Paused());
        }
        finally { server.Close(); }
    }

    [Fact]
    public void ActiveNeedsConfirmationAndFutureExpiry()
    {
        var license = new License();
        license.Values["expires"] = DateTimeOffset.UtcNow.AddDays(30).ToString("o");
        Assert.False(license.Active);
        license.Values["license_confirmation"] = "RR-PROVA";
        Assert.True(license.Active);
        license.Values["expires"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o");
        Assert.False(license.Active);
        license.Values["expires"] = "mai";
        Assert.False(license.Active);
    }

    [Fact]
    public void AddressesSurviveRestartAndDefaultToLicenceServer()
    {
        new License().Addresses(" ", "");
        Assert.Equal(TrialAccess.Origin, App.Str(new License().Values, "license_server"));
        new License().Addresses("http://127.0.0.1:9/ ", " http://127.0.0.1:10/");
        var again = new License();
        Assert.Equal("http://127.0.0.1:9/", App.Str(again.Values, "license_server"));
        Assert.Equal("http://127.0.0.1:10/", App.Str(again.Values, "update_server"));
    }

    // The service trusts only RenveRio's licence server, which does not resolve here.
    [Fact]
    public void ServiceGrantUnreachableKeepsNothing()
    {
        Assert.Throws<WebException>(() => LicenseAccess.AcceptGrant("concessione", "utente"));
        Assert.False(LicenseAccess.PaidAllowed);
        LicenseAccess.RefreshService();
        Assert.False(LicenseAccess.PaidAllowed);
    }
}
