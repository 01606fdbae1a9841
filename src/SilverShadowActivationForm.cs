/*
 * Modal dialog that asks for a license key and can also offer a trial start. Activate passes the
 * typed key to SilverShadowLicense.TryActivate. The optional trial button calls TryStartTrial. On
 * success either handler sets DialogResult to OK, which closes the dialog. On failure it shows the
 * error text and turns the buttons back on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class SilverShadowActivationForm : Form {
 private TextBox keyBox;private Label message;
 /// <summary>
 /// Without an argument the dialog includes the trial option.
 /// </summary>
 public SilverShadowActivationForm():this(true){}
 public SilverShadowActivationForm(bool allowTrialOption){
  Text="Silver Shadow • License Activation";StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
  bool showTrialOption=allowTrialOption;
  // The extra height in trial mode makes room for the trial button and its hint.
  ClientSize=new Size(560,showTrialOption?402:295);BackColor=Color.FromArgb(7,8,9);ForeColor=Color.White;Font=new Font("Segoe UI",9.5f);
  var title=new Label();title.Text=showTrialOption?"SILVER SHADOW  •  24H FULL TRIAL / LICENSE":"SILVER SHADOW  •  ACTIVATE FULL LICENSE";title.Font=new Font("Segoe UI Semibold",13f,FontStyle.Bold);title.ForeColor=SilverShadowTheme.AccentLight;title.Location=new Point(24,22);title.Size=new Size(510,32);Controls.Add(title);
  var sub=new Label();sub.Text=showTrialOption?"License key invoeren / enter a license key  •  of start de gratis 24h Full Trial":"Voer je betaalde license key in / Enter your paid license key";sub.ForeColor=Color.FromArgb(185,195,198);sub.Location=new Point(26,64);sub.Size=new Size(500,40);Controls.Add(sub);
  // Upper casing means the key always reaches TryActivate in upper case.
  keyBox=new TextBox();keyBox.CharacterCasing=CharacterCasing.Upper;keyBox.Font=new Font("Consolas",13f,FontStyle.Bold);keyBox.BackColor=Color.FromArgb(18,18,18);keyBox.ForeColor=Color.White;keyBox.Location=new Point(28,109);keyBox.Size=new Size(502,34);Controls.Add(keyBox);
  // Device ids longer than 20 characters are cut to 20 and end with an ellipsis.
  var deviceLabel=new Label();string device=SilverShadowLicense.DeviceId();deviceLabel.Text="DEVICE: "+(device.Length>20?device.Substring(0,20)+"…":device);deviceLabel.ForeColor=Color.FromArgb(120,145,150);deviceLabel.Location=new Point(28,151);deviceLabel.Size=new Size(502,25);Controls.Add(deviceLabel);
  var activate=new Button();activate.Text="ACTIVATE / ACTIVEREN";activate.FlatStyle=FlatStyle.Flat;activate.FlatAppearance.BorderColor=SilverShadowTheme.Accent;activate.BackColor=Color.FromArgb(23,18,13);activate.ForeColor=SilverShadowTheme.AccentLight;activate.Font=new Font("Segoe UI Semibold",10f,FontStyle.Bold);activate.Location=new Point(28,187);activate.Size=new Size(502,42);Controls.Add(activate);
  // The handler reads the message field, which is only assigned near the end of the constructor.
  // That is fine because a click can only come after construction. The button is disabled while
  // the check runs so the key cannot be submitted twice.
  activate.Click+=delegate(object sender, EventArgs e) {
   // DoEvents lets the success text paint before setting DialogResult closes the modal dialog.
   activate.Enabled=false;message.ForeColor=Color.FromArgb(195,210,215);message.Text="Checking license…";string error;if(SilverShadowLicense.TryActivate(keyBox.Text,out error)){message.ForeColor=Color.FromArgb(110,220,160);message.Text="Activation successful / Activatie geslaagd";Application.DoEvents();DialogResult=DialogResult.OK;return;}message.ForeColor=Color.FromArgb(225,100,100);message.Text=string.IsNullOrWhiteSpace(error)?"Activation failed / Activatie mislukt":error;activate.Enabled=true;
  };
  if(showTrialOption){
   var trial=new Button();trial.Text="START FREE 24H FULL TRIAL";trial.FlatStyle=FlatStyle.Flat;trial.FlatAppearance.BorderColor=Color.FromArgb(74,178,190);trial.BackColor=Color.FromArgb(10,27,31);trial.ForeColor=Color.FromArgb(125,235,245);trial.Font=new Font("Segoe UI Semibold",10f,FontStyle.Bold);trial.Location=new Point(28,237);trial.Size=new Size(502,42);Controls.Add(trial);
   trial.Click+=delegate(object sender, EventArgs e) {
    // Both buttons are disabled so neither action can start while the trial request is running. On
    // success, an information box must be dismissed before the dialog returns OK.
    trial.Enabled=false;activate.Enabled=false;message.ForeColor=Color.FromArgb(195,210,215);message.Text="Starting server-timed 24h trial…";string error;if(SilverShadowLicense.TryStartTrial(out error)){message.ForeColor=Color.FromArgb(110,220,160);message.Text="24h Full Trial started — all Silver Shadow functions are unlocked.";Application.DoEvents();MessageBox.Show("Your 24-hour FULL trial has started. All functions are unlocked, including PTT, scope/waterfall and QSO Recorder.\r\n\r\nMade a useful Silver Shadow CI-V Recorder capture (.ssrec)? Send the .ssrec file and your Icom model to captures@mailbox.example — real radio captures help us improve compatibility and diagnostics.\r\n\r\nPlease do not include private information in your message.","Silver Shadow • 24H Full Trial",MessageBoxButtons.OK,MessageBoxIcon.Information);DialogResult=DialogResult.OK;return;}message.ForeColor=Color.FromArgb(225,100,100);message.Text=string.IsNullOrWhiteSpace(error)?"Trial could not be started.":error;trial.Enabled=true;activate.Enabled=true;
   };
   // The hint appears only when the trial option is shown.
   var hint=new Label();hint.Text="24h full access • all functions unlocked • server-timed\r\nCI-V .ssrec capture? Mail: captures@mailbox.example";hint.ForeColor=Color.FromArgb(125,160,165);hint.Location=new Point(28,287);hint.Size=new Size(502,42);Controls.Add(hint);
  }
  // The message label sits below the trial hint or below the activate button, depending on mode.
  // AcceptButton makes Enter trigger activation.
  message=new Label();message.ForeColor=Color.FromArgb(225,100,100);message.Location=new Point(28,showTrialOption?339:239);message.Size=new Size(502,showTrialOption?50:44);Controls.Add(message);AcceptButton=activate;
 }
}
