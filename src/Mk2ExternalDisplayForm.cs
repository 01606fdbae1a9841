/*
 * Shows a live display state in a canvas that fills the window. One timer pulls a fresh snapshot
 * from the supplied provider every 75 ms and passes it to the canvas, keeping the canvas's own
 * recorded sweep while scope hold is on. A second timer runs every 33 ms and only repaints while
 * the canvas reports that it is animating. Keys reach the form first and map to canvas commands or
 * to full-screen toggling, and both timers are stopped and disposed when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class Mk2ExternalDisplayForm : Form {
    private readonly Func<Mk2DisplayState> provider;
    private readonly Action toggleFollowVfo;
    private readonly Mk2ExternalDisplayCanvas canvas;
    private readonly Timer refresh;
    private readonly Timer animation;
    /// <summary>
    /// savedBounds and savedBorder are written on entering full screen and read back on leaving, so
    /// they only matter while this is true.
    /// </summary>
    private bool fullScreen;
    private Rectangle savedBounds;
    private FormBorderStyle savedBorder;

    public Mk2ExternalDisplayForm(Func<Mk2DisplayState> provider, Action toggleFollowVfo) {
        this.provider = provider;
        this.toggleFollowVfo = toggleFollowVfo;
        Text = "Silver Shadow • MK2 External Display";
        BackColor = Color.Black;
        ClientSize = new Size(1280, 720);
        MinimumSize = new Size(680, 425);
        StartPosition = FormStartPosition.CenterScreen;
        // Lets the form's KeyDown handler see keys even while the canvas has focus.
        KeyPreview = true;
        // If the icon fails to load, the error is swallowed and the default icon stays.
        try { Icon = SilverShadowAssets.LoadIcon("SS_APP_ICON.ico"); } catch { }

        canvas = new Mk2ExternalDisplayCanvas();
        // The canvas gets the same callback, so its follow requests, including the T key, reach
        // the caller.
        canvas.ToggleFollowVfoRequested = toggleFollowVfo;
        canvas.Dock = DockStyle.Fill;
        Controls.Add(canvas);

        refresh = new Timer();
        refresh.Interval = 75;
        refresh.Tick += delegate {
            // Skips polling while the window is hidden or disposed, so the provider is not called
            // for a window nobody sees.
            if (IsDisposed || !Visible) return;
            try {
                Mk2DisplayState state = this.provider();
                Mk2DisplayState current = canvas.State;
                // The sweep is reused only if the canvas already holds a connected state for the
                // same model (case-insensitive) with more than 8 samples. A null sweep or a
                // 4-sample sweep falls through, and the incoming snapshot is shown as it is.
                bool livePreviewAvailable = state.ScopeHold &&
                    state.Connected &&
                    current != null && current.Connected &&
                    string.Equals(state.Model, current.Model, StringComparison.OrdinalIgnoreCase) &&
                    current.Samples != null && current.Samples.Length > 8;
                if (livePreviewAvailable) {
                    // While the scope is held, keep the sweep already recorded
                    // by this window instead of the incoming snapshot's samples.
                    state.Samples = current.Samples;
                    // The frequency bounds, maximum and sweep ticks are copied together with the
                    // samples so they describe the kept sweep.
                    state.ScopeLowHz = current.ScopeLowHz;
                    state.ScopeHighHz = current.ScopeHighHz;
                    state.ScopeMax = current.ScopeMax;
                    state.ScopeRecent = false;
                    state.ScopeSweepTicks = current.ScopeSweepTicks;
                }
                canvas.UpdateSnapshot(state);
                canvas.Invalidate();
            } catch (ObjectDisposedException) { }
            catch (Exception) { }
        };
        refresh.Start();

        animation = new Timer();
        animation.Interval = 33; // ~30 FPS
        animation.Tick += delegate {
            if (!IsDisposed && Visible && canvas.ShouldAnimate)
                canvas.Invalidate();
        };
        animation.Start();
        KeyDown += delegate(object sender, KeyEventArgs e) {
            // Each branch marks the key handled and returns, so one keystroke fires at most one
            // action.
            if (e.KeyCode == Keys.F11) { ToggleFullScreen(); e.Handled = true; return; }
            // Escape only acts in full screen and is ignored otherwise.
            if (e.KeyCode == Keys.Escape && fullScreen) { ToggleFullScreen(); e.Handled = true; return; }
            if (e.KeyCode == Keys.V) { canvas.CycleViewMode(); e.Handled = true; return; }
            if (e.KeyCode == Keys.G) { canvas.CycleGain(); e.Handled = true; return; }
            if (e.KeyCode == Keys.S) { canvas.CycleWaterfallSpeed(); e.Handled = true; return; }
            if (e.KeyCode == Keys.B) { canvas.SetViewMode(3); e.Handled = true; return; }
            if (e.KeyCode == Keys.F) { canvas.SetViewMode(4); e.Handled = true; return; }
            if (e.KeyCode == Keys.C) { canvas.SetViewMode(2); e.Handled = true; return; }
            if (e.KeyCode == Keys.L) { canvas.CycleLevel(); e.Handled = true; return; }
            if (e.KeyCode == Keys.P) { canvas.CyclePalette(); e.Handled = true; return; }
            if (e.KeyCode == Keys.A) { canvas.ToggleAutoLevel(); e.Handled = true; return; }
            if (e.KeyCode == Keys.M) { canvas.TogglePersistence(); e.Handled = true; return; }
            if (e.KeyCode == Keys.T) { canvas.RequestFollowVfo(); e.Handled = true; }
        };
        FormClosed += delegate { refresh.Stop(); refresh.Dispose(); animation.Stop(); animation.Dispose(); };
    }

    private void ToggleFullScreen() {
        if (!fullScreen) {
            savedBounds = Bounds;
            savedBorder = FormBorderStyle;
            fullScreen = true;
            FormBorderStyle = FormBorderStyle.None;
            // Covers the whole monitor the window is mostly on.
            Bounds = Screen.FromControl(this).Bounds;
        } else {
            fullScreen = false;
            FormBorderStyle = savedBorder;
            // The saved bounds are applied after the border style so that the restored outer
            // rectangle is the one that remains.
            Bounds = savedBounds;
        }
    }
}
