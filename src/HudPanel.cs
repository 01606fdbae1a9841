using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// A panel framed by the chamfered HUD band: a 3 px AccentDark band with 12 px chamfers and a thin
/// AccentLight bevel inside. With OpenBottomChrome the sides run to the bottom edge and the bottom
/// stays open, so the footer panel below continues the frame.
/// </summary>
public sealed class HudPanel : Panel
{
    public bool OpenBottomChrome;

    public HudPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int right = Math.Max(24, ClientSize.Width - 6);
        int bottom = Math.Max(24, ClientSize.Height - 8);
        Point[] band = OpenBottomChrome
            ? new[] { new Point(2, ClientSize.Height), new Point(2, 14), new Point(14, 2), new Point(right - 12, 2), new Point(right, 14), new Point(right, ClientSize.Height) }
            : new[] { new Point(2, 14), new Point(14, 2), new Point(right - 12, 2), new Point(right, 14), new Point(right, bottom - 12), new Point(right - 12, bottom), new Point(14, bottom), new Point(2, bottom - 12), new Point(2, 14) };
        using (Pen bandPen = new Pen(SilverShadowTheme.AccentDark, 3f)) g.DrawLines(bandPen, band);
        using (Pen bevelPen = new Pen(SilverShadowTheme.AccentLight, 1.2f))
        {
            g.DrawLine(bevelPen, 16, 4, right - 13, 4);
            g.DrawLine(bevelPen, 4, 15, 4, OpenBottomChrome ? ClientSize.Height : bottom - 13);
        }
    }

    // Scrolling moves the children by blitting, which would drag the frame along with them.
    protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(); }
}
