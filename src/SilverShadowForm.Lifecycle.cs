/*
 * Lays out the channel grid, status row and activity controls, maps band slots to frequencies,
 * checks incoming scope ranges against what was asked for, and sends the scope, frequency and mode
 * commands. The grid buttons show either fixed 11M channel frequencies from cbFreq or equal-width
 * slots from BandSlotLow, and TuneGridSlot turns a clicked slot back into a frequency, using the
 * latest scope array when the slot was recently active. ApplyScopeForBand and
 * ActivateCenterScopeFallback record the requested range and request time with Interlocked before
 * sending commands. The ScopeMatches methods later compare incoming metadata against those stored
 * values. currentFreq and currentMode are updated as soon as a command is sent, not when the radio
 * confirms it.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// Places the 40 channel buttons and every status, activity and footer control in leftPanel,
    /// recomputing sizes and fonts from the panel's client size on each call.
    /// </summary>
    private void LayoutChannelGrid()
    {
        // While a UI zoom is applied and not in progress, layout is deferred to
        // QueueDisplayRelayout instead of being done here.
        if (uiZoomApplied && !uiZoomBusy)
        {
            QueueDisplayRelayout();
            return;
        }
        if (leftPanel == null) return;

        // Width is at least 1 and height is treated as at least 440, so the arithmetic below never
        // works from a smaller panel.
        int w = Math.Max(1, leftPanel.ClientSize.Width);
        int h = Math.Max(440, leftPanel.ClientSize.Height);
        bool compact = w < 760;
        int outer = compact ? 8 : 20;
        int gridTop = compact ? 118 : 128;
        // cols is used as the pixel gap between cells, not as a column count; the grid always has
        // 8 columns because c = i % 8.
        int cols = w < 700 ? 3 : (w < 980 ? 5 : 6);
        int rows = 4;
        int innerW = Math.Max(8, w - outer - outer);
        // Nine gaps are removed before splitting the width into 8 columns, and the remainder
        // pixels are handed one each to the leftmost columns. Example: w=1000 gives outer 20, cols
        // 6, innerW 960, usableW 906, bw 113 and leftovers 2, so columns 0 and 1 are 114 px wide.
        int usableW = Math.Max(8, innerW - 9 * cols);
        int bw = Math.Max(1, usableW / 8);
        int leftovers = Math.Max(0, usableW % 8);

        // Reserved height per row steps up with panel height and is used only to compute the
        // natural grid height below.
        int quickReserved = h < 465 ? 30 : h < 505 ? 38 : (compact ? 40 : 44);
        // A wider character button is already tall for four rows.  Keep the grid
        // no taller than that natural height so the lower rows remain visible when
        // the window is made wider or the main form is maximized.
        int naturalGridH = gridTop + rows * quickReserved + 3 * cols;
        // The grid normally ends 164 px above the panel bottom to leave room for the rows beneath,
        // but never shorter than its natural height. Example: h=600 with gridTop 128 and cols 6
        // gives natural 322 and limit 436, so usableH is 290, bh is 72, the extra 2 px go to rows
        // 0 and 1, and gridBottom is 436.
        int gridBottomLimit = Math.Max(naturalGridH, h - 164);
        int usableH = Math.Max(4, gridBottomLimit - gridTop - 3 * cols);
        int bh = Math.Max(1, usableH / rows);
        int vleftovers = Math.Max(0, usableH % rows);
        int gridBottom = gridTop + usableH + 3 * cols;

        // On 11M each button shows a channel number and its frequency. Other bands show a slot
        // start frequency, which changes the font rules below.
        bool voiceWide = activeBand == "11M";
        for (int ch = 1; ch <= 40; ch++)
        {
            Button b = chButtons[ch];
            if (b == null) continue;
            int i = ch - 1;
            int c = i % 8;
            int r = i / 8;
            int cellW = bw + (c < leftovers ? 1 : 0);
            int cellH = bh + (r < vleftovers ? 1 : 0);
            // Math.Min(c, leftovers) shifts each column right by the extra pixels already given to
            // the columns before it; the y line does the same for rows.
            int x = outer + c * (bw + cols) + Math.Min(c, leftovers);
            int y = gridTop + r * (bh + cols) + Math.Min(r, vleftovers);
            b.SetBounds(x, y, cellW, cellH);
            // The font size is the smaller of a width-based and a height-based size, then clamped
            // to 6.0–10.3 pt on 11M or 6.2–14 pt otherwise.
            float widthFont = voiceWide ? (cellW / 10.4f) : (cellW / 8.2f);
            float heightFont = voiceWide ? (cellH / 6.4f) : (cellH / 5.3f);
            float f = voiceWide
                ? Math.Max(6.0f, Math.Min(10.3f, Math.Min(widthFont, heightFont)))
                : Math.Max(6.2f, Math.Min(14.0f, Math.Min(widthFont, heightFont)));
            // On 11M the size is lowered in 0.25 pt steps until a sample frequency label fits in
            // the cell minus 8 px (at least 24 px), stopping at 6 pt; each probe font is disposed
            // by the using block.
            if (voiceWide)
            {
                const string sample = "27.405 MHz";
                int textWidth = Math.Max(24, cellW - 8);
                while (f > 6.0f)
                {
                    using (Font probe = new Font("Segoe UI Semibold", f, FontStyle.Regular))
                    {
                        Size measured = TextRenderer.MeasureText(sample, probe,
                            new Size(int.MaxValue, int.MaxValue),
                            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                        if (measured.Width <= textWidth) break;
                    }
                    f -= 0.25f;
                }
            }
            var style = voiceWide ? FontStyle.Regular : FontStyle.Bold;
            // A new font is created only when the size differs by more than 0.2 pt or the style
            // changed, so repeated layouts do not replace fonts every time; the old font is
            // disposed after the new one is assigned.
            if (Math.Abs(b.Font.Size - f) > 0.2f || b.Font.Style != style)
            {
                var old = b.Font;
                b.Font = new Font("Segoe UI Semibold", f, style);
                if (old != null) old.Dispose();
            }
            var sharp = b as SharpChannelButton;
            if (sharp != null)
                sharp.CornerRadius = Math.Max(3, Math.Min(9, Math.Min(cellW, cellH) / 9));
            if (b.Visible)
            {
                if (voiceWide)
                {
                    // cbFreq holds hertz; invariant culture keeps a dot as the decimal separator.
                    // Example: 27405000 gives "27.405".
                    string freqText = (cbFreq[ch] / 1000000.0).ToString("0.000", CultureInfo.InvariantCulture);
                    b.Text = ch.ToString("00") + "\r\n" + freqText + " MHz";
                }
                else
                {
                    long lo = BandSlotLow(ch);
                    // The "MHz" second line is added only when the cell is at least 62 px wide.
                    b.Text = cellW >= 62 ? FormatSlotMHz(lo) + "\r\nMHz" : FormatSlotMHz(lo);
                }
            }
        }

        int statusTop = gridBottom + 8;
        int statusH = h < 440 ? 40 : 46;
        int laneW = compact ? 4 : 6;
        int availableW = Math.Max(1, w - outer - outer);
        // The right column takes about 30–31% of the width, clamped to a range, and is then
        // limited so at least 420 px stay on the left (but never below 180 px).
        int rightW = compact ? Math.Max(210, Math.Min(245, (int)Math.Round(availableW * 0.30))) : Math.Max(235, Math.Min(300, (int)Math.Round(availableW * 0.31)));
        rightW = Math.Min(rightW, Math.Max(180, availableW - 420));

        // Give the radiogram/status lane real estate so 11M text is not clipped on a compact window.
        int leftW = Math.Max(360, availableW - rightW - laneW);
        int leftBtnW = Math.Max(66, Math.Min(82, (int)Math.Round(leftW * 0.13)));
        int infoW = Math.Max(190, Math.Min(285, (int)Math.Round(leftW * 0.39)));
        bool scanLane = leftW >= 530;
        int scanW = scanLane ? 92 : 0;
        // The meter gets whatever is left of leftW. Example: w=1000 gives availableW 960, rightW
        // 298, leftW 656, leftBtnW 82, infoW 256, scan lane 92, so meterW = 656-256-82-92-18 =
        // 208.
        int meterW = leftW - infoW - leftBtnW - scanW - laneW * (scanLane ? 3 : 2);
        // A narrow meter first takes width from the info box down to 165 px, then from the record
        // button down to 58 px, and finally has a floor of 120 px.
        if (meterW < 150)
        {
            int needed = 150 - meterW;
            int infoGive = Math.Min(needed, Math.Max(0, infoW - 165));
            infoW -= infoGive;
            meterW += infoGive;
        }
        if (meterW < 130)
        {
            int needed = 130 - meterW;
            int recGive = Math.Min(needed, Math.Max(0, leftBtnW - 58));
            leftBtnW -= recGive;
            meterW += recGive;
        }
        meterW = Math.Max(120, meterW);

        int lx = outer;
        if (btn555 != null)
        {
            // btn555 and lblBandInfo get identical bounds and share the same slot in the status
            // row.
            btn555.SetBounds(lx, statusTop, infoW, statusH);
            float f = Math.Max(7.8f, Math.Min(12.5f, Math.Min(infoW / 28.0f, statusH / 4.0f)));
            if (Math.Abs(btn555.Font.Size - f) > 0.2f) { var old = btn555.Font; btn555.Font = new Font("Segoe UI Semibold", f, FontStyle.Bold); if (old != null) old.Dispose(); }
        }
        if (lblBandInfo != null)
        {
            lblBandInfo.SetBounds(lx, statusTop, infoW, statusH);
            float f = Math.Max(7.2f, Math.Min(9.5f, statusH / 4.7f));
            if (Math.Abs(lblBandInfo.Font.Size - f) > 0.2f) { var old = lblBandInfo.Font; lblBandInfo.Font = new Font("Segoe UI Semibold", f, FontStyle.Bold); if (old != null) old.Dispose(); }
        }
        lx += infoW + laneW;
        if (btnQsoRec != null)
        {
            btnQsoRec.SetBounds(lx, statusTop, leftBtnW, statusH);
            float f = Math.Max(7.2f, Math.Min(10.5f, Math.Min(leftBtnW / 8.0f, statusH / 4.3f)));
            if (Math.Abs(btnQsoRec.Font.Size - f) > 0.2f) { var old = btnQsoRec.Font; btnQsoRec.Font = new Font("Segoe UI Semibold", f, FontStyle.Bold); if (old != null) old.Dispose(); }
            // The next control starts after the record button's actual right edge plus one lane
            // gap.
            lx = btnQsoRec.Right + laneW;
        }
        if (btnSmartScan != null)
        {
            btnSmartScan.Text = smartScanRunning ? "STOP" : "SCAN";
            // The scan button is hidden when leftW is under 530, but its text still tracks
            // smartScanRunning.
            btnSmartScan.Visible = scanLane;
            if (scanLane)
            {
                btnSmartScan.SetBounds(lx, statusTop, scanW, statusH);
                lx += scanW + laneW;
            }
        }
        if (qsoLevelMeter != null) qsoLevelMeter.SetBounds(lx, statusTop, meterW, statusH);

        int rx = w - outer;
        int activityX = Math.Max(outer + leftW + laneW, rx - rightW);
        int activityW = Math.Max(180, rx - activityX);
        int startupH = 26;
        // The footer sits 8 px above the bottom but never overlaps the status row. The control row
        // sits 30 px above the footer, and the scope label row is 20 px above that.
        int startupY = Math.Max(statusTop + statusH + 8, h - startupH - 8);
        int controlRow = startupY - 30;
        int activityRow = controlRow - 20;

        bool showVoiceLauncher = btnVoiceStudioMain != null && btnMk2Main != null;
        int voiceLauncherY = statusTop + statusH + 4;
        // The two launcher buttons appear only when their 32 px row plus an 8 px margin fits above
        // the control row.
        bool voiceLauncherFits = voiceLauncherY + 32 + 8 <= controlRow;
        if (showVoiceLauncher)
        {
            btnVoiceStudioMain.Visible = voiceLauncherFits;
            btnVoiceStudioMain.Text = L("AUDIO-INSTELLINGEN", "AUDIO SETTINGS");
            btnMk2Main.Visible = voiceLauncherFits;
            if (voiceLauncherFits)
            {
                // Both launchers split leftW around a 6 px gap; the second one takes any odd
                // pixel.
                int halfWidth = (leftW - 6) / 2;
                btnVoiceStudioMain.SetBounds(outer, voiceLauncherY, halfWidth, 32);
                btnMk2Main.SetBounds(outer + halfWidth + 6, voiceLauncherY, leftW - halfWidth - 6, 32);
            }
        }

        if (lblScope != null)
        {
            lblScope.Visible = true;
            lblScope.SetBounds(activityX, activityRow, activityW, 18);
            lblScope.TextAlign = ContentAlignment.MiddleRight;
        }

        int gap = 5;
        int plusW = 36;
        int minusW = 36;
        int toggleW = Math.Max(62, Math.Min(72, activityW / 4));
        // The filter label absorbs whatever width the toggle, minus and plus buttons and three
        // gaps leave, with a 72 px floor.
        int filterW = Math.Max(72, activityW - toggleW - minusW - plusW - gap * 3);
        int cx = activityX;
        if (lblActivityFilter != null)
        {
            lblActivityFilter.SetBounds(cx, controlRow, filterW, 26);
            lblActivityFilter.TextAlign = ContentAlignment.MiddleRight;
            cx += filterW + gap;
        }
        if (btnActivityToggle != null)
        {
            btnActivityToggle.SetBounds(cx, controlRow, toggleW, 26);
            cx += toggleW + gap;
        }
        if (btnActivityMinus != null)
        {
            btnActivityMinus.SetBounds(cx, controlRow, minusW, 26);
            cx += minusW + gap;
        }
        if (btnActivityPlus != null)
            btnActivityPlus.SetBounds(cx, controlRow, plusW, 26);

        int footerGap = 7;
        // The two footer buttons split the activity column; the second one stretches to the right
        // edge so rounding never leaves a gap.
        int footerButtonW = Math.Max(70, (activityW - footerGap) / 2);
        if (btnNextActive != null)
            btnNextActive.SetBounds(activityX, startupY, footerButtonW, startupH);
        if (btnBridgeDiag != null)
            btnBridgeDiag.SetBounds(activityX + footerButtonW + footerGap, startupY,
                Math.Max(70, rx - (activityX + footerButtonW + footerGap)), startupH);

        if (lblBridge != null)
        {
            // The bridge label and the hint fill the space left of the activity column, each at
            // least 80 px wide.
            int bridgeW = Math.Max(80, activityX - outer - 8);
            lblBridge.SetBounds(outer, startupY, bridgeW, startupH);
        }

        if (actHint != null)
        {
            int hintW = Math.Max(80, activityX - outer - 8);
            actHint.SetBounds(outer, controlRow, hintW, 18);
        }
    }

    /// <summary>
    /// Shows four decimals when hz is not a whole kHz, otherwise three. Example: 14074000 gives
    /// "14.074" and 14074500 gives "14.0745".
    /// </summary>
    private string FormatMHz(long hz)
    {
        if (hz % 1000L != 0L)
        {
            double mhz = hz / 1000000.0;
            return mhz.ToString("0.0000", CultureInfo.InvariantCulture);
        }
        return (hz / 1000000.0).ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the same rounding and decimal rules as FormatMHz; the grid button labels call this one.
    /// </summary>
    private string FormatSlotMHz(long hz)
    {
        if (hz % 1000L != 0L)
        {
            double mhz = hz / 1000000.0;
            return mhz.ToString("0.0000", CultureInfo.InvariantCulture);
        }
        return (hz / 1000000.0).ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whole kHz values print as integers, others with one decimal. Example: 5000 gives "5 kHz" and
    /// 500 gives "0.5 kHz".
    /// </summary>
    private string FormatStep(long hz)
    {
        if (hz % 1000L == 0L) return (hz / 1000L).ToString() + " kHz";
        return (hz / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " kHz";
    }

    private void StyleBandButton(Button b, bool selected)
    {
        if (b == null) return;
        // A selected button gets a 2 px cyan border and a teal background; Invalidate forces a
        // repaint with the new colours.
        b.FlatAppearance.BorderSize = selected ? 2 : 1;
        b.FlatAppearance.BorderColor = selected ? CCyan : Color.FromArgb(79, 54, 30);
        b.BackColor = selected ? Color.FromArgb(0, 62, 76) : Color.FromArgb(12, 19, 25);
        b.ForeColor = selected ? Color.White : Color.FromArgb(165, 190, 198);
        b.Invalidate();
    }

    /// <summary>
    /// 11M always has 40 channels. Other bands get ceiling(span/step) slots clamped to 1–40, or 40
    /// when the step is not positive. Example: span 350000 Hz with step 10000 gives 35.
    /// </summary>
    private int BandSlotCount()
    {
        if (activeBand == "11M") return 40;
        long span = ActiveBandHigh() - ActiveBandLow();
        long step = BandSlotStepHz();
        if (step <= 0) return 40;
        return Math.Max(1, Math.Min(40, (int)Math.Ceiling(span / (double)step)));
    }

    private long BandSlotStepHz()
    {
        return GetBand(activeBand).SlotStepHz;
    }

    private long BandSlotLow(int slot)
    {
        int count = BandSlotCount();
        // Out-of-range slot numbers are clamped to the first or last slot instead of being
        // rejected.
        slot = Math.Max(1, Math.Min(count, slot));
        if (activeBand == "11M") return cbFreq[slot];
        // Example: band low 7000000, step 10000, slot 3 gives 7020000.
        return ActiveBandLow() + (slot - 1) * BandSlotStepHz();
    }

    private long BandSlotHigh(int slot)
    {
        int count = BandSlotCount();
        slot = Math.Max(1, Math.Min(count, slot));
        if (activeBand == "11M") return cbFreq[slot];
        // The top is capped at the band high, so the last slot can be narrower than one step. On
        // 11M the low and high are the same channel frequency.
        return Math.Min(ActiveBandHigh(), BandSlotLow(slot) + BandSlotStepHz());
    }

    /// <summary>
    /// Returns 0 when currentFreq lies outside the active band. A frequency exactly at the band
    /// high is mapped to the last slot, because integer division could otherwise land one slot past
    /// the end. Example: low 7000000, step 10000 and currentFreq 7025000 give slot 3.
    /// </summary>
    private int CurrentBandSlot()
    {
        if (activeBand == "11M") return CurrentChannel();
        long low = ActiveBandLow();
        long high = ActiveBandHigh();
        if (currentFreq < low || currentFreq > high) return 0;
        long step = BandSlotStepHz();
        int count = BandSlotCount();
        if (currentFreq == high) return count;
        int slot = 1 + (int)((currentFreq - low) / step);
        return Math.Max(1, Math.Min(count, slot));
    }

    /// <summary>
    /// 11M goes straight to TuneChannel. Otherwise the slot's start frequency is used, or the
    /// strongest scope point inside the slot when activeUntil for that slot is still in the future.
    /// </summary>
    private void TuneGridSlot(int slot)
    {
        if (activeBand == "11M") { TuneChannel(slot); return; }
        if (slot < 1 || slot > BandSlotCount()) return;
        long targetLow = BandSlotLow(slot);
        long targetHigh = BandSlotHigh(slot);
        long target = targetLow;
        if (activeUntil[slot] > DateTime.UtcNow)
        {
            long strongest = StrongestFrequencyInRange(targetLow, targetHigh);
            if (strongest > 0) target = strongest;
        }
        // Rounds to the nearest 100 Hz before tuning, for example 7023456 to 7023500. The band
        // default mode with filter 1 is then applied, and the band state is remembered and saved.
        target = (long)(Math.Round(target / 100.0) * 100.0);
        SetFrequency(target);
        SetMode((byte)ActiveBandDefaultMode(), 1);
        RememberCurrentBandState();
        SaveSettings();
    }

    /// <summary>
    /// Maps the target range proportionally onto the scope array and returns the frequency of the
    /// highest byte, or 0 when there is no usable scope (under 80 samples or a bad range) or no
    /// overlap. latestScope is read once into a local, so the scan uses a single array. On ties the
    /// lowest index wins because the comparison is strict.
    /// </summary>
    private long StrongestFrequencyInRange(long targetLow, long targetHigh)
    {
        byte[] scope = latestScope;
        long low = udpScopeLowHz;
        long high = udpScopeHighHz;
        if (scope == null || scope.Length < 80 || high <= low) return 0;
        if (targetHigh < low || targetLow > high) return 0;
        double n1 = Math.Max(0, Math.Min(1, (targetLow - low) / (double)(high - low)));
        double n2 = Math.Max(0, Math.Min(1, (targetHigh - low) / (double)(high - low)));
        int start = Math.Max(0, Math.Min(scope.Length - 1, (int)Math.Floor(n1 * (scope.Length - 1))));
        int end = Math.Max(0, Math.Min(scope.Length - 1, (int)Math.Ceiling(n2 * (scope.Length - 1))));
        if (end < start) { int tmp = start; start = end; end = tmp; }
        int peak = start;
        byte pv = scope[start];
        for (int i = start + 1; i <= end; i++) if (scope[i] > pv) { pv = scope[i]; peak = i; }
        // Example: 475 samples over 7000000–7200000 with target 7020000–7030000 gives indices
        // 47–72; a peak at index 60 returns 7000000 + round(60/474 × 200000) = 7025316.
        double n = peak / (double)(scope.Length - 1);
        return low + (long)Math.Round(n * (high - low));
    }

    /// <summary>
    /// In centre fallback the window only has to contain the VFO and overlap the band. Otherwise
    /// both edges must be within 3 kHz of the band edges.
    /// </summary>
    private bool ScopeMatchesActiveBand(long lowHz, long highHz)
    {
        if (lowHz <= 0 || highHz <= lowHz) return false;
        if (scopeCenterFallback)
            return currentFreq >= lowHz && currentFreq <= highHz && highHz >= ActiveBandLow() && lowHz <= ActiveBandHigh();
        return Math.Abs(lowHz - ActiveBandLow()) <= 3000 && Math.Abs(highHz - ActiveBandHigh()) <= 3000;
    }

    private bool ScopeMatchesCurrentView(long lowHz, long highHz)
    {
        // Explicit +/- zoom windows, off-band receive windows and future
        // free-band tuning must not be rejected merely because currentFreq
        // falls outside the static ham-band catalogue.
        if (scopeUserSpanHz > 0) return ScopeMatchesRequestedRange(lowHz, highHz);

        return ScopeMatchesActiveBand(lowHz, highHz);
    }

    /// <summary>
    /// Replay accepts any well-formed range. Centre fallback, or a missing requested range, falls
    /// back to the band check.
    /// </summary>
    private bool ScopeMatchesRequestedRange(long lowHz, long highHz)
    {
        if (replayMode) return lowHz > 0 && highHz > lowHz;
        if (scopeCenterFallback) return ScopeMatchesActiveBand(lowHz, highHz);

        long requestedLow = Interlocked.Read(ref scopeRequestedLowHz);
        long requestedHigh = Interlocked.Read(ref scopeRequestedHighHz);
        if (requestedLow <= 0 || requestedHigh <= requestedLow)
            return ScopeMatchesActiveBand(lowHz, highHz);

        if (scopeUserSpanHz > 0 && bridgeScopeMode == 0)
        {
            // A user span is the shared receiver/panadapter window it asked
            // for. A large manual window can lag the actual tuned VFO while a
            // TX recovery or Smart Scan dwell settles. Validate the requested
            // span and remain reasonably centred on the live VFO instead of
            // demanding the combined old span and old VFO be identical.
            long observedSpan = Math.Max(0L, highHz - lowHz);
            // scopeUserSpanHz is compared against half the observed width. Example: 50000 allows
            // halfSpan 49750–50250, and the centre must be within 6000 Hz of currentFreq (any
            // centre is accepted while currentFreq is not positive).
            long halfSpan = observedSpan / 2L;
            long observedCenter = lowHz + halfSpan;
            long expectedSpan = Math.Max(100L, scopeUserSpanHz / 200L);
            long vfoTolerance = Math.Max(6000L, Math.Min(20000L, scopeUserSpanHz / 10L));
            bool spanMatches = Math.Abs(halfSpan - scopeUserSpanHz) <= expectedSpan;
            bool centreMatches = currentFreq <= 0 || Math.Abs(observedCenter - currentFreq) <= vfoTolerance;
            return spanMatches && centreMatches;
        }

        // Outside the user-span case, both edges must be within 3 kHz of the last requested edges.
        return Math.Abs(lowHz - requestedLow) <= 3000 && Math.Abs(highHz - requestedHigh) <= 3000;
    }

    /// <summary>
    /// True for 2400 ms after the last recorded scope request; a stored value of 0 means no
    /// request.
    /// </summary>
    private bool ScopeMetadataGraceActive()
    {
        long ticks = Interlocked.Read(ref scopeRequestTicks);
        if (ticks <= 0) return false;
        return (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalMilliseconds < 2400;
    }

    private bool ScopeTxResumeActive()
    {
        // Reports false during transmit or while disconnected. An expired window is cleared here,
        // so later calls return early on the zero value.
        if (!connected || lastTx == 1) return false;
        long until = Interlocked.Read(ref scopeTxResumeUntilTicks);
        if (until <= 0) return false;
        if (DateTime.UtcNow.Ticks >= until)
        {
            ClearScopeTxResume();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Opens a grace window after transmit whose length depends on tunerOn. It also resets the
    /// direct-scope state to Waiting, clears the recovery attempts and the last kick time, and logs
    /// the chosen length.
    /// </summary>
    private void BeginScopeTxResume()
    {
        if (!connected || activeRadioProfile == null || !activeRadioProfile.DirectScope) return;
        DateTime now = DateTime.UtcNow;
        int grace = tunerOn == 1
            ? ScopeTxResumeTunerGraceMs
            : ScopeTxResumeNormalGraceMs;
        Interlocked.Exchange(ref scopeTxResumeStartedTicks, now.Ticks);
        Interlocked.Exchange(ref scopeTxResumeUntilTicks, now.AddMilliseconds(grace).Ticks);
        directScopeState = DirectScopeState.Waiting;
        scopeRecoveryAttempts = 0;
        lastDirectScopeKick = DateTime.MinValue;
        lastScopeBandApply = now;
        AddDiagLog("SCOPE", "TX RESUME " + (tunerOn == 1 ? "TUNER" : "NORMAL")
            + " grace " + grace.ToString(CultureInfo.InvariantCulture) + "ms");
    }

    /// <summary>
    /// Zero in both tick fields marks the resume window as inactive, which ScopeTxResumeActive
    /// tests for.
    /// </summary>
    private void ClearScopeTxResume()
    {
        Interlocked.Exchange(ref scopeTxResumeStartedTicks, 0L);
        Interlocked.Exchange(ref scopeTxResumeUntilTicks, 0L);
    }

    private byte ScopeEdgeNumber()
    {
        // The profile's FixedEdgeCount is raised to at least 1 and capped at 3; without a profile,
        // 3 is used.
        int edges = activeRadioProfile != null ? Math.Max(1, activeRadioProfile.FixedEdgeCount) : 3;
        return (byte)Math.Min(3, edges);
    }


    /// <summary>
    /// Profiles with ScopeReceiverSelector get an extra 0x00 byte ahead of the value; the same
    /// pattern recurs in the scope senders below.
    /// </summary>
    private void SendScopeModeFixed()
    {
        if (activeRadioProfile != null && activeRadioProfile.ScopeReceiverSelector)
        {
            SendScopeCiv(new byte[] { 0x27, 0x14, 0x00, 0x01 });
            return;
        }
        SendScopeCiv(new byte[] { 0x27, 0x14, 0x01 });
    }

    private void SendScopeModeCenter()
    {
        if (activeRadioProfile != null && activeRadioProfile.ScopeReceiverSelector)
        {
            SendScopeCiv(new byte[] { 0x27, 0x14, 0x00, 0x00 });
            return;
        }
        SendScopeCiv(new byte[] { 0x27, 0x14, 0x00 });
    }

    private void SendScopeSpan(int spanHz)
    {
        // The span is clamped to 2500–500000 Hz and then encoded with the same EncodeFreq used for
        // VFO frequencies.
        spanHz = Math.Max(2500, Math.Min(500000, spanHz));
        var b = new List<byte>();
        b.Add(0x27); b.Add(0x15);
        if (activeRadioProfile != null && activeRadioProfile.ScopeReceiverSelector)
            b.Add(0x00);
        b.AddRange(EncodeFreq(spanHz));
        SendScopeCiv(b.ToArray());
    }

    /// <summary>
    /// Picks the smallest listed span that covers half the band plus 2500 Hz. Example: a 200000 Hz
    /// band wants 102500, so 250000 is chosen, and 500000 is used when nothing in the list is large
    /// enough.
    /// </summary>
    private int BestCenterSpanForBand()
    {
        long span = Math.Max(1000, ActiveBandHigh() - ActiveBandLow());
        long wanted = span / 2 + 2500;
        int[] choices = new int[] { 2500, 5000, 10000, 25000, 50000, 100000, 250000, 500000 };
        for (int i = 0; i < choices.Length; i++) if (choices[i] >= wanted) return choices[i];
        return 500000;
    }

    /// <summary>
    /// Switches to centre mode around the VFO. The requested range is recorded as currentFreq ± the
    /// chosen span before sending, so ScopeMatchesRequestedRange has values to check against.
    /// radioMenuQuietMode is checked again between the sends so a quiet mode set meanwhile stops
    /// the rest, and the sleeps block the calling thread for about 140 ms.
    /// </summary>
    private void ActivateCenterScopeFallback()
    {
        if (radioMenuQuietMode) return;
        if (activeRadioProfile == null || !activeRadioProfile.DirectScope) return;
        scopeCenterFallback = true;
        scopeCenterSpanHz = BestCenterSpanForBand();
        directScopeState = DirectScopeState.CenterFallback;
        lastScopeBandApply = DateTime.UtcNow;
        Interlocked.Exchange(ref scopeRequestTicks, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref scopeRequestedLowHz, Math.Max(0L, currentFreq - scopeCenterSpanHz));
        Interlocked.Exchange(ref scopeRequestedHighHz, currentFreq + scopeCenterSpanHz);
        Interlocked.Exchange(ref scopeMetadataConfirmations, 0);
        bridgeLastScopeReject = "FIX recovery exhausted -> CENTER fallback";
        SendScopeModeCenter();
        Thread.Sleep(60);
        SendScopeSpan(scopeCenterSpanHz);
        Thread.Sleep(60);
        if (radioMenuQuietMode) return;
        SendCiv(new byte[] { 0x27, 0x10, 0x01 });
        Thread.Sleep(20);
        if (radioMenuQuietMode) return;
        SendCiv(new byte[] { 0x27, 0x11, 0x01 });
        AddDiagLog("SCOPE", "CENTER fallback " + scopeCenterSpanHz.ToString(CultureInfo.InvariantCulture) + " Hz");
    }

    private void SendScopeEdgeSelect(byte edge)
    {
        if (activeRadioProfile != null && activeRadioProfile.ScopeReceiverSelector)
        {
            SendScopeCiv(new byte[] { 0x27, 0x16, 0x00, edge });
            return;
        }
        SendScopeCiv(new byte[] { 0x27, 0x16, edge });
    }

    /// <summary>
    /// Sends through SendCivUser instead of SendScopeCiv, and only for profiles with DirectScope.
    /// </summary>
    private void SendScopeMainSetting(byte subCommand, byte value)
    {
        if (activeRadioProfile == null || !activeRadioProfile.DirectScope) return;
        if (activeRadioProfile.ScopeReceiverSelector)
        {
            SendCivUser(new byte[] { 0x27, subCommand, 0x00, value });
            return;
        }
        SendCivUser(new byte[] { 0x27, subCommand, value });
    }

    /// <summary>
    /// Profiles without a receiver selector drop the receiver byte and send the shorter command.
    /// </summary>
    private void SendScopeReceiverSetting(byte receiver, byte subCommand, byte value)
    {
        if (activeRadioProfile == null || !activeRadioProfile.DirectScope) return;
        if (!activeRadioProfile.ScopeReceiverSelector)
        {
            SendCivUser(new byte[] { 0x27, subCommand, value });
            return;
        }
        SendCivUser(new byte[] { 0x27, subCommand, receiver, value });
    }

    /// <summary>
    /// Defaults to 11 divisions when there is no profile or the profile value is not positive;
    /// ExpectedScopeSamples likewise defaults to 475.
    /// </summary>
    private int ExpectedScopeDivisions()
    {
        return activeRadioProfile == null || activeRadioProfile.ScopeUsbDivisions <= 0
            ? 11
            : activeRadioProfile.ScopeUsbDivisions;
    }

    private int ExpectedScopeSamples()
    {
        return activeRadioProfile == null || activeRadioProfile.ScopeSampleCount <= 0
            ? 475
            : activeRadioProfile.ScopeSampleCount;
    }

    /// <summary>
    /// A user span takes over completely. Otherwise the page edges and request time are recorded
    /// before any send, so incoming metadata can be validated while the commands are still going
    /// out. The state is Applying during recovery and Idle otherwise, and becomes Waiting at the
    /// end.
    /// </summary>
    private void ApplyScopeForBand(BandProfile p, int page)
    {
        if (radioMenuQuietMode) return;
        if (activeRadioProfile == null || !activeRadioProfile.DirectScope) return;
        ClearScopeTxResume();
        if (scopeUserSpanHz > 0)
        {
            ApplyUserScopeSpan();
            return;
        }
        directScopeState = scopeRecoveryAttempts > 0 ? DirectScopeState.Applying : DirectScopeState.Idle;
        scopeCenterFallback = false;
        lastScopeBandApply = DateTime.UtcNow;
        long lo = BandPageLow(p, page), hi = BandPageHigh(p, page);
        Interlocked.Exchange(ref scopeRequestedLowHz, lo);
        Interlocked.Exchange(ref scopeRequestedHighHz, hi);
        Interlocked.Exchange(ref scopeRequestTicks, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref scopeMetadataConfirmations, 0);
        byte edgeNumber = ScopeEdgeNumber();

        // The mode and edge-select commands are each sent twice, with sleeps totalling about 440
        // ms that block the calling thread.
        SendScopeModeCenter();
        Thread.Sleep(55);
        SetScopeFixedEdges(ScopeRangeCodeForBand(p), lo, hi);
        Thread.Sleep(80);
        SendScopeModeFixed();
        Thread.Sleep(80);
        SendScopeEdgeSelect(edgeNumber);
        Thread.Sleep(80);
        SendScopeModeFixed();
        Thread.Sleep(60);
        SendScopeEdgeSelect(edgeNumber);
        Thread.Sleep(35);
        SendScopeMainSetting(0x1A, 0x00);
        Thread.Sleep(25);
        SendCiv(new byte[] { 0x27, 0x10, 0x01 });
        Thread.Sleep(25);
        SendCiv(new byte[] { 0x27, 0x11, 0x01 });
        lastDirectScopeKick = DateTime.UtcNow;
        directScopeState = DirectScopeState.Waiting;
        AddDiagLog("SCOPE", "FIX/REARM FAST " + p.Key + " " + BridgeFormatRange(lo, hi) + " edge " + edgeNumber.ToString("00"));
    }

    /// <summary>
    /// Unlike SetFrequency, this does not stop Smart Scan, check connected or use radioEngine's
    /// queue; it always sends through SendScopeCivUser and updates currentFreq at once.
    /// </summary>
    private void SetFrequencyDirect(long hz)
    {
        byte[] f = EncodeFreq(hz);
        if (IsIc7610Profile())
        {
            byte[] direct = new byte[2 + f.Length];
            direct[0] = 0x25; direct[1] = 0x00;
            Array.Copy(f, 0, direct, 2, f.Length);
            SendScopeCivUser(direct);
            ic7610MainFreq = hz;
            currentFreq = hz;
            return;
        }
        byte[] cmd = new byte[1 + f.Length];
        cmd[0] = 0x05;
        Array.Copy(f, 0, cmd, 1, f.Length);
        SendScopeCivUser(cmd);
        currentFreq = hz;
    }

    /// <summary>
    /// Unlike SetMode, the IC7610 branch does not clamp the filter and does not query the mode back
    /// afterwards.
    /// </summary>
    private void SetModeDirect(byte mode, byte filter)
    {
        if (IsIc7610Profile())
        {
            SendScopeCivUser(new byte[] { 0x26, 0x00, mode, 0x00, filter });
            ic7610MainMode = mode;
            ic7610MainFilter = filter;
            currentMode = mode;
            currentFilter = filter;
            return;
        }
        SendScopeCivUser(new byte[] { 0x06, mode, filter });
        currentMode = mode;
        currentFilter = filter;
    }

    /// <summary>
    /// Stops a running Smart Scan before the range check, so even an invalid channel number stops
    /// it. The mode (5, shown as FM by ModeText) is sent before and after the frequency, then read
    /// back with QueryMode.
    /// </summary>
    private void TuneChannel(int ch)
    {
        // Picking a channel (or band) is a deliberate action: stop the
        // sweep so it does not bounce back to an auto-found signal and
        // fight what was just chosen.  The scanner's own retunes call
        // TuneChannel too, but by then the sweep has already paused.
        if (smartScanRunning && !smartScanTuning) StopSmartScan("handmatig afstemmen");
        if (ch < 1 || ch > 40) return;
        SetMode(5, 1);
        System.Threading.Thread.Sleep(70);
        SetFrequency(cbFreq[ch]);
        System.Threading.Thread.Sleep(90);
        SetMode(5, 1);
        System.Threading.Thread.Sleep(50);
        QueryMode();
    }

    /// <summary>
    /// Uses the same set-mode, tune, set-mode and query order as TuneChannel, but with mode 1 (USB
    /// in ModeText) and FreebandFreq.
    /// </summary>
    private void TuneFreeband()
    {
        SetMode(1, 1);
        System.Threading.Thread.Sleep(70);
        SetFrequency(FreebandFreq);
        System.Threading.Thread.Sleep(90);
        SetMode(1, 1);
        System.Threading.Thread.Sleep(50);
        QueryMode();
    }

    private void SetFrequency(long hz)
    {
        // A manual change stops Smart Scan unless the scanner itself is tuning. When disconnected,
        // nothing is sent and currentFreq is left unchanged.
        if (smartScanRunning && !smartScanTuning) StopSmartScan("handmatige VFO-wijziging");
        if (!connected) return;
        byte[] f = EncodeFreq(hz);
        if (IsIc7610Profile())
        {
            byte[] direct = new byte[2 + f.Length];
            direct[0] = 0x25; direct[1] = 0x00;
            Array.Copy(f, 0, direct, 2, f.Length);
            SendCivUser(direct);
            ic7610MainFreq = hz;
            currentFreq = hz;
            return;
        }
        byte[] cmd = new byte[1 + f.Length];
        cmd[0] = 0x05;
        Array.Copy(f, 0, cmd, 1, f.Length);
        // Non-IC7610 profiles queue through radioEngine when it exists; currentFreq is updated
        // right away in either case.
        if (radioEngine != null) radioEngine.QueueFrequency(hz, cmd);
        else SendCivUser(cmd);
        currentFreq = hz;
    }

    private string ModeText(byte mode)
    {
        if (mode == 0) return "LSB";
        if (mode == 1) return "USB";
        if (mode == 2) return "AM";
        if (mode == 3) return "CW";
        if (mode == 4) return "RTTY";
        if (mode == 5) return "FM";
        if (mode == 7) return "CW-R";
        if (mode == 8) return "RTTY-R";
        // Unlisted codes print as hex, for example 6 gives "0x06".
        return "0x" + mode.ToString("X2", CultureInfo.InvariantCulture);
    }

    private void SetMode(byte mode, byte filter)
    {
        if (!connected) return;
        if (IsIc7610Profile())
        {
            // For IC7610 the filter is clamped to 1–3, the main-receiver state is stored, and
            // QueryIc7610Mode(0) reads the mode back.
            filter = (byte)Math.Max(1, Math.Min(3, (int)filter));
            SendCivUser(new byte[] { 0x26, 0x00, mode, 0x00, filter });
            ic7610MainMode = mode;
            ic7610MainFilter = filter;
            currentMode = mode;
            currentFilter = filter;
            QueryIc7610Mode(0);
            return;
        }
        if (IsIc7600Profile())
        {
            // IC7600 writes are handed off entirely, so currentMode and currentFilter are not set
            // on this path.
            StartIc7600ReliableModeWrite(mode, filter);
            return;
        }
        byte[] bytes = new byte[] { 0x06, mode, filter };
        if (radioEngine != null) radioEngine.QueueModeFilter(mode, filter, bytes);
        else SendCivUser(bytes);
        currentMode = mode;
        currentFilter = filter;
    }
}
