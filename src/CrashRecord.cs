using System;
using System.Collections.Generic;

/// <summary>
/// The record of one request. Its values are read through the reader it is handed
/// (HttpDownloader.GetRequestValue: a header of the prefixed name, else the query value), under
/// the query names of HttpDownloader.FetchUrl and the header names of its InitializeStrings.
/// The static side keeps the messages written with HttpDownloader.WriteMessage and PostMessage.
/// </summary>
public sealed class CrashRecord
{
    private static Dictionary<string, LogEntry> messages = new Dictionary<string, LogEntry>();

    /// <summary>
    /// Host key; requests are queued by it.
    /// </summary>
    public string op;
    /// <summary>
    /// File path.
    /// </summary>
    public string oq;
    /// <summary>
    /// Target URL of a forwarded request.
    /// </summary>
    public string os;
    /// <summary>
    /// Mode: the request's method (--UPLOAD--, --URI-FULL--, --get--, --post-- or a plain one).
    /// </summary>
    public string ot;
    /// <summary>
    /// Method used towards the target; the mode as well.
    /// </summary>
    public string ou;
    /// <summary>
    /// Request number.
    /// </summary>
    public int ov;
    /// <summary>
    /// Worker number.
    /// </summary>
    public int ow;
    /// <summary>
    /// Mirror request.
    /// </summary>
    public bool ox;
    /// <summary>
    /// Context, user and authorization values handed on to the target.
    /// </summary>
    public string pb;
    public string pc;
    public string pd;
    /// <summary>
    /// The request's HttpContext.
    /// </summary>
    public object pe;
    /// <summary>
    /// The requested URL (path and query).
    /// </summary>
    public string pg;
    /// <summary>
    /// The client's address.
    /// </summary>
    public string oo;

    private string name;
    private Func<object, string, string, string> reader;
    private bool uploadPostFiles;
    private ContentBuffer body;
    private bool allowed = true;

    public CrashRecord(string name, string url, HttpContext context, Func<object, string, string, string> reader, int number, bool uploadPostFiles, ref ContentBuffer body)
    {
        this.name = name;
        this.pg = url;
        this.pe = context;
        this.reader = reader;
        this.ow = number;
        this.uploadPostFiles = uploadPostFiles;
        this.body = body;

        op = ahr("px_APPAUTHORITY", string.Empty);
        oq = ahr("file_relpath", string.Empty);
        os = ahr("--first_header_x_frontend_proxy_url--", string.Empty);
        ot = ahr("--uri-full--", string.Empty);
        ou = ot;
        ValueParser.TryParseInt(ahr("class_overwrite_nb2_db___history", "0"), out ov);
        ValueParser.TryParseBool(ahr("mirror_request_number", "false"), out ox);
        pb = ahr("--optional_header_x_standart_ich_context_header--", string.Empty);
        pc = ahr("--optional_header_x_standart_ich_user_header--", string.Empty);
        pd = ahr("--optional_header_x_standart_authorization_header--", string.Empty);
    }

    /// <summary>
    /// Starts a new list of messages.
    /// </summary>
    public static void ahq()
    {
        lock (messages)
        {
            messages.Clear();
        }
    }

    /// <summary>
    /// Keeps a message with its source.
    /// </summary>
    public static void pw(string message, string source)
    {
        lock (messages)
        {
            messages.Add((messages.Count + 1).ToString(), new LogEntry(source, message));
        }
    }

    public static void pw(string message)
    {
        pw(message, string.Empty);
    }

    /// <summary>
    /// The kept messages, numbered from 1.
    /// </summary>
    public static Dictionary<string, LogEntry> px()
    {
        lock (messages)
        {
            return new Dictionary<string, LogEntry>(messages);
        }
    }

    /// <summary>
    /// A value of the request, or the fallback.
    /// </summary>
    public string ahr(string key, string fallback)
    {
        return reader(pe, key, fallback);
    }

    /// <summary>
    /// The local file to serve, with the host key it is served for.
    /// </summary>
    public string ahs(out string root)
    {
        root = op;
        return oq;
    }

    /// <summary>
    /// The target URL without its query, for the host that asked for the given path.
    /// </summary>
    public string aht(string path, out string originalHost)
    {
        string query;
        originalHost = op + path;
        return px(os, out query);
    }

    /// <summary>
    /// Sets whether the request is let through (HttpDownloader's request filter).
    /// </summary>
    public void px(bool value)
    {
        allowed = value;
    }

    /// <summary>
    /// The requested URL, with the body's text as form data.
    /// </summary>
    public string px(out string data)
    {
        data = body == null ? string.Empty : body.GetText();
        return ahw();
    }

    /// <summary>
    /// Splits a URL at its query.
    /// </summary>
    public string px(string url, out string query)
    {
        int index = url.IndexOf('?');
        if (index < 0)
        {
            query = string.Empty;
            return url;
        }
        query = url.Substring(index + 1);
        return url.Substring(0, index);
    }

    /// <summary>
    /// True if the request names no target URL: the upload path, served here.
    /// </summary>
    public bool ahv()
    {
        return os.Length == 0;
    }

    public string ahw()
    {
        return pg;
    }

    /// <summary>
    /// The query handed on to the form URL.
    /// </summary>
    public string ahy()
    {
        return ahr("query", string.Empty);
    }

    public string ahz()
    {
        return name + " " + ot + " " + pg + " host '" + op + "' file '" + oq + "' target '" + os + "'";
    }

    /// <summary>
    /// True if the response action may serve the request: posted files only when they are wanted.
    /// </summary>
    public bool py()
    {
        return uploadPostFiles || body == null || body.GetLength() == 0;
    }

    /// <summary>
    /// True if the record names a host, so its values may go out as headers.
    /// </summary>
    public bool pz()
    {
        return op.Length > 0;
    }

    public bool qa()
    {
        return allowed;
    }
}
