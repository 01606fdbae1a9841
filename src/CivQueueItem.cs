/// <summary>
/// A queued CI-V query; Key is the de-duplication key that is released once it is sent.
/// </summary>
public sealed class CivQueueItem
{
    public readonly byte[] Payload;
    public readonly string Key;

    public CivQueueItem(byte[] payload, string key)
    {
        Payload = payload;
        Key = key;
    }
}
