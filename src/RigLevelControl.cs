using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// A CI-V 0x14 level (0-255) as a caption, a bar and a value: DisplayMode 0 shows percent, 1 shows
/// 0.0-10.0, and -1 shows "--". A click or drag sets the level; ValueChangedByUser is raised once,
/// when the mouse is released on a changed level, and never when code sets RawValue.
/// </summary>
public sealed class RigLevelControl : Control
{
    private string caption = "";
    private int displayMode;
    private int rawValue = -1;
    private int dragValue = -1;

    public event RigLevelChangedHandler ValueChangedByUser;

    public RigLevelControl()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(184, 204, 208);
        Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }

    public string Caption { get { return caption; } set { value = value ?? ""; if (caption == value) return; caption = value; Invalidate(); } }
    public int DisplayMode { get { return displayMode; } set { if (displayMode == value) return; displayMode = value; Invalidate(); } }

    public int RawValue
    {
        get { return rawValue; }
        set { value = value < 0 ? -1 : Math.Min(255, value); if (rawValue == value) return; rawValue = value; Invalidate(); }
    }

    private Rectangle BarRect()
    {
        int labelWidth = Math.Max(34, Math.Min(70, Width / 5));
        int valueWidth = Math.Max(38, Math.Min(56, Width / 5));
        int h = Math.Max(6, Height / 3);
        return new Rectangle(labelWidth + 4, (Height - h) / 2, Math.Max(10, Width - labelWidth - valueWidth - 12), h);
    }

    private int RawAt(int x)
    {
        Rectangle bar = BarRect();
        return (int)Math.Round(Math.Max(0, Math.Min(1, (x - bar.Left) / (double)Math.Max(1, bar.Width))) * 255);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Enabled || e.Button != MouseButtons.Left) return;
        dragValue = RawAt(e.X);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragValue < 0 || (e.Button & MouseButtons.Left) == 0) return;
        int v = RawAt(e.X);
        if (v != dragValue) { dragValue = v; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (dragValue < 0) return;
        int v = dragValue;
        dragValue = -1;
        // Each event is a write to the radio, so a drag sends only where it ends.
        if (v == rawValue) { Invalidate(); return; }
        rawValue = v;
        Invalidate();
        RigLevelChangedHandler h = ValueChangedByUser;
        if (h != null) h(this, v);
    }

    private string ValueText(int raw)
    {
        if (raw < 0) return "--";
        if (displayMode == 1) return (raw / 255.0 * 10.0).ToString("0.0", CultureInfo.InvariantCulture);
        return ((int)Math.Round(raw / 255.0 * 100.0)).ToString(CultureInfo.InvariantCulture) + "%";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // While dragging, the level under the mouse is shown instead of the last value read.
        int shown = dragValue >= 0 ? dragValue : rawValue;
        Rectangle bar = BarRect();
        Color text = Enabled ? ForeColor : Color.FromArgb(90, 104, 108);
        using (Font f = new Font(Font.FontFamily, Math.Max(6.5f, Math.Min(Font.Size, Height / 3.2f)), FontStyle.Bold))
        {
            TextRenderer.DrawText(g, caption, f, new Rectangle(2, 0, bar.Left - 4, Height), Enabled ? SilverShadowTheme.AccentLight : text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, ValueText(shown), f, new Rectangle(bar.Right + 4, 0, Math.Max(1, Width - bar.Right - 6), Height), text, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        using (SolidBrush back = new SolidBrush(Color.FromArgb(11, 24, 29))) g.FillRectangle(back, bar);
        using (Pen tick = new Pen(Color.FromArgb(34, 63, 69)))
            for (int i = 1; i < 4; i++) { int x = bar.Left + bar.Width * i / 4; g.DrawLine(tick, x, bar.Top + 1, x, bar.Bottom - 2); }
        if (shown > 0)
        {
            Rectangle fill = new Rectangle(bar.Left, bar.Top, Math.Max(1, (int)Math.Round(bar.Width * shown / 255.0)), bar.Height);
            Color c = Enabled ? SilverShadowTheme.Accent : Color.FromArgb(70, 80, 84);
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(bar.Left, bar.Top, bar.Width, bar.Height), SilverShadowTheme.AccentDark, c, LinearGradientMode.Horizontal))
                g.FillRectangle(b, fill);
        }
        using (Pen border = new Pen(Color.FromArgb(48, 78, 84))) g.DrawRectangle(border, bar);
    }
}
