using System;
using System.Windows.Forms;
using Xunit;

public class RadioControlsTests
{
    [Fact]
    public void TheStepButtonSetsTheKnobsStepAndTheReadoutFollows()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            app.Click("btnVfoStep");
            // The step is read after the click, so the expected frequency follows whatever step
            // the button chose. Asserting it is not 1000 shows the click moved off the 1000 Hz a
            // wheel notch moves right after connecting.
            long step = (long)app.Call("CurrentVfoStepHz");
            Assert.NotEqual(1000, step);
            Assert.Contains("STEP", app.Get<Button>("btnVfoStep").Text);
            // A wheel delta of -120 is one notch down, so the radio should land on 27125000 minus
            // one step. For example, a 5000 Hz step gives 27120000.
            ControlTests.Raise(app.Get<VfoTuneKnob>("vfoKnob"), "OnMouseWheel", new HandledMouseEventArgs(MouseButtons.None, 0, 5, 5, -120));
            Assert.True(App.WaitFor(() => radio.Tuned() == 27125000 - step));
            // FreqText builds the expected label from the same value, so the check does not depend
            // on the display format.
            Assert.True(App.WaitFor(() => app.Get<Label>("lblFreq").Text == app.Call("FreqText", 27125000 - step) as string));
        }
    }

    [Fact]
    public void BandPagesSlotsAndFreebandTuneTheRadio()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            app.Click("btn555");
            Assert.True(App.WaitFor(() => radio.Tuned() == 27555000));
            // This is the same frame the USB menu item is expected to send in the mode test below.
            Assert.True(radio.Got("06 01 01"));

            app.Get<ComboBox>("cmbBand").SelectedItem = "10M";
            Assert.True(App.WaitFor(() => radio.Tuned() == 28500000, 8000));
            app.Click("btnPageNext");
            // One press of next is expected to leave the page index at 1, and the radio then lands
            // inside that page's range.
            Assert.Equal(1, app.Get<int>("activeBandPage"));
            Assert.True(App.WaitFor(() => radio.Tuned() >= 29000000 && radio.Tuned() <= 29700000, 8000));
            // The scope shows the page: fixed edges 29.0-29.7 MHz.
            Assert.True(radio.Got("27 1E 10 03 00 00 00 29 00 00 00 70 29 00", 8000));

            app.Get<Button[]>("chButtons")[3].PerformClick();
            // BandSlotLow supplies slot 3's lower edge, so the test holds for whatever band table
            // the window uses.
            Assert.True(App.WaitFor(() => radio.Tuned() == (long)app.Call("BandSlotLow", 3), 8000));
        }
    }

    [Fact]
    public void TheModeMenuAndFilterSetTheRadiosMode()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            app.Click("hudMode");
            ToolStripItem usb = App.ShownMenuItem("USB");
            Assert.NotNull(usb);
            usb.PerformClick();
            Assert.True(radio.Got("06 01 01"));
            Assert.True(App.WaitFor(() => app.Get<int>("currentMode") == 1));
            app.Click("hudFilter");
            // The filter click is expected to move from the first filter to FIL2, which the mode
            // label then shows.
            Assert.True(radio.Got("06 01 02"));
            Assert.True(App.WaitFor(() => app.Get<Label>("lblMode").Text == "USB / FIL2"));
        }
    }

    [Fact]
    public void AttNbAgcAndTheVolumeBarReachTheRadio()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            app.Click("hudAtt");
            Assert.True(radio.Got("11 20"));
            app.Click("hudNb");
            // NB is refused in the starting FM mode. A count of 0 proves no frame went out, and
            // only after SetMode switches to mode 1 does the second NB click reach the radio.
            Assert.Contains("NOT AVAILABLE IN FM", app.Get<string>("statusText"));
            Assert.Equal(0, radio.Count("16 22 01"));
            app.Call("SetMode", (byte)1, (byte)1);
            Assert.True(App.WaitFor(() => app.Get<int>("currentMode") == 1));
            app.Click("hudNb");
            Assert.True(radio.Got("16 22 01"));
            app.Click("hudAgc");
            Assert.True(radio.Got("16 12 03"));
            Panel volume = app.Get<Panel>("volTrack");
            // Pressing at x equal to the panel width, its right edge, sets full volume, so the
            // label is expected to read 100%.
            ControlTests.Raise(volume, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, volume.Width, 5, 0));
            Assert.True(radio.Got("14 01 02 55"));
            Assert.True(App.WaitFor(() => app.Get<Label>("lblVol").Text == "VOLUME  100%"));
        }
    }

    [Fact]
    public void NrNotchPreampAndAutoSquelchFromTheReceiveMenu()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            app.Menu("NR •");
            Assert.True(radio.Got("16 40 01"));
            app.Menu("AUTO NOTCH");
            Assert.True(radio.Got("16 41 01"));
            app.Menu("P.AMP •", "P.AMP1");
            Assert.True(radio.Got("16 02 01"));
            // On the quiet channel the squelch is lowered until it opens, then set just above.
            app.Menu("AUTO SQL", "NORMAL");
            // Auto squelch steps the level down until the squelch opens, so this waits up to 20 s,
            // and the status text ending in % marks the job as finished.
            Assert.True(App.WaitFor(() => app.Get<string>("statusText").EndsWith("%"), 20000));
            Assert.True(radio.Got("14 03 00 74"));
        }
    }

    [Fact]
    public void TheMeterStyleIsShownAndKept()
    {
        // Built from settings text alone, with no radio attached.
        using (var app = new App("Language=EN\r\n"))
        {
            app.Menu("METER STYLE", "ANALOG");
            Assert.Equal(2, app.Get<MeterControl>("sMeter").MeterStyle);
            // The style must already be in the settings file while the app is still running.
            Assert.Contains("MeterStyle=2", System.IO.File.ReadAllText(app.SettingsFile));
        }
    }
}
