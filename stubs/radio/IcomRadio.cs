// Stand-in for an Icom radio on its CI-V port (IC-7300 at 0x94 unless told otherwise); not the
// vendor's firmware. socat runs it on the far end of the virtual serial line: CI-V frames arrive on
// stdin and the radio's replies leave on stdout. It keeps a radio's state, answers each read with
// the frame Silver Shadow's parser expects, takes each set with FB (FA for what it does not know),
// answers only its own address, and streams scope sweeps while 27 11 01 is on.
//
//   mono IcomRadio.exe [--model IC-7300|IC-9700] [--log file] [--set ADDR=VALUE]...
//                      [--signal HZ/LEVEL]... [--sweep-ms N]
//
// --set presets a 1A 05 setting (decimal address, value); --signal replaces the default signals
// (no ':' or ',' in the arguments, since socat's EXEC takes them).
// With --log every frame it takes is appended as "RX <hex>", for tests to read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

public sealed class IcomRadio
{
    private const int Samples = 475;
    private const int Divisions = 11;
    private const int AmplitudeMax = 160;

    private readonly object sync = new object();
    private readonly Stream output;
    private readonly StreamWriter log;
    private readonly Random noise = new Random(7300);
    private readonly byte address;
    private readonly List<long[]> signals = new List<long[]>();
    private readonly Dictionary<int, int> levels = new Dictionary<int, int>();
    private readonly Dictionary<int, int> switches = new Dictionary<int, int>();
    private readonly Dictionary<int, int> settings = new Dictionary<int, int>();
    private readonly Dictionary<int, long[]> edges = new Dictionary<int, long[]>();
    private readonly Dictionary<string, byte[]> stored = new Dictionary<string, byte[]>();
    private readonly int sweepMs = 150;

    private long frequency = 27125000;
    private byte mode = 5, filter = 1;
    private int tx, tuner, att;
    private DateTime keyedUntil = DateTime.MaxValue;
    private bool scopeOn = true, scopeOut;
    private int scopeMode = 1, scopeRange = 16, scopeEdge = 3;
    private long scopeSpan = 50000;

    public static int Main(string[] args)
    {
        string model = "IC-7300", logPath = null;
        List<string> sets = new List<string>(), sigs = new List<string>();
        int sweep = 150;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--model") model = args[i + 1];
            else if (args[i] == "--log") logPath = args[i + 1];
            else if (args[i] == "--set") sets.Add(args[i + 1]);
            else if (args[i] == "--signal") sigs.Add(args[i + 1]);
            else if (args[i] == "--sweep-ms") sweep = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
        }
        byte addr;
        if (model == "IC-7300") addr = 0x94;
        else if (model == "IC-9700") addr = 0xA2;
        else { Console.Error.WriteLine("unknown model " + model); return 2; }
        IcomRadio radio = new IcomRadio(addr, Console.OpenStandardOutput(), logPath, sweep);
        if (model == "IC-9700") radio.frequency = 145500000;
        foreach (string s in sets) { string[] p = s.Split('='); radio.settings[int.Parse(p[0], CultureInfo.InvariantCulture)] = int.Parse(p[1], CultureInfo.InvariantCulture); }
        if (sigs.Count > 0) radio.signals.Clear();
        foreach (string s in sigs) { string[] p = s.Split('/'); radio.signals.Add(new[] { long.Parse(p[0], CultureInfo.InvariantCulture), long.Parse(p[1], CultureInfo.InvariantCulture) }); }
        radio.Run(Console.OpenStandardInput());
        return 0;
    }

    private IcomRadio(byte address, Stream output, string logPath, int sweepMs)
    {
        this.address = address;
        this.output = output;
        this.sweepMs = sweepMs;
        if (logPath != null) log = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        // Signals on CB channels 9 (27.065), 19 (27.185) and 30 (27.305 MHz) and on 20 m FT8.
        signals.Add(new long[] { 27065000, 150 });
        signals.Add(new long[] { 27185000, 110 });
        signals.Add(new long[] { 27305000, 90 });
        signals.Add(new long[] { 14074000, 130 });
        int[] level128 = { 0x01, 0x06, 0x07, 0x08, 0x0B, 0x0E, 0x12, 0x15, 0x16, 0x17 };
        foreach (int l in level128) levels[l] = 128;
        levels[0x02] = 255;
        levels[0x03] = 80;
        levels[0x0A] = 255;
        switches[0x12] = 2;
        // CI-V Transceive ON, USB port unlinked, USB echo back OFF: the recommended IC-7300 setup.
        settings[71] = 1;
        settings[74] = 1;
        settings[75] = 0;
    }

    private void Run(Stream input)
    {
        Thread timer = new Thread(TimerLoop) { IsBackground = true };
        timer.Start();
        List<byte> frame = new List<byte>();
        byte[] buffer = new byte[4096];
        int n;
        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                byte b = buffer[i];
                // A frame starts with FE FE and ends at the first FD; anything else is skipped.
                if (frame.Count < 2 && b != 0xFE) { frame.Clear(); continue; }
                if (frame.Count == 2 && b == 0xFE) continue;
                frame.Add(b);
                if (b != 0xFD) continue;
                if (frame.Count >= 6 && frame[2] == address) lock (sync) Handle(frame.ToArray());
                frame.Clear();
            }
        }
    }

    private void TimerLoop()
    {
        DateTime nextSweep = DateTime.UtcNow;
        while (true)
        {
            Thread.Sleep(10);
            lock (sync)
            {
                // A voice memory or a tune keys the radio only for a while.
                if (tx == 1 && DateTime.UtcNow >= keyedUntil) { tx = 0; keyedUntil = DateTime.MaxValue; }
                if (!scopeOn || !scopeOut || DateTime.UtcNow < nextSweep) continue;
                nextSweep = DateTime.UtcNow.AddMilliseconds(sweepMs);
                SendSweep();
            }
        }
    }

    private void Handle(byte[] f)
    {
        if (log != null) log.WriteLine("RX " + BitConverter.ToString(f, 4, f.Length - 5).Replace("-", " "));
        int cmd = f[4];
        int len = f.Length - 6;
        byte[] d = new byte[Math.Max(0, len)];
        Array.Copy(f, 5, d, 0, d.Length);
        switch (cmd)
        {
            case 0x03: Reply(0x03, Freq(frequency)); return;
            case 0x04: Reply(0x04, mode, filter); return;
            case 0x05: if (len == 5) { frequency = ReadFreq(d, 0); Ok(); } else Ng(); return;
            case 0x06: if (len >= 1) { mode = d[0]; if (len >= 2) filter = d[1]; Ok(); } else Ng(); return;
            case 0x11: if (len == 0) Reply(0x11, (byte)att); else { att = d[0]; Ok(); } return;
            case 0x14:
                if (len == 1 && levels.ContainsKey(d[0])) { int v = levels[d[0]]; Reply(0x14, d[0], Bcd(v / 100), Bcd(v % 100)); }
                else if (len == 3) { levels[d[0]] = Unbcd(d[1]) * 100 + Unbcd(d[2]); Ok(); }
                else Ng();
                return;
            case 0x15: Meter(d); return;
            case 0x16:
                if (len == 1) { int v; switches.TryGetValue(d[0], out v); Reply(0x16, d[0], (byte)v); }
                else if (len == 2) { switches[d[0]] = d[1]; Ok(); }
                else Ng();
                return;
            case 0x1A: Settings(d); return;
            case 0x1C: Transmit(d); return;
            case 0x28:
                // 28 00 T plays voice memory T on air for about a second; 28 00 00 stops it.
                if (len == 2 && d[0] == 0x00 && d[1] <= 8) { tx = d[1] == 0 ? 0 : 1; keyedUntil = d[1] == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(1000); Ok(); }
                else Ng();
                return;
            case 0x27: Scope(d); return;
            case 0x0D: case 0x0E: case 0x0F: case 0x10: case 0x1B:
                // The VHF/UHF repeater settings are only kept.
                if (len == 0) { Ng(); return; }
                stored[cmd.ToString("X2") + (cmd == 0x1B ? d[0].ToString("X2") : "")] = d;
                Ok();
                return;
            default: Ng(); return;
        }
    }

    private void Meter(byte[] d)
    {
        if (d.Length != 1) { Ng(); return; }
        if (d[0] == 0x01) { Reply(0x15, 0x01, (byte)(SMeter() >= levels[0x03] / 2 ? 1 : 0)); return; }
        int v;
        if (d[0] == 0x02) v = SMeter();
        else if (d[0] == 0x11) v = tx == 1 ? 213 * levels[0x0A] / 255 + noise.Next(-3, 4) : 0;
        else if (d[0] == 0x12) v = tx == 1 ? 20 : 0;
        else if (d[0] == 0x13) v = tx == 1 ? noise.Next(40, 91) : 0;
        else if (d[0] == 0x14) v = tx == 1 && Switch(0x44) == 1 ? noise.Next(20, 61) : 0;
        else { Ng(); return; }
        v = Math.Max(0, Math.Min(255, v));
        Reply(0x15, d[0], Bcd(v / 100), Bcd(v % 100));
    }

    private void Settings(byte[] d)
    {
        if (d.Length == 1 && d[0] == 0x03) { Reply(0x1A, 0x03, Bcd(mode == 2 ? 29 : mode == 5 ? 0 : filter == 1 ? 34 : filter == 2 ? 28 : 22)); return; }
        if (d.Length < 3 || d[0] != 0x05) { Ng(); return; }
        int addr = Unbcd(d[1]) * 100 + Unbcd(d[2]);
        if (d.Length == 3)
        {
            int v;
            // An address it was not told about reads 05, the middle of the tone settings.
            if (!settings.TryGetValue(addr, out v)) v = 5;
            Reply(0x1A, 0x05, d[1], d[2], Bcd(v));
        }
        else { settings[addr] = Unbcd(d[3]); Ok(); }
    }

    private void Transmit(byte[] d)
    {
        if (d.Length == 1 && d[0] == 0x00) { Reply(0x1C, 0x00, (byte)tx); return; }
        if (d.Length == 1 && d[0] == 0x01) { Reply(0x1C, 0x01, (byte)tuner); return; }
        if (d.Length == 2 && d[0] == 0x00 && d[1] <= 1) { tx = d[1]; keyedUntil = DateTime.MaxValue; Ok(); return; }
        if (d.Length == 2 && d[0] == 0x01 && d[1] <= 1) { tuner = d[1]; Ok(); return; }
        // 1C 01 02 tunes: the tuner goes on and the radio keys for a moment.
        if (d.Length == 2 && d[0] == 0x01 && d[1] == 2) { tuner = 1; tx = 1; keyedUntil = DateTime.UtcNow.AddMilliseconds(1500); Ok(); return; }
        Ng();
    }

    private void Scope(byte[] d)
    {
        if (d.Length < 2) { Ng(); return; }
        byte sub = d[0];
        // 27 14, 15, 16, 1A and 1D carry the receiver byte 00 after the sub-command.
        if (sub == 0x10) scopeOn = d[1] == 1;
        else if (sub == 0x11) scopeOut = d[1] == 1;
        else if (sub == 0x14 && d.Length == 3) scopeMode = d[2];
        else if (sub == 0x15 && d.Length == 7) scopeSpan = ReadFreq(d, 2);
        else if (sub == 0x16 && d.Length == 3) scopeEdge = d[2];
        else if (sub == 0x1E && d.Length == 13) { scopeRange = d[1]; edges[d[1] * 16 + d[2]] = new[] { ReadFreq(d, 3), ReadFreq(d, 8) }; }
        else if ((sub == 0x1A || sub == 0x1D || sub == 0x13) && d.Length >= 2) { }
        else { Ng(); return; }
        Ok();
    }

    private int Switch(int sub) { int v; switches.TryGetValue(sub, out v); return v; }

    private int SignalAt(long hz, long width)
    {
        int best = 0;
        foreach (long[] s in signals) if (Math.Abs(hz - s[0]) < width) best = Math.Max(best, (int)s[1]);
        return best;
    }

    /// <summary>
    /// A noise floor of 8-18, or the signal within 3 kHz; 40 less with ATT, 10 more per preamp
    /// step, and nothing while transmitting.
    /// </summary>
    private int SMeter()
    {
        if (tx == 1) return 0;
        int v = Math.Max(8 + noise.Next(11), SignalAt(frequency, 3000));
        if (att != 0) v -= 40;
        v += 10 * Switch(0x02);
        return Math.Max(0, Math.Min(241, v));
    }

    private void SendSweep()
    {
        long low, high;
        if (scopeMode == 0) { low = frequency - scopeSpan; high = frequency + scopeSpan; }
        else
        {
            long[] e;
            if (!edges.TryGetValue(scopeRange * 16 + scopeEdge, out e)) { low = frequency / 1000000 * 1000000; high = low + 1000000; }
            else { low = e[0]; high = e[1]; }
        }
        byte[] samples = new byte[Samples];
        for (int i = 0; i < Samples; i++)
        {
            long hz = low + (high - low) * i / (Samples - 1);
            double v = 20 + noise.Next(21);
            foreach (long[] s in signals)
            {
                double x = (hz - s[0]) / 2000.0;
                v = Math.Max(v, s[1] * 0.6 * Math.Exp(-x * x / 2));
            }
            // Samples stay below FD, which would end the frame.
            samples[i] = (byte)Math.Max(0, Math.Min(AmplitudeMax, (int)v));
        }
        List<byte> first = new List<byte> { 0x00, 0x00, 0x01, 0x11, Bcd(scopeMode == 0 ? 0 : 1) };
        if (scopeMode == 0) { first.AddRange(Freq(frequency)); first.AddRange(Freq(scopeSpan)); }
        else { first.AddRange(Freq(low)); first.AddRange(Freq(high)); }
        first.Add(0x00);
        Reply(0x27, first.ToArray());
        // Divisions 2 to 11 carry 50 samples each, the last one 25.
        for (int div = 2, at = 0; div <= Divisions; div++)
        {
            int count = div == Divisions ? Samples - at : 50;
            byte[] data = new byte[4 + count];
            data[0] = 0x00; data[1] = 0x00; data[2] = Bcd(div); data[3] = 0x11;
            Array.Copy(samples, at, data, 4, count);
            at += count;
            Reply(0x27, data);
        }
    }

    private void Ok() { Reply(0xFB); }
    private void Ng() { Reply(0xFA); }

    private void Reply(byte cmd, params byte[] data)
    {
        byte[] f = new byte[6 + data.Length];
        f[0] = 0xFE; f[1] = 0xFE; f[2] = 0xE0; f[3] = address; f[4] = cmd;
        Array.Copy(data, 0, f, 5, data.Length);
        f[f.Length - 1] = 0xFD;
        try { output.Write(f, 0, f.Length); output.Flush(); } catch (IOException) { Environment.Exit(0); }
    }

    private static byte Bcd(int v) { return (byte)(((v / 10) % 10) << 4 | (v % 10)); }
    private static int Unbcd(byte b) { return (b >> 4) * 10 + (b & 0x0F); }

    /// <summary>
    /// Five BCD bytes, least significant pair first: 14074000 is 00 40 07 14 00.
    /// </summary>
    private static byte[] Freq(long hz)
    {
        byte[] b = new byte[5];
        for (int i = 0; i < 5; i++) { b[i] = Bcd((int)(hz % 100)); hz /= 100; }
        return b;
    }

    private static long ReadFreq(byte[] d, int at)
    {
        long hz = 0;
        for (int i = 4; i >= 0; i--) hz = hz * 100 + Unbcd(d[at + i]);
        return hz;
    }
}
