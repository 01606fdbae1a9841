using System;
using System.Drawing;

/// <summary>
/// The program's accent colour and the shades derived from it. The shades are worked out from the
/// current Accent on every read, so a new accent reaches every control that repaints.
/// </summary>
public static class SilverShadowTheme
{
    /// <summary>
    /// Bronze (184,134,62) until the main window sets the saved accent; the activation dialog runs
    /// before that.
    /// </summary>
    public static Color Accent = Color.FromArgb(184, 134, 62);

    public static Color AccentDark { get { return Dark(0.5); } }
    public static Color AccentLight { get { return Blend(Accent, Color.White, 0.3); } }
    public static Color AccentSoft { get { return Blend(AccentLight, Color.FromArgb(150, 150, 150), 0.35); } }
    public static Color Muted { get { return Blend(Accent, Color.FromArgb(150, 150, 150), 0.55); } }

    /// <summary>
    /// The accent scaled by factor: 0.5 gives half of each channel, 1 the accent itself.
    /// </summary>
    public static Color Dark(double factor)
    {
        Color a = Accent;
        return Color.FromArgb(255, Channel(a.R * factor), Channel(a.G * factor), Channel(a.B * factor));
    }

    public static Color Alpha(int alpha, Color c)
    {
        return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), c);
    }

    private static Color Blend(Color from, Color to, double amount)
    {
        return Color.FromArgb(255, Channel(from.R + (to.R - from.R) * amount), Channel(from.G + (to.G - from.G) * amount), Channel(from.B + (to.B - from.B) * amount));
    }

    private static int Channel(double v)
    {
        return Math.Max(0, Math.Min(255, (int)Math.Round(v)));
    }
}
