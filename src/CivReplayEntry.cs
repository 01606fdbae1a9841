/// <summary>
/// One frame of a .ssrec file: its offset from the first frame, "RX" or "TX", and the full frame.
/// </summary>
public sealed class CivReplayEntry
{
    public double Milliseconds;
    public string Direction = "";
    public byte[] Frame;
}
