/*
 * Tests the external display window and canvas without any radio. A key press is sent straight to
 * the form, and snapshots are fed to the canvas, whose private waterfall is counted by reflection.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class Mk2DisplayTests
{
    private static Mk2DisplayState Sweep(long ticks)
    {
        // Every sweep has the same span and 475 samples of value 60, so only the tick count tells
        // two sweeps apart.
        return new Mk2DisplayState { Connected = true, ScopeSupported = true, ScopeLowHz = 27000000, ScopeHighHz = 28000000, ScopeMax = 160, ScopeSweepTicks = ticks, Samples = Enumerable.Repeat((byte)60, 475).ToArray() };
    }

    private static int WaterfallRows(Mk2ExternalDisplayCanvas canvas)
    {
        object ring = typeof(Mk2ExternalDisplayCanvas).GetField("waterfall", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(canvas);
        // Reads the ring's row count through its public Rows field.
        return (int)ring.GetType().GetField("Rows").GetValue(ring);
    }

    [Fact]
    public void TheTKeyReachesTheFollowVfoAction()
    {
        int toggles = 0;
        using (var form = new Mk2ExternalDisplayForm(() => new Mk2DisplayState(), () => toggles++))
        {
            // OnKeyDown is called directly, without a message loop.
            typeof(Form).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { new KeyEventArgs(Keys.T) });
            Assert.Equal(1, toggles);
        }
    }

    [Fact]
    public void OnlyANewSweepAddsAWaterfallRowAndTheStateIsKeptAsGiven()
    {
        var canvas = new Mk2ExternalDisplayCanvas();
        Mk2DisplayState first = Sweep(100);
        canvas.UpdateSnapshot(first);
        // The same tick count again is taken as the same sweep and adds no row.
        canvas.UpdateSnapshot(Sweep(100));
        Assert.Equal(1, WaterfallRows(canvas));
        canvas.UpdateSnapshot(Sweep(200));
        Assert.Equal(2, WaterfallRows(canvas));
        // An older snapshot is still taken as the current state, by reference.
        canvas.UpdateSnapshot(first);
        Assert.Same(first, canvas.State);
    }
}
