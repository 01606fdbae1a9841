/*
 * Meters a Windows wave-in recording input through the winmm API. Start picks a device, either by
 * exact name or by scoring device names, opens it at the first 16-bit PCM format that succeeds,
 * and queues three pinned capture buffers. The driver hands each filled buffer to WaveInCallback,
 * which copies the bytes, feeds a mono ring buffer, and records the peak level and clip time under
 * the sync lock, then requeues the buffer while running. Properties and GetRecentSamples read that
 * shared state under the same lock. Stop or Dispose halts and resets the device before Cleanup
 * unprepares the headers, frees their memory and closes the handle.
 */
using System;
using Microsoft.Win32;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;

public sealed class SilverShadowWaveLevelMonitor : IDisposable
{
    private const int MMSYSERR_NOERROR = 0;
    private const uint WAVE_MAPPER = 0xFFFFFFFF;
    private const uint CALLBACK_FUNCTION = 0x00030000;
    /// <summary>
    /// This is the only callback message the monitor acts on; any other message is ignored.
    /// </summary>
    private const uint WIM_DATA = 0x3C0;
    private const ushort WAVE_FORMAT_PCM = 1;
    private delegate void WaveInProc(IntPtr hwi, uint uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);
    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)] private static extern int waveInGetDevCaps(UIntPtr uDeviceID, out WAVEINCAPS pwic, uint cbwic);
    [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr phwi, uint uDeviceID, ref WAVEFORMATEX pwfx, WaveInProc dwCallback, IntPtr dwInstance, uint fdwOpen);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, uint cbwh);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, uint cbwh);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, uint cbwh);
    [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr hwi);
    [DllImport("winmm.dll")] private static extern int waveInStop(IntPtr hwi);
    [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr hwi);
    [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr hwi);
    [StructLayout(LayoutKind.Sequential)] private struct WAVEFORMATEX { public ushort wFormatTag; public ushort nChannels; public uint nSamplesPerSec; public uint nAvgBytesPerSec; public ushort nBlockAlign; public ushort wBitsPerSample; public ushort cbSize; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WAVEINCAPS { public ushort wMid; public ushort wPid; public uint vDriverVersion; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname; public uint dwFormats; public ushort wChannels; public ushort wReserved1; }
    [StructLayout(LayoutKind.Sequential)] private struct WAVEHDR { public IntPtr lpData; public uint dwBufferLength; public uint dwBytesRecorded; public IntPtr dwUser; public uint dwFlags; public uint dwLoops; public IntPtr lpNext; public IntPtr reserved; }
    /// <summary>
    /// Data is pinned so its address stays fixed while the driver writes into it, and HeaderPtr
    /// holds the unmanaged WAVEHDR that points at it; Cleanup frees both.
    /// </summary>
    private sealed class CaptureBuffer { public byte[] Data; public GCHandle Pin; public IntPtr HeaderPtr; }
    private readonly object sync = new object();
    /// <summary>
    /// Holding the delegate in a field keeps it referenced for as long as native code holds its
    /// function pointer; it is created once in the constructor and passed to every waveInOpen.
    /// </summary>
    private readonly WaveInProc callback;
    private readonly List<CaptureBuffer> buffers = new List<CaptureBuffer>();
    private IntPtr waveIn = IntPtr.Zero;
    private WAVEFORMATEX activeFormat;
    private bool running;
    private double currentLevel;
    private DateTime lastClipUtc = DateTime.MinValue;
    private DateTime lastDataUtc = DateTime.MinValue;

    // Small ring buffer of recent mono samples.  This is fed from the Windows
    // recording capture callback only; audio is not transmitted.
    private readonly short[] recentMono = new short[8192];
    /// <summary>
    /// recentWrite is the next slot to overwrite, and recentCount grows until it reaches the array
    /// length and then stays there.
    /// </summary>
    private int recentWrite;
    private int recentCount;

    public string SourceName { get; private set; }
    public bool PreferredSourceFound { get; private set; }
    public string LastError { get; private set; }
    public bool IsRunning { get { return running; } }
    /// <summary>
    /// Reflects the last successfully opened format, so both values read zero before the first
    /// Start.
    /// </summary>
    public int SampleRate { get { return (int)activeFormat.nSamplesPerSec; } }
    public int Channels { get { return activeFormat.nChannels; } }
    public double CurrentLevel { get { lock (sync) { return currentLevel; } } }
    /// <summary>
    /// Stop resets lastDataUtc, so this reads false after stopping even if the last buffer was
    /// recent.
    /// </summary>
    public bool DataFresh { get { lock (sync) { return lastDataUtc != DateTime.MinValue && (DateTime.UtcNow - lastDataUtc).TotalMilliseconds <= 350.0; } } }
    public bool ClippingRecently { get { lock (sync) { return lastClipUtc != DateTime.MinValue && (DateTime.UtcNow - lastClipUtc).TotalMilliseconds <= 1000.0; } } }

    /// <summary>
    /// Returns up to maxSamples of the newest mono samples, ordered oldest to newest; a negative
    /// maxSamples gives an empty array. Example: recentWrite 5 and count 10 give start -5 + 8192 =
    /// 8187, so the array reads slots 8187 to 8191, then wraps to 0 to 4.
    /// </summary>
    public short[] GetRecentSamples(int maxSamples)
    {
        lock (sync)
        {
            int count = Math.Min(Math.Max(0, maxSamples), recentCount);
            short[] output = new short[count];
            int start = recentWrite - count;
            if (start < 0) start += recentMono.Length;
            for (int i = 0; i < count; i++)
                output[i] = recentMono[(start + i) % recentMono.Length];
            return output;
        }
    }

    /// <summary>
    /// Averages each interleaved frame of 16-bit channels into one sample and drops any trailing
    /// partial frame. Example: 4099 stereo bytes give frameBytes 4 and bytes 4096, which is 1024
    /// samples.
    /// </summary>
    private void PushRecentSamples(byte[] data, int count)
    {
        int channels = Math.Max(1, (int)activeFormat.nChannels);
        int frameBytes = channels * 2;
        int bytes = count - (count % frameBytes);
        lock (sync)
        {
            for (int i = 0; i < bytes; i += frameBytes)
            {
                int mix = 0;
                for (int c = 0; c < channels; c++)
                {
                    int idx = i + (c * 2);
                    // Assembles a little-endian signed 16-bit sample from two bytes.
                    short s = (short)(data[idx] | (data[idx + 1] << 8));
                    mix += s;
                }
                // Integer division truncates toward zero, so stereo samples 3 and -2 give mix 1
                // and store 0.
                recentMono[recentWrite] = (short)(mix / channels);
                recentWrite = (recentWrite + 1) % recentMono.Length;
                if (recentCount < recentMono.Length) recentCount++;
            }
        }
    }

    public SilverShadowWaveLevelMonitor() { callback = WaveInCallback; }

    /// <summary>
    /// Ranks device names case-insensitively; the checks run from most to least specific, so a name
    /// containing "USB AUDIO CODEC" scores 100 rather than 80. Names that match nothing score 0,
    /// and FindPreferredInput never picks those.
    /// </summary>
    private static int DeviceScore(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return 0;
        string u = name.ToUpperInvariant();
        int score = 0;
        if (u.Contains("IC-7300") || u.Contains("IC-7610") || u.Contains("IC-7300MK2")) return 120;
        if (u.Contains("ICOM")) return 110;
        if (u.Contains("USB AUDIO CODEC")) return 100;
        if (u.Contains("USB AUDIO")) return 80;
        return score;
    }

    /// <summary>
    /// Matches trimmed names exactly, ignoring case, and the first matching index wins; on failure
    /// deviceId stays WAVE_MAPPER.
    /// </summary>
    private static bool TryFindInputByName(string requestedName, out uint deviceId, out string actualName)
    {
        deviceId = WAVE_MAPPER;
        actualName = "";
        if (string.IsNullOrWhiteSpace(requestedName)) return false;
        uint count = waveInGetNumDevs();
        for (uint i = 0; i < count; i++)
        {
            WAVEINCAPS caps;
            if (waveInGetDevCaps(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(WAVEINCAPS))) == MMSYSERR_NOERROR)
            {
                string name = caps.szPname == null ? "" : caps.szPname.Trim();
                if (name.Equals(requestedName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    deviceId = i;
                    actualName = name;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The strict greater-than comparison means the lowest-index device wins a tie. When nothing
    /// scores above zero, found stays false and the result is WAVE_MAPPER with a descriptive label.
    /// </summary>
    private static uint FindPreferredInput(out string name, out bool found)
    {
        name = "";
        found = false;
        uint count = waveInGetNumDevs();
        int best = 0;
        uint bestId = WAVE_MAPPER;
        for (uint i = 0; i < count; i++)
        {
            WAVEINCAPS caps;
            if (waveInGetDevCaps(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(WAVEINCAPS))) != MMSYSERR_NOERROR) continue;
            int score = DeviceScore(caps.szPname);
            if (score > best)
            {
                best = score;
                bestId = i;
                name = caps.szPname == null ? "" : caps.szPname.Trim();
            }
        }
        if (best > 0) { found = true; return bestId; }
        name = "Windows default input";
        return WAVE_MAPPER;
    }

    /// <summary>
    /// Builds 16-bit PCM. Example: 48000 Hz stereo gives nBlockAlign 4 and nAvgBytesPerSec 192000.
    /// The handle and format are stored only on success, so a failed attempt leaves the fields
    /// untouched.
    /// </summary>
    private bool TryOpen(uint deviceId, int sampleRate, int channels)
    {
        WAVEFORMATEX fmt = new WAVEFORMATEX();
        fmt.wFormatTag = WAVE_FORMAT_PCM;
        fmt.nChannels = (ushort)channels;
        fmt.nSamplesPerSec = (uint)sampleRate;
        fmt.wBitsPerSample = 16;
        fmt.nBlockAlign = (ushort)(fmt.nChannels * (fmt.wBitsPerSample / 8));
        fmt.nAvgBytesPerSec = fmt.nSamplesPerSec * fmt.nBlockAlign;
        fmt.cbSize = 0;
        IntPtr h;
        int r = waveInOpen(out h, deviceId, ref fmt, callback, IntPtr.Zero, CALLBACK_FUNCTION);
        if (r != MMSYSERR_NOERROR) return false;
        waveIn = h;
        activeFormat = fmt;
        return true;
    }

    /// <summary>
    /// Returns at once if already running. Otherwise it clears the level, timestamps and ring
    /// buffer before choosing a device, so readings never carry over from a previous run.
    /// </summary>
    public void Start(string requestedSource)
    {
        if (running) return;
        LastError = "";
        lock (sync) { currentLevel = 0.0; lastClipUtc = DateTime.MinValue; lastDataUtc = DateTime.MinValue; recentWrite=0; recentCount=0; Array.Clear(recentMono,0,recentMono.Length); }
        uint deviceId; string name; bool found;
        if (!string.IsNullOrWhiteSpace(requestedSource))
        {
            if (!TryFindInputByName(requestedSource, out deviceId, out name)) throw new InvalidOperationException("Selected recording input is not available: " + requestedSource);
            // Keep the monitor pinned to the exact recording input selected by
            // the operator.  There is no fallback to the Windows default
            // microphone; a missing input is surfaced as an error instead.
            SourceName = name;
            PreferredSourceFound = true;
        }
        else
        {
            deviceId = FindPreferredInput(out name, out found);
            // Both conditions amount to no positively scored device being found.
            if (!found || deviceId == WAVE_MAPPER) throw new InvalidOperationException("No Icom / USB Audio recording input is available.");
            SourceName = name;
            PreferredSourceFound = true;
        }
        bool opened = false;
        // Formats are tried in order, mono before stereo, 48 kHz before 44.1 kHz, and the loop
        // stops at the first one that opens.
        int[,] tries = new int[,] { {48000,1}, {48000,2}, {44100,1}, {44100,2} };
        for (int i = 0; i < tries.GetLength(0) && !opened; i++)
            opened = TryOpen(deviceId, tries[i,0], tries[i,1]);
        // Thrown before any buffer is allocated, and no handle is open at this point.
        if (!opened) throw new InvalidOperationException("The selected Icom / USB Audio input could not be opened.");
        try
        {
            // Each buffer holds about a twelfth of a second of audio, with 4096 bytes as the
            // floor. Example: 48000 Hz mono is 96000 bytes per second, giving 8000 bytes.
            int bytes = (int)Math.Max(4096, activeFormat.nAvgBytesPerSec / 12);
            uint hdrSize = (uint)Marshal.SizeOf(typeof(WAVEHDR));
            for (int i = 0; i < 3; i++)
            {
                CaptureBuffer b = new CaptureBuffer();
                b.Data = new byte[bytes];
                b.Pin = GCHandle.Alloc(b.Data, GCHandleType.Pinned);
                WAVEHDR hdr = new WAVEHDR();
                hdr.lpData = b.Pin.AddrOfPinnedObject();
                hdr.dwBufferLength = (uint)b.Data.Length;
                // The header lives in unmanaged memory so its address stays stable while the
                // driver updates fields such as dwBytesRecorded.
                b.HeaderPtr = Marshal.AllocHGlobal((int)hdrSize);
                Marshal.StructureToPtr(hdr, b.HeaderPtr, false);
                // Adding the buffer to the list before preparing it lets Cleanup free it if
                // prepare or queueing throws.
                buffers.Add(b);
                int rr = waveInPrepareHeader(waveIn, b.HeaderPtr, hdrSize);
                if (rr != MMSYSERR_NOERROR) throw new InvalidOperationException("Windows audio meter buffer preparation failed (" + rr.ToString(CultureInfo.InvariantCulture) + ").");
                rr = waveInAddBuffer(waveIn, b.HeaderPtr, hdrSize);
                if (rr != MMSYSERR_NOERROR) throw new InvalidOperationException("Windows audio meter buffer queue failed (" + rr.ToString(CultureInfo.InvariantCulture) + ").");
            }
            // Set before waveInStart so that buffers returned immediately are processed and
            // requeued.
            running = true;
            int startResult = waveInStart(waveIn);
            if (startResult != MMSYSERR_NOERROR) throw new InvalidOperationException("Windows audio meter could not start (" + startResult.ToString(CultureInfo.InvariantCulture) + ").");
        }
        catch
        {
            // Cleanup closes the handle and frees every buffer created so far before the original
            // exception propagates.
            running = false; Cleanup(true); throw;
        }
    }

    /// <summary>
    /// Runs on a driver thread. It reads the returned header by copying the structure at dwParam1.
    /// </summary>
    private void WaveInCallback(IntPtr hwi, uint uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
    {
        if (uMsg != WIM_DATA || dwParam1 == IntPtr.Zero) return;
        try
        {
            WAVEHDR hdr = (WAVEHDR)Marshal.PtrToStructure(dwParam1, typeof(WAVEHDR));
            if (running && hdr.dwBytesRecorded > 0)
            {
                // Clamps to the buffer length so the copy never reads past the pinned array.
                int count = (int)Math.Min(hdr.dwBytesRecorded, hdr.dwBufferLength);
                byte[] data = new byte[count];
                Marshal.Copy(hdr.lpData, data, 0, count);
                PushRecentSamples(data,count);

                int peak = 0;
                bool clipped = false;
                // The peak is taken over every 16-bit sample in every channel. short.MinValue is
                // mapped to 32768 because Math.Abs throws OverflowException for it.
                int bytes = count - (count % 2);
                for (int i = 0; i < bytes; i += 2)
                {
                    short s = (short)(data[i] | (data[i + 1] << 8));
                    int a = s == short.MinValue ? 32768 : Math.Abs(s);
                    if (a > peak) peak = a;
                    // Any sample within 8 counts of full scale marks the buffer as clipped.
                    if (a >= 32760) clipped = true;
                }
                lock (sync)
                {
                    // Normalises the peak to the range 0 to 1. Example: a peak of 16384 gives 0.5.
                    currentLevel = peak / 32768.0;
                    lastDataUtc = DateTime.UtcNow;
                    if (clipped) lastClipUtc = DateTime.UtcNow;
                }
            }
            // Clears the recorded count, writes the header back and requeues the same buffer. This
            // is skipped once Stop clears running, so buffers returned by waveInReset are not
            // queued again.
            if (running && waveIn != IntPtr.Zero)
            {
                hdr.dwBytesRecorded = 0;
                Marshal.StructureToPtr(hdr, dwParam1, false);
                waveInAddBuffer(waveIn, dwParam1, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
            }
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    /// <summary>
    /// Returns early only when already stopped and closed. The pause after waveInReset gives
    /// callbacks for the returned buffers time to run before Cleanup frees their memory.
    /// </summary>
    public void Stop()
    {
        if (!running && waveIn == IntPtr.Zero) return;
        running = false;
        if (waveIn != IntPtr.Zero)
        {
            try { waveInStop(waveIn); } catch { }
            try { waveInReset(waveIn); } catch { }
            try { System.Threading.Thread.Sleep(35); } catch { }
        }
        Cleanup(true);
        // lastClipUtc is left as it is, so ClippingRecently can stay true for up to a second after
        // stopping.
        lock (sync) { currentLevel = 0.0; lastDataUtc = DateTime.MinValue; }
    }

    /// <summary>
    /// Headers are unprepared while the handle is still open, then their memory is freed and the
    /// arrays unpinned. Each step swallows its own exception so one failure does not skip the rest;
    /// closeHandle false leaves the device handle open.
    /// </summary>
    private void Cleanup(bool closeHandle)
    {
        uint hdrSize = (uint)Marshal.SizeOf(typeof(WAVEHDR));
        if (waveIn != IntPtr.Zero)
        {
            foreach (CaptureBuffer b in buffers) { try { if (b.HeaderPtr != IntPtr.Zero) waveInUnprepareHeader(waveIn, b.HeaderPtr, hdrSize); } catch { } }
        }
        foreach (CaptureBuffer b in buffers) { try { if (b.HeaderPtr != IntPtr.Zero) Marshal.FreeHGlobal(b.HeaderPtr); } catch { } try { if (b.Pin.IsAllocated) b.Pin.Free(); } catch { } }
        buffers.Clear();
        if (closeHandle && waveIn != IntPtr.Zero) { try { waveInClose(waveIn); } catch { } waveIn = IntPtr.Zero; }
    }

    /// <summary>
    /// Any exception from Stop is swallowed here.
    /// </summary>
    public void Dispose() { try { Stop(); } catch { } }
}
