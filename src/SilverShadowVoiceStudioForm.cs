/*
 * Runs a Windows Forms test bench for microphone effects: it records a WAV clip of up to 12
 * seconds, plays it back raw or processed, exports the processed copy, and runs a live
 * mic-to-output effects stream. ReadSettings gathers the sliders, preset, voice mode and effects
 * rack into one settings object, used for offline processing and pushed to the running live stream
 * whenever a control changes. An 80 ms timer drives every meter and ends recordings, while a
 * second timer delays rack saves. Recording and live mode exclude each other, and closing saves
 * settings before stopping audio.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Owns the recorder, the player and at most one live-voice instance, and creates and disposes them
/// itself. The owner form can query live radio audio, mute the roger and request a settings save
/// through the public members.
/// </summary>
public sealed class SilverShadowVoiceStudioForm : Form
{
    private const int MAX_RECORD_SECONDS = 12;
    /// <summary>
    /// Extra entry always appended to the microphone list. BeginRecording compares the selected
    /// text to this value to call StartWindowsDefaultMicrophone instead of opening a named input
    /// device.
    /// </summary>
    private const string WINDOWS_DEFAULT_MIC = "Windows standaardmicrofoon (laptop)";
    private readonly ComboBox input = new ComboBox();
    private readonly ComboBox output = new ComboBox();
    private readonly ComboBox preset = new ComboBox();
    private readonly ComboBox voiceMode = new ComboBox();
    private readonly ProgressBar micMeter = new ProgressBar();
    private readonly Label peakText = new Label();
    private readonly Label status = new Label();
    private readonly Label durationText = new Label();
    private readonly Label warning = new Label();
    private readonly Button recButton = new Button();
    private readonly Button stopButton = new Button();
    private readonly Button dryButton = new Button();
    private readonly Button fxButton = new Button();
    private readonly Button exportButton = new Button();
    private readonly Button bypassButton = new Button();
    private readonly Button stopAudioButton = new Button();
    /// <summary>
    /// sliders, values, sliderLabels and sliderRows are filled together in AddSlider under the same
    /// key. LayoutEffects and ReadSettings index all of them by the ten keys, so each key must be
    /// registered in every dictionary.
    /// </summary>
    private readonly Dictionary<string, TrackBar> sliders = new Dictionary<string, TrackBar>();
    private readonly Dictionary<string, Label> values = new Dictionary<string, Label>();
    private readonly Dictionary<string, Label> sliderLabels = new Dictionary<string, Label>();
    private readonly Dictionary<string, Panel> sliderRows = new Dictionary<string, Panel>();
    private Panel uiScroller;
    private Panel uiCanvas;
    private Panel devicesPanel;
    private Panel capturePanel;
    private Panel streamPanel;
    private Panel editorPanel;
    /// <summary>
    /// Re-entrancy guard, because resizing panels and setting AutoScrollMinSize inside
    /// LayoutResponsive can raise Resize again.
    /// </summary>
    private bool inResponsiveLayout;
    private Label liveVolumeHint;
    private Label effectsHelp;
    private Label effectsLastHint;
    private Label effectsNote;
    /// <summary>
    /// Assigned in the constructor only after BuildUi and LoadDevices, so RefreshMeter never runs
    /// against controls that do not exist yet.
    /// </summary>
    private readonly Timer uiTimer;
    private readonly ToolTip helpTip = new ToolTip();
    public Action ReturnToRadioRequested { get; set; }
    private readonly ComboBox liveOutput = new ComboBox();
    private readonly Button liveStart = new Button();
    private readonly Button liveStop = new Button();
    private readonly Button liveReset = new Button();
    private readonly TrackBar liveVolume = new TrackBar();
    private readonly ProgressBar liveMicMeter = new ProgressBar();
    private readonly ProgressBar liveTxMeter = new ProgressBar();
    private readonly Label liveMicLabel = new Label();
    private readonly Label liveTxLabel = new Label();
    private readonly Label liveClipLabel = new Label();
    private readonly Label liveStatus = new Label();
    /// <summary>
    /// Handed unchanged to the live-voice instance in StartLive; this form never calls it itself.
    /// </summary>
    private readonly Func<bool> txConfirmed;
    /// <summary>
    /// Null while no live stream exists. StopLive clears the field before disposing, so IsLive
    /// reads false even if Dispose throws.
    /// </summary>
    private SilverShadowLiveVoice live;
    private SilverShadowWaveRecorder recorder;
    private SilverShadowWavePlayer player;
    /// <summary>
    /// An empty string means no usable recording; FinishRecording and the stop error path reset it
    /// so the playback buttons are disabled.
    /// </summary>
    private string rawWav = "";
    private string processedWav = "";
    private readonly string directory;
    private DateTime recStarted;
    /// <summary>
    /// Set in FormClosing; SetStatus, SetLiveStatus and RefreshMeter check it so nothing writes to
    /// controls while the form shuts down.
    /// </summary>
    private bool closing;
    private bool bypass;
    /// <summary>
    /// Replaced as a whole by each snapshot from the rack window; ReadSettings passes rack.Clone()
    /// into every settings object it builds.
    /// </summary>
    private SilverShadowRackSettings rack = new SilverShadowRackSettings();
    private SilverShadowFxRackForm rackWindow;
    /// <summary>
    /// Delayed save for rack edits: every snapshot restarts it, so the rack is written 850 ms after
    /// the last change instead of once per slider movement.
    /// </summary>
    private readonly Timer rackSaveTimer = new Timer();

    /// <summary>
    /// The steps run in a set order: the rack loads before BuildUi because the rack window receives
    /// it, the sliders exist before the preset index is set, and saved settings are restored after
    /// the defaults so they win.
    /// </summary>
    public SilverShadowVoiceStudioForm(Func<bool> confirmedRadioTx)
    {
        txConfirmed = confirmedRadioTx;
        Text = "Silver Shadow • VOICE STUDIO / VOICE CHANGER TEST";
        Icon = SystemIcons.Application; BackColor = BG; ForeColor = FG;
        Font = new Font("Segoe UI", 10.25f);
        MinimumSize = new Size(780, 530);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = true; MaximizeBox = true;
        Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Fits the client area to the current screen, within fixed limits. A 1920×1040 work area
        // gives 1010×670. A 1280×680 area gives width min(1010, 1224) = 1010 and height min(670,
        // 608) = 608.
        ClientSize = new Size(Math.Max(760, Math.Min(1010, wa.Width - 56)), Math.Max(490, Math.Min(670, wa.Height - 72)));
        StartPosition = FormStartPosition.Manual; Location = new Point(wa.Left + 12, wa.Top + 14);
        AutoScaleMode = AutoScaleMode.Dpi; KeyPreview = true;
        // KeyPreview lets the form see Ctrl+R before the focused control. SuppressKeyPress stops
        // the key from also reaching that control, for example a combo box.
        KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Control && e.KeyCode == Keys.R) { ReturnToRadio(); e.Handled = true; e.SuppressKeyPress = true; } };
        // Recordings and processed copies are written here; BeginRecording and Process create the
        // folder on demand.
        directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SilverShadow", "VoiceStudioTests");
        // Laatst gebruikte effectrack automatisch terughalen.
        try
        {
            // A missing file keeps the default rack. Any load error also falls back to a fresh
            // default rack, so a damaged file cannot stop the window from opening.
            if (File.Exists(SilverShadowRackSettings.LastUsedFile))
                rack = SilverShadowRackSettings.Load(SilverShadowRackSettings.LastUsedFile);
        }
        catch { rack = new SilverShadowRackSettings(); }
        recorder = new SilverShadowWaveRecorder();
        player = new SilverShadowWavePlayer();
        BuildUi();
        LoadDevices();
        // Setting index 0 raises SelectedIndexChanged, which runs ApplyPreset for the first preset
        // and so needs the sliders BuildUi has just created. The voice-mode line below then runs
        // ApplyVoiceMode, which sets pitch and formant to 0.
        preset.SelectedIndex = 0;
        voiceMode.SelectedIndex = 0;
        RestoreVoiceStudioSettings();
        // Ticks every 80 ms, about 12 times a second, and refreshes both the recording meter and
        // the live meters.
        uiTimer = new Timer(); uiTimer.Interval = 80; uiTimer.Tick += delegate { RefreshMeter(); };
        rackSaveTimer.Interval = 850;
        // The timer stops itself before saving, so one burst of edits produces exactly one save.
        rackSaveTimer.Tick += delegate { rackSaveTimer.Stop(); SaveActiveRack(); };
        uiTimer.Start();
        // Settings are saved while the controls still hold their values; closing is then set so
        // later steps post no status text. The pending rack save is flushed at once, the rack
        // window is closed, and all audio stops before disposal.
        FormClosing += delegate { SaveVoiceStudioSettings(); closing = true; rackSaveTimer.Stop(); SaveActiveRack(); if (rackWindow != null && !rackWindow.IsDisposed) rackWindow.Close(); uiTimer.Stop(); StopLive(); SafeStopRecording(); try { player.Stop(); } catch { } };
        // Disposal waits for FormClosed so nothing still running from FormClosing touches a
        // disposed recorder or player.
        FormClosed += delegate { if (recorder != null) recorder.Dispose(); if (player != null) player.Dispose(); uiTimer.Dispose(); rackSaveTimer.Dispose(); };
    }
    private static string LastVoiceStudioSettingsFile
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "SilverShadow", "VoiceStudioPresets", "LastVoiceStudio.ini");
        }
    }
    /// <summary>
    /// Writes a header line and then key=value lines in invariant culture, so numbers read back the
    /// same under any regional setting. Devices are stored by display name and restored only on an
    /// exact name match.
    /// </summary>
    private void SaveVoiceStudioSettings()
    {
        try
        {
            string tempPath = LastVoiceStudioSettingsFile;
            Directory.CreateDirectory(Path.GetDirectoryName(tempPath));
            var lines = new List<string>();
            // RestoreVoiceStudioSettings ignores any file whose first line differs from this
            // header.
            lines.Add("SILVERSHADOW_VOICE_V1");
            lines.Add("Preset=" + preset.SelectedIndex.ToString(CultureInfo.InvariantCulture));
            lines.Add("Voice=" + voiceMode.SelectedIndex.ToString(CultureInfo.InvariantCulture));
            lines.Add("LiveVolume=" + liveVolume.Value.ToString(CultureInfo.InvariantCulture));
            lines.Add("Bypass=" + (bypass ? "1" : "0"));
            // One line per slider, such as Slider.BASS=2; the key must match the dictionary key
            // used in AddSlider.
            foreach (var item in sliders)
                lines.Add("Slider." + item.Key + "=" + item.Value.Value.ToString(CultureInfo.InvariantCulture));
            lines.Add("Input=" + (input.SelectedItem == null ? "" : input.SelectedItem.ToString()));
            lines.Add("Output=" + (output.SelectedItem == null ? "" : output.SelectedItem.ToString()));
            lines.Add("LiveOutput=" + (liveOutput.SelectedItem == null ? "" : liveOutput.SelectedItem.ToString()));
            // The lines go to a .tmp file first, so a failed write leaves the previous settings
            // file untouched.
            string temp = tempPath + ".tmp";
            // Written without a byte-order mark; the reader's UTF-8 decoding accepts the file
            // either way.
            File.WriteAllLines(temp, lines.ToArray(), new System.Text.UTF8Encoding(false));
            if (File.Exists(tempPath)) File.Delete(tempPath);
            File.Move(temp, tempPath);
        }
        catch (Exception ex)
        {
            // Errors show in the status line only while the window is still open; during closing
            // they are dropped.
            if (!closing && !IsDisposed) SetStatus("Voice-instellingen opslaan mislukt: " + ex.Message);
        }
    }
    /// <summary>
    /// An empty name or a name not in the list leaves the selection LoadDevices already made, so an
    /// unplugged device falls back to the automatic choice.
    /// </summary>
    private static void RestoreDevice(ComboBox box, string deviceName)
    {
        if (string.IsNullOrEmpty(deviceName))
            return;

        // FindStringExact compares the whole item text without regard to case.
        int index = box.FindStringExact(deviceName);
        if (index >= 0)
            box.SelectedIndex = index;
    }
    /// <summary>
    /// Each value is checked on its own: a malformed or out-of-range entry is skipped while the
    /// rest still apply. Any exception only posts a status message.
    /// </summary>
    private void RestoreVoiceStudioSettings()
    {
        try
        {
            string tempPath = LastVoiceStudioSettingsFile;
            if (!File.Exists(tempPath))
                return;

            FileInfo info = new FileInfo(tempPath);
            // Files larger than 4096 bytes are ignored without being read.
            if (info.Length > 4096)
                return;

            string[] lines = File.ReadAllLines(tempPath, System.Text.Encoding.UTF8);
            if (lines.Length < 1 || lines[0] != "SILVERSHADOW_VOICE_V1")
                return;

            // Lines without '=' or with '=' first are skipped, and a later duplicate key
            // overwrites an earlier one. The value keeps anything after the first '=':
            // "Input=Mic=1" gives key "Input" and value "Mic=1".
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < lines.Length; i++)
            {
                int split = lines[i].IndexOf('=');
                if (split > 0)
                    values[lines[i].Substring(0, split)] = lines[i].Substring(split + 1);
            }

            int number;
            string raw;
            // Preset and voice mode are restored before the sliders on purpose: their change
            // handlers overwrite slider values, so restoring the sliders afterwards keeps the
            // saved slider positions.
            if (values.TryGetValue("Preset", out raw) &&
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) &&
                number >= 0 && number < preset.Items.Count)
                preset.SelectedIndex = number;

            if (values.TryGetValue("Voice", out raw) &&
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) &&
                number >= 0 && number < voiceMode.Items.Count)
                voiceMode.SelectedIndex = number;

            // Each saved value is clamped to its slider's range. A saved BASS of 20 becomes 12,
            // because BASS runs from -12 to 12.
            foreach (var pair in sliders)
            {
                if (values.TryGetValue("Slider." + pair.Key, out raw) &&
                    int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    pair.Value.Value = Math.Max(pair.Value.Minimum, Math.Min(pair.Value.Maximum, number));
            }

            if (values.TryGetValue("LiveVolume", out raw) &&
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                liveVolume.Value = Math.Max(liveVolume.Minimum, Math.Min(liveVolume.Maximum, number));

            // Setting TrackBar.Value in code does not raise Scroll, so the volume hint that the
            // Scroll handler normally updates is refreshed by hand here.
            if (liveVolumeHint != null)
                liveVolumeHint.Text = liveVolume.Value.ToString(CultureInfo.InvariantCulture) + "% TX volume";

            // A missing key or any value other than "1" turns bypass off; the button text is
            // synced to match.
            bypass = values.TryGetValue("Bypass", out raw) && raw == "1";
            bypassButton.Text = "BYPASS: " + (bypass ? "AAN" : "UIT");

            // Device selections come last. Their change handlers call UpdateControls, which then
            // sees the restored state.
            if (values.TryGetValue("Input", out raw))
                RestoreDevice(input, raw);

            if (values.TryGetValue("Output", out raw))
                RestoreDevice(output, raw);

            if (values.TryGetValue("LiveOutput", out raw))
                RestoreDevice(liveOutput, raw);
        }
        catch (Exception ex)
        {
            if (!IsDisposed && !closing)
                SetStatus("Instellingen herstellen mislukt: " + ex.Message);
        }
    }

    // Sla de huidige Voice Studio en effectenrack op zonder de tool te sluiten.
    public void SaveSessionSettings()
    {
        if (IsDisposed || closing) return;
        rackSaveTimer.Stop();
        SaveVoiceStudioSettings();
        SaveActiveRack();
    }
    /// <summary>
    /// Always writes to the shared last-used rack file that the constructor loads at startup.
    /// </summary>
    private void SaveActiveRack()
    {
        try { rack.Save(SilverShadowRackSettings.LastUsedFile); }
        catch (Exception ex) { if (!IsDisposed && !closing) SetStatus("Effecten opslaan mislukt: " + ex.Message); }
    }
    private Label TextLabel(string text, float size, Color color, bool bold)
    { return new Label { AutoSize = false, Text = text, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = false }; }
    /// <summary>
    /// Builds a flat button, highlighted with cyan when asked; in BuildUi it is used for the device
    /// refresh button.
    /// </summary>
    private Button Action(string label, int width, bool highlight)
    { return new Button { Text = label, Width = width, Height = 38, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 1, BorderColor = highlight ? CYAN : Color.FromArgb(56, 81, 94) }, BackColor = highlight ? Color.FromArgb(13, 72, 86) : TILE, ForeColor = highlight ? Color.White : FG, Font = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold), Margin = new Padding(4) }; }

    /// <summary>
    /// The title label is added first, so it is Controls[0], which MoveSectionTitle depends on. The
    /// panel goes onto uiCanvas, so BuildUi must create the canvas before any section.
    /// </summary>
    private Panel Section(string title, int top, int height)
    {
        Panel p = new Panel();
        p.BackColor = TILE; p.Top = top; p.Height = height; p.Left = 18; p.Width = 960; p.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        Label cap = TextLabel(title, 10.8f, CYAN, true);
        cap.SetBounds(16, 8, 900, 32); p.Controls.Add(cap); uiCanvas.Controls.Add(p); return p;
    }

    /// <summary>
    /// Owner-draw handler for the dark combo boxes. Index can be -1 when the box has no selection,
    /// so only the background and focus rectangle are drawn then.
    /// </summary>
    private void PaintDarkCombo(object sender, DrawItemEventArgs e)
    {
        ComboBox cb = (ComboBox)sender;
        Color back = (e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(15, 84, 113) : Color.FromArgb(26, 40, 53);
        using (SolidBrush br = new SolidBrush(back)) e.Graphics.FillRectangle(br, e.Bounds);
        if (e.Index >= 0 && e.Index < cb.Items.Count)
        {
            string text = cb.Items[e.Index].ToString();
            TextRenderer.DrawText(e.Graphics, text, cb.Font, e.Bounds, Color.White, back, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
        e.DrawFocusRectangle();
    }

    /// <summary>
    /// Also keeps the tooltip and drop-down width in step with the selected item through
    /// UpdateDeviceTip.
    /// </summary>
    private void StyleDarkCombo(ComboBox cb)
    {
        cb.DrawMode = DrawMode.OwnerDrawFixed; cb.ItemHeight = 24;
        cb.BackColor = Color.FromArgb(26, 40, 53); cb.ForeColor = Color.White;
        cb.DrawItem += new DrawItemEventHandler(this.PaintDarkCombo);
        cb.SelectedIndexChanged += delegate { UpdateDeviceTip(cb); };
    }

    /// <summary>
    /// An assigned ReturnToRadioRequested delegate takes full control. Without one, this window
    /// minimizes, and an owner still alive is restored if minimized and brought to the front.
    /// </summary>
    private void ReturnToRadio()
    {
        if (ReturnToRadioRequested != null)
        {
            ReturnToRadioRequested();
            return;
        }
        WindowState = FormWindowState.Minimized;
        if (Owner != null && !Owner.IsDisposed)
        {
            if (Owner.WindowState == FormWindowState.Minimized) Owner.WindowState = FormWindowState.Normal;
            Owner.BringToFront();
            Owner.Activate();
        }
    }

    /// <summary>
    /// Creates every control once. The positions set here are only starting values:
    /// LayoutResponsive and its helpers reposition nearly everything and run again on Resize and
    /// Shown.
    /// </summary>
    private void BuildUi()
    {
        helpTip.AutoPopDelay = 18000; helpTip.InitialDelay = 450; helpTip.ReshowDelay = 120; helpTip.ShowAlways = true;
        Label title = TextLabel("VOICE STUDIO", 21f, Color.White, true);
        title.SetBounds(22, 7, 430, 42); title.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        title.Width = Math.Max(370, ClientSize.Width - 46); Controls.Add(title);
        title.SetBounds(24, 7, Math.Max(370, ClientSize.Width - 46), 46);
        // The title stretches by hand on resize; its anchor has no Right edge.
        Resize += delegate { if (!IsDisposed) title.Width = Math.Max(370, ClientSize.Width - 46); };
        Label sub = TextLabel("LIVE MIC  •  USB naar Icom via bestaande TX  •  lokaal opnemen en vergelijken", 10f, MUTED, false);
        sub.SetBounds(24, 53, ClientSize.Width - 46, 40); sub.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(sub);
        // The scrolling area starts below the 98 px header. Its canvas has no size until
        // LayoutResponsive sets it and AutoScrollMinSize to match.
        uiScroller = new Panel();
        uiScroller.Location = new Point(0, 98);
        uiScroller.Size = new Size(ClientSize.Width, ClientSize.Height - 98);
        uiScroller.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        uiScroller.AutoScroll = true;
        uiScroller.Padding = new Padding(0, 0, 12, 14);
        uiScroller.AutoScrollMinSize = new Size(0, 0);
        uiCanvas = new Panel { Location = new Point(0, 0), BackColor = BG };
        uiScroller.Controls.Add(uiCanvas); Controls.Add(uiScroller); title.BringToFront(); sub.BringToFront();

        Panel setup = Section("1   MICROFOON EN LUISTERUITGANG", 10, 191);
        devicesPanel = setup;
        Label inLab = TextLabel("Microfoon", 10f, FG, true); inLab.SetBounds(16, 43, 430, 26); setup.Controls.Add(inLab);
        input.SetBounds(16, 73, 442, 33); input.DropDownStyle = ComboBoxStyle.DropDownList; StyleDarkCombo(input);
        input.SelectedIndexChanged += delegate { UpdateControls(); if (input.SelectedItem != null) SetStatus("Microfoon: " + input.SelectedItem.ToString()); };
        setup.Controls.Add(input);
        Label outLab = TextLabel("Afspeelapparaat", 10f, FG, true); outLab.SetBounds(476, 43, 442, 26); setup.Controls.Add(outLab);
        output.SetBounds(476, 73, 442, 33); output.DropDownStyle = ComboBoxStyle.DropDownList; StyleDarkCombo(output);
        output.SelectedIndexChanged += delegate { UpdateControls(); }; setup.Controls.Add(output);
        Button refresh = Action("APPARATEN VERNIEUWEN", 215, false); refresh.SetBounds(16, 126, 215, 39);
        // LoadDevices clears and refills the device lists, so it is refused while a recording or
        // live stream uses the selected devices.
        refresh.Click += delegate { if (IsRecording || IsLive) { SetStatus("Stop eerst opname of LIVE MIC om apparaten te vernieuwen."); return; } LoadDevices(); };
        setup.Controls.Add(refresh);
        helpTip.SetToolTip(refresh, "Scan opnieuw naar microfoons en audio-uitgangen.");
        warning.Text = "Gebruik voor lokaal beluisteren een hoofdtelefoon.\nLet op: USB Audio CODEC kan ook de Icom van geluid voorzien."; warning.ForeColor = Color.FromArgb(228, 183, 98);
        warning.SetBounds(247, 117, 683, 61); setup.Controls.Add(warning);
        helpTip.SetToolTip(warning, warning.Text);

        Panel capture = Section("2   STEM OPNEMEN EN VERGELIJKEN", 213, 230);
        capturePanel = capture;
        // The button text and the 12.0 s limit in RefreshMeter both stand for the recording
        // length.
        recButton.Text = "●  NEEM 12 SEC OP"; StyleButton(recButton, 175, true); recButton.SetBounds(13, 51, 175, 41);
        recButton.Click += delegate { BeginRecording(); }; capture.Controls.Add(recButton);
        StyleButton(stopButton, 130, false); stopButton.Text = "■  STOP"; stopButton.SetBounds(198, 51, 130, 41);
        stopButton.Click += delegate { FinishRecording(); }; capture.Controls.Add(stopButton);
        durationText.Text = "0.0 / 12.0 s"; durationText.ForeColor = FG; durationText.SetBounds(341, 51, 123, 41); capture.Controls.Add(durationText);
        micMeter.SetBounds(473, 59, 280, 25); micMeter.Minimum = 0; micMeter.Maximum = 1000; micMeter.Style = ProgressBarStyle.Continuous;
        capture.Controls.Add(micMeter);
        peakText.Text = "-∞ dBFS"; peakText.ForeColor = CYAN; peakText.SetBounds(771, 51, 165, 41); capture.Controls.Add(peakText);
        StyleButton(dryButton, 167, false); dryButton.Text = "▶  ORIGINEEL"; dryButton.SetBounds(13, 111, 167, 43);
        dryButton.Click += delegate { Play(false); }; capture.Controls.Add(dryButton);
        StyleButton(fxButton, 167, true); fxButton.Text = "▶  MET EFFECTEN"; fxButton.SetBounds(190, 111, 167, 43);
        fxButton.Click += delegate { Play(true); }; capture.Controls.Add(fxButton);
        StyleButton(exportButton, 166, false); exportButton.Text = "OPSLAAN FX WAV"; exportButton.SetBounds(367, 111, 166, 43);
        exportButton.Click += delegate { ExportFx(); }; capture.Controls.Add(exportButton);
        StyleButton(bypassButton, 166, false); bypassButton.Text = "BYPASS: UIT"; bypassButton.SetBounds(543, 111, 166, 43);
        // Bypass affects playback, export and the live stream. A running stream is reconfigured at
        // once, because it does not read this field itself.
        bypassButton.Click += delegate {
            bypass = !bypass; bypassButton.Text = "BYPASS: " + (bypass ? "AAN" : "UIT");
            if (live != null && live.Running) live.Configure(ReadSettings(), bypass, liveVolume.Value);
            SetStatus(bypass ? "BYPASS: effecten uit (ook LIVE MIC)." : "Effecten ingeschakeld.");
        };
        capture.Controls.Add(bypassButton);
        StyleButton(stopAudioButton, 166, false); stopAudioButton.Text = "■  STOP AUDIO"; stopAudioButton.SetBounds(719, 111, 166, 43);
        stopAudioButton.Click += delegate { player.Stop(); SetStatus("Afspelen gestopt."); }; capture.Controls.Add(stopAudioButton);
        status.Text = "Kies je microfoon. Je kunt opnemen of LIVE MIC apart starten (niet tegelijk)."; status.ForeColor = MUTED; status.SetBounds(14, 167, 915, 46);
        capture.Controls.Add(status);
        helpTip.SetToolTip(status, "Opname- en afspeelmeldingen worden hier weergegeven.");

        // Live section: mic through the effect chain to the chosen live output. Radio outputs are
        // confirmed in StartLive and gated by txConfirmed.
        Panel stream = Section("3   LIVE MICROFOON → EFFECTEN → USB / LOKAAL", 455, 277);
        streamPanel = stream;
        Label oLab = TextLabel("Live-uitgang: USB Audio CODEC (Icom) of hoofdtelefoon (preview)", 9.8f, FG, false);
        oLab.SetBounds(17, 36, 915, 28); stream.Controls.Add(oLab);
        liveOutput.SetBounds(17, 70, 438, 33); liveOutput.DropDownStyle = ComboBoxStyle.DropDownList; StyleDarkCombo(liveOutput);
        liveOutput.SelectedIndexChanged += delegate { UpdateControls(); }; stream.Controls.Add(liveOutput);
        StyleButton(liveStart, 168, true); liveStart.Text = "▶  START LIVE MIC"; liveStart.SetBounds(470, 65, 173, 41);
        liveStart.Click += delegate { StartLive(); }; stream.Controls.Add(liveStart);
        StyleButton(liveStop, 136, false); liveStop.Text = "■  STOP LIVE"; liveStop.SetBounds(650, 65, 138, 41);
        liveStop.Click += delegate { StopLive(); UpdateControls(); SetLiveStatus("Live audio gestopt."); }; stream.Controls.Add(liveStop);
        StyleButton(liveReset, 133, false); liveReset.Text = "RESET CLIP"; liveReset.SetBounds(795, 65, 137, 41);
        liveReset.Click += delegate { if (live != null) live.ResetClips(); }; stream.Controls.Add(liveReset);
        Label vLab = TextLabel("TX-uitgangsvolume", 10f, FG, true); vLab.SetBounds(17, 112, 320, 25); stream.Controls.Add(vLab);
        // Starts at 55%, matching the hint label created just below.
        liveVolume.Minimum = 0; liveVolume.Maximum = 100; liveVolume.Value = 55; liveVolume.AutoSize = false; liveVolume.TickStyle = TickStyle.None;
        liveVolume.SetBounds(340, 107, 205, 33); liveVolume.BackColor = TILE;
        // Two Scroll handlers sit on the volume bar: this one reconfigures the running live
        // stream, and the one below refreshes the hint text.
        liveVolume.Scroll += delegate { if (live != null && live.Running) live.Configure(ReadSettings(), bypass, liveVolume.Value); }; stream.Controls.Add(liveVolume);
        liveVolumeHint = TextLabel("55% TX volume", 9.5f, CYAN, true); liveVolumeHint.SetBounds(548, 110, 215, 26); stream.Controls.Add(liveVolumeHint);
        liveVolume.Scroll += delegate { liveVolumeHint.Text = liveVolume.Value.ToString(CultureInfo.InvariantCulture) + "% TX volume"; };
        Label micLab2 = TextLabel("MIC INPUT", 10f, Color.White, true); micLab2.SetBounds(17, 150, 115, 27); stream.Controls.Add(micLab2);
        liveMicMeter.SetBounds(136, 153, 440, 22); liveMicMeter.Minimum = 0; liveMicMeter.Maximum = 1000; stream.Controls.Add(liveMicMeter);
        liveMicLabel.ForeColor = CYAN; liveMicLabel.SetBounds(588, 149, 265, 26); stream.Controls.Add(liveMicLabel);
        Label txLab2 = TextLabel("TX OUTPUT", 10f, Color.White, true); txLab2.SetBounds(17, 183, 115, 27); stream.Controls.Add(txLab2);
        liveTxMeter.SetBounds(136, 186, 440, 22); liveTxMeter.Minimum = 0; liveTxMeter.Maximum = 1000; stream.Controls.Add(liveTxMeter);
        helpTip.SetToolTip(liveMicMeter, "MIC INPUT: ruwe piek vóór effecten, in dBFS.");
        helpTip.SetToolTip(liveTxMeter, "TX OUTPUT: audio NA effecten en limiter, richting USB Audio CODEC.");
        liveTxLabel.ForeColor = CYAN; liveTxLabel.SetBounds(588, 182, 265, 26); stream.Controls.Add(liveTxLabel);
        liveClipLabel.ForeColor = Color.FromArgb(255, 177, 83); liveClipLabel.SetBounds(775, 109, 171, 31); stream.Controls.Add(liveClipLabel);
        liveStatus.ForeColor = MUTED; liveStatus.SetBounds(17, 216, 920, 50); liveStatus.Text = "LIVE UIT • bij USB Audio CODEC alleen geluid tijdens bevestigde TX. De bestaande PTT regelt de Icom."; stream.Controls.Add(liveStatus);
        helpTip.SetToolTip(liveStatus, "De Voice Studio verzendt nooit zelf PTT; alleen de huidige, echte radio-TX-status opent de audio.");

        Panel editor = Section("4   PRESETS EN EFFECTEN", 746, 580);
        editorPanel = editor;
        Label presetLab = TextLabel("Profiel", 10.5f, FG, true); presetLab.SetBounds(19, 44, 105, 30); editor.Controls.Add(presetLab);
        preset.SetBounds(119, 44, 235, 33); preset.DropDownStyle = ComboBoxStyle.DropDownList; StyleDarkCombo(preset);
        // ApplyPreset and ReadSettings compare these names as exact strings. "Clean" has no branch
        // of its own in ApplyPreset, so it gets the defaults: bass 0, treble 0, compression 35,
        // gate 10.
        preset.Items.AddRange(new object[] { "FM Studio", "BBC SSB", "Deep Voice", "Robot", "Clean", "Yeti - referentie" });
        preset.SelectedIndexChanged += delegate { if (preset.SelectedItem != null) ApplyPreset(preset.SelectedItem.ToString()); }; editor.Controls.Add(preset);
        Label voiceLab = TextLabel("Stem", 10.2f, FG, true); voiceLab.SetBounds(376, 44, 55, 30); editor.Controls.Add(voiceLab);
        voiceMode.SetBounds(431, 44, 430, 33); voiceMode.DropDownStyle = ComboBoxStyle.DropDownList; StyleDarkCombo(voiceMode);
        // The order matters: ApplyVoiceMode indexes its pitch, formant and help arrays by this
        // index, and ReadSettings treats index 5 as robot mode.
        voiceMode.Items.AddRange(new object[] { "Uit (origineel)", "Vrouw - licht (test)", "Vrouw - hoog (test)", "Diepe mannenstem", "Cartoon", "Robot FX" });
        voiceMode.SelectedIndexChanged += delegate { ApplyVoiceMode(); }; editor.Controls.Add(voiceMode);
        helpTip.SetToolTip(voiceMode, "LIVE stemvervorming: realtime pitch en formantkleur. Eerste test via een hoofdtelefoon.");
        effectsHelp = TextLabel("Stemeffect LIVE en in opnamen • eerst op hoofdtelefoon proberen.", 10f, FG, false);
        effectsHelp.SetBounds(18, 82, 900, 30);
        editor.Controls.Add(effectsHelp);
        // Arguments are key, label, minimum, maximum, initial value, left, top and unit. The left
        // and top values are overwritten by LayoutEffects, which stacks the rows in its own fixed
        // order.
        AddSlider(editor, "INPUT", "Ingangsboost", 0, 18, 0, 21, 103, "dB");
        AddSlider(editor, "BASS", "Lage tonen", -12, 12, 2, 494, 103, "dB");
        AddSlider(editor, "TREBLE", "Hoge tonen", -12, 12, 1, 21, 186, "dB");
        AddSlider(editor, "COMP", "Compressor", 0, 100, 45, 494, 186, "%");
        AddSlider(editor, "GATE", "Noise gate", 0, 100, 12, 21, 269, "%");
        AddSlider(editor, "PITCH", "Toonhoogte", -7, 7, 0, 494, 269, "st");
        AddSlider(editor, "FORMANT", "Stemklank", -6, 6, 0, 21, 435, "st");
        AddSlider(editor, "ECHO", "Echo", 0, 60, 0, 21, 352, "%");
        AddSlider(editor, "DELAY", "Vertraging", 60, 600, 180, 494, 352, "ms");
        AddSlider(editor, "REVERB", "Galm", 0, 50, 0, 21, 435, "%");
        effectsLastHint = TextLabel("Stel de effecten in of kies een preset.", 9.8f, FG, false);
        effectsLastHint.SetBounds(494, 434, 426, 54);
        editor.Controls.Add(effectsLastHint);
        effectsNote = TextLabel("INGEBOUWDE FX + UITGEBREIDE FX hieronder. Test eerst met een hoofdtelefoon.", 9.8f, Color.FromArgb(250, 210, 128), false);
        effectsNote.SetBounds(20, 525, 917, 38);
        editor.Controls.Add(effectsNote);
        // Every rack edit replaces rack with the snapshot and restarts the delayed save. It also
        // reconfigures a running live stream, but only once all ten sliders exist, since
        // ReadSettings needs every key.
        rackWindow = new SilverShadowFxRackForm(rack, delegate(SilverShadowRackSettings snapshot)
        {
            rack = snapshot;
            rackSaveTimer.Stop();
            rackSaveTimer.Start();
            if (live != null && live.Running && sliders.Count >= 10)
                live.Configure(ReadSettings(), bypass, liveVolume.Value);
        }, delegate { ReturnToRadio(); });
        // The rack form is hosted as a child control inside the effects panel, not as a separate
        // window; LayoutEffects gives it its bounds.
        rackWindow.SetEmbeddedMode();
        editor.Controls.Add(rackWindow);
        rackWindow.Show();
        LayoutResponsive();
        Resize += delegate { LayoutResponsive(); };
        Shown += delegate { LayoutResponsive(); };

        UpdateControls();
    }

    /// <summary>
    /// Finds a label by its exact text. If a caption in BuildUi changes without the matching
    /// MoveLabel call, no label is found and the label keeps its old position.
    /// </summary>
    private static Label FindText(Panel p, string text)
    {
        foreach (Control c in p.Controls)
        {
            Label label = c as Label;
            if (label != null && label.Text == text)
                return label;
        }
        return null;
    }
    private static void MoveLabel(Panel p, string text, int x, int y, int w, int h)
    {
        Label label = FindText(p, text);
        if (label != null) label.SetBounds(x, y, Math.Max(50, w), h);
    }
    /// <summary>
    /// Depends on Section having added the title label as the panel's first control.
    /// </summary>
    private static void MoveSectionTitle(Panel p)
    {
        if (p.Controls.Count > 0 && p.Controls[0] as Label != null)
            ((Label)p.Controls[0]).SetBounds(16, 7, p.Width - 32, 34);
    }

    /// <summary>
    /// Does nothing until all panels exist, since BuildUi triggers Resize before the layout is
    /// complete. Widths never go below 820 px; narrower windows scroll.
    /// </summary>
    private void LayoutResponsive()
    {
        if (inResponsiveLayout || uiScroller == null || uiCanvas == null || devicesPanel == null || capturePanel == null || streamPanel == null || editorPanel == null) return;
        inResponsiveLayout = true;
        try
        {
            uiScroller.SuspendLayout();
            uiCanvas.SuspendLayout();
            int availableW = Math.Max(820, uiScroller.ClientSize.Width - 19);
            // Example: a scroller 1300 px wide gives availableW 1281 and innerW 1257, enough for
            // two columns. A scroller 900 px wide gives innerW 857 and a single column.
            int innerW = Math.Max(820, availableW - 24);
            // Brede monitors gebruiken twee kolommen. Kleine schermen blijven
            // gewoon door te scrollen met alleen de verticale balk aan de rand.
            bool wideLayout = innerW >= 1210;
            // For innerW 1257: 1257 × 0.49 = 615, raised to the 630 minimum, so rightW = 1257 −
            // 630 − 10 = 617 and the right column starts at x = 652.
            int leftW = wideLayout ? Math.Max(630, Math.Min(800, (int)(innerW * 0.49))) : innerW;
            int rightW = wideLayout ? innerW - leftW - 10 : innerW;
            if (wideLayout && rightW < 550) { wideLayout = false; leftW = innerW; rightW = innerW; }
            int leftX = 12;
            int rightX = wideLayout ? 12 + leftW + 10 : 12;

            // The left column stacks at fixed heights: devices 150, capture 221 and live 327, with
            // 10 px gaps.
            devicesPanel.SetBounds(leftX, 12, leftW, 150);
            capturePanel.SetBounds(leftX, devicesPanel.Bottom + 10, leftW, 221);
            streamPanel.SetBounds(leftX, capturePanel.Bottom + 10, leftW, 327);
            LayoutDevices(leftW);
            LayoutCapture(leftW);
            LayoutLive(leftW);

            // LayoutEffects returns the height it needs. The editor sits beside the left column at
            // the top in wide mode, or below the live section otherwise.
            int editorH = LayoutEffects(rightW);
            editorPanel.SetBounds(rightX, wideLayout ? 12 : streamPanel.Bottom + 10, rightW, editorH);

            MoveSectionTitle(devicesPanel); MoveSectionTitle(capturePanel);
            MoveSectionTitle(streamPanel); MoveSectionTitle(editorPanel);

            // The canvas and AutoScrollMinSize follow the lower of the two columns plus a 12 px
            // margin, which sets how far the scroller can scroll.
            int contentBottom = Math.Max(streamPanel.Bottom, editorPanel.Bottom) + 12;
            uiCanvas.Size = new Size(innerW + 24, contentBottom);
            uiScroller.AutoScrollMinSize = uiCanvas.Size;
        }
        finally
        {
            // ResumeLayout(false) skips an extra layout pass; all bounds have already been set by
            // hand.
            uiCanvas.ResumeLayout(false);
            uiScroller.ResumeLayout(false);
            inResponsiveLayout = false;
        }
    }

    /// <summary>
    /// With w = 820, half = 385: the microphone box spans 16–401 and the output box starts at 34 +
    /// 385 = 419.
    /// </summary>
    private void LayoutDevices(int w)
    {
        int half = (w - 50) / 2;
        MoveLabel(devicesPanel, "Microfoon", 16, 36, half, 24);
        MoveLabel(devicesPanel, "Afspeelapparaat", 34 + half, 36, half, 24);
        input.SetBounds(16, 62, half, 34);
        output.SetBounds(34 + half, 62, half, 34);
        foreach (Control c in devicesPanel.Controls)
            if (c as Button != null && c.Text == "APPARATEN VERNIEUWEN") c.SetBounds(16, 107, 216, 36);
        warning.SetBounds(243, 100, w - 258, 47);
        warning.Font = new Font("Segoe UI", 9.1f);
        helpTip.SetToolTip(warning, warning.Text);
    }

    private void LayoutCapture(int w)
    {
        recButton.SetBounds(16, 43, 168, 37);
        stopButton.SetBounds(192, 43, 98, 37);
        durationText.SetBounds(298, 43, 102, 37);
        micMeter.SetBounds(404, 51, Math.Max(80, w - 548), 23);
        peakText.SetBounds(w - 139, 43, 123, 37);
        peakText.TextAlign = ContentAlignment.MiddleRight;

        // Three equal columns with 8 px gaps. For w = 820, cols = (820 − 48) / 3 = 257, so the
        // buttons start at 16, 281 and 546.
        int cols = (w - 32 - 2 * 8) / 3;
        Button[] capButtons = new Button[] { dryButton, fxButton, exportButton };
        // These captions replace those from BuildUi on every layout; the export button reads "WAV
        // OPSLAAN" from here on.
        string[] capTexts = new string[] { "▶  ORIGINEEL", "▶  MET EFFECTEN", "WAV OPSLAAN" };
        string[] capHelp = new string[] { "Speel de originele opname via je PC-luidspreker of hoofdtelefoon.",
                                          "Speel dezelfde opname af met de huidige effecten.",
                                          "Bewaar de opname met effecten als WAV-bestand." };
        for (int i = 0; i < capButtons.Length; i++)
        {
            capButtons[i].SetBounds(16 + i * (cols + 8), 88, cols, 38);
            capButtons[i].Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            capButtons[i].Text = capTexts[i];
            helpTip.SetToolTip(capButtons[i], capHelp[i]);
        }

        // For w = 820, halfW = (820 − 40) / 2 = 390, giving two buttons that fill the row.
        int halfW = (w - 32 - 8) / 2;
        bypassButton.SetBounds(16, 134, halfW, 38);
        stopAudioButton.SetBounds(16 + halfW + 8, 134, halfW, 38);
        bypassButton.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        stopAudioButton.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        helpTip.SetToolTip(bypassButton, "BYPASS schakelt alle effecten uit of in.");
        helpTip.SetToolTip(stopAudioButton, "Stop het afspelen van de opgenomen test.");
        status.SetBounds(16, 179, w - 32, 36);
        status.Font = new Font("Segoe UI", 9.4f);
        status.AutoEllipsis = false;
    }

    private void LayoutLive(int w)
    {
        MoveLabel(streamPanel, "Live-uitgang: USB Audio CODEC (Icom) of hoofdtelefoon (preview)", 16, 35, w - 32, 26);
        // For w = 820 the combo is 391 wide. Start, stop and reset follow at 415, 565 and 689, and
        // reset ends at 804, 16 px from the right edge, whenever the combo width is above its 210
        // px minimum.
        int liveComboW = Math.Max(210, w - 429);
        liveOutput.SetBounds(16, 63, liveComboW, 34);
        int liveButtonLeft = 16 + liveComboW + 8;
        liveStart.SetBounds(liveButtonLeft, 62, 142, 37);
        liveButtonLeft += 150;
        liveStop.SetBounds(liveButtonLeft, 62, 116, 37);
        liveButtonLeft += 124;
        liveReset.SetBounds(liveButtonLeft, 62, 115, 37);

        MoveLabel(streamPanel, "TX-uitgangsvolume", 16, 111, 179, 29);
        liveVolume.SetBounds(198, 108, Math.Max(125, w - 348), 31);
        liveVolumeHint.SetBounds(w - 141, 110, 126, 29);
        liveVolumeHint.TextAlign = ContentAlignment.MiddleRight;

        MoveLabel(streamPanel, "MIC INPUT", 16, 158, 117, 28);
        MoveLabel(streamPanel, "TX OUTPUT", 16, 199, 117, 28);
        int metersX = 140;
        // For w = 820 the meters are 820 − 140 − 135 = 545 wide, which leaves room for the dBFS
        // labels at w − 129.
        int metersW = Math.Max(130, w - metersX - 135);
        liveMicMeter.SetBounds(metersX, 162, metersW, 23);
        liveTxMeter.SetBounds(metersX, 203, metersW, 23);
        liveMicLabel.SetBounds(w - 129, 157, 114, 32);
        liveTxLabel.SetBounds(w - 129, 198, 114, 32);
        liveMicLabel.TextAlign = ContentAlignment.MiddleRight;
        liveTxLabel.TextAlign = ContentAlignment.MiddleRight;
        liveClipLabel.SetBounds(16, 241, w - 32, 29);
        liveClipLabel.Font = new Font("Segoe UI", 10.4f, FontStyle.Bold);
        liveStatus.SetBounds(16, 273, w - 32, 43);
        liveStatus.AutoEllipsis = false;
    }

    /// <summary>
    /// Rows sit 56 px apart from y = 117. With ten rows, bottomY = 117 + 560 + 3 = 680, the rack
    /// starts at 766, and the returned height is 766 + 515 + 16 = 1297.
    /// </summary>
    private int LayoutEffects(int w)
    {
        MoveLabel(editorPanel, "Profiel", 16, 42, 66, 31);
        // For w = 820, (820 − 70) / 3 = 250, capped to 185. The preset box then ends at 272, the
        // voice box starts at 360, and it is 820 − 360 − 17 = 443 wide.
        int presetW = Math.Min(185, Math.Max(155, (w - 70) / 3));
        preset.SetBounds(87, 42, presetW, 35);
        MoveLabel(editorPanel, "Stem", preset.Right + 12, 41, 73, 37);
        int voiceX = preset.Right + 88;
        voiceMode.SetBounds(voiceX, 42, Math.Max(150, w - voiceX - 17), 35);
        effectsHelp.SetBounds(18, 82, w - 36, 30);
        effectsHelp.Font = new Font("Segoe UI", 10f);
        string[] order = new string[] { "INPUT", "BASS", "TREBLE", "COMP", "GATE", "PITCH", "FORMANT", "ECHO", "DELAY", "REVERB" };
        for (int i = 0; i < order.Length; i++)
        {
            string key = order[i];
            Panel row = sliderRows[key];
            row.SetBounds(16, 117 + i * 56, w - 32, 50);
            row.BackColor = (i % 2 == 0) ? Color.FromArgb(27, 44, 57) : Color.FromArgb(23, 38, 51);
            Label lab = sliderLabels[key];
            Label val = values[key];
            TrackBar bar = sliders[key];
            lab.BackColor = row.BackColor; val.BackColor = row.BackColor; bar.BackColor = row.BackColor;
            // For a row 788 px wide, 28% is 220, capped to 182. The slider starts at 197 and is
            // 788 − 197 − 83 − 17 = 491 wide, and the value label sits at 695.
            int labelW = Math.Min(182, Math.Max(133, (int)(row.Width * 0.28)));
            int sliderX = labelW + 15;
            int valueW = 83;
            int sliderW = Math.Max(135, row.Width - sliderX - valueW - 17);
            lab.SetBounds(12, 8, labelW - 2, 33);
            bar.SetBounds(sliderX, 9, sliderW, 32);
            val.SetBounds(row.Width - valueW - 10, 8, valueW, 33);
            lab.BringToFront(); val.BringToFront();
        }
        int bottomY = 117 + order.Length * 56 + 3;
        effectsLastHint.SetBounds(18, bottomY, w - 36, 27);
        effectsNote.SetBounds(18, bottomY + 26, w - 36, 47);
        if (rackWindow != null && !rackWindow.IsDisposed)
            rackWindow.SetBounds(16, bottomY + 86, Math.Max(735, w - 32), 515);
        return bottomY + 86 + 515 + 16;
    }

    /// <summary>
    /// The drop-down list widens to fit the full selected name plus 48 px, never narrower than the
    /// box and never wider than 760 px; the full name also shows as a tooltip.
    /// </summary>
    private void UpdateDeviceTip(ComboBox box)
    {
        if (box.SelectedItem == null) { helpTip.SetToolTip(box, "Kies een apparaat."); return; }
        string item = box.SelectedItem.ToString();
        helpTip.SetToolTip(box, item);
        int remainingWidth = TextRenderer.MeasureText(item, box.Font).Width + 48;
        box.DropDownWidth = Math.Max(box.Width, Math.Min(760, remainingWidth));
    }

    private void StyleButton(Button b, int width, bool selected) { b.Width = width; b.Height = 38; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = selected ? CYAN : Color.FromArgb(67, 89, 105); b.FlatAppearance.BorderSize = 1; b.BackColor = selected ? Color.FromArgb(13, 76, 93) : Color.FromArgb(24, 43, 57); b.ForeColor = FG; b.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold); }

    /// <summary>
    /// Builds one slider row. The unit goes in Tag, and the value text shows a "+" for positive
    /// BASS, TREBLE and PITCH: BASS 3 reads "+3dB", COMP 45 reads "45%".
    /// </summary>
    private void AddSlider(Panel parent, string key, string name, int lo, int hi, int initial, int left, int top, string unit)
    {
        Panel row = new Panel(); row.BackColor = Color.FromArgb(27, 44, 57); row.SetBounds(left, top, 480, 50); parent.Controls.Add(row);
        Label l = TextLabel(name, 10.5f, Color.White, true); l.BackColor = row.BackColor; l.SetBounds(12, 8, 153, 33); row.Controls.Add(l);
        Label value = TextLabel("", 10.5f, CYAN, true); value.BackColor = row.BackColor; value.SetBounds(388, 8, 82, 33); value.TextAlign = ContentAlignment.MiddleRight; row.Controls.Add(value);
        // The value is clamped and set before ValueChanged is attached, so building the row never
        // triggers a live reconfigure.
        TrackBar tb = new TrackBar(); tb.Minimum = lo; tb.Maximum = hi; tb.Value = Math.Max(lo, Math.Min(hi, initial)); tb.TickStyle = TickStyle.None; tb.AutoSize = false; tb.SetBounds(178, 9, 200, 32); tb.BackColor = row.BackColor; tb.Tag = unit;
        helpTip.SetToolTip(tb, name);
        helpTip.SetToolTip(l, name);
        // The sliders.Count >= 10 check keeps ReadSettings from running before every key exists;
        // every slider change reconfigures a running live stream.
        tb.ValueChanged += delegate { value.Text = ((tb.Value > 0 && (key == "BASS" || key == "TREBLE" || key == "PITCH")) ? "+" : "") + tb.Value.ToString(CultureInfo.InvariantCulture) + unit; if (live != null && live.Running && sliders.Count >= 10) live.Configure(ReadSettings(), bypass, liveVolume.Value); };
        row.Controls.Add(tb);
        l.BringToFront(); value.BringToFront();
        sliders[key] = tb; values[key] = value; sliderLabels[key] = l; sliderRows[key] = row; value.Text = ((tb.Value > 0 && (key == "BASS" || key == "TREBLE" || key == "PITCH")) ? "+" : "") + tb.Value.ToString(CultureInfo.InvariantCulture) + unit;
    }

    /// <summary>
    /// An empty or blank name counts as a radio output, so unnamed devices never enter the local
    /// playback list. The name is upper-cased before the substring checks, so matching ignores
    /// case.
    /// </summary>
    private static bool IsRadioOutput(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        string low = name.ToUpperInvariant(); return low.Contains("ICOM") || low.Contains("IC-7300") || low.Contains("IC-7610") || low.Contains("USB AUDIO CODEC");
    }

    /// <summary>
    /// Fills the three device lists and keeps earlier choices by name. Every output goes to the
    /// live list, but radio outputs are left out of the playback list, and the live selection is
    /// cleared so a live target must be picked again.
    /// </summary>
    private void LoadDevices()
    {
        string oldInput = input.SelectedItem == null ? "" : input.SelectedItem.ToString();
        string oldOutput = output.SelectedItem == null ? "" : output.SelectedItem.ToString();
        input.Items.Clear(); output.Items.Clear(); liveOutput.Items.Clear();
        // Detection errors are collected instead of thrown; partial results still fill the lists,
        // and the combined message is shown at the end.
        string[] inputs = new string[0], outputs = new string[0]; string storedErrors = "";
        try { inputs = SilverShadowWaveRecorder.GetInputDeviceNames(); } catch (Exception ex) { storedErrors = "Microfoondetectie: " + ex.Message; }
        int inputIndex = -1;
        for (int i = 0; i < inputs.Length; i++)
        {
            input.Items.Add(inputs[i]);
            string lower = inputs[i].ToUpperInvariant();
            bool preferred = lower.Contains("MIC") || lower.Contains("REALTEK") || lower.Contains("MICROFOON") || lower.Contains("ARRAY");
            // An exact match with the previous input always wins, even after an earlier preferred
            // match. Otherwise the first name with a microphone-like word and no radio word is
            // chosen.
            if (inputs[i].Equals(oldInput, StringComparison.OrdinalIgnoreCase)) inputIndex = i;
            else if (inputIndex < 0 && preferred && !lower.Contains("ICOM") && !lower.Contains("IC-7300")) inputIndex = i;
        }
        // The default-microphone entry always comes last. With inputs "Mic A" and "Line", it gets
        // index 2; with no inputs it gets index 0 and is selected by the fallback below.
        int defaultIndex = input.Items.Add(WINDOWS_DEFAULT_MIC);
        if (string.Equals(oldInput, WINDOWS_DEFAULT_MIC, StringComparison.Ordinal)) inputIndex = defaultIndex;
        if (inputIndex < 0) inputIndex = inputs.Length > 0 ? 0 : defaultIndex;
        input.SelectedIndex = inputIndex;
        try { outputs = SilverShadowWavePlayer.GetOutputDeviceNames(); } catch (Exception ex) { storedErrors = storedErrors + " Uitgangen: " + ex.Message; }
        int outputIndex = -1;
        for (int i = 0; i < outputs.Length; i++)
        {
            liveOutput.Items.Add(outputs[i]);
            if (IsRadioOutput(outputs[i])) continue;
            output.Items.Add(outputs[i]);
            // Indexes the filtered playback list, which differs from i once radio outputs have
            // been skipped.
            int safeIndex = output.Items.Count - 1;
            string lower = outputs[i].ToUpperInvariant();
            if (outputs[i].Equals(oldOutput, StringComparison.OrdinalIgnoreCase)) outputIndex = safeIndex;
            else if (outputIndex < 0 && (lower.Contains("HEAD") || lower.Contains("KOPTELEFOON") || lower.Contains("SPEAKER") || lower.Contains("LUIDSPREKER") || lower.Contains("REALTEK"))) outputIndex = safeIndex;
        }
        if (outputIndex < 0 && output.Items.Count > 0) outputIndex = 0;
        if (outputIndex >= 0) output.SelectedIndex = outputIndex;
        if (inputs.Length == 0)
        {
            warning.Text = "Geen klassieke opnamebron gevonden. Selecteer Windows standaardmicrofoon en stel in Windows de laptopmicrofoon als standaard in.";
            SetStatus("0 ingangen via WinMM. Windows standaardmicrofoon toegevoegd; klik NEEM 12 SEC OP voor test.");
        }
        else { warning.Text = "Gebruik liefst een hoofdtelefoon voor afspelen; Icom-uitgangen blijven geblokkeerd."; SetStatus(inputs.Length.ToString(CultureInfo.InvariantCulture) + " ingang(en), " + output.Items.Count.ToString(CultureInfo.InvariantCulture) + " veilige uitgang(en) gevonden. Selecteer de laptopmicrofoon."); }
        // Checked after the messages above, so an empty playback list overrides the earlier
        // warning text.
        if (output.Items.Count == 0) warning.Text = "Geen veilige PC-luidspreker gevonden. Opnemen kan wel, afspelen nog niet.";
        liveOutput.SelectedIndex = -1; if (!string.IsNullOrWhiteSpace(storedErrors)) SetStatus("Apparaatfout: " + storedErrors); UpdateControls();
    }

    /// <summary>
    /// Starts from default values and overrides them by preset name; unknown names and "Clean" keep
    /// the defaults. The reference preset also sets the live volume to 70% and updates its hint by
    /// hand.
    /// </summary>
    private void ApplyPreset(string name)
    {
        if (sliders.Count == 0)
            return;

        int bass = 0, treble = 0, comp = 35, gate = 10, pitch = 0, echo = 0, delay = 180, reverb = 0;
        if (name == "FM Studio") { bass = 3; treble = 2; comp = 48; gate = 12; }
        else if (name == "Yeti - referentie") { bass = -3; treble = 2; comp = 0; gate = 12; echo = 5; reverb = 5; liveVolume.Value = 70; liveVolumeHint.Text = "70% TX volume"; }
        else if (name == "BBC SSB") { bass = 2; treble = 3; comp = 62; gate = 18; }
        else if (name == "Deep Voice") { bass = 6; treble = -3; comp = 45; pitch = -3; }
        else if (name == "Robot") { bass = -1; treble = 5; comp = 65; gate = 20; pitch = -1; echo = 22; delay = 140; reverb = 14; }

        // While a voice mode is active, the current pitch is kept, except for the deep and robot
        // presets, which set their own pitch. INPUT is always reset to 0, and FORMANT only when
        // the voice mode is off.
        if (voiceMode.SelectedIndex > 0 && name != "Deep Voice" && name != "Robot") pitch = sliders["PITCH"].Value;
        SetSlider("INPUT", 0); SetSlider("BASS", bass); SetSlider("TREBLE", treble); SetSlider("COMP", comp); SetSlider("GATE", gate); SetSlider("PITCH", pitch); SetSlider("ECHO", echo); SetSlider("DELAY", delay); SetSlider("REVERB", reverb);
        if (voiceMode.SelectedIndex == 0) SetSlider("FORMANT", 0);
        // Each SetSlider above already raises ValueChanged and reconfigures a running stream; this
        // final call sends the finished set.
        if (live != null && live.Running) live.Configure(ReadSettings(), bypass, liveVolume.Value);
    }

    /// <summary>
    /// The arrays are indexed by the voice-mode item order; Math.Min sends any later index to the
    /// last entry. Mode 2 gives pitch +5 and formant +4, mode 4 gives pitch +7, the top of the
    /// PITCH range of -7 to 7.
    /// </summary>
    private void ApplyVoiceMode()
    {
        if (voiceMode.SelectedIndex < 0 || !sliders.ContainsKey("PITCH")) return;
        int[] pitch = new int[] { 0, 3, 5, -4, 7, 0 };
        int[] formant = new int[] { 0, 2, 4, -3, 5, 0 };
        SetSlider("PITCH", pitch[Math.Min(voiceMode.SelectedIndex, pitch.Length - 1)]);
        SetSlider("FORMANT", formant[Math.Min(voiceMode.SelectedIndex, formant.Length - 1)]);
        values["PITCH"].Text = (sliders["PITCH"].Value > 0 ? "+" : "") + sliders["PITCH"].Value.ToString(CultureInfo.InvariantCulture) + "st";
        if (live != null && live.Running) live.Configure(ReadSettings(), bypass, liveVolume.Value);
        string[] help = new string[] { "Originele microfoon; gewone effecten blijven beschikbaar.", "Vrouw licht: +3st toonhoogte / +2st stemklank (experimenteel).", "Vrouw hoog: +5st toonhoogte / +4st stemklank (experimenteel).", "Diep: -4st toonhoogte / -3st stemklank (experimenteel).", "Cartoon: +7 semitonen; sterk effect.", "Robot: ringmodulatie zonder automatische toonhoogteverschuiving." };
        effectsHelp.Text = help[Math.Min(voiceMode.SelectedIndex, help.Length - 1)];
    }
    /// <summary>
    /// Clamps to the slider's range, so preset values outside it are limited rather than rejected.
    /// An unknown key throws KeyNotFoundException.
    /// </summary>
    private void SetSlider(string key, int value) { sliders[key].Value = Math.Max(sliders[key].Minimum, Math.Min(sliders[key].Maximum, value)); }
    private bool IsRecording { get { return recorder != null && recorder.IsRecording; } }

    /// <summary>
    /// Refused while live or already recording. The raw file is named by the local time to the
    /// second, the processed path is cleared, and recStarted is stored in UTC so RefreshMeter can
    /// time the limit.
    /// </summary>
    private void BeginRecording()
    {
        if (IsLive) { SetStatus("Stop eerst LIVE MIC om een opname te maken."); return; }
        if (IsRecording || input.SelectedItem == null) { if (input.SelectedItem == null) SetStatus("Kies eerst een microfoon."); return; }
        try
        {
            player.Stop(); Directory.CreateDirectory(directory);
            rawWav = Path.Combine(directory, "MicTest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".wav");
            processedWav = "";
            string selectedInput = input.SelectedItem.ToString();
            if (selectedInput == WINDOWS_DEFAULT_MIC)
                recorder.StartWindowsDefaultMicrophone(rawWav);
            else
                recorder.Start(rawWav, selectedInput);
            recStarted = DateTime.UtcNow;
            SetStatus("OPNAME: spreek nu in je microfoon • stopt automatisch na 12 seconden."); UpdateControls();
        }
        catch (Exception ex) { SetStatus("Opname niet gestart: " + ex.Message); UpdateControls(); }
    }

    /// <summary>
    /// A recording shorter than 150 ms counts as no audio: rawWav is cleared, and UpdateControls
    /// then disables playback and export.
    /// </summary>
    private void FinishRecording()
    {
        if (!IsRecording) return;
        try
        {
            TimeSpan elapsed = recorder.Stop();
            if (elapsed.TotalMilliseconds < 150) { SetStatus("Geen audiogegevens ontvangen. Controleer de microfoon en Windows-toegang."); rawWav = ""; }
            else SetStatus("Opname klaar (" + elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s). Luister ORIGINEEL of MET EFFECTEN.");
        }
        catch (Exception ex) { SetStatus("Stop opname: " + ex.Message); rawWav = ""; }
        UpdateControls();
    }

    /// <summary>
    /// Used during closing, where any stop error is swallowed so shutdown continues.
    /// </summary>
    private void SafeStopRecording() { if (IsRecording) try { recorder.Stop(); } catch { } }

    /// <summary>
    /// Reads all ten sliders by key, so it needs every key from AddSlider. The SSB flag comes only
    /// from the preset name; the robot flag comes from the robot preset or voice mode 5. A voice
    /// index of -1 is raised to 0.
    /// </summary>
    private VoiceStudioFxSettings ReadSettings()
    {
        VoiceStudioFxSettings settings = new VoiceStudioFxSettings();
        settings.InputDb = sliders["INPUT"].Value; settings.BassDb = sliders["BASS"].Value; settings.TrebleDb = sliders["TREBLE"].Value;
        settings.Compression = sliders["COMP"].Value; settings.Gate = sliders["GATE"].Value; settings.Pitch = sliders["PITCH"].Value;
        settings.Echo = sliders["ECHO"].Value; settings.DelayMs = sliders["DELAY"].Value; settings.Reverb = sliders["REVERB"].Value;
        settings.VoiceType = Math.Max(0, voiceMode.SelectedIndex); settings.FormantSemitones = sliders["FORMANT"].Value; settings.Ssb = preset.SelectedItem != null && preset.SelectedItem.ToString() == "BBC SSB"; settings.Robot = (preset.SelectedItem != null && preset.SelectedItem.ToString() == "Robot") || settings.VoiceType == 5;
        settings.Rack = rack.Clone();
        return settings;
    }

    /// <summary>
    /// Each call processes rawWav into a new file named to the millisecond, so every FX playback or
    /// export writes a fresh processed copy with the current settings.
    /// </summary>
    private string Process()
    {
        if (string.IsNullOrWhiteSpace(rawWav) || !File.Exists(rawWav)) throw new InvalidOperationException("Neem eerst een zin op.");
        Directory.CreateDirectory(directory); processedWav = Path.Combine(directory, "MicFX_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".wav");
        VoiceStudioFx.ProcessWav(rawWav, processedWav, ReadSettings()); return processedWav;
    }

    /// <summary>
    /// Playback targets only the local output box. The radio-name check repeats here even though
    /// LoadDevices keeps radio outputs out of that list. Bypass or withFx false plays the raw file.
    /// </summary>
    private void Play(bool withFx)
    {
        if (IsLive) { SetStatus("Stop eerst LIVE MIC om opnames af te spelen."); return; }
        if (IsRecording) { SetStatus("Stop eerst de opname."); return; }
        if (output.SelectedItem == null) { SetStatus("Selecteer een veilige laptop-/hoofdtelefoonuitgang."); return; }
        string name = output.SelectedItem.ToString();
        if (IsRadioOutput(name)) { SetStatus("Icom/USB Audio CODEC is geblokkeerd in deze test. Kies de laptopuitgang."); return; }
        try { string file = withFx && !bypass ? Process() : rawWav; if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) { SetStatus("Neem eerst een zin op."); return; } player.PlayStrict(file, name); SetStatus(withFx && !bypass ? "FX playback via " + name + " (geen radio TX)." : "Originele opname via " + name + " (geen radio TX)."); }
        catch (Exception ex) { SetStatus("Afspelen niet gelukt: " + ex.Message); }
    }

    /// <summary>
    /// Under bypass the raw recording is exported unprocessed. Otherwise Process runs first, so the
    /// export matches the current settings, and the chosen file is overwritten if it exists.
    /// </summary>
    private void ExportFx()
    {
        if (IsRecording) { SetStatus("Stop eerst de opname."); return; }
        try
        {
            string source = bypass ? rawWav : Process();
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) { SetStatus("Neem eerst een zin op."); return; }
            using (SaveFileDialog save = new SaveFileDialog { Filter = "PCM WAV (*.wav)|*.wav", Title = "Bewerkte voice test opslaan", FileName = "SilverShadow_Voice_" + DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".wav" })
                if (save.ShowDialog(this) == DialogResult.OK) { File.Copy(source, save.FileName, true); SetStatus("Opgeslagen: " + save.FileName); }
        }
        catch (Exception ex) { SetStatus("Opslaan mislukt: " + ex.Message); }
    }

    /// <summary>
    /// Called on every uiTimer tick: the live meters refresh first, then the recording meter, which
    /// is zeroed whenever no recording runs.
    /// </summary>
    private void RefreshMeter()
    {
        if (closing || IsDisposed) return;
        RefreshLiveMeters();
        try
        {
            if (!IsRecording) { micMeter.Value = 0; peakText.Text = "-∞ dBFS"; return; }
            double level = Math.Max(0.0, Math.Min(1.0, recorder.CurrentLevel));
            micMeter.Value = Math.Min(1000, (int)(level * 1000.0));
            // Shows the peak in dBFS: level 0.5 gives 20 × log10(0.5) = -6.0 dBFS and level 0.1
            // gives -20.0; below 0.00001 it shows -∞.
            peakText.Text = level < 0.00001 ? "-∞ dBFS" : (20.0 * Math.Log10(level)).ToString("0.0", CultureInfo.InvariantCulture) + " dBFS";
            double sec = (DateTime.UtcNow - recStarted).TotalSeconds;
            durationText.Text = Math.Min(12.0, sec).ToString("0.0", CultureInfo.InvariantCulture) + " / 12.0 s";
            if (recorder.ClippingRecently)
                peakText.ForeColor = Color.FromArgb(252, 100, 89);
            else
                peakText.ForeColor = CYAN;
            // Ends the recording automatically; with 80 ms ticks the stop comes within one tick
            // after 12 seconds.
            if (sec >= 12.0) FinishRecording();
        }
        catch (Exception ex) { SetStatus("Meter: " + ex.Message); }
    }

    /// <summary>
    /// The message is mirrored in the tooltip so long text stays readable; both are skipped once
    /// closing has started.
    /// </summary>
    private void SetStatus(string message) { if (!closing) { status.Text = message; helpTip.SetToolTip(status, message); } }
    private bool IsLive { get { return live != null && live.Running; } }

    // True als de huidige LIVE audio naar de geselecteerde Icom-uitgang gaat.
    public bool HasLiveRadioAudio
    {
        get { return !IsDisposed && IsLive && liveOutput.SelectedItem != null && IsRadioOutput(liveOutput.SelectedItem.ToString()); }
    }

    public bool LiveRadioOutputMatches(string name)
    {
        // HasLiveRadioAudio is checked first, so SelectedItem is known to be set before it is
        // read; names compare without regard to case.
        return HasLiveRadioAudio && string.Equals(liveOutput.SelectedItem.ToString(), name, StringComparison.OrdinalIgnoreCase);
    }

    public void SetRogerMuted(bool muted)
    {
        // Reads the field into a local first, so a StopLive that clears the field between the
        // check and the call cannot cause a null dereference.
        SilverShadowLiveVoice current = live;
        if (current != null) current.SetRogerMuted(muted);
    }

    /// <summary>
    /// Converts a 0–1 peak to dBFS text; peaks below 0.000001 show as -∞.
    /// </summary>
    private static string DbText(double peak) { return peak < 0.000001 ? "-∞ dBFS" : (20.0 * Math.Log10(peak)).ToString("0.0", CultureInfo.InvariantCulture) + " dBFS"; }
    private void SetLiveStatus(string s) { if (!closing) { liveStatus.Text = s; helpTip.SetToolTip(liveStatus, s); } }

    /// <summary>
    /// Radio and local outputs get different confirmation dialogs, and declining returns without
    /// changes. Local playback stops first, any old instance is disposed, and a failed start
    /// disposes the new one and leaves live null.
    /// </summary>
    private void StartLive()
    {
        if (IsRecording || IsLive) return;
        if (input.SelectedItem == null || liveOutput.SelectedItem == null) { SetLiveStatus("Selecteer eerst een microfoon en de exacte LIVE-audiouitgang."); return; }
        string outputName = liveOutput.SelectedItem.ToString(); bool toRadio = IsRadioOutput(outputName);
        if (toRadio)
        {
            DialogResult confirm = MessageBox.Show(this, "LIVE MIC naar " + outputName + ".\n\nSilver Shadow schakelt NIET zelf naar TX. De audio blijft gedempt tot de Icom via de bestaande radio-engine TX bevestigt. Gebruik de eerste test op laag vermogen met dummyload en controleer de ALC.\n\nDoorgaan?", "Voice Studio: LIVE USB-audio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;
        }
        else
        {
            DialogResult confirm = MessageBox.Show(this, "Lokale LIVE-preview kan rondzingen als de laptopluidsprekers aan staan.\nGebruik een hoofdtelefoon en begin met laag volume.\n\nDoorgaan?", "Voice Studio: LIVE-preview", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (confirm != DialogResult.Yes) return;
        }
        try
        {
            player.Stop();
            if (live != null) { live.Dispose(); live = null; }
            // Passes the radio flag, the TX confirmation callback, the current settings, bypass
            // and volume.
            live = new SilverShadowLiveVoice(); live.Start(input.SelectedItem.ToString(), outputName, toRadio, txConfirmed, ReadSettings(), bypass, liveVolume.Value);
            SetLiveStatus(toRadio ? "LIVE GEWAPEND • radio RX = stilte; druk op de bestaande SS TX-knop voor microfoonaudio." : "LIVE hoofdtelefoon-preview • radio wordt niet aangestuurd. Gebruik een hoofdtelefoon.");
        }
        catch (Exception ex) { if (live != null) { live.Dispose(); live = null; } SetLiveStatus("LIVE starten mislukt: " + ex.Message); }
        UpdateControls();
    }

    private void StopLive()
    {
        // The field is cleared before Dispose, so the rest of the form sees live mode as off even
        // if disposing throws; the meters are zeroed afterwards.
        SilverShadowLiveVoice current = live; live = null;
        if (current != null) try { current.Dispose(); } catch (Exception ex) { if (!closing) SetLiveStatus("Stop audio: " + ex.Message); }
        liveMicMeter.Value = 0; liveTxMeter.Value = 0;
    }

    private void RefreshLiveMeters()
    {
        if (live == null) return;
        // A stream that has stopped on its own is noticed here: its Failure text is read before
        // StopLive drops the instance, then the controls and status are refreshed.
        if (!live.Running) { string reason = live.Failure; StopLive(); UpdateControls(); SetLiveStatus(string.IsNullOrWhiteSpace(reason) ? "LIVE MIC is gestopt." : "LIVE MIC gestopt: " + reason); return; }
        double mic = Math.Max(0.0, Math.Min(1.0, live.InputPeak)), tx = Math.Max(0.0, Math.Min(1.0, live.OutputPeak));
        liveMicMeter.Value = Math.Min(1000, (int)(mic * 1000.0)); liveTxMeter.Value = Math.Min(1000, (int)(tx * 1000.0));
        liveMicLabel.Text = DbText(mic); liveTxLabel.Text = DbText(tx);
        liveClipLabel.Text = "CLIP MIC " + live.InputClips.ToString(CultureInfo.InvariantCulture) + "   |   CLIP TX " + live.OutputClips.ToString(CultureInfo.InvariantCulture);
        helpTip.SetToolTip(liveClipLabel, liveClipLabel.Text);
        // The clip label turns red once either counter is above zero and stays red until RESET
        // CLIP clears the counters.
        liveClipLabel.ForeColor = (live.InputClips > 0 || live.OutputClips > 0) ? Color.FromArgb(252, 95, 85) : Color.FromArgb(90, 215, 158);
        string mode = live.ToRadio ? (live.Transmitting ? "LIVE TX • microfoonaudio naar Icom USB" : "LIVE READY • radio RX: uitvoer gedempt") : "LIVE PC PREVIEW • alleen geselecteerde hoofdtelefoonuitgang";
        liveStatus.Text = mode + "  |  " + live.SampleRate.ToString(CultureInfo.InvariantCulture) + " Hz PCM16";
    }

    /// <summary>
    /// Enables controls from three facts: recording, live, and a raw file that exists on disk.
    /// Preset and voice mode stay usable during live mode so effects can change on air; device
    /// choices lock while either mode runs.
    /// </summary>
    private void UpdateControls()
    {
        bool rec = IsRecording; bool hasRaw = !string.IsNullOrWhiteSpace(rawWav) && File.Exists(rawWav) && !rec; bool isLive = IsLive;
        // STOP LIVE stays enabled while any instance exists, even one no longer running, so it can
        // still be cleared.
        recButton.Enabled = !rec && !isLive && input.SelectedItem != null; liveStart.Enabled = !rec && !isLive && input.SelectedItem != null && liveOutput.SelectedItem != null; liveStop.Enabled = isLive || live != null; liveReset.Enabled = live != null;
        liveOutput.Enabled = !rec && !isLive; input.Enabled = !rec && !isLive; output.Enabled = !rec && !isLive; preset.Enabled = !rec; voiceMode.Enabled = !rec;
        recButton.Text = rec ? "●  OPNAME LOOPT" : "●  NEEM 12 SEC OP";
        stopButton.Enabled = rec; dryButton.Enabled = hasRaw && !isLive; fxButton.Enabled = hasRaw && !isLive; exportButton.Enabled = hasRaw && !isLive;
    }

    /// <summary>
    /// Static readonly fields initialize before any instance constructor runs, so the constructor
    /// and BuildUi can use these colors even though they are declared last.
    /// </summary>
    private static readonly Color BG = Color.FromArgb(9, 16, 23);
    private static readonly Color TILE = Color.FromArgb(17, 29, 40);
    private static readonly Color FG = Color.FromArgb(223, 238, 241);
    private static readonly Color CYAN = Color.FromArgb(38, 196, 223);
    private static readonly Color MUTED = Color.FromArgb(146, 172, 184);
}
