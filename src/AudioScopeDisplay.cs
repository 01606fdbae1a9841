/*
 * A WinForms control that shows audio on screen, either as a receive or transmit scope or as
 * transmit meter history. Other threads push data in through SetAudio and SetTxIndicators, which
 * copy the values under the sync lock and then call Invalidate. SetAudio also runs the FFT at that
 * point, so painting only reads a finished spectrum. OnPaint copies all shared state under the
 * same lock and then draws from those copies. If transmit is active but there is no usable fresh
 * PCM, it draws the meter histories and returns; otherwise it draws a spectrum panel beside a
 * waveform panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

public sealed class AudioScopeDisplay : Control
{
    /// <summary>
    /// Guards every field below, which the setters write and OnPaint reads, so a paint never sees a
    /// half-updated mix of samples, spectrum and meters.
    /// </summary>
    private readonly object sync = new object();
    private short[] samples = new short[0];
    private int sampleRate = 48000;
    private double level;
    private bool clipping;
    private bool recording;
    private bool pcmFresh;
    private string sourceName = "";
    /// <summary>
    /// Holds dB values from -80 to 0, one per FFT bin from DC up to about 4 kHz; it is empty when
    /// there were too few samples.
    /// </summary>
    private double[] lastSpectrum = new double[0];
    private int lastSpectrumRate;
    private int lastPeakHz;

    private bool txActive;
    private int txAlcRaw;
    private int txCompRaw;
    private int txPwrRaw;
    /// <summary>
    /// Normalised 0..1 meter values, one entry per SetTxIndicators call while active, capped at 180
    /// entries each.
    /// </summary>
    private readonly List<double> txAlcHistory = new List<double>();
    private readonly List<double> txCompHistory = new List<double>();
    private readonly List<double> txPwrHistory = new List<double>();

    public AudioScopeDisplay()
    {
        // Double buffering plus ResizeRedraw keep the flicker down and repaint the whole control
        // on resize, since every panel is laid out from Width and Height.
        DoubleBuffered = true;
        BackColor = Color.FromArgb(7, 12, 16);
        ForeColor = Color.FromArgb(190, 210, 212);
        Font = new Font("Segoe UI", 8.0f, FontStyle.Regular);
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    public void SetAudio(short[] newSamples, int newSampleRate, double newLevel, bool newClipping, bool isRecording, string newSourceName, bool newPcmFresh)
    {
        lock (sync)
        {
            // Cloning lets the caller reuse its buffer once this returns; null becomes an empty
            // array so later code never has to check for null.
            samples = newSamples == null ? new short[0] : (short[])newSamples.Clone();
            // A rate of zero or less falls back to 48000, so the bin-to-Hz maths in
            // ComputeSpectrum never divides by zero.
            sampleRate = newSampleRate > 0 ? newSampleRate : 48000;
            level = Math.Max(0, Math.Min(1, newLevel));
            clipping = newClipping;
            recording = isRecording;
            sourceName = newSourceName == null ? "" : newSourceName;
            pcmFresh = newPcmFresh;
            // The FFT runs here on the caller's thread, inside the lock, so the spectrum and peak
            // always match the samples stored with them.
            lastSpectrum = ComputeSpectrum(samples, sampleRate, out lastPeakHz);
            lastSpectrumRate = sampleRate;
        }
        Invalidate();
    }

    public void SetTxIndicators(bool active, int alcRaw, int compRaw, int pwrRaw)
    {
        lock (sync)
        {
            txActive = active;
            // Negative raw readings are clamped to 0 before both the text display and the history
            // scaling.
            txAlcRaw = Math.Max(0, alcRaw);
            txCompRaw = Math.Max(0, compRaw);
            txPwrRaw = Math.Max(0, pwrRaw);

            if (active)
            {
                // Each raw value is divided by its own fixed full-scale figure and capped at 1.0.
                // For example, an ALC raw value of 60 stores 0.5, and 300 stores 1.0.
                PushTxHistory(txAlcHistory, Math.Min(1.0, txAlcRaw / 120.0), 180);
                PushTxHistory(txCompHistory, Math.Min(1.0, txCompRaw / 241.0), 180);
                PushTxHistory(txPwrHistory, Math.Min(1.0, txPwrRaw / 255.0), 180);
            }
            else
            {
                // Leaving transmit empties all three histories, so the next transmit plot starts
                // from nothing instead of joining old data.
                txAlcHistory.Clear();
                txCompHistory.Clear();
                txPwrHistory.Clear();
            }
        }

        Invalidate();
    }

    /// <summary>
    /// Appends v and then drops the oldest entries until at most max remain, which makes a sliding
    /// window of the latest values.
    /// </summary>
    private static void PushTxHistory(List<double> h, double v, int max)
    {
        h.Add(v);
        while (h.Count > max) h.RemoveAt(0);
    }

    /// <summary>
    /// Draws one history as a polyline over a panel background, a border and three horizontal
    /// quarter grid lines. Several calls can share the same rectangle to overlay traces.
    /// </summary>
    private static void DrawTxHistory(Graphics g, Rectangle r, List<double> history, Color c)
    {
        using (SolidBrush b = new SolidBrush(Color.FromArgb(9, 18, 23)))
            g.FillRectangle(b, r);

        DrawBorder(g, r, Color.FromArgb(48, 85, 92));

        using (Pen grid = new Pen(Color.FromArgb(28, 55, 61)))
        {
            for (int i = 1; i < 4; i++)
            {
                int y = r.Top + (int)Math.Round(r.Height * (i / 4.0));
                g.DrawLine(grid, r.Left + 1, y, r.Right - 1, y);
            }
        }

        // A polyline needs at least two points, so with fewer only the empty framed panel is
        // drawn.
        if (history == null || history.Count < 2) return;

        PointF[] pts = new PointF[history.Count];
        for (int i = 0; i < history.Count; i++)
        {
            // Spreads the points evenly across the width minus a 2 px inset on each side; the
            // oldest point is on the left and the newest on the right.
            float x = r.Left + 2 + (float)(i / (double)Math.Max(1, history.Count - 1)) * Math.Max(1, r.Width - 4);
            // The value rises from 2 px above the bottom. Height minus 24 keeps a value of 1.0
            // below the panel title; for a 200 px panel, 1.0 sits 176 px up.
            float y = r.Bottom - 2 - (float)(history[i] * Math.Max(1, r.Height - 24));
            pts[i] = new PointF(x, y);
        }

        using (Pen p = new Pen(c, 1.35f))
            g.DrawLines(p, pts);
    }

    /// <summary>
    /// Returns the dB magnitudes of the newest block up to about 4 kHz, using an in-place radix-2
    /// FFT, and reports the strongest non-DC bin as peakHz. It returns an empty array and peak 0
    /// when there are fewer than 64 samples or the rate is not positive.
    /// </summary>
    private static double[] ComputeSpectrum(short[] data, int rate, out int peakHz)
    {
        peakHz = 0;
        if (data == null || data.Length < 64 || rate <= 0) return new double[0];

        // Use the newest power-of-two PCM block. This is a scope-only FFT and
        // does not interpret or demodulate the audio.
        int n = 1;
        while ((n << 1) <= data.Length && (n << 1) <= 1024) n <<= 1;
        // The loop above keeps doubling n while it still fits the data and stays at most 1024. For
        // example, 1600 samples give n = 1024 and 300 samples give n = 256.
        if (n < 64) return new double[0];

        double[] re = new double[n];
        double[] im = new double[n];
        int start = data.Length - n;
        // Subtracting the block mean removes any DC offset, so bin 0 does not swamp the plot.
        double mean = 0.0;
        int i;
        for (i = 0; i < n; i++) mean += data[start + i];
        mean /= n;

        for (i = 0; i < n; i++)
        {
            // A Hann window with n-1 in the denominator tapers both ends of the block to zero.
            // This limits leakage from the block edges, and samples are scaled to about ±1 by
            // dividing by 32768.
            double w = 0.5 - 0.5 * Math.Cos((2.0 * Math.PI * i) / (n - 1));
            re[i] = ((double)data[start + i] - mean) / 32768.0 * w;
        }

        // Bit-reversal permutation: j follows the bit-reversed index of i using a reversed carry.
        // Swapping only when i < j exchanges each pair exactly once.
        int j = 0;
        for (i = 1; i < n; i++)
        {
            int bit = n >> 1;
            while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
            j ^= bit;
            if (i < j)
            {
                double tr = re[i]; re[i] = re[j]; re[j] = tr;
                double ti = im[i]; im[i] = im[j]; im[j] = ti;
            }
        }

        // Butterfly stages for block sizes 2, 4, … n. The twiddle (cr, ci) is rotated by -2π/len
        // with a recurrence rather than calling Cos and Sin for every k.
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2.0 * Math.PI / len;
            double wrl = Math.Cos(ang);
            double wim = Math.Sin(ang);
            for (int ii = 0; ii < n; ii += len)
            {
                double cr = 1.0, ci = 0.0;
                for (int k = 0; k < (len >> 1); k++)
                {
                    int a = ii + k;
                    int b = a + (len >> 1);
                    double ur = re[b] * cr - im[b] * ci;
                    double ui = re[b] * ci + im[b] * cr;
                    double vr = re[a];
                    double vi = im[a];
                    re[a] = vr + ur; im[a] = vi + ui;
                    re[b] = vr - ur; im[b] = vi - ui;
                    double ncr = cr * wrl - ci * wim;
                    ci = cr * wim + ci * wrl;
                    cr = ncr;
                }
            }
        }

        // This keeps bins up to about 4 kHz but never beyond Nyquist. For example, n = 1024 at
        // 48000 Hz gives ceil(85.33) = 86, so there are 87 bins of 46.875 Hz each.
        int maxBin = Math.Min(n / 2 - 1, (int)Math.Ceiling(4000.0 * n / rate));
        if (maxBin < 2) return new double[0];
        double[] result = new double[maxBin + 1];
        double best = -200.0;
        int bestBin = 0;
        for (int bin = 0; bin <= maxBin; bin++)
        {
            // Dividing by n/2 maps a full-scale sine to about 1.0, which is 0 dB before the window
            // loss. The 1e-9 floor avoids taking Log10 of zero, and the clamp keeps values in
            // -80..0 dB.
            double mag = Math.Sqrt(re[bin] * re[bin] + im[bin] * im[bin]) / (n * 0.5);
            double db = 20.0 * Math.Log10(Math.Max(1e-9, mag));
            if (db < -80.0) db = -80.0;
            if (db > 0.0) db = 0.0;
            result[bin] = db;
            // Bin 0 is skipped. Every clamped value is at least -80, which is above the -200
            // start, so bin 1 or higher always wins and peakHz is positive whenever a spectrum
            // exists.
            if (bin > 0 && db > best)
            {
                best = db;
                bestBin = bin;
            }
        }

        // Converts the bin index to Hz. For example, bin 21 at 48000 Hz with n = 1024 gives
        // round(984.4) = 984 Hz.
        peakHz = (int)Math.Round(bestBin * (rate / (double)n));
        return result;
    }

    private static void DrawBorder(Graphics g, Rectangle r, Color c)
    {
        using (Pen p = new Pen(c))
            g.DrawRectangle(p, r);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);

        short[] data;
        double[] spectrum;
        double currentLevel;
        bool isClip;
        bool isRec;
        bool freshPcm;
        string source;
        int peakHz;
        int taRaw, tcRaw, tpRaw;
        List<double> ahist, chist, phist;
        bool active;
        int sr;
        // Everything is copied under the lock and the drawing happens afterwards. This keeps the
        // lock short, and the history lists get new List copies because SetTxIndicators changes
        // them in place.
        lock (sync)
        {
            data = (short[])samples.Clone();
            spectrum = (double[])lastSpectrum.Clone();
            sr = lastSpectrumRate > 0 ? lastSpectrumRate : sampleRate;
            currentLevel = level;
            isClip = clipping;
            isRec = recording;
            freshPcm = pcmFresh;
            source = sourceName;
            peakHz = lastPeakHz;
            active = txActive;
            taRaw = txAlcRaw;
            tcRaw = txCompRaw;
            tpRaw = txPwrRaw;
            ahist = new List<double>(txAlcHistory);
            chist = new List<double>(txCompHistory);
            phist = new List<double>(txPwrHistory);
        }

        int controlPad = 10;
        // Real transmit PCM counts as present only if it is fresh, its level is above 0.004 (about
        // -48 dBFS) and there are at least 128 samples. Without that, an active transmit shows
        // meters only.
        bool txRadio = active && freshPcm && currentLevel > 0.004 && data.Length >= 128;
        if (active && !txRadio)
        {
            Rectangle txMeter = new Rectangle(controlPad, 7, Math.Max(1, Width - controlPad * 2), 24);
            using (Font f1 = new Font("Segoe UI Semibold", 10.2f, FontStyle.Bold))
                TextRenderer.DrawText(g, "TX • RADIO METERS • GEEN RAUWE MIC-PCM VIA USB", f1, txMeter, Color.FromArgb(245, 191, 54), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (Font f2 = new Font("Consolas", 9.0f, FontStyle.Bold))
                TextRenderer.DrawText(g, "PWR " + tpRaw.ToString(CultureInfo.InvariantCulture) + " • ALC " + taRaw.ToString(CultureInfo.InvariantCulture) + " • COMP " + tcRaw.ToString(CultureInfo.InvariantCulture), f2, txMeter, Color.FromArgb(190, 205, 208), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            int top = 36;
            int bottom = Height - 36;
            int gap = 12;
            int panelW = Math.Max(180, (Width - controlPad * 2 - gap) / 2);
            // The two meter panels split the width evenly around a 12 px gap, with minimum widths
            // of 180 and 120.
            Rectangle txPower = new Rectangle(controlPad, top, panelW, Math.Max(80, bottom - top));
            Rectangle txProc = new Rectangle(txPower.Right + gap, top, Math.Max(120, Width - controlPad - (txPower.Right + gap)), txPower.Height);

            DrawTxHistory(g, txPower, phist, Color.FromArgb(245, 191, 54));
            DrawTxHistory(g, txProc, ahist, Color.FromArgb(94, 224, 234));
            // ALC and COMP share one panel, and each call draws the shared background again first.
            DrawTxHistory(g, txProc, chist, Color.FromArgb(176, 238, 133));

            using (Font f1 = new Font("Segoe UI Semibold", 9.3f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "TX POWER • LIVE", f1, new Rectangle(txPower.Left + 8, txPower.Top + 5, txPower.Width - 16, 22), Color.FromArgb(225, 195, 125), TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, "ALC / COMP • LIVE", f1, new Rectangle(txProc.Left + 8, txProc.Top + 5, txProc.Width - 16, 22), Color.FromArgb(165, 215, 180), TextFormatFlags.NoPadding);
            }

            using (Font fLegal = new Font("Consolas", 7.5f))
                TextRenderer.DrawText(g, "Icom live radio meters • exact internal TX audio-scope samples are not exposed over the documented USB/CI-V path", fLegal, new Rectangle(controlPad, Height - 29, Width - controlPad * 2, 18), Color.FromArgb(115, 150, 154), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (Font f = new Font("Segoe UI Semibold", 7.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, "REAL DATA ONLY", f, new Rectangle(controlPad, Height - 29, Width - controlPad * 2, 18), Color.FromArgb(80, 180, 130), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The meter view is a complete frame, so none of the scope layout below runs.
            return;
        }

        Rectangle status = new Rectangle(controlPad, 7, Math.Max(1, Width - controlPad * 2), 24);
        using (Font f1 = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold))
            TextRenderer.DrawText(g, (active ? "TX AUDIO SCOPE • REAL USB PCM" : "RX AUDIO SCOPE • REAL PCM") + (isRec ? " • REC" : ""), f1, status, active ? Color.FromArgb(245, 191, 54) : Color.FromArgb(94, 224, 234), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // Level is a 0..1 linear ratio, so 0.5 gives about -6 dBFS. Near-zero levels show a fixed
        // -90 so Log10 of zero is never taken.
        double db = currentLevel <= 0.0000001 ? -90 : 20.0 * Math.Log10(currentLevel);
        string levelText = "LEVEL " + (currentLevel * 100.0).ToString("0", CultureInfo.InvariantCulture) +
                           "% / " + db.ToString("0", CultureInfo.InvariantCulture) + " dBFS" +
                           (isClip ? " • CLIP" : "") +
                           (peakHz > 0 ? " • PEAK " + peakHz.ToString(CultureInfo.InvariantCulture) + " Hz" : "");
        using (Font f2 = new Font("Consolas", 8.2f, FontStyle.Bold))
            TextRenderer.DrawText(g, levelText, f2, status, isClip ? Color.FromArgb(255, 75, 75) : Color.FromArgb(180, 205, 208), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        int pad = 10;
        int top2 = 36;
        int bottom2 = Height - 36;
        int gap2 = 12;
        // The spectrum panel takes 58% of the inner width, and the waveform panel takes the rest
        // after the gap.
        int scopeW = Math.Max(180, (Width - pad * 2 - gap2) * 58 / 100);
        Rectangle spectrumRect = new Rectangle(pad, top2, scopeW, Math.Max(80, bottom2 - top2));
        Rectangle waveRect = new Rectangle(spectrumRect.Right + gap2, top2, Math.Max(120, Width - pad - (spectrumRect.Right + gap2)), spectrumRect.Height);

        using (SolidBrush scopeBg = new SolidBrush(Color.FromArgb(9, 18, 23)))
        {
            g.FillRectangle(scopeBg, spectrumRect);
            g.FillRectangle(scopeBg, waveRect);
        }
        DrawBorder(g, spectrumRect, Color.FromArgb(48, 85, 92));
        DrawBorder(g, waveRect, Color.FromArgb(48, 85, 92));

        using (Pen grid = new Pen(Color.FromArgb(28, 55, 61)))
        {
            for (int i = 1; i < 4; i++)
            {
                int x = spectrumRect.Left + (int)Math.Round(spectrumRect.Width * (i / 4.0));
                g.DrawLine(grid, x, spectrumRect.Top + 1, x, spectrumRect.Bottom - 1);
            }
            for (int i = 1; i < 4; i++)
            {
                int y = spectrumRect.Top + (int)Math.Round(spectrumRect.Height * (i / 4.0));
                g.DrawLine(grid, spectrumRect.Left + 1, y, spectrumRect.Right - 1, y);
            }
            for (int i = 1; i < 4; i++)
            {
                int y = waveRect.Top + (int)Math.Round(waveRect.Height * (i / 4.0));
                g.DrawLine(grid, waveRect.Left + 1, y, waveRect.Right - 1, y);
            }
        }

        using (Font title = new Font("Segoe UI Semibold", 7.8f, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, "SPECTRUM 0–4 kHz", title, new Rectangle(spectrumRect.Left + 6, spectrumRect.Top + 4, spectrumRect.Width - 12, 18), Color.FromArgb(145, 185, 190), TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "WAVEFORM", title, new Rectangle(waveRect.Left + 6, waveRect.Top + 4, waveRect.Width - 12, 18), Color.FromArgb(145, 185, 190), TextFormatFlags.NoPadding);
        }

        // A polyline needs two points, so an empty spectrum shows the waiting text instead.
        if (spectrum.Length > 1)
        {
            PointF[] points = new PointF[spectrum.Length];
            for (int i = 0; i < spectrum.Length; i++)
            {
                // Bins spread linearly across the panel, so the right edge is the highest kept
                // bin, at about 4 kHz.
                float x = spectrumRect.Left + 2 + (float)((double)i / (spectrum.Length - 1)) * (spectrumRect.Width - 4);
                // Maps -70 dB to the bottom and 0 dB to the top, so -35 dB plots halfway. Anything
                // down at the -80 floor is pinned to the bottom.
                double norm = (spectrum[i] + 70.0) / 70.0;
                if (norm < 0.0) norm = 0.0;
                if (norm > 1.0) norm = 1.0;
                float y = spectrumRect.Bottom - 2 - (float)(norm * (spectrumRect.Height - 26));
                points[i] = new PointF(x, y);
            }
            using (Pen p = new Pen(Color.FromArgb(83, 232, 229), 1.35f))
                g.DrawLines(p, points);
        }
        else
        {
            TextRenderer.DrawText(g, "WAITING FOR PCM AUDIO", Font, spectrumRect, Color.FromArgb(85, 110, 114), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        if (data.Length > 1)
        {
            // Only the newest 1600 samples at most are shown, thinned to one point per available
            // pixel column (at least 2).
            int window = Math.Min(data.Length, 1600);
            int start = data.Length - window;
            PointF[] points = new PointF[Math.Min(window, Math.Max(2, waveRect.Width - 4))];
            double center = waveRect.Top + (waveRect.Height * 0.54);
            double usable = Math.Max(12.0, (waveRect.Height - 34) * 0.43);
            for (int i = 0; i < points.Length; i++)
            {
                // Chooses the sample for each point by even spacing. For example, with 1600
                // samples and 400 points, point i reads offset round(1599·i/399).
                int offset = (int)Math.Round((window - 1) * (i / (double)(points.Length - 1)));
                float x = waveRect.Left + 2 + (float)(i / (double)(points.Length - 1)) * (waveRect.Width - 4);
                // The zero line sits at 54% of the height, with full scale swinging ±43% of the
                // height minus 34 (at least 12 px). Positive samples plot upward.
                float y = (float)(center - ((double)data[start + offset] / 32768.0) * usable);
                points[i] = new PointF(x, y);
            }
            using (Pen zero = new Pen(Color.FromArgb(52, 82, 88)))
                g.DrawLine(zero, waveRect.Left + 2, (float)center, waveRect.Right - 2, (float)center);
            using (Pen p = new Pen(Color.FromArgb(176, 238, 133), 1.15f))
                g.DrawLines(p, points);
        }
        else
        {
            TextRenderer.DrawText(g, "WAITING FOR PCM AUDIO", Font, waveRect, Color.FromArgb(85, 110, 114), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // The labels 0 to 4 sit on the same quarter positions as the vertical grid lines, one per
        // kHz.
        for (int i = 0; i <= 4; i++)
        {
            int x = spectrumRect.Left + (int)Math.Round(spectrumRect.Width * (i / 4.0));
            using (Font f = new Font("Consolas", 7.0f))
                TextRenderer.DrawText(g, i.ToString(CultureInfo.InvariantCulture) + (i == 4 ? " kHz" : ""), f, new Rectangle(x - 18, spectrumRect.Bottom - 18, 42, 15), Color.FromArgb(105, 135, 140), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }

        // Shows the rate the spectrum was computed with, which matches the displayed spectrum, and
        // falls back to the stored rate.
        string footer = (sr > 0 ? sr.ToString(CultureInfo.InvariantCulture) + " Hz" : "-- Hz") + " • PCM 16-bit • " + (string.IsNullOrWhiteSpace(source) ? "NO INPUT" : source);
        using (Font f = new Font("Consolas", 7.5f))
            TextRenderer.DrawText(g, footer, f, new Rectangle(pad, Height - 29, Width - pad * 2, 18), Color.FromArgb(115, 150, 154), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        using (Font f = new Font("Segoe UI Semibold", 7.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, "REAL DATA ONLY", f, new Rectangle(pad, Height - 29, Width - pad * 2, 18), Color.FromArgb(80, 180, 130), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
