using System;
using System.Text;

/// <summary>
/// A request or response body, held as text or as bytes.
/// </summary>
public sealed class ContentBuffer
{
    private string text = string.Empty;
    private byte[] data;

    /// <summary>
    /// True if the body is marked as base64.
    /// </summary>
    public bool IsBase64;

    public ContentBuffer()
    {
    }

    public ContentBuffer(string text)
    {
        SetText(text);
    }

    public ContentBuffer(byte[] data)
    {
        SetBytes(data);
    }

    /// <summary>
    /// True if the body is held as bytes.
    /// </summary>
    public bool IsBinary
    {
        get { return data != null; }
    }

    /// <summary>
    /// The body as text; bytes are read as UTF-8.
    /// </summary>
    public string GetText()
    {
        return IsBinary ? Encoding.UTF8.GetString(data) : text;
    }

    public void SetText(string value)
    {
        text = value;
        data = null;
    }

    public void SetBytes(byte[] value)
    {
        data = value;
    }

    /// <summary>
    /// The body's bytes in base64.
    /// </summary>
    public string ToBase64()
    {
        return Convert.ToBase64String(GetBytes());
    }

    /// <summary>
    /// The body as bytes; text is written as UTF-8.
    /// </summary>
    public byte[] GetBytes()
    {
        return IsBinary ? data : Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Length in bytes, or in characters for text.
    /// </summary>
    public int GetLength()
    {
        return IsBinary ? data.Length : text.Length;
    }
}
