using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The dark renderer of the Tools, roger and QSO menus. It keeps no state, so one instance serves
/// every drop-down, and it reads the theme colours each time it draws.
/// </summary>
public sealed class SilverShadowMenuRenderer : ToolStripProfessionalRenderer
{
    private static readonly Color Back = Color.FromArgb(11, 18, 24);
    private static readonly Color Text = Color.FromArgb(210, 225, 228);
    private static readonly Color DisabledText = Color.FromArgb(95, 110, 114);

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using (SolidBrush b = new SolidBrush(Back)) e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        using (SolidBrush b = new SolidBrush(Back)) e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using (Pen p = new Pen(SilverShadowTheme.AccentDark)) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        Rectangle r = new Rectangle(Point.Empty, e.Item.Size);
        Color c = e.Item.Selected && e.Item.Enabled ? SilverShadowTheme.Alpha(85, SilverShadowTheme.AccentDark) : Back;
        using (SolidBrush b = new SolidBrush(Back)) e.Graphics.FillRectangle(b, r);
        using (SolidBrush b = new SolidBrush(c)) e.Graphics.FillRectangle(b, r);
        // The menus hide the image margin, so a checked item gets an accent bar at its left edge
        // and a check mark at its right.
        ToolStripMenuItem item = e.Item as ToolStripMenuItem;
        if (item == null || !item.Checked) return;
        using (SolidBrush b = new SolidBrush(SilverShadowTheme.Accent)) e.Graphics.FillRectangle(b, 1, 2, 3, r.Height - 4);
        TextRenderer.DrawText(e.Graphics, "✓", e.Item.Font, new Rectangle(r.Width - 22, 0, 18, r.Height), SilverShadowTheme.AccentLight, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? (e.Item.Selected ? Color.FromArgb(245, 235, 212) : Text) : DisabledText;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        int y = e.Item.Height / 2;
        using (Pen p = new Pen(SilverShadowTheme.AccentDark)) e.Graphics.DrawLine(p, 4, y, e.Item.Width - 4, y);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = e.Item != null && !e.Item.Enabled ? DisabledText : SilverShadowTheme.AccentLight;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        // Drawn with the item background instead, since the menus hide the check margin.
    }
}
