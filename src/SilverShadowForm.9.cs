/*
 * Keeps the spectrum/waterfall displays, their buttons, the serial port list and the
 * capability-gated controls in step with the form's shared fields. It also detects which radio
 * profile answers on a serial port by sending a read request at each candidate baud rate and
 * matching the reply header. Capability results live in two dictionaries guarded by capabilityLock
 * and default to UNKNOWN. Scan results can be promoted to profile-based statuses that
 * CapabilitySupported accepts. PrepareCapabilityUiForScan disables the gated controls before a
 * scan, and ApplyCapabilityGates re-enables them from those statuses once capabilityScanComplete
 * is set.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// Maps modes 0 to 3 to fixed names, and any other value, including negatives and 4 or more, to
    /// "GRADIENT".
    /// </summary>
    string WaterfallColorName()
    {
        if (waterfallColorMode == 0) return "RED";
        if (waterfallColorMode == 1) return "GREEN";
        if (waterfallColorMode == 2) return "BLUE";
        if (waterfallColorMode == 3) return "CYAN";
        return "GRADIENT";
    }

    /// <summary>
    /// Unlike WaterfallColorName, only 0 to 2 get their own colour, so CYAN (3) and GRADIENT (for
    /// example mode 4) share the same cyan button colour (45, 235, 245).
    /// </summary>
    Color WaterfallButtonColor()
    {
        if (waterfallColorMode == 0) return Color.FromArgb(255, 75, 65);
        if (waterfallColorMode == 1) return Color.FromArgb(75, 245, 115);
        if (waterfallColorMode == 2) return Color.FromArgb(95, 155, 255);
        return Color.FromArgb(45, 235, 245);
    }

    /// <summary>
    /// Pushes the shared waterfall and scope fields into each spectrum display that exists and
    /// relabels the scope buttons. It ends by calling UpdateSpectrumView, so visibility, enabled
    /// state and the caption are refreshed on every settings change.
    /// </summary>
    void UpdateSpectrumControls()
    {
        if (spectrum != null)
        {
            spectrum.WaterfallSpeedMode = waterfallSpeedMode;
            spectrum.WaterfallLevel = waterfallLevel;
            spectrum.WaterfallColorMode = waterfallColorMode;
            spectrum.VisualStyle = scopeVisualStyle;
        }
        if (spectrumSub != null)
        {
            spectrumSub.WaterfallSpeedMode = waterfallSpeedMode;
            spectrumSub.WaterfallLevel = waterfallLevel;
            spectrumSub.WaterfallColorMode = waterfallColorMode;
            spectrumSub.VisualStyle = scopeVisualStyle;
            // Only the sub display receives the averaging count and peak-hold flag in this method.
            spectrumSub.AverageCount = scopeAverageCount;
            spectrumSub.PeakHoldEnabled = scopePeakHold;
        }
        if (btnWfColor != null)
        {
            btnWfColor.Text = "COLOR • " + WaterfallColorName();
            btnWfColor.ForeColor = WaterfallButtonColor();
        }
        if (btnWfSpeed != null) btnWfSpeed.Text = "SPEED • " + WaterfallSpeedName();
        if (btnWfLevel != null) btnWfLevel.Text = "LEVEL • " + WaterfallLevelName();
        if (btnScopeSpan != null) btnScopeSpan.Text = "SPAN • " + ScopeUserSpanName();
        if (btnScopeHold != null)
        {
            btnScopeHold.Text = scopeDisplayHold ? "HOLD • ON" : "HOLD • OFF";
            btnScopeHold.ForeColor = scopeDisplayHold ? Color.FromArgb(246,208,92) : Color.FromArgb(155,205,210);
        }
        // Runs last, so the buttons relabelled above are then enabled or disabled according to the
        // active profile.
        UpdateSpectrumView();
    }

    void UpdateSpectrumView()
    {
        // With no profile selected yet the scope is treated as available, so controls are usable
        // before any radio is chosen.
        bool scopeAvailable = activeRadioProfile == null || activeRadioProfile.DirectScope;
        if (btnView != null)
        {
            btnView.Text = scopeAvailable ? ("VIEW • " + SpectrumViewName()) : "VIEW • RADIO";
            // The button is greyed both when the profile has no direct scope and when view mode 3
            // is selected, which hides both displays below.
            btnView.ForeColor = (!scopeAvailable || spectrumViewMode == 3) ? Color.FromArgb(135, 155, 160) : CCyan;
            btnView.Enabled = scopeAvailable;
        }
        // These enabled states can later be overridden by ApplyCapabilityGates, which sets the
        // same buttons from the DIRECT_SCOPE capability. Whichever of the two runs last decides
        // the result.
        if (btnWfColor != null) btnWfColor.Enabled = scopeAvailable;
        if (btnWfLevel != null) btnWfLevel.Enabled = scopeAvailable;
        if (btnWfSpeed != null) btnWfSpeed.Enabled = scopeAvailable;
        if (btnScopeSpan != null) btnScopeSpan.Enabled = scopeAvailable;
        if (btnScopeHold != null) btnScopeHold.Enabled = scopeAvailable;
        UpdateSpectrumCaption();

        // SPAN/WF/HOLD remain enabled for Radio mode because
        // they control the IC-7610/IC-7600 scope output rather than the local display renderer.
        if (spectrum != null)
        {
            spectrum.ViewMode = spectrumViewMode;
            spectrum.Visible = scopeAvailable && (spectrumViewMode != 3);
            spectrum.Invalidate();
        }
        if (spectrumSub != null)
        {
            spectrumSub.ViewMode = spectrumViewMode;
            // The second display is shown only for profiles that pass IsIc7610Profile, and like
            // the main display it is hidden in view mode 3.
            spectrumSub.Visible = scopeAvailable && IsIc7610Profile() && (spectrumViewMode != 3);
            spectrumSub.Invalidate();
        }
        // Called after both visibilities are set, so it sees the final Visible state of the sub
        // display.
        UpdateIc7610DualUiMode();
    }

    /// <summary>
    /// Builds a styled band button at a fixed row (y = 63) and width 58, so x alone places it. The
    /// caller must add it to a container and attach its click handler.
    /// </summary>
    Button CreateBandButton(string textValue, int x)
    {
        return new PillButton
        {
            Text = textValue,
            CornerRadius = 8,
            FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(79, 54, 30) },
            BackColor = Color.FromArgb(12, 19, 25),
            ForeColor = Color.FromArgb(165, 190, 198),
            Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold),
            Location = new Point(x, 63),
            Size = new Size(58, 29)
        };
    }

    /// <summary>
    /// Refills the port combo from the system's current serial ports. Selection prefers
    /// preferredCom, then "COM3", then the first port. If no ports exist, nothing is selected.
    /// </summary>
    void RefreshPorts()
    {
        cmbCom.Items.Clear();
        string[] ports = SerialPort.GetPortNames();
        // Ordinal sorting puts "COM10" before "COM3". For ports COM1, COM10, COM4 with
        // preferredCom "COM4", the chosen index is 2.
        Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
        foreach (string p in ports) cmbCom.Items.Add(p);
        int idx = -1;
        if (!string.IsNullOrWhiteSpace(preferredCom)) idx = cmbCom.Items.IndexOf(preferredCom);
        if (idx < 0) idx = cmbCom.Items.IndexOf("COM3");
        if (idx >= 0) cmbCom.SelectedIndex = idx;
        else if (cmbCom.Items.Count > 0) cmbCom.SelectedIndex = 0;
    }

    /// <summary>
    /// Tries every known baud rate, and at each rate every profile using it, until one replies. The
    /// call is synchronous: each model can take about 130 ms of polling, plus 60 ms between failed
    /// rates. It returns the matching model name, or null for a blank port or no reply. On success
    /// it may switch the active profile.
    /// </summary>
    string ProbeRadioModel(string portName, bool showResult)
    {
        if (string.IsNullOrWhiteSpace(portName)) return null;
        System.Collections.Generic.List<int> rates = new System.Collections.Generic.List<int>();
        // The currently configured rate goes first. Then each distinct profile rate is added in
        // radioModelOrder, so for example rates 19200, 9600, 19200 become the list 19200, 9600.
        rates.Add(RadioBaudRate);
        foreach (string model in radioModelOrder)
        {
            IcomRadioProfile p = GetRadioProfile(model);
            if (!rates.Contains(p.BaudRate)) rates.Add(p.BaudRate);
        }
        string found = null;
        for (int r = 0; r < rates.Count && found == null; r++)
        {
            SerialPort sp = null;
            try
            {
                sp = new SerialPort(portName, rates[r], Parity.None, 8, StopBits.One);
                sp.Handshake = Handshake.None;
                sp.ReadTimeout = 80;
                sp.WriteTimeout = 200;
                // DTR and RTS are held low while probing, and the port is reopened fresh for each
                // rate.
                sp.DtrEnable = false;
                sp.RtsEnable = false;
                sp.Open();
                // Bytes left over from earlier traffic are dropped so that old frames cannot be
                // mistaken for a reply.
                try { sp.DiscardInBuffer(); sp.DiscardOutBuffer(); } catch { }
                // Probe the currently selected/likely profiles first at each baud rate. If the selected profile
                // does not answer, every supported profile with that serial rate is sent the same read-only request.
                System.Collections.Generic.List<string> probeModels = new System.Collections.Generic.List<string>();
                // The active profile is asked first if it uses this rate. The other profiles with
                // the same rate follow without duplicates.
                if (activeRadioProfile != null && activeRadioProfile.BaudRate == rates[r]) probeModels.Add(activeRadioProfile.Model);
                foreach (string model in radioModelOrder)
                {
                    IcomRadioProfile p = GetRadioProfile(model);
                    if (p.BaudRate == rates[r] && !probeModels.Contains(model)) probeModels.Add(model);
                }
                for (int m = 0; m < probeModels.Count && found == null; m++)
                {
                    IcomRadioProfile p = GetRadioProfile(probeModels[m]);
                    // The request is a 6-byte frame: the two 0xFE preamble bytes, the profile's
                    // address, the controller address 0xE0, the read command 0x03 (the frequency
                    // readback used in BuildCapabilityProbes), and the 0xFD terminator.
                    byte[] req = new byte[] { 0xFE, 0xFE, p.CivAddress, 0xE0, 0x03, 0xFD };
                    // A failed write skips only this model. The remaining models at this rate are
                    // still tried.
                    try { sp.Write(req, 0, req.Length); } catch { continue; }
                    // Each model gets a 130 ms window. Bytes accumulate across reads, so a reply
                    // split over several reads is still matched.
                    DateTime until = DateTime.UtcNow.AddMilliseconds(130);
                    System.Collections.Generic.List<byte> rx = new System.Collections.Generic.List<byte>();
                    while (DateTime.UtcNow < until)
                    {
                        try
                        {
                            int n = sp.BytesToRead;
                            if (n > 0)
                            {
                                byte[] b = new byte[n];
                                int rcount = sp.Read(b, 0, n);
                                for (int k = 0; k < rcount; k++) rx.Add(b[k]);
                                // The condition k + 5 < rx.Count ensures six bytes are available
                                // from k. A reply is recognised by its addresses appearing in
                                // swapped order (E0 then the radio's address), followed by either
                                // 0x03 or 0x00.
                                for (int k = 0; k + 5 < rx.Count; k++)
                                {
                                    if (rx[k] == 0xFE && rx[k+1] == 0xFE && rx[k+2] == 0xE0 && rx[k+3] == p.CivAddress &&
                                        (rx[k+4] == 0x03 || rx[k+4] == 0x00))
                                    {
                                        found = p.Model;
                                        break;
                                    }
                                }
                            }
                        }
                        catch (TimeoutException) { }
                        catch { break; }
                        if (found != null) break;
                        System.Threading.Thread.Sleep(8);
                    }
                }
            }
            catch (Exception ex)
            {
                // Open or configuration errors for this rate are recorded only when a result
                // dialog is wanted. The loop then moves on to the next rate.
                if (showResult) lastError = ex.Message;
            }
            finally
            {
                // The port is closed and disposed after every rate, whether it was found or
                // failed, so the port is free again for the real connection.
                try { if (sp != null && sp.IsOpen) sp.Close(); } catch { }
                try { if (sp != null) sp.Dispose(); } catch { }
            }
            if (found == null) System.Threading.Thread.Sleep(60);
        }
        if (found != null)
        {
            AddDiagLog("PROBE", portName + " -> " + found);
            // The profile is applied only if it differs from the current selection
            // (case-insensitive), which avoids reapplying the same one.
            if (!string.Equals(found, selectedRadioModel, StringComparison.OrdinalIgnoreCase)) ApplyRadioProfile(found, false);
            if (showResult) MessageBox.Show(L("Radio gevonden: ", "Radio detected: ") + found + "\r\n" + portName, "Silver Shadow • Test Radio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else if (showResult)
        {
            MessageBox.Show(L("Geen ondersteunde Icom-respons gevonden op ", "No supported Icom response detected on ") + portName + ".", "Silver Shadow • Test Radio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        return found;
    }

    /// <summary>
    /// Offers three paths. During replay it refuses. When already connected it checks live traffic
    /// instead of probing. Otherwise it probes the selected port, which would need exclusive
    /// access.
    /// </summary>
    void TestRadioAutoDetect()
    {
        if (replayMode)
        {
            MessageBox.Show(L("Stop eerst CI-V replay voordat je de echte radio test.", "Stop CI-V replay before testing the live radio."), "Silver Shadow • CI-V Replay", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (connected)
        {
            // Four queries are sent and the method waits 180 ms. Any traffic stamped within the
            // last 2 seconds counts as a response, so the check measures recent bridge activity as
            // a whole.
            QueryFrequency(); QueryMode(); QueryTx(); QueryMeter(2);
            System.Threading.Thread.Sleep(180);
            bool active = (DateTime.UtcNow - bridgeLastTraffic).TotalSeconds < 2.0;
            string msg = RadioModelName + " • " + SelectedComName() + "\r\n" +
                (active ? L("CI-V verkeer: OK", "CI-V traffic: OK") : L("CI-V verkeer: geen antwoord", "CI-V traffic: no response")) +
                "\r\n" + L("Frequentie: ", "Frequency: ") + FreqText(currentFreq) +
                "\r\n" + "Scope: " + ScopeStateName();
            MessageBox.Show(msg, "Silver Shadow • Test Radio", MessageBoxButtons.OK, active ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            return;
        }

        if (cmbCom == null || cmbCom.SelectedItem == null)
        {
            MessageBox.Show(L("Geen COM-poort geselecteerd.", "No COM port selected."), "Silver Shadow");
            return;
        }
        // With showResult set to true, the probe shows its own success or warning dialog and
        // records open errors in lastError.
        ProbeRadioModel(cmbCom.SelectedItem.ToString(), true);
    }


    /// <summary>
    /// Directory creation errors are swallowed, so the path is returned even if the folder could
    /// not be made.
    /// </summary>
    string CapabilityReportsFolder()
    {
        string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SilverShadow", "RadioReports");
        try { System.IO.Directory.CreateDirectory(folder); } catch { }
        return folder;
    }

    /// <summary>
    /// Characters that are invalid in file names are replaced with '_'. A null model name falls
    /// back to a fixed name, so the result is never null.
    /// </summary>
    string CapabilitySafeModelName()
    {
        string s = RadioModelName ?? "ICOM";
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Replace('/', '_').Replace('\\', '_');
    }

    /// <summary>
    /// The address is written as two uppercase hex digits. For example, model "XR/1" at address
    /// 0x5A gives "capability_XR_1_5A.sscap".
    /// </summary>
    string CapabilityCachePath()
    {
        return System.IO.Path.Combine(CapabilityReportsFolder(), "capability_" + CapabilitySafeModelName() + "_" + RadioAddress.ToString("X2", System.Globalization.CultureInfo.InvariantCulture) + ".sscap");
    }

    /// <summary>
    /// The dictionaries and the active probe are cleared under the lock. The completion flag,
    /// timestamp and report identifiers are reset outside it.
    /// </summary>
    void ResetCapabilityMap()
    {
        lock (capabilityLock)
        {
            capabilityStatus.Clear();
            capabilityDetail.Clear();
            activeCapabilityProbe = null;
        }
        // Clearing this flag makes ApplyCapabilityGates return early until a new scan completes.
        capabilityScanComplete = false;
        capabilityScanUtc = DateTime.MinValue;
        capabilityReportPath = "";
        capabilityServerReportId = "";
    }

    /// <summary>
    /// Blank keys are ignored. A null status is stored as "UNKNOWN" and a null detail as "", so
    /// readers never receive null values. A repeated key overwrites the earlier result.
    /// </summary>
    void SetCapabilityResult(string key, string status, string detail)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        lock (capabilityLock)
        {
            capabilityStatus[key] = status ?? "UNKNOWN";
            capabilityDetail[key] = detail ?? "";
        }
    }

    /// <summary>
    /// A key that was never set reads as "UNKNOWN", the same as an explicit UNKNOWN result.
    /// </summary>
    string GetCapabilityStatus(string key)
    {
        lock (capabilityLock)
        {
            string s;
            if (capabilityStatus.TryGetValue(key, out s)) return s;
        }
        return "UNKNOWN";
    }

    /// <summary>
    /// Profile-based fallbacks count as supported here. Promoting a key to PROFILE_ONLY or
    /// PROFILE_VERIFIED therefore enables its controls in ApplyCapabilityGates.
    /// </summary>
    bool CapabilitySupported(string key)
    {
        string s = GetCapabilityStatus(key);
        return s.Equals("SUPPORTED", StringComparison.OrdinalIgnoreCase) ||
               s.Equals("PROFILE_ONLY", StringComparison.OrdinalIgnoreCase) ||
               s.Equals("PROFILE_VERIFIED", StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Returns true only when the active profile is marked Verified and the key, compared
    /// case-insensitively, is one of the listed read capabilities.
    /// </summary>
    bool IsVerifiedProfileCapability(string key)
    {
        if (activeRadioProfile == null || !activeRadioProfile.Verified || string.IsNullOrWhiteSpace(key)) return false;
        switch (key.ToUpperInvariant())
        {
            case "FREQUENCY": case "MODE_FILTER": case "TX_STATUS": case "ATTENUATOR":
            case "AF_GAIN": case "RF_GAIN": case "SQL_LEVEL": case "NR_LEVEL": case "PBT1": case "PBT2":
            case "RF_POWER_SET": case "MIC_GAIN": case "COMP_LEVEL": case "NB_LEVEL": case "MONITOR_LEVEL":
            case "PREAMP": case "AGC": case "NB_ON": case "NR_ON": case "AUTO_NOTCH":
            case "SQL_STATUS": case "S_METER": case "PWR_METER": case "SWR_METER": case "ALC_METER": case "COMP_METER":
            case "FILTER_WIDTH": case "TUNER_STATUS":
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only a NO_REPLY, NOT_CONFIRMED or UNKNOWN result is replaced. A SUPPORTED result or any
    /// other status is never downgraded.
    /// </summary>
    void PromoteVerifiedProfileFallback(string key)
    {
        string s = GetCapabilityStatus(key);
        if (!IsVerifiedProfileCapability(key)) return;
        if (!s.Equals("NO_REPLY", StringComparison.OrdinalIgnoreCase) &&
            !s.Equals("NOT_CONFIRMED", StringComparison.OrdinalIgnoreCase) &&
            !s.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase)) return;
        // After this call the status is PROFILE_VERIFIED. A later PromoteIc7600DocumentedFallback
        // for the same key therefore leaves it unchanged, so the first promotion applied wins.
        SetCapabilityResult(key, "PROFILE_VERIFIED", "No safe readback confirmed in the current radio state/mode; capability retained from physically verified " + activeRadioProfile.Model + " profile");
    }

    /// <summary>
    /// Returns true only for the five listed keys, and only when the active profile's model is
    /// "IC-7600", compared case-insensitively.
    /// </summary>
    bool IsIc7600DocumentedCapability(string key)
    {
        if (activeRadioProfile == null || !activeRadioProfile.Model.Equals("IC-7600", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(key)) return false;
        switch (key.ToUpperInvariant())
        {
            case "SQL_LEVEL":
            case "PBT1":
            case "PBT2":
            case "FILTER_WIDTH":
            case "NB_ON":
                return true;
        }
        return false;
    }

    void PromoteIc7600DocumentedFallback(string key)
    {
        if (!IsIc7600DocumentedCapability(key)) return;
        string s = GetCapabilityStatus(key);
        if (!s.Equals("NO_REPLY", StringComparison.OrdinalIgnoreCase) &&
            !s.Equals("NOT_CONFIRMED", StringComparison.OrdinalIgnoreCase) &&
            !s.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase)) return;
        // Uses the same rule of replacing only the three weak statuses. A key that already holds
        // PROFILE_VERIFIED is left as it is.
        SetCapabilityResult(key, "PROFILE_ONLY", "IC-7600 documented CI-V capability retained; current read-only scan did not receive a matching reply");
    }

    /// <summary>
    /// From a worker thread the call is queued with BeginInvoke and returns at once, before the
    /// controls are actually disabled. Errors are swallowed so a disposed form does not throw.
    /// </summary>
    void PrepareCapabilityUiForScan()
    {
        if (InvokeRequired)
        {
            try { BeginInvoke(new MethodInvoker(PrepareCapabilityUiForScan)); } catch { }
            return;
        }
        try
        {
            // Disables every control that ApplyCapabilityGates later re-enables, so nothing can
            // send commands to the radio while probes are running.
            if (cmbBand != null) cmbBand.Enabled = false;
            foreach (Button b in bandButtons.Values) if (b != null) b.Enabled = false;
            if (vfoKnob != null) vfoKnob.Enabled = false;
            if (btnVfoStep != null) btnVfoStep.Enabled = false;
            if (btnPtt != null) btnPtt.Enabled = false;
            if (btnPttHold != null) btnPttHold.Enabled = false;
            if (hudMode != null) hudMode.Enabled = false;
            if (hudFilter != null) hudFilter.Enabled = false;
            if (hudAtt != null) hudAtt.Enabled = false;
            if (hudNb != null) hudNb.Enabled = false;
            if (hudAgc != null) hudAgc.Enabled = false;
            if (volTrack != null) volTrack.Enabled = false;
            if (rigMic != null) rigMic.Enabled = false;
            if (rigComp != null) rigComp.Enabled = false;
            if (rigPower != null) rigPower.Enabled = false;
            if (rigMon != null) rigMon.Enabled = false;
            if (rigRf != null) rigRf.Enabled = false;
            if (rigSql != null) rigSql.Enabled = false;
            if (rigNr != null) rigNr.Enabled = false;
            if (rigNb != null) rigNb.Enabled = false;
            if (btnTuner != null) btnTuner.Enabled = false;
            if (btnTuneStart != null) btnTuneStart.Enabled = false;
            if (btnVoiceAudio != null) btnVoiceAudio.Enabled = false;
            if (btnAuto != null) btnAuto.Enabled = false;
            // toneButtons holds T1 to T8 at indexes 0 to 7.
            for (int i = 0; i < toneButtons.Length; i++) if (toneButtons[i] != null) toneButtons[i].Enabled = false;
            if (btnView != null) btnView.Enabled = false;
            if (btnWfSpeed != null) btnWfSpeed.Enabled = false;
            if (btnWfLevel != null) btnWfLevel.Enabled = false;
            if (btnWfColor != null) btnWfColor.Enabled = false;
            if (btnScopeSpan != null) btnScopeSpan.Enabled = false;
            if (btnScopeHold != null) btnScopeHold.Enabled = false;
            if (miNr != null) miNr.Enabled = false;
            if (miNotch != null) miNotch.Enabled = false;
            if (miPreamp != null) miPreamp.Enabled = false;
            if (miTuner != null) miTuner.Enabled = false;
            if (miTuneStart != null) miTuneStart.Enabled = false;
            if (miAutoSql != null) miAutoSql.Enabled = false;
            if (miVhfRepeater != null) miVhfRepeater.Enabled = false;
        }
        catch { }
    }

    /// <summary>
    /// Like PrepareCapabilityUiForScan, this is marshalled asynchronously to the UI thread. Until
    /// capabilityScanComplete is set it does nothing, so controls disabled for a scan stay
    /// disabled.
    /// </summary>
    void ApplyCapabilityGates()
    {
        if (InvokeRequired)
        {
            try { BeginInvoke(new MethodInvoker(ApplyCapabilityGates)); } catch { }
            return;
        }
        if (!capabilityScanComplete) return;
        try
        {
            bool frequency = CapabilitySupported("FREQUENCY");
            bool modeFilter = CapabilitySupported("MODE_FILTER");
            // PTT_CONTROL, DIRECT_SCOPE, VOICE_T1_T8, VOICE_AUDIO_MAP, TUNE_CONTROL, AUTO_SQL and
            // VHF_REPEATER have no probe in BuildCapabilityProbes. Unless SetCapabilityResult has
            // stored them, they read as UNKNOWN and their controls stay disabled.
            bool transmit = CapabilitySupported("PTT_CONTROL");
            bool directScope = CapabilitySupported("DIRECT_SCOPE");
            bool tuner = CapabilitySupported("TUNER_STATUS");
            bool voice = CapabilitySupported("VOICE_T1_T8");

            if (cmbBand != null) cmbBand.Enabled = frequency;
            foreach (Button b in bandButtons.Values) if (b != null) b.Enabled = frequency;
            if (vfoKnob != null) vfoKnob.Enabled = frequency;
            if (btnVfoStep != null) btnVfoStep.Enabled = frequency;
            if (btnPtt != null) btnPtt.Enabled = transmit;
            if (btnPttHold != null) btnPttHold.Enabled = transmit;
            if (hudMode != null) hudMode.Enabled = modeFilter;
            if (hudFilter != null) hudFilter.Enabled = modeFilter;
            if (hudAtt != null) hudAtt.Enabled = CapabilitySupported("ATTENUATOR");
            if (hudNb != null) hudNb.Enabled = CapabilitySupported("NB_ON");
            if (hudAgc != null) hudAgc.Enabled = CapabilitySupported("AGC");
            if (volTrack != null) volTrack.Enabled = CapabilitySupported("AF_GAIN");
            if (rigMic != null) rigMic.Enabled = CapabilitySupported("MIC_GAIN");
            if (rigComp != null) rigComp.Enabled = CapabilitySupported("COMP_LEVEL");
            if (rigPower != null) rigPower.Enabled = CapabilitySupported("RF_POWER_SET");
            if (rigMon != null) rigMon.Enabled = CapabilitySupported("MONITOR_LEVEL");
            if (rigRf != null) rigRf.Enabled = CapabilitySupported("RF_GAIN");
            if (rigSql != null) rigSql.Enabled = CapabilitySupported("SQL_LEVEL");
            if (rigNr != null) rigNr.Enabled = CapabilitySupported("NR_LEVEL");
            if (rigNb != null) rigNb.Enabled = CapabilitySupported("NB_LEVEL");
            if (btnTuner != null) btnTuner.Enabled = tuner;
            // Starting a tune needs both the tuner status and the tune-control capability. The
            // menu item below uses the same rule.
            if (btnTuneStart != null) btnTuneStart.Enabled = (tuner && CapabilitySupported("TUNE_CONTROL"));
            if (miTuner != null) miTuner.Enabled = tuner;
            if (miTuneStart != null) miTuneStart.Enabled = (tuner && CapabilitySupported("TUNE_CONTROL"));
            // The NR menu item is enabled if either the on/off switch or the level control is
            // supported.
            if (miNr != null) miNr.Enabled = (CapabilitySupported("NR_ON") || CapabilitySupported("NR_LEVEL"));
            if (miNotch != null) miNotch.Enabled = CapabilitySupported("AUTO_NOTCH");
            if (miPreamp != null) miPreamp.Enabled = CapabilitySupported("PREAMP");
            if (miAutoSql != null) miAutoSql.Enabled = CapabilitySupported("AUTO_SQL");
            // These override the scopeAvailable-based states set by UpdateSpectrumView, but only
            // while this method is the last to run.
            if (btnView != null) btnView.Enabled = directScope;
            if (btnWfSpeed != null) btnWfSpeed.Enabled = directScope;
            if (btnWfLevel != null) btnWfLevel.Enabled = directScope;
            if (btnWfColor != null) btnWfColor.Enabled = directScope;
            if (btnScopeSpan != null) btnScopeSpan.Enabled = directScope;
            if (btnScopeHold != null) btnScopeHold.Enabled = directScope;
            if (btnVoiceAudio != null) btnVoiceAudio.Enabled = CapabilitySupported("VOICE_AUDIO_MAP");
            if (btnAuto != null) btnAuto.Enabled = voice;
            for (int i = 0; i < toneButtons.Length; i++) if (toneButtons[i] != null) toneButtons[i].Enabled = voice;
            if (miVhfRepeater != null) miVhfRepeater.Enabled = CapabilitySupported("VHF_REPEATER");
        }
        catch { }
    }

    /// <summary>
    /// Builds the list of read-only requests for the capability scan. The first request byte
    /// repeats as the expected reply command, and sub-command probes carry the sub-command value as
    /// the last argument. There are 33 probes, or 37 when IsIc7610Profile adds four MAIN/SUB
    /// probes.
    /// </summary>
    System.Collections.Generic.List<CapabilityProbe> BuildCapabilityProbes()
    {
        System.Collections.Generic.List<CapabilityProbe> l = new System.Collections.Generic.List<CapabilityProbe>();
        l.Add(new CapabilityProbe("FREQUENCY", "Frequency readback", new byte[] { 0x03 }, 0x03, 0, -1));
        l.Add(new CapabilityProbe("MODE_FILTER", "Mode/filter readback", new byte[] { 0x04 }, 0x04, 1, -1));
        // The four MAIN/SUB probes are added only for this profile, between the mode/filter probe
        // and the TX status probe.
        if (IsIc7610Profile())
        {
            l.Add(new CapabilityProbe("MAIN_FREQUENCY", "MAIN frequency readback", new byte[] { 0x25, 0x00 }, 0x25, -1, 0));
            l.Add(new CapabilityProbe("SUB_FREQUENCY", "SUB frequency readback", new byte[] { 0x25, 0x01 }, 0x25, -1, 1));
            l.Add(new CapabilityProbe("MAIN_MODE_FILTER", "MAIN mode/filter readback", new byte[] { 0x26, 0x00 }, 0x26, -1, 0));
            l.Add(new CapabilityProbe("SUB_MODE_FILTER", "SUB mode/filter readback", new byte[] { 0x26, 0x01 }, 0x26, -1, 1));
        }
        l.Add(new CapabilityProbe("TX_STATUS", "TX/RX status", new byte[] { 0x1C, 0x00 }, 0x1C, -1, 0));
        l.Add(new CapabilityProbe("ATTENUATOR", "Attenuator", new byte[] { 0x11 }, 0x11, -1, -1));
        l.Add(new CapabilityProbe("AF_GAIN", "AF gain", new byte[] { 0x14, 0x01 }, 0x14, -1, 0x01));
        l.Add(new CapabilityProbe("RF_GAIN", "RF gain", new byte[] { 0x14, 0x02 }, 0x14, -1, 0x02));
        l.Add(new CapabilityProbe("SQL_LEVEL", "Squelch level", new byte[] { 0x14, 0x03 }, 0x14, -1, 0x03));
        l.Add(new CapabilityProbe("NR_LEVEL", "NR level", new byte[] { 0x14, 0x06 }, 0x14, -1, 0x06));
        l.Add(new CapabilityProbe("PBT1", "Twin PBT 1", new byte[] { 0x14, 0x07 }, 0x14, -1, 0x07));
        l.Add(new CapabilityProbe("PBT2", "Twin PBT 2", new byte[] { 0x14, 0x08 }, 0x14, -1, 0x08));
        l.Add(new CapabilityProbe("RF_POWER_SET", "RF power control", new byte[] { 0x14, 0x0A }, 0x14, -1, 0x0A));
        l.Add(new CapabilityProbe("MIC_GAIN", "Mic gain", new byte[] { 0x14, 0x0B }, 0x14, -1, 0x0B));
        l.Add(new CapabilityProbe("COMP_LEVEL", "Compressor level", new byte[] { 0x14, 0x0E }, 0x14, -1, 0x0E));
        l.Add(new CapabilityProbe("NB_LEVEL", "Noise blanker level", new byte[] { 0x14, 0x12 }, 0x14, -1, 0x12));
        l.Add(new CapabilityProbe("MONITOR_LEVEL", "Monitor level", new byte[] { 0x14, 0x15 }, 0x14, -1, 0x15));
        l.Add(new CapabilityProbe("VOX_GAIN", "VOX gain", new byte[] { 0x14, 0x16 }, 0x14, -1, 0x16));
        l.Add(new CapabilityProbe("ANTI_VOX", "Anti-VOX", new byte[] { 0x14, 0x17 }, 0x14, -1, 0x17));
        l.Add(new CapabilityProbe("PREAMP", "P.AMP", new byte[] { 0x16, 0x02 }, 0x16, -1, 0x02));
        l.Add(new CapabilityProbe("AGC", "AGC", new byte[] { 0x16, 0x12 }, 0x16, -1, 0x12));
        l.Add(new CapabilityProbe("NB_ON", "Noise blanker on/off", new byte[] { 0x16, 0x22 }, 0x16, -1, 0x22));
        l.Add(new CapabilityProbe("NR_ON", "Noise reduction on/off", new byte[] { 0x16, 0x40 }, 0x16, -1, 0x40));
        l.Add(new CapabilityProbe("AUTO_NOTCH", "Auto notch", new byte[] { 0x16, 0x41 }, 0x16, -1, 0x41));
        l.Add(new CapabilityProbe("COMP_ON", "Compressor on/off", new byte[] { 0x16, 0x44 }, 0x16, -1, 0x44));
        l.Add(new CapabilityProbe("MONITOR_ON", "Monitor on/off", new byte[] { 0x16, 0x45 }, 0x16, -1, 0x45));
        l.Add(new CapabilityProbe("VOX_ON", "VOX on/off", new byte[] { 0x16, 0x46 }, 0x16, -1, 0x46));
        l.Add(new CapabilityProbe("SQL_STATUS", "Squelch open status", new byte[] { 0x15, 0x01 }, 0x15, -1, 0x01));
        l.Add(new CapabilityProbe("S_METER", "S-meter", new byte[] { 0x15, 0x02 }, 0x15, -1, 0x02));
        l.Add(new CapabilityProbe("PWR_METER", "Power meter", new byte[] { 0x15, 0x11 }, 0x15, -1, 0x11));
        l.Add(new CapabilityProbe("SWR_METER", "SWR meter", new byte[] { 0x15, 0x12 }, 0x15, -1, 0x12));
        l.Add(new CapabilityProbe("ALC_METER", "ALC meter", new byte[] { 0x15, 0x13 }, 0x15, -1, 0x13));
        l.Add(new CapabilityProbe("COMP_METER", "COMP meter", new byte[] { 0x15, 0x14 }, 0x15, -1, 0x14));
        l.Add(new CapabilityProbe("FILTER_WIDTH", "IF filter width", new byte[] { 0x1A, 0x03 }, 0x1A, -1, 0x03));
        l.Add(new CapabilityProbe("TUNER_STATUS", "Internal tuner status", new byte[] { 0x1C, 0x01 }, 0x1C, -1, 0x01));
        return l;
    }
} // class SilverShadowForm
