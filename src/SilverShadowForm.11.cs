/*
 * Manages the serial CI-V link to the radio: opening and tearing it down, polling it on two
 * timers, keeping the radio's direct scope stream alive, switching bands, and laying out the top
 * control strip. ToggleConnect probes the selected COM port and then calls ConnectRadio.
 * ConnectRadio opens the port, resets every per-session cache, sends the first queries and starts
 * the fast and slow System.Threading timers. Both timer callbacks, the scope restart and the
 * band-switch worker run on pool threads and share the connected flag, the port field and
 * Interlocked busy/token fields. DisconnectRadio reverses the setup in a fixed order so that
 * callbacks still running see connected as false before the port disappears.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.IO.Compression;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// One button, three outcomes, checked in priority order: an active replay is stopped first, so
    /// a replay never reaches the disconnect or connect path. An open link is disconnected next,
    /// and only otherwise is a connection attempted.
    /// </summary>
    void ToggleConnect()
    {
        if (replayMode)
        {
            StopCivReplay();
            statusText = "CI-V REPLAY • STOPPED";
            return;
        }

        if (connected)
        {
            DisconnectRadio();
            return;
        }

        if (cmbCom.SelectedItem == null)
        {
            MessageBox.Show(L("Geen COM-poort geselecteerd.", "No COM port selected."), "Silver Shadow");
            return;
        }

        try
        {
            string com = cmbCom.SelectedItem.ToString();
            statusText = L("RADIO DETECTEREN...", "DETECTING RADIO...");
            // Settings are saved only when the probe returns a non-blank model name; the 80 ms
            // pause separates the probe from the port opening in ConnectRadio.
            string detected = ProbeRadioModel(com, false);
            if (!String.IsNullOrWhiteSpace(detected)) SaveSettings();
            Thread.Sleep(80);
            ConnectRadio(com);
        }
        catch (Exception ex)
        {
            // Any exception from the probe or from ConnectRadio lands here, and DisconnectRadio
            // releases a half-opened port or any timers that were already started before the
            // message is shown.
            DisconnectRadio();
            MessageBox.Show(
                L("Kan ", "Cannot open ") + cmbCom.SelectedItem.ToString() + L(" niet openen.\r\n\r\n", ".\r\n\r\n") +
                ex.Message,
                "Silver Shadow"
            );
        }
    }

    /// <summary>
    /// Always starts from a clean state: it disconnects first, opens the port as 8N1 at
    /// RadioBaudRate, clears every cached radio and scope value, sends the initial queries, then
    /// starts the two polling timers. It blocks the calling thread for at least the 150 ms pause
    /// plus SendDirectScopeSetup's pauses.
    /// </summary>
    void ConnectRadio(string portName)
    {
        // Releases any previous port and timers before a new SerialPort is created; this overload
        // also disarms auto-reconnect, which is re-initialised below anyway.
        DisconnectRadio();

        port = new SerialPort(
            portName,
            RadioBaudRate,
            Parity.None,
            8,
            StopBits.One
        );

        // Be permissive: SerialPort.Open throws if DSR is enabled in the .NET layer
        // and the radio/USB path does not present a sane DSR line.
        port.Handshake = Handshake.None;
        // Reads give up after 100 ms and writes after 500 ms, which bounds how long a send can
        // block on a stalled USB path.
        port.ReadTimeout = 100;
        port.WriteTimeout = 500;
        port.DtrEnable = false;
        port.RtsEnable = false;
        // Receive buffer of 1 MiB and send buffer of 128 KiB, so bursts of scope waveform data can
        // queue up while the handler is busy.
        port.ReadBufferSize = 1024 * 1024;
        port.WriteBufferSize = 128 * 1024;
        // IMPORTANT: 1 makes the .NET SerialPort raise DataReceived as soon as the
        // first byte arrives. A higher threshold means the CI-V parser can miss the
        // start of a fragmented frame and show a valid spectrum while boxes/channel
        // numbers remain stale.
        // Mono does not implement this setter and never raises DataReceived; there a pump thread
        // hands the bytes to PortDataReceived instead.
        try { port.ReceivedBytesThreshold = 1; } catch (NotImplementedException) { }
        // The handler is attached before Open, so the first bytes received after opening already
        // reach PortDataReceived.
        port.DataReceived += PortDataReceived;
        port.Open();

        // Set before the pump and the timers start, because FastTick, SlowTick and the capability
        // worker all return at once while connected is false.
        connected = true;
        // Mono is detected by the presence of the Mono.Runtime type; only there is a read pump
        // started for this port.
        if (Type.GetType("Mono.Runtime") != null) StartSerialReadPump(port);
        // Clears any transport fault still queued from the previous session.
        Interlocked.Exchange(ref transportFaultQueued, 0);
        // Reconnect bookkeeping: auto-reconnect is disarmed, this port name is remembered as the
        // reconnect target, the attempt count is zeroed and now is recorded as the last success.
        autoReconnectArmed = false; autoReconnectPort = portName; reconnectAttempts = 0; lastReconnectSuccess = DateTime.UtcNow; lastError = "";
        StartCivCommandManager();
        radioMenuQuietMode = false;
        statusText = L("DIRECT ", "DIRECT ") + portName + L(" VERBONDEN", " CONNECTED");
        CancelUsbRoger();
        // TX state is unknown until the first QueryTx reply arrives.
        lastTx = -1;
        selfVoice = false;
        selfSawTx = false;
        autoRoger = false;
        if (audioEngine != null) audioEngine.ConfigureAutoRoger(false, selectedTone, autoRogerDelayMs);
        txStartedAt = DateTime.MinValue;
        txTimeoutForced = false;
        suppressNextRoger = false;
        // The cached radio settings are reset to -1 so that no value from a previous session or a
        // different radio carries over.
        attDb = -1;
        nbOn = -1;
        agcMode = -1;
        nrOn = -1;
        autoNotchOn = -1;
        preampMode = -1;
        tunerOn = -1;
        softwarePttHeld = false;
        softwarePttHoldLatched = false;
        softwarePttCommandedTx = false;
        afRaw = -1;
        featureQueryPhase = 0;
        lastFeatureQuery = DateTime.MinValue;
        ResetCapabilityMap();


        // The waveform assembly state for the main and the sub receiver is reset, counters and
        // ranges included, and the sub scope buffer is replaced with an empty array.
        bridgeExpectedDivision = 0;
        bridgeMaxDivision = 0;
        bridgeWaveform.Clear();
        bridgeLastSampleCount = 0;
        bridgeLastRange = "-";
        bridgeSubExpectedDivision = 0;
        bridgeSubMaxDivision = 0;
        bridgeSubWaveform.Clear();
        bridgeSubLastSampleCount = 0;
        bridgeSubLastRange = "-";
        bridgeSubLastScopeReject = "-";
        bridgeSubLastSweep = DateTime.MinValue;
        latestScopeSub = new byte[0];
        ic7610MainFreq = 0L; ic7610SubFreq = 0L;
        ic7610MainMode = -1; ic7610SubMode = -1;
        // The filter numbers are reset to 1 rather than -1, unlike the mode numbers.
        ic7610MainFilter = 1; ic7610SubFilter = 1;
        bridgeLastError = "";
        bridgeLastTraffic = DateTime.MinValue;
        bridgeLastSweep = DateTime.MinValue;
        lastDirectScopeKick = DateTime.UtcNow;
        lastScopeBandApply = DateTime.MinValue;
        // These scope request and confirmation fields are written with Interlocked because other
        // threads also access them that way.
        Interlocked.Exchange(ref scopeRequestedLowHz, 0L);
        Interlocked.Exchange(ref scopeRequestedHighHz, 0L);
        Interlocked.Exchange(ref scopeRequestTicks, 0L);
        Interlocked.Exchange(ref scopeLastConfirmedTicks, 0L);
        Interlocked.Exchange(ref bridgeStaleSweeps, 0L);
        Interlocked.Exchange(ref scopeMetadataConfirmations, 0);
        ClearScopeTxResume();
        // The scope state starts as Starting only when the profile supports a direct scope;
        // otherwise it is Off, and EnsureDirectScope later returns early for such radios.
        scopeRecoveryAttempts = 0; scopeCenterFallback = false; scopeCenterSpanHz = 0; bridgeLastScopeReject = "-"; directScopeState = (activeRadioProfile != null && activeRadioProfile.DirectScope) ? DirectScopeState.Starting : DirectScopeState.Off;
        // The parse buffer is only cleared under bridgeParseLock, the same lock
        // RestartScopeOnUserRequest takes.
        lock (bridgeParseLock) bridgeParseBuffer.Clear();
        // A 150 ms pause after the port opens, before the first frames are sent.
        Thread.Sleep(150);

        if (activeRadioProfile != null && activeRadioProfile.DirectScope)
            SendDirectScopeSetup();

        // IC-7610 profiles query frequency and mode for both receivers; every other profile
        // queries only the single VFO. All profiles then ask for TX state and meter 0x02.
        if (IsIc7610Profile()) QueryIc7610DualState(); else { QueryFrequency(); QueryMode(); }
        QueryTx();
        QueryMeter(0x02);

        // Polling rates in ms. IC-7600: fast every 125, slow first after 200 and then every 220.
        // Other radios at 57600 baud or more: fast every 50. Below that: fast every 100. For both
        // of these, slow runs first after 140 and then every 160.
        bool slowProfile = IsIc7600Profile();
        int fastPeriod = slowProfile ? 125 : (RadioBaudRate >= 57600 ? 50 : 100);
        int slowPeriod = slowProfile ? 200 : 140;
        int slowInterval = slowProfile ? 220 : 160;

        // Timer callbacks run on pool threads and can overlap a still-running tick; FastTick and
        // SlowTick guard against that with fastBusy and slowBusy.
        fastTimer = new System.Threading.Timer(
            FastTick,
            null,
            fastPeriod,
            fastPeriod
        );

        slowTimer = new System.Threading.Timer(
            SlowTick,
            null,
            slowPeriod,
            slowInterval
        );

        // This is scheduled before the capability worker on the next line. That worker waits 1.2
        // s, then polls every 250 ms until recommendedRadioInitialCheckComplete is set and
        // recommendedRadioSetupBusy reads zero. It starts a scan only if the radio is still
        // connected and no scan is running, and only when no capability cache could be loaded.
        ScheduleRecommendedRadioSetupCheck();

        // Manual scans are the authoritative CI-V Q:S map for unknown OH/Xiegu/LC radios.
        if (!TryLoadCapabilityCache()) { PrepareCapabilityUiForScan(); ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(1200); while(connected && (!recommendedRadioInitialCheckComplete || Interlocked.CompareExchange(ref recommendedRadioSetupBusy, 0, 0) != 0)) Thread.Sleep(250); if (connected && !capabilityScanRunning) StartCapabilityScanner(true); }); }
    }

    /// <summary>
    /// Sends a fixed scope start-up sequence with pauses between frames: at least 175 ms of sleeps,
    /// 205 ms on an IC-7610, plus ApplyScopeForBand. ConnectRadio calls it on its own thread;
    /// RestartScopeOnUserRequest calls it on a pool thread.
    /// </summary>
    private void SendDirectScopeSetup()
    {
        // The same main-scope setting is resent in the final pass of StartReliableBandSwitch.
        SendScopeMainSetting(0x1A, 0x00);
        if (IsIc7610Profile())
        {
            // IC-7610: configure the Sub receiver scope as well.
            SendCiv(new byte[] { 0x27, 0x13, 0x01 });
            Thread.Sleep(30);
            SendScopeReceiverSetting(0x01, 0x1A, 0x00);
        }
        Thread.Sleep(35);

        // This 0x27 0x10 / 0x27 0x11 pair, both ending in 0x01, is the same pair EnsureDirectScope
        // and the band switch resend; DisconnectRadio sends 0x27 0x11 with 0x00 instead.
        SendCiv(new byte[] { 0x27, 0x10, 0x01 });
        Thread.Sleep(60);

        SendCiv(new byte[] { 0x27, 0x11, 0x01 });
        Thread.Sleep(80);

        // Finishes by applying the scope range for the active band and page, so the scope matches
        // the current view.
        ApplyScopeForBand(GetBand(activeBand), activeBandPage);
    }

    /// <summary>
    /// Tools › RESTART SCOPE MANUALLY: drops the half-read sweep and sends the connect-time scope
    /// setup and the band's scope range again, on a pool thread since the sends sleep.
    /// </summary>
    private void RestartScopeOnUserRequest()
    {
        // The guards run in order and each one only sets a status text and returns: not connected,
        // replay, any sign of TX (including software PTT and voice playback), then no direct scope
        // on this profile.
        if (!connected) { statusText = L("SCOPE • RADIO NIET VERBONDEN", "SCOPE • RADIO NOT CONNECTED"); return; }
        if (replayMode) { statusText = L("SCOPE • NIET TIJDENS REPLAY", "SCOPE • NOT DURING REPLAY"); return; }
        if (lastTx == 1 || softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx || selfVoice) { statusText = L("SCOPE • NIET TIJDENS TX", "SCOPE • NOT DURING TX"); return; }
        if (activeRadioProfile == null || !activeRadioProfile.DirectScope) { statusText = L("SCOPE • GEEN DIRECT SCOPE OP DEZE RADIO", "SCOPE • NO DIRECT SCOPE ON THIS RADIO"); return; }
        // Only one restart can be in flight. A second request while busy returns silently, and the
        // flag is cleared in the worker's finally block.
        if (Interlocked.Exchange(ref scopeRecoveryBusy, 1) != 0) return;
        // The attempt count is used only in the diagnostic log line; EnsureDirectScope resets it
        // to zero once the scope is Live or Waiting.
        scopeRecoveryAttempts++;
        ClearScopeTxResume();
        // Live frames are analysed under rxLock, so the half-read sweep is dropped under it too.
        lock (bridgeParseLock) bridgeParseBuffer.Clear();
        // Frames are analysed under rxLock, so the sweep is reset under that lock and never while
        // a frame is half processed.
        lock (rxLock) BridgeResetSweep();
        bridgeLastScopeReject = "-";
        // The state stays Starting until EnsureDirectScope sees a fresh sweep that matches the
        // current view.
        directScopeState = DirectScopeState.Starting;
        statusText = L("SCOPE • HERSTART", "SCOPE • RESTART");
        AddDiagLog("SCOPE", "USER RESTART #" + scopeRecoveryAttempts.ToString(CultureInfo.InvariantCulture));
        ThreadPool.QueueUserWorkItem(delegate
        {
            // connected is checked again on the pool thread, because a disconnect can happen
            // between queuing the work and running it.
            try { if (connected) SendDirectScopeSetup(); }
            catch (Exception ex) { AddDiagLog("SCOPE", "USER RESTART failed: " + ex.Message); }
            finally { Interlocked.Exchange(ref scopeRecoveryBusy, 0); }
        });
    }

    /// <summary>
    /// The default overload disarms auto-reconnect.
    /// </summary>
    void DisconnectRadio()
    {
        DisconnectRadio(false);
    }

    /// <summary>
    /// Tears down in a fixed order: stop the scan and probes, drop PTT if software PTT is engaged,
    /// stop the scope stream, mark the link as disconnected, dispose the timers, close the port,
    /// then clear buffers and cached state. The two CI-V sends happen while connected is still true
    /// and the port is open, the conditions both of them check.
    /// </summary>
    void DisconnectRadio(bool preserveReconnect)
    {
        StopSmartScan("verbinding verbroken");
        CancelUsbRoger();
        capabilityScanRunning = false;
        Interlocked.Exchange(ref ic7600ControlBusy, 0);
        // Setting the probe signal wakes a probe that may be waiting; exceptions are ignored, for
        // example when the signal is already disposed.
        try { capabilityProbeSignal.Set(); } catch {}
        lock (capabilityLock) { activeCapabilityProbe = null; }

        try
        {
            // A PTT-off frame is sent only when a software PTT flag is set. It goes through
            // radioEngine.ExecuteDirectPttSafety when an engine exists and is sent directly
            // otherwise, followed by a 35 ms pause before the next frame.
            if (connected && port != null && port.IsOpen &&
                (softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx))
            {
                if (radioEngine != null)
                    radioEngine.ExecuteDirectPttSafety(false, delegate { byte[] off=new byte[]{0x1C,0x00,0x00}; SendCiv(off); });
                else { byte[] off=new byte[]{0x1C,0x00,0x00}; SendCiv(off); }
                Thread.Sleep(35);
            }
        }
        catch
        {
            // best effort before shutdown
        }

        // The PTT flags are cleared even if the send above failed.
        softwarePttHeld = false;
        softwarePttHoldLatched = false;
        softwarePttCommandedTx = false;

        try
        {
            // The scope frame is sent only for profiles with a direct scope.
            if (connected && port != null && port.IsOpen && activeRadioProfile != null && activeRadioProfile.DirectScope)
            {
                byte[] off = new byte[] { 0x27, 0x11, 0x00 };
                SendCiv(off);
                Thread.Sleep(25);
            }
        }
        catch
        {
            // Best-effort only: shutdown must not hang on a dead USB/serial path.
        }
        // Cleared before the timers are disposed: Timer.Dispose does not wait for a callback
        // already running, and such a callback returns at its first check. This way FastTick never
        // mistakes the port being nulled below for a lost transport.
        connected = false;
        radioMenuQuietMode = false;
        StopCivCommandManager();
        // With preserveReconnect true, an armed auto-reconnect stays armed.
        if (!preserveReconnect) autoReconnectArmed = false;
        directScopeState = DirectScopeState.Off;
        try
        {
            if (fastTimer != null)
            {
                fastTimer.Dispose();
                fastTimer = null;
            }
        }
        catch
        {
            // ignore
        }

        try
        {
            if (slowTimer != null)
            {
                slowTimer.Dispose();
                slowTimer = null;
            }
        }
        catch
        {
            // ignore
        }

        try
        {
            if (port != null)
            {
                // The handler is detached before Close, so no received-data callback runs against
                // a closing port.
                port.DataReceived -= PortDataReceived;

                if (port.IsOpen)
                    port.Close();

                port.Dispose();
                // Nulling the field makes the later checks in SlowTick and EnsureDirectScope
                // return early.
                port = null;
            }
        }
        catch
        {
            // ignore
        }

        lock (rxLock)
        {
            // The receive buffer is cleared under rxLock, the same lock used while frames are
            // analysed.
            rx.Clear();
        }

        lastTx = -1;
        tunerOn = -1;
        ClearScopeTxResume();
        squelchOpen = -1;
        // Auto-squelch goes back to off, with its thresholds at -1.
        autoSqlMode = 0; autoSqlStage = 0; autoSqlNoiseFloor = -1.0; autoSqlBoundaryRaw = -1; autoSqlLastApplied = -1;
        filterWidthIndex = -1;
        selfVoice = false;
        selfSawTx = false;
        // Any pending voice or auto-roger request is dropped, so it cannot fire after
        // reconnecting.
        Interlocked.Exchange(ref voiceRequestPending, 0);
        Interlocked.Exchange(ref autoRogerPending, 0);
        autoRoger = false;
        try { if (audioEngine != null) audioEngine.Reset(); } catch {}
        StopQsoLevelMonitor();
        qsoLevelMonitorError = L("RADIO NIET VERBONDEN", "RADIO NOT CONNECTED");
        qsoLevelMonitorNextRetryUtc = DateTime.MinValue;
        txStartedAt = DateTime.MinValue;
        txTimeoutForced = false;
        suppressNextRoger = false;

        statusText = L("VERBROKEN", "DISCONNECTED");
    }

    /// <summary>
    /// Runs every fast period. It returns without work while disconnected, in radio-menu quiet
    /// mode, during a capability scan or while the IC-7600 control path is busy. A missing or
    /// closed port is reported to HandleTransportLoss, and a tick that overlaps the previous one is
    /// dropped rather than queued.
    /// </summary>
    void FastTick(object state)
    {
        if (!connected || radioMenuQuietMode || capabilityScanRunning ||
            Interlocked.CompareExchange(ref ic7600ControlBusy, 0, 0) != 0) return;
        // The field is copied once, so a concurrent DisconnectRadio that nulls it cannot change
        // the port between the null check and its use.
        SerialPort p = port;
        if (p == null || !p.IsOpen)
        {
            HandleTransportLoss(L("RADIO COM VERDWENEN", "RADIO COM DISAPPEARED"));
            return;
        }

        if (Interlocked.Exchange(ref fastBusy, 1) != 0)
            return;

        try
        {
            // RX/TX/S/SWR must be edge-responsive. Keep the TX check in the fast path,
            // but rotate standby/TX meter sub-commands on alternating ticks.
            int phase = Interlocked.Increment(ref fastMeterPhase);
            if (RadioBaudRate < 57600 || (phase & 1) == 0) QueryTx();
            if (RadioBaudRate >= 57600 || (phase & 1) == 0) QueryMeter(0x02);

            // Auto-SQL must watch the Auto/S-meter value, not a coarse squelch-open bit.
            if (autoSqlMode != 0 && currentMode == 5 && (phase % 3) == 0)
                QueueCivQuery(new byte[] { 0x15, 0x01 }, "SQL-STATUS");

            // While audio TX is active, SWR and ALC alternate. Below 57600 a query goes out every
            // tick, so each meter is read every second tick; at 57600 or more they go out only on
            // even ticks, so each is read every fourth tick.
            if (IsAudioTxActive())
            {
                if (RadioBaudRate < 57600 || (phase & 1) == 0)
                {
                    int txPhase = Interlocked.Increment(ref fastTxMeterPhase) & 1;
                    if (txPhase == 0)
                        QueryMeter(0x11); // SWR
                    else
                        QueryMeter(0x12); // ALC
                }
            }
            // At 57600 baud or more, TX also reads meter 0x13 on even ticks and 0x14 on odd ticks,
            // so even ticks then queue two meter queries.
            if (IsAudioTxActive() && RadioBaudRate >= 57600)
            {
                if ((phase & 1) == 0) QueryMeter(0x13); // Com-compression
                else QueryMeter(0x14); // Tx-level
            }

            // A voice message still running after selfDeadline is ended. The stop frame goes only
            // to profiles with voice memories, but the voice flags are cleared for every radio.
            if (selfVoice && DateTime.UtcNow > selfDeadline)
            {
                // Stop a voice message only on radios with voice memories.
                if (activeRadioProfile != null && activeRadioProfile.VoiceMemoryT1T8)
                {
                    byte[] stopVoice = new byte[] { 0x28, 0x00, 0x00 };
                    SendCiv(stopVoice);
                }
                selfVoice = false;
                selfSawTx = false;
                statusText = "VOICE STOP • TIMEOUT";
            }

            // Per-TX safeguard, separate from selfVoice: force PTT off once the radio
            // has been transmitting longer than the configured limit.
            if (txTimeoutSeconds > 0 && !selfVoice && lastTx == 1 && txStartedAt != DateTime.MinValue && !txTimeoutForced)
            {
                // Example: with txTimeoutSeconds = 180 and TX seen from txStartedAt, PTT is forced
                // off on the first tick at or after 180 s. txTimeoutForced makes this fire once
                // until something resets it, and suppressNextRoger is set along with it.
                if ((DateTime.UtcNow - txStartedAt).TotalSeconds >= txTimeoutSeconds)
                {
                    txTimeoutForced = true;
                    suppressNextRoger = true;
                    if (radioEngine != null)
                        radioEngine.ExecuteDirectPttSafety(false, delegate { byte[] tot=new byte[]{0x1C,0x00,0x00}; SendCiv(tot); });
                    else { byte[] tot=new byte[]{0x1C,0x00,0x00}; SendCiv(tot); }
                    statusText = L("TX TIMEOUT • RX GEFORCEERD", "TX TIMEOUT • RX FORCED");
                }
            }
        }
        catch (Exception ex)
        {
            // An exception is only recorded in lastError; the timer keeps firing and the busy flag
            // is still released.
            lastError = ex.Message;
        }
        finally
        {
            Interlocked.Exchange(ref fastBusy, 0);
        }
    }

    /// <summary>
    /// Same skip conditions as FastTick, but a missing or closed port simply returns here, without
    /// any transport-loss handling.
    /// </summary>
    void SlowTick(object state)
    {
        if (!connected || radioMenuQuietMode || capabilityScanRunning ||
            Interlocked.CompareExchange(ref ic7600ControlBusy, 0, 0) != 0 ||
            port == null || !port.IsOpen) return;

        if (Interlocked.Exchange(ref slowBusy, 1) != 0)
            return;

        try
        {
            // slowStep cycles through 0 to 6, one query per tick. Without the IC-7610, frequency
            // comes at steps 0 and 6, two of every seven ticks. At 160 ms that is a 1.12 s cycle,
            // with gaps of 160 ms and 960 ms between frequency reads. The IC-7610 cycle covers
            // both receivers but never queries meter 0x14.
            int slowStep = Interlocked.Increment(ref slowPhase) % 7;

            // Rotate the frequency/mode/meter queries continuously instead of
            // issuing them all on every tick.
            if (IsIc7610Profile())
            {
                // Main/Sub VFO and mode from CI-V responses tagged with the receiver.
                if (slowStep == 0) QueryIc7610Frequency(0);
                else if (slowStep == 1) QueryIc7610Frequency(1);
                else if (slowStep == 2) QueryMeter(0x11);
                else if (slowStep == 3) QueryMeter(0x12);
                else if (slowStep == 4) QueryIc7610Mode(0);
                else if (slowStep == 5) QueryIc7610Mode(1);
                else if (slowStep == 6) QueryMeter(0x13);
            }
            else if (slowStep == 0)
            {
                QueryFrequency();
            }
            else if (slowStep == 1)
            {
                QueryMode();
            }
            else if (slowStep == 2)
            {
                QueryMeter(0x11);
            }
            else if (slowStep == 3)
            {
                QueryMeter(0x12);
            }
            else if (slowStep == 4)
            {
                QueryMeter(0x13);
            }
            else if (slowStep == 5)
            {
                QueryMeter(0x14);
            }
            else if (slowStep == 6)
            {
                QueryFrequency();
            }

            // Scope upkeep is skipped while transmitting.
            if (lastTx != 1)
                EnsureDirectScope();

            // These helpers are called on every slow tick after the rotated query; deciding
            // whether a query is due is left to each helper.
            QueryOneFeatureIfDue();
            QueryOneRigLevelIfDue();
            QueryPbtIfDue();
                UpdateAutoSqlEngine();
            QueryVoiceAudioIfDue();
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
        }
        finally
        {
            Interlocked.Exchange(ref slowBusy, 0);
        }
    }

    /// <summary>
    /// Checks run in order: link, profile and TX guards, then a fresh and matching sweep means
    /// Live. During a TX resume window it only rekicks the stream, and inside the metadata grace or
    /// within 1.6 s of a band apply it changes nothing. Otherwise it drops to a passive Waiting,
    /// which sends nothing.
    /// </summary>
    void EnsureDirectScope()
    {
        if (!connected || radioMenuQuietMode || port == null || !port.IsOpen)
            return;

        if (activeRadioProfile == null || !activeRadioProfile.DirectScope)
            return;

        if (lastTx == 1)
            return;

        DateTime now = DateTime.UtcNow;

        // A waveform sweep only proves the scope is still enabled; it does not
        // prove it shows the requested start/end. Verify BOTH that scope waveform
        // traffic is recent and that its actual start/end matches the current view.
        bool waveformFresh = (now - bridgeLastSweep).TotalSeconds < 1.50;
        bool viewMatches = waveformFresh &&
            ScopeMatchesCurrentView(udpScopeLowHz, udpScopeHighHz);
        if (viewMatches)
        {
            directScopeState = DirectScopeState.Live;
            scopeRecoveryAttempts=0;
            return;
        }
        if (ScopeTxResumeActive())
        {
            // The kick is repeated at most every 0.65 s. Quiet mode is checked again between the
            // two frames, since it can turn on during the 20 ms pause.
            TimeSpan txKickAge = now - lastDirectScopeKick;
            if (txKickAge.TotalSeconds >= 0.65)
            {
                // Lightweight refresh that keeps the radio's waveform stream ready
                // for the remembered RX view.
                lastDirectScopeKick = now;
                if (radioMenuQuietMode) return;
                SendCiv(new byte[] { 0x27, 0x10, 0x01 });
                Thread.Sleep(20);
                if (radioMenuQuietMode) return;
                SendCiv(new byte[] { 0x27, 0x11, 0x01 });
            }
            return;
        }

        // While the metadata grace is active, or within 1.6 s of the last band apply, the current
        // state and the reject text are left unchanged.
        if (ScopeMetadataGraceActive()) return;

        if ((now - lastScopeBandApply).TotalSeconds < 1.60)
            return;

        // Waiting sends nothing and only resets the attempt count and sets a diagnostic reason.
        directScopeState = DirectScopeState.Waiting;
        scopeRecoveryAttempts=0;
        bridgeLastScopeReject = "Waveform paused -> passive wait (front-panel safe)";
    }

    bool IsIc7600Profile()
    {
        // The model names are compared ordinally and without regard to case; a null profile gives
        // false.
        return activeRadioProfile != null && activeRadioProfile.Model.Equals("IC-7600", StringComparison.OrdinalIgnoreCase);
    }

    bool IsIc7610Profile()
    {
        return activeRadioProfile != null && activeRadioProfile.Model.Equals("IC-7610", StringComparison.OrdinalIgnoreCase);
    }

    void QueryIc7610Frequency(byte receiver)
    {
        // Frequency query 0x25, tagged per receiver: byte 0 is labelled main and every other value
        // sub.
        byte[] cmd = new byte[] { 0x25, receiver };
        QueueCivQuery(cmd, receiver == 0 ? "7610-FREQ-MAIN" : "7610-FREQ-SUB");
    }
    void QueryIc7610Mode(byte receiver)
    {
        // Mode query 0x26, labelled the same way as the frequency query.
        byte[] cmd = new byte[] { 0x26, receiver };
        QueueCivQuery(cmd, receiver == 0 ? "7610-MODE-MAIN" : "7610-MODE-SUB");
    }
    void QueryIc7610DualState()
    {
        QueryIc7610Frequency(0); QueryIc7610Frequency(1); QueryIc7610Mode(0); QueryIc7610Mode(1);
    }

    void QueryFrequency()
    {
        // On an IC-7610 the generic frequency and mode queries become main-receiver queries, so
        // existing callers keep working on that radio.
        if (IsIc7610Profile()) { QueryIc7610Frequency(0); return; }
        byte[] cmd = new byte[] { 0x03 };
        QueueCivQuery(cmd, "FREQ");
    }

    void QueryMode()
    {
        if (IsIc7610Profile()) { QueryIc7610Mode(0); return; }
        byte[] cmd = new byte[] { 0x04 };
        QueueCivQuery(cmd, "MODE");
    }

    void QueryTx()
    {
        // None of these queries sends directly; each is handed to QueueCivQuery with a label for
        // its reply.
        byte[] cmd = new byte[] { 0x1C, 0x00 };
        QueueCivQuery(cmd, "TX");
    }

    void QueryMeter(byte sub)
    {
        byte[] cmd = new byte[] { 0x15, sub };
        // X2 formats the sub-command as two uppercase hex digits, so 0x11 is labelled "METER-11".
        QueueCivQuery(cmd, "METER-" + sub.ToString("X2"));
    }

    /// <summary>
    /// Unknown bands and bands the radio does not support are ignored before anything changes. The
    /// current band's state and activity margin are saved first, then the page is chosen from the
    /// new band's last frequency.
    /// </summary>
    void SetBand(string band)
    {
        StopSmartScan("bandwissel");
        if (!bands.ContainsKey(band)) return;
        if (!RadioHasBand(band)) return;
        RememberCurrentBandState();
        StoreActivityMarginForBand();
        activeBand = band;
        BandProfile bp = GetBand(activeBand);
        activeBandPage = PageForFrequency(bp, ActiveBandLastFrequency());
        LoadActivityMarginForBand();
        ClearActivityState();
        UpdateActivityFilterLabel();
        UpdateBandUi();

        // Without a radio or bridge, only the UI changes: nothing is sent and settings are not
        // saved.
        if (!connected && !bridgeRunning)
        {
            statusText = "BAND " + activeBand + L(" GEKOZEN • RADIO NOG NIET VERBONDEN", " SELECTED • RADIO NOT CONNECTED YET");
            return;
        }

        long target = ActiveBandLastFrequency();
        // A remembered frequency outside the band is replaced by low plus half the span, capped at
        // 100 kHz. For 7,000,000–7,200,000 Hz that gives 7,100,000; for 14,000,000–14,350,000 the
        // 175,000 half-span is capped, giving 14,100,000.
        if (target < ActiveBandLow() || target > ActiveBandHigh())
            target = ActiveBandLow() + Math.Min(100000L, Math.Max(0L, (ActiveBandHigh() - ActiveBandLow()) / 2L));

        StartReliableBandSwitch(target, ActiveBandDefaultMode());
        SaveSettings();
    }


    void ChangeBandPage(int delta)
    {
        int count = BandPageCount(activeBand);
        if (count <= 1) return;
        // The page is clamped to 0..count-1, and a clamped no-op returns early. Example: with 3
        // pages, page 2 and delta +1, p stays 2 and nothing is sent.
        int p = Math.Max(0, Math.Min(count - 1, activeBandPage + delta));
        if (p == activeBandPage) return;
        activeBandPage = p;
        ClearActivityState();
        UpdateBandUi();

        long target = ActiveBandLastFrequency();
        if (target < ActiveBandLow() || target > ActiveBandHigh())
            target = ActiveBandLow() + Math.Min(100000L, Math.Max(0L, (ActiveBandHigh() - ActiveBandLow()) / 2L));
        StartReliableBandSwitch(target, ActiveBandDefaultMode());
    }

    void StartReliableBandSwitch(long target, int mode)
    {
        // Each call increments the token, and the worker exits at its next check once a newer
        // switch has started, so rapid clicks leave only the latest switch running. The band and
        // page are captured here, so later UI changes do not alter this worker's target.
        int token = Interlocked.Increment(ref bandSwitchToken);
        string bandKey = activeBand;
        int page = activeBandPage;
        scopeRecoveryAttempts = 0; scopeCenterFallback = false; scopeCenterSpanHz = 0; bridgeLastScopeReject = "-"; directScopeState = (activeRadioProfile != null && activeRadioProfile.DirectScope) ? DirectScopeState.Starting : DirectScopeState.Off;
        statusText = "BAND " + bandKey + L(" • SCHAKELEN...", " • SWITCHING...");

        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                BandProfile bp = GetBand(bandKey);
                // Repeated passes make the switch reliable when the scope is
                // still in the old view; a final pass confirms it.

                for (int pass = 0; pass < 2; pass++)
                {
                    if (token != bandSwitchToken) return;
                    SetFrequencyDirect(target);
                    Thread.Sleep(130);
                    SetModeDirect((byte)mode, 1);
                    Thread.Sleep(100);
                    if (activeRadioProfile != null && activeRadioProfile.DirectScope)
                    {
                        ApplyScopeForBand(bp, page);
                    }

                    Thread.Sleep(180);
                }

                if (token != bandSwitchToken) return;
                SetFrequencyDirect(target);
                Thread.Sleep(120);
                SetModeDirect((byte)mode, 1);
                Thread.Sleep(140);
                // The final pass only resends the main scope setting and the 0x27 0x10 / 0x11
                // pair, not the full range.
                if (activeRadioProfile != null && activeRadioProfile.DirectScope)
                {
                    SendScopeMainSetting(0x1A, 0x00);
                    Thread.Sleep(25);
                    SendCiv(new byte[] { 0x27, 0x10, 0x01 });
                    Thread.Sleep(25);
                    SendCiv(new byte[] { 0x27, 0x11, 0x01 });
                }

                // Frequency and mode are queried back after the switch.
                QueryFrequency();
                QueryMode();

                statusText = "BAND " + bandKey + L(" • GEREED • SCOPE REARM", " • READY • SCOPE REARM");
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                statusText = "BAND " + bandKey + L(" • FOUT", " • ERROR");
            }
        });
    }

    void UpdateBandUi()
    {
        // updatingBandSelector is true only while the combo box is changed here in code, and the
        // finally clause clears it even if the assignment throws.
        if (cmbBand != null)
        {
            string selected = cmbBand.SelectedItem == null ? "" : cmbBand.SelectedItem.ToString();
            if (selected != activeBand)
            {
                updatingBandSelector = true;
                try { cmbBand.SelectedItem = activeBand; }
                finally { updatingBandSelector = false; }
            }
        }
        foreach (string b in bandOrder)
        {
            Button btn;
            if (bandButtons.TryGetValue(b, out btn)) StyleBandButton(btn, b == activeBand);
        }

        // The 11M band gets special treatment: btn555 is shown, lblBandInfo is hidden, the caption
        // is a fixed text and the slot buttons show channel numbers with their cbFreq values.
        bool is11 = activeBand == "11M";
        if (btn555 != null) btn555.Visible = is11;
        if (btnQsoRec != null) btnQsoRec.Visible = true;
        if (lblBandInfo != null) lblBandInfo.Visible = !is11;

        int pageCount = BandPageCount(activeBand);
        bool paged = pageCount > 1;
        if (btnPagePrev != null) btnPagePrev.Visible = paged;
        if (btnPageNext != null) btnPageNext.Visible = paged;
        if (lblPage != null)
        {
            lblPage.Visible = paged;
            // The page number is shown starting at 1, so internal page 0 of 3 reads "PAGE 1/3".
            lblPage.Text = "PAGE " + (activeBandPage + 1) + "/" + pageCount;
        }
        UpdateToolsMenuText();
        if (lblBandCaption != null)
        {
            if (is11) lblBandCaption.Text = L("11M • 40 KANALEN • 26.950–27.600 MHz", "11M • 40 CHANNELS • 26.950–27.600 MHz");
            else
            {
                string page = paged ? " • PAGE " + (activeBandPage + 1) + "/" + pageCount : "";
                lblBandCaption.Text = activeBand + page + " • " +
                    FormatMHz(ActiveBandLow()) + "–" + FormatMHz(ActiveBandHigh()) + " MHz";
            }
        }

        int visibleSlots = BandSlotCount();
        // chButtons is indexed 1..40; slots above BandSlotCount are hidden and not relabelled. On
        // 11M a cbFreq value of 27,005,000 Hz shows as "27.005 MHz".
        for (int ch = 1; ch <= 40; ch++)
        {
            if (chButtons[ch] == null) continue;
            chButtons[ch].Visible = ch <= visibleSlots;
            if (chButtons[ch].Visible)
            {
                if (is11)
                {
                    chButtons[ch].Text = ch.ToString("00") + "\r\n" +
                        ((cbFreq[ch] / 1000000.0).ToString("0.000", CultureInfo.InvariantCulture)) + " MHz";
                }
                else
                {
                    long lo = BandSlotLow(ch);
                    chButtons[ch].Text = FormatSlotMHz(lo) + "\r\nMHz";
                }
            }
        }
    }


    void LayoutTopControlStrip()
    {
        // Once the theme zoom has been applied it owns every size-driven control;
        // queue a display relayout instead of running the legacy placement.
        if (uiZoomApplied && !uiZoomBusy) { QueueDisplayRelayout(); return; }
        if (leftPanel == null || lblChannel == null || lblFreq == null || vfoKnob == null ||
            btnVfoStep == null || lblMode == null) return;

        // The width is at least 1, and below 760 px the fixed compact sizes are used.
        int pw = Math.Max(1, leftPanel.ClientSize.Width);
        bool compact = pw < 760;
        // Keep controls safely away from the resize frame.
        int margin = compact ? CivPollInterFrameGapMs : 16;
        // dyn grows from 0 at 804 px to 1 at 1224 px. Example: at pw = 1014, dyn is 0.5, giving
        // chW 105, gap 14, knob 85, stepW 140 and modeW 112.
        float dyn = Math.Max(0f, Math.Min(1f, (pw - 804f) / 420f));

        int chW = compact ? 76 : (int)Math.Round(100f + 10f * dyn);
        int gap = compact ? 6 : (int)Math.Round(12f + 4f * dyn);
        int knob = compact ? 54 : (int)Math.Round(80f + 10f * dyn);
        int stepW = compact ? 90 : (int)Math.Round(126f + 28f * dyn);
        int modeW = compact ? 92 : (int)Math.Round(104f + 16f * dyn);
        int bottomBaseH = knob;
        // Worked example at pw = 1014: rightReserve = 85 + 140 + 112 + 28 = 365, and right =
        // max(16 + 105 + 150, 1014 − 16 − 365) = 633.
        int rightReserve = knob + stepW + modeW + gap * 2;
        int right = Math.Max(margin + chW + 150, pw - margin - rightReserve);

        lblChannel.SetBounds(margin, 3, chW, bottomBaseH);
        lblChannel.TextAlign = ContentAlignment.MiddleLeft;

        // top is the x where the frequency area starts, not a y value. In the example it is 135,
        // topRight is 619 and topW is 484.
        int top = margin + chW + gap;
        int topRight = Math.Max(top + 150, right - gap);
        int topW = Math.Max(150, topRight - top);

        int freqTarget = compact ? 300 : (int)Math.Round(465f + 120f * dyn);
        int freqW = Math.Min(topW, freqTarget);
        // The frequency label is centred within topW when its target is narrower. In the example
        // the target of 525 exceeds 484, so freqW is 484 and freqX is 135.
        int freqX = top + Math.Max(0, (topW - freqW) / 2);
        bool dualFreq = IsIc7610Profile() && lblFreqSub != null;
        if (dualFreq)
        {
            int tagW = compact ? 30 : 38, rowGap = 2;
            // Two rows split the strip height. With a knob of 85, rowH = (85 − 2) / 2 = 41, and it
            // is never less than 20.
            int rowH = Math.Max(20, (bottomBaseH - rowGap) / 2);
            if (lblFreqMainTag != null) lblFreqMainTag.SetBounds(freqX, 3, tagW, rowH);
            if (lblFreqSubTag != null) lblFreqSubTag.SetBounds(freqX, 3 + rowH + rowGap, tagW, rowH);
            lblFreq.SetBounds(freqX + tagW, 3, Math.Max(80, freqW - tagW), rowH);
            lblFreqSub.SetBounds(freqX + tagW, 3 + rowH + rowGap, Math.Max(80, freqW - tagW), rowH);
        }
        else lblFreq.SetBounds(freqX, 3, freqW, bottomBaseH);

        int x = pw - margin - rightReserve;
        // The right-hand cluster of knob, step and mode never starts closer than 150 px after the
        // frequency area.
        if (x < top + 150) x = top + 150;
        // bottomBaseH equals knob, so bottomY is always 3.
        int bottomY = 3 + (bottomBaseH - knob) / 2;
        vfoKnob.SetBounds(x, bottomY, knob, knob);
        x += knob + gap;
        int stepH = compact ? 42 : (int)Math.Round(50f + 6f * dyn);
        int stepY = 3 + (bottomBaseH - stepH) / 2;
        btnVfoStep.SetBounds(x, stepY, stepW, stepH);
        x += stepW + gap;
        int modeBottomW = Math.Max(70, Math.Min(modeW, pw - margin - x));
        lblMode.SetBounds(x, stepY, modeBottomW, stepH);
        lblMode.TextAlign = ContentAlignment.MiddleCenter;
        lblMode.AutoEllipsis = false;

        lblChannel.Font = new Font("Segoe UI Semibold", compact ? 15.5f : 20.5f + 2.0f * dyn, FontStyle.Bold);
        // LCD digits are intentionally larger, but a narrowed left-zone must
        // fit the frequency text.
        float freqFont = compact ? 29f : 39f + 9f * dyn;
        // The frequency font is capped for a narrow area: 27 pt below 280 px, 33 pt below 360 px.
        if (topW < 280) freqFont = Math.Min(freqFont, 27f);
        else if (topW < 360) freqFont = Math.Min(freqFont, 33f);
        if (dualFreq)
        {
            // On an IC-7610 both frequency labels share one smaller font, 2 pt larger once topW is
            // at least 390.
            float fsub = compact ? 15.5f : 19f + 4f * dyn;
            if (topW >= 390) fsub += 2f;
            lblFreq.Font = new Font("Consolas", fsub, FontStyle.Bold);
            lblFreqSub.Font = new Font("Consolas", fsub, FontStyle.Bold);
        }
        else lblFreq.Font = new Font("Consolas", freqFont, FontStyle.Bold);
        btnVfoStep.Font = new Font("Segoe UI Semibold", compact ? 8.7f : 10f + 1.8f * dyn, FontStyle.Bold);
        lblMode.Font = new Font("Segoe UI Semibold", compact ? 9.2f : 11.5f + 1.4f * dyn, FontStyle.Bold);

        // The second row, with the band selector, caption and page controls, starts 5 px below the
        // top strip.
        int bandY = 3 + bottomBaseH + 5;
        if (cmbBand != null)
        {
            int bandSelectW = compact ? 96 : 120;
            cmbBand.SetBounds(margin, bandY, bandSelectW, 25);
            cmbBand.Font = new Font("Segoe UI Semibold", compact ? 8.2f : 9f, FontStyle.Bold);
        }

        if (lblBandCaption != null)
        {
            int captionX = margin + (compact ? 104 : 130);
            Size textSize = TextRenderer.MeasureText(lblBandCaption.Text ?? string.Empty,
                lblBandCaption.Font, new Size(1000, 22), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            int reserveRight = compact ? 126 : 190;
            // The caption takes the measured text width plus 8 px, limited to the space left
            // before reserveRight and never narrower than 100 px.
            int captionW = Math.Max(100, Math.Min(textSize.Width + 8, Math.Max(100, pw - captionX - reserveRight)));
            lblBandCaption.SetBounds(captionX, bandY + 1, captionW, 18);
        }

        // The page controls are right-aligned: next at 40 px, the label at 122 px and previous at
        // 166 px from the right margin, none placed left of the margin.
        if (btnPageNext != null) btnPageNext.SetBounds(Math.Max(margin, pw - margin - 40), bandY, 40, 24);
        if (lblPage != null) lblPage.SetBounds(Math.Max(margin, pw - margin - 122), bandY + 1, 76, 18);
        if (btnPagePrev != null) btnPagePrev.SetBounds(Math.Max(margin, pw - margin - 166), bandY, 40, 24);
    }
}
