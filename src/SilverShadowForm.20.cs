/*
 * Handles remote control of the radio over a Hamlib-style CAT text protocol, a small HTTP server
 * for a phone page, and a timer-driven CB channel scanner. HandleCatCommand parses one client line
 * and answers through CatWriteGet or CatWriteSet. PTT requests go through SetExternalCatPtt, which
 * lets one client own transmit at a time under catBrokerPttLock. ForceExternalCatRx and
 * ReleaseExternalPttForLocalControl take that ownership back. WebLoop hands each HTTP connection
 * to HandleWebClient, which checks /api/ paths with WebPinOk before serving state or tune, roger
 * and auto actions. Smart scan hops channels on a 250 ms timer and holds on a signal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// Answers a setter. In extended mode (the line began with '+') it first echoes the long name
    /// and its arguments, then always writes the RPRT status line. Example: extended, "set_freq",
    /// "7100000", 0 gives "set_freq: 7100000" then "RPRT 0". With no arguments the echo is a bare
    /// "set_freq:".
    /// </summary>
    void CatWriteSet(StreamWriter sw, bool extended, string longName, string echoArgs, int code)
    {
        if(extended)
            sw.WriteLine(longName + (String.IsNullOrWhiteSpace(echoArgs) ? ":" : ": " + echoArgs));
        sw.WriteLine("RPRT " + code.ToString(CultureInfo.InvariantCulture));
    }

    // Handle een losse CAT opdracht. Return true = sessie open houden.
    bool HandleCatCommand(string rawLine, StreamWriter sw, int clientId)
    {
        bool extended = false;
        string line = rawLine;

        // A leading '+' selects extended answers. It is stripped, together with any spaces after
        // it, before the line is split.
        if(line.Length > 0 && line[0]=='+')
        {
            extended = true;
            line = line.Substring(1).TrimStart();
        }

        // Splitting on spaces and tabs with empty entries removed means repeated whitespace never
        // yields empty arguments. An empty line gives cmd "", which still goes through CatLongName
        // and ends at the fallback -11 answer.
        string[] parts = line.Split(new char[]{' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
        string cmd = parts.Length > 0 ? parts[0] : "";
        string longName = CatLongName(cmd);
        // idx is the first argument after the command, and every setter reads its value from
        // parts[idx]. set_vfo is excluded from the VFO-token step below because its VFO argument
        // is the value being set.
        int idx = 1;

        // Setter kunnen markeren welke VFO bedoeld is. Bij Silver Shadow is
        // dat de MAIN-A PTT/TX-VFO; VFOB/VFOSUB worden nooit als TX gebruikt.
        if(longName != "set_vfo" && parts.Length > idx && CatIsVfoToken(parts[idx]))
        {
            // A VFO token that is not the main VFO rejects the whole command with -11 before it
            // runs. The session stays open.
            if(!CatVfoIsMain(parts[idx]))
            {
                CatWriteSet(sw, extended, longName, "", -11);
                return true;
            }
            // The main VFO token is consumed, so "set_freq <main VFO> 7100000" reads its frequency
            // from parts[2].
            idx++;
        }

        // Hamlib stuurt 'q'/'quit' om de netwerksessie netjes te sluiten.
        // Alleen deze client verlaten; de TCP listener blijft luisteren.
        if(longName=="quit")
            return false;

        // Hamlib network backend ritual.
        if(longName=="chk_vfo")
        {
            bool vfoMode;
            // Tells whether this client switched on VFO mode with set_vfo_opt 1. The set is shared
            // by all client threads, so it is read under catBrokerSessionLock. The reply is a bare
            // 1 or 0 with no RPRT line.
            lock(catBrokerSessionLock){ vfoMode=catBrokerVfoModeClients.Contains(clientId); }
            sw.WriteLine(vfoMode ? "1" : "0");
            return true;
        }

        if(longName=="dump_state")
        {
            // The multi-line capability block from WriteCatDumpState is the whole answer, with no
            // RPRT line after it.
            WriteCatDumpState(sw);
            return true;
        }

        if(longName=="get_info")
        {
            CatWriteGet(sw, extended, longName, new string[]{"Info"}, new string[]{"Silver Shadow 0.29.82 • " + RadioModelName});
            return true;
        }

        if(longName=="get_freq")
        {
            // Interlocked.Read returns the 64-bit frequency as one whole value, even while another
            // thread writes it.
            CatWriteGet(sw, extended, longName, new string[]{"Frequency"}, new string[]{Interlocked.Read(ref currentFreq).ToString(CultureInfo.InvariantCulture)});
            return true;
        }

        if(longName=="set_freq")
        {
            long hz;
            // Answers -1 when the radio is disconnected, the argument is missing, or
            // CatTryParseFrequency rejects it. The echo still carries whatever argument was given.
            if(!connected || parts.Length <= idx || !CatTryParseFrequency(parts[idx], out hz))
                CatWriteSet(sw, extended, longName, parts.Length > idx ? parts[idx] : "", -1);
            else
            {
                SetFrequency(hz);
                CatWriteSet(sw, extended, longName, parts[idx], 0);
            }
            return true;
        }

        if(longName=="get_mode")
        {
            // currentMode is copied once, so the mode name and the passband come from the same
            // value.
            int cat=currentMode;
            CatWriteGet(sw, extended, longName, new string[]{"Mode","Passband"},
                new string[]{CatModeName(cat), CatPassbandHz(cat).ToString(CultureInfo.InvariantCulture)});
            return true;
        }

        if(longName=="set_mode")
        {
            // A negative result from CatModeCode means the mode cannot be used. -2 is answered
            // with -11 and any other negative value with -1. The passband is parsed only to be
            // echoed, and a bad passband leaves 0.
            int cat = parts.Length>idx ? CatModeCode(parts[idx]) : -1;
            int passband = 0;
            if(parts.Length > idx+1)
                Int32.TryParse(parts[idx+1], NumberStyles.Integer, CultureInfo.InvariantCulture, out passband);

            if(!connected || cat<0)
            {
                int err = cat==-2 ? -11 : -1;
                CatWriteSet(sw, extended, longName, parts.Length>idx ? parts[idx] : "", err);
            }
            else
            {
                // The mode code goes to the radio as a byte. The current filter is clamped to
                // 1..3, so a currentFilter of 0 becomes 1 and a currentFilter of 5 becomes 3.
                byte radioMode = (byte)cat;
                byte filter=(byte)Math.Max(1, Math.Min(3, currentFilter));

                // SetMode runs only when the mode differs, so repeating set_mode with the same
                // mode sends nothing to the radio but still answers 0.
                if(currentMode!=cat)
                    SetMode(radioMode, filter);

                CatWriteSet(sw, extended, longName,
                    parts[idx] + (parts.Length>idx+1 ? " " + parts[idx+1] : ""), 0);
            }
            return true;
        }

        if(longName=="get_ptt")
        {
            // PTT is reported from lastTx, the last transmit state read from the radio, and not
            // from CAT ownership.
            CatWriteGet(sw, extended, longName, new string[]{"PTT"}, new string[]{lastTx==1 ? "1" : "0"});
            return true;
        }

        if(longName=="set_ptt")
        {
            int pttOn;
            // Only 0 and 1 are accepted. A missing value, text or 2 answers -1 without touching
            // PTT.
            if(parts.Length<=idx || !Int32.TryParse(parts[idx], NumberStyles.Integer, CultureInfo.InvariantCulture, out pttOn) || (pttOn!=0 && pttOn!=1))
            {
                CatWriteSet(sw, extended, longName, parts.Length>idx ? parts[idx] : "", -1);
            }
            else
            {
                int code;
                // The status code comes from SetExternalCatPtt, so a refusal there, for example
                // another client owning TX, reaches this client as that code.
                SetExternalCatPtt(pttOn==0 ? false : true, clientId, out code);
                CatWriteSet(sw, extended, longName, parts[idx], code);
            }
            return true;
        }

        if(longName=="get_vfo")
        {
            // Always reports VFOA, the only VFO this handler lets clients use.
            CatWriteGet(sw, extended, longName, new string[]{"VFO"}, new string[]{"VFOA"});
            return true;
        }

        if(longName=="set_vfo")
        {
            // A main VFO answers 0 without changing any state; any other VFO, or none, answers
            // -11.
            if(parts.Length <= idx || !CatVfoIsMain(parts[idx]))
                CatWriteSet(sw, extended, longName, parts.Length > idx ? parts[idx] : "", -11);
            else
                CatWriteSet(sw, extended, longName, parts[idx], 0);
            return true;
        }

        if(longName=="get_split_vfo")
        {
            // Split is always reported off, with the TX VFO fixed to VFOA.
            CatWriteGet(sw, extended, longName, new string[]{"Split","TX VFO"}, new string[]{"0","VFOA"});
            return true;
        }

        if(longName=="set_split_vfo")
        {
            int v;
            // Only turning split off (0) succeeds. Any other value, or none, answers -11.
            if(parts.Length > idx && Int32.TryParse(parts[idx], out v) && v==0)
                CatWriteSet(sw, extended, longName, parts[idx], 0);
            else
                CatWriteSet(sw, extended, longName, parts.Length > idx ? parts[idx] : "", -11);
            return true;
        }

        if(longName=="get_rit" || longName=="get_xit")
        {
            // RIT and XIT offsets are always reported as 0.
            CatWriteGet(sw, extended, longName, new string[]{longName=="get_rit" ? "RIT" : "XIT"}, new string[]{"0"});
            return true;
        }

        if(longName=="set_rit" || longName=="set_xit")
        {
            int v;
            // Only a zero offset is accepted. Any other offset answers -11.
            if(parts.Length > idx && Int32.TryParse(parts[idx], out v) && v==0)
                CatWriteSet(sw, extended, longName, parts[idx], 0);
            else
                CatWriteSet(sw, extended, longName, parts.Length > idx ? parts[idx] : "", -11);
            return true;
        }

        if(longName=="set_vfo_opt")
        {
            int on;
            // Only 0 and 1 are valid. Adding or removing this clientId in the shared set is what
            // chk_vfo reports afterwards.
            if(parts.Length > idx && Int32.TryParse(parts[idx], out on) && (on==0 || on==1))
            {
                lock(catBrokerSessionLock)
                {
                    if(on==1) catBrokerVfoModeClients.Add(clientId);
                    else catBrokerVfoModeClients.Remove(clientId);
                }
                CatWriteSet(sw, extended, longName, parts[idx], 0);
            }
            else
                CatWriteSet(sw, extended, longName, parts.Length > idx ? parts[idx] : "", -1);
            return true;
        }

        // Every unrecognised command, an empty line included, answers -11 and keeps the session
        // open.
        CatWriteSet(sw, extended, longName, "", -11);
        return true;
    }

    /// <summary>
    /// Writes the dump_state answer in a fixed line order. First come three header values, then one
    /// RX range line per band of the radio profile, then an all-zero terminator. TX range lines
    /// follow only when catBrokerAllowTx is set, then a second terminator, then fixed zero and 0x0
    /// entries.
    /// </summary>
    void WriteCatDumpState(StreamWriter sw)
    {
        sw.WriteLine("0");
        sw.WriteLine("2");
        sw.WriteLine("0");

        // Uses activeRadioProfile, and looks up the profile for selectedRadioModel when that is
        // null.
        IcomRadioProfile profile = activeRadioProfile != null ? activeRadioProfile : GetRadioProfile(selectedRadioModel);
        int rxWritten = 0;
        if(profile != null && profile.BandKeys != null)
            for(int i=0;i<profile.BandKeys.Length;i++)
            {
                BandProfile b;
                // Band keys missing from bands, or mapped to null, are skipped. rxWritten counts
                // the range lines actually written.
                if(bands.TryGetValue(profile.BandKeys[i], out b) && b!=null)
                {
                    sw.WriteLine(b.LowHz.ToString(CultureInfo.InvariantCulture) + " " + b.HighHz.ToString(CultureInfo.InvariantCulture) + " 0x1BF -1 -1 0x1 0x0");
                    rxWritten++;
                }
            }
        // When no profile band produced a line, the band for activeBand is written as the single
        // RX range. If that is null too, the list is left empty before its terminator.
        if(rxWritten == 0)
        {
            BandProfile fallback = GetBand(activeBand);
            if(fallback != null)
                sw.WriteLine(fallback.LowHz.ToString(CultureInfo.InvariantCulture) + " " + fallback.HighHz.ToString(CultureInfo.InvariantCulture) + " 0x1BF -1 -1 0x1 0x0");
        }
        // All-zero line that ends the RX range list.
        sw.WriteLine("0 0 0 0 0 0 0");

        // TX range alleen als VFOA weer TX mag.
        if(catBrokerAllowTx && profile != null && profile.BandKeys != null)
            for(int i=0;i<profile.BandKeys.Length;i++)
            {
                BandProfile b;
                // TX lines repeat each profile band's limits with trailing fields that differ from
                // the RX lines.
                if(bands.TryGetValue(profile.BandKeys[i], out b) && b!=null)
                    sw.WriteLine(b.LowHz.ToString(CultureInfo.InvariantCulture) + " " + b.HighHz.ToString(CultureInfo.InvariantCulture) + " 0x1BF 1 100000 0x1 0x0");
            }
        // All-zero line that ends the TX range list. It is written even when no TX ranges were
        // listed.
        sw.WriteLine("0 0 0 0 0 0 0");
        sw.WriteLine("0 0");
        sw.WriteLine("0 0");
        sw.WriteLine("0");
        sw.WriteLine("0");
        sw.WriteLine("0");
        sw.WriteLine("0");
        sw.WriteLine("");
        sw.WriteLine("");
        sw.WriteLine("0x0");
        sw.WriteLine("0x0");
        sw.WriteLine("0x0");
        sw.WriteLine("0x0");
        sw.WriteLine("0x0");
        sw.WriteLine("0x0");
    }

    // Eén CAT owner mag fysiek zenden.
    bool SetExternalCatPtt(bool goTx, int clientId, out int code)
    {
        // The result starts as failure -1, and a disconnected radio returns with that value. Every
        // refusal caused by a conflict sets -9 instead.
        code = -1;

        if(!connected)
            return false;

        if(goTx)
        {
            // Keying is refused with -9 while external transmit is not allowed.
            if(!catBrokerAllowTx)
            {
                code = -9;
                return false;
            }

            // Local PTT in any of its forms, or self-voice playback, takes priority. CAT can
            // neither key nor unkey over it.
            if(softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx || selfVoice)
            {
                code = -9;
                return false;
            }

            // A radio already in TX without an external CAT session is transmitting locally, so
            // CAT may not key it.
            if(lastTx==1 && !catBrokerExternalTxSession)
            {
                code = -9;
                return false;
            }

            lock(catBrokerPttLock)
            {
                // The owner check and the claim happen under one lock, so two clients cannot both
                // pass the check. The owning client may key again. Owner 0 means nobody owns TX.
                if(catBrokerTxOwner!=0 && catBrokerTxOwner!=clientId)
                {
                    code = -9;
                    return false;
                }
                catBrokerTxOwner = clientId;
                // Marks TX as coming from CAT, which later lets set_ptt 0 through while lastTx is
                // 1.
                catBrokerExternalTxSession = true;
            }
        }
        else
        {
            // Unkeying goes through the same local-PTT and local-TX checks as keying.
            if(softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx || selfVoice)
            {
                code = -9;
                return false;
            }
            if(lastTx==1 && !catBrokerExternalTxSession)
            {
                code = -9;
                return false;
            }

            lock(catBrokerPttLock)
            {
                // Only the owner, or any client when there is no owner, may release. Ownership
                // returns to 0, but catBrokerExternalTxSession stays set here.
                if(catBrokerTxOwner!=0 && catBrokerTxOwner!=clientId)
                {
                    code = -9;
                    return false;
                }
                catBrokerTxOwner = 0;
            }
        }

        // The CI-V PTT command is built only after the ownership update. Its last byte is 1 for TX
        // and 0 for RX.
        byte[] ptt = new byte[]{0x1C,0x00,(byte)(goTx ? 0x01 : 0x00)};
        // On an IC-7600 profile, RX goes through StartIc7600ReliableRxRelease. There is no direct
        // send and no follow-up query on that path.
        if(IsIc7600Profile() && !goTx)
            StartIc7600ReliableRxRelease(ptt);
        else
        {
            // The engine queue is tried first. With no engine, or when QueuePtt returns false, the
            // command is sent directly.
            if(radioEngine == null || !radioEngine.QueuePtt(goTx, ptt))
                SendCivUser(ptt);
            // A pool thread re-reads the TX state 75 ms later so lastTx follows the change.
            // Exceptions there are swallowed.
            ThreadPool.QueueUserWorkItem(delegate{
                try{ Thread.Sleep(75); QueryTx(); }catch{}
            });
        }

        // Success is reported once the command has been queued or sent. It does not wait for the
        // radio to confirm TX.
        code = 0;
        statusText = goTx ? "EXTERNAL CAT • TX" : "EXTERNAL CAT • RX";
        return true;
    }

    void ForceExternalCatRx(string reason)
    {
        // CAT may hold TX when either the external session flag is set or any client owns it.
        // Ownership is cleared in both cases.
        bool wasExternalTx = catBrokerExternalTxSession;

        lock(catBrokerPttLock)
        {
            if(catBrokerTxOwner!=0)
                wasExternalTx = true;
            catBrokerTxOwner = 0;
        }

        // Nothing is sent when no external TX was active or the radio is disconnected, although
        // ownership has already been cleared.
        if(!wasExternalTx || !connected)
            return;

        AddDiagLog("EXT", "Failsafe RX: " + reason);
        byte[] ptt = new byte[]{0x1C,0x00,0x00};
        // Each path sends the RX form of the PTT command. With an engine, the direct send runs
        // inside ExecuteDirectPttSafety.
        if(IsIc7600Profile())
            StartIc7600ReliableRxRelease(ptt);
        else if(radioEngine != null)
            radioEngine.ExecuteDirectPttSafety(false, delegate{ SendCivUser(ptt); });
        else
            SendCivUser(ptt);

        // About 80 ms later the TX state is queried. About 220 ms after that, the session flag is
        // cleared only if the radio no longer reports TX and no client has reclaimed ownership
        // meanwhile.
        ThreadPool.QueueUserWorkItem(delegate{
            try{
                Thread.Sleep(80);
                QueryTx();
                Thread.Sleep(220);
                if(lastTx!=1 && catBrokerTxOwner==0)
                    catBrokerExternalTxSession = false;
            }catch{}
        });
    }

    // Eigen PTT is leidend: een externe CAT owner wordt losgelaten.
    void ReleaseExternalPttForLocalControl()
    {
        // Unlike ForceExternalCatRx, no RX command is sent; ownership and the session flag are
        // simply dropped.
        bool wasExternalTx = catBrokerExternalTxSession;
        lock(catBrokerPttLock)
        {
            if(catBrokerTxOwner!=0)
                wasExternalTx = true;
            catBrokerTxOwner = 0;
        }
        if(!wasExternalTx)
            return;

        // With the session flag cleared, SetExternalCatPtt treats a keyed radio as local TX and
        // refuses CAT PTT with -9.
        catBrokerExternalTxSession = false;
        AddDiagLog("EXT", "TX ownership transferred to local Silver Shadow PTT");
    }

    void StartWebServer()
    {
        // The server starts only when phone remote is enabled and it is not already running, so a
        // second call does nothing.
        if(!phoneRemoteEnabled)
            return;
        if(webRunning)
            return;
        try
        {
            // A blank PIN is replaced with a generated one before the server accepts requests.
            if(String.IsNullOrWhiteSpace(phoneRemotePin))
                phoneRemotePin = GeneratePhonePin();

            localIp = GetLocalIPv4();
            // Listens on every IPv4 interface at WebPort.
            webListener = new TcpListener(IPAddress.Any, WebPort);
            webListener.Start();

            // webRunning is set before the thread starts because WebLoop exits as soon as it reads
            // false.
            webRunning = true;
            webThread = new Thread(WebLoop);
            webThread.IsBackground = true;
            webThread.Start();
        }
        catch(Exception ex)
        {
            // If the listener cannot start, the flag is reset and the message is kept in
            // lastError.
            webRunning = false;
            lastError = "Phone server: " + ex.Message;
        }
    }

    void StopWebServer()
    {
        // The flag is cleared before the listener stops. Stopping makes the blocked
        // AcceptTcpClient throw, and WebLoop then sees the cleared flag and exits. The join waits
        // at most 200 ms.
        webRunning = false;
        try { if(webListener != null) webListener.Stop(); } catch { }
        try
        {
            if(webThread != null && webThread.IsAlive)
                webThread.Join(200);
        }
        catch { }
    }

    string GetLocalIPv4()
    {
        try
        {
            // Returns the first non-loopback IPv4 address of this host. When there is none, or DNS
            // fails, it returns 127.0.0.1.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach(IPAddress addr in host.AddressList)
            {
                if(addr.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr))
                    return addr.ToString();
            }
        }
        catch { }
        return "127.0.0.1";
    }

    void WebLoop()
    {
        while(webRunning)
        {
            try
            {
                // Each accepted connection is handled on a pool thread, so a slow client does not
                // block the accept loop.
                TcpClient client = webListener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate{ HandleWebClient(client); });
            }
            catch
            {
                // Accept errors while running are ignored and the loop retries. After a stop, the
                // loop ends.
                if(!webRunning) break;
            }
        }
    }

    void HandleWebClient(TcpClient client)
    {
        try
        {
            using(client)
            {
                // A 1.5-second limit on reads and writes keeps a stalled phone from holding a pool
                // thread indefinitely.
                client.ReceiveTimeout = 1500;
                client.SendTimeout = 1500;

                NetworkStream stream = client.GetStream();
                // The reader leaves the stream open, and the stream is closed together with the
                // client by the using block.
                StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);

                string requestLine = reader.ReadLine();
                if(string.IsNullOrEmpty(requestLine))
                    return;

                // The path is the second word of the request line. "GET /api/state?pin=X HTTP/1.1"
                // gives "/api/state?pin=X". A one-word line falls back to "/".
                string[] requestParts = requestLine.Split(' ');
                string target = requestParts.Length > 1 ? requestParts[1] : "/";

                // Lees/negeer request headers
                string h;
                // Headers are read up to the blank line and discarded. A request body is never
                // read, so only query parameters matter.
                do { h = reader.ReadLine(); } while(!string.IsNullOrEmpty(h));

                string body;
                string contentType = "text/plain; charset=utf-8";

                // Every /api/ path is checked with WebPinOk before routing. A failure is still
                // sent as 200 with an unauthorized JSON body, which the page's tick function
                // checks for.
                if(target.StartsWith("/api/") && !WebPinOk(target))
                {
                    body = "{\"ok\":false,\"error\":\"unauthorized\"}";
                    contentType = "application/json; charset=utf-8";
                }
                else if(target.StartsWith("/api/state"))
                {
                    body = BuildJsonState();
                    contentType = "application/json; charset=utf-8";
                }
                else if(target.StartsWith("/api/tune?"))
                {
                    Dictionary<string,string> q = ParseQuery(target);
                    string v;
                    if(q.TryGetValue("ch", out v))
                    {
                        int ch;
                        // Only channels 1..40 tune. Anything else is ignored, yet the answer is
                        // still ok:true.
                        if(Int32.TryParse(v, out ch) && ch>=1 && ch<=40)
                            TuneChannel(ch);
                    }
                    else if(q.TryGetValue("free", out v))
                    {
                        // The free parameter is read only when ch is absent, and its value does
                        // not matter.
                        TuneFreeband();
                    }
                    body = "{\"ok\":true}";
                    contentType = "application/json; charset=utf-8";
                }
                else if(target.StartsWith("/api/roger?"))
                {
                    Dictionary<string,string> q = ParseQuery(target);
                    string v;
                    if(q.TryGetValue("tone", out v))
                    {
                        int tone;
                        // Tones 1..8 are accepted. The tone becomes the selected auto-roger tone
                        // and is also played at once.
                        if(Int32.TryParse(v, out tone) && tone>=1 && tone<=8)
                        {
                            selectedTone=tone;
                            if(audioEngine!=null) audioEngine.ConfigureAutoRoger(autoRoger, selectedTone, autoRogerDelayMs);
                            StartVoice(tone, true);
                        }
                    }
                    body = "{\"ok\":true}";
                    contentType = "application/json; charset=utf-8";
                }
                else if(target.StartsWith("/api/auto?"))
                {
                    Dictionary<string,string> q = ParseQuery(target);
                    string v;
                    if(q.TryGetValue("on", out v))
                    {
                        // "1" or "true" in any letter case turns auto roger on. Any other value
                        // turns it off.
                        autoRoger = (v=="1" || v.ToLowerInvariant()=="true");
                        if(audioEngine!=null) audioEngine.ConfigureAutoRoger(autoRoger, selectedTone, autoRogerDelayMs);
                    }
                    body = "{\"ok\":true}";
                    contentType = "application/json; charset=utf-8";
                }
                else
                {
                    // Every other path, including "/", returns the phone page.
                    body = MobileHtml();
                    contentType = "text/html; charset=utf-8";
                }

                // Content-Length is the UTF-8 byte count rather than the character count, because
                // the body holds non-ASCII characters such as the bullet.
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                string response =
                    "HTTP/1.1 200 OK\r\n" +
                    "Content-Type: " + contentType + "\r\n" +
                    "Content-Length: " + bodyBytes.Length.ToString() + "\r\n" +
                    "Cache-Control: no-store\r\n" +
                    "Connection: close\r\n\r\n";

                byte[] headerBytes = Encoding.ASCII.GetBytes(response);
                // The header and body go out as separate writes, and the Connection: close header
                // matches the socket being closed after this reply.
                stream.Write(headerBytes, 0, headerBytes.Length);
                stream.Write(bodyBytes, 0, bodyBytes.Length);
                stream.Flush();
            }
        }
        catch { }
    }

    Dictionary<string,string> ParseQuery(string path)
    {
        // Keys compare without regard to letter case. A path without '?' gives an empty
        // dictionary.
        Dictionary<string,string> q = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        int qm = path.IndexOf('?');
        if(qm < 0) return q;

        string query = path.Substring(qm+1);
        string[] parts = query.Split('&');
        foreach(string p in parts)
        {
            // Splitting on every '=' keeps only the second piece as the value, so "a=b=c" yields
            // "b". A key without '=' maps to "".
            string[] kv = p.Split('=');
            if(kv.Length < 1) continue;
            string key = Uri.UnescapeDataString(kv[0]);
            string val = (kv.Length>1) ? Uri.UnescapeDataString(kv[1]) : "";
            // A repeated key keeps its last value. "?ch=5&CH=7" gives ch = 7.
            q[key] = val;
        }
        return q;
    }

    string BuildJsonState()
    {
        int ch = CurrentChannel();
        bool free = OnFreeband();

        DateTime now = DateTime.UtcNow;
        StringBuilder activity = new StringBuilder();
        activity.Append("[");
        // Builds a 40-entry array of 0/1 flags from activeUntil[1..40], so JSON index 0 is channel
        // 1. A channel counts as active while its activeUntil time lies in the future.
        for(int i=1;i<=40;i++)
        {
            if(i>1) activity.Append(",");
            activity.Append((activeUntil[i] > now) ? "1" : "0");
        }
        activity.Append("]");

        // The JSON is assembled by concatenation. freq is display text, while freqHz, the meters
        // and the filter are raw numbers. scope is true when a UDP spectrum arrived within the
        // last 2 seconds.
        return
        "{"
        + "\"connected\":" + (connected ? "true" : "false") + ","
        + "\"freq\":\"" + FreqText(currentFreq) + "\","
        + "\"freqHz\":" + currentFreq.ToString() + ","
        + "\"channel\":" + ch.ToString() + ","
        + "\"free\":" + (free ? "true" : "false") + ","
        + "\"mode\":\"" + ModeName(currentMode) + "\","
        + "\"filter\":" + currentFilter.ToString() + ","
        + "\"tx\":" + (lastTx==1 ? "true" : "false") + ","
        + "\"sRaw\":" + sRaw.ToString() + ","
        + "\"sText\":\"" + SText(sRaw) + "\","
        + "\"pwr\":" + pwrRaw.ToString() + ","
        + "\"swr\":" + swrRaw.ToString() + ","
        + "\"alc\":" + alcRaw.ToString() + ","
        + "\"auto\":" + (autoRoger ? "true" : "false") + ","
        + "\"tone\":" + selectedTone.ToString() + ","
        + "\"scope\":" + (((DateTime.UtcNow - lastUdpSpectrum).TotalSeconds < 2.0) ? "true" : "false") + ","
        + "\"activity\":" + activity.ToString() + ","
        + "\"freeActive\":" + (freeActiveUntil > now ? "true" : "false")
        + "}";
    }

    string MobileHtml()
    {
        // A single self-contained page. Its script keeps the PIN in sessionStorage for 30 minutes,
        // adds it as a pin query parameter to every API call and polls /api/state every 300 ms. It
        // asks for the PIN again on an unauthorized reply. Buttons call the tune, roger and auto
        // endpoints.
        string html = @"<!doctype html>
<html>
<head>
<meta name='viewport' content='width=device-width,initial-scale=1,viewport-fit=cover'>
<meta name='theme-color' content='#080b0e'>
<title>Silver Shadow Remote</title>
<style>
*{box-sizing:border-box}body{margin:0;background:#080b0e;color:#dce5e7;font-family:Segoe UI,Arial,sans-serif}
.wrap{max-width:720px;margin:auto;padding:14px}.top{display:flex;justify-content:space-between;align-items:flex-start}
.brand{font-size:23px;font-weight:800;letter-spacing:.5px}.sub{font-size:12px;color:#728f94;margin-top:2px}
.status{font-weight:800;color:#23df78;font-size:13px}.authActions{display:flex;gap:6px;justify-content:flex-end;margin-top:6px}.authBtn{background:#0a0e11;border:1px solid #31565c;color:#9fb3b7;border-radius:3px;padding:5px 8px;font-size:10px;font-weight:700}.freq{margin-top:16px;background:#0d1115;border:1px solid #183e44;padding:15px;text-align:center}
.ch{font-size:17px;color:#00cdda;font-weight:800}.f{font:700 34px Consolas,monospace;margin:4px 0}.mode{color:#87a8ad}
.meter{height:24px;border:1px solid #31565c;margin-top:12px;padding:2px}.meter>i{display:block;height:100%;background:linear-gradient(90deg,#00b991,#d7a62f);width:0}
.grid{display:grid;grid-template-columns:repeat(5,1fr);gap:7px;margin-top:14px}.b{min-height:49px;background:#0a0e11;border:1px solid #265057;color:#b9c8cb;border-radius:3px;font-weight:800}
.b.active{border:2px solid #23df78;color:#bdf5d2}.b.sel{border:2px solid #00cdda;background:#00343b;color:#fff}.b.selactive{border:3px solid #eb4146;background:#00343b;color:#fff}
.free{width:100%;margin-top:8px;min-height:50px}.controls{margin-top:14px;background:#0d1115;border:1px solid #183e44;padding:12px}
.row{display:flex;gap:7px;flex-wrap:wrap}.tone{flex:1;min-width:50px;min-height:43px;background:#0a0e11;border:1px solid #265057;color:#b9c8cb}
.tone.sel{border:2px solid #00cdda;color:#fff}.auto{min-height:46px;padding:0 18px;background:#241316;border:1px solid #623034;color:#e58a90;font-weight:800}
.auto.on{background:#0b3522;border:1px solid #23df78;color:#23df78}.mini{font-size:12px;color:#708e93;margin-top:10px}
</style>
</head>
<body><div class='wrap'>
<div class='top'><div><div class='brand'>SILVER SHADOW</div><div class='sub'>Expanding Your Communication</div></div><div><div id='stat' class='status'>● VERBINDEN...</div><div class='authActions'><button id='logout' class='authBtn'>UITLOGGEN</button><button id='forgot' class='authBtn'>PIN VERGETEN</button></div></div></div>
<div class='freq'><div id='ch' class='ch'>CH --</div><div id='freq' class='f'>--.---.---</div><div id='mode' class='mode'>-- / FIL1</div><div class='meter'><i id='sm'></i></div><div id='stxt' class='mini'>S0</div></div>
<div id='grid' class='grid'></div>
<button id='free' class='b free'>27.555 USB • FREEBAND</button>
<div class='controls'>
<div class='row'><button id='auto' class='auto'>AUTO ROGER UIT</button></div>
<div id='tones' class='row' style='margin-top:9px'></div>
<div id='meters' class='mini'>PWR 0 • SWR 0 • ALC 0</div>
</div>
</div>
<script>
const AUTH_TTL=30*60*1000;
function clearAuth(){sessionStorage.removeItem('ss_pin');sessionStorage.removeItem('ss_auth_at')}
function login(){
 let saved=sessionStorage.getItem('ss_pin')||'';let at=parseInt(sessionStorage.getItem('ss_auth_at')||'0',10);
 if(saved && at && (Date.now()-at)<AUTH_TTL)return saved;
 clearAuth();let p=prompt('Silver Shadow PIN');if(p){sessionStorage.setItem('ss_pin',p);sessionStorage.setItem('ss_auth_at',String(Date.now()))}return p||'';
}
let ssPin=login();
function ensureAuth(){let at=parseInt(sessionStorage.getItem('ss_auth_at')||'0',10);if(!ssPin||!at||(Date.now()-at)>=AUTH_TTL){clearAuth();ssPin=login()}return !!ssPin}
const api=(u)=>{ensureAuth();return u+(u.includes('?')?'&':'?')+'pin='+encodeURIComponent(ssPin||'')};
document.getElementById('logout').onclick=()=>{clearAuth();ssPin='';location.reload()};
document.getElementById('forgot').onclick=()=>{clearAuth();ssPin='';alert('Bekijk de PIN in Silver Shadow op de pc via TOOLS > TELEFOON REMOTE.');ssPin=login()};
const freqs=[0,'26.965','26.975','26.985','27.005','27.015','27.025','27.035','27.055','27.065','27.075','27.085','27.105','27.115','27.125','27.135','27.155','27.165','27.175','27.185','27.205','27.215','27.225','27.255','27.235','27.245','27.265','27.275','27.285','27.295','27.305','27.315','27.325','27.335','27.345','27.355','27.365','27.375','27.385','27.395','27.405'];
const grid=document.getElementById('grid'); let buttons=[];
for(let i=1;i<=40;i++){let b=document.createElement('button');b.className='b';b.innerHTML=String(i).padStart(2,'0')+'<br><small>'+freqs[i]+'</small>';b.onclick=()=>fetch(api('/api/tune?ch='+i));grid.appendChild(b);buttons[i]=b}
document.getElementById('free').onclick=()=>fetch(api('/api/tune?free=1'));
const tones=document.getElementById('tones'); let tb=[];
for(let i=1;i<=8;i++){let b=document.createElement('button');b.className='tone';b.textContent='T'+i;b.onclick=()=>fetch(api('/api/roger?tone='+i));tones.appendChild(b);tb[i]=b}
document.getElementById('auto').onclick=async()=>{let s=window.lastState||{};await fetch(api('/api/auto?on='+(s.auto?0:1)))}
async function tick(){
 try{
  let s=await (await fetch(api('/api/state'),{cache:'no-store'})).json();
  if(s && s.error==='unauthorized'){clearAuth();ssPin=login();setTimeout(tick,100);return;}
  window.lastState=s;
  document.getElementById('stat').textContent=s.connected?'● VERBONDEN':'● OFFLINE';
  document.getElementById('stat').style.color=s.tx?'#eb4146':(s.connected?'#23df78':'#a85b60');
  document.getElementById('ch').textContent=s.free?'27.555':(s.channel?'CH '+String(s.channel).padStart(2,'0'):'VFO');
  document.getElementById('freq').textContent=s.freq;document.getElementById('mode').textContent=s.mode+' / FIL'+s.filter;
  document.getElementById('sm').style.width=(s.sRaw/255*100)+'%';document.getElementById('stxt').textContent=s.sText+(s.tx?' • TX':' • RX');
  for(let i=1;i<=40;i++){let sel=s.channel===i,act=s.activity[i-1];buttons[i].className='b'+(sel&&act?' selactive':(sel?' sel':(act?' active':'')))}
  document.getElementById('free').className='b free'+(s.free&&s.freeActive?' selactive':(s.free?' sel':(s.freeActive?' active':'')));
  let a=document.getElementById('auto');a.className='auto'+(s.auto?' on':'');a.textContent='AUTO ROGER '+(s.auto?'ON':'OFF');
  for(let i=1;i<=8;i++)tb[i].className='tone'+(s.tone===i?' sel':'');
  document.getElementById('meters').textContent='PWR '+s.pwr+' • SWR '+s.swr+' • ALC '+s.alc+(s.scope?' • SPECTRUM LIVE':' • SPECTRUM WACHTEN');
 }catch(e){document.getElementById('stat').textContent='● GEEN VERBINDING'}
 setTimeout(tick,300)
}tick();
</script></body></html>";

        // English is produced by replacing exact Dutch phrases in the page. Any Dutch text edited
        // above must be matched here, or it stays untranslated.
        if(englishUi)
        {
            html = html.Replace("● VERBINDEN...", "● CONNECTING...")
                       .Replace("AUTO ROGER UIT", "AUTO ROGER OFF")
                       .Replace("● VERBONDEN", "● CONNECTED")
                       .Replace("SPECTRUM WACHTEN", "SPECTRUM WAITING")
                       .Replace("● GEEN VERBINDING", "● NO CONNECTION")
                       .Replace("UITLOGGEN", "LOGOUT")
                       .Replace("PIN VERGETEN", "FORGOT PIN")
                       .Replace("Bekijk de PIN in Silver Shadow op de pc via TOOLS > TELEFOON REMOTE.", "Check the PIN in Silver Shadow on the PC via TOOLS > PHONE REMOTE.");
        }

        return html;
    }


    void InitializeSmartScan()
    {
        // Every 250 ms the timer runs SmartScanTick. The tick itself decides whether a hop is due.
        smartScanTimer.Interval = 250;
        smartScanTimer.Tick += delegate { SmartScanTick(); };
        SmartScanUpdateButton();
    }

    void SmartScanUpdateButton()
    {
        if(btnSmartScan == null)
            return;

        btnSmartScan.Text = smartScanRunning ? "■ STOP SCAN" : "▶ SMART SCAN";
        btnSmartScan.ForeColor = smartScanRunning ? Color.FromArgb(255, 205, 125) : CCyan;
        btnSmartScan.FlatAppearance.BorderColor = smartScanRunning ? Color.Orange : Color.FromArgb(45, 126, 146);
    }

    /// <summary>
    /// A reading counts for the channel only once it was taken this long after the hop.
    /// </summary>
    const int SmartScanSettleMs = 400;

    /// <summary>
    /// Counts as TX the radio state plus all local PTT forms and self-voice playback, the same
    /// conditions SetExternalCatPtt checks.
    /// </summary>
    bool SmartScanTxActive()
    {
        return lastTx == 1 || softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx || selfVoice;
    }

    /// <summary>
    /// The SCAN button: stops a running scan, or starts one over CB channels smartScanStart to
    /// smartScanEnd, beginning after the current channel when it lies in that range.
    /// </summary>
    void ToggleSmartScan()
    {
        if (smartScanRunning) { StopSmartScan(L("knop", "button")); return; }
        if (!connected) { statusText = L("SMART SCAN • VERBIND EERST DE RADIO", "SMART SCAN • CONNECT THE RADIO FIRST"); return; }
        if (replayMode) { statusText = L("SMART SCAN • NIET TIJDENS REPLAY", "SMART SCAN • NOT DURING REPLAY"); return; }
        if (SmartScanTxActive()) { statusText = L("SMART SCAN • NIET TIJDENS TX", "SMART SCAN • NOT DURING TX"); return; }
        // The range is normalised, so a start above the end still scans from the lower channel to
        // the higher one.
        int lo = Math.Min(smartScanStart, smartScanEnd), hi = Math.Max(smartScanStart, smartScanEnd);
        int ch = CurrentChannel();
        // Outside the range, lo - 1 makes the first hop land on lo. Example: range 5–10 while on
        // channel 20 sets 4, and the next step gives 5 + ((4-5+1)%6+6)%6 = 5. On channel 7 the
        // first hop goes to 8.
        smartScanChannel = ch >= lo && ch <= hi ? ch : lo - 1;
        // MinValue makes the first tick hop at once.
        smartScanTunedUtc = DateTime.MinValue;
        // Clearing the signal time and pause makes a new scan start with no leftover hold from a
        // previous run.
        smartScanSignalUtc = DateTime.MinValue;
        smartScanPausedOnSignal = false;
        smartScanRunning = true;
        smartScanTimer.Start();
        SmartScanUpdateButton();
        statusText = "SMART SCAN • CH " + lo.ToString("00", CultureInfo.InvariantCulture) + "–" + hi.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Does nothing when no scan runs. The flags change at once on any thread; the timer and the
    /// button are updated on the UI thread.
    /// </summary>
    void StopSmartScan(string reason)
    {
        if (!smartScanRunning) return;
        smartScanRunning = false;
        smartScanTuning = false;
        smartScanPausedOnSignal = false;
        MethodInvoker ui = delegate
        {
            smartScanTimer.Stop();
            SmartScanUpdateButton();
            statusText = L("SMART SCAN • GESTOPT • ", "SMART SCAN • STOPPED • ") + reason;
        };
        // From another thread the timer and button are updated through BeginInvoke. A failure
        // there, such as a form without a handle, is swallowed.
        if (InvokeRequired) { try { BeginInvoke(ui); } catch { } return; }
        ui();
    }

    /// <summary>
    /// Every 250 ms: after the dwell, hop to the next channel of the range (with active channels
    /// only, the next one with band activity) and stay while there is a signal, that is the
    /// squelch open or the S-meter at or above smartScanSignalThreshold, read after the hop.
    /// </summary>
    void SmartScanTick()
    {
        // A scan stopped from another thread may still tick once before the UI-thread Stop runs.
        // That tick stops the timer here.
        if (!smartScanRunning) { smartScanTimer.Stop(); return; }
        if (!connected || replayMode) { StopSmartScan("verbinding verbroken"); return; }
        // During TX, the radio menu quiet mode or a capability scan, ticks are skipped without
        // stopping the scan.
        if (SmartScanTxActive() || radioMenuQuietMode || capabilityScanRunning) return;
        DateTime now = DateTime.UtcNow;
        // The squelch state is asked for at most every 300 ms. With 250 ms ticks, that is every
        // second tick.
        if ((now - smartScanLastSqlQuery).TotalMilliseconds >= 300)
        {
            smartScanLastSqlQuery = now;
            QueueCivQuery(new byte[] { 0x15, 0x01 }, "SQL-STATUS");
        }
        // Only readings taken SmartScanSettleMs after the hop count. Before the first hop the
        // settle time is MaxValue, so no reading counts. Example: after a hop at t, an S-meter
        // reading at t+300 ms is ignored and one at t+500 ms counts.
        DateTime settled = smartScanTunedUtc == DateTime.MinValue ? DateTime.MaxValue : smartScanTunedUtc.AddMilliseconds(SmartScanSettleMs);
        bool signal = (lastSquelchUtc > settled && squelchOpen == 1) || (lastSRawUtc > settled && sRaw >= smartScanSignalThreshold);
        if (signal)
        {
            smartScanSignalUtc = now;
            if (!smartScanPausedOnSignal) { smartScanPausedOnSignal = true; statusText = L("SMART SCAN • SIGNAAL CH ", "SMART SCAN • SIGNAL CH ") + smartScanChannel.ToString("00", CultureInfo.InvariantCulture); }
            return;
        }
        // After a signal the scan hangs on for one dwell before it moves on.
        if (smartScanPausedOnSignal && (now - smartScanSignalUtc).TotalMilliseconds < smartScanDwellMs) return;
        smartScanPausedOnSignal = false;
        // The dwell is measured from the last hop. Because smartScanTunedUtc starts as MinValue,
        // the first tick hops at once.
        if ((now - smartScanTunedUtc).TotalMilliseconds < smartScanDwellMs) return;
        int lo = Math.Min(smartScanStart, smartScanEnd), hi = Math.Max(smartScanStart, smartScanEnd);
        int count = hi - lo + 1, next = 0;
        for (int step = 1; step <= count; step++)
        {
            // Wraps within lo..hi. The double modulo keeps the result non-negative. Example: range
            // 1–40 at channel 40 gives 1 + ((40-1+1)%40+40)%40 = 1. The last step lands on the
            // current channel, so it is checked too.
            int ch = lo + ((smartScanChannel - lo + step) % count + count) % count;
            if (!smartScanActiveOnly || activeUntil[ch] > now) { next = ch; break; }
        }
        // With active-only scanning and no active channel in range, the scan stays put and tries
        // again on the next tick.
        if (next == 0) { statusText = L("SMART SCAN • WACHT OP ACTIVITEIT", "SMART SCAN • WAITING FOR ACTIVITY"); return; }
        smartScanTuning = true;
        // smartScanTuning is true only during this TuneChannel call, and it is cleared even if the
        // call throws.
        try { TuneChannel(next); } finally { smartScanTuning = false; }
        smartScanChannel = next;
        // The hop time is taken after tuning, so the settle and dwell periods count from when the
        // channel was actually set.
        smartScanTunedUtc = DateTime.UtcNow;
        statusText = "SMART SCAN • CH " + next.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tools › SMART SCAN 1–40: from and to channel, dwell and active channels only, saved with
    /// the settings.
    /// </summary>
    void ShowSmartScanSettings()
    {
        using (Form dlg = new Form())
        {
            dlg.Text = "Silver Shadow • Smart Scan 1–40";
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false; dlg.MinimizeBox = false;
            dlg.ClientSize = new Size(420, 250);
            dlg.BackColor = Color.FromArgb(9, 14, 18); dlg.ForeColor = Color.FromArgb(220, 232, 235);

            Label title = new Label();
            title.Text = "SMART SCAN • CB 1–40";
            title.Font = new Font("Segoe UI Semibold", 13, FontStyle.Bold);
            title.ForeColor = CCyan; title.SetBounds(20, 14, 380, 28); dlg.Controls.Add(title);

            // Values are clamped before they are assigned, since NumericUpDown throws outside its range.
            NumericUpDown from = new NumericUpDown(), to = new NumericUpDown(), dwell = new NumericUpDown();
            from.Minimum = 1; from.Maximum = 40; from.Value = Math.Max(1, Math.Min(40, smartScanStart));
            to.Minimum = 1; to.Maximum = 40; to.Value = Math.Max(1, Math.Min(40, smartScanEnd));
            // The dwell runs from 1100 to 6000 ms in 100 ms steps. Each value is clamped before
            // assignment because NumericUpDown throws outside its range.
            dwell.Minimum = 1100; dwell.Maximum = 6000; dwell.Increment = 100; dwell.Value = Math.Max(1100, Math.Min(6000, smartScanDwellMs));
            string[] captions = { L("Van kanaal:", "From channel:"), L("Tot kanaal:", "To channel:"), L("Wachttijd (ms):", "Dwell (ms):") };
            NumericUpDown[] boxes = { from, to, dwell };
            for (int i = 0; i < boxes.Length; i++)
            {
                Label cap = new Label();
                cap.Text = captions[i];
                cap.SetBounds(24, 58 + i * 34, 150, 24); dlg.Controls.Add(cap);
                boxes[i].SetBounds(180, 55 + i * 34, 100, 26); dlg.Controls.Add(boxes[i]);
            }
            CheckBox activeOnly = new CheckBox();
            activeOnly.Text = L("Alleen actieve kanalen", "Active channels only");
            activeOnly.Checked = smartScanActiveOnly; activeOnly.AutoSize = true;
            activeOnly.SetBounds(24, 160, 300, 26); dlg.Controls.Add(activeOnly);

            Button save = new Button();
            save.Text = L("OPSLAAN", "SAVE");
            save.SetBounds(160, 204, 115, 31);
            save.DialogResult = DialogResult.OK; dlg.Controls.Add(save); dlg.AcceptButton = save;
            Button cancel = new Button();
            cancel.Text = L("ANNULEREN", "CANCEL");
            cancel.SetBounds(285, 204, 115, 31);
            cancel.DialogResult = DialogResult.Cancel; dlg.Controls.Add(cancel); dlg.CancelButton = cancel;

            // Cancel or closing the dialog leaves every setting unchanged.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The same limits as LoadSettings.
            smartScanStart = Math.Max(1, Math.Min(40, (int)from.Value));
            smartScanEnd = Math.Max(1, Math.Min(40, (int)to.Value));
            // A running scan picks up the new range and dwell on its next tick, because
            // SmartScanTick reads these fields every time.
            smartScanDwellMs = Math.Max(1100, Math.Min(6000, (int)dwell.Value));
            smartScanActiveOnly = activeOnly.Checked;
            // The values are saved at once, and the status line shows the new range and dwell.
            SaveSettings();
            statusText = "SMART SCAN • CH " + smartScanStart.ToString("00", CultureInfo.InvariantCulture) + "–" + smartScanEnd.ToString("00", CultureInfo.InvariantCulture) + " • " + smartScanDwellMs.ToString(CultureInfo.InvariantCulture) + " ms";
        }
    }
}
