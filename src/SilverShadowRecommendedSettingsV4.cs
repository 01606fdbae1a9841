/*
 * Holds one recommended setting: an address, its recommended value, a writable flag, and name and
 * value texts in two languages. A separate state record pairs a setting with a value that was read
 * and a match flag.
 */
using System.Windows.Forms;

public sealed class RecommendedRadioSetting
{
    public int Address;
    public int RecommendedValue;
    public bool Writable;
    public string NameNl;
    public string NameEn;
    public string ValueNl;
    public string ValueEn;

    public RecommendedRadioSetting(int address, int recommendedValue, bool writable, string nameNl, string nameEn, string valueNl, string valueEn)
    {
        Address = address;
        RecommendedValue = recommendedValue;
        Writable = writable;
        NameNl = nameNl;
        NameEn = nameEn;
        ValueNl = valueNl;
        ValueEn = valueEn;
    }

    /// <summary>
    /// True selects the En text and false selects the Nl text.
    /// </summary>
    public string Name(bool english) { return english ? NameEn : NameNl; }
    public string RecommendedText(bool english) { return english ? ValueEn : ValueNl; }
}

public sealed class RecommendedRadioSettingState
{
    public RecommendedRadioSetting Setting;
    public bool HasValue;
    public int CurrentValue;
    public bool Matches;
}
