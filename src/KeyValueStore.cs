using System;

/// <summary>
/// The fields of an envelope: one a line, each line its field's name followed by the value.
/// </summary>
public sealed class KeyValueStore
{
    /// <summary>
    /// Whether an envelope could be opened, or why not.
    /// </summary>
    public enum OpenResult
    {
        Ok,
        Empty
    }

    private string[] lines = new string[0];

    public OpenResult Open(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return OpenResult.Empty;
        }
        lines = text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
        return OpenResult.Ok;
    }

    /// <summary>
    /// The value of the first line that starts with the field's name, or an empty string.
    /// </summary>
    public string GetField(string field)
    {
        foreach (string line in lines)
        {
            if (line.StartsWith(field, StringComparison.Ordinal))
            {
                return line.Substring(field.Length);
            }
        }
        return string.Empty;
    }
}
