/// <summary>
/// Stand-in for the product's hidden string table, which is not part of the source. It decodes
/// nothing: each id gives one CJK ideograph of its own (U+4E00 + the id's low 14 bits), so every
/// hidden key, prefix or element name is that one character. These are valid XML name characters,
/// and Mono's collation keeps them distinct.
/// </summary>
public static class StringTable
{
    public static string Get(int id)
    {
        return ((char)(0x4E00 + (id & 0x3FFF))).ToString();
    }
}
