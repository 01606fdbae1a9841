/*
 * Draws a caption on the left and a three-zone stepper box on the right, and turns clicks and
 * wheel turns over that box into single steps. The rectangle from StepperRect serves both painting
 * and hit testing, and each third of its width is one zone: minus, value, plus. User steps go
 * through StepBy, which clamps, repaints and raises ValueChangedByUser only when the value really
 * changes. The Value setter also clamps but raises nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// A stepper: caption, then "−", the value and "+". A click on − or + (or the mouse wheel) steps
/// by one within Minimum..Maximum and raises ValueChangedByUser; setting Value from code does not.
/// DecimalsMode 1 shows tenths ("1.2" + Suffix); DecimalsMode 0 shows a signed integer when the
/// range runs below zero. "--" until a value has been set.
/// </summary>
public sealed class VoiceValueControl : Control
{
    private string caption = "";
    private string suffix = "";
    private int minimum;
    private int maximum = 100;
    private int value;
    private int decimalsMode;
    /// <summary>
    /// False until Value is first assigned; while it is false the display reads "--" and steps are
    /// ignored.
    /// </summary>
    private bool hasValue;

    public event VoiceValueChangedHandler ValueChangedByUser;

    public VoiceValueControl()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(184, 204, 208);
        Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }

    public string Caption { get { return caption; } set { caption = value ?? ""; Invalidate(); } }
    public string Suffix { get { return suffix; } set { suffix = value ?? ""; Invalidate(); } }
    /// <summary>
    /// Changing Minimum or Maximum does not re-clamp the current value; the new range applies only
    /// at the next Value set or step.
    /// </summary>
    public int Minimum { get { return minimum; } set { minimum = value; Invalidate(); } }
    public int Maximum { get { return maximum; } set { maximum = value; Invalidate(); } }
    public int DecimalsMode { get { return decimalsMode; } set { decimalsMode = value; Invalidate(); } }

    public int Value
    {
        get { return value; }
        // The hasValue check lets the first assignment through even when it equals the default 0,
        // so the control leaves its "--" state.
        set { int v = Clamp(value); if (hasValue && this.value == v) return; this.value = v; hasValue = true; Invalidate(); }
    }

    private int Clamp(int v) { return Math.Max(minimum, Math.Min(maximum, v)); }

    private Rectangle StepperRect()
    {
        // The box takes half the width, held between 60 and 150 px: a 200 px control gets a 100 px
        // box that starts at x = 99.
        int w = Math.Max(60, Math.Min(Width / 2, 150));
        return new Rectangle(Width - w - 1, 2, w, Math.Max(8, Height - 5));
    }

    private void StepBy(int delta)
    {
        if (!Enabled || !hasValue) return;
        int v = Clamp(value + delta);
        if (v == value) return;
        value = v;
        Invalidate();
        VoiceValueChangedHandler h = ValueChangedByUser;
        if (h != null) h(this, v);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        Rectangle s = StepperRect();
        // Clicks in the middle third, over the value, do nothing.
        int zone = s.Width / 3;
        if (e.X >= s.Left && e.X < s.Left + zone) StepBy(-1);
        else if (e.X >= s.Right - zone && e.X <= s.Right) StepBy(1);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each wheel event moves exactly one step, whatever the size of its delta.
        if (e.Delta != 0) StepBy(e.Delta > 0 ? 1 : -1);
        HandledMouseEventArgs he = e as HandledMouseEventArgs;
        if (he != null) he.Handled = true;
    }

    private string ValueText()
    {
        if (!hasValue) return "--";
        // Mode 1 stores tenths, so 12 shows as "1.2", or as "1.2 dB" with suffix "dB". Other modes
        // append the suffix with no space.
        if (decimalsMode == 1) return (value / 10.0).ToString("0.0", CultureInfo.InvariantCulture) + (suffix.Length > 0 ? " " + suffix : "");
        string t = value.ToString(CultureInfo.InvariantCulture);
        // A plus sign is added only to positive values when the range allows negatives, so a range
        // of -3..3 shows "+2", "0" and "-2".
        if (minimum < 0 && value > 0) t = "+" + t;
        return t + suffix;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle s = StepperRect();
        int zone = s.Width / 3;
        Color text = Enabled ? ForeColor : Color.FromArgb(90, 104, 108);
        // The caption gets the space up to 6 px before the box and is cut off there with an
        // ellipsis.
        TextRenderer.DrawText(g, caption, Font, new Rectangle(2, 0, Math.Max(1, s.Left - 6), Height), Enabled ? SilverShadowTheme.AccentLight : text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        using (GraphicsPath path = PillButton.RoundedPath(s, 5))
        {
            using (SolidBrush back = new SolidBrush(Color.FromArgb(11, 24, 29))) g.FillPath(back, path);
            using (Pen border = new Pen(SilverShadowTheme.AccentDark)) g.DrawPath(border, path);
        }
        using (Pen sep = new Pen(Color.FromArgb(48, 78, 84)))
        {
            g.DrawLine(sep, s.Left + zone, s.Top + 3, s.Left + zone, s.Bottom - 3);
            g.DrawLine(sep, s.Right - zone, s.Top + 3, s.Right - zone, s.Bottom - 3);
        }
        TextRenderer.DrawText(g, "−", Font, new Rectangle(s.Left, s.Top, zone, s.Height), text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, "+", Font, new Rectangle(s.Right - zone, s.Top, zone, s.Height), text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, ValueText(), Font, new Rectangle(s.Left + zone, s.Top, s.Width - 2 * zone, s.Height), text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
