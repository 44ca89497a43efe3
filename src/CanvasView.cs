using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// PLACEHOLDER (skeleton): replaced by the real implementation.
sealed class CanvasView : Control
{
    internal readonly Dictionary<string, int[]> LayoutMap = new Dictionary<string, int[]> { { "size", new[] { 1180, 720 } }, { "details", new[] { 232, 56, 932, 648 } } };
    internal Action<string> SelectItem;
    internal Action DragTitle;
    internal bool Active, Licensed;
    internal string State = "", Definitions = "", LicenseText = "", Report = "", Page = "Panoramica";
    internal CanvasView() { Dock = DockStyle.Fill; }
    internal Rectangle Scaled(string name) { int[] r = LayoutMap[name]; int[] s = LayoutMap["size"]; return new Rectangle(r[0] * Width / s[0], r[1] * Height / s[1], r[2] * Width / s[0], r[3] * Height / s[1]); }
}
