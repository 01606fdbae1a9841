/*
 * Builds the main window's whole control tree in code: a stage panel holding every top-level area,
 * a header, a left panel with the frequency readout, band selector and a 40-slot tuning grid, a
 * right panel with meters and roger-tone controls, a fixed footer, a spectrum panel with a main
 * and a hidden second scope, and a status line. Most controls only forward their events to other
 * members of this partial class, which read and write the shared fields. Order matters: initial
 * values are set before handlers are attached, several controls are later moved into new parents,
 * and the closing layout and refresh calls need every field assigned.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.IO.Compression;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
        /// <summary>
        /// Every control field used by the rest of the class is assigned here, so any code that
        /// touches these controls depends on this method having finished. The layout and update
        /// calls at its end run only after all fields exist, and some steps rely on handlers being
        /// attached after initial values are set.
        /// </summary>
        private void BuildUi()
        {
            Text = SilverShadowLicense.MainWindowTitle;
            // With AutoScaleMode None, WinForms does not rescale the fixed pixel coordinates below
            // for the system DPI or font. Every position in this method is therefore a raw pixel
            // in the 1360x860 reference space.
            AutoScaleMode = AutoScaleMode.None;
            // Reference client size. The stage starts at exactly this size, and all coordinates
            // below are measured against it.
            ClientSize = new Size(1360, 860);
            // Lower bound for the window when the user resizes it. Several panels below get scroll
            // ranges so their content stays reachable near this size.
            MinimumSize = new Size(820, 510);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = CBack;
            ForeColor = Color.Gainsboro;
            // Child controls that set no Font of their own inherit this one, for example the
            // status line at the bottom and the hidden connection labels.
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            // Resize-stabiele stage: de opbouwcoördinaten blijven 1360x860 als referentie,
            // maar de stage schaalt proportioneel mee bij maximaliseer/restore.
            uiStage = new Panel();
            uiStage.BackColor = CBack;
            uiStage.Location = Point.Empty;
            // Because the stage starts at the client size, the reference coordinates map one to
            // one before any scaling. The stage is neither docked nor anchored here, so its size
            // only changes when other code sets it.
            uiStage.Size = ClientSize;
            uiStage.Margin = Padding.Empty;
            uiStage.Padding = Padding.Empty;
            // Scrolling is off on the stage itself; the left and right panels carry their own
            // scroll ranges instead.
            uiStage.AutoScroll = false;
            // The stage is the only control this method adds to the form directly. Every other
            // top-level area is added to the stage.
            Controls.Add(uiStage);

            // Brand-header blijft contentbreedte houden.
            brandHeader = new BrandHeaderControl();
            brandHeader.BackColor = Color.Black;
            brandHeader.Location = new Point(18, 4);
            brandHeader.Size = new Size(1312, 76);
            // Anchored left and right, the header stretches with the stage width and keeps an 18
            // px left margin and a 30 px right margin (1360 - 18 - 1312 = 30).
            brandHeader.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Both banner loads share one try block. A failure on the RX image also skips the TX
            // image, and either failure leaves the header without banners instead of stopping the
            // build.
            try
            {
                brandHeader.RxImage = SilverShadowAssets.LoadImage("SS_BANNER_RX.png");
                brandHeader.TxImage = SilverShadowAssets.LoadImage("SS_BANNER_TX.png");
            }
            catch
            {
            }
            uiStage.Controls.Add(brandHeader);

            footerMark = new FooterMarkControl();
            footerMark.BackColor = CBack;
            footerMark.Location = new Point(430, 801);
            footerMark.Size = new Size(38, 26);
            // Anchor None makes the mark float with half of any change in its parent's size
            // instead of staying pinned to an edge. Its image is loaded the same tolerant way as
            // the header banners.
            footerMark.Anchor = AnchorStyles.None;
            try { footerMark.MarkImage = SilverShadowAssets.LoadImage("SS_MARK.png"); } catch { }

            // The connection and remote labels are created hidden at 1x1 at the stage origin.
            // Writing to their Text therefore changes nothing on screen.
            lblConnection = new Label();
            lblConnection.Text = "● RADIO OFFLINE";
            lblConnection.Location = new Point(0, 0);
            lblConnection.Size = new Size(1, 1);
            lblConnection.Visible = false;
            uiStage.Controls.Add(lblConnection);

            lblRemote = new Label();
            lblRemote.Text = "";
            lblRemote.Location = new Point(0, 0);
            lblRemote.Size = new Size(1, 1);
            lblRemote.Visible = false;
            uiStage.Controls.Add(lblRemote);

            leftPanel = new HudPanel();
            leftPanel.BackColor = CPanel;
            leftPanel.Location = new Point(24, 90);
            leftPanel.Size = new Size(804, 466);
            // Anchored on all four sides, the left panel grows and shrinks with the stage in both
            // directions.
            leftPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            leftPanel.AutoScroll = true;
            // A minimum scroll height of 440 makes the panel show a vertical scroll bar once its
            // client area is shorter than 440 px, so the bottom rows stay reachable. Width 0 never
            // forces horizontal scrolling.
            leftPanel.AutoScrollMinSize = new Size(0, 440);
            uiStage.Controls.Add(leftPanel);
            // The resize handler does nothing while uiZoomBusy is set, so resizes caused by the
            // zoom code itself do not loop back into layout. Once a zoom has been applied, it only
            // queues a relayout. Otherwise it lays out the top strip and the channel grid at once.
            leftPanel.Resize += delegate
            {
                if (uiZoomBusy) return;
                if (uiZoomApplied) QueueDisplayRelayout();
                else { LayoutTopControlStrip(); LayoutChannelGrid(); }
            };

            rightPanel = new HudPanel();
            rightPanel.BackColor = CPanel;
            rightPanel.OpenBottomChrome = true;
            rightPanel.Location = new Point(844, 90);
            // The height is the client height minus 484, clamped to between 150 and 574. At the
            // 860 reference height this is 860 - 118 - 366 = 376. A 510 px client height would
            // give 26, which the clamp raises to 150.
            rightPanel.Size = new Size(486, Math.Min(574, Math.Max(150, ClientSize.Height - 118 - 366)));
            // Anchored top and right only, the panel slides with the stage's right edge but keeps
            // its width and height when the stage grows.
            rightPanel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // De volledige IC-7610-upper-page moet beschikbaar blijven bij de afgesproken minimale vensterhoogte.
            rightPanel.AutoScroll = true;
            // The scroll range equals the 574 px height cap above, so any panel shorter than the
            // cap scrolls to show its full content.
            rightPanel.AutoScrollMinSize = new Size(0, 574);
            uiStage.Controls.Add(rightPanel);

            lblChannel = new Label();
            lblChannel.Text = "CH --";
            lblChannel.Font = new Font("Segoe UI Semibold", 20f, FontStyle.Bold);
            lblChannel.ForeColor = CCyan;
            lblChannel.BackColor = Color.Transparent;
            lblChannel.Location = new Point(20, 10);
            lblChannel.Size = new Size(120, 42);
            leftPanel.Controls.Add(lblChannel);

            lblFreq = new SharpReadoutLabel();
            lblFreq.Text = "27.125.000";
            lblFreq.Font = new Font("Consolas", 25f, FontStyle.Bold);
            // The readout colour comes from the frequencyColor field rather than a fixed value.
            // The digits shown here are only the text displayed until other code writes a
            // frequency.
            lblFreq.ForeColor = frequencyColor;
            lblFreq.Location = new Point(145, 4);
            lblFreq.Size = new Size(302, 50);
            lblFreq.TransparentFace = true;
            lblFreq.BackColor = Color.Transparent;
            lblFreq.CenterText = true;
            lblFreq.TextYOffset = 0;
            leftPanel.Controls.Add(lblFreq);

            // The second readout sits at y 29, so it overlaps the lower half of the main readout
            // (y 4 to 54). It starts hidden, and only other code can show it or move it.
            lblFreqSub = new SharpReadoutLabel();
            lblFreqSub.Text = "14.200.000";
            lblFreqSub.Font = new Font("Consolas", 20f, FontStyle.Bold);
            lblFreqSub.ForeColor = Color.FromArgb(145, 205, 235);
            lblFreqSub.Location = new Point(145, 29);
            lblFreqSub.Size = new Size(302, 25);
            lblFreqSub.TransparentFace = true;
            lblFreqSub.BackColor = Color.Transparent;
            lblFreqSub.CenterText = true;
            lblFreqSub.TextYOffset = 0;
            lblFreqSub.Visible = false;
            leftPanel.Controls.Add(lblFreqSub);

            // IC-7610 dubbele bediening: MAIN bovenaan, SUB direct eronder in dezelfde hoogte als MAIN.
            lblFreqMainTag = new Label();
            lblFreqMainTag.Text = "MAIN";
            lblFreqMainTag.ForeColor = CGreen;
            lblFreqMainTag.BackColor = Color.Transparent;
            lblFreqMainTag.Font = new Font("Segoe UI Semibold", 6.8f, FontStyle.Bold);
            lblFreqMainTag.TextAlign = ContentAlignment.MiddleCenter;
            // Neither tag gets a location or size here, and both start hidden.
            lblFreqMainTag.Visible = false;
            leftPanel.Controls.Add(lblFreqMainTag);

            lblFreqSubTag = new Label();
            lblFreqSubTag.Text = "SUB";
            lblFreqSubTag.ForeColor = Color.FromArgb(100, 190, 245);
            lblFreqSubTag.BackColor = Color.Transparent;
            lblFreqSubTag.Font = new Font("Segoe UI Semibold", 6.8f, FontStyle.Bold);
            lblFreqSubTag.TextAlign = ContentAlignment.MiddleCenter;
            lblFreqSubTag.Visible = false;
            leftPanel.Controls.Add(lblFreqSubTag);

            vfoKnob = new VfoTuneKnob();
            vfoKnob.Location = new Point(454, 3);
            vfoKnob.Size = new Size(54, 54);
            // The knob event carries only a direction. The amount tuned per step is decided inside
            // TuneVfoStep, not by the knob.
            vfoKnob.StepRequested += delegate (int direction) { TuneVfoStep(direction); };
            leftPanel.Controls.Add(vfoKnob);

            // The step button is created without Text. UpdateVfoStepButton is called right after
            // the button joins the panel, and each click goes through CycleVfoStep.
            btnVfoStep = new PillButton();
            btnVfoStep.FlatStyle = FlatStyle.Flat;
            btnVfoStep.FlatAppearance.BorderSize = 1;
            btnVfoStep.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnVfoStep.BackColor = Color.FromArgb(9, 19, 22);
            btnVfoStep.ForeColor = CCyan;
            btnVfoStep.Font = new Font("Segoe UI Semibold", 7.2f, FontStyle.Bold);
            btnVfoStep.Location = new Point(514, 12);
            btnVfoStep.Size = new Size(72, 34);
            btnVfoStep.CornerRadius = 6;
            btnVfoStep.Click += delegate { CycleVfoStep(); };
            leftPanel.Controls.Add(btnVfoStep);
            UpdateVfoStepButton();

            lblMode = new Label();
            lblMode.Text = "FM / FIL1";
            lblMode.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            lblMode.ForeColor = CMuted;
            lblMode.BackColor = Color.Transparent;
            lblMode.Location = new Point(592, 13);
            lblMode.Size = new Size(88, 38);
            lblMode.TextAlign = ContentAlignment.MiddleLeft;
            leftPanel.Controls.Add(lblMode);

            // Neither PTT button gets a location here, and neither is added to a parent yet. Both
            // are first parented when they move into the fixed footer further down, and
            // LayoutRightPttButton runs after that.
            btnPtt = new PillButton();
            btnPtt.Text = "PTT • RX";
            btnPtt.FlatStyle = FlatStyle.Flat;
            btnPtt.FlatAppearance.BorderSize = 1;
            btnPtt.FlatAppearance.BorderColor = Color.FromArgb(35, 120, 85);
            btnPtt.BackColor = Color.FromArgb(8, 34, 24);
            btnPtt.ForeColor = CGreen;
            btnPtt.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            btnPtt.Size = new Size(145, 40);
            btnPtt.CornerRadius = 8;
            btnPtt.Cursor = Cursors.Hand;
            // Momentary PTT: pressing the left button calls SetMomentaryPtt(true), and releasing
            // it calls SetMomentaryPtt(false). Right and middle clicks are ignored on both events.
            btnPtt.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) SetMomentaryPtt(true);
            };
            btnPtt.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) SetMomentaryPtt(false);
            };
            // Leaving the button while softwarePttHeld is set also calls SetMomentaryPtt(false),
            // so dragging the pointer off the button ends a held PTT.
            btnPtt.MouseLeave += delegate { if (softwarePttHeld) SetMomentaryPtt(false); };

            btnPttHold = new PillButton();
            btnPttHold.Text = "PTT HOLD • OFF";
            btnPttHold.FlatStyle = FlatStyle.Flat;
            btnPttHold.FlatAppearance.BorderSize = 1;
            btnPttHold.FlatAppearance.BorderColor = Color.FromArgb(92, 65, 32);
            btnPttHold.BackColor = Color.FromArgb(26, 20, 12);
            btnPttHold.ForeColor = Color.FromArgb(228, 188, 92);
            btnPttHold.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            btnPttHold.Size = new Size(145, 40);
            btnPttHold.CornerRadius = 8;
            btnPttHold.Cursor = Cursors.Hand;
            // The hold button works by click rather than press and release. ToggleSoftwarePttHold
            // owns the on/off state, and the caption set here is only the starting text.
            btnPttHold.Click += delegate { ToggleSoftwarePttHold(); };

            lblTx = new Label();
            lblTx.Text = "RX";
            lblTx.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
            lblTx.ForeColor = CGreen;
            lblTx.Location = new Point(760, 14);
            lblTx.Size = new Size(90, 38);
            // This transmit-state label starts hidden and is anchored top-right, so if shown it
            // follows the panel's right edge.
            lblTx.Visible = false;
            lblTx.TextAlign = ContentAlignment.MiddleRight;
            lblTx.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            leftPanel.Controls.Add(lblTx);

            cmbBand = new ComboBox();
            // DropDownList lets the user only pick existing entries, so the selection handler
            // always receives one of the band strings added below.
            cmbBand.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbBand.FlatStyle = FlatStyle.Flat;
            cmbBand.BackColor = Color.FromArgb(11, 18, 24);
            cmbBand.ForeColor = Color.FromArgb(225, 235, 238);
            cmbBand.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            // Aangepaste dropdown: dunner donkerblauw/zilveren lettertype zonder dikke systeemhighlight.
            cmbBand.DrawMode = DrawMode.OwnerDrawFixed;
            cmbBand.ItemHeight = 24;
            // Owner-draw handler for each list row. It paints the row background, then the text,
            // then a focus rectangle when WinForms marks the row as focused.
            cmbBand.DrawItem += delegate (object sender, DrawItemEventArgs e)
            {
                // Index is -1 when WinForms asks to draw with no item, and Items[-1] would throw.
                // In that case nothing is painted.
                if (e.Index < 0) return;
                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                // Selected rows get the accent colour at alpha 85 over the dark fill. Unselected
                // rows use the same dark blue as the combo's BackColor, so the open list matches
                // the closed box.
                Color back = selected ? SilverShadowTheme.Alpha(85, SilverShadowTheme.AccentDark) : Color.FromArgb(11, 18, 24);
                Color fore = selected ? Color.FromArgb(245, 235, 212) : Color.FromArgb(225, 235, 238);
                using (Brush bg = new SolidBrush(back))
                {
                    e.Graphics.FillRectangle(bg, e.Bounds);
                }
                // The text starts 7 px in and is 10 px narrower than the row. For a 132 px row
                // that is x + 7 with width 122. Math.Max keeps the width at 1 or more, so a very
                // narrow row never yields a negative rectangle.
                TextRenderer.DrawText(e.Graphics, cmbBand.Items[e.Index].ToString(), cmbBand.Font,
                    new Rectangle(e.Bounds.Left + 7, e.Bounds.Top, Math.Max(1, e.Bounds.Width - 10), e.Bounds.Height),
                    fore, back, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                if ((e.State & DrawItemState.Focus) == DrawItemState.Focus)
                    e.DrawFocusRectangle();
            };
            cmbBand.Location = new Point(20, 64);
            cmbBand.Size = new Size(132, 34);
            // Bands come from the active radio profile when it exists and supplies BandKeys.
            // Otherwise they come from the shared bandOrder list. In both cases the items are
            // plain strings, and the handler compares them by text.
            if (activeRadioProfile != null && activeRadioProfile.BandKeys != null)
            {
                foreach (string band in activeRadioProfile.BandKeys)
                    cmbBand.Items.Add(band);
            }
            else
            {
                foreach (string band in bandOrder) cmbBand.Items.Add(band);
            }
            // SelectedItem is set before the SelectedIndexChanged handler is attached, so filling
            // the combo at startup does not call SetBand.
            cmbBand.SelectedItem = activeBand;
            cmbBand.SelectedIndexChanged += delegate
            {
                // updatingBandSelector lets other code reselect the combo without triggering
                // SetBand. A null selection, or picking the band that is already active, also does
                // nothing.
                if (updatingBandSelector) return;
                if (cmbBand.SelectedItem == null) return;
                string selected = cmbBand.SelectedItem.ToString();
                if (selected != activeBand) SetBand(selected);
            };
            leftPanel.Controls.Add(cmbBand);

            lblBandCaption = new Label();
            // L takes a Dutch and an English version of each string. This caption is a starting
            // value; UpdateBandUi runs at the end of the build.
            lblBandCaption.Text = L("11M • 40 KANALEN • 26.950–27.600 MHz", "11M • 40 CHANNELS • 26.950–27.600 MHz");
            lblBandCaption.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            lblBandCaption.ForeColor = CMuted;
            lblBandCaption.Location = new Point(166, 62);
            lblBandCaption.Size = new Size(480, 30);
            // AutoEllipsis cuts captions longer than the 480 px box with an ellipsis instead of
            // wrapping them.
            lblBandCaption.AutoEllipsis = true;
            lblBandCaption.TextAlign = ContentAlignment.MiddleLeft;
            leftPanel.Controls.Add(lblBandCaption);

            btnPagePrev = new PillButton();
            btnPagePrev.Text = "‹";
            btnPagePrev.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
            btnPagePrev.FlatAppearance.BorderColor = Color.FromArgb(36, 74, 84);
            btnPagePrev.BackColor = Color.FromArgb(12, 22, 29);
            btnPagePrev.ForeColor = CCyan;
            btnPagePrev.Location = new Point(674, 65);
            btnPagePrev.Size = new Size(40, 28);
            btnPagePrev.Visible = false; // IC-7610: één pagina, geen meerdere pagina's.
            // The arrows move the band page by -1 and +1 through ChangeBandPage. The two arrows
            // and the page label all start hidden.
            btnPagePrev.Click += delegate { ChangeBandPage(-1); };
            leftPanel.Controls.Add(btnPagePrev);

            lblPage = new Label();
            lblPage.Text = "PAGE 1/1";
            lblPage.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            lblPage.ForeColor = CMuted;
            lblPage.Location = new Point(718, 68);
            lblPage.Size = new Size(84, 22);
            lblPage.TextAlign = ContentAlignment.MiddleCenter;
            lblPage.Visible = false;
            leftPanel.Controls.Add(lblPage);

            btnPageNext = new PillButton();
            btnPageNext.Text = "›";
            btnPageNext.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
            btnPageNext.FlatAppearance.BorderColor = Color.FromArgb(36, 74, 84);
            btnPageNext.BackColor = Color.FromArgb(12, 22, 29);
            btnPageNext.ForeColor = CCyan;
            btnPageNext.Location = new Point(806, 65);
            btnPageNext.Size = new Size(40, 28);
            btnPageNext.Visible = false; // IC-7610: één pagina, geen meerdere pagina's.
            btnPageNext.Click += delegate { ChangeBandPage(1); };
            leftPanel.Controls.Add(btnPageNext);

            // Grid geometry: 80x56 cells with a 6 px gap give a column pitch of 86 and a row pitch
            // of 62, starting at (20,112). LayoutChannelGrid also runs at the end of the build and
            // on panel resizes.
            int gridX = 20;
            int gridY = 112;
            int gap = 6;
            int cellW = 80;
            int cellH = 56;
            // Slots are numbered 1 to 40, so cbFreq and chButtons are indexed from 1 and need at
            // least 41 entries. The offset gives a zero-based column (ten per row) and row.
            // Example: slot 23 has offset 22, column 2 and row 2, so it sits at (20 + 2*86, 112 +
            // 2*62) = (192, 236).
            for (int index = 1; index <= 40; index++)
            {
                int offset = index - 1;
                int col = offset % 10;
                int row = offset / 10;
                Button button = new SharpChannelButton();
                // The caption is the two-digit slot number, a line break, then cbFreq divided by
                // one million to three decimals with the invariant culture, so every locale shows
                // a dot. A stored 27215000 appears as "27.215 MHz".
                button.Text = index.ToString("00") + "\r\n" + (cbFreq[index] / 1000000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " MHz";
                // The slot number is stored in Tag and read back from the sender on click. A
                // lambda capturing the for-loop variable would share one variable across all 40
                // buttons, and that variable ends at 41.
                button.Tag = index;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = Color.FromArgb(50, 88, 98);
                button.BackColor = Color.FromArgb(11, 18, 24);
                button.ForeColor = Color.FromArgb(175, 195, 198);
                button.Font = new Font("Segoe UI Semibold", 8f, FontStyle.Regular);
                button.Size = new Size(cellW, cellH);
                button.Location = new Point(gridX + (col * (cellW + gap)), gridY + (row * (cellH + gap)));
                button.Click += delegate(object sender, EventArgs e)
                {
                    int selectedIndex = (int)((Button)sender).Tag;
                    TuneGridSlot(selectedIndex);
                };
                leftPanel.Controls.Add(button);
                chButtons[index] = button;
            }

            btn555 = new SharpChannelButton();
            btn555.Text = "27.555  USB  •  FREEBAND";
            btn555.FlatStyle = FlatStyle.Flat;
            btn555.FlatAppearance.BorderSize = 1;
            btn555.FlatAppearance.BorderColor = Color.FromArgb(79, 54, 30);
            btn555.BackColor = Color.FromArgb(11, 18, 24);
            btn555.ForeColor = Color.FromArgb(190, 205, 208);
            btn555.Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
            btn555.Location = new Point(20, 362);
            btn555.Size = new Size(330, 50);
            btn555.Click += delegate { TuneFreeband(); };
            // Anchored bottom-left, the freeband button keeps its distance from the panel's bottom
            // edge as the panel grows. The REC button and the level meter below are anchored the
            // same way.
            btn555.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            leftPanel.Controls.Add(btn555);

            btnQsoRec = new SharpChannelButton();
            btnQsoRec.Text = "● REC";
            btnQsoRec.FlatStyle = FlatStyle.Flat;
            btnQsoRec.FlatAppearance.BorderSize = 1;
            btnQsoRec.FlatAppearance.BorderColor = Color.FromArgb(125, 48, 54);
            btnQsoRec.BackColor = Color.FromArgb(26, 12, 14);
            btnQsoRec.ForeColor = Color.FromArgb(235, 105, 110);
            btnQsoRec.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            btnQsoRec.Location = new Point(358, 362);
            btnQsoRec.Size = new Size(78, 50);
            btnQsoRec.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // A left click toggles recording; the context menu built below adds the right-click
            // actions.
            btnQsoRec.Click += delegate { ToggleQsoRecording(); };
            leftPanel.Controls.Add(btnQsoRec);

            // The scan button comes from CreateQuickLaunchButton, then gets its own font, handler,
            // bounds and parent here. The MK2 button below gets no bounds in this method.
            btnSmartScan = CreateQuickLaunchButton("SCAN");
            btnSmartScan.Font = new Font("Segoe UI Semibold", 7.7f, FontStyle.Bold);
            btnSmartScan.Click += delegate { ToggleSmartScan(); };
            btnSmartScan.Location = new Point(438, 362);
            btnSmartScan.Size = new Size(75, 45);
            leftPanel.Controls.Add(btnSmartScan);

            qsoLevelMeter = new DualAudioMeter();
            qsoLevelMeter.Location = new Point(444, 362);
            qsoLevelMeter.Size = new Size(270, 52);
            qsoLevelMeter.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Zero readings with every flag false start the meter idle before any audio arrives. A
            // click opens the same audio diagnostics as the menu item further down.
            qsoLevelMeter.SetReadings(0, false, false, 0, false, false);
            qsoLevelMeter.Click += delegate { OpenAudioDiagnostics(); };
            leftPanel.Controls.Add(qsoLevelMeter);
            btnVoiceStudioMain = new PillButton();
            btnVoiceStudioMain.Text = "AUDIO SETTINGS";
            btnVoiceStudioMain.FlatStyle = FlatStyle.Flat;
            btnVoiceStudioMain.FlatAppearance.BorderSize = 1;
            btnVoiceStudioMain.FlatAppearance.BorderColor = Color.FromArgb(50, 88, 98);
            btnVoiceStudioMain.BackColor = Color.FromArgb(11, 18, 24);
            btnVoiceStudioMain.ForeColor = CCyan;
            btnVoiceStudioMain.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            ((PillButton)(object)btnVoiceStudioMain).CornerRadius = 6;
            btnVoiceStudioMain.Location = new Point(444, 418);
            btnVoiceStudioMain.Size = new Size(270, 32);
            btnVoiceStudioMain.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnVoiceStudioMain.Click += delegate { OpenVoiceStudio(); };
            leftPanel.Controls.Add(btnVoiceStudioMain);

            btnMk2Main = CreateQuickLaunchButton("MK2 DISPLAY");
            btnMk2Main.Click += delegate { OpenMk2ExternalDisplay(); };
            leftPanel.Controls.Add(btnMk2Main);

            qsoRecToolTip = new ToolTip();
            // The tooltip stays up for 12 s, appears 350 ms after the pointer stops, and takes 100
            // ms to move between the two controls it covers.
            qsoRecToolTip.AutoPopDelay = 12000;
            qsoRecToolTip.InitialDelay = 350;
            qsoRecToolTip.ReshowDelay = 100;
            qsoRecToolTip.SetToolTip(btnQsoRec, L("QSO opnemen • rechtsklik voor opnames/opslag", "Record QSO • right-click for recordings/storage"));
            qsoRecToolTip.SetToolTip(qsoLevelMeter, L("Live AUDIO • echte RX-audio-indicatie • klik voor de volledige Audio Scope", "Live AUDIO • real RX-audio activity • click for the full Audio Scope"));

            // Rechtsklik bij QSO REC: opnames beheren en opslag per computer kiezen.
            ContextMenuStrip qsoMenu = new ContextMenuStrip();
            qsoMenu.Renderer = new SilverShadowMenuRenderer();
            ToolStripMenuItem openRecordings = new ToolStripMenuItem(L("OPNAMES BEKIJKEN", "BROWSE RECORDINGS"));
            openRecordings.Click += delegate { OpenQsoBrowser(); };
            qsoMenu.Items.Add(openRecordings);
            ToolStripMenuItem openRecordingsFolder = new ToolStripMenuItem(L("OPNAMEMAP OPENEN", "OPEN RECORDINGS FOLDER"));
            openRecordingsFolder.Click += delegate { OpenQsoFolder(); };
            qsoMenu.Items.Add(openRecordingsFolder);
            ToolStripMenuItem chooseRecordingsFolder = new ToolStripMenuItem(L("OPNAMEMAP KIEZEN...", "CHOOSE RECORDINGS FOLDER..."));
            chooseRecordingsFolder.Click += delegate { ChooseQsoFolder(); };
            qsoMenu.Items.Add(chooseRecordingsFolder);
            qsoMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem chooseRecordingInput = new ToolStripMenuItem(L("OPNAMEBRON...", "RECORDING INPUT..."));
            // Both device items call ChooseQsoAudioDevice: true for the recording input, false for
            // the playback output.
            chooseRecordingInput.Click += delegate { ChooseQsoAudioDevice(true); };
            qsoMenu.Items.Add(chooseRecordingInput);
            ToolStripMenuItem choosePlaybackOutput = new ToolStripMenuItem(L("AFSPEELUITGANG...", "PLAYBACK OUTPUT..."));
            choosePlaybackOutput.Click += delegate { ChooseQsoAudioDevice(false); };
            qsoMenu.Items.Add(choosePlaybackOutput);
            qsoMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem qsoNormalize = new ToolStripMenuItem(L("AUTO LEVEL OPNAME", "AUTO LEVEL RECORDING"));
            qsoNormalize.CheckOnClick = true;
            // Checked is copied from qsoAutoNormalize before CheckedChanged is attached, so
            // opening the window saves nothing. After that, each click flips the check
            // (CheckOnClick), writes the field, saves settings and sets the status text.
            qsoNormalize.Checked = qsoAutoNormalize;
            qsoNormalize.ToolTipText = L("Normaliseert een te zachte WAV na stoppen, maximaal +12 dB en met headroom.", "Normalizes a quiet WAV after stop, up to +12 dB with headroom.");
            qsoNormalize.CheckedChanged += delegate
            {
                qsoAutoNormalize = qsoNormalize.Checked;
                SaveSettings();
                statusText = qsoAutoNormalize ? L("QSO REC • AUTO LEVEL AAN", "QSO REC • AUTO LEVEL ON") : L("QSO REC • AUTO LEVEL UIT", "QSO REC • AUTO LEVEL OFF");
            };
            qsoMenu.Items.Add(qsoNormalize);
            ToolStripMenuItem audioDiag = new ToolStripMenuItem(L("AUDIO SCOPE / DIAGNOSTIEK...", "AUDIO SCOPE / DIAGNOSTICS..."));
            audioDiag.Click += delegate { OpenAudioDiagnostics(); };
            qsoMenu.Items.Add(audioDiag);
            // Assigning the menu as ContextMenuStrip makes WinForms open it on right-click, while
            // a left click still reaches the Click handler that toggles recording.
            btnQsoRec.ContextMenuStrip = qsoMenu;

            lblBandInfo = new Label();
            lblBandInfo.Text = L("Tik op een frequentievak • groen = activiteit • tik groen = spring naar de sterkste piek.", "Click a frequency box • green = activity • click green = jump to the strongest peak.");
            lblBandInfo.ForeColor = Color.FromArgb(130, 175, 178);
            lblBandInfo.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            // This hint sits at the same position as the freeband button (20,362) and starts
            // hidden.
            lblBandInfo.Location = new Point(20, 362);
            lblBandInfo.Size = new Size(450, 50);
            lblBandInfo.TextAlign = ContentAlignment.MiddleLeft;
            lblBandInfo.Visible = false;
            lblBandInfo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            leftPanel.Controls.Add(lblBandInfo);

            lblScope = new Label();
            lblScope.Text = L("ACTIVITY ● WACHTEN", "ACTIVITY ● WAITING");
            lblScope.ForeColor = Color.FromArgb(120, 155, 160);
            lblScope.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            lblScope.Location = new Point(500, 390);
            lblScope.Size = new Size(288, 18);
            lblScope.TextAlign = ContentAlignment.MiddleRight;
            // Right-aligned text inside a bottom-right anchor keeps the activity status against
            // the panel's right edge whatever its width.
            lblScope.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            leftPanel.Controls.Add(lblScope);

            // UDP-poortstatus niet meer getoond.
            lblUdpDiag = new Label();
            // There is one diagnostics label per UDP port, stacked 20 px apart at y 350 and 370,
            // with all counters starting at zero. Both are hidden and anchored left and right, so
            // they stretch with the panel if shown.
            lblUdpDiag.Text = L("UDP 13064 | LUISTERAAR: -- | ONTVANGEN: 0 | XML: 0 | DATA: 0 | BRON: -", "UDP 13064 | LISTENER: -- | RECEIVED: 0 | XML: 0 | DATA: 0 | SOURCE: -");
            lblUdpDiag.ForeColor = Color.FromArgb(110, 155, 160);
            lblUdpDiag.Font = new Font("Consolas", 8.1f, FontStyle.Bold);
            lblUdpDiag.Location = new Point(20, 350);
            lblUdpDiag.Size = new Size(825, 20);
            lblUdpDiag.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblUdpDiag.Visible = false;
            leftPanel.Controls.Add(lblUdpDiag);

            lblUdpDiag2 = new Label();
            lblUdpDiag2.Text = L("UDP 13065 | LUISTERAAR: -- | ONTVANGEN: 0 | XML: 0 | DATA: 0 | BRON: -", "UDP 13065 | LISTENER: -- | RECEIVED: 0 | XML: 0 | DATA: 0 | SOURCE: -");
            lblUdpDiag2.ForeColor = Color.FromArgb(110, 155, 160);
            lblUdpDiag2.Font = new Font("Consolas", 8.1f, FontStyle.Bold);
            lblUdpDiag2.Location = new Point(20, 370);
            lblUdpDiag2.Size = new Size(825, 20);
            lblUdpDiag2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblUdpDiag2.Visible = false;
            leftPanel.Controls.Add(lblUdpDiag2);

            actHint = new Label();
            actHint.Text = L("Groen = RF-actief  •  Cyaan = huidige freq.  •  Rood = selectie + signaal", "Green = RF active  •  Cyan = current freq.  •  Red = selection + signal");
            actHint.ForeColor = Color.FromArgb(105, 145, 150);
            actHint.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            actHint.Location = new Point(20, 390);
            actHint.Size = new Size(470, 18);
            actHint.AutoEllipsis = false;
            actHint.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            leftPanel.Controls.Add(actHint);

            // The filter label gets no text here. UpdateActivityFilterLabel runs only after the
            // toggle and both step buttons exist. Minus and plus change the filter by 2 in each
            // direction through ChangeActivityFilter.
            lblActivityFilter = new Label();
            lblActivityFilter.ForeColor = Color.FromArgb(110, 155, 160);
            lblActivityFilter.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            lblActivityFilter.Location = new Point(520, 410);
            lblActivityFilter.Size = new Size(104, 26);
            lblActivityFilter.TextAlign = ContentAlignment.MiddleRight;
            lblActivityFilter.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            leftPanel.Controls.Add(lblActivityFilter);

            // The toggle gets no text or colours in this method; its click goes to
            // ToggleActivityHighlight.
            btnActivityToggle = new PillButton();
            btnActivityToggle.FlatStyle = FlatStyle.Flat;
            btnActivityToggle.FlatAppearance.BorderSize = 1;
            btnActivityToggle.Location = new Point(630, 410);
            btnActivityToggle.Size = new Size(68, 26);
            btnActivityToggle.Click += delegate { ToggleActivityHighlight(); };
            btnActivityToggle.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            leftPanel.Controls.Add(btnActivityToggle);

            btnActivityMinus = new PillButton();
            btnActivityMinus.Text = "-";
            btnActivityMinus.FlatStyle = FlatStyle.Flat;
            btnActivityMinus.FlatAppearance.BorderSize = 1;
            btnActivityMinus.FlatAppearance.BorderColor = Color.FromArgb(103, 66, 31);
            btnActivityMinus.BackColor = Color.FromArgb(9, 19, 22);
            btnActivityMinus.ForeColor = CCyan;
            btnActivityMinus.Location = new Point(706, 410);
            btnActivityMinus.Size = new Size(38, 26);
            btnActivityMinus.Click += delegate { ChangeActivityFilter(-2); };
            btnActivityMinus.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            leftPanel.Controls.Add(btnActivityMinus);

            btnActivityPlus = new PillButton();
            btnActivityPlus.Text = "+";
            btnActivityPlus.FlatStyle = FlatStyle.Flat;
            btnActivityPlus.FlatAppearance.BorderSize = 1;
            btnActivityPlus.FlatAppearance.BorderColor = Color.FromArgb(103, 66, 31);
            btnActivityPlus.BackColor = Color.FromArgb(9, 19, 22);
            btnActivityPlus.ForeColor = CCyan;
            btnActivityPlus.Location = new Point(750, 410);
            btnActivityPlus.Size = new Size(38, 26);
            btnActivityPlus.Click += delegate { ChangeActivityFilter(2); };
            btnActivityPlus.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            leftPanel.Controls.Add(btnActivityPlus);
            UpdateActivityFilterLabel();

            lblBridge = new Label();
            // SelectedComName() is evaluated once, while the window is built. Later port changes
            // only appear here if other code rewrites this label.
            lblBridge.Text = L("DIRECT ● WACHT OP ", "DIRECT ● WAITING FOR ") + SelectedComName();
            lblBridge.ForeColor = Color.FromArgb(0, 205, 218);
            lblBridge.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            lblBridge.Location = new Point(20, 438);
            lblBridge.Size = new Size(455, 26);
            lblBridge.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            leftPanel.Controls.Add(lblBridge);

            btnNextActive = new PillButton();
            btnNextActive.Text = "NEXT ACTIVE";
            btnNextActive.FlatStyle = FlatStyle.Flat;
            btnNextActive.FlatAppearance.BorderSize = 1;
            btnNextActive.FlatAppearance.BorderColor = Color.FromArgb(35, 120, 85);
            btnNextActive.BackColor = Color.FromArgb(8, 24, 20);
            btnNextActive.ForeColor = CGreen;
            btnNextActive.Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold);
            btnNextActive.Location = new Point(494, 438);
            btnNextActive.Size = new Size(146, 26);
            btnNextActive.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Jumps through TuneNextActive. This button and the diagnostics button next to it are
            // anchored bottom-right, so they stay against the panel's right edge.
            btnNextActive.Click += delegate { TuneNextActive(); };
            leftPanel.Controls.Add(btnNextActive);

            btnBridgeDiag = new PillButton();
            btnBridgeDiag.Text = "DIRECT / DIAG";
            btnBridgeDiag.FlatStyle = FlatStyle.Flat;
            btnBridgeDiag.FlatAppearance.BorderSize = 1;
            btnBridgeDiag.FlatAppearance.BorderColor = Color.FromArgb(103, 66, 31);
            btnBridgeDiag.BackColor = Color.FromArgb(9, 19, 22);
            btnBridgeDiag.ForeColor = CCyan;
            btnBridgeDiag.Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold);
            btnBridgeDiag.Location = new Point(648, 438);
            btnBridgeDiag.Size = new Size(146, 26);
            btnBridgeDiag.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnBridgeDiag.Click += delegate { ShowBridgeDiag(); };
            leftPanel.Controls.Add(btnBridgeDiag);

            sMeter = new MeterControl();
            sMeter.Location = new Point(18, 18);
            sMeter.Size = new Size(450, 244);
            // The meter's drawing style comes from the meterStyle field, so it starts in whatever
            // style that field holds when the window is built.
            sMeter.MeterStyle = meterStyle;
            rightPanel.Controls.Add(sMeter);

            // The four bars share a 450x44 size and are stacked at a 48 px pitch (270, 318, 366,
            // 414), leaving 4 px between them.
            sBar = new MiniBar();
            sBar.Caption = "S";
            sBar.Location = new Point(18, 270);
            sBar.Size = new Size(450, 44);
            rightPanel.Controls.Add(sBar);

            pwrBar = new MiniBar();
            pwrBar.Caption = "PWR";
            pwrBar.Location = new Point(18, 318);
            pwrBar.Size = new Size(450, 44);
            rightPanel.Controls.Add(pwrBar);

            swrBar = new MiniBar();
            swrBar.Caption = "SWR";
            swrBar.Location = new Point(18, 366);
            swrBar.Size = new Size(450, 44);
            rightPanel.Controls.Add(swrBar);

            alcBar = new MiniBar();
            alcBar.Caption = "ALC";
            alcBar.Location = new Point(18, 414);
            alcBar.Size = new Size(450, 44);
            rightPanel.Controls.Add(alcBar);

            // The compact meter strip and the compact roger button both start hidden.
            // RefreshCompactRogerCaption runs only after the button has been added to the panel.
            compactMeterStrip = new CompactMeterStrip();
            compactMeterStrip.Visible = false;
            rightPanel.Controls.Add(compactMeterStrip);

            btnCompactRoger = new PillButton();
            btnCompactRoger.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            btnCompactRoger.FlatStyle = FlatStyle.Flat;
            btnCompactRoger.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnCompactRoger.BackColor = Color.FromArgb(10, 28, 34);
            btnCompactRoger.ForeColor = CCyan;
            btnCompactRoger.CornerRadius = 6;
            btnCompactRoger.Visible = false;
            btnCompactRoger.Click += delegate { ShowCompactRogerMenu(); };
            rightPanel.Controls.Add(btnCompactRoger);
            RefreshCompactRogerCaption();

            Label usbRogerCaption = new Label();
            usbRogerCaption.Text = L("AUTO ROGER / STEMGEHEUGEN", "AUTO ROGER / VOICE MEMORY");
            usbRogerCaption.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            usbRogerCaption.ForeColor = CMuted;
            usbRogerCaption.Location = new Point(18, 464);
            usbRogerCaption.AutoSize = true;
            // The caption is a local, but it is also kept in rightRogerCaption, so other code can
            // still reach it.
            rightRogerCaption = usbRogerCaption;
            rightPanel.Controls.Add(usbRogerCaption);

            btnAuto = new PillButton();
            btnAuto.Text = L("AUTO  UIT", "AUTO  OFF");
            btnAuto.FlatStyle = FlatStyle.Flat;
            btnAuto.FlatAppearance.BorderColor = Color.FromArgb(95, 50, 52);
            btnAuto.BackColor = Color.FromArgb(32, 18, 20);
            btnAuto.ForeColor = Color.FromArgb(225, 130, 135);
            btnAuto.Location = new Point(18, 486);
            btnAuto.Size = new Size(112, 36);
            btnAuto.Click += delegate { ToggleAutoRogerFromUi(); };
            rightPanel.Controls.Add(btnAuto);

            // Eight tone buttons, T1 to T8, are laid out four per row. toneNumber is declared
            // inside the loop body, so each click lambda captures its own copy, and
            // SelectRogerToneFromUi gets 1 to 8.
            for (int tone = 0; tone < 8; tone++)
            {
                int toneNumber = tone + 1;
                Button button = new PillButton();
                button.Text = "T" + toneNumber.ToString();
                button.Tag = toneNumber;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = Color.FromArgb(87, 57, 29);
                button.BackColor = Color.FromArgb(11, 18, 24);
                button.ForeColor = Color.FromArgb(170, 190, 194);
                // x = 142 + (tone % 4) * 61 and y = 486 + (tone / 4) * 40. Example: tone 5 (T6) is
                // column 1 and row 1, so it sits at (203, 526). toneButtons needs at least 8
                // slots.
                button.Location = new Point(142 + ((tone % 4) * 61), 486 + ((tone / 4) * 40));
                button.Size = new Size(54, 36);
                button.Click += delegate
                {
                    SelectRogerToneFromUi(toneNumber);
                };
                rightPanel.Controls.Add(button);
                toneButtons[tone] = button;
            }

            Button testButton = new PillButton();
            testButton.Text = "TEST";
            testButton.FlatStyle = FlatStyle.Flat;
            testButton.FlatAppearance.BorderColor = Color.FromArgb(98, 63, 30);
            testButton.BackColor = Color.FromArgb(17, 12, 8);
            testButton.ForeColor = CCyan;
            testButton.Location = new Point(18, 526);
            testButton.Size = new Size(112, 36);
            testButton.Click += delegate
            {
                TestRogerToneFromUi();
            };
            rightPanel.Controls.Add(testButton);
            // Like the caption, the local test button is also kept in a field, rightRogerTest.
            rightRogerTest = testButton;

            // USB Roger is bewust uit de UI gehaald.
            btnUsbRoger = null;
            // Both USB roger fields are left null, and UpdateUsbRogerButton still runs at the end
            // of this method.
            lblUsbRogerSelection = null;

            rightDeckTopLine = new Panel();
            // The local is a second reference to the same new panel, so setting properties through
            // it sets them on rightDeckTopLine. The same pattern is used for the delay caption and
            // unit labels below.
            Panel rightDeckTopLineLocal = rightDeckTopLine;
            rightDeckTopLineLocal.BackColor = Color.FromArgb(42, 65, 72);
            rightDeckTopLineLocal.Location = new Point(18, 572);
            rightDeckTopLineLocal.Size = new Size(450, 1);
            rightPanel.Controls.Add(rightDeckTopLineLocal);

            rightDelayCaption = new Label();
            Label rightDelayCaptionLocal = rightDelayCaption;
            rightDelayCaptionLocal.Text = "ROGER DELAY";
            rightDelayCaptionLocal.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            rightDelayCaptionLocal.ForeColor = CMuted;
            rightDelayCaptionLocal.Location = new Point(22, 582);
            rightDelayCaptionLocal.Size = new Size(135, 20);
            rightPanel.Controls.Add(rightDelayCaptionLocal);

            nudRogerDelay = new NumericUpDown();
            nudRogerDelay.Minimum = 0;
            nudRogerDelay.Maximum = 5000;
            nudRogerDelay.Increment = 1;
            nudRogerDelay.DecimalPlaces = 0;
            // The value is clamped to 0..5000 because NumericUpDown throws
            // ArgumentOutOfRangeException outside its Minimum and Maximum. A stored 7000 shows as
            // 5000 and -5 shows as 0. The handler is attached afterwards, so the clamped value is
            // not written back to autoRogerDelayMs here.
            nudRogerDelay.Value = Math.Max(0, Math.Min(5000, autoRogerDelayMs));
            nudRogerDelay.BackColor = Color.FromArgb(14, 11, 8);
            nudRogerDelay.ForeColor = CCyan;
            nudRogerDelay.Font = new Font("Segoe UI Semibold", 10.8f, FontStyle.Bold);
            nudRogerDelay.BorderStyle = BorderStyle.FixedSingle;
            nudRogerDelay.Location = new Point(22, 606);
            nudRogerDelay.Size = new Size(110, 34);
            nudRogerDelay.TextAlign = HorizontalAlignment.Center;
            // Every change, including each arrow step, updates the field and sends the full
            // auto-roger configuration (on/off flag, tone and delay) to the audio engine when one
            // exists. It then writes the delay into the status text and saves settings.
            nudRogerDelay.ValueChanged += delegate
            {
                autoRogerDelayMs = (int)nudRogerDelay.Value;
                if (audioEngine != null) audioEngine.ConfigureAutoRoger(autoRoger, selectedTone, autoRogerDelayMs);
                statusText = "ROGER DELAY • " + autoRogerDelayMs.ToString() + " ms";
                SaveSettings();
            };
            rightPanel.Controls.Add(nudRogerDelay);

            rightDelayUnit = new Label();
            Label rightDelayUnitLocal = rightDelayUnit;
            rightDelayUnitLocal.Text = "ms";
            rightDelayUnitLocal.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            rightDelayUnitLocal.ForeColor = Color.FromArgb(115, 160, 166);
            rightDelayUnitLocal.Location = new Point(138, 611);
            rightDelayUnitLocal.Size = new Size(42, 24);
            rightDelayUnitLocal.TextAlign = ContentAlignment.MiddleLeft;
            rightPanel.Controls.Add(rightDelayUnitLocal);

            lblVol = new Label();
            lblVol.Text = "VOLUME --";
            lblVol.ForeColor = Color.FromArgb(70, 200, 220);
            lblVol.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            lblVol.BackColor = CPanel;
            lblVol.Location = new Point(22, 726);
            lblVol.Size = new Size(442, 24);
            lblVol.TextAlign = ContentAlignment.MiddleLeft;
            rightPanel.Controls.Add(lblVol);

            volTrack = new Panel();
            volTrack.BackColor = Color.FromArgb(23, 18, 13);
            volTrack.Location = new Point(22, 754);
            volTrack.Size = new Size(442, 10);
            volTrack.Cursor = Cursors.Hand;
            // e.X is relative to the 442 px track, so SetVolumeFromPixel receives roughly 0 at the
            // left end and 441 at the right.
            volTrack.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                SetVolumeFromPixel(e.X);
            };
            rightPanel.Controls.Add(volTrack);

            volFill = new Panel();
            volFill.BackColor = Color.FromArgb(196, 137, 50);
            volFill.Location = new Point(0, 0);
            volFill.Size = new Size(0, 10);
            // The fill is disabled, so it takes no input of its own. Volume changes come only from
            // the track's MouseDown handler.
            volFill.Enabled = false;
            volTrack.Controls.Add(volFill);

            btnTuner = new PillButton();
            btnTuner.Text = "TUNER";
            btnTuner.FlatStyle = FlatStyle.Flat;
            btnTuner.FlatAppearance.BorderSize = 1;
            btnTuner.FlatAppearance.BorderColor = Color.FromArgb(92, 65, 32);
            btnTuner.BackColor = Color.FromArgb(26, 20, 12);
            btnTuner.ForeColor = Color.FromArgb(228, 188, 92);
            btnTuner.Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold);
            btnTuner.Location = new Point(180, 605);
            btnTuner.Size = new Size(90, 35);
            btnTuner.CornerRadius = 5;
            // TUNER toggles through ToggleTuner, and the TUNE button next to it calls
            // StartTunerTune.
            btnTuner.Click += delegate { ToggleTuner(); };
            rightPanel.Controls.Add(btnTuner);

            btnTuneStart = new PillButton();
            btnTuneStart.Text = "TUNE";
            btnTuneStart.FlatStyle = FlatStyle.Flat;
            btnTuneStart.FlatAppearance.BorderSize = 1;
            btnTuneStart.FlatAppearance.BorderColor = Color.FromArgb(45, 118, 125);
            btnTuneStart.BackColor = Color.FromArgb(8, 28, 31);
            btnTuneStart.ForeColor = CCyan;
            btnTuneStart.Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold);
            btnTuneStart.Location = new Point(274, 605);
            btnTuneStart.Size = new Size(90, 35);
            btnTuneStart.CornerRadius = 5;
            btnTuneStart.Click += delegate { StartTunerTune(); };
            rightPanel.Controls.Add(btnTuneStart);

            rightStatusStrip = new Panel();
            rightStatusStrip.BackColor = CPanel;
            rightStatusStrip.Location = new Point(18, 665);
            rightStatusStrip.Size = new Size(450, 40);
            rightPanel.Controls.Add(rightStatusStrip);
            // The six status tiles are 72 px wide at a 75 px pitch (x 0, 75, 150, 225, 300, 375),
            // so the last one ends at 447 inside the 450 px strip.
            hudTx = MakeHudTile("RX", new Point(0, 0), new Size(72, 40), CGreen);
            hudTx.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            rightStatusStrip.Controls.Add(hudTx);
            hudMode = MakeHudTile("FM", new Point(75, 0), new Size(72, 40), CGreen);
            hudMode.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            hudMode.Cursor = Cursors.Hand;
            // The mode tile passes itself to ShowModeMenu. The filter, attenuator, noise blanker
            // and AGC tiles call their cycle or toggle methods directly on click.
            hudMode.Click += delegate { ShowModeMenu(hudMode); };
            rightStatusStrip.Controls.Add(hudMode);
            hudFilter = MakeHudTile("FIL1", new Point(150, 0), new Size(72, 40), CCyan);
            hudFilter.Font = new Font("Segoe UI Semibold", 9.8f, FontStyle.Bold);
            hudFilter.Cursor = Cursors.Hand;
            hudFilter.Click += delegate { CycleFilter(); };
            rightStatusStrip.Controls.Add(hudFilter);
            hudAtt = MakeHudTile("ATTOFF", new Point(225, 0), new Size(72, 40), Color.FromArgb(198, 177, 143));
            hudAtt.Font = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold);
            hudAtt.Cursor = Cursors.Hand;
            hudAtt.Click += delegate { ToggleAttenuator(); };
            rightStatusStrip.Controls.Add(hudAtt);
            hudNb = MakeHudTile("NBOFF", new Point(300, 0), new Size(72, 40), Color.FromArgb(198, 177, 143));
            hudNb.Font = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold);
            hudNb.Cursor = Cursors.Hand;
            hudNb.Click += delegate { ToggleNoiseBlanker(); };
            rightStatusStrip.Controls.Add(hudNb);
            hudAgc = MakeHudTile("AGCF", new Point(375, 0), new Size(72, 40), Color.FromArgb(70, 190, 210));
            hudAgc.Font = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold);
            hudAgc.Cursor = Cursors.Hand;
            hudAgc.Click += delegate { CycleAgc(); };
            rightStatusStrip.Controls.Add(hudAgc);
            btnTools = new PillButton();
            btnTools.Text = "TOOLS ▼";
            btnTools.FlatStyle = FlatStyle.Flat;
            btnTools.FlatAppearance.BorderSize = 1;
            btnTools.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnTools.BackColor = Color.FromArgb(9, 19, 22);
            btnTools.ForeColor = CCyan;
            btnTools.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            btnTools.Location = new Point(368, 605);
            btnTools.Size = new Size(96, 35);
            btnTools.CornerRadius = 6;
            rightPanel.Controls.Add(btnTools);
            // The tools menu is built once, before the click handler is attached. Each click
            // refreshes the menu texts first, then shows the menu just under the button (y equals
            // the button height). If toolsMenu is null, the click does nothing.
            BuildToolsMenu();
            btnTools.Click += delegate
            {
                UpdateToolsMenuText();
                if (toolsMenu != null) toolsMenu.Show(btnTools, new Point(0, btnTools.Height));
            };

            lblSWRWarning = new Label();
            lblSWRWarning.Text = "";
            lblSWRWarning.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            lblSWRWarning.ForeColor = Color.White;
            // The warning has exactly the status strip's bounds and a red background at alpha 150.
            // It starts hidden and is brought to front last below, so when shown it covers the
            // status tiles.
            lblSWRWarning.BackColor = Color.FromArgb(150, 55, 18, 20);
            lblSWRWarning.Location = new Point(18, 665);
            lblSWRWarning.Size = new Size(450, 40);
            lblSWRWarning.TextAlign = ContentAlignment.MiddleCenter;
            lblSWRWarning.Visible = false;
            rightPanel.Controls.Add(lblSWRWarning);
            // This z-order is set while these controls still belong to rightPanel, and the PTT
            // buttons have no parent yet. Any exception is swallowed so that ordering cannot stop
            // the build.
            try
            {
                rightDelayCaption.BringToFront();
                nudRogerDelay.BringToFront();
                rightDelayUnit.BringToFront();
                if (btnTuner != null) btnTuner.BringToFront();
                if (btnTuneStart != null) btnTuneStart.BringToFront();
                btnTools.BringToFront();
                // De statuschips zitten nu vast in het ingekaderde footerblok.
                rightStatusStrip.BringToFront();
                lblVol.BringToFront();
                volTrack.BringToFront();
                if (btnPtt != null) btnPtt.BringToFront();
                if (btnPttHold != null) btnPttHold.BringToFront();
                lblSWRWarning.BringToFront();
            }
            catch { }

            // The connection caption, port combo, connect button and model combo are laid out in
            // rightPanel coordinates first. All four move into the connection block further down.
            lblRadioConnectionCap = new Label();
            lblRadioConnectionCap.Text = L("RADIOVERBINDING", "RADIO CONNECTION");
            lblRadioConnectionCap.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            lblRadioConnectionCap.ForeColor = CMuted;
            lblRadioConnectionCap.Location = new Point(18, 778);
            lblRadioConnectionCap.AutoSize = true;
            lblRadioConnectionCap.Anchor = AnchorStyles.None;
            rightPanel.Controls.Add(lblRadioConnectionCap);

            cmbCom = new ComboBox();
            cmbCom.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCom.FlatStyle = FlatStyle.Flat;
            cmbCom.BackColor = Color.FromArgb(14, 11, 8);
            cmbCom.ForeColor = Color.FromArgb(218, 199, 164);
            cmbCom.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            cmbCom.Location = new Point(18, 800);
            cmbCom.Size = new Size(96, 28);
            cmbCom.Anchor = AnchorStyles.None;
            rightPanel.Controls.Add(cmbCom);

            btnConnect = new PillButton();
            btnConnect.Text = L("VERBINDEN", "CONNECT");
            btnConnect.FlatStyle = FlatStyle.Flat;
            btnConnect.FlatAppearance.BorderColor = Color.FromArgb(0, 150, 105);
            btnConnect.ForeColor = CGreen;
            btnConnect.BackColor = Color.FromArgb(8, 27, 24);
            btnConnect.Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold);
            btnConnect.Location = new Point(120, 800);
            btnConnect.Size = new Size(188, 28);
            btnConnect.CornerRadius = 7;
            btnConnect.Click += delegate { ToggleConnect(); };
            btnConnect.Anchor = AnchorStyles.None;
            rightPanel.Controls.Add(btnConnect);

            cmbRadioModel = new ComboBox();
            cmbRadioModel.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbRadioModel.FlatStyle = FlatStyle.Flat;
            cmbRadioModel.BackColor = Color.FromArgb(14, 11, 8);
            cmbRadioModel.ForeColor = Color.FromArgb(218, 199, 164);
            cmbRadioModel.Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold);
            cmbRadioModel.Location = new Point(314, 800);
            cmbRadioModel.Size = new Size(108, 28);
            cmbRadioModel.DropDownWidth = 164;
            cmbRadioModel.Anchor = AnchorStyles.None;
            // The model list is filled from radioModelOrder, and the current model is selected
            // before the handler is attached.
            foreach (string model in radioModelOrder) cmbRadioModel.Items.Add(model);
            cmbRadioModel.SelectedItem = selectedRadioModel;
            // Since the handler is attached after the initial selection, startup does not call
            // ApplyRadioProfile. updatingRadioModelSelector lets other code change the selection
            // without reapplying a profile.
            cmbRadioModel.SelectedIndexChanged += delegate
            { if (updatingRadioModelSelector || cmbRadioModel.SelectedItem == null) return; ApplyRadioProfile(cmbRadioModel.SelectedItem.ToString(), true); };
            rightPanel.Controls.Add(cmbRadioModel);

            // The footer is added to the stage, not to rightPanel, so it does not scroll with the
            // right panel's content. It gets no bounds in this method.
            rightFixedFooter = new Panel();
            rightFixedFooter.BackColor = CPanel;
            rightFixedFooter.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            rightFixedFooter.Paint += delegate(object sender, PaintEventArgs e)
            {
                // The paint handler draws a U-shaped band with 12 px chamfered lower corners, plus
                // a thin lighter bevel just inside its left and bottom edges.
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The band runs 6 px in from the right and 8 px up from the bottom, with both
                // limits floored at 24 so the 12 px chamfers never turn negative. Example: a
                // 486x300 footer gives runoffRight 480 and runoffBottom 292, so the points are
                // (2,0), (2,280), (14,292), (468,292), (480,280) and (480,0).
                int runoffRight = Math.Max(24, rightFixedFooter.Width - 6);
                int runoffBottom = Math.Max(24, rightFixedFooter.Height - 8);
                using (Pen bandPen = new Pen(SilverShadowTheme.AccentDark, 3f))
                {
                    e.Graphics.DrawLines(bandPen, new[]
                    {
                        new Point(2, 0),
                        new Point(2, runoffBottom - 12),
                        new Point(14, runoffBottom),
                        new Point(runoffRight - 12, runoffBottom),
                        new Point(runoffRight, runoffBottom - 12),
                        new Point(runoffRight, 0)
                    });
                }
                using (Pen bevelPen = new Pen(SilverShadowTheme.AccentLight, 1.2f))
                {
                    e.Graphics.DrawLine(bevelPen, 4, 0, 4, runoffBottom - 12 - 1);
                    e.Graphics.DrawLine(bevelPen, 16, runoffBottom - 2, runoffRight - 12 - 1, runoffBottom - 2);
                }
            };
            uiStage.Controls.Add(rightFixedFooter);

            // Each control in this list moves into the footer. Controls.Add on a new parent
            // removes the control from its old one, and for the PTT buttons this is their first
            // parent. Anchor None keeps the footer's resizes from stretching them. Their earlier
            // Location values carry over unchanged as footer coordinates until other code moves
            // them.
            Control[] armOwnedVanillaClusters = new Control[]
            {
                rightDeckTopLine, rightDelayCaption, nudRogerDelay, rightDelayUnit,
                btnTuner, btnTuneStart, btnTools, rightStatusStrip, lblSWRWarning,
                btnPtt, btnPttHold, lblVol, volTrack
            };
            for (int i = 0; i < armOwnedVanillaClusters.Length; i++)
            {
                Control ownedControl = armOwnedVanillaClusters[i];
                ownedControl.Anchor = AnchorStyles.None;
                rightFixedFooter.Controls.Add(ownedControl);
            }

            rightConnectionDivider = new Panel();
            rightConnectionDivider.BackColor = SilverShadowTheme.AccentDark;
            rightFixedFooter.Controls.Add(rightConnectionDivider);
            rightConnectionBlock = new Panel();
            rightConnectionBlock.BackColor = Color.FromArgb(15, 31, 42);
            rightConnectionBlock.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen borderPen = new Pen(SilverShadowTheme.AccentDark, 1f))
                {
                    // DrawRectangle covers width + 1 by height + 1 pixels, so subtracting 1 keeps
                    // the right and bottom edges inside the block. Math.Max(0) avoids negative
                    // sizes while the block is still empty.
                    e.Graphics.DrawRectangle(borderPen, 0, 0, Math.Max(0, rightConnectionBlock.Width - 1), Math.Max(0, rightConnectionBlock.Height - 1));
                }
            };
            rightFixedFooter.Controls.Add(rightConnectionBlock);

            // The four connection controls leave rightPanel for the bordered block, again with
            // Anchor None, so the block's size never stretches them.
            Control[] rightConnectionControls = new Control[]
            {
                lblRadioConnectionCap, cmbCom, btnConnect, cmbRadioModel
            };
            for (int i = 0; i < rightConnectionControls.Length; i++)
            {
                Control ownedControl = rightConnectionControls[i];
                ownedControl.Anchor = AnchorStyles.None;
                rightConnectionBlock.Controls.Add(ownedControl);
            }
            // These fonts and corner radii replace the ones set when the PTT buttons were created,
            // so the footer versions are larger and rounder.
            btnPtt.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
            btnPtt.CornerRadius = 10;
            btnPttHold.Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
            btnPttHold.CornerRadius = 10;
            // Bringing the footer to the front of the stage draws it over rightPanel wherever the
            // two overlap.
            rightFixedFooter.BringToFront();
            LayoutRightPttButton();

            bottomPanel = new HudPanel();
            bottomPanel.BackColor = CPanel;
            bottomPanel.Location = new Point(24, 566);
            bottomPanel.Size = new Size(820, 248);
            // Anchored bottom-left, the spectrum panel keeps its distance from the stage bottom
            // and its size, unless the resize and zoom layout code changes them.
            bottomPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            uiStage.Controls.Add(bottomPanel);

            lblSpectrumCaption = new Label();
            // The caption includes RadioModelName as it is while the window is built.
            lblSpectrumCaption.Text = "LIVE RF • SCOPE + WATERFALL • " + RadioModelName;
            lblSpectrumCaption.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            lblSpectrumCaption.ForeColor = CMuted;
            lblSpectrumCaption.Location = new Point(12, 7);
            lblSpectrumCaption.Size = new Size(178, 22);
            bottomPanel.Controls.Add(lblSpectrumCaption);

            btnWfColor = new PillButton();
            btnWfColor.FlatStyle = FlatStyle.Flat;
            btnWfColor.FlatAppearance.BorderSize = 1;
            btnWfColor.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnWfColor.BackColor = Color.FromArgb(9, 19, 22);
            btnWfColor.ForeColor = CCyan;
            btnWfColor.Font = new Font("Segoe UI Semibold", 7.5f, FontStyle.Bold);
            btnWfColor.Location = new Point(190, 4);
            btnWfColor.Size = new Size(96, 25);
            btnWfColor.CornerRadius = 6;
            btnWfColor.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // There are five colour modes, 0 to 4; a click on mode 4 wraps to 0. Each click
            // refreshes the spectrum controls and saves settings.
            btnWfColor.Click += delegate
            {
                waterfallColorMode++;
                if (waterfallColorMode > 4) waterfallColorMode = 0;
                UpdateSpectrumControls();
                SaveSettings();
            };
            bottomPanel.Controls.Add(btnWfColor);

            btnWfLevel = new PillButton();
            btnWfLevel.FlatStyle = FlatStyle.Flat;
            btnWfLevel.FlatAppearance.BorderSize = 1;
            btnWfLevel.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnWfLevel.BackColor = Color.FromArgb(9, 19, 22);
            btnWfLevel.ForeColor = Color.FromArgb(155, 205, 210);
            btnWfLevel.Font = new Font("Segoe UI Semibold", 7.8f, FontStyle.Bold);
            btnWfLevel.Location = new Point(290, 4);
            btnWfLevel.Size = new Size(96, 25);
            btnWfLevel.CornerRadius = 6;
            btnWfLevel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnWfLevel.Click += delegate
            {
                // The level steps by 10 and wraps from above 60 back to -20, giving -20, -10, 0 …
                // 60. Example: 60 becomes 70, which exceeds 60, so it resets to -20.
                waterfallLevel += 10;
                if (waterfallLevel > 60) waterfallLevel = -20;
                UpdateSpectrumControls();
                SaveSettings();
            };
            bottomPanel.Controls.Add(btnWfLevel);

            btnWfSpeed = new PillButton();
            btnWfSpeed.FlatStyle = FlatStyle.Flat;
            btnWfSpeed.FlatAppearance.BorderSize = 1;
            btnWfSpeed.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnWfSpeed.BackColor = Color.FromArgb(9, 19, 22);
            btnWfSpeed.ForeColor = Color.FromArgb(155, 205, 210);
            btnWfSpeed.Font = new Font("Segoe UI Semibold", 7.8f, FontStyle.Bold);
            btnWfSpeed.Location = new Point(390, 4);
            btnWfSpeed.Size = new Size(96, 25);
            btnWfSpeed.CornerRadius = 6;
            btnWfSpeed.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnWfSpeed.Click += delegate
            {
                // There are six speed modes, 0 to 5. The new mode is pushed to the radio only when
                // it is connected and its profile has DirectScope. In that case the main scope
                // always gets the setting, and the second receiver (receiver byte 0x01) gets it
                // only when IsIc7610Profile is true. Otherwise only the local state changes.
                waterfallSpeedMode++;
                if (waterfallSpeedMode > 5) waterfallSpeedMode = 0;
                if (connected && activeRadioProfile != null && activeRadioProfile.DirectScope)
                {
                    SendScopeMainSetting(0x1A, 0x00);
                    if (IsIc7610Profile()) SendScopeReceiverSetting(0x01, 0x1A, 0x00);
                }
                UpdateSpectrumControls();
                SaveSettings();
            };
            bottomPanel.Controls.Add(btnWfSpeed);

            btnScopeSpan = new PillButton();
            btnScopeSpan.FlatStyle = FlatStyle.Flat;
            btnScopeSpan.FlatAppearance.BorderSize = 1;
            btnScopeSpan.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnScopeSpan.BackColor = Color.FromArgb(9, 19, 22);
            btnScopeSpan.ForeColor = CCyan;
            btnScopeSpan.Font = new Font("Segoe UI Semibold", 7.4f, FontStyle.Bold);
            btnScopeSpan.Location = new Point(490, 4);
            btnScopeSpan.Size = new Size(96, 25);
            btnScopeSpan.CornerRadius = 6;
            btnScopeSpan.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnScopeSpan.Click += delegate { CycleScopeUserSpan(); };
            bottomPanel.Controls.Add(btnScopeSpan);

            btnScopeHold = new PillButton();
            btnScopeHold.FlatStyle = FlatStyle.Flat;
            btnScopeHold.FlatAppearance.BorderSize = 1;
            btnScopeHold.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnScopeHold.BackColor = Color.FromArgb(9, 19, 22);
            btnScopeHold.ForeColor = Color.FromArgb(155, 205, 210);
            btnScopeHold.Font = new Font("Segoe UI Semibold", 7.4f, FontStyle.Bold);
            btnScopeHold.Location = new Point(590, 4);
            btnScopeHold.Size = new Size(84, 25);
            btnScopeHold.CornerRadius = 6;
            btnScopeHold.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnScopeHold.Click += delegate { ToggleScopeDisplayHold(); };
            bottomPanel.Controls.Add(btnScopeHold);

            btnView = new PillButton();
            btnView.FlatStyle = FlatStyle.Flat;
            btnView.FlatAppearance.BorderSize = 1;
            btnView.FlatAppearance.BorderColor = SilverShadowTheme.AccentDark;
            btnView.BackColor = Color.FromArgb(9, 19, 22);
            btnView.ForeColor = CCyan;
            btnView.Font = new Font("Segoe UI Semibold", 7.8f, FontStyle.Bold);
            btnView.Location = new Point(678, 4);
            btnView.Size = new Size(114, 25);
            btnView.CornerRadius = 6;
            btnView.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnView.Click += delegate
            {
                // There are four view modes, 0 to 3. UpdateSpectrumView applies the new mode
                // before settings are saved.
                spectrumViewMode++;
                if (spectrumViewMode > 3) spectrumViewMode = 0;
                UpdateSpectrumView();
                SaveSettings();
            };
            bottomPanel.Controls.Add(btnView);

            // The main scope starts with the band limits of the active band and every shared
            // display field. Clicks come back as a frequency in TuneRequested, and PBT gestures
            // come back as PbtSetRequested and PbtCenterRequested.
            spectrum = new SpectrumPanel();
            spectrum.LowHz = ActiveBandLow();
            spectrum.HighHz = ActiveBandHigh();
            spectrum.ViewMode = spectrumViewMode;
            spectrum.WaterfallSpeedMode = waterfallSpeedMode;
            spectrum.WaterfallLevel = waterfallLevel;
            spectrum.WaterfallColorMode = waterfallColorMode;
            spectrum.VisualStyle = scopeVisualStyle;
            spectrum.AverageCount = scopeAverageCount;
            spectrum.PeakHoldEnabled = scopePeakHold;
            spectrum.TuneRequested += delegate(long hz) { TuneFromSpectrum(hz); };
            // PBT changes are ignored while disconnected. which == 1 sets level byte 0x07 labelled
            // PBT1, and any other value sets 0x08 labelled PBT2.
            spectrum.PbtSetRequested += delegate(int which, int raw)
            {
                if (!connected) return;
                SetRigLevel(which == 1 ? (byte)0x07 : (byte)0x08, raw, which == 1 ? "PBT1" : "PBT2");
            };
            spectrum.PbtCenterRequested += delegate() { CenterTwinPbt(); };
            spectrum.Cursor = Cursors.Cross;
            spectrum.Location = new Point(12, 32);
            spectrum.Size = new Size(796, 202);
            spectrum.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            bottomPanel.Controls.Add(spectrum);

            lblScopeMainTag = new Label();
            lblScopeMainTag.Text = "MAIN";
            lblScopeMainTag.ForeColor = CGreen;
            lblScopeMainTag.BackColor = Color.Transparent;
            lblScopeMainTag.Font = new Font("Segoe UI Semibold", 7f, FontStyle.Bold);
            lblScopeMainTag.TextAlign = ContentAlignment.MiddleLeft;
            lblScopeMainTag.Visible = false;
            bottomPanel.Controls.Add(lblScopeMainTag);
            // Controls.Add places a new control at the back of the z-order. Without BringToFront,
            // these tags added after the scope would be drawn under it.
            lblScopeMainTag.BringToFront();

            lblScopeSubTag = new Label();
            lblScopeSubTag.Text = "SUB";
            lblScopeSubTag.ForeColor = Color.FromArgb(100, 190, 245);
            lblScopeSubTag.BackColor = Color.Transparent;
            lblScopeSubTag.Font = new Font("Segoe UI Semibold", 7f, FontStyle.Bold);
            lblScopeSubTag.TextAlign = ContentAlignment.MiddleLeft;
            lblScopeSubTag.Visible = false;
            bottomPanel.Controls.Add(lblScopeSubTag);
            lblScopeSubTag.BringToFront();

            // IC-7610: SUB (TXRX B/receiver 1) krijgt een aparte eigen waterval.
            spectrumSub = new SpectrumPanel();
            spectrumSub.LowHz = ActiveBandLow();
            spectrumSub.HighHz = ActiveBandHigh();
            spectrumSub.ViewMode = spectrumViewMode;
            spectrumSub.WaterfallSpeedMode = waterfallSpeedMode;
            spectrumSub.WaterfallLevel = waterfallLevel;
            spectrumSub.WaterfallColorMode = waterfallColorMode;
            spectrumSub.VisualStyle = scopeVisualStyle;
            spectrumSub.AverageCount = scopeAverageCount;
            spectrumSub.PeakHoldEnabled = scopePeakHold;
            // The second scope copies the same display settings so both start identical. It gets a
            // default cursor, and nothing here subscribes to its tune or PBT events.
            spectrumSub.Cursor = Cursors.Default;
            // It fills the right half of the main scope's area. x 410 + 398 = 808 matches the main
            // scope's right edge (12 + 796), and y 47 + 187 = 234 matches its bottom (32 + 202).
            spectrumSub.Location = new Point(410, 47);
            spectrumSub.Size = new Size(398, 187);
            spectrumSub.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            spectrumSub.Visible = false;
            bottomPanel.Controls.Add(spectrumSub);

            // Same guard as the left panel: it does nothing while uiZoomBusy is set and only
            // queues a relayout once a zoom is applied. Otherwise it lays out the two scopes
            // directly.
            bottomPanel.Resize += delegate
            {
                if (uiZoomBusy) return;
                if (uiZoomApplied) QueueDisplayRelayout();
                else LayoutIc7610DualScopes();
            };

            // The rig control panel starts 1 px wide and hidden. BuildRigControlPanel fills it,
            // and LayoutRigControlPanel runs here and again at the end, after
            // LayoutScopeFullWidth.
            rigControlPanel = new HudPanel();
            rigControlPanel.BackColor = CPanel;
            rigControlPanel.Location = new Point(856, 566);
            rigControlPanel.Size = new Size(1, 248);
            rigControlPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            rigControlPanel.Visible = false;
            uiStage.Controls.Add(rigControlPanel);
            BuildRigControlPanel();
            LayoutRigControlPanel();

            lblStatus = new Label();
            lblStatus.Text = L("GEREED", "READY");
            lblStatus.ForeColor = Color.FromArgb(85, 115, 120);
            lblStatus.Location = new Point(24, 824);
            lblStatus.Size = new Size(1248, 20);
            // Anchored bottom, left and right, the status line stays at the stage bottom and
            // stretches with its width.
            lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            uiStage.Controls.Add(lblStatus);

            // These refresh and layout calls run only now because they read controls from every
            // area built above. Their order is kept as written: LayoutScopeFullWidth runs before
            // the rig panel is laid out again, and the language pass comes last.
            UpdateBandUi();
            LayoutTopControlStrip();
            LayoutChannelGrid();
            UpdateToneButtons();
            UpdateAutoButton();
            UpdateUsbRogerButton();
            UpdateSpectrumControls();
            ApplyThemeAccent();
            LayoutScopeFullWidth();
            LayoutRigControlPanel();
            UpdateIc7610DualUiMode();
            ApplyLanguageUi(false);
            // Laatste veiligheid: transmissieknoppen boven elk schaarnier/paneel houden.
            btnPtt.BringToFront();
            btnPttHold.BringToFront();
            // LayoutRightPttButton runs a second time here, after every other layout call in this
            // method, so it decides the PTT buttons' final placement.
            LayoutRightPttButton();
        }
}
