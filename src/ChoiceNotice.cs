using System;
using System.Drawing;
using System.Windows.Forms;

// Avviso con due scelte, nello stile di MailPopup: la scelta positiva esegue l’azione e chiude, l’altra chiude.
// Con closeAfterDelay l’avviso si chiude da solo dopo un po’ (nuova versione); le offerte per le periferiche attendono la risposta.
sealed class ChoiceNotice : Form
{
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    readonly Font type, body;
    internal ChoiceNotice(string caption, string text, string accept, string decline, bool closeAfterDelay, Action action)
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; BackColor = Ink.Navy; Text = caption;
        type = Ink.Font(12, FontStyle.Bold); body = Ink.Font(10);
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        int width = Math.Min(420, area.Width - 12);
        var heading = new Label { Font = type, ForeColor = Color.White, Text = caption, AutoSize = true,
            MaximumSize = new Size(width - 36, 0), Location = new Point(16, 12) };
        var message = new Label { Font = body, ForeColor = Color.White, Text = text, AutoSize = true,
            MaximumSize = new Size(width - 36, 0), Location = new Point(16, heading.Bottom + 5) };
        Controls.Add(heading); Controls.Add(message); message.Top = heading.Bottom + 5;
        var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            BackColor = Ink.Navy, Location = new Point(14, message.Bottom + 10) };
        row.Controls.Add(new ActionButton(accept, delegate { Close(); action(); }, true));
        row.Controls.Add(new ActionButton(decline, Close));
        Controls.Add(row);
        ClientSize = new Size(width, row.Bottom + 12);
        Controls.Add(new Panel { Width = 4, Dock = DockStyle.Left, BackColor = Ink.Gold });
        Location = new Point(area.Right - Width - 10, area.Bottom - Height - 10);
        if (closeAfterDelay) { timer.Interval = 30000; timer.Tick += delegate { Close(); }; Shown += delegate { timer.Start(); }; }
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override void Dispose(bool disposing)
    {
        if (disposing) { timer.Dispose(); type.Dispose(); body.Dispose(); }
        base.Dispose(disposing);
    }
}
