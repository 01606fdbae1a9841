/// <summary>
/// Reports a voice setting's new value as a plain int to listeners.
/// </summary>
public delegate void VoiceValueChangedHandler(object sender,int value);
