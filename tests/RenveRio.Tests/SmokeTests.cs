using System.IO;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void EngineFolderIsReal()
    {
        TestEngine.Install();
        Assert.True(File.Exists(Path.Combine(TestEngine.Database, "test.hdb")));
        Assert.Contains(System.Environment.GetEnvironmentVariable("XDG_DATA_HOME"), App.Profile);
    }
}
