/*
 * Reads, backs up and writes a per-model list of recommended radio menu settings over the serial
 * command link, and manages the radio and band profiles that drive the band selector and spectrum
 * caption. A setup run starts from a delayed automatic check or a manual request. A worker thread
 * reads every setting with retries, then the UI thread asks the user. On Yes, another worker
 * rereads the settings, saves a text backup, writes only readable writable settings that differ,
 * and reads everything again to verify. The busy, quiet-mode and initial-check flags are shared
 * across these threads, so each exit path restores them.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form {
    /// <summary>
    /// Sends a 1A 05 read for one setting and polls the shared observed-value dictionaries until a
    /// fresh reply appears, over up to three attempts. It returns false with value -1 when not
    /// connected, when given null, or when no fresh reply arrived. In the worst case, with the 800
    /// ms timeout, one setting takes 3 × 800 ms plus the 200 and 240 ms retry pauses, about 2.8 s.
    /// </summary>
    private bool TryReadRecommendedRadioSetting(RecommendedRadioSetting setting, out int value) {
        value = -1;
        if (!connected || setting == null) {
            return false;
        }

        const int attempts = 3;
        // IC-7600 replies are bursty and can arrive shortly after the local timeout expires.
        int timeoutMs = activeRadioProfile != null && activeRadioProfile.Model.Equals("IC-7600", StringComparison.OrdinalIgnoreCase) ? 1000 : 800;
        // The address is split into two decimal halves, so address 1234 gives c = 12 and d = 34,
        // each passed through BcdSmall when sent.
        int c = setting.Address / 100;
        int d = setting.Address % 100;

        for (int attempt = 1; attempt <= attempts && connected; attempt++) {
            bool lockTaken = false;
            try {
                Monitor.Enter(recommendedRadioLock, ref lockTaken);
                // Clearing any earlier value for this address before asking means a reply left
                // over from a previous read cannot satisfy this attempt.
                recommendedRadioObserved.Remove(setting.Address);
                recommendedRadioObservedUtc.Remove(setting.Address);
            } finally {
                if (lockTaken) Monitor.Exit(recommendedRadioLock);
            }

            // Attempt 2 waits 120 + 80 = 200 ms and attempt 3 waits 240 ms; the first attempt
            // sends at once.
            if (attempt > 1) {
                // Give the radio a small bus-idle window between retries. Do not hammer the same
                // command immediately; that can produce late or missing responses.
                Thread.Sleep(120 + (attempt * 40));
            }

            // The request time is taken before the send, so the freshness check below compares
            // reply timestamps against the moment just before the command went out.
            DateTime askedUtc = DateTime.UtcNow;
            AddDiagLog("RADIOSET", "READ 1A05 " + setting.Address.ToString("0000", CultureInfo.InvariantCulture) + " attempt " + attempt.ToString(CultureInfo.InvariantCulture));
            SendCivUser(new byte[] { 0x1A, 0x05, BcdSmall(c), BcdSmall(d) });

            DateTime startedUtc = DateTime.UtcNow;
            DateTime deadlineUtc = startedUtc.AddMilliseconds(timeoutMs);
            // Polls every 15 ms, taking the lock for each look; a dropped connection ends this
            // loop and the outer attempt loop together.
            while (connected && DateTime.UtcNow < deadlineUtc) {
                bool seenLock = false;
                try {
                    Monitor.Enter(recommendedRadioLock, ref seenLock);
                    int parsed;
                    DateTime seenUtc;
                    // A value counts only when both dictionaries hold the address and its
                    // timestamp is at most 15 ms before askedUtc: a reply stamped askedUtc − 10 ms
                    // is accepted, one stamped askedUtc − 20 ms is ignored as stale.
                    if (recommendedRadioObserved.TryGetValue(setting.Address, out parsed)
                        && recommendedRadioObservedUtc.TryGetValue(setting.Address, out seenUtc)
                        && seenUtc >= askedUtc.AddMilliseconds(-15)) {
                        value = parsed;
                        AddDiagLog("RADIOSET", "READ OK 1A05 " + setting.Address.ToString("0000", CultureInfo.InvariantCulture) + "=" + value.ToString("00", CultureInfo.InvariantCulture) + " attempt " + attempt.ToString(CultureInfo.InvariantCulture));
                        return true;
                    }
                } finally {
                    if (seenLock) Monitor.Exit(recommendedRadioLock);
                }
                Thread.Sleep(15);
            }
        }

        AddDiagLog("RADIOSET", "READ FAILED 1A05 " + setting.Address.ToString("0000", CultureInfo.InvariantCulture) + " after " + attempts.ToString(CultureInfo.InvariantCulture) + " attempts");
        return false;
    }

    /// <summary>
    /// Writes one setting with the same two address bytes as the read plus the recommended value as
    /// a fifth byte. Nothing is sent when disconnected, given null or not writable, and no reply is
    /// awaited here; callers confirm by reading back.
    /// </summary>
    private void SendRecommendedRadioSetting(RecommendedRadioSetting setting) {
        if (!connected || setting == null || !setting.Writable) return;
        int c = setting.Address / 100;
        int d = setting.Address % 100;
        SendCivUser(new byte[] { 0x1A, 0x05, BcdSmall(c), BcdSmall(d), BcdSmall(setting.RecommendedValue) });
    }

    /// <summary>
    /// Reads each setting in list order and records whether it was read, its value (-1 when unread)
    /// and whether it equals the recommended value. A disconnect stops the loop, so the result can
    /// be shorter than the input; a null list gives an empty result. Each read is followed by 80 ms
    /// for the model that also gets the longer read timeout, otherwise 35 ms.
    /// </summary>
    private List<RecommendedRadioSettingState> ReadRecommendedRadioSetup(List<RecommendedRadioSetting> settings) {
        List<RecommendedRadioSettingState> states = new List<RecommendedRadioSettingState>();
        if (settings == null) return states;
        for (int i = 0; i < settings.Count && connected; i++) {
            RecommendedRadioSetting setting = settings[i];
            int value;
            bool ok = TryReadRecommendedRadioSetting(setting, out value);
            states.Add(new RecommendedRadioSettingState {
                Setting = setting,
                HasValue = ok,
                CurrentValue = ok ? value : -1,
                Matches = ok && value == setting.RecommendedValue
            });
            Thread.Sleep(activeRadioProfile != null && activeRadioProfile.Model.Equals("IC-7600", StringComparison.OrdinalIgnoreCase) ? 80 : 35);
        }
        return states;
    }

    /// <summary>
    /// Builds a timestamped backup file path under the per-user local application data folder,
    /// creating the folder first. Errors from creating the folder are swallowed, so such a failure
    /// shows up later as a write error that SaveRecommendedRadioBackup catches. A null model name
    /// uses a fixed fallback name. Invalid file-name characters and both slash kinds become
    /// underscores, so model A/B yields A_B_SS80_, then the local time as yyyyMMdd_HHmmss, then
    /// .txt.
    /// </summary>
    private string RecommendedRadioBackupPath() {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SilverShadow", "RadioBackups");
        try { Directory.CreateDirectory(dir); } catch { }
        string model = RadioModelName ?? "ICOM";
        foreach (char bad in Path.GetInvalidFileNameChars()) model = model.Replace(bad, '_');
        model = model.Replace('/', '_').Replace('\\', '_');
        return Path.Combine(dir, model + "_SS80_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt");
    }

    /// <summary>
    /// Writes a UTF-8 text backup: a header of connection details, then one line per state such as
    /// 1A05 0123 current=05 recommended=01 writable=YES followed by the English name. Unread values
    /// are written as UNKNOWN. Returns the file path, or an empty string after logging when
    /// anything throws.
    /// </summary>
    private string SaveRecommendedRadioBackup(List<RecommendedRadioSettingState> states) {
        try {
            string path = RecommendedRadioBackupPath();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Silver Shadow v0.29.80 - radio settings backup");
            sb.AppendLine("UTC=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            sb.AppendLine("MODEL=" + RadioModelName);
            sb.AppendLine("CIV=0x" + RadioAddress.ToString("X2", CultureInfo.InvariantCulture));
            sb.AppendLine("BAUD=" + RadioBaudRate.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("COM=" + SelectedComName());
            sb.AppendLine();
            if (states != null) {
                for (int i = 0; i < states.Count; i++) {
                    RecommendedRadioSettingState st = states[i];
                    sb.Append("1A05 ").Append(st.Setting.Address.ToString("0000", CultureInfo.InvariantCulture));
                    sb.Append(" current=").Append(st.HasValue ? st.CurrentValue.ToString("00", CultureInfo.InvariantCulture) : "UNKNOWN");
                    sb.Append(" recommended=").Append(st.Setting.RecommendedValue.ToString("00", CultureInfo.InvariantCulture));
                    sb.Append(" writable=").Append(st.Setting.Writable ? "YES" : "NO");
                    sb.Append("  ").Append(st.Setting.NameEn);
                    sb.AppendLine();
                }
            }
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        } catch (Exception ex) {
            AddDiagLog("RADIOSET", "Backup failed: " + ex.Message);
            return "";
        }
    }

    /// <summary>
    /// Builds one line per state: ✓ when it matches, • when read but different, ? when unread, then
    /// the localized name and recommended text. With includeCurrent a localized status suffix is
    /// added. Any non-writable setting that does not match is tagged for a manual check. A null
    /// list gives an empty string.
    /// </summary>
    private string RecommendedRadioStateSummary(List<RecommendedRadioSettingState> states, bool includeCurrent) {
        StringBuilder sb = new StringBuilder();
        if (states == null) return "";
        for (int i = 0; i < states.Count; i++) {
            RecommendedRadioSettingState st = states[i];
            sb.Append(st.Matches ? "✓ " : (st.HasValue ? "• " : "? "));
            sb.Append(st.Setting.Name(englishUi)).Append(" → ").Append(st.Setting.RecommendedText(englishUi));
            if (includeCurrent) {
                if (!st.HasValue) sb.Append(L("  (huidig: niet gelezen)", "  (current: not read)"));
                else if (!st.Matches) sb.Append(L("  (wijkt af)", "  (different)"));
                else sb.Append(L("  (OK)", "  (OK)"));
            }
            if (!st.Setting.Writable && !st.Matches) sb.Append(L("  [controle/handmatig]", "  [check/manual]"));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// True when at least one state does not match; a null or empty list counts as nothing to do.
    /// </summary>
    private bool RecommendedRadioSetupNeedsAttention(List<RecommendedRadioSettingState> states) {
        if (states == null || states.Count == 0) return false;
        for (int i = 0; i < states.Count; i++) {
            if (!states[i].Matches) return true;
        }
        return false;
    }

    /// <summary>
    /// True when any writable setting could not be read, which blocks all writing. A null list also
    /// returns true, so a missing read result is never taken as complete. An empty list returns
    /// false, and null entries or entries without a setting are skipped.
    /// </summary>
    private bool RecommendedRadioSetupHasUnreadableWritable(List<RecommendedRadioSettingState> states) {
        if (states == null) return true;
        for (int i = 0; i < states.Count; i++) {
            RecommendedRadioSettingState st = states[i];
            if (st != null && st.Setting != null && st.Setting.Writable && !st.HasValue) return true;
        }
        return false;
    }


    /// <summary>
    /// Only the one model string compared here passes, ignoring case; null or blank models fail.
    /// </summary>
    private bool RecommendedRadioSetupWriteVerifiedForModel(string model) {
        // Keep the mutating CI-V path deliberately narrow. READ-only detection is useful for
        // every declared model, but a broken write table can silently change important radio
        // settings. IC-7300 is the verified automatic baseline in v0.29.80; other declared
        // models may be checked by their owner, but SS must not blindly write to them.
        return !string.IsNullOrWhiteSpace(model) && model.Equals("IC-7300", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Queues an automatic setup check on the thread pool, 800 ms later, when connected to a
    /// verified profile whose model passes the write gate and has a non-empty settings list.
    /// recommendedRadioPromptScheduled stops a second call from queuing another check while one is
    /// pending. That flag is cleared just before the wizard starts.
    /// </summary>
    private void ScheduleRecommendedRadioSetupCheck() {
        if (!connected || activeRadioProfile == null || !activeRadioProfile.Verified) return;
        if (!RecommendedRadioSetupWriteVerifiedForModel(RadioModelName)) return;
        if (GetRecommendedRadioSettings(RadioModelName).Count == 0) return;
        if (recommendedRadioPromptScheduled) return;
        // Reset so the flag can mark completion again when this scheduled run ends.
        recommendedRadioInitialCheckComplete = false;
        recommendedRadioPromptScheduled = true;
        ThreadPool.QueueUserWorkItem(delegate {
            Thread.Sleep(800);
            recommendedRadioPromptScheduled = false;
            if (connected) BeginRecommendedRadioSetupWizard(true);
        });
    }

    /// <summary>
    /// Runs the guarded check-and-prompt flow. With automatic set, every refusal is silent;
    /// otherwise each refusal is explained in a message box. The read runs on a thread-pool worker
    /// and the question on the UI thread through BeginInvoke. recommendedRadioSetupBusy stays held
    /// from the compare-exchange until the user declines, an early exit occurs, or
    /// ApplyRecommendedRadioSetup finishes.
    /// </summary>
    private void BeginRecommendedRadioSetupWizard(bool automatic) {
        if (!connected) {
            if (!automatic) MessageBox.Show(L("Verbind eerst de radio.", "Connect the radio first."), "Silver Shadow • Radio Setup");
            return;
        }
        if (activeRadioProfile == null || !activeRadioProfile.Verified) {
            if (!automatic) MessageBox.Show(L("Automatische radio-instellingen zijn alleen beschikbaar voor fysiek geverifieerde profielen.", "Automatic radio setup is only available for physically verified profiles."), "Silver Shadow • Radio Setup");
            return;
        }
        if (!RecommendedRadioSetupWriteVerifiedForModel(RadioModelName)) {
            if (!automatic) MessageBox.Show(L("De automatische schrijfroute is voor dit model nog niet op echte hardware geverifieerd. Silver Shadow schrijft daarom niets. IC-7300 is in v0.29.80 de geverifieerde Auto Setup-baseline.", "The automatic write path has not yet been verified on real hardware for this model. Silver Shadow therefore writes nothing. IC-7300 is the verified Auto Setup baseline in v0.29.80."), "Silver Shadow • Radio Setup",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Any transmit, PTT or voice activity blocks the run. An automatic call instead
        // reschedules the whole check after 750 ms, which repeats while the activity lasts and the
        // connection stays up.
        if (lastTx != 0 || softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx || selfVoice) {
            if (!automatic) MessageBox.Show(L("Wacht tot Silver Shadow RX heeft bevestigd en zorg dat PTT/TUNE/Voice uit staan.", "Wait until Silver Shadow has confirmed RX and make sure PTT/TUNE/Voice are off."), "Silver Shadow • Radio Setup");
            else ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(750); if (connected) ScheduleRecommendedRadioSetupCheck(); });
            return;
        }
        List<RecommendedRadioSetting> settings = GetRecommendedRadioSettings(RadioModelName);
        if (settings.Count == 0) {
            if (!automatic) MessageBox.Show(L("Voor dit model is nog geen geverifieerde SS-instellingenlijst beschikbaar.", "No verified SS setup list is available for this model yet."), "Silver Shadow • Radio Setup");
            return;
        }
        // The compare-exchange from 0 to 1 lets only one setup run at a time; a concurrent caller
        // returns silently, even on a manual request.
        if (Interlocked.CompareExchange(ref recommendedRadioSetupBusy, 1, 0) != 0) return;

        ThreadPool.QueueUserWorkItem(delegate {
            // The quiet-mode flag is saved here, forced on for the read, and restored in finally
            // on every path.
            bool quiet = radioMenuQuietMode;
            bool leaveBusy = false;
            try {
                radioMenuQuietMode = true;
                Thread.Sleep(180);
                List<RecommendedRadioSettingState> states = ReadRecommendedRadioSetup(settings);
                // A disconnect during the read ends the run without a message; finally still
                // clears the busy flag.
                if (!connected) return;
                // Unreadable writable settings stop the run before the user is asked, so the user
                // is only offered writes based on a complete read.
                if (RecommendedRadioSetupHasUnreadableWritable(states)) {
                    AddDiagLog("RADIOSET", RadioModelName + " setup blocked: writable setting unreadable");
                    statusText = "RADIO SETUP • " + RadioModelName + " • READ CHECK";
                    BeginInvoke((MethodInvoker)delegate {
                        string msg2 = L("Silver Shadow kon niet alle schrijfbare radio-instellingen betrouwbaar uitlezen. Er is daarom NIETS geschreven.\r\n\r\n", "Silver Shadow could not reliably read all writable radio settings. Therefore NOTHING was written.\r\n\r\n")
                            + RecommendedRadioStateSummary(states, true)
                            + "\r\n" + L("Kies OK en open daarna Tools → Radio instellen voor Silver Shadow om opnieuw te proberen. Als dit terugkomt, maak dan eerst een Diagnostic Pack; daarmee kunnen we de ruwe CI-V-respons exact controleren.", "Choose OK and then open Tools → Configure radio for Silver Shadow to retry. If this returns, create a Diagnostic Pack first so the raw CI-V response can be checked exactly.");
                        MessageBox.Show(this, msg2, "Silver Shadow • " + RadioModelName + " • " + L("UITLEZEN ONVOLLEDIG", "READ INCOMPLETE"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    });
                    return;
                }
                // When everything already matches, an automatic run only updates the log and
                // status text, while a manual run also shows the summary.
                if (!RecommendedRadioSetupNeedsAttention(states)) {
                    AddDiagLog("RADIOSET", RadioModelName + " recommended settings already OK");
                    statusText = "RADIO SETUP • " + RadioModelName + " • OK";
                    if (!automatic) {
                        BeginInvoke((MethodInvoker)delegate {
                            MessageBox.Show(RecommendedRadioStateSummary(states, true), "Silver Shadow • " + RadioModelName + " • " + L("INSTELLINGEN OK", "SETTINGS OK"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        });
                    }
                    return;
                }
                // Model and address are captured now so ApplyRecommendedRadioSetup can refuse to
                // write if a different radio is connected by the time the user answers.
                string expectedModel = RadioModelName;
                byte expectedAddress = RadioAddress;
                BeginInvoke((MethodInvoker)delegate {
                    string greeting = automatic ? (L("Radio gevonden: ", "Radio detected: ") + RadioModelName + "\r\n\r\n") : (RadioModelName + "\r\n\r\n");
                    string msg = greeting + L("Silver Shadow heeft de aanbevolen radio-instellingen gecontroleerd. Wilt u dat SS de veilige, model-specifieke instellingen nu toepast?\r\n\r\n", "Silver Shadow checked the recommended radio settings. Do you want SS to apply the safe, model-specific settings now?\r\n\r\n")
                        + RecommendedRadioStateSummary(states, true)
                        + "\r\n" + L("Voor het schrijven wordt automatisch een backup gemaakt. Persoonlijke audio/EQ, memories, tunerdata en andere voorkeuren worden niet gewijzigd.\r\n\r\nInstellingen die niet betrouwbaar kunnen worden uitgelezen worden nooit blind geschreven. CI-V-adres en baudrate zijn al door de actieve verbinding gevalideerd en worden tijdens deze sessie niet gewijzigd. Instellingen die de actieve USB/CI-V verbinding kunnen verbreken worden alleen gecontroleerd, niet blind gewijzigd.", "A backup is created automatically before writing. Personal audio/EQ, memories, tuner data and other preferences are not changed.\r\n\r\nSettings that cannot be read reliably are never written blindly. The CI-V address and baud rate are already validated by the active connection and are not changed during this session. Settings that could disrupt the active USB/CI-V link are checked only and are not blindly changed.");
                    DialogResult dr = MessageBox.Show(this, msg, "Silver Shadow • " + L("RADIO INSTELLEN", "CONFIGURE RADIO"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Yes hands the busy flag to a new worker running ApplyRecommendedRadioSetup,
                    // whose finally releases it; No releases it here and marks the initial check
                    // complete.
                    if (dr == DialogResult.Yes) {
                        ThreadPool.QueueUserWorkItem(delegate(object w) {
                            ApplyRecommendedRadioSetup(expectedModel, expectedAddress, states);
                        });
                    } else {
                        Interlocked.Exchange(ref recommendedRadioSetupBusy, 0);
                        recommendedRadioInitialCheckComplete = true;
                        AddDiagLog("RADIOSET", "User postponed recommended setup for " + RadioModelName);
                    }
                });
                // Set only after the dialog has been queued, so the finally below leaves the busy
                // flag held for the dialog and its Yes or No path to release.
                leaveBusy = true;
            } catch (Exception ex) {
                AddDiagLog("RADIOSET", "Check failed: " + ex.Message);
                if (!automatic) {
                    try { BeginInvoke((MethodInvoker)delegate { MessageBox.Show(ex.Message, "Silver Shadow • Radio Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning); }); } catch { }
                }
            } finally {
                radioMenuQuietMode = quiet;
                if (!leaveBusy) {
                    Interlocked.Exchange(ref recommendedRadioSetupBusy, 0);
                    if (automatic) recommendedRadioInitialCheckComplete = true;
                }
            }
        });
    }

    /// <summary>
    /// Rechecks every precondition after the user's answer, rereads all settings and saves a backup
    /// before any write. A failed check throws before a single write, and the catch shows the
    /// message as an error. The finally restores quiet mode, clears the busy flag and marks the
    /// initial check complete, whatever happened.
    /// </summary>
    private void ApplyRecommendedRadioSetup(string expectedModel, byte expectedAddress, List<RecommendedRadioSettingState> beforeStates) {
        bool quiet = radioMenuQuietMode;
        string backup = "";
        try {
            // Transmit and voice state are checked again because they can change while the
            // question dialog is open.
            if (!connected || lastTx != 0 || softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx || selfVoice) {
                throw new InvalidOperationException(L("Radio is niet aantoonbaar veilig in RX of er is nog een TX/Voice-actie actief.", "The radio is not confirmed safely in RX or a TX/Voice action is still active."));
            }
            if (!string.Equals(RadioModelName, expectedModel, StringComparison.OrdinalIgnoreCase) || RadioAddress != expectedAddress) {
                throw new InvalidOperationException(L("Het verbonden radiomodel is gewijzigd. De instellingen zijn niet geschreven; start Radio Setup opnieuw.", "The connected radio model changed. No settings were written; start Radio Setup again."));
            }
            List<RecommendedRadioSetting> settings = GetRecommendedRadioSettings(RadioModelName);
            if (settings.Count == 0) throw new InvalidOperationException(L("Geen geverifieerde instellingenlijst voor dit model.", "No verified settings list for this model."));
            radioMenuQuietMode = true;
            Thread.Sleep(120);
            // A fresh read right before writing decides what gets written, so a value changed on
            // the radio since the dialog appeared is taken into account.
            List<RecommendedRadioSettingState> current = ReadRecommendedRadioSetup(settings);
            if (RecommendedRadioSetupHasUnreadableWritable(current))
                throw new InvalidOperationException(L("Een schrijfbare instelling kon vlak voor het schrijven niet betrouwbaar worden uitgelezen. Er is niets gewijzigd; probeer Radio Setup opnieuw.", "A writable setting could not be read reliably immediately before writing. Nothing was changed; run Radio Setup again."));
            // The backup records the values just read; an empty path means saving failed, and the
            // IOException then stops the run with nothing written.
            backup = SaveRecommendedRadioBackup(current);
            if (string.IsNullOrEmpty(backup)) throw new IOException(L("Backup kon niet worden opgeslagen. Voor de veiligheid zijn er geen radio-instellingen gewijzigd.", "The backup could not be saved. For safety, no radio settings were changed."));
            AddDiagLog("RADIOSET", "Applying recommended setup for " + RadioModelName + " backup=" + backup);
            // Each writable setting is matched to the fresh read by address. Unread settings are
            // logged and skipped, matching ones are left alone, and only mismatches are sent. Each
            // write is followed by 220 ms for the model with the longer read timeout, otherwise
            // 120 ms. The loop stops if the connection drops.
            for (int i = 0; i < settings.Count && connected; i++) {
                RecommendedRadioSetting setting = settings[i];
                if (!setting.Writable) continue;
                RecommendedRadioSettingState st = null;
                if (current != null) {
                    for (int j = 0; j < current.Count; j++) {
                        if (current[j].Setting.Address == setting.Address) { st = current[j]; break; }
                    }
                }
                if (st == null || !st.HasValue) {
                    AddDiagLog("RADIOSET", "SKIP unreadable 1A05 " + setting.Address.ToString("0000", CultureInfo.InvariantCulture));
                    continue;
                }
                if (!st.Matches) {
                    SendRecommendedRadioSetting(setting);
                    AddDiagLog("RADIOSET", "WRITE 1A05 " + setting.Address.ToString("0000", CultureInfo.InvariantCulture) + "=" + setting.RecommendedValue.ToString("00", CultureInfo.InvariantCulture));
                    Thread.Sleep(activeRadioProfile != null && activeRadioProfile.Model.Equals("IC-7600", StringComparison.OrdinalIgnoreCase) ? 220 : 120);
                }
            }
            // After a 180 ms pause every setting is read again. allOk requires all of them to
            // match; manualNeeded marks a non-writable mismatch that can only be changed on the
            // radio itself.
            Thread.Sleep(180);
            List<RecommendedRadioSettingState> after = ReadRecommendedRadioSetup(settings);
            bool allOk = true;
            bool manualNeeded = false;
            for (int i = 0; i < after.Count; i++) {
                if (!after[i].Matches) { allOk = false; if (!after[i].Setting.Writable) manualNeeded = true; }
            }
            AddDiagLog("RADIOSET", RadioModelName + " verify=" + (allOk ? "OK" : "ATTENTION"));
            // The result dialog and the status text are set on the UI thread.
            BeginInvoke((MethodInvoker)delegate {
                string msg = RecommendedRadioStateSummary(after, true);
                if (!string.IsNullOrEmpty(backup)) msg += "\r\n" + L("Backup: ", "Backup: ") + backup;
                if (manualNeeded) msg += "\r\n\r\n" + L("Een verbindingsinstelling kan niet veilig tijdens de actieve sessie worden gewijzigd. Controleer de gemarkeerde instelling op de radio en verbind daarna opnieuw.", "A connection setting cannot safely be changed during the active session. Check the marked setting on the radio and reconnect afterwards.");
                MessageBox.Show(this, msg, "Silver Shadow • " + RadioModelName + " • " + (allOk ? "VERIFY OK" : "CHECK"), MessageBoxButtons.OK, allOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                statusText = allOk ? "RADIO SETUP • " + RadioModelName + " • VERIFY OK" : "RADIO SETUP • " + RadioModelName + " • CHECK";
            });
        } catch (Exception ex) {
            AddDiagLog("RADIOSET", "Apply failed: " + ex.Message);
            try { BeginInvoke((MethodInvoker)delegate { MessageBox.Show(this, ex.Message, "Silver Shadow • Radio Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); }); } catch { }
        } finally {
            radioMenuQuietMode = quiet;
            Interlocked.Exchange(ref recommendedRadioSetupBusy, 0);
            recommendedRadioInitialCheckComplete = true;
        }
    }

    /// <summary>
    /// Registers a profile by model, replacing any earlier entry with the same model, and appends
    /// the model to the display order. The first registered profile for the model string checked
    /// here becomes active when none is active yet.
    /// </summary>
    private void AddRadioProfile(IcomRadioProfile p) {
        radioProfiles[p.Model] = p;
        radioModelOrder.Add(p.Model);
        if (activeRadioProfile == null && p.Model == "IC-7300") activeRadioProfile = p;
    }

    /// <summary>
    /// Falls back to the profile stored under the model string used here when the model is null,
    /// blank or not registered.
    /// </summary>
    private IcomRadioProfile GetRadioProfile(string model) {
        IcomRadioProfile p;
        if (!string.IsNullOrWhiteSpace(model) && radioProfiles.TryGetValue(model, out p)) return p;
        return radioProfiles["IC-7300"];
    }

    /// <summary>
    /// A missing profile or band list means no restriction, so every band counts as supported; key
    /// matching ignores case.
    /// </summary>
    private bool RadioHasBand(string key) {
        IcomRadioProfile p = activeRadioProfile;
        if (p == null || p.BandKeys == null) return true;
        for (int i = 0; i < p.BandKeys.Length; i++) {
            if (string.Equals(p.BandKeys[i], key, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Profiles with scope range family 2 use their own codes 0x01, 0x02 and 0x03 for the three
    /// bands listed; every other band or profile uses the band's own RangeCode.
    /// </summary>
    private byte ScopeRangeCodeForBand(BandProfile band) {
        if (activeRadioProfile != null && activeRadioProfile.ScopeRangeFamily == 2) {
            if (band.Key == "2M") return 0x01;
            if (band.Key == "70CM") return 0x02;
            if (band.Key == "23CM") return 0x03;
        }
        return band.RangeCode;
    }

    /// <summary>
    /// Switches profile in a fixed order: disconnect, set the profile, move off an unsupported
    /// band, then refresh the UI and optionally save. The margin is stored before activeBand
    /// changes so it lands under the old band's key, and the new band's margin is loaded
    /// afterwards. An unknown model falls back through GetRadioProfile.
    /// </summary>
    private void ApplyRadioProfile(string model, bool save) {
        IcomRadioProfile p = GetRadioProfile(model);
        if (connected) DisconnectRadio();
        activeRadioProfile = p;
        selectedRadioModel = p.Model;

        if (!RadioHasBand(activeBand)) {
            StoreActivityMarginForBand();
            activeBand = p.DefaultBand;
            activeBandPage = 0;
            LoadActivityMarginForBand();
            ClearActivityState();
        }

        RefreshBandSelectorForRadio();
        // updatingRadioModelSelector is raised around the programmatic selection and reset in
        // finally, so code that checks it can tell this change from one made by the user.
        if (cmbRadioModel != null) {
            updatingRadioModelSelector = true;
            try { cmbRadioModel.SelectedItem = selectedRadioModel; }
            finally { updatingRadioModelSelector = false; }
        }
        UpdateBandUi();
        UpdateSpectrumCaption();
        UpdateIc7610DualUiMode();
        // For example, CivAddress 0x5A at 19200 baud gives the model name followed by CI-V 5Ah and
        // 19200.
        statusText = p.Model + " • CI-V " + p.CivAddress.ToString("X2") + "h • " + p.BaudRate.ToString(CultureInfo.InvariantCulture);
        if (save) SaveSettings();
    }

    /// <summary>
    /// Refills the band list from the active profile's keys, or from bandOrder when there are none,
    /// with updatingBandSelector raised for the duration. The current band stays selected if
    /// present; otherwise the first entry is chosen.
    /// </summary>
    private void RefreshBandSelectorForRadio() {
        if (cmbBand == null) return;
        updatingBandSelector = true;
        try {
            cmbBand.Items.Clear();
            IcomRadioProfile p = activeRadioProfile;
            if (p != null && p.BandKeys != null) {
                for (int i = 0; i < p.BandKeys.Length; i++) cmbBand.Items.Add(p.BandKeys[i]);
            } else {
                for (int i = 0; i < bandOrder.Length; i++) cmbBand.Items.Add(bandOrder[i]);
            }
            if (cmbBand.Items.Contains(activeBand)) cmbBand.SelectedItem = activeBand;
            else if (cmbBand.Items.Count > 0) cmbBand.SelectedIndex = 0;
        } finally { updatingBandSelector = false; }
    }

    /// <summary>
    /// spectrumViewMode 3 means off, 0 scope, 1 waterfall, and any other value both. Profiles
    /// without a direct scope get a notice instead, with its own text for the one model whose scope
    /// is shown only on the radio. Otherwise the caption names the model, or reads MAIN + SUB when
    /// IsIc7610Profile is true.
    /// </summary>
    private void UpdateSpectrumCaption() {
        if (lblSpectrumCaption == null) return;
        if (spectrumViewMode == 3) {
            lblSpectrumCaption.Text = L("SCOPE / WATERFALL • UIT", "SCOPE / WATERFALL • OFF");
            return;
        }
        string modeText = spectrumViewMode == 0 ? "SCOPE" : (spectrumViewMode == 1 ? "WATERFALL" : "SCOPE + WATERFALL");
        if (activeRadioProfile != null && !activeRadioProfile.DirectScope) {
            if (activeRadioProfile.Model.Equals("IC-7600", StringComparison.OrdinalIgnoreCase)) {
                lblSpectrumCaption.Text = L("IC-7600 • SCOPE ALLEEN OP RADIO • GEEN USB/CI-V STREAM", "IC-7600 • SCOPE ON RADIO ONLY • NO USB/CI-V STREAM");
            } else {
                lblSpectrumCaption.Text = L("SCOPE NIET BESCHIKBAAR • ", "SCOPE UNAVAILABLE • ") + RadioModelName;
            }
            return;
        }
        if (IsIc7610Profile()) lblSpectrumCaption.Text = "LIVE " + modeText + " • IC-7610 • MAIN + SUB";
        else lblSpectrumCaption.Text = "LIVE " + modeText + " • " + RadioModelName + " DIRECT";
    }

    /// <summary>
    /// Registers a band and seeds its per-band state with activity margin 14 and the band's default
    /// frequency and mode; adding the same key again resets these values.
    /// </summary>
    private void AddBand(BandProfile p) {
        bands[p.Key] = p;
        activityMargins[p.Key] = 14;
        lastFreqs[p.Key] = p.DefaultHz;
        lastModes[p.Key] = p.DefaultMode;
    }

    /// <summary>
    /// Keys not registered fall back to the band stored under 11M.
    /// </summary>
    private BandProfile GetBand(string key) {
        BandProfile b;
        if (bands.TryGetValue(key, out b)) return b;
        return bands["11M"];
    }
}
