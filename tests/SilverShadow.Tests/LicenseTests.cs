/*
 * Tests licence activation, trial start, the licence dialog shown at start-up and the licence info
 * box, all expecting the licence and trial servers to be unreachable.
 */
using System.Linq;
using System.Reflection;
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
        // A failed trial start must not leave a trial marked as active.
        Assert.False(SilverShadowLicense.IsTrialActive);
    }
}

public class LicenseStartTests
{
    [Fact]
    public void TheStartShowsTheActivationDialogWhoseButtonsRefuseAndClosingItEndsTheProgram()
    {
        // A fresh data home means the start-up finds none of the data that earlier tests left.
        string home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ss-licence-" + System.Guid.NewGuid().ToString("N"));
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        string activate = null, trial = null;
        // The answer is registered before Main, because Main blocks in the dialog's message loop
        // until the dialog closes.
        App.WhenDialog("License Activation", dlg =>
        {
            var message = (System.Windows.Forms.Label)typeof(SilverShadowActivationForm).GetField("message", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dlg);
            App.Find<System.Windows.Forms.TextBox>(dlg, t => true).Text = "SS-TEST-0000";
            App.Find<System.Windows.Forms.Button>(dlg, b => b.Text.StartsWith("ACTIVATE")).PerformClick();
            // The message is read right after each click, so each read catches the text that click
            // set.
            activate = message.Text;
            App.Find<System.Windows.Forms.Button>(dlg, b => b.Text.StartsWith("START FREE")).PerformClick();
            trial = message.Text;
        });
        typeof(SilverShadowForm).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        Assert.StartsWith("Cannot reach the Silver Shadow license server", activate);
        Assert.StartsWith("Cannot reach the Silver Shadow trial server", trial);
        // After the dialog closes, Main returns without opening a main window.
        Assert.Empty(System.Windows.Forms.Application.OpenForms.OfType<SilverShadowForm>());
        Assert.False(SilverShadowLicense.IsTrialActive);
        try { System.IO.Directory.Delete(home, true); } catch { }
    }

    [Fact]
    public void TheLicenceMenuShowsTheInfoBox()
    {
        using (var app = new App("Language=EN\r\n"))
        {
            app.Menu("LICENSE INFO");
            Assert.True(app.WaitForMessage("Silver Shadow License"));
            // The licence line is empty, and the device line shows the first 20 characters of
            // DeviceId.
            Assert.Contains("License: \r\nDevice: " + SilverShadowLicense.DeviceId().Substring(0, 20), app.Messages[0]);
        }
    }
}
