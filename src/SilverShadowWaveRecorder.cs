/*
 * Records audio from a WinMM input device into a 16-bit PCM WAV file, while tracking level, peak,
 * clipping and a short mono history of recent samples. StartInternal picks a device (the system
 * default, an input matched by name, or the best-scored name), tries a fixed list of formats,
 * writes a placeholder header, then queues four pinned buffers and starts capture. The driver
 * calls WaveInCallback for each filled buffer; it copies the bytes, feeds the history ring and the
 * meters, appends the bytes to the file under the sync lock, and requeues the buffer while
 * recording lasts. Stop clears the flag, stops and resets the device, frees the buffers and
 * rewrites the header with the final data length. Meter fields and the ring are shared between the
 * driver thread and callers, so both sides lock on sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
#pragma warning disable 618
#pragma warning disable 67

/// <summary>
/// Handles one recording at a time: StartInternal throws while one is running, and Dispose only
/// calls Stop.
/// </summary>
public sealed class SilverShadowWaveRecorder : IDisposable
{
    private const int MMSYSERR_NOERROR = 0;
    /// <summary>
    /// Lets the system choose the default input, and also serves as the "no device found" value
    /// returned by the lookup methods.
    /// </summary>
    private const uint WAVE_MAPPER = 0xFFFFFFFF;
    private const uint CALLBACK_FUNCTION = 0x00030000;
    /// <summary>
    /// The only callback message acted on; the callback ignores all others.
    /// </summary>
    private const uint WIM_DATA = 0x3C0;
    private const ushort WAVE_FORMAT_PCM = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Copied into unmanaged memory with StructureToPtr and read back in the callback, so the field
    /// order and sizes have to match the native header exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public IntPtr lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public IntPtr dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public IntPtr lpNext;
        public IntPtr reserved;
    }

    /// <summary>
    /// The device name comes from a fixed 32-character field, and matching and scoring use that
    /// string as the driver returns it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEINCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
    }

    private delegate void WaveInProc(IntPtr hwi, uint uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);

    [DllImport("winmm.dll")]
    private static extern uint waveInGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern int waveInGetDevCaps(UIntPtr uDeviceID, out WAVEINCAPS pwic, uint cbwic);

    [DllImport("winmm.dll")]
    private static extern int waveInOpen(out IntPtr phwi, uint uDeviceID, ref WAVEFORMATEX pwfx, WaveInProc dwCallback, IntPtr dwInstance, uint fdwOpen);

    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveInStart(IntPtr hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInStop(IntPtr hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInReset(IntPtr hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInClose(IntPtr hwi);

    /// <summary>
    /// Data is pinned so the driver can write to its fixed address, and HeaderPtr is the unmanaged
    /// WAVEHDR handed to the driver; CleanupWaveIn frees both.
    /// </summary>
    private sealed class CaptureBuffer
    {
        public byte[] Data;
        public GCHandle Pin;
        public IntPtr HeaderPtr;
    }

    private readonly object sync = new object();
    /// <summary>
    /// Created once in the constructor and kept for the life of the instance, because native code
    /// holds only a function pointer to it.
    /// </summary>
    private readonly WaveInProc callback;
    private readonly List<CaptureBuffer> buffers = new List<CaptureBuffer>();
    private IntPtr waveIn = IntPtr.Zero;
    private FileStream stream;
    /// <summary>
    /// Counts the audio bytes written after the 44-byte header; Stop uses it for the final header
    /// and for the returned duration.
    /// </summary>
    private long dataBytes;
    /// <summary>
    /// Read without the lock by the callback to decide whether to write and whether to requeue the
    /// buffer.
    /// </summary>
    private bool recording;
    private WAVEFORMATEX activeFormat;
    private double currentLevel;
    private double peakLevel;
    private long clipCount;
    private long sampleCount;
    private DateTime lastClipUtc = DateTime.MinValue;
    private DateTime lastDataUtc = DateTime.MinValue;
    /// <summary>
    /// Ring of 8192 mono samples: recentWrite is the next slot to fill, and recentCount grows until
    /// it reaches 8192 and then stays there.
    /// </summary>
    private readonly short[] recentMono = new short[8192];
    private int recentWrite;
    private int recentCount;

    public string SourceName { get; private set; }
    public bool PreferredSourceFound { get; private set; }
    public string FilePath { get; private set; }
    public string LastError { get; private set; }
    public bool IsRecording { get { return recording; } }

    public double CurrentLevel { get { lock (sync) { return currentLevel; } } }
    public double PeakLevel { get { lock (sync) { return peakLevel; } } }
    public long ClipCount { get { lock (sync) { return clipCount; } } }
    public long SampleCount { get { lock (sync) { return sampleCount; } } }

    public bool DataFresh
    {
        get
        {
            lock (sync)
            {
                // True only if a buffer arrived in the last 350 ms; at 48 kHz mono each buffer
                // holds 125 ms, so data stays fresh while capture runs.
                return lastDataUtc != DateTime.MinValue && (DateTime.UtcNow - lastDataUtc).TotalMilliseconds <= 350.0;
            }
        }
    }

    public bool ClippingRecently
    {
        get
        {
            lock (sync)
            {
                // True for one second after any buffer that contained at least one sample at or
                // above the clip threshold.
                return lastClipUtc != DateTime.MinValue && (DateTime.UtcNow - lastClipUtc).TotalMilliseconds <= 1000.0;
            }
        }
    }

    /// <summary>
    /// Reflects the last format opened successfully and is zero before any open.
    /// </summary>
    public int SampleRate { get { return (int)activeFormat.nSamplesPerSec; } }
    public int Channels { get { return activeFormat.nChannels; } }

    public SilverShadowWaveRecorder()
    {
        callback = WaveInCallback;
    }

    /// <summary>
    /// Returns up to maxSamples of the newest samples, oldest first; a negative or zero request
    /// gives an empty array. Example: recentWrite=100 and count=300 give start=-200+8192=7992, so
    /// the copy reads slots 7992..8191 and then 0..99.
    /// </summary>
    public short[] GetRecentSamples(int maxSamples)
    {
        lock (sync)
        {
            int count = Math.Min(Math.Max(0, maxSamples), recentCount);
            short[] result = new short[count];
            int start = recentWrite - count;
            if (start < 0) start += recentMono.Length;
            for (int i = 0; i < count; i++)
                result[i] = recentMono[(start + i) % recentMono.Length];
            return result;
        }
    }

    /// <summary>
    /// Averages the 16-bit little-endian channels of each frame into one mono sample; a trailing
    /// partial frame is dropped. Example: stereo frames are 4 bytes, so count=10 gives usable=8 and
    /// two samples. Summing in int avoids overflow, and the division truncates toward zero.
    /// </summary>
    private void PushRecentSamples(byte[] data, int count)
    {
        int channels = Math.Max(1, (int)activeFormat.nChannels);
        int frameBytes = channels * 2;
        int usable = count - count % frameBytes;
        lock (sync)
        {
            for (int pos = 0; pos < usable; pos += frameBytes)
            {
                int sum = 0;
                for (int ch = 0; ch < channels; ch++)
                {
                    int idx = pos + ch * 2;
                    short v = (short)(data[idx] | (data[idx + 1] << 8));
                    sum += v;
                }
                recentMono[recentWrite] = (short)(sum / channels);
                recentWrite = (recentWrite + 1) % recentMono.Length;
                if (recentCount < recentMono.Length) recentCount++;
            }
        }
    }

    /// <summary>
    /// The first matching check wins, and 0 means the name is not preferred.
    /// </summary>
    private static int DeviceScore(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return 0;
        string upper = name.ToUpperInvariant();
        if (upper.Contains("IC-7300") || upper.Contains("IC-7610") || upper.Contains("IC-7300MK2")) return 120;
        if (upper.Contains("ICOM")) return 110;
        if (upper.Contains("USB AUDIO CODEC")) return 100;
        if (upper.Contains("USB AUDIO")) return 80;
        return 0;
    }

    /// <summary>
    /// Returns trimmed, non-empty names in device order, without case-sensitive duplicates; devices
    /// whose capability query fails are skipped.
    /// </summary>
    public static string[] GetInputDeviceNames()
    {
        List<string> names = new List<string>();
        uint total = waveInGetNumDevs();
        for (uint id = 0; id < total; id++)
        {
            WAVEINCAPS cap;
            int rc = waveInGetDevCaps(new UIntPtr(id), out cap, (uint)Marshal.SizeOf(typeof(WAVEINCAPS)));
            if (rc != MMSYSERR_NOERROR) continue;
            string device = cap.szPname == null ? "" : cap.szPname.Trim();
            if (!string.IsNullOrWhiteSpace(device) && !names.Contains(device)) names.Add(device);
        }
        return names.ToArray();
    }

    /// <summary>
    /// Takes the first device whose trimmed name equals the trimmed request, ignoring case; on
    /// failure deviceId stays WAVE_MAPPER.
    /// </summary>
    private static bool TryFindInputByName(string requestedName, out uint deviceId, out string actualName)
    {
        deviceId = WAVE_MAPPER;
        actualName = "";
        if (string.IsNullOrWhiteSpace(requestedName)) return false;
        uint total = waveInGetNumDevs();
        for (uint id = 0; id < total; id++)
        {
            WAVEINCAPS cap;
            int rc = waveInGetDevCaps(new UIntPtr(id), out cap, (uint)Marshal.SizeOf(typeof(WAVEINCAPS)));
            if (rc != MMSYSERR_NOERROR) continue;
            string device = cap.szPname == null ? "" : cap.szPname.Trim();
            if (!device.Equals(requestedName.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            deviceId = id;
            actualName = device;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps the first device with the strictly highest score, so on a tie the lower id wins. If no
    /// device scores above 0, it returns WAVE_MAPPER with found set to false.
    /// </summary>
    private static uint FindPreferredInput(out string name, out bool found)
    {
        name = "";
        found = false;
        uint total = waveInGetNumDevs();
        int best = 0;
        uint bestId = WAVE_MAPPER;
        for (uint id = 0; id < total; id++)
        {
            WAVEINCAPS cap;
            int rc = waveInGetDevCaps(new UIntPtr(id), out cap, (uint)Marshal.SizeOf(typeof(WAVEINCAPS)));
            if (rc != MMSYSERR_NOERROR) continue;
            int score = DeviceScore(cap.szPname);
            if (score <= best) continue;
            best = score;
            bestId = id;
            name = cap.szPname == null ? "" : cap.szPname.Trim();
        }

        if (best > 0)
        {
            found = true;
            return bestId;
        }

        name = "Windows default input";
        return WAVE_MAPPER;
    }

    /// <summary>
    /// Builds a 16-bit PCM format; for example, 48000 Hz stereo gives nBlockAlign=4 and
    /// nAvgBytesPerSec=192000. The handle and format are stored only on success.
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

        IntPtr handle;
        int rc = waveInOpen(out handle, deviceId, ref fmt, callback, IntPtr.Zero, CALLBACK_FUNCTION);
        if (rc != MMSYSERR_NOERROR) return false;

        waveIn = handle;
        activeFormat = fmt;
        return true;
    }

    public void Start(string filePath, string requestedSource)
    {
        StartInternal(filePath, requestedSource, false);
    }

    public void StartWindowsDefaultMicrophone(string filePath)
    {
        StartInternal(filePath, null, true);
    }

    private void StartInternal(string filePath, string requestedSource, bool useWindowsDefault)
    {
        if (recording) throw new InvalidOperationException("QSO recorder is already running.");
        FilePath = filePath;
        LastError = "";
        dataBytes = 0;

        // Meters and the ring are reset under the lock because the public getters read them from
        // other threads.
        lock (sync)
        {
            currentLevel = 0;
            peakLevel = 0;
            clipCount = 0;
            sampleCount = 0;
            lastClipUtc = DateTime.MinValue;
            lastDataUtc = DateTime.MinValue;
            recentWrite = 0;
            recentCount = 0;
Array.Clear(recentMono, 0, recentMono.Length);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(filePath));

        uint deviceId;
        string actual;
        // The source comes from the system default, an explicit name that must exist, or automatic
        // scoring that must find a scored device.
        if (useWindowsDefault)
        {
            deviceId = WAVE_MAPPER;
            actual = "Windows default microphone";
            PreferredSourceFound = true;
        }
        else if (!string.IsNullOrWhiteSpace(requestedSource))
        {
            string requestedActual;
            if (!TryFindInputByName(requestedSource, out deviceId, out requestedActual))
                throw new InvalidOperationException("Selected recording input is not available: " + requestedSource);
            actual = requestedActual;
            PreferredSourceFound = true;
        }
        else
        {
            bool found;
            deviceId = FindPreferredInput(out actual, out found);
            if (!found || deviceId == WAVE_MAPPER)
                throw new InvalidOperationException("No Icom / USB Audio recording input is available.");
            PreferredSourceFound = true;
        }
        SourceName = actual;

        bool opened = false;
        // Tries 48 kHz mono, 48 kHz stereo, 44.1 kHz mono and 44.1 kHz stereo, in that order; the
        // first format the device accepts wins.
        int[,] formats = new int[,] { { 48000, 1 }, { 48000, 2 }, { 44100, 1 }, { 44100, 2 } };
        for (int i = 0; i < formats.GetLength(0) && !opened; i++)
            opened = TryOpen(deviceId, formats[i, 0], formats[i, 1]);

        if (!opened)
            throw new InvalidOperationException(useWindowsDefault ? "Windows standard microphone cannot be opened through WinMM. Check Windows Settings > System > Sound > Input and desktop-app microphone access." : "The selected recording input could not be opened through WinMM.");

        try
        {
            // FileMode.Create truncates any existing file, and FileShare.Read lets other readers
            // open the file while recording.
            stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            // Writes a zero-length placeholder header, which Stop later rewrites with the real
            // size.
            WriteWaveHeader(stream, activeFormat, 0);

            // About an eighth of a second per buffer, with a floor of 4096 bytes; 48 kHz mono
            // gives 96000/8=12000 bytes.
            int bufferSize = (int)Math.Max(4096U, activeFormat.nAvgBytesPerSec / 8U);
            uint hdrSize = (uint)Marshal.SizeOf(typeof(WAVEHDR));
            for (int i = 0; i < 4; i++)
            {
                CaptureBuffer b = new CaptureBuffer();
                b.Data = new byte[bufferSize];
                b.Pin = GCHandle.Alloc(b.Data, GCHandleType.Pinned);

                WAVEHDR h = new WAVEHDR();
                h.lpData = b.Pin.AddrOfPinnedObject();
                h.dwBufferLength = (uint)b.Data.Length;
                h.dwBytesRecorded = 0;
                // Each buffer is added to the list before it is prepared, so the catch block frees
                // it even if preparation fails.
                b.HeaderPtr = Marshal.AllocHGlobal((int)hdrSize);
                Marshal.StructureToPtr(h, b.HeaderPtr, false);
                buffers.Add(b);

                int rc = waveInPrepareHeader(waveIn, b.HeaderPtr, hdrSize);
                if (rc != MMSYSERR_NOERROR) throw new InvalidOperationException("Windows audio buffer preparation failed (" + rc.ToString(CultureInfo.InvariantCulture) + ").");
                rc = waveInAddBuffer(waveIn, b.HeaderPtr, hdrSize);
                if (rc != MMSYSERR_NOERROR) throw new InvalidOperationException("Windows audio buffer queue failed (" + rc.ToString(CultureInfo.InvariantCulture) + ").");
            }

            // Set before waveInStart, because a callback that sees recording false neither writes
            // nor requeues its buffer.
            recording = true;
            int started = waveInStart(waveIn);
            if (started != MMSYSERR_NOERROR) throw new InvalidOperationException("Windows audio recording could not start (" + started.ToString(CultureInfo.InvariantCulture) + ").");
        }
        catch
        {
            // Unprepares and frees the buffers, closes the handle and the file, then rethrows; the
            // file is left on disk with its zero-length header.
            recording = false;
            CleanupWaveIn(false);
            try { if (stream != null) stream.Dispose(); } catch { }
            stream = null;
            throw;
        }
    }

    /// <summary>
    /// Runs on a driver thread; every exception is caught and kept in LastError so none escapes
    /// into native code.
    /// </summary>
    private void WaveInCallback(IntPtr hwi, uint uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
    {
        if (uMsg != WIM_DATA || dwParam1 == IntPtr.Zero) return;

        try
        {
            WAVEHDR h = (WAVEHDR)Marshal.PtrToStructure(dwParam1, typeof(WAVEHDR));

            if (recording && h.dwBytesRecorded > 0 && stream != null)
            {
                // The copy is capped at the buffer length, so the read never goes past the pinned
                // array.
                int count = (int)Math.Min(h.dwBytesRecorded, h.dwBufferLength);
                byte[] chunk = new byte[count];
                Marshal.Copy(h.lpData, chunk, 0, count);

                // Downmix into a ring buffer for the recent waveform history;
                // this never touches the WAV file.
                PushRecentSamples(chunk, count);

                int peak = 0;
                long clips = 0;
                long samples = 0;
                // Scans every 16-bit sample across all channels. short.MinValue maps to 32768
                // because Math.Abs would overflow on it. Example: -32768 gives a=32768, counts as
                // a clip, and sets the level to 1.0.
                for (int i = 0; i + 1 < count; i += 2)
                {
                    short v = (short)(chunk[i] | (chunk[i + 1] << 8));
                    int a = v == short.MinValue ? 32768 : Math.Abs((int)v);
                    if (a > peak) peak = a;
                    if (a >= 32760) clips++;
                    samples++;
                }
                double level = peak / 32768.0;

                // locked records whether Enter succeeded, so finally exits only a lock actually
                // taken. recording and stream are checked again inside because Stop may have
                // cleared them since the first check.
                bool locked = false;
                try
                {
                    System.Threading.Monitor.Enter(sync, ref locked);
                    if (recording && stream != null)
                    {
                        stream.Write(chunk, 0, chunk.Length);
                        dataBytes += chunk.Length;
                        currentLevel = level;
                        if (level > peakLevel) peakLevel = level;
                        clipCount += clips;
                        lastDataUtc = DateTime.UtcNow;
                        if (clips > 0) lastClipUtc = DateTime.UtcNow;
                        sampleCount += samples;
                    }
                }
                finally
                {
                    if (locked) System.Threading.Monitor.Exit(sync);
                }
            }

            // Requeues the same header with its count reset. Once recording is false, buffers are
            // no longer requeued, which lets Stop drain the device.
            if (recording && waveIn != IntPtr.Zero)
            {
                h.dwBytesRecorded = 0;
                Marshal.StructureToPtr(h, dwParam1, false);
                waveInAddBuffer(waveIn, dwParam1, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }

    /// <summary>
    /// Returns the length of the written audio; for example, 960000 bytes at 96000 bytes/s gives 10
    /// s. Returns zero when nothing was started.
    /// </summary>
    public TimeSpan Stop()
    {
        if (!recording && stream == null) return TimeSpan.Zero;

        // Cleared first so that callbacks stop writing and requeuing; the reset returns pending
        // buffers, and the 60 ms sleep gives callbacks in progress time to finish.
        recording = false;
        if (waveIn != IntPtr.Zero)
        {
            try { waveInStop(waveIn); } catch { }
            try { waveInReset(waveIn); } catch { }
            try { System.Threading.Thread.Sleep(60); } catch { }
        }
        CleanupWaveIn(true);

        // The header is rewritten under the lock so it cannot interleave with a callback's write.
        lock (sync)
        {
            if (stream != null)
            {
                try
                {
                    stream.Flush();
                    stream.Position = 0;
                    WriteWaveHeader(stream, activeFormat, dataBytes);
                    stream.Flush();
                }
                finally
                {
                    stream.Dispose();
                    stream = null;
                }
            }
        }

        double seconds = activeFormat.nAvgBytesPerSec > 0 ? (double)dataBytes / (double)activeFormat.nAvgBytesPerSec : 0.0;
        return TimeSpan.FromSeconds(Math.Max(0.0, seconds));
    }

    /// <summary>
    /// Unprepares every header while the handle is still open, then frees the unmanaged headers and
    /// pins, then closes the handle and sets it to zero, whatever closeHandle is.
    /// </summary>
    private void CleanupWaveIn(bool closeHandle)
    {
        uint hdrSize = (uint)Marshal.SizeOf(typeof(WAVEHDR));
        if (waveIn != IntPtr.Zero)
        {
            foreach (CaptureBuffer b in buffers)
            {
                try { if (b.HeaderPtr != IntPtr.Zero) waveInUnprepareHeader(waveIn, b.HeaderPtr, hdrSize); } catch { }
            }
        }

        foreach (CaptureBuffer b in buffers)
        {
            try { if (b.HeaderPtr != IntPtr.Zero) Marshal.FreeHGlobal(b.HeaderPtr); } catch { }
            try { if (b.Pin.IsAllocated) b.Pin.Free(); } catch { }
        }
        buffers.Clear();

        if (closeHandle && waveIn != IntPtr.Zero)
        {
            try { waveInClose(waveIn); } catch { }
            waveIn = IntPtr.Zero;
        }
        else if (!closeHandle && waveIn != IntPtr.Zero)
        {
            try { waveInClose(waveIn); } catch { }
            waveIn = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Writes the 44-byte header: the RIFF size is 36 plus the data size, and the data size is
    /// clamped to uint.MaxValue. Example: 960000 bytes gives a RIFF size of 960036. leaveOpen is
    /// true, so the stream stays usable afterwards.
    /// </summary>
    private static void WriteWaveHeader(Stream output, WAVEFORMATEX fmt, long bytes)
    {
        BinaryWriter bw = new BinaryWriter(output, Encoding.ASCII, true);
        uint dataSize = bytes > uint.MaxValue ? uint.MaxValue : (uint)bytes;

        bw.Write(Encoding.ASCII.GetBytes("RIFF"));
        bw.Write((uint)(36 + dataSize));
        bw.Write(Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(Encoding.ASCII.GetBytes("fmt "));
        bw.Write((uint)16);
        bw.Write((ushort)WAVE_FORMAT_PCM);
        bw.Write(fmt.nChannels);
        bw.Write(fmt.nSamplesPerSec);
        bw.Write(fmt.nAvgBytesPerSec);
        bw.Write(fmt.nBlockAlign);
        bw.Write(fmt.wBitsPerSample);
        bw.Write(Encoding.ASCII.GetBytes("data"));
        bw.Write(dataSize);
        bw.Flush();
    }

    /// <summary>
    /// Errors from Stop are swallowed so that disposal does not throw.
    /// </summary>
    public void Dispose()
    {
        try { Stop(); } catch { }
    }
}
