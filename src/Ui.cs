/*
 * Custom-painted WinForms controls for a dark, gold-accented launcher window: a hoverable rounded
 * button, a numeric rating with five stars that can be partly filled, a decorative control, a
 * rounded pill panel and a small update-progress dialog. The painted controls turn on double
 * buffering and user painting, and draw their rounded shapes through Art.Round and Art.FillRound.
 * UpdForm is built with a version string and then updated through SetPct.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalnoLix {
public class RoundButton : Control {
    /// <summary>
    /// True picks the gold gradient with near-black text. False picks a dark fill with white text
    /// and a grey outline, which turns gold on hover.
    /// </summary>
    public bool GoldFill = false;
    bool hover = false;
    public int Radius = 16;
    public string Icon = "";
    public RoundButton() {
        SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.SupportsTransparentBackColor,true);
        Cursor = Cursors.Hand;
    }
    protected override void OnPaint(PaintEventArgs e) {
        var g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
        // The rectangle is inset one pixel on each side so the 1.4-pixel outline is not cut off at
        // the control's edge.
        var r=new Rectangle(1,1,Width-2,Height-2);
        if(GoldFill){
            // Hover brightens both gradient stops. At 90 degrees the gradient runs from top to
            // bottom.
            Color c1=hover?Color.FromArgb(255,228,80):Color.FromArgb(255,200,0),c2=hover?Color.FromArgb(255,196,0):Color.FromArgb(244,180,0);
            using(var lb=new LinearGradientBrush(r,c1,c2,90f))Art.FillRound(g,r,Radius,lb);
            Art.Glow(g,r,Radius,Color.FromArgb(255,212,0));
            using(var p=new Pen(Color.FromArgb(120,255,235,120),1.4f))using(var path=Art.Round(r,Radius))g.DrawPath(p,path);
        } else {
            using(var b=new SolidBrush(hover?Color.FromArgb(34,34,42):Color.FromArgb(21,21,27)))Art.FillRound(g,r,Radius,b);
            using(var p=new Pen(hover?Color.FromArgb(160,255,212,0):Color.FromArgb(70,70,80),1.4f))using(var path=Art.Round(r,Radius))g.DrawPath(p,path);
        }
        Color tc=GoldFill?Color.FromArgb(20,20,24):Color.White;
        // Text starts 18 pixels from the left. With an icon, the icon gets a 34-pixel box at x=18,
        // and the text moves to x=56.
        int x=18;
        if(!String.IsNullOrEmpty(Icon)){
            using(var f=new Font("Segoe UI Emoji",Font.Size*0.9f))TextRenderer.DrawText(g,Icon,f,new Rectangle(x,0,34,Height),tc,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            x+=38;
        }
        TextRenderer.DrawText(g,Text,Font,new Rectangle(x,0,Width-x-8,Height),tc,TextFormatFlags.VerticalCenter);
    }
    protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
}

public class RatingLabel : Control {
    public double Value = 4.8;
    public RatingLabel() {
        SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.SupportsTransparentBackColor,true);
    }
    static void Star(Graphics g,float cx,float cy,float r,Brush b){
        PointF[] pts=new PointF[10];
        // The ten points are 36 degrees apart, starting straight up. They alternate between the
        // outer radius and 0.45 of it, which gives a five-pointed star.
        for(int i=0;i<10;i++){double a=-Math.PI/2+i*Math.PI/5;float rr=i%2==0?r:r*0.45f;pts[i]=new PointF(cx+(float)Math.Cos(a)*rr,cy+(float)Math.Sin(a)*rr);}
        g.FillPolygon(b,pts);
    }
    protected override void OnPaint(PaintEventArgs e) {
        var g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
        using(var f=new Font("Segoe UI",12F,FontStyle.Bold))TextRenderer.DrawText(g,Value.ToString("0.0"),f,new Rectangle(0,0,34,Height),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
        // Each star's outer radius is 28% of the height, and star centres are 2.1 radii apart. The
        // stars start after the 34-pixel number box plus a 6-pixel gap. For example, at height 30
        // the radius is 8.4 and the first centre is at 48.4.
        int x=34+6; float rs=Height*0.28f;
        for(int i=0;i<5;i++){
            float cx=x+rs+i*(rs*2.1f); float cy=Height/2f;
            // Clamping Value-i to the range 0 to 1 decides each star's fill. For 4.8, stars 0 to 3
            // get 1 and are drawn full, and star 4 gets 0.8 and is drawn partly filled.
            double frac=Math.Max(0,Math.Min(1,Value-i));
            if(frac>=1) using(var b=new SolidBrush(Color.FromArgb(255,212,0)))Star(g,cx,cy,rs,b);
            else if(frac<=0) using(var b=new SolidBrush(Color.FromArgb(60,80,80,90)))Star(g,cx,cy,rs,b);
            else {
                // Clipping to the left part of the star's bounding box, 2*rs*frac wide, fills that
                // share of the star in gold. ResetClip must follow, or the stars drawn after it
                // would stay clipped.
                RectangleF clip=new RectangleF(cx-rs,cy-rs,rs*2*(float)frac,rs*2);
                g.SetClip(clip); using(var b=new SolidBrush(Color.FromArgb(255,212,0)))Star(g,cx,cy,rs,b); g.ResetClip();
                using(var p=new Pen(Color.FromArgb(120,255,212,0),1.4f)){
                    using(var path=new GraphicsPath()){ PointF[] pts=new PointF[10];
                        // The outline uses the same ten points as Star, so the edge of the partly
                        // filled star stays visible.
                        for(int k=0;k<10;k++){double a=-Math.PI/2+k*Math.PI/5;float rr=k%2==0?rs:rs*0.45f;pts[k]=new PointF(cx+(float)Math.Cos(a)*rr,cy+(float)Math.Sin(a)*rr);}
                        path.AddPolygon(pts);
                        g.DrawPath(p,path);
                    }
                }
            }
        }
    }
}

public class DecorCoconut : Control {
    public int OffsetX = 40;
    public DecorCoconut() { SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.SupportsTransparentBackColor,true); BackColor=Color.Transparent; }
    protected override void OnPaint(PaintEventArgs e) {
        // The drawing area is shifted right by OffsetX and up by 30 and is larger than the
        // control, so only part of the drawing shows inside the bounds.
        Art.DrawCoconut(e.Graphics, new Rectangle(OffsetX,-30,Width+OffsetX+60,Height+60), true, 225);
    }
}

// Rounded pill background
public class StatusPill : Panel {
    public StatusPill() { SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.SupportsTransparentBackColor,true); BackColor=Color.Transparent; }
    protected override void OnPaint(PaintEventArgs e) {
        var g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
        var r=new Rectangle(1,1,Width-2,Height-2);
        // A corner radius of half the height makes both ends fully round.
        using(var b=new SolidBrush(Color.FromArgb(19,19,24)))Art.FillRound(g,r,Height/2,b);
        using(var pn=new Pen(Color.FromArgb(90,255,212,0),1.4f))using(var path=Art.Round(r,Height/2))g.DrawPath(pn,path);
    }
}

// Update window
public class UpdForm : Form {
    Label text; ProgressBar pb;
    public UpdForm(string ver) {
        Text="Solnoria Gaming Launcher — обновление"; Size=new Size(460,150);
        StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false;
        TopMost=true; BackColor=Color.FromArgb(13,13,17);
        var l=new Label{Text="Обновление лаунчера до v"+ver,ForeColor=Color.White,Font=new Font("Segoe UI",12,FontStyle.Bold),Location=new Point(24,22),Size=new Size(400,30)};Controls.Add(l);
        text=new Label{Text="Подготовка...",ForeColor=Color.FromArgb(180,180,190),Font=new Font("Segoe UI",9.5f),Location=new Point(24,56),Size=new Size(400,24)};Controls.Add(text);
        pb=new ProgressBar{Location=new Point(24,88),Size=new Size(410,12),Style=ProgressBarStyle.Continuous};Controls.Add(pb);
    }
    /// <summary>
    /// The percentage is clamped to 0 to 100 to fit the ProgressBar's default range. Any exception
    /// from setting the text or the value is ignored.
    /// </summary>
    public void SetPct(int pct,string msg){ try{ text.Text=msg; pb.Value=Math.Max(0,Math.Min(100,pct)); }catch{} }
}
}
