/// <summary>
/// Name and description the service is installed and run under.
/// </summary>
public static class ServiceSettings
{
    public const string ServiceName = "HttpFileService";
    public const string ServiceDescription = "Serves local files and forwards HTTP requests.";
}
