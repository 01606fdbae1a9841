/*
 * Builds the form's Tools context menu in one pass. It creates a dark ContextMenuStrip, adds
 * toggles, radio-style submenus and action items, and wires each Click to a handler that changes a
 * form field, sends a radio command, or calls another form method. Preference handlers follow one
 * order: write the field, push the value to the meter or spectrum control if that control exists,
 * call SaveSettings, then set statusText. Items whose text or visibility changes later are kept in
 * fields; the rest are locals. The last calls group some locals and apply the renderer, so they
 * must come after every item has been added.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

public sealed partial class SilverShadowForm : Form
{
	private void BuildToolsMenu()
	{
		toolsMenu = new ContextMenuStrip();
		toolsMenu.BackColor = Color.FromArgb(11, 18, 24);
		toolsMenu.ForeColor = Color.FromArgb(210, 225, 228);
		toolsMenu.ShowImageMargin = false;
		toolsMenu.Renderer = new SilverShadowMenuRenderer();

		miNr = new ToolStripMenuItem("NR • --");
		// Acts only while connected, so offline clicks change nothing, not even the status. The
		// next state is 0 only when nrOn is exactly 1. For example, nrOn 1 sends 0, while nrOn 0
		// or any other value sends 1. The field is updated right after SendCiv returns, without
		// waiting for any reply from the radio.
		miNr.Click += delegate
		{
			if (!connected)
				return;

			int next = nrOn == 1 ? 0 : 1;
			SendCiv(new byte[] { 0x16, 0x40, (byte)next });
			nrOn = next;
			statusText = "NR • " + (next == 1 ? "ON" : "OFF");
		};
		toolsMenu.Items.Add(miNr);

		miNotch = new ToolStripMenuItem("AUTO NOTCH • --");
		// Same toggle rule as NR, applied to autoNotchOn, with a different second byte in the
		// command.
		miNotch.Click += delegate
		{
			if (!connected)
				return;

			int next = autoNotchOn == 1 ? 0 : 1;
			SendCiv(new byte[] { 0x16, 0x41, (byte)next });
			autoNotchOn = next;
			statusText = "AUTO NOTCH • " + (next == 1 ? "ON" : "OFF");
		};
		toolsMenu.Items.Add(miNotch);

		// The preamp submenu passes the fixed values 0, 1 and 2 to SetPreampMode. Unlike NR, no
		// connected check is made here.
		miPreamp = new ToolStripMenuItem("P.AMP • --");
		ToolStripMenuItem pOff = new ToolStripMenuItem("OFF");
		ToolStripMenuItem p1 = new ToolStripMenuItem("P.AMP1");
		ToolStripMenuItem p2 = new ToolStripMenuItem("P.AMP2");
		pOff.Click += delegate { SetPreampMode(0); };
		p1.Click += delegate { SetPreampMode(1); };
		p2.Click += delegate { SetPreampMode(2); };
		miPreamp.DropDownItems.Add(pOff);
		miPreamp.DropDownItems.Add(p1);
		miPreamp.DropDownItems.Add(p2);
		toolsMenu.Items.Add(miPreamp);

		miTuner = new ToolStripMenuItem("TUNER • --");
		miTuner.Click += delegate
		{
			ToggleTuner();
		};
		toolsMenu.Items.Add(miTuner);

		miTuneStart = new ToolStripMenuItem("TUNE • START");
		miTuneStart.Click += delegate { StartTunerTune(); };
		toolsMenu.Items.Add(miTuneStart);

		miMeterStyle = new ToolStripMenuItem("METER STYLE");
		// A name's position in meterNames is its style number, from 0 for "SS HUD" to 4 for "SS
		// DEPTH 3D". The index is stored in Tag, and the initial check mark comes from the current
		// meterStyle.
		string[] meterNames = new string[] { "SS HUD", "DIGITAL", "ANALOG", "SS NEXUS", "SS DEPTH 3D" };
		for (int i = 0; i < meterNames.Length; i++)
		{
			int idx = i;
			ToolStripMenuItem mi = new ToolStripMenuItem(meterNames[i]);
			mi.Tag = idx;
			mi.Checked = meterStyle == idx;
			// The style is read from the clicked item's Tag. Every sibling is then re-marked, so
			// only the item whose Tag equals the new meterStyle stays checked.
			mi.Click += delegate(object sender, EventArgs e)
			{
				ToolStripMenuItem sel = sender as ToolStripMenuItem;
				if (sel == null)
					return;

				meterStyle = (int)sel.Tag;
				foreach (ToolStripItem it in miMeterStyle.DropDownItems)
				{
					ToolStripMenuItem x = it as ToolStripMenuItem;
					if (x != null)
						x.Checked = ((int)x.Tag) == meterStyle;
				}

				// When sMeter is null, only the field and the saved settings change.
				if (sMeter != null)
					sMeter.MeterStyle = meterStyle;

				SaveSettings();
				statusText = "METER STYLE • " + sel.Text;
			};
			miMeterStyle.DropDownItems.Add(mi);
		}
		toolsMenu.Items.Add(miMeterStyle);

		miScopeStyle = new ToolStripMenuItem("SCOPE STYLE");
		// Same Tag and check-mark pattern as the meter styles, with scope styles numbered 0 to 5.
		string[] scopeNames = new string[] { "SS ORIGINAL / CRISP", "SS DEEP 3D", "SS SPECTRUM 3D",
			"SS SDR PANADAPTER", "SS SDR LIVE DEPTH", "SS PERSISTENCE" };
		for (int i = 0; i < scopeNames.Length; i++)
		{
			int idx = i;
			ToolStripMenuItem mi = new ToolStripMenuItem(scopeNames[i]);
			mi.Tag = idx;
			mi.Checked = scopeVisualStyle == idx;
			mi.Click += delegate(object sender, EventArgs e)
			{
				ToolStripMenuItem sel = sender as ToolStripMenuItem;
				if (sel == null)
					return;

				scopeVisualStyle = (int)sel.Tag;
				foreach (ToolStripItem it in miScopeStyle.DropDownItems)
				{
					ToolStripMenuItem x = it as ToolStripMenuItem;
					if (x != null)
						x.Checked = ((int)x.Tag) == scopeVisualStyle;
				}

				// Invalidate forces a repaint, so the new style appears without waiting for new
				// scope data.
				if (spectrum != null)
				{
					spectrum.VisualStyle = scopeVisualStyle;
					spectrum.Invalidate();
				}

				SaveSettings();
				statusText = "SCOPE STYLE • " + sel.Text;
			};
			miScopeStyle.DropDownItems.Add(mi);
		}
		toolsMenu.Items.Add(miScopeStyle);
		toolsMenu.Items.Add(new ToolStripSeparator());

		// The caption reflects the current count; for example, scopeAverageCount 4 gives "SCOPE
		// AVG • 4x".
		miAvg = new ToolStripMenuItem("SCOPE AVG • " + scopeAverageCount.ToString() + "x");
		int[] averageValues = new int[] { 1, 2, 4, 8 };
		foreach (int value in averageValues)
		{
			int averageValue = value;
			ToolStripMenuItem mi = new ToolStripMenuItem(averageValue.ToString() + "x");
			// Choosing 8 sets AverageCount to 8, resets the spectrum's processing, saves, and
			// shows "SCOPE AVG • 8x". No check marks are kept in this submenu.
			mi.Click += delegate
			{
				scopeAverageCount = averageValue;
				if (spectrum != null)
				{
					spectrum.AverageCount = scopeAverageCount;
					spectrum.ResetProcessing();
				}
				SaveSettings();
				statusText = "SCOPE AVG • " + averageValue.ToString() + "x";
			};
			miAvg.DropDownItems.Add(mi);
		}
		toolsMenu.Items.Add(miAvg);

		miPeak = new ToolStripMenuItem("PEAK HOLD • OFF");
		// Peak hold flips a bool and needs no connection. It follows the same reset-then-save
		// steps as the averaging items.
		miPeak.Click += delegate
		{
			scopePeakHold = !scopePeakHold;
			if (spectrum != null)
			{
				spectrum.PeakHoldEnabled = scopePeakHold;
				spectrum.ResetProcessing();
			}
			SaveSettings();
			statusText = scopePeakHold ? "PEAK HOLD • ON" : "PEAK HOLD • OFF";
		};
		toolsMenu.Items.Add(miPeak);

		miScopeHold = new ToolStripMenuItem("SCOPE HOLD • OFF");
		miScopeHold.Click += delegate
		{
			ToggleScopeDisplayHold();
		};
		toolsMenu.Items.Add(miScopeHold);

		ToolStripMenuItem miTwinCenter = new ToolStripMenuItem("TWIN PBT • CENTER 128/128");
		miTwinCenter.Click += delegate { CenterTwinPbt(); };
		toolsMenu.Items.Add(miTwinCenter);

		ToolStripMenuItem miScopeSpeed = new ToolStripMenuItem("RADIO SCOPE SPEED");
		AddScopeSpeedMenuItem(miScopeSpeed, "FAST", 0);
		AddScopeSpeedMenuItem(miScopeSpeed, "MID", 1);
		AddScopeSpeedMenuItem(miScopeSpeed, "SLOW", 2);
		toolsMenu.Items.Add(miScopeSpeed);

		ToolStripMenuItem miScopeVbw = new ToolStripMenuItem("SCOPE VBW");
		ToolStripMenuItem miVbwNarrow = new ToolStripMenuItem("NARROW");
		// The VBW command goes out only while connected, but the status text is set whether or not
		// anything was sent.
		miVbwNarrow.Click += delegate
		{
			if (connected)
				SendScopeMainSetting(0x1D, 0x00);
			statusText = "SCOPE VBW • NARROW";
		};
		ToolStripMenuItem miVbwWide = new ToolStripMenuItem("WIDE");
		miVbwWide.Click += delegate
		{
			if (connected)
				SendScopeMainSetting(0x1D, 0x01);
			statusText = "SCOPE VBW • WIDE";
		};
		miScopeVbw.DropDownItems.Add(miVbwNarrow);
		miScopeVbw.DropDownItems.Add(miVbwWide);
		toolsMenu.Items.Add(miScopeVbw);

		miAutoSql = new ToolStripMenuItem("AUTO SQL • OFF");
		// Values 0 to 3 map to the labels OFF, LOW, NORMAL and HIGH, and the number itself is what
		// StartAutoSql receives.
		int[] values = new int[] { 0, 1, 2, 3 };
		foreach (int value in values)
		{
			int autoValue = value;
			string label = autoValue == 0 ? "OFF" : (autoValue == 1 ? "LOW" : (autoValue == 2 ? "NORMAL" : "HIGH"));
			ToolStripMenuItem mi = new ToolStripMenuItem(label);
			mi.Click += delegate
			{
				StartAutoSql(autoValue);
			};
			miAutoSql.DropDownItems.Add(mi);
		}
		toolsMenu.Items.Add(miAutoSql);

		toolsMenu.Items.Add(new ToolStripSeparator());
		miTxTimeout = new ToolStripMenuItem("TX TIMEOUT • OFF");
		// Timeouts are stored in seconds, and 0 is labelled OFF; for example, 120 shows as "120
		// sec". Only the field and the saved settings change here.
		int[] timeoutValues = new int[] { 0, 30, 60, 120, 180 };
		foreach (int value in timeoutValues)
		{
			int seconds = value;
			ToolStripMenuItem mi = new ToolStripMenuItem(seconds == 0 ? "OFF" : seconds.ToString() + " sec");
			mi.Click += delegate
			{
				txTimeoutSeconds = seconds;
				SaveSettings();
				statusText = seconds == 0 ? "TX TIMEOUT • OFF" : "TX TIMEOUT • " + seconds.ToString() + " sec";
			};
			miTxTimeout.DropDownItems.Add(mi);
		}
		toolsMenu.Items.Add(miTxTimeout);

		toolsMenu.Items.Add(new ToolStripSeparator());
		ToolStripMenuItem miTestRadio = new ToolStripMenuItem(L("TEST RADIO / AUTO-DETECT", "TEST RADIO / AUTO-DETECT"));
		miTestRadio.Click += delegate
		{
			TestRadioAutoDetect();
		};
		toolsMenu.Items.Add(miTestRadio);

		ToolStripMenuItem miRadioScanner = new ToolStripMenuItem(L("RADIO CAPABILITY SCANNER v3...", "RADIO CAPABILITY SCANNER v3..."));
		miRadioScanner.Click += delegate
		{
			StartCapabilityScanner(false);
		};
		toolsMenu.Items.Add(miRadioScanner);

		ToolStripMenuItem miRadioSend = new ToolStripMenuItem(L("LAATSTE RADIO REPORT VERSTUREN...", "SEND LAST RADIO REPORT..."));
		miRadioSend.Click += delegate
		{
			SendLastCapabilityReport();
		};
		toolsMenu.Items.Add(miRadioSend);

		ToolStripMenuItem miDiagnostics = new ToolStripMenuItem(L("DIAGNOSTIC PACK", "DIAGNOSTIC PACK"));
		ToolStripMenuItem miDiagnosticsPack = new ToolStripMenuItem(L("MAAK DIAGNOSTIC PACK (.ZIP)...", "CREATE DIAGNOSTIC PACK (.ZIP)..."));
		miDiagnosticsPack.Click += delegate
		{
			ExportDiagnosticPack(false);
		};
		ToolStripMenuItem miDiagnosticsUpload = new ToolStripMenuItem(L("MAAK + STUUR NAAR SERVER...", "CREATE + SEND TO SERVER..."));
		miDiagnosticsUpload.Click += delegate
		{
			ExportDiagnosticPack(true);
		};
		ToolStripMenuItem miLegacyDiagnostics = new ToolStripMenuItem(L("OUDE TEKSTEXPORT...", "LEGACY TEXT EXPORT..."));
		miLegacyDiagnostics.Click += delegate
		{
			ExportDiagnostics();
		};
		miDiagnostics.DropDownItems.Add(miDiagnosticsPack);
		miDiagnostics.DropDownItems.Add(miDiagnosticsUpload);
		miDiagnostics.DropDownItems.Add(new ToolStripSeparator());
		miDiagnostics.DropDownItems.Add(miLegacyDiagnostics);
		toolsMenu.Items.Add(miDiagnostics);
		miCivRecorder = new ToolStripMenuItem("CI-V RECORDER • OFF");
		// The menu text is refreshed right after the recorder toggles.
		miCivRecorder.Click += delegate
		{
			ToggleCivRecorder();
			UpdateToolsMenuText();
		};
		toolsMenu.Items.Add(miCivRecorder);

		miCivReplay = new ToolStripMenuItem("CI-V REPLAY / RADIO SIM");
		ToolStripMenuItem miCivReplayLoad = new ToolStripMenuItem("LOAD .ssrec...");
		miCivReplayLoad.Click += delegate
		{
			StartCivReplay();
		};
		ToolStripMenuItem miCivReplayStop = new ToolStripMenuItem("STOP REPLAY");
		miCivReplayStop.Click += delegate
		{
			StopCivReplay();
		};
		ToolStripMenuItem miCivReplaySpeed = new ToolStripMenuItem("SPEED");
		// Speeds are formatted with the invariant culture, so 0.5 always reads "0.5x" whatever the
		// machine's decimal separator is.
		double[] speedValues = new double[] { 0.5, 1.0, 2.0, 4.0 };
		foreach (double speedValue in speedValues)
		{
			ToolStripMenuItem miSpeed = new ToolStripMenuItem(speedValue.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "x");
			// Each item's handler captures its own copy of the speed.
			double selectedValue = speedValue;
			miSpeed.Click += delegate
			{
				SetCivReplaySpeed(selectedValue);
			};
			miCivReplaySpeed.DropDownItems.Add(miSpeed);
		}
		miCivReplay.DropDownItems.Add(miCivReplayLoad);
		miCivReplay.DropDownItems.Add(miCivReplayStop);
		miCivReplay.DropDownItems.Add(miCivReplaySpeed);
		toolsMenu.Items.Add(miCivReplay);
		// The VHF repeater item comes ready-built from a separate method and is added as returned.
		miVhfRepeater = BuildVhfRepeaterMenu();
		toolsMenu.Items.Add(miVhfRepeater);
		// These items get no caption when created here.
		miRecommendedRadioSetup = new ToolStripMenuItem();
		miRecommendedRadioSetup.Click += delegate
		{
			BeginRecommendedRadioSetupWizard(false);
		};
		toolsMenu.Items.Add(miRecommendedRadioSetup);
		miExternalApps = new ToolStripMenuItem();
		miExternalApps.Click += delegate
		{
			ShowExternalAppsHub();
		};
		toolsMenu.Items.Add(miExternalApps);
		miMk2ExternalDisplay = new ToolStripMenuItem(L("EXTERN MK2-DISPLAY...", "EXTERNAL MK2 DISPLAY..."));
		miMk2ExternalDisplay.Click += delegate
		{
			OpenMk2ExternalDisplay();
		};
		toolsMenu.Items.Add(miMk2ExternalDisplay);

		ToolStripMenuItem miRestartScope = new ToolStripMenuItem(L("SCOPE HANDMATIG HERSTARTEN...", "RESTART SCOPE MANUALLY..."));
		miRestartScope.Click += delegate
		{
			RestartScopeOnUserRequest();
		};
		toolsMenu.Items.Add(miRestartScope);

		ToolStripMenuItem miSmartScanMenu = new ToolStripMenuItem(L("SMART SCAN 1–40...", "SMART SCAN 1–40..."));
		miSmartScanMenu.Click += delegate
		{
			ShowSmartScanSettings();
		};
		toolsMenu.Items.Add(miSmartScanMenu);
		ToolStripMenuItem miSmartScanStopMenu = new ToolStripMenuItem(L("SMART SCAN STOP", "SMART SCAN STOP"));
		miSmartScanStopMenu.Click += delegate
		{
			StopSmartScan("Tools");
		};
		toolsMenu.Items.Add(miSmartScanStopMenu);
		ToolStripMenuItem miVoiceStudio = new ToolStripMenuItem(L("VOICE STUDIO • LIVE MIC TEST...", "VOICE STUDIO • LIVE MIC TEST..."));
		miVoiceStudio.Click += delegate
		{
			OpenVoiceStudio();
		};
		toolsMenu.Items.Add(miVoiceStudio);
		ToolStripMenuItem miUsbRogerLibrary = new ToolStripMenuItem(L("USB ROGER • EIGEN PIEPJES...", "USB ROGER • CUSTOM BEEPS..."));
		miUsbRogerLibrary.Click += delegate
		{
			OpenUsbRogerLibrary();
		};
		toolsMenu.Items.Add(miUsbRogerLibrary);
		toolsMenu.Items.Add(new ToolStripSeparator());

		miPhoneRemote = new ToolStripMenuItem();
		miPhoneRemote.Click += delegate
		{
			TogglePhoneRemote();
			UpdateToolsMenuText();
		};
		toolsMenu.Items.Add(miPhoneRemote);

		miFreqColor = new ToolStripMenuItem(L("FREQUENTIEKLEUR...", "FREQUENCY COLOR..."));
		miFreqColor.Click += delegate
		{
			ChooseFrequencyColor();
		};
		toolsMenu.Items.Add(miFreqColor);

		miWhatsNew = new ToolStripMenuItem(L("WAT IS NIEUW • v0.29.82", "WHAT'S NEW • v0.29.82"));
		miWhatsNew.Click += delegate
		{
			ShowWhatsNew();
		};
		toolsMenu.Items.Add(miWhatsNew);

		miLicenseInfo = new ToolStripMenuItem("LICENSE INFO");
		miLicenseInfo.Click += delegate
		{
			// The key is shortened only when it is longer than 8 characters. A 20-character key
			// shows its first 6 characters, four bullets, then its last 4; a key of 8 or fewer
			// characters is shown whole. During a trial, the remaining trial time replaces the key
			// line.
			string key = SilverShadowLicense.CurrentLicenseKey;
			string shortKey = key.Length > 8 ? key.Substring(0, 6) + "••••" + key.Substring(key.Length - 4) : key;
			string mode = SilverShadowLicense.IsTrialActive ? "Trial remaining: " + SilverShadowLicense.TrialRemainingText : "License: " + shortKey;
			// Only the first 20 characters of the device id are shown, followed by an ellipsis.
			MessageBox.Show("Silver Shadow 0.29.82\r\nEdition: " + SilverShadowLicense.CurrentEdition + "\r\n" + mode + "\r\nDevice: " + SilverShadowLicense.DeviceId().Substring(0, 20) + "…\r\n\r\n" + (SilverShadowLicense.IsTrialActive ? L("24 uur volledige toegang • server-tijd", "24 hours full access • server timed") : L("1 licentie = 1 computer", "1 license = 1 computer")), "Silver Shadow License", MessageBoxButtons.OK, MessageBoxIcon.Information);
		};
		toolsMenu.Items.Add(miLicenseInfo);

		miActivateLicense = new ToolStripMenuItem(L("VOLLEDIGE LICENTIE ACTIVEREN", "ACTIVATE FULL LICENSE"));
		// Activation is offered only while a trial is active.
		miActivateLicense.Visible = SilverShadowLicense.IsTrialActive;
		miActivateLicense.Click += delegate
		{
			// The dialog is disposed by the using block. The handler stops unless the dialog
			// returns OK and the trial is no longer active afterwards.
			using (SilverShadowActivationForm act = new SilverShadowActivationForm(false))
				if (act.ShowDialog(this) != DialogResult.OK || SilverShadowLicense.IsTrialActive) return;
			// The trial timer is stopped, disposed and cleared, and any exception is swallowed so
			// the title, status and menu updates below still run.
			try { if (trialTimer != null) { trialTimer.Stop(); trialTimer.Dispose(); trialTimer = null; } } catch {}
			this.Text = SilverShadowLicense.MainWindowTitle;
			statusText = L("VOLLEDIGE LICENTIE GEACTIVEERD", "FULL LICENSE ACTIVATED");
			// After activation, the activate and deactivate items swap visibility.
			if (miActivateLicense != null) miActivateLicense.Visible = false;
			if (miDeactivateLicense != null) miDeactivateLicense.Visible = true;
			UpdateToolsMenuText();
			MessageBox.Show(L("De volledige Silver Shadow-licentie is geactiveerd op deze computer.", "The full Silver Shadow license is activated on this computer."), "Silver Shadow • License", MessageBoxButtons.OK, MessageBoxIcon.Information);
		};
		toolsMenu.Items.Add(miActivateLicense);

		miDeactivateLicense = new ToolStripMenuItem(L("LICENTIE DEACTIVEREN", "DEACTIVATE LICENSE"));
		miDeactivateLicense.Click += delegate
		{
			// Any answer other than Yes cancels the deactivation.
			DialogResult result = MessageBox.Show(L("Deze licentie wordt van deze computer losgekoppeld. Daarna kan hij op een vervangende computer worden geactiveerd. Doorgaan?", "This license will be released from this computer. It can then be activated on a replacement computer. Continue?"), "Silver Shadow", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
			if (result != DialogResult.Yes)
				return;
			string err;
			// On success the application exits after the notice. On failure, the message from
			// TryDeactivate is shown and the app keeps running.
			if (SilverShadowLicense.TryDeactivate(out err))
			{
				MessageBox.Show(L("Licentie gedeactiveerd. Silver Shadow wordt nu afgesloten.", "License deactivated. Silver Shadow will now close."), "Silver Shadow");
				Application.Exit();
			}
			else
			{
				MessageBox.Show(err, "Silver Shadow", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		};
		toolsMenu.Items.Add(miDeactivateLicense);
		// This mirrors the activate item: deactivation stays hidden while a trial is active.
		if (SilverShadowLicense.IsTrialActive)
			miDeactivateLicense.Visible = false;

		// These twelve local items are passed only after all of them have been added to toolsMenu.
		GroupToolsMenu(miTwinCenter, miScopeSpeed, miScopeVbw, miTestRadio, miRadioScanner, miRadioSend, miDiagnostics, miRestartScope, miSmartScanMenu, miSmartScanStopMenu, miVoiceStudio, miUsbRogerLibrary);
		// The strip's own renderer is handed to ApplyToolsMenuRenderer along with the finished
		// item collection.
		ApplyToolsMenuRenderer(toolsMenu.Items, toolsMenu.Renderer);
		UpdatePhoneRemoteButton();
		// The final text refresh runs once every field-held item exists, including those created
		// without a caption.
		UpdateToolsMenuText();
	}
}
