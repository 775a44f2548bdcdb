using System;
using System.Net;

/// <summary>
/// System.Net.WebClient with a request timeout and the status code of the last answer.
/// </summary>
public class WebClient : System.Net.WebClient
{
    private int timeout = 100000;
    private HttpStatusCode status = HttpStatusCode.OK;

    /// <summary>
    /// Sets the request timeout in milliseconds.
    /// </summary>
    public void SetTimeout(int milliseconds)
    {
        timeout = milliseconds;
    }

    /// <summary>
    /// Status code of the last answer; OK until an answer comes.
    /// </summary>
    public HttpStatusCode GetStatusCode()
    {
        return status;
    }

    /// <summary>
    /// Content-Length and If-Modified-Since cannot go through the Headers of a web request: the
    /// length is that of the data sent, and the date is handed on through its property when the
    /// header holds one.
    /// </summary>
    protected override WebRequest GetWebRequest(Uri address)
    {
        string since = Headers["If-Modified-Since"];
        Headers.Remove("If-Modified-Since");
        Headers.Remove("Content-Length");
        WebRequest request = base.GetWebRequest(address);
        request.Timeout = timeout;
        HttpWebRequest http = request as HttpWebRequest;
        DateTime date;
        if (http != null && DateTime.TryParse(since, out date))
        {
            http.IfModifiedSince = date;
        }
        return request;
    }

    protected override WebResponse GetWebResponse(WebRequest request)
    {
        try
        {
            return Keep(base.GetWebResponse(request));
        }
        catch (WebException ex)
        {
            Keep(ex.Response);
            throw;
        }
    }

    private WebResponse Keep(WebResponse response)
    {
        HttpWebResponse http = response as HttpWebResponse;
        if (http != null)
        {
            status = http.StatusCode;
        }
        return response;
    }
}
