/// <summary>
/// A sealed RecordBase subtype with no members; its constructor only calls the parameterless base
/// constructor.
/// </summary>
public sealed class PlaceholderRecord : RecordBase {
    public PlaceholderRecord() : base()
    { }
}
