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
    public string HostKey;
    /// <summary>
    /// File path.
    /// </summary>
    public string FilePath;
    /// <summary>
    /// Target URL of a forwarded request.
    /// </summary>
    public string TargetUrl;
    /// <summary>
    /// Mode: the request's method (--UPLOAD--, --URI-FULL--, --get--, --post-- or a plain one).
    /// </summary>
    public string Mode;
    /// <summary>
    /// Method used towards the target; the mode as well.
    /// </summary>
    public string Method;
    /// <summary>
    /// Request number.
    /// </summary>
    public int RequestNumber;
    /// <summary>
    /// Worker number.
    /// </summary>
    public int WorkerNumber;
    /// <summary>
    /// Mirror request.
    /// </summary>
    public bool Mirror;
    /// <summary>
    /// Context, user and authorization values handed on to the target.
    /// </summary>
    public string ContextValue;
    public string UserValue;
    public string AuthorizationValue;
    /// <summary>
    /// The request's HttpContext.
    /// </summary>
    public HttpContext Context;
    /// <summary>
    /// The requested URL (path and query).
    /// </summary>
    public string Url;
    /// <summary>
    /// The client's address.
    /// </summary>
    public string RemoteAddress;

    private string name;
    private Func<object, string, string, string> reader;
    private bool uploadPostFiles;
    private ContentBuffer body;
    private bool allowed = true;

    public CrashRecord(string name, string url, HttpContext context, Func<object, string, string, string> reader, int number, bool uploadPostFiles, ref ContentBuffer body)
    {
        this.name = name;
        this.Url = url;
        this.Context = context;
        this.reader = reader;
        this.WorkerNumber = number;
        this.uploadPostFiles = uploadPostFiles;
        this.body = body;

        HostKey = GetValue("px_APPAUTHORITY", string.Empty);
        FilePath = GetValue("file_relpath", string.Empty);
        TargetUrl = GetValue("--first_header_x_frontend_proxy_url--", string.Empty);
        Mode = GetValue("--uri-full--", string.Empty);
        Method = Mode;
        ValueParser.TryParseInt(GetValue("class_overwrite_nb2_db___history", "0"), out RequestNumber);
        ValueParser.TryParseBool(GetValue("mirror_request_number", "false"), out Mirror);
        ContextValue = GetValue("--optional_header_x_standart_ich_context_header--", string.Empty);
        UserValue = GetValue("--optional_header_x_standart_ich_user_header--", string.Empty);
        AuthorizationValue = GetValue("--optional_header_x_standart_authorization_header--", string.Empty);
    }

    /// <summary>
    /// Starts a new list of messages.
    /// </summary>
    public static void ClearMessages()
    {
        lock (messages)
        {
            messages.Clear();
        }
    }

    /// <summary>
    /// Keeps a message with its source.
    /// </summary>
    public static void AddMessage(string message, string source)
    {
        lock (messages)
        {
            messages.Add((messages.Count + 1).ToString(), new LogEntry(source, message));
        }
    }

    public static void AddMessage(string message)
    {
        AddMessage(message, string.Empty);
    }

    /// <summary>
    /// The kept messages, numbered from 1.
    /// </summary>
    public static Dictionary<string, LogEntry> GetMessages()
    {
        lock (messages)
        {
            return new Dictionary<string, LogEntry>(messages);
        }
    }

    /// <summary>
    /// A value of the request, or the fallback.
    /// </summary>
    public string GetValue(string key, string fallback)
    {
        return reader(Context, key, fallback);
    }

    /// <summary>
    /// The local file to serve, with the host key it is served for.
    /// </summary>
    public string GetLocalFile(out string hostKey)
    {
        hostKey = HostKey;
        return FilePath;
    }

    /// <summary>
    /// The target URL without its query, for the host that asked for the given path.
    /// </summary>
    public string GetTargetAddress(string path, out string originalHost)
    {
        string query;
        originalHost = HostKey + path;
        return SplitQuery(TargetUrl, out query);
    }

    /// <summary>
    /// Sets whether the request is let through (HttpDownloader's request filter).
    /// </summary>
    public void SetAllowed(bool value)
    {
        allowed = value;
    }

    /// <summary>
    /// The requested URL, with the body's text as form data.
    /// </summary>
    public string GetUrl(out string data)
    {
        data = body == null ? string.Empty : body.GetText();
        return GetUrl();
    }

    /// <summary>
    /// Splits a URL at its query.
    /// </summary>
    public string SplitQuery(string url, out string query)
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
    public bool IsUpload()
    {
        return TargetUrl.Length == 0;
    }

    public string GetUrl()
    {
        return Url;
    }

    /// <summary>
    /// The query handed on to the form URL.
    /// </summary>
    public string GetQuery()
    {
        return GetValue("query", string.Empty);
    }

    public string Describe()
    {
        return name + " " + Mode + " " + Url + " host '" + HostKey + "' file '" + FilePath + "' target '" + TargetUrl + "'";
    }

    /// <summary>
    /// True if the response action may serve the request: posted files only when they are wanted.
    /// </summary>
    public bool MayServe()
    {
        return uploadPostFiles || body == null || body.GetLength() == 0;
    }

    /// <summary>
    /// True if the record names a host, so its values may go out as headers.
    /// </summary>
    public bool HasHost()
    {
        return HostKey.Length > 0;
    }

    public bool IsAllowed()
    {
        return allowed;
    }
}
