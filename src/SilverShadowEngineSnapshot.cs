using System;

/// <summary>
/// What the radio engine has requested and what the radio has confirmed. -1 means no value yet.
/// </summary>
public sealed class SilverShadowEngineSnapshot
{
    public long RequestedFrequencyHz;
    public long ConfirmedFrequencyHz;
    public int RequestedMode = -1;
    public int RequestedFilter = -1;
    public int ConfirmedMode = -1;
    public int ConfirmedFilter = -1;
    public int RequestedTx = -1;
    public int ConfirmedTx = -1;
    public int RequestedTuner = -1;
    public int ConfirmedTuner = -1;
    public int ConfirmedSRaw = -1;
    public int ConfirmedPowerRaw = -1;
    public int ConfirmedSwrRaw = -1;
    public int ConfirmedAlcRaw = -1;
    public int ConfirmedCompRaw = -1;
    public int ConfirmedSquelchOpen = -1;
    public long MeterConfirmSequence;
    public DateTime LastMeterConfirmUtc = DateTime.MinValue;
    public long LastQueuedSequence;
    public long LastSentSequence;
    public DateTime LastCommandUtc = DateTime.MinValue;
    public DateTime LastConfirmUtc = DateTime.MinValue;
}
