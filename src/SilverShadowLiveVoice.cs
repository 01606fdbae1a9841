/*
 * Captures live microphone audio through the Windows waveIn API, runs each 20 ms block through a
 * per-sample effects chain, and plays the result on a chosen waveOut device. The waveIn callback
 * copies each filled block into a locked queue, downmixing stereo to mono if needed, and signals a
 * worker thread. The worker dequeues the block, hands its header back to the driver, processes the
 * samples and writes them into a free output buffer. Output is silent unless the radio TX check
 * passes (or radio mode is off) and roger mute is off, and losing TX or muting flushes queued
 * output and effect tails. Stop tears everything down in a fixed order: stop input, wait for the
 * worker, reset output, unprepare and close, then free memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

public sealed class SilverShadowLiveVoice : IDisposable
{
    /// <summary>
    /// Standard winmm values: the callback argument is a function pointer, WIM_DATA is the message
    /// sent when an input buffer is filled, and WAVE_MAPPER selects the system default device.
    /// </summary>
    private const uint CALLBACK_FUNCTION = 0x00030000, WIM_DATA = 0x3C0, WAVE_MAPPER = 0xffffffff;
    /// <summary>
    /// Block length; at 48000 Hz one block is 960 samples, or 1920 bytes of mono PCM16.
    /// </summary>
    private const int FramesPerBlockMs = 20;
    /// <summary>
    /// Held in a field so the delegate stays alive while native code holds its function pointer.
    /// </summary>
    private readonly InputCallback inputCallback;
    /// <summary>
    /// Guards the captured queue, lastInputUtc and both peak values.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// Serialises Pump's re-queue of input headers with waveInStop/waveInReset in Stop, so a header
    /// is not handed back to a handle that is being stopped.
    /// </summary>
    private readonly object inputApi = new object();
    private readonly Queue<InputPacket> captured = new Queue<InputPacket>();
    /// <summary>
    /// Wakes Pump for a new packet, a roger-mute change, Stop, or a capture failure.
    /// </summary>
    private readonly AutoResetEvent wake = new AutoResetEvent(false);
    private readonly List<Buffer> inputBuffers = new List<Buffer>();
    private readonly List<Buffer> outputBuffers = new List<Buffer>();
    private IntPtr inputHandle = IntPtr.Zero;
    private IntPtr outputHandle = IntPtr.Zero;
    private Thread worker;
    /// <summary>
    /// Volatile because the driver callback, the worker thread and the caller all read and write
    /// these flags.
    /// </summary>
    private volatile bool running, disposed, txNow, radioMode, rogerMuted;
    private volatile string failure = "";
    private volatile VoiceStudioFxSettings settings;
    private volatile bool bypass;
    private volatile int outputVolume = 65;
    private int rate;
    /// <summary>
    /// 1 or 2, set when the input device is opened; OnInput uses it to size frames and decide on
    /// downmixing.
    /// </summary>
    private int inputChannels = 1;
    private Func<bool> radioTxConfirmed;
    private long inputClips, outputClips;
    private double inputPeak, outputPeak;
    /// <summary>
    /// MinValue means no non-empty block has arrived yet; Pump's two-second watchdog only arms
    /// after the first one.
    /// </summary>
    private DateTime lastInputUtc = DateTime.MinValue;
    private LiveEffects fx;

    public SilverShadowLiveVoice() { inputCallback = OnInput; }
    public bool Running { get { return running; } }
    public bool Transmitting { get { return txNow; } }
    public bool ToRadio { get { return radioMode; } }
    public string Failure { get { return failure; } }
    public int SampleRate { get { return rate; } }
    public long InputClips { get { return Interlocked.Read(ref inputClips); } }
    public long OutputClips { get { return Interlocked.Read(ref outputClips); } }
    public double InputPeak { get { lock (gate) return inputPeak; } }
    public double OutputPeak { get { lock (gate) return outputPeak; } }

    /// <summary>
    /// Can be called while running; Pump reads these fields once per block. Null settings keep the
    /// previous ones, and level is clamped, so 130 becomes 100 and -5 becomes 0.
    /// </summary>
    public void Configure(VoiceStudioFxSettings s, bool isBypass, int level)
    {
        if (s != null) settings = s;
        bypass = isBypass;
        outputVolume = Math.Max(0, Math.Min(100, level));
    }

    /// <summary>
    /// Signals Pump so it acts on the change without waiting out its idle timeout.
    /// </summary>
    public void SetRogerMuted(bool value)
    {
        rogerMuted = value;
        wake.Set();
    }

    public void ResetClips()
    {
        Interlocked.Exchange(ref inputClips, 0);
        Interlocked.Exchange(ref outputClips, 0);
    }

    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)] private static extern int waveInGetDevCaps(UIntPtr id, out WaveCapsIn caps, uint size);
    [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr h, uint id, ref WaveFormat format, InputCallback callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr h, IntPtr ptr, uint size);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr h, IntPtr ptr, uint size);
    [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInStop(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr h, IntPtr ptr, uint size);
    [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr h);
    [DllImport("winmm.dll")] private static extern uint waveOutGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "waveOutGetDevCapsW", CharSet = CharSet.Unicode)] private static extern int waveOutGetDevCaps(UIntPtr id, out WaveCapsOut caps, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr h, uint id, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr h, IntPtr ptr, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr h, IntPtr ptr, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr h, IntPtr ptr, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr h);

    /// <summary>
    /// The one fixed default label maps to WAVE_MAPPER. Otherwise devices are matched by trimmed,
    /// case-insensitive name, the first match wins, devices whose caps query fails are skipped, and
    /// no match throws.
    /// </summary>
    private static uint InputId(string requested)
    {
        if (requested == "Windows standaardmicrofoon (laptop)") return WAVE_MAPPER;
        uint n = waveInGetNumDevs();
        for (uint i = 0; i < n; i++)
        {
            WaveCapsIn caps;
            if (waveInGetDevCaps(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(WaveCapsIn))) != 0) continue;
            if (string.Equals((caps.name ?? "").Trim(), requested, StringComparison.OrdinalIgnoreCase)) return i;
        }
        throw new InvalidOperationException("Gekozen microfoon niet gevonden: " + requested);
    }

    /// <summary>
    /// Same name search as InputId, but with no default-device label.
    /// </summary>
    private static uint OutputId(string requested)
    {
        uint n = waveOutGetNumDevs();
        for (uint i = 0; i < n; i++)
        {
            WaveCapsOut caps;
            if (waveOutGetDevCaps(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(WaveCapsOut))) != 0) continue;
            if (string.Equals((caps.name ?? "").Trim(), requested, StringComparison.OrdinalIgnoreCase)) return i;
        }
        throw new InvalidOperationException("Gekozen audiouitgang niet gevonden: " + requested);
    }

    /// <summary>
    /// PCM (tag 1), 16-bit mono, 2 bytes per frame; at 48000 Hz bytesPerSecond is 96000.
    /// </summary>
    private static WaveFormat Format(int sampleRate)
    {
        return new WaveFormat { tag = 1, channels = 1, rate = (uint)sampleRate, bits = 16, blockAlign = 2, bytesPerSecond = (uint)(sampleRate * 2), extra = 0 };
    }

    /// <summary>
    /// The array is pinned so its address stays fixed while the driver reads or writes it. The
    /// header lives in unmanaged memory because the driver keeps its pointer and updates recorded
    /// and flags. Stop frees both.
    /// </summary>
    private static Buffer NewBuffer(int bytes)
    {
        Buffer result = new Buffer();
        result.data = new byte[bytes];
        result.pin = GCHandle.Alloc(result.data, GCHandleType.Pinned);
        WaveHeader header = new WaveHeader();
        header.data = result.pin.AddrOfPinnedObject();
        header.length = (uint)bytes;
        result.header = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveHeader)));
        Marshal.StructureToPtr(header, result.header, false);
        return result;
    }

    /// <summary>
    /// Device lookup runs before any state is assigned, so a missing device throws with nothing
    /// changed. Any later failure calls Stop to release whatever was opened, then rethrows.
    /// </summary>
    public void Start(string micName, string outputName, bool sendToRadio, Func<bool> verifiedTx,
                      VoiceStudioFxSettings initialSettings, bool initialBypass, int initialVolume)
    {
        if (disposed) throw new ObjectDisposedException("SilverShadowLiveVoice");
        if (running) throw new InvalidOperationException("Live microfoon draait al.");
        if (string.IsNullOrWhiteSpace(micName) || string.IsNullOrWhiteSpace(outputName))
            throw new InvalidOperationException("Selecteer eerst microfoon en audiouitgang.");
        if (sendToRadio && verifiedTx == null) throw new InvalidOperationException("Radio TX-status is niet beschikbaar.");

        uint inDevice = InputId(micName), outDevice = OutputId(outputName);
        settings = initialSettings;
        bypass = initialBypass;
        outputVolume = Math.Max(0, Math.Min(100, initialVolume));
        radioTxConfirmed = verifiedTx;
        radioMode = sendToRadio;
        failure = "";
        inputPeak = outputPeak = 0;
        txNow = false;
        ResetClips();
        lastInputUtc = DateTime.MinValue;

        try
        {
            // For each rate the output is opened first, then the input as mono and then as stereo.
            // If both input attempts fail, the output is closed and the next rate is tried.
            int[] rates = new int[] { 48000, 44100 };
            bool opened = false;
            WaveFormat format;
            foreach (int r in rates)
            {
                format = Format(r);
                if (waveOutOpen(out outputHandle, outDevice, ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0) continue;
                // Reset for each attempt so a stereo result from an earlier rate does not carry
                // over.
                inputChannels = 1;
                if (waveInOpen(out inputHandle, inDevice, ref format, inputCallback, IntPtr.Zero, CALLBACK_FUNCTION) != 0)
                {
                    WaveFormat stereo = Format(r);
                    stereo.channels = 2;
                    stereo.blockAlign = 4;
                    stereo.bytesPerSecond = (uint)(r * 4);
                    if (waveInOpen(out inputHandle, inDevice, ref stereo, inputCallback, IntPtr.Zero, CALLBACK_FUNCTION) != 0)
                    {
                        waveOutClose(outputHandle); outputHandle = IntPtr.Zero; continue;
                    }
                    inputChannels = 2;
                }
                rate = r;
                opened = true;
                break;
            }
            if (!opened) throw new InvalidOperationException("Microfoon en geselecteerde USB-uitgang ondersteunen samen geen 48 of 44,1 kHz PCM16 mono.");
            fx = new LiveEffects(rate);
            // 48000 * 20 / 1000 * 2 = 1920 bytes; at 44100 it is 882 * 2 = 1764. A stereo input
            // block is twice that.
            int bytes = rate * FramesPerBlockMs / 1000 * 2;
            int inputBytes = bytes * inputChannels;
            uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
            // Five input buffers circulate: each is returned through OnInput and re-queued by
            // Pump.
            for (int i = 0; i < 5; i++)
            {
                Buffer b = NewBuffer(inputBytes);
                inputBuffers.Add(b);
                int rr = waveInPrepareHeader(inputHandle, b.header, headerSize);
                if (rr != 0) throw new InvalidOperationException("Microfoonbuffer voorbereiden: " + rr);
                // Set only after a successful prepare, so Stop unprepares only buffers the driver
                // accepted.
                b.prepared = true;
                rr = waveInAddBuffer(inputHandle, b.header, headerSize);
                if (rr != 0) throw new InvalidOperationException("Microfoonbuffer wachtrij: " + rr);
            }
            // Eight output buffers are prepared but not written here; Pump writes one per
            // processed block.
            for (int i = 0; i < 8; i++)
            {
                Buffer b = NewBuffer(bytes);
                outputBuffers.Add(b);
                int rr = waveOutPrepareHeader(outputHandle, b.header, headerSize);
                if (rr != 0) throw new InvalidOperationException("Audio-uitvoerbuffer voorbereiden: " + rr);
                b.prepared = true;
            }
            // Set before the worker and capture start, so the loop does not exit at once and
            // OnInput does not discard the first blocks.
            running = true;
            worker = new Thread(Pump);
            worker.IsBackground = true;
            worker.Name = "SS Voice Studio LIVE audio";
            worker.Priority = ThreadPriority.AboveNormal;
            worker.Start();
            int start = waveInStart(inputHandle);
            if (start != 0) throw new InvalidOperationException("Microfoon starten: " + start);
        }
        catch
        {
            Stop();
            throw;
        }
    }

    /// <summary>
    /// Runs on a driver thread. It does not re-queue the buffer itself but passes the header
    /// pointer to Pump. Other messages, a null header, or a stopped engine are ignored.
    /// </summary>
    private void OnInput(IntPtr handle, uint msg, IntPtr instance, IntPtr first, IntPtr second)
    {
        if (msg != WIM_DATA || first == IntPtr.Zero || !running) return;
        try
        {
            WaveHeader h = (WaveHeader)Marshal.PtrToStructure(first, typeof(WaveHeader));
            // Recorded bytes are capped at the buffer length and trimmed to whole frames; for
            // stereo, 3842 becomes 3840.
            int rawBytes = Math.Min((int)h.recorded, (int)h.length);
            int frame = inputChannels * 2;
            rawBytes -= rawBytes % frame;
            if (rawBytes > 0)
            {
                byte[] rawData = new byte[rawBytes];
                Marshal.Copy(h.data, rawData, 0, rawData.Length);
                byte[] data;
                if (inputChannels == 1)
                {
                    data = rawData;
                }
                else
                {
                    // Four bytes per stereo frame become two. Left and right are averaged in int
                    // arithmetic, so 32767 and 32767 give 32767 without overflow.
                    data = new byte[rawBytes / 4 * 2];
                    int di = 0, oi = 0;
                    while (di < rawBytes)
                    {
                        short left = (short)(rawData[di] | (rawData[di + 1] << 8));
                        short right = (short)(rawData[di + 2] | (rawData[di + 3] << 8));
                        short sample = (short)((left + right) / 2);
                        data[oi] = (byte)(sample & 0xff);
                        data[oi + 1] = (byte)((sample >> 8) & 0xff);
                        di += 4;
                        oi += 2;
                    }
                }
                InputPacket packet = new InputPacket();
                packet.data = data;
                packet.header = first;
                lock (gate)
                {
                    captured.Enqueue(packet);
                    // Only non-empty blocks refresh the timestamp the watchdog checks.
                    lastInputUtc = DateTime.UtcNow;
                }
                wake.Set();
            }
            else
            {
                // Empty blocks are still queued so Pump returns their header to the driver.
                InputPacket packet = new InputPacket();
                packet.data = new byte[0];
                packet.header = first;
                lock (gate) captured.Enqueue(packet);
                wake.Set();
            }
        }
        catch (Exception ex)
        {
            // A capture error stops the engine; Pump sees running cleared and leaves its loop.
            failure = "Microfooncapture: " + ex.Message;
            running = false;
            wake.Set();
        }
    }

    /// <summary>
    /// Returns the first buffer that was never written, or whose header has the driver's done bit
    /// (bit 0) set, clearing its inFlight mark. Returns null while all eight are still queued.
    /// </summary>
    private Buffer FreeOutputBuffer()
    {
        foreach (Buffer b in outputBuffers)
        {
            if (!b.inFlight) return b;
            WaveHeader h = (WaveHeader)Marshal.PtrToStructure(b.header, typeof(WaveHeader));
            if ((h.flags & 1u) != 0) { b.inFlight = false; return b; }
        }
        return null;
    }

    /// <summary>
    /// Worker loop: update TX state, flush on mute or TX loss, take one packet, re-queue its input
    /// header, process the samples into a free output buffer, and write it.
    /// </summary>
    private void Pump()
    {
        bool lastTx = false;
        bool lastBypass = false;
        bool emittedSilenceAfterRogerMute = false;
        try
        {
            while (running)
            {
                bool confirmedRadioTx = false;
                // An exception from the TX check counts as unconfirmed; outside radio mode TX
                // always counts as confirmed.
                try { confirmedRadioTx = !radioMode || (radioTxConfirmed != null && radioTxConfirmed()); } catch { confirmedRadioTx = false; }
                txNow = radioMode && confirmedRadioTx;
                // When roger mute turns on, queued output is reset and effect tails are cleared
                // once; the flag keeps this from repeating while mute stays on.
                if (rogerMuted && !emittedSilenceAfterRogerMute && outputHandle != IntPtr.Zero)
                {
                    waveOutReset(outputHandle);
                    foreach (Buffer clearRoger in outputBuffers) clearRoger.inFlight = false;
                    if (fx != null) fx.ClearTails();
                }
                emittedSilenceAfterRogerMute = rogerMuted;
                // When confirmed TX is lost in radio mode, the same flush runs so buffered audio
                // and echo do not keep playing.
                if (lastTx && !confirmedRadioTx && radioMode && outputHandle != IntPtr.Zero)
                {
                    waveOutReset(outputHandle);
                    foreach (Buffer b in outputBuffers) b.inFlight = false;
                    if (fx != null) fx.ClearTails();
                }
                lastTx = confirmedRadioTx;

                InputPacket packet = null;
                DateTime sourceSeen;
                lock (gate)
                {
                    if (captured.Count > 0) packet = captured.Dequeue();
                    sourceSeen = lastInputUtc;
                }
                if (packet == null)
                {
                    // Once input has been seen, more than two seconds without a non-empty block
                    // stops the engine; otherwise the loop idles for up to 12 ms.
                    if (sourceSeen != DateTime.MinValue && (DateTime.UtcNow - sourceSeen).TotalSeconds > 2.0)
                    {
                        failure = "Geen microfoongegevens meer ontvangen. LIVE MIC gestopt.";
                        running = false;
                        break;
                    }
                    wake.WaitOne(12);
                    continue;
                }
                // The samples were already copied in OnInput, so the header goes back at once with
                // recorded cleared. The lock keeps this from racing Stop's reset.
                lock (inputApi)
                {
                    if (!running || inputHandle == IntPtr.Zero) break;
                    WaveHeader header = (WaveHeader)Marshal.PtrToStructure(packet.header, typeof(WaveHeader));
                    header.recorded = 0;
                    Marshal.StructureToPtr(header, packet.header, false);
                    int readd = waveInAddBuffer(inputHandle, packet.header, (uint)Marshal.SizeOf(typeof(WaveHeader)));
                    if (readd != 0)
                    {
                        failure = "Microfoonbuffer terugplaatsen: " + readd;
                        running = false;
                        break;
                    }
                }
                byte[] input = packet.data;
                if (input.Length == 0) continue;
                Buffer output = FreeOutputBuffer();
                // With every output buffer queued, this block is not played and the loop waits 8
                // ms.
                if (output == null) { wake.WaitOne(8); continue; }

                // Usually equal: mono at the same rate gives 960 samples on both sides at 48 kHz.
                int samples = Math.Min(input.Length / 2, output.data.Length / 2);
                double peakIn = 0, peakOut = 0;
                // Settings, bypass and volume are taken once so every sample in a block uses the
                // same values.
                VoiceStudioFxSettings current = settings;
                bool byp = bypass;
                // Switching bypass clears tails so stale echo and reverb do not return.
                if (byp != lastBypass && fx != null) { fx.ClearTails(); }
                lastBypass = byp;
                bool outputRadioTx = confirmedRadioTx && !rogerMuted;
                int vol = outputVolume;
                if (fx != null && current != null && !byp) fx.Configure(current);
                for (int i = 0; i < samples; i++)
                {
                    short source = (short)(input[i * 2] | (input[i * 2 + 1] << 8));
                    double x = source / 32768.0;
                    peakIn = Math.Max(peakIn, Math.Abs(x));
                    if (source >= 32760 || source <= -32760) Interlocked.Increment(ref inputClips);
                    // Without confirmed TX, or with roger mute on, the block is written as
                    // silence.
                    double y = outputRadioTx ? (byp ? x : fx.Process(x)) : 0.0;
                    y *= vol / 100.0;
                    // Clipping is counted before the hard limit at 0.94. At volume 100 a
                    // full-scale input of 1.0 is counted, limited to 0.94 and stored as 30800.
                    if (outputRadioTx && Math.Abs(y) > 0.98) Interlocked.Increment(ref outputClips);
                    y = Math.Max(-0.94, Math.Min(0.94, y));
                    peakOut = Math.Max(peakOut, Math.Abs(y));
                    short processed = (short)(y * 32767.0);
                    output.data[i * 2] = (byte)(processed & 0xff);
                    output.data[i * 2 + 1] = (byte)(processed >> 8);
                }
                // While silent, tails are cleared every block so the next transmission starts
                // clean.
                if (!outputRadioTx && fx != null) fx.ClearTails();
                // Zeroes any bytes beyond the processed samples when the input block was shorter.
                for (int i = samples * 2; i < output.data.Length; i++) output.data[i] = 0;
                lock (gate) { inputPeak = peakIn; outputPeak = peakOut; }
                int result = waveOutWrite(outputHandle, output.header, (uint)Marshal.SizeOf(typeof(WaveHeader)));
                if (result != 0) { failure = "USB-audio-uitvoer mislukt: " + result; running = false; break; }
                // Marked only after a successful write; FreeOutputBuffer then waits for the done
                // bit.
                output.inFlight = true;
            }
        }
        catch (Exception ex)
        {
            failure = "LIVE audiomotor: " + ex.Message;
            running = false;
        }
        finally
        {
            // TX is reported off however the loop ends.
            txNow = false;
        }
    }

    /// <summary>
    /// Start's catch also calls this, so each step checks its handle. Input is stopped and reset
    /// under inputApi, and the reset returns buffers through OnInput, which ignores them once
    /// running is false. Headers and pinned arrays are freed only after unprepare and close, when
    /// the driver no longer uses them.
    /// </summary>
    public void Stop()
    {
        running = false;
        txNow = false;
        wake.Set();
        lock (inputApi)
        {
            if (inputHandle != IntPtr.Zero)
            {
                try { waveInStop(inputHandle); } catch { }
                try { waveInReset(inputHandle); } catch { }
            }
        }
        try { Thread.Sleep(60); } catch { }
        // The worker gets up to 700 ms to exit; it is not joined when Stop runs on the worker
        // thread.
        if (worker != null && Thread.CurrentThread != worker) { try { worker.Join(700); } catch { } worker = null; }
        // Returns any output buffers still queued so they can be unprepared.
        if (outputHandle != IntPtr.Zero) { try { waveOutReset(outputHandle); } catch { } }

        uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
        if (inputHandle != IntPtr.Zero)
        {
            foreach (Buffer b in inputBuffers) if (b.prepared) try { waveInUnprepareHeader(inputHandle, b.header, headerSize); } catch { }
            try { waveInClose(inputHandle); } catch { }
            inputHandle = IntPtr.Zero;
        }
        if (outputHandle != IntPtr.Zero)
        {
            foreach (Buffer b in outputBuffers) if (b.prepared) try { waveOutUnprepareHeader(outputHandle, b.header, headerSize); } catch { }
            try { waveOutClose(outputHandle); } catch { }
            outputHandle = IntPtr.Zero;
        }
        foreach (Buffer b in inputBuffers)
        {
            if (b.header != IntPtr.Zero) Marshal.FreeHGlobal(b.header);
            if (b.pin.IsAllocated) b.pin.Free();
        }
        foreach (Buffer b in outputBuffers)
        {
            if (b.header != IntPtr.Zero) Marshal.FreeHGlobal(b.header);
            if (b.pin.IsAllocated) b.pin.Free();
        }
        inputBuffers.Clear();
        outputBuffers.Clear();
        lock (gate) captured.Clear();
        radioTxConfirmed = null;
    }

    /// <summary>
    /// Runs once; afterwards Start throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Stop();
        wake.Dispose();
    }

    /// <summary>
    /// Matches the waveIn callback signature; for WIM_DATA the first parameter is the header
    /// pointer.
    /// </summary>
    private delegate void InputCallback(IntPtr handle, uint msg, IntPtr instance, IntPtr first, IntPtr second);
    /// <summary>
    /// prepared records a successful prepare call; inFlight marks an output buffer written but not
    /// yet seen done.
    /// </summary>
    private sealed class Buffer { public byte[] data; public GCHandle pin; public IntPtr header; public bool prepared; public bool inFlight; }
    private sealed class InputPacket { public byte[] data; public IntPtr header; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WaveCapsIn { public ushort mid; public ushort pid; public uint version; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string name; public uint formats; public ushort channels; public ushort reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WaveCapsOut { public ushort mid; public ushort pid; public uint version; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string name; public uint formats; public ushort channels; public ushort reserved; public uint support; }
    private struct WaveFormat { public ushort tag, channels; public uint rate, bytesPerSecond; public ushort blockAlign, bits, extra; }
    /// <summary>
    /// Sequential layout of the native wave header; bit 0 of flags is read as done.
    /// </summary>
    private struct WaveHeader { public IntPtr data; public uint length, recorded; public IntPtr user; public uint flags, loops; public IntPtr next; public IntPtr reserved; }

    /// <summary>
    /// Per-sample chain: voice transform, input gain, three-band EQ, high-pass, optional 75 Hz ring
    /// modulation, noise gate, compressor, echo and two comb reverbs, then the effects rack. Filter
    /// and delay state carries from block to block until ClearTails.
    /// </summary>
    private sealed class LiveEffects
    {
        private readonly int rate;
        private readonly SilverShadowVoiceTransform voice;
        private readonly SilverShadowFxRackDsp fxRack;
        private double smoothedGain = 1.0, bassGain = 1, trebleGain = 1, inputGain = 1;
        private double lo, mid, oldIn, oldOut, envelope, gateEnv;
        private double robotTime;
        private double[] echo, rev1, rev2;
        private int epos, r1pos, r2pos;
        private double aLow, aMid, aHp, threshold, ratio, gateFloor, echoWet, revWet;
        private int eDelay;
        private bool robot;
        public LiveEffects(int sampleRate)
        {
            rate = sampleRate;
            voice = new SilverShadowVoiceTransform(sampleRate);
            fxRack = new SilverShadowFxRackDsp(sampleRate);
            // One second of echo buffer, so the delay can be at most rate - 1 samples.
            echo = new double[rate];
            // Comb lengths of 43 and 61 ms: 2064 and 2928 samples at 48 kHz.
            rev1 = new double[Math.Max(1, (int)(rate * 0.043))];
            rev2 = new double[Math.Max(1, (int)(rate * 0.061))];
        }

        public void ClearTails()
        {
            Array.Clear(echo, 0, echo.Length); Array.Clear(rev1, 0, rev1.Length); Array.Clear(rev2, 0, rev2.Length);
            lo = mid = oldIn = oldOut = envelope = gateEnv = robotTime = 0; epos = r1pos = r2pos = 0; smoothedGain = 1; voice.Reset();
            fxRack.Clear();
        }

        public void Configure(VoiceStudioFxSettings s)
        {
            voice.Configure(s.Pitch, s.FormantSemitones, s.VoiceType);
            fxRack.Configure(s.Rack);
            // InputDb is clamped to 0..18 dB; 6 dB gives a gain of about 2.
            inputGain = Math.Pow(10, Math.Min(18, Math.Max(0, s.InputDb)) / 20.0);
            // One-pole coefficient a = 1 - exp(-2π·fc/rate); 230 Hz at 48 kHz gives about 0.0297.
            aLow = 1 - Math.Exp(-2 * Math.PI * 230.0 / rate);
            // SSB mode lowers the mid/treble split from 3500 to 2350 Hz and raises the high-pass
            // corner from 85 to 130 Hz.
            aMid = 1 - Math.Exp(-2 * Math.PI * (s.Ssb ? 2350.0 : 3500.0) / rate);
            aHp = Math.Exp(-2 * Math.PI * (s.Ssb ? 130.0 : 85.0) / rate);
            bassGain = Math.Pow(10, s.BassDb / 20.0);
            trebleGain = Math.Pow(10, s.TrebleDb / 20.0);
            robot = s.Robot;
            double c = Math.Max(0, Math.Min(100, s.Compression)) / 100.0;
            // Compression 0..100 moves the threshold from -12 to -30 dB and the ratio from 1 to 5;
            // 50 gives -21 dB (about 0.089) and ratio 3.
            threshold = Math.Pow(10, (-12 - c * 18) / 20.0); ratio = 1 + c * 4;
            // Gate 0 disables gating; otherwise the floor is -68 + 0.4·Gate dB, so 50 gives -48
            // dB, about 0.004.
            gateFloor = s.Gate <= 0 ? 0 : Math.Pow(10, (-68 + 0.4 * s.Gate) / 20.0);
            // Delay is clamped to 60..600 ms and then to the buffer; 250 ms at 48 kHz is 12000
            // samples.
            eDelay = Math.Max(1, Math.Min(echo.Length - 1, (int)(Math.Max(60, Math.Min(600, s.DelayMs)) * rate / 1000.0)));
            echoWet = s.Echo / 100.0; revWet = s.Reverb / 100.0;
        }

        public double Process(double x)
        {
            x = voice.Process(x);
            x *= inputGain;
            // lo low-passes at 230 Hz and mid at the mid corner; with 0 dB band gains, eq equals
            // x.
            lo += aLow * (x - lo); mid += aMid * (x - mid);
            double eq = lo * bassGain + (mid - lo) + (x - mid) * trebleGain;
            // One-pole high-pass on the EQ output.
            double hp = aHp * (oldOut + eq - oldIn); oldIn = eq; oldOut = hp;
            // Multiplies by a 75 Hz sine, with the phase wrapped to stay below 2π.
            if (robot) { robotTime += 2 * Math.PI * 75.0 / rate; if (robotTime > 2 * Math.PI) robotTime -= 2 * Math.PI; hp *= Math.Sin(robotTime); }
            double abs = Math.Abs(hp);
            // Fast attack and slow release for the compressor; the gate envelope below moves about
            // ten times slower.
            envelope += (abs > envelope ? 0.040 : 0.0015) * (abs - envelope);
            gateEnv += (abs > gateEnv ? 0.004 : 0.0004) * (abs - gateEnv);
            // Below the floor, gain follows gateEnv/gateFloor but never drops under 0.025, about
            // -32 dB.
            double gate = gateFloor <= 0 ? 1 : Math.Min(1, Math.Max(0.025, gateEnv / Math.Max(1e-7, gateFloor)));
            // Above threshold the gain is (env/threshold)^(1/ratio - 1); with ratio 3 and env at
            // twice threshold that is 2^(-2/3), about 0.63. Gain falls faster (0.025) than it
            // recovers (0.002).
            double target = envelope > threshold ? Math.Pow(envelope / threshold, 1.0 / ratio - 1) : 1;
            smoothedGain += (target < smoothedGain ? 0.025 : 0.002) * (target - smoothedGain);
            double v = hp * gate * smoothedGain;
            // Reads eDelay samples back in the ring; the stored sample adds 0.24 feedback.
            int ep = (epos - eDelay + echo.Length) % echo.Length;
            double e = echo[ep];
            echo[epos] = v + e * 0.24; epos = (epos + 1) % echo.Length;
            // Each comb is read before it is overwritten, so its output is one full buffer length
            // old, with feedback 0.45 and 0.38.
            double h1 = rev1[r1pos], h2 = rev2[r2pos];
            rev1[r1pos] = v + h1 * 0.45; rev2[r2pos] = v + h2 * 0.38;
            r1pos = (r1pos + 1) % rev1.Length; r2pos = (r2pos + 1) % rev2.Length;
            // Dry signal plus echo scaled by echoWet, plus both combs scaled by 0.35·revWet, then
            // passed through the rack.
            return fxRack.Process(v + e * echoWet + (h1 + h2) * 0.35 * revWet);
        }
    }
}
