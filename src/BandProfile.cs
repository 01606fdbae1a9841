/// <summary>
/// One band of the band list: its edges, the frequency and mode it starts on, the scope range code
/// that 27 1E takes and the step between its slot buttons (0 = no fixed step).
/// </summary>
public sealed class BandProfile
{
    public readonly string Key;
    public readonly long LowHz;
    public readonly long HighHz;
    public readonly long DefaultHz;
    public readonly byte RangeCode;
    public readonly int DefaultMode;
    public readonly long SlotStepHz;

    public BandProfile(string key, long lowHz, long highHz, long defaultHz, byte rangeCode, int defaultMode, long slotStepHz)
    {
        Key = key;
        LowHz = lowHz;
        HighHz = highHz;
        DefaultHz = defaultHz;
        RangeCode = rangeCode;
        DefaultMode = defaultMode;
        SlotStepHz = slotStepHz;
    }
}
