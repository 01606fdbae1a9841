/*
 * Builds and lays out the rig level panel and theme colors, sends level and voice-setting writes
 * to the radio, and opens the combined voice and roger studio window. A user change on a
 * RigLevelControl flows through SetRigLevel, which sends a 0x14 frame and records the raw value
 * through StoreRigLevel. GetCurrentRigLevel and RefreshRigControlPanel read those same raw fields
 * back. QueryOneRigLevelIfDue polls one level per call so that replies can refresh them. Voice
 * settings use the 0x1A 0x05 form with BCD-packed addresses taken from activeRadioProfile, and
 * StoreVoiceSetting decodes the values that come back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Globalization;
using System.Threading;

public sealed partial class SilverShadowForm : Form
{
            /// <summary>
            /// Returns a fixed 140x32 flat pill button in the quick-launch style, with only its
            /// caption varying; the caller places it and wires its click.
            /// </summary>
            PillButton CreateQuickLaunchButton(string caption)
        {
            return new PillButton
            {
                Text = caption,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(50, 88, 98) },
                BackColor = Color.FromArgb(11, 18, 24), ForeColor = CCyan,
                Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold), CornerRadius = 6,
                Size = new Size(140, 32), Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
        }

        /// <summary>
        /// Each control's closure captures its own subCommand and caption, so a user change goes
        /// through SetRigLevel with the sub-command paired to that caption. COMP is the only caller
        /// passing display mode 1.
        /// </summary>
        RigLevelControl MakeRigLevelControl(string caption, byte subCommand, int displayMode)
        {
            RigLevelControl control = new RigLevelControl();
            control.Caption = caption;
            control.DisplayMode = displayMode;
            control.Size = new Size(220, 34);
            control.ValueChangedByUser += delegate(object sender, int raw) { SetRigLevel(subCommand, raw, caption); };
            return control;
        }

        /// <summary>
        /// Does nothing when rigControlPanel is absent, so later code that touches the rig fields
        /// must allow for null. It creates the two section captions, the eight level controls and
        /// the two buttons, all parented to rigControlPanel; SetRigControlsFooterMode can move them
        /// elsewhere later.
        /// </summary>
        void BuildRigControlPanel()
        {
            if (rigControlPanel == null) return;

            lblTxControlCap = new Label();
            lblTxControlCap.Text = "TX / AUDIO";
            lblTxControlCap.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            lblTxControlCap.ForeColor = CCyan;
            lblTxControlCap.BackColor = Color.Transparent;
            lblTxControlCap.TextAlign = ContentAlignment.MiddleLeft;
            rigControlPanel.Controls.Add(lblTxControlCap);

            lblRxControlCap = new Label();
            lblRxControlCap.Text = "RX / RECEIVE";
            lblRxControlCap.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            lblRxControlCap.ForeColor = CCyan;
            lblRxControlCap.BackColor = Color.Transparent;
            lblRxControlCap.TextAlign = ContentAlignment.MiddleLeft;
            rigControlPanel.Controls.Add(lblRxControlCap);

            rigMic   = MakeRigLevelControl("MIC",  0x0B, 0);
            rigComp  = MakeRigLevelControl("COMP", 0x0E, 1);
            rigPower = MakeRigLevelControl("PWR",  0x0A, 0);
            rigMon   = MakeRigLevelControl("MON",  0x15, 0);
            rigRf    = MakeRigLevelControl("RF",   0x02, 0);
            rigSql   = MakeRigLevelControl("SQL",  0x03, 0);
            rigNr    = MakeRigLevelControl("NR",   0x06, 0);
            rigNb    = MakeRigLevelControl("NB",   0x12, 0);
            // The array order here (MIC, COMP, PWR, MON, RF, SQL, NR, NB) matches the two
            // four-control rows used by LayoutCompactRigControls.
            RigLevelControl[] rigControls = new RigLevelControl[] { rigMic, rigComp, rigPower, rigMon, rigRf, rigSql, rigNr, rigNb };
            for (int i = 0; i < rigControls.Length; i++)
                rigControlPanel.Controls.Add(rigControls[i]);

            // No Text is set here; UpdateThemeButtonText at the end of this method fills in the
            // hex accent caption and the accent colors.
            btnThemeColor = new PillButton();
            btnThemeColor.FlatStyle = FlatStyle.Flat;
            btnThemeColor.FlatAppearance.BorderSize = 1;
            btnThemeColor.BackColor = Color.FromArgb(15, 12, 9);
            btnThemeColor.ForeColor = CCyan;
            btnThemeColor.Font = new Font("Segoe UI Semibold", 8f, FontStyle.Bold);
            btnThemeColor.CornerRadius = 6;
            btnThemeColor.Click += delegate { ChooseThemeAccent(); };
            rigControlPanel.Controls.Add(btnThemeColor);

            btnVoiceAudio = new PillButton();
            btnVoiceAudio.Text = "VOICE / AUDIO";
            btnVoiceAudio.FlatStyle = FlatStyle.Flat;
            btnVoiceAudio.FlatAppearance.BorderSize = 1;
            btnVoiceAudio.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnVoiceAudio.BackColor = Color.FromArgb(15, 12, 9);
            btnVoiceAudio.ForeColor = CCyan;
            btnVoiceAudio.Font = new Font("Segoe UI Semibold", 8f, FontStyle.Bold);
            btnVoiceAudio.CornerRadius = 6;
            btnVoiceAudio.Click += delegate { OpenVoiceAudioLab(); };
            rigControlPanel.Controls.Add(btnVoiceAudio);

            UpdateThemeButtonText();
        }

        /// <summary>
        /// True when the horizontal gap between bottomPanel and rightPanel, less a 12 px margin on
        /// each side, is at least 420 px. For example, with bottomPanel.Right 800 and
        /// rightPanel.Left 1250 the result is 1238 - 812 = 426, so it returns true. Any missing
        /// panel gives false.
        /// </summary>
        bool HasTallAudioAnalyzerBay()
        {
            if (rigControlPanel == null || rightPanel == null || bottomPanel == null) return false;
            int bayLeft = bottomPanel.Right + 12;
            int bayRight = rightPanel.Left - 12;
            return bayRight - bayLeft >= 420;
        }

        /// <summary>
        /// Reparents only when the control is not already on the target. Adding a control to
        /// another Controls collection in WinForms also removes it from its old parent, so this
        /// moves it rather than copying it.
        /// </summary>
        void PutControlOn(Control c, Control parent)
        {
            if (c == null || parent == null) return;
            if (!object.ReferenceEquals(c.Parent, parent)) parent.Controls.Add(c);
        }

        /// <summary>
        /// In footer mode the eight level controls and both buttons move onto leftPanel and the
        /// TX/RX captions are hidden. Otherwise they go back onto rigControlPanel with the captions
        /// shown. Bounds are not changed here, so a layout pass must follow.
        /// </summary>
        void SetRigControlsFooterMode(bool footerMode)
        {
            Control target = footerMode ? (Control)leftPanel : (Control)rigControlPanel;
            if (target == null) return;

            PutControlOn(rigMic, target); PutControlOn(rigComp, target); PutControlOn(rigPower, target); PutControlOn(rigMon, target);
            PutControlOn(rigRf, target); PutControlOn(rigSql, target); PutControlOn(rigNr, target); PutControlOn(rigNb, target);
            PutControlOn(btnVoiceAudio, target); PutControlOn(btnThemeColor, target);

            if (lblTxControlCap != null) lblTxControlCap.Visible = !footerMode;
            if (lblRxControlCap != null) lblRxControlCap.Visible = !footerMode;
        }

        /// <summary>
        /// Lays the level controls out in two rows of four inside the given rectangle, and does
        /// nothing below 260x52. Example with w=360 and h=60: cw = max(82, (360-12)/4) = 87 and ch
        /// = max(24, 56/2) = 28. The last column gets x+w-cx = 360-273 = 87, so any rounding
        /// remainder goes to the last column. The 82 px floor can make a row wider than w.
        /// </summary>
        void LayoutCompactRigControls(int x, int y, int w, int h)
        {
            if (w < 260 || h < 52) return;
            RigLevelControl[] row1 = new RigLevelControl[] { rigMic, rigComp, rigPower, rigMon };
            RigLevelControl[] row2 = new RigLevelControl[] { rigRf, rigSql, rigNr, rigNb };
            int gap = 4;
            int rowGap = 4;
            int cw = Math.Max(82, (w - gap * 3) / 4);
            int ch = Math.Max(24, (h - rowGap) / 2);
            for (int i = 0; i < 4; i++)
            {
                int cx = x + i * (cw + gap);
                int actualW = i == 3 ? Math.Max(82, x + w - cx) : cw;
                if (row1[i] != null) row1[i].SetBounds(cx, y, actualW, ch);
                if (row2[i] != null) row2[i].SetBounds(cx, y + ch + rowGap, actualW, ch);
            }
        }

        /// <summary>
        /// While UI zoom is applied and no zoom pass is running, the work is handed to the queued
        /// display relayout. Otherwise the width is set directly here.
        /// </summary>
        void LayoutScopeFullWidth()
        {
            if (uiZoomApplied && !uiZoomBusy)
                QueueDisplayRelayout();
            else
            {
                if (bottomPanel == null || rightPanel == null) return;
                // The scope is stretched from its left edge up to rightPanel, with a 300 px floor.
                // The caption width is width-550 clamped to 180..460; for example, a width of 900
                // gives 350.
                int width = Math.Max(300, rightPanel.Left - bottomPanel.Left);
                if (bottomPanel.Width != width) bottomPanel.Width = width;
                if (lblSpectrumCaption != null) lblSpectrumCaption.Width = Math.Min(Math.Max(180, width - 550), 460);
                LayoutIc7610DualScopes();
            }
        }

        /// <summary>
        /// Only hides rigControlPanel; its contents are sized by the compact or footer layout
        /// instead.
        /// </summary>
        void LayoutRigControlPanel()
        {
            if (rigControlPanel != null) rigControlPanel.Visible = false;
        }

        /// <summary>
        /// Alpha is forced to 255 so the accent is always opaque. The accent is applied, then
        /// saved, then reported in the status text as a six-digit hex code such as "#1E90FF".
        /// Cancelling the dialog leaves everything unchanged.
        /// </summary>
        void ChooseThemeAccent()
        {
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.Color = themeAccent;
                dlg.FullOpen = true;
                dlg.AnyColor = true;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    themeAccent = Color.FromArgb(255, dlg.Color.R, dlg.Color.G, dlg.Color.B);
                    SilverShadowTheme.Accent = themeAccent;
                    ApplyThemeAccent();
                    SaveSettings();
                    statusText = L("HOOFDKLEUR • #", "MAIN COLOR • #") + themeAccent.R.ToString("X2") + themeAccent.G.ToString("X2") + themeAccent.B.ToString("X2");
                }
            }
        }

        /// <summary>
        /// Works the same way as ChooseThemeAccent but for the frequency readout color. It touches
        /// only lblFreq and does not change SilverShadowTheme.
        /// </summary>
        void ChooseFrequencyColor()
        {
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.Color = frequencyColor;
                dlg.FullOpen = true;
                dlg.AnyColor = true;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    frequencyColor = Color.FromArgb(255, dlg.Color.R, dlg.Color.G, dlg.Color.B);
                    ApplyFrequencyColor();
                    SaveSettings();
                    statusText = L("FREQUENTIEKLEUR • #", "FREQUENCY COLOR • #") + frequencyColor.R.ToString("X2") + frequencyColor.G.ToString("X2") + frequencyColor.B.ToString("X2");
                }
            }
        }

        void ApplyFrequencyColor()
        {
            if (lblFreq == null) return;
            lblFreq.ForeColor = frequencyColor;
            lblFreq.Invalidate();
        }

        /// <summary>
        /// Rebuilds the theme button caption from the current themeAccent hex. It also recolors the
        /// voice/audio button, which shares the same accent styling.
        /// </summary>
        void UpdateThemeButtonText()
        {
            if (btnThemeColor == null) return;
            btnThemeColor.Text = L("HOOFDKLEUR  •  #", "MAIN COLOR  •  #") + themeAccent.R.ToString("X2") + themeAccent.G.ToString("X2") + themeAccent.B.ToString("X2");
            btnThemeColor.ForeColor = SilverShadowTheme.AccentLight;
            btnThemeColor.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            if (btnVoiceAudio != null)
            {
                btnVoiceAudio.ForeColor = SilverShadowTheme.AccentLight;
                btnVoiceAudio.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            }
        }

        /// <summary>
        /// Pushes themeAccent into SilverShadowTheme first, then recolors each existing label and
        /// button and invalidates the custom-drawn controls so they repaint with the new accent.
        /// Null checks allow this to run before BuildRigControlPanel or other builders have run.
        /// </summary>
        void ApplyThemeAccent()
        {
            SilverShadowTheme.Accent = themeAccent;
            if (lblChannel != null)
            {
                lblChannel.ForeColor = CCyan;
            }
            if (lblBandCaption != null)
            {
                lblBandCaption.ForeColor = CMuted;
            }
            if (lblPage != null) lblPage.ForeColor = CMuted;
            if (lblSpectrumCaption != null) lblSpectrumCaption.ForeColor = CMuted;
            if (lblTxControlCap != null) lblTxControlCap.ForeColor = CCyan;
            if (lblRxControlCap != null) lblRxControlCap.ForeColor = CCyan;
            if (btnTools != null) btnTools.ForeColor = CCyan;
            if (btnVfoStep != null)
            {
                btnVfoStep.ForeColor = CCyan;
                btnVfoStep.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
                btnVfoStep.Invalidate();
            }
            if (vfoKnob != null)
                vfoKnob.Invalidate();
            if (btnVoiceAudio != null)
            {
                btnVoiceAudio.ForeColor = CCyan;
                btnVoiceAudio.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
                btnVoiceAudio.Invalidate();
            }

            // When spectrumViewMode is 3, btnView keeps whatever color it has been given elsewhere
            // instead of the accent.
            if (btnView != null && spectrumViewMode != 3)
            {
                btnView.ForeColor = CCyan;
            }
            if (btnPagePrev != null) btnPagePrev.ForeColor = CCyan;
            if (btnPageNext != null) btnPageNext.ForeColor = CCyan;
            UpdateThemeButtonText();

            if (rigMic != null) rigMic.Invalidate();
            if (rigComp != null) rigComp.Invalidate();
            if (rigPower != null) rigPower.Invalidate();
            if (rigMon != null) rigMon.Invalidate();
            if (rigRf != null) rigRf.Invalidate();
            if (rigSql != null) rigSql.Invalidate();
            if (rigNr != null) rigNr.Invalidate();
            if (rigNb != null) rigNb.Invalidate();

            // Invalidate(true) also repaints child controls. UpdateSpectrumControls then refreshes
            // the spectrum buttons' state.
            Invalidate(true);
            UpdateSpectrumControls();
        }

        /// <summary>
        /// When disconnected it only reports the fact in the status text, so neither the radio nor
        /// the stored value changes. Otherwise raw is clamped to 0..255, encoded by EncodeLevel
        /// into two bytes, sent as 0x14 sub lo/hi, and mirrored locally.
        /// </summary>
        void SetRigLevel(byte subCommand, int raw, string caption)
        {
            if (!connected) { statusText = caption + L(" • RADIO NIET VERBONDEN", " • RADIO NOT CONNECTED"); return; }
            raw = Math.Max(0, Math.Min(255, raw));
            // A manual squelch (0x03) change cancels any automatic squelch mode and resets its
            // stage, noise floor and boundary, so the manual value is not overridden.
            if (subCommand == 0x03 && autoSqlMode != 0)
            {
                autoSqlMode = 0;
                autoSqlStage = 0;
                autoSqlNoiseFloor = -1.0;
                autoSqlBoundaryRaw = -1;
                UpdateToolsMenuText();
            }
            byte[] data = EncodeLevel(raw);
            SendCivUser(new byte[] { 0x14, subCommand, data[0], data[1] });
            StoreRigLevel(subCommand, raw);
            // COMP (0x0E) is shown on a 0-10 scale and every other level as a percentage. For raw
            // 128, COMP shows "5.0" (128/255*10 = 5.02) and the others show "50%" (50.2 rounded).
            string txt = (subCommand == 0x0E)
                ? (raw / 255.0 * 10.0).ToString("0.0", CultureInfo.InvariantCulture)
                : ((int)Math.Round(raw / 255.0 * 100.0)).ToString(CultureInfo.InvariantCulture) + "%";
            statusText = caption + " • " + txt;
        }

        /// <summary>
        /// Covers only the eight panel sub-commands and returns -1 for any other. StoreRigLevel
        /// accepts four more (0x07, 0x08, 0x16, 0x17) that cannot be read back here.
        /// </summary>
        int GetCurrentRigLevel(byte sub)
        {
            if (sub == 0x0B) return micGainRaw;
            if (sub == 0x0E) return compLevelRaw;
            if (sub == 0x0A) return rfPowerLevelRaw;
            if (sub == 0x15) return moniLevelRaw;
            if (sub == 0x02) return rfGainRaw;
            if (sub == 0x03) return sqlLevelRaw;
            if (sub == 0x06) return nrLevelRaw;
            if (sub == 0x12) return nbLevelRaw;
            return -1;
        }

        /// <summary>
        /// Unknown sub-commands are ignored. The clamp here repeats SetRigLevel's so that values
        /// arriving from other callers also stay within 0..255.
        /// </summary>
        void StoreRigLevel(int subCommand, int raw)
        {
            raw = Math.Max(0, Math.Min(255, raw));
            if (subCommand == 0x02) rfGainRaw = raw;
            else if (subCommand == 0x03) sqlLevelRaw = raw;
            else if (subCommand == 0x06) nrLevelRaw = raw;
            else if (subCommand == 0x07) pbt1Raw = raw;
            else if (subCommand == 0x08) pbt2Raw = raw;
            else if (subCommand == 0x0A) rfPowerLevelRaw = raw;
            else if (subCommand == 0x0B) micGainRaw = raw;
            else if (subCommand == 0x0E) compLevelRaw = raw;
            else if (subCommand == 0x12) nbLevelRaw = raw;
            else if (subCommand == 0x15) moniLevelRaw = raw;
            else if (subCommand == 0x16) voxGainRaw = raw;
            else if (subCommand == 0x17) antiVoxRaw = raw;
        }

        /// <summary>
        /// Rate-limited to one query every 170 ms. Each call advances rigLevelQueryPhase and queues
        /// a read for the sub-command chosen by the phase value. Phases 0-9 map to the ten reads
        /// below; any other phase value queues nothing for that call.
        /// </summary>
        void QueryOneRigLevelIfDue()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastRigLevelQuery).TotalMilliseconds < 170.0) return;
            lastRigLevelQuery = now;
            int phase = rigLevelQueryPhase++ % CivPollInterFrameGapMs;
            if (phase == 0) QueueCivQuery(new byte[] { 0x14, 0x0B }, "READ-14-0B");
            else if (phase == 1) QueueCivQuery(new byte[] { 0x14, 0x0E }, "READ-14-0E");
            else if (phase == 2) QueueCivQuery(new byte[] { 0x14, 0x0A }, "READ-14-0A");
            else if (phase == 3) QueueCivQuery(new byte[] { 0x14, 0x15 }, "READ-14-15");
            else if (phase == 4) QueueCivQuery(new byte[] { 0x14, 0x02 }, "READ-14-02");
            else if (phase == 5) QueueCivQuery(new byte[] { 0x14, 0x03 }, "READ-14-03");
            else if (phase == 6) QueueCivQuery(new byte[] { 0x14, 0x06 }, "READ-14-06");
            else if (phase == 7) QueueCivQuery(new byte[] { 0x14, 0x12 }, "READ-14-12");
            else if (phase == 8) QueueCivQuery(new byte[] { 0x14, 0x16 }, "READ-14-16");
            else if (phase == 9) QueueCivQuery(new byte[] { 0x14, 0x17 }, "READ-14-17");
        }

        /// <summary>
        /// Copies the stored raw levels into the controls. The SQL caption changes to "SQL A" while
        /// automatic squelch is active.
        /// </summary>
        void RefreshRigControlPanel()
        {
            if (rigMic != null) rigMic.RawValue = micGainRaw;
            if (rigComp != null) rigComp.RawValue = compLevelRaw;
            if (rigPower != null) rigPower.RawValue = rfPowerLevelRaw;
            if (rigMon != null) rigMon.RawValue = moniLevelRaw;
            if (rigRf != null) rigRf.RawValue = rfGainRaw;
            if (rigSql != null) { rigSql.Caption = autoSqlMode == 0 ? "SQL" : "SQL A"; rigSql.RawValue = sqlLevelRaw; }
            if (rigNr != null) rigNr.RawValue = nrLevelRaw;
            if (rigNb != null) rigNb.RawValue = nbLevelRaw;
        }

        /// <summary>
        /// Clamps to 0..99 and packs the two decimal digits into one byte, tens in the high nibble.
        /// For example, 42 becomes 0x42, and 150 is clamped to 99, giving 0x99.
        /// </summary>
        byte BcdSmall(int value)
        {
            value = Math.Max(0, Math.Min(99, value));
            return (byte)(((value / 10) << 4) | (value % 10));
        }

        /// <summary>
        /// Radio modes 0 and 1 map to tone mode 0, mode 2 to 1 and mode 5 to 2. Any other mode
        /// falls back to the stored voiceToneMode. The result indexes the three-entry tone arrays.
        /// </summary>
        int ToneModeFromRadio()
        {
            if (currentMode == 0 || currentMode == 1) return 0;
            if (currentMode == 2) return 1;
            if (currentMode == 5) return 2;
            return voiceToneMode;
        }

        /// <summary>
        /// Returns -1 for a missing table or an out-of-range mode, which the send and query helpers
        /// treat as "do not send".
        /// </summary>
        int VoiceAddressForMode(int[] addresses, int mode)
        {
            if (addresses == null || mode < 0 || mode >= addresses.Length) return -1;
            return addresses[mode];
        }

        int TxBassAddress(int mode) { return activeRadioProfile == null ? -1 : VoiceAddressForMode(activeRadioProfile.VoiceTxBass, mode); }
        int TxTrebleAddress(int mode) { return activeRadioProfile == null ? -1 : VoiceAddressForMode(activeRadioProfile.VoiceTxTreble, mode); }
        int RxBassAddress(int mode) { return activeRadioProfile == null ? -1 : VoiceAddressForMode(activeRadioProfile.VoiceRxBass, mode); }
        int RxTrebleAddress(int mode) { return activeRadioProfile == null ? -1 : VoiceAddressForMode(activeRadioProfile.VoiceRxTreble, mode); }
        int VoxDelayAddress() { return activeRadioProfile == null ? -1 : activeRadioProfile.VoxDelayAddress; }
        int VoiceDelayAddress() { return activeRadioProfile == null ? -1 : activeRadioProfile.VoiceDelayAddress; }

        /// <summary>
        /// Splits the address into two BCD bytes. For example, address 123 becomes 0x01 0x23, and
        /// value 7 becomes 0x07. Because BcdSmall clamps, addresses of 10000 or more and values
        /// above 99 are not encoded faithfully.
        /// </summary>
        void SendSetting1A05(int address, int value)
        {
            if (!connected || address < 0) return;
            int hundreds = address / 100;
            int rest = address % 100;
            SendCiv(new byte[] { 0x1A, 0x05, BcdSmall(hundreds), BcdSmall(rest), BcdSmall(value) });
        }

        /// <summary>
        /// Uses the same address encoding as SendSetting1A05 without a value byte. The decimal
        /// address is put into the query tag, for example "READ-1A05-123".
        /// </summary>
        void QuerySetting1A05(int address)
        {
            if (!connected || address < 0) return;
            int hundreds = address / 100;
            int rest = address % 100;
            QueueCivQuery(new byte[] { 0x1A, 0x05, BcdSmall(hundreds), BcdSmall(rest) }, "READ-1A05-" + address.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Decodes a returned 1A05 value by matching its address against the active profile. VOX
        /// delay is clamped to 0..20 and voice delay to 0..3. Tone values are stored offset by 5
        /// and clamped to -5..+5, so a raw 8 becomes +3. The loop checks the bass and treble
        /// addresses for all three tone modes.
        /// </summary>
        void StoreVoiceSetting(int address, int value)
        {
            if (address >= 0 && address == VoxDelayAddress()) { voxDelayTenths = Math.Max(0, Math.Min(20, value)); return; }
            if (address >= 0 && address == VoiceDelayAddress()) { voiceDelayMode = Math.Max(0, Math.Min(3, value)); return; }
            for (int mode = 0; mode < 3; mode++)
            {
                if (address == TxBassAddress(mode)) txToneBass[mode] = Math.Max(-5, Math.Min(5, value - 5));
                else if (address == TxTrebleAddress(mode)) txToneTreble[mode] = Math.Max(-5, Math.Min(5, value - 5));
                else if (address == RxBassAddress(mode)) rxToneBass[mode] = Math.Max(-5, Math.Min(5, value - 5));
                else if (address == RxTrebleAddress(mode)) rxToneTreble[mode] = Math.Max(-5, Math.Min(5, value - 5));
            }
        }

        /// <summary>
        /// Creates an accent-colored transparent label at the given rectangle and adds it to the
        /// parent before returning it.
        /// </summary>
        Label MakeVoiceLabel(Control parent, string value, Rectangle r, float size)
        {
            Label l = new Label();
            l.Text = value; l.SetBounds(r.X, r.Y, r.Width, r.Height);
            l.ForeColor = SilverShadowTheme.AccentLight; l.BackColor = Color.Transparent;
            l.Font = new Font("Segoe UI Semibold", size, FontStyle.Bold);
            l.TextAlign = ContentAlignment.MiddleLeft; parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Creates a voice-window button with the accent colors and adds it to the parent; the
        /// caller wires its click.
        /// </summary>
        PillButton MakeVoiceButton(Control parent, string caption, Rectangle r)
        {
            PillButton b = new PillButton();
            b.Text = caption; b.SetBounds(r.X, r.Y, r.Width, r.Height);
            b.BackColor = Color.FromArgb(15, 12, 9);
            b.ForeColor = SilverShadowTheme.AccentLight;
            b.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            b.Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold);
            b.CornerRadius = 6; parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Works like MakeRigLevelControl, but places the control inside a voice window at an
        /// explicit rectangle; user changes still go through SetRigLevel.
        /// </summary>
        RigLevelControl MakeVoiceRigLevel(Control parent, string caption, Rectangle r, byte sub, int displayMode)
        {
            RigLevelControl c = new RigLevelControl();
            c.Caption = caption;
            c.DisplayMode = displayMode;
            c.SetBounds(r.X, r.Y, r.Width, r.Height);
            c.ValueChangedByUser += delegate(object sender, int raw) { SetRigLevel(sub, raw, caption); };
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Creates a value control limited to min..max and adds it to the parent; reading and
        /// sending its value are left to the caller.
        /// </summary>
        VoiceValueControl MakeVoiceValue(Control parent, string caption, Rectangle r, int min, int max)
        {
            VoiceValueControl c = new VoiceValueControl();
            c.Caption = caption; c.Minimum = min; c.Maximum = max;
            c.SetBounds(r.X, r.Y, r.Width, r.Height);
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Opens or reuses the combined studio, then selects its TX tab.
        /// </summary>
        void OpenVoiceStudio()
        {
            OpenCombinedVoiceRogerStudio(false);
            if (voiceRogerStudio != null && !voiceRogerStudio.IsDisposed) voiceRogerStudio.SelectTx();
        }

        /// <summary>
        /// True only when the radio is not transmitting (disconnected, or lastTx is 0), no software
        /// PTT state is active and no USB roger playback is running. CompareExchange with 0,0 reads
        /// usbRogerBusy atomically without changing it.
        /// </summary>
        bool RogerSettingsEditable()
        {
            return (!connected || lastTx == 0) && !softwarePttHeld && !softwarePttHoldLatched && !softwarePttCommandedTx && Interlocked.CompareExchange(ref usbRogerBusy, 0, 0) == 0;
        }

        /// <summary>
        /// Silently ignored while RogerSettingsEditable is false. Enabling the USB roger turns off
        /// the built-in auto roger and reconfigures the audio engine, so both cannot run together.
        /// </summary>
        void SaveUsbRogerSettings(bool enabled, string file, string output, int volume, int gap, int tail)
        {
            if (!RogerSettingsEditable()) return;
            usbRogerEnabled = enabled;
            usbRogerFile = file;
            usbRogerOutput = output;
            usbRogerVolume = volume;
            usbRogerGapMs = gap;
            usbRogerTailMs = tail;
            if (enabled)
            {
                autoRoger = false;
                if (audioEngine != null) audioEngine.ConfigureAutoRoger(false, selectedTone, autoRogerDelayMs);
                UpdateAutoButton();
            }
            UpdateUsbRogerButton();
            SaveSettings();
        }

        /// <summary>
        /// Creates the studio only when none exists or the old one has been disposed; otherwise the
        /// open window is reused. Its callbacks read live form state such as connection, TX and PTT
        /// latch, and route PTT, level and device actions back to this form.
        /// </summary>
        void OpenCombinedVoiceRogerStudio(bool rogerTab)
        {
            if (voiceRogerStudio == null || voiceRogerStudio.IsDisposed)
            {
                voiceStudio = null;
                SilverShadowRogerBeepForm externalRoger = null;
                voiceRogerStudio = new SilverShadowVoiceRogerStudioForm(voiceStudio, externalRoger,
                    delegate { return connected; },
                    delegate { return lastTx == 1; },
                    delegate { return softwarePttHoldLatched; },
                    delegate(bool down) { SetMomentaryPtt(down); },
                    delegate { ToggleSoftwarePttHold(); },
                    delegate
                    {
                        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                        this.BringToFront();
                        Activate();
                    },
                    delegate(byte sub, int raw, string caption) { SetRigLevel(sub, raw, caption); },
                    delegate(byte sub) { return GetCurrentRigLevel(sub); },
                    delegate { return activeRadioProfile != null && activeRadioProfile.HasVoiceAudioMap; },
                    delegate { return CreateVoiceAudioLab(true); },
                    delegate { ChooseQsoAudioDevice(true); },
                    delegate { ChooseQsoAudioDevice(false); },
                    delegate { OpenAudioDiagnostics(); },
                    delegate { return string.IsNullOrWhiteSpace(qsoRecordingDevice) ? "Windows standaard / auto" : qsoRecordingDevice; },
                    delegate { return string.IsNullOrWhiteSpace(qsoPlaybackDevice) ? "Windows standaard / auto" : qsoPlaybackDevice; });
                // Clearing the references on close makes the next call build a new window instead
                // of using a disposed one.
                voiceRogerStudio.FormClosed += delegate { voiceRogerStudio = null; voiceStudio = null; };
                voiceRogerStudio.Show(this);
            }
            // Runs on every call, including when an existing window is reused, so callers that
            // want another tab select it afterwards.
            voiceRogerStudio.SelectTx();
        }

        /// <summary>
        /// Opens or reuses the combined studio, then switches it to the DSP tab.
        /// </summary>
        void OpenVoiceAudioLab()
        {
            OpenCombinedVoiceRogerStudio(false);
            if (voiceRogerStudio != null && !voiceRogerStudio.IsDisposed) voiceRogerStudio.SelectDsp();
        }
}
