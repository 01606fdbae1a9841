/// <summary>
/// Values are explicit, so reordering the members keeps each numeric code.
/// </summary>
public enum SilverShadowEngineCommandKind
{
    Frequency=0,
    ModeFilter=1,
    Ptt=2,
    Tuner=3,
    Tune=4
}
