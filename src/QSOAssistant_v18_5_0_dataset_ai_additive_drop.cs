/*
 * Plays a 16-bit PCM WAV file through a chosen Windows waveOut device and paints a four-row radio
 * meter strip. SilverShadowWavePlayer reads the file's data chunk into memory, pins it, wraps it
 * in one unmanaged WAVEHDR and hands it to winmm. PlayInternal, Stop and the wait loop share the
 * device handle, the pin and the header, and Stop must release them before the next playback
 * starts. The device is opened with no callback, so the only way to see that playback finished is
 * to poll the header's done flag. CompactMeterStrip paints S, power, SWR and ALC bars from public
 * fields, lighting the receive row or the transmit rows depending on state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

public sealed class SilverShadowWavePlayer : IDisposable
{
    private const int MMSYSERR_NOERROR = 0;
    private const uint WAVE_MAPPER = 0xffffffff;
    private const ushort WAVE_FORMAT_PCM = 1;

    /// <summary>
    /// Kept only while a buffer is queued; the pinned array must not move or be collected while the
    /// driver reads from it.
    /// </summary>
    private byte[] audioData;
    private GCHandle audioPin;
    private int playDurationMs;
    /// <summary>
    /// Open waveOut device handle; IntPtr.Zero means nothing is open and Stop has nothing to reset
    /// or close.
    /// </summary>
    private IntPtr waveOut = IntPtr.Zero;
    /// <summary>
    /// Unmanaged copy of the WAVEHDR given to winmm; the driver updates its flags there, which is
    /// why it lives outside the managed heap.
    /// </summary>
    private IntPtr headerPtr = IntPtr.Zero;

    [DllImport("winmm.dll")]
    private static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveOutGetDevCaps(UIntPtr uDeviceID, out WAVEOUTCAPS pwoc, uint cbwoc);

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out IntPtr phwo, uint uDeviceID, ref WAVEFORMATEX pwfx, IntPtr dwCallback, IntPtr dwInstance, uint fdwOpen);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(IntPtr hwo, IntPtr pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(IntPtr hwo);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(IntPtr hwo);

    /// <summary>
    /// Field order and sizes follow the winmm WAVEFORMATEX layout, which waveOutOpen reads through
    /// the ref parameter.
    /// </summary>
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
    /// szPname holds at most 32 characters, so longer device names arrive truncated, and both
    /// lookups compare those truncated names.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEOUTCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
        public uint dwSupport;
    }

    public string OutputName { get; private set; }
    /// <summary>
    /// Names are trimmed and duplicates are dropped, so two devices with the same name appear once
    /// in the list and ResolveOutput picks the lower index.
    /// </summary>
    public static string[] GetOutputDeviceNames()
    {
        List<string> names = new List<string>();
        uint count = waveOutGetNumDevs();
        for (uint i = 0; i < count; i++)
        {
            WAVEOUTCAPS caps;
            if (waveOutGetDevCaps(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(WAVEOUTCAPS))) != MMSYSERR_NOERROR)
                continue;
            string name = caps.szPname == null ? "" : caps.szPname.Trim();
            if (!String.IsNullOrWhiteSpace(name) && !names.Contains(name))
                names.Add(name);
        }
        return names.ToArray();
    }

    /// <summary>
    /// Returns the first device whose trimmed name matches case-insensitively; a blank name or no
    /// match gives WAVE_MAPPER, which lets Windows pick its default output.
    /// </summary>
    private static uint ResolveOutput(string requestedName, out string actualName)
    {
        actualName = "Windows default output";
        if (String.IsNullOrWhiteSpace(requestedName))
            return WAVE_MAPPER;
        uint count = waveOutGetNumDevs();
        for (uint i = 0; i < count; i++)
        {
            WAVEOUTCAPS caps;
            if (waveOutGetDevCaps(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(WAVEOUTCAPS))) != MMSYSERR_NOERROR)
                continue;
            string name = caps.szPname == null ? "" : caps.szPname.Trim();
            if (name.Equals(requestedName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                actualName = name;
                return i;
            }
        }
        return WAVE_MAPPER;
    }

    public void Play(string filePath, string requestedOutput)
    {
        PlayInternal(filePath, requestedOutput, true);
    }

    public void PlayStrict(string filePath, string requestedOutput)
    {
        PlayInternal(filePath, requestedOutput, false);
    }

    /// <summary>
    /// Starts playback in strict mode, then blocks until the driver marks the buffer done, the
    /// caller cancels, Stop clears the header, or the time limit runs out.
    /// </summary>
    public void PlayStrictAndWait(string filePath, string requestedOutput, Func<bool> canContinue)
    {
        PlayInternal(filePath, requestedOutput, false);
        Stopwatch timer = Stopwatch.StartNew();
        // Allows the clip length plus 1600 ms but never more than 8000 ms; a 2500 ms clip waits up
        // to 4100 ms and a 7000 ms clip is capped at 8000 ms.
        int maximum = Math.Min(8000, playDurationMs + 1600);
        while (timer.ElapsedMilliseconds < maximum)
        {
            if (canContinue != null && !canContinue())
                throw new OperationCanceledException("USB Roger onderbroken.");
            IntPtr hw = headerPtr;
            if (hw == IntPtr.Zero)
                throw new InvalidOperationException("Audio-uitvoer is gestopt.");
            WAVEHDR header = (WAVEHDR)Marshal.PtrToStructure(hw, typeof(WAVEHDR));
            // Bit 1 of dwFlags is WHDR_DONE, which the driver sets in the unmanaged header once it
            // has played the whole buffer.
            if ((header.dwFlags & 1u) != 0)
                return;
            Thread.Sleep(10);
        }
        throw new TimeoutException("USB Roger audio wachtte te lang op de afspeelbesturing.");
    }

    private void PlayInternal(string filePath, string requestedOutput, bool allowDefaultFallback)
    {
        // Releases any earlier device, header and pin first, because each call reuses the same
        // fields.
        Stop();
        WAVEFORMATEX fmt;
        byte[] data;
        ReadPcmWave(filePath, out fmt, out data);
        // Example: 44100 data bytes at 88200 bytes per second gives 500 ms; the divisor is kept at
        // least 1 so a zero rate in the header cannot divide by zero.
        playDurationMs = (int)Math.Ceiling((1000.0 * data.Length) / Math.Max(1u, fmt.nAvgBytesPerSec));
        string actualOutput;
        uint deviceId = ResolveOutput(requestedOutput, out actualOutput);
        if (!allowDefaultFallback)
        {
            // In strict mode, any outcome other than an exact name match is refused, so sound
            // never goes to an unintended device.
            if (deviceId == WAVE_MAPPER || String.IsNullOrWhiteSpace(requestedOutput)
                || !actualOutput.Equals(requestedOutput.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Selected PC playback device is not available; refusing to use default audio output.");
        }
        IntPtr handle;
        int result = waveOutOpen(out handle, deviceId, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
        // Only when fallback is allowed does a failed named device get a second attempt on
        // WAVE_MAPPER, and the reported output name changes to match.
        if (result != MMSYSERR_NOERROR && deviceId != WAVE_MAPPER)
        {
            if (allowDefaultFallback)
            {
                actualOutput = "Windows default output";
                result = waveOutOpen(out handle, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
            }
        }
        if (result != MMSYSERR_NOERROR)
            throw new InvalidOperationException("Windows audio playback output could not be opened (" + result.ToString(CultureInfo.InvariantCulture) + ").");
        waveOut = handle;
        OutputName = actualOutput;
        audioData = data;
        // The pin is taken after the device opens, so a failed open leaves nothing to free.
        audioPin = GCHandle.Alloc(audioData, GCHandleType.Pinned);
        WAVEHDR header = new WAVEHDR();
        header.lpData = audioPin.AddrOfPinnedObject();
        header.dwBufferLength = (uint)audioData.Length;
        headerPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WAVEHDR)));
        Marshal.StructureToPtr(header, headerPtr, false);
        uint hSize = (uint)Marshal.SizeOf(typeof(WAVEHDR));
        // The header must be prepared on this device before waveOutWrite accepts it; on failure
        // Stop closes the device and frees the header and pin.
        result = waveOutPrepareHeader(waveOut, headerPtr, hSize);
        if (result != MMSYSERR_NOERROR)
        {
            Stop();
            throw new InvalidOperationException("Windows playback buffer preparation failed (" + result.ToString(CultureInfo.InvariantCulture) + ").");
        }
        result = waveOutWrite(waveOut, headerPtr, hSize);
        if (result != MMSYSERR_NOERROR)
        {
            Stop();
            throw new InvalidOperationException("Windows audio playback could not start (" + result.ToString(CultureInfo.InvariantCulture) + ").");
        }
    }

    /// <summary>
    /// Reads a RIFF WAVE file chunk by chunk; the fmt chunk must come before the data chunk, and
    /// only 16-bit PCM is accepted.
    /// </summary>
    private static void ReadPcmWave(string path, out WAVEFORMATEX fmt, out byte[] data)
    {
        fmt = new WAVEFORMATEX();
        data = null;
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (BinaryReader br = new BinaryReader(fs))
        {
            if (new string(br.ReadChars(4)) != "RIFF")
                throw new InvalidDataException("Not a RIFF WAV file.");
            br.ReadUInt32();
            if (new string(br.ReadChars(4)) != "WAVE")
                throw new InvalidDataException("Not a WAVE file.");
            bool fmtFound = false;
            // Each chunk header is 8 bytes, so the loop stops once fewer than 8 bytes remain.
            while (fs.Position + 8 <= fs.Length)
            {
                string id = new string(br.ReadChars(4));
                uint size = br.ReadUInt32();
                // RIFF pads odd-sized chunks with one byte, so the next chunk starts at an even
                // offset; a 17-byte chunk advances 18 bytes.
                long next = fs.Position + size + (size % 2);
                if (id == "fmt ")
                {
                    ushort fmtTag = br.ReadUInt16();
                    ushort channels = br.ReadUInt16();
                    uint sampleRate = br.ReadUInt32();
                    uint bytesPerSecond = br.ReadUInt32();
                    ushort blockAlign = br.ReadUInt16();
                    ushort bits = br.ReadUInt16();
                    // Any channel count or sample rate passes; only the format tag and the bit
                    // depth are checked.
                    if (fmtTag != WAVE_FORMAT_PCM || bits != 16)
                        throw new InvalidDataException("QSO playback supports 16-bit PCM WAV files.");
                    fmt.wFormatTag = fmtTag;
                    fmt.nChannels = channels;
                    fmt.nSamplesPerSec = sampleRate;
                    fmt.nAvgBytesPerSec = bytesPerSecond;
                    fmt.nBlockAlign = blockAlign;
                    fmt.wBitsPerSample = bits;
                    fmt.cbSize = 0;
                    fmtFound = true;
                }
                else if (id == "data")
                {
                    if (!fmtFound)
                        throw new InvalidDataException("WAV format chunk is missing.");
                    // Reads at most int.MaxValue bytes; if the file ends early, ReadBytes returns
                    // only the bytes that are present.
                    data = br.ReadBytes((int)Math.Min((long)size, int.MaxValue));
                    break;
                }
                // Jumps past unread bytes, such as fmt extension fields or unknown chunks, and
                // clamps to the file end so a size that is too large ends the loop.
                fs.Position = Math.Min(next, fs.Length);
            }
        }
        // Reached with no data also when the file has no data chunk at all.
        if (data == null || data.Length == 0)
            throw new InvalidDataException("WAV audio data is empty.");
    }

    /// <summary>
    /// Order matters: reset returns the queued buffer, the header is unprepared and the device
    /// closed, and only then are the header memory and the pin freed, so the driver never touches
    /// freed memory.
    /// </summary>
    public void Stop()
    {
        IntPtr hw = waveOut;
        if (hw != IntPtr.Zero)
        {
            // Every step swallows exceptions so that cleanup continues past a failing call.
            try { waveOutReset(hw); } catch { }
            try { Thread.Sleep(10); } catch { }
            IntPtr handlePtr = headerPtr;
            if (handlePtr != IntPtr.Zero)
            {
                try { waveOutUnprepareHeader(hw, handlePtr, (uint)Marshal.SizeOf(typeof(WAVEHDR))); } catch { }
            }
            try { waveOutClose(hw); } catch { }
            waveOut = IntPtr.Zero;
        }
        IntPtr ptr = headerPtr;
        if (ptr != IntPtr.Zero)
        {
            try { Marshal.FreeHGlobal(ptr); } catch { }
            headerPtr = IntPtr.Zero;
        }
        if (audioPin.IsAllocated)
        {
            try { audioPin.Free(); } catch { }
        }
        audioData = null;
    }

    public void Dispose()
    {
        Stop();
    }
}

public sealed class CompactMeterStrip : Control
{
    /// <summary>
    /// Painting reads these fields directly; assigning them does not repaint the control on its
    /// own.
    /// </summary>
    public int SRaw, PowerRaw, SwrRaw, AlcRaw;
    public string SValue = "--", PowerValue = "--", SwrValue = "--", AlcValue = "--";
    public bool IsConnected, IsTransmitting;

    public CompactMeterStrip()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(10, 17, 22);
    }

    /// <summary>
    /// Clamps raw/full to the range 0 to 1, so out-of-range readings draw an empty or full bar.
    /// </summary>
    private static double Fraction(int raw, int full)
    {
        return Math.Max(0, Math.Min(1, raw / (double)full));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Below this size nothing is drawn except what base.OnPaint draws.
        if (Width < 100 || Height < 80) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int rowHeight = Height / 4;
        int labelWidth = 63, valueWidth = 75;
        int barX = labelWidth;
        // Example: at a width of 300 the bar is 300 - 63 - 75 - 14 = 148 px; it never drops below
        // 12.
        int barWidth = Math.Max(12, Width - labelWidth - valueWidth - 14);
        string[] labels = new string[] { "S", "PWR", "SWR", "ALC" };
        string[] values = new string[] { SValue, PowerValue, SwrValue, AlcValue };
        // Full-scale raw values are 241 for S, 100 for power and 120 for SWR and ALC; an SwrRaw of
        // 60 fills half the bar.
        double[] fractions = new double[] { Fraction(SRaw, 241), Fraction(PowerRaw, 100), Fraction(SwrRaw, 120), Fraction(AlcRaw, 120) };
        using (Font labelFont = new Font("Segoe UI Semibold", 9, FontStyle.Bold))
        using (Font valueFont = new Font("Consolas", 9.5f, FontStyle.Bold))
        using (Pen border = new Pen(Color.FromArgb(37, 71, 81)))
        using (Brush rowBack = new SolidBrush(Color.FromArgb(15, 24, 30)))
        using (Brush track = new SolidBrush(Color.FromArgb(37, 51, 55)))
        {
            for (int i = 0; i < 4; i++)
            {
                int y = i * rowHeight;
                Rectangle row = new Rectangle(0, y, Math.Max(1, Width - 1), Math.Max(1, rowHeight - 2));
                g.FillRectangle(rowBack, row);
                g.DrawRectangle(border, row);
                // The S row is live only while receiving and the other three only while
                // transmitting; nothing is live when disconnected.
                bool enabled = IsConnected && ((i == 0 && !IsTransmitting) || (i > 0 && IsTransmitting));
                Color accent = enabled ? Color.FromArgb(111, 229, 241) : Color.FromArgb(113, 141, 148);
                TextRenderer.DrawText(g, labels[i], labelFont, new Rectangle(7, y + 1, labelWidth - 12, rowHeight - 3), accent, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // Centres the 8-pixel-high bar vertically in the row.
                int barY = y + rowHeight / 2 - 4;
                g.FillRectangle(track, barX, barY, barWidth, 8);
                if (enabled)
                {
                    int value = (int)Math.Round(fractions[i] * barWidth);
                    if (value > 0)
                    {
                        // SWR turns orange at a raw value of 80 or more, power is amber and the
                        // rest use the cyan fill.
                        Color color = (i == 2 && SwrRaw >= 80) ? Color.FromArgb(255, 145, 68) : (i == 1 ? Color.FromArgb(237, 184, 98) : Color.FromArgb(66, 208, 221));
                        using (Brush fill = new SolidBrush(color))
                            g.FillRectangle(fill, barX, barY, value, 8);
                    }
                }
                // The S reading stays visible whenever connected, even during transmit, while the
                // other rows show "--" unless they are live.
                TextRenderer.DrawText(g, enabled ? values[i] : (i == 0 && IsConnected ? values[i] : "--"), valueFont, new Rectangle(Width - valueWidth - 4, y + 1, valueWidth, rowHeight - 3), accent, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
