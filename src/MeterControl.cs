/*
 * Turns raw meter readings into an eased bar or needle plus a falling peak mark, painted in one of
 * five styles. Readings arrive through the three raw properties from any thread. The UI-thread
 * timer reads them in Animate, moves the animated and peak fractions, and invalidates only on
 * change, and OnPaint draws from those fractions. TxActive switches the target, text, colours and
 * scale labels between receive and transmit. PowerWatts is public and static, and MiniBar reuses
 * it for its PWR row.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// The main meter: the S-meter in receive, power and SWR in transmit. MeterStyle picks the look:
/// 0 SS HUD, 1 DIGITAL, 2 ANALOG, 3 SS NEXUS, 4 SS DEPTH 3D. RawValue, PowerRaw and SwrRaw are set
/// from the serial thread, so their setters only store; a 30 Hz timer eases AnimatedFraction
/// towards the reading and lets PeakFraction fall back slowly.
/// </summary>
public sealed class MeterControl : Control
{
    /// <summary>
    /// These are volatile so a write from the serial thread is seen by the timer and paint code
    /// without locking.
    /// </summary>
    private volatile int rawValue;
    private volatile int powerRaw;
    private volatile int swrRaw;
    /// <summary>
    /// animated and peak are fractions 0..1 of full scale. Only Animate changes them, and it runs
    /// on the UI thread because a Windows Forms timer ticks there.
    /// </summary>
    private double animated;
    private double peak;
    private DateTime peakUtc = DateTime.MinValue;
    private readonly Timer animation = new Timer();

    public int MeterStyle = 4;
    public string MeterText = "";
    public bool TxActive;
    public int PowerHalfRaw = 143;
    public int PowerFullRaw = 213;

    public MeterControl()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(8, 12, 16);
        ForeColor = Color.FromArgb(184, 204, 208);
        // The interval is 33 ms. The peak decay below is counted per tick, so changing this
        // interval also changes how fast the peak falls.
        animation.Interval = 33;
        animation.Tick += delegate { Animate(); };
        animation.Start();
    }

    /// <summary>
    /// These setters do not call Invalidate, since they may run off the UI thread. The next timer
    /// tick repaints if the eased value moves.
    /// </summary>
    public int RawValue { get { return rawValue; } set { rawValue = value; } }
    public int PowerRaw { get { return powerRaw; } set { powerRaw = value; } }
    public int SwrRaw { get { return swrRaw; } set { swrRaw = value; } }
    public double AnimatedFraction { get { return animated; } }
    public double PeakFraction { get { return peak; } }

    /// <summary>
    /// Two segments: half raw is 50 W and full raw is 100 W.
    /// </summary>
    public static int PowerWatts(int raw, int halfRaw, int fullRaw)
    {
        raw = Math.Max(0, Math.Min(255, raw));
        int half = Math.Max(1, halfRaw);
        int full = Math.Max(half + 1, fullRaw);
        double w = raw <= half ? raw / (double)half * 50.0 : 50.0 + (raw - half) / (double)(full - half) * 50.0;
        return (int)Math.Round(Math.Max(0, Math.Min(100, w)));
    }

    private double TargetFraction()
    {
        if (TxActive) return PowerWatts(powerRaw, PowerHalfRaw, PowerFullRaw) / 100.0;
        // Raw 241 is the top of the receive scale, and anything higher pins at 1.
        return Math.Max(0, Math.Min(1, rawValue / 241.0));
    }

    private void Animate()
    {
        double target = TargetFraction();
        // The gap closes by 45% per tick when rising and by 18% when falling. From 0 towards 1 the
        // value reads 0.45, 0.70 and 0.83 after three ticks.
        double next = animated + (target - animated) * (target > animated ? 0.45 : 0.18);
        // Snapping the last 0.002 ends the geometric approach, which would otherwise never land on
        // the target and would keep repainting.
        if (Math.Abs(target - next) < 0.002) next = target;
        double nextPeak = peak;
        // The peak follows any rise and restarts its 900 ms hold. After the hold it drops 0.012
        // per tick, about 0.36 of full scale per second, and never below the eased value.
        if (next >= nextPeak) { nextPeak = next; peakUtc = DateTime.UtcNow; }
        else if ((DateTime.UtcNow - peakUtc).TotalMilliseconds > 900) nextPeak = Math.Max(next, nextPeak - 0.012);
        // A steady reading causes no repaint.
        if (next == animated && nextPeak == peak) return;
        animated = next;
        peak = nextPeak;
        Invalidate();
    }

    private string MainText()
    {
        if (TxActive) return PowerWatts(powerRaw, PowerHalfRaw, PowerFullRaw).ToString(CultureInfo.InvariantCulture) + " W";
        // A non-empty MeterText replaces the S-unit text in receive only.
        return string.IsNullOrEmpty(MeterText) ? SilverShadowForm.SText(rawValue) : MeterText;
    }

    private Color BarColor(double f)
    {
        if (TxActive) return f > 0.9 ? Color.FromArgb(255, 92, 72) : Color.FromArgb(237, 184, 98);
        // Receive bars turn green above raw 120 of 241 and stay cyan below it. Transmit bars turn
        // red above 0.9 of full power.
        return f > 120.0 / 241.0 ? Color.FromArgb(103, 221, 143) : Color.FromArgb(66, 208, 221);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // These minimums keep the layout arithmetic positive. On a smaller control the drawing is
        // simply clipped.
        int w = Math.Max(40, Width), h = Math.Max(30, Height);
        double f = animated;
        Color accent = SilverShadowTheme.Accent;
        using (Pen frame = new Pen(SilverShadowTheme.AccentDark)) g.DrawRectangle(frame, 1, 1, w - 3, h - 3);
        string caption = TxActive ? "PO" : "S";
        // Out-of-range MeterStyle values paint as the nearest valid style.
        int style = Math.Max(0, Math.Min(4, MeterStyle));
        // Style 1 enlarges the readout by 1.4 because its bar is thin.
        float big = Math.Max(9f, Math.Min(40f, h / 5.5f)) * (style == 1 ? 1.4f : 1f);
        float small = Math.Max(6.5f, Math.Min(11f, h / 18f));
        using (Font bigFont = new Font("Consolas", big, FontStyle.Bold))
        using (Font smallFont = new Font("Segoe UI Semibold", small, FontStyle.Bold))
        {
            if (style == 2 || style == 3)
            {
                // ANALOG draws a needle over an arc; NEXUS fills the arc itself.
                Rectangle arc = new Rectangle(w / 8, h / 6, w * 3 / 4, h * 5 / 4);
                // The arc's box is 5/4 of the height, so only its upper part, from 200° to 340°,
                // lies inside the control. f maps linearly onto those 140°.
                using (Pen track = new Pen(Color.FromArgb(37, 51, 55), Math.Max(3, h / 24f))) g.DrawArc(track, arc, 200, 140);
                using (Pen tick = new Pen(Color.FromArgb(113, 141, 148), 1.2f))
                    for (int i = 0; i <= 10; i++)
                    {
                        // Eleven ticks spaced every 14° span the 140°, each running from 93% of
                        // the radius out to the rim.
                        double a = (200 + 14 * i) * Math.PI / 180;
                        float cx = arc.Left + arc.Width / 2f, cy = arc.Top + arc.Height / 2f;
                        g.DrawLine(tick, cx + (float)Math.Cos(a) * arc.Width / 2f * 0.93f, cy + (float)Math.Sin(a) * arc.Height / 2f * 0.93f, cx + (float)Math.Cos(a) * arc.Width / 2f, cy + (float)Math.Sin(a) * arc.Height / 2f);
                    }
                if (style == 3)
                {
                    // The fill is drawn only above 0.002, so a zero reading leaves no stub. For
                    // example, f 0.5 sweeps 70°.
                    using (Pen fill = new Pen(BarColor(f), Math.Max(4, h / 14f))) if (f > 0.002) g.DrawArc(fill, arc, 200, (float)(140 * f));
                    // The peak is a 2° arc centred on its angle.
                    using (Pen pk = new Pen(accent, 2f)) g.DrawArc(pk, arc, 200 + (float)(140 * peak) - 1, 2);
                }
                else
                {
                    // The needle runs from a quarter of the box size out to the rim at 200° +
                    // 140°·f. For example, f 0.5 gives 270°, straight up.
                    double a = (200 + 140 * f) * Math.PI / 180;
                    float cx = arc.Left + arc.Width / 2f, cy = arc.Top + arc.Height / 2f;
                    using (Pen needle = new Pen(TxActive ? Color.FromArgb(255, 120, 78) : Color.FromArgb(235, 235, 225), 2.2f))
                        g.DrawLine(needle, cx + (float)Math.Cos(a) * arc.Width * 0.25f, cy + (float)Math.Sin(a) * arc.Height * 0.25f, cx + (float)Math.Cos(a) * arc.Width / 2f, cy + (float)Math.Sin(a) * arc.Height / 2f);
                }
                TextRenderer.DrawText(g, MainText(), bigFont, new Rectangle(0, h * 3 / 5, w, h / 3), TxActive ? Color.FromArgb(255, 190, 120) : Color.FromArgb(225, 234, 237), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                // HUD and DEPTH 3D are a wide bar under the readout; DIGITAL is the readout with a thin bar.
                int pad = Math.Max(8, w / 24);
                // Style 1 uses a thin bar of h/24 (at least 4 px), the others h/6 (at least 8 px).
                // Either way the bar is centred at two thirds of the height.
                int barH = style == 1 ? Math.Max(4, h / 24) : Math.Max(8, h / 6);
                Rectangle bar = new Rectangle(pad, h * 2 / 3 - barH / 2, w - 2 * pad, barH);
                TextRenderer.DrawText(g, MainText(), bigFont, new Rectangle(pad, h / 10, w - 2 * pad, h / 2), TxActive ? Color.FromArgb(255, 190, 120) : Color.FromArgb(225, 234, 237), (style == 1 ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Right) | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                using (SolidBrush track = new SolidBrush(Color.FromArgb(11, 24, 29))) g.FillRectangle(track, bar);
                // For example, a 300 px bar at f 0.25 fills 75 px.
                int filled = (int)Math.Round(bar.Width * f);
                if (filled > 0)
                {
                    Rectangle fr = new Rectangle(bar.Left, bar.Top, filled, bar.Height);
                    // Style 4 shades the fill with a vertical light-to-dark gradient of the bar
                    // colour, while the other bar styles fill solid.
                    if (style == 4)
                        using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(bar.Left, bar.Top, bar.Width, bar.Height + 1), ControlPaint.Light(BarColor(f)), ControlPaint.Dark(BarColor(f)), LinearGradientMode.Vertical))
                            g.FillRectangle(b, fr);
                    else
                        using (SolidBrush b = new SolidBrush(BarColor(f))) g.FillRectangle(b, fr);
                }
                if (style == 0)
                    using (Pen tick = new Pen(Color.FromArgb(34, 63, 69)))
                        for (int i = 1; i < 10; i++) { int x = bar.Left + bar.Width * i / 10; g.DrawLine(tick, x, bar.Top, x, bar.Bottom); }
                // The peak is drawn in every bar style, 2 px past the bar's top and bottom.
                using (Pen pk = new Pen(accent, 2f)) { int x = bar.Left + (int)Math.Round(bar.Width * peak); g.DrawLine(pk, x, bar.Top - 2, x, bar.Bottom + 2); }
                using (Pen border = new Pen(Color.FromArgb(48, 78, 84))) g.DrawRectangle(border, bar);
                // These labels are fixed strings centred under the bar and are not placed at tick
                // positions.
                string scale = TxActive ? "0        25        50        75       100 W" : "1    3    5    7    9   +20  +40  +60";
                TextRenderer.DrawText(g, scale, smallFont, new Rectangle(bar.Left, bar.Bottom + 3, bar.Width, h / 8), Color.FromArgb(105, 135, 140), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }
            TextRenderer.DrawText(g, caption, smallFont, new Rectangle(8, 6, w / 3, h / 8), SilverShadowTheme.AccentLight, TextFormatFlags.NoPadding);
            if (TxActive)
                TextRenderer.DrawText(g, "SWR " + SilverShadowForm.SwrDisplay(swrRaw), smallFont, new Rectangle(w / 2, h - h / 7 - 4, w / 2 - 10, h / 7), swrRaw >= 80 ? Color.FromArgb(255, 145, 68) : Color.FromArgb(165, 205, 188), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing the timer stops further Animate calls.
        if (disposing) animation.Dispose();
        base.Dispose(disposing);
    }
}
