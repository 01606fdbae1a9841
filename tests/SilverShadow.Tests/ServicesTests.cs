using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class ServicesTests : IDisposable
{
    /// <summary>
    /// The Guid makes the directory name unique, so tests never share output files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "ss-files-" + Guid.NewGuid().ToString("N"));

    public ServicesTests() { Directory.CreateDirectory(dir); }
    /// <summary>
    /// Errors from the recursive delete are swallowed, so cleanup cannot fail a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    private static string Http(string path)
    {
        // A null proxy sends the request straight to the loopback server.
        return App.Off(() => { using (var wc = new WebClient { Proxy = null }) return wc.DownloadString("http://127.0.0.1:8787" + path); });
    }

    /// <summary>
    /// One rigctl session: each command's reply lines, read until the server falls quiet.
    /// </summary>
    private static List<string[]> Cat(params string[] commands)
    {
        return App.Off(() =>
        {
            var replies = new List<string[]>();
            using (var client = new TcpClient("127.0.0.1", 4532))
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true })
            {
                // The 400 ms timeout is what ends a reply. Once the server is quiet that long,
                // ReadLine throws IOException, the catch closes that command's line list, and the
                // next command is written. A closed connection ends the loop instead, with
                // ReadLine returning null.
                client.ReceiveTimeout = 400;
                foreach (string c in commands)
                {
                    writer.WriteLine(c);
                    var lines = new List<string>();
                    try { string l; while ((l = reader.ReadLine()) != null) lines.Add(l); } catch (IOException) { }
                    replies.Add(lines.ToArray());
                }
            }
            return replies;
        }, 30000);
    }

    [Fact]
    public void ThePhoneRemoteServesItsPageStateAndControlsBehindThePin()
    {
        using (var radio = new Radio())
        using (var app = new App(radio, settings: "PhoneRemotePin=2468\r\n"))
        {
            app.Connect();
            app.Click("miPhoneRemote");
            Assert.True(app.WaitForMessage("PIN: 2468"));
            Assert.Contains("<html", Http("/").ToLowerInvariant());
            // A wrong PIN must get "unauthorized", while the right one returns the state with the
            // starting frequency.
            Assert.Contains("unauthorized", Http("/api/state?pin=1357"));
            Assert.Contains("\"freqHz\":27125000", Http("/api/state?pin=2468"));
            Http("/api/tune?ch=19&pin=2468");
            Assert.True(radio.Got("05 00 50 18 27 00"));
            Http("/api/roger?tone=2&pin=2468");
            Assert.True(radio.Got("28 00 02"));
            Http("/api/auto?on=1&pin=2468");
            Assert.True(app.Get<bool>("autoRoger"));
            // Tuning to channel 9 (27065000) with the wrong PIN must leave the radio elsewhere,
            // even after 500 ms of pumping.
            Http("/api/tune?ch=9&pin=1357");
            App.Pump(500);
            Assert.NotEqual(27065000, radio.Tuned());
        }
    }

    [Fact]
    public void TheCatBrokerAnswersRigctlAndKeysOnlyWhenAllowed()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            // Replies are indexed in command order. "T 1" gets RPRT -9 because TX is not yet
            // allowed, "X" gets RPRT -11, and "\dump_state" must return more than ten lines.
            List<string[]> r = Cat("f", "F 27185000", "m", "M USB 2400", "t", "T 1", "v", "s", "j", "z", "_", "\\dump_state", "X");
            Assert.Equal(new[] { "27125000" }, r[0]);
            Assert.Equal(new[] { "RPRT 0" }, r[1]);
            Assert.True(radio.Got("05 00 50 18 27 00"));
            Assert.Equal("FM", r[2][0]);
            Assert.Equal(new[] { "RPRT 0" }, r[3]);
            Assert.True(radio.Got("06 01 01"));
            Assert.Equal(new[] { "0" }, r[4]);
            Assert.Equal(new[] { "RPRT -9" }, r[5]);
            Assert.Equal(new[] { "VFOA" }, r[6]);
            Assert.Equal(new[] { "0", "VFOA" }, r[7]);
            Assert.Equal(new[] { "0" }, r[8]);
            Assert.Equal(new[] { "0" }, r[9]);
            Assert.StartsWith("Silver Shadow 0.29.82", r[10][0]);
            Assert.True(r[11].Length > 10);
            Assert.Equal(new[] { "RPRT -11" }, r[12]);
            // After "\quit" the server sends nothing for the next command in that session.
            Assert.Empty(Cat("\\quit", "f")[1]);

            // The handler is registered before the menu opens the hub, so it runs when that dialog
            // appears. It allows TX, applies, runs the hub test and waits for its message before
            // closing.
            App.WhenDialog("External Apps Hub", hub =>
            {
                App.Find<CheckBox>(hub, c => c.Text.Contains("TX")).Checked = true;
                App.Find<Button>(hub, b => b.Text == "APPLY").PerformClick();
                App.Find<Button>(hub, b => b.Text == "HUB TEST").PerformClick();
                App.WaitFor(() => app.Messages.Count > 0);
                hub.Close();
            });
            app.Menu("EXTERNAL APPS");
            // On failure, the message lists every message the app showed.
            Assert.True(app.WaitForMessage("OK  get_freq"), string.Join(" | ", app.Messages));
            Assert.True(app.Get<bool>("catBrokerAllowTx"));
            List<string[]> keyed = Cat("T 1", "t", "T 0");
            Assert.Equal(new[] { "RPRT 0" }, keyed[0]);
            Assert.Equal(new[] { "1" }, keyed[1]);
            Assert.Equal(new[] { "RPRT 0" }, keyed[2]);
            Assert.True(radio.Got("1C 00 01"));
            Assert.True(radio.Got("1C 00 00"));
            // A client that leaves while keyed is taken back to receive.
            int offs = radio.Count("1C 00 00");
            // The session closes after "T 1" with no "T 0", so any further unkey must come from
            // the broker itself.
            Assert.Equal(new[] { "RPRT 0" }, Cat("T 1")[0]);
            Assert.True(App.WaitFor(() => radio.Count("1C 00 00") > offs));
        }
    }

    [Fact]
    public void TheCivRecorderCapturesTrafficThatReplayPlaysBackWithoutARadio()
    {
        string ssrec = Path.Combine(dir, "capture.ssrec");
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            // The file dialog's answer is set up before the menu item opens it.
            App.FileDialog("CI-V Recorder", ssrec);
            app.Menu("CI-V RECORDER");
            Assert.True(app.Get<bool>("civRecorderRunning"));
            app.Get<Button[]>("chButtons")[19].PerformClick();
            // The radio's frequency is read back within the slow poll's round.
            App.Pump(2500);
            app.Menu("CI-V RECORDER");
            // Disconnecting ends the session whose capture is read back below.
            app.Click("btnConnect");
            // The capture must hold the radio's full reply to the frequency read, channel 19's
            // data between FE FE and FD.
            Assert.True(App.WaitFor(() => File.ReadAllText(ssrec).Contains("|RX|FE FE E0 94 03 00 50 18 27 00 FD")));
            Assert.Contains("# Model=IC-7300", File.ReadAllText(ssrec));

            // The replay speed is chosen before loading. Replay puts the app in replayMode without
            // connecting and rebuilds frequency and mode from the captured traffic.
            app.Menu("4.0x");
            App.FileDialog("CI-V Replay", ssrec);
            app.Menu("LOAD .ssrec");
            Assert.True(app.Get<bool>("replayMode"));
            Assert.False(app.Get<bool>("connected"));
            Assert.True(App.WaitFor(() => app.Get<Label>("lblFreq").Text == "27.185.000" && app.Get<Label>("lblMode").Text.StartsWith("FM")));
            app.Menu("1.0x");
            App.FileDialog("CI-V Replay", ssrec);
            app.Menu("LOAD .ssrec");
            App.Pump(300);
            // Pressing connect while a replay runs stops the replay, leaving neither replay nor
            // connection.
            app.Click("btnConnect");
            Assert.False(app.Get<bool>("replayMode"));
            Assert.False(app.Get<bool>("connected"));
            Assert.Equal("CI-V REPLAY • STOPPED", app.Get<string>("statusText"));
        }
    }

    [Fact]
    public void TheDiagnosticPackHoldsItsFilesWithoutThePinAndSendingRefuses()
    {
        string zipPath = Path.Combine(dir, "pack.zip");
        using (var radio = new Radio())
        using (var app = new App(radio, settings: "PhoneRemotePin=9753\r\n"))
        {
            app.Connect();
            App.FileDialog("Diagnostic Pack", zipPath);
            app.Menu("CREATE DIAGNOSTIC PACK");
            Assert.True(app.WaitForMessage("Diagnostic pack saved"));
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                // Names are sorted ordinally so the check does not depend on archive order.
                // Exactly these four entries are allowed.
                Assert.Equal(new[] { "README.txt", "capability.sscap", "config_sanitized.txt", "diagnostics.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
                string config = new StreamReader(zip.GetEntry("config_sanitized.txt").Open()).ReadToEnd();
                Assert.Contains("PHONE_REMOTE_PIN=<redacted>", config);
                // The PIN digits must appear nowhere in the config.
                Assert.DoesNotContain("9753", config);
            }

            App.FileDialog("Diagnostic Pack", Path.Combine(dir, "send.zip"));
            app.Menu("CREATE + SEND TO SERVER");
            // Sending fails because the server cannot be reached, so this waits up to 40 s for
            // that message.
            Assert.True(app.WaitForMessage("Cannot reach the Silver Shadow diagnostic ZIP server", 40000));

            string txt = Path.Combine(dir, "legacy.txt");
            App.FileDialog("Export Diagnostics", txt);
            app.Menu("LEGACY TEXT EXPORT");
            Assert.Contains("IC-7300", File.ReadAllText(txt));
        }
    }

    [Fact]
    public void TheAudioSettingsWindowWritesLevelsAndKeepsEqPresets()
    {
        using (var radio = new Radio())
        using (var app = new App(radio))
        {
            app.Connect();
            app.Click("btnVoiceStudioMain");
            SilverShadowVoiceRogerStudioForm studio = app.Get<SilverShadowVoiceRogerStudioForm>("voiceRogerStudio");
            // The level arrays are private fields read through reflection. The first control of
            // each is pressed at its right edge, which is expected to write 255 to both levels.
            FieldInfo tx = studio.GetType().GetField("txLevels", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo rx = studio.GetType().GetField("rxLevels", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (RigLevelControl level in new[] { ((RigLevelControl[])tx.GetValue(studio))[0], ((RigLevelControl[])rx.GetValue(studio))[0] })
            {
                ControlTests.Raise(level, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, level.Width - 1, 10, 0));
                ControlTests.Raise(level, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, level.Width - 1, 10, 0));
            }
            Assert.True(radio.Got("14 0B 02 55"));
            Assert.True(radio.Got("14 02 02 55"));

            studio.SelectDsp();
            Button save = App.Find<Button>(studio, b => b.Text == "P1 SAVE");
            // The first presses read the radio's values; the preset is saved once all are in. The
            // tone mode (first field) follows the radio's mode, the MIC level (second) is the 255 set above.
            Assert.True(App.WaitFor(() => { save.PerformClick(); return System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(app.SettingsFile), "VoicePreset1=[0-2],255,"); }, 8000));
            int micWrites = radio.Count("14 0B 02 55");
            App.Find<Button>(studio, b => b.Text == "P1 LOAD").PerformClick();
            // Loading the preset must resend the stored MIC level, so its frame count grows.
            Assert.True(App.WaitFor(() => radio.Count("14 0B 02 55") > micWrites));
            Assert.True(radio.Got("1A 05 01 91 05"));
            studio.Close();
        }
    }

    [Fact]
    public void GeneralSettingsSurviveARestartAndWhatsNewOpens()
    {
        string saved;
        // No radio and default settings; the settings file text is carried into a second App to
        // stand for a restart.
        using (var app = new App())
        {
            foreach (string item in new[] { "HOOFDKLEUR", "FREQUENTIEKLEUR" })
            {
                App.WhenDialog("Color", dlg =>
                {
                    // The second child of the base colour grid is the swatch clicked. Its OnClick
                    // is protected, so it is invoked through reflection, and the colour is
                    // expected to come back white after the restart.
                    Control swatch = App.Find<Control>(dlg, c => c.GetType().Name == "BaseColorControl").Controls[1];
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(swatch, new object[] { EventArgs.Empty });
                    App.Find<Button>(dlg, b => b.Text == "OK").PerformClick();
                });
                app.Menu(item);
            }
            // The accent must have left its default of 184, 134, 62.
            Assert.NotEqual(System.Drawing.Color.FromArgb(184, 134, 62).ToArgb(), app.Get<System.Drawing.Color>("themeAccent").ToArgb());
            app.Menu("English");
            Assert.Equal("CONNECT", app.Get<Button>("btnConnect").Text);
            app.Menu("COMPACT / SMALL SCREEN");
            app.Menu("85%");
            app.Menu("WHAT'S NEW");
            Assert.True(app.WaitForMessage("What's New"));
            // The form is closed before the settings file is read, and that text then starts the
            // second App.
            app.Form.Close();
            saved = File.ReadAllText(app.SettingsFile);
        }
        using (var app = new App(saved))
        {
            Assert.True(app.Get<bool>("englishUi"));
            Assert.Equal(1, app.Get<int>("screenLayoutMode"));
            Assert.Equal(85, app.Get<int>("preferredDisplayZoom"));
            // White must reach the window's accent field, the shared theme and the frequency label
            // alike.
            Assert.Equal(System.Drawing.Color.White.ToArgb(), app.Get<System.Drawing.Color>("themeAccent").ToArgb());
            Assert.Equal(System.Drawing.Color.White.ToArgb(), SilverShadowTheme.Accent.ToArgb());
            Assert.Equal(System.Drawing.Color.White.ToArgb(), app.Get<Label>("lblFreq").ForeColor.ToArgb());
        }
    }
}
