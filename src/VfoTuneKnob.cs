/*
 * Turns mouse-wheel notches and left-button vertical drags into +1/-1 steps, and draws a round
 * knob whose indicator follows the running step count. The wheel path collects deltas in
 * wheelRest, and the drag path measures from the dragY anchor. Both call Step, which updates
 * angleSteps, repaints and raises StepRequested once per step, so one fast move can raise several
 * events in a row.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// The VFO knob: StepRequested(+1/-1) once per mouse-wheel notch, or per 12 px of vertical drag
/// (up tunes up). The wheel is taken here, so the scrolling panel it sits in does not scroll.
/// </summary>
public sealed class VfoTuneKnob : Control
{
    private const int DragStepPixels = 12;
    /// <summary>
    /// Wheel delta not yet worth a full 120-unit notch, so a wheel that reports 40 per event steps
    /// on every third event.
    /// </summary>
    private int wheelRest;
    /// <summary>
    /// Y of the drag anchor; int.MinValue means no drag is in progress.
    /// </summary>
    private int dragY = int.MinValue;
    private int angleSteps;

    public event Action<int> StepRequested;

    public VfoTuneKnob()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.SizeNS;
    }

    private void Step(int direction)
    {
        angleSteps += direction;
        Invalidate();
        Action<int> h = StepRequested;
        if (h != null) h(direction);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        // The wheel goes to the focused control, so the knob takes focus while the mouse is on it.
        if (Enabled && CanFocus) Focus();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        HandledMouseEventArgs he = e as HandledMouseEventArgs;
        if (he != null) he.Handled = true;
        if (!Enabled) return;
        wheelRest += e.Delta;
        // Several notches in one event give several steps: a delta of 300 steps twice and leaves
        // 60 for the next event.
        while (wheelRest >= 120) { wheelRest -= 120; Step(1); }
        while (wheelRest <= -120) { wheelRest += 120; Step(-1); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (Enabled && e.Button == MouseButtons.Left) dragY = e.Y;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A move without the left button held does not step, even while the anchor is still set.
        if (dragY == int.MinValue || (e.Button & MouseButtons.Left) == 0) return;
        // The anchor moves by whole steps, so the remainder carries over: dragging up 30 px steps
        // twice and leaves 6 px toward the next step.
        while (dragY - e.Y >= DragStepPixels) { dragY -= DragStepPixels; Step(1); }
        while (e.Y - dragY >= DragStepPixels) { dragY += DragStepPixels; Step(-1); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragY = int.MinValue;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The diameter is the shorter side less 4 px, and at least 8, so a 40x30 control gets a 26
        // px circle centred in it.
        int d = Math.Max(8, Math.Min(Width, Height) - 4);
        RectangleF body = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
        Color ring = Enabled ? SilverShadowTheme.Accent : Color.FromArgb(70, 76, 78);
        using (LinearGradientBrush b = new LinearGradientBrush(body, Color.FromArgb(48, 44, 40), Color.FromArgb(10, 10, 10), LinearGradientMode.ForwardDiagonal))
            g.FillEllipse(b, body);
        using (Pen p = new Pen(ring, Math.Max(1.5f, d / 18f))) g.DrawEllipse(p, body);
        // The indicator turns 15 degrees per step.
        double a = (-90 + angleSteps * 15) * Math.PI / 180;
        float cx = body.Left + d / 2f, cy = body.Top + d / 2f, r = d / 2f;
        using (Pen p = new Pen(Enabled ? SilverShadowTheme.AccentLight : ring, Math.Max(2f, d / 14f)))
        {
            p.StartCap = LineCap.Round;
            p.EndCap = LineCap.Round;
            g.DrawLine(p, cx + (float)Math.Cos(a) * r * 0.45f, cy + (float)Math.Sin(a) * r * 0.45f, cx + (float)Math.Cos(a) * r * 0.8f, cy + (float)Math.Sin(a) * r * 0.8f);
        }
    }
}
