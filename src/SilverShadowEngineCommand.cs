/// <summary>
/// One command of the radio engine's queues, with the state it requests.
/// </summary>
public sealed class SilverShadowEngineCommand
{
    public readonly SilverShadowEngineCommandKind Kind;
    public readonly byte[] Payload;
    public readonly long Sequence;
    public long FrequencyHz;
    public byte Mode;
    public byte Filter;
    public int StateValue;
    public long PttGeneration;

    public SilverShadowEngineCommand(SilverShadowEngineCommandKind kind, byte[] payload, long sequence)
    {
        Kind = kind;
        Payload = payload;
        Sequence = sequence;
    }
}
