/// <summary>
/// Stand-in for the product's hidden string table, which is not part of the source. It decodes
/// nothing: each id gives one character of its own, so every hidden key, prefix or element name
/// is that one character.
/// </summary>
public static class StringTable
{
    public static string Get(int id)
    {
        return ((char)id).ToString();
    }
}
