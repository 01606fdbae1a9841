using Xunit;

public class LicenseTests
{
    [Fact]
    public void ActivationRefusesWithAMessageWhenTheServerCannotBeReached()
    {
        string message;
        Assert.False(SilverShadowLicense.TryActivate("SS-TEST-KEY", out message));
        Assert.Contains("Cannot reach the Silver Shadow license server", message);
    }

    [Fact]
    public void TrialRefusesWithAMessageWhenTheServerCannotBeReached()
    {
        string message;
        Assert.False(SilverShadowLicense.TryStartTrial(out message));
        Assert.Contains("Internet access is required", message);
        Assert.False(SilverShadowLicense.IsTrialActive);
    }
}
