/*
 * Shifts the pitch and formants of a mono voice stream, then runs it through a chain of small
 * effects, one double sample per call. SilverShadowVoiceTransform keeps a ring buffer of past
 * input and reads it back through two crossfaded grains to change pitch. It then passes the result
 * through three peaking filters to move the formants. SilverShadowRackSettings holds six effect
 * slots, builds named presets and saves or loads them as an eight-line text file.
 * SilverShadowFxRackDsp takes those settings and runs one Stage per slot in series. Both
 * processors expect Configure before Process, and calling Configure again with unchanged values
 * keeps all running state.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Globalization;
using System.IO.Compression;

/// <summary>
/// Reads stored input at ratio speed through two Hann-windowed grains that overlap by half a grain,
/// so their weights add up to one at every sample.
/// </summary>
public sealed class SilverShadowVoiceTransform
{
    private readonly PeakEq f1 = new PeakEq(), f2 = new PeakEq(), f3 = new PeakEq();
    private readonly int rate;
    private readonly double[] history;
    /// <summary>
    /// length is the grain size in samples, and hop is half of it. baseDelay is how far behind the
    /// write head a new grain starts, and mask wraps indexes into history.
    /// </summary>
    private readonly int length, mask, baseDelay, hop;
    /// <summary>
    /// written counts every sample stored so far; it is both the write position and the limit Read
    /// checks against.
    /// </summary>
    private long written;
    private double ratio = 1, wet = 1;
    /// <summary>
    /// int.MinValue and -1 mean Configure has not run yet; until it does, Process passes input
    /// straight through.
    /// </summary>
    private int lastPitch = int.MinValue, lastFormant = int.MinValue, lastMode = -1;
    private bool grainsReady;
    private int ageA, ageB;
    private long startA, startB;
    public int LatencySamples { get { return baseDelay + hop; } }

    public SilverShadowVoiceTransform(int sampleRate)
    {
        if (sampleRate < 16000 || sampleRate > 96000) throw new ArgumentOutOfRangeException("sampleRate");
        rate = sampleRate;
        // Grains are about 45 ms, at least 320 samples, and forced even so that hop divides
        // exactly: at 48000 Hz length is 2160, hop 1080, baseDelay 4320 and LatencySamples 5400.
        length = Math.Max(320, (int)Math.Round(rate * 0.045));
        if ((length & 1) != 0) length++;
        hop = length / 2;
        // A grain drifts toward the write head by age*(ratio-1), which stays under half a grain at
        // the +7 semitone limit, so a two-grain start delay keeps its reads behind what has been
        // written.
        baseDelay = length * 2;
        // The size is a power of two so that masking with 32767 replaces a modulo.
        history = new double[32768];
        mask = history.Length - 1;
    }

    public void Configure(int pitchSemitones, int formantSemitones, int voiceMode)
    {
        // Both values are clamped before the comparison, so a request that clamps to the current
        // values changes nothing.
        pitchSemitones = Math.Max(-7, Math.Min(7, pitchSemitones));
        formantSemitones = Math.Max(-6, Math.Min(6, formantSemitones));
        if (pitchSemitones == lastPitch && formantSemitones == lastFormant && voiceMode == lastMode) return;
        bool pitchChanged = pitchSemitones != lastPitch;
        lastPitch = pitchSemitones; lastFormant = formantSemitones; lastMode = voiceMode;
        // +7 semitones gives a ratio of 2^(7/12) ≈ 1.498, so grains read about 1.5 input samples
        // per output sample; −7 gives about 0.667.
        ratio = Math.Pow(2.0, pitchSemitones / 12.0);
        double fr = Math.Pow(2.0, formantSemitones / 12.0);
        bool nh = voiceMode == 1 || voiceMode == 2 || voiceMode == 4;
        bool cb = voiceMode == 3;
        // The three bands sit at 440, 1510 and 2580 Hz times the formant ratio; +6 semitones (fr ≈
        // 1.414) moves them to about 622, 2135 and 3649 Hz. Modes 1, 2 and 4 boost all three
        // bands, mode 3 boosts the lowest and cuts the upper two, and any other mode gives a 0.5
        // dB lift.
        f1.Set(rate, 440.0 * fr, 1.0, nh ? 1.8 : cb ? 2.6 : 0.5);
        f2.Set(rate, 1510.0 * fr, 1.1, nh ? 3.8 : cb ? -2.4 : 0.5);
        f3.Set(rate, 2580.0 * fr, 0.9, nh ? 2.4 : cb ? -3.0 : 0.5);
        wet = nh ? 0.86 : cb ? 0.84 : 0.92;
        // A pitch change restarts both grains at the current write position; the history is kept,
        // so once enough samples exist the restart happens on the next Process call without a gap
        // of silence.
        if (pitchChanged) grainsReady = false;
        f1.Reset(); f2.Reset(); f3.Reset();
    }

    /// <summary>
    /// Clears the history and the write count, so Process outputs silence again until baseDelay +
    /// length + 2 samples have arrived.
    /// </summary>
    public void Reset()
    {
        Array.Clear(history, 0, history.Length);
        written = 0L;
        grainsReady = false;
        f1.Reset(); f2.Reset(); f3.Reset();
    }

    private double Read(double position)
    {
        long floor = (long)Math.Floor(position);
        double fraction = position - floor;
        // Interpolates linearly between the two samples around a fractional position, e.g. 100.25
        // gives history[100] plus a quarter of the step to history[101]. Positions before the
        // first sample, at or past the newest sample, or already overwritten read as 0.
        if (floor < 0 || floor + 1 >= written || written - floor >= history.Length) return 0.0;
        double a = history[(int)(floor & mask)];
        double b = history[(int)((floor + 1) & mask)];
        return a + (b - a) * fraction;
    }

    /// <summary>
    /// Chooses where a restarting grain begins so that it matches what the other grain is about to
    /// play. It scans 205 offsets from −510 to +510 in steps of 5 around written − baseDelay. For
    /// each offset it compares 20 points, 24 samples apart, of both paths stepping at ratio.
    /// </summary>
    private long AlignedStart(long otherStart, int otherAge)
    {
        long target = written - baseDelay;
        double best = -2.0; int bestOffset = 0;
        for (int offset = -510; offset <= 510; offset += 5)
        {
            double c = 0.0, x = 0.0, y = 0.0;
            for (int i = 0; i < 480; i += 24)
            {
                double other = Read(otherStart + (otherAge + i) * ratio);
                double current = Read(target + offset + i * ratio);
                c += other * current; x += other * other; y += current * current;
            }
            // Normalised correlation lies between −1 and 1, so the initial −2 is beaten by the
            // first candidate. The tiny per-sample penalty breaks ties toward 0, so on silence (c
            // = 0) offset 0 wins.
            double score = c / Math.Sqrt(Math.Max(1e-10, x * y)) - 0.000001 * Math.Abs(offset);
            if (score > best) { best = score; bestOffset = offset; }
        }
        return target + bestOffset;
    }

    public double Process(double input)
    {
        // Input is stored before any early return, so the history is complete when settings later
        // leave the neutral path.
        history[(int)(written & mask)] = input;
        written++;
        // Early return for unity settings: avoids degradation from PeakEq filters and keeps
        // latency zero when transforms are neutral.
        if (lastPitch == 0 && lastFormant == 0) return input;
        // Not configured yet.
        if (lastPitch == int.MinValue)
        {
            return input;
        }

        if (!grainsReady)
        {
            // Outputs silence until baseDelay + length + 2 samples are buffered, which is 6482
            // samples at 48000 Hz.
            if (written < baseDelay + length + 2) return 0.0;
            // Grain B starts half a grain later in its window. At this point a = 0 and b = 1, and
            // the two weights keep summing to 1 because both ages wrap at length.
            ageA = 0; ageB = hop;
            startA = written - baseDelay; startB = written - baseDelay - hop; grainsReady = true;
        }

        double a = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * ageA / length);
        double b = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * ageB / length);
        double transformed = Read(startA + ageA * ratio) * a + Read(startB + ageB * ratio) * b;
        ageA++; ageB++;
        // Correlation lookup is expensive, so a grain is realigned only when it restarts.
        if (ageA >= length) { ageA = 0; startA = AlignedStart(startB, ageB); }
        // Each restarting grain aligns against the other grain's current start and age; B, checked
        // after A, sees A's new values.
        if (ageB >= length) { ageB = 0; startB = AlignedStart(startA, ageA); }

        // With pitch-only settings the filters are skipped entirely.
        if (lastFormant != 0)
        {
            double shaped = f3.Run(f2.Run(f1.Run(transformed)));
            // With wet at 0.86 the output is 14% unfiltered grain signal plus 86% filtered.
            transformed = transformed * (1.0 - wet) + shaped * wet;
        }
        return transformed * 0.90;
    }

    /// <summary>
    /// Peaking biquad that boosts or cuts db decibels around frequency, with the width set by q,
    /// run in transposed direct form II with state z1 and z2.
    /// </summary>
    private sealed class PeakEq
    {
        private double b0 = 1.0, b1, b2, a1, a2, z1, z2;
        public void Set(int rate, double frequency, double q, double db)
        {
            frequency = Math.Max(60.0, Math.Min(rate * 0.44, frequency));
            q = Math.Max(0.3, q);
            // A is the square root of the linear peak gain: +3.8 dB gives A ≈ 1.245 and a peak
            // gain of about 1.55.
            double A = Math.Pow(10.0, db / 40.0);
            double w = 2.0 * Math.PI * frequency / rate;
            double c = Math.Cos(w), s = Math.Sin(w);
            double alpha = s / (2.0 * q);
            double a0 = 1.0 + alpha / A;
            b0 = (1.0 + alpha * A) / a0; b1 = (-2.0 * c) / a0; b2 = (1.0 - alpha * A) / a0;
            a1 = (-2.0 * c) / a0; a2 = (1.0 - alpha / A) / a0;
        }
        /// <summary>
        /// Each call consumes one sample and updates z1 and z2, so one instance must see one
        /// continuous stream.
        /// </summary>
        public double Run(double x) { double y = b0 * x + z1; z1 = b1 * x - a1 * y + z2; z2 = b2 * x - a2 * y; return y; }
        public void Reset() { z1 = 0.0; z2 = 0.0; }
    }
}

public sealed class SilverShadowRackSlot
{
    /// <summary>
    /// Effect indexes SilverShadowRackSettings.Effects, and Mix and Amount are percentages that
    /// Load checks and the DSP clamps to 0–100.
    /// </summary>
    public int Effect, Mix, Amount;
    public bool Enabled;
    public SilverShadowRackSlot Clone() { return new SilverShadowRackSlot { Effect = Effect, Enabled = Enabled, Mix = Mix, Amount = Amount }; }
}

public sealed class SilverShadowRackSettings
{
    public const int SlotCount = 6;
    public bool Enabled;
    public SilverShadowRackSlot[] Slots = new SilverShadowRackSlot[SlotCount];
    /// <summary>
    /// Stage.Process dispatches on these positions, and index 0 means no effect; CreatePreset
    /// recognises the Presets names.
    /// </summary>
    public static readonly string[] Effects = new string[] { "Uit", "Broadcast filter", "Telefoon / AM", "Double Voice", "Chorus", "Flanger", "Tremolo", "Warm distortion", "Bitcrusher", "Ringmod", "Auto filter" };
    public static readonly string[] Presets = new string[] { "Leeg / Bypass", "Broadcast Warmth", "Shadow Doubler", "Vintage AM", "Alien Signal", "Lo-Fi Radio", "Tremolo Voice", "Manual / Custom" };
    public SilverShadowRackSettings()
    {
        for (int i = 0; i < SlotCount; i++) Slots[i] = new SilverShadowRackSlot { Effect = 0, Enabled = false, Mix = 35, Amount = 50 };
    }
    public SilverShadowRackSettings Clone()
    {
        // Deep copy: each slot is cloned, so editing the copy leaves the original untouched.
        SilverShadowRackSettings result = new SilverShadowRackSettings { Enabled = Enabled };
        for (int i = 0; i < SlotCount; i++) result.Slots[i] = Slots[i].Clone();
        return result;
    }
    private static void Assign(SilverShadowRackSettings s, int slot, int fx, int mix, int amount) { s.Slots[slot].Effect = fx; s.Slots[slot].Mix = mix; s.Slots[slot].Amount = amount; s.Slots[slot].Enabled = true; }
    /// <summary>
    /// "Leeg / Bypass" and "Manual / Custom" return the disabled default, while an unknown name
    /// returns an enabled rack with all slots off. "Vintage AM" fills slots 0–2 with Telefoon / AM
    /// at mix 93, Warm distortion at mix 42 and Bitcrusher at mix 14.
    /// </summary>
    public static SilverShadowRackSettings CreatePreset(string name)
    {
        SilverShadowRackSettings s = new SilverShadowRackSettings();
        if (name == "Leeg / Bypass" || name == "Manual / Custom") return s;
        s.Enabled = true;
        if (name == "Broadcast Warmth") { Assign(s, 0, 1, 67, 55); Assign(s, 1, 7, 24, 20); }
        else if (name == "Shadow Doubler") { Assign(s, 0, 3, 42, 45); Assign(s, 1, 4, 28, 27); }
        else if (name == "Vintage AM") { Assign(s, 0, 2, 93, 58); Assign(s, 1, 7, 42, 44); Assign(s, 2, 8, 14, 20); }
        else if (name == "Alien Signal") { Assign(s, 0, 9, 45, 66); Assign(s, 1, 4, 37, 66); Assign(s, 2, 6, 19, 34); }
        else if (name == "Lo-Fi Radio") { Assign(s, 0, 2, 85, 48); Assign(s, 1, 8, 52, 82); }
        else if (name == "Tremolo Voice") { Assign(s, 0, 6, 70, 38); Assign(s, 1, 7, 25, 22); }
        return s;
    }
    public static string LastUsedFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SilverShadow", "VoiceStudioPresets", "LastUsed.ssfx"); } }
    public static string PresetFolder { get { return Path.GetDirectoryName(LastUsedFile); } }
    public void Save(string path)
    {
        // Creates the folder first, overwrites any existing file and writes UTF-8 without a byte
        // order mark.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        using (StreamWriter w = new StreamWriter(path, false, new UTF8Encoding(false)))
        {
            w.WriteLine("SILVERSHADOW_FXRACK_V1");
            w.WriteLine(Enabled ? "1" : "0");
            // Writes one line per slot as effect|enabled|mix|amount with invariant digits, e.g.
            // "3|1|42|45", giving eight lines in all, the exact count Load requires.
            for (int i = 0; i < SlotCount; i++) { SilverShadowRackSlot sl = Slots[i]; w.WriteLine(sl.Effect.ToString(CultureInfo.InvariantCulture) + "|" + (sl.Enabled ? "1" : "0") + "|" + sl.Mix.ToString(CultureInfo.InvariantCulture) + "|" + sl.Amount.ToString(CultureInfo.InvariantCulture)); }
        }
    }
    public static SilverShadowRackSettings Load(string path)
    {
        FileInfo info = new FileInfo(path);
        // Files over 4096 bytes are rejected before reading, and a missing file makes
        // FileInfo.Length throw.
        if (info.Length > 4096) throw new InvalidDataException("Preset is te groot.");
        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        if (lines.Length != 8 || lines[0] != "SILVERSHADOW_FXRACK_V1") throw new InvalidDataException("Ongeldig Silver Shadow FX Rack presetbestand.");
        if (lines[1] != "0" && lines[1] != "1") throw new InvalidDataException("Ongeldige globale FX-status.");
        SilverShadowRackSettings s = new SilverShadowRackSettings(); s.Enabled = lines[1] == "1";
        for (int i = 0; i < SlotCount; i++)
        {
            string[] p = lines[2 + i].Split('|'); int fx, mix, amount;
            // Each slot line needs four fields: an effect within the Effects range, a 0 or 1 flag,
            // and mix and amount in 0–100. The first bad slot, numbered from 1, aborts the whole
            // load.
            if (p.Length != 4 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out fx) || (p[1] != "0" && p[1] != "1") || !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out mix) || !int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) || fx < 0 || fx >= Effects.Length || mix < 0 || mix > 100 || amount < 0 || amount > 100) throw new InvalidDataException("Ongeldige effectinstelling op positie " + (i + 1) + ".");
            s.Slots[i].Effect = fx; s.Slots[i].Enabled = p[1] == "1"; s.Slots[i].Mix = mix; s.Slots[i].Amount = amount;
        }
        return s;
    }
}

public sealed class SilverShadowFxRackDsp
{
    /// <summary>
    /// Holds one slot's settings and state that several effects share, such as Phase and Low1, so
    /// Configure resets a stage whenever its effect changes.
    /// </summary>
    private sealed class Stage
    {
        public int Effect, Amount, Mix;
        public bool Enabled;
        public readonly double[] Buffer = new double[32768];
        public int Index;
        public int HoldCount;
        public double HoldValue, Phase, Low1, Low2, PrevIn, PrevOut, Envelope, Feedback;
        public void Reset() { Array.Clear(Buffer, 0, Buffer.Length); Index = HoldCount = 0; HoldValue = Phase = Low1 = Low2 = PrevIn = PrevOut = Envelope = Feedback = 0; }
        /// <summary>
        /// Reads delay samples behind the write index with linear interpolation, wrapping negative
        /// positions into the ring: Index 10 and delay 20.5 give position 32757.5.
        /// </summary>
        private double Tap(double delay) { double p = Index - delay; while (p < 0) p += Buffer.Length; int i = (int)p & 32767, n = (i + 1) & 32767; double f = p - Math.Floor(p); return Buffer[i] + (Buffer[n] - Buffer[i]) * f; }
        private void Write(double value) { Buffer[Index] = value; Index = (Index + 1) & 32767; }
        public double Process(double x, int rate)
        {
            // A disabled slot, effect 0 or zero mix returns the input without touching state.
            if (!Enabled || Effect == 0 || Mix <= 0) return x;
            double y = x, amount = Amount / 100.0;
            if (Effect == 1 || Effect == 2)
            {
                // Applies a one-pole high-pass followed by two one-pole low-passes. As amount
                // rises, effect 2 narrows the band from 270–3100 Hz to 550–2150 Hz and effect 1
                // from 70–4300 Hz to 160–2600 Hz; an amount of 55 gives about 120 Hz and 3365 Hz.
                double hpf = Effect == 2 ? 270.0 + amount * 280.0 : 70.0 + amount * 90.0;
                double lpf = Effect == 2 ? 3100.0 - amount * 950.0 : 4300.0 - amount * 1700.0;
                double a = Math.Exp(-2.0 * Math.PI * hpf / rate);
                double ignored = a * (PrevOut + x - PrevIn); PrevIn = x; PrevOut = ignored;
                double c = 1.0 - Math.Exp(-2.0 * Math.PI * lpf / rate); Low1 += c * (ignored - Low1); Low2 += c * (Low1 - Low2); y = Low2;
            }
            else if (Effect == 3 || Effect == 4 || Effect == 5)
            {
                double delayMs; double depth; double rateHz;
                // delayMs and depth are rate times seconds, i.e. samples: at 48000 Hz, effect 3 at
                // amount 45 delays 0.02925 s, or 1404 samples.
                if (Effect == 3) { delayMs = rate * (0.018 + amount * 0.025); depth = rate * 0.0015; rateHz = 0.23; }
                else if (Effect == 4) { delayMs = rate * (0.014 + amount * 0.008); depth = rate * (0.002 + amount * 0.003); rateHz = 0.4 + amount * 2.0; }
                else { delayMs = rate * 0.005; depth = rate * (0.001 + amount * 0.0025); rateHz = 0.13 + amount * 1.1; }
                // Phase wraps with a single subtraction, which is enough because each step is far
                // below 2π.
                Phase += 2.0 * Math.PI * rateHz / rate; if (Phase > Math.PI * 2.0) Phase -= Math.PI * 2.0;
                double voice = Tap(delayMs + depth * Math.Sin(Phase));
                y = (Effect == 5) ? 0.66 * x + 0.42 * voice : 0.66 * x + 0.65 * voice;
                // The flanger writes back the input plus its delayed signal, clamped to ±0.3, as
                // feedback; effects 3 and 4 store the plain input.
                Write(Effect == 5 ? x + Math.Max(-0.3, Math.Min(0.3, voice * 0.22)) : x);
            }
            else if (Effect == 6) { Phase += 2.0 * Math.PI * (1.0 + amount * 13.0) / rate; if (Phase > Math.PI * 2.0) Phase -= Math.PI * 2.0; y = x * (0.38 + 0.62 * (0.5 + 0.5 * Math.Sin(Phase))); }
            else if (Effect == 7) { double drive = 1.0 + amount * 9.0; y = Math.Tanh(x * drive) / Math.Tanh(drive); }
            else if (Effect == 8) { int hold = 1 + (int)(amount * 22.0); int bits = Math.Max(4, 15 - (int)(amount * 11.0)); if (HoldCount <= 0) { int levels = 1 << bits; HoldValue = Math.Round(Math.Max(-1.0, Math.Min(1.0, x)) * levels) / levels; HoldCount = hold; } HoldCount -= 1; y = HoldValue; }
            else if (Effect == 9) { Phase += 2.0 * Math.PI * (15.0 + amount * 195.0) / rate; if (Phase > Math.PI * 2.0) Phase -= Math.PI * 2.0; y = x * Math.Sin(Phase); }
            else if (Effect == 10) { Envelope += 0.0025 * (Math.Abs(x) - Envelope); double cutoff = 320.0 + Math.Min(1.0, Envelope * 8.0) * (600.0 + amount * 2500.0); double a = 1.0 - Math.Exp(-2.0 * Math.PI * cutoff / rate); Low1 += a * (x - Low1); y = Low1; }
            double mixAmount = Mix / 100.0; double output = x * (1.0 - mixAmount) + y * mixAmount;
            // A NaN or infinite result resets this stage and outputs silence for that sample; a
            // finite output is clamped to ±4 before the next stage.
            if (double.IsNaN(output) || double.IsInfinity(output)) { Reset(); return 0.0; }
            return Math.Max(-4.0, Math.Min(4.0, output));
        }
    }
    /// <summary>
    /// dirty records that Process has run since the last Clear, which lets Clear skip resetting six
    /// large buffers.
    /// </summary>
    private readonly int rate; private bool enabled; private bool dirty; private readonly Stage[] stages = new Stage[SilverShadowRackSettings.SlotCount];
    public SilverShadowFxRackDsp(int sampleRate) { if (sampleRate < 8000 || sampleRate > 192000) throw new ArgumentOutOfRangeException("sampleRate"); rate = sampleRate; for (int i = 0; i < stages.Length; i++) stages[i] = new Stage(); }
    public void Configure(SilverShadowRackSettings settings)
    {
        // A null argument disables the rack but keeps its state.
        if (settings == null) { enabled = false; return; }
        // Preserve tap/oscillator state between blocks; resetting on every call would effectively
        // disable delay/chorus/tremolo effects by constantly clearing their buffers.
        if (enabled && !settings.Enabled) Clear();
        enabled = settings.Enabled;
        // Requires SlotCount non-null slots. A stage resets only when its effect changes or its
        // slot is switched off, so changing mix or amount leaves delay lines and phase running.
        for (int i = 0; i < stages.Length; i++) { SilverShadowRackSlot sl = settings.Slots[i]; Stage st = stages[i]; int fx = Math.Max(0, Math.Min(SilverShadowRackSettings.Effects.Length - 1, sl.Effect)); if (st.Effect != fx || (st.Enabled && !sl.Enabled)) st.Reset(); st.Effect = fx; st.Enabled = sl.Enabled; st.Mix = Math.Max(0, Math.Min(100, sl.Mix)); st.Amount = Math.Max(0, Math.Min(100, sl.Amount)); }
    }
    public void Clear() { if (!dirty) return; for (int i = 0; i < stages.Length; i++) stages[i].Reset(); dirty = false; }
    /// <summary>
    /// Stages run in slot order, each feeding the next; a disabled rack returns the sample
    /// untouched and leaves dirty unchanged.
    /// </summary>
    public double Process(double sample) { if (!enabled) return sample; dirty = true; for (int i = 0; i < stages.Length; i++) sample = stages[i].Process(sample, rate); return sample; }
}
