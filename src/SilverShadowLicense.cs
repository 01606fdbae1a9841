/*
 * Manages licensing and the 24-hour trial. It derives a hashed device ID, posts form requests to a
 * license server, and accepts only RSA-SHA256 signed key=value payloads that come back in
 * pipe-delimited responses. The accepted license record and the trial state sit in static fields
 * guarded by one lock. EnsureActivated is the startup gate: it loads the cached license file and
 * revalidates it online, trusts a cached grant up to 30 days old when the server cannot be
 * reached, then tries an existing trial, and finally shows an activation dialog. Trial time is
 * counted locally with a Stopwatch, starting from the server's remaining-seconds value, and a
 * background heartbeat refreshes it at most every five minutes. The same Post helper, which
 * retries once on connection failures, also serves deactivation, update checks and report uploads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

public static class SilverShadowLicense
{
    public const string AppVersion = "0.29.82";
    private const string ApiBase = "https://www.radio-control.example/api";
    private const string ActivateUrl = ApiBase + "/activate.php";
    private const string ValidateUrl = ApiBase + "/validate.php";
    private const string UpdateUrl = ApiBase + "/update.php";
    private const string DeactivateUrl = ApiBase + "/deactivate.php";
    private const string CapabilityReportUrl = ApiBase + "/radio_report.php";
    private const string DiagnosticReportUrl = ApiBase + "/diagnostic_report.php";
    private const string TrialStartUrl = ApiBase + "/trial_start.php";
    private const string TrialValidateUrl = ApiBase + "/trial_validate.php";
    /// <summary>
    /// Base64 modulus of the RSA public key that VerifySignature imports together with
    /// PublicExponent. Every license, trial and update payload is checked against this key.
    /// </summary>
    private const string PublicModulus = "ydovxR3F7OjdnxFfVwfuIN5sUTlH2yn0lLKOBthVX2sHhKrEhK3L/3QFLtr8hVP+cXOFgZ04bVbtzRMQjRrvqdTHkkbtmTCk7UCOvfdtp1YIG4nvgcKgoYnjyvWWwdx0bMIN6KgmkCPZlzWSk2uD/XqlvQNSkvWIFUX2Pz8kr/3AXN1GzNvHCbYzvGGJ+hywNZQCb0GJ5WGD/gHVfJEnUcLNBznm0ja9ChslTBRn9g1YDtAUM2/dtgjZAIW7sjRl3LVLZYVmlaUYlsKjyoOdTCBTwhWWzfumq+7O9yQGqc+cXeAvXyOyon1hVIK7SNb7SiUDIdR2zjCofSUvDF3dw1reT9OvRBkmzRqS1EOOVRCP3YayoUqQesvOmd1scDpOC8tX6bgQWwvRWTfClcfAxF4CeuWVWszEMMwltdgA5/CIolozuqGYf9mNI/pFyfb6v8ADhV1rBtxC3GtTGfjEd5mE2kZgz5F3vy18XLgLqn+yp/TjYiVXW3iMzcaOLYaf";
    private const string PublicExponent = "AQAB";

    /// <summary>
    /// Guards current and the trial fields. trialHeartbeatBusy is switched separately with
    /// Interlocked.
    /// </summary>
    private static readonly object Sync = new object();
    /// <summary>
    /// The accepted license record, or null when no license is in force. It is assigned only after
    /// RecordMatchesDevice has passed for the record.
    /// </summary>
    private static SilverShadowLicenseRecord current;

    // 24H full trial state. The trial is bound to this machine and validated by the server.
    private static bool trialActive = false;
    /// <summary>
    /// Seconds left as reported by the server at the last successful trial validation, capped at
    /// 86400. TrialRemaining subtracts trialClock's elapsed time from this value.
    /// </summary>
    private static long trialRemainingSecondsAtValidation = 0;
    private static Stopwatch trialClock;
    /// <summary>
    /// Earliest UTC time for the next heartbeat request. MinValue makes the first call due at once.
    /// </summary>
    private static DateTime trialNextHeartbeatUtc = DateTime.MinValue;
    /// <summary>
    /// Either 0 or 1, set through Interlocked.Exchange so that at most one heartbeat request runs
    /// at a time.
    /// </summary>
    private static int trialHeartbeatBusy = 0;

    static SilverShadowLicense()
    {
        // Forces TLS 1.2 for all WebClient traffic in the process. If setting it throws, the error
        // is swallowed and the framework default stays.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
    }

    public static string CurrentLicenseKey
    {
        // Returns an empty string rather than null when no license is loaded.
        get { lock (Sync) return current == null ? "" : current.LicenseKey; }
    }

    public static string CurrentEdition
    {
        get
        {
            lock (Sync)
            {
                // A running trial takes precedence over any stored edition label.
                if (trialActive)
                    return "24H FULL TRIAL";
                return current == null ? "" : current.Edition;
            }
        }
    }

    public static bool IsTrialActive
    {
        get { lock (Sync) return trialActive; }
    }

    public static TimeSpan TrialRemaining
    {
        get
        {
            lock (Sync)
            {
                if (!trialActive || trialClock == null)
                    return TimeSpan.Zero;
                // Example: 3600 seconds at validation and 1000.7 seconds elapsed. The cast
                // truncates the elapsed time to 1000, giving 2600 seconds. The result is clamped
                // at zero so an overrun never shows as negative.
                long left = trialRemainingSecondsAtValidation - (long)trialClock.Elapsed.TotalSeconds;
                if (left < 0) left = 0;
                return TimeSpan.FromSeconds(left);
            }
        }
    }

    public static string TrialRemainingText
    {
        get
        {
            TimeSpan left = TrialRemaining;
            // Hours come from TotalHours so that a full day shows as 24 instead of wrapping to 0.
            // Example: 9000 seconds becomes "02:30:00".
            int hours = (int)Math.Floor(left.TotalHours);
            return hours.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" +
                   left.Minutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" +
                   left.Seconds.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public static string MainWindowTitle
    {
        get
        {
            // The countdown is computed at the moment of reading, so the title changes only when
            // this property is read again.
            if (IsTrialActive)
                return "Silver Shadow Control v" + AppVersion + " • 24H FULL TRIAL • " + TrialRemainingText + " left";
            return "Silver Shadow Control v" + AppVersion;
        }
    }

    private static string DataDir()
    {
        // Uses the per-user local application data folder. A failure to create it is swallowed, so
        // the error surfaces later as a failed file read or write.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SilverShadow");
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    private static string LicensePath()
    {
        return Path.Combine(DataDir(), "license.dat");
    }

    /// <summary>
    /// A case-insensitive --trial-test argument makes EnsureActivated skip the stored license file,
    /// so the trial path runs even on a licensed machine.
    /// </summary>
    private static bool TrialTestModeRequested()
    {
        try
        {
            foreach (string a in Environment.GetCommandLineArgs())
            {
                if (string.Equals(a, "--trial-test", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Hashes the MachineGuid registry value, PROCESSOR_IDENTIFIER and a fixed suffix with SHA-256
    /// into 64 uppercase hex characters. Either part falls back to empty when it can't be read, and
    /// the hash is still produced. A change in either source changes the ID, and stored licenses
    /// and trials then fail their device check.
    /// </summary>
    public static string DeviceId()
    {
        string machineGuid = "";
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                object v = k == null ? null : k.GetValue("MachineGuid");
                if (v != null) machineGuid = v.ToString();
            }
        }
        catch { }

        string cpu = "";
        try { cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? ""; } catch { }

        // The fixed suffix is part of the hashed input. Changing it changes every device ID and
        // breaks every existing license and trial binding.
        string raw = machineGuid + "|" + cpu + "|SILVER-SHADOW-DEVICE-V1";
        using (SHA256 sha = SHA256.Create())
        {
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            StringBuilder sb = new StringBuilder(h.Length * 2);
            foreach (byte b in h)
                sb.Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Drops CR characters, splits on LF and cuts each line at its first '='. Keys are trimmed and
    /// compared case-insensitively, and a later duplicate key overwrites an earlier one. Lines with
    /// no '=' or starting with '=' are ignored. Example: "url=a=b" yields url "a=b".
    /// </summary>
    private static Dictionary<string, string> ParsePayload(string payload)
    {
        Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in payload.Replace("\r", "").Split('\n'))
        {
            int p = line.IndexOf('=');
            if (p > 0) d[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
        }
        return d;
    }

    /// <summary>
    /// Verifies the signature over the raw decoded payload bytes with SHA-256 and the embedded
    /// public key, and only then parses those bytes as UTF-8 key=value text. Bad Base64 or any
    /// crypto exception returns false. fields stays null unless the result is true, so callers must
    /// test the return value first.
    /// </summary>
    private static bool VerifySignature(string payloadBase64, string signatureBase64, out Dictionary<string, string> fields)
    {
        fields = null;
        try
        {
            byte[] payload = Convert.FromBase64String(payloadBase64);
            byte[] sig = Convert.FromBase64String(signatureBase64);
            RSAParameters rp = new RSAParameters();
            rp.Modulus = Convert.FromBase64String(PublicModulus);
            rp.Exponent = Convert.FromBase64String(PublicExponent);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(rp);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig))
                    return false;
            }
            string txt = Encoding.UTF8.GetString(payload);
            fields = ParsePayload(txt);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Accepts a record only if its signed payload says status ACTIVE, names the same license key,
    /// and names this machine's current DeviceId; all comparisons ignore case. As a side effect it
    /// sets r.Edition from the payload, or to empty when absent. Because the file does not store
    /// the edition, this is the only place it is filled.
    /// </summary>
    private static bool RecordMatchesDevice(SilverShadowLicenseRecord r)
    {
        if (r == null || string.IsNullOrWhiteSpace(r.LicenseKey)) return false;
        Dictionary<string, string> fields;
        if (!VerifySignature(r.PayloadBase64, r.SignatureBase64, out fields)) return false;
        string status;
        if (!fields.TryGetValue("status", out status) || !status.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase)) return false;
        string lic;
        if (!fields.TryGetValue("license", out lic) || !lic.Equals(r.LicenseKey, StringComparison.OrdinalIgnoreCase)) return false;
        string dev;
        if (!fields.TryGetValue("device", out dev) || !dev.Equals(DeviceId(), StringComparison.OrdinalIgnoreCase)) return false;
        string edition;
        fields.TryGetValue("edition", out edition);
        r.Edition = edition ?? "";
        return true;
    }

    /// <summary>
    /// Reads the key=value lines written by SaveRecord. Unknown keys are skipped, and LastServerUtc
    /// is kept only when it parses as positive ticks. Returns null when the file is missing or
    /// unreadable. The result is unverified until passed through RecordMatchesDevice.
    /// </summary>
    private static SilverShadowLicenseRecord LoadRecord()
    {
        try
        {
            if (!File.Exists(LicensePath())) return null;
            SilverShadowLicenseRecord r = new SilverShadowLicenseRecord();
            foreach (string line in File.ReadAllLines(LicensePath()))
            {
                int p = line.IndexOf('=');
                if (p <= 0) continue;
                string k = line.Substring(0, p).Trim();
                string v = line.Substring(p + 1).Trim();
                if (k.Equals("LicenseKey", StringComparison.OrdinalIgnoreCase)) r.LicenseKey = v;
                else if (k.Equals("Payload", StringComparison.OrdinalIgnoreCase)) r.PayloadBase64 = v;
                else if (k.Equals("Signature", StringComparison.OrdinalIgnoreCase)) r.SignatureBase64 = v;
                else if (k.Equals("LastServerUtc", StringComparison.OrdinalIgnoreCase))
                {
                    long ticks;
                    if (long.TryParse(v, out ticks) && ticks > 0) r.LastServerUtc = new DateTime(ticks, DateTimeKind.Utc);
                }
            }
            return r;
        }
        catch { return null; }
    }

    /// <summary>
    /// Overwrites the whole file. Edition is not written because RecordMatchesDevice derives it
    /// again from the payload. Write errors are swallowed, so the in-memory license stays valid for
    /// this session even if it was not saved.
    /// </summary>
    private static void SaveRecord(SilverShadowLicenseRecord r)
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("LicenseKey=" + r.LicenseKey);
            sb.AppendLine("Payload=" + r.PayloadBase64);
            sb.AppendLine("Signature=" + r.SignatureBase64);
            sb.AppendLine("LastServerUtc=" + r.LastServerUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            File.WriteAllText(LicensePath(), sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Server messages travel as Base64 UTF-8. Malformed input yields an empty string, and callers
    /// then substitute their own fallback text.
    /// </summary>
    private static string DecodeB64(string s)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return ""; }
    }

    private static void ClearTrialState()
    {
        lock (Sync)
        {
            trialActive = false;
            trialRemainingSecondsAtValidation = 0;
            trialClock = null;
        }
    }

    /// <summary>
    /// Expects "SST1|status|payloadB64|signatureB64|messageB64". The message is decoded before the
    /// status is checked, so server refusals carry their own text. Every failure after the shape
    /// check clears the trial state, so a rejected validation ends a running trial. Success
    /// restarts the stopwatch from the server's remaining seconds.
    /// </summary>
    private static bool ParseTrialResponse(string response, out string status, out string message)
    {
        status = "";
        message = "";
        try
        {
            string[] parts = (response ?? "").Split('|');
            // A malformed response returns here without touching the trial state and leaves status
            // empty.
            if (parts.Length < 5 || parts[0] != "SST1")
            {
                message = "Invalid trial-server response.";
                return false;
            }

            status = parts[1];
            message = DecodeB64(parts[4]);
            if (!status.Equals("OK", StringComparison.OrdinalIgnoreCase))
            {
                ClearTrialState();
                return false;
            }

            Dictionary<string, string> fields;
            if (!VerifySignature(parts[2], parts[3], out fields))
            {
                message = "Trial signature is invalid.";
                ClearTrialState();
                return false;
            }

            string st, dev;
            // Requires TRIAL, whereas licenses require ACTIVE. A license payload therefore cannot
            // start a trial, and a trial payload cannot pass as a license.
            if (!fields.TryGetValue("status", out st) || !st.Equals("TRIAL", StringComparison.OrdinalIgnoreCase))
            {
                message = "Trial status is invalid.";
                ClearTrialState();
                return false;
            }

            if (!fields.TryGetValue("device", out dev) || !dev.Equals(DeviceId(), StringComparison.OrdinalIgnoreCase))
            {
                message = "Trial device binding is invalid.";
                ClearTrialState();
                return false;
            }

            string remainingText;
            long remaining;
            if (!fields.TryGetValue("remaining", out remainingText) ||
                !long.TryParse(remainingText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out remaining))
            {
                message = "Trial time is invalid.";
                ClearTrialState();
                return false;
            }

            // Zero or fewer seconds means the trial has expired, even though the server answered
            // OK.
            if (remaining <= 0)
            {
                message = "This 24-hour trial has expired.";
                ClearTrialState();
                return false;
            }

            // Caps the time at 24 hours whatever the server sends. Example: 90000 becomes 86400.
            if (remaining > 86400) remaining = 86400;

            lock (Sync)
            {
                trialActive = true;
                trialRemainingSecondsAtValidation = remaining;
                trialClock = Stopwatch.StartNew();
            }
            return true;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            ClearTrialState();
            return false;
        }
    }

    /// <summary>
    /// Asks the server to start a trial for this device. If the server answers with an HTTP error
    /// status but an SST1 body, that body is still parsed and can succeed. The generic "cannot
    /// reach" text is used only when no usable message came back.
    /// </summary>
    public static bool TryStartTrial(out string message)
    {
        message = "";
        try
        {
            NameValueCollection req = new NameValueCollection();
            req["device_id"] = DeviceId();
            req["app_version"] = AppVersion;
            string response = Post(TrialStartUrl, req);
            string status;
            return ParseTrialResponse(response, out status, out message);
        }
        catch (WebException wex)
        {
            string errResp;
            if (TryReadWebExceptionResponse(wex, out errResp))
            {
                string st;
                // Post throws WebException on non-success HTTP statuses, so the trial reply is
                // read from the exception's response body here.
                if (ParseTrialResponse(errResp, out st, out message))
                    return true;
                if (!string.IsNullOrWhiteSpace(message))
                    return false;
            }
            message = "Cannot reach the Silver Shadow trial server. Internet access is required to start the trial.";
            return false;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// knownTrial is true when the server returned any non-empty status other than NONE. Any
    /// exception, including a network failure, clears the trial state, so a running trial needs
    /// internet access.
    /// </summary>
    private static bool TryValidateTrialExisting(out string message, out bool knownTrial)
    {
        message = "";
        knownTrial = false;
        try
        {
            NameValueCollection req = new NameValueCollection();
            req["device_id"] = DeviceId();
            req["app_version"] = AppVersion;
            string response = Post(TrialValidateUrl, req);
            string status;
            bool ok = ParseTrialResponse(response, out status, out message);
            knownTrial = !status.Equals("NONE", StringComparison.OrdinalIgnoreCase) && status.Length > 0;
            return ok;
        }
        catch
        {
            ClearTrialState();
            message = "Internet access is required while using the 24-hour trial.";
            return false;
        }
    }

    /// <summary>
    /// Cheap enough to call from a UI timer. The next slot is scheduled before the busy check, so a
    /// call skipped while a request is in flight still pushes the next attempt five minutes out.
    /// Only responses starting with "SST1|OK|" are applied, so server refusals and network errors
    /// leave the trial running on the local clock. An OK response that fails signature or device
    /// checks still clears the trial.
    /// </summary>
    public static void TrialHeartbeatIfDue()
    {
        if (!IsTrialActive) return;
        lock (Sync)
        {
            if (DateTime.UtcNow < trialNextHeartbeatUtc)
                return;
            trialNextHeartbeatUtc = DateTime.UtcNow.AddMinutes(5);
        }

        // Exchange returns the previous value; a non-zero value means another heartbeat is still
        // running.
        if (System.Threading.Interlocked.Exchange(ref trialHeartbeatBusy, 1) != 0)
            return;

        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                NameValueCollection req = new NameValueCollection();
                req["device_id"] = DeviceId();
                req["app_version"] = AppVersion;
                string response = Post(TrialValidateUrl, req);
                string status, msg;
                if (!string.IsNullOrWhiteSpace(response) && response.StartsWith("SST1|OK|", StringComparison.Ordinal))
                {
                    ParseTrialResponse(response, out status, out msg);
                }
            }
            catch { }
            finally
            {
                // Reset in finally so that a thrown request cannot block all future heartbeats.
                System.Threading.Interlocked.Exchange(ref trialHeartbeatBusy, 0);
            }
        });
    }

    /// <summary>
    /// Sends the report as Base64 of its UTF-8 bytes, which must number between 1 and 65536. The
    /// reply must look like "SSCAP1 or SSCAP2|OK|reportId|messageB64" with a non-blank reportId.
    /// Neither the license key nor the device ID is sent.
    /// </summary>
    public static bool UploadRadioCapabilityReport(string reportText, string model, string civAddress, string baudRate, out string reportId, out string message)
    {
        reportId = "";
        message = "";
        try
        {
            // SSCAP2/SSCAP1 reports are text files, so upload them as Base64 in normal form values.
            byte[] bytes = Encoding.UTF8.GetBytes(reportText ?? "");
            if (bytes.Length == 0)
            {
                message = "SSCAP2 capability report is empty.";
                return false;
            }
            if (bytes.Length > 65536)
            {
                message = "Capability report is too large.";
                return false;
            }

            // Tags the report SSCAP1 if "FORMAT=SSCAP1" appears anywhere in the text, ignoring
            // case; otherwise it is tagged SSCAP2.
            string reportFormat = ((reportText ?? "").IndexOf("FORMAT=SSCAP1", StringComparison.OrdinalIgnoreCase) >= 0) ? "SSCAP1" : "SSCAP2";
            NameValueCollection req = new NameValueCollection();
            req["app_version"] = AppVersion;
            req["report_format"] = reportFormat;
            req["client_utc"] = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            req["model"] = model ?? "";
            req["civ_address"] = civAddress ?? "";
            req["baud_rate"] = baudRate ?? "";
            req["report_b64"] = Convert.ToBase64String(bytes);

            string response = Post(CapabilityReportUrl, req);
            string[] parts = (response ?? "").Split('|');
            bool supportedResponse = parts.Length >= 1 &&
                (parts[0].Equals("SSCAP2", StringComparison.OrdinalIgnoreCase) ||
                 parts[0].Equals("SSCAP1", StringComparison.OrdinalIgnoreCase));
            // Example: "SSCAP2|OK|R123|<b64>" yields reportId "R123" and the decoded message.
            if (parts.Length >= 4 && supportedResponse && parts[1].Equals("OK", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(parts[2]))
            {
                reportId = parts[2];
                message = DecodeB64(parts[3]);
                if (string.IsNullOrWhiteSpace(message))
                    message = "Radio report received.";
                return true;
            }
            // A recognised header that is not OK supplies the server's message. Otherwise the raw
            // response is appended to the generic error text.
            if (parts.Length >= 4 && supportedResponse)
                message = DecodeB64(parts[3]);
            if (string.IsNullOrWhiteSpace(message))
                message = "Invalid radio-report server response" + (string.IsNullOrWhiteSpace(response) ? "." : ": " + response);
            return false;
        }
        catch (WebException wex)
        {
            string errResp;
            if (TryReadWebExceptionResponse(wex, out errResp))
            {
                string[] p = errResp.Split('|');
                if (p.Length >= 4 && (p[0].Equals("SSCAP2", StringComparison.OrdinalIgnoreCase) || p[0].Equals("SSCAP1", StringComparison.OrdinalIgnoreCase)))
                    message = DecodeB64(p[3]);
            }
            if (string.IsNullOrWhiteSpace(message))
                message = "Cannot reach the Silver Shadow radio-report server.";
            return false;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Accepts a report of 1 to 262144 UTF-8 bytes and an existing file of at most 3145728 bytes
    /// that starts with the ZIP signature. The whole file is read into memory before its size is
    /// checked. Success needs an SSDIAG2 header with OK; SSDIAG1 is recognised only for error
    /// messages. reportId may come back empty here.
    /// </summary>
    public static bool UploadDiagnosticPackage(string zipPath, string reportText, string model, string civAddress, string baudRate, out string reportId, out string message)
    {
        reportId = "";
        message = "";
        try
        {
            byte[] reportBytes = Encoding.UTF8.GetBytes(reportText ?? "");
            if (reportBytes.Length == 0)
            {
                message = "Diagnostic report is empty.";
                return false;
            }
            if (reportBytes.Length > 262144)
            {
                message = "Diagnostic report is too large.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            {
                message = "Diagnostic ZIP does not exist.";
                return false;
            }

            byte[] zipBytes = File.ReadAllBytes(zipPath);
            // 0x50 0x4B is ASCII "PK", the start of a ZIP local file header.
            if (zipBytes.Length < 4 || zipBytes[0] != 0x50 || zipBytes[1] != 0x4b)
            {
                message = "Diagnostic package is not a valid ZIP file.";
                return false;
            }

            // The client sends at most 3 MiB of ZIP data.
            if (zipBytes.Length > 3145728)
            {
                message = "Diagnostic ZIP is too large (maximum 3 MiB).";
                return false;
            }

            NameValueCollection req = new NameValueCollection();
            req["app_version"] = AppVersion;
            req["report_format"] = "SSCAP2";
            req["client_utc"] = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            req["model"] = model ?? "";
            req["civ_address"] = civAddress ?? "";
            req["baud_rate"] = baudRate ?? "";
            req["report_b64"] = Convert.ToBase64String(reportBytes);
            req["zip_name"] = Path.GetFileName(zipPath);
            // Base64 grows data by 4/3, so a 3145728-byte ZIP becomes a 4194304-character form
            // field.
            req["zip_b64"] = Convert.ToBase64String(zipBytes);

            string response = Post(DiagnosticReportUrl, req);
            string[] parts = (response ?? "").Split('|');
            if (parts.Length >= 4 && parts[0] == "SSDIAG2" && parts[1].Equals("OK", StringComparison.OrdinalIgnoreCase))
            {
                reportId = parts[2];
                message = DecodeB64(parts[3]);
                if (string.IsNullOrWhiteSpace(message)) message = "Diagnostic ZIP received.";
                return true;
            }

            if (parts.Length >= 4 && (parts[0] == "SSDIAG2" || parts[0] == "SSDIAG1"))
                message = DecodeB64(parts[3]);
            if (string.IsNullOrWhiteSpace(message)) message = "Invalid diagnostic ZIP server response.";
            return false;
        }
        catch (WebException wex)
        {
            string errResp;
            if (TryReadWebExceptionResponse(wex, out errResp))
            {
                string[] p = errResp.Split('|');
                if (p.Length >= 4 && (p[0] == "SSDIAG2" || p[0] == "SSDIAG1"))
                    message = DecodeB64(p[3]);
            }
            if (string.IsNullOrWhiteSpace(message))
                message = "Cannot reach the Silver Shadow diagnostic ZIP server.";
            return false;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    // Small WebClient timeout guard so a hung server or proxy cannot block forever.
    private sealed class SilverShadowWebClient : WebClient
    {
        /// <summary>
        /// Sets a 15-second limit both on getting the response and on each read or write.
        /// Keep-alive is turned off so each request opens a new connection, and the user agent
        /// carries the app version.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest req = base.GetWebRequest(address);
            if (req != null)
                req.Timeout = 15000;
            HttpWebRequest http = req as HttpWebRequest;
            if (http != null)
            {
                http.ReadWriteTimeout = 15000;
                http.KeepAlive = false;
                http.UserAgent = "SilverShadow/" + AppVersion;
            }
            return req;
        }
    }

    /// <summary>
    /// Sends the values as a form POST and returns the UTF-8 body, trimmed. There are at most two
    /// attempts with a 250 ms pause between them. A second attempt happens only when the first
    /// failed without any HTTP response, such as a refused connection or a timeout.
    /// </summary>
    private static string Post(string url, NameValueCollection values)
    {
        Exception last = null;
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                using (WebClient wc = new SilverShadowWebClient())
                {
                    byte[] res = wc.UploadValues(url, "POST", values);
                    return Encoding.UTF8.GetString(res).Trim();
                }
            }
            catch (WebException wex)
            {
                last = wex;
                // A web server HTTP error already has a Response. Do not retry HTTP 4xx/5xx errors.
                if (wex.Response != null || attempt >= 2)
                    throw;

                // One quick retry when the connection itself failed/timed out.
                Thread.Sleep(250);
            }
        }

        if (last != null)
            throw last;
        return "";
    }

    /// <summary>
    /// Reads the body of an HTTP error response. Returns true only when that body is non-blank; a
    /// missing response or a read failure gives false with an empty string.
    /// </summary>
    private static bool TryReadWebExceptionResponse(WebException ex, out string response)
    {
        response = "";
        try
        {
            if (ex == null || ex.Response == null) return false;
            using (Stream s = ex.Response.GetResponseStream())
            {
                if (s == null) return false;
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                {
                    response = sr.ReadToEnd().Trim();
                }
            }
            return !string.IsNullOrWhiteSpace(response);
        }
        catch
        {
            response = "";
            return false;
        }
    }

    /// <summary>
    /// Takes the decoded message from "SS1|ERROR|..|..|msg" (fifth field) or from "SSD1|ERROR|msg"
    /// (third field). Returns the fallback for any other shape, or when the decoded message is
    /// blank.
    /// </summary>
    private static string ServerErrorMessage(string response, string fallback)
    {
        if (string.IsNullOrWhiteSpace(response)) return fallback;

        try
        {
            // license format: SS1|ERROR|...|...|<message>
            string[] fields = response.Split('|');
            if (fields.Length >= 5 && fields[0] == "SS1" && fields[1] == "ERROR")
            {
                string msg = DecodeB64(fields[4]);
                if (!string.IsNullOrWhiteSpace(msg)) return msg;
            }

            // deactivate format: SSD1|ERROR|<message>
            if (fields.Length >= 3 && fields[0] == "SSD1" && fields[1] == "ERROR")
            {
                string msg = DecodeB64(fields[2]);
                if (!string.IsNullOrWhiteSpace(msg)) return msg;
            }
        }
        catch { }

        return fallback;
    }

    /// <summary>
    /// Expects "SS1|OK|payloadB64|signatureB64|messageB64". The message is set from the fifth field
    /// even when the status is not OK. The key is trimmed and upper-cased to match how TryActivate
    /// sends it. LastServerUtc is stamped from the local clock at receipt and is the basis of the
    /// 30-day offline allowance.
    /// </summary>
    private static bool ParseLicenseResponse(string response, string expectedKey, out SilverShadowLicenseRecord r, out string message)
    {
        r = null;
        message = "";
        try
        {
            string[] parts = response.Split('|');
            if (parts.Length < 5 || parts[0] != "SS1")
            {
                message = "Invalid license-server response.";
                return false;
            }

            message = DecodeB64(parts[4]);
            if (parts[1] != "OK") return false;

            SilverShadowLicenseRecord rec = new SilverShadowLicenseRecord();
            rec.LicenseKey = expectedKey.Trim().ToUpperInvariant();
            rec.PayloadBase64 = parts[2];
            rec.SignatureBase64 = parts[3];
            rec.LastServerUtc = DateTime.UtcNow;
            if (!RecordMatchesDevice(rec))
            {
                message = "License signature or device binding is invalid.";
                return false;
            }
            r = rec;
            return true;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// On success the record becomes current, is saved to disk, and replaces any running trial. If
    /// the server rejects the request with an HTTP error that has a body, its SS1 or SSD1 message
    /// is shown instead of the transport error.
    /// </summary>
    public static bool TryActivate(string key, out string message)
    {
        message = "";
        try
        {
            key = (key ?? "").Trim().ToUpperInvariant();
            NameValueCollection req = new NameValueCollection();
            req["license_key"] = key;
            req["device_id"] = DeviceId();
            req["app_version"] = AppVersion;

            string response = Post(ActivateUrl, req);
            SilverShadowLicenseRecord rec;
            if (ParseLicenseResponse(response, key, out rec, out message))
            {
                lock (Sync) { current = rec; }
                SaveRecord(rec);
                // Clearing the trial makes CurrentEdition and MainWindowTitle report the license
                // instead of the trial.
                ClearTrialState();
                return true;
            }
            return false;
        }
        catch (WebException wex)
        {
            string errResp;
            if (TryReadWebExceptionResponse(wex, out errResp))
            {
                message = ServerErrorMessage(errResp, wex.Message);
                return false;
            }
            message = "Cannot reach the Silver Shadow license server. " + wex.Message;
            return false;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// authoritativeFailure is true only when the server explicitly answered with a body starting
    /// "SS1|ERROR|", either as a success status or inside an HTTP error. Network errors, malformed
    /// replies and OK replies whose signature or device check fails leave it false. The caller then
    /// treats the cached license as still usable.
    /// </summary>
    private static bool TryValidateOnline(SilverShadowLicenseRecord cached, out string message, out bool authoritativeFailure)
    {
        message = "";
        authoritativeFailure = false;
        try
        {
            NameValueCollection req = new NameValueCollection();
            req["license_key"] = cached.LicenseKey;
            req["device_id"] = DeviceId();
            req["app_version"] = AppVersion;
            string response = Post(ValidateUrl, req);
            SilverShadowLicenseRecord rec;
            if (ParseLicenseResponse(response, cached.LicenseKey, out rec, out message))
            {
                lock (Sync) { current = rec; }
                SaveRecord(rec);
                return true;
            }

            authoritativeFailure = response.StartsWith("SS1|ERROR|", StringComparison.Ordinal);
            return false;
        }
        catch (WebException wex)
        {
            string errResp;
            if (TryReadWebExceptionResponse(wex, out errResp) && errResp.StartsWith("SS1|ERROR|", StringComparison.Ordinal))
            {
                authoritativeFailure = true;
                message = ServerErrorMessage(errResp, wex.Message);
                return false;
            }

            message = wex.Message;
            return false;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns true when the program may run. A successful online validation saves a new
    /// LastServerUtc and so restarts the 30-day window. Example: last contact 31 days ago with the
    /// server unreachable falls through to the trial check and then the dialog.
    /// </summary>
    public static bool EnsureActivated()
    {
        SilverShadowLicenseRecord rec = TrialTestModeRequested() ? null : LoadRecord();
        if (RecordMatchesDevice(rec))
        {
            lock (Sync) { current = rec; }
            // The age is taken from the cached timestamp before revalidation is tried.
            TimeSpan age = DateTime.UtcNow - rec.LastServerUtc;

            string validateMessage;
            bool authoritativeFailure;
            if (TryValidateOnline(rec, out validateMessage, out authoritativeFailure))
                return true;

            if (authoritativeFailure)
            {
                // An explicit server rejection deletes the license file and clears current, shows
                // the server's reason, and then falls through to the trial and the dialog.
                try { File.Delete(LicensePath()); } catch { }
                lock (Sync) { current = null; }
                if (!string.IsNullOrWhiteSpace(validateMessage))
                    MessageBox.Show(validateMessage, "Silver Shadow License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (age.TotalDays <= 30)
            {
                // Network temporarily unavailable, but the local license was valid and device-bound.
                return true;
            }
        }

        // Existing trial without a full license: allow normal online trial validation.
        string trialMessage;
        bool knownTrial;
        // Runs whether or not a license file existed, and succeeds only if the server confirms a
        // running trial for this device.
        if (TryValidateTrialExisting(out trialMessage, out knownTrial))
            return true;

        // On OK the result is read back from shared state: either an active trial, or a license
        // file on disk that passes RecordMatchesDevice.
        using (SilverShadowActivationForm f = new SilverShadowActivationForm())
        {
            if (f.ShowDialog() != DialogResult.OK) return false;
            if (IsTrialActive) return true;
            SilverShadowLicenseRecord saved = LoadRecord();
            if (!RecordMatchesDevice(saved)) return false;
            lock (Sync) { current = saved; }
            return true;
        }
    }

    /// <summary>
    /// Requires a loaded license and expects "SSD1|OK|messageB64". On success it deletes the
    /// license file and clears current; the trial state is left alone.
    /// </summary>
    public static bool TryDeactivate(out string message)
    {
        message = "";
        try
        {
            SilverShadowLicenseRecord rec;
            lock (Sync) rec = current;
            if (rec == null || string.IsNullOrWhiteSpace(rec.LicenseKey))
            {
                message = "No active license.";
                return false;
            }

            NameValueCollection req = new NameValueCollection();
            req["license_key"] = rec.LicenseKey;
            req["device_id"] = DeviceId();
            req["app_version"] = AppVersion;
            string response = Post(DeactivateUrl, req);
            string[] f = response.Split('|');
            if (f.Length < 3 || f[0] != "SSD1" || f[1] != "OK")
            {
                // With fewer than three fields there is no server message, so fixed text is used.
                message = f.Length >= 3 ? DecodeB64(f[2]) : "Deactivation failed.";
                return false;
            }

            try { File.Delete(LicensePath()); } catch { }
            lock (Sync) { current = null; }
            message = f.Length >= 3 ? DecodeB64(f[2]) : "License deactivated.";
            return true;
        }
        catch (WebException wex)
        {
            string errResp;
            message = TryReadWebExceptionResponse(wex, out errResp) ? ServerErrorMessage(errResp, wex.Message) : wex.Message;
            return false;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Runs on the thread pool, and only when a license is loaded. The reply
    /// "SSU1|OK|version|urlB64|sha256|payloadB64|signatureB64" is trusted only if its signed
    /// payload repeats the same version and URL exactly and the same hash ignoring case. Every
    /// failure is silently ignored. english chooses between the English and the Dutch prompt.
    /// </summary>
    public static void CheckForUpdatesAsync(Form owner, bool english)
    {
        if (owner == null) return;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                SilverShadowLicenseRecord rec;
                lock (Sync) rec = current;
                if (rec == null || string.IsNullOrWhiteSpace(rec.LicenseKey)) return;

                NameValueCollection req = new NameValueCollection();
                req["license_key"] = rec.LicenseKey;
                req["device_id"] = DeviceId();
                req["app_version"] = AppVersion;
                string response = Post(UpdateUrl, req);
                string[] f = response.Split('|');
                if (f.Length < 7 || f[0] != "SSU1" || f[1] != "OK") return;

                string latest = f[2];
                string url = DecodeB64(f[3]);
                string sha = f[4];
                string psig = f[5];
                string ssig = f[6];

                Dictionary<string, string> fields;
                if (!VerifySignature(psig, ssig, out fields)) return;
                string sv;
                if (!fields.TryGetValue("version", out sv) || sv != latest) return;
                string su;
                if (!fields.TryGetValue("url", out su) || su != url) return;
                string ss;
                if (!fields.TryGetValue("sha256", out ss) || !ss.Equals(sha, StringComparison.OrdinalIgnoreCase)) return;

                if (CompareVersion(latest, AppVersion) > 0 && !string.IsNullOrWhiteSpace(url))
                {
                    // BeginInvoke moves the prompt onto the owner's UI thread, because this
                    // delegate runs on a pool thread.
                    owner.BeginInvoke((MethodInvoker)delegate
                    {
                        string q = english
                            ? "Silver Shadow " + latest + " is available.\r\n\r\nDownload the update now?"
                            : "Silver Shadow " + latest + " is beschikbaar.\r\n\r\nUpdate nu downloaden?";
                        if (MessageBox.Show(owner, q, "Silver Shadow Update", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            try { Process.Start(url); } catch { }
                        }
                    });
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Compares dot-separated segments as integers after stripping non-digit characters; missing,
    /// empty or overflowing segments count as 0. Examples: "0.30" against "0.29.82" is positive
    /// because 30 &gt; 29. "1.2" equals "1.2.0". A segment "2-rc3" reads as 23.
    /// </summary>
    private static int CompareVersion(string a, string b)
    {
        string[] pa = (a ?? "").Split('.');
        string[] pb = (b ?? "").Split('.');
        int n = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            int ia = 0, ib = 0;
            if (i < pa.Length) int.TryParse(new string(Array.FindAll(pa[i].ToCharArray(), char.IsDigit)), out ia);
            if (i < pb.Length) int.TryParse(new string(Array.FindAll(pb[i].ToCharArray(), char.IsDigit)), out ib);
            if (ia != ib) return ia.CompareTo(ib);
        }
        return 0;
    }
}
