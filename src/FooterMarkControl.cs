/*
 * Paints one logo image centred at the largest size that keeps its aspect ratio, with its alpha
 * scaled by Pulse. Pulse is a plain field, so a new value shows only on the next paint, and a null
 * or zero-sized image leaves the control blank.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

/// <summary>
/// The small logo mark, fitted into the control, its opacity following Pulse (0..1).
/// </summary>
public sealed class FooterMarkControl : Control
{
    public Image MarkImage;
    public double Pulse;

    public FooterMarkControl()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (MarkImage == null || MarkImage.Width <= 0 || MarkImage.Height <= 0) return;
        Graphics g = e.Graphics;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // The smaller ratio makes the whole image fit: a 200×100 image in a 100×100 control scales
        // by 0.5 to 100×50.
        float scale = Math.Min(Width / (float)MarkImage.Width, Height / (float)MarkImage.Height);
        float w = MarkImage.Width * scale, h = MarkImage.Height * scale;
        // The mark's opacity follows the pulse between 60 and 100 percent.
        using (ImageAttributes fade = new ImageAttributes())
        {
            // A new ColorMatrix starts as identity, so only alpha is scaled. Pulse 0.5 gives 0.8,
            // and values outside 0..1 are clamped first.
            fade.SetColorMatrix(new ColorMatrix { Matrix33 = 0.6f + 0.4f * (float)Math.Max(0, Math.Min(1, Pulse)) });
            g.DrawImage(MarkImage, Rectangle.Round(new RectangleF((Width - w) / 2f, (Height - h) / 2f, w, h)), 0, 0, MarkImage.Width, MarkImage.Height, GraphicsUnit.Pixel, fade);
        }
    }
}
