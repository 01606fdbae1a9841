/*
 * Runs a localhost-only TCP server that speaks a Hamlib NET rigctl style line protocol, so
 * external radio programs can read and change radio state through this form. It also provides a
 * dialog to configure the server and a self-test client for it. The dialog writes the catBroker
 * settings and restarts the server through StopCatBroker and StartCatBroker. StartCatBroker binds
 * a loopback listener and starts a background thread running CatBrokerLoop, which accepts up to
 * four clients and hands each one to HandleCatBrokerClient on the thread pool; that method passes
 * every command line to HandleCatCommand. Counters are updated through Interlocked, while sockets
 * and per-client VFO mode are guarded by catBrokerSessionLock and TX ownership by
 * catBrokerPttLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO.Compression;

public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// Builds a new modal dialog on each call. The controls start from the current catBroker
    /// fields, but nothing changes until APPLY is clicked; CLOSE and Escape discard any unapplied
    /// edits.
    /// </summary>
    void ShowExternalAppsHub()
    {
        using (Form hub=new Form())
        {
            hub.Text="Silver Shadow • External Apps Hub";
            hub.StartPosition=FormStartPosition.CenterParent;
            hub.FormBorderStyle=FormBorderStyle.FixedDialog;
            hub.MaximizeBox=false; hub.MinimizeBox=false;
            hub.ClientSize=new Size(660,525);
            hub.BackColor=Color.FromArgb(9,14,18); hub.ForeColor=Color.FromArgb(220,232,235);
            // Failing to copy the icon is ignored, so the dialog still opens.
            try { hub.Icon=this.Icon; } catch { }

            Label title=new Label();
            title.Text="EXTERNAL APPS HUB • NET RIGCTL";
            title.Font=new Font("Segoe UI Semibold",15,FontStyle.Bold);
            title.ForeColor=CCyan; title.SetBounds(22,18,610,30); hub.Controls.Add(title);

            Label info=new Label();
            info.Text=L("Laat externe radio-software via Silver Shadow met de Icom praten. Silver Shadow blijft eigenaar van de echte COM-poort; externe programma's krijgen de gecachte radiostatus en hun wijzigingen lopen via de SS Radio Engine.","Let external radio software talk to the Icom through Silver Shadow. Silver Shadow remains the owner of the physical COM port; external programs receive cached radio state and their changes run through the SS Radio Engine.");
            info.Font=new Font("Segoe UI",9.2f);
            info.ForeColor=Color.FromArgb(185,205,210); info.SetBounds(24,58,610,60); hub.Controls.Add(info);

            CheckBox enable=new CheckBox();
            enable.Text=L("NET rigctl server inschakelen","Enable NET rigctl server");
            enable.Checked=catBrokerEnabled; enable.AutoSize=true;
            enable.Font=new Font("Segoe UI Semibold",10,FontStyle.Bold);
            enable.SetBounds(26,132,300,28); hub.Controls.Add(enable);

            Label portLabel=new Label();
            portLabel.Text=L("Lokale poort:","Local port:");
            portLabel.SetBounds(45,171,100,24); hub.Controls.Add(portLabel);
            NumericUpDown port=new NumericUpDown();
            // The saved port is clamped to the control's range before it is assigned, because
            // NumericUpDown throws when Value lies outside Minimum and Maximum. For example, a
            // stored 80 is shown as 1024.
            port.Minimum=1024; port.Maximum=65535; port.Value=Math.Max(1024,Math.Min(65535,catBrokerPort));
            port.SetBounds(145,168,105,26); hub.Controls.Add(port);
            Label hostLabel=new Label();
            hostLabel.Text="127.0.0.1  •  localhost only";
            hostLabel.ForeColor=Color.FromArgb(140,190,198); hostLabel.SetBounds(270,171,260,24); hub.Controls.Add(hostLabel);

            CheckBox tx=new CheckBox();
            tx.Text=L("Externe CAT-PTT / TX toestaan","Allow external CAT PTT / TX");
            tx.Checked=catBrokerAllowTx; tx.AutoSize=true;
            tx.Font=new Font("Segoe UI Semibold",10,FontStyle.Bold);
            tx.ForeColor=catBrokerAllowTx?Color.FromArgb(255,184,90):Color.FromArgb(205,215,218);
            tx.SetBounds(26,212,360,28);
            // Keeps the warning colour in step with the checkbox while the user toggles it, not
            // only when the dialog opens.
            tx.CheckedChanged+=delegate { tx.ForeColor=tx.Checked?Color.FromArgb(255,184,90):Color.FromArgb(205,215,218); };
            hub.Controls.Add(tx);

            Label txNote=new Label();
            txNote.Text=L("TX is bewust standaard UIT. Zet dit alleen aan als het externe programma correct is ingesteld. SS TX-timeout en de Radio Engine-failsafe blijven actief.","TX is deliberately OFF by default. Enable it only when the external program is configured correctly. SS TX timeout and Radio Engine fail-safe remain active.");
            txNote.ForeColor=Color.FromArgb(220,170,105); txNote.SetBounds(46,242,575,44); hub.Controls.Add(txNote);

            Label status=new Label();
            status.BorderStyle=BorderStyle.FixedSingle; status.BackColor=Color.FromArgb(5,22,27);
            status.ForeColor=Color.FromArgb(150,235,215); status.Font=new Font("Consolas",9);
            status.SetBounds(24,300,610,76); hub.Controls.Add(status);

            Label audit=new Label();
            audit.Text=L("Compatibiliteitsmelding: Silver Shadow is onafhankelijk ontwikkeld en niet verbonden aan of goedgekeurd door WSJT-X, JTDX, JS8Call, N1MM Logger+, Log4OM, Hamlib of hun ontwikkelaars. Namen worden uitsluitend gebruikt om interoperabiliteit te beschrijven. Er wordt geen software van derden meegeleverd.","Compatibility notice: Silver Shadow is independently developed and is not affiliated with or endorsed by WSJT-X, JTDX, JS8Call, N1MM Logger+, Log4OM, Hamlib or their developers. Names are used solely to describe interoperability. No third-party software is bundled.");
            audit.Font=new Font("Segoe UI",8.4f);
            audit.ForeColor=Color.FromArgb(145,160,166); audit.SetBounds(24,388,610,55); hub.Controls.Add(audit);

            Button setup=new Button();
            setup.Text=L("INSTELHULP","SETUP INFO");
            setup.SetBounds(24,478,125,31);
            // The message uses the spinner's current value, so it can show a port that has not
            // been applied yet.
            setup.Click+=delegate { MessageBox.Show(hub,L("Voor programma's met Hamlib NET rigctl:\r\n\r\n• Rig / radio: Hamlib NET rigctl (model 2)\r\n• Server: 127.0.0.1:"+((int)port.Value).ToString(CultureInfo.InvariantCulture)+"\r\n• PTT: CAT\r\n• Eerste WSJT-X test: Mode = None (DATA/PKT wordt nog niet geadverteerd)\r\n• JTDX / JS8Call: gebruik dezelfde NET rigctl serverinstelling; fysiek nog apart te bevestigen\r\n\r\nVoor alleen frequentie/mode hoeft externe TX niet aan. Zet 'Externe CAT-PTT / TX' pas aan wanneer HUB-TEST goed werkt.","For programs supporting Hamlib NET rigctl:\r\n\r\n• Rig / radio: Hamlib NET rigctl (model 2)\r\n• Server: 127.0.0.1:"+((int)port.Value).ToString(CultureInfo.InvariantCulture)+"\r\n• PTT: CAT\r\n• First WSJT-X test: Mode = None (DATA/PKT is not advertised yet)\r\n• JTDX / JS8Call: use the same NET rigctl server setting; still to be confirmed separately on real hardware\r\n\r\nExternal TX is not required for frequency/mode only. Enable 'Allow external CAT PTT / TX' only after HUB TEST passes."),"Silver Shadow • External Apps",MessageBoxButtons.OK,MessageBoxIcon.Information); }; hub.Controls.Add(setup);

            Button test=new Button();
            test.Text=L("HUB-TEST","HUB TEST");
            test.SetBounds(164,478,125,31);
            test.Click+=delegate
            {
                // The test connects to catBrokerPort, which is the applied port, so an unapplied
                // spinner change is not what gets tested.
                if(!catBrokerRunning){ MessageBox.Show(hub,L("De External Apps Hub luistert nog niet. Klik eerst op TOEPASSEN.","The External Apps Hub is not listening yet. Click APPLY first."),"Silver Shadow • External Apps",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
                string details; bool ok=RunExternalAppsSelfTest(out details);
                MessageBox.Show(hub,details,"Silver Shadow • External Apps Hub Test",MessageBoxButtons.OK,ok?MessageBoxIcon.Information:MessageBoxIcon.Error);
            };
            hub.Controls.Add(test);

            Button apply=new Button();
            apply.Text=L("TOEPASSEN","APPLY");
            apply.SetBounds(370,478,125,31);
            apply.Click+=delegate
            {
                // Keeps the previous values so the steps below can tell what actually changed.
                bool wasEnabled=catBrokerEnabled;
                bool wasTx=catBrokerAllowTx;
                int oldPort=catBrokerPort;
                catBrokerEnabled=enable.Checked;
                catBrokerPort=(int)port.Value;
                catBrokerAllowTx=tx.Checked;
                // Revoking TX permission forces receive before anything else happens, so a client
                // that is currently transmitting is dropped back to RX at once.
                if(wasTx && !catBrokerAllowTx) ForceExternalCatRx("TX permission disabled");
                // The listener is bound to a specific port, so a change of port or of the enable
                // flag needs a full stop and a fresh start.
                if(wasEnabled!=catBrokerEnabled || oldPort!=catBrokerPort)
                {
                    StopCatBroker(); if(catBrokerEnabled) StartCatBroker();
                }
                else if(catBrokerEnabled && !catBrokerRunning) StartCatBroker();
                SaveSettings();UpdateToolsMenuText();
                // Reads catBrokerRunning after the start attempt, so a failed start shows OFF.
                statusText=catBrokerRunning?("EXTERNAL APPS • 127.0.0.1:"+catBrokerPort.ToString(CultureInfo.InvariantCulture)):"EXTERNAL APPS • OFF";
            };
            hub.Controls.Add(apply);

            Button close=new Button();
            close.Text=L("SLUITEN","CLOSE");
            close.SetBounds(509,478,125,31);
            // A Cancel DialogResult closes the modal dialog, and making it the CancelButton maps
            // Escape to the same action.
            close.DialogResult=DialogResult.Cancel; hub.Controls.Add(close); hub.CancelButton=close;

            // A WinForms timer ticks on the UI thread, so it can set the label directly while it
            // polls fields that client threads write. The 64-bit counters are read with
            // Interlocked.Read so each read is atomic.
            System.Windows.Forms.Timer refresh=new System.Windows.Forms.Timer();
            refresh.Interval=350;
            refresh.Tick+=delegate
            {
                string rs=catBrokerRunning?"LISTENING":(catBrokerEnabled?"NOT LISTENING":"OFF");
                string cmd=string.IsNullOrWhiteSpace(catBrokerLastCommand)?"-":catBrokerLastCommand;
                // Long commands are cut for the status box. A 60-character command is shown as its
                // first 54 characters followed by an ellipsis.
                if(cmd.Length>54) cmd=cmd.Substring(0,54)+"…";
                status.Text=" "+rs+"  127.0.0.1:"+catBrokerPort.ToString(CultureInfo.InvariantCulture)+"\r\n"+
                            " clients="+Interlocked.Read(ref catBrokerClients).ToString(CultureInfo.InvariantCulture)+
                            "  commands="+Interlocked.Read(ref catBrokerCommands).ToString(CultureInfo.InvariantCulture)+
                            "  TX="+(catBrokerAllowTx?"ALLOWED":"BLOCKED")+
                            (catBrokerLastError=="-"?"":"  error="+catBrokerLastError)+"\r\n"+
                            " last="+(string.IsNullOrWhiteSpace(catBrokerLastClient)?"-":catBrokerLastClient)+
                            "  cmd="+cmd;
            };
            refresh.Start();
            // The timer is not owned by the dialog's controls, so it is stopped and disposed here;
            // otherwise it would keep ticking after the dialog is gone.
            hub.FormClosed+=delegate { try { refresh.Stop(); refresh.Dispose(); } catch { } };
            // Blocks until the dialog closes, and then the using block disposes it.
            hub.ShowDialog(this);
        }
    }

    /// <summary>
    /// Acts as an ordinary client on the loopback port and runs a fixed script of commands. Every
    /// reply must match exactly; the first mismatch throws, the catch reports that message, and the
    /// method returns false. On success, details lists one OK line for each passed step. No radio
    /// write command is sent.
    /// </summary>
    private bool RunExternalAppsSelfTest(out string details)
    {
        List<string> report=new List<string>();
        try
        {
            using(TcpClient client=new TcpClient())
            {
                // This runs on the UI thread from the button click, so the timeouts turn a silent
                // server into an IOException instead of a frozen dialog.
                client.ReceiveTimeout=1800; client.SendTimeout=1800;
                client.Connect(IPAddress.Loopback,catBrokerPort);
                // The reader and writer are created with leaveOpen set to true; the stream is
                // closed by its own using block.
                using(NetworkStream stream=client.GetStream())
                using(StreamReader reader=new StreamReader(stream,Encoding.ASCII,false,1024,true))
                using(StreamWriter writer=new StreamWriter(stream,Encoding.ASCII,1024,true))
                {
                    // The protocol uses bare LF line endings. AutoFlush sends each command before
                    // the blocking ReadLine that waits for its reply.
                    writer.NewLine="\n"; writer.AutoFlush=true;
                    writer.WriteLine("\\chk_vfo");
                    // A new connection must start with VFO mode off, which is reported as "0".
                    string ptr=reader.ReadLine(); if(ptr!="0") throw new InvalidDataException("chk_vfo expected 0, got "+(ptr??"<null>"));
                    report.Add("OK  chk_vfo");
                    // Turns VFO mode on, checks that the server remembers it, and checks that
                    // get_freq accepts a VFO argument. Turning it off again keeps the later
                    // commands, which carry no VFO argument, valid.
                    writer.WriteLine("\\set_vfo_opt 1"); if(reader.ReadLine()!="RPRT 0") throw new InvalidDataException("set_vfo_opt 1 failed");
                    writer.WriteLine("\\chk_vfo"); if(reader.ReadLine()!="1") throw new InvalidDataException("VFO option state was not retained");
                    writer.WriteLine("f VFOA"); long vfoaHz;
                    string vfoa=reader.ReadLine(); if(!long.TryParse(vfoa,NumberStyles.Integer,CultureInfo.InvariantCulture,out vfoaHz)) throw new InvalidDataException("VFO-mode get_freq returned an invalid value");
                    writer.WriteLine("\\set_vfo_opt 0"); if(reader.ReadLine()!="RPRT 0") throw new InvalidDataException("set_vfo_opt 0 failed");
                    report.Add("OK  per-client VFO mode");
                    // Checks the parser directly, without the server: "27125055.000000" parses to
                    // 27125055.0, rounds to 27125055 and must equal it exactly.
                    long decimalHz; if(!CatTryParseFrequency("27125055.000000",out decimalHz) || decimalHz!=27125055) throw new InvalidDataException("decimal Hamlib frequency parser failed");
                    report.Add("OK  decimal set_freq parser");
                    writer.WriteLine("f"); string freq=reader.ReadLine(); long hz;
                    if(!long.TryParse(freq,NumberStyles.Integer,CultureInfo.InvariantCulture,out hz) || hz<0) throw new InvalidDataException("get_freq returned invalid value "+(freq??"<null>"));
                    report.Add("OK  get_freq  "+hz.ToString(CultureInfo.InvariantCulture));
                    // get_mode answers with two lines, the mode name followed by the passband in
                    // Hz.
                    writer.WriteLine("m"); string mode=reader.ReadLine(); string pass=reader.ReadLine(); int passHz;
                    if(string.IsNullOrWhiteSpace(mode) || !int.TryParse(pass,NumberStyles.Integer,CultureInfo.InvariantCulture,out passHz)) throw new InvalidDataException("get_mode returned an invalid response");
                    report.Add("OK  get_mode  "+mode+" / "+passHz.ToString(CultureInfo.InvariantCulture));
                    writer.WriteLine("t"); string ptt=reader.ReadLine();
                    if(ptt!="0" && ptt!="1") throw new InvalidDataException("get_ptt returned "+(ptt??"<null>"));
                    report.Add("OK  get_ptt   "+ptt);
                    // dump_state must send a header of three lines whose first is "0", then four
                    // lists that each end with an all-zero sentinel line, then 12 fixed lines. The
                    // guard gives up after 128 lines in any list so a malformed reply cannot keep
                    // the loop reading forever.
                    writer.WriteLine("\\dump_state");
                    string a0=reader.ReadLine(),b0=reader.ReadLine(),c0=reader.ReadLine();
                    int r0,r2; if(a0!="0"||!int.TryParse(b0,out r0)||!int.TryParse(c0,out r2)) throw new InvalidDataException("dump_state header is invalid");
                    int guard=0; string line;
                    do { line=reader.ReadLine(); if(++guard>128 || line==null) throw new InvalidDataException("dump_state RX range is incomplete"); } while(line!="0 0 0 0 0 0 0");
                    guard=0; do { line=reader.ReadLine(); if(++guard>128 || line==null) throw new InvalidDataException("dump_state TX range is incomplete"); } while(line!="0 0 0 0 0 0 0");
                    guard=0; do { line=reader.ReadLine(); if(++guard>128 || line==null) throw new InvalidDataException("dump_state tuning-step list is incomplete"); } while(line!="0 0");
                    guard=0; do { line=reader.ReadLine(); if(++guard>128 || line==null) throw new InvalidDataException("dump_state filter list is incomplete"); } while(line!="0 0");
                    for(int i=0;i<12;i++) if(reader.ReadLine()==null) throw new InvalidDataException("dump_state fixed fields are incomplete");
                    report.Add("OK  dump_state protocol v0");
                    // Sends get_freq again. If dump_state wrote an extra line, that line would be
                    // read here as the frequency and fail to parse.
                    writer.WriteLine("f"); freq=reader.ReadLine();
                    if(!long.TryParse(freq,NumberStyles.Integer,CultureInfo.InvariantCulture,out hz)) throw new InvalidDataException("command after dump_state was poisoned by an extra response");
                    report.Add("OK  post-dump command framing");
                    // The get_info reply must contain the product name, compared
                    // case-insensitively.
                    writer.WriteLine("_"); string info=reader.ReadLine();
                    if(string.IsNullOrWhiteSpace(info) || info.IndexOf("Silver Shadow",StringComparison.OrdinalIgnoreCase)<0) throw new InvalidDataException("get_info returned an invalid value");
                    report.Add("OK  get_info");
                    // The "+" prefix asks for an extended reply: a "get_freq:" header, one value
                    // line and "RPRT 0", as CatWriteGet produces.
                    writer.WriteLine("+f"); string freqHeader=reader.ReadLine(); string freqValue=reader.ReadLine(); string freqOk=reader.ReadLine();
                    if(freqHeader!="get_freq:" || string.IsNullOrWhiteSpace(freqValue) || freqOk!="RPRT 0") throw new InvalidDataException("extended get_freq framing is invalid");
                    report.Add("OK  extended response framing");
                    // An unsupported level must get the explicit error reply "RPRT -11" rather
                    // than silence.
                    writer.WriteLine("\\get_level STRENGTH");
                    string err=reader.ReadLine(); if(err!="RPRT -11") throw new InvalidDataException("unsupported-command response is invalid");
                    report.Add("OK  explicit unsupported reply");
                    // Ends the session. No reply is read before the connection is disposed.
                    writer.WriteLine("q");
                }
            }
            details=L("HUB-TEST GESLAAGD\r\n\r\nDit test alleen de lokale NET rigctl-laag; er is niets naar de radio geschreven.\r\n\r\n","HUB TEST PASSED\r\n\r\nThis tests only the local NET rigctl layer; nothing was written to the radio.\r\n\r\n")+string.Join("\r\n",report.ToArray());
            return true;
        }
        catch(Exception ex)
        {
            // The failure is also stored so that the dialog's status box shows it.
            catBrokerLastError="Self-test: "+ex.Message;
            details=L("HUB-TEST MISLUKT\r\n\r\n","HUB TEST FAILED\r\n\r\n")+ex.Message;
            return false;
        }
    }
    /// <summary>
    /// Does nothing if the server is disabled or already running. The listener binds to loopback
    /// only. catBrokerRunning is set before the thread starts so that CatBrokerLoop enters its
    /// loop. A bind failure, such as a port already in use, leaves the server stopped with the
    /// message in catBrokerLastError.
    /// </summary>
    private void StartCatBroker()
    {
        if(!catBrokerEnabled || catBrokerRunning) return;
        try
        {
            catBrokerListener=new TcpListener(IPAddress.Loopback,catBrokerPort);
            catBrokerListener.Start();
            catBrokerRunning=true;
            catBrokerLastError="-";
            catBrokerThread=new Thread(CatBrokerLoop); catBrokerThread.IsBackground=true; catBrokerThread.Name="Silver Shadow External Apps Hub"; catBrokerThread.Start();
            AddDiagLog("EXT","NET rigctl listening 127.0.0.1:"+catBrokerPort.ToString(CultureInfo.InvariantCulture)+" TX="+(catBrokerAllowTx?"ALLOW":"BLOCK"));
        }
        catch(Exception ex)
        {
            catBrokerRunning=false; catBrokerLastError=ex.Message;
            AddDiagLog("EXT","NET rigctl disabled: "+ex.Message);
        }
    }
    /// <summary>
    /// The order matters here. TX is released first, and the flag is cleared so loops exit.
    /// Stopping the listener makes a blocked AcceptTcpClient throw, and closing each client socket
    /// breaks the ReadLine that handler is waiting in. The sockets are copied under the lock and
    /// closed outside it, because each handler's finally removes its own entry under the same lock.
    /// The join waits at most 250 ms, so the accept thread may still be alive when this method
    /// returns.
    /// </summary>
    private void StopCatBroker()
    {
        ForceExternalCatRx("server stopped");
        catBrokerRunning=false;
        try { if(catBrokerListener!=null) catBrokerListener.Stop(); } catch { }
        List<TcpClient> active=new List<TcpClient>();
        lock(catBrokerSessionLock) foreach(KeyValuePair<int,TcpClient> p in catBrokerActiveClientSockets) if(p.Value!=null) active.Add(p.Value);
        for(int i=0;i<active.Count;i++) try { active[i].Close(); } catch { }
        try { if(catBrokerThread!=null && catBrokerThread.IsAlive) catBrokerThread.Join(250); } catch { }
        catBrokerListener=null; catBrokerThread=null;
        UpdateToolsMenuText();
    }
    /// <summary>
    /// Runs on the background thread created by StartCatBroker.
    /// </summary>
    private void CatBrokerLoop()
    {
        while(catBrokerRunning)
        {
            // When the server stops, Accept throws and the loop exits because catBrokerRunning is
            // false. Any other error is recorded, followed by a 100 ms pause so repeated failures
            // do not spin the CPU.
            try
            {
                TcpClient client=catBrokerListener.AcceptTcpClient();
                // Allows at most four concurrent sessions. A fifth connection is accepted and
                // closed at once, and it is counted as rejected.
                if(Interlocked.Read(ref catBrokerClients)>=4)
                {
                    Interlocked.Increment(ref catBrokerRejectedClients);
                    try { client.Close(); } catch { }
                    continue;
                }
                // The socket is registered under its new id before the work item is queued, so
                // StopCatBroker can close it even before its handler starts.
                int id=Interlocked.Increment(ref catBrokerClientSerial);
                lock(catBrokerSessionLock) catBrokerActiveClientSockets[id]=client;
                Interlocked.Increment(ref catBrokerClients);
                // client and id are declared inside the loop body, so each queued delegate
                // captures its own pair.
                ThreadPool.QueueUserWorkItem(delegate { HandleCatBrokerClient(client,id); });
            }
            catch(Exception ex) { if(!catBrokerRunning) break; catBrokerLastError=ex.Message; Thread.Sleep(100); }
        }
    }
    /// <summary>
    /// Maps an internal mode number to its protocol name. For example, 7 gives "CWR"; 6 and any
    /// unlisted number fall back to "USB".
    /// </summary>
    private string CatModeName(int mode)
    {
        if(mode==0) return "LSB"; if(mode==1) return "USB"; if(mode==2) return "AM";
        if(mode==3) return "CW"; if(mode==4) return "RTTY"; if(mode==5) return "FM";
        if(mode==7) return "CWR"; if(mode==8) return "RTTYR"; return "USB";
    }
    /// <summary>
    /// This is the reverse mapping: it trims the name and compares it case-insensitively, so " cw-r
    /// " gives 7. It returns -1 for empty or unknown names and -2 for the data and packet names,
    /// such as "pktusb", which have no mode number here.
    /// </summary>
    private int CatModeCode(string name)
    {
        if(string.IsNullOrWhiteSpace(name)) return -1;
        string n=name.Trim().ToUpperInvariant();
        if(n=="LSB") return 0; if(n=="USB") return 1; if(n=="PKTLSB"||n=="DIGL"||n=="DATA-L"||n=="DATA_L") return -2;
        if(n=="PKTUSB"||n=="DIGU"||n=="DATA-U"||n=="DATA_U"||n=="PSK"||n=="PSKR") return -2; if(n=="AM") return 2;
        if(n=="CW") return 3; if(n=="RTTY") return 4; if(n=="PKTFM") return -2; if(n=="FM") return 5;
        if(n=="CWR"||n=="CW-R") return 7; if(n=="RTTYR"||n=="RTTY-R") return 8;
        return -1;
    }
    /// <summary>
    /// Returns a fixed passband per mode: 500 Hz for CW and CWR, 6000 for AM, 12000 for FM and 2400
    /// for RTTY and RTTYR. Every other value, including LSB, USB and unknown codes, gets 2700.
    /// </summary>
    private int CatPassbandHz(int mode)
    {
        if(mode==3 || mode==7) return 500; if(mode==2) return 6000; if(mode==5) return 12000;
        if(mode==4 || mode==8) return 2400; return 2700;
    }
    /// <summary>
    /// Returns true for any of the listed VFO names, compared case-insensitively after trimming;
    /// null or blank gives false.
    /// </summary>
    private bool CatIsVfoToken(string value)
    {
        if(string.IsNullOrWhiteSpace(value)) return false;
        string v=value.Trim().ToUpperInvariant();
        return v=="VFOA" || v=="VFOB" || v=="MAIN" || v=="SUB" || v=="CURRVFO" || v=="VFO" || v=="A" || v=="B";
    }
    /// <summary>
    /// Null or blank counts as the main VFO. B, VFOB and SUB, and any unrecognised token, give
    /// false.
    /// </summary>
    private bool CatVfoIsMain(string value)
    {
        if(string.IsNullOrWhiteSpace(value)) return true;
        string v=value.Trim().ToUpperInvariant();
        return v=="VFOA" || v=="MAIN" || v=="CURRVFO" || v=="VFO" || v=="A";
    }
    /// <summary>
    /// Serves one client on a thread-pool thread until that client quits, goes silent, sends an
    /// oversized line, or the server stops.
    /// </summary>
    private void HandleCatBrokerClient(TcpClient client,int clientId)
    {
        string remote="local#"+clientId.ToString(CultureInfo.InvariantCulture);
        try
        {
            // A client that sends nothing for 120 s hits the receive timeout; the resulting
            // IOException is caught and ends the session quietly. NoDelay sends each short reply
            // without waiting to batch it.
            client.NoDelay=true; client.ReceiveTimeout=120000; client.SendTimeout=3000;
            // The remote endpoint is read on a best-effort basis; if that fails, the "local#id"
            // label is kept.
            try { if(client.Client!=null && client.Client.RemoteEndPoint!=null) remote=client.Client.RemoteEndPoint.ToString(); } catch { }
            catBrokerLastClient=remote;
            AddDiagLog("EXT","Client + "+remote);
            using(client)
            using(NetworkStream stream=client.GetStream())
            using(StreamReader reader=new StreamReader(stream,Encoding.ASCII,false,1024,true))
            using(StreamWriter writer=new StreamWriter(stream,Encoding.ASCII,1024,true))
            {
                writer.NewLine="\n"; writer.AutoFlush=true;
                string raw;
                // ReadLine returns null when the peer closes the connection. When StopCatBroker
                // closes the socket, it throws an IOException, which the catch below absorbs.
                while(catBrokerRunning && (raw=reader.ReadLine())!=null)
                {
                    // A line longer than 4096 characters ends the session instead of being
                    // handled.
                    if(raw.Length>4096) { catBrokerLastError="Client command exceeded 4096 bytes"; break; }
                    // Blank lines and lines starting with "#" are skipped and are not counted as
                    // commands.
                    string cmd=raw.Trim(); if(cmd.Length==0 || cmd.StartsWith("#",StringComparison.Ordinal)) continue;
                    Interlocked.Increment(ref catBrokerCommands);
                    catBrokerLastCommand=cmd.Length>160?cmd.Substring(0,160):cmd;
                    AddDiagLog("EXT",remote+" "+catBrokerLastCommand);
                    // When HandleCatCommand returns false, the loop ends and so does the session.
                    if(!HandleCatCommand(cmd,writer,clientId)) break;
                }
            }
        }
        catch(IOException) { }
        catch(Exception ex) { catBrokerLastError=ex.Message; }
        finally
        {
            // If this client held PTT, the radio is forced back to receive, so a dropped
            // connection cannot leave the transmitter keyed. The per-client VFO-mode entry and
            // socket entry are then removed, and the decrement frees one of the four slots.
            bool ownedTx;
            lock(catBrokerPttLock) ownedTx=catBrokerTxOwner==clientId;
            if(ownedTx) ForceExternalCatRx("TX client disconnected");
            lock(catBrokerSessionLock)
            {
                catBrokerVfoModeClients.Remove(clientId);
                catBrokerActiveClientSockets.Remove(clientId);
            }
            Interlocked.Decrement(ref catBrokerClients);
            AddDiagLog("EXT","Client - "+remote);
        }
    }
    /// <summary>
    /// Accepts integer, decimal and exponent forms in invariant culture, then rounds half away from
    /// zero: "14074000.5" becomes 14074001. The second range check catches small values that round
    /// to zero; "0.4" is rejected that way. NaN, infinity, zero, negative values and values above
    /// long.MaxValue return false with hz set to 0.
    /// </summary>
    private bool CatTryParseFrequency(string text,out long hz)
    {
        hz=0;
        if(string.IsNullOrWhiteSpace(text)) return false;
        double parsed;
        if(!double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out parsed)) return false;
        if(double.IsNaN(parsed) || double.IsInfinity(parsed) || parsed<=0.0 || parsed>9223372036854775807.0) return false;
        double rounded=Math.Round(parsed,MidpointRounding.AwayFromZero);
        if(rounded<=0.0 || rounded>9223372036854775807.0) return false;
        hz=(long)rounded; return true;
    }
    /// <summary>
    /// Expands the single-letter commands to their long names. A backslash-prefixed long command
    /// loses its backslash, so "\get_freq" becomes "get_freq", and anything else comes back
    /// unchanged.
    /// </summary>
    private string CatLongName(string cmd)
    {
        if(cmd=="f") return "get_freq"; if(cmd=="F") return "set_freq";
        if(cmd=="m") return "get_mode"; if(cmd=="M") return "set_mode";
        if(cmd=="t") return "get_ptt"; if(cmd=="T") return "set_ptt";
        if(cmd=="v") return "get_vfo"; if(cmd=="V") return "set_vfo";
        if(cmd=="s") return "get_split_vfo"; if(cmd=="S") return "set_split_vfo";
        if(cmd=="j") return "get_rit"; if(cmd=="J") return "set_rit";
        if(cmd=="z") return "get_xit"; if(cmd=="Z") return "set_xit";
        if(cmd=="_") return "get_info";
        if(cmd.StartsWith("\\",StringComparison.Ordinal)) return cmd.Substring(1);
        return cmd;
    }
    /// <summary>
    /// In plain form, each value is written on its own line with no status line. In extended form,
    /// the output is a "name:" header, one "label: value" line per value, and a closing "RPRT 0";
    /// values that have no label are labelled "Value". For example, longName "get_freq", labels
    /// {"Frequency"} and values {"14074000"} give "get_freq:", "Frequency: 14074000" and "RPRT 0".
    /// </summary>
    private void CatWriteGet(StreamWriter sw,bool extended,string longName,string[] labels,string[] values)
    {
        if(!extended)
        {
            for(int i=0;i<values.Length;i++) sw.WriteLine(values[i]);
            return;
        }
        sw.WriteLine(longName+":");
        for(int i=0;i<values.Length;i++) sw.WriteLine((i<labels.Length?labels[i]:"Value")+": "+values[i]);
        sw.WriteLine("RPRT 0");
    }
}
