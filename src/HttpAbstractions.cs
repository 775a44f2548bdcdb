using System;
using System.Collections.Specialized;
using System.IO;

/// <summary>
/// One HTTP exchange: the request and the response that answers it.
/// </summary>
public abstract class HttpContext
{
    public abstract HttpMessage GetRequest();

    public abstract HttpResponseBase GetResponse();
}

/// <summary>
/// A received HTTP request.
/// </summary>
public abstract class HttpMessage
{
    public abstract Stream GetInputStream();

    public abstract long GetContentLength();

    public abstract NameValueCollection GetHeaders();

    public abstract String GetRemoteAddress();

    public abstract String GetRawUrl();

    public abstract bool HasEntityBody();

    public abstract String GetHttpMethod();

    public abstract NameValueCollection GetQueryString();

    public abstract void SetRemoteAddress(String address);
}

/// <summary>
/// The HTTP response to a request.
/// </summary>
public abstract class HttpResponseBase
{
    public abstract NameValueCollection GetHeaders();

    public abstract void SetHeaders(NameValueCollection headers);

    public abstract int GetStatusCode();

    public abstract void SetStatusCode(int statusCode);

    public abstract void AddHeader(String name, String value);

    public abstract long GetContentLength64();

    public abstract void SetContentLength64(long length);

    public abstract Stream GetOutputStream();
}

/// <summary>
/// Receives a closed BufferedResponseStream's state and buffer.
/// </summary>
public delegate void CloseCallback(object state, Stream buffer);
