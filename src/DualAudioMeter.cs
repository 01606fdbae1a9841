/*
 * Draws a compact horizontal audio level meter with a percentage readout and status marks.
 * SetReadings and SetAudioSamples store values under one lock and request a repaint. OnPaint
 * copies those values under the same lock and then draws the border, bar, ticks, label, percentage
 * and corner mark.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

public sealed class DualAudioMeter : Control {
 private double rxLevel;private bool rxAvailable, rxClipping, recordingActive, audioFresh;
 /// <summary>
 /// Guards every stored reading so that OnPaint never mixes values from two different setter calls.
 /// </summary>
 private readonly object sync=new object();
 public DualAudioMeter(){DoubleBuffered=true;BackColor=Color.FromArgb(8,12,16);ForeColor=Color.FromArgb(184,204,208);Cursor=Cursors.Hand;Font=new Font("Segoe UI Semibold",8.2f,FontStyle.Bold);SetStyle(ControlStyles.ResizeRedraw,true);}
 /// <summary>
 /// The level is clamped to 0..1 before storing, so 1.3 becomes 1 and -0.2 becomes 0. Invalidate is
 /// called outside the lock.
 /// </summary>
 public void SetReadings(double newRxLevel,bool isRxClipping,bool isRxAvailable,double newMicLevel,bool isMicActive,bool isRecordingActive){lock(sync){rxLevel=Math.Max(0,Math.Min(1,newRxLevel));rxAvailable=isRxAvailable;rxClipping=isRxClipping;recordingActive=isRecordingActive;}Invalidate();}
 public void SetAudioSamples(short[] samples,int rate,bool fresh){lock(sync){audioFresh=fresh;}Invalidate();}

 public void SetTxIndicators(int alcRaw,int compRaw,int pwrRaw){}

 protected override void OnPaint(PaintEventArgs e){
  base.OnPaint(e);Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(BackColor);
  // The drawing below uses only these local copies, so the lock is held just long enough to read
  // the fields.
  double rx;bool avail,clip,rec,fresh;lock(sync){rx=rxLevel;avail=rxAvailable;clip=rxClipping;rec=recordingActive;fresh=audioFresh;}
  // The frame is kept three pixels smaller than the control because DrawRectangle paints one pixel
  // past its width and height. Math.Max keeps it at least 1 pixel on a tiny control.
  var frame=new Rectangle(1,1,Math.Max(1,Width-3),Math.Max(1,Height-3));
  using(var border=new Pen(rec?Color.FromArgb(140,58,64):Color.FromArgb(48,78,84))){g.DrawRectangle(border,frame);}
  // A control smaller than 70x24 shows only its border.
  if(Width<70||Height<24){return;}
  int pad=7;int labelWidth=Math.Max(42,Math.Min(58,Width/4));int valueWidth=Math.Max(34,Math.Min(48,Width/5));
  var labelRect=new Rectangle(pad,2,labelWidth,Height-4);var valueRect=new Rectangle(Width-pad-valueWidth,2,valueWidth,Height-4);
  // The bar fills the gap between the label and value boxes. At a width of 200, the label box
  // spans 7..57 and the value box starts at 153, so the bar starts at 61 and is 87 wide.
  var barRect=new Rectangle(labelRect.Right+4,Math.Max(8,Height/3),Math.Max(12,valueRect.Left-labelRect.Right-9),Math.Max(8,Height/3));
  using(var barBack=new SolidBrush(Color.FromArgb(11,24,29)))g.FillRectangle(barBack,barRect);
  // Draws four ticks that split the bar into fifths.
  using(var rxTick=new Pen(Color.FromArgb(34,63,69))){for(int i=1;i<5;i++){int x=barRect.Left+barRect.Width*i/5;g.DrawLine(rxTick,x,barRect.Top+1,x,barRect.Bottom-2);}}
  // The bar stays empty unless audio is available and marked fresh. A level of 0.5 on an 87-pixel
  // bar gives 43.5, which Math.Round rounds to 44.
  int rxWidth=avail&&fresh?(int)Math.Round(barRect.Width*rx):0;
  rxWidth=Math.Max(0,Math.Min(barRect.Width,rxWidth));
  if(rxWidth>0){var fill=new Rectangle(barRect.Left,barRect.Top,rxWidth,barRect.Height);Color c1=clip?Color.FromArgb(255,72,72):Color.FromArgb(67,211,224);Color c3=clip?Color.FromArgb(255,120,78):Color.FromArgb(103,221,143);using(var brush=new LinearGradientBrush(fill,c1,c3,LinearGradientMode.Horizontal)){g.FillRectangle(brush,fill);}}
  using(var small=new Font("Segoe UI Semibold",Math.Max(7.4f,Math.Min(9.4f,Height/4.8f)),FontStyle.Bold)){
   TextRenderer.DrawText(g,"AUDIO",small,labelRect,avail?Color.FromArgb(115,224,232):Color.FromArgb(105,132,138),TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
   // The percentage still shows when audio is stale. Only unavailability turns it into "--".
   string rxText=avail?((int)Math.Round(rx*100.0)).ToString(CultureInfo.InvariantCulture)+"%":"--";TextRenderer.DrawText(g,rxText,small,valueRect,clip?Color.FromArgb(255,95,95):Color.FromArgb(165,205,188),TextFormatFlags.Right|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
  }
  // Recording wins over clipping: it draws a round dot, while clipping alone draws a square in the
  // same corner.
  if(rec){using(var red=new SolidBrush(Color.FromArgb(255,72,78)))g.FillEllipse(red,Width-7,3,4,4);}else if(clip){using(var red=new SolidBrush(Color.FromArgb(255,72,72)))g.FillRectangle(red,Width-7,3,4,4);}
 }
}
