/// <summary>
/// Subclasses implement text lookup by page ID, a void GetText overload taking a row, and a key.
/// </summary>
public abstract class TextSource
{
    public abstract string GetText(int pageID);

    public abstract void GetText(KeyValueStore row);

    public abstract string GetKey();
    protected TextSource()
    {
    }
}
