/*
 * Records CI-V frames to a text file, replays such recordings into the frame processor, and builds
 * and drives the VHF/UHF repeater menu. Recording spans two threads: RecordCivFrame queues
 * timestamped hex lines under civRecorderLock and signals civRecorderSignal, while CivRecorderLoop
 * on a background thread drains the queue into civRecorderWriter. Replay loads a recording into
 * replayEntries and starts replayTimer; CivReplayTick then passes RX frames to ProcessFrame once
 * their speed-scaled time offsets come due. Every repeater setter returns early unless connected
 * on a band that CurrentBandSupportsVhfRepeater accepts, then sends command bytes through SendCiv
 * and updates statusText.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
    private string HexFull(byte[] data)
    {
        // A null array gives an empty string, so a recorder line still gets its two separators.
        if (data == null) return "";
        // Each byte takes at most three characters: two hex digits and a separator.
        StringBuilder sb = new StringBuilder(data.Length * 3);
        for (int i = 0; i < data.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds one recorder line as ISO 8601 UTC time, direction and full frame hex, split by '|'.
    /// StartCivReplay parses lines in this same shape.
    /// </summary>
    private void RecordCivFrame(string direction, byte[] data)
    {
        // Frames are queued only while civRecorderRunning is true, so nothing is captured before
        // StartCivRecorder sets it or after StopCivRecorder clears it.
        if (!civRecorderRunning || data == null || data.Length == 0) return;
        string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "|" + direction + "|" + HexFull(data);
        lock (civRecorderLock)
        {
            // Caps the queue at 5000 lines by dropping the oldest. civRecorderDropped counts the
            // losses, and StopCivRecorder writes that count into the file trailer.
            if (civRecorderQueue.Count >= 5000)
            {
                civRecorderQueue.Dequeue();
                Interlocked.Increment(ref civRecorderDropped);
            }
            civRecorderQueue.Enqueue(line);
        }
        // Wakes CivRecorderLoop early instead of leaving it in its 120 ms wait. Exceptions from
        // the signal are swallowed so frame handling is never interrupted.
        try { civRecorderSignal.Set(); } catch { }
    }

    private bool CivRecorderHasQueuedLines()
    {
        lock (civRecorderLock) return civRecorderQueue.Count > 0;
    }

    /// <summary>
    /// Runs on the recorder thread. The loop keeps going after civRecorderRunning turns false until
    /// the queue is empty, so lines queued before a stop still reach the file.
    /// </summary>
    private void CivRecorderLoop()
    {
        DateTime lastFlushUtc = DateTime.UtcNow;
        while (civRecorderRunning || CivRecorderHasQueuedLines())
        {
            string line = null;
            // Takes only one line per pass and releases the lock before writing, so RecordCivFrame
            // never waits on file I/O.
            lock (civRecorderLock)
            {
                if (civRecorderQueue.Count > 0) line = civRecorderQueue.Dequeue();
            }
            if (line == null)
            {
                // With nothing queued, sleeps until signalled or 120 ms pass, which lets the loop
                // notice a stop without spinning.
                civRecorderSignal.WaitOne(120);
            }
            else
            {
                // A write failure is stored in lastError and the loop continues with the next
                // line.
                try { if (civRecorderWriter != null) civRecorderWriter.WriteLine(line); }
                catch (Exception ex) { lastError = ex.Message; }
            }
            // Flushes at most about every 500 ms instead of after each line, so a crash loses at
            // most around half a second of output.
            if ((DateTime.UtcNow - lastFlushUtc).TotalMilliseconds >= 500)
            {
                try { if (civRecorderWriter != null) civRecorderWriter.Flush(); } catch { }
                lastFlushUtc = DateTime.UtcNow;
            }
        }
        // Final flush after draining, before StopCivRecorder adds the trailer and disposes the
        // writer.
        try { if (civRecorderWriter != null) civRecorderWriter.Flush(); } catch { }
    }

    /// <summary>
    /// Turns space- or tab-separated hex tokens into bytes, e.g. "FE FE 94 E0" gives four bytes.
    /// Empty input or any token that is not a one-byte hex value (such as "1FF" or "ZZ") makes the
    /// whole result null.
    /// </summary>
    private byte[] ParseHexFrame(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string[] parts = text.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        byte[] data = new byte[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            byte value;
            if (!byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                return null;
            data[i] = value;
        }
        return data;
    }

    /// <summary>
    /// Clamps the speed to 0.5–4.0 and keeps the replay position continuous across the change.
    /// </summary>
    private void SetCivReplaySpeed(double newSpeed)
    {
        newSpeed = Math.Max(0.5, Math.Min(4.0, newSpeed));
        if (replayMode)
        {
            // Rebases replayStartUtc so that scaled elapsed time is the same before and after.
            // Example: 10 s of wall time at 1x is 10000 ms; switching to 2x moves the start to 5 s
            // ago, and 5000 × 2 still gives 10000.
            double elapsed = (DateTime.UtcNow - replayStartUtc).TotalMilliseconds * replaySpeed;
            replayStartUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(elapsed / newSpeed);
        }
        replaySpeed = newSpeed;
        statusText = "REPLAY SPEED • " + replaySpeed.ToString("0.0", CultureInfo.InvariantCulture) + "x";
        UpdateToolsMenuText();
    }

    private void StartCivReplay()
    {
        // Replay feeds frames into the same ProcessFrame path as a live radio, so a live
        // connection blocks it.
        if (connected)
        {
            MessageBox.Show(L("Ontkoppel eerst de echte radio voordat je een replay start.", "Disconnect the live radio before starting replay."),
                "Silver Shadow • CI-V Replay", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using (OpenFileDialog dlg = new OpenFileDialog())
        {
            dlg.Title = "Silver Shadow • CI-V Replay / Radio Simulator";
            dlg.Filter = "Silver Shadow CI-V recording (*.ssrec)|*.ssrec|Text file (*.txt)|*.txt|All files (*.*)|*.*";
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // Stops any running replay first so its timer cannot tick against the list being
                // reloaded.
                StopCivReplay();
                replayEntries.Clear();
                string model = "";
                DateTime firstUtc = DateTime.MinValue;
                foreach (string raw in File.ReadAllLines(dlg.FileName))
                {
                    string line = raw.Trim();
                    // A "# Model=" header sets the model; every other line starting with '#' is
                    // skipped as a comment.
                    if (line.StartsWith("# Model=", StringComparison.OrdinalIgnoreCase))
                    {
                        model = line.Substring(8).Trim();
                        continue;
                    }
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Splits into at most three parts, so the hex field may itself contain
                    // anything. Lines with a bad timestamp, invalid hex, or fewer than 6 frame
                    // bytes are skipped silently.
                    string[] parts = line.Split(new char[] { '|' }, 3);
                    if (parts.Length != 3) continue;
                    DateTime utc;
                    if (!DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out utc))
                        continue;
                    byte[] frame = ParseHexFrame(parts[2]);
                    if (frame == null || frame.Length < 6) continue;
                    // Offsets are measured from the first accepted frame. A timestamp earlier than
                    // that is clamped to 0, and entries are kept in file order without sorting.
                    if (firstUtc == DateTime.MinValue) firstUtc = utc;
                    CivReplayEntry entry = new CivReplayEntry();
                    entry.Milliseconds = Math.Max(0.0, (utc - firstUtc).TotalMilliseconds);
                    entry.Direction = parts[1].Trim().ToUpperInvariant();
                    entry.Frame = frame;
                    replayEntries.Add(entry);
                }
                // A file with no usable frames ends in the catch block below, which clears state
                // and shows the message.
                if (replayEntries.Count == 0)
                    throw new InvalidDataException("No CI-V frames found in recording.");

                // The recorded model's profile is applied only when its name is a known key;
                // otherwise the current profile stays.
                if (!string.IsNullOrWhiteSpace(model) && radioProfiles.ContainsKey(model))
                    ApplyRadioProfile(model, false);

                replayIndex = 0;
                replayFileName = Path.GetFileName(dlg.FileName);
                autoReconnectArmed = false;
                replayMode = true;
                replayStartUtc = DateTime.UtcNow;
                // Clears scope and bridge state so leftovers from an earlier session do not mix
                // with replayed frames.
                latestScope = new byte[0];
                bridgeWaveform.Clear();
                bridgeExpectedDivision = 0;
                bridgeLastRange = "-";
                // directScopeState starts as Fresh only when the active profile has DirectScope;
                // otherwise it is Idle.
                directScopeState = activeRadioProfile != null && activeRadioProfile.DirectScope ? DirectScopeState.Fresh : DirectScopeState.Idle;
                replayTimer.Start();
                statusText = "CI-V REPLAY • " + replayFileName;
                AddDiagLog("REPLAY", "Started " + replayFileName + " frames=" + replayEntries.Count.ToString(CultureInfo.InvariantCulture));
                UpdateToolsMenuText();
            }
            catch (Exception ex)
            {
                replayMode = false;
                replayEntries.Clear();
                MessageBox.Show(ex.Message, "Silver Shadow • CI-V Replay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Plays every entry whose offset is at or below the speed-scaled elapsed time.
    /// </summary>
    private void CivReplayTick()
    {
        if (!replayMode || replayIndex >= replayEntries.Count)
        {
            if (replayMode) StopCivReplay();
            return;
        }
        double elapsed = (DateTime.UtcNow - replayStartUtc).TotalMilliseconds * replaySpeed;
        int guard = 0;
        // guard limits one tick to 300 entries, so a large backlog (e.g. after raising speed) is
        // spread over several ticks instead of blocking one.
        while (replayIndex < replayEntries.Count && replayEntries[replayIndex].Milliseconds <= elapsed && guard++ < 300)
        {
            CivReplayEntry entry = replayEntries[replayIndex++];
            // Only RX entries are processed and counted in civRxFrameCount; TX entries are skipped
            // but still advance replayIndex.
            if (entry.Direction == "RX")
            {
                Interlocked.Increment(ref civRxFrameCount);
                ProcessFrame(entry.Frame);
            }
        }
        if (replayIndex >= replayEntries.Count)
        {
            statusText = "CI-V REPLAY • END • " + replayFileName;
            // Passes false so the "END" status set just above is not replaced by "STOPPED".
            StopCivReplay(false);
        }
    }

    private void StopCivReplay()
    {
        StopCivReplay(true);
    }

    /// <summary>
    /// Safe to call when no replay runs: the timer is stopped and the menu text refreshed, but the
    /// status and log change only if replay was active.
    /// </summary>
    private void StopCivReplay(bool updateStatus)
    {
        bool wasReplay = replayMode;
        replayMode = false;
        try { if (replayTimer != null) replayTimer.Stop(); } catch { }
        if (wasReplay)
        {
            if (updateStatus) statusText = "CI-V REPLAY • STOPPED";
            AddDiagLog("REPLAY", "Stopped at " + replayIndex.ToString(CultureInfo.InvariantCulture));
        }
        UpdateToolsMenuText();
    }

    private bool CurrentBandSupportsVhfRepeater()
    {
        // Requires both the profile flag and one of the three band names below; with no active
        // profile it returns false.
        if (activeRadioProfile == null || !activeRadioProfile.SupportsVhfRepeater) return false;
        return activeBand == "2M" || activeBand == "70CM" || activeBand == "23CM";
    }

    /// <summary>
    /// Clamps to 0–99,999,900 Hz and returns bytes at indexes 1 to 3 of EncodeFreq's result as the
    /// three offset bytes.
    /// </summary>
    private byte[] EncodeDuplexOffset(long hz)
    {
        hz = Math.Max(0L, Math.Min(99999900L, hz));
        byte[] full = EncodeFreq(hz);
        return new byte[] { full[1], full[2], full[3] };
    }

    private void SetVhfStep(long hz, byte radioCode)
    {
        if (!connected || !CurrentBandSupportsVhfRepeater()) return;
        // The step is stored before sending; radioCode is the byte each menu item pairs with its
        // step size.
        vhfStepHz = hz;
        SendCiv(new byte[] { 0x10, radioCode });
        UpdateVfoStepButton();
        statusText = "VHF/UHF STEP • " + VfoStepText(vhfStepHz);
        UpdateToolsMenuText();
    }

    private void SetVhfDuplex(int mode)
    {
        if (!connected || !CurrentBandSupportsVhfRepeater()) return;
        // Out-of-range modes are clamped: 0 sends 0x10, 1 sends 0x11, 2 and above send 0x12.
        vhfDuplexMode = Math.Max(0, Math.Min(2, mode));
        byte simplex = vhfDuplexMode == 0 ? (byte)0x10 : vhfDuplexMode == 1 ? (byte)0x11 : (byte)0x12;
        SendCiv(new byte[] { 0x0F, simplex });
        statusText = "REPEATER REQUEST • " + (vhfDuplexMode == 0 ? "SIMPLEX" : vhfDuplexMode == 1 ? "DUP-" : "DUP+");
        UpdateToolsMenuText();
    }

    private void SetVhfOffset(long hz)
    {
        if (!connected || !CurrentBandSupportsVhfRepeater()) return;
        // Stored in Hz but shown in kHz, e.g. 600000 Hz appears as "600.0 kHz".
        vhfOffsetHz = Math.Max(0L, Math.Min(99999900L, hz));
        byte[] raw = EncodeDuplexOffset(vhfOffsetHz);
        SendCiv(new byte[] { 0x0D, raw[0], raw[1], raw[2] });
        statusText = "REPEATER OFFSET • " + (vhfOffsetHz / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " kHz";
    }

    /// <summary>
    /// Scales to tenths of a hertz, clamps to 0–2999, pads to six digits and packs two decimal
    /// digits per byte. Example: 88.5 Hz gives 885, "000885", and bytes 00 08 85.
    /// </summary>
    private byte[] EncodeToneFrequency(double hz)
    {
        int centiHz = Math.Max(0, Math.Min(2999, (int)Math.Round(hz * 10.0)));
        string digits = "00" + centiHz.ToString("0000", CultureInfo.InvariantCulture);
        return new byte[] { (byte)((digits[0] - '0') << 4 | (digits[1] - '0')), (byte)((digits[2] - '0') << 4 | (digits[3] - '0')), (byte)((digits[4] - '0') << 4 | (digits[5] - '0')) };
    }

    private void SetVhfToneFrequency(double hz)
    {
        if (!connected || !CurrentBandSupportsVhfRepeater()) return;
        vhfToneHz = Math.Max(0.0, Math.Min(299.9, hz));
        byte[] raw = EncodeToneFrequency(vhfToneHz);
        // The same tone bytes go out twice, with second byte 0x00 and then 0x01. The 15 ms Sleep
        // between the writes blocks the calling thread.
        SendCiv(new byte[] { 0x1B, 0x00, raw[0], raw[1], raw[2] });
        System.Threading.Thread.Sleep(15);
        SendCiv(new byte[] { 0x1B, 0x01, raw[0], raw[1], raw[2] });
        statusText = "CTCSS • " + vhfToneHz.ToString("0.0", CultureInfo.InvariantCulture) + " Hz";
    }

    private void SetVhfToneMode(int mode)
    {
        if (!connected || !CurrentBandSupportsVhfRepeater()) return;
        // Mode is clamped to 0–2 and split into two on/off flags: 1 sets only the first (0x42), 2
        // sets only the second (0x43), and 0 clears both.
        vhfToneMode = Math.Max(0, Math.Min(2, mode));
        SendCiv(new byte[] { 0x16, 0x42, (byte)(vhfToneMode == 1 ? 1 : 0) });
        System.Threading.Thread.Sleep(15);
        SendCiv(new byte[] { 0x16, 0x43, (byte)(vhfToneMode == 2 ? 1 : 0) });
        statusText = "CTCSS MODE • " + (vhfToneMode == 0 ? "OFF" : vhfToneMode == 1 ? "TONE" : "TSQL");
    }

    private void StartVhfScan(byte scanCode)
    {
        if (!connected || !CurrentBandSupportsVhfRepeater()) return;
        SendCiv(new byte[] { 0x0E, scanCode });
        // The status text knows 0x22 and 0x00; any other code is labelled as program scan.
        statusText = scanCode == 0x22 ? "SCAN • MEMORY" : scanCode == 0x00 ? "SCAN • STOP" : "SCAN • PROGRAM";
    }

    /// <summary>
    /// Shows a small modal input box. Cancel or unparsable text returns double.NaN, so callers must
    /// check IsNaN; a valid value is clamped to [min, max].
    /// </summary>
    private double PromptDoubleValue(string title, string prompt, double current, double min, double max)
    {
        using (Form f = new Form())
        using (Label l = new Label())
        using (TextBox t = new TextBox())
        using (Button ok = new Button())
        using (Button cancel = new Button())
        {
            f.Text = title;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterParent;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            f.ClientSize = new Size(330, 128);
            l.Text = prompt;
            l.Location = new Point(14, 12);
            l.Size = new Size(300, 28);
            t.Text = current.ToString("0.0", CultureInfo.InvariantCulture);
            t.Location = new Point(14, 45);
            t.Size = new Size(300, 25);
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(158, 84);
            ok.Size = new Size(74, 28);
            cancel.Text = "CANCEL";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(240, 84);
            cancel.Size = new Size(74, 28);
            f.Controls.Add(l); f.Controls.Add(t); f.Controls.Add(ok); f.Controls.Add(cancel);
            f.AcceptButton = ok; f.CancelButton = cancel;
            if (f.ShowDialog(this) != DialogResult.OK) return double.NaN;
            double value;
            // A comma is turned into a dot so "88,5" and "88.5" parse alike under the invariant
            // culture.
            if (!double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return double.NaN;
            return Math.Max(min, Math.Min(max, value));
        }
    }

    private ToolStripMenuItem BuildVhfRepeaterMenu()
    {
        ToolStripMenuItem root = new ToolStripMenuItem("VHF/UHF • REPEATER");

        ToolStripMenuItem simplex = new ToolStripMenuItem("SIMPLEX");
        simplex.Click += delegate { SetVhfDuplex(0); };
        ToolStripMenuItem dupMinus = new ToolStripMenuItem("DUP-");
        dupMinus.Click += delegate { SetVhfDuplex(1); };
        ToolStripMenuItem dupPlus = new ToolStripMenuItem("DUP+");
        dupPlus.Click += delegate { SetVhfDuplex(2); };
        root.DropDownItems.Add(simplex); root.DropDownItems.Add(dupMinus); root.DropDownItems.Add(dupPlus);

        ToolStripMenuItem step = new ToolStripMenuItem("TUNING STEP");
        ToolStripMenuItem s5 = new ToolStripMenuItem("5 kHz"); s5.Click += delegate { SetVhfStep(5000, 0x04); };
        ToolStripMenuItem s625 = new ToolStripMenuItem("6.25 kHz"); s625.Click += delegate { SetVhfStep(6250, 0x05); };
        ToolStripMenuItem s10 = new ToolStripMenuItem("10 kHz"); s10.Click += delegate { SetVhfStep(10000, 0x08); };
        ToolStripMenuItem s125 = new ToolStripMenuItem("12.5 kHz"); s125.Click += delegate { SetVhfStep(12500, 0x09); };
        ToolStripMenuItem s25 = new ToolStripMenuItem("25 kHz"); s25.Click += delegate { SetVhfStep(25000, 0x11); };
        step.DropDownItems.Add(s5); step.DropDownItems.Add(s625); step.DropDownItems.Add(s10); step.DropDownItems.Add(s125); step.DropDownItems.Add(s25);
        root.DropDownItems.Add(step);

        ToolStripMenuItem offset = new ToolStripMenuItem("OFFSET");
        // Each preset is copied into its own local so every Click handler keeps its own offset.
        foreach (long preset in new long[] { 600000L, 1600000L, 7600000L })
        {
            long value = preset;
            ToolStripMenuItem item = new ToolStripMenuItem((value / 1000000.0).ToString("0.000", CultureInfo.InvariantCulture) + " MHz");
            item.Click += delegate { SetVhfOffset(value); };
            offset.DropDownItems.Add(item);
        }
        ToolStripMenuItem custom = new ToolStripMenuItem("CUSTOM kHz...");
        custom.Click += delegate
        {
            // The prompt works in kHz and the result is converted to Hz, e.g. 600 kHz becomes
            // 600000.
            double kHz = PromptDoubleValue("Silver Shadow • Repeater Offset", "Offset in kHz:", vhfOffsetHz / 1000.0, 0.0, 99999.9);
            if (!double.IsNaN(kHz)) SetVhfOffset((long)Math.Round(kHz * 1000.0));
        };
        offset.DropDownItems.Add(custom);
        root.DropDownItems.Add(offset);

        ToolStripMenuItem ctcss = new ToolStripMenuItem("CTCSS MODE");
        ToolStripMenuItem ctcssOff = new ToolStripMenuItem("OFF"); ctcssOff.Click += delegate { SetVhfToneMode(0); };
        ToolStripMenuItem ctcssTone = new ToolStripMenuItem("TONE"); ctcssTone.Click += delegate { SetVhfToneMode(1); };
        ToolStripMenuItem ctcssTsql = new ToolStripMenuItem("TSQL"); ctcssTsql.Click += delegate { SetVhfToneMode(2); };
        ctcss.DropDownItems.Add(ctcssOff); ctcss.DropDownItems.Add(ctcssTone); ctcss.DropDownItems.Add(ctcssTsql);
        root.DropDownItems.Add(ctcss);

        ToolStripMenuItem tone = new ToolStripMenuItem("CTCSS FREQUENCY");
        double[] commonTone = new double[] { 67.0, 71.9, 74.4, 77.0, 79.7, 82.5, 85.4, 88.5, 91.5, 94.8, 97.4, 100.0, 103.5, 107.2, 110.9, 114.8, 118.8, 123.0, 127.3, 131.8, 136.5, 141.3, 146.2, 151.4, 156.7, 162.2, 167.9, 173.8 };
        foreach (double tmp in commonTone)
        {
            double value = tmp;
            ToolStripMenuItem item = new ToolStripMenuItem(value.ToString("0.0", CultureInfo.InvariantCulture) + " Hz");
            item.Click += delegate { SetVhfToneFrequency(value); };
            tone.DropDownItems.Add(item);
        }
        ToolStripMenuItem toneCustom = new ToolStripMenuItem("CUSTOM...");
        toneCustom.Click += delegate
        {
            double value = PromptDoubleValue("Silver Shadow • CTCSS", "Tone frequency in Hz:", vhfToneHz, 0.0, 299.9);
            if (!double.IsNaN(value)) SetVhfToneFrequency(value);
        };
        tone.DropDownItems.Add(toneCustom);
        root.DropDownItems.Add(tone);

        ToolStripMenuItem scan = new ToolStripMenuItem("SCAN");
        ToolStripMenuItem program = new ToolStripMenuItem("PROGRAM SCAN"); program.Click += delegate { StartVhfScan(0x02); };
        ToolStripMenuItem memory = new ToolStripMenuItem("MEMORY SCAN"); memory.Click += delegate { StartVhfScan(0x22); };
        ToolStripMenuItem stop = new ToolStripMenuItem("STOP"); stop.Click += delegate { StartVhfScan(0x00); };
        scan.DropDownItems.Add(program); scan.DropDownItems.Add(memory); scan.DropDownItems.Add(stop);
        root.DropDownItems.Add(scan);

        // Disabled item that serves only as a notice inside the menu.
        ToolStripMenuItem note = new ToolStripMenuItem("EARLY ACCESS • VERIFY ON RADIO");
        note.Enabled = false;
        root.DropDownItems.Add(note);
        // The menu is built hidden; this method never makes it visible.
        root.Visible = false;
        return root;
    }

    private void StartCivRecorder()
    {
        // A second start while recording does nothing; ToggleCivRecorder relies on this flag to
        // choose start or stop.
        if (civRecorderRunning) return;
        try
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Silver Shadow • CI-V Recorder";
                dlg.Filter = "Silver Shadow CI-V recording (*.ssrec)|*.ssrec|Text file (*.txt)|*.txt";
                dlg.FileName = "SilverShadow_CIV_" + RadioModelName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".ssrec";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                civRecorderPath = dlg.FileName;
                // Resets the drop counter and any stale queued lines before the new file is
                // opened.
                civRecorderDropped = 0;
                lock (civRecorderLock) civRecorderQueue.Clear();

                // UTF-8 without a byte-order mark, so the first line is the plain "#" header.
                civRecorderWriter = new StreamWriter(civRecorderPath, false, new UTF8Encoding(false));
                civRecorderWriter.WriteLine("# SILVER SHADOW CI-V RECORDING v1");
                civRecorderWriter.WriteLine("# Version=0.29.82");
                civRecorderWriter.WriteLine("# Model=" + RadioModelName);
                civRecorderWriter.WriteLine("# CI-V=" + RadioAddress.ToString("X2", CultureInfo.InvariantCulture) + "h");
                civRecorderWriter.WriteLine("# Baud=" + RadioBaudRate.ToString(CultureInfo.InvariantCulture));
                civRecorderWriter.WriteLine("# StartedUTC=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                // The header lines start with '#', which StartCivReplay skips, except for "#
                // Model=", which it reads.
                civRecorderWriter.WriteLine("# Format=UTC_ISO8601|RX/TX|FULL_CIV_FRAME_HEX");
                civRecorderWriter.Flush();

                // Set before the thread starts so CivRecorderLoop does not exit at once, and from
                // here RecordCivFrame begins queuing.
                civRecorderRunning = true;
                civRecorderThread = new Thread(CivRecorderLoop);
                // A background thread does not keep the process alive if the form closes without
                // stopping the recorder.
                civRecorderThread.IsBackground = true;
                civRecorderThread.Name = "SilverShadow CI-V Recorder";
                civRecorderThread.Start();
                statusText = "CI-V RECORDER • REC";
                AddDiagLog("REC", "Started " + Path.GetFileName(civRecorderPath));
            }
        }
        catch (Exception ex)
        {
            // Any failure, including opening the file, leaves the recorder off with no open
            // writer.
            civRecorderRunning = false;
            lastError = ex.Message;
            try { if (civRecorderWriter != null) civRecorderWriter.Dispose(); } catch { }
            civRecorderWriter = null;
            MessageBox.Show(ex.Message, "Silver Shadow • CI-V Recorder", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void StopCivRecorder()
    {
        bool wasRunning = civRecorderRunning;
        // Clearing the flag and then signalling lets CivRecorderLoop drain the queue and leave its
        // wait without delay.
        civRecorderRunning = false;
        try { civRecorderSignal.Set(); } catch { }
        try
        {
            // Waits up to 2.5 s for the drain before the trailer is written.
            if (civRecorderThread != null && civRecorderThread.IsAlive) civRecorderThread.Join(2500);
        }
        catch { }
        civRecorderThread = null;
        try
        {
            if (civRecorderWriter != null)
            {
                // The trailer records the stop time and how many lines the 5000-line cap dropped.
                civRecorderWriter.WriteLine("# StoppedUTC=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                civRecorderWriter.WriteLine("# DroppedQueueLines=" + civRecorderDropped.ToString(CultureInfo.InvariantCulture));
                civRecorderWriter.Flush();
                civRecorderWriter.Dispose();
            }
        }
        catch { }
        civRecorderWriter = null;
        // Log and status change only if a recording was active; the cleanup above runs either way.
        if (wasRunning)
        {
            AddDiagLog("REC", "Stopped" + (civRecorderDropped > 0 ? " dropped=" + civRecorderDropped.ToString() : ""));
            statusText = "CI-V RECORDER • OFF";
        }
    }

    private void ToggleCivRecorder()
    {
        if (civRecorderRunning) StopCivRecorder(); else StartCivRecorder();
    }

    /// <summary>
    /// Formats at most max bytes as hex, treating max below 1 as 1, and appends " …" when cut.
    /// Example: ten bytes with max 4 give "AA BB CC DD …". Null gives "-", and an empty array gives
    /// "".
    /// </summary>
    private string HexShort(byte[] data, int max)
    {
        if (data == null) return "-";
        int n = Math.Min(data.Length, Math.Max(1, max));
        StringBuilder sb = new StringBuilder(n * 3);
        for (int i = 0; i < n; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
        }
        if (data.Length > n) sb.Append(" …");
        return sb.ToString();
    }


    /// <summary>
    /// Single-argument form that passes false as the second argument of the two-argument overload.
    /// </summary>
    private bool TryWriteRadioFrame(byte[] frame)
    {
        return TryWriteRadioFrame(frame, false);
    }
}
