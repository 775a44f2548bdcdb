using System.Net;

/// <summary>
/// The listener HttpDownloader takes its requests from.
/// </summary>
public class ConnectionFactory
{
    private HttpListener listener = new HttpListener();

    /// <summary>
    /// Listens on the given prefix (host, port and path, without the scheme) over http.
    /// </summary>
    public void AddPrefix(string prefix)
    {
        listener.Prefixes.Add("http://" + prefix);
    }

    public void Start()
    {
        listener.Start();
    }

    /// <summary>
    /// Waits for the next request.
    /// </summary>
    public HttpContext GetContext()
    {
        return new HttpContextWrapper(listener.GetContext());
    }
}

/// <summary>
/// Connection used when HttpDownloader is given port 0.
/// </summary>
public sealed class LocalConnection : ConnectionFactory
{
}

/// <summary>
/// Connection used when HttpDownloader is given a port.
/// </summary>
public sealed class RemoteConnection : ConnectionFactory
{
}
