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

    /// <summary>
    /// Starts the service with its settings in a configuration file named by the parent key on
    /// the command line, read by ArgumentParser.TryParse as Main reads it.
    /// </summary>
    public static HttpDownloader StartService(params string[] settings)
    {
        string path = WriteConfig("service" + Guid.NewGuid().ToString("N") + ".xml", string.Empty, settings);
        ArgumentSet set;
        ArgumentParser.TryParse(new[] { StringTable.Get(779182020) + StringTable.Get(779164158), path }, out set);
        ConfigHolder.SetCurrent(set);
        HttpService host = new HttpService();
        BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(HttpService).GetMethod("OnStart", flags).Invoke(host, new object[] { new string[0] });
        return (HttpDownloader)typeof(HttpService).GetField("downloader", flags).GetValue(host);
    }

    /// <summary>
    /// Writes a configuration file as ArgumentSet reads it: the section element with the given
    /// attributes, holding one item element per key and value pair.
    /// </summary>
    public static string WriteConfig(string name, string sectionAttributes, params string[] items)
    {
        string item = StringTable.Get(779164673);
        StringBuilder text = new StringBuilder("<" + StringTable.Get(779171788) + item + " " + sectionAttributes + "><" + item + ">");
        for (int i = 0; i < items.Length; i += 2)
        {
            text.Append("<add " + StringTable.Get(779164770) + "=\"" + items[i] + "\" " + StringTable.Get(779164703) + "=\"" + items[i + 1] + "\" />");
        }
        return WriteFile(name, text.Append("</" + item + "></" + StringTable.Get(779171788) + item + ">").ToString());
    }

    public static string WriteFile(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Sends a plain HTTP/1.0 request over a socket, so that no thread-pool thread is needed, and
    /// reads the answer until the service closes the connection. No answer gives status 0.
    /// </summary>
    public static Answer Send(string method, string url, string body = null, string headers = "")
    {
        Uri uri = new Uri(url);
        byte[] data = Encoding.UTF8.GetBytes(body ?? string.Empty);
        string length = body == null ? string.Empty : "Content-Length: " + data.Length + "\r\n";
        Answer answer = new Answer { Headers = new WebHeaderCollection(), Bytes = new byte[0] };
        try
        {
            using (TcpClient client = new TcpClient(uri.Host, uri.Port))
            using (MemoryStream copy = new MemoryStream())
            {
                client.ReceiveTimeout = 20000;
                NetworkStream stream = client.GetStream();
                byte[] head = Encoding.ASCII.GetBytes(method + " " + uri.PathAndQuery + " HTTP/1.0\r\nHost: " + uri.Authority + "\r\n" + headers + length + "\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(data, 0, data.Length);
                stream.CopyTo(copy);
                byte[] all = copy.ToArray();
                string text = Encoding.ASCII.GetString(all);
                int end = text.IndexOf("\r\n\r\n");
                if (end < 0)
                {
                    return answer;
                }
                string[] lines = text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
                for (int i = 1; i < lines.Length; i++)
                {
                    int colon = lines[i].IndexOf(':');
                    answer.Headers.Add(lines[i].Substring(0, colon), lines[i].Substring(colon + 1).Trim());
                }
                answer.Bytes = new byte[all.Length - end - 4];
                Array.Copy(all, end + 4, answer.Bytes, 0, answer.Bytes.Length);
                answer.Status = int.Parse(lines[0].Split(' ')[1]);
            }
        }
        catch (IOException)
        {
        }
        catch (SocketException)
        {
        }
        return answer;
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
    /// back, the form path its path and query, any other path its path; host key "forbidden"
    /// answers 403.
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
                    data = Encoding.UTF8.GetBytes("form:" + request.Url.PathAndQuery);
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
