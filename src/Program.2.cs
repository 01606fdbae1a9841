/*
 * Lays out the main form's spectrum scopes, right-hand meter panel and dashboard footer, and
 * drives the Auto Roger controls, all in fixed design coordinates. It also runs a display zoom
 * pass that scales the whole control tree to the window. ApplyDisplayViewport first restores each
 * control's recorded design bounds and font, then sizes the stage to a virtual design size. It
 * runs the layout methods, snapshots every control under uiStage, and writes back scaled bounds
 * and fonts. The layout methods here first check uiZoomApplied and uiZoomBusy. Outside a zoom pass
 * they only queue a relayout, so they only ever position controls in design coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// Shows the sub-receiver frequency labels and tags only for the IC-7610 profile. Scope tags
    /// are also hidden when spectrumViewMode is 3. It then re-runs the strip and scope layouts,
    /// which can set these visibilities again.
    /// </summary>
    private void UpdateIc7610DualUiMode()
    {
        bool dual = IsIc7610Profile();

        if (lblFreqSub != null) lblFreqSub.Visible = dual;
        if (lblFreqMainTag != null) lblFreqMainTag.Visible = dual;
        if (lblFreqSubTag != null) lblFreqSubTag.Visible = dual;

        if (lblScopeMainTag != null) lblScopeMainTag.Visible = dual && spectrumViewMode != 3;
        if (lblScopeSubTag != null) lblScopeSubTag.Visible = dual && spectrumViewMode != 3;

        // Without the dual profile the sub scope is hidden whatever the view mode is.
        if (spectrumSub != null && dual)
        {
            spectrumSub.Visible = dual && spectrumViewMode != 3;
        }
        else if (spectrumSub != null)
        {
            spectrumSub.Visible = false;
        }

        LayoutTopControlStrip();
        LayoutIc7610DualScopes();
    }

    private void LayoutIc7610DualScopes()
    {
        // A zoom is already applied and this call is outside the zoom pass, so the design-space
        // bounds below would land on scaled controls. A full viewport reapply is queued instead,
        // which calls this method again with uiZoomBusy set.
        if (uiZoomApplied && !uiZoomBusy) { QueueDisplayRelayout(); return; }
        if (bottomPanel == null || spectrum == null) return;

        // Dual layout needs both the IC-7610 profile and an existing sub scope control.
        bool dual = IsIc7610Profile() && spectrumSub != null;

        // The floors keep every computed width and height positive when the bottom panel is very
        // small or not yet sized.
        int bw = Math.Max(220, bottomPanel.ClientSize.Width);
        int bh = Math.Max(120, bottomPanel.ClientSize.Height);

        if (!dual)
        {
            // A single scope spans the panel with 12 px side margins. It starts at y 32 and ends
            // 14 px above the bottom.
            spectrum.SetBounds(12, 32, Math.Max(120, bw - 24), Math.Max(80, bh - 46));
            if (spectrumSub != null) spectrumSub.Visible = false;
            if (lblScopeMainTag != null) lblScopeMainTag.Visible = false;
            if (lblScopeSubTag != null) lblScopeSubTag.Visible = false;
            return;
        }

        int padX = 12;
        int gap = 8;
        // Example: bw 1000 gives contentWidth 1000 - 24 - 8 = 968 and two 484 px halves. With bw
        // 1001, contentWidth is 969, split 484 and 485, so the odd pixel goes to the right scope.
        int contentWidth = Math.Max(240, bw - padX * 2 - gap);
        int panelWidth = contentWidth / 2;
        int rightPanelWidth = contentWidth - panelWidth;

        int tagY = 30;
        int tagH = 15;
        int scopeY = 45;
        // Scopes run from y 45 to 12 px above the panel bottom, at least 70 px tall.
        int scopeH = Math.Max(70, bh - scopeY - 12);

        if (lblScopeMainTag != null)
        {
            lblScopeMainTag.SetBounds(padX + 4, tagY, Math.Max(40, panelWidth - 8), tagH);
            // In view mode 3 the tags and the sub scope are hidden, while the main scope keeps its
            // half-width bounds.
            lblScopeMainTag.Visible = spectrumViewMode != 3;
        }

        if (lblScopeSubTag != null)
        {
            lblScopeSubTag.SetBounds(padX + panelWidth + gap + 4, tagY, Math.Max(40, rightPanelWidth - 8), tagH);
            lblScopeSubTag.Visible = spectrumViewMode != 3;
        }

        spectrum.SetBounds(padX, scopeY, panelWidth, scopeH);
        spectrumSub.SetBounds(padX + panelWidth + gap, scopeY, rightPanelWidth, scopeH);
        spectrumSub.Visible = spectrumViewMode != 3;
    }

    /// <summary>
    /// Auto Roger can only be switched on while connected and when the active profile has
    /// VoiceMemoryT1T8 set. Otherwise it is forced off, pushed to the audio engine and explained in
    /// a message box. The L call picks the Dutch or English text.
    /// </summary>
    private void ToggleAutoRogerFromUi()
    {
        if (!connected)
        {
            autoRoger = false;
            if (audioEngine != null) audioEngine.ConfigureAutoRoger(false, selectedTone, autoRogerDelayMs);
            UpdateAutoButton();
            MessageBox.Show(L(
                "Verbind eerst rechtstreeks met de geselecteerde Icom via de COM-poort.",
                "Connect directly to the selected Icom through the COM port first."),
                "Silver Shadow • Auto Roger");
            return;
        }

        if (activeRadioProfile == null || !activeRadioProfile.VoiceMemoryT1T8)
        {
            autoRoger = false;
            if (audioEngine != null) audioEngine.ConfigureAutoRoger(false, selectedTone, autoRogerDelayMs);
            UpdateAutoButton();
            MessageBox.Show(
                L("T1–T8 Voice Memory is voor dit radioprofiel nog niet geverifieerd.",
                  "T1–T8 Voice Memory is not yet verified for this radio profile."),
                "Silver Shadow • " + RadioModelName);
            return;
        }

        // Enabling Auto Roger switches USB roger off and cancels any pending USB roger, then saves
        // settings. Switching it off does not save here.
        autoRoger = !autoRoger;
        if (autoRoger)
        {
            usbRogerEnabled = false;
            CancelUsbRoger();
            UpdateUsbRogerButton();
            SaveSettings();
        }
        if (audioEngine != null) audioEngine.ConfigureAutoRoger(autoRoger, selectedTone, autoRogerDelayMs);

        // Forceer direct een nieuwe transmissie-toestandscontrole.
        lastTx = -1;
        // Clears any pending auto-roger request with an atomic write. This matches the Interlocked
        // reads of the same flag in TestRogerToneFromUi.
        Interlocked.Exchange(ref autoRogerPending, 0);
        QueryTx();

        // Status reads like "AUTO READY • T3" in English, or "AUTO OFF".
        statusText = autoRoger
            ? (L("AUTO GEREED • T", "AUTO READY • T") + selectedTone.ToString())
            : L("AUTO UIT", "AUTO OFF");
        UpdateAutoButton();
    }

    /// <summary>
    /// No range check is done here; the compact menu only passes 1 to 8. The current auto state is
    /// resent together with the new tone.
    /// </summary>
    private void SelectRogerToneFromUi(int tone)
    {
        selectedTone = tone;
        if (audioEngine != null) audioEngine.ConfigureAutoRoger(autoRoger, selectedTone, autoRogerDelayMs);
        UpdateToneButtons();
        if (autoRoger) statusText = L("AUTO GEREED • T", "AUTO READY • T") + selectedTone.ToString();
    }

    /// <summary>
    /// Plays the selected tone once as a test. It needs a connection, and it returns silently while
    /// any voice playback is busy or queued.
    /// </summary>
    private void TestRogerToneFromUi()
    {
        if (!connected)
        {
            MessageBox.Show(L(
                "Verbind eerst rechtstreeks met de geselecteerde Icom via de COM-poort.",
                "Connect directly to the selected Icom through the COM port first."),
                "Silver Shadow • Voice Test");
            return;
        }

        // CompareExchange(ref x, 0, 0) is an atomic read that leaves the flag unchanged. Without
        // an audio engine, the voice request flag stands in for VoiceBusy.
        if (selfVoice || ((audioEngine != null ? audioEngine.VoiceBusy : Interlocked.CompareExchange(ref voiceRequestPending, 0, 0) != 0) || Interlocked.CompareExchange(ref autoRogerPending, 0, 0) != 0))
        {
            return;
        }

        StartVoice(selectedTone, true);
    }

    /// <summary>
    /// Builds a new dark context menu on every call, listing the Auto toggle, tones T1 to T8 (with
    /// the selected one checked) and a test entry.
    /// </summary>
    private void ShowCompactRogerMenu()
    {
        if (btnCompactRoger == null) return;

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.BackColor = Color.FromArgb(11, 18, 24);
        menu.ForeColor = Color.FromArgb(210, 225, 228);
        menu.ShowImageMargin = false;
        menu.Renderer = new SilverShadowMenuRenderer();

        ToolStripMenuItem autoItem = new ToolStripMenuItem(L("AUTO ROGER ", "AUTO ROGER ") + (autoRoger ? "ON" : "OFF"));
        autoItem.Checked = autoRoger;
        autoItem.Click += delegate { ToggleAutoRogerFromUi(); };
        menu.Items.Add(autoItem);
        menu.Items.Add(new ToolStripSeparator());

        for (int t = 1; t <= 8; t++)
        {
            // The for-loop variable is shared by all iterations. Without this copy every click
            // handler would see t after the loop, which is 9.
            int tone = t;
            ToolStripMenuItem item = new ToolStripMenuItem("T" + tone.ToString(System.Globalization.CultureInfo.InvariantCulture));
            item.Checked = selectedTone == tone;
            item.Click += delegate { SelectRogerToneFromUi(tone); };
            menu.Items.Add(item);
        }

        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem testItem = new ToolStripMenuItem("TEST T" + selectedTone.ToString(System.Globalization.CultureInfo.InvariantCulture));
        testItem.Click += delegate { TestRogerToneFromUi(); };
        menu.Items.Add(testItem);
        // Each opening creates a new menu, so it is disposed once closed.
        menu.Closed += delegate(object sender, ToolStripDropDownClosedEventArgs e) { menu.Dispose(); };
        // Drops the menu down just below the compact button.
        menu.Show(btnCompactRoger, new Point(0, btnCompactRoger.Height));
    }

    private void RefreshCompactRogerCaption()
    {
        // Produces for example "AUTO ON  •  T3  ▼".
        if (btnCompactRoger != null)
            btnCompactRoger.Text = "AUTO " + (autoRoger ? "ON" : "OFF") + "  •  T" + selectedTone.ToString(System.Globalization.CultureInfo.InvariantCulture) + "  ▼";
    }

    private void SetDisplayZoom(int percent)
    {
        // Only 85, 90 and 100 are kept; any other value, for example 75, becomes 0.
        // ApplyDisplayViewport treats 0 as 100 % capped by the window fit.
        preferredDisplayZoom = percent == 85 || percent == 90 || percent == 100 ? percent : 0;
        UpdateToolsMenuText();
        SaveSettings();
        QueueDisplayRelayout();
    }

    private void QueueDisplayRelayout()
    {
        // Coalesces requests into at most one queued BeginInvoke. Requests made during a zoom pass
        // (uiZoomBusy) are dropped, so the layout calls inside ApplyDisplayViewport do not queue
        // another pass. BeginInvoke needs a created handle.
        if (uiStage == null || uiZoomBusy || uiZoomQueued || !IsHandleCreated || IsDisposed) return;
        uiZoomQueued = true;
        BeginInvoke((MethodInvoker)delegate
        {
            // The flag is reset before applying, so later changes can queue a new pass.
            uiZoomQueued = false;
            if (!IsDisposed && !Disposing) ApplyDisplayViewport();
        });
    }

    /// <summary>
    /// Records the design bounds, anchor, font, label AutoSize and AutoScrollMinSize of every
    /// descendant, depth first, with each parent listed before its children.
    /// </summary>
    private void CollectUiNodes(Control root, List<UiNodeState> output)
    {
        foreach (Control c in root.Controls)
        {
            if (c.IsDisposed) continue;

            UiNodeState state = new UiNodeState();
            state.Item = c;
            state.Bounds = c.Bounds;
            state.OriginalAnchor = c.Anchor;
            state.OriginalFont = c.Font;
            Label label = c as Label;
            if (label != null) state.LabelAutoSize = label.AutoSize;
            ScrollableControl scroll = c as ScrollableControl;
            if (scroll != null) state.AutoScrollMin = scroll.AutoScrollMinSize;
            output.Add(state);
            CollectUiNodes(c, output);
        }
    }

    private static int ZoomPx(int size, float scale)
    {
        // Rounds with Math.Round's default to-even rule and never returns below 1. Example: 10 ×
        // 0.45 = 4.5 gives 4, and 1 × 0.45 = 0.45 gives 1.
        return Math.Max(1, (int)Math.Round(size * scale));
    }

    private static Rectangle ZoomRect(Rectangle r, float scale)
    {
        // Positions are rounded without a floor, so they can be 0; only sizes are clamped to at
        // least 1.
        return new Rectangle(
            (int)Math.Round(r.X * scale),
            (int)Math.Round(r.Y * scale),
            ZoomPx(r.Width, scale),
            ZoomPx(r.Height, scale));
    }

    private void RestoreDesignView()
    {
        // Undoes a zoom: the stage returns to its virtual design size and each recorded control
        // gets back its AutoSize, font, bounds and scroll minimum.
        if (!uiZoomApplied || uiStage == null) return;

        uiStage.SetBounds(0, 0, lastVirtualWidth, lastVirtualHeight);
        foreach (UiNodeState state in zoomOriginal)
        {
            if (state.Item.IsDisposed || state.Item.Parent == null) continue;
            Label label = state.Item as Label;
            if (label != null) label.AutoSize = state.LabelAutoSize;
            if (state.OriginalFont != null) state.Item.Font = state.OriginalFont;
            state.Item.Bounds = state.Bounds;
            ScrollableControl scroll = state.Item as ScrollableControl;
            if (scroll != null) scroll.AutoScrollMinSize = state.AutoScrollMin;
        }
        // Anchors are restored in a second pass, once all bounds are back to design values. While
        // bounds change, children keep the Top|Left anchor set during the zoom, so parent resizes
        // do not shift them.
        foreach (UiNodeState state in zoomOriginal)
        {
            if (!state.Item.IsDisposed && state.Item.Parent != null)
                state.Item.Anchor = state.OriginalAnchor;
        }

        // The scaled fonts created by the zoom pass are disposed only after the controls have
        // their original fonts again.
        foreach (Font f in ownedZoomFonts.Values) f.Dispose();
        ownedZoomFonts.Clear();
        zoomOriginal.Clear();
        uiZoomApplied = false;
    }

    private void ApplyDisplayViewport()
    {
        // Client areas under 250 px in either direction, such as a minimized window, leave the
        // current layout alone.
        if (uiStage == null || uiZoomBusy || ClientSize.Width < 250 || ClientSize.Height < 250) return;
        uiZoomBusy = true;
        SuspendLayout();
        uiStage.SuspendLayout();
        try
        {
            // Always starts from design geometry so repeated passes do not compound the scale.
            RestoreDesignView();

            // Example: client 944 × 688 gives fit min(0.8, 0.8) = 0.8. With preferred 90 %, zoom =
            // min(0.8, 0.9) = 0.8. A 1600 × 1000 client gives fit 1, capped by min(1f, …). The
            // zoom never falls below 0.45.
            float fit = Math.Min(1f, Math.Min(ClientSize.Width / 1180f, ClientSize.Height / 860f));
            float preferred = preferredDisplayZoom == 0 ? 1f : preferredDisplayZoom / 100f;
            float zoom = Math.Max(0.45f, Math.Min(fit, preferred));

            // The logical window keeps its 1180 x 860 DNA and is zoomed as a whole.
            // Text is rendered again at scaled font sizes; no widget uses WinForms Scale.
            int stageWidth = Math.Max(1180, (int)Math.Round(ClientSize.Width / zoom));
            // Example: zoom 0.8 with a 944 × 800 client gives a stage of 1180 × 1000, so the
            // design layout gains extra height instead of being squeezed.
            int stageHeight = Math.Max(860, (int)Math.Round(ClientSize.Height / zoom));
            uiStage.SetBounds(0, 0, stageWidth, stageHeight);
            // Resuming with layout lets anchored children follow the new stage size before the
            // manual layouts run with layout suspended again.
            uiStage.ResumeLayout(true);
            uiStage.SuspendLayout();
            // uiZoomBusy is set, so these methods lay out in design coordinates instead of
            // queueing a relayout.
            LayoutTopControlStrip(); LayoutChannelGrid(); LayoutScopeFullWidth(); LayoutRigControlPanel(); LayoutIc7610DualScopes(); LayoutRightPttButton();

            // zoomOriginal was emptied by RestoreDesignView, so it now holds only this pass's
            // design layout.
            CollectUiNodes(uiStage, zoomOriginal);
            lastVirtualWidth = stageWidth;
            lastVirtualHeight = stageHeight;
            actualDisplayZoom = zoom;

            foreach (UiNodeState state in zoomOriginal)
            {
                if (state.Item.IsDisposed || state.Item.Parent == null) continue;
                // Top|Left anchors keep children from moving or stretching when the stage shrinks
                // to the client size.
                state.Item.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            }

            // Apply the viewport transform after all child anchors are off.
            uiStage.SetBounds(0, 0, ClientSize.Width, ClientSize.Height);

            foreach (UiNodeState state in zoomOriginal)
            {
                Control c = state.Item;
                if (c.IsDisposed || c.Parent == null) continue;

                // Fonts are scaled only when shrinking, never below 5.5. Example: 9 pt at 0.8
                // becomes 7.2 pt, and 6 pt at 0.8 becomes 5.5 instead of 4.8.
                if (zoom < 0.999f && state.OriginalFont != null)
                {
                    Font source = state.OriginalFont;
                    Font scaled = new Font(source.FontFamily, Math.Max(5.5f, source.Size * zoom), source.Style, source.Unit);
                    c.Font = scaled;
                    // Each scaled font is kept per control so RestoreDesignView can dispose it.
                    ownedZoomFonts[c] = scaled;
                }

                Label label = c as Label;
                // AutoSize is turned off so a label keeps its scaled bounds rather than resizing
                // to its text.
                if (label != null && label.AutoSize) label.AutoSize = false;
                c.Bounds = ZoomRect(state.Bounds, zoom);
                ScrollableControl scroll = c as ScrollableControl;
                // Size.Empty means no scroll minimum was set, so there is nothing to scale.
                if (scroll != null && state.AutoScrollMin != Size.Empty)
                    scroll.AutoScrollMinSize = new Size(ZoomPx(state.AutoScrollMin.Width, zoom), ZoomPx(state.AutoScrollMin.Height, zoom));
            }

            uiZoomApplied = true;
            uiStage.Invalidate(true);
        }
        finally
        {
            // Resuming without a layout pass keeps the scaled geometry as written. uiZoomBusy is
            // cleared last, even when an exception occurs.
            uiStage.ResumeLayout(false);
            ResumeLayout(false);
            uiZoomBusy = false;
        }
    }

    private void SetScreenLayoutMode(int mode)
    {
        // Clamped to 0 to 2, which the status text names as auto, compact and classic.
        // LayoutRightMeterContent reads this value.
        screenLayoutMode = Math.Max(0, Math.Min(2, mode));
        QueueDisplayRelayout();
        UpdateToolsMenuText();
        SaveSettings();
        statusText = screenLayoutMode == 0
            ? L("BEELD: AUTO", "LAYOUT: AUTO")
            : (screenLayoutMode == 1 ? L("BEELD: COMPACT", "LAYOUT: COMPACT") : L("BEELD: KLASSIEK", "LAYOUT: CLASSIC"));
    }

    /// <summary>
    /// Stacks the meter panel (rightPanel) above the fixed dashboard footer, overlapping by 12 px,
    /// and lays out the footer's controls.
    /// </summary>
    private void LayoutRightPttButton()
    {
        if (uiZoomApplied && !uiZoomBusy) { QueueDisplayRelayout(); return; }
        if (rightPanel == null || rightFixedFooter == null || rightStatusStrip == null || rightConnectionBlock == null || btnPtt == null || btnPttHold == null) return;

        // Without a bottom panel, the column ends 44 px above the client bottom.
        int panelBottom = bottomPanel != null ? bottomPanel.Bottom : (ClientSize.Height - 44);
        int panelHeight = panelBottom;
        // Example: rightPanel.Top 60 and panelBottom 900 give 900 - 60 - 398 + 12 = 454, within
        // 145 to 574. The footer then starts at 60 + 454 - 12 = 502 with height max(398, 398). The
        // floor on panelHeight keeps room for a 145 px meter panel plus a 398 px footer.
        panelHeight = Math.Max(rightPanel.Top + 145 + 398 - 12, panelHeight);
        int appTargetHeight = Math.Min(574, Math.Max(145, panelHeight - rightPanel.Top - 398 + 12));
        if (rightPanel.Height != appTargetHeight) rightPanel.Height = appTargetHeight;
        // Meter content depends on the height just set.
        LayoutRightMeterContent();

        int dashboardTop = rightPanel.Bottom - 12;
        int dashboardHeight = Math.Max(398, panelHeight - dashboardTop);
        rightFixedFooter.SetBounds(rightPanel.Left, dashboardTop, rightPanel.Width, dashboardHeight);
        const int dashboardFixedHeight = 230;
        int controlWidth = Math.Max(dashboardFixedHeight, rightFixedFooter.ClientSize.Width - 36);
        const int quickTop = 35;
        const int quickHeight = 35;
        const int quickGap = 7;
        // Quick buttons start at x 173, to the right of the delay control, and split the remaining
        // width three ways. Example: controlWidth 400 gives (400 - 155 - 14) / 3 = 77.
        int quickButtonWidth = Math.Max(64, (controlWidth - 155 - quickGap * 2) / 3);
        Control[] quickButtons = new Control[] { btnTuner, btnTuneStart, btnTools };
        int quickX = 173;
        foreach (Control tool in quickButtons)
        {
            tool.SetBounds(quickX, quickTop, quickButtonWidth, quickHeight);
            quickX += quickButtonWidth + quickGap;
        }

        rightDelayCaption.SetBounds(18, 8, 144, 22);
        rightDelayUnit.SetBounds(123, 40, 35, 23);
        nudRogerDelay.SetBounds(18, 35, 100, 35);
        rightDeckTopLine.Visible = false;
        lblVol.SetBounds(18, 82, controlWidth, 22);
        volTrack.SetBounds(18, 110, controlWidth, 10);
        rightStatusStrip.SetBounds(18, 139, controlWidth, 39);
        // The SWR warning occupies the same rectangle as the status strip.
        lblSWRWarning.SetBounds(18, 139, controlWidth, 39);
        // PTT and hold share the width with a 10 px gap. Example: controlWidth 400 gives 195 and
        // 195.
        int pttButtonWidth = Math.Max(105, (controlWidth - 10) / 2);
        btnPtt.SetBounds(18, 192, pttButtonWidth, 53);
        btnPttHold.SetBounds(18 + pttButtonWidth + 10, 192, Math.Max(105, controlWidth - pttButtonWidth - 10), 53);

        // The connection block sits 120 px above the footer bottom, with its divider 15 px above
        // it.
        int connectionBlockTop = dashboardHeight - 120;
        rightConnectionDivider.SetBounds(18, connectionBlockTop - 15, controlWidth, 1);
        rightConnectionBlock.SetBounds(12, connectionBlockTop, rightFixedFooter.Width - 24, 100);
        int connectionInnerWidth = Math.Max(260, rightConnectionBlock.ClientSize.Width - 28);
        lblRadioConnectionCap.AutoSize = false;
        lblRadioConnectionCap.SetBounds(14, 10, connectionInnerWidth, 23);
        int comW = 96;
        int modelW = 120;
        int gap = 10;
        // The connect button takes what is left after the COM and model boxes. Example: inner
        // width 360 gives 360 - 96 - 120 - 20 = 124.
        int connectButtonWidth = Math.Max(86, connectionInnerWidth - comW - modelW - gap * 2);
        cmbCom.SetBounds(14, 43, comW, 35);
        btnConnect.SetBounds(14 + comW + gap, 43, connectButtonWidth, 35);
        cmbRadioModel.SetBounds(14 + comW + gap + connectButtonWidth + gap, 43, modelW, 35);
        // Brought to the front so the footer's 12 px overlap with rightPanel is drawn on top.
        rightFixedFooter.BringToFront();
        rightFixedFooter.Invalidate();
    }

    private void LayoutRightMeterContent()
    {
        if (uiZoomApplied && !uiZoomBusy) { QueueDisplayRelayout(); return; }
        if (rightPanel == null || sMeter == null || rightRogerCaption == null || rightRogerTest == null || btnAuto == null || toneButtons == null) return;

        int height = rightPanel.ClientSize.Height;
        // Compact is used for mode 1, or in auto mode when the panel is under 450 px. Scrolling is
        // used only in classic mode under 450 px.
        bool compact = screenLayoutMode == 1 || (screenLayoutMode == 0 && height < 450);
        compactMeterLayoutActive = compact;
        bool scrollable = !compact && height < 450;

        if (rightPanel.AutoScroll != scrollable)
        {
            // Scroll position is reset before AutoScroll is turned off, so the content is not left
            // offset.
            if (!scrollable) rightPanel.AutoScrollPosition = Point.Empty;
            rightPanel.AutoScroll = scrollable;
        }
        // 574 covers the fixed scrollable layout, whose lowest buttons end at 526 + 36 = 562.
        Size minimum = scrollable ? new Size(0, 574) : Size.Empty;
        if (rightPanel.AutoScrollMinSize != minimum) rightPanel.AutoScrollMinSize = minimum;

        const int compactMinimumContentWidth = 210;
        // Leaves room for the vertical scrollbar when scrolling, plus 48 px of margins, with a
        // floor of 210.
        int innerWidth = Math.Max(compactMinimumContentWidth, rightPanel.ClientSize.Width - (scrollable ? SystemInformation.VerticalScrollBarWidth : 0) - 48);

        sMeter.Visible = !compact;
        rightRogerCaption.Visible = !compact;
        btnAuto.Visible = !compact;
        rightRogerTest.Visible = !compact;
        for (int buttonIndex = 0; buttonIndex < toneButtons.Length; buttonIndex++)
        {
            if (toneButtons[buttonIndex] != null) toneButtons[buttonIndex].Visible = !compact;
        }
        btnCompactRoger.Visible = compact;

        if (compact)
        {
            // Small client area: keep all five meters, AUTO and the IC-7610-style tone
            // row inside the right panel. No scrollbar and no covering of the spectrum.
            bool extremelyCompact = height < 252;
            const int compactMargin = 12;
            const int compactGap = 3;
            const int compactSBoxWidth = 185;
            int compactX = compactMargin;
            // compactX is 12, so the width is the client width minus 30, at least 185.
            int compactWidth = Math.Max(compactSBoxWidth, rightPanel.ClientSize.Width - compactMargin - compactX - 6);
            compactMeterStrip.Visible = extremelyCompact;
            // Below 252 px, the single compactMeterStrip replaces the four bars.
            sBar.Visible = pwrBar.Visible = swrBar.Visible = alcBar.Visible = !extremelyCompact;

            int compactTop;
            if (extremelyCompact)
            {
                // Example: height 200 gives (200 - 38) / 4 = 40, clamped to 36, so the strip is
                // 144 tall. Height 150 gives 28.
                int segmentHeight = Math.Max(24, Math.Min(36, (height - 38) / 4));
                int compactSegmentStripHeight = 4 * segmentHeight;
                compactMeterStrip.SetBounds(compactX, 4, compactWidth, compactSegmentStripHeight);
                compactTop = 4 + compactSegmentStripHeight + compactGap;
            }
            else
            {
            // Four 44 px bars on a 49 px step from y 10 end with meterTop 206, so the button
            // starts at 209.
            int meterHeight = 44;
            int meterStep = 49;
            int meterTop = 10;
            MiniBar[] rows = new MiniBar[] { sBar, pwrBar, swrBar, alcBar };
            foreach (MiniBar row in rows)
            {
                row.SetBounds(compactX, meterTop, compactWidth, meterHeight);
                meterTop += meterStep;
            }
                compactTop = meterTop + compactGap;
            }
            // Example: height 300 leaves 300 - 209 - 3 = 88, clamped to 30; the height stays
            // between 23 and 30.
            int compactButtonHeight = Math.Max(23, Math.Min(30, height - compactTop - compactGap));
            btnCompactRoger.SetBounds(compactX, compactTop, compactWidth, compactButtonHeight);
            RefreshCompactRogerCaption();
            return;
        }

        compactMeterStrip.Visible = false;
        sBar.Visible = pwrBar.Visible = swrBar.Visible = alcBar.Visible = true;

        if (scrollable)
        {
            // Low height: fixed 5-meter layout inside the scrollable panel.
            const int meterX = 18;
            const int meterY = 18;
            const int sMeterHeight = 244;
            const int barHeight = 44;

            sMeter.SetBounds(meterX, meterY, innerWidth, sMeterHeight);
            // Fixed rows 48 px apart match the 574 px scroll minimum.
            sBar.SetBounds(meterX, 270, innerWidth, barHeight);
            pwrBar.SetBounds(meterX, 318, innerWidth, barHeight);
            swrBar.SetBounds(meterX, 366, innerWidth, barHeight);
            alcBar.SetBounds(meterX, 414, innerWidth, barHeight);

            rightRogerCaption.AutoSize = true;
            rightRogerCaption.Location = new Point(18, 464);
            btnAuto.SetBounds(18, 486, 112, 36);
            rightRogerTest.SetBounds(18, 526, 112, 36);

            for (int i = 0; i < toneButtons.Length; i++)
            {
                // T1 to T8 form a 4 × 2 grid on 61 px columns and 40 px rows. Example: index 5 is
                // column 1, row 1, at (203, 526).
                if (toneButtons[i] != null)
                    toneButtons[i].SetBounds(142 + (i % 4) * 61, 486 + (i / 4) * 40, 54, 36);
            }
        }
        else
        {
            // Enough height: fit S..ALC and T1..T8 into the available panel without scrolling.
            const int meterX = 18;
            // This branch always has height 450 or more. Example: height 500 gives bars of 37,
            // tones of 32 and an S-meter of 500 - 295 = 205. Height 600 clamps these to 44, 36 and
            // 244.
            int barHeight = Math.Max(32, Math.Min(44, 32 + ((height - 450) / 10)));
            int toneHeight = Math.Max(30, Math.Min(36, 30 + ((height - 450) / 18)));
            int sMeterHeight = Math.Max(175, Math.Min(244, height - (18 + (4 * (barHeight + 4)) + 4 + 18 + 3 + 2 * (toneHeight + 4) + 16)));
            int meterY = 14;

            sMeter.SetBounds(meterX, meterY, innerWidth, sMeterHeight);
            int y = meterY + sMeterHeight + 4;
            MiniBar[] rows = new MiniBar[] { sBar, pwrBar, swrBar, alcBar };
            foreach (MiniBar row in rows)
            {
                row.SetBounds(meterX, y, innerWidth, barHeight);
                y += barHeight + 4;
            }

            // The caption row is 19 px tall with a 1 px gap on each side before the Auto button
            // row.
            y += 1;
            rightRogerCaption.AutoSize = false;
            rightRogerCaption.SetBounds(18, y, innerWidth, 19);
            y += 20;
            btnAuto.SetBounds(18, y, 112, toneHeight);
            rightRogerTest.SetBounds(18, y + toneHeight + 4, 112, toneHeight);

            for (int i = 0; i < toneButtons.Length; i++)
            {
                if (toneButtons[i] != null)
                    toneButtons[i].SetBounds(142 + (i % 4) * 61, y + (i / 4) * (toneHeight + 4), 54, toneHeight);
            }
        }
    }
}
