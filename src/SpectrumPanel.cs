using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// The RF scope and waterfall. SetSweep is called every 100 ms with the newest sweep; a new array is
/// a new sweep, and only a new sweep moves the averages, the peak hold and the waterfall. ViewMode 0
/// is the scope, 1 the waterfall, 2 both and 3 off. A click raises TuneRequested at the frequency
/// under the mouse, dragging a passband edge raises PbtSetRequested (lower edge PBT1, upper edge
/// PBT2) and a middle click raises PbtCenterRequested. All processed data sits under sync, so
/// ResetProcessing may run on any thread.
/// </summary>
public sealed class SpectrumPanel : Control
{
    private const int PersistenceSweeps = 8;
    private const int PbtThrottleMs = 80;
    /// <summary>
    /// Icom amplitudes run to about 160; larger values fill the scope.
    /// </summary>
    private const double FullScale = 160.0;

    private readonly object sync = new object();
    private byte[] lastSweep;
    private long sweepLowHz, sweepHighHz;
    private double[] liveTrace;
    private readonly List<double[]> averageHistory = new List<double[]>();
    private readonly List<double[]> persistence = new List<double[]>();
    private double[] peakTrace;
    private readonly WaterfallRing waterfall = new WaterfallRing();
    private int averageCount = 1;
    private bool peakHoldEnabled;

    private int dragEdge;
    private int dragRaw;
    private DateTime lastPbtSentUtc = DateTime.MinValue;
    private Point downPoint;
    private bool downOnPlot;

    public long LowHz, HighHz, CurrentHz;
    public int ViewMode = 2, WaterfallSpeedMode = 2, WaterfallLevel = 20, WaterfallColorMode = 4, VisualStyle;
    public int Pbt1Raw = 128, Pbt2Raw = 128, FilterWidthHz, OperatingMode = -1;
    public bool TxHold, DisplayHold;

    public event Action<long> TuneRequested;
    public event Action<int, int> PbtSetRequested;
    public event Action PbtCenterRequested;

    public SpectrumPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(9, 18, 23);
    }

    /// <summary>
    /// Averaging over 1, 2, 4 or 8 sweeps; a change starts the average again.
    /// </summary>
    public int AverageCount
    {
        get { return averageCount; }
        set { value = Math.Max(1, Math.Min(8, value)); if (averageCount == value) return; averageCount = value; ResetProcessing(); }
    }

    public bool PeakHoldEnabled
    {
        get { return peakHoldEnabled; }
        set { if (peakHoldEnabled == value) return; peakHoldEnabled = value; ResetProcessing(); }
    }

    /// <summary>
    /// Clears the averages, the peak hold and the waterfall. It touches no window handle.
    /// </summary>
    public void ResetProcessing()
    {
        lock (sync)
        {
            averageHistory.Clear();
            persistence.Clear();
            peakTrace = null;
            // The sweep on show is processed again when it is next handed in.
            lastSweep = null;
            waterfall.Clear();
        }
    }

    public void SetSweep(byte[] samples, long lowHz, long highHz)
    {
        // An empty sweep or range means no data yet: the last picture stays.
        if (samples == null || samples.Length < 2 || highHz <= lowHz || DisplayHold) return;
        lock (sync)
        {
            if (ReferenceEquals(samples, lastSweep) && lowHz == sweepLowHz && highHz == sweepHighHz) return;
            if (lastSweep != null && (lastSweep.Length != samples.Length || lowHz != sweepLowHz || highHz != sweepHighHz))
                ResetProcessing();
            lastSweep = samples;
            sweepLowHz = lowHz;
            sweepHighHz = highHz;
            double[] trace = new double[samples.Length];
            for (int i = 0; i < trace.Length; i++) trace[i] = Math.Min(1.0, samples[i] / FullScale);
            liveTrace = trace;
            persistence.Add(trace);
            if (persistence.Count > PersistenceSweeps) persistence.RemoveAt(0);
            // Transmitting freezes the averages, the peak hold and the waterfall, so the
            // transmitted signal does not stay in them.
            if (TxHold) return;
            averageHistory.Add(trace);
            while (averageHistory.Count > averageCount) averageHistory.RemoveAt(0);
            if (peakHoldEnabled)
            {
                double[] avg = AveragedTrace();
                if (peakTrace == null || peakTrace.Length != avg.Length) peakTrace = (double[])avg.Clone();
                else for (int i = 0; i < avg.Length; i++) peakTrace[i] = Math.Max(peakTrace[i], avg[i]);
            }
            waterfall.AddSweep(AveragedTrace(), WaterfallSpeedMode, WaterfallColorMode, WaterfallLevel);
        }
        LowHz = lowHz;
        HighHz = highHz;
    }

    /// <summary>
    /// The trace on show (0..1 per bin: the average, or the live sweep while transmitting) and the
    /// peak-hold trace, or null where there is none.
    /// </summary>
    internal void Traces(out double[] trace, out double[] peak)
    {
        lock (sync)
        {
            trace = TxHold || averageHistory.Count == 0 ? liveTrace : AveragedTrace();
            peak = peakHoldEnabled && peakTrace != null ? (double[])peakTrace.Clone() : null;
        }
    }

    private double[] AveragedTrace()
    {
        if (averageHistory.Count == 0) return liveTrace;
        double[] avg = new double[averageHistory[0].Length];
        foreach (double[] t in averageHistory)
            for (int i = 0; i < avg.Length && i < t.Length; i++) avg[i] += t[i] / averageHistory.Count;
        return avg;
    }

    /// <summary>
    /// A waterfall colour for an intensity of 0..1: dark to the palette's hue for RED, GREEN, BLUE
    /// and CYAN (0-3), or blue, cyan, green, yellow to red for GRADIENT (4 and up).
    /// </summary>
    public static Color WaterfallColor(int colorMode, double intensity)
    {
        double v = Math.Max(0, Math.Min(1, intensity));
        if (colorMode >= 0 && colorMode <= 3)
        {
            Color hue = colorMode == 0 ? Color.FromArgb(255, 75, 65) : colorMode == 1 ? Color.FromArgb(75, 245, 115) : colorMode == 2 ? Color.FromArgb(95, 155, 255) : Color.FromArgb(45, 235, 245);
            // The top tenth runs to white so the strongest signals stand out.
            double white = Math.Max(0, (v - 0.9) * 10);
            return Color.FromArgb((int)(hue.R * v + (255 - hue.R * v) * white), (int)(hue.G * v + (255 - hue.G * v) * white), (int)(hue.B * v + (255 - hue.B * v) * white));
        }
        Color[] stops = { Color.FromArgb(4, 8, 24), Color.FromArgb(20, 60, 200), Color.FromArgb(30, 210, 230), Color.FromArgb(60, 230, 90), Color.FromArgb(250, 230, 50), Color.FromArgb(255, 60, 40) };
        double pos = v * (stops.Length - 1);
        int k = Math.Min(stops.Length - 2, (int)pos);
        double t = pos - k;
        return Color.FromArgb((int)(stops[k].R + (stops[k + 1].R - stops[k].R) * t), (int)(stops[k].G + (stops[k + 1].G - stops[k].G) * t), (int)(stops[k].B + (stops[k + 1].B - stops[k].B) * t));
    }

    /// <summary>
    /// WaterfallLevel is display gain only: 20 shows 1.5 times the amplitude, -20 half of it. The
    /// curve keeps the noise floor dark while signals run to full colour.
    /// </summary>
    public static double WaterfallIntensity(double amplitude, int level)
    {
        return Math.Pow(Math.Max(0, Math.Min(1, amplitude * (1.0 + level / 40.0))), 1.8);
    }

    private Rectangle PlotArea()
    {
        return new Rectangle(4, 4, Math.Max(10, Width - 9), Math.Max(10, Height - 19));
    }

    private long HzAtX(int x, Rectangle plot, long low, long high)
    {
        double f = Math.Max(0, Math.Min(1, (x - plot.Left) / (double)Math.Max(1, plot.Width - 1)));
        return low + (long)Math.Round(f * (high - low));
    }

    private float XAtHz(long hz, Rectangle plot, long low, long high)
    {
        return plot.Left + (float)((hz - low) / (double)(high - low)) * (plot.Width - 1);
    }

    private static bool PbtMode(int mode)
    {
        return mode == 0 || mode == 1 || mode == 2 || mode == 3 || mode == 4 || mode == 7 || mode == 8;
    }

    /// <summary>
    /// The passband around CurrentHz: above it in USB, below it in LSB, centred otherwise. PBT1
    /// moves the lower edge and PBT2 the upper edge by up to half the filter width.
    /// </summary>
    private bool Passband(int pbt1, int pbt2, out long lowEdge, out long highEdge)
    {
        lowEdge = highEdge = 0;
        int w = FilterWidthHz;
        if (w <= 0 || CurrentHz <= 0 || OperatingMode < 0) return false;
        long lo = OperatingMode == 1 ? CurrentHz : OperatingMode == 0 ? CurrentHz - w : CurrentHz - w / 2;
        long hi = lo + w;
        if (PbtMode(OperatingMode))
        {
            lo += (long)Math.Round((pbt1 - 128) / 128.0 * w / 2.0);
            hi += (long)Math.Round((pbt2 - 128) / 128.0 * w / 2.0);
        }
        lowEdge = lo;
        highEdge = Math.Max(lo, hi);
        return true;
    }

    private int EdgeRaw(int edge, int x, Rectangle plot)
    {
        long hz = HzAtX(x, plot, LowHz, HighHz);
        int w = Math.Max(1, FilterWidthHz);
        long baseEdge = OperatingMode == 1 ? CurrentHz : OperatingMode == 0 ? CurrentHz - w : CurrentHz - w / 2;
        if (edge == 2) baseEdge += w;
        return Math.Max(0, Math.Min(255, 128 + (int)Math.Round((hz - baseEdge) / (w / 2.0) * 128.0)));
    }

    private void SendPbt(bool final)
    {
        if (!final && (DateTime.UtcNow - lastPbtSentUtc).TotalMilliseconds < PbtThrottleMs) return;
        lastPbtSentUtc = DateTime.UtcNow;
        Action<int, int> h = PbtSetRequested;
        if (h != null) h(dragEdge, dragRaw);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Rectangle plot = PlotArea();
        downPoint = e.Location;
        downOnPlot = e.Button == MouseButtons.Left && HighHz > LowHz && plot.Contains(e.Location);
        dragEdge = 0;
        long lo, hi;
        if (!downOnPlot || !PbtMode(OperatingMode) || !Passband(Pbt1Raw, Pbt2Raw, out lo, out hi)) return;
        if (Math.Abs(e.X - XAtHz(lo, plot, LowHz, HighHz)) <= 5) { dragEdge = 1; dragRaw = Pbt1Raw; }
        else if (Math.Abs(e.X - XAtHz(hi, plot, LowHz, HighHz)) <= 5) { dragEdge = 2; dragRaw = Pbt2Raw; }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragEdge == 0 || (e.Button & MouseButtons.Left) == 0) return;
        int raw = EdgeRaw(dragEdge, e.X, PlotArea());
        if (raw == dragRaw) return;
        dragRaw = raw;
        Invalidate();
        SendPbt(false);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Middle) { Action c = PbtCenterRequested; if (c != null) c(); return; }
        if (e.Button != MouseButtons.Left || !downOnPlot) return;
        downOnPlot = false;
        if (dragEdge != 0) { SendPbt(true); dragEdge = 0; return; }
        // A press that moved is a drag, not a click.
        if (Math.Abs(e.X - downPoint.X) > 4 || Math.Abs(e.Y - downPoint.Y) > 4) return;
        Action<long> h = TuneRequested;
        if (h != null) h(HzAtX(e.X, PlotArea(), LowHz, HighHz));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        if (ViewMode == 3) return;
        Rectangle plot = PlotArea();
        long low = LowHz, high = HighHz;
        double[] trace, peak;
        List<double[]> older;
        lock (sync)
        {
            Traces(out trace, out peak);
            older = new List<double[]>(persistence);
            Rectangle wfRect = ViewMode == 1 ? plot : ViewMode == 2 ? new Rectangle(plot.Left, plot.Top + plot.Height * 45 / 100 + 2, plot.Width, plot.Height - plot.Height * 45 / 100 - 2) : Rectangle.Empty;
            if (wfRect.Height > 0) waterfall.Draw(g, wfRect);
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle scope = ViewMode == 0 ? plot : ViewMode == 2 ? new Rectangle(plot.Left, plot.Top, plot.Width, plot.Height * 45 / 100) : Rectangle.Empty;
        if (scope.Height > 0)
        {
            using (Pen grid = new Pen(Color.FromArgb(28, 55, 61)))
                for (int i = 1; i < 4; i++)
                {
                    g.DrawLine(grid, scope.Left + scope.Width * i / 4, scope.Top, scope.Left + scope.Width * i / 4, scope.Bottom);
                    g.DrawLine(grid, scope.Left, scope.Top + scope.Height * i / 4, scope.Right, scope.Top + scope.Height * i / 4);
                }
            if (trace != null && trace.Length > 1) DrawTrace(g, scope, trace, peak, older);
            using (Pen border = new Pen(Color.FromArgb(48, 85, 92))) g.DrawRectangle(border, scope);
        }
        if (trace == null || high <= low)
        {
            using (Font f = new Font("Segoe UI Semibold", 9f, FontStyle.Bold))
                TextRenderer.DrawText(g, "WAITING FOR SCOPE", f, plot, Color.FromArgb(85, 110, 114), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        DrawOverlays(g, plot, low, high);
    }

    private void DrawTrace(Graphics g, Rectangle r, double[] trace, double[] peak, List<double[]> older)
    {
        Func<double[], PointF[]> points = delegate(double[] t)
        {
            PointF[] p = new PointF[t.Length];
            for (int i = 0; i < t.Length; i++) p[i] = new PointF(r.Left + i * (r.Width - 1) / (float)(t.Length - 1), r.Bottom - 1 - (float)(t[i] * (r.Height - 2)));
            return p;
        };
        PointF[] line = points(trace);
        int style = Math.Max(0, Math.Min(5, VisualStyle));
        if (style == 5)
        {
            // SS PERSISTENCE: the last sweeps fade out behind the newest.
            for (int k = 0; k < older.Count - 1; k++)
                using (Pen ghost = new Pen(Color.FromArgb(20 + 100 * (k + 1) / older.Count, 83, 232, 229), 1f)) if (older[k].Length == trace.Length) g.DrawLines(ghost, points(older[k]));
        }
        else if (style != 0)
        {
            // DEEP 3D, SPECTRUM 3D, SDR PANADAPTER and SDR LIVE DEPTH fill under the trace.
            PointF[] area = new PointF[line.Length + 2];
            Array.Copy(line, area, line.Length);
            area[line.Length] = new PointF(r.Right - 1, r.Bottom - 1);
            area[line.Length + 1] = new PointF(r.Left, r.Bottom - 1);
            Color top = style == 2 ? WaterfallColor(WaterfallColorMode, 0.85) : style == 3 ? Color.FromArgb(170, 45, 200, 230) : SilverShadowTheme.Alpha(220, SilverShadowTheme.Accent);
            Color bottom = style == 4 ? Color.FromArgb(150, 20, 90, 110) : Color.FromArgb(70, top);
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(r.Left, r.Top, r.Width, r.Height + 1), top, bottom, LinearGradientMode.Vertical))
                g.FillPolygon(b, area);
        }
        if (peak != null && peak.Length == trace.Length)
            using (Pen p = new Pen(Color.FromArgb(160, 245, 191, 54), 1f)) g.DrawLines(p, points(peak));
        using (Pen p = new Pen(Color.FromArgb(83, 232, 229), 1.35f)) g.DrawLines(p, line);
    }

    private void DrawOverlays(Graphics g, Rectangle plot, long low, long high)
    {
        long lo, hi;
        int pbt1 = dragEdge == 1 ? dragRaw : Pbt1Raw, pbt2 = dragEdge == 2 ? dragRaw : Pbt2Raw;
        if (Passband(pbt1, pbt2, out lo, out hi) && hi > low && lo < high)
        {
            float x1 = Math.Max(plot.Left, XAtHz(lo, plot, low, high)), x2 = Math.Min(plot.Right, XAtHz(hi, plot, low, high));
            using (SolidBrush b = new SolidBrush(SilverShadowTheme.Alpha(45, SilverShadowTheme.AccentLight))) g.FillRectangle(b, x1, plot.Top, Math.Max(1, x2 - x1), plot.Height);
            if (PbtMode(OperatingMode))
                using (Pen edge = new Pen(SilverShadowTheme.AccentLight, 1.5f)) { g.DrawLine(edge, x1, plot.Top, x1, plot.Bottom); g.DrawLine(edge, x2, plot.Top, x2, plot.Bottom); }
        }
        if (CurrentHz > 0 && CurrentHz >= low && CurrentHz <= high)
        {
            float x = XAtHz(CurrentHz, plot, low, high);
            using (Pen marker = new Pen(Color.FromArgb(255, 80, 80), 1.2f)) g.DrawLine(marker, x, plot.Top, x, plot.Bottom);
        }
        using (Font f = new Font("Consolas", 7f))
        {
            Color c = Color.FromArgb(105, 135, 140);
            Rectangle axis = new Rectangle(plot.Left, plot.Bottom + 1, plot.Width, Height - plot.Bottom - 1);
            TextRenderer.DrawText(g, (low / 1e6).ToString("0.000", CultureInfo.InvariantCulture), f, axis, c, TextFormatFlags.Left | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, ((low + high) / 2e6).ToString("0.000", CultureInfo.InvariantCulture), f, axis, c, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, (high / 1e6).ToString("0.000", CultureInfo.InvariantCulture) + " MHz", f, axis, c, TextFormatFlags.Right | TextFormatFlags.NoPadding);
        }
        string badges = (DisplayHold ? "HOLD  " : "") + (TxHold ? "TX  " : "") + (averageCount > 1 ? "AVG " + averageCount.ToString(CultureInfo.InvariantCulture) + "x  " : "") + (peakHoldEnabled ? "PEAK" : "");
        if (badges.Length > 0)
            using (Font f = new Font("Segoe UI Semibold", 7.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, badges.Trim(), f, new Rectangle(plot.Left + 4, plot.Top + 2, plot.Width - 8, 16), Color.FromArgb(245, 191, 54), TextFormatFlags.Right | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) lock (sync) waterfall.Clear();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The waterfall picture: a ring of coloured rows in a bitmap, newest on top. Speed modes 0-5
    /// add 0.25, 0.5, 1, 2, 4 or 8 rows per sweep. It holds no window handle; callers lock around
    /// it. The MK2 external display shares it.
    /// </summary>
    internal sealed class WaterfallRing
    {
        private const int Height = 200;
        private static readonly double[] RowsPerSweep = { 0.25, 0.5, 1, 2, 4, 8 };
        private Bitmap bitmap;
        private int head;
        private double credit;

        /// <summary>
        /// Rows added since the last Clear, at most the ring's height.
        /// </summary>
        public int Rows;

        public void AddSweep(double[] amplitudes, int speedMode, int colorMode, int level)
        {
            if (amplitudes == null || amplitudes.Length < 2) return;
            credit += RowsPerSweep[Math.Max(0, Math.Min(5, speedMode))];
            if (credit < 1) return;
            if (bitmap == null || bitmap.Width != amplitudes.Length)
            {
                double pending = credit;
                Clear();
                credit = pending;
                bitmap = new Bitmap(amplitudes.Length, Height, PixelFormat.Format32bppRgb);
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.Black);
            }
            int[] row = new int[amplitudes.Length];
            for (int i = 0; i < row.Length; i++) row[i] = WaterfallColor(colorMode, WaterfallIntensity(amplitudes[i], level)).ToArgb();
            for (; credit >= 1; credit -= 1)
            {
                head = (head + Height - 1) % Height;
                BitmapData data = bitmap.LockBits(new Rectangle(0, head, row.Length, 1), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try { Marshal.Copy(row, 0, data.Scan0, row.Length); } finally { bitmap.UnlockBits(data); }
                Rows = Math.Min(Height, Rows + 1);
            }
        }

        public void Draw(Graphics g, Rectangle r)
        {
            if (bitmap == null) return;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            int newer = Height - head;
            float rowH = r.Height / (float)Height;
            g.DrawImage(bitmap, new RectangleF(r.Left, r.Top, r.Width, newer * rowH), new RectangleF(0, head, bitmap.Width, newer), GraphicsUnit.Pixel);
            if (head > 0)
                g.DrawImage(bitmap, new RectangleF(r.Left, r.Top + newer * rowH, r.Width, head * rowH), new RectangleF(0, 0, bitmap.Width, head), GraphicsUnit.Pixel);
            g.PixelOffsetMode = PixelOffsetMode.Default;
        }

        public void Clear()
        {
            if (bitmap != null) bitmap.Dispose();
            bitmap = null;
            head = 0;
            credit = 0;
            Rows = 0;
        }
    }
}
