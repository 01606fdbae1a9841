/*
 * Holds the state of the main window of a CI-V radio control program. It covers fixed limits and
 * ports, per-model radio profiles, the serial transport with its receive buffer and query queue,
 * cached receiver and transmitter readings, and the controls and menu items of the interface. It
 * also holds the threads, sockets and counters for a local web remote, a CAT broker, two UDP
 * spectrum inputs and a two-port CI-V bridge. Many fields are volatile or sit beside a dedicated
 * lock object because timer callbacks, worker threads and the UI thread all reach them. The three
 * properties at the end fall back to fixed defaults whenever no radio profile is active.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

public sealed partial class SilverShadowForm : Form {
    /// <summary>
    /// Fixed CI-V address byte for this side of the link; unlike RadioAddress further down, it does
    /// not follow the selected radio profile.
    /// </summary>
    private const byte ControllerAddress = 0xE0;
    /// <summary>
    /// Read as hertz, 27,555,000 is 27.555 MHz; as a const it is compiled into every place that
    /// uses it, so changing it needs a rebuild rather than a setting.
    /// </summary>
    private const long FreebandFreq = 27555000;
    /// <summary>
    /// 262144 is 256 × 1024, so if counted in bytes the cap is 256 KiB.
    /// </summary>
    private const int MaxCivRxBuffer = 262144;
    /// <summary>
    /// Gap in milliseconds between polled CI-V frames; at 10 ms, ten queued queries spend at least
    /// 100 ms in gaps alone, before any transfer time.
    /// </summary>
    private const int CivPollInterFrameGapMs = 10;
    /// <summary>
    /// Fixed TCP port number for the local web remote; being const, it cannot be changed while the
    /// program runs.
    /// </summary>
    private const int WebPort = 8787;
    /// <summary>
    /// Upper limit on simultaneous CAT broker clients.
    /// </summary>
    private const int CatBrokerMaxClients = 4;
    /// <summary>
    /// The two UDP ports differ by one, and each pairs with the fields ending in 64 or 65 further
    /// down: a thread, a UdpClient, packet counters, a ready flag, a bind error and a source string
    /// per port.
    /// </summary>
    private const int SpectrumUdpPort64 = 13064;
    private const int SpectrumUdpPort65 = 13065;
    /// <summary>
    /// Grace windows are in milliseconds: 2400 ms is 2.4 s for scope metadata.
    /// </summary>
    private const int ScopeMetadataGraceMs = 2400;
    /// <summary>
    /// 2800 ms (2.8 s) after a normal transmit, against 8000 ms (8 s) when the tuner was involved,
    /// so the tuner case waits 5.2 s longer.
    /// </summary>
    private const int ScopeTxResumeNormalGraceMs = 2800;
    private const int ScopeTxResumeTunerGraceMs = 8000;

    /// <summary>
    /// Profiles are keyed by model name; a Dictionary gives no defined enumeration order, so any
    /// fixed order of models has to come from a list such as radioModelOrder.
    /// </summary>
    private readonly Dictionary<string, IcomRadioProfile> radioProfiles;
    private readonly List<string> radioModelOrder;
    /// <summary>
    /// May be null; RadioAddress, RadioBaudRate and RadioModelName each check for null and then
    /// return a fixed default instead of a profile value.
    /// </summary>
    private IcomRadioProfile activeRadioProfile;
    private string selectedRadioModel;
    private bool updatingRadioModelSelector;
    /// <summary>
    /// Readonly fixes which array or dictionary each of these fields refers to, not its contents;
    /// entries can still be added, changed or removed.
    /// </summary>
    private readonly long[] cbFreq;
    private readonly string[] bandOrder;
    private readonly Dictionary<string, BandProfile> bands;
    private readonly Dictionary<string, int> activityMargins;
    private readonly Dictionary<string, long> lastFreqs;
    private readonly Dictionary<string, int> lastModes;
    /// <summary>
    /// Shared lock object for radio state that more than one thread reads and writes.
    /// </summary>
    private readonly object radioStateLock;
    private SilverShadowRadioEngine radioEngine;
    private SilverShadowAudioEngine audioEngine;
    private readonly Dictionary<string, Button> bandButtons;
    private string activeBand;
    private int activeBandPage;
    private int bandSwitchToken;
    /// <summary>
    /// The serial port has separate locks for sending and for the receive list, so one thread can
    /// write while another holds the receive lock.
    /// </summary>
    private SerialPort port;
    private readonly object sendLock;
    private readonly object rxLock;
    /// <summary>
    /// Receive byte list guarded by rxLock; List&lt;byte&gt; is not thread-safe, so every access
    /// from a serial event or worker thread needs that lock.
    /// </summary>
    private readonly List<byte> rx;
    private int transportFaultQueued;

    // v0.9.5.5: diagnose multi-radio CI-V routing
    private long civRxFrameCount;
    private long civUnsolicitedStateCount;
    private long civTxFrameCount;
    private long civQueryQueuedCount;
    private long civQueryDroppedCount;

    // v0.9.3.9: low-priority CI-V state queue.
    private readonly object civQueueLock;
    /// <summary>
    /// A HashSet of string keys beside the queue gives a constant-time test of whether a key is
    /// already waiting, which lets a duplicate query be spotted without scanning the queue.
    /// </summary>
    private readonly System.Collections.Generic.Queue<CivQueueItem> civQueryQueue;
    private readonly System.Collections.Generic.HashSet<string> civQueryKeys;
    /// <summary>
    /// An AutoResetEvent releases one waiting thread per Set and then resets itself, so several
    /// Sets before the worker waits collapse into a single wake-up.
    /// </summary>
    private readonly AutoResetEvent civQueueSignal;
    private Thread civQueueThread;
    /// <summary>
    /// Volatile so that a loop on civQueueThread sees the flag cleared from another thread without
    /// a lock.
    /// </summary>
    private volatile bool civQueueRunning;

    private readonly object diagLogLock;
    /// <summary>
    /// Diagnostic lines held in a Queue under diagLogLock; Queue&lt;string&gt; is not thread-safe
    /// on its own.
    /// </summary>
    private readonly Queue<string> diagLog;
    private readonly object capabilityLock;
    /// <summary>
    /// Same AutoResetEvent behaviour as civQueueSignal: one Set wakes one waiter.
    /// </summary>
    private readonly AutoResetEvent capabilityProbeSignal;
    /// <summary>
    /// Status and detail strings are kept in two dictionaries under capabilityLock.
    /// </summary>
    private readonly Dictionary<string, string> capabilityStatus;
    private readonly Dictionary<string, string> capabilityDetail;
    private CapabilityProbe activeCapabilityProbe;
    private volatile bool capabilityScanRunning;
    /// <summary>
    /// Volatile int, so a write on one thread is visible to readers on others without a lock.
    /// </summary>
    private volatile int ic7600ControlBusy;
    private int ic7600ModeGeneration;
    private volatile bool capabilityScanComplete;
    private DateTime capabilityScanUtc;
    private string capabilityReportPath;
    private string capabilityServerReportId;

    // v0.9.3.2: continuous CI-V recorder for support logs and radio-profile troubleshooting.
    private readonly object civRecorderLock;
    /// <summary>
    /// Lines wait in this queue under civRecorderLock until civRecorderThread is signalled;
    /// civRecorderDropped counts lines that were not written.
    /// </summary>
    private readonly Queue<string> civRecorderQueue;
    private readonly AutoResetEvent civRecorderSignal;
    private Thread civRecorderThread;
    private volatile bool civRecorderRunning;
    /// <summary>
    /// Writer for the recorder file named by civRecorderPath.
    /// </summary>
    private StreamWriter civRecorderWriter;
    private string civRecorderPath;
    private long civRecorderDropped;

    /// <summary>
    /// System.Threading.Timer callbacks run on thread-pool threads, not the UI thread, so anything
    /// they change on a control must be marshalled back; the Windows Forms timers further down tick
    /// on the UI thread instead.
    /// </summary>
    private System.Threading.Timer fastTimer;
    private System.Threading.Timer slowTimer;
    private volatile bool radioMenuQuietMode;

    /// <summary>
    /// Plain int fields next to the fast and slow timers, together with the phase counter for the
    /// slow cycle.
    /// </summary>
    private int fastBusy;
    private int slowBusy;
    private int slowPhase;

    /// <summary>
    /// Volatile bools like these are read on timer, socket and UI threads; volatile makes the
    /// latest write visible but does not make a read-then-write sequence atomic.
    /// </summary>
    private volatile bool connected;
    private volatile bool autoRoger;
    private volatile bool usbRogerEnabled;
    private string usbRogerFile;
    private string usbRogerOutput;
    private int usbRogerVolume;
    private int usbRogerGapMs;
    private int usbRogerTailMs;
    private int usbRogerBusy;
    private int usbRogerGeneration;
    private volatile bool usbRogerAwaitingManualRx;
    /// <summary>
    /// Lock object that gates USB roger playback against PTT.
    /// </summary>
    private readonly object usbRogerPttGate;
    private Button btnUsbRoger;
    private Label lblUsbRogerSelection;
    private volatile int selectedTone;           // 1=courtesy, 2=QSL, 3=wait
    private volatile int lastTx;
    private volatile bool selfVoice;
    private volatile bool selfSawTx;
    /// <summary>
    /// Plain int beside volatile flags, so it has no volatile visibility guarantee.
    /// </summary>
    private int autoRogerPending;
    private volatile int autoRogerDelayMs;
    private int spectrumViewMode;  // v0.9.2.1: device-style scope view. 0 center, 1 Fix, 2 Cen/Fix
    private int waterfallSpeedMode;
    private int waterfallLevel;   // v0.9.3.0: display intensity only, no receiver AF/RF level change
    private int waterfallColorMode; // v0.9.3.0: classic / cold / heat waterfall palettes
    private DateTime selfDeadline;

    /// <summary>
    /// currentFreq is a long and cannot be volatile, while the mode and filter beside it are
    /// volatile ints.
    /// </summary>
    private long currentFreq;
    private volatile int currentMode;
    private volatile int currentFilter;

    // IC-7610 memory contains separate MAIN and SUB VFO assignments. These must
    // never be interpreted as the selected MAIN/SUB receiver in Dual Watch mode.
    private long ic7610MainFreq;
    private long ic7610SubFreq;
    private volatile int ic7610MainMode;
    private volatile int ic7610MainFilter;
    private volatile int ic7610SubMode;
    private volatile int ic7610SubFilter;
    /// <summary>
    /// Raw S-meter reading, with lastSRawUtc holding the UTC time it was last taken.
    /// </summary>
    private volatile int sRaw;
    private DateTime lastSRawUtc;
    private volatile int pwrRaw;
    private volatile int swrRaw;
    private volatile int alcRaw;
    /// <summary>
    /// UTC time of the most recent transmit meter activity.
    /// </summary>
    private DateTime lastTxMeterActivityUtc;
    private volatile int afRaw;
    private volatile int attDb;
    private volatile int nbOn;
    private volatile int agcMode;     // 1=FAST, 2=MID, 3=SLOW
    private volatile int nrOn;
    private volatile int autoNotchOn;
    private volatile int preampMode;   // 0=IPO, 1=AMP1, 2=AMP2
    private volatile int tunerOn;
    private volatile int squelchOpen;
    private DateTime lastSquelchUtc;
    /// <summary>
    /// Two passband tuning raw values declared together; both are volatile.
    /// </summary>
    private volatile int pbt1Raw, pbt2Raw;
    private volatile int filterWidthIndex; // IC-7300 rough filter width, CI-V 0x1A 03 00
    private int pbtQueryPhase;
    private DateTime lastPbtQuery;
    /// <summary>
    /// Stage, noise floor, boundary and last applied value for the automatic squelch, with UTC
    /// start and last adjustment times.
    /// </summary>
    private int autoSqlMode, autoSqlStage;
    private double autoSqlNoiseFloor;
    private int autoSqlBoundaryRaw;
    private int autoSqlLastApplied;
    private DateTime autoSqlStarted, autoSqlLastAdjust;
    private bool scopeDisplayHold;
    private int featureQueryPhase;
    private DateTime lastFeatureQuery;
    /// <summary>
    /// Only 1, 2, 4 or 8 are listed as averaging counts.
    /// </summary>
    private int scopeAverageCount; // 1,2,4,8 CI-V scope averaging
    private bool scopePeakHold;
    private int txTimeoutSeconds;
    /// <summary>
    /// Start time and forced flag for the transmit timeout, checked against txTimeoutSeconds.
    /// </summary>
    private DateTime txStartedAt;
    private bool txTimeoutForced;
    private bool suppressNextRoger;
    private int voiceRequestPending;
    private int voiceRequestSerial;
    private volatile int voiceLastAttemptCount;

    /// <summary>
    /// Parallel arrays: a level and an expiry time for the same index, used for activity
    /// highlighting.
    /// </summary>
    private readonly DateTime[] activeUntil;
    private readonly int[] activeLevel;
    private DateTime freeActiveUntil;
    private int freeActiveLevel;
    private int activityMargin;
    private bool activityHighlightEnabled;
    private Label actHint;
    private Label lblActivityFilter;
    private Button btnActivityToggle;
    private Button btnActivityMinus;
    private Button btnActivityPlus;
    private Button btnSmartScan;
    /// <summary>
    /// Windows Forms timer, so its Tick runs on the UI thread and may touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer smartScanTimer;
    private bool smartScanRunning;
    private bool smartScanActiveOnly;
    private bool smartScanTuning;
    /// <summary>
    /// Five scan settings declared in one line: start, end, current channel, dwell in milliseconds
    /// and signal threshold.
    /// </summary>
    private int smartScanStart, smartScanEnd, smartScanChannel, smartScanDwellMs, smartScanSignalThreshold;
    private DateTime smartScanTunedUtc;
    private DateTime smartScanLastSqlQuery;
    private DateTime smartScanSignalUtc;
    private bool smartScanPausedOnSignal;
    private HudPanel leftPanel;
    private Label lblBandCaption;
    private Label lblBandInfo;
    private ComboBox cmbBand;
    private bool updatingBandSelector;
    private Label lblPage;
    private Button btnPagePrev;
    private Button btnPageNext;

    /// <summary>
    /// Volatile applies to the array reference only: replacing the whole array is seen by other
    /// threads, but writing into the elements of an existing array is not covered.
    /// </summary>
    private volatile byte[] latestScope;
    private volatile byte[] latestScopeSub;
    private string statusText;
    private string lastError;

    private ComboBox cmbCom;
    private ComboBox cmbRadioModel;
    private Label lblRadioConnectionCap;
    private bool englishUi;
    private Label lblConnection;
    private SharpReadoutLabel lblFreq;
    private SharpReadoutLabel lblFreqSub;
    private Label lblFreqMainTag;
    private Label lblFreqSubTag;
    private VfoTuneKnob vfoKnob;
    private PillButton btnVfoStep;
    private PillButton btnPtt;
    private PillButton btnPttHold;
    private bool softwarePttHeld;
    private bool softwarePttHoldLatched;
    private bool softwarePttCommandedTx;
    /// <summary>
    /// Readonly array of step sizes; vfoStepIndex selects one of them.
    /// </summary>
    private readonly long[] vfoStepValues;
    private int vfoStepIndex;
    private Label lblChannel;
    private Label lblMode;
    private Label lblTx;
    private Label lblScope;
    private Label lblUdpDiag;
    private Label lblUdpDiag2;
    private Label lblRemote;
    private Label lblStatus;
    private PillButton btnConnect;
    private BrandHeaderControl brandHeader;
    private FooterMarkControl footerMark;
    private double brandAnimPhase;
    private int meterStyle;       // v0.9.1.1: combined main meter. 0 classic analog, 1 dual-needle meter
    private int scopeVisualStyle; // v0.9.8.5: Panadapter / Waterfall / Panadapter + waterfall
    private PillButton hudTx;
    private PillButton hudMode;
    private PillButton hudFilter;
    private PillButton hudAtt;
    private PillButton hudNb;
    private PillButton hudAgc;
    private Label lblVol;
    private Panel volTrack;
    private Panel volFill;
    private PillButton btnTools;
    private PillButton btnNextActive;
    private Label lblSWRWarning;
    private Panel rightStatusStrip;
    private ContextMenuStrip toolsMenu;
    /// <summary>
    /// Tools menu items kept as fields so their checked state or text can be updated after the menu
    /// is built.
    /// </summary>
    private ToolStripMenuItem miNr, miNotch, miPreamp, miTuner, miTuneStart, miAvg, miPeak, miScopeHold, miRadioMenuQuiet, miAutoSql, miCivRecorder, miCivReplay;
    private ToolStripMenuItem miVhfRepeater;
    private ToolStripMenuItem miTxTimeout;
    private ToolStripMenuItem miMeterStyle;  // meter style sub-menu
    private ToolStripMenuItem miScopeStyle;  // v0.9.8.5: Panadapter / Waterfall display style
    private ToolStripMenuItem miPhoneRemote;
    private ToolStripMenuItem miExternalApps;
    private ToolStripMenuItem miMk2ExternalDisplay;
    private Mk2ExternalDisplayForm mk2ExternalDisplay;
    private SilverShadowVoiceStudioForm voiceStudio;
    private SilverShadowVoiceRogerStudioForm voiceRogerStudio;
    private ToolStripMenuItem miRecommendedRadioSetup;
    private readonly object recommendedRadioLock;
    /// <summary>
    /// Observed values and the UTC time each was seen, both keyed by the same int, under
    /// recommendedRadioLock.
    /// </summary>
    private readonly Dictionary<int, int> recommendedRadioObserved;
    private readonly Dictionary<int, DateTime> recommendedRadioObservedUtc;
    private int recommendedRadioSetupBusy;
    private bool recommendedRadioPromptScheduled;
    private volatile bool recommendedRadioInitialCheckComplete;
    private ToolStripMenuItem miWhatsNew;      // v0.9.1.9: clear What's New view
    private ToolStripMenuItem miFreqColor;      // v0.9.2.4: color of the large frequency readout
    private ToolStripMenuItem miLicenseInfo;    // v0.16: offline license status and support code
    private ToolStripMenuItem miActivateLicense; // v0.17: offline access-code activation
    private ToolStripMenuItem miDeactivateLicense; // v0.17.5: remove stored activation from this PC
    private Button btnAuto;
    private NumericUpDown nudRogerDelay;
    private PillButton btnView;
    private PillButton btnWfSpeed;
    private PillButton btnWfLevel;
    private PillButton btnWfColor;
    private PillButton btnScopeSpan;
    private PillButton btnScopeHold;
    private HudPanel bottomPanel;
    private HudPanel rightPanel;
    private Label rightRogerCaption;
    private Button rightRogerTest;
    private Panel rightFixedFooter;
    private Panel rightDeckTopLine;
    private Label rightDelayCaption;
    private Label rightDelayUnit;
    private Panel rightConnectionDivider;
    private Panel rightConnectionBlock;
    private HudPanel rigControlPanel;
    private Label lblSpectrumCaption;
    private RigLevelControl rigMic;
    private RigLevelControl rigComp;
    private RigLevelControl rigPower;
    private RigLevelControl rigMon;
    private RigLevelControl rigRf;
    private RigLevelControl rigSql;
    private RigLevelControl rigNr;
    private RigLevelControl rigNb;
    private PillButton btnThemeColor;
    private PillButton btnVoiceAudio;
    private PillButton btnTuner;
    private PillButton btnTuneStart;
    private Label lblTxControlCap;
    private Label lblRxControlCap;

    private Form voiceAudioForm;
    private volatile bool voiceLabOpen;
    private int voiceToneMode;       // 0 off, 1 TXT, 2 CTCSS, 3 TONE
    private RigLevelControl voiceMic;
    private RigLevelControl voiceCompLevel;
    private RigLevelControl voiceMonLevel;
    private RigLevelControl voiceVoxGain;
    private RigLevelControl voiceAntiVox;
    private VoiceValueControl voiceTxBass;
    private VoiceValueControl voiceTxTreble;
    private VoiceValueControl voiceRxBass;
    private VoiceValueControl voiceRxTreble;
    private VoiceValueControl voiceVoxDelay;
    private PillButton voiceCompToggle;
    private PillButton voiceMonToggle;
    private PillButton voiceVoxToggle;
    private PillButton voiceDelayModeButton;
    private PillButton voiceModeSsb;
    private PillButton voiceModeAm;
    private PillButton voiceModeFm;
    private MiniBar voicePwrMeter;
    private MiniBar voiceAlcMeter;
    private MiniBar voiceCompMeter;
    private volatile int compOn;
    private volatile int moniOn;
    private volatile int voxOn;
    private volatile int voxGainRaw;
    private volatile int antiVoxRaw;
    private volatile int voxDelayTenths;
    private volatile int voiceDelayMode;
    private volatile int compMeterRaw;
    private readonly int[] txToneBass;
    private readonly int[] txToneTreble;
    private readonly int[] rxToneBass;
    private readonly int[] rxToneTreble;
    private int voiceQueryPhase;
    private DateTime lastVoiceQuery;
    private readonly string[] voicePresets;
    private volatile int micGainRaw;
    private volatile int compLevelRaw;
    private volatile int rfPowerLevelRaw;
    private volatile int moniLevelRaw;
    private volatile int rfGainRaw;
    private volatile int sqlLevelRaw;
    private volatile int nrLevelRaw;
    private volatile int nbLevelRaw;
    private int rigLevelQueryPhase;
    private DateTime lastRigLevelQuery;
    private Color themeAccent;
    private Color frequencyColor;        // v0.9.2.4: frequency value color
    private Button[] toneButtons;
    private Button[] chButtons;
    private Button btn555;
    private Button btnQsoRec;
    private Button btnVoiceStudioMain;
    private Button btnMk2Main;
    private DualAudioMeter qsoLevelMeter;
    private ToolTip qsoRecToolTip;
    /// <summary>
    /// Recorder and level monitor for QSO audio; the final peak, clip, sample, rate and channel
    /// fields below hold figures for a finished recording.
    /// </summary>
    private SilverShadowWaveRecorder qsoRecorder;
    private SilverShadowWaveLevelMonitor qsoLevelMonitor;
    private DateTime qsoLevelMonitorNextRetryUtc;
    private string qsoLevelMonitorError;
    private Form audioDiagForm;
    private Label audioDiagInput;
    private Label audioDiagFormat;
    private Label audioDiagRx;
    private Label audioDiagMic;
    private Label audioDiagNote;
    private AudioScopeDisplay audioScopeDisplay;
    private DateTime qsoRecStarted;
    private string qsoRecPath;
    private string qsoRecSource;
    private string qsoRecordingFolder;
    private string qsoRecordingDevice;
    private string qsoPlaybackDevice;
    private bool qsoAutoNormalize;
    private double qsoRecNormalizeGainDb;
    private double qsoRecFinalPeak;
    private long qsoRecFinalClips;
    private long qsoRecFinalSamples;
    private int qsoRecFinalSampleRate;
    private int qsoRecFinalChannels;
    /// <summary>
    /// Frequency, mode and model captured when a recording starts.
    /// </summary>
    private long qsoRecStartFreq;
    private int qsoRecStartMode;
    private string qsoRecStartModel;
    /// <summary>
    /// Windows Forms timer for recording UI updates, ticking on the UI thread.
    /// </summary>
    private System.Windows.Forms.Timer qsoRecUiTimer;
    private MeterControl sMeter;
    private int screenLayoutMode;   // 0 automatic, 1 compact, 2 classic
    private bool compactMeterLayoutActive;
    private CompactMeterStrip compactMeterStrip;
    private PillButton btnCompactRoger;
    private ToolStripMenuItem miScreenLayout;
    private ToolStripMenuItem miScreenAuto;
    private ToolStripMenuItem miScreenCompact;
    private ToolStripMenuItem miScreenClassic;
    private int preferredDisplayZoom; // 0 automatic (85%), 85, 90, 100
    private Panel uiStage;
    private bool uiZoomBusy;
    private bool uiZoomApplied;
    private bool uiZoomQueued;
    private int lastVirtualWidth;
    private int lastVirtualHeight;
    /// <summary>
    /// Zoom factor actually applied, as a float, separate from the preferred setting above.
    /// </summary>
    private float actualDisplayZoom;
    private ToolStripMenuItem miZoomMenu;
    private ToolStripMenuItem miZoomAuto;
    private ToolStripMenuItem miZoom85;
    private ToolStripMenuItem miZoom90;
    private ToolStripMenuItem miZoom100;
    /// <summary>
    /// Original control states kept so zoom can be undone, plus fonts created for zooming, keyed by
    /// control.
    /// </summary>
    private readonly List<UiNodeState> zoomOriginal;
    private readonly Dictionary<Control, Font> ownedZoomFonts;
    private MiniBar sBar;
    private MiniBar pwrBar;
    private MiniBar swrBar;
    private MiniBar alcBar;
    private SpectrumPanel spectrum;
    private SpectrumPanel spectrumSub;
    private Label lblScopeMainTag;
    private Label lblScopeSubTag;
    /// <summary>
    /// The three Windows Forms timers tick on the UI thread.
    /// </summary>
    private System.Windows.Forms.Timer uiTimer;
    private System.Windows.Forms.Timer brandTimer;
    private System.Windows.Forms.Timer trialTimer;

    // Optional local web remote.
    private Thread webThread;
    /// <summary>
    /// Listener for the web remote on a thread of its own; webRunning is volatile so that thread
    /// sees a stop request.
    /// </summary>
    private TcpListener webListener;
    private volatile bool webRunning;
    private string localIp;

    /// <summary>
    /// CAT broker listener and thread; catBrokerRunning is volatile for the same reason as
    /// webRunning.
    /// </summary>
    private Thread catBrokerThread;
    private TcpListener catBrokerListener;
    private volatile bool catBrokerRunning;
    private bool catBrokerEnabled;
    private bool catBrokerAllowTx;
    private int catBrokerPort;
    /// <summary>
    /// Long counts of clients, commands and rejected clients; like the CI-V counters they cannot be
    /// volatile.
    /// </summary>
    private long catBrokerClients;
    private long catBrokerCommands;
    private long catBrokerRejectedClients;
    private int catBrokerClientSerial;
    /// <summary>
    /// Separate locks for broker PTT and for session bookkeeping.
    /// </summary>
    private readonly object catBrokerPttLock;
    private readonly object catBrokerSessionLock;
    /// <summary>
    /// Client ids are ints from catBrokerClientSerial; the set marks clients in VFO mode and the
    /// dictionary maps an id to its open socket.
    /// </summary>
    private readonly HashSet<int> catBrokerVfoModeClients;
    private readonly Dictionary<int, TcpClient> catBrokerActiveClientSockets;
    /// <summary>
    /// Int id of the client that owns transmit.
    /// </summary>
    private int catBrokerTxOwner;
    private volatile bool catBrokerExternalTxSession;
    private string catBrokerLastClient;
    private string catBrokerLastCommand;
    private string catBrokerLastError;
    private bool phoneRemoteEnabled;
    private string phoneRemotePin;
    private string preferredCom;
    /// <summary>
    /// Threading timer for reconnection, so its callback runs on a pool thread.
    /// </summary>
    private System.Threading.Timer reconnectTimer;
    private int fastMeterPhase;
    private int fastTxMeterPhase;
    private volatile bool autoReconnectArmed;
    private string autoReconnectPort;
    private int reconnectAttemptBusy;
    private int reconnectAttempts;
    private DateTime lastReconnectSuccess;

    // Optional secondary live spectrum input over UDP.
    private Thread spectrumUdpThread64;
    /// <summary>
    /// Per-port UDP listener state: one thread, one client and separate raw, XML and data packet
    /// counts for each of the two ports.
    /// </summary>
    private Thread spectrumUdpThread65;
    private UdpClient spectrumUdp64;
    private UdpClient spectrumUdp65;
    private volatile bool spectrumUdpRunning;
    private int udpRawPackets64, udpRawPackets65;
    private int udpXmlPackets64, udpXmlPackets65;
    private int udpDataPackets64, udpDataPackets65;
    private volatile bool udpListenerReady64, udpListenerReady65;
    private string udpBindError64, udpBindError65;
    /// <summary>
    /// Low and high edges of the UDP scope span, kept as longs.
    /// </summary>
    private long udpScopeLowHz, udpScopeHighHz;
    private DateTime lastUdpSpectrum;
    private DateTime lastUdpRaw64, lastUdpRaw65;
    private string udpSource64, udpSource65;

    // Local CI-V transparent bridge.
    private SerialPort bridgeRadio;
    private SerialPort bridgeVirtual;
    private Thread bridgeRadioThread;
    private Thread bridgeVirtualThread;
    private volatile bool bridgeRunning;
    /// <summary>
    /// One lock for parsing and one for writing, so parsing and writing do not have to wait for
    /// each other.
    /// </summary>
    private readonly object bridgeParseLock;
    private readonly object bridgeWriteLock;
    private readonly List<byte> bridgeParseBuffer;
    private readonly List<byte> bridgeWaveform;
    private UdpClient bridgeFeedUdp;
    /// <summary>
    /// Fixed endpoint for the UDP feed; readonly keeps the reference, not the address inside it.
    /// </summary>
    private readonly IPEndPoint bridgeFeedEndpoint;
    private int bridgeExpectedDivision;
    private int bridgeMaxDivision;
    private int bridgeScopeMode;
    private long bridgeLowHz;
    private long bridgeHighHz;
    private int bridgeOutOfRange;
    private int bridgeLastSampleCount;
    /// <summary>
    /// The SUB receiver repeats the MAIN scope fields: waveform, divisions, mode, edges,
    /// out-of-range flag, sample count and last range.
    /// </summary>
    private readonly List<byte> bridgeSubWaveform;
    private int bridgeSubExpectedDivision;
    private int bridgeSubMaxDivision;
    private int bridgeSubScopeMode;
    private long bridgeSubLowHz;
    private long bridgeSubHighHz;
    private int bridgeSubOutOfRange;
    private int bridgeSubLastSampleCount;
    private string bridgeSubLastRange;
    private string bridgeSubLastScopeReject;
    private DateTime bridgeSubLastSweep;
    /// <summary>
    /// Byte counts in each direction plus frame, sweep and bad-sweep counts for the bridge.
    /// </summary>
    private long bridgeRadioToWinBytes;
    private long bridgeWinToRadioBytes;
    private long bridgeCivFrames;
    private long bridgeScopeFrames;
    private long bridgeSweeps;
    private long bridgeBadSweeps;
    private long bridgeUdpSweeps;
    private string bridgeLastRange;
    private string bridgeLastError;
    private string bridgeLastScopeReject;
    private DateTime bridgeLastTraffic;
    private DateTime bridgeLastSweep;
    private DateTime lastDirectScopeKick;
    private DateTime lastScopeBandApply;
    /// <summary>
    /// Requested scope edges and tick stamps, stored as longs.
    /// </summary>
    private long scopeRequestedLowHz;
    private long scopeRequestedHighHz;
    private long scopeRequestTicks;
    private long scopeLastConfirmedTicks;
    private long bridgeStaleSweeps;
    private int scopeMetadataConfirmations;
    /// <summary>
    /// Start and end ticks of the grace window after transmit that uses the resume constants above.
    /// </summary>
    private long scopeTxResumeStartedTicks;
    private long scopeTxResumeUntilTicks;
    private volatile DirectScopeState directScopeState;
    private int scopeRecoveryAttempts;
    private int scopeRecoveryBusy;
    private bool scopeCenterFallback;
    private int scopeCenterSpanHz;
    private int scopeUserSpanHz;
    /// <summary>
    /// Readonly array of span choices selected through scopeUserSpanHz.
    /// </summary>
    private readonly int[] scopeUserSpans;
    private bool replayMode;
    /// <summary>
    /// Replay entries are played back from replayIndex onward, timed from replayStartUtc and scaled
    /// by replaySpeed.
    /// </summary>
    private readonly List<CivReplayEntry> replayEntries;
    private int replayIndex;
    private DateTime replayStartUtc;
    private double replaySpeed;
    private System.Windows.Forms.Timer replayTimer;
    private string replayFileName;
    private string lastDiagnosticPackPath;
    private string lastDiagnosticServerId;

    private int vhfDuplexMode;   // 0=Simplex, 1=Duplex (-) / TX below, 2=Duplex (+) / TX above
    private long vhfOffsetHz;    // v0.9.2.5: user-entered VHF/UHF offset. 0 = no auto shift.
    private int vhfToneMode;     // 0=off, 1=TONE, 2=CTCSS encode
    private double vhfToneHz;    // predefined CTCSS encode tone, default 88.5 Hz
    private long vhfStepHz;      // v0.9.2.5: wheel/button tuning step on VHF/UHF
    private Label lblBridge;
    private Button btnBridgeDiag;
    private Form bridgeDiagForm;
    private TextBox bridgeDiagText;
    private System.Windows.Forms.Timer bridgeDiagTimer;
    private bool bridgeDiagUserHold;
    private ToolStripMenuItem miLanguageDutch;
    private ToolStripMenuItem miLanguageEnglish;
    private static MethodInvoker dp;
    /// <summary>
    /// With no profile this returns 0x94; with one, it returns that profile's CivAddress.
    /// </summary>
    private byte RadioAddress { get { return activeRadioProfile == null ? (byte)0x94 : activeRadioProfile.CivAddress; } }
    /// <summary>
    /// Falls back to 115200 baud when no profile is active.
    /// </summary>
    private int RadioBaudRate { get { return activeRadioProfile == null ? 115200 : activeRadioProfile.BaudRate; } }
    /// <summary>
    /// Falls back to a fixed model string when no profile is active.
    /// </summary>
    private string RadioModelName { get { return activeRadioProfile == null ? "IC-7300" : activeRadioProfile.Model; } }
}
