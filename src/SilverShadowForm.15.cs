/*
 * Shows recorded QSO audio files in a modal dialog and drives the USB Roger beep: it waits for the
 * Icom to confirm TX, plays a rendered beep while TX holds, then sends an explicit CI-V RX frame
 * and polls for confirmation. The integer usbRogerGeneration acts as a cancellation ticket:
 * workers capture it on start, and any increment by CancelUsbRoger or the watchdog makes every
 * loop and final step of an older worker stand down. usbRogerBusy marks a run in progress.
 * usbRogerAwaitingManualRx is set when RX cannot be confirmed. Worker threads post status and
 * button changes to the UI thread through BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm
{
    private void OpenQsoBrowser()
    {
        string folder;
        // If the recording folder cannot be resolved, an error box is shown and no dialog is
        // built.
        try { folder = GetQsoRecordingFolder(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        Form dialog = new Form(); dialog.Text = "Silver Shadow • QSO Recordings"; dialog.StartPosition = FormStartPosition.CenterParent; dialog.Size = new Size(860, 520); dialog.MinimumSize = new Size(700, 420); dialog.BackColor = CBack; dialog.ForeColor = Color.FromArgb(220, 230, 232);
        try { dialog.Icon = Icon; } catch { /* Icon is optional */ }
        Label head = new Label(); head.Text = L("QSO OPNAMES", "QSO RECORDINGS"); head.Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold); head.ForeColor = CCyan; head.SetBounds(18, 14, 250, 30); dialog.Controls.Add(head);
        Label path = new Label(); path.Text = folder; path.Font = new Font("Segoe UI", 8.5f); path.ForeColor = CMuted; path.AutoEllipsis = true; path.SetBounds(270, 18, 555, 24); path.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; dialog.Controls.Add(path);
        ListView list = new ListView(); list.View = View.Details; list.FullRowSelect = true; list.HideSelection = false; list.MultiSelect = false; list.BackColor = Color.FromArgb(8, 12, 16); list.ForeColor = Color.FromArgb(215, 226, 228); list.BorderStyle = BorderStyle.FixedSingle; list.SetBounds(18, 55, 806, 365); list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        list.Columns.Add(L("DATUM / TIJD", "DATE / TIME"), 145); list.Columns.Add(L("FREQUENTIE", "FREQUENCY"), 115); list.Columns.Add("MODE", 70); list.Columns.Add(L("DUUR", "DURATION"), 70); list.Columns.Add(L("RADIO", "RADIO"), 105); list.Columns.Add(L("BESTAND", "FILE"), 270); dialog.Controls.Add(list);
        // One player serves the whole dialog: play, stop and delete share it, and FormClosed
        // disposes it.
        SilverShadowWavePlayer player = new SilverShadowWavePlayer();
        // Rebuilds the list from disk on every call: at open, after a delete and from the refresh
        // button. Any exception shows a warning and leaves whatever rows were already added.
        Action refresh = delegate {
            list.Items.Clear();
            try {
                // The comparer passes b before a, so the newest write time sorts first.
                string[] files = Directory.GetFiles(folder, "*.wav"); Array.Sort(files, delegate(string a, string b) { return File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)); });
                foreach (string file in files) {
                    // The StartedLocal metadata wins when it parses, and the file's write time is
                    // the fallback. Both are formatted with the invariant culture, so the column
                    // does not follow the user's regional separators.
                    string started = QsoMetaValue(file, "StartedLocal"); string dateText = File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); DateTime parsed; if (DateTime.TryParse(started, null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed)) dateText = parsed.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    // Missing metadata shows "--", and the MHz suffix is added only when a value
                    // exists.
                    string frequency = QsoMetaValue(file, "StartFrequencyMHz"); if (!string.IsNullOrWhiteSpace(frequency)) frequency += " MHz"; else frequency = "--";
                    string mode = QsoMetaValue(file, "StartMode"); if (string.IsNullOrWhiteSpace(mode)) mode = "--";
                    string radio = QsoMetaValue(file, "RadioModel"); if (string.IsNullOrWhiteSpace(radio)) radio = "--";
                    // Tag keeps the full path for play and delete, because the FILE column holds
                    // only the name.
                    ListViewItem item = new ListViewItem(dateText); item.SubItems.Add(frequency); item.SubItems.Add(mode); item.SubItems.Add(QsoDurationText(file)); item.SubItems.Add(radio); item.SubItems.Add(Path.GetFileName(file)); item.Tag = file; list.Items.Add(item);
                }
            } catch (Exception ex) { MessageBox.Show(ex.Message, "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        Button play = new PillButton(); play.Text = "▶ PLAY"; play.SetBounds(18, 434, 110, 34); play.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        play.Click += delegate {
            if (list.SelectedItems.Count == 0) return;
            string file = list.SelectedItems[0].Tag as string;
            // Skips when nothing is selected or the file vanished after the last refresh.
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return;
            // Stopping first makes a new selection replace the current playback instead of
            // overlapping it.
            try { player.Stop(); player.Play(file, qsoPlaybackDevice); statusText = L("QSO PLAY • ", "QSO PLAY • ") + player.OutputName; } catch (Exception ex) { MessageBox.Show(ex.Message, "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }; dialog.Controls.Add(play);
        Button stopPlay = new PillButton(); stopPlay.Text = "■ STOP"; stopPlay.SetBounds(136, 434, 110, 34); stopPlay.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        stopPlay.Click += delegate { try { player.Stop(); } catch { /* playback already stopped */ } }; dialog.Controls.Add(stopPlay);
        Button openFolder = new PillButton(); openFolder.Text = L("MAP OPENEN", "OPEN FOLDER"); openFolder.SetBounds(254, 434, 130, 34); openFolder.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        openFolder.Click += delegate { OpenQsoFolder(); }; dialog.Controls.Add(openFolder);
        Button choose = new PillButton(); choose.Text = L("OPSLAG...", "STORAGE..."); choose.SetBounds(392, 434, 115, 34); choose.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        // The dialog closes after a new folder is chosen because the list and path label stay
        // bound to the folder captured at open.
        choose.Click += delegate { ChooseQsoFolder(); dialog.Close(); }; dialog.Controls.Add(choose);
        Button delete = new PillButton(); delete.Text = L("VERWIJDER", "DELETE"); delete.SetBounds(515, 434, 115, 34); delete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        delete.Click += delegate {
            if (list.SelectedItems.Count == 0) return;
            string file = list.SelectedItems[0].Tag as string;
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return;
            if (MessageBox.Show(L("Deze QSO-opname verwijderen?", "Delete this QSO recording?"), "Silver Shadow • QSO Recorder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Playback stops before deleting because the selected file may be the one playing. A
            // sidecar .txt with the same base name is removed too, then the list reloads.
            try { player.Stop(); File.Delete(file); string meta = Path.ChangeExtension(file, ".txt"); if (File.Exists(meta)) File.Delete(meta); refresh(); } catch (Exception ex) { MessageBox.Show(ex.Message, "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }; dialog.Controls.Add(delete);
        Button refreshButton = new PillButton(); refreshButton.Text = L("VERVERS", "REFRESH"); refreshButton.SetBounds(638, 434, 90, 34); refreshButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        refreshButton.Click += delegate { refresh(); }; dialog.Controls.Add(refreshButton);
        Button close = new PillButton(); close.Text = L("SLUITEN", "CLOSE"); close.SetBounds(736, 434, 88, 34); close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        close.Click += delegate { dialog.Close(); }; dialog.Controls.Add(close);
        // Double-click goes through the play handler so the same selection and existence checks
        // apply.
        list.DoubleClick += delegate { play.PerformClick(); };
        // Runs on every close path, including the storage button, so the player never outlives the
        // dialog.
        dialog.FormClosed += delegate { try { player.Stop(); player.Dispose(); } catch { /* ignore cleanup errors after close */ } };
        // The list is filled before ShowDialog, which blocks until the dialog closes.
        refresh(); dialog.ShowDialog(this);
    }
    /// <summary>
    /// Code 6 and any unlisted value give "--". For example, 7 gives "CW-R".
    /// </summary>
    private string ModeName(int m) { if (m == 0) return "LSB"; if (m == 1) return "USB"; if (m == 2) return "AM"; if (m == 3) return "CW"; if (m == 4) return "RTTY"; if (m == 5) return "FM"; if (m == 7) return "CW-R"; if (m == 8) return "RTTY-R"; return "--"; }
    // Two segments: S0-S9 = 0-120 raw, S9-S9+60 = 120-241 raw
    internal static string SText(int raw)
    {
        // Input is clamped to 0..241 first, so out-of-range readings show S0 or S9+60.
        raw = Math.Max(0, Math.Min(241, raw));
        // Raw 60 gives 4.5, and Math.Round uses banker's rounding, so the result is "S4". Raw 120
        // gives "S9".
        if (raw <= 120) { double sd = (raw / 120.0) * 9.0; int r = (int)Math.Round(sd); return "S" + Math.Max(0, Math.Min(9, r)).ToString(); }
        // Raw 181 gives 61/121*60 = 30.25, shown as "S9+30". Raw 121 gives 0.50, which rounds to
        // even, so "S9+0".
        int plus = (int)Math.Round((raw - 120) / 121.0 * 60.0);
        plus = Math.Max(0, Math.Min(60, plus));
        return "S9+" + plus.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// 14074000 Hz splits into 14, 74 and 0, giving "14.074.000". MHz only pads to two digits, so
    /// 144 MHz prints three. Zero or negative input prints the placeholder.
    /// </summary>
    internal static string FreqText(long hz) { if (hz <= 0) return "--.---.---"; long m = hz / 1000000; long k = (hz / 1000) % 1000; long h = hz % 1000; return m.ToString("00") + "." + k.ToString("000") + "." + h.ToString("000"); }
    /// <summary>
    /// selectedTone is 1-based: button i is highlighted when i+1 equals it, so 0 leaves all buttons
    /// plain.
    /// </summary>
    private void UpdateToneButtons()
    {
        RefreshCompactRogerCaption();
        for (int i = 0; i < toneButtons.Length; i++) {
            bool sel = (i + 1) == selectedTone;
            toneButtons[i].FlatAppearance.BorderColor = sel ? CCyan : Color.FromArgb(87, 57, 29);
            toneButtons[i].ForeColor = sel ? Color.White : Color.FromArgb(170, 190, 194);
            toneButtons[i].BackColor = sel ? Color.FromArgb(0, 65, 72) : Color.FromArgb(11, 18, 24);
        }
    }
    private void UpdateUsbRogerButton()
    {
        // Awaiting manual RX turns the button orange even when the roger is disabled. The "PAUZE"
        // text appears only while it is enabled.
        if (btnUsbRoger != null) { btnUsbRoger.Text = usbRogerEnabled ? (usbRogerAwaitingManualRx ? "USB ROGER • PAUZE" : "USB ROGER • AAN") : "USB ROGER..."; btnUsbRoger.ForeColor = usbRogerAwaitingManualRx ? Color.Orange : (usbRogerEnabled ? CGreen : CCyan); btnUsbRoger.FlatAppearance.BorderColor = usbRogerAwaitingManualRx ? Color.Orange : (usbRogerEnabled ? CGreen : Color.FromArgb(36, 111, 137)); }
        // The file name shows only when the roger is enabled and the file exists.
        if (lblUsbRogerSelection != null) lblUsbRogerSelection.Text = usbRogerEnabled && File.Exists(usbRogerFile) ? Path.GetFileNameWithoutExtension(usbRogerFile) : "Eigen WAV-piepjes • SS-PTT";
    }
    private void OpenUsbRogerLibrary() { }
    /// <summary>
    /// Incrementing the generation stops every running worker at its next check, and busy is
    /// cleared at once without waiting for them.
    /// </summary>
    private void CancelUsbRoger() { Interlocked.Increment(ref usbRogerGeneration); Interlocked.Exchange(ref usbRogerBusy, 0); }
    private bool BeginUsbRoger() { return false; }
    /// <summary>
    /// CompareExchange with equal values is used as an atomic read. Continuing needs the current
    /// generation, a connection, no forced timeout, software-commanded TX and no operator PTT hold.
    /// </summary>
    private bool UsbRogerCanContinue(int generation) { return generation == Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0) && connected && !txTimeoutForced && softwarePttCommandedTx && !softwarePttHeld && !softwarePttHoldLatched; }
    private bool ReleaseUsbRogerRxAndVerify(int generation)
    {
        // After our own playback there is no outbound CI-V byte to piggyback on.
        // Send an explicit RX frame, then read Icom's TX state. This gate
        // prevents the next playback from joining the still-active previous PTT.
        byte[] rxPayload = { 0x1C, 0x00, 0x00 };
        byte[] readPayload = { 0x1C, 0x00 };
        // Up to four attempts, each sending RX, waiting 90 ms, requesting TX state and then
        // polling lastTx every 15 ms for up to 380 ms, so about 1.9 s in the worst case.
        for (int attempt = 1; attempt <= 4; attempt++) {
            // Gives up if superseded, disconnected or if the operator holds PTT, since sending RX
            // then would cut the operator's own transmission.
            if (!connected || generation != Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0) || softwarePttHeld || softwarePttHoldLatched) return false;
            bool sent = false;
            lock (usbRogerPttGate) {
                // Checked again inside the gate because the state can change while waiting for the
                // lock.
                if (!connected || generation != Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0) || softwarePttHeld || softwarePttHoldLatched) return false;
                // Clearing this before sending makes UsbRogerCanContinue fail for any worker still
                // looping.
                softwarePttCommandedTx = false;
                // With an engine present, the write runs inside its PTT safety call. In replay
                // mode nothing is written and sent stays false.
                if (radioEngine != null) radioEngine.ExecuteDirectPttSafety(false, delegate { sent = !replayMode && TryWriteRadioFrame(BuildCivFrame(rxPayload), true); });
                else sent = !replayMode && TryWriteRadioFrame(BuildCivFrame(rxPayload), true);
            }
            AddDiagLog("USB-ROGER", "RX RELEASE attempt " + attempt.ToString() + (sent ? " sent" : " SEND FAILED"));
            Thread.Sleep(90);
            if (connected) TryWriteRadioFrame(BuildCivFrame(readPayload), true);
            Stopwatch ack = Stopwatch.StartNew();
            while (connected && generation == Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0) && !softwarePttHeld && !softwarePttHoldLatched && ack.ElapsedMilliseconds < 380) {
                // The loop treats lastTx 0 as RX confirmed.
                if (lastTx == 0) { AddDiagLog("USB-ROGER", "RX CONFIRMED after " + attempt.ToString()); return true; }
                Thread.Sleep(15);
            }
        }
        // After the last attempt, the result is whatever lastTx reads now.
        return lastTx == 0;
    }
    private void UsbRogerTxWatchdog(int generation)
    {
        Stopwatch wait = Stopwatch.StartNew();
        // Polls every 50 ms. A generation change, cleared busy flag or disconnect within 9 s ends
        // the watchdog quietly.
        while (wait.ElapsedMilliseconds < 9000) {
            if (generation != Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0) || Interlocked.CompareExchange(ref usbRogerBusy, 0, 0) == 0 || !connected) return;
            Thread.Sleep(50);
        }
        if (!connected || Interlocked.CompareExchange(ref usbRogerBusy, 0, 0) == 0 || softwarePttHeld || softwarePttHoldLatched) return;
        // Bumping the generation only if it is unchanged both cancels the stuck worker and ensures
        // a concurrent cancel and the watchdog cannot both claim it.
        if (Interlocked.CompareExchange(ref usbRogerGeneration, generation + 1, generation) != generation) return;
        int next = generation + 1;
        AddDiagLog("USB-ROGER", "WATCHDOG: playback/release exceeded 9 seconds; forcing RX");
        // The release runs under the new generation so its own checks pass.
        bool confirmed = ReleaseUsbRogerRxAndVerify(next);
        if (!confirmed) usbRogerAwaitingManualRx = true;
        Interlocked.Exchange(ref usbRogerBusy, 0);
        try { if (confirmed && voiceStudio != null && !voiceStudio.IsDisposed) voiceStudio.SetRogerMuted(false); } catch { /* Studio may be closing. */ }
        // UI changes are posted to the UI thread, and the paused state is saved with the settings.
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new MethodInvoker(delegate { statusText = confirmed ? "USB ROGER • RX BEVESTIGD • VOLGENDE PIEP GEREED" : "LET OP: TX ONBEKEND! CONTROLEER ICOM EN SCHAKEL HANDMATIG RX"; UpdateUsbRogerButton(); SaveSettings(); RefreshUi(); })); } catch { /* Window is shutting down. */ }
    }
    private void RunUsbRoger(int generation, string file, string output, int volume, int gap, int tail, bool liveAudioActive)
    {
        string sweep = "";
        string error = "";
        try {
            Stopwatch ptt = Stopwatch.StartNew();
            while (lastTx != 1 && ptt.ElapsedMilliseconds < 700 && UsbRogerCanContinue(generation)) Thread.Sleep(15);
            if (lastTx != 1 || !UsbRogerCanContinue(generation)) throw new InvalidOperationException("Icom TX niet bevestigd.");
            // A GUID name gives each run its own temporary WAV.
            sweep = Path.Combine(Path.GetTempPath(), "ss_usb_roger_" + Guid.NewGuid().ToString("N") + ".wav");
            SilverShadowRogerBeepAudio.Render(file, sweep, volume);
            // With live audio, at least ten poll gaps pass before the beep. For example, with a
            // gap of 50 and a poll gap of 20, it waits 200 ms.
            int opening = Math.Max(gap, liveAudioActive ? CivPollInterFrameGapMs * 10 : 0);
            Stopwatch wait = Stopwatch.StartNew();
            while (wait.ElapsedMilliseconds < opening) { if (!UsbRogerCanContinue(generation)) throw new OperationCanceledException(); Thread.Sleep(CivPollInterFrameGapMs); }
            // Playback aborts as soon as the run is superseded or TX drops.
            using (SilverShadowWavePlayer player = new SilverShadowWavePlayer()) player.PlayStrictAndWait(sweep, output, delegate { return UsbRogerCanContinue(generation) && lastTx == 1; });
            Stopwatch hang = Stopwatch.StartNew();
            // The tail keeps TX up after the beep ends, with the same cancellation checks.
            while (hang.ElapsedMilliseconds < tail) { if (!UsbRogerCanContinue(generation)) throw new OperationCanceledException(); Thread.Sleep(CivPollInterFrameGapMs); }
        } catch (OperationCanceledException) { } catch (Exception ex) { error = ex.Message; }
        finally {
            try { if (sweep.Length > 0) File.Delete(sweep); } catch { /* temp cleanup only */ }
            // RX is sent only if this run is still current, the operator holds no PTT and the
            // software still commands TX.
            bool releaseNeeded = connected && generation == Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0) && !softwarePttHeld && !softwarePttHoldLatched && softwarePttCommandedTx;
            bool rxConfirmed = false;
            if (releaseNeeded) { try { rxConfirmed = ReleaseUsbRogerRxAndVerify(generation); } catch (Exception ex) { error = "RX release: " + ex.Message; } }
            // If the generation moved on, the newer owner (for example the watchdog) controls the
            // busy flag, so it is left alone.
            if (generation == Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0)) Interlocked.Exchange(ref usbRogerBusy, 0);
            bool releaseFailed = releaseNeeded && !rxConfirmed && connected && generation == Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0) && !softwarePttHeld && !softwarePttHoldLatched;
            if (releaseFailed) { usbRogerAwaitingManualRx = true; AddDiagLog("USB-ROGER", "RX NOT CONFIRMED; next Roger paused pending RX readback"); }
            // The studio stays muted when release failed, so no audio goes out on a possibly keyed
            // radio.
            try { if (generation == Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0) && !releaseFailed && voiceStudio != null && !voiceStudio.IsDisposed) voiceStudio.SetRogerMuted(false); } catch { /* Studio may close during playback. */ }
            // Status priority is release failure, then error, then confirmed RX, then aborted.
            // RefreshUi runs even when a newer run has taken over.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new MethodInvoker(delegate { if (generation == Interlocked.CompareExchange(ref usbRogerGeneration, 0, 0)) { statusText = releaseFailed ? "LET OP: RX NIET BEVESTIGD! CONTROLEER ICOM; ROGER OP PAUZE" : error.Length > 0 ? "USB ROGER • " + error : (rxConfirmed ? "USB ROGER • RX BEVESTIGD • VOLGENDE PIEP GEREED" : "USB ROGER • AFGEBROKEN"); if (releaseFailed) UpdateUsbRogerButton(); } RefreshUi(); })); } catch { /* Window is shutting down. */ }
        }
    }
    /// <summary>
    /// Two fixed styles: green for on, red for off. A null button returns after refreshing the
    /// compact caption.
    /// </summary>
    private void UpdateAutoButton() { RefreshCompactRogerCaption(); if (btnAuto == null) return; if (autoRoger) { btnAuto.Text = L("AUTO  AAN", "AUTO  ON"); btnAuto.FlatAppearance.BorderColor = CGreen; btnAuto.BackColor = Color.FromArgb(10, 55, 35); btnAuto.ForeColor = CGreen; return; } btnAuto.Text = L("AUTO  UIT", "AUTO  OFF"); btnAuto.FlatAppearance.BorderColor = Color.FromArgb(95, 50, 52); btnAuto.BackColor = Color.FromArgb(32, 18, 20); btnAuto.ForeColor = Color.FromArgb(225, 130, 135); }
}
