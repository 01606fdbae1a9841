using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// The banner: TxImage while TxActive, otherwise RxImage, scaled to fit with its aspect kept, over a
/// glow line that pulses with Pulse (0..1) in the accent colour, red in transmit.
/// </summary>
public sealed class BrandHeaderControl : Control
{
    public Image RxImage;
    public Image TxImage;
    public bool TxActive;
    public double Pulse;

    public BrandHeaderControl()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color glow = TxActive ? Color.FromArgb(235, 65, 70) : SilverShadowTheme.Accent;
        int alpha = 60 + (int)Math.Round(Math.Max(0, Math.Min(1, Pulse)) * 150);
        using (Pen p = new Pen(SilverShadowTheme.Alpha(alpha, glow), 2f)) g.DrawLine(p, 0, Height - 2, Width, Height - 2);
        Image img = TxActive && TxImage != null ? TxImage : RxImage;
        if (img == null || img.Width <= 0 || img.Height <= 0) return;
        float scale = Math.Min(Width / (float)img.Width, (Height - 3) / (float)img.Height);
        float w = img.Width * scale, h = img.Height * scale;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, (Width - w) / 2f, (Height - 3 - h) / 2f, w, h);
    }
}
