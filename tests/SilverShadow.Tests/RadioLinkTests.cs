using System.Windows.Forms;
using Xunit;

public class RadioLinkTests
{
    [Fact]
    public void ConnectFindsTheIc7300AndShowsItsFrequencyAndMode()
    {
        using (var radio = new Radio())
        using (var app = new App(radio, settings: "RadioModel=IC-705\r\n"))
        {
            Assert.Equal("IC-705", app.Get<string>("selectedRadioModel"));
            app.Connect();
            Assert.Equal("IC-7300", app.Get<string>("selectedRadioModel"));
            Assert.True(App.WaitFor(() => app.Get<Label>("lblFreq").Text == "27.125.000"));
            Assert.Equal(5, app.Get<int>("currentMode"));
            Assert.True(App.WaitFor(() => app.Get<Label>("lblMode").Text.StartsWith("FM")));
        }
    }

    [Fact]
    public void VfoStepChannelAndBandReachTheRadio()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            // One notch up at the starting step, 27125000 + 1000 = 27126000, is the frame expected
            // here.
            ControlTests.Raise(app.Get<VfoTuneKnob>("vfoKnob"), "OnMouseWheel", new HandledMouseEventArgs(MouseButtons.None, 0, 5, 5, 120));
            Assert.True(radio.Got("05 00 60 12 27 00"));
            // Button 19 gives 27185000 and is also expected to send mode 05, the same index
            // currentMode holds after connecting.
            app.Get<Button[]>("chButtons")[19].PerformClick();
            Assert.True(radio.Got("05 00 50 18 27 00"));
            Assert.True(radio.Got("06 05 01"));
            app.Get<ComboBox>("cmbBand").SelectedItem = "20M";
            // The 20M band lands on 14200000, which the decoded frame and currentFreq must agree
            // on.
            Assert.True(radio.Got("05 00 00 20 14 00"));
            Assert.True(App.WaitFor(() => app.Get<long>("currentFreq") == 14200000));
        }
    }

    [Fact]
    public void PttKeysAndUnkeysAndTheTxTimeoutUnkeys()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            Button ptt = app.Get<Button>("btnPtt");
            // Press and release are raised as separate mouse events, so keying follows the button
            // being held rather than a click.
            ControlTests.Raise(ptt, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Assert.True(radio.Got("1C 00 01"));
            // lastTx is polled because the window records TX state some time after the frame goes
            // out.
            Assert.True(App.WaitFor(() => app.Get<int>("lastTx") == 1));
            ControlTests.Raise(ptt, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Assert.True(radio.Got("1C 00 00"));
            Assert.True(App.WaitFor(() => app.Get<int>("lastTx") == 0));

            // A shorter limit than the menu's 30 s, so the test need not wait that long.
            app.Set("txTimeoutSeconds", 2);
            // The hold button latches TX, so only the 2 s timeout can unkey it here.
            app.Click("btnPttHold");
            Assert.True(App.WaitFor(() => app.Get<int>("lastTx") == 1));
            // Counting unkey frames first separates the timeout's unkey from the earlier release.
            int offs = radio.Count("1C 00 00");
            Assert.True(App.WaitFor(() => radio.Count("1C 00 00") > offs, 5000));
            Assert.True(App.WaitFor(() => app.Get<int>("lastTx") == 0));
            Assert.Contains("TX TIMEOUT", app.Get<string>("statusText"));
        }
    }

    [Fact]
    public void T1PlaysAVoiceMemoryAndAutoRogerFollowsTheEndOfTx()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            // Index 0 picks T1, whose playback is expected as "28 00 01". Index 2 later gives "28
            // 00 03", so the button index follows the memory number.
            app.Get<Button[]>("toneButtons")[0].PerformClick();
            app.Click("rightRogerTest");
            Assert.True(radio.Got("28 00 01"));
            Assert.True(App.WaitFor(() => app.Get<int>("lastTx") == 1));
            Assert.True(App.WaitFor(() => app.Get<int>("lastTx") == 0));

            app.Get<Button[]>("toneButtons")[2].PerformClick();
            app.Click("btnAuto");
            Assert.True(app.Get<bool>("autoRoger"));
            App.Pump(500);
            Button ptt = app.Get<Button>("btnPtt");
            ControlTests.Raise(ptt, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Assert.True(App.WaitFor(() => app.Get<int>("lastTx") == 1));
            ControlTests.Raise(ptt, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            // With auto roger on, releasing PTT is expected to play the chosen memory.
            Assert.True(radio.Got("28 00 03"));
        }
    }

    [Fact]
    public void TheMetersShowTheRadiosReadings()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            app.Get<Button[]>("chButtons")[9].PerformClick();
            // Channel 9's signal must show the same raw reading, 150, on both the needle meter and
            // the bar.
            Assert.True(App.WaitFor(() => app.Get<MeterControl>("sMeter").RawValue == 150));
            Assert.True(App.WaitFor(() => app.Get<MiniBar>("sBar").RawValue == 150));
            app.Click("btnPttHold");
            // While held in TX, power must read at least 210 and SWR exactly 20.
            Assert.True(App.WaitFor(() => app.Get<MiniBar>("pwrBar").RawValue >= 210 && app.Get<MiniBar>("swrBar").RawValue == 20));
            Assert.True(App.WaitFor(() => app.Get<MeterControl>("sMeter").TxActive));
            app.Click("btnPttHold");
            Assert.True(App.WaitFor(() => app.Get<int>("lastTx") == 0));
        }
    }

    [Fact]
    public void DisconnectUnkeysAndClosesThePort()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            app.Click("btnPttHold");
            Assert.True(radio.Got("1C 00 01"));
            // Unkey frames are counted before disconnecting, so a higher count afterwards proves
            // the disconnect sent its own unkey. The state and the port are checked right after
            // the click, with no waiting.
            int offs = radio.Count("1C 00 00");
            app.Click("btnConnect");
            Assert.False(app.Get<bool>("connected"));
            Assert.Null(app.Get<System.IO.Ports.SerialPort>("port"));
            Assert.True(radio.Count("1C 00 00") > offs);
        }
    }

    [Fact]
    public void ALostLineReconnectsWhenThePortComesBack()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            // Stop kills socat and the port path vanishes. The app must then drop the link and arm
            // reconnect within 8 s, and reconnect once Start recreates the same link path.
            radio.Stop();
            Assert.True(App.WaitFor(() => !app.Get<bool>("connected") && app.Get<bool>("autoReconnectArmed"), 8000));
            radio.Start();
            Assert.True(App.WaitFor(() => app.Get<bool>("connected"), 10000));
            Assert.Contains("RESTORED", app.Get<string>("statusText"));
        }
    }
}
