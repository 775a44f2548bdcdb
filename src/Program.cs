using System.Net;
using System.ServiceProcess;

/// <summary>
/// Starts the service: reads the command line and configuration, then runs HttpService.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        ArgumentSet set;
        if (!ArgumentParser.TryParse(args, out set))
        {
            return;
        }
        ConfigHolder.SetCurrent(set);
        ServiceBase.Run(new HttpService());
    }
}

/// <summary>
/// The service: an HttpDownloader that serves local files and fetches from the form URL.
/// </summary>
public sealed class HttpService : ServiceBase
{
    private HttpDownloader downloader;

    public HttpService()
    {
        ServiceName = ServiceSettings.ServiceName;
    }

    protected override void OnStart(string[] args)
    {
        downloader = new HttpDownloader(80, ServiceSettings.ServiceName, ConfigHolder.Current);
        downloader.SetResponseAction(Respond);
        downloader.StartDefault();
    }

    /// <summary>
    /// Fetches from the form URL and writes the answer back when asked to initiate; otherwise
    /// serves the local file named by target. A fetch that fails answers with ServerError.
    /// </summary>
    private void Respond(bool initiate, ref CrashRecord record, ContentBuffer body, string target, string data, ref string result)
    {
        if (initiate)
        {
            // FetchUrl's --get-- lets a failed request throw; on a worker thread that would end
            // the service. Here target is the request's own URL; an empty address is the form URL.
            FetchResult fetched;
            try
            {
                fetched = downloader.FetchFrom(ref record, string.Empty, ref data, ref result);
            }
            catch (WebException)
            {
                fetched = FetchResult.ServerError;
            }
            downloader.WriteText(ref record, result, fetched, string.Empty);
            return;
        }
        downloader.ProcessLocalFile(ref record, body, target, data, ref result);
    }
}
