using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The QSO audio jobs on the winmm stand-in (stubs/winmm): its input plays SS_WAVEIN_FILE and its
/// output writes SS_WAVEOUT_FILE.
/// </summary>
public class AudioTests : IDisposable
{
    /// <summary>
    /// A GUID in the name gives each test instance its own folder, so no test finds files that
    /// another test left behind.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "ss-audio-" + Guid.NewGuid().ToString("N"));
    private readonly string recordings;

    public AudioTests()
    {
        // The folder exists before any App is built, so settings that name it as
        // QsoRecordingFolder point at a real directory.
        recordings = Path.Combine(dir, "rec");
        Directory.CreateDirectory(recordings);
    }

    public void Dispose()
    {
        // Environment variables outlive the test. Without these resets, the next App would still
        // play this test's input file or write to its output file.
        Environment.SetEnvironmentVariable("SS_WAVEIN_FILE", null);
        Environment.SetEnvironmentVariable("SS_WAVEOUT_FILE", null);
        Environment.SetEnvironmentVariable("SS_EXPLORER_LOG", null);
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// A 440 Hz tone, 16-bit mono at 48 kHz, at the given share of full scale.
    /// </summary>
    private static short[] Tone(double seconds, double amplitude)
    {
        // The sample count is 48000 × seconds, so Tone(2, 0.1) gives 96000 samples peaking near
        // 0.1 × 32767 ≈ 3277. The cast to short truncates toward zero.
        return Enumerable.Range(0, (int)(48000 * seconds)).Select(i => (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * 440 * i / 48000.0))).ToArray();
    }

    private static void WriteWav(string path, short[] samples)
    {
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // The RIFF size counts everything after its own field: 4 bytes for "WAVE", 24 for the
            // fmt chunk and 8 for the data header, which makes 36, plus the sample bytes.
            w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
            // The fmt chunk declares PCM (1), one channel, 48000 Hz, 96000 bytes per second (48000
            // × 2), 2-byte blocks and 16 bits.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
            foreach (short s in samples) w.Write(s);
        }
    }

    private static short[] ReadWav(string path)
    {
        byte[] b;
        using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { b = new byte[s.Length]; s.Read(b, 0, b.Length); }
        // Offset 12 skips "RIFF", its size and "WAVE". The loop then hops over each 8-byte chunk
        // header plus its declared length until it finds "data".
        int at = 12;
        while (at + 8 <= b.Length && Encoding(b, at) != "data") at += 8 + BitConverter.ToInt32(b, at + 4);
        // A file still being written may not have its data chunk yet.
        if (at + 8 > b.Length) return new short[0];
        // The declared length is cut to the bytes actually present, so a file that is still
        // growing returns only what has been written so far.
        int length = Math.Min(BitConverter.ToInt32(b, at + 4), b.Length - at - 8);
        // An odd trailing byte is dropped by the halving.
        short[] samples = new short[length / 2];
        Buffer.BlockCopy(b, at + 8, samples, 0, samples.Length * 2);
        return samples;
    }

    private static string Encoding(byte[] b, int at) { return System.Text.Encoding.ASCII.GetString(b, at, 4); }

    private string Input(double amplitude)
    {
        string path = Path.Combine(dir, "in.wav");
        WriteWav(path, Tone(2, amplitude));
        Environment.SetEnvironmentVariable("SS_WAVEIN_FILE", path);
        return path;
    }

    private static ToolStripMenuItem QsoMenuItem(App app, string text)
    {
        // First throws if no item of the button's context menu starts with the text.
        return app.Get<Button>("btnQsoRec").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));
    }

    [Fact]
    public void RecRecordsTheInputIntoAWavAndItsTextAndRaisesAQuietOne()
    {
        // A tone at a tenth of full scale, so that auto level has room to raise it.
        Input(0.1);
        using (var radio = new Radio())
        using (var app = new App(radio, settings: "QsoRecordingFolder=" + recordings + "\r\nQsoAutoNormalize=1\r\n"))
        {
            app.Connect();
            // The first click starts recording and the second, after about 1.5 seconds of pumping,
            // stops it.
            app.Click("btnQsoRec");
            Assert.True(app.Get<SilverShadowWaveRecorder>("qsoRecorder").IsRecording);
            App.Pump(1500);
            app.Click("btnQsoRec");
            // Message boxes are collected by App, so waiting on one that mentions QSO waits for
            // the stop to finish.
            Assert.True(app.WaitForMessage("QSO"));
            // Single requires exactly one WAV matching the pattern.
            string wav = Directory.GetFiles(recordings, "QSO_*_27_125000_FM_IC-7300.wav").Single();
            Assert.True(File.Exists(Path.ChangeExtension(wav, ".txt")));
            Assert.Contains("StartFrequencyMHz", File.ReadAllText(Path.ChangeExtension(wav, ".txt")));
            short[] recorded = ReadWav(wav);
            // A range of 1 to 3 seconds at 48 kHz allows for start and stop latency around the
            // 1.5-second pump.
            Assert.InRange(recorded.Length, 48000, 48000 * 3);
            // The tone peaks at a tenth of full scale; auto level raised it.
            int peak = recorded.Max(s => Math.Abs((int)s));
            // The lower bound is twice the input peak (3277 × 2), so a gain of at least 2 must
            // have been applied.
            Assert.InRange(peak, 3277 * 2, 32767);
        }
    }

    [Fact]
    public void TheBrowserListsPlaysAndDeletesARecording()
    {
        string wav = Path.Combine(recordings, "QSO_20261214_101500_27_185000_FM_IC-7300.wav");
        short[] tone = Tone(0.5, 0.3);
        WriteWav(wav, tone);
        File.WriteAllText(Path.ChangeExtension(wav, ".txt"), "StartFrequencyMHz=27.185000\r\nStartMode=FM\r\nRadioModel=IC-7300\r\n");
        string output = Path.Combine(dir, "out.wav");
        // Playback from the browser is captured in this file instead of being sent to a device.
        Environment.SetEnvironmentVariable("SS_WAVEOUT_FILE", output);
        using (var app = new App("Language=EN\r\nQsoRecordingFolder=" + recordings + "\r\n"))
        {
            // Yes answers the confirmation that the delete button raises.
            app.MessageAnswer = "Yes";
            bool seen = false;
            // The action runs inside the browser's own message loop, so every assertion happens
            // while the dialog is open.
            App.WhenDialog("QSO Recordings", dlg =>
            {
                ListView list = App.Find<ListView>(dlg, l => true);
                Assert.Single(list.Items.Cast<ListViewItem>());
                // The frequency column shows the StartFrequencyMHz value from the companion text
                // file.
                Assert.Equal("27.185000 MHz", list.Items[0].SubItems[1].Text);
                list.Items[0].Selected = true;
                App.Find<Button>(dlg, b => b.Text == "▶ PLAY").PerformClick();
                Assert.True(App.WaitFor(() => File.Exists(output) && ReadWav(output).Length >= tone.Length, 5000));
                App.Find<Button>(dlg, b => b.Text == "DELETE").PerformClick();
                seen = true;
            });
            QsoMenuItem(app, "BROWSE RECORDINGS").PerformClick();
            // Proves the dialog was found and its action ran before the menu click returned.
            Assert.True(seen);
            // The first samples played must equal the tone exactly, so playback leaves the samples
            // unchanged.
            Assert.Equal(tone, ReadWav(output).Take(tone.Length).ToArray());
            // The delete removes both the WAV and its text file.
            Assert.False(File.Exists(wav));
            Assert.False(File.Exists(Path.ChangeExtension(wav, ".txt")));
        }
    }

    [Fact]
    public void TheInputAndOutputChoicesListTheDevicesAndAreSaved()
    {
        using (var app = new App("Language=EN\r\n"))
        {
            string[] offered = null;
            App.WhenDialog("Recording Input", dlg =>
            {
                ComboBox devices = App.Find<ComboBox>(dlg, c => true);
                offered = devices.Items.Cast<object>().Select(o => o.ToString()).ToArray();
                devices.SelectedItem = "Microphone (PC Audio)";
                ((Button)dlg.AcceptButton).PerformClick();
            });
            QsoMenuItem(app, "RECORDING INPUT").PerformClick();
            // The order is checked too, with the automatic choice first.
            Assert.Equal(new[] { "AUTO • ICOM / USB AUDIO", "Microphone (USB Audio CODEC)", "Microphone (PC Audio)" }, offered);

            App.WhenDialog("Playback Output", dlg =>
            {
                ComboBox devices = App.Find<ComboBox>(dlg, c => true);
                offered = devices.Items.Cast<object>().Select(o => o.ToString()).ToArray();
                devices.SelectedItem = "Speakers (USB Audio CODEC)";
                ((Button)dlg.AcceptButton).PerformClick();
            });
            QsoMenuItem(app, "PLAYBACK OUTPUT").PerformClick();
            Assert.Contains("Speakers (PC Audio)", offered);
            // Read only after both dialogs have closed, so the file holds both choices.
            string ini = File.ReadAllText(app.SettingsFile);
            Assert.Contains("QsoRecordingDevice=Microphone (PC Audio)", ini);
            Assert.Contains("QsoPlaybackDevice=Speakers (USB Audio CODEC)", ini);
        }
    }

    [Fact]
    public void TheLiveMeterAndTheAudioScopeShowTheInputLevel()
    {
        // A half-scale tone, so both displays should rise above the 0.3 threshold checked below.
        Input(0.5);
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            DualAudioMeter meter = app.Get<DualAudioMeter>("qsoLevelMeter");
            // rxLevel is private, so it is read by reflection.
            FieldInfo rx = typeof(DualAudioMeter).GetField("rxLevel", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True(App.WaitFor(() => (double)rx.GetValue(meter) > 0.3, 8000));
            QsoMenuItem(app, "AUDIO SCOPE").PerformClick();
            AudioScopeDisplay scope = app.Get<AudioScopeDisplay>("audioScopeDisplay");
            FieldInfo level = typeof(AudioScopeDisplay).GetField("level", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True(App.WaitFor(() => (double)level.GetValue(scope) > 0.3, 8000));
            // Closes the scope window so that it does not outlive the form when the App is
            // disposed.
            app.Get<Form>("audioDiagForm").Close();
        }
    }

    [Fact]
    public void OpenRecordingsFolderReachesExplorer()
    {
        string log = Path.Combine(dir, "explorer.log");
        Environment.SetEnvironmentVariable("SS_EXPLORER_LOG", log);
        using (var app = new App("Language=EN\r\nQsoRecordingFolder=" + recordings + "\r\n"))
        {
            QsoMenuItem(app, "OPEN RECORDINGS FOLDER").PerformClick();
            Assert.True(App.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(recordings)));
            // No message box means that opening the folder raised no error.
            Assert.Empty(app.Messages);
        }
    }
}
