/*
 * Builds and drives a voice/audio dialog for an Icom radio over CI-V, plus several receiver
 * controls. CreateVoiceAudioLab builds the dialog once and wires its controls. Its handlers send
 * CI-V commands and then store the new value in form fields such as compOn or txToneBass.
 * RefreshVoiceAudioLab copies those fields back into whichever controls still exist.
 * QueryVoiceAudioIfDue re-reads one setting per call in a fixed rotation, and voice presets save
 * and replay 13 comma-separated integers per slot. The remaining methods handle scope tuning,
 * active-slot scanning, ATT, NB, AGC, volume, filter width, PBT polling and auto-squelch naming.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

public sealed partial class SilverShadowForm {
    /// <summary>
    /// Returns null, after a message box, when the profile has no voice audio map. While the
    /// previous dialog is not disposed, that same form is returned unchanged. With embedded true,
    /// the MIC/COMP/MON levels are hidden, the rest is moved up, and the form is returned without
    /// being shown.
    /// </summary>
    private Form CreateVoiceAudioLab(bool embedded) {
        if (activeRadioProfile == null || !activeRadioProfile.HasVoiceAudioMap) {
            MessageBox.Show(L("VOICE / AUDIO LAB is voor " + RadioModelName + " nog niet veilig gemapt. De overige Silver Shadow bediening blijft beschikbaar.", "VOICE / AUDIO LAB is not safely mapped for " + RadioModelName + " yet. The other Silver Shadow controls remain available."), "Silver Shadow", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        // On this early return the embedded argument of the current call has no effect on the
        // existing form.
        if (voiceAudioForm != null && !voiceAudioForm.IsDisposed) return voiceAudioForm;
        // Seeds the tone set from ToneModeFromRadio, so the EQ controls first show the values for
        // that mode.
        voiceToneMode = ToneModeFromRadio();

        Form f = new Form();
        // Stored before any control is built, so a later call hits the reuse check above instead
        // of building a second dialog.
        voiceAudioForm = f;
        f.Text = "Silver Shadow • VOICE / AUDIO LAB";
        f.StartPosition = FormStartPosition.CenterParent;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.ShowInTaskbar = false;
        f.ClientSize = new Size(900, 700);
        f.BackColor = Color.FromArgb(4, 4, 4);
        f.ForeColor = Color.FromArgb(228, 220, 202);
        f.Font = new Font("Segoe UI", 9F);
        // Any exception while copying the owner's icon is swallowed, and the dialog keeps the
        // default icon.
        try { if (Icon != null) f.Icon = Icon; } catch { }

        HudPanel root = new HudPanel();
        root.SetBounds(12, 12, 876, 676);
        root.BackColor = CPanel;
        f.Controls.Add(root);

        Label title = MakeVoiceLabel(root, "VOICE / AUDIO LAB", new Rectangle(26, 20, 360, 30), 13F);
        title.ForeColor = SilverShadowTheme.AccentLight;
        Label sub = MakeVoiceLabel(root, L("Microfoon blijft rechtstreeks op de radio • Silver Shadow regelt alleen de interne Icom DSP via CI-V", "Microphone stays connected directly to the radio • Silver Shadow only controls the internal Icom DSP via CI-V"), new Rectangle(26, 48, 820, 24), 8F);
        sub.ForeColor = CMuted;

        HudPanel left = new HudPanel();
        left.SetBounds(24, 82, 402, 440);
        left.BackColor = CPanel;
        root.Controls.Add(left);
        HudPanel right = new HudPanel();
        right.SetBounds(438, 82, 414, 440);
        right.BackColor = CPanel;
        root.Controls.Add(right);

        MakeVoiceLabel(left, "MICROPHONE / PROCESSING", new Rectangle(22, 16, 340, 25), 9.5F);
        // The hex byte for each level control is the same level number that LoadVoicePreset passes
        // to SetRigLevel for that control: 0x0B MIC, 0x0E COMP, 0x15 MON, 0x16 VOX and 0x17 ANTI.
        voiceMic = MakeVoiceRigLevel(left, "MIC", new Rectangle(20, 52, 360, 40), 0x0B, 0);
        voiceCompLevel = MakeVoiceRigLevel(left, "COMP", new Rectangle(20, 100, 360, 40), 0x0E, 1);
        voiceMonLevel = MakeVoiceRigLevel(left, "MON", new Rectangle(20, 148, 360, 40), 0x15, 0);
        voiceVoxGain = MakeVoiceRigLevel(left, "VOX", new Rectangle(20, 224, 360, 40), 0x16, 0);
        voiceAntiVox = MakeVoiceRigLevel(left, "ANTI", new Rectangle(20, 272, 360, 40), 0x17, 0);

        voiceCompToggle = MakeVoiceButton(left, "COMP • --", new Rectangle(20, 194, 112, 34));
        voiceMonToggle = MakeVoiceButton(left, "MON • --", new Rectangle(144, 194, 112, 34));
        voiceVoxToggle = MakeVoiceButton(left, "VOX • --", new Rectangle(268, 194, 112, 34));
        // A stored 1 becomes 0, and any other value, including an unread negative one, becomes 1.
        // The new state is sent as 0x16 0x44/0x45/0x46 and cached without a read-back. Button text
        // changes only on the next RefreshVoiceAudioLab, and poll phases 6 to 8 later re-read the
        // real state.
        voiceCompToggle.Click += delegate { if (connected) { byte n = (byte)(compOn == 1 ? 0 : 1); SendCiv(new byte[] { 0x16, 0x44, n }); compOn = n; } };
        voiceMonToggle.Click += delegate { if (connected) { byte n = (byte)(moniOn == 1 ? 0 : 1); SendCiv(new byte[] { 0x16, 0x45, n }); moniOn = n; } };
        voiceVoxToggle.Click += delegate { if (connected) { byte n = (byte)(voxOn == 1 ? 0 : 1); SendCiv(new byte[] { 0x16, 0x46, n }); voxOn = n; } };

        // The value is kept in tenths of a second, from 0 to 20, and one decimal is shown, so 20
        // reads as 2.0 s.
        voiceVoxDelay = MakeVoiceValue(left, "DELAY", new Rectangle(20, 320, 230, 40), 0, 20);
        voiceVoxDelay.DecimalsMode = 1;
        voiceVoxDelay.Suffix = "s";
        // The raw tenths value goes straight to the VOX delay setting, and the cache is updated
        // after the send.
        voiceVoxDelay.ValueChangedByUser += delegate(object sender, int v) { SendSetting1A05(VoxDelayAddress(), v); voxDelayTenths = v; };
        voiceDelayModeButton = MakeVoiceButton(left, "VOICE DELAY • --", new Rectangle(260, 320, 120, 40));
        voiceDelayModeButton.Click += delegate {
            int n = voiceDelayMode;
            // Cycles 0→1→2→3→0. Any value outside 0..2, including -1 for unread, restarts at 0.
            // For example, 3 gives 0 and 1 gives 2.
            if (n < 0 || n >= 3) n = 0; else n++;
            SendSetting1A05(VoiceDelayAddress(), n);
            voiceDelayMode = n;
        };

        MakeVoiceLabel(right, "TONE / EQUALIZER", new Rectangle(22, 16, 260, 25), 9.5F);
        voiceModeSsb = MakeVoiceButton(right, "SSB", new Rectangle(20, 50, 112, 34));
        voiceModeAm = MakeVoiceButton(right, "AM", new Rectangle(142, 50, 112, 34));
        voiceModeFm = MakeVoiceButton(right, "FM", new Rectangle(264, 50, 112, 34));
        // Switching the tone set only changes which per-mode EQ entries are shown. The four EQ
        // values for that mode are re-queried, and Refresh shows whatever is already cached.
        voiceModeSsb.Click += delegate { voiceToneMode = 0; QueryCurrentToneSet(); RefreshVoiceAudioLab(); };
        voiceModeAm.Click += delegate { voiceToneMode = 1; QueryCurrentToneSet(); RefreshVoiceAudioLab(); };
        voiceModeFm.Click += delegate { voiceToneMode = 2; QueryCurrentToneSet(); RefreshVoiceAudioLab(); };

        MakeVoiceLabel(right, "TX VOICE", new Rectangle(20, 96, 180, 22), 8.8F);
        voiceTxBass = MakeVoiceValue(right, "BASS", new Rectangle(20, 122, 356, 42), -5, 5);
        voiceTxTreble = MakeVoiceValue(right, "TREBLE", new Rectangle(20, 172, 356, 42), -5, 5);
        // The radio expects 0..10, so the displayed -5..+5 is sent with an offset of 5: -3 goes
        // out as 2. The arrays are indexed by tone set: 0 SSB, 1 AM, 2 FM.
        voiceTxBass.ValueChangedByUser += delegate(object sender, int v) { txToneBass[voiceToneMode] = v; SendSetting1A05(TxBassAddress(voiceToneMode), v + 5); };
        voiceTxTreble.ValueChangedByUser += delegate(object sender, int v) { txToneTreble[voiceToneMode] = v; SendSetting1A05(TxTrebleAddress(voiceToneMode), v + 5); };

        MakeVoiceLabel(right, "RX AUDIO", new Rectangle(20, 226, 180, 22), 8.8F);
        voiceRxBass = MakeVoiceValue(right, "BASS", new Rectangle(20, 252, 356, 42), -5, 5);
        voiceRxTreble = MakeVoiceValue(right, "TREBLE", new Rectangle(20, 302, 356, 42), -5, 5);
        voiceRxBass.ValueChangedByUser += delegate(object sender, int v) { rxToneBass[voiceToneMode] = v; SendSetting1A05(RxBassAddress(voiceToneMode), v + 5); };
        voiceRxTreble.ValueChangedByUser += delegate(object sender, int v) { rxToneTreble[voiceToneMode] = v; SendSetting1A05(RxTrebleAddress(voiceToneMode), v + 5); };
        Label eqHint = MakeVoiceLabel(right, L("Icom EQ: echte BASS + TREBLE per SSB / AM / FM", "Icom EQ: true BASS + TREBLE per SSB / AM / FM"), new Rectangle(20, 360, 356, 26), 8.1F);
        eqHint.ForeColor = CMuted;

        HudPanel meters = new HudPanel();
        meters.SetBounds(24, 532, 520, 118);
        meters.BackColor = CPanel;
        root.Controls.Add(meters);
        MakeVoiceLabel(meters, "LIVE TX", new Rectangle(18, 10, 110, 22), 8.8F);
        voicePwrMeter = new MiniBar();
        voicePwrMeter.Caption = "PWR";
        voicePwrMeter.SetBounds(18, 38, 156, 48);
        meters.Controls.Add(voicePwrMeter);
        voiceAlcMeter = new MiniBar();
        voiceAlcMeter.Caption = "ALC";
        voiceAlcMeter.SetBounds(182, 38, 156, 48);
        meters.Controls.Add(voiceAlcMeter);
        voiceCompMeter = new MiniBar();
        voiceCompMeter.Caption = "COMP";
        voiceCompMeter.SetBounds(346, 38, 156, 48);
        meters.Controls.Add(voiceCompMeter);

        HudPanel presets = new HudPanel();
        presets.SetBounds(556, 532, 296, 118);
        presets.BackColor = CPanel;
        root.Controls.Add(presets);
        MakeVoiceLabel(presets, "VOICE PRESETS", new Rectangle(18, 10, 180, 22), 8.8F);
        // Columns are placed at x = 18, 106 and 194. Slot is copied into a fresh local on each
        // pass because a for-loop variable is shared by all closures; capturing pi directly would
        // make every button use 4.
        for (int pi = 1; pi <= 3; pi++) {
            int slot = pi;
            int x = 18 + (pi - 1) * 88;
            PillButton loadBtn = MakeVoiceButton(presets, "P" + pi + " LOAD", new Rectangle(x, 38, 80, 30));
            PillButton saveBtn = MakeVoiceButton(presets, "P" + pi + " SAVE", new Rectangle(x, 73, 80, 30));
            loadBtn.Click += delegate { LoadVoicePreset(slot); };
            saveBtn.Click += delegate { SaveVoicePreset(slot); };
        }

        // Clearing the open flag and every control reference makes RefreshVoiceAudioLab and
        // polling stop. It also lets the next CreateVoiceAudioLab call build a fresh dialog.
        f.FormClosed += delegate {
            voiceLabOpen = false;
            voiceAudioForm = null;
            voiceMic = null; voiceCompLevel = null; voiceMonLevel = null; voiceVoxGain = null; voiceAntiVox = null;
            voiceTxBass = null; voiceTxTreble = null; voiceRxBass = null; voiceRxTreble = null; voiceVoxDelay = null;
            voiceCompToggle = null; voiceMonToggle = null; voiceVoxToggle = null; voiceDelayModeButton = null;
            voiceModeSsb = null; voiceModeAm = null; voiceModeFm = null;
            voicePwrMeter = null; voiceAlcMeter = null; voiceCompMeter = null;
        };

        if (embedded) {
            // In embedded layout these three level controls are hidden, and a label points to the
            // TX AUDIO tab instead.
            voiceMic.Visible = false; voiceCompLevel.Visible = false; voiceMonLevel.Visible = false;
            MakeVoiceLabel(left, "MIC / COMP / MON niveaus: TX AUDIO tab", new Rectangle(20, 46, 365, 26), 8.2F);
            voiceVoxGain.SetBounds(20, 85, 360, 40);
            voiceAntiVox.SetBounds(20, 139, 360, 40);
            voiceCompToggle.SetBounds(20, 195, 112, 34);
            voiceMonToggle.SetBounds(144, 195, 112, 34);
            voiceVoxToggle.SetBounds(268, 195, 112, 34);
            voiceVoxDelay.SetBounds(20, 252, 230, 40);
            voiceDelayModeButton.SetBounds(260, 252, 120, 40);
        }
        // Must be set before the queries and the refresh, because RefreshVoiceAudioLab returns
        // early and QueryVoiceAudioIfDue skips while it is false.
        voiceLabOpen = true;
        QueryCurrentToneSet();
        QuerySetting1A05(VoxDelayAddress());
        QuerySetting1A05(VoiceDelayAddress());
        RefreshVoiceAudioLab();
        // An embedded form is never shown here, so the caller must host it.
        if (!embedded) f.Show(this);
        return f;
    }
    /// <summary>
    /// Reads only the four EQ values of the currently selected tone set. Values for the other sets
    /// keep their cached entries.
    /// </summary>
    private void QueryCurrentToneSet() {
        QuerySetting1A05(TxBassAddress(voiceToneMode));
        QuerySetting1A05(TxTrebleAddress(voiceToneMode));
        QuerySetting1A05(RxBassAddress(voiceToneMode));
        QuerySetting1A05(RxTrebleAddress(voiceToneMode));
    }
    /// <summary>
    /// Runs at most once per 180 ms and issues one read per call over a 10-step rotation, so a full
    /// sweep takes at least 1.8 s. Phases 0 to 3 read EQ, 4 to 5 the delays, 6 to 8 the
    /// COMP/MON/VOX states, and 9 a meter.
    /// </summary>
    private void QueryVoiceAudioIfDue() {
        if (!voiceLabOpen || !connected) return;
        DateTime now = DateTime.UtcNow;
        if ((now - lastVoiceQuery).TotalMilliseconds < 180) return;
        lastVoiceQuery = now;
        int phase = voiceQueryPhase++ % 10;
        if (phase == 0) QuerySetting1A05(TxBassAddress(voiceToneMode));
        else if (phase == 1) QuerySetting1A05(TxTrebleAddress(voiceToneMode));
        else if (phase == 2) QuerySetting1A05(RxBassAddress(voiceToneMode));
        else if (phase == 3) QuerySetting1A05(RxTrebleAddress(voiceToneMode));
        else if (phase == 4) QuerySetting1A05(VoxDelayAddress());
        else if (phase == 5) QuerySetting1A05(VoiceDelayAddress());
        else if (phase == 6) QueueCivQuery(new byte[] { 0x16, 0x44 }, "READ-16-44");
        else if (phase == 7) QueueCivQuery(new byte[] { 0x16, 0x45 }, "READ-16-45");
        else if (phase == 8) QueueCivQuery(new byte[] { 0x16, 0x46 }, "READ-16-46");
        else if (phase == 9) QueryMeter(0x14);
    }
    /// <summary>
    /// Names the values that the voice delay cycle above produces. Anything outside 0..3 shows as
    /// "--".
    /// </summary>
    private string VoiceDelayText(int mode) {
        if (mode == 0) return "OFF";
        if (mode == 1) return "SHORT";
        if (mode == 2) return "MID";
        if (mode == 3) return "LONG";
        return "--";
    }
    /// <summary>
    /// Only state 1 is drawn green. OFF and unknown states share the neutral colours and differ
    /// only in the text. A null button is ignored, since the references are cleared after the
    /// dialog closes.
    /// </summary>
    private void PaintToggle(PillButton b, int state, string caption) {
        if (b == null) return;
        b.Text = caption + " • " + (state == 1 ? "ON" : (state == 0 ? "OFF" : "--"));
        if (state == 1) {
            b.BackColor = Color.FromArgb(20, 85, 48);
            b.ForeColor = Color.FromArgb(210, 255, 220);
            b.FlatAppearance.BorderColor = Color.FromArgb(55, 185, 95);
        } else {
            b.BackColor = Color.FromArgb(15, 12, 9);
            b.ForeColor = SilverShadowTheme.AccentLight;
            b.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
        }
        b.Invalidate();
    }
    /// <summary>
    /// Highlights the button for the active tone set and draws the other two neutral.
    /// </summary>
    private void PaintToneModeButton(PillButton b, bool active) {
        if (b == null) return;
        if (active) {
            b.BackColor = SilverShadowTheme.Dark(0.42);
            b.ForeColor = Color.FromArgb(250, 237, 205);
            b.FlatAppearance.BorderColor = SilverShadowTheme.AccentLight;
        } else {
            b.BackColor = Color.FromArgb(15, 12, 9);
            b.ForeColor = SilverShadowTheme.AccentSoft;
            b.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
        }
        b.Invalidate();
    }
    /// <summary>
    /// Copies cached fields into the controls, skipping any control that is null. An EQ value of
    /// -99 or a negative VOX delay means not yet read, so that control keeps its previous value.
    /// </summary>
    private void RefreshVoiceAudioLab() {
        if (!voiceLabOpen || voiceAudioForm == null || voiceAudioForm.IsDisposed) return;
        if (voiceMic != null) voiceMic.RawValue = micGainRaw;
        if (voiceCompLevel != null) voiceCompLevel.RawValue = compLevelRaw;
        if (voiceMonLevel != null) voiceMonLevel.RawValue = moniLevelRaw;
        if (voiceVoxGain != null) voiceVoxGain.RawValue = voxGainRaw;
        if (voiceAntiVox != null) voiceAntiVox.RawValue = antiVoxRaw;
        // -99 marks an EQ value that has not been read from the radio for this tone set.
        if (voiceTxBass != null && txToneBass[voiceToneMode] != -99) voiceTxBass.Value = txToneBass[voiceToneMode];
        if (voiceTxTreble != null && txToneTreble[voiceToneMode] != -99) voiceTxTreble.Value = txToneTreble[voiceToneMode];
        if (voiceRxBass != null && rxToneBass[voiceToneMode] != -99) voiceRxBass.Value = rxToneBass[voiceToneMode];
        if (voiceRxTreble != null && rxToneTreble[voiceToneMode] != -99) voiceRxTreble.Value = rxToneTreble[voiceToneMode];
        if (voiceVoxDelay != null && voxDelayTenths >= 0) voiceVoxDelay.Value = voxDelayTenths;
        PaintToggle(voiceCompToggle, compOn, "COMP");
        PaintToggle(voiceMonToggle, moniOn, "MON");
        PaintToggle(voiceVoxToggle, voxOn, "VOX");
        if (voiceDelayModeButton != null) { voiceDelayModeButton.Text = "VOICE DELAY • " + VoiceDelayText(voiceDelayMode); voiceDelayModeButton.Invalidate(); }
        PaintToneModeButton(voiceModeSsb, voiceToneMode == 0);
        PaintToneModeButton(voiceModeAm, voiceToneMode == 1);
        PaintToneModeButton(voiceModeFm, voiceToneMode == 2);
        // The power meter's half and full scale points are reloaded from the profile on every
        // refresh. Without a profile the previous scale is kept.
        if (voicePwrMeter != null) {
            if (activeRadioProfile != null) {
                voicePwrMeter.PowerHalfRaw = activeRadioProfile.PowerHalfRaw;
                voicePwrMeter.PowerFullRaw = activeRadioProfile.PowerFullRaw;
            }
            voicePwrMeter.RawValue = pwrRaw;
            voicePwrMeter.Invalidate();
        }
        if (voiceAlcMeter != null) { voiceAlcMeter.RawValue = alcRaw; voiceAlcMeter.Invalidate(); }
        if (voiceCompMeter != null) { voiceCompMeter.RawValue = compMeterRaw; voiceCompMeter.Invalidate(); }
    }
    /// <summary>
    /// True only when every field a preset stores is known: all levels and toggles are
    /// non-negative, and the TX bass and treble of the current tone set are not -99. RX EQ is not
    /// checked, because presets do not store it.
    /// </summary>
    private bool VoicePresetReady() {
        return micGainRaw >= 0 && compLevelRaw >= 0 && moniLevelRaw >= 0 && voxGainRaw >= 0 && antiVoxRaw >= 0 && compOn >= 0 && moniOn >= 0 && voxOn >= 0 && voxDelayTenths >= 0 && voiceDelayMode >= 0 && txToneBass[voiceToneMode] != -99 && txToneTreble[voiceToneMode] != -99;
    }
    private void SaveVoicePreset(int slot) {
        if (slot < 1 || slot > 3) return;
        if (!connected) { statusText = L("VOICE PRESET • RADIO NIET VERBONDEN", "VOICE PRESET • RADIO NOT CONNECTED"); return; }
        // When any value is still unread, reads are started and nothing is saved, so the user has
        // to press SAVE again.
        if (!VoicePresetReady()) {
            QueryCurrentToneSet();
            QuerySetting1A05(VoxDelayAddress());
            QuerySetting1A05(VoiceDelayAddress());
            statusText = L("VOICE PRESET • NOG EVEN RADIOWAARDEN INLEZEN", "VOICE PRESET • READING RADIO VALUES");
            return;
        }
        // The field order is tone set, MIC, COMP on, COMP level, MON on, MON level, VOX on, VOX
        // gain, ANTI, VOX delay, voice delay, TX bass and TX treble. An example is
        // "0,128,1,64,0,100,1,80,40,5,2,-2,3". Invariant culture keeps the text the same in every
        // locale.
        voicePresets[slot] = string.Join(",", new string[] {
            voiceToneMode.ToString(CultureInfo.InvariantCulture), micGainRaw.ToString(CultureInfo.InvariantCulture), compOn.ToString(CultureInfo.InvariantCulture), compLevelRaw.ToString(CultureInfo.InvariantCulture),
            moniOn.ToString(CultureInfo.InvariantCulture), moniLevelRaw.ToString(CultureInfo.InvariantCulture), voxOn.ToString(CultureInfo.InvariantCulture), voxGainRaw.ToString(CultureInfo.InvariantCulture),
            antiVoxRaw.ToString(CultureInfo.InvariantCulture), voxDelayTenths.ToString(CultureInfo.InvariantCulture), voiceDelayMode.ToString(CultureInfo.InvariantCulture),
            txToneBass[voiceToneMode].ToString(CultureInfo.InvariantCulture), txToneTreble[voiceToneMode].ToString(CultureInfo.InvariantCulture)
        });
        SaveSettings();
        statusText = "VOICE PRESET P" + slot + L(" • OPGESLAGEN", " • SAVED");
    }
    /// <summary>
    /// Validates before sending anything: the text must hold exactly 13 fields and every one must
    /// parse as an int. Only then is each value clamped and sent. The stored tone set becomes the
    /// selected one, and RX EQ is left untouched.
    /// </summary>
    private void LoadVoicePreset(int slot) {
        if (slot < 1 || slot > 3) return;
        if (!connected) { statusText = L("VOICE PRESET • RADIO NIET VERBONDEN", "VOICE PRESET • RADIO NOT CONNECTED"); return; }
        string txt = voicePresets[slot];
        if (string.IsNullOrWhiteSpace(txt)) { statusText = "VOICE PRESET P" + slot + L(" • LEEG", " • EMPTY"); return; }
        string[] parts = txt.Split(',');
        if (parts.Length != 13) { statusText = "VOICE PRESET P" + slot + L(" • ONGELDIG", " • INVALID"); return; }
        int[] v = new int[13];
        for (int i = 0; i < parts.Length; i++) {
            if (!int.TryParse(parts[i], out v[i])) { statusText = "VOICE PRESET P" + slot + L(" • ONGELDIG", " • INVALID"); return; }
        }
        // Clamping happens before the value is used as an array index, so a stored 7 becomes 2
        // (FM).
        int tone = Math.Max(0, Math.Min(2, v[0]));
        voiceToneMode = tone;
        SetRigLevel(0x0B, Math.Max(0, Math.Min(255, v[1])), "MIC");
        // Any non-zero stored toggle counts as on, so 5 is sent as 1.
        SendCiv(new byte[] { 0x16, 0x44, (byte)(v[2] == 0 ? 0 : 1) }); compOn = v[2] == 0 ? 0 : 1;
        SetRigLevel(0x0E, Math.Max(0, Math.Min(255, v[3])), "COMP");
        SendCiv(new byte[] { 0x16, 0x45, (byte)(v[4] == 0 ? 0 : 1) }); moniOn = v[4] == 0 ? 0 : 1;
        SetRigLevel(0x15, Math.Max(0, Math.Min(255, v[5])), "MON");
        SendCiv(new byte[] { 0x16, 0x46, (byte)(v[6] == 0 ? 0 : 1) }); voxOn = v[6] == 0 ? 0 : 1;
        SetRigLevel(0x16, Math.Max(0, Math.Min(255, v[7])), "VOX");
        SetRigLevel(0x17, Math.Max(0, Math.Min(255, v[8])), "ANTI");
        voxDelayTenths = Math.Max(0, Math.Min(20, v[9]));
        SendSetting1A05(VoxDelayAddress(), voxDelayTenths);
        voiceDelayMode = Math.Max(0, Math.Min(3, v[10]));
        SendSetting1A05(VoiceDelayAddress(), voiceDelayMode);
        // Bass and treble are clamped to -5..5 and then offset by 5, so a stored -8 becomes -5 and
        // is sent as 0.
        txToneBass[tone] = Math.Max(-5, Math.Min(5, v[11]));
        txToneTreble[tone] = Math.Max(-5, Math.Min(5, v[12]));
        SendSetting1A05(TxBassAddress(tone), txToneBass[tone] + 5);
        SendSetting1A05(TxTrebleAddress(tone), txToneTreble[tone] + 5);
        statusText = "VOICE PRESET P" + slot + L(" • GELADEN", " • LOADED");
        RefreshVoiceAudioLab();
    }
    /// <summary>
    /// Does nothing when the scope span is empty or inverted. The target is clamped into the span
    /// and rounded to the nearest 100 Hz, so 7,074,260 tunes to 7,074,300. The new frequency is
    /// also stored in the band state and saved.
    /// </summary>
    private void TuneFromSpectrum(long hz) {
        if (!connected) { statusText = L("SCOPE QSY • RADIO NIET VERBONDEN", "SCOPE QSY • RADIO NOT CONNECTED"); return; }
        long lo = udpScopeLowHz, hiHz = udpScopeHighHz;
        if (hiHz <= lo) return;
        hz = Math.Max(lo, Math.Min(hiHz, hz));
        hz = (long)Math.Round(hz / 100.0) * 100L;
        SetFrequency(hz);
        RememberCurrentBandState();
        SaveSettings();
        statusText = "SCOPE QSY • " + FreqText(hz);
    }
    /// <summary>
    /// Checks up to 40 slots, starting after the current slot and wrapping, with the current slot
    /// itself checked last. With 40 slots and current 38, the order is 39, 40, 1 and so on. A
    /// negative current slot starts the search at 1.
    /// </summary>
    private void TuneNextActive() {
        int slots = Math.Max(1, Math.Min(40, BandSlotCount()));
        int current = CurrentBandSlot();
        DateTime now = DateTime.UtcNow;
        for (int step = 1; step <= slots; step++) {
            int slot = ((Math.Max(0, current) + step - 1) % slots) + 1;
            if (activeUntil[slot] > now) { TuneGridSlot(slot); statusText = "NEXT ACTIVE • " + activeBand + " • " + slot; return; }
        }
        // For 11M, also include the DX/free activity if no grid slot is active.
        if (activeBand == "11M" && freeActiveUntil > now) { TuneFreeband(); statusText = "NEXT ACTIVE • 27.555 USB"; return; }
        statusText = L("NEXT ACTIVE • GEEN ACTIEF SIGNAAL", "NEXT ACTIVE • NO ACTIVE SIGNAL");
    }
    /// <summary>
    /// A negative state shows as "--", 0 as OFF and any other value as ON.
    /// </summary>
    private string OnOffName(int state) { if (state < 0) return "--"; return state == 0 ? "OFF" : "ON"; }
    private void ToggleAttenuator() {
        if (!connected) { statusText = L("ATT • RADIO NIET VERBONDEN", "ATT • RADIO NOT CONNECTED"); return; }
        // Any positive attDb counts as on, so the toggle only switches between off and 20 dB. The
        // 20 dB setting is sent as 0x20, the same two-digit BCD form that EncodeLevel produces.
        int newAtt = attDb > 0 ? 0 : 20;
        SendCiv(new byte[] { 0x11, (byte)(newAtt == 20 ? 0x20 : 0x00) });
        attDb = newAtt;
        statusText = newAtt == 20 ? "ATT • 20 dB" : "ATT • OFF";
    }
    private void ToggleNoiseBlanker() {
        if (!connected) { statusText = L("NB • RADIO NIET VERBONDEN", "NB • RADIO NOT CONNECTED"); return; }
        // Refused while currentMode is 5, which the status text calls FM. In that case no command
        // is sent and nbOn is left as it was.
        if (currentMode == 5) { statusText = L("NB • NIET BESCHIKBAAR IN FM", "NB • NOT AVAILABLE IN FM"); return; }
        int newNb = nbOn == 1 ? 0 : 1;
        SendCiv(new byte[] { 0x16, 0x22, (byte)newNb });
        nbOn = newNb;
        statusText = "NB • " + (newNb == 1 ? "ON" : "OFF");
    }
    private void CycleAgc() {
        if (!connected) { statusText = L("AGC • RADIO NIET VERBONDEN", "AGC • RADIO NOT CONNECTED"); return; }
        int mode = agcMode;
        // Cycles 1→2→3→1. A value of 0 or any unknown value restarts at 1 (FAST), so this cycle
        // never selects OFF even though AgcName has a name for it.
        if (mode < 1 || mode >= 3) mode = 1; else mode++;
        SendCiv(new byte[] { 0x16, 0x12, (byte)mode });
        agcMode = mode;
        statusText = "AGC • " + AgcName(mode);
    }
    private string AgcName(int mode) {
        if (mode == 1) return "FAST";
        if (mode == 2) return "MED";
        if (mode == 3) return "SLOW";
        if (mode == 0) return "OFF";
        return "--";
    }
    /// <summary>
    /// The pixel is mapped across the track width to a level from 0 to 255. With width 200 and x =
    /// 100, the fraction is 0.5 and the level is 127.5, which Math.Round takes to 128. That is sent
    /// as 0x01 0x28 and shown as 50%. Clicks outside the track are clamped.
    /// </summary>
    private void SetVolumeFromPixel(int x) {
        if (!connected || volTrack == null) return;
        int w = Math.Max(1, volTrack.ClientSize.Width);
        double frac = Math.Max(0, Math.Min(1, x / (double)w));
        int raw = (int)Math.Round(frac * 255.0);
        raw = Math.Max(0, Math.Min(255, raw));
        byte[] enc = EncodeLevel(raw);
        SendCiv(new byte[] { 0x14, 0x01, enc[0], enc[1] });
        afRaw = raw;
        statusText = "VOL • " + ((int)Math.Round(raw / 255.0 * 100)) + "%";
    }
    /// <summary>
    /// Splits the clamped value into two packed-BCD bytes, hundreds first. For example, 255 gives a
    /// = 2 and b = 55, so the bytes are 0x02 and 0x55.
    /// </summary>
    private byte[] EncodeLevel(int raw) {
        raw = Math.Max(0, Math.Min(255, raw));
        int a = raw / 100, b = raw % 100;
        byte b1 = (byte)(((a / 10) << 4) | (a % 10));
        byte b2 = (byte)(((b / 10) << 4) | (b % 10));
        return new byte[] { b1, b2 };
    }
    /// <summary>
    /// A negative index returns 0. In AM (mode 2) the width is (idx+1)*200, with idx capped at 49,
    /// giving 200 to 10,000 Hz. In other modes, idx 0 to 9 gives 50 to 500 Hz in 50 Hz steps, and
    /// idx 10 to 40 gives 600 to 3,600 Hz in 100 Hz steps, so idx 12 is 800 Hz.
    /// </summary>
    private int CurrentFilterWidthHz() {
        int idx = filterWidthIndex;
        if (idx < 0) return 0;
        // AM uses its own width list; the other modes share one.
        if (currentMode == 2) {
            if (idx > 49) idx = 49;
            return (idx + 1) * 200;
        }
        if (idx > 40) idx = 40;
        if (idx <= 9) return (idx + 1) * 50;
        return 600 + (idx - 10) * 100;
    }
    /// <summary>
    /// PBT is polled only in modes 0 to 4, 7 and 8. Mode 5 is excluded, which ToggleNoiseBlanker
    /// treats as FM.
    /// </summary>
    private bool PbtModeActive() {
        return currentMode == 0 || currentMode == 1 || currentMode == 2 || currentMode == 3 || currentMode == 4 || currentMode == 7 || currentMode == 8;
    }
    /// <summary>
    /// Skipped while transmitting, in modes without PBT, and when the profile lacks DirectScope. At
    /// one query per 140 ms over three phases, each value is re-read about every 420 ms.
    /// </summary>
    private void QueryPbtIfDue() {
        if (!connected || lastTx == 1 || !PbtModeActive()) return;
        if (activeRadioProfile == null || !activeRadioProfile.DirectScope) return;
        DateTime now = DateTime.UtcNow;
        if ((now - lastPbtQuery).TotalMilliseconds < 140) return;
        lastPbtQuery = now;
        int phase = pbtQueryPhase++ % 3;
        if (phase == 0) QueueCivQuery(new byte[] { 0x14, 0x07 }, "PBT1");
        else if (phase == 1) QueueCivQuery(new byte[] { 0x14, 0x08 }, "PBT2");
        else QueueCivQuery(new byte[] { 0x1A, 0x03 }, "FILTER-WIDTH");
    }
    /// <summary>
    /// Values 1 to 3 have names, and any other value reads as OFF.
    /// </summary>
    private string AutoSqlModeName() {
        if (autoSqlMode == 1) return "LOW";
        if (autoSqlMode == 2) return "NORMAL";
        if (autoSqlMode == 3) return "HIGH";
        return "OFF";
    }
    /// <summary>
    /// The margin is 2 for LOW and 9 for HIGH. It is 5 for NORMAL and for every other value,
    /// including OFF.
    /// </summary>
    private int AutoSqlMarginRaw() {
        if (autoSqlMode == 1) return 2;
        if (autoSqlMode == 3) return 9;
        return 5;
    }
}
