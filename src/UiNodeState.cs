using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The unzoomed layout of one control, kept so zoom can be applied and undone.
/// </summary>
public sealed class UiNodeState
{
    public Control Item;
    public Rectangle Bounds;
    public AnchorStyles OriginalAnchor;
    public Font OriginalFont;
    public bool LabelAutoSize;
    public Size AutoScrollMin;
}
