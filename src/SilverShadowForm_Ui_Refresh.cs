/*
 * Refreshes a WinForms radio control panel from shared fields, and runs a byte relay between two
 * serial ports on two background threads. RefreshUi first takes confirmed meter readings from the
 * radioEngine snapshot. It then repaints the connection and frequency labels, the TX, tuner and
 * HUD indicators, the meters, the 40-channel grid, the scope and bridge status text and the
 * spectrum views. StartCivBridge opens the ports and starts one thread per direction, and
 * StopCivBridge clears bridgeRunning and closes the ports so the blocking reads end. The relay
 * threads update bridgeLastTraffic, bridgeLastError and the byte counters, and RefreshUi reads
 * those fields to judge freshness over a 2-second window.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;


public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// Sets control properties directly, so it has to run on the WinForms UI thread; it only reads
    /// shared state and never writes radio fields except the meter values copied from the snapshot.
    /// </summary>
    private void RefreshUi()
    {
        if (radioEngine!=null)
        {
            var s=radioEngine.Snapshot();
            // A negative snapshot value means the reading is not confirmed, and the field keeps
            // its previous value; for example ConfirmedSRaw of -1 leaves sRaw as it was.
            if(s.ConfirmedSRaw>=0) sRaw=s.ConfirmedSRaw;
            if(s.ConfirmedPowerRaw>=0) pwrRaw=s.ConfirmedPowerRaw;
            if(s.ConfirmedSwrRaw>=0) swrRaw=s.ConfirmedSwrRaw;
            if(s.ConfirmedAlcRaw>=0) alcRaw=s.ConfirmedAlcRaw;
            if(s.ConfirmedCompRaw>=0) compMeterRaw=s.ConfirmedCompRaw;
            if(s.ConfirmedSquelchOpen>=0) squelchOpen=s.ConfirmedSquelchOpen;
        }

        // slot and free are computed once here and used later by the channel-grid and 555-button
        // highlighting.
        int slot=CurrentBandSlot();
        bool free=activeBand=="11M" && OnFreeband();
        // One timestamp is taken so all 40 channel buttons and the 555 button are compared against
        // the same instant.
        DateTime now=DateTime.UtcNow;

        // Replay state takes precedence over the connected flag for the connection label and the
        // button.
        if (replayMode)
        {
            lblConnection.Text="● REPLAY "+RadioModelName;
            lblConnection.ForeColor=Color.FromArgb(246,208,92);
            btnConnect.Text="STOP REPLAY";
            btnConnect.FlatAppearance.BorderColor=Color.FromArgb(190,145,52);
            btnConnect.BackColor=Color.FromArgb(48,37,12);
            btnConnect.ForeColor=Color.FromArgb(246,208,92);
        }
        else
        {
            lblConnection.Text=connected ? "● "+RadioModelName+L(" VERBONDEN"," CONNECTED") : "● RADIO OFFLINE";
            lblConnection.ForeColor=connected?CGreen:CRed;
            btnConnect.Text=connected?L("ONTKOPPELEN","DISCONNECT"):L("VERBINDEN","CONNECT");
            btnConnect.FlatAppearance.BorderColor=connected?CGreen:Color.FromArgb(0,150,105);
            btnConnect.BackColor=connected?Color.FromArgb(15,48,31):Color.FromArgb(8,27,24);
            btnConnect.ForeColor=connected?Color.White:CGreen;
        }

        // On the IC-7610 profile the main-receiver frequency is shown when it is known (above
        // zero); otherwise currentFreq is used.
        lblFreq.Text=FreqText(IsIc7610Profile()&&ic7610MainFreq>0?ic7610MainFreq:currentFreq);
        if(lblFreqSub!=null) { lblFreqSub.Text=ic7610SubFreq>0?FreqText(ic7610SubFreq):"--.---.---"; lblFreqSub.Visible=IsIc7610Profile(); }
        if(lblFreqMainTag!=null) lblFreqMainTag.Visible=IsIc7610Profile();
        if(lblFreqSubTag!=null) lblFreqSubTag.Visible=IsIc7610Profile();
        lblMode.Text=ModeName(currentMode)+" / FIL"+currentFilter;
        // activeBandPage is zero-based and the suffix appears only when the band has more than one
        // page, so page 0 of a two-page band reads " P1".
        lblChannel.Text=activeBand+(BandPageCount(activeBand)>1?" P"+(activeBandPage+1):"");
        lblTx.Text=lastTx==1?"TX":"RX";
        lblTx.ForeColor=lastTx==1?CRed:CGreen;

        if(btnPtt!=null)
        {
            bool txOn=(lastTx==1);
            // While the software hold is latched, the TX state is shown on the hold button
            // instead, and this button stays on its RX look.
            btnPtt.Text=txOn && !softwarePttHoldLatched ? "PTT • TX":"PTT • RX";
            btnPtt.ForeColor=txOn && !softwarePttHoldLatched ? Color.White:CGreen;
            btnPtt.BackColor=txOn && !softwarePttHoldLatched ? Color.FromArgb(108,18,24):Color.FromArgb(8,34,24);
            btnPtt.FlatAppearance.BorderColor=txOn && !softwarePttHoldLatched ? CRed:Color.FromArgb(35,120,85);
        }

        if(btnPttHold!=null)
        {
            bool holdOn=softwarePttHoldLatched && lastTx==1;
            btnPttHold.Text=holdOn ? "PTT HOLD • TX":"PTT HOLD • OFF";
            btnPttHold.ForeColor=holdOn ? Color.White:Color.FromArgb(228,188,92);
            btnPttHold.BackColor=holdOn ? Color.FromArgb(112,18,24):Color.FromArgb(26,20,12);
            btnPttHold.FlatAppearance.BorderColor=holdOn ? CRed:Color.FromArgb(92,65,32);
        }

        if(btnTuner!=null)
        {
            bool tunerRsp=(tunerOn==1);
            // Both unknown (negative) and 0 show plain "TUNER"; only 1 lights the green ON
            // styling.
            btnTuner.Text= tunerOn<0 ? "TUNER" : tunerRsp ? "TUNER ON" : "TUNER";
            btnTuner.ForeColor=tunerRsp ? Color.FromArgb(95,245,150) : Color.FromArgb(228,188,92);
            btnTuner.BackColor=tunerRsp ? Color.FromArgb(15,48,31) : Color.FromArgb(26,20,12);
            btnTuner.FlatAppearance.BorderColor=tunerRsp ? Color.FromArgb(40,135,88) : Color.FromArgb(92,65,32);
        }
        if(hudTx!=null)
        {
            bool txOn=(lastTx==1);
            hudTx.Text=txOn?"TX":"RX";
            hudTx.ForeColor=txOn?Color.FromArgb(255,95,100):Color.FromArgb(90,255,150);
            hudTx.BackColor=txOn?Color.FromArgb(58,18,22):Color.FromArgb(12,46,32);
        }
        if(hudMode!=null)
        {
            hudMode.Text=ModeName(currentMode);
            hudMode.ForeColor=currentMode>=0?Color.FromArgb(105,245,185):CMuted;
            hudMode.BackColor=currentMode>=0?Color.FromArgb(15,38,34):Color.FromArgb(16,12,8);
        }
        if(hudFilter!=null)
        {
            hudFilter.Text="FIL"+currentFilter;
            hudFilter.ForeColor=Color.FromArgb(85,225,245);
            hudFilter.BackColor=Color.FromArgb(8,30,38);
        }
        if(hudAtt!=null)
        {
            // Any positive attDb shows as ATT20, 0 as ATTOFF, and a negative value as unknown.
            hudAtt.Text=attDb<0?"ATT--":(attDb>0?"ATT20":"ATTOFF");
            hudAtt.ForeColor=attDb>0?Color.FromArgb(255,190,60):Color.FromArgb(190,205,210);
            hudAtt.BackColor=attDb>0?Color.FromArgb(52,38,12):Color.FromArgb(18,13,9);
        }
        if(hudNb!=null)
        {
            // nbOff is true for a negative nbOn, which shows "NB--"; 0 shows NBOFF and 1 shows
            // NBON.
            bool nbOff = nbOn<0;
            bool nbRspOn = (nbOn==1);
            hudNb.Text=nbOff?"NB--":(nbRspOn?"NBON":"NBOFF");
            hudNb.ForeColor=nbRspOn?Color.FromArgb(90,255,150):Color.FromArgb(190,205,210);
            hudNb.BackColor=nbRspOn?Color.FromArgb(12,46,32):Color.FromArgb(18,13,9);
        }
        if(hudAgc!=null)
        {
            // agcMode 1, 2 and 3 map to F, M and S, and 0 maps to OFF; any other value keeps "--".
            string txt="--";
            if(agcMode==1)txt="F";
            else if(agcMode==2)txt="M";
            else if(agcMode==3)txt="S";
            else if(agcMode==0)txt="OFF";
            hudAgc.Text="AGC"+txt;
            hudAgc.ForeColor=agcMode>0?Color.FromArgb(90,220,245):Color.FromArgb(190,205,210);
            hudAgc.BackColor=agcMode>0?Color.FromArgb(8,30,38):Color.FromArgb(18,13,9);
        }

        if(lblVol!=null && volTrack!=null && volFill!=null)
        {
            // afRaw is clamped to 0–255 and a negative value counts as unknown. For example, afRaw
            // 128 gives round(50.2)=50%, and on a 200 px track the fill is round(200*0.502)=100
            // px.
            int safeAf=Math.Max(0,Math.Min(255,afRaw<0?0:afRaw));
            int pct=(int)Math.Round(safeAf*100.0/255.0);
            lblVol.Text=afRaw<0?"VOLUME --":"VOLUME  "+pct+"%";
            volFill.Width=afRaw<0?0:(int)Math.Round(volTrack.ClientSize.Width*(safeAf/255.0));
        }
        RefreshRigControlPanel();
        RefreshVoiceAudioLab();

        // The warning needs both transmit and swrRaw of at least 80; while it shows, it takes the
        // place of the right status strip.
        bool showSwrWarning=(lastTx==1 && swrRaw>=80);
        if(lblSWRWarning!=null)
        {
            lblSWRWarning.Visible=showSwrWarning;
            if(rightStatusStrip!=null) rightStatusStrip.Visible=!showSwrWarning;
            if(showSwrWarning) lblSWRWarning.Text="⚠ HIGH SWR  "+SwrDisplay(swrRaw);
        }
        // All meter properties are assigned before Invalidate, so the next paint sees a consistent
        // set.
        sMeter.MeterStyle=meterStyle;
        sMeter.RawValue=sRaw;
        sMeter.MeterText=SText(sRaw);
        sMeter.PowerRaw=pwrRaw;
        sMeter.SwrRaw=swrRaw;
        sMeter.TxActive=(lastTx==1);
        if(activeRadioProfile!=null)
        {
            sMeter.PowerHalfRaw=activeRadioProfile.PowerHalfRaw;
            sMeter.PowerFullRaw=activeRadioProfile.PowerFullRaw;
        }
        sMeter.Invalidate();

        if(sBar!=null)
        {
            if(activeRadioProfile!=null)
            {
                sBar.PowerHalfRaw=activeRadioProfile.PowerHalfRaw;
                sBar.PowerFullRaw=activeRadioProfile.PowerFullRaw;
            }
            // During TX this bar shows reflected power: the caption is REF, the raw value comes
            // from swrRaw, and watts come from ReflectedWatts; in RX, DirectWatts of -1 means no
            // watt value.
            sBar.Caption=lastTx==1?"REF":"S";
            sBar.RawValue=lastTx==1?swrRaw:sRaw;
            sBar.DirectWatts=lastTx==1?ReflectedWatts(pwrRaw,swrRaw):-1;
            sBar.Invalidate();
        }

        if (pwrBar!=null && activeRadioProfile!=null)
        {
            pwrBar.PowerHalfRaw=activeRadioProfile.PowerHalfRaw;
            pwrBar.PowerFullRaw=activeRadioProfile.PowerFullRaw;
        }

        // These three bars get fresh raw values and a repaint on every refresh.
        pwrBar.RawValue=pwrRaw; pwrBar.Invalidate();
        swrBar.RawValue=swrRaw; swrBar.Invalidate();
        alcBar.RawValue=alcRaw; alcBar.Invalidate();

        if(compactMeterStrip!=null && compactMeterLayoutActive)
        {
            compactMeterStrip.SRaw=sRaw;
            compactMeterStrip.PowerRaw=PowerWatts(pwrRaw);
            compactMeterStrip.SwrRaw=swrRaw;
            compactMeterStrip.AlcRaw=alcRaw;
            compactMeterStrip.SValue=SText(sRaw);
            compactMeterStrip.PowerValue=PowerWatts(pwrRaw).ToString(CultureInfo.InvariantCulture)+"W";
            compactMeterStrip.SwrValue=SwrDisplay(swrRaw);
            // ALC is shown as a percentage with 120 raw as full scale; for example alcRaw 60 gives
            // 50%, and anything at or above 120 gives 100%.
            compactMeterStrip.AlcValue=((int)Math.Round(Math.Min(120,alcRaw)/120.0*100.0)).ToString(CultureInfo.InvariantCulture)+"%";
            compactMeterStrip.IsConnected=connected;
            compactMeterStrip.IsTransmitting=(lastTx==1);
            compactMeterStrip.Invalidate();
        }

        // Channels are indexed 1 to 40, so chButtons and activeUntil need at least 41 entries. The
        // selected channel wins over the activity highlight, which shows only while enabled and
        // before its activeUntil time.
        for(int m=1;m<=40;m++)
        {
            bool activeNow = activityHighlightEnabled && activeUntil[m]>now;
            bool selectedNow = (slot==m);
            if(selectedNow)
            {
                chButtons[m].FlatAppearance.BorderSize=4;
                chButtons[m].FlatAppearance.BorderColor=Color.FromArgb(255,38,48);
                chButtons[m].BackColor=Color.FromArgb(62,8,12);
                chButtons[m].ForeColor=Color.White;
            }
            else if(activeNow)
            {
                chButtons[m].FlatAppearance.BorderSize=4;
                chButtons[m].FlatAppearance.BorderColor=Color.FromArgb(45,255,105);
                chButtons[m].BackColor=Color.FromArgb(5,42,19);
                chButtons[m].ForeColor=Color.FromArgb(220,255,228);
            }
            else
            {
                chButtons[m].FlatAppearance.BorderSize=1;
                chButtons[m].FlatAppearance.BorderColor=Color.FromArgb(79,54,30);
                chButtons[m].BackColor=Color.FromArgb(11,18,24);
                chButtons[m].ForeColor=Color.FromArgb(175,195,198);
            }
            chButtons[m].Invalidate();
        }

        bool freeActive = activityHighlightEnabled && freeActiveUntil>now;
        // The 555 button follows the same priority: the selected state (11M band and OnFreeband)
        // comes first, then recent activity, then idle.
        if(free)
        {
            btn555.FlatAppearance.BorderSize=4;
            btn555.FlatAppearance.BorderColor=Color.FromArgb(255,38,48);
            btn555.BackColor=Color.FromArgb(62,8,12);
            btn555.ForeColor=Color.White;
        }
        else if(freeActive)
        {
            btn555.FlatAppearance.BorderSize=4;
            btn555.FlatAppearance.BorderColor=Color.FromArgb(45,255,105);
            btn555.BackColor=Color.FromArgb(5,42,19);
            btn555.ForeColor=Color.FromArgb(220,255,228);
        }
        else
        {
            btn555.FlatAppearance.BorderSize=1;
            btn555.FlatAppearance.BorderColor=Color.FromArgb(79,54,30);
            btn555.BackColor=Color.FromArgb(11,18,24);
            btn555.ForeColor=Color.FromArgb(190,205,208);
        }
        btn555.Invalidate();

        // A sweep counts as fresh when it arrived less than 2 seconds ago; sub-receiver freshness
        // is considered only for the IC-7610 profile.
        bool bridgeSweepFresh = (DateTime.UtcNow-bridgeLastSweep).TotalSeconds<2.0;
        bool bridgeSubSweepFresh = IsIc7610Profile() ? ((DateTime.UtcNow-bridgeSubLastSweep).TotalSeconds<2.0) : false;

        // The first matching branch sets the scope label. The dual-live text needs a connection,
        // receive state and fresh sweeps from both receivers.
        if(IsIc7610Profile() && connected && lastTx!=1 && bridgeSweepFresh && bridgeSubSweepFresh)
        {
            lblScope.Text="IC-7610 ● MAIN + SUB • DUAL SCOPE LIVE";
            lblScope.ForeColor=CGreen;
        }
        else if(connected && lastTx==1 && activeRadioProfile!=null && activeRadioProfile.DirectScope)
        {
            // txFresh also requires that the sweep range matches the current view and that the
            // sweep arrived at or after the TX start (or that no start time is set), so a sweep
            // from before keying does not count as live.
            bool txFresh=bridgeSweepFresh && ScopeMatchesCurrentView(udpScopeLowHz,udpScopeHighHz) && (txStartedAt==DateTime.MinValue || bridgeLastSweep>=txStartedAt);
            lblScope.Text=activeBand+(txFresh ? L(" ● TX • SCOPE LIVE"," ● TX • SCOPE LIVE") : L(" ● TX • SCOPE WACHT"," ● TX • SCOPE WAIT"));
            lblScope.ForeColor=txFresh ? CGreen : CCyan;
        }
        else if(ScopeTxResumeActive())
        {
            lblScope.Text=activeBand+(tunerOn==1 ? L(" ● RX • SCOPE HERVAT NA TUNER"," ● RX • SCOPE RESUME AFTER TUNER") : L(" ● RX • SCOPE HERVAT"," ● RX • SCOPE RESUMING"));
            lblScope.ForeColor=CCyan;
        }
        else if(bridgeSweepFresh && ScopeMatchesCurrentView(udpScopeLowHz,udpScopeHighHz))
        {
            lblScope.Text=activeBand+L(" ● ACTIVITEIT LIVE"," ● ACTIVITY LIVE");
            lblScope.ForeColor=CGreen;
        }
        else if(bridgeSweepFresh)
        {
            lblScope.Text=activeBand+L(" ● SCOPE BANDWISSEL..."," ● SCOPE BAND SWITCH...");
            lblScope.ForeColor=Color.FromArgb(230,175,45);
        }
        else if(connected)
        {
            // Connected without a fresh sweep: profiles without DirectScope report basic control
            // only, and others report that they are waiting for the expected number of scope
            // points.
            if(activeRadioProfile!=null && !activeRadioProfile.DirectScope)
            {
                lblScope.Text=RadioModelName+L(" ● BASISBEDIENING LIVE"," ● BASIC CONTROL LIVE");
                lblScope.ForeColor=CCyan;
            }
            else
            {
                lblScope.Text=L("DIRECT ● WACHT OP ","DIRECT ● WAITING FOR ")+ExpectedScopeSamples().ToString(CultureInfo.InvariantCulture)+" PTS";
                lblScope.ForeColor=Color.FromArgb(230,175,45);
            }
        }
        else
        {
            lblScope.Text=L("DIRECT ● RADIO NIET VERBONDEN","DIRECT ● RADIO NOT CONNECTED");
            lblScope.ForeColor=Color.FromArgb(0,205,218);
        }

        if(lblUdpDiag!=null)
        {
            // Rebuilt on every refresh from the selected port name, baud rate and model name.
            lblUdpDiag.Text="DIRECT "+SelectedComName()+" @ "+RadioBaudRate.ToString(CultureInfo.InvariantCulture)+" | "+RadioModelName+L(" | UDP UIT"," | UDP OFF");
            lblUdpDiag.ForeColor=Color.FromArgb(110,155,160);
        }
        if(lblUdpDiag2!=null)
        {
            lblUdpDiag2.Text=IsIc7610Profile() ? "DIRECT DUAL SCOPE | 27 00 MAIN+SUB | "+ExpectedScopeSamples().ToString(CultureInfo.InvariantCulture)+" PTS EACH" : "DIRECT SCOPE | 27 00 | "+ExpectedScopeSamples().ToString(CultureInfo.InvariantCulture)+" PTS";
            lblUdpDiag2.ForeColor=Color.FromArgb(110,155,160);
        }

        if(lblBridge!=null)
        {
            // bridgeLastTraffic is stamped by both relay threads, so bytes in either direction
            // within the last 2 seconds count as traffic.
            bool trafficFresh=(DateTime.UtcNow-bridgeLastTraffic).TotalSeconds<2.0;
            if(replayMode)
            {
                // Shows replay position over total entries and the speed with one decimal, for
                // example "12/400 • 1.5x".
                lblBridge.Text="REPLAY ● "+RadioModelName+" • "+replayIndex.ToString(CultureInfo.InvariantCulture)+"/"+replayEntries.Count.ToString(CultureInfo.InvariantCulture)+" • "+replaySpeed.ToString("0.0",CultureInfo.InvariantCulture)+"x";
                lblBridge.ForeColor=Color.FromArgb(246,208,92);
            }
            else if(!connected)
            {
                lblBridge.Text=L("DIRECT ● WACHT OP ","DIRECT ● WAITING FOR ")+SelectedComName();
                lblBridge.ForeColor=CCyan;
            }
            else if(lastTx==1)
            {
                // The same freshness test as txFresh is used, but without the view-range check,
                // and it picks both the text and the colour.
                lblBridge.Text="DIRECT ● "+SelectedComName()+" @ "+RadioBaudRate.ToString(CultureInfo.InvariantCulture)+"  •  "+RadioModelName+((bridgeSweepFresh && (txStartedAt==DateTime.MinValue || bridgeLastSweep>=txStartedAt)) ? "  •  TX • SCOPE LIVE" : L("  •  TX • SCOPE WACHT","  •  TX • SCOPE WAIT"));
                lblBridge.ForeColor=(bridgeSweepFresh && (txStartedAt==DateTime.MinValue || bridgeLastSweep>=txStartedAt)) ? CGreen : CCyan;
            }
            else if(ScopeTxResumeActive())
            {
                lblBridge.Text="DIRECT ● "+SelectedComName()+" @ "+RadioBaudRate.ToString(CultureInfo.InvariantCulture)+"  •  "+RadioModelName+(tunerOn==1 ? L("  •  RADIO LIVE  •  SCOPE HERVAT NA TUNER","  •  RADIO LIVE  •  SCOPE RESUME AFTER TUNER") : L("  •  RADIO LIVE  •  SCOPE HERVAT","  •  RADIO LIVE  •  SCOPE RESUMING"));
                lblBridge.ForeColor=CCyan;
            }
            else if(bridgeSweepFresh)
            {
                if(IsIc7610Profile())
                {
                    bool subFresh=(DateTime.UtcNow-bridgeSubLastSweep).TotalSeconds<2.0;
                    // This branch is reached only when bridgeSweepFresh is already true, so MAIN
                    // reads LIVE and only the SUB part and the colour change with sub freshness.
                    lblBridge.Text="DIRECT ● "+SelectedComName()+" @ "+RadioBaudRate.ToString(CultureInfo.InvariantCulture)+"  •  IC-7610  •  MAIN "+(bridgeSweepFresh ? "LIVE" : "WAIT")+"  •  SUB "+(subFresh ? "LIVE" : "WAIT");
                    lblBridge.ForeColor=subFresh ? CGreen : Color.FromArgb(230,175,45);
                }
                else
                {
                    lblBridge.Text="DIRECT ● "+SelectedComName()+" @ "+RadioBaudRate.ToString(CultureInfo.InvariantCulture)+"  •  "+RadioModelName+"  •  SCOPE LIVE  •  "+ExpectedScopeSamples().ToString(CultureInfo.InvariantCulture)+" PTS  •  "+bridgeLastRange;
                    lblBridge.ForeColor=CGreen;
                }
            }
            else if(trafficFresh)
            {
                lblBridge.Text="DIRECT ● "+SelectedComName()+" @ "+RadioBaudRate.ToString(CultureInfo.InvariantCulture)+L("  •  RADIO LIVE  •  WACHT OP SCOPE","  •  RADIO LIVE  •  WAITING FOR SCOPE");
                lblBridge.ForeColor=Color.FromArgb(230,175,45);
            }
            else
            {
                lblBridge.Text="DIRECT ● "+SelectedComName()+" @ "+RadioBaudRate.ToString(CultureInfo.InvariantCulture)+L("  •  WACHT OP RADIO","  •  WAITING FOR RADIO");
                lblBridge.ForeColor=Color.FromArgb(230,175,45);
            }
        }

        // Display settings are copied on every refresh. A new sweep is pushed only when display
        // hold is off, and view mode 3 skips the repaint.
        if(spectrum!=null)
        {
            spectrum.ViewMode=spectrumViewMode;
            spectrum.WaterfallSpeedMode=waterfallSpeedMode;
            spectrum.WaterfallLevel=waterfallLevel;
            spectrum.WaterfallColorMode=waterfallColorMode;
            spectrum.VisualStyle=scopeVisualStyle;
            spectrum.AverageCount=scopeAverageCount;
            spectrum.PeakHoldEnabled=scopePeakHold;
            // The centre frequency and mode follow the IC-7610 main receiver when its values are
            // known, and the current radio values otherwise.
            spectrum.CurrentHz=IsIc7610Profile() && ic7610MainFreq>0 ? ic7610MainFreq : currentFreq;
            spectrum.TxHold=(lastTx==1);
            spectrum.DisplayHold=scopeDisplayHold;
            spectrum.Pbt1Raw=pbt1Raw;
            spectrum.Pbt2Raw=pbt2Raw;
            spectrum.FilterWidthHz=CurrentFilterWidthHz();
            spectrum.OperatingMode=(IsIc7610Profile() && ic7610MainMode>=0) ? ic7610MainMode : currentMode;
            if(!scopeDisplayHold) spectrum.SetSweep(latestScope,udpScopeLowHz,udpScopeHighHz);
            if(spectrumViewMode!=3) spectrum.Invalidate();
        }
        // The sub view is updated only on the IC-7610 profile. It uses its own frequency and mode,
        // a fixed passband value of 128 and a filter width of 0.
        if(spectrumSub!=null && IsIc7610Profile())
        {
            spectrumSub.ViewMode=spectrumViewMode;
            spectrumSub.WaterfallSpeedMode=waterfallSpeedMode;
            spectrumSub.WaterfallLevel=waterfallLevel;
            spectrumSub.WaterfallColorMode=waterfallColorMode;
            spectrumSub.VisualStyle=scopeVisualStyle;
            spectrumSub.AverageCount=scopeAverageCount;
            spectrumSub.PeakHoldEnabled=scopePeakHold;
            spectrumSub.CurrentHz=ic7610SubFreq;
            spectrumSub.TxHold=(lastTx==1);
            spectrumSub.DisplayHold=scopeDisplayHold;
            spectrumSub.Pbt1Raw=128;
            spectrumSub.Pbt2Raw=128;
            spectrumSub.FilterWidthHz=0;
            spectrumSub.OperatingMode=ic7610SubMode;
            // A sweep is pushed only when sub data exists and is non-empty, so an empty array
            // keeps the last drawn sweep.
            if(!scopeDisplayHold && latestScopeSub!=null && latestScopeSub.Length>0)
                spectrumSub.SetSweep(latestScopeSub,bridgeSubLowHz,bridgeSubHighHz);
            // In view mode 3 the sub view is hidden as well as not repainted.
            spectrumSub.Visible=(spectrumViewMode!=3);
            if(spectrumViewMode!=3) spectrumSub.Invalidate();
        }

        UpdateActivityFilterLabel();
        UpdateToneButtons();
        UpdateAutoButton();
        // With remote control on, the label shows the local address, web port and PIN; otherwise
        // it shows the off text.
        lblRemote.Text=phoneRemoteEnabled?L("TELEFOON: http://","PHONE: http://")+localIp+":"+WebPort+" • PIN "+phoneRemotePin:L("TELEFOONBEDIENING UIT","PHONE CONTROL OFF");
        // A non-empty lastError replaces the normal status line entirely.
        if(!String.IsNullOrEmpty(lastError)) lblStatus.Text=L("FOUT: ","ERROR: ")+lastError;
        else lblStatus.Text=statusText+"   •   DIRECT "+SelectedComName()+(phoneRemoteEnabled?L("   •   TELEFOONBEDIENING AAN","   •   PHONE CONTROL ON"):L("   •   TELEFOONBEDIENING UIT","   •   PHONE CONTROL OFF"));
    }

    /// <summary>
    /// Settings are 8 data bits, no parity, one stop bit, no handshake and DTR/RTS off. The 100 ms
    /// read timeout makes Read return control regularly, so the relay loops can recheck
    /// bridgeRunning.
    /// </summary>
    private SerialPort MakeBridgePort(string name)
    {
        return new SerialPort(name,RadioBaudRate,Parity.None,8,StopBits.One)
        {
            Handshake=Handshake.None,
            ReadTimeout=100,
            WriteTimeout=1000,
            DtrEnable=false,
            RtsEnable=false,
            ReadBufferSize=131072,
            WriteBufferSize=131072
        };
    }

    /// <summary>
    /// Any earlier bridge is stopped first, then the diagnostics are reset and the parse buffer is
    /// cleared under bridgeParseLock, so the threads start from empty state. The port names are
    /// fixed.
    /// </summary>
    private void StartCivBridge()
    {
        StopCivBridge();
        bridgeLastError="";
        bridgeLastRange="-";
        bridgeLastSampleCount=0;
        bridgeExpectedDivision=0;
        bridgeWaveform.Clear();
        lock(bridgeParseLock) bridgeParseBuffer.Clear();

        try
        {
            bridgeRadio=MakeBridgePort("COM3");
            bridgeVirtual=MakeBridgePort("COM7");
            bridgeRadio.Open();
            bridgeVirtual.Open();

            // Stale bytes are dropped before relaying starts; a failure here is ignored and does
            // not abort the start.
            try { bridgeRadio.DiscardInBuffer(); bridgeRadio.DiscardOutBuffer(); } catch {}
            try { bridgeVirtual.DiscardInBuffer(); bridgeVirtual.DiscardOutBuffer(); } catch {}

            bridgeFeedUdp=new UdpClient();
            // The flag is set before the threads start; otherwise both loops would see false and
            // exit at once.
            bridgeRunning=true;

            bridgeRadioThread=new Thread(BridgeRadioToWinLoop);
            bridgeVirtualThread=new Thread(BridgeWinToRadioLoop);
            // Background threads do not keep the process alive on exit.
            bridgeRadioThread.IsBackground=true;
            bridgeVirtualThread.IsBackground=true;
            bridgeRadioThread.Start();
            bridgeVirtualThread.Start();
        }
        catch(Exception ex)
        {
            // On any failure the error is recorded as type and message, every opened resource is
            // closed and disposed, and the fields are set to null, leaving the same state
            // StopCivBridge would.
            bridgeLastError=ex.GetType().Name+": "+ex.Message;
            bridgeRunning=false;
            try { if(bridgeRadio!=null && bridgeRadio.IsOpen) bridgeRadio.Close(); } catch {}
            try { if(bridgeVirtual!=null && bridgeVirtual.IsOpen) bridgeVirtual.Close(); } catch {}
            try { if(bridgeRadio!=null) bridgeRadio.Dispose(); } catch {}
            try { if(bridgeVirtual!=null) bridgeVirtual.Dispose(); } catch {}
            try { if(bridgeFeedUdp!=null) bridgeFeedUdp.Close(); } catch {}
            bridgeRadio=null;
            bridgeVirtual=null;
            bridgeFeedUdp=null;
        }
    }

    private void StopCivBridge()
    {
        // The order matters: clearing the flag ends the loops, and closing the ports makes a
        // pending Read fail so the threads can see it. Join waits at most 300 ms per thread and
        // the method continues either way, then disposes everything and sets it to null.
        bridgeRunning=false;
        try { if(bridgeRadio!=null && bridgeRadio.IsOpen) bridgeRadio.Close(); } catch {}
        try { if(bridgeVirtual!=null && bridgeVirtual.IsOpen) bridgeVirtual.Close(); } catch {}
        try { if(bridgeRadioThread!=null && bridgeRadioThread.IsAlive) bridgeRadioThread.Join(300); } catch {}
        try { if(bridgeVirtualThread!=null && bridgeVirtualThread.IsAlive) bridgeVirtualThread.Join(300); } catch {}
        try { if(bridgeRadio!=null) bridgeRadio.Dispose(); } catch {}
        try { if(bridgeVirtual!=null) bridgeVirtual.Dispose(); } catch {}
        try { if(bridgeFeedUdp!=null) bridgeFeedUdp.Close(); } catch {}
        bridgeRadio=null;
        bridgeVirtual=null;
        bridgeRadioThread=null;
        bridgeVirtualThread=null;
        bridgeFeedUdp=null;
    }

    /// <summary>
    /// Relays radio-port bytes to the virtual port, in chunks of up to 8192 bytes. Each chunk is
    /// written out, added to the byte counter with Interlocked, timestamped and then passed to
    /// ParseBridgeRadioBytes.
    /// </summary>
    private void BridgeRadioToWinLoop()
    {
        byte[] buf=new byte[8192];
        while(bridgeRunning)
        {
            try
            {
                int n=bridgeRadio.Read(buf,0,buf.Length);
                if(n>0)
                {
                    bridgeVirtual.Write(buf,0,n);
                    Interlocked.Add(ref bridgeRadioToWinBytes,n);
                    bridgeLastTraffic=DateTime.UtcNow;
                    ParseBridgeRadioBytes(buf,n);
                }
            }
            catch(TimeoutException) {}
            catch(Exception ex)
            {
                // The error is recorded only while still running, so failures caused by
                // StopCivBridge closing the ports are not reported. Clearing the shared flag also
                // stops the other direction's loop.
                if(bridgeRunning) bridgeLastError="COM3→COM7: "+ex.Message;
                bridgeRunning=false;
            }
        }
    }

    /// <summary>
    /// Relays virtual-port bytes to the radio port. The write takes bridgeWriteLock, so it does not
    /// interleave with any other writer that uses the same lock.
    /// </summary>
    private void BridgeWinToRadioLoop()
    {
        byte[] buf=new byte[8192];
        while(bridgeRunning)
        {
            try
            {
                int n=bridgeVirtual.Read(buf,0,buf.Length);
                if(n>0)
                {
                    lock(bridgeWriteLock)
                    {
                        bridgeRadio.Write(buf,0,n);
                    }
                    Interlocked.Add(ref bridgeWinToRadioBytes,n);
                    bridgeLastTraffic=DateTime.UtcNow;
                }
            }
            catch(TimeoutException) {}
            catch(Exception ex)
            {
                // As in the other direction, the error text names the direction and the shared
                // flag stops both loops.
                if(bridgeRunning) bridgeLastError="COM7→COM3: "+ex.Message;
                bridgeRunning=false;
            }
        }
    }
}
