/*
 * Builds diagnostic exports and runs the live spectrum feed and the phone-remote PIN. Diagnostics
 * go either to a plain text report or to a ZIP pack, which can then be uploaded on a pool thread,
 * with the result shown back on the UI thread. Two UDP listener threads run while
 * spectrumUdpRunning is set. They decode each datagram's text, pull the scope range and sample
 * list out of it, publish them as the latest scope, and feed them to activity detection. Detection
 * marks CB channels, the free-band frequency or band slots as active for a short hold time. The
 * phone remote toggles the web server and guards requests with an eight-digit PIN.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Media;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
    /// <summary>
    /// A cancelled save dialog returns without changing anything. Any exception, including one
    /// while writing the archive, ends up in lastError and an error box. The pack goes to the
    /// server only when uploadAfterCreate is set; otherwise a confirmation box shows the saved
    /// path.
    /// </summary>
    void ExportDiagnosticPack(bool uploadAfterCreate)
    {
        try
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Silver Shadow • Diagnostic Pack";
                sfd.Filter = "ZIP archive (*.zip)|*.zip";
                // The suggested name joins the model name with the local time formatted
                // yyyyMMdd_HHmmss in the invariant culture, so it has no culture-specific
                // separators.
                sfd.FileName = "SilverShadow_Diagnostic_" + CapabilitySafeModelName() + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".zip";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                string outPath = sfd.FileName;
                // FileMode.CreateNew below throws if the file exists, so an existing file the user
                // picked (SaveFileDialog asks about overwriting by default) is removed first.
                if (File.Exists(outPath)) File.Delete(outPath);
                lastDiagnosticPackPath = outPath;
                // FileShare.None keeps other processes off the file while it is written. Because
                // leaveOpen is false, disposing the ZipArchive writes its central directory and
                // then closes the stream, so the archive is complete only after this using block
                // ends.
                using (FileStream fs = new FileStream(outPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create, false))
                {
                    WriteZipText(zip, "diagnostics.txt", BuildDiagnosticReport());
                    WriteZipText(zip, "config_sanitized.txt", BuildDiagnosticConfigSnapshot());
                    string capReport = LatestCapabilityReportText();
                    // The capability entry is added only when the latest report has non-whitespace
                    // text; otherwise the pack simply lacks it.
                    if (!string.IsNullOrWhiteSpace(capReport)) WriteZipText(zip, "capability.sscap", capReport);
                    WriteZipText(zip, "README.txt", "Silver Shadow Diagnostic Pack\r\nGenerated: " + DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + " UTC\r\nNo licence key or phone PIN is collected.\r\nIf a stopped CI-V recorder capture exists and is small enough, it may be included as last_capture.ssrec.\r\n");
                    // The capture is added inside its own try, so an unreadable capture never
                    // aborts the pack. It is included only when the recorder is stopped, so the
                    // file is not still being written. It must also be between 1 byte and 2 MiB (2
                    // × 1024 × 1024 = 2,097,152 bytes).
                    try
                    {
                        if (!civRecorderRunning && !string.IsNullOrWhiteSpace(civRecorderPath) && File.Exists(civRecorderPath))
                        {
                            FileInfo fi = new FileInfo(civRecorderPath);
                            if (fi.Length > 0 && fi.Length <= 2L * 1024L * 1024L)
                                zip.CreateEntryFromFile(civRecorderPath, "last_capture.ssrec", CompressionLevel.Optimal);
                        }
                    } catch { }
                }
                // At this point the archive has been disposed and fully written, so the upload
                // reads a finished file.
                lastDiagnosticPackPath = outPath;
                statusText = "DIAGNOSTIC PACK • " + Path.GetFileName(outPath);
                AddDiagLog("DIAG", "Diagnostic pack created " + outPath);
                if (uploadAfterCreate)
                {
                    // The upload is queued on a worker, so this method returns before the server
                    // answers.
                    UploadDiagnosticPackage(outPath, BuildDiagnosticEnvelope());
                }
                else
                {
                    MessageBox.Show(L("Diagnostic pack opgeslagen:\r\n", "Diagnostic pack saved:\r\n") + outPath, "Silver Shadow • Diagnostic Pack", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            MessageBox.Show(ex.Message, "Silver Shadow • Diagnostic Pack", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Model, address and baud rate are read on the calling thread before the work is queued, so
    /// the upload reports the settings as they were when the user asked. The address is formatted
    /// as two upper-case hex digits, for example 10 becomes "0x0A".
    /// </summary>
    void UploadDiagnosticPackage(string zipPath, string report)
    {
        statusText = L("DIAGNOSTIC PACK • VERSTUREN...", "DIAGNOSTIC PACK • SENDING...");
        string reportModel = RadioModelName;
        string reportCiv = "0x" + RadioAddress.ToString("X2", CultureInfo.InvariantCulture);
        string reportBaud = RadioBaudRate.ToString(CultureInfo.InvariantCulture);
        ThreadPool.QueueUserWorkItem(delegate
        {
            string id;
            string message;
            // This network call blocks only the pool thread. id and message come back through out
            // parameters, and id is kept only when ok is true.
            bool ok = SilverShadowLicense.UploadDiagnosticPackage(zipPath, report, reportModel, reportCiv, reportBaud, out id, out message);
            if (ok) lastDiagnosticServerId = id;
            try
            {
                // The status text and message box must run on the UI thread, so they are wrapped
                // in a delegate and posted with BeginInvoke. If the form no longer has a handle,
                // BeginInvoke throws and the result is silently dropped.
                MethodInvoker ui = delegate
                {
                    statusText = ok ? "DIAGNOSTIC PACK • SERVER OK • " + id : "DIAGNOSTIC PACK • SERVER ERROR";
                    // On failure the box shows only the server's message, without the received-ID
                    // line, and uses a warning icon.
                    MessageBox.Show((ok ? L("Diagnostic ZIP ontvangen door de server.\r\nID: ", "Diagnostic ZIP received by the server.\r\nID: ") + id + "\r\n\r\n" : "") + message, "Silver Shadow • Diagnostic Pack", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                };
                BeginInvoke(ui);
            }
            catch { }
        });
    }

    /// <summary>
    /// Writes only the text report, not the ZIP pack. Encoding.UTF8 makes File.WriteAllText start
    /// the file with a UTF-8 byte order mark. Cancelling the dialog leaves the status text
    /// unchanged.
    /// </summary>
    void ExportDiagnostics()
    {
        try
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Silver Shadow • Export Diagnostics";
                sfd.Filter = "Text file (*.txt)|*.txt";
                sfd.FileName = "SilverShadow_Diagnostics_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                File.WriteAllText(sfd.FileName, BuildDiagnosticReport(), Encoding.UTF8);
                statusText = L("DIAGNOSTIEK OPGESLAGEN", "DIAGNOSTICS EXPORTED");
            }
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            MessageBox.Show(ex.Message, "Silver Shadow • Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }



    /// <summary>
    /// The running flag is raised before either thread starts, so each loop's while test passes on
    /// entry. Each port is opened in its own try, so one bind failure still leaves the other
    /// listener running, with the error text kept per port. Only when both fail is the flag cleared
    /// and lastError set.
    /// </summary>
    void StartSpectrumUdp() {
        spectrumUdpRunning = true;
        try {
            spectrumUdp64 = new UdpClient();
            // Address sharing has to be configured before Bind to take effect. It lets another
            // program listen on the same port.
            spectrumUdp64.Client.ExclusiveAddressUse = false;
            spectrumUdp64.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            spectrumUdp64.Client.Bind(new IPEndPoint(IPAddress.Any, SpectrumUdpPort64));
            // A one-second receive timeout makes Receive throw a SocketException during silence,
            // which gives the loop a chance to recheck spectrumUdpRunning.
            spectrumUdp64.Client.ReceiveTimeout = 1000;
            udpListenerReady64 = true;
            udpBindError64 = "";
            spectrumUdpThread64 = new Thread(delegate() { SpectrumUdpLoop(spectrumUdp64, SpectrumUdpPort64); });
            spectrumUdpThread64.IsBackground = true;
            spectrumUdpThread64.Start();
        } catch (Exception ex) {
            udpListenerReady64 = false;
            udpBindError64 = ex.GetType().Name + ": " + ex.Message;
        }
        try {
            spectrumUdp65 = new UdpClient();
            spectrumUdp65.Client.ExclusiveAddressUse = false;
            spectrumUdp65.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            spectrumUdp65.Client.Bind(new IPEndPoint(IPAddress.Any, SpectrumUdpPort65));
            spectrumUdp65.Client.ReceiveTimeout = 1000;
            udpListenerReady65 = true;
            udpBindError65 = "";
            spectrumUdpThread65 = new Thread(delegate() { SpectrumUdpLoop(spectrumUdp65, SpectrumUdpPort65); });
            spectrumUdpThread65.IsBackground = true;
            spectrumUdpThread65.Start();
        } catch (Exception ex) {
            udpListenerReady65 = false;
            udpBindError65 = ex.GetType().Name + ": " + ex.Message;
        }
        if (!udpListenerReady64 && !udpListenerReady65) {
            spectrumUdpRunning = false;
            lastError = L("UDP 13064/13065 konden niet worden geopend.", "UDP 13064/13065 could not be opened.");
        }
    }

    /// <summary>
    /// Clearing the flag first and then closing the sockets makes a blocked Receive fail, so each
    /// loop exits. Each join waits at most 250 ms. A thread still alive after that is a background
    /// thread and does not keep the process running.
    /// </summary>
    void StopSpectrumUdp() {
        spectrumUdpRunning = false;
        try { if (spectrumUdp64 != null) spectrumUdp64.Close(); } catch { }
        try { if (spectrumUdp65 != null) spectrumUdp65.Close(); } catch { }
        try { if (spectrumUdpThread64 != null && spectrumUdpThread64.IsAlive) spectrumUdpThread64.Join(250); } catch { }
        try { if (spectrumUdpThread65 != null && spectrumUdpThread65.IsAlive) spectrumUdpThread65.Join(250); } catch { }
    }

    /// <summary>
    /// Receive fills remote with the sender, which is recorded per port together with a raw packet
    /// count and time. A SocketException, which includes the one-second timeout, keeps looping
    /// while the flag is set. ObjectDisposedException after Close ends the loop. Any other error,
    /// such as from parsing, is swallowed so one bad datagram cannot stop the thread.
    /// </summary>
    void SpectrumUdpLoop(UdpClient client, int localPort) {
        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        while (spectrumUdpRunning) {
            try {
                byte[] packet = client.Receive(ref remote);
                // Empty datagrams are skipped before any statistics change.
                if (packet == null || packet.Length == 0) continue;
                if (localPort == SpectrumUdpPort64) { udpSource64 = remote.Address.ToString() + ":" + remote.Port.ToString(); Interlocked.Increment(ref udpRawPackets64); lastUdpRaw64 = DateTime.UtcNow; }
                else { udpSource65 = remote.Address.ToString() + ":" + remote.Port.ToString(); Interlocked.Increment(ref udpRawPackets65); lastUdpRaw65 = DateTime.UtcNow; }
                string xml = DecodeUdpText(packet);
                ProcessSpectrumXml(xml, localPort);
            } catch (SocketException) {
                if (!spectrumUdpRunning) break;
            } catch (ObjectDisposedException) {
                break;
            } catch { }
        }
    }

    /// <summary>
    /// Byte order marks decide first: FF FE selects UTF-16 little-endian, FE FF selects big-endian
    /// and EF BB BF selects UTF-8. Without a mark, zero bytes in the first 200 bytes are counted.
    /// When more than 20 bytes were scanned and zeros exceed one fifth, UTF-16 little-endian is
    /// assumed. For example, 200 bytes of UTF-16 ASCII text hold about 100 zeros, more than the
    /// limit of 40. Datagrams of 20 bytes or fewer are always read as UTF-8. NUL characters are
    /// stripped from every result.
    /// </summary>
    string DecodeUdpText(byte[] packet) {
        if (packet == null || packet.Length == 0) return "";
        try {
            if (packet.Length >= 2 && packet[0] == 0xFF && packet[1] == 0xFE) return Encoding.Unicode.GetString(packet).Replace("\0", "");
            if (packet.Length >= 2 && packet[0] == 0xFE && packet[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(packet).Replace("\0", "");
            if (packet.Length >= 3 && packet[0] == 0xEF && packet[1] == 0xBB && packet[2] == 0xBF) return Encoding.UTF8.GetString(packet).Replace("\0", "");
            int zeros = 0;
            int scan = Math.Min(packet.Length, 200);
            for (int i = 0; i < scan; i++) if (packet[i] == 0) zeros++;
            string s;
            if (scan > 20 && zeros > (scan / 5)) s = Encoding.Unicode.GetString(packet); else s = Encoding.UTF8.GetString(packet);
            return s.Replace("\0", "");
        } catch { return Encoding.ASCII.GetString(packet).Replace("\0", ""); }
    }

    /// <summary>
    /// This is a plain text search, not an XML parser. The opening tag must match exactly, with no
    /// attributes, ignoring case; the first closing tag after it ends the value. For example,
    /// "&lt;A&gt; 12 &lt;/A&gt;" with tag A gives "12". A missing opening or closing tag gives "".
    /// </summary>
    string XmlValue(string xml, string tag) {
        string open = "<" + tag + ">";
        string close = "</" + tag + ">";
        int a = xml.IndexOf(open, StringComparison.OrdinalIgnoreCase);
        if (a < 0) return "";
        a += open.Length;
        int b = xml.IndexOf(close, a, StringComparison.OrdinalIgnoreCase);
        if (b < 0) return "";
        return xml.Substring(a, b - a).Trim();
    }

    /// <summary>
    /// A packet counts as XML once "&lt;Spectrum" appears anywhere. It counts as data only after
    /// both frequencies, which are in kHz, parse and form a rising range, and at least 80 samples
    /// survive. For example, 26965.5 kHz rounds to 26,965,500 Hz.
    /// </summary>
    void ProcessSpectrumXml(string xml, int localPort) {
        if (xml.IndexOf("<Spectrum", StringComparison.OrdinalIgnoreCase) < 0) return;
        if (localPort == SpectrumUdpPort64) Interlocked.Increment(ref udpXmlPackets64); else Interlocked.Increment(ref udpXmlPackets65);
        string lowS = XmlValue(xml, "LowScopeFrequency");
        string highS = XmlValue(xml, "HighScopeFrequency");
        string dataS = XmlValue(xml, "SpectrumData");
        if (string.IsNullOrWhiteSpace(lowS) || string.IsNullOrWhiteSpace(highS) || string.IsNullOrWhiteSpace(dataS)) return;

        double lowKHz;
        double highKHz;
        if (!double.TryParse(lowS, NumberStyles.Any, CultureInfo.InvariantCulture, out lowKHz)) return;
        if (!double.TryParse(highS, NumberStyles.Any, CultureInfo.InvariantCulture, out highKHz)) return;
        long lowHz = (long)Math.Round(lowKHz * 1000.0);
        long highHz = (long)Math.Round(highKHz * 1000.0);
        if (highHz <= lowHz) return;

        // Entries that fail to parse are dropped rather than kept as zero, so later samples move
        // one position earlier.
        string[] parts = dataS.Split(',');
        List<byte> vals = new List<byte>(parts.Length);
        foreach (string p in parts) {
            int v;
            if (int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) {
                // Values are clamped into the byte range: "300" becomes 255 and "-5" becomes 0.
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                vals.Add((byte)v);
            }
        }
        if (vals.Count < 80) return;

        if (localPort == SpectrumUdpPort64) Interlocked.Increment(ref udpDataPackets64); else Interlocked.Increment(ref udpDataPackets65);

        byte[] samples = vals.ToArray();
        udpScopeLowHz = lowHz;
        udpScopeHighHz = highHz;
        latestScope = samples;
        lastUdpSpectrum = DateTime.UtcNow;
        AnalyzeActivityUdp(samples, lowHz, highHz);
    }

    /// <summary>
    /// A scope that does not cover the active band clears all activity state. The threshold adapts
    /// to the noise: spread = max(3, p75 − median), and threshold = min(250, median +
    /// max(activityMargin, 3 × spread)). For example, with a median of 40, p75 of 48 and
    /// activityMargin of 20, the spread is 8 and the threshold is 40 + max(20, 24) = 64.
    /// activeLevel and activeUntil are indexed 1 to 40, so both need at least 41 entries.
    /// </summary>
    void AnalyzeActivityUdp(byte[] samples, long lowHz, long highHz) {
        if (samples == null || samples.Length < 80 || highHz <= lowHz) return;
        if (!ScopeMatchesActiveBand(lowHz, highHz))
        {
            ClearActivityState();
            return;
        }

        byte[] sorted = (byte[])samples.Clone();
        Array.Sort(sorted);
        int median = sorted[sorted.Length / 2];
        int p75 = sorted[(int)(sorted.Length * 0.75)];
        int spread = Math.Max(3, p75 - median);
        int adaptive = Math.Min(250, median + Math.Max(activityMargin, spread * 3));
        DateTime now = DateTime.UtcNow;

        // CB channels use cbFreq[1..40]. Channels outside the scope are reset. The local margin is
        // max(6, activityMargin / 2), so a margin of 20 gives 10.
        if (activeBand == "11M") {
            int bandLocalMargin = Math.Max(6, activityMargin / 2);
            for (int i = 1; i <= 40; i++) {
                long hz = cbFreq[i];
                if (hz < lowHz || hz > highHz) {
                    activeLevel[i] = 0;
                    activeUntil[i] = DateTime.MinValue;
                    continue;
                }

                int peak = SpectrumPeak(samples, lowHz, highHz, hz);
                int localFloor = SpectrumLocalFloor(samples, lowHz, highHz, hz);
                int contrast = Math.Max(0, peak - localFloor);
                // The stored level is the contrast over the local floor, not the raw peak.
                activeLevel[i] = contrast;
                // CB alerts: final display amplitude must be above the
                // global threshold and also rise locally above nearby FFT samples.
                bool hit = peak >= adaptive && contrast >= bandLocalMargin;
                // A hit extends the hold to 850 ms from now. Contrast below 3 clears it at once.
                // Values in between leave the old expiry, so a fading signal stays lit until its
                // hold runs out.
                if (hit) {
                    activeUntil[i] = now.AddMilliseconds(850.0);
                } else if (contrast < 3) {
                    activeUntil[i] = DateTime.MinValue;
                }
            }

            // The free-band frequency uses the same peak, floor and hold rules as a channel, but
            // keeps its state in separate fields.
            if (FreebandFreq >= lowHz && FreebandFreq <= highHz) {
                int freePeak = SpectrumPeak(samples, lowHz, highHz, FreebandFreq);
                int freeLocalFloor = SpectrumLocalFloor(samples, lowHz, highHz, FreebandFreq);
                int freeContrast = Math.Max(0, freePeak - freeLocalFloor);
                freeActiveLevel = freeContrast;
                if (freePeak >= adaptive && freeContrast >= bandLocalMargin) {
                    freeActiveUntil = now.AddMilliseconds(850.0);
                } else if (freeContrast < 3) {
                    freeActiveUntil = DateTime.MinValue;
                }
            }
        } else {
            // Other bands take the maximum sample inside each slot's range and hold a hit for 1500
            // ms. There is no local-floor test and no early clear. Slots above BandSlotCount up to
            // 40 are reset, and free-band state is cleared.
            int slotCount = BandSlotCount();
            for (int slot = 1; slot <= slotCount; slot++) {
                int level = SpectrumPeakRange(samples, lowHz, highHz, BandSlotLow(slot), BandSlotHigh(slot));
                activeLevel[slot] = level;
                if (level >= adaptive) activeUntil[slot] = now.AddMilliseconds(1500.0);
            }
            for (int slot = slotCount + 1; slot <= 40; slot++) {
                activeLevel[slot] = 0;
                activeUntil[slot] = DateTime.MinValue;
            }
            freeActiveUntil = DateTime.MinValue;
            freeActiveLevel = 0;
        }
    }

    /// <summary>
    /// Both range edges are mapped to fractions of the scope, clamped to 0 to 1, and turned into
    /// indexes (floor for the start, ceiling for the end) over Length − 1. The result is the
    /// maximum of the samples between them. For example, a 1000 to 2000 Hz scope with 101 samples
    /// and a 1250 to 1300 Hz range scans indexes 25 to 30. Ranges fully outside the scope return 0.
    /// </summary>
    int SpectrumPeakRange(byte[] samples, long lowHz, long highHz, long rangeLow, long rangeHigh) {
        if (samples == null || samples.Length == 0 || highHz <= lowHz) return 0;
        if (rangeHigh < lowHz || rangeLow > highHz) return 0;
        double a = (double)(rangeLow - lowHz) / (double)(highHz - lowHz);
        double b = (double)(rangeHigh - lowHz) / (double)(highHz - lowHz);
        if (a < 0.0) a = 0.0;
        if (a > 1.0) a = 1.0;
        if (b < 0.0) b = 0.0;
        if (b > 1.0) b = 1.0;
        int start = (int)Math.Floor(a * (samples.Length - 1));
        int end = (int)Math.Ceiling(b * (samples.Length - 1));
        start = Math.Max(0, Math.Min(samples.Length - 1, start));
        end = Math.Max(0, Math.Min(samples.Length - 1, end));
        if (end < start) { int tmp = start; start = end; end = tmp; }
        int peak = 0;
        for (int i = start; i <= end; i++) if (samples[i] > peak) peak = samples[i];
        return peak;
    }

    /// <summary>
    /// Takes samples 12 to 22 bins away on both sides of the frequency's bin, up to 22 values, and
    /// returns their median (the upper middle value for an even count). Near an edge only one side
    /// contributes. For example, bin 5 uses only bins 17 to 27, so the median is the 6th smallest
    /// of 11 values. Fewer than 16 samples gives 0.
    /// </summary>
    int SpectrumLocalFloor(byte[] samples, long lowHz, long highHz, long hz) {
        if (samples == null || samples.Length < 16 || highHz <= lowHz) return 0;
        double frac = (double)(hz - lowHz) / (double)(highHz - lowHz);
        int center = (int)Math.Round(frac * (samples.Length - 1));
        center = Math.Max(0, Math.Min(samples.Length - 1, center));

        // Use farther FFT bins as a local floor. A strong CB signal creates a
        // visible local rise; large Country fields can also look "strong" but
        // exceed the global threshold over a broad area, so the local-floor check
        // suppresses Country noise while retaining intentional CB transmissions.
        List<byte> vals = new List<byte>(32);
        for (int dist = 12; dist <= 22; dist++) {
            int a = center - dist;
            int b = center + dist;
            if (a >= 0 && a < samples.Length) vals.Add(samples[a]);
            if (b >= 0 && b < samples.Length) vals.Add(samples[b]);
        }
        if (vals.Count == 0) return 0;
        vals.Sort();
        return vals[vals.Count / 2];
    }

    /// <summary>
    /// Returns the highest of the five bins centred on the frequency, fewer at an edge. It has no
    /// guard for empty samples or an inverted range, so callers must check those first, as
    /// AnalyzeActivityUdp does.
    /// </summary>
    int SpectrumPeak(byte[] samples, long lowHz, long highHz, long hz) {
        double frac = (double)(hz - lowHz) / (double)(highHz - lowHz);
        int offset = (int)Math.Round(frac * (samples.Length - 1));
        offset = Math.Max(0, Math.Min(samples.Length - 1, offset));
        int peak = 0;
        for (int i = Math.Max(0, offset - 2); i <= Math.Min(samples.Length - 1, offset + 2); i++)
            if (samples[i] > peak) peak = samples[i];
        return peak;
    }

    /// <summary>
    /// An open port's name wins over the combo box selection. "--" is returned when neither is
    /// available.
    /// </summary>
    string SelectedComName()
    {
        if (port != null && port.IsOpen) return port.PortName;
        if (cmbCom != null && cmbCom.SelectedItem != null) return cmbCom.SelectedItem.ToString();
        return "--";
    }

    /// <summary>
    /// Four random bytes become a uint, reduced modulo 100,000,000 and zero-padded to eight digits,
    /// so 42 becomes "00000042". If the generator throws, eight digits are taken from the current
    /// tick count instead.
    /// </summary>
    string GeneratePhonePin()
    {
        try {
            byte[] b = new byte[4];
            using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                rng.GetBytes(b);
            uint v = BitConverter.ToUInt32(b, 0) % 100000000u;
            return v.ToString("D8", CultureInfo.InvariantCulture);
        } catch {
            return DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture).Substring(10, 8);
        }
    }

    /// <summary>
    /// Makes sure a PIN exists before the menu caption is refreshed to show the on or off state.
    /// </summary>
    void UpdatePhoneRemoteButton()
    {
        if (string.IsNullOrWhiteSpace(phoneRemotePin)) phoneRemotePin = GeneratePhonePin();
        if (miPhoneRemote != null)
            miPhoneRemote.Text = phoneRemoteEnabled ? L("TELEFOON REMOTE • AAN", "PHONE REMOTE • ON") : L("TELEFOON REMOTE • UIT", "PHONE REMOTE • OFF");
    }

    /// <summary>
    /// The PIN is created before the server starts, so the first request can already be checked.
    /// The new state is saved, and when switching on, the address, port and PIN are shown to the
    /// user.
    /// </summary>
    void TogglePhoneRemote()
    {
        phoneRemoteEnabled = !phoneRemoteEnabled;
        if (string.IsNullOrWhiteSpace(phoneRemotePin)) phoneRemotePin = GeneratePhonePin();
        if (phoneRemoteEnabled) StartWebServer(); else StopWebServer();
        UpdatePhoneRemoteButton();
        SaveSettings();
        if (phoneRemoteEnabled)
        {
            MessageBox.Show(L("Telefoonbediening is AAN.\r\n\r\nAdres: http://", "Phone control is ON.\r\n\r\nAddress: http://") + localIp + ":" + WebPort.ToString(CultureInfo.InvariantCulture)
                + L("\r\nPIN: ", "\r\nPIN: ") + phoneRemotePin + L("\r\n\r\nBrowser-sessie verloopt na 30 minuten. Gebruik alleen op je vertrouwde lokale netwerk. Niet rechtstreeks naar internet doorsturen.", "\r\n\r\nBrowser session expires after 30 minutes. Use only on your trusted local network. Do not expose this port directly to the internet."),
                "Silver Shadow", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// The query is parsed from the request path. Access needs a "pin" key whose value equals the
    /// current PIN by exact, case-sensitive comparison; a missing key fails.
    /// </summary>
    bool WebPinOk(string path)
    {
        Dictionary<string,string> q = ParseQuery(path);
        string pin;
        return q.TryGetValue("pin", out pin) && pin == phoneRemotePin;
    }
}
