using System;

/// <summary>
/// The stored licence: key, signed payload and signature, the edition read from the payload, and
/// the time of the last accepted server reply.
/// </summary>
public sealed class SilverShadowLicenseRecord
{
    public string LicenseKey = "";
    public string PayloadBase64 = "";
    public string SignatureBase64 = "";
    public string Edition = "";
    public DateTime LastServerUtc = DateTime.MinValue;
}
