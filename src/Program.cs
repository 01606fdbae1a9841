/*
 * Persists the form's user settings as a flat key=value text file, and provides helpers for
 * per-band memory, band pages, the activity filter and the UI language. LoadSettings reads each
 * line and matches it case-insensitively against known prefixes. It then parses and clamps the
 * value into a field, and any line left unmatched is tried as a band-scoped key. SaveSettings
 * first folds the live activity margin and current frequency and mode into the per-band
 * dictionaries, then rewrites the whole file. The per-band lastFreqs/lastModes reads and writes go
 * through radioStateLock, here and in the band accessors. Bands wider than 1 MHz are split into 1
 * MHz pages.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Media;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form {
    /// <summary>
    /// The program starts only once the licence check passes.
    /// </summary>
    [STAThread]
    private static void Main() {
        // Visual styles and the text-rendering default must be set before any window is created,
        // so both calls come first.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // When activation fails, Main returns before Application.Run, so the process ends without
        // ever showing the form.
        if (!SilverShadowLicense.EnsureActivated()) return;
        Application.Run(new SilverShadowForm());
    }

    /// <summary>
    /// With no settings file, only activityMargin is set (from the 11M entry) and every other field
    /// keeps its initial value. Any exception is swallowed, so values read before the failing line
    /// stay applied. A key that appears twice takes its later value.
    /// </summary>
    private void LoadSettings() {
        try {
            string path = SettingsFilePath();
            if (!File.Exists(path)) { activityMargin = activityMargins["11M"]; return; }
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.StartsWith("Language=", StringComparison.OrdinalIgnoreCase)) {
                    // Substring(9) skips "Language="; any value other than EN, such as NL or an
                    // empty string, selects the Dutch UI.
                    string lang = line.Substring(9).Trim(); englishUi = lang.Equals("EN", StringComparison.OrdinalIgnoreCase);
                } else if (line.StartsWith("LastCom=", StringComparison.OrdinalIgnoreCase)) {
                    preferredCom = line.Substring(8).Trim();
                } else if (line.StartsWith("RadioModel=", StringComparison.OrdinalIgnoreCase)) {
                    selectedRadioModel = line.Substring(11).Trim();
                } else if (line.StartsWith("QsoRecordingFolder=", StringComparison.OrdinalIgnoreCase)) {
                    qsoRecordingFolder = line.Substring(19).Trim();
                } else if (line.StartsWith("QsoRecordingDevice=", StringComparison.OrdinalIgnoreCase)) {
                    qsoRecordingDevice = line.Substring(19).Trim();
                } else if (line.StartsWith("QsoPlaybackDevice=", StringComparison.OrdinalIgnoreCase)) {
                    qsoPlaybackDevice = line.Substring(18).Trim();
                } else if (line.StartsWith("QsoAutoNormalize=", StringComparison.OrdinalIgnoreCase)) {
                    // Flag keys treat any non-zero integer as true; an unparsable value leaves the
                    // field as it was.
                    int tmp; if (int.TryParse(line.Substring(17), out tmp)) qsoAutoNormalize = tmp != 0;
                } else if (line.StartsWith("PhoneRemoteEnabled=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(19), out tmp)) phoneRemoteEnabled = tmp != 0;
                } else if (line.StartsWith("PhoneRemotePin=", StringComparison.OrdinalIgnoreCase)) {
                    phoneRemotePin = line.Substring(15).Trim();
                } else if (line.StartsWith("ExternalAppsEnabled=", StringComparison.OrdinalIgnoreCase)) {
                    // Using the prefix's Length avoids a hand-counted offset; the other keys use
                    // literal offsets that must match their prefix length if a key is renamed.
                    int tmp; if (int.TryParse(line.Substring("ExternalAppsEnabled=".Length), out tmp)) catBrokerEnabled = tmp != 0;
                } else if (line.StartsWith("ExternalAppsPort=", StringComparison.OrdinalIgnoreCase)) {
                    // The port is clamped to 1024–65535, so a stored 80 becomes 1024 and 70000
                    // becomes 65535.
                    int tmp; if (int.TryParse(line.Substring("ExternalAppsPort=".Length), out tmp))
                        catBrokerPort = Math.Max(1024, Math.Min(65535, tmp));
                } else if (line.StartsWith("ExternalAppsAllowTx=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring("ExternalAppsAllowTx=".Length), out tmp)) catBrokerAllowTx = tmp != 0;
                } else if (line.StartsWith("SmartScanFrom=", StringComparison.OrdinalIgnoreCase)) {
                    // Start and end are clamped separately to 1–40, the same index range
                    // ClearActivityState walks. Nothing here forces the start to be at or below
                    // the end.
                    int tmp; if (int.TryParse(line.Substring("SmartScanFrom=".Length), out tmp)) smartScanStart = Math.Max(1, Math.Min(40, tmp));
                } else if (line.StartsWith("SmartScanTo=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring("SmartScanTo=".Length), out tmp)) smartScanEnd = Math.Max(1, Math.Min(40, tmp));
                } else if (line.StartsWith("SmartScanActiveOnly=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring("SmartScanActiveOnly=".Length), out tmp)) smartScanActiveOnly = tmp != 0;
                } else if (line.StartsWith("SmartScanDwellMs=", StringComparison.OrdinalIgnoreCase)) {
                    // Dwell is clamped to 1100–6000 ms, so a stored 500 loads as 1100.
                    int tmp; if (int.TryParse(line.Substring("SmartScanDwellMs=".Length), out tmp)) smartScanDwellMs = Math.Max(1100, Math.Min(6000, tmp));
                } else if (line.StartsWith("UsbRogerEnabled=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(16), out tmp)) usbRogerEnabled = tmp != 0;
                } else if (line.StartsWith("UsbRogerFile=", StringComparison.OrdinalIgnoreCase)) {
                    usbRogerFile = line.Substring(13).Trim();
                } else if (line.StartsWith("UsbRogerOutput=", StringComparison.OrdinalIgnoreCase)) {
                    usbRogerOutput = line.Substring(15).Trim();
                } else if (line.StartsWith("UsbRogerVolume=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(15), out tmp)) usbRogerVolume = Math.Max(0, Math.Min(100, tmp));
                } else if (line.StartsWith("UsbRogerGapMs=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(14), out tmp)) usbRogerGapMs = Math.Max(0, Math.Min(500, tmp));
                } else if (line.StartsWith("UsbRogerTailMs=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(15), out tmp)) usbRogerTailMs = Math.Max(20, Math.Min(500, tmp));
                } else if (line.StartsWith("RogerDelayMs=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(13), out tmp)) autoRogerDelayMs = Math.Max(0, Math.Min(5000, tmp));
                } else if (line.StartsWith("BandActivityHighlight=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(22), out tmp)) activityHighlightEnabled = tmp != 0;
                } else if (line.StartsWith("DisplayZoomPercent=", StringComparison.OrdinalIgnoreCase)) {
                    // Only 85, 90 and 100 are kept; any other number, for example 95, is stored as
                    // 0.
                    int tmp; if (int.TryParse(line.Substring(19), out tmp)) preferredDisplayZoom = (tmp == 85 || tmp == 90 || tmp == 100) ? tmp : 0;
                } else if (line.StartsWith("ScreenLayoutMode=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring("ScreenLayoutMode=".Length), out tmp)) screenLayoutMode = Math.Max(0, Math.Min(2, tmp));
                } else if (line.StartsWith("MeterStyle=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring("MeterStyle=".Length), out tmp)) meterStyle = Math.Max(0, Math.Min(4, tmp));
                } else if (line.StartsWith("ScopeVisualStyle=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring("ScopeVisualStyle=".Length), out tmp)) scopeVisualStyle = Math.Max(0, Math.Min(5, tmp));
                } else if (line.StartsWith("VfoStepIndex=", StringComparison.OrdinalIgnoreCase)) {
                    // The index is clamped to the bounds of vfoStepValues, so a shorter step table
                    // cannot be indexed out of range by an old file.
                    int tmp; if (int.TryParse(line.Substring("VfoStepIndex=".Length), out tmp)) vfoStepIndex = Math.Max(0, Math.Min(vfoStepValues.Length - 1, tmp));
                } else if (line.StartsWith("SpectrumViewMode=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(17), out tmp)) spectrumViewMode = Math.Max(0, Math.Min(3, tmp));
                } else if (line.StartsWith("WaterfallSpeedMode=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(19), out tmp)) waterfallSpeedMode = Math.Max(0, Math.Min(5, tmp));
                } else if (line.StartsWith("WaterfallLevel=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(15), out tmp)) waterfallLevel = Math.Max(-20, Math.Min(60, tmp));
                } else if (line.StartsWith("WaterfallColorMode=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(19), out tmp)) waterfallColorMode = Math.Max(0, Math.Min(4, tmp));
                } else if (line.StartsWith("ScopeAverageCount=", StringComparison.OrdinalIgnoreCase)) {
                    // The initial 1 is overwritten by TryParse. On failure the field is untouched;
                    // on success only 1, 2, 4 or 8 survive, so 3 becomes 1.
                    int tmp = 1; if (int.TryParse(line.Substring(18), out tmp)) scopeAverageCount = (tmp == 1 || tmp == 2 || tmp == 4 || tmp == 8) ? tmp : 1;
                } else if (line.StartsWith("ScopePeakHold=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(14), out tmp)) scopePeakHold = tmp != 0;
                } else if (line.StartsWith("TxTimeoutSeconds=", StringComparison.OrdinalIgnoreCase)) {
                    // Only the listed timeouts are accepted; any other number, such as 45, falls
                    // back to 0.
                    int tmp = 0; if (int.TryParse(line.Substring(17), out tmp)) txTimeoutSeconds = (tmp == 0 || tmp == 30 || tmp == 60 || tmp == 120 || tmp == 180) ? tmp : 0;
                } else if (line.StartsWith("ThemeAccentArgb=", StringComparison.OrdinalIgnoreCase)) {
                    // Alpha is forced to 255, so a stored 65280 (alpha 0) loads as opaque pure
                    // green rather than an invisible colour.
                    int tmp; if (int.TryParse(line.Substring(16), out tmp)) { Color rawC = Color.FromArgb(tmp); themeAccent = Color.FromArgb(255, rawC.R, rawC.G, rawC.B); }
                } else if (line.StartsWith("FrequencyColorArgb=", StringComparison.OrdinalIgnoreCase)) {
                    int tmp; if (int.TryParse(line.Substring(19), out tmp)) { Color rawC = Color.FromArgb(tmp); frequencyColor = Color.FromArgb(255, rawC.R, rawC.G, rawC.B); }
                } else if (line.StartsWith("VoicePreset1=", StringComparison.OrdinalIgnoreCase)) {
                    // Preset text is kept verbatim after the whole-line trim; only slots 1 to 3
                    // are read.
                    voicePresets[1] = line.Substring(13);
                } else if (line.StartsWith("VoicePreset2=", StringComparison.OrdinalIgnoreCase)) {
                    voicePresets[2] = line.Substring(13);
                } else if (line.StartsWith("VoicePreset3=", StringComparison.OrdinalIgnoreCase)) {
                    voicePresets[3] = line.Substring(13);
                } else if (line.StartsWith("ActivityFilter=", StringComparison.OrdinalIgnoreCase)) {
                    // The band-independent ActivityFilter key sets every band in bandOrder to the
                    // same clamped 4–50 value. Per-band keys later in the file then override
                    // individual bands.
                    int tmp; if (int.TryParse(line.Substring(15), out tmp)) { tmp = Math.Max(4, Math.Min(50, tmp)); foreach (string bk in bandOrder) { activityMargins[bk] = tmp; } }
                } else {
                    // Band-scoped settings must not be clamped to another band.
                    foreach (string bk in bandOrder) {
                        // The loop stops at the first band whose prefix matches, whether or not
                        // the value parses. An unparsable value therefore drops the line instead
                        // of trying other bands.
                        string af = "ActivityFilter" + bk + "=";
                        string lf = "LastFreq" + bk + "=";
                        string lm = "LastMode" + bk + "=";
                        BandProfile bp = GetBand(bk);
                        if (line.StartsWith(af, StringComparison.OrdinalIgnoreCase)) {
                            int tmp; if (!int.TryParse(line.Substring(af.Length), out tmp)) break;
                            activityMargins[bk] = Math.Max(4, Math.Min(50, tmp));
                            break;
                        }
                        if (line.StartsWith(lf, StringComparison.OrdinalIgnoreCase)) {
                            long tmpL; if (!long.TryParse(line.Substring(lf.Length), out tmpL)) break;
                            // A frequency outside the band's LowHz..HighHz is discarded, and the
                            // band keeps its existing lastFreqs entry.
                            if (tmpL < bp.LowHz || tmpL > bp.HighHz) break;
                            lastFreqs[bk] = tmpL;
                            break;
                        }
                        if (line.StartsWith(lm, StringComparison.OrdinalIgnoreCase)) {
                            int tmp; if (!int.TryParse(line.Substring(lm.Length), out tmp)) break;
                            // The mode number is stored as parsed, with no range check.
                            lastModes[bk] = tmp;
                            break;
                        }
                    }
                }
            }
            // After loading, the working margin comes from the 11M entry, not from activeBand's
            // entry.
            activityMargin = activityMargins["11M"];
            // Device preferences are pushed only when audioEngine already exists.
            if (audioEngine != null) audioEngine.SetAudioDevicePreferences(qsoRecordingDevice, qsoPlaybackDevice);
        } catch {}
    }

    /// <summary>
    /// Live values are folded into the per-band dictionaries first, so the file reflects the
    /// current band's margin, frequency and mode. The text is built completely before one
    /// WriteAllText call, so an exception while building writes nothing. Every error is swallowed.
    /// </summary>
    private void SaveSettings() {
        try {
            StoreActivityMarginForBand();
            RememberCurrentBandState();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Language=" + (englishUi ? "EN" : "NL"));
            // A selected COM port in the combo box overrides the remembered preferredCom before it
            // is written.
            if (cmbCom != null && cmbCom.SelectedItem != null) preferredCom = cmbCom.SelectedItem.ToString();
            sb.AppendLine("LastCom=" + preferredCom);
            sb.AppendLine("RadioModel=" + selectedRadioModel);
            sb.AppendLine("QsoRecordingFolder=" + qsoRecordingFolder);
            sb.AppendLine("QsoRecordingDevice=" + qsoRecordingDevice);
            sb.AppendLine("QsoPlaybackDevice=" + qsoPlaybackDevice);
            sb.AppendLine("QsoAutoNormalize=" + (qsoAutoNormalize ? "1" : "0"));
            sb.AppendLine("PhoneRemoteEnabled=" + (phoneRemoteEnabled ? "1" : "0"));
            sb.AppendLine("PhoneRemotePin=" + phoneRemotePin);
            sb.AppendLine("ExternalAppsEnabled=" + (catBrokerEnabled ? "1" : "0"));
            // Numbers are formatted with the invariant culture so the file does not depend on the
            // machine's regional number format.
            sb.AppendLine("ExternalAppsPort=" + catBrokerPort.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("ExternalAppsAllowTx=" + (catBrokerAllowTx ? "1" : "0"));
            sb.AppendLine("RogerDelayMs=" + autoRogerDelayMs.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("SmartScanFrom=" + smartScanStart.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("SmartScanTo=" + smartScanEnd.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("SmartScanActiveOnly=" + (smartScanActiveOnly ? "1" : "0"));
            sb.AppendLine("SmartScanDwellMs=" + smartScanDwellMs.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("UsbRogerEnabled=" + (usbRogerEnabled ? "1" : "0"));
            sb.AppendLine("UsbRogerFile=" + usbRogerFile);
            sb.AppendLine("UsbRogerOutput=" + usbRogerOutput);
            sb.AppendLine("UsbRogerVolume=" + usbRogerVolume.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("UsbRogerGapMs=" + usbRogerGapMs.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("UsbRogerTailMs=" + usbRogerTailMs.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("BandActivityHighlight=" + (activityHighlightEnabled ? "1" : "0"));
            sb.AppendLine("ScreenLayoutMode=" + screenLayoutMode.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("DisplayZoomPercent=" + preferredDisplayZoom.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("MeterStyle=" + meterStyle.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("ScopeVisualStyle=" + scopeVisualStyle.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("VfoStepIndex=" + vfoStepIndex.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("SpectrumViewMode=" + spectrumViewMode.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("WaterfallSpeedMode=" + waterfallSpeedMode.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("WaterfallLevel=" + waterfallLevel.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("WaterfallColorMode=" + waterfallColorMode.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("ScopeAverageCount=" + scopeAverageCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("ScopePeakHold=" + (scopePeakHold ? "1" : "0"));
            sb.AppendLine("TxTimeoutSeconds=" + txTimeoutSeconds.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("ThemeAccentArgb=" + themeAccent.ToArgb().ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("FrequencyColorArgb=" + frequencyColor.ToArgb().ToString(CultureInfo.InvariantCulture));
            // Blank presets are omitted, so on reload that slot keeps its initial value.
            if (!string.IsNullOrWhiteSpace(voicePresets[1])) sb.AppendLine("VoicePreset1=" + voicePresets[1]);
            if (!string.IsNullOrWhiteSpace(voicePresets[2])) sb.AppendLine("VoicePreset2=" + voicePresets[2]);
            if (!string.IsNullOrWhiteSpace(voicePresets[3])) sb.AppendLine("VoicePreset3=" + voicePresets[3]);
            // The generic filter key is written with the 11M value and before the per-band keys.
            // On reload it sets every band, and then each per-band line overrides it.
            sb.AppendLine("ActivityFilter=" + activityMargins["11M"].ToString(CultureInfo.InvariantCulture));
            bool lockTaken = false;
            try {
                // Enter with ref lockTaken lets the finally block release the lock only if it was
                // actually acquired. The same lock guards lastFreqs/lastModes in
                // RememberCurrentBandState, ActiveBandDefaultMode and ActiveBandLastFrequency.
                Monitor.Enter(radioStateLock, ref lockTaken);
                foreach (string bk in bandOrder) {
                    sb.AppendLine("ActivityFilter" + bk + "=" + activityMargins[bk].ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine("LastFreq" + bk + "=" + lastFreqs[bk].ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine("LastMode" + bk + "=" + lastModes[bk].ToString(CultureInfo.InvariantCulture));
                }
            } finally {
                if (lockTaken) Monitor.Exit(radioStateLock);
            }
            // WriteAllText replaces the whole file, so the removal of an omitted key such as a
            // blank preset persists.
            File.WriteAllText(SettingsFilePath(), sb.ToString());
        } catch {}
    }

    /// <summary>
    /// activityMargin is the working value; these two helpers copy it to and from activeBand's slot
    /// in activityMargins.
    /// </summary>
    private void StoreActivityMarginForBand() { activityMargins[activeBand] = activityMargin; }
    private void LoadActivityMarginForBand() { activityMargin = activityMargins[activeBand]; }
    /// <summary>
    /// The label reads like "ACT 11M  12", showing the band key and the margin. The toggle button
    /// is refreshed too, so both show the same state.
    /// </summary>
    private void UpdateActivityFilterLabel() {
        if (lblActivityFilter != null)
            lblActivityFilter.Text = "ACT " + activeBand + "  " + activityMargin.ToString(CultureInfo.InvariantCulture);
        UpdateActivityToggleButton();
    }

    /// <summary>
    /// The null check lets this run before the button exists.
    /// </summary>
    private void UpdateActivityToggleButton() {
        if (btnActivityToggle == null) return;
        btnActivityToggle.Text = activityHighlightEnabled ? "ACT ON" : "ACT OFF";
        btnActivityToggle.BackColor = activityHighlightEnabled ? Color.FromArgb(5, 42, 19) : Color.FromArgb(28, 20, 20);
        btnActivityToggle.ForeColor = activityHighlightEnabled ? Color.FromArgb(150, 255, 180) : Color.FromArgb(205, 145, 145);
        btnActivityToggle.FlatAppearance.BorderColor = activityHighlightEnabled ? Color.FromArgb(45, 210, 95) : Color.FromArgb(110, 65, 65);
    }

    /// <summary>
    /// The new state is saved immediately, then the button and status text are refreshed.
    /// </summary>
    private void ToggleActivityHighlight() {
        activityHighlightEnabled = !activityHighlightEnabled;
        SaveSettings();
        UpdateActivityToggleButton();
        statusText = activityHighlightEnabled ? L("BAND ACTIVITEIT • AAN", "BAND ACTIVITY • ON") : L("BAND ACTIVITEIT • UIT", "BAND ACTIVITY • OFF");
        RefreshUi();
    }

    private void ChangeActivityFilter(int delta) {
        // The margin is clamped to 4–50. If clamping leaves it unchanged (for example at 50 with
        // delta +1), nothing is stored, cleared or saved.
        int before = activityMargin; activityMargin = Math.Max(4, Math.Min(50, activityMargin + delta)); if (activityMargin == before) return;
        // The new margin is stored for the active band, and all activity timers and levels are
        // reset before saving.
        StoreActivityMarginForBand(); ClearActivityState(); SaveSettings(); UpdateActivityFilterLabel();
    }

    private void ClearActivityState() {
        // Slots 1 to 40 are reset; index 0 is not touched. The separate free-tuning activity state
        // is reset as well.
        for (int i = 1; i <= 40; i++) { activeUntil[i] = DateTime.MinValue; activeLevel[i] = 0; }
        freeActiveUntil = DateTime.MinValue; freeActiveLevel = 0;
    }

    /// <summary>
    /// A span of 1 MHz or less is one page; otherwise pages are rounded up. For example,
    /// 28,000,000–29,700,000 Hz spans 1.7 MHz, which gives 2 pages, and an exact 2 MHz span also
    /// gives 2 pages.
    /// </summary>
    private int BandPageCount(string bandKey) {
        BandProfile p = GetBand(bandKey);
        long span = p.HighHz - p.LowHz;
        if (span <= 1000000L) return 1;
        return (int)Math.Ceiling(span / 1000000.0);
    }

    private long BandPageLow(BandProfile p, int page) {
        // The page is clamped into 0..count-1. In the 28.0–29.7 MHz example, page 1 starts at
        // 29,000,000.
        int count = BandPageCount(p.Key); page = Math.Max(0, Math.Min(count - 1, page));
        return p.LowHz + (long)page * 1000000L;
    }

    private long BandPageHigh(BandProfile p, int page) {
        // The top is capped at HighHz, so page 1 in that example ends at 29,700,000, not
        // 30,000,000. Adjacent pages share their boundary frequency.
        return Math.Min(p.HighHz, BandPageLow(p, page) + 1000000L);
    }

    private int PageForFrequency(BandProfile p, long hz) {
        // Single-page bands always map to page 0.
        int count = BandPageCount(p.Key); if (count <= 1) return 0;
        if (hz <= p.LowHz) return 0;
        // A boundary frequency belongs to the upper page: 29,000,000 gives page 1. For an exact 2
        // MHz band, HighHz computes page 2 and is clamped to page 1.
        int page = (int)((hz - p.LowHz) / 1000000L); return Math.Max(0, Math.Min(count - 1, page));
    }

    /// <summary>
    /// Both limits are those of the current page (activeBandPage), not of the whole band.
    /// </summary>
    private long ActiveBandLow() { BandProfile p = GetBand(activeBand); return BandPageLow(p, activeBandPage); }
    private long ActiveBandHigh() { BandProfile p = GetBand(activeBand); return BandPageHigh(p, activeBandPage); }
    private int ActiveBandDefaultMode() {
        bool st = false;
        // The read of lastModes is taken under radioStateLock, like every per-band read and write
        // in this class.
        try { Monitor.Enter(radioStateLock, ref st); return lastModes[activeBand]; }
        finally { if (st) Monitor.Exit(radioStateLock); }
    }

    private long ActiveBandLastFrequency() {
        bool st = false;
        try { Monitor.Enter(radioStateLock, ref st); return lastFreqs[activeBand]; }
        finally { if (st) Monitor.Exit(radioStateLock); }
    }

    private void RememberCurrentBandState() {
        // currentFreq and currentMode are copied once, so the range check and the store use the
        // same values.
        long f = currentFreq; int m = currentMode;
        // A non-positive frequency, or one outside the active band, is not remembered. A negative
        // mode keeps the previously stored mode.
        if (f <= 0) return;
        string bands = activeBand;
        BandProfile p = GetBand(bands);
        if (f < p.LowHz || f > p.HighHz) return;
        bool st = false;
        try {
            Monitor.Enter(radioStateLock, ref st);
            lastFreqs[bands] = f;
            if (m >= 0) lastModes[bands] = m;
        } finally { if (st) Monitor.Exit(radioStateLock); }
    }

    /// <summary>
    /// The back and panel colours are fixed; CCyan and CMuted follow SilverShadowTheme.
    /// </summary>
    private Color CBack { get { return Color.FromArgb(4, 4, 4); } }
    private Color CPanel { get { return Color.FromArgb(12, 10, 8); } }
    private Color CCyan { get { return SilverShadowTheme.AccentLight; } }
    private Color CGreen { get { return Color.FromArgb(35, 225, 120); } }
    private Color CRed { get { return Color.FromArgb(235, 65, 70); } }
    private Color CMuted { get { return SilverShadowTheme.Muted; } }

    /// <summary>
    /// Returns the English text when englishUi is set, otherwise the Dutch text.
    /// </summary>
    private string L(string nl, string en) { return englishUi ? en : nl; }

    /// <summary>
    /// Either language's version of a known string is mapped to the current language, and any other
    /// text is returned unchanged. This lets ApplyLanguageRecursive pass over every control's text.
    /// </summary>
    private string LocalizeStaticText(string value) {
        if (string.IsNullOrEmpty(value)) return value;
        if (value == "AUTO ROGER / STEMGEHEUGEN" || value == "AUTO ROGER / VOICE MEMORY")
            return L("AUTO ROGER / STEMGEHEUGEN", "AUTO ROGER / VOICE MEMORY");
        if (value == "Tik op een frequentievak • groen = activiteit • tik groen = spring naar de sterkste piek." || value == "Click a frequency box • green = activity • click green = jump to the strongest peak.")
            return L("Tik op een frequentievak • groen = activiteit • tik groen = spring naar de sterkste piek.", "Click a frequency box • green = activity • click green = jump to the strongest peak.");
        if (value == "Groen = RF-actief  •  Cyaan = huidige freq.  •  Rood = selectie + signaal" || value == "Green = RF active  •  Cyan = current freq.  •  Red = selection + signal")
            return L("Groen = RF-actief  •  Cyaan = huidige freq.  •  Rood = selectie + signaal", "Green = RF active  •  Cyan = current freq.  •  Red = selection + signal");
        if (value == "RADIOVERBINDING" || value == "RADIO CONNECTION") return L("RADIOVERBINDING", "RADIO CONNECTION");
        if (value == "Microfoon blijft rechtstreeks op de radio • Silver Shadow regelt alleen de interne Icom DSP via CI-V" || value == "Microphone stays connected directly to the radio • Silver Shadow only controls the internal Icom DSP via CI-V")
            return L("Microfoon blijft rechtstreeks op de radio • Silver Shadow regelt alleen de interne Icom DSP via CI-V", "Microphone stays connected directly to the radio • Silver Shadow only controls the internal Icom DSP via CI-V");
        if (value == "Icom EQ: echte BASS + TREBLE per SSB / AM / FM" || value == "Icom EQ: true BASS + TREBLE per SSB / AM / FM")
            return L("Icom EQ: echte BASS + TREBLE per SSB / AM / FM", "Icom EQ: true BASS + TREBLE per SSB / AM / FM");
        return value;
    }

    private void ApplyLanguageRecursive(Control root) {
        if (root == null) return;
        // This walks the control tree depth-first and rewrites each control's Text through
        // LocalizeStaticText.
        foreach (Control c in root.Controls) { c.Text = LocalizeStaticText(c.Text); if (c.HasChildren) ApplyLanguageRecursive(c); }
    }

    /// <summary>
    /// Static texts are translated first, then the Update* methods set the texts they manage.
    /// Passing save=false switches the language without writing the settings file.
    /// </summary>
    private void ApplyLanguageUi(bool save) {
        this.Text = SilverShadowLicense.MainWindowTitle;
        UpdatePhoneRemoteButton(); ApplyLanguageRecursive(this);
        if (voiceAudioForm != null && !voiceAudioForm.IsDisposed) ApplyLanguageRecursive(voiceAudioForm);
        UpdateBandUi(); UpdateAutoButton(); UpdateUsbRogerButton(); UpdateSpectrumControls(); UpdateToolsMenuText(); UpdateThemeButtonText(); UpdateVfoStepButton();
        if (voiceAudioForm != null && !voiceAudioForm.IsDisposed) RefreshVoiceAudioLab();
        RefreshUi(); if (save) SaveSettings();
    }

    /// <summary>
    /// The returned tile is not added to any container, so the caller must place it. Each tile gets
    /// its own Font instance.
    /// </summary>
    private PillButton MakeHudTile(string value, Point location, Size size, Color fore) {
        return new PillButton() { Text = value, Location = location, Size = size, BackColor = Color.FromArgb(18, 13, 9), ForeColor = fore, Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(98, 64, 30) }, CornerRadius = 7, TabStop = false, Cursor = Cursors.Default };
    }
}
