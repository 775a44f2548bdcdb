using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// An answer to a request sent by the tests.
/// </summary>
public sealed class Answer
{
    public int Status;
    public WebHeaderCollection Headers;
    public byte[] Bytes;

    public string Text
    {
        get { return Encoding.UTF8.GetString(Bytes); }
    }
}

/// <summary>
/// Starts the service as mono-service does after Main (its OnStart, with ConfigHolder.Current
/// set), runs a target server on loopback and sends requests. HttpDownloader always listens on
/// host + ":8080/", and its listeners are never stopped, so one service serves all tests on
/// 127.0.0.1.
/// </summary>
public static class TestHost
{
    public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    public static readonly string TargetUrl = "http://127.0.0.1:" + FreePort() + "/";
    public static readonly string ClosedUrl = "http://127.0.0.1:" + FreePort() + "/";
    public const string ProxyUrlName = "--first_header_x_frontend_proxy_url--";
    private static HttpDownloader service;

    /// <summary>
    /// The service on http://127.0.0.1:8080/, with forwarding on and the form URL at the target.
    /// </summary>
    public static HttpDownloader Service
    {
        get
        {
            if (service == null)
            {
                StartTarget();
                service = StartService("rule_type_showme_source", "true", "skip_header_and_set_client_form_url", TargetUrl);
            }
            return service;
        }
    }

    public static ArgumentSet Arguments(params string[] settings)
    {
        NameValueCollection values = new NameValueCollection();
        for (int i = 0; i < settings.Length; i += 2)
        {
            values.Add(settings[i], settings[i + 1]);
        }
        ArgumentSet set = new ArgumentSet();
        set.LoadCollection(values);
        return set;
    }

    public static HttpDownloader StartService(params string[] settings)
    {
        ConfigHolder.SetCurrent(Arguments(settings));
        HttpService host = new HttpService();
        BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(HttpService).GetMethod("OnStart", flags).Invoke(host, new object[] { new string[0] });
        return (HttpDownloader)typeof(HttpService).GetField("downloader", flags).GetValue(host);
    }

    public static string WriteFile(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public static Answer Send(string method, string url, string body = null)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = method;
        request.Proxy = null;
        request.KeepAlive = false;
        request.Timeout = 20000;
        if (body != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
        }
        HttpWebResponse response;
        try
        {
            response = (HttpWebResponse)request.GetResponse();
        }
        catch (WebException ex)
        {
            response = (HttpWebResponse)ex.Response;
        }
        using (response)
        using (MemoryStream copy = new MemoryStream())
        {
            response.GetResponseStream().CopyTo(copy);
            return new Answer { Status = (int)response.StatusCode, Headers = response.Headers, Bytes = copy.ToArray() };
        }
    }

    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The target of forwarded requests and of the form URL: .mp3 answers bytes, a POST its body
    /// back, the form path its query, any other path its path; host key "forbidden" answers 403.
    /// </summary>
    private static void StartTarget()
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(TargetUrl);
        listener.Start();
        Thread thread = new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string text;
                using (StreamReader reader = new StreamReader(request.InputStream))
                {
                    text = reader.ReadToEnd();
                }
                byte[] data = Encoding.UTF8.GetBytes("target:" + request.Url.AbsolutePath);
                if (request.Url.AbsolutePath.EndsWith(".mp3"))
                {
                    data = new byte[] { 0, 1, 2, 255 };
                }
                else if (request.HttpMethod == "POST")
                {
                    data = Encoding.UTF8.GetBytes("echo:" + text);
                }
                else if (request.Url.AbsolutePath.EndsWith("post_www_form_url_encoded"))
                {
                    data = Encoding.UTF8.GetBytes("form:" + request.Url.Query);
                }
                if (request.QueryString["px_APPAUTHORITY"] == "forbidden")
                {
                    context.Response.StatusCode = 403;
                }
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        });
        thread.IsBackground = true;
        thread.Start();
    }
}
