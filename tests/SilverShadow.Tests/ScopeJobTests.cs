/*
 * Tests the spectrum scope fed by the radio's sweep and the jobs built on it: click-to-tune, span,
 * hold, view and waterfall buttons, band activity, smart scan, scope restart, the capability
 * scanner, auto-detect, the setup check, the Mk2 display, the diagnostics window and the IC-9700
 * repeater menu. Trace returns the panel's current trace and discards the peak trace. ScopeLive
 * waits up to 8 s for a sweep under a second old plus an existing trace. Most tests call it before
 * relying on scope data.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ScopeJobTests
{
    /// <summary>
    /// The result can be null until the panel holds a trace, which ScopeLive rules out before any
    /// test indexes it.
    /// </summary>
    private static double[] Trace(App app)
    {
        double[] trace, peak;
        app.Get<SpectrumPanel>("spectrum").Traces(out trace, out peak);
        return trace;
    }

    private static bool ScopeLive(App app)
    {
        // Requiring the last sweep to be under a second old, not merely present, is what lets the
        // restart test see the sweep stop and return.
        return App.WaitFor(() => (DateTime.UtcNow - app.Get<DateTime>("bridgeLastSweep")).TotalSeconds < 1 && Trace(app) != null, 8000);
    }

    [Fact]
    public void TheScopeShowsTheRadiosSweepAndAClickOnASignalTunesThere()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            Assert.True(ScopeLive(app));
            SpectrumPanel spectrum = app.Get<SpectrumPanel>("spectrum");
            // These edges give a 650000 Hz span, which is used below for both the trace bin and
            // the click pixel.
            Assert.Equal(26950000, spectrum.LowHz);
            Assert.Equal(27600000, spectrum.HighHz);
            // The signal on channel 19 stands well above the noise floor.
            int bin = (int)Math.Round((27185000 - 26950000) / 650000.0 * 474);
            // bin = round(235000 / 650000 * 474) = round(171.4) = 171. Bin 100 sits near 27087000,
            // where only noise is expected.
            Assert.True(App.WaitFor(() => Trace(app)[bin] > 0.35 && Trace(app)[100] < 0.3));

            int plotWidth = spectrum.Width - 9;
            // The plot is the panel width minus 9, starting 4 pixels in. For example, a 609-pixel
            // panel gives plotWidth 600 and x = 4 + round(0.3615 * 599) = 4 + 217 = 221.
            int x = 4 + (int)Math.Round((27185000 - 26950000) / 650000.0 * (plotWidth - 1));
            ControlTests.Raise(spectrum, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, 40, 0));
            ControlTests.Raise(spectrum, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, 40, 0));
            // The 1 kHz tolerance absorbs pixel rounding, since half a pixel is about 540 Hz on a
            // 600-pixel plot. Once tuned, sRaw is expected to read 110 there.
            Assert.True(App.WaitFor(() => Math.Abs(radio.Tuned() - 27185000) <= 1000));
            Assert.True(App.WaitFor(() => app.Get<int>("sRaw") == 110));
        }
    }

    [Fact]
    public void ASpanChangeCentresTheScopeAndHoldFreezesIt()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            Assert.True(ScopeLive(app));
            app.Click("btnScopeSpan");
            // The span click sends this frame, and the scope edges are then expected at 27125000
            // minus and plus the chosen span.
            Assert.True(radio.Got("27 14 00 00"));
            int span = app.Get<int>("scopeUserSpanHz");
            Assert.True(span > 0);
            Assert.True(App.WaitFor(() => app.Get<long>("udpScopeLowHz") == 27125000 - span && app.Get<long>("udpScopeHighHz") == 27125000 + span, 8000));

            app.Click("btnScopeHold");
            Assert.True(app.Get<SpectrumPanel>("spectrum").DisplayHold);
            // Hold is checked by value equality after a second of pumping. After release the trace
            // must differ again, showing sweeps land once more.
            double[] held = Trace(app);
            App.Pump(1000);
            Assert.Equal(held, Trace(app));
            app.Click("btnScopeHold");
            Assert.True(App.WaitFor(() => !Trace(app).SequenceEqual(held)));

            SpectrumPanel spectrum = app.Get<SpectrumPanel>("spectrum");
            app.Click("btnView");
            // One click from the default goes to view mode 3 with the panel hidden, and the next
            // click returns to mode 0.
            Assert.True(App.WaitFor(() => spectrum.ViewMode == 3 && !spectrum.Visible));
            app.Click("btnView");
            Assert.True(App.WaitFor(() => spectrum.ViewMode == 0 && spectrum.Visible));
            app.Click("btnWfColor");
            Assert.True(App.WaitFor(() => spectrum.WaterfallColorMode == 0));
            // Counting these frames first shows the speed button also writes to the radio, not
            // just the panel.
            int speedSends = radio.Count("27 1A 00 00");
            app.Click("btnWfSpeed");
            Assert.True(App.WaitFor(() => spectrum.WaterfallSpeedMode == 3 && radio.Count("27 1A 00 00") > speedSends));
            app.Menu("SCOPE AVG", "4x");
            app.Menu("PEAK HOLD");
            Assert.True(App.WaitFor(() => spectrum.AverageCount == 4 && spectrum.PeakHoldEnabled));
        }
    }

    [Fact]
    public void BandActivityMarksTheChannelsWithSignalsAndNextActiveTunesToOne()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            // activeUntil holds an expiry time per channel, and a channel counts as active while
            // its time is in the future. Channels 9 and 19 carry signals here, and 14 does not.
            DateTime[] active = app.Get<DateTime[]>("activeUntil");
            Assert.True(App.WaitFor(() => active[9] > DateTime.UtcNow && active[19] > DateTime.UtcNow, 8000));
            Assert.True(active[14] < DateTime.UtcNow);
            app.Click("btnNextActive");
            // Any of the active channels may come next. 27185000 is channel 19 and 27065000 is
            // channel 9.
            Assert.True(App.WaitFor(() => radio.Tuned() == 27185000 || radio.Tuned() == 27305000 || radio.Tuned() == 27065000));
            Assert.Contains("NEXT ACTIVE", app.Get<string>("statusText"));
            int margin = app.Get<int>("activityMargin");
            app.Click("btnActivityPlus");
            // Each press moves the margin by 2: one plus gives margin + 2, and two minus presses
            // from there give margin - 2.
            Assert.Equal(margin + 2, app.Get<int>("activityMargin"));
            app.Click("btnActivityMinus");
            app.Click("btnActivityMinus");
            Assert.Equal(margin - 2, app.Get<int>("activityMargin"));
        }
    }

    [Fact]
    public void SmartScanHopsChannelsAndStopsOnASignal()
    {
        using (var radio = new Radio())
        using (var app = new App(radio, settings: "SmartScanFrom=5\r\nSmartScanTo=12\r\nSmartScanDwellMs=1100\r\n"))
        {
            app.Connect();
            app.Get<Button[]>("chButtons")[5].PerformClick();
            app.Click("btnSmartScan");
            Assert.True(app.Get<bool>("smartScanRunning"));
            Assert.True(App.WaitFor(() => app.Get<bool>("smartScanPausedOnSignal"), 15000));
            // Channel 9 is the first channel in range with a signal. The frames for 27025000 and
            // 27035000 prove the scan hopped through earlier channels first.
            Assert.Equal(9, app.Get<int>("smartScanChannel"));
            Assert.True(radio.Got("05 00 50 02 27 00") && radio.Got("05 00 50 03 27 00"));
            App.Pump(2500);
            // After 2.5 s, more than two dwells, the radio is still on channel 9, so the pause
            // outlasts the dwell.
            Assert.Equal(27065000, radio.Tuned());
            app.Click("btnSmartScan");
            Assert.False(app.Get<bool>("smartScanRunning"));
        }
    }

    [Fact]
    public void RestartScopeManuallyBringsTheSweepBack()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            Assert.True(ScopeLive(app));
            // The waveform output is switched off, as from the radio's front panel.
            app.Call("SendCiv", new byte[] { 0x27, 0x11, 0x00 });
            App.Pump(800);
            // After 0.8 s with the waveform output off, no sweep has come for over half a second.
            Assert.True((DateTime.UtcNow - app.Get<DateTime>("bridgeLastSweep")).TotalSeconds > 0.5);
            app.Menu("RESTART SCOPE MANUALLY");
            Assert.True(ScopeLive(app));
            // The restart must also bring the direct scope state machine back to Live, not only
            // the sweep.
            Assert.True(App.WaitFor(() => app.Get<DirectScopeState>("directScopeState") == DirectScopeState.Live));
        }
    }

    [Fact]
    public void TheCapabilityScannerMarksTheRadiosFeaturesAndWritesItsReport()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            Assert.True(ScopeLive(app));
            // "Yes" answers the scanner's prompts, so the scan runs without user input.
            app.MessageAnswer = "Yes";
            app.Menu("RADIO CAPABILITY SCANNER");
            Assert.True(app.WaitForMessage("Capability scan completed", 40000));
            Assert.Equal("SUPPORTED", app.Call("GetCapabilityStatus", "S_METER"));
            Assert.Equal("SUPPORTED", app.Call("GetCapabilityStatus", "DIRECT_SCOPE"));
            Assert.Equal("SUPPORTED", app.Call("GetCapabilityStatus", "TUNER_STATUS"));
            // Single requires exactly one report, named after the detected model.
            string report = Directory.GetFiles(Path.Combine(app.DataDir(), "RadioReports"), "SilverShadow_Capability_IC-7300_*.sscap").Single();
            Assert.Contains("CAP|FREQUENCY|SUPPORTED", File.ReadAllText(report));
            // The upload goes to the vendor's server, which cannot be reached from here.
            Assert.True(app.WaitForMessage("Cannot reach the Silver Shadow radio-report server", 40000));
        }
    }

    [Fact]
    public void TestRadioReportsTheModel()
    {
        using (var radio = new Radio())
        using (var app = new App(radio, settings: "RadioModel=IC-705\r\n"))
        {
            app.Menu("TEST RADIO / AUTO-DETECT");
            // Auto-detect works without Connect and overrides the IC-705 in the settings.
            Assert.True(app.WaitForMessage("Radio detected: IC-7300"));
            Assert.Equal("IC-7300", app.Get<string>("selectedRadioModel"));
        }
    }

    [Fact]
    public void TheSetupCheckWritesADifferingSettingAfterTheUserAgreesAndKeepsABackup()
    {
        // extraArgs is appended to the stub's command line, so the radio starts with a setting
        // that differs from the recommended one.
        using (var radio = new Radio(extraArgs: "--set 71=0"))
        using (var app = new App(radio))
        {
            app.MessageAnswer = "Yes";
            app.Connect();
            Assert.True(app.WaitForMessage("CI-V Transceive → ON  (different)", 15000));
            Assert.True(radio.Got("1A 05 00 71 01", 15000));
            Assert.True(app.WaitForMessage("VERIFY OK", 15000));
            string backup = Directory.GetFiles(Path.Combine(app.DataDir(), "RadioBackups")).Single();
            // The backup file must record both the radio's current value and the recommended one
            // before the write.
            Assert.Contains("1A05 0071 current=00 recommended=01", File.ReadAllText(backup));
        }
    }

    [Fact]
    public void TheMk2DisplayShowsTheSweepAndTTurnsFollowVfoOn()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            Assert.True(ScopeLive(app));
            app.Click("btnMk2Main");
            Mk2ExternalDisplayForm mk2 = app.Get<Mk2ExternalDisplayForm>("mk2ExternalDisplay");
            Mk2ExternalDisplayCanvas canvas = App.Find<Mk2ExternalDisplayCanvas>(mk2, c => true);
            Assert.True(App.WaitFor(() => canvas.State != null && canvas.State.Samples != null && canvas.State.ScopeRecent));
            // OnKeyDown is protected, so the T key is delivered through reflection. It is expected
            // to set a 250000 Hz span, send it to the radio, and leave the display centred and
            // following the VFO.
            typeof(Form).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(mk2, new object[] { new KeyEventArgs(Keys.T) });
            Assert.Equal(250000, app.Get<int>("scopeUserSpanHz"));
            Assert.True(radio.Got("27 15 00 00 00 25 00 00"));
            Assert.True(App.WaitFor(() => canvas.State.FollowsVfo && canvas.State.ScopeCenter && canvas.State.ScopeRecent, 8000));
            mk2.Close();
        }
    }

    [Fact]
    public void TheDiagWindowShowsLiveCounters()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            Assert.True(ScopeLive(app));
            app.Click("btnBridgeDiag");
            TextBox text = app.Get<TextBox>("bridgeDiagText");
            Assert.True(App.WaitFor(() => text.Text.Contains("IC-7300")));
            string first = text.Text;
            // The diagnostics text must change after its first filled read, showing the counters
            // are live.
            Assert.True(App.WaitFor(() => text.Text != first));
            app.Get<Form>("bridgeDiagForm").Close();
        }
    }

    [Fact]
    public void TheRepeaterMenuOfAnIc9700On2mSendsDuplexAndTone()
    {
        using (var radio = new Radio("IC-9700"))
        using (var app = new App(radio, "A2"))
        {
            app.Connect();
            app.Get<ComboBox>("cmbBand").SelectedItem = "2M";
            // The repeater menu needs the 2M band active and the frequency above 144000000 before
            // any menu item is used.
            Assert.True(App.WaitFor(() => app.Get<string>("activeBand") == "2M" && app.Get<long>("currentFreq") > 144000000, 8000));
            app.Menu("DUP-");
            app.Menu("0.600 MHz");
            app.Menu("88.5 Hz");
            app.Menu("TONE");
            // The four menu items are each expected to send one of these frames.
            Assert.True(radio.Got("0F 11"));
            Assert.True(radio.Got("0D 00 60 00"));
            Assert.True(radio.Got("1B 00 00 08 85"));
            Assert.True(radio.Got("16 42 01"));
        }
    }
}
