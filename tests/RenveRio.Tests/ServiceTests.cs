using System;
using System.IO;
using System.Reflection;
using Xunit;

public class ServiceTests
{
    // SecurityService's command channel: pause and resume kept in DatiServizio, the licence hand-over confirmed with the server.
    [Fact]
    public void CommandsKeepThePauseAndTheLicenceNeedsTheServer()
    {
        var service = new SecurityService();
        MethodInfo handle = typeof(SecurityService).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Instance);
        Func<string, string> send = command => (string)handle.Invoke(service, new object[] { command, null });
        string pause = Path.Combine(App.Data, "pausa.txt");
        Directory.CreateDirectory(App.Data);
        try
        {
            Assert.Equal("ERR Durata non valida.", send("pause:0"));
            Assert.Equal("OK Impostazione salvata.", send("pause:15"));
            Assert.True(DateTimeOffset.Parse(App.Read(pause)) > DateTimeOffset.UtcNow.AddMinutes(14));
            Assert.Equal("OK Impostazione salvata.", send("resume"));
            Assert.Equal("off", App.Read(pause));
            Assert.StartsWith("ERR La verifica della licenza", send("license:prova"));
            Assert.False(LicenseAccess.PaidAllowed);
        }
        finally { File.Delete(pause); }
    }
}
