/*
 * Sends commands to an Icom-style CI-V radio and tracks its replies: mode and filter changes, VFO
 * stepping, momentary and latched PTT, tuner control, voice-memory playback and scope edges.
 * BuildCivFrame wraps each payload as FE FE address E0 … FD. User actions send frames at once
 * through SendCivUser or SendCiv, while polls go through a key-deduplicated queue that one
 * background thread drains with a gap between frames. IC-7600 workers send a command, sleep, then
 * read fields such as currentMode, currentFilter and lastTx (updated from replies) and retry once;
 * the ic7600ControlBusy flag keeps them and the poll loop from interleaving. HandleTx reacts to
 * reported TX changes, and PTT state changes happen under usbRogerPttGate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form {
    private void StartIc7600ReliableModeWrite(byte mode, byte filter) {
        if (!connected || !IsIc7600Profile()) return;
        // Clamps the filter into 1..3, so 0 becomes 1 and 5 becomes 3.
        filter = (byte)Math.Max(1, Math.Min(3, (int)filter));
        // Each call bumps the generation, so a queued worker from an earlier call sees a newer
        // value and gives up instead of sending a stale mode.
        int generation = Interlocked.Increment(ref ic7600ModeGeneration);
        int oldMode = currentMode;
        // Captured before the worker runs, because currentMode may change once replies arrive.
        bool modeActuallyChanges = oldMode != (int)mode;

        ThreadPool.QueueUserWorkItem(delegate (object state) {
            // If another IC-7600 operation holds the flag, poll for up to 450 ms at the
            // inter-frame gap. After that the flag is set to 1 whether or not the other holder
            // released it.
            if (Interlocked.Exchange(ref ic7600ControlBusy, 1) != 0) {
                DateTime waitUntil = DateTime.UtcNow.AddMilliseconds(450.0);
                while (connected && DateTime.UtcNow < waitUntil && Interlocked.CompareExchange(ref ic7600ControlBusy, 0, 0) != 0) Thread.Sleep(CivPollInterFrameGapMs);
                if (!connected || generation != ic7600ModeGeneration) return;
                Interlocked.Exchange(ref ic7600ControlBusy, 1);
            }

            try {
                if (!connected || generation != ic7600ModeGeneration) return;
                AddDiagLog("7600", "MODE request " + mode.ToString("X2") + " FIL" + filter.ToString(CultureInfo.InvariantCulture));

                // Set-mode with filter, then a follow-up query. The sleeps give the radio time to
                // answer so that currentMode and currentFilter are refreshed before they are
                // checked.
                SendCivUser(new byte[] { 0x06, mode, filter });
                Thread.Sleep(115);
                SendCivUser(new byte[] { 0x04 });
                Thread.Sleep(135);
                bool modeOk = currentMode == mode;
                bool filterOk = currentFilter == filter;
                // After a real mode change, a filter that differs from the one requested is still
                // accepted on the first pass.
                if (modeOk && (filterOk || modeActuallyChanges)) {
                    statusText = "MODE • " + ModeText(mode) + (currentFilter >= 1 && currentFilter <= 3 ? " / FIL" + currentFilter.ToString() : "");
                    AddDiagLog("7600", "MODE confirmed first pass");
                    return;
                }

                if (generation != ic7600ModeGeneration || !connected) return;

                // If the mode did not switch, retry with the two-byte form without the filter.
                // Otherwise (mode right but filter wrong, or mode not matching when no change was
                // intended), resend the full three-byte command.
                if (modeActuallyChanges && !modeOk) {
                    AddDiagLog("7600", "MODE legacy retry without filter byte");
                    Thread.Sleep(55);
                    SendCivUser(new byte[] { 0x06, mode });
                    Thread.Sleep(120);
                    SendCivUser(new byte[] { 0x04 });
                    Thread.Sleep(145);
                    modeOk = currentMode == mode;
                } else {
                    AddDiagLog("7600", "FILTER retry");
                    Thread.Sleep(55);
                    SendCivUser(new byte[] { 0x06, mode, filter });
                    Thread.Sleep(120);
                    SendCivUser(new byte[] { 0x04 });
                    Thread.Sleep(145);
                    modeOk = currentMode == mode;
                    filterOk = currentFilter == filter;
                }

                // The retry is judged on mode alone. The status line shows whatever filter the
                // radio reports, and only if it lies in 1..3.
                if (modeOk) {
                    statusText = "MODE • " + ModeText(mode) + (currentFilter >= 1 && currentFilter <= 3 ? " / FIL" + currentFilter.ToString() : "");
                    AddDiagLog("7600", "MODE confirmed retry");
                } else {
                    statusText = "IC-7600 • MODE NIET BEVESTIGD";
                    AddDiagLog("7600", "MODE not confirmed");
                }
            } catch (Exception ex) {
                lastError = ex.Message;
                AddDiagLog("7600", "MODE error " + ex.Message);
            } finally {
                // Also runs for the early returns inside the try, so the flag is released on every
                // path where this worker took it.
                Interlocked.Exchange(ref ic7600ControlBusy, 0);
            }
        });
    }
    /// <summary>
    /// A positive vhfStepHz overrides the table only on bands that support VHF repeaters. The index
    /// is clamped, so index 9 with a five-entry table reads entry 4.
    /// </summary>
    private long CurrentVfoStepHz() {
        if (vhfStepHz > 0 && CurrentBandSupportsVhfRepeater()) return vhfStepHz;
        int idx = Math.Max(0, Math.Min(vfoStepValues.Length - 1, vfoStepIndex));
        return vfoStepValues[idx];
    }

    private string VfoStepText(long hz) {
        // Whole kilohertz print as kHz (5000 gives "5 kHz"). 12500 and 500 print in Hz.
        if (hz >= 1000 && (hz % 1000) == 0) return (hz / 1000).ToString(CultureInfo.InvariantCulture) + " kHz";
        return hz.ToString(CultureInfo.InvariantCulture) + " Hz";
    }

    private void UpdateVfoStepButton() {
        if (btnVfoStep == null) return;
        btnVfoStep.Text = "STEP " + VfoStepText(CurrentVfoStepHz());
        btnVfoStep.ForeColor = CCyan;
        btnVfoStep.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
    }

    private void CycleVfoStep() {
        // Clears the VHF override so the newly chosen table step takes effect, then wraps the
        // index and persists it.
        vhfStepHz = 0;
        vfoStepIndex++;
        if (vfoStepIndex >= vfoStepValues.Length) vfoStepIndex = 0;
        UpdateVfoStepButton();
        SaveSettings();
        statusText = "VFO STEP • " + VfoStepText(CurrentVfoStepHz());
    }

    private void TuneVfoStep(int direction) {
        if (!connected) { statusText = L("VFO • VERBIND EERST DE RADIO", "VFO • CONNECT THE RADIO FIRST"); return; }
        if (direction == 0) return;
        // Falls back to the band's remembered frequency when no frequency has been reported yet.
        long current = currentFreq > 0 ? currentFreq : ActiveBandLastFrequency();
        long next = current + (direction > 0 ? CurrentVfoStepHz() : -CurrentVfoStepHz());
        // Stepping down is clamped at 0 (3000 Hz minus 5000 gives 0). Once at 0, a further step
        // down equals the current frequency and returns without sending.
        if (next < 0) next = 0;
        if (next == current) return;
        SetFrequency(next);
        RememberCurrentBandState();
        statusText = "VFO • " + FreqText(next) + " • " + VfoStepText(CurrentVfoStepHz());
    }

    private void SetMomentaryPtt(bool down) {
        // Only a press stops scanning, cancels a pending USB roger, unmutes the roger and releases
        // external PTT. A release goes straight to the gated state change.
        if (down) {
            StopSmartScan("SS-PTT ingedrukt");
            CancelUsbRoger();
            try { if (voiceStudio != null && !voiceStudio.IsDisposed) voiceStudio.SetRogerMuted(false); } catch { }
            ReleaseExternalPttForLocalControl();
        }
        bool gateTaken=false;
        try {
            Monitor.Enter(usbRogerPttGate, ref gateTaken);
            // Repeated presses or releases with no change are ignored, so no duplicate PTT command
            // is sent.
            if (softwarePttHeld == down) return;
            softwarePttHeld = down;
            ApplySoftwarePttState();
        } finally { if(gateTaken) Monitor.Exit(usbRogerPttGate); }
    }

    private void ToggleSoftwarePttHold() {
        StopSmartScan("PTT HOLD gewijzigd");
        ReleaseExternalPttForLocalControl();
        // With no radio connected the latch is forced off and nothing is sent.
        if (!connected) {
            softwarePttHoldLatched = false;
            statusText = L("PTT HOLD • VERBIND EERST DE RADIO", "PTT HOLD • CONNECT THE RADIO FIRST");
            RefreshUi();
            return;
        }

        bool gateTaken=false;
        try {
            Monitor.Enter(usbRogerPttGate, ref gateTaken);
            softwarePttHoldLatched = !softwarePttHoldLatched;
            // Latching TX cancels any pending roger so it cannot release PTT under the latch.
            if (softwarePttHoldLatched) {
                CancelUsbRoger();
                try { if (voiceStudio != null && !voiceStudio.IsDisposed) voiceStudio.SetRogerMuted(false); } catch { }
            }
            ApplySoftwarePttState();
        } finally { if(gateTaken) Monitor.Exit(usbRogerPttGate); }
        statusText = softwarePttHoldLatched ? "PTT HOLD • TX" : "PTT HOLD • RX";
        RefreshUi();
    }

    /// <summary>
    /// Called under usbRogerPttGate by the shown callers. TX is wanted when the button is held or
    /// the hold is latched.
    /// </summary>
    private void ApplySoftwarePttState() {
        bool shouldTx = softwarePttHeld || softwarePttHoldLatched;
        if (!connected) {
            softwarePttCommandedTx = false;
            statusText = L("PTT • VERBIND EERST DE RADIO", "PTT • CONNECT THE RADIO FIRST");
            return;
        }
        if (softwarePttCommandedTx == shouldTx) return;
        // On a release that was not forced by the TX timeout, a true result from BeginUsbRoger
        // returns here without clearing softwarePttCommandedTx or sending the RX command.
        if (!shouldTx && softwarePttCommandedTx && !txTimeoutForced && BeginUsbRoger()) return;
        softwarePttCommandedTx = shouldTx;
        byte[] payload = new byte[] { 0x1C, 0x00, (byte)(shouldTx ? 0x01 : 0x00) };
        // IC-7600 RX release goes through the retrying worker. Other radios use the engine's PTT
        // queue, fall back to a direct send, and query TX state 70 ms later.
        if (IsIc7600Profile() && !shouldTx) {
            StartIc7600ReliableRxRelease(payload);
        } else {
            if (radioEngine == null || !radioEngine.QueuePtt(shouldTx, payload)) SendCivUser(payload);
            ThreadPool.QueueUserWorkItem(delegate { try { Thread.Sleep(70); QueryTx(); } catch { } });
        }
        statusText = shouldTx ? (softwarePttHoldLatched ? "PTT HOLD • TX" : "PTT • TX") : "PTT • RX";
    }

    private void StartIc7600ReliableRxRelease(byte[] rxPayload) {
        if (!connected || !IsIc7600Profile()) return;
        ThreadPool.QueueUserWorkItem(delegate (object state) {
            bool gotBusy = false;
            try {
                // Takes the busy flag without waiting, so the RX release goes ahead of mode writes
                // and queued polls, which spin while the flag is set.
                Interlocked.Exchange(ref ic7600ControlBusy, 1);
                gotBusy = true;
                AddDiagLog("7600", "PTT RX release priority");
                if (radioEngine != null) radioEngine.ExecuteDirectPttSafety(false, delegate { SendCivUser(rxPayload); });
                else SendCivUser(rxPayload);
                Thread.Sleep(95);
                SendCivUser(new byte[] { 0x1C, 0x00 }); // ask for authoritative TX state, not another PTT flip
                Thread.Sleep(115);
                // One more RX command and status query if the radio still reports TX after the
                // first try.
                if (connected && lastTx == 1) {
                    AddDiagLog("7600", "PTT RX retry");
                    if (radioEngine != null) radioEngine.ExecuteDirectPttSafety(false, delegate { SendCivUser(rxPayload); });
                    else SendCivUser(rxPayload);
                    Thread.Sleep(105);
                    SendCivUser(new byte[] { 0x1C, 0x00 });
                    Thread.Sleep(120);
                }
                if (lastTx == 0) AddDiagLog("7600", "PTT RX confirmed"); else AddDiagLog("7600", "PTT RX status not confirmed");
            } catch (Exception ex) {
                lastError = ex.Message;
                AddDiagLog("7600", "PTT RX error " + ex.Message);
            } finally {
                // Releases the flag only if this worker set it.
                if (gotBusy) Interlocked.Exchange(ref ic7600ControlBusy, 0);
            }
        });
    }

    private void CycleFilter() {
        if (!connected) { statusText = L("FILTER • VERBIND EERST DE RADIO", "FILTER • CONNECT THE RADIO FIRST"); return; }
        // With the mode unknown (negative), only a mode query is issued, because the filter
        // command needs the current mode.
        if (currentMode < 0) { QueryMode(); statusText = "FILTER • WAIT"; return; }
        int fil = currentFilter;
        // Cycles 1→2→3→1. Any out-of-range value, including unknown, starts at 1.
        if (fil < 1 || fil > 3) fil = 1; else { fil++; if (fil > 3) fil = 1; }
        SetMode((byte)currentMode, (byte)fil);
        statusText = "FILTER • FIL" + fil.ToString();
        ThreadPool.QueueUserWorkItem(delegate { try { Thread.Sleep(60); QueryMode(); } catch { } });
    }

    /// <summary>
    /// The fixed key means only one tuner query is waiting or in flight at a time.
    /// </summary>
    private void QueryTuner() { QueueCivQuery(new byte[] { 0x1C, 0x01 }, "TUNER"); }

    private void ToggleTuner() {
        if (!connected) { statusText = L("TUNER • VERBIND EERST DE RADIO", "TUNER • CONNECT THE RADIO FIRST"); return; }
        // Anything other than 1, including an unknown state, turns the tuner on.
        int target = tunerOn == 1 ? 0 : 1;
        byte[] payload = new byte[] { 0x1C, 0x01, (byte)target };
        if (radioEngine == null || !radioEngine.QueueTuner(target == 1, payload)) SendCivUser(payload);
        // Set optimistically before any reply. The query 120 ms later corrects it from the radio's
        // answer.
        tunerOn = target;
        statusText = "TUNER • " + (target == 1 ? "ON" : "OFF");
        ThreadPool.QueueUserWorkItem(delegate { try { Thread.Sleep(120); QueryTuner(); } catch { } });
    }

    private void StartTunerTune() {
        if (!connected) { statusText = L("TUNE • VERBIND EERST DE RADIO", "TUNE • CONNECT THE RADIO FIRST"); return; }
        byte[] payload = new byte[] { 0x1C, 0x01, 0x02 };
        if (radioEngine == null || !radioEngine.QueueTune(payload)) SendCivUser(payload);
        statusText = "TUNE • START";
        // Two queries, about 350 ms and 2050 ms after the start, catch the tuner state during and
        // after tuning.
        ThreadPool.QueueUserWorkItem(delegate { try { Thread.Sleep(350); QueryTuner(); Thread.Sleep(1700); QueryTuner(); } catch { } });
    }

    private void ShowModeMenu(Control owner) {
        if (owner == null) return;
        // A new menu is built on each call and checks the entry matching the current mode.
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.ShowImageMargin = false;
        menu.BackColor = Color.FromArgb(14, 17, 20);
        menu.ForeColor = Color.FromArgb(235, 239, 242);
        menu.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        string[] labels = new string[] { "LSB", "USB", "AM", "CW", "RTTY", "FM", "CW-R", "RTTY-R" };
        byte[] values = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x07, 0x08 };
        for (int i = 0; i < labels.Length; i++) {
            ToolStripMenuItem item = new ToolStripMenuItem(labels[i]);
            // Stores the mode byte boxed in Tag, and the click handler unboxes it as byte.
            item.Tag = values[i];
            item.Checked = currentMode == values[i];
            item.CheckOnClick = false;
            item.Click += delegate (object sender, EventArgs e) {
                ToolStripMenuItem mi = sender as ToolStripMenuItem;
                if (mi == null || mi.Tag == null) return;
                if (!connected) { statusText = L(" • VERBIND EERST DE RADIO", " • CONNECT THE RADIO FIRST"); RefreshUi(); return; }
                byte m = (byte)mi.Tag;
                // Keeps the current filter when it is valid, otherwise uses 1.
                byte fil = (byte)(currentFilter >= 1 && currentFilter <= 3 ? currentFilter : 1);
                SetMode(m, fil);
                // The IC-7600 profile skips this 60 ms sleep and query. Other radios block the UI
                // thread briefly before querying the mode.
                if (!IsIc7600Profile()) {
                    Thread.Sleep(60);
                    QueryMode();
                }
                RefreshUi();
            };
            menu.Items.Add(item);
        }
        menu.Show(owner, new Point(0, owner.Height));
    }

    private void StartVoice(int tone, bool markSelf) { QueueVoicePlayback(tone, markSelf, 0, false); }

    private void QueueVoicePlayback(int tone, bool markSelf, int requestedDelayMs, bool autoRequest) {
        // Only tones 1..8 are accepted. On every early exit an auto request clears
        // autoRogerPending so a later TX end can trigger the roger again.
        if (!connected || tone < 1 || tone > 8) { if (autoRequest) Interlocked.Exchange(ref autoRogerPending, 0); return; }
        if (activeRadioProfile == null || !activeRadioProfile.VoiceMemoryT1T8) {
            statusText = RadioModelName + L(" • T1–T8 NOG NIET GEVERIFIEERD", " • T1–T8 NOT VERIFIED YET");
            if (autoRequest) Interlocked.Exchange(ref autoRogerPending, 0);
            return;
        }
        long audioVoiceGeneration=0;
        // The claim goes through the audio engine when one exists, otherwise through a
        // compare-exchange on voiceRequestPending. Either way the flag is set afterward.
        bool gotVoiceRun=audioEngine==null ? Interlocked.CompareExchange(ref voiceRequestPending, 1, 0)==0 : audioEngine.TryBeginVoice(tone, autoRequest, out audioVoiceGeneration);
        if (!gotVoiceRun) { if (autoRequest) Interlocked.Exchange(ref autoRogerPending, 0); statusText = L("VOICE • BEZIG", "VOICE • BUSY"); return; }
        Interlocked.Exchange(ref voiceRequestPending, 1);
        int requestId = Interlocked.Increment(ref voiceRequestSerial);
        // Delay clamped to 0..5000 ms.
        int delayMs = Math.Max(0, Math.Min(5000, requestedDelayMs));
        ThreadPool.QueueUserWorkItem(delegate {
            bool txConfirmed=false;
            try {
                if (delayMs > 0) Thread.Sleep(delayMs);
                if (!connected) return;
                // Manual requests are refused while the radio is transmitting. An auto request is
                // dropped if auto roger was switched off during the delay.
                if (!autoRequest && lastTx == 1) { statusText = L("VOICE • RADIO NOG TX", "VOICE • RADIO STILL TX"); return; }
                if (autoRequest && !autoRoger) return;
                // Marks the playback as self-initiated so HandleTx treats the resulting TX and RX
                // as the voice memory rather than a new roger trigger. The 12 s deadline bounds
                // it.
                if (markSelf) { selfVoice = true; selfSawTx = false; selfDeadline = DateTime.UtcNow.AddSeconds(12.0); }
                // Up to two attempts. Each polls TX every 25 ms, for 240 ms on the first try and
                // 700 ms on the second, and counts TX as confirmed via lastTx or the selfSawTx
                // flag set by HandleTx.
                for (int attempt = 1; attempt <= 2 && connected; attempt++) {
                    voiceLastAttemptCount = attempt;
                    AddDiagLog("VOICE", "request " + requestId.ToString() + " T" + tone.ToString() + " attempt " + attempt.ToString());
                    SendCivUser(new byte[] { 0x28, 0x00, (byte)tone });
                    statusText = "VOICE T" + tone.ToString() + (attempt > 1 ? " • RETRY" : "");
                    int waitTotal = attempt == 1 ? 240 : 700;
                    DateTime until = DateTime.UtcNow.AddMilliseconds(waitTotal);
                    while (connected && DateTime.UtcNow < until) {
                        if (selfSawTx || lastTx == 1) { txConfirmed = true; break; }
                        QueryTx();
                        Thread.Sleep(25);
                    }
                    if (txConfirmed) break;
                    if (attempt < 2) Thread.Sleep(35); // anti-burp gap; fast but not machine-gun
                }
                if (!txConfirmed) {
                    if (markSelf) { selfVoice = false; selfSawTx = false; }
                    statusText = L("VOICE • GEEN TX BEVESTIGING", "VOICE • NO TX CONFIRMATION");
                    AddDiagLog("VOICE", "request " + requestId.ToString() + " failed - no TX confirmation");
                } else AddDiagLog("VOICE", "request " + requestId.ToString() + " TX confirmed");
            } catch (Exception ex) {
                lastError = ex.Message;
                if (markSelf) { selfVoice = false; selfSawTx = false; }
            } finally {
                // Always frees the voice slot and the auto-roger flag, and tells the audio engine
                // whether TX was seen.
                Interlocked.Exchange(ref voiceRequestPending, 0);
                try { if (audioEngine != null) audioEngine.EndVoice(audioVoiceGeneration, txConfirmed); } catch {}
                if (autoRequest) Interlocked.Exchange(ref autoRogerPending, 0);
            }
        });
    }

    /// <summary>
    /// Returns true only if it cleared state. It leaves things alone while the user holds or
    /// latches PTT, and acts only when software commanded TX or, with includePendingWorker, the
    /// roger worker is still busy.
    /// </summary>
    private bool ReconcileUsbRogerConfirmedRx(bool includePendingWorker) {
        object gate=usbRogerPttGate;
        bool changed=false;
        bool gateTaken=false;
        try {
            Monitor.Enter(gate, ref gateTaken);
            if (!connected || softwarePttHeld || softwarePttHoldLatched) return false;
            if (!softwarePttCommandedTx && !(includePendingWorker && Interlocked.CompareExchange(ref usbRogerBusy, 0, 0) != 0)) return false;
            CancelUsbRoger();
            softwarePttCommandedTx = false;
            Interlocked.Exchange(ref usbRogerBusy, 0);
            usbRogerAwaitingManualRx = false;
            if (radioEngine != null) radioEngine.ExecuteDirectPttSafety(false, null);
            changed = true;
        } finally { if (gateTaken) Monitor.Exit(gate); }
        // Unmuting and status updates run outside the gate.
        if (!changed) return false;
        try { if (voiceStudio != null && !voiceStudio.IsDisposed) voiceStudio.SetRogerMuted(false); } catch { }
        AddDiagLog("USB-ROGER", "FIX27: Icom RX confirmed; cleared stale SS PTT / Roger worker state");
        statusText = "USB ROGER • ICOM RX BEVESTIGD • SS-PTT HERSTELD";
        return true;
    }

    private void HandleTx(int tx) {
        // The engine is told first, then stale roger state is cleared on RX before the transition
        // logic below uses lastTx.
        if (radioEngine != null) radioEngine.ConfirmTx(tx);
        if (tx == 0) ReconcileUsbRogerConfirmedRx(false);
        if (tx == 0 && usbRogerAwaitingManualRx) {
            usbRogerAwaitingManualRx = false;
            try { if (voiceStudio != null && !voiceStudio.IsDisposed) voiceStudio.SetRogerMuted(false); } catch { }
            statusText = usbRogerEnabled ? "USB ROGER • RX BEVESTIGD • VOLGENDE PIEP GEREED" : "USB ROGER • RX BEVESTIGD • FUNCTIE UIT";
            AddDiagLog("USB-ROGER", "Verified Icom RX; safety pause cleared");
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new MethodInvoker(delegate { UpdateUsbRogerButton(); })); } catch { }
        }
        int oldTx = lastTx;
        // The first report after startup only seeds lastTx and the TX start time.
        if (oldTx < 0) { lastTx = tx; txStartedAt = tx == 1 ? DateTime.UtcNow : DateTime.MinValue; txTimeoutForced = false; return; }
        if (tx == 1 && oldTx != 1) { txStartedAt = DateTime.UtcNow; txTimeoutForced = false; }
        else if (tx == 0 && oldTx == 1) { txStartedAt = DateTime.MinValue; txTimeoutForced=false; ResumeScopeAfterTx(); }
        // While a self-started voice memory plays, its TX and RX are consumed here. The RX after
        // TX was seen ends the session, so no auto roger follows it.
        if (selfVoice) {
            if (tx == 1) selfSawTx = true;
            else if (tx == 0 && selfSawTx) { selfVoice=false; selfSawTx=false; statusText = autoRoger ? L("AUTO GEREED • T", "AUTO READY • T") + selectedTone.ToString() : L("GEREED", "READY"); }
            lastTx=tx;
            return;
        }
        // Consumes exactly one TX-to-RX edge without a roger.
        if (suppressNextRoger && oldTx == 1 && tx == 0) { suppressNextRoger = false; lastTx = 0; return; }
        // The end of an external CAT TX session clears its PTT owner under the broker lock and
        // sends no roger.
        if (oldTx == 1 && tx == 0 && catBrokerExternalTxSession) {
            catBrokerExternalTxSession=false;
            bool gotBroker=false;
            try { Monitor.Enter(catBrokerPttLock, ref gotBroker); catBrokerTxOwner=0; }
            finally { if(gotBroker) Monitor.Exit(catBrokerPttLock); }
            lastTx=0; return;
        }

        if (autoRoger && oldTx == 1 && tx == 0) {
            lastTx = 0;
            // Exchange ensures only one auto roger is queued per TX end. Its playback sets
            // selfVoice so its own TX does not retrigger.
            if (Interlocked.Exchange(ref autoRogerPending, 1) == 0) QueueVoicePlayback(selectedTone, true, autoRogerDelayMs, true);
            return;
        }
        lastTx = tx;
    }

    private void ResumeScopeAfterTx() {
        if (!connected || activeRadioProfile == null || !activeRadioProfile.DirectScope) return;
        BeginScopeTxResume();
        // Waits 70 ms and sends the two scope commands only if the radio is still connected and
        // not back in TX.
        ThreadPool.QueueUserWorkItem(delegate { try { Thread.Sleep(70); if (!connected || lastTx == 1) return; SendCiv(new byte[] { 0x27, 0x10, 0x01 }); Thread.Sleep(20); SendCiv(new byte[] { 0x27, 0x11, 0x01 }); } catch (Exception ex) { lastError = ex.Message; } });
    }

    private void SetScopeFixedEdges(byte rangeCode, long lowHz, long highHz) {
        List<byte> payload = new List<byte>();
        // Payload layout: 27 1E, range code, edge number, then the encoded low and high
        // frequencies.
        payload.Add(0x27); payload.Add(0x1E); payload.Add(rangeCode); payload.Add(ScopeEdgeNumber()); payload.AddRange(EncodeFreq(lowHz)); payload.AddRange(EncodeFreq(highHz));
        SendScopeCiv(payload.ToArray());
    }

    private void SendScopeCiv(byte[] payload) { SendScopeCivInternal(payload, false); }

    private void SendScopeCivUser(byte[] payload) { SendScopeCivInternal(payload, true); }

    private void SendScopeCivInternal(byte[] payload, bool allowDuringMenuQuiet) {
        if (replayMode || payload == null || payload.Length == 0) return;
        bool uiThread = !InvokeRequired;
        // During menu quiet mode, background non-user sends are dropped, while UI-thread and user
        // sends pass.
        if (radioMenuQuietMode && !allowDuringMenuQuiet && !uiThread) return;
        // With the bridge running, the frame is written straight to the bridge port under
        // bridgeWriteLock. A write error stops the bridge and records the message.
        if (bridgeRunning && bridgeRadio != null && bridgeRadio.IsOpen) {
            byte[] frame = new byte[payload.Length + 5];
            frame[0] = 0xFE; frame[1] = 0xFE; frame[2] = RadioAddress; frame[3] = 0xE0;
            Array.Copy(payload, 0, frame, 4, payload.Length);
            frame[frame.Length - 1] = 0xFD;
            try {
                lock (bridgeWriteLock) { if (bridgeRadio != null && bridgeRadio.IsOpen) { bridgeRadio.Write(frame, 0, frame.Length); RecordCivFrame("TX", frame); Interlocked.Increment(ref civTxFrameCount); } }
            } catch (Exception ex) { bridgeLastError = "CI-V bridge write: " + ex.Message; bridgeRunning = false; }
            return;
        }
        if (allowDuringMenuQuiet || uiThread) SendCivUser(payload); else SendCiv(payload);
    }

    private byte[] BuildCivFrame(byte[] payload) {
        if (payload == null || payload.Length == 0) return null;
        // Frame length is payload plus five, so {1C 00} becomes FE FE address E0 1C 00 FD, seven
        // bytes.
        byte[] frame = new byte[payload.Length + 5];
        frame[0] = 0xFE; frame[1] = 0xFE; frame[2] = RadioAddress; frame[3] = 0xE0;
        Array.Copy(payload, 0, frame, 4, payload.Length);
        frame[frame.Length - 1] = 0xFD;
        return frame;
    }

    private void SendCiv(byte[] payload) { SendCivInternal(payload, false); }

    private void SendCivUser(byte[] payload) { SendCivInternal(payload, true); }

    private void SendCivInternal(byte[] payload, bool allowDuringMenuQuiet) {
        if (replayMode) return;
        byte[] frame = BuildCivFrame(payload);
        if (frame == null) return;
        bool uiThread = !InvokeRequired;
        // UI-thread calls count as user sends so they pass menu quiet mode. The counter rises only
        // when the write succeeds.
        if (TryWriteRadioFrame(frame, allowDuringMenuQuiet || uiThread)) Interlocked.Increment(ref civTxFrameCount);
    }

    private void QueueCivQuery(byte[] payload, string key) {
        if (!connected || radioMenuQuietMode || payload == null || payload.Length == 0) return;
        // Without a key, queries sharing a first byte collapse into one ("Q-1C" for any 0x1C
        // query).
        if (string.IsNullOrEmpty(key)) key = "Q-" + payload[0].ToString("X2");
        bool added = false;
        lock (civQueueLock) {
            // A key stays in the set until CivCommandLoop finishes sending it, so duplicates are
            // dropped and counted while queued or in flight.
            if (civQueryKeys.Contains(key)) { Interlocked.Increment(ref civQueryDroppedCount); return; }
            civQueryKeys.Add(key);
            // Cloned so later changes to the caller's array do not alter the queued frame.
            civQueryQueue.Enqueue(new CivQueueItem((byte[])payload.Clone(), key));
            added = true;
            Interlocked.Increment(ref civQueryQueuedCount);
        }
        if (added) civQueueSignal.Set();
    }

    private void StartCivCommandManager() {
        // Stopping first ensures only one loop thread runs.
        StopCivCommandManager();
        civQueueRunning = true;
        civQueueThread = new Thread(CivCommandLoop);
        civQueueThread.IsBackground = true;
        civQueueThread.Name = "SilverShadow CI-V Query Manager";
        civQueueThread.Start();
    }

    private void StopCivCommandManager() {
        civQueueRunning = false;
        // Setting the signal wakes the loop so it can see the cleared flag. The join waits at most
        // 250 ms, and any queued queries are discarded.
        try { civQueueSignal.Set(); } catch { }
        try { if (civQueueThread != null && civQueueThread.IsAlive) civQueueThread.Join(250); } catch { }
        civQueueThread = null;
        lock (civQueueLock) { civQueryQueue.Clear(); civQueryKeys.Clear(); }
    }

    private void CivCommandLoop() {
        while (civQueueRunning) {
            CivQueueItem item = null;
            lock (civQueueLock) { if (civQueryQueue.Count > 0) item = civQueryQueue.Dequeue(); }
            // The 100 ms timeout lets the loop notice shutdown even without a signal.
            if (item == null) { civQueueSignal.WaitOne(100); continue; }
            try {
                // Queries dequeued during menu quiet mode are discarded, and the finally still
                // frees their keys.
                if (radioMenuQuietMode) continue;
                while (civQueueRunning && Interlocked.CompareExchange(ref ic7600ControlBusy, 0, 0) != 0) Thread.Sleep(8);
                if (!civQueueRunning) continue;
                byte[] frame = BuildCivFrame(item.Payload);
                if (frame != null && TryWriteRadioFrame(frame)) { Interlocked.Increment(ref civTxFrameCount); Thread.Sleep(CivPollInterFrameGapMs); }
            } finally { lock (civQueueLock) { civQueryKeys.Remove(item.Key); } }
        }
    }

    private void AddDiagLog(string kind, string text) {
        // Local time with milliseconds. Only the newest 80 lines are kept.
        string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + kind + " " + text;
        lock (diagLogLock) {
            diagLog.Enqueue(line);
            while (diagLog.Count > 80) diagLog.Dequeue();
        }
    }
}
