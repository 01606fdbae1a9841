/// <summary>
/// Where the direct CI-V scope stream stands; Off is 0, the value of a field never set.
/// </summary>
public enum DirectScopeState
{
    Off = 0,
    Idle,
    Starting,
    Fresh,
    Configure,
    Applying,
    Waiting,
    Live,
    Recover,
    CenterFallback
}
