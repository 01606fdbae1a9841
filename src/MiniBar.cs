/*
 * Draws one labelled bar row whose scale and text are chosen by Caption, compared
 * case-insensitively. Reading turns RawValue, or DirectWatts for REF, into a fraction clamped to
 * 0..1 and a value string. OnPaint then lays out caption, bar and value from the control size and
 * colours the fill by caption. The fields are plain, so a change shows only after the next paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// One meter row: caption, bar and value. The scale follows Caption: S (S-units, full 241), REF
/// (reflected watts from DirectWatts, full 25 W), PWR (watts through PowerHalfRaw/PowerFullRaw),
/// SWR (full 120, orange from 80), ALC (percent of 120), COMP (percent of 241). A negative RawValue
/// shows "--".
/// </summary>
public sealed class MiniBar : Control
{
    public string Caption = "";
    public int RawValue = -1;
    public int PowerHalfRaw = 143;
    public int PowerFullRaw = 213;
    public int DirectWatts = -1;

    public MiniBar()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(15, 24, 30);
    }

    /// <summary>
    /// REF is tested before the negative-RawValue check, so it depends only on DirectWatts. For
    /// example, 10 W fills 0.4 of the bar and 30 W clamps to full.
    /// </summary>
    private void Reading(out double fraction, out string text)
    {
        int raw = RawValue;
        string cap = (Caption ?? "").ToUpperInvariant();
        if (cap == "REF")
        {
            fraction = DirectWatts >= 0 ? DirectWatts / 25.0 : 0;
            text = DirectWatts >= 0 ? DirectWatts.ToString(CultureInfo.InvariantCulture) + " W" : "--";
            return;
        }
        if (raw < 0) { fraction = 0; text = "--"; return; }
        if (cap == "PWR")
        {
            // PWR reuses MeterControl's two-segment curve, so the fraction is watts/100.
            int w = MeterControl.PowerWatts(raw, PowerHalfRaw, PowerFullRaw);
            fraction = w / 100.0;
            text = w.ToString(CultureInfo.InvariantCulture) + " W";
        }
        else if (cap == "SWR") { fraction = raw / 120.0; text = SilverShadowForm.SwrDisplay(raw); }
        else if (cap == "ALC") { fraction = raw / 120.0; text = ((int)Math.Round(Math.Min(1, raw / 120.0) * 100)).ToString(CultureInfo.InvariantCulture) + "%"; }
        else if (cap == "COMP") { fraction = raw / 241.0; text = ((int)Math.Round(Math.Min(1, raw / 241.0) * 100)).ToString(CultureInfo.InvariantCulture) + "%"; }
        else { fraction = raw / 241.0; text = SilverShadowForm.SText(raw); }
        // The clamp catches raws above full scale. For example, SWR raw 150 gives 1.25, which
        // draws as a full bar while the text still shows the reading.
        fraction = Math.Max(0, Math.Min(1, fraction));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        double fraction;
        string text;
        Reading(out fraction, out text);
        Rectangle frame = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        using (Pen border = new Pen(Color.FromArgb(37, 71, 81))) g.DrawRectangle(border, frame);
        // The caption and value columns take a fifth and a quarter of the width within fixed
        // bounds. The bar gets the rest, at least 12 px.
        int labelWidth = Math.Max(34, Math.Min(63, Width / 5));
        int valueWidth = Math.Max(44, Math.Min(80, Width / 4));
        int barHeight = Math.Max(6, Height / 4);
        Rectangle bar = new Rectangle(labelWidth, (Height - barHeight) / 2, Math.Max(12, Width - labelWidth - valueWidth - 10), barHeight);
        // The caption and value turn bright cyan once either reading is present, and stay grey
        // otherwise.
        bool active = RawValue >= 0 || DirectWatts >= 0;
        Color accent = active ? Color.FromArgb(111, 229, 241) : Color.FromArgb(113, 141, 148);
        float size = Math.Max(6.5f, Math.Min(9.5f, Height / 4.2f));
        using (Font labelFont = new Font("Segoe UI Semibold", size, FontStyle.Bold))
        using (Font valueFont = new Font("Consolas", size, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, Caption, labelFont, new Rectangle(7, 0, labelWidth - 10, Height), accent, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, text, valueFont, new Rectangle(bar.Right + 4, 0, Math.Max(1, Width - bar.Right - 10), Height), accent, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
        using (SolidBrush track = new SolidBrush(Color.FromArgb(37, 51, 55))) g.FillRectangle(track, bar);
        // For example, 0.5 of a 200 px bar fills 100 px.
        int fill = (int)Math.Round(fraction * bar.Width);
        if (fill > 0)
        {
            string cap = (Caption ?? "").ToUpperInvariant();
            // SWR fills orange from raw 80, PWR amber, REF orange, and every other caption cyan.
            Color c = cap == "SWR" && RawValue >= 80 ? Color.FromArgb(255, 145, 68) : cap == "PWR" ? Color.FromArgb(237, 184, 98) : cap == "REF" ? Color.FromArgb(255, 145, 68) : Color.FromArgb(66, 208, 221);
            using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, bar.Left, bar.Top, fill, bar.Height);
        }
    }
}
