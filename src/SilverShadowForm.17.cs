/*
 * Turns the form's live state into plain text for diagnostics. The human-readable report covers
 * the connection, CI-V counters, the external apps hub, QSO audio, the scope, engine snapshots,
 * meters, settings and the recent engine log. BuildDiagnosticConfigSnapshot writes a shorter list
 * of KEY=VALUE settings. BuildDiagnosticEnvelope stacks both texts, plus the latest capability
 * report if there is one, between BEGIN/END marker lines. RefreshBridgeDiag pushes the report into
 * the diagnostic text box, and WriteZipText stores any of these texts as a UTF-8 entry in a zip
 * archive. Most 64-bit counters are read with Interlocked, so they can be updated from other
 * threads while a report is built.
 */
using System;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Ports;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// Rebuilds the whole report from scratch on every call and keeps no state between calls. L
    /// picks one of each pair of label variants. The envelope embeds this same text, so the
    /// on-screen report and the packed diagnostics show identical content.
    /// </summary>
    private string BuildDiagnosticReport()
    {
        // A link counts as live only if traffic or a sweep arrived less than 2 seconds ago. For
        // example, traffic 1.5 s ago shows LIVE, while exactly 2.0 s ago fails the strict
        // less-than and shows WAIT.
        bool bridgeLive = (DateTime.UtcNow - bridgeLastTraffic).TotalSeconds < 2.0;
        bool scopeLive = (DateTime.UtcNow - bridgeLastSweep).TotalSeconds < 2.0;

        StringBuilder sb = new StringBuilder();
        // The same version string is also written into the config snapshot and envelope headers,
        // so all three places must change together.
        sb.AppendLine("SILVER SHADOW v0.29.82 • DIRECT CI-V");
        sb.AppendLine("====================================");
        sb.AppendLine();
        sb.AppendLine(L("Topologie:", "Topology:"));
        sb.AppendLine(this.RadioModelName + " " + SelectedComName() + " <-> Silver Shadow");
        sb.AppendLine(L("Win4Icom / COM7 bridge / UDP spectrum: UIT", "Win4Icom / COM7 bridge / UDP spectrum: OFF"));
        sb.AppendLine();
        sb.AppendLine(L("Direct verbinding   : ", "Direct connection   : ") + (connected ? L("ACTIEF", "ACTIVE") : L("GESTOPT", "STOPPED")));
        // The null check comes before IsOpen, so a port that was never created reads as closed
        // instead of throwing.
        sb.AppendLine("Radio COM           : " + SelectedComName() + " • " + (port != null && port.IsOpen ? "OPEN @ " + this.RadioBaudRate.ToString(CultureInfo.InvariantCulture) : L("DICHT", "CLOSED")));
        sb.AppendLine(L("Radio verkeer       : ", "Radio traffic       : ") + (bridgeLive ? "LIVE" : L("WACHT", "WAIT")));
        sb.AppendLine("Menu-safe scope     : ON • passive watchdog");
        // Interlocked.Read returns each long counter as one whole value, even while another thread
        // is incrementing it.
        sb.AppendLine("CI-V RX / TX        : " + Interlocked.Read(ref civRxFrameCount).ToString() + " / " + Interlocked.Read(ref civTxFrameCount).ToString());
        sb.AppendLine("CI-V Transceive RX  : " + Interlocked.Read(ref civUnsolicitedStateCount).ToString());
        sb.AppendLine("Query queued/drop   : " + Interlocked.Read(ref civQueryQueuedCount).ToString() + " / " + Interlocked.Read(ref civQueryDroppedCount).ToString());
        // The attempt count is printed whether or not reconnect is armed; the port name appears
        // only while armed.
        sb.AppendLine("Auto reconnect      : " + (autoReconnectArmed ? "ARMED • " + autoReconnectPort : "READY") + " • attempts " + reconnectAttempts.ToString());
        // The loopback address and port appear only while the broker runs; the enabled and
        // TX-allowed flags are reported on their own, so a stopped hub can still show "enabled
        // YES".
        sb.AppendLine("External Apps Hub   : " + (catBrokerRunning ? "127.0.0.1:" + catBrokerPort.ToString(CultureInfo.InvariantCulture) : "OFF") + " • enabled " + (catBrokerEnabled ? "YES" : "NO") + " • TX " + (catBrokerAllowTx ? "ALLOWED" : "BLOCKED"));
        sb.AppendLine("External Apps stats : clients " + Interlocked.Read(ref catBrokerClients).ToString() + " • cmds " + Interlocked.Read(ref catBrokerCommands).ToString() + " • rejected " + Interlocked.Read(ref catBrokerRejectedClients).ToString());
        sb.AppendLine("External Apps last  : " + this.catBrokerLastClient + " • " + this.catBrokerLastCommand);
        sb.AppendLine("External Apps error : " + this.catBrokerLastError);
        bool qsoRecordingNow = this.qsoRecorder != null && this.qsoRecorder.IsRecording;
        bool qsoMonitorNow = this.qsoLevelMonitor != null && this.qsoLevelMonitor.IsRunning;
        sb.AppendLine("QSO Recorder        : " + (qsoRecordingNow ? "RECORDING" : "IDLE") + " • auto-level " + (this.qsoAutoNormalize ? "ON" : "OFF"));
        // The audio source is chosen in priority order: the active recording's source, then the
        // running level monitor's source, then the configured device, and "AUTO" when that is
        // blank.
        sb.AppendLine("QSO audio source    : " + (qsoRecordingNow ? this.qsoRecSource : (qsoMonitorNow ? this.qsoLevelMonitor.SourceName : (String.IsNullOrWhiteSpace(this.qsoRecordingDevice) ? "AUTO" : this.qsoRecordingDevice))));
        sb.AppendLine("QSO audio monitor   : " + (qsoMonitorNow ? (this.qsoLevelMonitor.DataFresh ? "LIVE" : "STALE") : "OFF") + (String.IsNullOrWhiteSpace(this.qsoLevelMonitorError) ? "" : " • " + this.qsoLevelMonitorError));
        sb.AppendLine("Capability scanner  : SSCAP3 • " + (capabilityScanRunning ? "RUNNING" : (capabilityScanComplete ? "READY" : "NOT SCANNED")));
        // No profile gives "-", and a profile whose EvidenceLevel is null gives "PROFILE_ONLY".
        sb.AppendLine("Profile evidence    : " + (activeRadioProfile == null ? "-" : (activeRadioProfile.EvidenceLevel ?? "PROFILE_ONLY")));
        if (IsIc7610Profile()) sb.AppendLine("IC-7610 verification: CORE/MAIN+SUB PHYSICAL • MAIN SCOPE PHYSICAL • DUAL SCOPE PENDING");
        sb.AppendLine("Capability report   : " + (String.IsNullOrWhiteSpace(capabilityReportPath) ? "-" : Path.GetFileName(capabilityReportPath)));
        sb.AppendLine("Capability server ID: " + (String.IsNullOrWhiteSpace(capabilityServerReportId) ? "-" : capabilityServerReportId));
        sb.AppendLine();
        sb.AppendLine("Scope engine        : " + ScopeStateName());
        long resumeUntil = Interlocked.Read(ref scopeTxResumeUntilTicks);
        // The deadline is compared with the current tick count. If it has already passed, the
        // remaining time is 0. Otherwise the difference is converted to milliseconds: a deadline
        // 5,000,000 ticks ahead gives 500 ms.
        double resumeMs = resumeUntil <= DateTime.UtcNow.Ticks ? 0.0 : (TimeSpan.FromTicks(resumeUntil - DateTime.UtcNow.Ticks).TotalMilliseconds);
        // The remaining time is printed only while ScopeTxResumeActive reports true; tunerOn == 1
        // switches the label to TUNER.
        sb.AppendLine("TX scope resume     : " + (ScopeTxResumeActive() ? ((tunerOn == 1 ? "TUNER" : "NORMAL") + " • " + resumeMs.ToString("0", CultureInfo.InvariantCulture) + " ms") : "OFF"));
        // A profile without DirectScope shows "not in this profile" whatever the sweep timing
        // says. A null profile falls through to the 2-second liveness test.
        sb.AppendLine("Scope               : " + (activeRadioProfile != null && !activeRadioProfile.DirectScope ? L("NIET IN DIT PROFIEL", "NOT IN THIS PROFILE") : (scopeLive ? "LIVE" : L("WACHT", "WAIT"))));
        sb.AppendLine("Scope edge          : " + ScopeEdgeNumber().ToString("00") + " • recovery " + scopeRecoveryAttempts.ToString());
        sb.AppendLine("Center fallback     : " + (scopeCenterFallback ? "ON • span " + scopeCenterSpanHz.ToString() + " Hz" : "OFF"));
        sb.AppendLine("Scope 27 00 frames  : " + Interlocked.Read(ref bridgeScopeFrames).ToString());
        sb.AppendLine("Complete sweeps     : " + Interlocked.Read(ref bridgeSweeps).ToString());
        sb.AppendLine(L("Afgekeurde sweeps   : ", "Rejected sweeps     : ") + Interlocked.Read(ref bridgeBadSweeps).ToString());
        sb.AppendLine("Stale metadata      : " + Interlocked.Read(ref bridgeStaleSweeps).ToString());
        // CompareExchange with 0/0 works as an atomic read of the int counter. It only writes 0
        // over 0, so the value never changes.
        sb.AppendLine("Metadata confirms   : " + Interlocked.CompareExchange(ref scopeMetadataConfirmations, 0, 0).ToString());
        sb.AppendLine("Requested range     : " + BridgeFormatRange(Interlocked.Read(ref scopeRequestedLowHz), Interlocked.Read(ref scopeRequestedHighHz)));
        long confirmedTicks = Interlocked.Read(ref scopeLastConfirmedTicks);
        // A tick value of zero or less means no metadata confirmation has happened yet, so "-" is
        // shown instead of an age.
        sb.AppendLine("Last confirm age    : " + (confirmedTicks <= 0 ? "-" : (TimeSpan.FromTicks(DateTime.UtcNow.Ticks - confirmedTicks).TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms")));
        sb.AppendLine(L("Laatste punten      : ", "Last point count    : ") + this.bridgeLastSampleCount.ToString());
        sb.AppendLine(L("Laatste bereik      : ", "Last range          : ") + this.bridgeLastRange);
        sb.AppendLine(L("Laatste scope reject: ", "Last scope reject   : ") + this.bridgeLastScopeReject);
        sb.AppendLine();
        sb.AppendLine(L("Frequentie          : ", "Frequency           : ") + FreqText(currentFreq));
        sb.AppendLine("Mode / filter       : " + ModeName(currentMode) + " / FIL" + currentFilter.ToString());
        // The engine snapshot is taken once, so all requested/confirmed pairs below come from the
        // same snapshot object. PendingCount and DroppedCommands are read from the engine
        // separately.
        if (radioEngine != null) { SilverShadowEngineSnapshot ss = radioEngine.Snapshot(); sb.AppendLine("Radio Engine V3     : ACTIVE • pending " + radioEngine.PendingCount.ToString() + " • dropped " + radioEngine.DroppedCommands.ToString()); sb.AppendLine("Engine VFO req/conf : " + ss.RequestedFrequencyHz.ToString(CultureInfo.InvariantCulture) + " / " + ss.ConfirmedFrequencyHz.ToString(CultureInfo.InvariantCulture)); sb.AppendLine("Engine MODE req/conf: " + ss.RequestedMode.ToString(CultureInfo.InvariantCulture) + "/FIL" + ss.RequestedFilter.ToString(CultureInfo.InvariantCulture) + " / " + ss.ConfirmedMode.ToString(CultureInfo.InvariantCulture) + "/FIL" + ss.ConfirmedFilter.ToString(CultureInfo.InvariantCulture)); sb.AppendLine("Engine PTT req/conf : " + ss.RequestedTx.ToString(CultureInfo.InvariantCulture) + " / " + ss.ConfirmedTx.ToString(CultureInfo.InvariantCulture)); sb.AppendLine("Engine TUN req/conf : " + ss.RequestedTuner.ToString(CultureInfo.InvariantCulture) + " / " + ss.ConfirmedTuner.ToString(CultureInfo.InvariantCulture)); sb.AppendLine("Engine meters       : S " + ss.ConfirmedSRaw.ToString(CultureInfo.InvariantCulture) + " • PWR " + ss.ConfirmedPowerRaw.ToString(CultureInfo.InvariantCulture) + " • SWR " + ss.ConfirmedSwrRaw.ToString(CultureInfo.InvariantCulture) + " • ALC " + ss.ConfirmedAlcRaw.ToString(CultureInfo.InvariantCulture) + " • COMP " + ss.ConfirmedCompRaw.ToString(CultureInfo.InvariantCulture) + " • SQL " + ss.ConfirmedSquelchOpen.ToString(CultureInfo.InvariantCulture)); }
        sb.AppendLine("S-meter raw         : " + sRaw.ToString() + " • " + SText(sRaw));
        if (sMeter != null) sb.AppendLine("S anim / peak       : " + sMeter.AnimatedFraction.ToString("0.000", CultureInfo.InvariantCulture) + " / " + sMeter.PeakFraction.ToString("0.000", CultureInfo.InvariantCulture));
        sb.AppendLine("PWR raw/cal         : " + pwrRaw.ToString() + " • " + ProfilePowerWatts(pwrRaw).ToString() + "W");
        sb.AppendLine("SWR / ALC raw       : " + swrRaw.ToString() + " / " + alcRaw.ToString() + " • SWR " + SwrDisplay(swrRaw));
        // A negative attenuator value marks it as unknown and prints "--". The squelch state and
        // auto-squelch noise floor below use the same convention.
        sb.AppendLine("ATT / NB / AGC      : " + (attDb < 0 ? "--" : attDb.ToString() + "dB") + " / " + OnOffName(nbOn) + " / " + AgcName(agcMode));
        sb.AppendLine("NR / NOTCH / P.AMP  : " + OnOffName(nrOn) + " / " + OnOffName(autoNotchOn) + " / " + PreampModeName());
        sb.AppendLine("AF volume raw       : " + afRaw.ToString());
        sb.AppendLine("SQL raw/open        : " + sqlLevelRaw.ToString() + " / " + (squelchOpen < 0 ? "--" : (squelchOpen == 1 ? "OPEN" : "CLOSED")));
        sb.AppendLine("AUTO SQL            : " + AutoSqlModeName() + " • stage " + autoSqlStage.ToString() + " • floor " + (autoSqlNoiseFloor < 0 ? "--" : autoSqlNoiseFloor.ToString("0.0", CultureInfo.InvariantCulture)) + " • boundary " + autoSqlBoundaryRaw.ToString());
        sb.AppendLine("PBT1 / PBT2         : " + pbt1Raw.ToString() + " / " + pbt2Raw.ToString() + " • filter " + filterWidthIndex.ToString() + " = " + CurrentFilterWidthHz().ToString() + " Hz");
        sb.AppendLine("CI-V recorder       : " + (civRecorderRunning ? "REC • " + Path.GetFileName(civRecorderPath) : "OFF") + " • dropped " + Interlocked.Read(ref civRecorderDropped).ToString());
        sb.AppendLine("CI-V replay         : " + (replayMode ? replayFileName + " • " + replayIndex.ToString() + "/" + replayEntries.Count.ToString() + " • " + replaySpeed.ToString("0.0", CultureInfo.InvariantCulture) + "x" : "OFF"));
        sb.AppendLine("Diagnostic pack     : " + (String.IsNullOrWhiteSpace(lastDiagnosticPackPath) ? "NONE" : Path.GetFileName(lastDiagnosticPackPath)) + (String.IsNullOrWhiteSpace(lastDiagnosticServerId) ? "" : " • server " + lastDiagnosticServerId));
        sb.AppendLine("Scope user span     : " + ScopeUserSpanName() + " • hold " + (scopeDisplayHold ? "ON" : "OFF"));
        // A duplex mode of 0 is SIMPLEX, 1 is DUP-, and any other value prints DUP+. A step of
        // zero or less prints "normal".
        sb.AppendLine("VHF/UHF repeater    : " + (CurrentBandSupportsVhfRepeater() ? (vhfDuplexMode == 0 ? "SIMPLEX" : (vhfDuplexMode == 1 ? "DUP-" : "DUP+")) + " • step " + (vhfStepHz > 0 ? VfoStepText(vhfStepHz) : "normal") + " • offset " + vhfOffsetHz.ToString() + " • tone " + vhfToneHz.ToString("0.0", CultureInfo.InvariantCulture) : "N/A"));
        sb.AppendLine("Auto Roger          : " + (autoRoger ? L("AAN • T", "ON • T") + selectedTone.ToString() : L("UIT", "OFF")));
        sb.AppendLine("Roger delay         : " + autoRogerDelayMs.ToString() + " ms");
        sb.AppendLine("Voice request       : " + (Interlocked.CompareExchange(ref voiceRequestPending, 0, 0) != 0 ? "PENDING" : "IDLE") + " • attempts " + voiceLastAttemptCount.ToString());
        // The audio engine is read from one snapshot. The recording-source line is added only
        // while recording is active. Level and peak are fractions scaled to percent, so 0.734
        // prints "73%".
        if (audioEngine != null) { SilverShadowAudioSnapshot aes = audioEngine.Snapshot(); sb.AppendLine("Audio Engine V2     : REC " + (aes.RecordingActive ? "ON" : "OFF") + " • VOICE " + (aes.VoiceBusy ? "T" + aes.VoiceTone.ToString(CultureInfo.InvariantCulture) + (aes.VoiceAutoRequest ? " AUTO" : " MANUAL") : "IDLE") + " • AUTO " + (aes.AutoRogerEnabled ? "T" + aes.AutoRogerTone.ToString(CultureInfo.InvariantCulture) + " / " + aes.AutoRogerDelayMs.ToString(CultureInfo.InvariantCulture) + "ms" : "OFF")); if (aes.RecordingActive) sb.AppendLine("Audio REC source    : " + aes.RecordingSource + " • level " + (aes.RecordingLevel * 100.0).ToString("0", CultureInfo.InvariantCulture) + "% • peak " + (aes.RecordingPeak * 100.0).ToString("0", CultureInfo.InvariantCulture) + "% • clips " + aes.RecordingClipCount.ToString(CultureInfo.InvariantCulture)); sb.AppendLine("Audio routing       : IN " + (String.IsNullOrWhiteSpace(aes.PreferredRecordingSource) ? "AUTO" : aes.PreferredRecordingSource) + " • OUT " + (String.IsNullOrWhiteSpace(aes.PreferredPlaybackOutput) ? "WINDOWS DEFAULT" : aes.PreferredPlaybackOutput)); }
        bool qsoReportMonitorRunning = this.qsoLevelMonitor != null && this.qsoLevelMonitor.IsRunning;
        // The RX level comes from the recorder when it is recording, else from the running
        // monitor, else OFF plus any monitor error. The MIC level is shown only while connected
        // and lastTx is 1.
        sb.AppendLine("Live audio meter    : RX " + (this.qsoRecorder != null && this.qsoRecorder.IsRecording ? "REC " + (this.qsoRecorder.CurrentLevel * 100.0).ToString("0", CultureInfo.InvariantCulture) + "%" : (qsoReportMonitorRunning ? this.qsoLevelMonitor.SourceName + " • " + (this.qsoLevelMonitor.CurrentLevel * 100.0).ToString("0", CultureInfo.InvariantCulture) + "%" : "OFF" + (String.IsNullOrWhiteSpace(this.qsoLevelMonitorError) ? "" : " • " + this.qsoLevelMonitorError))) + " • MIC " + (connected && lastTx == 1 ? (CurrentMicAudioLevel() * 100.0).ToString("0", CultureInfo.InvariantCulture) + "% TX ALC/COMP" : "IDLE"));
        sb.AppendLine("Band activity       : " + (activityHighlightEnabled ? "HIGHLIGHT ON" : "HIGHLIGHT OFF"));
        sb.AppendLine("Scope view          : " + SpectrumViewName());
        sb.AppendLine("Scope AVG / peak    : " + scopeAverageCount.ToString() + "x / " + (scopePeakHold ? "ON" : "OFF"));
        sb.AppendLine("Scope display hold  : " + (scopeDisplayHold ? "ON" : "OFF"));
        // A timeout of 0 seconds means the TX timeout is disabled.
        sb.AppendLine("TX timeout          : " + (txTimeoutSeconds == 0 ? "OFF" : txTimeoutSeconds.ToString() + " sec"));
        sb.AppendLine("WF speed/level/color: " + WaterfallSpeedName() + " / " + WaterfallLevelName() + " / " + WaterfallColorName());
        sb.AppendLine(L("Voice Memory actief : ", "Voice Memory active : ") + (selfVoice ? L("JA", "YES") : L("NEE", "NO")));
        sb.AppendLine();
        sb.AppendLine(L("Fout                : ", "Error               : ") + (String.IsNullOrEmpty(lastError) ? "-" : lastError));
        sb.AppendLine();
        sb.AppendLine("RECENT ENGINE LOG");
        sb.AppendLine("-----------------");

        // The lock is held for the whole enumeration, so code that adds log lines under the same
        // lock cannot change the collection mid-loop.
        lock (diagLogLock)
        {
            foreach (string line in diagLog)
                sb.AppendLine(line);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Replaces the diagnostic box text with a fresh report. It does nothing when the box is
    /// missing or disposed, or while the user hold flag is set, so the shown text stays frozen
    /// during a hold.
    /// </summary>
    private void RefreshBridgeDiag()
    {
        if (bridgeDiagText == null || bridgeDiagText.IsDisposed)
            return;
        if (bridgeDiagUserHold)
            return;
        bridgeDiagText.Text = BuildDiagnosticReport();
    }

    /// <summary>
    /// Writes settings as KEY=VALUE lines under a FORMAT header. Numbers use the invariant culture,
    /// so the output does not depend on the machine's locale. The PIN line always holds a fixed
    /// placeholder, and license material is marked as not collected.
    /// </summary>
    private string BuildDiagnosticConfigSnapshot()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("FORMAT=SSCONFIG1");
        sb.AppendLine("APP_VERSION=0.29.82");
        sb.AppendLine("MODEL=" + RadioModelName);
        // X2 gives exactly two uppercase hex digits: address 148 becomes "0x94", and 5 becomes
        // "0x05".
        sb.AppendLine("CIV_ADDRESS=0x" + RadioAddress.ToString("X2", CultureInfo.InvariantCulture));
        sb.AppendLine("BAUD=" + RadioBaudRate.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("PROFILE_EVIDENCE=" + (activeRadioProfile == null ? "-" : (activeRadioProfile.EvidenceLevel ?? "PROFILE_ONLY")));
        if (IsIc7610Profile()) sb.AppendLine("IC7610_DUAL_SCOPE_PHYSICAL_VERIFIED=NO");
        sb.AppendLine("ACTIVE_BAND=" + activeBand);
        sb.AppendLine("SCOPE_VIEW=" + SpectrumViewName());
        sb.AppendLine("SCOPE_STYLE=" + scopeVisualStyle.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("SCOPE_AVG=" + scopeAverageCount.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("WF_SPEED=" + waterfallSpeedMode.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("WF_LEVEL=" + waterfallLevel.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("WF_COLOR=" + waterfallColorMode.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("ACTIVITY_MARGIN=" + activityMargin.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("AUTO_RECONNECT=" + (autoReconnectArmed ? "ARMED" : "READY"));
        sb.AppendLine("REPLAY=" + (replayMode ? replayFileName : "OFF"));
        sb.AppendLine("PHONE_REMOTE=" + (phoneRemoteEnabled ? "ON" : "OFF"));
        sb.AppendLine("PHONE_REMOTE_PIN=<redacted>");
        sb.AppendLine("LICENSE_MATERIAL=NOT_COLLECTED");
        return sb.ToString();
    }

    /// <summary>
    /// Looks for the capability report at capabilityReportPath first, and falls back to the cache
    /// path when that path is blank or the file is gone. Any exception is swallowed, and the
    /// empty-string result makes the envelope leave out its capability section.
    /// </summary>
    private string LatestCapabilityReportText()
    {
        try
        {
            string path = capabilityReportPath;
            if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) path = CapabilityCachePath();
            if (File.Exists(path)) return File.ReadAllText(path, Encoding.UTF8);
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Builds the full diagnostic text. It starts with header fields, including the creation time
    /// in round-trip "o" format, then adds the report and config between their marker lines. Both
    /// inner texts already end in a newline, so AppendLine leaves an empty line before each END
    /// marker.
    /// </summary>
    private string BuildDiagnosticEnvelope()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("FORMAT=SSDIAG1");
        sb.AppendLine("APP_VERSION=0.29.82");
        sb.AppendLine("CREATED_UTC=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        sb.AppendLine("MODEL=" + RadioModelName);
        sb.AppendLine("CIV_ADDRESS=0x" + RadioAddress.ToString("X2", CultureInfo.InvariantCulture));
        sb.AppendLine("BAUD=" + RadioBaudRate.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("DIAGNOSTICS_BEGIN");
        sb.AppendLine(BuildDiagnosticReport());
        sb.AppendLine("DIAGNOSTICS_END");
        sb.AppendLine("CONFIG_BEGIN");
        sb.AppendLine(BuildDiagnosticConfigSnapshot());
        sb.AppendLine("CONFIG_END");
        string cap = LatestCapabilityReportText();
        // The capability section, markers included, is written only when the report text holds
        // something other than whitespace.
        if (!String.IsNullOrWhiteSpace(cap))
        {
            sb.AppendLine("CAPABILITY_BEGIN");
            sb.AppendLine(cap);
            sb.AppendLine("CAPABILITY_END");
        }
        return sb.ToString();
    }

    private void WriteZipText(System.IO.Compression.ZipArchive zip, string name, string text)
    {
        // The name is used as the entry's path inside the archive, and each entry is compressed
        // with the Optimal level.
        System.IO.Compression.ZipArchiveEntry entry = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
        // UTF8Encoding(false) writes no byte-order mark. Disposing the writer flushes and closes
        // the entry stream, which must happen before the next entry is created in a create-mode
        // archive. A null text becomes an empty entry.
        using (Stream s = entry.Open())
        using (StreamWriter w = new StreamWriter(s, new UTF8Encoding(false)))
            w.Write(text ?? "");
    }
}
