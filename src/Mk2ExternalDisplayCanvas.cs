/*
 * Renders the Mk2DisplayState pushed in through UpdateSnapshot. Between snapshots it keeps only
 * its own settings: view, gain, waterfall speed, level, palette, auto level and persistence.
 * UpdateSnapshot converts each new sweep to 0..1 amplitudes once, then feeds the waterfall ring
 * and a short history used for persistence traces. OnPaint draws the header, badges and scope from
 * the latest state and rescales the live trace with the current settings. The meter eases only
 * inside OnPaint, and ShouldAnimate reports whether further repaints would still change the
 * picture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// The MK2 external display: it draws the last Mk2DisplayState it was given. A header carries the
/// frequency, mode and filter, the S-meter in receive or the power bar in transmit, and the AGC,
/// P.AMP, COMP, ANF and NB badges; below it the scope and waterfall from Samples over
/// ScopeLowHz..ScopeHighHz, scaled by ScopeMax. A waterfall row is added only when ScopeSweepTicks
/// changes, so a held or repeated sweep adds none.
/// </summary>
public sealed class Mk2ExternalDisplayCanvas : Control
{
    /// <summary>
    /// gainIndex 0 selects 1.0, and CycleGain walks 1, 1.5, 2, 3, 0.75 before wrapping.
    /// </summary>
    private static readonly double[] Gains = { 1.0, 1.5, 2.0, 3.0, 0.75 };
    /// <summary>
    /// At most this many converted sweeps stay in recent, and the oldest is dropped first.
    /// </summary>
    private const int PersistenceSweeps = 8;
    private readonly SpectrumPanel.WaterfallRing waterfall = new SpectrumPanel.WaterfallRing();
    private readonly List<double[]> recent = new List<double[]>();
    /// <summary>
    /// This starts at 0, so a snapshot whose ScopeSweepTicks is 0 adds no row.
    /// </summary>
    private long lastSweepTicks;
    /// <summary>
    /// This is an eased copy of MeterTarget, advanced once per paint.
    /// </summary>
    private double meterFraction;
    private int viewMode = 2;
    private int gainIndex;
    private int speedMode = 2;
    private int level = 20;
    private int palette = 4;
    private bool autoLevel;
    private bool persistenceOn;

    public Action ToggleFollowVfoRequested { get; set; }
    public Mk2DisplayState State { get; private set; }

    public Mk2ExternalDisplayCanvas()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        BackColor = Color.Black;
    }

    /// <summary>
    /// True while the meter is still moving, while transmitting (the TX badge pulses) or while the
    /// sweep is stale (its badge pulses).
    /// </summary>
    public bool ShouldAnimate
    {
        get
        {
            Mk2DisplayState s = State;
            if (s == null || !s.Connected) return false;
            // Any one condition keeps animation going: the meter still more than 0.003 off target,
            // transmitting, or a supported scope with no recent sweep.
            return Math.Abs(meterFraction - MeterTarget(s)) > 0.003 || s.Tx || (s.ScopeSupported && !s.ScopeRecent);
        }
    }

    public void UpdateSnapshot(Mk2DisplayState s)
    {
        State = s;
        // State is replaced even when the sweep is missing, shorter than two samples or unchanged,
        // so the header still updates. Only the history and the waterfall wait for a new tick
        // value.
        if (s == null || s.Samples == null || s.Samples.Length < 2 || s.ScopeSweepTicks == lastSweepTicks) return;
        lastSweepTicks = s.ScopeSweepTicks;
        // Stored history keeps the gain and auto-level scaling in force when it arrived.
        double[] a = Amplitudes(s);
        recent.Add(a);
        if (recent.Count > PersistenceSweeps) recent.RemoveAt(0);
        // The ring is handed the speed, palette and manual level current at this sweep.
        waterfall.AddSweep(a, speedMode, palette, level);
    }

    /// <summary>
    /// 0 scope, 1 waterfall, 2 scope and waterfall (as the main window), 3 BIG READOUT: frequency
    /// and meter over the whole screen with no scope, 4 FULL SCOPE: scope and waterfall over the
    /// whole screen with a one-line header.
    /// </summary>
    public void SetViewMode(int mode) { viewMode = Math.Max(0, Math.Min(4, mode)); Invalidate(); }
    /// <summary>
    /// Mode 4 wraps back to 0.
    /// </summary>
    public void CycleViewMode() { SetViewMode((viewMode + 1) % 5); }
    public void CycleGain() { gainIndex = (gainIndex + 1) % Gains.Length; Invalidate(); }
    /// <summary>
    /// There are six speeds, 0 to 5.
    /// </summary>
    public void CycleWaterfallSpeed() { speedMode = (speedMode + 1) % 6; Invalidate(); }
    /// <summary>
    /// The level steps by +10 from -20 up to 60 and then wraps to -20, giving nine levels.
    /// </summary>
    public void CycleLevel() { level = level >= 60 ? -20 : level + 10; Invalidate(); }
    public void CyclePalette() { palette = (palette + 1) % 5; Invalidate(); }

    /// <summary>
    /// Auto level follows the sweep's noise floor instead of the manual level.
    /// </summary>
    public void ToggleAutoLevel() { autoLevel = !autoLevel; Invalidate(); }
    public void TogglePersistence() { persistenceOn = !persistenceOn; Invalidate(); }

    public void RequestFollowVfo()
    {
        // The property is read once, so the null test and the call use the same delegate.
        Action a = ToggleFollowVfoRequested;
        if (a != null) a();
    }

    /// <summary>
    /// Samples as 0..1 of ScopeMax times the gain; with auto level the noise floor (the median
    /// sample) is taken off first.
    /// </summary>
    private double[] Amplitudes(Mk2DisplayState s)
    {
        // A ScopeMax of 0 or less falls back to 160.
        double max = s.ScopeMax > 0 ? s.ScopeMax : 160;
        double floor = 0;
        if (autoLevel)
        {
            byte[] sorted = (byte[])s.Samples.Clone();
            Array.Sort(sorted);
            // The floor is the middle element of a sorted copy, and for an even count the upper of
            // the two middle values. Samples itself stays unsorted.
            floor = sorted[sorted.Length / 2];
        }
        double[] a = new double[s.Samples.Length];
        // For example, max 160, floor 40, sample 100 and gain 2 give 60/120×2 = 1.0. Max(1, …)
        // keeps the divisor positive when the floor reaches max.
        for (int i = 0; i < a.Length; i++) a[i] = Math.Max(0, Math.Min(1, (s.Samples[i] - floor) / Math.Max(1, max - floor) * Gains[gainIndex]));
        return a;
    }

    private static double MeterTarget(Mk2DisplayState s)
    {
        // In transmit the fraction is PowerRaw over PowerFullRaw, a straight line rather than the
        // two-segment watts curve. A PowerFullRaw below 1 counts as 1.
        if (s.Tx) return Math.Max(0, Math.Min(1, s.PowerRaw / (double)Math.Max(1, s.PowerFullRaw)));
        return Math.Max(0, Math.Min(1, s.SMRaw / 241.0));
    }

    /// <summary>
    /// The colour fading in and out about once a second.
    /// </summary>
    private static Color Pulsing(Color c)
    {
        // There is one sine period per second of wall-clock time. The colour's alpha is replaced
        // by a value swinging between 120 and 255.
        double phase = DateTime.UtcNow.TimeOfDay.TotalMilliseconds / 1000.0 * Math.PI * 2;
        return Color.FromArgb(120 + (int)(135 * (Math.Sin(phase) + 1) / 2), c);
    }

    private static void Badge(Graphics g, Font f, string text, Color c, ref int x, int y, int h)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Each badge is its text width plus 12 px, and x advances by that width plus an 8 px gap,
        // so successive calls form a row. Empty text draws nothing and leaves x unchanged.
        int w = TextRenderer.MeasureText(text, f).Width + 12;
        using (Pen p = new Pen(c, 1.5f)) g.DrawRectangle(p, x, y, w, h);
        TextRenderer.DrawText(g, text, f, new Rectangle(x, y, w, h), c, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        x += w + 8;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = Math.Max(100, Width), h = Math.Max(80, Height);
        Mk2DisplayState s = State;
        Color accent = SilverShadowTheme.AccentLight;
        // BIG READOUT sizes the frequency font at h/5 instead of h/11.
        using (Font big = new Font("Consolas", Math.Max(14f, h / (viewMode == 3 ? 5f : 11f)), FontStyle.Bold))
        using (Font mid = new Font("Segoe UI Semibold", Math.Max(8f, h / 40f), FontStyle.Bold))
        using (Font small = new Font("Segoe UI Semibold", Math.Max(7f, h / 60f), FontStyle.Bold))
        {
            if (s == null || !s.Connected)
            {
                TextRenderer.DrawText(g, "OFFLINE • NO RADIO CONNECTED", mid, new Rectangle(0, 0, w, h), Color.FromArgb(113, 141, 148), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            double target = MeterTarget(s);
            // The meter closes 35% of the gap per paint. It snaps at the same 0.003 that
            // ShouldAnimate tests, so animation stops once it lands.
            meterFraction += (target - meterFraction) * 0.35;
            if (Math.Abs(target - meterFraction) < 0.003) meterFraction = target;

            // For example, with h 900 the header is 900 in mode 3, 100 in mode 4 and 270
            // otherwise.
            int headerH = viewMode == 3 ? h : viewMode == 4 ? h / 9 : h * 3 / 10;
            Rectangle header = new Rectangle(12, 8, w - 24, headerH - 16);
            Color freqColor = s.Tx ? Color.FromArgb(255, 120, 90) : Color.FromArgb(225, 234, 237);
            string modeText = (s.Mode ?? "--") + "  FIL" + s.Filter.ToString(CultureInfo.InvariantCulture) + "  •  " + (s.Model ?? "");
            if (viewMode == 4)
            {
                TextRenderer.DrawText(g, SilverShadowForm.FreqText(s.FrequencyHz) + "   " + modeText, mid, header, freqColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                Rectangle freq = new Rectangle(header.Left, header.Top, header.Width * 3 / 5, header.Height * 2 / 3);
                TextRenderer.DrawText(g, SilverShadowForm.FreqText(s.FrequencyHz), big, freq, freqColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, modeText, mid, new Rectangle(header.Left, freq.Bottom, freq.Width, header.Height / 3), accent, TextFormatFlags.Top | TextFormatFlags.NoPadding);
                // The meter: S-units in receive, the power bar in transmit.
                Rectangle meter = new Rectangle(header.Left + header.Width * 3 / 5 + 10, header.Top + header.Height / 6, header.Width * 2 / 5 - 10, Math.Max(10, header.Height / 4));
                using (SolidBrush track = new SolidBrush(Color.FromArgb(37, 51, 55))) g.FillRectangle(track, meter);
                using (SolidBrush fill = new SolidBrush(s.Tx ? Color.FromArgb(237, 184, 98) : Color.FromArgb(66, 208, 221)))
                    g.FillRectangle(fill, meter.Left, meter.Top, (int)Math.Round(meter.Width * meterFraction), meter.Height);
                // The PO percentage is the linear target, not watts.
                string meterText = s.Tx ? "PO " + ((int)Math.Round(target * 100)).ToString(CultureInfo.InvariantCulture) + "%" : SilverShadowForm.SText(s.SMRaw);
                TextRenderer.DrawText(g, meterText, mid, new Rectangle(meter.Left, meter.Bottom + 4, meter.Width, meter.Height + 8), s.Tx ? Color.FromArgb(255, 190, 120) : accent, TextFormatFlags.Right | TextFormatFlags.NoPadding);
                // The badges sit in a row below the meter text strip.
                int bx = meter.Left, by = meter.Bottom + meter.Height + 16, bh = Math.Max(16, h / 30);
                Badge(g, small, s.Agc, accent, ref bx, by, bh);
                Badge(g, small, s.Preamp, accent, ref bx, by, bh);
                if (s.Comp) Badge(g, small, "COMP", accent, ref bx, by, bh);
                if (s.AutoNotch) Badge(g, small, "ANF", accent, ref bx, by, bh);
                if (s.NoiseBlanker) Badge(g, small, "NB", accent, ref bx, by, bh);
            }
            // BIG READOUT stops after the header.
            if (viewMode == 3) return;

            Rectangle area = new Rectangle(12, headerH, w - 24, h - headerH - 26);
            // The status badges sit in a row just above the scope area, at least 18 px above it.
            int sx = area.Left, sy = area.Top - Math.Max(18, h / 28);
            if (s.Tx) Badge(g, small, "TX", Pulsing(Color.FromArgb(235, 65, 70)), ref sx, sy, Math.Max(14, h / 36));
            if (s.ScopeHold) Badge(g, small, "HOLD", Color.FromArgb(245, 191, 54), ref sx, sy, Math.Max(14, h / 36));
            if (s.ScopeSupported && !s.ScopeRecent) Badge(g, small, "STALE", Pulsing(Color.FromArgb(230, 175, 45)), ref sx, sy, Math.Max(14, h / 36));
            Badge(g, small, s.ScopeCenter ? "CENTER" : "FIXED", accent, ref sx, sy, Math.Max(14, h / 36));
            if (s.FollowsVfo) Badge(g, small, "FOLLOW VFO", Color.FromArgb(75, 245, 115), ref sx, sy, Math.Max(14, h / 36));
            if (!s.ScopeSupported)
            {
                TextRenderer.DrawText(g, "NO SCOPE ON THIS RADIO", mid, area, Color.FromArgb(113, 141, 148), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            DrawScope(g, area, s, small, mid);
        }
    }

    private void DrawScope(Graphics g, Rectangle area, Mk2DisplayState s, Font small, Font mid)
    {
        // FULL SCOPE lays out like mode 2, and only the header height differs. Mode 3 never gets
        // here.
        int mode = viewMode == 4 ? 2 : viewMode;
        // For example, an area 400 px high gives a 180 px scope, a 3 px gap and a 217 px
        // waterfall.
        Rectangle scope = mode == 1 ? Rectangle.Empty : mode == 0 ? area : new Rectangle(area.Left, area.Top, area.Width, area.Height * 45 / 100);
        Rectangle wf = mode == 0 ? Rectangle.Empty : mode == 1 ? area : new Rectangle(area.Left, scope.Bottom + 3, area.Width, area.Bottom - scope.Bottom - 3);
        // The waterfall is drawn first, and the scope, marker and labels paint over the area after
        // it.
        if (wf.Height > 0) waterfall.Draw(g, wf);
        if (scope.Height > 0)
        {
            using (SolidBrush back = new SolidBrush(Color.FromArgb(9, 18, 23))) g.FillRectangle(back, scope);
            using (Pen grid = new Pen(Color.FromArgb(28, 55, 61)))
                for (int i = 1; i < 4; i++) { g.DrawLine(grid, scope.Left + scope.Width * i / 4, scope.Top, scope.Left + scope.Width * i / 4, scope.Bottom); g.DrawLine(grid, scope.Left, scope.Top + scope.Height * i / 4, scope.Right, scope.Top + scope.Height * i / 4); }
            // In transmit the scope shows only a sweep taken since TX began.
            bool show = s.Samples != null && s.Samples.Length > 1 && (!s.Tx || s.TxScopeLive);
            if (show)
            {
                // Ghost traces are all stored sweeps but the newest, older ones fainter. For
                // example, with 8 stored, k 0 gets alpha 32 and k 6 gets alpha 107.
                if (persistenceOn)
                    for (int k = 0; k < recent.Count - 1; k++)
                        if (recent[k].Length > 1)
                            using (Pen ghost = new Pen(Color.FromArgb(20 + 100 * (k + 1) / recent.Count, 83, 232, 229))) g.DrawLines(ghost, TracePoints(recent[k], scope));
                // The live trace is recomputed every paint, so gain and level changes show at
                // once.
                using (Pen p = new Pen(Color.FromArgb(83, 232, 229), 1.5f)) g.DrawLines(p, TracePoints(Amplitudes(s), scope));
            }
            else
                TextRenderer.DrawText(g, s.Tx ? "TX • WAITING FOR SCOPE" : "WAITING FOR SCOPE", mid, scope, Color.FromArgb(85, 110, 114), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using (Pen border = new Pen(Color.FromArgb(48, 85, 92))) g.DrawRectangle(border, scope);
        }
        long lo = s.ScopeLowHz, hi = s.ScopeHighHz;
        // Without a positive span there is no VFO marker and no axis.
        if (hi <= lo) return;
        if (s.VfoOutsideScope)
        {
            bool below = s.FrequencyHz < lo;
            TextRenderer.DrawText(g, below ? "◀ VFO " + SilverShadowForm.FreqText(s.FrequencyHz) : "VFO " + SilverShadowForm.FreqText(s.FrequencyHz) + " ▶", mid, area, Color.FromArgb(255, 80, 80), (below ? TextFormatFlags.Left : TextFormatFlags.Right) | TextFormatFlags.Top);
        }
        else if (s.FrequencyHz > 0)
        {
            // For example, a scope of 14.000 to 14.200 MHz with the VFO at 14.050 puts the marker
            // a quarter of the way across.
            float x = area.Left + (float)((s.FrequencyHz - lo) / (double)(hi - lo)) * (area.Width - 1);
            using (Pen marker = new Pen(Color.FromArgb(255, 80, 80), 1.5f)) g.DrawLine(marker, x, area.Top, x, area.Bottom);
        }
        Rectangle axis = new Rectangle(area.Left, area.Bottom + 4, area.Width, 20);
        Color c = Color.FromArgb(105, 135, 140);
        TextRenderer.DrawText(g, (lo / 1e6).ToString("0.000", CultureInfo.InvariantCulture), small, axis, c, TextFormatFlags.Left | TextFormatFlags.NoPadding);
        // The format "+0;-0;0" prints +20, -10 and 0.
        TextRenderer.DrawText(g, "GAIN " + Gains[gainIndex].ToString("0.##", CultureInfo.InvariantCulture) + "x • LEVEL " + (autoLevel ? "AUTO" : level.ToString("+0;-0;0", CultureInfo.InvariantCulture)), small, axis, c, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, (hi / 1e6).ToString("0.000", CultureInfo.InvariantCulture) + " MHz", small, axis, c, TextFormatFlags.Right | TextFormatFlags.NoPadding);
    }

    private static PointF[] TracePoints(double[] a, Rectangle r)
    {
        PointF[] p = new PointF[a.Length];
        // The first sample lands on the left edge and the last on the right, and amplitude 0 sits
        // one pixel above the bottom. At least two samples are needed, which every caller checks.
        for (int i = 0; i < a.Length; i++) p[i] = new PointF(r.Left + i * (r.Width - 1) / (float)(a.Length - 1), r.Bottom - 1 - (float)(a[i] * (r.Height - 2)));
        return p;
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing empties the waterfall ring.
        if (disposing) waterfall.Clear();
        base.Dispose(disposing);
    }
}
