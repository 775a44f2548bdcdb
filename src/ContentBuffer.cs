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
    public bool qw;

    public ContentBuffer()
    {
    }

    public ContentBuffer(string text)
    {
        qy(text);
    }

    public ContentBuffer(byte[] data)
    {
        qy(data);
    }

    /// <summary>
    /// True if the body is held as bytes.
    /// </summary>
    public bool qv
    {
        get { return data != null; }
    }

    /// <summary>
    /// The body as text; bytes are read as UTF-8.
    /// </summary>
    public string qy()
    {
        return qv ? Encoding.UTF8.GetString(data) : text;
    }

    public void qy(string value)
    {
        text = value;
        data = null;
    }

    public void qy(byte[] value)
    {
        data = value;
    }

    /// <summary>
    /// The body's bytes in base64.
    /// </summary>
    public string qz()
    {
        return Convert.ToBase64String(aie());
    }

    /// <summary>
    /// The body as bytes; text is written as UTF-8.
    /// </summary>
    public byte[] aie()
    {
        return qv ? data : Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Length in bytes, or in characters for text.
    /// </summary>
    public int aif()
    {
        return qv ? data.Length : text.Length;
    }
}
