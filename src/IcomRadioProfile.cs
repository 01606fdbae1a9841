/// <summary>
/// Describes one radio model's connection and capability settings. The constructor sets the core
/// model, address, baud, scope and band fields, and the other public fields keep their initial
/// defaults until a caller assigns them. A null band list becomes an empty array, so BandKeys is
/// never null after construction. The voice audio map counts as present only when all four voice
/// tone arrays are set and both delay addresses are zero or greater. ToString returns Model, so
/// list controls that show the profile display the model name.
/// </summary>
public sealed class IcomRadioProfile
{
    public string Model;
    public byte CivAddress;
    public int BaudRate;
    public bool DirectScope;
    public bool VoiceMemoryT1T8;
    public int ScopeRangeFamily;
    public bool ScopeReceiverSelector;
    public int ScopeUsbDivisions;
    public int ScopeSampleCount;
    public string DefaultBand;
    public string[] BandKeys;
    public bool Verified;
    public int ScopeAmplitudeMax;
    public bool SupportsVhfRepeater;
    public int ReceiverCount = 1;
    public string EvidenceLevel = "PROFILE_ONLY";
    public string ScopeEvidence = "UNCONFIRMED";
    public int FixedEdgeCount = 3;
    public bool SupportsCivTransceive = true;
    public bool SupportsMeterRead = true;
    public int PowerHalfRaw = 143;
    public int PowerFullRaw = 213;
    /// <summary>
    /// -1 marks the address as absent, and HasVoiceAudioMap stays false while either delay address
    /// is negative.
    /// </summary>
    public int VoxDelayAddress = -1;
    public int VoiceDelayAddress = -1;
    public int[] VoiceTxBass;
    public int[] VoiceTxTreble;
    public int[] VoiceRxBass;
    public int[] VoiceRxTreble;
    public bool HasVoiceAudioMap { get { return VoiceTxBass != null && VoiceTxTreble != null && VoiceRxBass != null && VoiceRxTreble != null && VoxDelayAddress >= 0 && VoiceDelayAddress >= 0; } }

    public IcomRadioProfile(string model, byte civAddress, int baudRate, bool directScope, bool voiceMemoryT1T8, int scopeRangeFamily, bool scopeReceiverSelector, int scopeUsbDivisions, int scopeSampleCount, string defaultBand, bool verified, params string[] bandKeys)
    {
        Model = model;
        CivAddress = civAddress;
        BaudRate = baudRate;
        DirectScope = directScope;
        VoiceMemoryT1T8 = voiceMemoryT1T8;
        ScopeRangeFamily = scopeRangeFamily;
        ScopeReceiverSelector = scopeReceiverSelector;
        ScopeUsbDivisions = scopeUsbDivisions;
        ScopeSampleCount = scopeSampleCount;
        DefaultBand = defaultBand;
        Verified = verified;
        BandKeys = bandKeys ?? new string[0];
    }

    public override string ToString()
    {
        return Model;
    }
}
