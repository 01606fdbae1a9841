using System.Drawing;

/// <summary>
/// The PillButton of the channel grid, Freeband and REC: nearly square corners and a regular
/// font; the two text lines and the 1-4 px border are drawn inside by PillButton.
/// </summary>
public class SharpChannelButton : PillButton
{
    public SharpChannelButton()
    {
        CornerRadius = 4;
        Font = new Font("Segoe UI Semibold", 8f, FontStyle.Regular);
    }
}
