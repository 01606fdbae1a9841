/*
 * Builds the form's grouped Tools menu and keeps its labels, check marks and visibility in step
 * with the form's state. It also opens the external MK2 display, which pulls its data by calling
 * back into GetMk2DisplayState and ToggleMk2FollowVfo. It turns raw meter readings into SWR,
 * forward watts and reflected watts, and gives display names for scope, waterfall and preamp
 * state. The user scope span moves through ToggleMk2FollowVfo or CycleScopeUserSpan into
 * ApplyUserScopeSpan, which sends the radio commands. Menu handlers change fields and then call
 * UpdateToolsMenuText so the menu text matches those fields.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;

public sealed partial class SilverShadowForm : Form {
    /// <summary>
    /// Rebuilds toolsMenu as eight top-level groups in a fixed order. UpdateToolsMenuText renames
    /// those groups by index once it finds at least eight items, so any change to the groups or
    /// their order here must be made in its parentNames arrays too. The parameters are items made
    /// elsewhere that are moved into the groups here.
    /// </summary>
    private void GroupToolsMenu(ToolStripMenuItem pbtCenter, ToolStripMenuItem radioSpeed, ToolStripMenuItem vbw, ToolStripMenuItem testRadio, ToolStripMenuItem capability, ToolStripMenuItem sendReport, ToolStripMenuItem diagnostics, ToolStripMenuItem restartScope, ToolStripMenuItem scan, ToolStripMenuItem stopScan, ToolStripMenuItem soundStudio, ToolStripMenuItem oldRoger) {
        // Clearing first makes the eight groups added at the end the only top-level items.
        toolsMenu.Items.Clear();
        var radioGroup = new ToolStripMenuItem(L("RADIO & VERBINDING", "RADIO & CONNECTION"));
        radioGroup.DropDownItems.AddRange(new ToolStripItem[] { miTuner, miTuneStart, miTxTimeout, testRadio, miRecommendedRadioSetup, miExternalApps, miVhfRepeater, miPhoneRemote });
        var receiveGroup = new ToolStripMenuItem(L("ONTVANGST & RF", "RECEIVE & RF"));
        receiveGroup.DropDownItems.AddRange(new ToolStripItem[] { miNr, miNotch, miPreamp, miAutoSql });
        var spectrumGroup = new ToolStripMenuItem(L("SPECTRUM & WEERGAVE", "SPECTRUM & DISPLAYS"));
        spectrumGroup.DropDownItems.AddRange(new ToolStripItem[] { miMeterStyle, miScopeStyle, miAvg, miPeak, miScopeHold, pbtCenter, radioSpeed, vbw, miMk2ExternalDisplay, restartScope });
        var scannerGroup = new ToolStripMenuItem(L("SCANNER & KANALEN", "SCANNER & CHANNELS"));
        scannerGroup.DropDownItems.AddRange(new ToolStripItem[] { scan, stopScan });
        var audioGroup = new ToolStripMenuItem(L("AUDIO & OPNAMES", "AUDIO & RECORDINGS"));
        soundStudio.Text = L("AUDIO-INSTELLINGEN...", "AUDIO SETTINGS...");
        audioGroup.DropDownItems.Add(soundStudio);
        // oldRoger is disposed and added to no group, so it no longer shows in the menu.
        oldRoger.Dispose();
        var diagGroup = new ToolStripMenuItem(L("DIAGNOSE & TESTS", "DIAGNOSTICS & TESTS"));
        diagGroup.DropDownItems.AddRange(new ToolStripItem[] { capability, sendReport, diagnostics, miCivRecorder, miCivReplay });
        var generalGroup = new ToolStripMenuItem(L("ALGEMENE INSTELLINGEN", "GENERAL SETTINGS"));
        var languageMenu = new ToolStripMenuItem("TAAL / LANGUAGE");
        // These items are kept in fields so UpdateToolsMenuText can check the active one. Each
        // click sets englishUi before calling ApplyLanguageUi(true).
        miLanguageDutch = new ToolStripMenuItem("Nederlands");
        miLanguageEnglish = new ToolStripMenuItem("English");
        miLanguageDutch.Click += delegate { englishUi = false; ApplyLanguageUi(true); };
        miLanguageEnglish.Click += delegate { englishUi = true; ApplyLanguageUi(true); };
        languageMenu.DropDownItems.Add(miLanguageDutch);
        languageMenu.DropDownItems.Add(miLanguageEnglish);
        generalGroup.DropDownItems.Add(languageMenu);

        miScreenLayout = new ToolStripMenuItem(L("BEELDSCHERM & INDELING", "SCREEN & LAYOUT"));
        miScreenAuto = new ToolStripMenuItem(L("AUTOMATISCH (AANBEVOLEN)", "AUTOMATIC (RECOMMENDED)"));
        miScreenCompact = new ToolStripMenuItem(L("COMPACT / KLEIN SCHERM", "COMPACT / SMALL SCREEN"));
        miScreenClassic = new ToolStripMenuItem(L("KLASSIEK / SCROLLBAAR", "CLASSIC / SCROLLABLE"));
        // Layout modes are 0 = automatic, 1 = compact, 2 = classic. UpdateToolsMenuText checks the
        // item whose mode equals screenLayoutMode.
        miScreenAuto.Click += delegate { SetScreenLayoutMode(0); };
        miScreenCompact.Click += delegate { SetScreenLayoutMode(1); };
        miScreenClassic.Click += delegate { SetScreenLayoutMode(2); };
        miScreenLayout.DropDownItems.Add(miScreenAuto);
        miScreenLayout.DropDownItems.Add(miScreenCompact);
        miScreenLayout.DropDownItems.Add(miScreenClassic);

        miZoomMenu = new ToolStripMenuItem(L("GROOTTE HELE SCHERM", "WHOLE SCREEN SIZE"));
        miZoomAuto = new ToolStripMenuItem(L("AUTO / WINDOWS (AANBEVOLEN)", "AUTO / WINDOWS (RECOMMENDED)"));
        miZoom85 = new ToolStripMenuItem("85%");
        miZoom90 = new ToolStripMenuItem("90%");
        miZoom100 = new ToolStripMenuItem("100%");
        // Zoom 0 means automatic and the other values are percentages. If preferredDisplayZoom
        // holds any value other than 0, 85, 90 or 100, none of these items is checked.
        miZoomAuto.Click += delegate { SetDisplayZoom(0); };
        miZoom85.Click += delegate { SetDisplayZoom(85); };
        miZoom90.Click += delegate { SetDisplayZoom(90); };
        miZoom100.Click += delegate { SetDisplayZoom(100); };
        miZoomMenu.DropDownItems.AddRange(new ToolStripItem[] { miZoomAuto, miZoom85, miZoom90, miZoom100 });
        // The separator sets the whole-screen size submenu apart, below the three layout choices.
        miScreenLayout.DropDownItems.Add(new ToolStripSeparator());
        miScreenLayout.DropDownItems.Add(miZoomMenu);
        generalGroup.DropDownItems.Add(miScreenLayout);
        var themeMenu = new ToolStripMenuItem(L("HOOFDKLEUR...", "MAIN COLOR..."));
        themeMenu.Click += delegate { ChooseThemeAccent(); };
        generalGroup.DropDownItems.Add(themeMenu);
        generalGroup.DropDownItems.Add(miFreqColor);
        generalGroup.DropDownItems.Add(miWhatsNew);
        var licenseGroup = new ToolStripMenuItem(L("LICENTIE", "LICENSE"));
        licenseGroup.DropDownItems.Add(miLicenseInfo);
        licenseGroup.DropDownItems.Add(miActivateLicense);
        licenseGroup.DropDownItems.Add(miDeactivateLicense);

        // This order must match the index-based renaming in UpdateToolsMenuText.
        toolsMenu.Items.AddRange(new ToolStripItem[] { radioGroup, receiveGroup, spectrumGroup, scannerGroup, audioGroup, diagGroup, generalGroup, licenseGroup });
    }

    /// <summary>
    /// Keeps a single external display window. If one is open it is restored from minimized and
    /// brought forward. Otherwise a new one is made with the snapshot callback and the follow-VFO
    /// toggle.
    /// </summary>
    private void OpenMk2ExternalDisplay() {
        if (mk2ExternalDisplay != null && !mk2ExternalDisplay.IsDisposed) {
            if (mk2ExternalDisplay.WindowState == FormWindowState.Minimized) mk2ExternalDisplay.WindowState = FormWindowState.Normal;
            mk2ExternalDisplay.Activate();
            return;
        }
        mk2ExternalDisplay = new Mk2ExternalDisplayForm(GetMk2DisplayState, ToggleMk2FollowVfo);
        // Clearing the field on close means the next call opens a fresh window. The IsDisposed
        // check also catches a form that was closed some other way.
        mk2ExternalDisplay.FormClosed += delegate { mk2ExternalDisplay = null; };
        mk2ExternalDisplay.Show(this);
    }

    /// <summary>
    /// Follow VFO means a positive user span centred on the current frequency. It is refused with
    /// an information box, and nothing changes, unless a radio is connected (not in replay), the
    /// profile has DirectScope, quiet mode is off, the radio is not transmitting and no capability
    /// scan is running.
    /// </summary>
    private void ToggleMk2FollowVfo() {
        if (!connected || replayMode || activeRadioProfile == null || !activeRadioProfile.DirectScope || radioMenuQuietMode || lastTx == 1 || capabilityScanRunning) {
            MessageBox.Show(this, "FOLLOW VFO is beschikbaar met een verbonden radio en tijdens RX, zolang het radiomenu of de capability-scan niet actief is.", "Silver Shadow / MK2", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Any positive span counts as on, including one chosen through CycleScopeUserSpan, so the
        // toggle then returns to 0 (band view). From 0 it sets 250000 Hz, which ApplyUserScopeSpan
        // treats as ±250 kHz around currentFreq.
        if (scopeUserSpanHz <= 0) {
            scopeUserSpanHz = 250000;
            ApplyUserScopeSpan();
            AddDiagLog("MK2", "FOLLOW VFO ON • CENTER +/-250 kHz");
        } else {
            scopeUserSpanHz = 0;
            ApplyUserScopeSpan();
            AddDiagLog("MK2", "FOLLOW VFO OFF • original selected BAND/FIXED");
        }
        UpdateSpectrumControls();
    }

    /// <summary>
    /// Builds a new snapshot on every call for the external display. When IsIc7610Profile() holds
    /// and the main-receiver values are set (frequency &gt; 0, mode &gt;= 0), those values are
    /// used; otherwise it uses currentFreq, currentMode and currentFilter. A connected radio and
    /// replay mode both count as connected.
    /// </summary>
    private Mk2DisplayState GetMk2DisplayState() {
        var state = new Mk2DisplayState();
        state.Connected = connected || replayMode;
        state.Model = RadioModelName;
        state.FrequencyHz = IsIc7610Profile() && ic7610MainFreq > 0 ? ic7610MainFreq : currentFreq;
        state.Mode = ModeName(IsIc7610Profile() && ic7610MainMode >= 0 ? ic7610MainMode : currentMode);
        state.Filter = IsIc7610Profile() && ic7610MainMode >= 0 ? ic7610MainFilter : currentFilter;
        state.Tx = lastTx == 1;
        state.SMRaw = sRaw;
        state.PowerRaw = pwrRaw;
        // Without a profile it falls back to 213 for full-power raw, the same default PowerWatts
        // uses, and to 160 for the scope amplitude maximum.
        state.PowerFullRaw = activeRadioProfile != null ? activeRadioProfile.PowerFullRaw : 213;
        // agcMode 0 to 3 map to the four labels, and any other value gives an empty string.
        // preampMode 1 gives "P.AMP1"; zero or a negative value gives an empty string.
        state.Agc = agcMode == 1 ? "AGC-F" : agcMode == 2 ? "AGC-M" : agcMode == 3 ? "AGC-S" : agcMode == 0 ? "AGC OFF" : "";
        state.Preamp = preampMode > 0 ? ("P.AMP" + preampMode.ToString(CultureInfo.InvariantCulture)) : "";
        state.Comp = compOn == 1;
        state.AutoNotch = autoNotchOn == 1;
        state.NoiseBlanker = nbOn == 1;
        state.ScopeSupported = activeRadioProfile != null && activeRadioProfile.DirectScope;
        state.ScopeHold = scopeDisplayHold;
        // Live during TX only if a TX start time is recorded, the last sweep came at or after it,
        // and that sweep is under 2 s old. Example: TX starts at 10:00:00, a sweep arrives at
        // 10:00:01.5 and it is now 10:00:03, so the age is 1.5 s and the flag is true.
        state.TxScopeLive = state.Tx && txStartedAt != DateTime.MinValue && bridgeLastSweep >= txStartedAt && (DateTime.UtcNow - bridgeLastSweep).TotalSeconds < 2;
        state.ScopeCenter = scopeUserSpanHz > 0 || scopeCenterFallback;
        state.FollowsVfo = scopeUserSpanHz > 0;
        state.ScopeLowHz = udpScopeLowHz;
        state.ScopeHighHz = udpScopeHighHz;
        state.ScopeMax = activeRadioProfile != null && activeRadioProfile.ScopeAmplitudeMax > 0 ? activeRadioProfile.ScopeAmplitudeMax : 160;
        state.ScopeSweepTicks = bridgeLastSweep.Ticks;
        // Needs a known frequency and a non-empty range. Example: a range of 14,000,000 to
        // 14,350,000 Hz with the VFO at 14,400,000 Hz gives true.
        state.VfoOutsideScope = state.FrequencyHz > 0 && state.ScopeHighHz > state.ScopeLowHz && (state.FrequencyHz < state.ScopeLowHz || state.FrequencyHz > state.ScopeHighHz);
        // Samples are attached only for a supported, connected scope whose buffer has more than 8
        // entries, whose range is valid and which ScopeMatchesCurrentView accepts. ScopeRecent
        // also needs a sweep under 3 s old, and the VFO inside the range unless the scope is
        // centred.
        if (state.Connected && state.ScopeSupported && latestScope != null && latestScope.Length > 8 && state.ScopeHighHz > state.ScopeLowHz && ScopeMatchesCurrentView(state.ScopeLowHz, state.ScopeHighHz)) {
            state.Samples = latestScope;
            state.ScopeRecent = (DateTime.UtcNow - bridgeLastSweep).TotalSeconds < 3 && (!state.VfoOutsideScope || state.ScopeCenter);
        }
        return state;
    }

    private void ShowWhatsNew() {
        string message = englishUi
            ? "Silver Shadow v0.29.82 - What's New\r\n\r\n• Responsive main window: the entire interface adapts to the available Windows window size.\r\n• Improved screen-width utilisation on compact and large displays.\r\n• Compact S, PWR, SWR and ALC meters when screen height is limited.\r\n• Screen & Layout preferences under Tools > General Settings.\r\n• Adjusted VFO mouse-wheel routing to prevent the parent window scrolling.\r\n\r\nAll regular v0.29.81 radio features remain available."
            : "Silver Shadow v0.29.82 - Wat is nieuw\r\n\r\n• Schaalbaar hoofdscherm: de hele interface past zich aan de beschikbare vensterruimte aan.\r\n• Betere benutting van de schermbreedte op kleine en grote monitoren.\r\n• Compacte S-, PWR-, SWR- en ALC-meters bij beperkte schermhoogte.\r\n• Beeldscherm & indeling onder Tools > Algemene instellingen.\r\n• Aangepaste VFO-muiswielafhandeling zodat het bovenliggende venster niet meescrolt.\r\n\r\nDe bestaande openbare functies uit v0.29.81 blijven behouden.";
        MessageBox.Show(message, L("Silver Shadow • Wat is nieuw", "Silver Shadow • What's New"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The byte value is captured in the click closure and sent with setting 0x1A only while
    /// connected. The status text changes either way. ApplyUserScopeSpan sends the same setting
    /// with 0x00.
    /// </summary>
    private void AddScopeSpeedMenuItem(ToolStripMenuItem parent, string label, byte value) {
        ToolStripMenuItem item = new ToolStripMenuItem(label);
        item.Click += delegate {
            if (connected) {
                SendScopeMainSetting(0x1A, value);
            }
            statusText = "RADIO SCOPE SPEED • " + label;
        };
        parent.DropDownItems.Add(item);
    }

    /// <summary>
    /// Walks the menu tree depth-first, giving every menu item that has children the dark dropdown
    /// colours and the shared renderer. Separators and leaf items are left unchanged. A null
    /// collection or renderer stops the walk.
    /// </summary>
    private void ApplyToolsMenuRenderer(ToolStripItemCollection items, ToolStripRenderer renderer) {
        if (items == null || renderer == null) return;
        foreach (ToolStripItem item in items) {
            ToolStripMenuItem menu = item as ToolStripMenuItem;
            if (menu != null && menu.HasDropDownItems) {
                menu.DropDown.BackColor = Color.FromArgb(11, 18, 24);
                menu.DropDown.ForeColor = Color.FromArgb(210, 225, 228);
                menu.DropDown.Renderer = renderer;
                ApplyToolsMenuRenderer(menu.DropDownItems, renderer);
            }
        }
    }

    /// <summary>
    /// A negative mode means unknown. Values above 2 show the same "--".
    /// </summary>
    private string PreampModeName() {
        if (preampMode < 0) return "--";
        if (preampMode == 0) return "OFF";
        if (preampMode == 1) return "P.AMP1";
        if (preampMode == 2) return "P.AMP2";
        return "--";
    }

    /// <summary>
    /// Clamps the request to 0 to 2, so 5 becomes 2 and -1 becomes 0. It writes the setting,
    /// updates preampMode and the menu at once, then on a pool thread waits 80 ms and queues a read
    /// of the same 16 02 setting. The read checks connected again because the link may drop during
    /// the wait.
    /// </summary>
    private void SetPreampMode(int mode) {
        if (!connected) return;
        mode = Math.Max(0, Math.Min(2, mode));
        // ICOM 16 02 = Preamp, values 00/01/02 = OFF/P.AMP1/P.AMP2.
        SendCiv(new byte[] {0x16, 0x02, (byte)mode});
        preampMode = mode;
        statusText = "P.AMP • " + PreampModeName();
        UpdateToolsMenuText();
        ThreadPool.QueueUserWorkItem(delegate {
            Thread.Sleep(80);
            if (connected) QueueCivQuery(new byte[] {0x16, 0x02}, "READ-16-02");
        });
    }

    /// <summary>
    /// Refreshes every Tools label and check mark from the current fields and can be called any
    /// number of times. Each item is null-checked so this can run before GroupToolsMenu has built
    /// them. Inside the miScreenAuto block, the compact, classic and zoom items are assumed to
    /// exist alongside it.
    /// </summary>
    private void UpdateToolsMenuText() {
        if (miLanguageDutch != null) miLanguageDutch.Checked = !englishUi;
        if (miLanguageEnglish != null) miLanguageEnglish.Checked = englishUi;
        if (miScreenAuto != null) {
            miScreenAuto.Checked = screenLayoutMode == 0;
            miScreenCompact.Checked = screenLayoutMode == 1;
            miScreenClassic.Checked = screenLayoutMode == 2;
            miScreenAuto.Text = L("AUTOMATISCH (AANBEVOLEN)", "AUTOMATIC (RECOMMENDED)");
            miScreenCompact.Text = L("COMPACT / KLEIN SCHERM", "COMPACT / SMALL SCREEN");
            miScreenClassic.Text = L("KLASSIEK / SCROLLBAAR", "CLASSIC / SCROLLABLE");
            if (miScreenLayout != null) miScreenLayout.Text = L("BEELDSCHERM & INDELING", "SCREEN & LAYOUT");
            if (miZoomMenu != null) {
                miZoomMenu.Text = L("GROOTTE HELE SCHERM", "WHOLE SCREEN SIZE");
                miZoomAuto.Text = L("AUTO / WINDOWS (AANBEVOLEN)", "AUTO / WINDOWS (RECOMMENDED)");
                miZoomAuto.Checked = preferredDisplayZoom == 0;
                miZoom85.Checked = preferredDisplayZoom == 85;
                miZoom90.Checked = preferredDisplayZoom == 90;
                miZoom100.Checked = preferredDisplayZoom == 100;
            }
        }
        // Renames the top-level groups by position, which relies on the order GroupToolsMenu adds
        // them.
        if (toolsMenu != null && toolsMenu.Items.Count >= 8) {
            string[] parentNames = englishUi
                ? new[] { "RADIO & CONNECTION", "RECEIVE & RF", "SPECTRUM & DISPLAYS", "SCANNER & CHANNELS", "AUDIO & RECORDINGS", "DIAGNOSTICS & TESTS", "GENERAL SETTINGS", "LICENSE" }
                : new[] { "RADIO & VERBINDING", "ONTVANGST & RF", "SPECTRUM & WEERGAVE", "SCANNER & KANALEN", "AUDIO & OPNAMES", "DIAGNOSE & TESTS", "ALGEMENE INSTELLINGEN", "LICENTIE" };
            for (int i = 0; i < parentNames.Length; i++) toolsMenu.Items[i].Text = parentNames[i];
        }
        if (miNr != null) miNr.Text = "NR • " + OnOffName(nrOn);
        if (miNotch != null) miNotch.Text = "AUTO NOTCH • " + OnOffName(autoNotchOn);
        if (miPreamp != null) {
            miPreamp.Text = "P.AMP • " + PreampModeName();
            // Assumes the first three preamp subitems are menu items for OFF, P.AMP1 and P.AMP2,
            // in that order. The casts throw if another item type sits there.
            if (miPreamp.DropDownItems.Count >= 3) {
                ((ToolStripMenuItem)miPreamp.DropDownItems[0]).Checked = preampMode == 0;
                ((ToolStripMenuItem)miPreamp.DropDownItems[1]).Checked = preampMode == 1;
                ((ToolStripMenuItem)miPreamp.DropDownItems[2]).Checked = preampMode == 2;
            }
        }
        if (miTuner != null) miTuner.Text = "TUNER • " + OnOffName(tunerOn);
        if (miTuneStart != null) miTuneStart.Text = "TUNE • START";
        if (miAvg != null) miAvg.Text = "SCOPE AVG • " + scopeAverageCount.ToString() + "x";
        if (miPeak != null) miPeak.Text = "PEAK HOLD • " + (scopePeakHold ? "ON" : "OFF");
        if (miScopeHold != null) miScopeHold.Text = "SCOPE HOLD • " + (scopeDisplayHold ? "ON" : "OFF");
        if (miRadioMenuQuiet != null) {
            miRadioMenuQuiet.Text = radioMenuQuietMode ? L("RADIO MENU / FRONT PANEL • QUIET AAN", "RADIO MENU / FRONT PANEL • QUIET ON") : L("RADIO MENU / FRONT PANEL • QUIET UIT", "RADIO MENU / FRONT PANEL • QUIET OFF");
            miRadioMenuQuiet.Checked = radioMenuQuietMode;
        }
        if (miAutoSql != null) miAutoSql.Text = "AUTO SQL • " + AutoSqlModeName();
        if (miCivRecorder != null) miCivRecorder.Text = "CI-V RECORDER • " + (civRecorderRunning ? "REC" : "OFF");
        if (miCivReplay != null) miCivReplay.Text = replayMode ? "CI-V REPLAY • " + replaySpeed.ToString("0.0", CultureInfo.InvariantCulture) + "x" : "CI-V REPLAY / RADIO SIM";
        if (miVhfRepeater != null) {
            // Hidden whenever the current band does not support the VHF repeater feature.
            miVhfRepeater.Visible = CurrentBandSupportsVhfRepeater();
            miVhfRepeater.Text = "VHF/UHF • EARLY ACCESS";
        }
        if (miTxTimeout != null) miTxTimeout.Text = txTimeoutSeconds == 0 ? "TX TIMEOUT • OFF" : "TX TIMEOUT • " + txTimeoutSeconds.ToString() + " sec";
        if (miMk2ExternalDisplay != null) miMk2ExternalDisplay.Text = L("EXTERN MK2-DISPLAY...", "EXTERNAL MK2 DISPLAY...");
        UpdatePhoneRemoteButton();
        if (miFreqColor != null) miFreqColor.Text = L("FREQUENTIEKLEUR...", "FREQUENCY COLOR...");
        if (miRecommendedRadioSetup != null) {
            miRecommendedRadioSetup.Text = L("RADIO INSTELLEN VOOR SILVER SHADOW...", "CONFIGURE RADIO FOR SILVER SHADOW...");
            // Enabled only for a connected, verified profile with at least one recommended
            // setting, and while recommendedRadioSetupBusy is 0. CompareExchange with 0 and 0
            // reads the flag atomically without changing it.
            miRecommendedRadioSetup.Enabled = connected && activeRadioProfile != null && activeRadioProfile.Verified && GetRecommendedRadioSettings(RadioModelName).Count > 0 && Interlocked.CompareExchange(ref recommendedRadioSetupBusy, 0, 0) == 0;
        }
        // While the broker runs it shows the port and the client count; Interlocked.Read reads the
        // 64-bit counter atomically.
        if (miExternalApps != null) miExternalApps.Text = "EXTERNAL APPS • " + (catBrokerRunning ? "ON • :" + catBrokerPort.ToString(CultureInfo.InvariantCulture) + " • " + Interlocked.Read(ref catBrokerClients).ToString(CultureInfo.InvariantCulture) : "OFF");
        if (miWhatsNew != null) miWhatsNew.Text = L("WAT IS NIEUW • v0.29.82", "WHAT'S NEW • v0.29.82");
        if (miLicenseInfo != null) miLicenseInfo.Text = L("LICENTIE INFO", "LICENSE INFO");
        if (miActivateLicense != null) {
            miActivateLicense.Text = L("VOLLEDIGE LICENTIE ACTIVEREN", "ACTIVATE FULL LICENSE");
            // Activation shows only during a trial. Deactivation shows only outside a trial and
            // when a non-blank key is stored.
            miActivateLicense.Visible = SilverShadowLicense.IsTrialActive;
        }
        if (miDeactivateLicense != null) {
            miDeactivateLicense.Text = L("LICENTIE DEACTIVEREN", "DEACTIVATE LICENSE");
            miDeactivateLicense.Visible = !SilverShadowLicense.IsTrialActive && !string.IsNullOrWhiteSpace(SilverShadowLicense.CurrentLicenseKey);
        }
    }

    /// <summary>
    /// Piecewise-linear mapping from a raw value clamped to 0 to 255. Raw 0 to 48 gives 1.0 to 1.5,
    /// 48 to 80 gives 1.5 to 2.0, and 80 to 120 gives 2.0 to 3.0. Example: raw 100 gives 2.0 +
    /// 20/40 = 2.5, shown as "2.5". Anything above 120 shows "&gt;3.0".
    /// </summary>
    internal static string SwrDisplay(int raw) {
        raw = Math.Max(0, Math.Min(255, raw));
        if (raw <= 48) {
            double low = 1.0 + ((double)raw / 48.0 * 0.5);
            return low.ToString("0.0", CultureInfo.InvariantCulture);
        }
        if (raw <= 80) {
            double low = 1.5 + ((raw - 48.0) / 32.0 * 0.5);
            return low.ToString("0.0", CultureInfo.InvariantCulture);
        }
        if (raw <= 120) {
            double hi = 2.0 + ((raw - 80.0) / 40.0);
            return hi.ToString("0.0", CultureInfo.InvariantCulture);
        }
        return ">3.0";
    }

    /// <summary>
    /// Uses the same breakpoints as SwrDisplay but caps at 3.0, so ReflectedWatts always gets a
    /// finite number. Any change to the breakpoints must be made in both methods.
    /// </summary>
    private double SwrValue(int raw) {
        raw = Math.Max(0, Math.Min(255, raw));
        if (raw <= 48) return 1.0 + ((double)raw / 48.0 * 0.5);
        if (raw <= 80) return 1.5 + ((raw - 48.0) / 32.0 * 0.5);
        if (raw <= 120) return 2.0 + ((raw - 80.0) / 40.0);
        return 3.0;
    }

    /// <summary>
    /// Two linear segments: half raw maps to 50 W and full raw to 100 W, with defaults of 143 and
    /// 213. Keeping half at least 1 and full above half prevents division by zero. Example with
    /// defaults: raw 178 gives 50 + 35/70 × 50 = 75 W. Raw 255 gives 130 W before it is clamped to
    /// 100.
    /// </summary>
    private int PowerWatts(int raw) {
        raw = Math.Max(0, Math.Min(255, raw));
        int half = activeRadioProfile != null ? Math.Max(1, activeRadioProfile.PowerHalfRaw) : 143;
        int full = activeRadioProfile != null ? Math.Max(half + 1, activeRadioProfile.PowerFullRaw) : 213;
        double w;
        if (raw <= half) w = ((double)raw / (double)half) * 50.0;
        else w = 50.0 + (((double)(raw - half) / (double)(full - half)) * 50.0);
        return (int)Math.Round(Math.Max(0, Math.Min(100, w)));
    }

    /// <summary>
    /// Reflected power is forward power × Γ², where Γ = (SWR − 1)/(SWR + 1). Example: 100 W at SWR
    /// 3.0 gives Γ = 0.5 and 25 W, the ceiling of the clamp. At SWR 2.0, Γ = 1/3 and the result is
    /// 11 W.
    /// </summary>
    private int ReflectedWatts(int forwardRaw, int swrMeterRaw) {
        int fwdW = PowerWatts(forwardRaw);
        double s = SwrValue(swrMeterRaw);
        double gamma = (s - 1.0) / (s + 1.0);
        double refl = fwdW * gamma * gamma;
        return (int)Math.Round(Math.Max(0, Math.Min(25, refl)));
    }

    /// <summary>
    /// Any state not listed here shows as "ERROR".
    /// </summary>
    private string ScopeStateName() {
        if (directScopeState == DirectScopeState.Off) return "OFF";
        if (directScopeState == DirectScopeState.Configure) return "CONFIGURE";
        if (directScopeState == DirectScopeState.Waiting) return "WAITING";
        if (directScopeState == DirectScopeState.Live) return "LIVE";
        if (directScopeState == DirectScopeState.Recover) return "RECOVER";
        if (directScopeState == DirectScopeState.CenterFallback) return "CENTER FALLBACK";
        return "ERROR";
    }

    /// <summary>
    /// Any view mode other than 0 to 2 shows as "OFF".
    /// </summary>
    private string SpectrumViewName() {
        if (spectrumViewMode == 0) return "SCOPE";
        if (spectrumViewMode == 1) return "WATERFALL";
        if (spectrumViewMode == 2) return "SCOPE + WF";
        return "OFF";
    }
    /// <summary>
    /// Zero or less shows "BAND". From 1000 Hz up it shows kHz, with one decimal only when not a
    /// whole thousand: 250000 gives "±250k" and 2500 gives "±2.5k". Smaller values show hertz, so
    /// 500 gives "±500".
    /// </summary>
    private string ScopeUserSpanName() {
        if (scopeUserSpanHz <= 0) return "BAND";
        if (scopeUserSpanHz >= 1000) return "±" + (((double)scopeUserSpanHz / 1000.0).ToString(scopeUserSpanHz % 1000 == 0 ? "0" : "0.0", CultureInfo.InvariantCulture)) + "k";
        return "±" + scopeUserSpanHz.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// The hold flag goes to both the main and sub spectrum controls when they exist, so both
    /// freeze or resume together.
    /// </summary>
    private void ToggleScopeDisplayHold() {
        scopeDisplayHold = !scopeDisplayHold;
        if (spectrum != null) spectrum.DisplayHold = scopeDisplayHold;
        if (spectrumSub != null) spectrumSub.DisplayHold = scopeDisplayHold;
        statusText = scopeDisplayHold ? "SCOPE HOLD • ON" : "SCOPE HOLD • OFF";
        UpdateToolsMenuText();
        UpdateSpectrumControls();
    }
    /// <summary>
    /// Moves to the next entry of scopeUserSpans and wraps at the end. If the current span is not
    /// in the list, the index starts at 0 and the result is the second entry.
    /// </summary>
    private void CycleScopeUserSpan() {
        int index = 0;
        for (int i = 0; i < scopeUserSpans.Length; i++) if (scopeUserSpans[i] == scopeUserSpanHz) { index = i; break; }
        index++;
        if (index >= scopeUserSpans.Length) index = 0;
        scopeUserSpanHz = scopeUserSpans[index];
        ApplyUserScopeSpan();
        UpdateSpectrumControls();
    }
    /// <summary>
    /// Does nothing unless connected with a DirectScope profile. A span of zero or less goes back
    /// to the band-based scope. A positive span centres the scope on currentFreq.
    /// </summary>
    private void ApplyUserScopeSpan() {
        if (activeRadioProfile == null || !activeRadioProfile.DirectScope || !connected) return;
        ClearScopeTxResume();
        if (scopeUserSpanHz <= 0) {
            ApplyScopeForBand(GetBand(activeBand), activeBandPage);
            statusText = "SCOPE SPAN • BAND";
            return;
        }
        scopeCenterFallback = false; directScopeState = DirectScopeState.Configure; DateTime now = DateTime.UtcNow; lastScopeBandApply = now;
        // Example: currentFreq 14,200,000 Hz with a 250,000 Hz span requests 13,950,000 to
        // 14,450,000 Hz. The low edge is clamped at 0 when the frequency is below the span.
        long low = Math.Max(0, currentFreq - scopeUserSpanHz), high = currentFreq + scopeUserSpanHz;
        // The requested range, the request time and a zeroed confirmation count are written
        // atomically before any command is sent.
        Interlocked.Exchange(ref scopeRequestedLowHz, low); Interlocked.Exchange(ref scopeRequestedHighHz, high); Interlocked.Exchange(ref scopeRequestTicks, now.Ticks); Interlocked.Exchange(ref scopeMetadataConfirmations, 0);
        SendScopeModeCenter();
        // Fixed delays between commands (55, 55, 25 and 20 ms) space out the sequence and hold the
        // calling thread about 155 ms in total.
        Thread.Sleep(55);
        SendScopeSpan(scopeUserSpanHz);
        Thread.Sleep(55);
        SendScopeMainSetting(0x1A, 0x00);
        Thread.Sleep(25); SendCiv(new byte[] { 0x27, 0x10, 0x01 });
        Thread.Sleep(20); SendCiv(new byte[] { 0x27, 0x11, 0x01 });
        // The state is Configure while commands are sent and becomes Waiting afterwards, with the
        // kick time recorded.
        lastDirectScopeKick = DateTime.UtcNow; directScopeState = DirectScopeState.Waiting;
        if (spectrum != null) spectrum.ResetProcessing();
        statusText = "SCOPE SPAN • " + ScopeUserSpanName();
        AddDiagLog("SCOPE", "USER CENTER/REARM FAST " + ScopeUserSpanName() + " " + BridgeFormatRange(low, high));
    }
    /// <summary>
    /// Runs only when connected and PbtModeActive() holds. It sets levels 0x07 and 0x08 to 128, 20
    /// ms apart, which the status reports as centred.
    /// </summary>
    private void CenterTwinPbt() {
        if (!connected || !PbtModeActive()) return;
        SetRigLevel(0x07, 128, "PBT1");
        Thread.Sleep(20);
        SetRigLevel(0x08, 128, "PBT2");
        statusText = "TWIN PBT • CENTER 128 / 128";
    }
    /// <summary>
    /// Modes 0 to 4 map to 0.25x through 4x. Any other value, including 5, shows "8x".
    /// </summary>
    private string WaterfallSpeedName() {
        if (waterfallSpeedMode == 0) return "0.25x";
        if (waterfallSpeedMode == 1) return "0.5x";
        if (waterfallSpeedMode == 2) return "1x";
        if (waterfallSpeedMode == 3) return "2x";
        if (waterfallSpeedMode == 4) return "4x";
        return "8x";
    }
    /// <summary>
    /// Non-negative levels get an explicit plus sign: 0 gives "+0", 3 gives "+3" and -4 gives "-4".
    /// </summary>
    private string WaterfallLevelName() {
        if (waterfallLevel < 0) return waterfallLevel.ToString(CultureInfo.InvariantCulture);
        return "+" + waterfallLevel.ToString(CultureInfo.InvariantCulture);
    }
}
