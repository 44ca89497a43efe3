using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class WebModuleTests
{
    // Dashboard.WebModule extracts the program's own resource RenveRio.Web.zip into the profile, flat and per version:
    // the page, and the extension whose manifest names as content script the same file the page loads.
    [Fact]
    public void ExtractsPageAndExtensionSharingOneScript()
    {
        var module = typeof(Dashboard).GetMethod("WebModule", BindingFlags.NonPublic | BindingFlags.Static);
        string folder = (string)module.Invoke(null, null);
        Assert.Equal(Path.Combine(App.Profile, "ProtezioneWeb", typeof(Dashboard).Assembly.GetName().Version.ToString()), folder);

        var manifest = App.Load(Path.Combine(folder, "manifest.json"));
        Assert.Equal("3", manifest.Str("manifest_version"));
        var content = (System.Collections.Generic.IDictionary<string, object>)App.Items(manifest["content_scripts"]).Single();
        Assert.Equal("<all_urls>", App.Items(content["matches"]).Single());
        string script = (string)App.Items(content["js"]).Single();

        Assert.Contains("function indicatori(", File.ReadAllText(Path.Combine(folder, script)));
        Assert.Contains("<script src=\"" + script + "\"></script>", File.ReadAllText(Path.Combine(folder, "check.html")));
    }
}
