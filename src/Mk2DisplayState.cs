/// <summary>
/// A snapshot of the radio and scope for the MK2 external display, built fresh on every poll.
/// Samples is null when no sweep belongs to the current view.
/// </summary>
public sealed class Mk2DisplayState
{
    public bool Connected;
    public string Model;
    public long FrequencyHz;
    public string Mode;
    public int Filter;
    public bool Tx;
    public int SMRaw;
    public int PowerRaw;
    public int PowerFullRaw;
    public string Agc;
    public string Preamp;
    public bool Comp;
    public bool AutoNotch;
    public bool NoiseBlanker;
    public bool ScopeSupported;
    public bool ScopeHold;
    public bool TxScopeLive;
    public bool ScopeCenter;
    public bool FollowsVfo;
    public long ScopeLowHz;
    public long ScopeHighHz;
    public int ScopeMax;
    public long ScopeSweepTicks;
    public bool VfoOutsideScope;
    public byte[] Samples;
    public bool ScopeRecent;
}
