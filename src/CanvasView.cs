using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// Tela della dashboard senza bordi: barra del titolo, navigazione, scansione rapida e panoramica, disposte da layout.json.
sealed class CanvasView : Control
{
    static readonly string[][] Navigation = {
        new[] { "home", "Panoramica" }, new[] { "scans", "Scansioni" }, new[] { "activity", "Attività" },
        new[] { "license", "Licenza" }, new[] { "check", "Protezione" }, new[] { "update", "Aggiornamenti" } };
    static readonly string[] Buttons = { "minimize", "maximize", "close", "scan" }, Overview = { "status", "licenseHit", "reportHit" };
    internal readonly Dictionary<string, int[]> LayoutMap = App.Json().Deserialize<Dictionary<string, int[]>>(App.Read(Path.Combine(App.Folder, "layout.json")));
    readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
    readonly Font title = Ink.Font(12, FontStyle.Bold), text = Ink.Font(10.5f), caption = Ink.Font(11, FontStyle.Bold), large = Ink.Font(18, FontStyle.Bold);
    internal Action<string> SelectItem;
    internal Action DragTitle;
    internal bool Active, Licensed;
    internal string State = "", Definitions = "", LicenseText = "", Report = "", Page = "Panoramica";

    internal CanvasView()
    {
        Dock = DockStyle.Fill; BackColor = Ink.Pale;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        foreach (string name in new[] { "home.png", "status.png", "check.png", "license.png" })
            images[name] = Image.FromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(App.Folder, name))));
    }

    internal Rectangle Scaled(string name)
    {
        int[] r = LayoutMap[name], size = LayoutMap["size"];
        float x = (float)ClientSize.Width / size[0], y = (float)ClientSize.Height / size[1];
        return Rectangle.Round(new RectangleF(r[0] * x, r[1] * y, r[2] * x, r[3] * y));
    }

    string Hit(Point p)
    {
        IEnumerable<string> keys = Buttons.Concat(Navigation.Select(n => n[0]));
        if (Page == "Panoramica") keys = keys.Concat(Overview);
        return keys.FirstOrDefault(k => Scaled(k).Contains(p));
    }

    void Write(Graphics g, string value, Font font, Color color, Rectangle r, TextFormatFlags flags = TextFormatFlags.VerticalCenter)
    {
        TextRenderer.DrawText(g, value, font, r, color, flags | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    void Panel(Graphics g, string key, string image, string heading, string value, Color mark)
    {
        Rectangle r = Scaled(key);
        using (GraphicsPath p = Ink.Round(r, 20)) using (Pen pen = new Pen(Ink.Line)) { g.FillPath(Brushes.White, p); g.DrawPath(pen, p); }
        int left = r.X + 16;
        if (image != null) { Rectangle picture = Scaled(image); g.DrawImage(images[image], picture); left = picture.Right + 12; }
        using (SolidBrush dot = new SolidBrush(mark)) g.FillEllipse(dot, r.Right - 26, r.Y + 16, 10, 10);
        Write(g, heading, caption, Ink.Navy, new Rectangle(left, r.Y + 10, r.Right - left - 30, 28));
        Write(g, value, text, Ink.Text, new Rectangle(left, r.Y + 40, r.Right - left - 14, r.Height - 48), TextFormatFlags.Top);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Ink.Pale);
        Rectangle bar = Scaled("title"), menu = Scaled("menu");
        using (SolidBrush navy = new SolidBrush(Ink.Navy)) { g.FillRectangle(navy, bar); g.FillRectangle(navy, menu); }
        Write(g, App.Name, title, Color.White, new Rectangle(bar.X + 16, bar.Y, bar.Width / 2, bar.Height));
        string[] glyphs = { "–", "□", "✕" };
        for (int i = 0; i < 3; i++) Write(g, glyphs[i], title, Color.White, Scaled(Buttons[i]), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        using (SolidBrush gold = new SolidBrush(Ink.Gold))
        {
            foreach (string[] item in Navigation)
            {
                Rectangle r = Scaled(item[0]); bool current = Page == item[1];
                if (current) using (GraphicsPath p = Ink.Round(r, 18)) g.FillPath(gold, p);
                Write(g, item[1], caption, current ? Ink.Dark : Color.White, new Rectangle(r.X + 16, r.Y, r.Width - 16, r.Height));
            }
            Rectangle scan = Scaled("scan");
            using (GraphicsPath p = Ink.Round(scan, 22)) g.FillPath(gold, p);
            Write(g, "Scansione rapida", caption, Ink.Dark, scan, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        if (Page != "Panoramica") return;
        Rectangle home = Scaled("home.png");
        g.DrawImage(images["home.png"], home);
        Write(g, "Panoramica della protezione", large, Ink.Navy, new Rectangle(home.Right + 16, home.Y, Width - home.Right - 32, home.Height));
        Panel(g, "status", "status.png", "Monitor in tempo reale", State, Active ? Color.SeaGreen : Color.Silver);
        Panel(g, "definitions", "check.png", "Firme", Definitions, Definitions.StartsWith("●") ? Color.SeaGreen : Color.Silver);
        Panel(g, "licenseHit", "license.png", "Licenza", LicenseText, Licensed ? Color.SeaGreen : Color.OrangeRed);
        Panel(g, "reportHit", null, "Ultima scansione", Report, Ink.Gold);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && Hit(e.Location) == null && Scaled("title").Contains(e.Location) && DragTitle != null) DragTitle();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        string key = e.Button == MouseButtons.Left ? Hit(e.Location) : null;
        if (key != null && SelectItem != null) SelectItem(key);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = Hit(e.Location) == null ? Cursors.Default : Cursors.Hand;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { foreach (Image image in images.Values) image.Dispose(); title.Dispose(); text.Dispose(); caption.Dispose(); large.Dispose(); }
        base.Dispose(disposing);
    }
}
