/*
 * Exercises SpectrumPanel through its public setters and events, and through protected mouse
 * handlers invoked by name via ControlTests.Raise. Every sweep is a flat 475-byte array, so any
 * bin reads the same, and the asserts show byte 80 drawn as 0.5, 160 as 1.0 and 40 as 0.25. The
 * tests cover click-versus-drag tuning, averaging with peak hold, transmit hold, empty sweeps, and
 * passband-edge drags that become PBT requests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SpectrumPanelTests
{
    /// <summary>
    /// Every bin is equal, so a test may check any index.
    /// </summary>
    private static byte[] Flat(byte v) { return Enumerable.Repeat(v, 475).ToArray(); }

    /// <summary>
    /// Traces fills both arrays in one call, and each helper keeps just one of them.
    /// </summary>
    private static double[] Trace(SpectrumPanel p) { double[] t, peak; p.Traces(out t, out peak); return t; }
    private static double[] Peak(SpectrumPanel p) { double[] t, peak; p.Traces(out t, out peak); return peak; }

    [Fact]
    public void AClickTunesToTheFrequencyUnderTheMouseAndADragDoesNot()
    {
        var panel = new SpectrumPanel { Size = new System.Drawing.Size(796, 202) };
        panel.SetSweep(Flat(20), 27000000, 27500000);
        var tuned = new List<long>();
        panel.TuneRequested += hz => tuned.Add(hz);

        // A press and release at the same point count as a click, and x = 397 maps to 27.25 MHz.
        ControlTests.Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 397, 60, 0));
        ControlTests.Raise(panel, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 397, 60, 0));
        // A 200-pixel drag raises no tune, and the span asserts below show it does not pan the
        // view either.
        ControlTests.Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 60, 0));
        ControlTests.Raise(panel, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 300, 60, 0));

        Assert.Equal(new[] { 27250000L }, tuned);
        Assert.Equal(27000000, panel.LowHz);
        Assert.Equal(27500000, panel.HighHz);
    }

    [Fact]
    public void AveragesOnlyNewSweepsKeepsPeaksAndResetClearsThem()
    {
        var panel = new SpectrumPanel { AverageCount = 2, PeakHoldEnabled = true };
        byte[] b = Flat(160);
        panel.SetSweep(Flat(80), 14000000, 14350000);
        // The 0.5 and 1.0 sweeps average to 0.75. Passing the same array again leaves the trace at
        // 0.75, so a repeated array is not counted as a new sweep.
        panel.SetSweep(b, 14000000, 14350000);
        panel.SetSweep(b, 14000000, 14350000);
        Assert.Equal(0.75, Trace(panel)[100], 3);
        // With two sweeps kept, 1.0 and 0 average to 0.5, while the peak keeps the earlier
        // averaged 0.75 rather than the raw 1.0.
        panel.SetSweep(Flat(0), 14000000, 14350000);
        Assert.Equal(0.5, Trace(panel)[100], 3);
        Assert.Equal(0.75, Peak(panel)[100], 3);

        // Reset drops both the average history and the peak, so the 40 sweep alone gives 0.25.
        panel.ResetProcessing();
        Assert.Null(Peak(panel));
        panel.SetSweep(Flat(40), 14000000, 14350000);
        Assert.Equal(0.25, Trace(panel)[100], 3);
        Assert.Equal(0.25, Peak(panel)[100], 3);
    }

    [Fact]
    public void TransmitShowsTheLiveSweepButLeavesTheAverageAlone()
    {
        var panel = new SpectrumPanel { AverageCount = 4 };
        panel.SetSweep(Flat(80), 14000000, 14350000);
        panel.TxHold = true;
        // While held, the live sweep shows at 1.0 but is not added. On release the average still
        // holds only the 0.5 sweep.
        panel.SetSweep(Flat(160), 14000000, 14350000);
        Assert.Equal(1.0, Trace(panel)[0], 3);
        panel.TxHold = false;
        Assert.Equal(0.5, Trace(panel)[0], 3);
    }

    [Fact]
    public void AnEmptySweepKeepsTheLastPicture()
    {
        var panel = new SpectrumPanel();
        panel.SetSweep(Flat(80), 14000000, 14350000);
        // An empty array with zero bounds is ignored, keeping the trace and the span.
        panel.SetSweep(new byte[0], 0, 0);
        Assert.Equal(0.5, Trace(panel)[0], 3);
        Assert.Equal(14350000, panel.HighHz);
    }

    [Fact]
    public void DraggingAPassbandEdgeSetsItsPbtAndAMiddleClickCentres()
    {
        // 25 Hz per pixel, with the USB passband 14.2000-14.2024 MHz starting at x = 397.
        var panel = new SpectrumPanel { Size = new System.Drawing.Size(796, 202), CurrentHz = 14200000, FilterWidthHz = 2400, OperatingMode = 1 };
        // 19650 Hz across 786 pixels gives the 25 Hz step.
        panel.SetSweep(Flat(20), 14190175, 14209825);
        var set = new List<int[]>();
        int centred = 0;
        var tuned = new List<long>();
        panel.PbtSetRequested += (which, raw) => set.Add(new[] { which, raw });
        panel.PbtCenterRequested += () => centred++;
        panel.TuneRequested += hz => tuned.Add(hz);

        // Pressing on the lower edge at 397 starts an edge drag, and two 6-pixel moves add up to
        // 300 Hz.
        ControlTests.Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 397, 60, 0));
        ControlTests.Raise(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 403, 60, 0));
        ControlTests.Raise(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 409, 60, 0));
        ControlTests.Raise(panel, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 409, 60, 0));
        ControlTests.Raise(panel, "OnMouseUp", new MouseEventArgs(MouseButtons.Middle, 1, 300, 60, 0));

        // Moving the lower edge up 300 Hz, a quarter of half the width, is PBT1 at 128 + 32.
        Assert.Equal(new[] { 1, 160 }, set[set.Count - 1]);
        // At most one request comes per move, no tune results, and a middle release only centres.
        Assert.True(set.Count <= 2);
        Assert.Empty(tuned);
        Assert.Equal(1, centred);
    }
}
