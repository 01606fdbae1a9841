/*
 * Builds a tabbed audio settings window with TX levels, RX levels, audio device routing and an
 * Icom DSP/EQ page. All radio and audio work goes through callbacks passed to the constructor. A
 * 180 ms timer polls connection, TX and hold state and the rig levels, pushes them into the level
 * controls and locks the roger form while transmitting. The DSP form is created only when its tab
 * is first selected and is embedded as a child. A user close only hides the window; a full close
 * needs Shutdown or a non-user close reason, and it may ask to drop PTT hold first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class SilverShadowVoiceRogerStudioForm : Form {
    private readonly TabControl tabs;
    private readonly TabPage txPage = new TabPage("TX AUDIO");
    private readonly TabPage rxPage = new TabPage("RX / RECEIVE");
    private readonly TabPage voicePage = new TabPage("VOICE FX");
    private readonly TabPage rogerPage = new TabPage("USB ROGER");
    private readonly TabPage routePage = new TabPage("AUDIO ROUTING");
    private readonly TabPage dspPage = new TabPage("ICOM DSP / EQ");
    private readonly SilverShadowVoiceStudioForm voice;
    private readonly SilverShadowRogerBeepForm roger;
    private readonly Func<bool> isConnected;
    private readonly Func<bool> isTx;
    private readonly Func<bool> isHold;
    private readonly Action<bool> momentaryPtt;
    private readonly Action toggleHold;
    private readonly Action showRadio;
    /// <summary>
    /// Receives a command byte, a raw level and the caption of the control that changed it.
    /// </summary>
    private readonly Action<byte, int, string> setRigLevel;
    /// <summary>
    /// Returns the raw level for a command byte; StepRadioLevel treats a negative result as no
    /// known value.
    /// </summary>
    private readonly Func<byte, int> getRigLevel;
    private readonly Func<bool> hasIcomDsp;
    private readonly Func<Form> getIcomDsp;
    private readonly Action chooseRecording;
    private readonly Action choosePlayback;
    private readonly Action openAudioScope;
    private readonly Func<string> recordingName;
    private readonly Func<string> playbackName;
    private readonly RigLevelControl[] txLevels = new RigLevelControl[4];
    private readonly RigLevelControl[] rxLevels = new RigLevelControl[4];
    /// <summary>
    /// Parallel to txCaptions, txLevels and the TX hint texts: index i of each array belongs to the
    /// same card. Changing order or length here means changing all of them and the fixed count of 4
    /// in RefreshRadioState.
    /// </summary>
    private readonly byte[] txCommands = new byte[] { (byte)0x0B, (byte)0x0E, (byte)0x0A, (byte)0x15 };
    private readonly byte[] rxCommands = new byte[] { (byte)0x02, (byte)0x03, (byte)0x06, (byte)0x12 };
    private readonly string[] txCaptions = new string[] { "MIC", "COMP", "PWR", "MON" };
    private readonly string[] rxCaptions = new string[] { "RF", "SQL", "NR", "NB" };
    private readonly Button ptt = new Button();
    private readonly Button hold = new Button();
    private readonly Button radio = new Button();
    private readonly Label radioStatus = new Label();
    /// <summary>
    /// Not readonly because BuildRoutingPage assigns these, and readonly fields can only be set in
    /// the constructor.
    /// </summary>
    private Label inputName;
    private Label outputName;
    private readonly Label dspHint = new Label();
    private readonly Timer updateTimer = new Timer();
    /// <summary>
    /// Created lazily by EnsureDspLoaded and reused while it is not disposed.
    /// </summary>
    private Form embeddedDsp;
    /// <summary>
    /// When true, ReleaseMomentary sends momentaryPtt(false) and clears it.
    /// </summary>
    private bool pttPressed;
    /// <summary>
    /// Set once a real close goes ahead; it stops RefreshRadioState and skips the hold prompt on
    /// any later close.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Set by Shutdown so the closing handler neither turns the close into a hide nor asks about
    /// PTT hold.
    /// </summary>
    private bool shuttingDown;

    public SilverShadowVoiceRogerStudioForm(
        SilverShadowVoiceStudioForm voiceForm,
        SilverShadowRogerBeepForm rogerForm,
        Func<bool> connected,
        Func<bool> confirmedTx,
        Func<bool> holdLatched,
        Action<bool> setMomentaryPtt,
        Action togglePttHold,
        Action bringRadio,
        Action<byte, int, string> writeLevel,
        Func<byte, int> readLevel,
        Func<bool> dspAvailable,
        Func<Form> createIcomDsp,
        Action selectInput,
        Action selectOutput,
        Action showAudioScope,
        Func<string> currentInput,
        Func<string> currentOutput) {

        this.voice = voiceForm;
        this.roger = rogerForm;
        this.isConnected = connected;
        this.isTx = confirmedTx;
        this.isHold = holdLatched;
        this.momentaryPtt = setMomentaryPtt;
        this.toggleHold = togglePttHold;
        this.showRadio = bringRadio;
        this.setRigLevel = writeLevel;
        this.getRigLevel = readLevel;
        this.hasIcomDsp = dspAvailable;
        this.getIcomDsp = createIcomDsp;
        this.chooseRecording = selectInput;
        this.choosePlayback = selectOutput;
        this.openAudioScope = showAudioScope;
        this.recordingName = currentInput;
        this.playbackName = currentOutput;

        this.Text = "Silver Shadow • AUDIO SETTINGS";
        this.BackColor = Color.FromArgb(8, 17, 25);
        this.ForeColor = Color.FromArgb(208, 232, 239);
        this.Font = new Font("Segoe UI", 9.5f);
        this.AutoScaleMode = AutoScaleMode.Dpi;
        this.FormBorderStyle = FormBorderStyle.Sizable;
        this.MinimizeBox = true;
        this.MaximizeBox = true;
        this.MinimumSize = new Size(700, 480);
        Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Sizes the window to the work area minus 50, clamped to 700–1060 wide and 480–780 high.
        // For a 1280×720 work area: width min(1060, max(700, 1230)) = 1060, height min(780,
        // max(480, 670)) = 670.
        this.Size = new Size(Math.Min(1060, Math.Max(700, wa.Width - 50)), Math.Min(780, Math.Max(480, wa.Height - 50)));
        this.StartPosition = FormStartPosition.Manual;
        this.Location = new Point(wa.Left + 12, wa.Top + 12);

        // KeyPreview lets the form see Escape even when a child control has focus.
        this.KeyPreview = true;
        this.KeyDown += (sender, e) => {
            if (e.KeyCode == Keys.Escape && pttPressed) { ReleaseMomentary(); e.Handled = true; }
        };

        TableLayoutPanel root = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 1
        };
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        this.Controls.Add(root);

        tabs = new TabControl();
        tabs.Dock = DockStyle.Fill;
        tabs.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        // Tabs are owner-drawn at a fixed 158×39 size, and Multiline lets them wrap into rows on
        // narrow windows.
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabs.SizeMode = TabSizeMode.Fixed;
        tabs.ItemSize = new Size(158, 39);
        tabs.Multiline = true;
        tabs.DrawItem += (sender, e) => {
            // DrawItem can arrive with an index outside the tab collection, and TabPages[e.Index]
            // would throw for it.
            if (e.Index < 0 || e.Index >= tabs.TabCount) return;
            bool selected = e.Index == tabs.SelectedIndex;
            Rectangle r = e.Bounds;
            // Shrinks the tile by 3 px on each side so neighbouring tabs show a gap and the border
            // stays inside the bounds.
            r.Inflate(-3, -3);
            Color backColor = selected ? Color.FromArgb(17, 81, 102) : Color.FromArgb(13, 34, 46);
            Color borderColor = selected ? Color.FromArgb(95, 221, 241) : Color.FromArgb(42, 132, 163);
            using (Brush b = new SolidBrush(backColor)) e.Graphics.FillRectangle(b, r);
            using (Pen pen = new Pen(borderColor, selected ? 2f : 1f)) e.Graphics.DrawRectangle(pen, r);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, r,
                Color.FromArgb(222, 244, 248),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        };
        tabs.BackColor = this.BackColor;
        // The order sets the tab indexes SelectPage relies on: 0 TX, 1 RX, 2 routing, 3 DSP.
        TabPage[] pages = new TabPage[] { txPage, rxPage, routePage, dspPage };
        foreach (TabPage page in pages) {
            page.BackColor = Color.FromArgb(10, 18, 26);
            page.ForeColor = Color.FromArgb(208, 232, 239);
            page.AutoScroll = true;
            tabs.TabPages.Add(page);
        }
        root.Controls.Add(tabs, 0, 0);

        BuildLevelPage(txPage, txCaptions, txCommands, txLevels,
            "ICOM TX LEVELS · Dezelfde radioregelaars, geen tweede verbinding.",
            "MIC en MON regelen de radio en gebruiken de bestaande radioverbinding.");
        BuildLevelPage(rxPage, rxCaptions, rxCommands, rxLevels,
            "ICOM RX / RECEIVE · RF, squelch en ruisonderdrukking.",
            "De audio-opname- en afspeelapparaten staan onder AUDIO ROUTING.");
        BuildRoutingPage();
        BuildDspPage();

        // The DSP form is only built the first time its tab is shown, and again on later visits
        // until it succeeds.
        tabs.SelectedIndexChanged += (sender, e) => {
            if (tabs.SelectedTab == dspPage) EnsureDspLoaded();
        };

        updateTimer.Interval = 180;
        updateTimer.Tick += (sender, e) => RefreshRadioState();
        updateTimer.Start();
        // Losing focus releases momentary PTT, so the radio is not left keyed when the user
        // switches away.
        Deactivate += (sender, e) => ReleaseMomentary();
        FormClosing += (sender, e) => {
            // A user close only saves settings and hides the window, so it can be shown again
            // through the Select methods.
            if (!shuttingDown && e.CloseReason == CloseReason.UserClosing) {
                ReleaseMomentary();
                if (voice != null) voice.SaveSessionSettings();
                e.Cancel = true;
                Hide();
                return;
            }
            ReleaseMomentary();
            if (voice != null) voice.SaveSessionSettings();
            // Only asks when the radio is connected and hold is latched. No cancels the close; Yes
            // calls toggleHold to drop out of hold before closing goes on.
            if (!closing && !shuttingDown && isConnected() && isHold()) {
                DialogResult answer = MessageBox.Show(this,
                    "PTT HOLD staat nog AAN. Eerst terug naar RX voordat de studio sluit?",
                    "Silver Shadow • TX-veiligheid",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes) {
                    e.Cancel = true;
                    return;
                }
                toggleHold();
            }
            // closing is set before the timer stops so a pending tick does nothing. Each child
            // close is wrapped on its own so one failure does not stop the others.
            closing = true;
            updateTimer.Stop();
            if (voice != null) { try { voice.Close(); } catch { } }
            if (roger != null) { try { roger.Close(); } catch { } }
            try { if (embeddedDsp != null && !embeddedDsp.IsDisposed) embeddedDsp.Close(); } catch { }
        };
        FormClosed += (sender, e) => updateTimer.Dispose();

        // Fills the controls once so they show current state before the first timer tick.
        RefreshRadioState();
    }

    /// <summary>
    /// Lays out a heading, a note and one card per level. Each card has a hint, a RigLevelControl
    /// and −/+ buttons. Cards sit at y = 108 + index × 102 (108, 210, 312, 414) with height 94,
    /// leaving an 8 px gap, and fit inside the 550 px area.
    /// </summary>
    private void BuildLevelPage(TabPage page, string[] captions, byte[] commands, RigLevelControl[] levels, string title, string note) {
        Panel area = new Panel();
        area.BackColor = Color.FromArgb(10, 18, 26);
        area.SetBounds(12, 12, 700, 550);
        area.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        page.Controls.Add(area);

        Label heading = CreateLabel(title, 16, 12, 675, 37, true);
        heading.TextAlign = ContentAlignment.MiddleLeft;
        area.Controls.Add(heading);
        Label help = CreateLabel(note, 16, 51, 675, 43, false);
        help.TextAlign = ContentAlignment.MiddleLeft;
        area.Controls.Add(help);

        string[] rxHints = new string[] { "RF GAIN · ontvangstgevoeligheid", "SQUELCH · ruisdrempel", "NOISE REDUCTION · ruisonderdrukking", "NOISE BLANKER · storingspulsen" };
        string[] txHints = new string[] { "MIC GAIN · radio-microfoon", "COMP · compressor", "PWR · zendvermogen", "MON · TX-monitor" };
        Panel[] cards = new Panel[4];

        for (int i = 0; i < levels.Length; i++) {
            // Copies the loop variable so each closure keeps its own card index and not the final
            // value of i.
            int index = i;
            Panel card = new Panel();
            card.BackColor = index % 2 == 0 ? Color.FromArgb(19, 42, 55) : Color.FromArgb(17, 36, 49);
            card.SetBounds(15, 108 + index * 102, 660, 94);
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            card.Paint += (sender, e) => {
                Panel p = (Panel)sender;
                using (Pen pen = new Pen(Color.FromArgb(39, 119, 146), 1f)) e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, p.Width - 1), Math.Max(0, p.Height - 1));
            };
            area.Controls.Add(card);
            cards[index] = card;

            // The hint set is chosen by comparing the page with rxPage, so any other page gets the
            // TX hints.
            Label caption = CreateLabel(page == rxPage ? rxHints[index] : txHints[index], 16, 8, 565, 30, true);
            card.Controls.Add(caption);

            RigLevelControl level = new RigLevelControl();
            level.Caption = captions[index];
            // Only the level with command 0x0E uses display mode 1; all others use 0.
            level.DisplayMode = commands[index] == 0x0E ? 1 : 0;
            level.SetBounds(12, 41, 430, 43);
            level.ValueChangedByUser += (sender, raw) => {
                // User changes are only written while connected; while disconnected they are
                // dropped.
                if (isConnected()) setRigLevel(commands[index], raw, captions[index]);
            };
            card.Controls.Add(level);
            levels[index] = level;

            Button down = new Button();
            Button up = new Button();
            down.Text = "−";
            up.Text = "+";
            Style(down, Color.FromArgb(41, 159, 193));
            Style(up, Color.FromArgb(41, 159, 193));
            down.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
            up.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
            down.SetBounds(522, 43, 53, 40);
            up.SetBounds(583, 43, 53, 40);
            down.Click += (sender, e) => StepRadioLevel(level, commands[index], captions[index], -8);
            up.Click += (sender, e) => StepRadioLevel(level, commands[index], captions[index], 8);
            card.Controls.Add(down);
            card.Controls.Add(up);
            // Keeps the buttons pinned to the right edge and stretches the slider. For w = 660:
            // down.Left = 531, up.Left = 592, level width = max(250, 509) = 509, caption width =
            // 628.
            card.Resize += (sender, e) => {
                int w = card.ClientSize.Width;
                caption.Width = Math.Max(200, w - 32);
                down.Left = w - 129;
                up.Left = w - 68;
                level.Width = Math.Max(250, down.Left - 22);
            };
            card.PerformLayout();
        }
        // The page scrolls instead of squeezing the layout when it is smaller than 700×580.
        page.AutoScrollMinSize = new Size(700, 580);
        page.Resize += (sender, e) => {
            // Grows the area with the page, leaving 26 px of margin, but never below the 700 px
            // design width.
            area.Width = Math.Max(700, page.ClientSize.Width - 26);
            heading.Width = Math.Max(580, area.Width - 32);
            help.Width = Math.Max(580, area.Width - 32);
            foreach (Panel card in cards) card.Width = Math.Max(660, area.Width - 30);
        };
    }

    /// <summary>
    /// Starts from the control's value, or reads the rig if the control has none. It gives up if
    /// the value is still negative, then clamps to 0–255. For example, 250 + 8 gives 255. 255 + 8
    /// gives 255 again, equal to raw, so nothing is written. The rig is written before the control
    /// is updated.
    /// </summary>
    private void StepRadioLevel(RigLevelControl level, byte command, string caption, int delta) {
        if (!isConnected()) return;
        int raw = level.RawValue;
        if (raw < 0) raw = getRigLevel(command);
        if (raw < 0) return;
        int next = Math.Max(0, Math.Min(255, raw + delta));
        if (next == raw) return;
        setRigLevel(command, next, caption);
        level.RawValue = next;
    }

    private void BuildRoutingPage() {
        Panel area = new Panel();
        area.BackColor = Color.FromArgb(11, 25, 35);
        area.SetBounds(12, 12, 650, 340);
        area.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        routePage.Controls.Add(area);
        area.Controls.Add(CreateLabel("WINDOWS AUDIO ROUTING", 18, 14, 570, 30, true));
        area.Controls.Add(CreateLabel("QSO Recorder / Audio Scope gebruiken bestaande Silver Shadow audio-instellingen.\nSelecteer hier de opname- en afspeelapparaten voor bestaande audiofuncties.", 18, 49, 605, 57, false));
        inputName = SetupDeviceRow(area, "OPNAMEBRON / RX", 18, 112, chooseRecording);
        outputName = SetupDeviceRow(area, "AFSPEELUITGANG", 18, 194, choosePlayback);
        Button scope = new Button();
        scope.Text = "OPEN AUDIO SCOPE / DIAGNOSE";
        Style(scope, Color.FromArgb(38, 143, 170));
        scope.SetBounds(18, 284, 340, 39);
        scope.Click += (sender, e) => openAudioScope();
        area.Controls.Add(scope);
        routePage.AutoScrollMinSize = new Size(675, 390);
        routePage.Resize += (sender, e) => area.Width = Math.Max(650, routePage.ClientSize.Width - 26);
    }

    /// <summary>
    /// Returns the value label so RefreshRadioState can show the device name; it reads "--" until
    /// the first refresh.
    /// </summary>
    private static Label SetupDeviceRow(Panel area, string title, int x, int y, Action change) {
        Label heading = CreateLabel(title, x, y, 430, 29, true);
        heading.TextAlign = ContentAlignment.MiddleLeft;
        area.Controls.Add(heading);
        Label value = CreateLabel("--", x, y + 30, 455, 31, false);
        value.TextAlign = ContentAlignment.MiddleLeft;
        value.AutoEllipsis = true;
        area.Controls.Add(value);
        Button choose = new Button();
        choose.Text = "KIES...";
        Style(choose, Color.FromArgb(38, 143, 170));
        choose.SetBounds(x + 475, y + 30, 135, 32);
        choose.Click += (sender, e) => change();
        area.Controls.Add(choose);
        return value;
    }

    private void BuildDspPage() {
        dspHint.Text = "IC-7300 / ondersteunde Icom: interne EQ, VOX en monitor. Alleen beschikbaar met een geverifieerd radioprofiel.";
        dspHint.SetBounds(15, 10, 670, 50);
        dspHint.ForeColor = Color.FromArgb(175, 205, 212);
        dspHint.Font = new Font("Segoe UI", 9f);
        dspPage.Controls.Add(dspHint);
    }

    /// <summary>
    /// If the DSP is not available, only the notice changes, and the next tab selection tries
    /// again. A null factory result also leaves the hint showing and retries later. The resize
    /// handler reads the field when it runs, so it always sizes the current form.
    /// </summary>
    private void EnsureDspLoaded() {
        if (embeddedDsp != null && !embeddedDsp.IsDisposed) return;
        if (!hasIcomDsp()) {
            dspHint.Text = "ICOM DSP / EQ is nog niet geverifieerd voor dit radiomodel. Er worden geen onbewezen CI-V opdrachten verstuurd.";
            return;
        }
        embeddedDsp = getIcomDsp();
        if (embeddedDsp == null) return;
        dspHint.Visible = false;
        Embed(embeddedDsp, dspPage, 902, 710);
        dspPage.Resize += (sender, e) => SizeChild(embeddedDsp, dspPage, 902, 710);
    }

    private static Label CreateLabel(string text, int x, int y, int w, int h, bool bold) {
        Label l = new Label();
        l.Text = text;
        l.ForeColor = bold ? Color.FromArgb(116, 226, 245) : Color.FromArgb(172, 205, 218);
        l.BackColor = Color.Transparent;
        l.Font = new Font("Segoe UI", bold ? 10f : 9f, bold ? FontStyle.Bold : FontStyle.Regular);
        l.SetBounds(x, y, w, h);
        return l;
    }

    private static void Embed(Form form, TabPage page, int minWidth, int minHeight) {
        // A form must stop being top-level before it can be added as a child control. Clearing
        // MinimumSize lets SizeChild alone decide its size.
        form.TopLevel = false;
        form.FormBorderStyle = FormBorderStyle.None;
        form.ShowInTaskbar = false;
        form.MinimumSize = Size.Empty;
        form.Location = new Point(0, 0);
        page.Controls.Add(form);
        SizeChild(form, page, minWidth, minHeight);
        form.Show();
    }

    private static void SizeChild(Form form, TabPage page, int minWidth, int minHeight) {
        if (form == null || form.IsDisposed || page.IsDisposed) return;
        // Fills the page minus 5 px but not below the minimum. For an 800×600 client area it gives
        // 902×710. That size becomes AutoScrollMinSize, so the page shows scrollbars instead of
        // clipping the form.
        form.Size = new Size(Math.Max(minWidth, page.ClientSize.Width - 5), Math.Max(minHeight, page.ClientSize.Height - 5));
        page.AutoScrollMinSize = form.Size;
    }

    private static void Style(Button button, Color border) {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = border;
        button.ForeColor = Color.FromArgb(215, 245, 250);
        button.BackColor = Color.FromArgb(12, 34, 44);
        button.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }

    private void ReleaseMomentary() {
        if (!pttPressed) return;
        // The flag is cleared before the callback. Repeated calls from Escape, Deactivate and
        // closing then send the release only once.
        pttPressed = false;
        momentaryPtt(false);
    }

    private void RefreshRadioState() {
        if (this.IsDisposed || closing) return;
        bool connected = isConnected();
        // TX and hold count only while connected, and the roger form is locked while either is
        // active.
        bool tx = connected && isTx();
        bool holdOn = connected && isHold();
        if (roger != null) roger.SetTxLocked(tx || holdOn);
        for (int i = 0; i < 4; i++) {
            txLevels[i].Enabled = connected;
            rxLevels[i].Enabled = connected;
            // Control.MouseButtons is the global button state. While the left button is held,
            // polling skips the levels so it does not overwrite a slider the user is dragging.
            if ((Control.MouseButtons & MouseButtons.Left) == 0) {
                txLevels[i].RawValue = getRigLevel(txCommands[i]);
                rxLevels[i].RawValue = getRigLevel(rxCommands[i]);
            }
        }
        inputName.Text = recordingName();
        outputName.Text = playbackName();
    }

    /// <summary>
    /// Drops momentary PTT before minimizing and handing focus to the radio window.
    /// </summary>
    private void ReturnToRadio() {
        ReleaseMomentary();
        this.WindowState = FormWindowState.Minimized;
        if (showRadio != null) showRadio();
    }

    /// <summary>
    /// Marks the close as a shutdown so FormClosing takes the full path instead of hiding. The
    /// guard keeps repeated calls from closing twice.
    /// </summary>
    public void Shutdown() {
        if (this.IsDisposed || shuttingDown) return;
        shuttingDown = true;
        Close();
    }

    /// <summary>
    /// Voice and roger requests both open the TX page.
    /// </summary>
    public void SelectVoice() {
        SelectTx();
    }

    public void SelectRoger() {
        SelectTx();
    }

    public void SelectDsp() {
        SelectPage(3);
    }

    public void SelectTx() {
        SelectPage(0);
    }

    /// <summary>
    /// Restores a minimized window and shows it again if a user close hid it, then brings it to the
    /// front with the chosen tab.
    /// </summary>
    private void SelectPage(int index) {
        if (this.IsDisposed) return;
        tabs.SelectedIndex = index;
        if (this.WindowState == FormWindowState.Minimized) this.WindowState = FormWindowState.Normal;
        this.Show();
        this.BringToFront();
        this.Activate();
    }
}
