/*
 * Manages QSO audio recording for the form: starting and stopping a WAV recorder, raising a
 * finished file's level, writing a key=value sidecar text file, and feeding live level, scope and
 * TX readings to the REC button, the level meter and the audio diagnostics window. While a
 * recording runs, every reading comes from qsoRecorder; otherwise it comes from the separate
 * qsoLevelMonitor, which is stopped for the length of a recording. StopQsoRecording finishes in a
 * fixed order: stop the recorder, normalize the WAV, write the sidecar, then dispose. QsoMetaValue
 * and QsoDurationText read that sidecar back by key. Device and folder choices are refused while
 * recording.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Compression;
using System.Media;
using System.Reflection.Emit;

public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// Builds the diagnostics view from whichever source is live, giving the recorder priority over
    /// the level monitor for every reading. When neither runs, it falls back to rate 0, level 0 and
    /// an empty scope. It returns at once when the diagnostics window is closed or was never
    /// opened.
    /// </summary>
    void RefreshAudioDiagnostics()
    {
        if (audioDiagForm == null || audioDiagForm.IsDisposed) return;

        bool recActive = (qsoRecorder != null && qsoRecorder.IsRecording);
        bool levelActive = (qsoLevelMonitor != null && qsoLevelMonitor.IsRunning);
        string src = recActive ? qsoRecSource : (levelActive ? qsoLevelMonitor.SourceName : "");
        int sampleRate = recActive ? qsoRecorder.SampleRate : (levelActive ? qsoLevelMonitor.SampleRate : 0);
        int channels = recActive ? qsoRecorder.Channels : (levelActive ? qsoLevelMonitor.Channels : 0);
        double rxLevel = recActive ? qsoRecorder.CurrentLevel : (levelActive ? qsoLevelMonitor.CurrentLevel : 0.0);
        bool rxClip = recActive ? qsoRecorder.ClippingRecently : (levelActive && qsoLevelMonitor.ClippingRecently);
        bool rxFresh = recActive ? qsoRecorder.DataFresh : (levelActive && qsoLevelMonitor.DataFresh);
        double micLevel = CurrentMicAudioLevel();
        // 4096 recent samples feed the scope display; an empty array stands for "no audio" rather
        // than null.
        short[] scope = recActive ? qsoRecorder.GetRecentSamples(4096) : (levelActive ? qsoLevelMonitor.GetRecentSamples(4096) : new short[0]);
        if (audioScopeDisplay != null)
        {
            audioScopeDisplay.SetAudio(scope, sampleRate, rxLevel, rxClip, recActive, src, rxFresh);
            audioScopeDisplay.SetTxIndicators(IsAudioTxActive(), alcRaw, compMeterRaw, pwrRaw);
        }

        string preferred = string.IsNullOrWhiteSpace(qsoRecordingDevice) ? "AUTO • ICOM / USB AUDIO" : qsoRecordingDevice;
        // The active-source line shows the monitor error text when no source is live, and "--"
        // when there is no error either.
        if (audioDiagInput != null) audioDiagInput.Text = L("Gekozen RX-bron: ", "Selected RX input: ") + preferred + "\r\n" + L("Actieve bron: ", "Active source: ") + (string.IsNullOrWhiteSpace(src) ? (string.IsNullOrWhiteSpace(qsoLevelMonitorError) ? "--" : qsoLevelMonitorError) : src);
        // A rate of 0 means no stream is running, so the waiting text is shown instead of the
        // format.
        if (audioDiagFormat != null) audioDiagFormat.Text = sampleRate > 0
            ? sampleRate.ToString(CultureInfo.InvariantCulture) + " Hz • " + channels.ToString(CultureInfo.InvariantCulture) + " ch • PCM 16-bit" + (recActive ? " • REC" : " • LIVE MONITOR") + " • AUTO LEVEL " + (qsoAutoNormalize ? "ON" : "OFF")
            : "AUDIO INPUT • WAITING • AUTO LEVEL " + (qsoAutoNormalize ? "ON" : "OFF");
        // Level is a 0..1 fraction shown as a rounded percent, e.g. 0.257 gives "26%".
        if (audioDiagRx != null) audioDiagRx.Text = "RX  " + ((levelActive || recActive) ? ((rxLevel * 100.0).ToString("0", CultureInfo.InvariantCulture) + "%") : "--") + (rxClip ? "  • CLIP" : "");
        if (audioDiagMic != null)
        {
            bool txAudioActive = IsAudioTxActive();
            // The RX stream is read as TX PCM only when it is fresh, above 0.004 (0.4 %) and holds
            // at least 128 samples. Otherwise the mic line falls back to the level from
            // CurrentMicAudioLevel and is tagged CI-V.
            bool readTxPcm = txAudioActive && rxFresh && rxLevel > 0.004 && scope.Length >= 128;
            audioDiagMic.Text = "MIC  " + (txAudioActive
                ? (readTxPcm
                    ? ((rxLevel * 100.0).ToString("0", CultureInfo.InvariantCulture) + "%  • TX USB PCM LIVE")
                    : ((micLevel * 100.0).ToString("0", CultureInfo.InvariantCulture) + "%  • TX CI-V"))
                : L("--  • actief tijdens TX", "--  • active during TX"));
        }
        if (audioDiagNote != null) audioDiagNote.Text = L(
            "Spectrum en waveform komen uit de echte PCM-stream van QSO REC. Tijdens TX probeert SS eerst echte USB-PCM. De IC-7300 stelt zijn interne front-microfoon Audio Scope niet als gedocumenteerde PCM/CI-V-stream beschikbaar; zonder TX-PCM toont SS daarom alleen echte PWR/ALC/COMP-radio-data en nooit een nep-waveform.",
            "Spectrum and waveform come from the real QSO REC PCM stream. During TX, SS first probes for real USB PCM. The IC-7300 does not expose its internal front-microphone Audio Scope as a documented PCM/CI-V stream; without TX PCM, SS therefore shows only real PWR/ALC/COMP radio data and never a fake waveform.");
    }

    /// <summary>
    /// Single entry point for the REC button: it stops a running recording as a user action,
    /// otherwise it starts one.
    /// </summary>
    void ToggleQsoRecording()
    {
        if (qsoRecorder != null && qsoRecorder.IsRecording)
        {
            StopQsoRecording(true);
            return;
        }

        StartQsoRecording();
    }

    /// <summary>
    /// Refuses to start without a radio connection and does nothing if a recording is already
    /// running. The per-recording fields are reset here so that the sidecar written at stop
    /// describes only this recording.
    /// </summary>
    void StartQsoRecording()
    {
        if (qsoRecorder != null && qsoRecorder.IsRecording) return;

        if (!connected)
        {
            MessageBox.Show(L("Verbind eerst de Icom. QSO Recorder gebruikt alleen de gekozen radio/USB-audiobron en valt niet terug op de Windows-microfoon.", "Connect the Icom first. QSO Recorder uses only the selected radio/USB audio source and does not fall back to the Windows microphone."), "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            string path = BuildQsoRecordingPath();
            // The level monitor is stopped before the recorder starts. UpdateQsoRecButton calls
            // EnsureQsoLevelMonitor only while not recording, so the monitor stays off until the
            // recording ends.
            StopQsoLevelMonitor();
            SilverShadowWaveRecorder rec = new SilverShadowWaveRecorder();
            rec.Start(path, qsoRecordingDevice);
            qsoRecorder = rec;
            qsoRecPath = path;
            qsoRecSource = rec.SourceName;
            qsoRecStarted = DateTime.Now;
            // Start frequency, mode and model are captured now because the sidecar reports them
            // next to the values current at stop time.
            qsoRecStartFreq = currentFreq;
            qsoRecStartMode = currentMode;
            qsoRecStartModel = RadioModelName;
            qsoRecFinalPeak = 0.0;
            qsoRecNormalizeGainDb = 0.0;
            qsoRecFinalClips = 0;
            qsoRecFinalSamples = 0;
            // Provisional format values, taken from the recorder here and overwritten with the
            // recorder's values in StopQsoRecording.
            qsoRecFinalSampleRate = rec.SampleRate;
            qsoRecFinalChannels = rec.Channels;
            // The audio engine receives the device preferences before BeginRecording, so it holds
            // the current input and output choice for this recording.
            if (audioEngine != null)
            {
                audioEngine.SetAudioDevicePreferences(qsoRecordingDevice, qsoPlaybackDevice);
                audioEngine.BeginRecording(qsoRecPath, qsoRecSource);
            }
            UpdateQsoRecButton();
            statusText = L("QSO REC ● OPNAME GESTART • ", "QSO REC ● RECORDING STARTED • ") + Path.GetFileName(qsoRecPath);
        }
        catch (Exception ex)
        {
            // Rollback: whatever recorder the field holds is disposed, the engine's recording is
            // ended and the path and start time are cleared, so the button returns to idle. Each
            // cleanup step swallows its own exception so that the error dialog is still shown.
            try { if (qsoRecorder != null) qsoRecorder.Dispose(); } catch { }
            qsoRecorder = null;
            try { if (audioEngine != null) audioEngine.EndRecording(); } catch { }
            qsoRecPath = "";
            qsoRecStarted = DateTime.MinValue;
            // Clearing the retry time lets the level monitor be brought back on the next button
            // update.
            qsoLevelMonitorNextRetryUtc = DateTime.MinValue;
            UpdateQsoRecButton();
            MessageBox.Show(L("QSO-opname kon niet starten:\r\n", "QSO recording could not start:\r\n") + ex.Message, "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Raises a finished 16-bit PCM WAV in place so its peak approaches 0.86 of full scale, with
    /// the gain capped at about 3.98 (+12.0 dB). It returns false and leaves the outputs at 0 dB
    /// and sourcePeak when auto level is off, the file is missing, the peak is near silence or
    /// already at or above the target, or the needed gain is under 1.06.
    /// </summary>
    bool TryNormalizeQsoWaveFile(string wavPath, double sourcePeak, out double gainDb, out double normalizedPeak)
    {
        gainDb = 0.0;
        normalizedPeak = sourcePeak;
        if (!qsoAutoNormalize || string.IsNullOrWhiteSpace(wavPath) || !File.Exists(wavPath)) return false;
        // Worked case: a peak of 0.43 gives a gain of 0.86/0.43 = 2.0, which is +6.0 dB with a new
        // peak of 0.86. A peak of 0.1 would need 8.6, so the cap holds it to 3.98 (+12.0 dB) and
        // the new peak is 0.398.
        if (sourcePeak <= 0.002 || sourcePeak >= 0.86) return false;

        double gain = Math.Min(3.9810717055, 0.86 / Math.Max(0.000001, sourcePeak));
        if (gain < 1.06) return false;

        try
        {
            using (FileStream fs = new FileStream(wavPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                // Only the plain 44-byte header layout is accepted, with the "data" chunk tag at
                // offset 36. Any other layout returns false and the file is left untouched.
                if (fs.Length <= 44) return false;
                byte[] header = new byte[44];
                if (fs.Read(header, 0, header.Length) != header.Length) return false;
                if (Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE" || Encoding.ASCII.GetString(header, 36, 4) != "data") return false;

                // The file is rewritten in 64 KB blocks: each block is read, scaled and written
                // back at the same position, so the file length never changes.
                byte[] buffer = new byte[65536];
                long pos = 44;
                while (pos < fs.Length)
                {
                    fs.Position = pos;
                    long left = fs.Length - pos;
                    int wanted = (int)Math.Min((long)buffer.Length, left);
                    int n = fs.Read(buffer, 0, wanted);
                    if (n <= 0) break;

                    // An odd trailing byte is left unscaled and is written back unchanged with the
                    // rest of the block.
                    int limit = n - (n % 2);
                    for (int i = 0; i < limit; i += 2)
                    {
                        // Each sample is decoded as a little-endian signed 16-bit value.
                        short s = (short)(buffer[i] | (buffer[i + 1] << 8));
                        long v = (long)Math.Round((double)s * gain);
                        // The result is clamped to ±32700, just inside the 16-bit range, so a
                        // sample louder than the measured peak cannot wrap around when cast back
                        // to short.
                        if (v > 32700) v = 32700;
                        else if (v < -32700) v = -32700;
                        short ns = (short)v;
                        buffer[i] = (byte)(ns & 0xFF);
                        buffer[i + 1] = (byte)((ns >> 8) & 0xFF);
                    }

                    fs.Position = pos;
                    fs.Write(buffer, 0, n);
                    pos += n;
                }
                fs.Flush();
            }

            // The gain is reported in dB; normalizedPeak is capped at 0.998 for display and for
            // the sidecar.
            gainDb = 20.0 * Math.Log10(gain);
            normalizedPeak = Math.Min(0.998, sourcePeak * gain);
            AddDiagLog("AUDIO", "QSO AUTO LEVEL • +" + gainDb.ToString("0.0", CultureInfo.InvariantCulture) + " dB • " + Path.GetFileName(wavPath));
            return true;
        }
        catch (Exception ex)
        {
            AddDiagLog("AUDIO", "QSO AUTO LEVEL SKIPPED • " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Finishes a recording in a fixed order: the recorder is stopped to get its final statistics,
    /// the file is normalized only if the stop succeeded, the sidecar is written even after a stop
    /// error, and then the recorder is disposed. userInitiated decides whether result or error
    /// dialogs appear; the status text is set either way.
    /// </summary>
    void StopQsoRecording(bool userInitiated)
    {
        // The recorder and the path are copied into locals because the fields are cleared further
        // down while these values are still needed.
        SilverShadowWaveRecorder rec = qsoRecorder;
        if (rec == null) return;

        TimeSpan duration = TimeSpan.Zero;
        string path = qsoRecPath;
        string err = "";
        try
        {
            duration = rec.Stop();
            qsoRecFinalPeak = rec.PeakLevel;
            qsoRecFinalClips = rec.ClipCount;
            qsoRecFinalSamples = rec.SampleCount;
            qsoRecFinalSampleRate = rec.SampleRate;
            qsoRecFinalChannels = rec.Channels;
        }
        catch (Exception ex)
        {
            err = ex.Message;
        }

        if (string.IsNullOrWhiteSpace(err) && qsoAutoNormalize && !string.IsNullOrWhiteSpace(path))
        {
            try
            {
                double normalizedPeak;
                double gain;
                // The gain out-parameter is already in dB, so qsoRecNormalizeGainDb stores a dB
                // value. The peak is replaced by the post-gain value so that the sidecar and the
                // dialog report the level of the file as saved.
                if (TryNormalizeQsoWaveFile(path, qsoRecFinalPeak, out gain, out normalizedPeak))
                {
                    qsoRecNormalizeGainDb = gain;
                    qsoRecFinalPeak = normalizedPeak;
                }
            }
            catch { }
        }
        // Written after normalization so that NormalizeGainDb and PeakDbFS match the saved audio.
        try { WriteQsoMetadata(path, duration); } catch { }

        try { rec.Dispose(); } catch { }
        qsoRecorder = null;
        try { if (audioEngine != null) audioEngine.EndRecording(); } catch { }
        // Clearing the retry time lets UpdateQsoRecButton, which calls EnsureQsoLevelMonitor when
        // not recording, bring the monitor back straight away.
        qsoLevelMonitorNextRetryUtc = DateTime.MinValue;
        UpdateQsoRecButton();

        if (!string.IsNullOrWhiteSpace(err))
        {
            statusText = L("QSO REC • STOPFOUT", "QSO REC • STOP ERROR");
            if (userInitiated) MessageBox.Show(err, "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (!string.IsNullOrWhiteSpace(path))
        {
            statusText = L("QSO REC • OPGESLAGEN • ", "QSO REC • SAVED • ") + Path.GetFileName(path);
            if (userInitiated)
            {
                // Peak in dBFS, floored at -120 for silence: a peak of 0.5 gives 20·log10(0.5) =
                // -6.0 dBFS.
                double finalPeakDb = qsoRecFinalPeak > 0.0000001 ? 20.0 * Math.Log10(qsoRecFinalPeak) : -120.0;
                string levelText = "Peak " + (qsoRecFinalPeak * 100.0).ToString("0", CultureInfo.InvariantCulture) + "% / " + finalPeakDb.ToString("0.0", CultureInfo.InvariantCulture) + " dBFS" + (qsoRecNormalizeGainDb > 0.05 ? " • Auto Level +" + qsoRecNormalizeGainDb.ToString("0.0", CultureInfo.InvariantCulture) + " dB" : "") + " • clips " + qsoRecFinalClips.ToString(CultureInfo.InvariantCulture);
                // Duration is shown as whole minutes and seconds, so 75 s reads "01:15" and 3725 s
                // reads "62:05".
                MessageBox.Show(L("QSO-opname opgeslagen.\r\n\r\n", "QSO recording saved.\r\n\r\n") + Path.GetFileName(path) + "\r\n" + L("Map: ", "Folder: ") + Path.GetDirectoryName(path) + "\r\n" + L("Duur: ", "Duration: ") + ((int)duration.TotalMinutes).ToString("00", CultureInfo.InvariantCulture) + ":" + duration.Seconds.ToString("00", CultureInfo.InvariantCulture) + "\r\n" + levelText, "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        qsoRecStarted = DateTime.MinValue;
        qsoRecPath = "";
    }

    /// <summary>
    /// Writes a .txt sidecar with the WAV's base name as key=value lines, one per line, in UTF-8
    /// without a BOM. QsoMetaValue reads these keys back, so renaming a key breaks that lookup.
    /// </summary>
    void WriteQsoMetadata(string wavPath, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(wavPath)) return;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("SilverShadowQsoRecording=1");
        sb.AppendLine("SoftwareVersion=0.29.82");
        sb.AppendLine("File=" + Path.GetFileName(wavPath));
        // Left empty when no start time was recorded; otherwise the round-trip "O" format is used.
        sb.AppendLine("StartedLocal=" + (qsoRecStarted == DateTime.MinValue ? "" : qsoRecStarted.ToString("O", CultureInfo.InvariantCulture)));
        sb.AppendLine("StoppedLocal=" + DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
        sb.AppendLine("DurationSeconds=" + duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
        sb.AppendLine("StartFrequencyHz=" + qsoRecStartFreq.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("StartFrequencyMHz=" + (qsoRecStartFreq / 1000000.0).ToString("0.000000", CultureInfo.InvariantCulture));
        sb.AppendLine("StartMode=" + ModeName(qsoRecStartMode));
        // End values are read live at the moment of writing, while the start values come from the
        // fields captured in StartQsoRecording.
        sb.AppendLine("EndFrequencyHz=" + currentFreq.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("EndFrequencyMHz=" + (currentFreq / 1000000.0).ToString("0.000000", CultureInfo.InvariantCulture));
        sb.AppendLine("EndMode=" + ModeName(currentMode));
        sb.AppendLine("RadioModel=" + qsoRecStartModel);
        sb.AppendLine("AudioSource=" + qsoRecSource);
        sb.AppendLine("PreferredRecordingSource=" + (string.IsNullOrWhiteSpace(qsoRecordingDevice) ? "AUTO" : qsoRecordingDevice));
        sb.AppendLine("PreferredPlaybackOutput=" + (string.IsNullOrWhiteSpace(qsoPlaybackDevice) ? "WINDOWS_DEFAULT" : qsoPlaybackDevice));
        sb.AppendLine("AutoNormalize=" + (qsoAutoNormalize ? "YES" : "NO"));
        sb.AppendLine("NormalizeGainDb=" + qsoRecNormalizeGainDb.ToString("0.0", CultureInfo.InvariantCulture));
        sb.AppendLine("PeakPercent=" + (qsoRecFinalPeak * 100.0).ToString("0.0", CultureInfo.InvariantCulture));
        double peakDb = qsoRecFinalPeak > 0.0000001 ? 20.0 * Math.Log10(qsoRecFinalPeak) : -120.0;
        sb.AppendLine("PeakDbFS=" + peakDb.ToString("0.0", CultureInfo.InvariantCulture));
        sb.AppendLine("ClipCount=" + qsoRecFinalClips.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("SampleCount=" + qsoRecFinalSamples.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("SampleRate=" + qsoRecFinalSampleRate.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("Channels=" + qsoRecFinalChannels.ToString(CultureInfo.InvariantCulture));
        File.WriteAllText(Path.ChangeExtension(wavPath, ".txt"), sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Refreshes the REC button, the level meter, the tooltips and the diagnostics window from the
    /// recorder while recording and from the level monitor otherwise. It also brings the level
    /// monitor back whenever no recording is active.
    /// </summary>
    void UpdateQsoRecButton()
    {
        if (btnQsoRec == null) return;
        bool active = qsoRecorder != null && qsoRecorder.IsRecording;
        if (!active) EnsureQsoLevelMonitor();
        bool monitorActive = qsoLevelMonitor != null && qsoLevelMonitor.IsRunning;
        double rxLevel = active ? qsoRecorder.CurrentLevel : 0.0;
        double peak = active ? qsoRecorder.PeakLevel : 0.0;
        long clips = active ? qsoRecorder.ClipCount : 0;
        // While recording, the meter shows the recorder's level and always counts as having data;
        // otherwise it shows the monitor's level, or 0 with no data when the monitor is down.
        double displayLevel = active ? rxLevel : (monitorActive ? qsoLevelMonitor.CurrentLevel : 0.0);
        bool displayClip = active ? qsoRecorder.ClippingRecently : (monitorActive && qsoLevelMonitor.ClippingRecently);
        bool displayData = active ? true : monitorActive;
        double micLevel = CurrentMicAudioLevel();
        bool txAudioActive = IsAudioTxActive();
        if (qsoLevelMeter != null)
        {
            qsoLevelMeter.SetReadings(displayLevel, displayClip, displayData, micLevel, txAudioActive, active);
            short[] liveScope = active ? qsoRecorder.GetRecentSamples(768) : (monitorActive ? qsoLevelMonitor.GetRecentSamples(768) : new short[0]);
            // The scope falls back to 48000 Hz when no source runs, so the meter still gets a
            // nonzero rate alongside its empty sample array.
            int scopeRate = active ? qsoRecorder.SampleRate : (monitorActive ? qsoLevelMonitor.SampleRate : 48000);
            bool freshScope = active ? qsoRecorder.DataFresh : (monitorActive && qsoLevelMonitor.DataFresh);
            qsoLevelMeter.SetAudioSamples(liveScope, scopeRate, freshScope);
            qsoLevelMeter.SetTxIndicators(alcRaw, compMeterRaw, pwrRaw);
        }
        // Recording statistics go to the audio engine only while a recording is active.
        if (audioEngine != null) { if (active) audioEngine.UpdateRecordingMeter(rxLevel, peak, clips); }
        // Called from here so that the diagnostics window refreshes on the same pass as the
        // button.
        RefreshAudioDiagnostics();
        if (qsoRecToolTip != null && qsoLevelMeter != null)
        {
            string src = active ? qsoRecSource : (monitorActive ? qsoLevelMonitor.SourceName : (string.IsNullOrWhiteSpace(qsoRecordingDevice) ? "AUTO" : qsoRecordingDevice));
            qsoRecToolTip.SetToolTip(qsoLevelMeter, L(
                "Live RX AUDIO • klik voor Audio Scope\r\nBron: ",
                "Live RX AUDIO • click for Audio Scope\r\nSource: ") + src + "\r\nLevel: " + (displayLevel * 100.0).ToString("0", CultureInfo.InvariantCulture) + "% • Auto Level: " + (qsoAutoNormalize ? "ON" : "OFF") + (string.IsNullOrWhiteSpace(qsoLevelMonitorError) ? "" : "\r\n" + qsoLevelMonitorError));
        }

        if (active)
        {
            // Elapsed time is total minutes and seconds since the start, e.g. 125 s gives "02:05".
            // It shows zero if the start time was cleared.
            TimeSpan d = qsoRecStarted == DateTime.MinValue ? TimeSpan.Zero : DateTime.Now - qsoRecStarted;
            int hours = Math.Max(0, (int)d.TotalMinutes);
            string clock = hours.ToString("00", CultureInfo.InvariantCulture) + ":" + d.Seconds.ToString("00", CultureInfo.InvariantCulture);
            btnQsoRec.Text = "● REC\r\n" + clock;
            btnQsoRec.Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold);
            btnQsoRec.FlatAppearance.BorderSize = 2;
            btnQsoRec.FlatAppearance.BorderColor = Color.FromArgb(255, 52, 62);
            btnQsoRec.BackColor = Color.FromArgb(74, 10, 14);
            btnQsoRec.ForeColor = Color.White;
            if (qsoRecToolTip != null) qsoRecToolTip.SetToolTip(btnQsoRec, L(
                "QSO-opname actief • klik om te stoppen\r\nBron: ",
                "QSO recording active • click to stop\r\nSource: ") + qsoRecSource + "\r\nPeak: " + (peak * 100.0).ToString("0", CultureInfo.InvariantCulture) + "% • CLIP: " + clips.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            btnQsoRec.Text = "● REC";
            btnQsoRec.Font = new Font("Segoe UI Semibold", 10.0f, FontStyle.Bold);
            btnQsoRec.FlatAppearance.BorderSize = 1;
            btnQsoRec.FlatAppearance.BorderColor = Color.FromArgb(125, 48, 54);
            btnQsoRec.BackColor = Color.FromArgb(26, 12, 14);
            btnQsoRec.ForeColor = Color.FromArgb(235, 105, 110);
            if (qsoRecToolTip != null) qsoRecToolTip.SetToolTip(btnQsoRec, L("QSO opnemen • rechtsklik voor opnames/opslag", "Record QSO • right-click for recordings/storage"));
        }
        btnQsoRec.Invalidate();
    }


    /// <summary>
    /// Shows a modal picker for the recording input (input true) or the playback output. Index 0 is
    /// the AUTO or Windows-default entry and is stored as an empty string. A recording input cannot
    /// be changed while a recording runs.
    /// </summary>
    void ChooseQsoAudioDevice(bool input)
    {
        if (input && qsoRecorder != null && qsoRecorder.IsRecording)
        {
            MessageBox.Show(L("Stop eerst de QSO-opname voordat je de opnamebron wijzigt.", "Stop the QSO recording before changing the recording input."), "Silver Shadow • Audio Engine", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string[] names = input ? SilverShadowWaveRecorder.GetInputDeviceNames() : SilverShadowWavePlayer.GetOutputDeviceNames();
        Form dlg = new Form();
        dlg.Text = input ? L("Silver Shadow • Opnamebron", "Silver Shadow • Recording Input") : L("Silver Shadow • Afspeeluitgang", "Silver Shadow • Playback Output");
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.MaximizeBox = false;
        dlg.MinimizeBox = false;
        dlg.ClientSize = new Size(520, 150);
        dlg.BackColor = CBack;
        dlg.ForeColor = Color.FromArgb(220, 230, 232);
        try { dlg.Icon = this.Icon; } catch { }

        System.Windows.Forms.Label lbl = new System.Windows.Forms.Label();
        lbl.Text = input ? L("Kies de Windows-opnamebron voor QSO REC.", "Choose the Windows recording input for QSO REC.") : L("Kies waar QSO-opnames worden afgespeeld.", "Choose where QSO recordings are played.");
        lbl.SetBounds(18, 16, 480, 24);
        lbl.ForeColor = CMuted;
        dlg.Controls.Add(lbl);

        ComboBox cmb = new ComboBox();
        cmb.DropDownStyle = ComboBoxStyle.DropDownList;
        cmb.SetBounds(18, 46, 484, 28);
        string autoLabel = input ? L("AUTO • ICOM / USB AUDIO", "AUTO • ICOM / USB AUDIO") : L("WINDOWS STANDAARDUITGANG", "WINDOWS DEFAULT OUTPUT");
        cmb.Items.Add(autoLabel);
        foreach (string n in names) cmb.Items.Add(n);

        string current = input ? qsoRecordingDevice : qsoPlaybackDevice;
        cmb.SelectedIndex = 0;
        // Saved names are matched case-insensitively. If the saved device is no longer listed,
        // index 0 stays selected, so confirming with OK resets the choice to AUTO or default.
        if (!string.IsNullOrWhiteSpace(current))
        {
            for (int i = 1; i < cmb.Items.Count; i++)
            {
                if (string.Equals(cmb.Items[i].ToString(), current, StringComparison.OrdinalIgnoreCase)) { cmb.SelectedIndex = i; break; }
            }
        }
        dlg.Controls.Add(cmb);

        Button ok = new PillButton();
        ok.Text = "OK";
        ok.SetBounds(302, 98, 95, 34);
        ok.DialogResult = DialogResult.OK;
        dlg.Controls.Add(ok);

        Button cancel = new PillButton();
        cancel.Text = L("ANNULEREN", "CANCEL");
        cancel.SetBounds(407, 98, 95, 34);
        cancel.DialogResult = DialogResult.Cancel;
        dlg.Controls.Add(cancel);

        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;

        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            string selected = (cmb.SelectedIndex <= 0) ? "" : cmb.SelectedItem.ToString();
            // A new input stops the level monitor and clears its retry time and error, so the next
            // button update reopens it on the chosen input.
            if (input) { qsoRecordingDevice = selected; StopQsoLevelMonitor(); qsoLevelMonitorNextRetryUtc = DateTime.MinValue; qsoLevelMonitorError = ""; }
            else qsoPlaybackDevice = selected;
            // The audio engine receives both preferences before they are saved, so it matches what
            // is stored.
            if (audioEngine != null) audioEngine.SetAudioDevicePreferences(qsoRecordingDevice, qsoPlaybackDevice);
            SaveSettings();
            statusText = input ? (L("QSO OPNAMEBRON • ", "QSO RECORDING INPUT • ") + (string.IsNullOrWhiteSpace(selected) ? "AUTO" : selected)) : (L("QSO AFSPEELUITGANG • ", "QSO PLAYBACK OUTPUT • ") + (string.IsNullOrWhiteSpace(selected) ? "WINDOWS DEFAULT" : selected));
        }
        dlg.Dispose();
    }

    void OpenQsoFolder()
    {
        try
        {
            string folder = GetQsoRecordingFolder();
            // The folder path is quoted so that paths with spaces reach Explorer as a single
            // argument.
            Process.Start("explorer.exe", "\"" + folder + "\"");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Sets the recordings folder, blocked while a recording runs. The folder is created before it
    /// is saved, and a failure leaves the previous setting in place.
    /// </summary>
    void ChooseQsoFolder()
    {
        if (qsoRecorder != null && qsoRecorder.IsRecording)
        {
            MessageBox.Show(L("Stop eerst de actieve QSO-opname.", "Stop the active QSO recording first."), "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
        {
            dlg.Description = L("Kies de map voor Silver Shadow QSO-opnames. Dit mag ook een SD-kaart of USB-schijf zijn.", "Choose the folder for Silver Shadow QSO recordings. This may also be an SD card or USB drive.");
            // A failure to resolve the current folder only leaves the dialog without a starting
            // path.
            try { dlg.SelectedPath = GetQsoRecordingFolder(); } catch { }
            if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                try
                {
                    Directory.CreateDirectory(dlg.SelectedPath);
                    qsoRecordingFolder = dlg.SelectedPath;
                    SaveSettings();
                    statusText = L("QSO OPNAMEMAP • ", "QSO RECORDINGS FOLDER • ") + qsoRecordingFolder;
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Silver Shadow • QSO Recorder", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }

    /// <summary>
    /// Looks up a key in the WAV's sidecar .txt and returns the trimmed text after the first line
    /// starting with "key=", matched case-insensitively. It returns "" when the file or key is
    /// missing or reading fails.
    /// </summary>
    static string QsoMetaValue(string wavPath, string key)
    {
        try
        {
            string txt = Path.ChangeExtension(wavPath, ".txt");
            if (!File.Exists(txt)) return "";
            string prefix = key + "=";
            string[] lines = File.ReadAllLines(txt);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return lines[i].Substring(prefix.Length).Trim();
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Formats the sidecar's DurationSeconds as mm:ss, rounded to whole seconds with negatives
    /// clamped to zero: 75.4 gives "01:15" and 3600 gives "60:00". It returns "--:--" when the
    /// value is missing or does not parse.
    /// </summary>
    static string QsoDurationText(string wavPath)
    {
        string v = QsoMetaValue(wavPath, "DurationSeconds");
        double d;
        if (!Double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return "--:--";
        int total = Math.Max(0, (int)Math.Round(d));
        int m = total / 60;
        int s = total % 60;
        return m.ToString("00", CultureInfo.InvariantCulture) + ":" + s.ToString("00", CultureInfo.InvariantCulture);
    }

}
