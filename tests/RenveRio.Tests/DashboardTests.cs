using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class DashboardTests
{
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    static void Pump(Func<bool> done)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 20000; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(done());
    }
    static object Field(object owner, string name) { return owner.GetType().GetField(name, Hidden).GetValue(owner); }
    static void Click(CanvasView canvas, string key)
    {
        var r = canvas.Scaled(key);
        typeof(Control).GetMethod("OnMouseClick", Hidden).Invoke(canvas, new object[] { new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0) });
    }
    static void Press(Control root, string text)
    {
        Control button = root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(d => new[] { d }.Concat(d.Controls.Cast<Control>()))))
            .First(c => c is ActionButton && c.Text == text);
        ((Button)button).PerformClick();
    }

    [Fact]
    public void StartOpensTheDashboardAtLicenzaAndASecondStartShowsTheFirst()
    {
        MethodInfo main = typeof(Dashboard).Assembly.EntryPoint;
        int second = -1; Dashboard window = null;
        EventHandler idle = null;
        idle = delegate
        {
            window = Application.OpenForms.OfType<Dashboard>().FirstOrDefault();
            if (window == null || !window.Visible) return;
            Application.Idle -= idle;
            Assert.Equal("Licenza", Field(window, "page"));
            window.Hide();
            second = (int)main.Invoke(null, new object[] { new string[0] });
            Pump(() => window.Visible);
            window.GetType().GetField("exiting", Hidden).SetValue(window, true);
            window.Close();
        };
        Application.Idle += idle;
        Assert.Equal(0, (int)main.Invoke(null, new object[] { new string[0] }));
        Assert.Equal(0, second);
    }

    [Fact]
    public void CanvasShowsTheOverviewAndItsEntriesOpenTheirPagesBehindTheGate()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using (var window = new Dashboard(false, new EventWaitHandle(false, EventResetMode.AutoReset)))
        {
            window.Show(); Application.DoEvents();
            var canvas = (CanvasView)Field(window, "canvas");
            Click(canvas, "home");
            Assert.Equal("Panoramica", canvas.Page);
            Assert.Equal("Attiva la prova o la licenza", canvas.State);
            Assert.False(canvas.Licensed);
            Assert.Equal("Nessuna scansione eseguita", canvas.Report);
            Click(canvas, "reportHit"); Assert.Equal("Attività", canvas.Page);
            Click(canvas, "home"); Click(canvas, "licenseHit"); Assert.Equal("Licenza", canvas.Page);
            Click(canvas, "update"); Assert.Equal("Aggiornamenti", canvas.Page);
            Click(canvas, "scans"); Assert.Equal("Licenza", canvas.Page);
            Click(canvas, "check"); Assert.Equal("Licenza", canvas.Page);
            Click(canvas, "close"); Assert.False(window.Visible);
            window.GetType().GetMethod("Open", Hidden).Invoke(window, new object[] { "Controllo posta" });
            Assert.Equal("Licenza", canvas.Page);
        }
    }

    [Fact]
    public void MailCheckPageReachesMailScan()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using (var window = new Dashboard(false, new EventWaitHandle(false, EventResetMode.AutoReset)))
        {
            window.Show(); Application.DoEvents();
            var pages = (FlowLayoutPanel)Field(window, "pages");
            window.GetType().GetMethod("MailCheckPage", Hidden).Invoke(window, null);
            Press(pages, "Posta Outlook");
            Pump(() => Field(window, "cancel") == null && ((string)Field(window, "report")).Length > 0);
            Assert.Equal("Riattiva la protezione prima della scansione.", Field(window, "report"));
        }
    }

    [Fact]
    public void ChoiceNoticeAcceptRunsTheActionAndDeclineOnlyCloses()
    {
        int runs = 0;
        foreach (string choice in new[] { "Sì", "No" })
        {
            var notice = new ChoiceNotice("Periferica dati collegata", "Chiavetta", "Sì", "No", false, () => runs++);
            notice.Show(); Application.DoEvents();
            Press(notice, choice); Application.DoEvents();
            Assert.True(notice.IsDisposed);
        }
        Assert.Equal(1, runs);
    }

    [Fact]
    public void MonitorWritesItsHeartbeatUnderTheNamesTheDashboardReads()
    {
        string beat = Path.Combine(App.Data, "monitor-heartbeat-BASE.json");
        if (File.Exists(beat)) File.Delete(beat);
        using (Process monitor = Process.Start(new ProcessStartInfo(App.Exe, "--monitor") { UseShellExecute = false }))
        {
            try { Pump(() => File.Exists(beat)); }
            finally { monitor.Kill(); monitor.WaitForExit(); }
        }
        var heartbeat = App.Load(beat);
        Assert.True(DateTimeOffset.UtcNow - DateTimeOffset.Parse(App.Str(heartbeat, "utc")) < TimeSpan.FromSeconds(30));
        Assert.Equal(typeof(Dashboard).Assembly.GetName().Version.ToString(3), App.Str(heartbeat, "version"));
    }
}
