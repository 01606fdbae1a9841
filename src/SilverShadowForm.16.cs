/*
 * Turns raw bytes from the radio link into CI-V frames and reassembles the scope's multi-division
 * waveform sweeps. Each frame is either dropped, counted as bad or stale, or published as the
 * current spectrum. Division 1 of a sweep carries the mode, frequency range and out-of-range flag.
 * Later divisions append samples until the last one completes the sweep. The IC-7610 sub-scope
 * runs through a parallel accumulator with its own fields. The file also builds an XML spectrum
 * datagram, a diagnostics window refreshed by a timer, and a raw-to-percent power mapping.
 */
using System;
using System.IO.Ports;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Globalization;
using System.Drawing.Drawing2D;

public sealed partial class SilverShadowForm : Form {
    // ---------------- Direct CI-V Bridge Diagnostics ----------------

    private void ParseBridgeRadioBytes(byte[] data, int count) {
        if (data == null || count <= 0) return;
        lock (bridgeParseLock) {
            // count may exceed the array, so copying stops at whichever is smaller. Extraction
            // runs under the same lock that guards bridgeParseBuffer, so concurrent callers cannot
            // interleave their bytes.
            int max = Math.Min(count, data.Length);
            for (int i = 0; i < max; i++) bridgeParseBuffer.Add(data[i]);
            List<byte[]> frames = ExtractCivFramesLocked(bridgeParseBuffer, 131072);
            for (int k = 0; k < frames.Count; k++) AnalyzeBridgeFrame(frames[k]);
        }
    }

    private void AnalyzeBridgeFrame(byte[] f) {
        if (f == null || f.Length < CivPollInterFrameGapMs) return;
        Interlocked.Increment(ref bridgeCivFrames);
        // Every frame counts toward bridgeCivFrames. Only frames with bytes 4 and 5 equal to 0x27
        // 0x00 count as scope frames and go on to the sweep logic.
        if (f[4] != 0x27 || f[5] != 0x00) return;
        Interlocked.Increment(ref bridgeScopeFrames);
        // Sub-scope wave traffic is handled by the dedicated sub-receiver --
        // never pollute the main spectrum/state machine from here.
        if (IsIc7610Profile() && f[6] == 0x01) { AnalyzeIc7610SubScopeFrame(f); return; }
        if (f[6] != 0x00) return;
        // A byte that is not valid BCD decodes to -1. That fails the range checks below and is
        // rejected like any other bad division.
        int divNo = BridgeBcdByteToInt(f[7]);
        int maxDiv = BridgeBcdByteToInt(f[8]);
        int expectedDiv = ExpectedScopeDivisions();
        int expectedSamples = ExpectedScopeSamples();
        // A division outside 1..expected, or a total that differs from the profile's, counts as a
        // bad sweep and discards any partly built waveform.
        if (divNo < 1 || divNo > expectedDiv || maxDiv != expectedDiv) { bridgeLastScopeReject = "division " + divNo + "/" + maxDiv + " expected " + expectedDiv; BridgeRejectSweep(); BridgeResetSweep(); return; }
        // Division 1 starts a new sweep, even in the middle of an old one. It clears the buffer
        // and sets the next expected division to 2, but contributes no samples.
        if (divNo == 1) {
            bridgeExpectedDivision = 2; bridgeMaxDivision = maxDiv; bridgeWaveform.Clear();
            // The header reads up to index 20, and this also leaves the final byte outside the
            // header fields.
            if (f.Length < 22) { bridgeLastScopeReject = "division 1 too short: " + f.Length; BridgeRejectSweep(); BridgeResetSweep(); return; }
            bridgeScopeMode = BridgeBcdByteToInt(f[9]);
            if (bridgeScopeMode == 0x01 || bridgeScopeMode == 0x02 || bridgeScopeMode == 0x03) {
                bridgeLowHz = DecodeBridgeIcomFreq(f, 10); bridgeHighHz = DecodeBridgeIcomFreq(f, 15); bridgeOutOfRange = BridgeBcdByteToInt(f[20]);
                bridgeLastRange = BridgeFormatRange(bridgeLowHz, bridgeHighHz);
            } else if (bridgeScopeMode == 0x00) {
                long center = DecodeBridgeIcomFreq(f, 10); long span = DecodeBridgeIcomFreq(f, 15);
                // In mode 0 the two fields are a center and a half-span. For example, center
                // 14,100,000 and span 50,000 give 14.050–14.150 MHz, and the low edge is clamped
                // at zero.
                bridgeLowHz = Math.Max(0, center - span); bridgeHighHz = center + span; bridgeOutOfRange = BridgeBcdByteToInt(f[20]);
                bridgeLastRange = "CENTER " + BridgeFormatRange(bridgeLowHz, bridgeHighHz);
            } else { bridgeLowHz = 0; bridgeHighHz = 0; bridgeOutOfRange = BridgeBcdByteToInt(f[f.Length - 2]); bridgeLastRange = "MODE " + bridgeScopeMode; }
            return;
        }
        // A division that arrives with no sweep in progress, or out of order, discards the whole
        // sweep rather than leaving a gap.
        if (bridgeExpectedDivision == 0 || divNo != bridgeExpectedDivision || bridgeMaxDivision != expectedDiv) { bridgeLastScopeReject = "sequence got " + divNo + " expected " + bridgeExpectedDivision; BridgeRejectSweep(); BridgeResetSweep(); return; }
        // Samples run from index 9 up to but excluding the frame's last byte.
        for (int i = 9; i < f.Length - 1; i++) bridgeWaveform.Add(f[i]);
        bridgeExpectedDivision++;
        if (divNo == expectedDiv) {
            bridgeLastSampleCount = bridgeWaveform.Count;
            bridgeExpectedDivision = 0;
            // A wrong sample total or a nonzero out-of-range flag rejects the sweep. The flag case
            // also moves the scope state to Recover. The expected division is already zero, so the
            // next frame must be division 1.
            if (bridgeWaveform.Count != expectedSamples || bridgeOutOfRange != 0) { bridgeLastScopeReject = "samples " + bridgeWaveform.Count + "/" + expectedSamples + " • OOR " + bridgeOutOfRange + " • mode " + bridgeScopeMode; BridgeRejectSweep(); bridgeWaveform.Clear(); if (bridgeOutOfRange != 0) directScopeState = DirectScopeState.Recover; return; }
            byte[] display = bridgeWaveform.ToArray();
            bridgeWaveform.Clear();
            // A complete sweep whose range differs from the requested one counts as stale, not
            // bad. It forces Recover only after the metadata grace period has lapsed.
            bool requestMatches = ScopeMatchesRequestedRange(bridgeLowHz, bridgeHighHz);
            if (!requestMatches) {
                Interlocked.Increment(ref bridgeStaleSweeps);
                bridgeLastScopeReject = "stale metadata " + BridgeFormatRange(bridgeLowHz, bridgeHighHz) + " waiting " + BridgeFormatRange(Interlocked.Read(ref scopeRequestedLowHz), Interlocked.Read(ref scopeRequestedHighHz));
                if (!ScopeMetadataGraceActive()) directScopeState = DirectScopeState.Recover;
                return;
            }
            Interlocked.Increment(ref bridgeSweeps);
            bridgeLastScopeReject = "-";
            bridgeLastSweep = DateTime.UtcNow; bridgeLastTraffic = bridgeLastSweep;
            // The confirmation time is stored as ticks through Interlocked, so other threads read
            // it as one atomic value.
            Interlocked.Exchange(ref scopeLastConfirmedTicks, bridgeLastSweep.Ticks);
            Interlocked.Increment(ref scopeMetadataConfirmations);
            // A newer displayed range is the steady state while the operator changes
            // span/center on the physical front panel. Promote its internal UDP spectrum
            // immediately instead of discarding it behind the previously displayed axis.
            latestScope = display; udpScopeLowHz = bridgeLowHz; udpScopeHighHz = bridgeHighHz; lastUdpSpectrum = bridgeLastSweep;
            AnalyzeActivityUdp(display, bridgeLowHz, bridgeHighHz);
            // Only a published sweep sets the state to Live and resets the recovery attempt
            // counter.
            directScopeState = DirectScopeState.Live; scopeRecoveryAttempts = 0; ClearScopeTxResume();
        }
    }

    // ---- Sub-receiver (IC-7610): parse + accumulate the sub-wave sweep ----
    private void AnalyzeIc7610SubScopeFrame(byte[] f) {
        // Same sequencing as the main path, with these differences: rejections do not touch
        // bridgeBadSweeps, an out-of-range flag does not change directScopeState, and the range is
        // not checked against the request. A finished sweep is stored only in latestScopeSub.
        if (f == null || f.Length < CivPollInterFrameGapMs || f[6] != 0x01) return;
        int divNo = BridgeBcdByteToInt(f[7]);
        int maxDiv = BridgeBcdByteToInt(f[8]);
        int expectedDiv = ExpectedScopeDivisions();
        int expectedSamples = ExpectedScopeSamples();
        if (divNo < 1 || divNo > expectedDiv || maxDiv != expectedDiv) { bridgeSubLastScopeReject = "division " + divNo + "/" + maxDiv + " expected " + expectedDiv; BridgeResetSubSweep(); return; }
        if (divNo == 1) {
            bridgeSubExpectedDivision = 2; bridgeSubMaxDivision = maxDiv; bridgeSubWaveform.Clear();
            if (f.Length < 22) { bridgeSubLastScopeReject = "division 1 too short: " + f.Length; BridgeResetSubSweep(); return; }
            bridgeSubScopeMode = BridgeBcdByteToInt(f[9]);
            if (bridgeSubScopeMode == 0x01 || bridgeSubScopeMode == 0x02 || bridgeSubScopeMode == 0x03) {
                bridgeSubLowHz = DecodeBridgeIcomFreq(f, 10); bridgeSubHighHz = DecodeBridgeIcomFreq(f, 15); bridgeSubOutOfRange = BridgeBcdByteToInt(f[20]);
                bridgeSubLastRange = BridgeFormatRange(bridgeSubLowHz, bridgeSubHighHz);
            } else if (bridgeSubScopeMode == 0x00) {
                long center = DecodeBridgeIcomFreq(f, 10); long span = DecodeBridgeIcomFreq(f, 15);
                bridgeSubLowHz = Math.Max(0, center - span); bridgeSubHighHz = center + span; bridgeSubOutOfRange = BridgeBcdByteToInt(f[20]);
                bridgeSubLastRange = "CENTER " + BridgeFormatRange(bridgeSubLowHz, bridgeSubHighHz);
            } else { bridgeSubLowHz = 0; bridgeSubHighHz = 0; bridgeSubOutOfRange = BridgeBcdByteToInt(f[f.Length - 2]); bridgeSubLastRange = "MODE " + bridgeSubScopeMode; }
            return;
        }
        if (bridgeSubExpectedDivision == 0 || divNo != bridgeSubExpectedDivision || bridgeSubMaxDivision != expectedDiv) { bridgeSubLastScopeReject = "sequence got " + divNo + " expected " + bridgeSubExpectedDivision; BridgeResetSubSweep(); return; }
        for (int i = 9; i < f.Length - 1; i++) bridgeSubWaveform.Add(f[i]);
        bridgeSubExpectedDivision++;
        if (divNo == expectedDiv) {
            bridgeSubLastSampleCount = bridgeSubWaveform.Count;
            bridgeSubExpectedDivision = 0;
            if (bridgeSubWaveform.Count != expectedSamples || bridgeSubOutOfRange != 0) { bridgeSubLastScopeReject = "samples " + bridgeSubWaveform.Count + "/" + expectedSamples + " • OOR " + bridgeSubOutOfRange; bridgeSubWaveform.Clear(); return; }
            latestScopeSub = bridgeSubWaveform.ToArray(); bridgeSubWaveform.Clear();
            // Main and sub sweeps share bridgeLastTraffic, so either one keeps the link marked as
            // active.
            bridgeSubLastSweep = DateTime.UtcNow; bridgeLastTraffic = bridgeSubLastSweep;
            bridgeSubLastScopeReject = "-";
        }
    }

    /// <summary>
    /// Resetting the expected division to 0 makes the sequence check reject every division except 1
    /// until a new sweep starts.
    /// </summary>
    private void BridgeResetSubSweep() { bridgeSubExpectedDivision = 0; bridgeSubMaxDivision = 0; bridgeSubWaveform.Clear(); }

    private void BridgeResetSweep() { bridgeExpectedDivision = 0; bridgeMaxDivision = 0; bridgeWaveform.Clear(); }
    private void BridgeRejectSweep() { Interlocked.Increment(ref bridgeBadSweeps); }

    /// <summary>
    /// Packed BCD: 0x42 gives 42, while any nibble above 9, such as 0x4A, gives -1.
    /// </summary>
    private int BridgeBcdByteToInt(byte b) { int h = (b >> 4) & 0x0F; int l = b & 0x0F; if (h > 9 || l > 9) return -1; return h * 10 + l; }

    private long DecodeBridgeIcomFreq(byte[] f, int start) {
        // CI-V frequency BCD is little-endian: five bytes, two digits each.
        long hz = 0; long factor = 1;
        // Byte pairs are least significant first. For example, 00 00 10 14 00 gives 0 + 0×100 +
        // 10×10⁴ + 14×10⁶ = 14,100,000 Hz. Any invalid nibble makes the whole value 0.
        for (int i = 0; i < 5; i++) { byte b = f[start + i]; int hi = (b >> 4) & 0x0F; int lo = b & 0x0F; if (hi > 9 || lo > 9) return 0; int pair = hi * 10 + lo; hz += pair * factor; factor *= 100; }
        return hz;
    }

    private string BridgeFormatMHz(long hz) { if (hz <= 0) return "-"; return (hz / 1000000.0).ToString("0.000", CultureInfo.InvariantCulture) + " MHz"; }
    /// <summary>
    /// Zero or negative edges show "-". Otherwise, for example, 14,050,000 and 14,150,000 become
    /// "14.050–14.150 MHz".
    /// </summary>
    private string BridgeFormatRange(long lowHz, long highHz) { if (lowHz <= 0 || highHz <= 0) return "-"; return (lowHz/1000000.0).ToString("0.000", CultureInfo.InvariantCulture) + "–" + (highHz/1000000.0).ToString("0.000", CultureInfo.InvariantCulture) + " MHz"; }

    private void SendBridgeSpectrumFeed(byte[] samples) {
        try {
            // Only full-length sweeps with a valid ascending range are sent. Any exception is
            // swallowed, so a failed send is simply not counted in bridgeUdpSweeps.
            if (bridgeFeedUdp == null || samples == null || samples.Length != ExpectedScopeSamples()) return;
            if (bridgeLowHz <= 0 || bridgeHighHz <= bridgeLowHz) return;
            StringBuilder sb = new StringBuilder(samples.Length * 4);
            for (int i = 0; i < samples.Length; i++) { if (i > 0) sb.Append(','); sb.Append(((int)samples[i]).ToString(CultureInfo.InvariantCulture)); }
            // Edges are sent in kHz with up to three decimals, so 14,050,000 Hz becomes "14050".
            string low = (bridgeLowHz / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
            string high = (bridgeHighHz / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
            string payload = "<Spectrum><Name>SILVERSHADOW-INTERNAL-CIV</Name>" +
                "<LowScopeFrequency>" + low + "</LowScopeFrequency>" +
                "<HighScopeFrequency>" + high + "</HighScopeFrequency>" +
                "<DataCount>" + samples.Length.ToString(CultureInfo.InvariantCulture) + "</DataCount>" +
                "<SpectrumData>" + sb.ToString() + "</SpectrumData></Spectrum>";
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            bridgeFeedUdp.Send(bytes, bytes.Length, bridgeFeedEndpoint);
            Interlocked.Increment(ref bridgeUdpSweeps);
        } catch {}
    }

    private void ShowBridgeDiag() {
        // Only one window exists at a time. Calling again just shows it and brings it to the
        // front.
        if (bridgeDiagForm != null && !bridgeDiagForm.IsDisposed) { bridgeDiagForm.Show(); bridgeDiagForm.BringToFront(); return; }
        bridgeDiagUserHold = false;
        bridgeDiagForm = new Form(); bridgeDiagForm.Text = "Silver Shadow • Direct " + SelectedComName() + " Diagnostics"; bridgeDiagForm.StartPosition = FormStartPosition.CenterParent; bridgeDiagForm.Size = new Size(650, 420); bridgeDiagForm.BackColor = CBack; bridgeDiagForm.ForeColor = Color.Gainsboro; bridgeDiagForm.FormBorderStyle = FormBorderStyle.SizableToolWindow;
        bridgeDiagText = new TextBox(); bridgeDiagText.Multiline = true; bridgeDiagText.ReadOnly = true; bridgeDiagText.ScrollBars = ScrollBars.Vertical; bridgeDiagText.Dock = DockStyle.Fill; bridgeDiagText.BackColor = Color.FromArgb(7,10,12); bridgeDiagText.ForeColor = Color.FromArgb(120,240,180); bridgeDiagText.Font = new Font("Consolas", 10f);
        // While the pointer is over the text, bridgeDiagUserHold is true. Leaving clears it and
        // forces one refresh straight away.
        bridgeDiagText.MouseEnter += (s,e) => { bridgeDiagUserHold = true; };
        bridgeDiagText.MouseLeave += (s,e) => { bridgeDiagUserHold = false; RefreshBridgeDiag(); };
        bridgeDiagForm.Controls.Add(bridgeDiagText);
        // The timer refreshes four times a second. Closing the window stops and disposes the timer
        // and nulls every reference, so the next call builds a new window.
        bridgeDiagTimer = new System.Windows.Forms.Timer(); bridgeDiagTimer.Interval = 250; bridgeDiagTimer.Tick += new EventHandler((s,e) => RefreshBridgeDiag()); bridgeDiagTimer.Start(); bridgeDiagForm.FormClosed += new FormClosedEventHandler((s,e) => { try { if (bridgeDiagTimer != null) bridgeDiagTimer.Stop(); } catch {} try { if (bridgeDiagTimer != null) bridgeDiagTimer.Dispose(); } catch {} bridgeDiagTimer = null; bridgeDiagUserHold = false; bridgeDiagText = null; bridgeDiagForm = null; }); RefreshBridgeDiag(); bridgeDiagForm.Show(this);
    }

    /// <summary>
    /// Returns a percentage from 0 to 100, not watts. Raw 0..half maps linearly to 0..50 and
    /// half..full maps to 50..100. With the defaults 143/213, raw 178 gives 50 + 35/70×50 = 75, and
    /// raw 255 clamps to 100.
    /// </summary>
    private int ProfilePowerWatts(int raw) {
        raw = Math.Max(0, Math.Min(255, raw));
        int half = activeRadioProfile != null ? Math.Max(1, activeRadioProfile.PowerHalfRaw) : 143;
        // Forcing full to at least half+1 keeps the upper segment's divisor nonzero.
        int full = activeRadioProfile != null ? Math.Max(half + 1, activeRadioProfile.PowerFullRaw) : 213;
        double pct = raw <= half ? ((double)raw / half) * 50.0 : 50.0 + ((double)(raw - half) / (full - half)) * 50.0;
        return (int)Math.Round(Math.Max(0.0, Math.Min(100.0, pct)));
    }
}
