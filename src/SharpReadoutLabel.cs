using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// The frequency readout. The text is drawn without padding; CenterText centres it on its own
/// glyph box, TextYOffset moves it in pixels, and the font shrinks when the text would not fit.
/// Without TransparentFace a dark rounded face is drawn behind the digits.
/// </summary>
public sealed class SharpReadoutLabel : Label
{
    public bool TransparentFace;
    public bool CenterText;
    public int TextYOffset;

    public SharpReadoutLabel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        AutoSize = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (!TransparentFace)
        {
            using (GraphicsPath face = PillButton.RoundedPath(new RectangleF(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), Math.Min(8, Height / 4f)))
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(9, 18, 23))) g.FillPath(b, face);
                using (Pen p = new Pen(SilverShadowTheme.AccentDark)) g.DrawPath(p, face);
            }
        }
        string text = Text ?? "";
        if (text.Length == 0) return;
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        Font font = Font;
        Size size = TextRenderer.MeasureText(g, text, font, Size.Empty, flags);
        Font shrunk = null;
        if (size.Width > Width && size.Width > 0)
        {
            shrunk = new Font(font.FontFamily, Math.Max(5.5f, font.Size * Width / (float)size.Width), font.Style);
            font = shrunk;
            size = TextRenderer.MeasureText(g, text, font, Size.Empty, flags);
        }
        int x = CenterText ? (Width - size.Width) / 2 : 0;
        int y = (CenterText ? (Height - size.Height) / 2 : 0) + TextYOffset;
        Color fore = Enabled ? ForeColor : Color.FromArgb(90, 104, 108);
        TextRenderer.DrawText(g, text, font, new Point(x, y), fore, flags);
        if (shrunk != null) shrunk.Dispose();
    }
}
