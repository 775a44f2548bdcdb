/// <summary>
/// A sealed RecordBase subtype with no members of its own, and a constructor that adds nothing.
/// </summary>
public sealed class FallbackRecord : RecordBase
{
    public FallbackRecord()
    {
    }
}
