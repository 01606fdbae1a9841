using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// The stand-in Icom radio (stubs/radio) on a socat pty whose name Mono lists as a serial port.
/// Every frame it takes is logged, so a test can see what reached the radio.
/// </summary>
internal sealed class Radio : IDisposable
{
    public readonly string Model;
    public readonly string Link;
    public readonly string LogPath;
    private readonly string extraArgs;
    private Process socat;

    public Radio(string model = "IC-7300", string extraArgs = "")
    {
        Model = model;
        Link = "/dev/ttyUSB_SS" + model.Replace("-", "");
        LogPath = Path.Combine(Path.GetTempPath(), "ss-radio-" + Guid.NewGuid().ToString("N") + ".log");
        this.extraArgs = extraArgs;
        Start();
    }

    public static string Stubs
    {
        get
        {
            string env = Environment.GetEnvironmentVariable("SS_STUBS");
            if (!string.IsNullOrEmpty(env)) return env;
            for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "build.sh"))) return Path.Combine(d.FullName, "stubs", "out");
            throw new InvalidOperationException("stubs/out not found; run stubs/build.sh");
        }
    }

    public void Start()
    {
        string radio = "mono " + Path.Combine(Stubs, "IcomRadio.exe") + " --model " + Model + " --log " + LogPath + " " + extraArgs;
        socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Link + ",mode=666 EXEC:\"" + radio.Trim() + "\"") { UseShellExecute = false });
        if (!App.WaitFor(() => File.Exists(Link), 5000)) throw new InvalidOperationException("socat made no " + Link);
    }

    /// <summary>
    /// Pulls the line: socat ends, the radio with it, and the port leaves the system's list.
    /// </summary>
    public void Stop()
    {
        if (socat == null) return;
        try { if (!socat.HasExited) { socat.Kill(); socat.WaitForExit(3000); } } catch { }
        socat = null;
        App.WaitFor(() => !File.Exists(Link), 3000);
        try { File.Delete(Link); } catch { }
    }

    public string[] Frames()
    {
        using (var s = new FileStream(LogPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
        using (var r = new StreamReader(s))
            return r.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Substring(3)).ToArray();
    }

    /// <summary>
    /// Waits, pumping the window's messages, until the radio has taken a frame with this command
    /// and data (hex, e.g. "1C 00 01").
    /// </summary>
    public bool Got(string hex, int ms = 5000)
    {
        return App.WaitFor(() => Frames().Contains(hex), ms);
    }

    /// <summary>
    /// The frequency of the last 05 (set frequency) frame the radio took, or 0.
    /// </summary>
    public long Tuned()
    {
        string f = Frames().LastOrDefault(x => x.StartsWith("05 ") && x.Length == 17);
        if (f == null) return 0;
        long hz = 0;
        string[] b = f.Split(' ');
        for (int i = 5; i >= 1; i--) hz = hz * 100 + (Convert.ToInt32(b[i], 16) >> 4) * 10 + (Convert.ToInt32(b[i], 16) & 15);
        return hz;
    }

    public int Count(string hex) { return Frames().Count(f => f == hex); }

    /// <summary>
    /// The capability map a finished scan of this radio leaves, so connecting asks nothing.
    /// </summary>
    public string CapabilityCache(string address)
    {
        string[] read = { "FREQUENCY", "MODE_FILTER", "TX_STATUS", "ATTENUATOR", "AF_GAIN", "RF_GAIN", "SQL_LEVEL", "NR_LEVEL", "PBT1", "PBT2", "RF_POWER_SET", "MIC_GAIN", "COMP_LEVEL", "NB_LEVEL", "MONITOR_LEVEL", "VOX_GAIN", "ANTI_VOX", "PREAMP", "AGC", "NB_ON", "NR_ON", "AUTO_NOTCH", "COMP_ON", "MONITOR_ON", "VOX_ON", "SQL_STATUS", "S_METER", "PWR_METER", "SWR_METER", "ALC_METER", "COMP_METER", "FILTER_WIDTH", "TUNER_STATUS", "DIRECT_SCOPE", "TWIN_PBT", "AUTO_SQL" };
        string[] profile = { "PTT_CONTROL", "TUNE_CONTROL", "VOICE_T1_T8", "VOICE_AUDIO_MAP" };
        return "APP_VERSION=0.29.82\nMODEL=" + Model + "\nCIV_ADDRESS=0x" + address + "\nBAUD=115200\n"
            + string.Concat(read.Select(k => "CAP|" + k + "|SUPPORTED|ok\n"))
            + string.Concat(profile.Select(k => "CAP|" + k + "|PROFILE_ONLY|profile\n"))
            + "CAP|VHF_REPEATER|" + (Model == "IC-9700" ? "PROFILE_ONLY" : "NOT_MAPPED") + "|profile\n";
    }

    public void Dispose()
    {
        Stop();
        try { File.Delete(LogPath); } catch { }
    }
}
