/*
 * Builds the main radio-control form: the constructor sets every field's start value, registers
 * the band table and the Icom model profiles, loads saved settings, and only then applies the
 * chosen profile, starts the radio and audio engines, builds the UI and starts the timers and
 * network services. Shared state is guarded by dedicated lock objects, and worker wake-ups use
 * AutoResetEvents. A 100 ms UI timer drives screen refresh and a 40 ms timer drives the header
 * pulse. When the form closes, every service is stopped in a fixed order and settings are saved
 * last. Helper methods fill in per-model capability data, list recommended radio menu settings per
 * model, and record values read back from the radio.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

public sealed partial class SilverShadowForm : Form
{
    public SilverShadowForm()
    {
        // Profile lookups ignore case, so "ic-7300" from a settings file still finds the "IC-7300"
        // profile. The default model name below must match a key added in InitRadioProfiles.
        radioProfiles = new Dictionary<string, IcomRadioProfile>(StringComparer.OrdinalIgnoreCase);
        radioModelOrder = new List<string>();
        selectedRadioModel = "IC-7300";
        // The array is indexed by channel number: index 0 holds 0 and indices 1..40 hold the 40
        // channels, giving 41 entries. That matches the 41-slot activeUntil, activeLevel and
        // chButtons arrays and the smart-scan range 1..40. The values are not in ascending order
        // (index 23 holds a higher value than 24 and 25), so code that searches by value cannot
        // assume the array is sorted.
        cbFreq = new[] { 0L, 26965000, 26975000, 26985000, 27005000, 27015000, 27025000, 27035000, 27055000, 27065000, 27075000, 27085000, 27105000, 27115000, 27125000, 27135000, 27155000, 27165000, 27175000, 27185000, 27205000, 27215000, 27225000, 27255000, 27235000, 27245000, 27265000, 27275000, 27285000, 27295000, 27305000, 27315000, 27325000, 27335000, 27345000, 27355000, 27365000, 27375000, 27385000, 27395000, 27405000 };
        // Band keys must match the names passed to AddBand in InitBands. The default activeBand
        // "11M" is one of them.
        bandOrder = new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M", "4M", "2M", "70CM", "23CM" };
        bands = new Dictionary<string, BandProfile>();
        activityMargins = new Dictionary<string, int>();
        lastFreqs = new Dictionary<string, long>();
        lastModes = new Dictionary<string, int>();
        radioStateLock = new object();
        bandButtons = new Dictionary<string, Button>();
        activeBand = "11M";
        sendLock = new object();
        rxLock = new object();
        rx = new List<byte>(4096);
        civQueueLock = new object();
        civQueryQueue = new Queue<CivQueueItem>();
        civQueryKeys = new HashSet<string>(StringComparer.Ordinal);
        // All AutoResetEvents start unsignaled, so worker loops waiting on them block until the
        // first Set.
        civQueueSignal = new AutoResetEvent(false);
        diagLogLock = new object();
        diagLog = new Queue<string>();
        capabilityLock = new object();
        capabilityProbeSignal = new AutoResetEvent(false);
        capabilityStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        capabilityDetail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // DateTime.MinValue timestamps make every "time since last X" check look far overdue, so
        // the first poll or query fires at once.
        capabilityScanUtc = DateTime.MinValue;
        capabilityReportPath = "";
        capabilityServerReportId = "";
        civRecorderLock = new object();
        civRecorderQueue = new Queue<string>();
        civRecorderSignal = new AutoResetEvent(false);
        civRecorderPath = "";
        usbRogerFile = "";
        usbRogerOutput = "";
        usbRogerVolume = 65;
        usbRogerGapMs = 90;
        usbRogerTailMs = 110;
        usbRogerPttGate = new object();
        selectedTone = 1;
        lastTx = -1;
        autoRogerDelayMs = 120;
        spectrumViewMode = 2;
        waterfallSpeedMode = 2;
        waterfallLevel = 20;
        waterfallColorMode = 4;
        selfDeadline = DateTime.MinValue;
        // A value of -1 is used as the start value for radio states such as mode, AF, attenuation
        // and NB, keeping them apart from any real setting until a value is stored. Tone arrays
        // use -99 for the same purpose.
        currentMode = -1;
        currentFilter = 1;
        ic7610MainMode = -1;
        ic7610MainFilter = 1;
        ic7610SubMode = -1;
        ic7610SubFilter = 1;
        lastSRawUtc = DateTime.MinValue;
        lastTxMeterActivityUtc = DateTime.MinValue;
        afRaw = -1;
        attDb = -1;
        nbOn = -1;
        agcMode = -1;
        nrOn = -1;
        autoNotchOn = -1;
        preampMode = -1;
        tunerOn = -1;
        squelchOpen = -1;
        lastSquelchUtc = DateTime.MinValue;
        pbt1Raw = 128;
        pbt2Raw = 128;
        filterWidthIndex = -1;
        lastPbtQuery = DateTime.MinValue;
        autoSqlNoiseFloor = -1;
        autoSqlBoundaryRaw = -1;
        autoSqlLastApplied = -1;
        autoSqlStarted = DateTime.MinValue;
        autoSqlLastAdjust = DateTime.MinValue;
        lastFeatureQuery = DateTime.MinValue;
        scopeAverageCount = 1;
        txStartedAt = DateTime.MinValue;
        // These arrays have 41 slots to line up with cbFreq, so a channel number can be used as
        // the index directly.
        activeUntil = new DateTime[41];
        activeLevel = new int[41];
        freeActiveUntil = DateTime.MinValue;
        activityMargin = 14;
        activityHighlightEnabled = true;
        latestScope = new byte[] { };
        latestScopeSub = new byte[] { };
        statusText = "";
        lastError = "";
        // vfoStepIndex 3 selects 1000 from this table as the starting tuning step.
        vfoStepValues = new long[] { 1, 10, 100, 1000, 5000, 10000 };
        vfoStepIndex = 3;
        meterStyle = 4;
        compOn = -1;
        moniOn = -1;
        voxOn = -1;
        voxGainRaw = -1;
        antiVoxRaw = -1;
        voxDelayTenths = -1;
        voiceDelayMode = -1;
        txToneBass = new[] { -99, -99, -99 };
        txToneTreble = new[] { -99, -99, -99 };
        rxToneBass = new[] { -99, -99, -99 };
        rxToneTreble = new[] { -99, -99, -99 };
        lastVoiceQuery = DateTime.MinValue;
        voicePresets = new string[4];
        micGainRaw = -1;
        compLevelRaw = -1;
        rfPowerLevelRaw = -1;
        moniLevelRaw = -1;
        rfGainRaw = -1;
        sqlLevelRaw = -1;
        nrLevelRaw = -1;
        nbLevelRaw = -1;
        lastRigLevelQuery = DateTime.MinValue;
        themeAccent = Color.FromArgb(184, 134, 62);
        frequencyColor = Color.FromArgb(225, 234, 237);
        toneButtons = new Button[8];
        chButtons = new Button[41];
        qsoLevelMonitorNextRetryUtc = DateTime.MinValue;
        qsoLevelMonitorError = "";
        qsoRecStarted = DateTime.MinValue;
        qsoRecPath = "";
        qsoRecSource = "";
        qsoRecordingFolder = "";
        qsoRecordingDevice = "";
        qsoPlaybackDevice = "";
        qsoAutoNormalize = true;
        qsoRecStartMode = -1;
        qsoRecStartModel = "";
        lastVirtualWidth = 1360;
        lastVirtualHeight = 860;
        actualDisplayZoom = 1f;
        zoomOriginal = new List<UiNodeState>();
        ownedZoomFonts = new Dictionary<Control, Font>();
        localIp = "127.0.0.1";
        catBrokerEnabled = true;
        catBrokerPort = 4532;
        catBrokerPttLock = new object();
        catBrokerSessionLock = new object();
        catBrokerVfoModeClients = new HashSet<int>();
        catBrokerActiveClientSockets = new Dictionary<int, TcpClient>();
        catBrokerLastClient = "-";
        catBrokerLastCommand = "-";
        catBrokerLastError = "-";
        recommendedRadioLock = new object();
        recommendedRadioObserved = new Dictionary<int, int>();
        recommendedRadioObservedUtc = new Dictionary<int, DateTime>();
        recommendedRadioInitialCheckComplete = true;
        phoneRemotePin = "";
        preferredCom = "";
        autoReconnectPort = "";
        lastReconnectSuccess = DateTime.MinValue;
        udpBindError64 = "";
        udpBindError65 = "";
        udpScopeLowHz = 26960000;
        udpScopeHighHz = 27460000;
        lastUdpSpectrum = DateTime.MinValue;
        lastUdpRaw64 = DateTime.MinValue;
        lastUdpRaw65 = DateTime.MinValue;
        udpSource64 = "-";
        udpSource65 = "-";
        bridgeParseLock = new object();
        bridgeWriteLock = new object();
        bridgeParseBuffer = new List<byte>(1024 * 128);
        bridgeWaveform = new List<byte>(704);
        // The bridge feed points at the loopback address on the port-65 spectrum UDP constant, so
        // bridged scope data stays on this machine.
        bridgeFeedEndpoint = new IPEndPoint(IPAddress.Loopback, SpectrumUdpPort65);
        bridgeScopeMode = -1;
        bridgeSubWaveform = new List<byte>(704);
        bridgeSubScopeMode = -1;
        bridgeSubLastRange = "-";
        bridgeSubLastScopeReject = "-";
        bridgeSubLastSweep = DateTime.MinValue;
        bridgeLastRange = "-";
        bridgeLastError = "";
        bridgeLastScopeReject = "-";
        bridgeLastTraffic = DateTime.MinValue;
        bridgeLastSweep = DateTime.MinValue;
        lastDirectScopeKick = DateTime.MinValue;
        lastScopeBandApply = DateTime.MinValue;
        // Index 0 of the span table holds 0, unlike the other entries, which are span values.
        scopeUserSpans = new[] { 0, 500000, 250000, 100000, 50000, 25000, 10000, 5000, 2500 };
        replayEntries = new List<CivReplayEntry>();
        replayStartUtc = DateTime.MinValue;
        replaySpeed = 1.0;
        replayFileName = "";
        lastDiagnosticPackPath = "";
        lastDiagnosticServerId = "";
        vhfOffsetHz = 600000;
        vhfToneHz = 88.5;
        smartScanTimer = new System.Windows.Forms.Timer();
        smartScanStart = 1;
        smartScanEnd = 40;
        smartScanDwellMs = 1800;
        smartScanSignalThreshold = 30;
        smartScanTunedUtc = DateTime.MinValue;
        smartScanLastSqlQuery = DateTime.MinValue;
        smartScanSignalUtc = DateTime.MinValue;

        // The band and profile tables are filled before LoadSettings so that loaded names can be
        // resolved against them.
        InitBands();
        InitRadioProfiles();
        LoadSettings();
        // This is forced off after LoadSettings, so any saved value is overridden and every
        // session starts with it disabled.
        usbRogerEnabled = false;
        // The profile is applied only after settings are loaded, so a model saved in settings wins
        // over the "IC-7300" default set above.
        ApplyRadioProfile(selectedRadioModel, false);
        // The engine reaches the form only through these three callbacks: it polls the connection
        // flag, sends CI-V payloads through SendCivUser, and logs under the "ENGINE" tag.
        radioEngine = new SilverShadowRadioEngine(
            () => connected,
            payload => SendCivUser(payload),
            text => AddDiagLog("ENGINE", text));
        radioEngine.Start();
        // Device preferences and auto-roger options come from fields that LoadSettings has just
        // filled, so this must stay after LoadSettings.
        audioEngine = new SilverShadowAudioEngine(text => AddDiagLog("AUDIO", text));
        audioEngine.SetAudioDevicePreferences(qsoRecordingDevice, qsoPlaybackDevice);
        audioEngine.ConfigureAutoRoger(autoRoger, selectedTone, autoRogerDelayMs);
        statusText = L("GEREED", "READY");
        // The theme accent is set before BuildUi so that controls created there pick up the loaded
        // colour.
        SilverShadowTheme.Accent = themeAccent;

        BuildUi();
        InitializeSmartScan();
        ApplySilverShadowIcon();
        Resize += delegate { QueueDisplayRelayout(); };
        // The first Shown handler maximizes a window that opens in Normal state, then queues a
        // relayout for the new size. The workingArea value is read but not used afterwards.
        Shown += delegate
        {
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            if (WindowState == FormWindowState.Normal)
                WindowState = FormWindowState.Maximized;
            QueueDisplayRelayout();
        };
        RefreshPorts();
        if (phoneRemoteEnabled)
            StartWebServer();
        StartCatBroker();

        // These are WinForms timers, so their Tick handlers run on the UI thread and can touch
        // controls directly.
        uiTimer = new System.Windows.Forms.Timer();
        uiTimer.Interval = 100;
        uiTimer.Tick += delegate { RefreshUi(); };
        uiTimer.Start();
        brandTimer = new System.Windows.Forms.Timer();
        brandTimer.Interval = 40;
        brandTimer.Tick += delegate { AnimateBrand(); };
        brandTimer.Start();
        // The replay timer is created and wired here but not started, unlike the UI, brand and
        // recording-button timers.
        replayTimer = new System.Windows.Forms.Timer();
        replayTimer.Interval = 20;
        replayTimer.Tick += delegate { CivReplayTick(); };
        qsoRecUiTimer = new System.Windows.Forms.Timer();
        qsoRecUiTimer.Interval = 100;
        qsoRecUiTimer.Tick += delegate { UpdateQsoRecButton(); };
        qsoRecUiTimer.Start();
        // The trial timer exists only when a trial is active, which is why the close handler
        // checks it for null. UpdateTrialUiAndExpiry also runs once right away, so the title and
        // expiry are correct before the first one-second tick.
        if (SilverShadowLicense.IsTrialActive)
        {
            trialTimer = new System.Windows.Forms.Timer();
            trialTimer.Interval = 1000;
            trialTimer.Tick += delegate { UpdateTrialUiAndExpiry(); };
            trialTimer.Start();
            UpdateTrialUiAndExpiry();
        }
        // A second Shown handler starts the update check once the window is visible, passing the
        // current UI language flag.
        Shown += delegate (object sender, EventArgs e) {
            SilverShadowLicense.CheckForUpdatesAsync(this, englishUi);
        };
        // Shutdown runs in order: smart scan and timers stop first so no tick fires during
        // teardown, then recording, replay, the recorder, and the web and CAT services. Next the
        // radio is disconnected and the engine stopped. Timer stops sit in individual try blocks
        // so one failure does not skip the rest.
        FormClosing += delegate
        {
            CancelUsbRoger();
            StopSmartScan("programma sluit");
            smartScanTimer.Dispose();
            try { uiTimer.Stop(); } catch { }
            try { if (brandTimer != null) brandTimer.Stop(); } catch { }
            try { if (bridgeDiagTimer != null) bridgeDiagTimer.Stop(); } catch { }
            try { if (qsoRecUiTimer != null) qsoRecUiTimer.Stop(); } catch { }
            try { if (trialTimer != null) trialTimer.Stop(); } catch { }
            StopQsoRecording(false);
            StopQsoLevelMonitor();
            StopCivReplay();
            StopCivRecorder();
            StopWebServer();
            StopCatBroker();
            StopReconnectTimer();
            try { if (voiceRogerStudio != null && !voiceRogerStudio.IsDisposed) voiceRogerStudio.Shutdown(); } catch { }
            DisconnectRadio();
            try { if (radioEngine != null) radioEngine.Stop(); } catch { }
            // Settings are saved last, after every service has stopped, so the saved state
            // reflects the final field values.
            SaveSettings();
        };
    }


    private void UpdateTrialUiAndExpiry()
    {
        // Returns at once when no trial is active, so the timer tick does nothing for licensed
        // use.
        if (!SilverShadowLicense.IsTrialActive) return;
        SilverShadowLicense.TrialHeartbeatIfDue();
        Text = SilverShadowLicense.MainWindowTitle;
        // While any trial time is left, the method only refreshes the heartbeat and the window
        // title. Everything below runs once time reaches zero or less.
        if (SilverShadowLicense.TrialRemaining.TotalSeconds > 0) return;
        // The timer is stopped before the modal dialog, so no further tick can show a second
        // dialog while the first one is open.
        try { if (trialTimer != null) trialTimer.Stop(); } catch { }
        try { DisconnectRadio(); } catch { }
        DialogResult answer = MessageBox.Show(this,
            L("De gratis 24-uurs Full Trial is afgelopen. Silver Shadow wordt nu afgesloten.\r\n\r\nWil je de aankooppagina openen?",
              "The free 24-hour Full Trial has ended. Silver Shadow will now close.\r\n\r\nOpen the purchase page?"),
            "Silver Shadow • Trial ended",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);
        if (answer == DialogResult.Yes)
        {
            try { Process.Start("https://www.radioshop.example/#buy"); } catch { }
        }
        // The exit is posted through BeginInvoke, so it runs after this Tick handler returns
        // rather than tearing down the application inside it.
        BeginInvoke(new MethodInvoker(delegate { Application.Exit(); }));
    }

    private void AnimateBrand()
    {
        // The phase advances 0.075 radians per 40 ms tick and wraps at 2π. A full cycle takes
        // about 2π/0.075 ≈ 84 ticks, roughly 3.4 s.
        brandAnimPhase += 0.075;
        if (brandAnimPhase > Math.PI * 2.0) brandAnimPhase -= Math.PI * 2.0;

        // This maps the sine range -1..1 onto 0..1. For example, phase π/2 gives 1 and phase 3π/2
        // gives 0.
        double pulse = (Math.Sin(brandAnimPhase) + 1.0) * 0.5;
        // Both controls may still be null if called before BuildUi creates them, hence the checks.
        // The header also reflects transmit when lastTx equals 1.
        if (brandHeader != null) { brandHeader.TxActive = lastTx == 1; brandHeader.Pulse = pulse; brandHeader.Invalidate(false); }
        if (footerMark != null) { footerMark.Pulse = pulse; footerMark.Invalidate(false); }
    }

    // Silver Shadow icoon in venster en taakbalk.
    private void ApplySilverShadowIcon()
    {
        // Any failure while loading the icon is swallowed, and a null result leaves the form's
        // existing icon in place.
        try
        {
            Icon appIcon = SilverShadowAssets.LoadIcon("SS_APP_ICON.ico");
            if (appIcon != null)
            {
                Icon = appIcon;
                ShowIcon = true;
            }
        }
        catch
        {
        }
    }

    private string SettingsFilePath()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SilverShadow");
        // The folder is created on every call and any error is ignored. If creation fails, the
        // returned path points into a missing folder and later file access will fail there.
        try { Directory.CreateDirectory(folder); } catch { }
        return Path.Combine(folder, "settings.ini");
    }

    private void InitBands()
    {
        // Bands are added in the same order as bandOrder, and their names are the keys later used
        // by profiles, lastFreqs and bandButtons.
        AddBand(new BandProfile("160M", 1810000, 2000000, 1900000, 2, 0, 5000));
        AddBand(new BandProfile("80M", 3500000, 3800000, 3700000, 3, 0, 10000));
        AddBand(new BandProfile("60M", 5351500, 5366500, 5357000, 3, 1, 1000));
        AddBand(new BandProfile("40M", 7000000, 7200000, 7100000, 4, 0, 5000));
        AddBand(new BandProfile("30M", 10100000, 10150000, 10120000, 5, 1, 2000));
        AddBand(new BandProfile("20M", 14000000, 14350000, 14200000, 6, 1, 10000));
        AddBand(new BandProfile("17M", 18068000, 18168000, 18100000, 7, 1, 2500));
        AddBand(new BandProfile("15M", 21000000, 21450000, 21250000, 8, 1, 15000));
        AddBand(new BandProfile("12M", 24890000, 24990000, 24940000, 9, 1, 2500));
        AddBand(new BandProfile("11M", 26950000, 27600000, 27125000, 16, 5, 0));
        AddBand(new BandProfile("10M", 28000000, 29700000, 28500000, 16, 1, 25000));
        AddBand(new BandProfile("6M", 50000000, 52000000, 50150000, 18, 1, 25000));
        AddBand(new BandProfile("4M", 70000000, 70500000, 70200000, 19, 1, 12500));
        AddBand(new BandProfile("2M", 144000000, 146000000, 145000000, 22, 5, 25000));
        AddBand(new BandProfile("70CM", 430000000, 440000000, 433500000, 23, 5, 25000));
        AddBand(new BandProfile("23CM", 1240000000, 1300000000, 1296000000, 3, 5, 25000));
    }

    private void InitRadioProfiles()
    {
        // Each profile name becomes a radioProfiles key, and each ends with the list of band keys
        // it offers, drawn from InitBands. The IC-9700 lists only 2M, 70CM and 23CM.
        AddRadioProfile(new IcomRadioProfile("IC-7300", 0x94, 115200, true, true, 1, true, 11, 475, "11M", true,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M", "4M" }));
        AddRadioProfile(new IcomRadioProfile("IC-7300MK2", 0xB6, 115200, true, true, 1, true, 11, 475, "11M", true,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M", "4M" }));
        AddRadioProfile(new IcomRadioProfile("IC-7610", 0x98, 115200, true, true, 1, true, 15, 689, "20M", true,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M" }));
        AddRadioProfile(new IcomRadioProfile("IC-7600", 0x7A, 19200, false, false, 0, false, 0, 0, "20M", true,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M" }));
        AddRadioProfile(new IcomRadioProfile("IC-7700", 0x74, 19200, false, false, 0, false, 0, 0, "20M", false,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M" }));
        AddRadioProfile(new IcomRadioProfile("IC-7760", 0xB2, 115200, true, true, 1, true, 15, 689, "20M", false,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M" }));
        AddRadioProfile(new IcomRadioProfile("IC-7800", 0x6A, 19200, false, false, 0, false, 0, 0, "20M", false,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M" }));
        AddRadioProfile(new IcomRadioProfile("IC-7850/7851", 0x8E, 115200, true, false, 1, true, 15, 689, "20M", false,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M" }));
        AddRadioProfile(new IcomRadioProfile("IC-705", 0xA4, 115200, true, true, 1, false, 11, 475, "20M", false,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M", "2M", "70CM" }));
        AddRadioProfile(new IcomRadioProfile("IC-7100", 0x88, 19200, false, false, 0, false, 0, 0, "20M", false,
            new[] { "160M", "80M", "60M", "40M", "30M", "20M", "17M", "15M", "12M", "11M", "10M", "6M", "2M", "70CM" }));
        AddRadioProfile(new IcomRadioProfile("IC-9700", 0xA2, 115200, true, true, 2, true, 11, 475, "2M", false,
            new[] { "2M", "70CM", "23CM" }));
        // These calls must follow the AddRadioProfile calls: SetProfileKnowledge silently skips
        // any model not yet registered.
        SetProfileKnowledge("IC-7300", 1, 160, "PHYSICALLY_VERIFIED", "SS_PHYSICALLY_VERIFIED");
        SetProfileKnowledge("IC-7300MK2", 1, 160, "PHYSICALLY_VERIFIED", "SS_PHYSICALLY_VERIFIED");
        SetProfileKnowledge("IC-7600", 1, 0, "PHYSICALLY_VERIFIED", "NO_PC_SCOPE_STREAM");
        SetProfileKnowledge("IC-7610", 2, 200, "PHYSICALLY_VERIFIED_CORE", "SS_MAIN_SCOPE_PHYSICAL_DUAL_SCOPE_PENDING");
        SetProfileKnowledge("IC-7700", 1, 0, "DOCUMENTED_REFERENCE", "NO_PC_SCOPE_STREAM");
        SetProfileKnowledge("IC-7760", 2, 200, "DOCUMENTED_REFERENCE", "DIRECT_SCOPE_KNOWN_GOOD_ELSEWHERE_SS_UNVERIFIED");
        SetProfileKnowledge("IC-7800", 1, 0, "DOCUMENTED_REFERENCE", "NO_PC_SCOPE_STREAM");
        SetProfileKnowledge("IC-7850/7851", 2, 136, "DOCUMENTED_REFERENCE", "DIRECT_SCOPE_KNOWN_GOOD_ELSEWHERE_SS_UNVERIFIED");
        SetProfileKnowledge("IC-705", 1, 160, "DOCUMENTED_REFERENCE", "DIRECT_SCOPE_KNOWN_GOOD_ELSEWHERE_SS_UNVERIFIED");
        SetProfileKnowledge("IC-7100", 1, 0, "DOCUMENTED_REFERENCE", "NO_PC_SCOPE_STREAM");
        SetProfileKnowledge("IC-9700", 2, 160, "DOCUMENTED_REFERENCE", "DIRECT_SCOPE_KNOWN_GOOD_ELSEWHERE_SS_UNVERIFIED");
        // The indexer throws KeyNotFoundException if a model is missing, so these lines also
        // depend on the profiles above being registered.
        radioProfiles["IC-705"].SupportsVhfRepeater = true;
        radioProfiles["IC-7100"].SupportsVhfRepeater = true;
        radioProfiles["IC-9700"].SupportsVhfRepeater = true;
        // Voice audio maps are set for six models only. IC-7600, IC-7700, IC-7800, IC-7850/7851
        // and IC-7100 keep whatever their profiles hold by default.
        SetVoiceAudioMap("IC-7300", new[] { 0x0C, 0x11, 0x13 }, new[] { 0x0D, 0x12, 0x14 }, 0xBF, 0xC0);
        SetVoiceAudioMap("IC-7300MK2", new[] { 0x0C, 0x12, 0x14 }, new[] { 0x0D, 0x13, 0x15 }, 0x010B, 0x010C);
        SetVoiceAudioMap("IC-7610", new[] { 0x0D, 0x12, 0x14 }, new[] { 0x0E, 0x13, 0x15 }, 0x0124, 0x0125);
        SetVoiceAudioMap("IC-7760", new[] { 0x0D, 0x13, 0x15 }, new[] { 0x0E, 0x14, 0x16 }, 0x016D, 0x016E);
        SetVoiceAudioMap("IC-705", new[] { 0x11, 0x17, 0x19 }, new[] { 0x12, 0x18, 0x1A }, 0x0167, 0x0168);
        SetVoiceAudioMap("IC-9700", new[] { 0x0F, 0x15, 0x17 }, new[] { 0x10, 0x16, 0x18 }, 0x014A, 0x014B);
    }

    private void SetProfileKnowledge(string model, int receiverCount, int scopeAmplitudeMax, string evidenceLevel, string scopeEvidence)
    {
        IcomRadioProfile profile;
        if (!radioProfiles.TryGetValue(model, out profile)) return;
        // Values are clamped to valid minimums: a receiverCount of 0 becomes 1, and a negative
        // scopeAmplitudeMax becomes 0.
        profile.ReceiverCount = Math.Max(1, receiverCount);
        profile.ScopeAmplitudeMax = Math.Max(0, scopeAmplitudeMax);
        // Null or empty labels are replaced with fixed fallback strings, so these profile fields
        // never hold an empty value after this call.
        profile.EvidenceLevel = string.IsNullOrEmpty(evidenceLevel) ? "PROFILE_ONLY" : evidenceLevel;
        profile.ScopeEvidence = string.IsNullOrEmpty(scopeEvidence) ? "UNCONFIRMED" : scopeEvidence;
    }

    private void SetVoiceAudioMap(string model, int[] txBass, int[] txTreble, int voxDelayAddress, int voiceDelayAddress)
    {
        IcomRadioProfile profile;
        if (!radioProfiles.TryGetValue(model, out profile)) return;
        profile.VoiceTxBass = txBass;
        profile.VoiceTxTreble = txTreble;
        // The RX bass and treble arrays are the same for every model but are created fresh on each
        // call, so profiles never share one array instance. The TX arrays are stored as passed in.
        profile.VoiceRxBass = new[] { 0x02, 0x05, 0x08 };
        profile.VoiceRxTreble = new[] { 0x03, 0x06, 0x09 };
        profile.VoxDelayAddress = voxDelayAddress;
        profile.VoiceDelayAddress = voiceDelayAddress;
    }


    private List<RecommendedRadioSetting> GetRecommendedRadioSettings(string model)
    {
        List<RecommendedRadioSetting> settings = new List<RecommendedRadioSetting>();
        // The method always returns a new list. It is empty for a null or blank model and for any
        // model not matched below, such as IC-705.
        if (String.IsNullOrWhiteSpace(model)) return settings;
        // Models are matched without regard to case. Each entry holds Dutch and English label
        // pairs that sit alongside the numeric values.
        if (model.Equals("IC-7300", StringComparison.OrdinalIgnoreCase))
        {
            settings.Add(new RecommendedRadioSetting(0x47, 0x01, true, "CI-V Transceive", "CI-V Transceive", "AAN", "ON"));
            settings.Add(new RecommendedRadioSetting(0x4A, 0x01, false, "CI-V USB Port", "CI-V USB Port", "Unlink from [REMOTE] (controle)", "Unlink from [REMOTE] (check)"));
            settings.Add(new RecommendedRadioSetting(0x4B, 0x00, true, "CI-V USB Echo Back", "CI-V USB Echo Back", "UIT", "OFF"));
        }
        else if (model.Equals("IC-7300MK2", StringComparison.OrdinalIgnoreCase))
        {
            settings.Add(new RecommendedRadioSetting(0x59, 0x01, true, "CI-V Transceive", "CI-V Transceive", "AAN", "ON"));
            settings.Add(new RecommendedRadioSetting(0x5C, 0x00, true, "CI-V USB (A) Echo Back", "CI-V USB (A) Echo Back", "UIT", "OFF"));
            settings.Add(new RecommendedRadioSetting(0x5D, 0x00, true, "CI-V USB (B) Echo Back", "CI-V USB (B) Echo Back", "UIT", "OFF"));
        }
        else if (model.Equals("IC-7600", StringComparison.OrdinalIgnoreCase))
        {
            settings.Add(new RecommendedRadioSetting(0x3E, 0x02, true, "RF/SQL Control", "RF/SQL Control", "RF+SQL", "RF+SQL"));
            settings.Add(new RecommendedRadioSetting(0x61, 0x01, true, "CI-V Transceive", "CI-V Transceive", "AAN", "ON"));
        }
        else if (model.Equals("IC-7610", StringComparison.OrdinalIgnoreCase))
        {
            settings.Add(new RecommendedRadioSetting(0x70, 0x01, true, "CI-V Transceive", "CI-V Transceive", "AAN", "ON"));
            settings.Add(new RecommendedRadioSetting(0x73, 0x01, false, "CI-V USB Port", "CI-V USB Port", "Unlink from [REMOTE] (controle)", "Unlink from [REMOTE] (check)"));
            settings.Add(new RecommendedRadioSetting(0x74, 0x00, true, "CI-V USB Echo Back", "CI-V USB Echo Back", "UIT", "OFF"));
        }
        return settings;
    }

    private void StoreRecommendedRadioObserved(int address, int value)
    {
        // The value and its timestamp are written under one lock, so a reader holding the same
        // lock never sees a value without its matching time. A repeat address overwrites both.
        lock (recommendedRadioLock)
        {
            recommendedRadioObserved[address] = value;
            recommendedRadioObservedUtc[address] = DateTime.UtcNow;
        }
    }
}
