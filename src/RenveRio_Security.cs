using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
internal sealed class Card : FlowLayoutPanel {
 internal Card(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);AutoSize=true;AutoSizeMode=AutoSizeMode.GrowAndShrink;FlowDirection=FlowDirection.TopDown;WrapContents=false;Padding=new Padding(18,12,18,12);Margin=new Padding(0,2,0,9);BackColor=Ink.Paper;}
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Graphics g=e.Graphics;g.Clear(Ink.Pale);g.SmoothingMode=SmoothingMode.AntiAlias;Rectangle r=new Rectangle(1,1,Math.Max(2,Width-4),Math.Max(2,Height-5));using(GraphicsPath shadow=Ink.Round(new Rectangle(r.X,r.Y+2,r.Width,r.Height),20))using(SolidBrush sb=new SolidBrush(Color.FromArgb(226,233,242)))g.FillPath(sb,shadow);using(GraphicsPath p=Ink.Round(r,20))using(SolidBrush b=new SolidBrush(Ink.Paper))using(Pen pen=new Pen(Ink.Line)){g.FillPath(b,p);g.DrawPath(pen,p);}}
}
internal sealed class InputFrame : Panel {
 internal readonly TextBox Editor;private readonly bool multiline;
 internal InputFrame(string caption,Font font,bool report){multiline=report;Height=report?118:Math.Max(40,font.Height+18);Width=240;Margin=new Padding(0,0,0,5);TabStop=false;BackColor=Ink.Paper;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer,true);
  Editor=new TextBox{AccessibleName=caption,Font=font,ForeColor=Ink.Navy,BackColor=Color.White,BorderStyle=BorderStyle.None,Multiline=report,ReadOnly=report,ScrollBars=report?ScrollBars.Vertical:ScrollBars.None};Controls.Add(Editor);
  Editor.GotFocus+=delegate{Invalidate();};Editor.LostFocus+=delegate{Invalidate();};Click+=delegate{Editor.Focus();};LayoutEditor();}
 private void LayoutEditor(){if(Editor==null)return;int x=11;int h=multiline?Math.Max(10,Height-16):Editor.PreferredHeight;Editor.SetBounds(x,(Height-h)/2,Math.Max(12,Width-x*2),h);}
 protected override void OnResize(EventArgs e){base.OnResize(e);LayoutEditor();}
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(Parent==null?Ink.Paper:Parent.BackColor);using(GraphicsPath p=Ink.Round(new Rectangle(2,2,Math.Max(3,Width-5),Math.Max(3,Height-5)),18))using(Pen pen=new Pen(Editor.Focused?Ink.Gold:Color.FromArgb(107,131,157),Editor.Focused?2f:1.2f)){g.FillPath(Brushes.White,p);g.DrawPath(pen,p);}}
}
