/*
 * Builds the main window through App, with or without a settings file, and checks its layout, how
 * settings are saved and reloaded across a restart, the language switch, and Smart Scan's refusal
 * and settings dialog. Private fields and methods are reached by reflection through Get, Set and
 * Call.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class MainWindowTests
{
    [Fact]
    public void TheMainWindowBuildsItsUiAndClosingSavesTheSettings()
    {
        using (var app = new App())
        {
            Assert.NotNull(app.Get<SpectrumPanel>("spectrum"));
            // The array holds one more entry than the 40 checked for.
            Assert.Equal(40, app.Get<Button[]>("chButtons").Length - 1);
            // With no settings file the window starts in Dutch, which is also what closing saves.
            Assert.Equal("GEREED", app.Get<string>("statusText"));
            app.Form.Close();
            Assert.True(app.Form.IsDisposed || !app.Form.Visible);
            Assert.Contains("Language=NL", File.ReadAllText(app.SettingsFile));
        }
    }

    [Fact]
    public void SettingsSurviveARestart()
    {
        string saved;
        using (var app = new App("Language=EN\r\nLastFreq20M=14074000\r\nMeterStyle=2\r\nSmartScanFrom=5\r\nSmartScanTo=12\r\n"))
        {
            Assert.True(app.Get<bool>("englishUi"));
            Assert.Equal(14074000, app.Get<System.Collections.Generic.Dictionary<string, long>>("lastFreqs")["20M"]);
            Assert.Equal(2, app.Get<int>("meterStyle"));
            Assert.Equal(5, app.Get<int>("smartScanStart"));
            // The field is changed directly and then saved by calling the private SaveSettings,
            // without any dialog.
            app.Set("smartScanEnd", 30);
            app.Call("SaveSettings");
            saved = File.ReadAllText(app.SettingsFile);
        }
        // A second window is built from the saved text, as after a restart.
        using (var app = new App(saved))
        {
            Assert.Equal(30, app.Get<int>("smartScanEnd"));
            Assert.Equal(14074000, app.Get<System.Collections.Generic.Dictionary<string, long>>("lastFreqs")["20M"]);
            Assert.Equal(2, app.Get<int>("meterStyle"));
            Assert.True(app.Get<bool>("englishUi"));
        }
    }

    [Fact]
    public void TheLanguageSwitchRelabelsTheUi()
    {
        using (var app = new App())
        {
            Button connect = app.Get<Button>("btnConnect");
            string dutch = connect.Text;
            app.Click("miLanguageEnglish");
            Assert.NotEqual(dutch, connect.Text);
            Assert.Contains("CONNECT", connect.Text);
            app.Click("miLanguageDutch");
            // Switching back restores the exact original text.
            Assert.Equal(dutch, connect.Text);
        }
    }

    [Fact]
    public void SmartScanRefusesWithoutARadioAndItsDialogSavesWhatItIsGiven()
    {
        using (var app = new App())
        {
            app.Click("btnSmartScan");
            // Without a connected radio the scan does not start, and only the status text reports
            // it.
            Assert.False(app.Get<bool>("smartScanRunning"));
            Assert.Contains("SMART SCAN", app.Get<string>("statusText"));

            App.WhenDialog("Smart Scan", dlg =>
            {
                var boxes = new System.Collections.Generic.List<NumericUpDown>();
                // Only direct children are gathered, so boxes keep the order in which they sit in
                // dlg.Controls.
                foreach (Control c in dlg.Controls) if (c is NumericUpDown) boxes.Add((NumericUpDown)c);
                boxes[0].Value = 9; boxes[1].Value = 19; boxes[2].Value = 2500;
                App.Find<CheckBox>(dlg, c => true).Checked = true;
                ((Button)dlg.AcceptButton).PerformClick();
            });
            // The dialog is shown modally, which is why its answer was registered beforehand.
            app.Call("ShowSmartScanSettings");
            string ini = File.ReadAllText(app.SettingsFile);
            Assert.Contains("SmartScanFrom=9", ini);
            Assert.Contains("SmartScanTo=19", ini);
            Assert.Contains("SmartScanDwellMs=2500", ini);
            Assert.Contains("SmartScanActiveOnly=1", ini);
        }
    }
}
