/// <summary>
/// A sealed DataRecord subtype with no members of its own; its empty constructor only runs
/// DataRecord's.
/// </summary>
public sealed class ExtendedRecord : DataRecord
{
    public ExtendedRecord()
    {
    }
}
