using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Colori, caratteri e forme arrotondate condivisi (navy/gold).
static class Ink {
    internal static Color Navy = Color.FromArgb(14, 40, 73);
    internal static Color Dark = Color.FromArgb(10, 32, 62);
    internal static Color Gold = Color.FromArgb(192, 145, 66);
    internal static Color Pale = Color.FromArgb(240, 245, 251);
    internal static Color Paper = Color.White;
    internal static Color Line = Color.FromArgb(209, 220, 233);
    internal static Color Text = Color.FromArgb(47, 68, 92);
    internal static Font Font(float size, FontStyle style = FontStyle.Regular) {
        return new Font("Segoe UI", size, style, GraphicsUnit.Point);
    }
    internal static GraphicsPath Round(RectangleF r, float k) {
        var p = new GraphicsPath(); k = Math.Min(k, Math.Min(r.Width, r.Height));
        p.AddArc(r.X, r.Y, k, k, 180, 90); p.AddArc(r.Right - k, r.Y, k, k, 270, 90);
        p.AddArc(r.Right - k, r.Bottom - k, k, k, 0, 90);
        p.AddArc(r.X, r.Bottom - k, k, k, 90, 90); p.CloseFigure(); return p;
    }
}
sealed class ActionButton : Button {
    readonly bool primary; bool over;
    internal ActionButton(string text, Action action, bool main = false) {
        primary = main; Text = text; AccessibleName = text;
        Font = Ink.Font(10, main ? FontStyle.Bold : FontStyle.Regular);
        Cursor = Cursors.Hand; AutoSize = false; Height = 40;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Width = Math.Max(108, TextRenderer.MeasureText(text, Font).Width + 32);
        Margin = new Padding(0, 4, 8, 4);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; UseVisualStyleBackColor = false;
        Click += delegate { action(); };
    }
    protected override void OnMouseEnter(EventArgs e) { over = true; base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { over = false; base.OnMouseLeave(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; g.Clear(Parent == null ? Ink.Paper : Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(2, 2, Math.Max(3, Width - 5), Math.Max(3, Height - 5));
        bool accent = Enabled && (over || (Focused && ShowFocusCues));
        var top = primary ? Color.FromArgb(251, 218, 147) : Color.FromArgb(41, 74, 113);
        var bottom = primary ? Color.FromArgb(229, 178, 83) : Ink.Navy;
        if (accent) { top = primary ? Color.FromArgb(255, 232, 179) : Color.FromArgb(54, 91, 135); }
        using (var path = Ink.Round(r, 18))
        using (var brush = new LinearGradientBrush(r, top, bottom, 90F))
        using (var border = new Pen(accent ? Ink.Gold : (primary ? Ink.Gold : Ink.Navy), accent ? 2F : 1F)) {
            g.FillPath(brush, path); g.DrawPath(border, path);
            if (Focused && ShowFocusCues) {
                var focus = r; focus.Inflate(-3, -3);
                using (var fp = Ink.Round(focus, 12)) using (var fpen = new Pen(primary ? Ink.Navy : Color.White))
                g.DrawPath(fpen, fp);
            }
        }
        TextRenderer.DrawText(g, Text, Font, r, !Enabled ? SystemColors.GrayText
            : (primary ? Ink.Dark : Color.White), TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
