/*
 * Tracks audio state for voice-memory playback, recording and auto-roger settings behind one lock,
 * and hands out copies of that state. SilverShadowAudioSnapshot serves both as the engine's live
 * state and as the copy that Snapshot returns. TryBeginVoice claims voice playback and returns a
 * generation number, and EndVoice releases it with that same number; Reset makes any outstanding
 * number useless. Recording runs from BeginRecording, through UpdateRecordingMeter calls, to
 * EndRecording. Log messages are sent after the lock is released, and exceptions from the logger
 * are swallowed.
 */
using System;
using System.Globalization;
using System.IO;

public sealed class SilverShadowAudioSnapshot
{
    public bool RecordingActive;
    public string RecordingPath = "";
    public string RecordingSource = "";
    public DateTime RecordingStartedUtc = DateTime.MinValue;
    public double RecordingLevel;
    public double RecordingPeak;
    public long RecordingClipCount;
    public string PreferredRecordingSource = "";
    public string PreferredPlaybackOutput = "";
    public bool VoiceBusy;
    public int VoiceTone;
    public bool VoiceAutoRequest;
    public long VoiceGeneration;
    public DateTime VoiceStartedUtc = DateTime.MinValue;
    public bool AutoRogerEnabled;
    public int AutoRogerTone = 1;
    public int AutoRogerDelayMs;
    public DateTime LastStateChangeUtc = DateTime.MinValue;
}

public sealed class SilverShadowAudioEngine
{
    private readonly object sync = new object();
    private readonly SilverShadowAudioSnapshot state = new SilverShadowAudioSnapshot();
    private readonly Action<string> log;
    /// <summary>
    /// TryBeginVoice and Reset share this counter and each bumps it, so every voice run and every
    /// reset gets a distinct number.
    /// </summary>
    private long generation;

    public SilverShadowAudioEngine(Action<string> log)
    {
        this.log = log;
    }

    public bool TryBeginVoice(int tone, bool autoRequest, out long voiceGeneration)
    {
        voiceGeneration = 0;
        // Tones are limited to 1..8, and input outside that range fails without touching state or
        // the counter.
        if (tone < 1 || tone > 8) return false;
        lock (sync)
        {
            // Only one voice run is allowed at a time, so a second call while busy returns false
            // and leaves voiceGeneration at 0.
            if (state.VoiceBusy) return false;
            voiceGeneration = ++generation;
            state.VoiceBusy = true;
            state.VoiceTone = tone;
            state.VoiceAutoRequest = autoRequest;
            state.VoiceGeneration = voiceGeneration;
            state.VoiceStartedUtc = DateTime.UtcNow;
            state.LastStateChangeUtc = state.VoiceStartedUtc;
        }
        SafeLog("VOICE BEGIN #" + voiceGeneration.ToString(CultureInfo.InvariantCulture) + " T" + tone.ToString(CultureInfo.InvariantCulture) + (autoRequest ? " AUTO" : " MANUAL"));
        return true;
    }

    public void EndVoice(long voiceGeneration, bool confirmed)
    {
        bool changed = false;
        lock (sync)
        {
            // The generation check makes late or duplicate calls harmless. If begin returned 1 and
            // Reset then ran, EndVoice(1) finds VoiceBusy false and does nothing, and the next run
            // gets 3, so the old number never matches it.
            if (state.VoiceBusy && state.VoiceGeneration == voiceGeneration)
            {
                state.VoiceBusy = false;
                state.VoiceTone = 0;
                state.VoiceAutoRequest = false;
                state.VoiceStartedUtc = DateTime.MinValue;
                state.LastStateChangeUtc = DateTime.UtcNow;
                changed = true;
            }
        }
        if (changed) SafeLog("VOICE END #" + voiceGeneration.ToString(CultureInfo.InvariantCulture) + (confirmed ? " CONFIRMED" : " UNCONFIRMED"));
    }

    public void BeginRecording(string path, string source)
    {
        lock (sync)
        {
            // Calling this while already recording just overwrites the path and source and zeroes
            // the meters.
            state.RecordingActive = true;
            state.RecordingPath = path ?? "";
            state.RecordingSource = source ?? "";
            state.RecordingStartedUtc = DateTime.UtcNow;
            state.RecordingLevel = 0;
            state.RecordingPeak = 0;
            state.RecordingClipCount = 0;
            state.LastStateChangeUtc = state.RecordingStartedUtc;
        }
        SafeLog("REC BEGIN " + Path.GetFileName(path ?? ""));
    }

    public void UpdateRecordingMeter(double level, double peak, long clipCount)
    {
        lock (sync)
        {
            // Level is clamped to 0..1. Peak is the highest value held since BeginRecording, so
            // peaks of 1.4 and then 0.3 leave 1.0. A negative clip count becomes 0. There is no
            // check that a recording is active.
            state.RecordingLevel = Math.Max(0, Math.Min(1.0, level));
            state.RecordingPeak = Math.Max(state.RecordingPeak, Math.Max(0, Math.Min(1.0, peak)));
            state.RecordingClipCount = Math.Max(0, clipCount);
        }
    }

    public void SetAudioDevicePreferences(string recordingSource, string playbackOutput)
    {
        lock (sync) { state.PreferredRecordingSource = recordingSource ?? ""; state.PreferredPlaybackOutput = playbackOutput ?? ""; }
    }

    public void EndRecording()
    {
        string name = "";
        lock (sync)
        {
            // The file name is captured before the path is cleared so the log can show it. The
            // meter values are left as they were.
            name = Path.GetFileName(state.RecordingPath ?? "");
            state.RecordingActive = false;
            state.RecordingPath = "";
            state.RecordingSource = "";
            state.RecordingStartedUtc = DateTime.MinValue;
            state.LastStateChangeUtc = DateTime.UtcNow;
        }
        SafeLog("REC END " + name);
    }

    public void ConfigureAutoRoger(bool enabled, int tone, int delayMs)
    {
        lock (sync)
        {
            state.AutoRogerEnabled = enabled;
            // Tone is clamped to 1..8 and delay to 0..5000 ms, so a delay of 7000 becomes 5000 and
            // a tone of 0 becomes 1.
            state.AutoRogerTone = Math.Max(1, Math.Min(8, tone));
            state.AutoRogerDelayMs = Math.Max(0, Math.Min(5000, delayMs));
            state.LastStateChangeUtc = DateTime.UtcNow;
        }
    }

    public void Reset()
    {
        lock (sync)
        {
            // Storing the bumped counter as VoiceGeneration means no number that TryBeginVoice
            // returned earlier can match again. Recording state, device preferences and the
            // auto-roger tone and delay are left as they are; only auto-roger itself is switched
            // off.
            generation++;
            state.VoiceBusy = false;
            state.VoiceTone = 0;
            state.VoiceAutoRequest = false;
            state.VoiceGeneration = generation;
            state.VoiceStartedUtc = DateTime.MinValue;
            state.AutoRogerEnabled = false;
            state.LastStateChangeUtc = DateTime.UtcNow;
        }
        SafeLog("RESET");
    }

    public bool VoiceBusy
    {
        get { lock (sync) { return state.VoiceBusy; } }
    }

    public SilverShadowAudioSnapshot Snapshot()
    {
        lock (sync)
        {
            // Every field is copied under the lock, so the caller sees one consistent state that
            // later changes do not alter.
            return new SilverShadowAudioSnapshot {
                RecordingActive = state.RecordingActive,
                RecordingPath = state.RecordingPath,
                RecordingSource = state.RecordingSource,
                RecordingStartedUtc = state.RecordingStartedUtc,
                RecordingLevel = state.RecordingLevel,
                RecordingPeak = state.RecordingPeak,
                RecordingClipCount = state.RecordingClipCount,
                PreferredRecordingSource = state.PreferredRecordingSource,
                PreferredPlaybackOutput = state.PreferredPlaybackOutput,
                VoiceBusy = state.VoiceBusy,
                VoiceTone = state.VoiceTone,
                VoiceAutoRequest = state.VoiceAutoRequest,
                VoiceGeneration = state.VoiceGeneration,
                VoiceStartedUtc = state.VoiceStartedUtc,
                AutoRogerEnabled = state.AutoRogerEnabled,
                AutoRogerTone = state.AutoRogerTone,
                AutoRogerDelayMs = state.AutoRogerDelayMs,
                LastStateChangeUtc = state.LastStateChangeUtc
            };
        }
    }

    private void SafeLog(string text)
    {
        // A failing log callback cannot interrupt a state change.
        try { if (log != null) log(text); } catch { }
    }
}
