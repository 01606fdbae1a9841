/*
 * Runs a read-only CI-V capability scan of the connected radio, records one status and one detail
 * text per capability key, writes the result as a line-based report, and can restore that map from
 * a cache file or upload a report. StartCapabilityScanner checks the preconditions and hands off
 * to a thread-pool worker. The worker sends each probe through ExecuteCapabilityProbe, which
 * queues a query and waits on capabilityProbeSignal until ObserveCapabilityFrame sees a matching
 * reply. After the probes, the worker adds derived entries, then saves the report and shows a
 * summary on the UI thread. capabilityLock guards activeCapabilityProbe, capabilityStatus and
 * capabilityDetail, which these threads share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form {
    /// <summary>
    /// Checks one received frame against the probe currently awaited. A frame matches when byte 4
    /// equals the probe's expected or alternate command and, if ExpectedSub is zero or more, byte 5
    /// equals that sub-command. On a match the probe is marked SUPPORTED and the waiting scan
    /// thread is woken.
    /// </summary>
    private void ObserveCapabilityFrame(byte[] f) {
        // Frames shorter than 6 bytes, or any frame while no scan runs, are ignored, so the index
        // reads below stay in range.
        if (!capabilityScanRunning || f == null || f.Length < 6) {
            return;
        }

        // The active probe is copied under the lock, so the rest of the match works on one stable
        // reference even if the scan thread clears or swaps the field.
        CapabilityProbe probe = null;
        lock (capabilityLock) {
            probe = activeCapabilityProbe;
        }
        if (probe == null) {
            return;
        }

        int cmd = f[4];
        if (cmd != probe.ExpectedCmd && cmd != probe.AlternateCmd) {
            return;
        }
        // A negative ExpectedSub means the probe only needs the command byte to match.
        if (probe.ExpectedSub >= 0) {
            if (f.Length <= 5 || f[5] != (byte)probe.ExpectedSub) {
                return;
            }
        }

        // Checks again under the lock that the same probe is still active. A reply that arrives
        // after ExecuteCapabilityProbe has timed out and cleared the field then leaves the status
        // alone.
        lock (capabilityLock) {
            if (activeCapabilityProbe == probe) {
                probe.Status = "SUPPORTED";
                probe.Detail = "CI-V response " + cmd.ToString("X2", CultureInfo.InvariantCulture) + (probe.ExpectedSub >= 0 ? " " + probe.ExpectedSub.ToString("X2", CultureInfo.InvariantCulture) : "");
            }
        }
        // The signal is set even when the status was not changed. ExecuteCapabilityProbe resets it
        // before each attempt, so a stray set only affects the attempt in progress.
        try { capabilityProbeSignal.Set(); } catch { }
    }

    /// <summary>
    /// Tries one probe up to three times and returns true once ObserveCapabilityFrame marks it
    /// SUPPORTED. The scan stops early when the radio disconnects or the scan is cancelled. The
    /// probe's Status and Detail hold the outcome that the caller stores.
    /// </summary>
    private bool ExecuteCapabilityProbe(CapabilityProbe probe) {
        // The reply wait depends on the baud rate. At 19200 baud it is 900 ms, so a probe that
        // never answers takes about 3 × (900 + 20) = 2760 ms before it gives up.
        int timeoutMs = RadioBaudRate >= 57600 ? 600 : 900;
        for (int attempt = 1; attempt <= 3 && connected && capabilityScanRunning; attempt++) {
            // Reset comes before publishing the probe, so a signal left over from an earlier
            // attempt or probe cannot end this wait early.
            try { capabilityProbeSignal.Reset(); } catch { }

            // The probe is published and set to PENDING under the lock before the query is queued,
            // so a fast reply always finds it active.
            lock (capabilityLock) {
                activeCapabilityProbe = probe;
                probe.Status = "PENDING";
                probe.Detail = "";
            }

            // The tag carries the probe key and the attempt number, for example CAP-KEY-2 for the
            // second try.
            QueueCivQuery(probe.Payload, "CAP-" + probe.Key + "-" + attempt.ToString(CultureInfo.InvariantCulture));

            bool got = false;
            try { got = capabilityProbeSignal.WaitOne(timeoutMs); } catch { }

            // Status is read under the lock because a reply can land between the wait timing out
            // and this point. Such a late SUPPORTED still counts, and the active probe is cleared
            // in both branches.
            lock (capabilityLock) {
                if (probe.Status == "SUPPORTED") {
                    activeCapabilityProbe = null;
                    return true;
                }
                activeCapabilityProbe = null;
            }

            if (got && probe.Status == "SUPPORTED") {
                return true;
            }

            // A short pause between attempts before the next query is queued.
            Thread.Sleep(20);
        }

        // Reached after every attempt has failed, or when the loop ended because of a disconnect
        // or cancel.
        probe.Status = "NO_REPLY";
        probe.Detail = "No matching CI-V readback after 3 safe probes";
        return false;
    }

    /// <summary>
    /// Starts a scan if none is running, the port is open, CI-V replay is off and the radio is in
    /// RX. With automatic set, a failed check returns without a message box and the confirmation
    /// prompt is skipped.
    /// </summary>
    private void StartCapabilityScanner(bool automatic) {
        if (capabilityScanRunning) {
            return;
        }
        // Both the connected flag and an open port are required before any query is sent.
        if (!connected || port == null || !port.IsOpen) {
            if (!automatic) {
                MessageBox.Show(L("Verbind eerst de radio.", "Connect the radio first."), "Silver Shadow • Capability Scanner");
            }
            return;
        }
        if (replayMode) {
            if (!automatic) {
                MessageBox.Show(L("Stop eerst CI-V replay.", "Stop CI-V replay first."), "Silver Shadow • Capability Scanner");
            }
            return;
        }
        // Any sign of transmit blocks the scan: lastTx equal to 1, any software PTT hold, latch or
        // command, or selfVoice.
        if (lastTx == 1 || softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx || selfVoice) {
            if (!automatic) {
                MessageBox.Show(L("Capability scan start alleen in RX.", "Capability scan can only start in RX."), "Silver Shadow • Capability Scanner");
            }
            return;
        }

        // A manual start needs an explicit Yes. Closing the dialog counts as a refusal.
        if (!automatic) {
            DialogResult confirm = MessageBox.Show(
                L("Silver Shadow test alleen veilige CI-V readbacks. PTT, TUNE, Voice Memory en andere zendacties worden NIET uitgevoerd.\r\n\r\nScan starten?",
                  "Silver Shadow tests safe CI-V readbacks only. PTT, TUNE, Voice Memory and other transmit actions are NOT executed.\r\n\r\nStart scan?"),
                "Silver Shadow • Radio Capability Scanner",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (confirm != DialogResult.Yes) {
                return;
            }
        }

        // The running flag is set on the calling thread before the worker is queued, so a second
        // call returns at the first check instead of starting a parallel scan.
        capabilityScanRunning = true;
        capabilityScanComplete = false;
        capabilityScanUtc = DateTime.UtcNow;
        capabilityServerReportId = "";
        PrepareCapabilityUiForScan();
        statusText = L("RADIO CAPABILITY SCAN • START", "RADIO CAPABILITY SCAN • START");

        // The probes block for up to several seconds each, so the whole scan runs on a pool thread
        // and not on the UI thread.
        ThreadPool.QueueUserWorkItem(delegate(object state) {
            RunCapabilityScannerWorker(automatic);
        });
    }

    /// <summary>
    /// Worker body of a scan. It runs all probes in order, adds derived entries, saves the report
    /// and then hands control to CapabilityScanFinishedUi. Its finally block always clears the
    /// active probe and the running flag, and sets ic7600ControlBusy to 0, whether the scan
    /// completes, is cancelled or throws.
    /// </summary>
    private void RunCapabilityScannerWorker(bool automatic) {
        string report = "";
        string path = "";
        try {
            // The previous map is cleared first, so the report only holds keys set during this
            // scan.
            lock (capabilityLock) {
                capabilityStatus.Clear();
                capabilityDetail.Clear();
            }

            List<CapabilityProbe> probes = BuildCapabilityProbes();
            for (int i = 0; i < probes.Count; i++) {
                // A disconnect or a cleared running flag stops the scan between probes. Later
                // probes are then not run.
                if (!connected || !capabilityScanRunning) {
                    break;
                }

                CapabilityProbe probe = probes[i];
                // index and probe are declared inside the loop, so each queued UI delegate
                // captures its own values, for example 3/20, and not the final loop counter.
                int index = i + 1;
                try {
                    // BeginInvoke does not wait, so the status line updates while the probe is in
                    // progress. A failure to post, for example when the form's handle no longer
                    // exists, is swallowed.
                    this.BeginInvoke((MethodInvoker)delegate {
                        statusText = "CAPABILITY SCAN • " + index.ToString(CultureInfo.InvariantCulture) + "/" + probes.Count.ToString(CultureInfo.InvariantCulture) + " • " + probe.Label;
                    });
                } catch { }

                // The result is ignored here. Whatever status the probe ends with, including
                // NO_REPLY, is stored under its key.
                ExecuteCapabilityProbe(probe);
                SetCapabilityResult(probe.Key, probe.Status, probe.Detail);
            }

            // On a cancel or disconnect the method returns without derived entries, a report or a
            // summary. The finally block still resets the shared state.
            if (!connected || !capabilityScanRunning) {
                return;
            }

            // The fallback steps run on every probed key, even those confirmed live, and may
            // upgrade entries whose live readback failed.
            foreach (CapabilityProbe scanned in probes) {
                PromoteVerifiedProfileFallback(scanned.Key);
                PromoteIc7600DocumentedFallback(scanned.Key);
            }

            // The direct scope counts as live only when the profile maps it and a sweep arrived
            // less than 3 seconds ago. A sweep 2.5 s old gives SUPPORTED. One 4 s old gives
            // PROFILE_ONLY, and a profile without DirectScope gives NOT_MAPPED.
            bool liveDirectScope = activeRadioProfile != null && activeRadioProfile.DirectScope && (DateTime.UtcNow - bridgeLastSweep).TotalSeconds < 3.0;
            SetCapabilityResult("DIRECT_SCOPE",
                activeRadioProfile != null && activeRadioProfile.DirectScope
                    ? (liveDirectScope ? "SUPPORTED" : "PROFILE_ONLY")
                    : "NOT_MAPPED",
                liveDirectScope
                    ? "Live waveform sweep confirmed"
                    : (activeRadioProfile != null && activeRadioProfile.DirectScope
                        ? "Mapped by radio profile; scanner does not issue state-changing scope-start commands"
                        : "No direct-scope mapping in selected profile"));
            // The dual-receiver entry becomes SUPPORTED only when all four MAIN/SUB frequency and
            // mode readbacks were confirmed live in this scan.
            if (IsIc7610Profile()) {
                bool mainFreq = GetCapabilityStatus("MAIN_FREQUENCY") == "SUPPORTED";
                bool subFreq = GetCapabilityStatus("SUB_FREQUENCY") == "SUPPORTED";
                bool mainMode = GetCapabilityStatus("MAIN_MODE_FILTER") == "SUPPORTED";
                bool subMode = GetCapabilityStatus("SUB_MODE_FILTER") == "SUPPORTED";
                bool dualState = mainFreq && subFreq && mainMode && subMode;
                SetCapabilityResult("DUAL_RECEIVER_STATE", dualState ? "SUPPORTED" : "NOT_CONFIRMED",
                    dualState
                        ? "MAIN and SUB frequency/mode readbacks confirmed with CI-V 25/26"
                        : "MAIN/SUB receiver readbacks not all confirmed in this scan");

                // The MAIN and SUB sweeps are each checked against the same 3-second window.
                // DUAL_SCOPE needs both, and the detail text says which one was missing.
                bool mainScopeLive = (DateTime.UtcNow - bridgeLastSweep).TotalSeconds < 3.0;
                bool subScopeLive = (DateTime.UtcNow - bridgeSubLastSweep).TotalSeconds < 3.0;
                SetCapabilityResult("DUAL_SCOPE",
                    mainScopeLive && subScopeLive ? "SUPPORTED" : "NOT_CONFIRMED",
                    mainScopeLive && subScopeLive
                        ? "Live MAIN and SUB waveform sweeps confirmed"
                        : mainScopeLive
                            ? "MAIN sweep live; SUB sweep not confirmed"
                            : subScopeLive
                                ? "SUB sweep live; MAIN sweep not confirmed"
                                : "No simultaneous MAIN/SUB live sweep confirmed");
            }

            // PTT_CONTROL is at most PROFILE_ONLY, never SUPPORTED, even when the TX readback was
            // confirmed. Only the detail text tells the two cases apart.
            bool txReadback = GetCapabilityStatus("TX_STATUS") == "SUPPORTED";
            bool txControl = CapabilitySupported("TX_STATUS");
            // The status needs both CapabilitySupported on TX_STATUS and a loaded profile. With no
            // profile it is NOT_CONFIRMED even if the detail reports retained control.
            SetCapabilityResult("PTT_CONTROL",
                txControl && activeRadioProfile != null ? "PROFILE_ONLY" : "NOT_CONFIRMED",
                txReadback ? "TX/RX readback confirmed; scanner deliberately does not key transmitter" : txControl ? "TX/RX control retained from physically verified profile; scanner deliberately does not key transmitter" : "TX/RX readback not confirmed");
            SetCapabilityResult("TUNE_CONTROL", CapabilitySupported("TUNER_STATUS") ? "PROFILE_ONLY" : "NOT_CONFIRMED",
                "TUNE is never executed by capability scan");
            SetCapabilityResult("VOICE_T1_T8",
                activeRadioProfile != null && activeRadioProfile.VoiceMemoryT1T8 ? "PROFILE_ONLY" : "NOT_MAPPED",
                "Voice Memory transmit is never executed by capability scan");

            SetCapabilityResult("VOICE_AUDIO_MAP",
                activeRadioProfile != null && activeRadioProfile.HasVoiceAudioMap ? "PROFILE_ONLY" : "NOT_MAPPED",
                activeRadioProfile != null && activeRadioProfile.HasVoiceAudioMap ? "Model-specific 1A 05 map is available" : "No model-specific Voice/Audio map");
            SetCapabilityResult("VHF_REPEATER",
                activeRadioProfile != null && activeRadioProfile.SupportsVhfRepeater ? "PROFILE_ONLY" : "NOT_MAPPED",
                "Repeater/tone writes are not performed by capability scan");
            // TWIN_PBT is SUPPORTED only if PBT1, PBT2 and FILTER_WIDTH all read back live.
            // Otherwise, if CapabilitySupported holds for all three, it falls back to
            // PROFILE_VERIFIED or PROFILE_ONLY depending on the profile's Verified flag. Failing
            // that it is NOT_CONFIRMED.
            bool pbtSupported = GetCapabilityStatus("PBT1") == "SUPPORTED" && GetCapabilityStatus("PBT2") == "SUPPORTED" && GetCapabilityStatus("FILTER_WIDTH") == "SUPPORTED";
            bool pbtControl = CapabilitySupported("PBT1") && CapabilitySupported("PBT2") && CapabilitySupported("FILTER_WIDTH");
            string pbtVerified = activeRadioProfile != null && activeRadioProfile.Verified ? "PROFILE_VERIFIED" : "PROFILE_ONLY";
            SetCapabilityResult("TWIN_PBT",
                pbtSupported ? "SUPPORTED" : (pbtControl ? pbtVerified : "NOT_CONFIRMED"),
                pbtSupported
                    ? "PBT1/PBT2/filter-width readbacks confirmed live"
                    : (pbtControl
                        ? ((activeRadioProfile != null && activeRadioProfile.Verified)
                            ? "Mode/state dependent readback not fully confirmed; Twin PBT retained from physically verified profile"
                            : "Twin PBT retained from documented model profile; live readback not fully confirmed")
                        : "PBT1/PBT2/filter-width capability not confirmed"));

            // AUTO_SQL follows the same three-tier rule as TWIN_PBT, using the SQL level and
            // squelch-status keys.
            bool sqlSupported = GetCapabilityStatus("SQL_LEVEL") == "SUPPORTED" && GetCapabilityStatus("SQL_STATUS") == "SUPPORTED";
            bool sqlControl = CapabilitySupported("SQL_LEVEL") && CapabilitySupported("SQL_STATUS");
            string sqlVerified = activeRadioProfile != null && activeRadioProfile.Verified ? "PROFILE_VERIFIED" : "PROFILE_ONLY";
            SetCapabilityResult("AUTO_SQL",
                sqlSupported ? "SUPPORTED" : (sqlControl ? sqlVerified : "NOT_CONFIRMED"),
                sqlSupported
                    ? "Derived from live SQL level and squelch-open readbacks"
                    : (sqlControl
                        ? ((activeRadioProfile != null && activeRadioProfile.Verified)
                            ? "SQL capability retained from physically verified profile"
                            : "SQL capability retained from documented model profile")
                        : "SQL capability not confirmed"));

            // The timestamp is refreshed so the report records when the scan finished, not when it
            // started.
            capabilityScanUtc = DateTime.UtcNow;
            capabilityScanComplete = true;
            // The report is built and saved on the worker thread. A file error here goes to the
            // catch block, and no summary dialog is shown.
            report = BuildCapabilityReport();
            path = SaveCapabilityReportFiles(report);
            capabilityReportPath = path;

            try {
                // The summary dialog and the upload prompt must run on the UI thread, so they are
                // posted.
                this.BeginInvoke((MethodInvoker)delegate {
                    CapabilityScanFinishedUi(report, path, automatic);
                });
            } catch { }
        } catch (Exception ex) {
            lastError = ex.Message;
            try {
                this.BeginInvoke((MethodInvoker)delegate {
                    MessageBox.Show(ex.Message, "Silver Shadow • Capability Scanner", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            } catch { }
        } finally {
            // This cleanup runs on every exit path, so a later ObserveCapabilityFrame call finds
            // no probe and a new scan can start.
            lock (capabilityLock) {
                activeCapabilityProbe = null;
            }
            capabilityScanRunning = false;
            // Interlocked sets the flag to 0 atomically, so this thread does not race other
            // threads that use it.
            Interlocked.Exchange(ref ic7600ControlBusy, 0);
        }
    }

    /// <summary>
    /// Builds the text report. It starts with KEY=VALUE header lines, followed by one
    /// CAP|key|status|detail line per capability sorted by key, and a fixed list of SW lines.
    /// TryLoadCapabilityCache and CapabilityReportField parse this format back, so field names and
    /// separators must stay in step with them.
    /// </summary>
    private string BuildCapabilityReport() {
        StringBuilder b = new StringBuilder();
        b.AppendLine("SILVER SHADOW RADIO CAPABILITY REPORT");
        b.AppendLine("FORMAT=SSCAP2");
        b.AppendLine("REPORT_PROTOCOL=SSCAP2");
        b.AppendLine("SSCAP_GENERATION=3");
        b.AppendLine("SSCAP_TRANSPORT_COMPAT=SSCAP2");
        // TryLoadCapabilityCache compares this exact value, so a change here makes every cache
        // written with another value unusable.
        b.AppendLine("APP_VERSION=0.29.82");
        b.AppendLine("SCANNED_UTC=" + capabilityScanUtc.ToString("o", CultureInfo.InvariantCulture));
        b.AppendLine("MODEL=" + RadioModelName);
        b.AppendLine("CIV_ADDRESS=0x" + RadioAddress.ToString("X2", CultureInfo.InvariantCulture));
        b.AppendLine("BAUD=" + RadioBaudRate.ToString(CultureInfo.InvariantCulture));
        b.AppendLine("PROFILE_VERIFIED=" + ((activeRadioProfile != null && activeRadioProfile.Verified) ? "YES" : "NO"));
        b.AppendLine("PROFILE_VERIFICATION_SCOPE=" + (IsIc7610Profile() ? "CORE_MAIN_SUB" : ((activeRadioProfile != null && activeRadioProfile.Verified) ? "CORE_PROFILE" : "UNVERIFIED")));
        if (IsIc7610Profile()) {
            b.AppendLine("MAIN_SCOPE_PHYSICAL_VERIFIED=YES");
            b.AppendLine("MAIN_SUB_CONTROL_PHYSICAL_VERIFIED=YES");
            b.AppendLine("DUAL_SCOPE_PHYSICAL_VERIFIED=NO");
        }
        b.AppendLine("SCAN_POLICY=READ_ONLY_NO_TX_NO_TUNE_NO_VOICE_TX");
        b.AppendLine("LICENSE_KEY_INCLUDED=NO");
        if (activeRadioProfile != null) {
            b.AppendLine("PROFILE_EVIDENCE=" + (activeRadioProfile.EvidenceLevel ?? "PROFILE_ONLY"));
            b.AppendLine("RECEIVER_COUNT=" + activeRadioProfile.ReceiverCount.ToString(CultureInfo.InvariantCulture));
            b.AppendLine("SCOPE_STREAM_PROFILE=" + (activeRadioProfile.DirectScope ? "YES" : "NO"));
            b.AppendLine("SCOPE_USB_DIVISIONS=" + activeRadioProfile.ScopeUsbDivisions.ToString(CultureInfo.InvariantCulture));
            b.AppendLine("SCOPE_SAMPLE_COUNT=" + activeRadioProfile.ScopeSampleCount.ToString(CultureInfo.InvariantCulture));
            b.AppendLine("SCOPE_AMPLITUDE_MAX=" + activeRadioProfile.ScopeAmplitudeMax.ToString(CultureInfo.InvariantCulture));
            b.AppendLine("SCOPE_EVIDENCE=" + (activeRadioProfile.ScopeEvidence ?? "UNCONFIRMED"));
            if (IsIc7610Profile()) {
                b.AppendLine("MODEL_STATUS=PHYSICALLY_VERIFIED_CORE_MAIN_SUB__DUAL_SCOPE_PENDING");
            }
        }
        b.AppendLine();
        b.AppendLine("CAPABILITIES");
        b.AppendLine("------------");
        // The keys are copied under the lock and sorted outside it, so the lock is not held during
        // the sort.
        List<string> keys = new List<string>();
        lock (capabilityLock) {
            foreach (string key in capabilityStatus.Keys) {
                keys.Add(key);
            }
        }
        // The case-insensitive sort gives a stable order that matches the case-insensitive key
        // lookup used when the cache is loaded.
        keys.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (string key in keys) {
            string st = "UNKNOWN";
            string detail = "";
            // TryGetValue sets the out variable to null when a key is missing. A key removed
            // between the two locks therefore yields null, which the ?? below turns back into
            // UNKNOWN.
            lock (capabilityLock) {
                capabilityStatus.TryGetValue(key, out st);
                capabilityDetail.TryGetValue(key, out detail);
            }
            if (detail == null) detail = "";
            // Pipes and line breaks in the detail are replaced so each capability stays one line
            // with exactly four pipe-separated fields. The loader relies on this when it splits
            // the line.
            detail = detail.Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
            b.AppendLine("CAP|" + key + "|" + (st ?? "UNKNOWN") + "|" + detail);
        }

        b.AppendLine();
        b.AppendLine("SILVER_SHADOW_SOFTWARE_FEATURES");
        b.AppendLine("-------------------------------");
        b.AppendLine("SW|CAT_SHARE|AVAILABLE|Silver Shadow local CAT broker; not a radio capability");
        b.AppendLine("SW|QSO_RECORDER|AVAILABLE|Silver Shadow audio recording feature; Windows PCM input with metadata and optional post-record auto-level");
        b.AppendLine("SW|AUDIO_SCOPE|AVAILABLE|Real RX PCM 0-4 kHz FFT/waveform opened from the main-screen AUDIO bar");
        b.AppendLine("SW|EXTERNAL_APPS_HUB|AVAILABLE|Localhost NET rigctl-compatible server; external TX blocked by default");
        b.AppendLine("SW|RADIO_SETUP_SAFE_WRITE|IC7300_VERIFIED|Read/backup/write/readback path physically verified on IC-7300; other models blocked from auto-write until tested");
        b.AppendLine("SW|PHONE_REMOTE|AVAILABLE|Silver Shadow local-network feature; not a radio capability");
        b.AppendLine("SW|CAPABILITY_SCANNER|AVAILABLE|SSCAP3 diagnostics generation using SSCAP2-compatible transport; read-only radio scan with verified-profile fallback");
        b.AppendLine("SW|REPORT_UPLOAD|AVAILABLE|SSCAP3 report fields over SSCAP2-compatible upload transport with SSCAP1 backward-compatible response handling");
        return b.ToString();
    }

    /// <summary>
    /// Writes the same report twice: once to a timestamped file in the reports folder, and once to
    /// the fixed cache path that TryLoadCapabilityCache reads. It returns the timestamped path.
    /// </summary>
    private string SaveCapabilityReportFiles(string report) {
        string folder = CapabilityReportsFolder();
        // The name uses local time to the second, so two saves within the same second write to the
        // same file.
        string file = "SilverShadow_Capability_" + CapabilitySafeModelName() + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".sscap";
        string p = Path.Combine(folder, file);
        File.WriteAllText(p, report, Encoding.UTF8);
        // The cache is overwritten each time, so it always holds the latest completed scan.
        File.WriteAllText(CapabilityCachePath(), report, Encoding.UTF8);
        return p;
    }

    /// <summary>
    /// Restores the capability map from the cache file and returns true only if the cache fits the
    /// current radio setup. The app version, model, CI-V address and baud rate must all match, and
    /// there must be at least 10 CAP entries. Any exception, such as an unreadable file, returns
    /// false and leaves the map untouched.
    /// </summary>
    private bool TryLoadCapabilityCache() {
        try {
            string path = CapabilityCachePath();
            if (!File.Exists(path)) {
                return false;
            }

            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            string cachedVersion = "";
            string cachedModel = "";
            string cachedCiv = "";
            string cachedBaud = "";
            Dictionary<string, string> cachedStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> cachedDetail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Each Substring offset equals the length of its prefix: 12 for APP_VERSION=,
            // CIV_ADDRESS= and SCANNED_UTC=, 6 for MODEL=, and 5 for BAUD=.
            foreach (string line in lines) {
                string t = line.Trim();
                if (t.StartsWith("APP_VERSION=", StringComparison.OrdinalIgnoreCase)) {
                    cachedVersion = t.Substring(12);
                    continue;
                }
                if (t.StartsWith("MODEL=", StringComparison.OrdinalIgnoreCase)) {
                    cachedModel = t.Substring(6);
                    continue;
                }
                if (t.StartsWith("CIV_ADDRESS=", StringComparison.OrdinalIgnoreCase)) {
                    cachedCiv = t.Substring(12);
                    continue;
                }
                if (t.StartsWith("BAUD=", StringComparison.OrdinalIgnoreCase)) {
                    cachedBaud = t.Substring(5);
                    continue;
                }
                // The scan time is applied as soon as it is parsed, so it is set even when a check
                // below later rejects the cache.
                if (t.StartsWith("SCANNED_UTC=", StringComparison.OrdinalIgnoreCase)) {
                    DateTime parsed;
                    if (DateTime.TryParse(t.Substring(12), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) {
                        capabilityScanUtc = parsed.ToUniversalTime();
                    }
                    continue;
                }
                if (t.StartsWith("CAP|", StringComparison.Ordinal)) {
                    // The split is limited to 4 parts, so any pipe left inside a detail stays in
                    // the detail. CAP|KEY|SUPPORTED gives an empty detail, and a line with fewer
                    // than 3 fields is skipped.
                    string[] fields = t.Split(new char[] { '|' }, 4);
                    if (fields.Length >= 3) {
                        cachedStatus[fields[1]] = fields[2];
                        cachedDetail[fields[1]] = fields.Length >= 4 ? fields[3] : "";
                    }
                }
            }

            // The version must equal the literal written by BuildCapabilityReport, so a cache from
            // another app version is always rescanned.
            if (!cachedVersion.Equals("0.29.82", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            if (!cachedModel.Equals(RadioModelName, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            // The address is compared in the report's own form, 0x plus two uppercase hex digits,
            // for example 0x94.
            if (!cachedCiv.Equals("0x" + RadioAddress.ToString("X2", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            if (!cachedBaud.Equals(RadioBaudRate.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            // A cache with fewer than 10 capabilities is treated as incomplete and is not used.
            if (cachedStatus.Count < 10) {
                return false;
            }

            // The live maps are replaced only after every check has passed, so a rejected cache
            // never leaves a partial map behind.
            lock (capabilityLock) {
                capabilityStatus.Clear();
                capabilityDetail.Clear();
                foreach (KeyValuePair<string, string> kv in cachedStatus) {
                    capabilityStatus[kv.Key] = kv.Value;
                }
                foreach (KeyValuePair<string, string> kv in cachedDetail) {
                    capabilityDetail[kv.Key] = kv.Value;
                }
            }
            // The cache path becomes the last report path, so SendLastCapabilityReport uploads
            // this file.
            capabilityScanComplete = true;
            capabilityReportPath = path;
            ApplyCapabilityGates();
            statusText = "CAPABILITY MAP • CACHED • " + RadioModelName;
            return true;
        } catch {
            return false;
        }
    }
    /// <summary>
    /// Runs on the UI thread after a finished scan. It applies the capability gates, counts the
    /// statuses, updates the status line and offers to upload the report.
    /// </summary>
    private void CapabilityScanFinishedUi(string report, string path, bool automatic) {
        ApplyCapabilityGates();
        int supported = 0;
        int notConfirmed = 0;
        int profileOnly = 0;
        int verifiedProfile = 0;
        lock (capabilityLock) {
            // Each status falls into at most one bucket. NOT_MAPPED, UNKNOWN and any other value
            // are counted nowhere, so the four counts can add up to less than the number of keys.
            foreach (string status in capabilityStatus.Values) {
                if (status == "SUPPORTED") supported++;
                else if (status == "PROFILE_VERIFIED") verifiedProfile++;
                else if (status == "NO_REPLY" || status == "NOT_CONFIRMED") notConfirmed++;
                else if (status == "PROFILE_ONLY") profileOnly++;
            }
        }
        // The status line shows only the count of live-confirmed entries.
        statusText = "CAPABILITY MAP • " + supported.ToString(CultureInfo.InvariantCulture) + " CONFIRMED • " + RadioModelName;

        string head = automatic ? L("Nieuwe radio/capability-map gemaakt.", "New radio capability map created.") : L("Capability scan voltooid.", "Capability scan completed.");
        string msg = head + "\r\n\r\n" +
            L("Bevestigd: ", "Confirmed: ") + supported.ToString(CultureInfo.InvariantCulture) + "\r\n" +
            L("Profiel geverifieerd fallback: ", "Verified-profile fallback: ") + verifiedProfile.ToString(CultureInfo.InvariantCulture) + "\r\n" +
            L("Alleen profiel/veilig niet getest: ", "Profile-only / deliberately not exercised: ") + profileOnly.ToString(CultureInfo.InvariantCulture) + "\r\n" +
            L("Geen antwoord/niet bevestigd: ", "No reply / not confirmed: ") + notConfirmed.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n" +
            L("Lokaal rapport:\r\n", "Local report:\r\n") + path + "\r\n\r\n" +
            L("Rapport nu naar de Silver Shadow-server sturen? Er wordt GEEN licentiesleutel meegestuurd.", "Send this report to the Silver Shadow server now? NO license key is included.");

        DialogResult result = MessageBox.Show(msg, "Silver Shadow • Capability Scanner", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        // The upload runs only on an explicit Yes.
        if (result == DialogResult.Yes) {
            UploadCapabilityReport(report);
        }
    }

    /// <summary>
    /// Offers to upload the most recent report. It uses the last saved or loaded path, and falls
    /// back to the cache file when that path is empty or the file no longer exists.
    /// </summary>
    private void SendLastCapabilityReport() {
        try {
            string path = capabilityReportPath;
            // The fallback to the cache path still needs the existence check below, because no
            // scan may have been saved yet.
            if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
                path = CapabilityCachePath();
            }
            if (!File.Exists(path)) {
                MessageBox.Show(L("Nog geen radio capability report beschikbaar. Voer eerst de scanner uit.", "No radio capability report is available yet. Run the scanner first."), "Silver Shadow • Radio Report", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string report = File.ReadAllText(path, Encoding.UTF8);
            DialogResult confirm = MessageBox.Show(
                L("Dit capability report naar de Silver Shadow-server sturen? Er wordt GEEN licentiesleutel meegestuurd.",
                  "Send this capability report to the Silver Shadow server? NO license key is included."),
                "Silver Shadow • Radio Report",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (confirm == DialogResult.Yes) {
                UploadCapabilityReport(report);
            }
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "Silver Shadow • Radio Report", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns the trimmed value of the first line that starts with key= (case-insensitive), or an
    /// empty string if the report or key is blank or no line matches.
    /// </summary>
    private static string CapabilityReportField(string report, string key) {
        if (String.IsNullOrWhiteSpace(report) || String.IsNullOrWhiteSpace(key)) return "";
        // The prefix includes the = sign, so the key MODEL matches MODEL=... but not
        // MODEL_STATUS=....
        string prefix = key + "=";
        using (StringReader sr = new StringReader(report)) {
            string line;
            while ((line = sr.ReadLine()) != null) {
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                    return line.Substring(prefix.Length).Trim();
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Uploads a report on a pool thread and shows the result on the UI thread. A successful upload
    /// stores the server's ID in capabilityServerReportId.
    /// </summary>
    private void UploadCapabilityReport(string report) {
        statusText = L("CAPABILITY REPORT • VERSTUREN...", "CAPABILITY REPORT • SENDING...");
        // Model, address and baud rate are taken from the report itself, so an older cached report
        // is sent with the values it was scanned under.
        string reportModel = CapabilityReportField(report, "MODEL");
        string reportCiv = CapabilityReportField(report, "CIV_ADDRESS");
        string reportBaud = CapabilityReportField(report, "BAUD");
        // Each missing or blank field falls back to the current connection settings.
        if (String.IsNullOrWhiteSpace(reportModel)) reportModel = RadioModelName;
        if (String.IsNullOrWhiteSpace(reportCiv)) reportCiv = "0x" + RadioAddress.ToString("X2", CultureInfo.InvariantCulture);
        if (String.IsNullOrWhiteSpace(reportBaud)) reportBaud = RadioBaudRate.ToString(CultureInfo.InvariantCulture);
        // The upload call runs off the UI thread, so the form stays responsive while it waits for
        // the server.
        ThreadPool.QueueUserWorkItem(delegate(object state) {
            string id;
            string message;
            bool ok = SilverShadowLicense.UploadRadioCapabilityReport(report, reportModel, reportCiv, reportBaud, out id, out message);
            // On failure the ID from the previous upload is kept. A new scan clears it in
            // StartCapabilityScanner.
            if (ok) {
                capabilityServerReportId = id;
            }
            // If posting to the UI fails, for example because the form is gone, the exception is
            // swallowed so the pool thread does not fault.
            try {
                this.BeginInvoke((MethodInvoker)delegate {
                    statusText = ok ? "CAPABILITY REPORT • SERVER OK • " + id : "CAPABILITY REPORT • SERVER ERROR";
                    MessageBox.Show(
                        (ok ? L("Rapport ontvangen door de server.\r\nID: ", "Report received by the server.\r\nID: ") + id + "\r\n\r\n" : "") + message,
                        "Silver Shadow • Radio Report",
                        MessageBoxButtons.OK,
                        ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                });
            } catch { }
        });
    }
}
