/// <summary>
/// Receives the value of the handler option (ArgumentParser.SetValueHandler).
/// </summary>
public delegate void ValueHandler(string value);

/// <summary>
/// Parses argument values.
/// </summary>
public static class ValueParser
{
    public static bool TryParseBool(string text, out bool value)
    {
        return bool.TryParse(text, out value);
    }

    public static bool TryParseInt(string text, out int value)
    {
        return int.TryParse(text, out value);
    }

    /// <summary>
    /// False for text that is not a boolean.
    /// </summary>
    public static bool ParseBool(string text)
    {
        bool value;
        TryParseBool(text, out value);
        return value;
    }
}
