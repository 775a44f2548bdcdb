/// <summary>
/// Base of FallbackRecord and PlaceholderRecord.
/// </summary>
public abstract class RecordBase
{
    protected RecordBase()
    {
    }
}
