/// <summary>
/// One read of the capability scan. The scanner thread and the frame observer share the same
/// instance and update Status and Detail on it; AlternateCmd and ExpectedSub are -1 when unused.
/// </summary>
public sealed class CapabilityProbe
{
    public readonly string Key;
    public readonly string Label;
    public readonly byte[] Payload;
    public readonly int ExpectedCmd;
    public readonly int AlternateCmd;
    public readonly int ExpectedSub;
    public string Status = "";
    public string Detail = "";

    public CapabilityProbe(string key, string label, byte[] payload, int expectedCmd, int alternateCmd, int expectedSub)
    {
        Key = key;
        Label = label;
        Payload = payload;
        ExpectedCmd = expectedCmd;
        AlternateCmd = alternateCmd;
        ExpectedSub = expectedSub;
    }
}
