using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

public sealed partial class HttpDownloader
{
  public string ProxyMode = "get";
  public string ExtraInfo = string.Empty;

  private int minFreeSpaceMb = 6000;

  private int port;
  private string name = "GROUP";

  private ResponseActionDelegate responseAction;
  private RequestFilterDelegate requestFilter;

  private bool sendHeaders;

  private bool uploadPostFiles;
  private bool logSentHeaders;
  private bool logOutgoingHeaders;
  private bool logReceivedHeaders;
  private bool useProxy;
  private bool forwardIfModifiedSince = true;

  private bool retryOnFailure;

  private string primaryHost = string.Empty;
  private string hostName = string.Empty;
  private string formUrl = "http://";
  private string proxyAddress = string.Empty;
  private int requestNumber = 1000;
  private int maxLogLength = 240;
  private int timeout = 90000;

  private bool extendedModeSeen;

  private int workerCount;
  private int totalDuration;
  private int errorCount;
  private int bodyCount;
  private int slowCount;

  private static Dictionary<string, ViewOptions> rules = new Dictionary<string, ViewOptions>();

  private static bool proxyConfigured = false;

  private bool running = true;
  private bool licenseValid = true;

  public DateTime StartTime;
  public bool Verbose;

  public DateTime FirstSeen = DateTime.MinValue;
  public DateTime LastSeen = DateTime.MinValue;
  public string StatusCode = string.Empty;
  public string StatusText = string.Empty;
  public string StatusDetail = string.Empty;

  private bool licenseFailed = true;
  private bool trialMode = true;

  private ConnectionFactory connection;

  private ArgumentSet arguments;

  private DateTime lastLicenseCheck = DateTime.MinValue;

  private int activeRequests;

  private static string headerProxyUrl;
  private static string headerProxyIndex;
  private static string headerServerName;
  private static string headerAppToken;
  private static string headerContext;
  private static string headerUser;
  private static string headerAuthorization;
  private static string headerProxyState;

  protected Mutex QueueLock = new Mutex(false);
  protected Mutex LogLock = new Mutex(false);
  protected Mutex StatsLock = new Mutex(false);
  protected Dictionary<string, EventQueue<QueueItem>> Queues = new Dictionary<string, EventQueue<QueueItem>>();

  private static bool headersInitialized = false;

  protected int RotationIndex;

  protected bool DumpBodies;

  protected ViewOptions DefaultRule;

  public HttpDownloader(int port, string name, ArgumentSet arguments)
  {
    this.port = port;
    this.name = name;

    this.arguments = arguments;

    if (!headersInitialized)
    {
      InitializeStrings();
    }

    uploadPostFiles = arguments.GetBoolFlag("need_upload_post_files", false);

    responseAction = null;
    formUrl = arguments.GetTextOr("skip_header_and_set_client_form_url", string.Empty);
    if (string.IsNullOrEmpty(formUrl))
    {
      formUrl = arguments.GetTextOr("force_always_use_http_protocol_to_clientform_if_startswith_443_port", string.Empty);
    }
    if (string.IsNullOrEmpty(formUrl))
    {
      string urlBase = arguments.GetTextOr("client_destination_url_base", "get");
      if (urlBase.IndexOf(":") > 0)
      {
        urlBase = urlBase.Substring(0, urlBase.IndexOf(":"));
      }

      formUrl = arguments.GetTextOr("iich", "addfield");

      if (formUrl.IndexOf("get") != 0)
      {
        formUrl = urlBase + "/xfile/" + formUrl;
      }

      if (!string.IsNullOrEmpty(arguments.GetTextOr("unique_type_header_param_name", string.Empty)))
      {
        formUrl = formUrl + ":" + arguments.GetTextOr("unique_type_header_param_name", "clxxpe");
      }
      else
      {
        formUrl += "?";
      }
    }

    retryOnFailure = arguments.GetBoolFlag("rule_type_showme_source", false);

    DumpBodies = arguments.GetBoolFlag("log_output_original_host_headers", false);
    ProxyMode = arguments.GetTextOr("rule_type", "get").ToLower().Trim();

    logSentHeaders = arguments.GetBoolFlag("send_original_host_as_header", false);
    logOutgoingHeaders = arguments.GetBoolFlag("skip_get_mirror_equal_is", false);
    logReceivedHeaders = arguments.GetBoolFlag("use_system_proxy_setttings", false);
    useProxy = arguments.GetBoolFlag("proxy_turn_it_on", false);

    forwardIfModifiedSince = arguments.GetBoolFlag("udi_set_form_url_reset_size_until_zerosc_key", true);

    proxyAddress = arguments.GetTextOr("useprogram_proxy", string.Empty);
    minFreeSpaceMb = arguments.GetInt("max_rule_size_as_in_config_program_usage", minFreeSpaceMb);
    if (!proxyConfigured && ProxyMode == "get")
    {
      if (!useProxy)
      {
        Logger.Debug("Proxy is turned off for rule type 'get'");
        WebRequest.DefaultWebProxy = null;
      }
      else if (!string.IsNullOrEmpty(proxyAddress))
      {
        Logger.Warning("Using program proxy '" + proxyAddress + "' for rule type 'get'");
        WebProxy proxy = new WebProxy(proxyAddress);
        proxy.UseDefaultCredentials = false;
        proxy.BypassProxyOnLocal = false;
        WebRequest.DefaultWebProxy = proxy;
      }
      else
      {
        Logger.Warning("Using the system proxy settings");
      }

      ServicePointManager.Expect100Continue = false;
      ServicePointManager.DefaultConnectionLimit = 99;

      proxyConfigured = true;
    }

    timeout = arguments.GetInt("service_time_out_header_value", timeout);
    if (timeout < 240000)
    {
      timeout = 240000;
    }

    maxLogLength = arguments.GetInt("udi_max_buffer_kb", maxLogLength);

    if (rules.Count == 0)
    {
      rules.Add(".txt", new ViewOptions(false, false, false, "text/plain"));
      rules.Add(".mov", new ViewOptions(false, false, false, "MPEG"));
      rules.Add(".mpeg", new ViewOptions(false, false, false, "MPEG"));
      rules.Add(".mpg", new ViewOptions(false, false, false, "MPEG"));
      rules.Add(".mp4", new ViewOptions(false, false, false, "MP4"));
      rules.Add(".flv", new ViewOptions(true, false, false, "VIDEO/FLASH"));
      rules.Add(".f4v", new ViewOptions(true, false, false, "VIDEO/FLASH"));
      rules.Add(".wmv", new ViewOptions(true, false, false, "WMV"));
      rules.Add(".wma", new ViewOptions(false, false, false, "WMA"));
      rules.Add(".mp3", new ViewOptions(true, false, false, "AUDIO/MPXX"));
      rules.Add(".ogg", new ViewOptions(true, false, false, "AUDIO/MPXX"));
      rules.Add(".exe", new ViewOptions(true, false, false, "AUDIO/MPXX"));
      rules.Add(".msi", new ViewOptions(true, false, false, "MSI INSTALL"));
      rules.Add(".wav", new ViewOptions(true, false, false, "WAV FILE"));
      rules.Add(".auh", new ViewOptions(true, false, false, "SUN AUI"));
      rules.Add(".m4a", new ViewOptions(true, false, false, "AUDIO MP4/AAC"));
      rules.Add(".aac", new ViewOptions(false, true, false, "base64"));
      rules.Add(".ape", new ViewOptions(true, false, false, "Monkey Audio"));
      rules.Add(".m4v", new ViewOptions(true, false, false, "Apple MP4"));
      rules.Add(".3gpp", new ViewOptions(true, false, false, "Apple MP4"));
      rules.Add(".swf", new ViewOptions(true, false, false, "Macromedia/Adobe Flash"));
      rules.Add(".webm", new ViewOptions(true, false, false, "Google WebM/HTML5 Video"));
      rules.Add(".3g2", new ViewOptions(true, false, false, "Samsung 3G2"));
      rules.Add(".svi", new ViewOptions(true, false, false, "SVI FILE"));
      rules.Add(".ra", new ViewOptions(true, false, false, "REAL AUDIO"));
      rules.Add(".qt", new ViewOptions(true, false, false, "MOV MPEG"));
      rules.Add(".asf", new ViewOptions(true, false, false, "WMA/WEBPLAYER"));
      rules.Add(".orf", new ViewOptions(true, false, false, "ORIGIN FILE"));
      rules.Add(".m3u", new ViewOptions(true, false, false, "ORIGIN FILE"));
      rules.Add(".qvh", new ViewOptions(true, false, false, "QVH FILE"));
      rules.Add(".qmp", new ViewOptions(false, false, false, "text/plain"));
      rules.Add(".ogx", new ViewOptions(false, false, false, "text/plain"));
      rules.Add(".ogv", new ViewOptions(false, false, false, "text/plain"));
      rules.Add(".ogm", new ViewOptions(false, false, false, "text/plain"));
      rules.Add(".xvid", new ViewOptions(false, false, false, "text/plain"));
    }

    if (DefaultRule == null)
    {
      DefaultRule = new ViewOptions(true, true, "VIDEO/FLASH", true);
    }

    licenseValid = CheckLicense();
    StartTime = DateTime.Now;
  }

  private bool HasValidLicense()
  {
    return licenseValid;
  }

  public int GetWorkerCount()
  {
    return workerCount;
  }

  public int GetErrorCount()
  {
    return errorCount;
  }

  protected void InitializeStrings()
  {
    headerProxyUrl = "--first_header_x_frontend_proxy_url--";
    headerProxyIndex = "--last_header_x_frontend_proxy_idx--";
    headerServerName = "--optional_header_x_frontend_server_name--";
    headerAppToken = "--optional_header_x_frontend_app_token--";
    headerContext = "--optional_header_x_standart_ich_context_header--";
    headerUser = "--optional_header_x_standart_ich_user_header--";
    headerAuthorization = "--optional_header_x_standart_authorization_header--";
    headerProxyState = "--optional_header_x_useproxy_xxl_state_header--";

    headersInitialized = true;
  }

  public bool CheckRegistered()
  {
    return trialMode;
  }

  private double GetTrialDaysLeft()
  {
    int trialDays = 14;
    string path = new Uri(Assembly.GetExecutingAssembly().CodeBase).AbsolutePath;
    path = path.Replace("%20", " ");
    DateTime assemblyTime = File.GetLastWriteTime(path);
    DateTime clientTime = assemblyTime;
    DateTime licenseTime = assemblyTime;

    string installFolder = Directory.GetParent(Path.GetDirectoryName(path)).FullName;
    installFolder = installFolder.Replace("%20", " ");

    string product = "Service";
    if (File.Exists(installFolder + "\\" + product + ".Client.exe"))
    {
      clientTime = File.GetLastWriteTime(installFolder + "\\" + product + ".Client.exe");
      licenseTime = File.GetLastWriteTime(installFolder + "\\" + product + ".lic");
    }

    DateTime now = DateTime.Now;

    double usedDays = now.Subtract(assemblyTime).TotalDays;
    if (now.Subtract(clientTime).TotalDays > usedDays)
    {
      usedDays = now.Subtract(clientTime).TotalDays;
    }

    if (now.Subtract(licenseTime).TotalDays > usedDays)
    {
      usedDays = now.Subtract(licenseTime).TotalDays;
    }

    return trialDays - usedDays;
  }

  private int TryLoadLicense(LicenseClient client, string basePath, string fileName, string extension)
  {
    client.SetBasePath(basePath);
    client.SetStoredSetting(basePath);
    return client.LoadLicenseFile(fileName, extension);
  }

  protected bool CheckLicense()
  {
    string vendor = "Vendor";
    string folder = "lib";
    string extension = ".dll";
    string vendorFolder = "/cl" + vendor + "Data";
    string fileName = extension + "/" + vendor;
    string separator = EnvironmentInfo.GetDirectorySeparator();
    int result = 1;

    bool valid = false;

    LicenseClient client = new LicenseClient();

    if (result != 0)
    {
      result = TryLoadLicense(client, "/p" + separator, fileName, extension);
    }

    if (result != 0)
    {
      result = TryLoadLicense(client, string.Empty, fileName, extension);
    }

    if (result != 0)
    {
      result = TryLoadLicense(client, "/p" + EnvironmentInfo.GetDirectorySeparator() + "/p" + separator, fileName, extension);
    }

    try
    {
      string dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      double daysLeft;

      if (result != 0)
      {
        result = TryLoadLicense(client, dataFolder + separator + folder + separator + vendorFolder + separator, fileName, extension);
      }

      if (result != 0)
      {
        result = TryLoadLicense(client, dataFolder + separator + folder + separator + extension.ToUpper() + separator, fileName, extension);
      }

      if (result != 0)
      {
        result = TryLoadLicense(client, dataFolder + separator + folder + separator + extension.ToUpper() + vendorFolder + separator, fileName, extension);
      }

      if (result != 0)
      {
        daysLeft = GetTrialDaysLeft();
        if (daysLeft > 0)
        {
          FirstSeen = DateTime.Now.AddDays(daysLeft);
          LastSeen = DateTime.Now.AddDays(daysLeft);
          StatusCode = "--FAILURE-INSTALL-LIC--";
          result = 50;
        }
      }
    }
    catch (Exception)
    {
      result = 1;
    }

    if (result == 0)
    {
      trialMode = false;
    }

    lastLicenseCheck = DateTime.Now;

    if (result == 0 || result == 50)
    {
      licenseFailed = false;
    }

    if (result == 0 && arguments.GetBoolFlag("ignore_" + vendor + "lic_prog_info_file", false))
    {
      licenseFailed = true;
      FirstSeen = DateTime.Now.AddDays(-1);
      LastSeen = DateTime.Now.AddDays(-1);

      if (result == 0 || result > 3)
      {
        StatusCode = client.LicenseKey;
        StatusText = client.LicenseHolder;
      }

      result = 99;
    }
    valid = (result == 0);
    if (valid || (result > 3 && result < 20))
    {
      FirstSeen = client.TrialEndsAt;
      LastSeen = client.ExpiresAt;
      StatusCode = client.LicenseKey;
      StatusText = client.LicenseHolder;
      StatusDetail = client.LicenseType;
    }

    if (result == 50)
    {
      valid = true;
    }

    return valid;
  }

  public void ExtendTrial()
  {
    if (licenseValid)
    {
      DateTime now = DateTime.Now;
      FirstSeen = now.AddMinutes(-1);
      LastSeen = now.AddMinutes(30);
    }
  }

  public void ExpireTrial()
  {
    if (licenseValid)
    {
      DateTime now = DateTime.Now;
      LastSeen = now.AddMinutes(-1);
      FirstSeen = now.AddMinutes(-1);
      licenseFailed = true;
      licenseValid = false;
    }
  }

  public string FormatTimestamp(DateTime time, bool universal, bool withMilliseconds)
  {
    string text;
    string format = "o_yyyy-MM-dd_HH-mm-ss";
    if (withMilliseconds)
    {
      format += ".fff";
    }

    if (universal)
    {
      text = time.ToUniversalTime().ToString(format);
    }
    else
    {
      text = time.ToString(format);
    }

    text = text.Replace('.', '-');
    return text;
  }

  private HttpStatusCode ToHttpStatus(FetchResult result)
  {
    switch (result)
    {
      case FetchResult.Ok:
        return HttpStatusCode.OK;
      case FetchResult.NotFound:
        return HttpStatusCode.NotFound;
      case FetchResult.BadRequest:
        return HttpStatusCode.BadRequest;
      case FetchResult.Forbidden:
        return HttpStatusCode.Forbidden;
      case FetchResult.ServerError:
        return HttpStatusCode.InternalServerError;
      case FetchResult.Unauthorized:
        return HttpStatusCode.Unauthorized;
    }

    return HttpStatusCode.OK;
  }

  private FetchResult ToFetchResult(int statusCode)
  {
    switch ((HttpStatusCode)statusCode)
    {
      case HttpStatusCode.OK:
        return FetchResult.Ok;
      case HttpStatusCode.NotFound:
        return FetchResult.NotFound;
      case HttpStatusCode.BadRequest:
        return FetchResult.BadRequest;
      case HttpStatusCode.Forbidden:
        return FetchResult.Forbidden;
      case HttpStatusCode.InternalServerError:
        return FetchResult.ServerError;
      case HttpStatusCode.Unauthorized:
        return FetchResult.Unauthorized;
    }

    return FetchResult.Ok;
  }

  /// <summary>
  /// Port of the listener
  /// </summary>
  public int GetPort()
  {
    return port;
  }

  /// <summary>
  /// Name of the worker
  /// </summary>
  public string GetIdentifier()
  {
    return name;
  }

  public void SetRetryOnFailure(bool value)
  {
    retryOnFailure = value;
  }

  public bool GetRetryOnFailure()
  {
    return retryOnFailure;
  }

  public void SetIdentifier(string value)
  {
    name = value;
  }

  public void SetResponseAction(ResponseActionDelegate action)
  {
    responseAction = action;
  }

  public void SetSendHeaders(bool value)
  {
    sendHeaders = value;
  }

  public void SetRequestFilter(RequestFilterDelegate filter)
  {
    requestFilter = filter;
  }

  public string BuildLogLine(bool isPost, string path)
  {
    return BuildReport(null, null, isPost, path, string.Empty, null, null, null);
  }

  public string BuildLogLineTagged(bool isPost, string path, string limit)
  {
    return BuildReport(null, null, isPost, path, limit, null, null, null);
  }

  public string BuildLogLineFull(bool isPost, string path, string limit, string description)
  {
    return BuildReport(null, null, isPost, path, limit, description, null, null);
  }

  private static long GetFreeSpace(string driveName)
  {
    foreach (DriveInfo drive in DriveInfo.GetDrives())
    {
      if (drive.IsReady && drive.Name == driveName)
      {
        return drive.TotalFreeSpace;
      }
    }
    return -1;
  }

  public string BuildSummary(bool isPost, string path, string limit)
  {
    string method = "POST";

    if (!isPost)
    {
      method = "GET";
    }
    else
    {
      limit = string.Empty;
    }

    string text = "<xxl>";
    text = text + "<OPTION_o_input_method>" + method + "</OPTION_o_input_method><value>" + limit + "</value>";
    if (!string.IsNullOrEmpty(path))
    {
      text = text + "<value>" + path + "</value>";
    }

    text += "</xxl>";
    text += "<status>";

    return text;
  }

  public string BuildReport(string itemName, string space, bool isPost, string path, string limit, string description, string guid, string extra)
  {
    string method = "POST";

    if (!isPost)
    {
      method = "GET";
    }
    else
    {
      limit = string.Empty;
    }

    string text = "<xxl>";
    bool hasItems = false;

    if (!string.IsNullOrEmpty(itemName))
    {
      text = text + "<" + itemName + "/>";
      hasItems = true;
      if (!string.IsNullOrEmpty(space))
      {
        text = text + " <" + space + "/>";
      }
    }

    if (!string.IsNullOrEmpty(description))
    {
      if (hasItems)
      {
        text += "<C#!>";
      }

      text = text + "<description " + description + "/>";
      hasItems = true;
    }

    if (!string.IsNullOrEmpty(guid))
    {
      if (hasItems)
      {
        text += "<C#!>";
      }

      text = text + "<server_guid " + guid + "/>";
      hasItems = true;
    }

    if (hasItems)
    {
      text += "<C#!>";
    }

    string diskInfo = string.Empty;
    if (!EnvironmentInfo.IsUnixPlatform())
    {
      string drive = Environment.CurrentDirectory[0] + ":" + Environment.CurrentDirectory[2];
      int freeMb = (int)(GetFreeSpace(drive) / 1048576L);
      diskInfo = "<drive>" + drive.Replace('\\', '/')
        + "</drive><free_mb>" + freeMb.ToString()
        + "</free_mb><min_free_mb>" + minFreeSpaceMb.ToString()
        + "</min_free_mb>";

      if (freeMb < minFreeSpaceMb)
      {
        diskInfo += "<error>Not enough free disk space on this server</error>";
      }
      else
      {
        diskInfo += "<info>Enough free disk space</info>";
      }
    }

    text = text
      + "<OPTION_o_input_method>" + method + "</OPTION_o_input_method><value>" + limit
      + "</value><OPTION_h_path>" + path
      + "</OPTION_h_path><start_last_session_month>" + FirstSeen.ToString("dd.MM.yyyy_HH:mm:ss").Replace('.', ':')
      + "</start_last_session_month><end_last_session_month>" + LastSeen.ToString("dd.MM.yyyy_HH:mm:ss").Replace('.', ':')
      + "</end_last_session_month><license_code>" + StatusCode
      + "</license_code><license_key>" + StatusText
      + "</license_key><valid_license>" + licenseFailed.ToString().ToLower()
      + "</valid_license><license_wrong_check>" + StatusDetail
      + "</license_wrong_check><trial_license>" + trialMode.ToString().ToLower()
      + "</trial_license><process_id>" + Process.GetCurrentProcess().Id.ToString()
      + "</process_id><error_count>" + errorCount.ToString()
      + "</error_count><need_check_memory>" + Verbose.ToString().ToLower()
      + "</need_check_memory><need_check_singleton>" + Logger.IsDebugEnabled().ToString().ToLower()
      + "</need_check_singleton><check_singleton_value>" + Logger.GetLevel().ToString()
      + "</check_singleton_value><request_time>" + FormatTimestamp(StartTime, true, false)
      + "</request_time><now_time>" + FormatTimestamp(DateTime.Now, true, false)
      + "</now_time><value>" + Environment.MachineName + "</value>"
      + diskInfo
      + "<configuration_filepath>" + ExtraInfo.Replace('\\', '/')
      + "</configuration_filepath><execution_path>" + Environment.CurrentDirectory.Replace('\\', '/')
      + "</execution_path><system_host_version>" + Environment.OSVersion + "/>";

    if (!string.IsNullOrEmpty(extra))
    {
      text += extra;
    }

    text += "<status>";

    return text;
  }

  public void ProcessLocalFile(ref CrashRecord record, ContentBuffer body, string path, string root, ref string result)
  {
    string content = string.Empty;

    Logger.Debug("start set '" + path + "' in '" + root + "'");

    if (File.Exists(EnvironmentInfo.NormalizeSlashes(path)))
    {
      if (Array.IndexOf(".xml:.txt".Split(':'), Path.GetExtension(path)) >= 0)
      {
        content = File.ReadAllText(EnvironmentInfo.NormalizeSlashes(path));
        if (content.Contains("--cline-time--"))
        {
          DateTime now = DateTime.Now;

          content = content.Replace("--cline-time--",
            now.Year + "-"
              + now.Month.ToString("00") + "-"
              + now.Day.ToString("00") + " "
              + now.ToString("HH:mm:ss"));
        }

        WriteText(ref record, content, FetchResult.Ok, string.Empty);
        return;
      }

      WriteFile(ref record, EnvironmentInfo.NormalizeSlashes(path), string.Empty);
      return;
    }

    Interlocked.Increment(ref errorCount);

    Logger.Error("Missing file To Serve - " + path + " file not found.");
    WriteText(ref record, "<error>File not found. <hr>" + path + " is not on the server</error>", FetchResult.NotFound, "text/plain");
  }

  public string GetMimeType(string fileName)
  {
    string lowerName = fileName.ToLower();
    foreach (KeyValuePair<string, ViewOptions> rule in rules)
    {
      if (lowerName.EndsWith(rule.Key))
      {
        return rule.Value.Label;
      }
    }

    return string.Empty;
  }

  public ViewOptions FindRuleBySuffix(string fileName)
  {
    string lowerName = fileName.ToLower();
    foreach (KeyValuePair<string, ViewOptions> rule in rules)
    {
      if (lowerName.EndsWith(rule.Key))
      {
        return rule.Value;
      }
    }

    return DefaultRule;
  }

  public ViewOptions FindRuleByPrefix(string label)
  {
    string lowerLabel = label.ToLower();
    foreach (KeyValuePair<string, ViewOptions> rule in rules)
    {
      if (rule.Value.Label.IndexOf(lowerLabel) == 0)
      {
        return rule.Value;
      }
    }

    return DefaultRule;
  }

  public string GetRequestValue(object state, string key, string fallback)
  {
    HttpContext context = (HttpContext)state;
    HttpMessage request = context.GetRequest();
    if (key == "--uri-full--")
    {
      return request.GetHttpMethod();
    }

    string value = GetHeader(request, "arperadainanlog_leavecal_" + key, string.Empty);
    if (!string.IsNullOrEmpty(value))
    {
      return value;
    }

    if (request.GetQueryString()[key] != null)
    {
      return request.GetQueryString()[key];
    }

    return fallback;
  }

  public bool IsLicensed()
  {
    return HasValidLicense();
  }

  public bool StartDefault()
  {
    return StartWorkers(6, 8);
  }

  public bool StartWithFlag(bool verbose)
  {
    return Start(verbose, 6, 8);
  }

  public bool StartWorkers(int workerThreads, int ioThreads)
  {
    return Start(false, workerThreads, ioThreads);
  }

  public bool Start(bool verbose, int workerThreads, int ioThreads)
  {
    bool started = true;

    StartTime = DateTime.Now;
    Verbose = verbose;

    if (port == 0)
    {
      connection = new LocalConnection();
    }
    else
    {
      connection = new RemoteConnection();
    }

    string portSuffix = ":" + port.ToString();
    if (port == 80)
    {
      portSuffix = string.Empty;
    }

    string hosts = arguments.GetTextOr("redirect_to_this_hosts_by_http_protocol", "127.0.0.1");
    string[] hostList = hosts.Split(',');
    primaryHost = hostList[0];

    string prefix = string.Empty;

    bool listenLocal = arguments.GetBoolFlag("forward_proxy_try_to_set_all_remote_hosts", true);

    bool hasLocal = false;
    foreach (string host in hostList)
    {
      prefix = host + portSuffix + ":8080/";
      Logger.Info("Starting listener for '" + prefix + "'...");
      try
      {
        connection.AddPrefix(prefix);
        if (host.IndexOf("addfield") >= 0)
        {
          hasLocal = true;
        }
      }
      catch (Exception ex)
      {
        Logger.Error("Listener on '" + prefix + "' not started -> " + ex.Message);
      }
    }

    if (listenLocal && !hasLocal)
    {
      prefix = "127.0.0.1" + portSuffix + ":8080/";
      try
      {
        connection.AddPrefix(prefix);
      }
      catch (Exception ex)
      {
        Logger.Error("Listener on '" + prefix + "' not started -> " + ex.Message);
      }
    }

    hostName = primaryHost.Replace(":10278/", string.Empty).Replace(":10288/", string.Empty);
    int index = hostName.IndexOf(":8080/");
    if (index > 0)
    {
      hostName = hostName.Substring(0, index);
    }

    if (!licenseValid)
    {
      Logger.Error("License check failed");
    }

    try
    {
      connection.Start();
    }
    catch (Exception ex)
    {
      Logger.Error("Program must stop now, no listener for port " + port + ":");
      Logger.Error(ex.ToString());
      started = false;
    }

    if (started)
    {
      Logger.Info("Program '" + name + "' started");
      CrashRecord.ClearMessages();

      ThreadPool.SetMaxThreads(workerThreads, ioThreads);

      ThreadPool.QueueUserWorkItem(AcceptLoop);
    }

    return started;
  }

  public void WriteMessage(string message, string source)
  {
    Logger.Debug("Writing message");
    CrashRecord.AddMessage(message, source);
  }

  public void WriteMessageTagged(string message, string source, string tag)
  {
    WriteMessage(message, source);
  }

  public void PostMessage(string message)
  {
    CrashRecord.AddMessage(message);
  }

  public Dictionary<string, LogEntry> GetCacheEntries()
  {
    return CrashRecord.GetMessages();
  }

  public string GetCachedValue(ref CrashRecord record, string key, string fallback)
  {
    return record.GetValue(key, fallback);
  }

  private void CheckLogLock()
  {
    bool acquired = LogLock.WaitOne(10000);
    if (!acquired)
    {
      Logger.Error("Mutex Wait Timed Out - Cannot get the ICAP stats lock");
    }
    else
    {
      LogLock.ReleaseMutex();
    }
  }

  public int AddAndAverage(ref int total, int value, int count)
  {
    bool acquired = StatsLock.WaitOne(10000);
    int average = 0;
    if (acquired)
    {
      total = total + value;
      if (count > 0)
      {
        average = total / count;
      }
      StatsLock.ReleaseMutex();
    }
    else
    {
      Logger.Error("Mutex Wait Timed Out - Cannot get the ICAP stats lock");
    }

    return average;
  }

  private int NextWorkerNumber()
  {
    Interlocked.Increment(ref workerCount);
    return workerCount;
  }

  private void AcceptLoop(object state)
  {
    int number = 0;
    running = true;

    while (running)
    {
      number = NextWorkerNumber();

      Logger.Debug("Waiting for connection " + number.ToString() + "'...\r\n" + GetStats());
      HttpContext context = connection.GetContext();
      if (context == null)
      {
        Logger.Error("No connection context received");
        continue;
      }

      QueueItem item = new QueueItem(context, number);

      QueueItem prepared = PrepareRequest(item);
      if (prepared == null)
      {
        Logger.Error("Request could not be prepared");
        continue;
      }

      string key = item.Record.HostKey;
      if (key.Length == 0)
      {
        key = "needs_scoket";
      }

      bool acquired = QueueLock.WaitOne(10000);
      if (acquired)
      {
        if (key.Length > 0)
        {
          if (!Queues.ContainsKey(key))
          {
            Queues.Add(key, new EventQueue<QueueItem>());
          }

          Queues[key].Enqueue(item);
        }

        Logger.Trace("Thread# " + number.ToString() + " started");
        ThreadPool.QueueUserWorkItem(ProcessNextQueued, item);
        QueueLock.ReleaseMutex();
      }
      else
      {
        Logger.Error("Thread# " + number.ToString() + " - Mutex Wait Timed Out - Cannot get the worker objects lock");
      }
    }
  }

  public void LogHeaders(QueueItem item, NameValueCollection headers, bool outgoing)
  {
    string prefix = string.Empty;

    if (item != null)
    {
      prefix = "Thread# " + item.Number.ToString() + " ";
      if (item.Record != null)
      {
        prefix = prefix + item.Record.HostKey + " / " + item.Record.FilePath + " #" + item.Record.RequestNumber + " ";
      }
    }

    string kind = null;
    if (headers == null)
    {
      return;
    }

    if (headers.AllKeys == null)
    {
      return;
    }

    if (outgoing)
    {
      if (!logSentHeaders)
      {
        return;
      }

      kind = "SENT";
    }
    else
    {
      if (!logReceivedHeaders)
      {
        return;
      }

      kind = "RECEIVED";
    }

    foreach (string key in headers.AllKeys)
    {
      string[] values = headers.GetValues(key);
      bool first = true;
      string joined = string.Empty;

      if (values.Length > 0)
      {
        foreach (string value in values)
        {
          if (!first)
          {
            joined += "; ";
          }

          joined += value;
          first = false;
        }

        Logger.Trace(prefix + " " + kind + string.Format("'{0}'", key) + ": " + joined);
      }
    }
  }

  private void ProcessNextQueued(object state)
  {
    QueueItem item = null;
    EventQueue<QueueItem> queue = null;

    bool acquired = QueueLock.WaitOne(10000);
    if (acquired)
    {
      foreach (KeyValuePair<string, EventQueue<QueueItem>> entry in Queues)
      {
        if (Queues[entry.Key].Size() > 0 && queue == null)
        {
          queue = Queues[entry.Key];
        }
      }
      if (queue != null && !queue.TryDequeueInto(ref item))
      {
        queue = null;
      }
      QueueLock.ReleaseMutex();

      if (queue == null)
      {
        Logger.Warning("Worker thread found no queued request");
      }
    }
    else
    {
      Logger.Error("Mutex Wait Timed Out - Cannot get the worker objects lock");
    }
    if (queue != null)
    {
      HandleRequest(item);
    }
  }

  protected void WriteRequestFile(string method, string fileName, string status, NameValueCollection headers, ContentBuffer body)
  {
    string text = string.Empty;

    if (!string.IsNullOrEmpty(status))
    {
      text = text + method.ToUpper() + " " + status + "\r\n\r\n";
    }

    foreach (string key in headers.AllKeys)
    {
      string[] values = headers.GetValues(key);
      bool first = true;
      string joined = string.Empty;

      if (values.Length > 0)
      {
        foreach (string value in values)
        {
          if (!first)
          {
            joined += "; ";
          }

          joined += value;
          first = false;
        }

        text = text + key + " -> " + joined + "\r\n";
      }
    }

    text += "\r\n";
    if (body.GetLength() > 0)
    {
      if (!body.IsBinary)
      {
        text += "<TEST-XXL-BODY-LENGTH(" + body.GetLength().ToString();
      }
      else
      {
        text += body.GetText();
      }
    }

    if ((RotationIndex = RotationIndex + 1) > 30)
    {
      RotationIndex = 1;
    }

    File.WriteAllText("logs\\logInfo_" + fileName.ToLower() + "_" + RotationIndex.ToString() + ".txt", text);
  }

  private bool ReadBody(string prefix, ref ContentBuffer buffer, HttpMessage request)
  {
    string encoding = GetHeader(request, "Content-Transfer-Encoding", "binary");
    MemoryStream stream = new MemoryStream((int)request.GetContentLength());

    byte[] chunk = new byte[8192];
    int read;
    int total = (int)request.GetContentLength();
    int written = 0;

    Logger.Debug(prefix + " WRITING FILE of " + encoding + " type to response stream - " + ((int)request.GetContentLength()).ToString());
    try
    {
      while ((read = request.GetInputStream().Read(chunk, 0, chunk.Length)) > 0)
      {
        stream.Write(chunk, 0, read);
        written += read;
      }
    }
    catch (Exception ex)
    {
      Logger.Error(prefix + " Error writing file stream for a direct file " + ex.Message);
    }

    if (encoding.Equals("text"))
    {
      buffer.SetText(Encoding.UTF8.GetString(stream.ToArray()));
    }
    else
    {
      buffer.SetBytes(stream.ToArray());
    }

    Logger.Debug(prefix + " WRITE STREAM - " + written.ToString() + " Bytes written out of " + total.ToString() + " Bytes. " + buffer.GetHashCode().ToString("X8"));

    return written == total;
  }

  private QueueItem PrepareRequest(object state)
  {
    if (state == null)
    {
      Logger.Error("Missing requestInfoObject.");
      return null;
    }

    QueueItem item = (QueueItem)state;

    if (item.Context == null)
    {
      Logger.Error("Missing TcpClient.");
      return null;
    }

    HttpContext context = item.Context;
    bool fullUri = false;
    ContentBuffer body = new ContentBuffer();

    string prefix = "Thread# " + item.Number.ToString() + "] ";
    bool licensed = HasValidLicense();

    if (licensed)
    {
      DateTime now = DateTime.Now;
      TimeSpan sinceCheck = now.Subtract(lastLicenseCheck);
      if (sinceCheck.TotalHours > 57.33)
      {
        licensed = CheckLicense();
      }
    }

    if (context.GetRequest().GetHttpMethod() == null)
    {
      Logger.Error("Missing raw request uri");
    }

    string path = "--UPLOAD--";
    if (context.GetRequest().GetHttpMethod() != null && context.GetRequest().GetHttpMethod() == "--URI-FULL--")
    {
      fullUri = true;
      path = "--URI-FULL--";
    }

    if (fullUri && !extendedModeSeen)
    {
      Logger.Debug("EXTENDED MODE:");
      Logger.Debug("'uri_extended_max_chunk_body_size' wants a relative arg of '--uri-full--'");
      Logger.Debug(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
    }

    extendedModeSeen = fullUri;

    Logger.Trace(prefix + " Receiving client '" + path
      + "' / '" + context.GetRequest().GetRemoteAddress()
      + "' / path '" + name + "'");

    LogHeaders(item, context.GetRequest().GetHeaders(), true);

    if (context.GetRequest().GetInputStream() != Stream.Null)
    {
      Interlocked.Increment(ref bodyCount);

      string encoding = GetHeader(context.GetRequest(), "Content-Transfer-Encoding", string.Empty);

      Logger.Debug(prefix + " Content-Transfer-Encoding is " + encoding);

      body.IsBase64 = false;

      if (encoding.ToLower().IndexOf("base64") > 0)
      {
        Logger.Debug(prefix + " Decode Base64 As Value");

        body.IsBase64 = true;
      }

      if ((int)context.GetRequest().GetContentLength() > 0)
      {
        ReadBody(prefix, ref body, context.GetRequest());
      }
      else
      {
        Logger.Debug(prefix + " Reading body as text");

        using (StreamReader reader = new StreamReader(context.GetRequest().GetInputStream(), Encoding.UTF8))
        {
          body.SetText(reader.ReadToEnd());
          reader.Close();
        }
      }

      Logger.Debug(prefix + " Body length " + body.GetLength().ToString());

      item.SetBody(body);
    }

    if (DumpBodies)
    {
      WriteRequestFile(path, "request", context.GetRequest().GetRawUrl(), context.GetRequest().GetHeaders(), body);
    }

    item.Record = new CrashRecord(
      name,
      context.GetRequest().GetRawUrl(),
      context,
      GetRequestValue,
      item.Number,
      uploadPostFiles,
      ref body
      );

    item.Record.RemoteAddress = context.GetRequest().GetRemoteAddress();
    Logger.Debug(prefix + item.Record.Describe());
    return item;
  }

  protected void LogEntry(bool starting, ref CrashRecord record, int status, ContentBuffer body)
  {
    int length = 0;
    if (!Logger.IsEnabled(Logger.Level.Debug))
    {
      return;
    }
    if (body != null)
    {
      length = body.GetLength();
    }
    string session = record.FilePath;
    if (string.IsNullOrEmpty(session))
    {
      session = "Thread# " + name + "] ";
    }

    if (starting)
    {
      Interlocked.Increment(ref activeRequests);
    }
    else
    {
      Interlocked.Decrement(ref activeRequests);
    }

    string line = "Thread# " + record.WorkerNumber.ToString() + "] "
      + string.Format("Active_Thread# {0}; ", activeRequests.ToString())
      + " "
      + string.Format("ContentSize# {0}", record.WorkerNumber.ToString())
      + "-"
      + string.Format("ContentType# '{0}'; ", record.RequestNumber.ToString())
      + " / "
      + string.Format("'{0}'", record.HostKey);

    if (starting)
    {
      line += " / ";
    }
    else
    {
      line += " - ";
    }

    if (status == 0 && length > 0)
    {
      status = length;
    }

    line = line
      + string.Format("'{0}'", session)
      + " "
      + string.Format("ResponseCode# '{0}'; ", status.ToString())
      + " / ";

    int shown = 0;

    string text;
    if (length == 0 || maxLogLength < 2)
    {
      length = record.Url.Length;
      if (length > maxLogLength)
      {
        length = maxLogLength;
      }
      text = record.Mode + " " + record.Url.Substring(0, length);
    }
    else if (length < maxLogLength)
    {
      if (length > 0)
      {
        shown = length;
        if (!body.IsBinary)
        {
          text = body.GetText();
        }
        else if (body.IsBinary && body.IsBase64)
        {
          text = body.ToBase64();
        }
        else
        {
          text = "binary body of length " + length.ToString();
        }
      }
      else
      {
        text = string.Empty;
      }
    }
    else
    {
      shown = maxLogLength - 2;
      if (!body.IsBinary)
      {
        text = body.GetText();
      }
      else if (body.IsBinary && body.IsBase64)
      {
        text = body.ToBase64();
      }
      else
      {
        text = "binary body, length " + length.ToString();
      }
    }

    if (text.Length < shown)
    {
      shown = text.Length;
    }

    if (shown < 0)
    {
      shown = 0;
    }

    if (text.Length > 0)
    {
      Logger.Debug(line + text.Substring(0, shown).Replace("\r\n", " ").Replace('\n', ' ') + "/p");
      return;
    }

    Logger.Debug(line);
  }

  private bool HasTag(string text, string tagName)
  {
    string tag = "<" + tagName + "/>";

    int index = text.IndexOf(tag);
    if (index < 0)
    {
      tag = "</" + tagName + "/>";
      index = text.IndexOf(tag);
    }

    return index > 0 && index < 10;
  }

  private bool IsControlMessage(string text)
  {
    bool found = HasTag(text, "set");
    if (!found)
    {
      found = HasTag(text, "o_operations");
    }

    if (!found)
    {
      found = HasTag(text, "reqeute");
    }

    if (!found)
    {
      found = HasTag(text, "h_duizoos");
    }

    return found;
  }

  private void HandleRequest(object state)
  {
    QueueItem item = (QueueItem)state;

    HttpContext context = item.Context;
    CrashRecord record = item.Record;

    string target = string.Empty;
    string result = string.Empty;

    int status = item.GetStatusCode();

    string prefix = "Thread# " + item.Number.ToString() + "] ";

    string continuation = "CONTINUATION = (YES) ";
    if (!record.Mirror)
    {
      continuation = "CONTINUATION = (NO) ";
    }

    Logger.Trace(prefix + " API '"
      + record.Mode + " / "
      + record.HostKey + ":" + record.RequestNumber
      + " / " + record.FilePath
      + continuation
      + " status " + status.ToString());

    LogEntry(true, ref record, status, item.GetBody());
    if (requestFilter != null && !record.IsUpload())
    {
      record.SetAllowed(requestFilter(ref record, item.GetBody(), record.Url));
    }

    bool allowed = record.IsAllowed();
    if (!HasValidLicense())
    {
      if (
        allowed
        && ".flv; .f4v; .wmv; .wma; .mp3; .ogg; .exe; .msi; .wav; .swf; ".IndexOf(string.Concat(record.FilePath, "; ")) < 0
        && record.FilePath.Length != 0
       )
      {
        allowed = false;

        ContentBuffer body = item.GetBody();
        if (body != null && body.IsBase64 && body.GetLength() > 15 && body.GetLength() < 140)
        {
          allowed = IsControlMessage(body.GetText());
        }
      }
    }
    if (allowed)
    {
      target = string.Empty;
      string formData = string.Empty;
      string url = string.Empty;
      string forceUrl = string.Empty;

      target = record.GetLocalFile(out formData);
      url = record.GetUrl(out forceUrl);

      if (record.IsUpload())
      {
        Logger.Debug(prefix + " upload - " + continuation + " url '" + url + "' target '" + target + "'");
        if (url.EndsWith("bad_response") || target.Length == 0)
        {
          Logger.Debug(prefix + " initiating session, url '" + url + "' force url '" + forceUrl);
          responseAction(true, ref record, item.GetBody(), url, forceUrl, ref result);
        }
        else if (record.MayServe())
        {
          responseAction(false, ref record, item.GetBody(), target, formData, ref result);
        }
      }
      else
      {
        Logger.Debug(prefix + " direct - " + continuation + " url '" + url + "' target '" + target + "'");

        if (retryOnFailure)
        {
          SendRequest(ref record, item.GetBody(), ref item);
        }
        else
        {
          Logger.Warning(prefix + " forwarding is disabled");
        }
      }
    }
    else
    {
      Interlocked.Increment(ref errorCount);

      Logger.Error(prefix + " request rejected for " + context.GetRequest().GetRawUrl() + ")");
      WriteText(ref record, string.Empty, FetchResult.BadRequest, "text/plain");
    }

    DateTime now = DateTime.Now;
    TimeSpan elapsed = now.Subtract(item.ReceivedAt);

    int duration = (int)(elapsed.TotalMilliseconds + 0.5);

    int average = AddAndAverage(ref totalDuration, duration, item.Number);
    string speed = " ms";
    if (duration > 1000)
    {
      speed = " ms (slow)";
      Interlocked.Increment(ref slowCount);
    }

    string summary = prefix
      + " request " + item.Number.ToString()
      + " took "
      + duration.ToString()
      + speed
      + GetStats()
      + " average "
      + average.ToString()
      + " ms";

    Logger.Info(summary);
  }

  private string GetStats()
  {
    return "(errors: " + errorCount.ToString()
      + ", bodies: " + bodyCount.ToString()
      + ", slow: " + slowCount.ToString();
  }

  private void SetHeader(string prefix, HttpMessage request, WebClient client, string key, string value)
  {
    string existing = request.GetHeaders()[key];
    if (existing != null)
    {
      Logger.Debug(prefix + " replacing header '" + key + "' / '" + existing + "' with '" + value);
      client.Headers[key] = value;
      return;
    }

    Logger.Debug(prefix + " adding header '" + key + " = " + value);
    client.Headers.Add(key, value);
  }

  private void RemoveHeader(WebClient client, string key)
  {
    if (client.Headers[key] != null)
    {
      Logger.Debug("removing header " + key);
      client.Headers.Remove(key);
    }
  }

  private void CopyHeader(string prefix, HttpMessage request, WebClient client, string key)
  {
    string value = GetHeader(request, key, string.Empty);
    if (!string.IsNullOrEmpty(value))
    {
      Logger.Debug(prefix + " copying header '" + key + " = " + value);
      OverrideHeader(prefix, request, client, key, value);
    }
  }

  private void OverrideHeader(string prefix, HttpMessage request, WebClient client, string key, string fallback)
  {
    string existing = request.GetHeaders()[key];
    if (!string.IsNullOrEmpty(existing))
    {
      Logger.Debug(prefix + " original header '" + key + " = " + existing);
      client.Headers[key] = existing;
      return;
    }

    if (fallback != null)
    {
      Logger.Debug(prefix + " default header '" + key + " = " + fallback);
      client.Headers[key] = fallback;
      return;
    }

    if (client.Headers[key] != null)
    {
      Logger.Debug(prefix + ", removing '" + key);
      client.Headers.Remove(key);
    }
  }

  private string GetHeader(HttpMessage request, string key, string fallback)
  {
    if (request.GetHeaders()[key] != null)
    {
      return request.GetHeaders()[key];
    }

    return fallback;
  }

  private string GetHeaderValue(object state, string key, string fallback)
  {
    HttpMessage request = (HttpMessage)state;
    if (request.GetHeaders()[key] != null)
    {
      return request.GetHeaders()[key];
    }

    return fallback;
  }

  /// <summary>
  /// Gets the body of the request.
  /// </summary>
  public string GetResponseBody(ref CrashRecord record)
  {
    HttpContext context = record.Context;
    HttpMessage request = context.GetRequest();
    return request.GetRemoteAddress();
  }

  public void SendRequest(ref CrashRecord record, ContentBuffer body, ref QueueItem item)
  {
    HttpContext context = record.Context;
    HttpMessage request = context.GetRequest();

    ViewOptions rule = null;
    bool isBase64 = false;

    byte[] responseBytes = null;
    bool uploaded = false;

    bool fullUri = record.Mode.ToUpper() == "--URI-FULL--";

    string prefix = "Thread# " + record.WorkerNumber.ToString() + "] ";

    string query;
    WebProxy proxy;
    string response;
    bool sendText;

    Logger.Debug(prefix + " Sending request over HTTP connection '" + record.Mode + "' / '" + record.HostKey + ":8080/" + request.GetRemoteAddress());

    if (!licenseValid)
    {
      Logger.Debug(prefix + " license is not valid.");
    }

    using (WebClient client = new WebClient())
    {
      query = string.Empty;

      client.Headers.Remove("X-Proxy-Agent");
      client.SetTimeout(timeout);
      client.Headers.Add("X-Proxy-Agent", "ich-proxy/0.38");

      if (!string.IsNullOrEmpty(proxyAddress))
      {
        proxy = new WebProxy(proxyAddress);
        proxy.UseDefaultCredentials = false;
        proxy.BypassProxyOnLocal = false;
        client.Proxy = proxy;
      }
      else
      {
        client.Proxy = null;
      }

      Logger.Debug(prefix + " method '" + record.Method + "' with '" + record.FilePath + "' to '" + record.TargetUrl + "'");

      response = string.Empty;

      sendText = true;

      string fileUrl = string.Empty;

      string domain = record.SplitQuery(record.TargetUrl, out query);
      rule = FindRuleBySuffix(domain);

      string encoding = GetHeader(request, "Content-Transfer-Encoding", string.Empty);

      if (encoding.Contains("base64"))
      {
        isBase64 = true;
      }

      if (fullUri)
      {
        fileUrl = record.GetUrl();
        rule = FindRuleByPrefix(encoding);
      }
      else if (rule.IsArchived && record.Mode.ToUpper() == "--UPLOAD--")
      {
        fileUrl = record.GetUrl();
        rule = FindRuleBySuffix(fileUrl);
      }

      Logger.Debug(prefix + " file '" + fileUrl
        + "' domain '" + domain
        + "' rule '" + rule.Label
        + "' base64 " + isBase64.ToString()
        + " query " + query);

      ApplyHeaders(true, ref record, null, client.Headers);

      string hostValue = GetHeader(request, "client_destination_ServiceHost_param_name", string.Empty);
      string ipValue = GetHeader(request, "client_destination_ip_param_name", string.Empty);
      string uriPath = GetHeader(request, "uri_path", string.Empty);

      string originalHost = string.Empty;
      string newHost = string.Empty;

      string contextValue = GetHeader(request, headerContext, string.Empty);
      if (contextValue.Length == 0)
      {
        contextValue = record.ContextValue;
      }

      string userValue = GetHeader(request, headerUser, string.Empty);
      if (userValue.Length == 0)
      {
        userValue = record.UserValue;
      }

      string authorizationValue = GetHeader(request, headerAuthorization, string.Empty);
      if (authorizationValue.Length == 0)
      {
        authorizationValue = record.AuthorizationValue;
      }

      if (contextValue.Length > 0)
      {
        OverrideHeader(prefix, request, client, headerContext, contextValue);
      }

      if (userValue.Length > 0)
      {
        OverrideHeader(prefix, request, client, headerUser, userValue);
      }

      if (authorizationValue.Length > 0)
      {
        OverrideHeader(prefix, request, client, headerAuthorization, authorizationValue);
      }

      string stateValue = GetHeader(request, headerProxyState, string.Empty);
      if (stateValue.Length > 0)
      {
        OverrideHeader(prefix, request, client, headerProxyState, stateValue);
      }

      if (uriPath.Length > 0)
      {
        SetHeader(prefix, request, client, "uri_path", uriPath);
      }

      CopyHeader(prefix, request, client, "Referer");
      CopyHeader(prefix, request, client, "User-Agent");
      CopyHeader(prefix, request, client, "X-Forwarded-For");
      if (forwardIfModifiedSince)
      {
        SetHeader(prefix, request, client, "If-Modified-Since", request.GetRemoteAddress());
      }

      if (ipValue.Length > 0 || hostValue.Length > 0)
      {
        newHost = record.GetTargetAddress(request.GetRawUrl(), out originalHost);
        if (hostValue.Length > 0)
        {
          Logger.Trace(prefix + " rebuild original host " + primaryHost + "/" + request.GetRawUrl() + " from " + originalHost + " -> " + newHost);
          hostValue = hostValue.Replace(primaryHost + request.GetRawUrl(), newHost);

          SetHeader(prefix, request, client, "client_destination_ServiceHost_param_name", hostValue);
        }
      }

      if (record.Method.ToUpper() == "--URI-FULL--")
      {
        bool sendBinary = false;

        prefix += " > Sending 'Multipart POST' Request.";
        if (encoding.IndexOf("text") >= 0)
        {
          rule = new ViewOptions(true, rule.IsLocked, rule.IsVisible, rule.Label, rule.IsArchived);
          sendBinary = true;
        }

        try
        {
          int length = 0;
          if (body != null)
          {
            length = body.GetLength();
          }

          if (rule.IsEnabled)
          {
            Logger.Trace(prefix + " > Using BASE64 Encoding for Multipart POST of Length " + length.ToString());
            sendBinary = true;

            if (encoding.IndexOf("base64_to_multipart") > 0)
            {
              OverrideHeader(prefix, request, client, "Content-Transfer-Encoding", "base64");
            }
            else
            {
              OverrideHeader(prefix, request, client, "Content-Transfer-Encoding", "VIDEO/FLASH");
            }

            RemoveHeader(client, "Content-Length");
          }
          else
          {
            if (isBase64)
            {
              Logger.Trace(prefix + " > Sending base64 body as binary POST");
              OverrideHeader(prefix, request, client, "Content-Transfer-Encoding", "base64");
            }
            else
            {
              OverrideHeader(prefix, request, client, "Content-Transfer-Encoding", "text");
            }

            OverrideHeader(prefix, request, client, "Content-Length", string.Empty);
          }

          if (logOutgoingHeaders)
          {
            Logger.Debug(prefix + " Outgoing headers:");
            LogHeaders(item, client.Headers, true);
          }

          if (!sendBinary)
          {
            Logger.Debug(prefix + " Before POST to " + record.TargetUrl);
            response = client.UploadString(record.TargetUrl, body.GetText());
          }
          else
          {
            Logger.Debug(prefix + " Before binary POST to " + record.TargetUrl + ", length " + length.ToString());

            byte[] data = new byte[0];
            if (!request.HasEntityBody())
            {
              Logger.Debug(prefix + " request has no body");
            }
            else if (body != null)
            {
              Logger.Debug(prefix + " sending body of length " + body.GetLength().ToString());
              data = body.GetBytes();
            }

            responseBytes = client.UploadData(record.TargetUrl, data);
            response = Encoding.UTF8.GetString(responseBytes);

            uploaded = true;

            sendText = false;
          }

          Logger.Debug(prefix + " HTTP status " + ((int)client.GetStatusCode()).ToString() + " = " + client.GetStatusCode().ToString());

          Logger.Info(prefix + " checking response headers");

          LogHeaders(item, client.ResponseHeaders, false);
        }
        catch (Exception ex)
        {
          Interlocked.Increment(ref errorCount);

          Logger.Error(prefix + " Error POSTing to host " + record.HostKey + " for file '" + record.FilePath + "' #" + record.RequestNumber);
          Logger.Error(prefix + " Error POSTing to host " + record.HostKey + " #" + record.RequestNumber + " for file '" + record.FilePath + "': " + ex.Message);
          Logger.Error(prefix + " Upload url " + record.TargetUrl);

          if (body != null)
          {
            Logger.Error(prefix + " ContentSize - " + body.GetLength().ToString());
          }

          sendText = false;

          WriteText(ref record, string.Empty, FetchResult.ServerError, "text");
        }
      }
      else if (rule.IsEnabled)
      {
        Logger.Debug(prefix + " Downloading binary data");
        Logger.Trace(prefix + " Download url " + record.TargetUrl);

        bool downloaded = true;
        try
        {
          byte[] data = client.DownloadData(record.TargetUrl);

          Logger.Debug(prefix + " DownloadData finished for " + record.TargetUrl);
          LogHeaders(item, client.ResponseHeaders, false);

          Logger.Debug(prefix + " HTTP status " + ((int)client.GetStatusCode()).ToString() + " = " + client.GetStatusCode().ToString());

          Logger.Trace(prefix + " Downloaded length: " + data.Length.ToString());
          WriteBytes(ref record, data, data.Length, FetchResult.Ok, rule.Label, fileUrl);
        }
        catch (Exception ex)
        {
          Logger.Error(prefix + " Error downloading data");
          Logger.Debug(prefix + ex.ToString());

          downloaded = false;
        }
        if (!downloaded)
        {
          Interlocked.Increment(ref errorCount);

          Logger.Error(prefix + " Error Downloading Data For File Request - Nothing To Send");
          byte[] empty = new byte[1];

          WriteBytes(ref record, empty, 0, FetchResult.BadRequest, rule.Label, fileUrl);
        }
        sendText = false;
      }
      else
      {
        Logger.Debug(prefix + " Using Get To Download " + record.TargetUrl);
        try
        {
          Stream stream = client.OpenRead(record.TargetUrl);
          Logger.Debug(prefix + " reading response stream");

          using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
          {
            response = reader.ReadToEnd();
            reader.Close();
          }
          stream.Close();
          Logger.Debug(prefix + " HTTP status " + ((int)client.GetStatusCode()).ToString() + " = " + client.GetStatusCode().ToString());
        }
        catch (Exception ex)
        {
          Interlocked.Increment(ref errorCount);

          Logger.Error(prefix + " Error reading response >>>" + ex.ToString());
        }
      }

      if (sendText)
      {
        Logger.Trace(prefix + " Response from " + record.HostKey + ":" + record.RequestNumber + " - " + record.FilePath + ", length " + response.Length.ToString() + " characters");

        if (response.Length < 512)
        {
          Logger.Trace("] " + response);
        }
        else
        {
          Logger.Trace("] " + response.Substring(0, 128) + "...");
        }

        WriteText(ref record, response, FetchResult.Ok, string.Empty);
      }
      else if (responseBytes != null)
      {
        if (uploaded)
        {
          Logger.Trace(prefix + " Response from " + record.HostKey + ":" + record.RequestNumber + " - " + record.FilePath + ", length " + responseBytes.Length.ToString() + " bytes");
          WriteBytes(ref record, responseBytes, responseBytes.Length, FetchResult.Ok, "base64", null);
        }
      }
    }
  }

  public FetchResult Fetch(ref CrashRecord record, ref string formData, ref string response)
  {
    return FetchUrl(ref record, formUrl, false, ref formData, ref response);
  }

  public FetchResult FetchSecure(ref CrashRecord record, ref string formData, ref string response)
  {
    return FetchUrl(ref record, formUrl, true, ref formData, ref response);
  }

  public FetchResult FetchFrom(ref CrashRecord record, string address, ref string formData, ref string response)
  {
    return FetchUrl(ref record, address, record.Mirror, ref formData, ref response);
  }

  public FetchResult FetchUrl(ref CrashRecord record, string address, bool mirror, ref string formData, ref string response)
  {
    WebClient client = new WebClient();
    string url = string.Empty;
    WebProxy proxy = null;

    if (string.IsNullOrEmpty(address))
    {
      url = formUrl;
    }
    else
    {
      url = address;
    }

    url += "post_www_form_url_encoded?";

    bool failed;
    byte[] data;

    Stream stream;
    StreamReader reader;

    int number = Interlocked.Increment(ref requestNumber) - 1;
    record.RequestNumber = number;
    response = string.Empty;
    record.Mirror = mirror;

    url +=
        "px_APPAUTHORITY="
        + Uri.EscapeDataString(record.HostKey ?? string.Empty)
        + "&file_relpath="
        + Uri.EscapeDataString(record.FilePath ?? string.Empty)
        + "&class_overwrite_nb2_db___history="
        + record.RequestNumber.ToString() + "&mirror_request_number="
        + record.Mirror.ToString().ToLower();

    if (!string.IsNullOrEmpty(record.GetQuery()))
    {
      url += "&query=" + Uri.EscapeDataString(record.GetQuery());
    }

    if (!string.IsNullOrEmpty(proxyAddress))
    {
      proxy = new WebProxy(proxyAddress);
      proxy.UseDefaultCredentials = false;
      proxy.BypassProxyOnLocal = false;
      client.Proxy = proxy;
    }
    else
    {
      client.Proxy = null;
    }

    client.Headers.Remove("X-Proxy-Agent");
    client.SetTimeout(88000);

    client.Headers.Add("X-Proxy-Agent", "ich-proxy/0.38");
    ApplyHeaders(true, ref record, null, client.Headers);

    if (record.Mode.ToLower() == "--post--")
    {
      Logger.Debug(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
      Logger.Debug("[POST]");
      Logger.Debug(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");

      Logger.Debug("downloading -> " + url);
      LogHeaders(null, client.Headers, true);
      client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

      failed = false;
      try
      {
        data = client.UploadData(url, Encoding.UTF8.GetBytes(formData));
        response = Encoding.UTF8.GetString(data);
      }
      catch (Exception ex)
      {
        response = string.Empty;
        Logger.Error("ERROR: GetFormType: " + url + ". " + ex.Message);
        failed = true;
      }

      if (failed && client.GetStatusCode() == HttpStatusCode.OK)
      {
        return FetchResult.ServerError;
      }

      Logger.Debug("HTTP STATUS CODE: " + ((int)client.GetStatusCode()).ToString() + " = " + client.GetStatusCode().ToString());
      Logger.Info(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
      LogHeaders(null, client.ResponseHeaders, false);
    }
    else if (record.Mode.ToLower() == "--get--")
    {
      Logger.Debug(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
      Logger.Debug("[GET]");
      Logger.Debug(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");

      stream = client.OpenRead(url);
      reader = new StreamReader(stream, Encoding.UTF8);
      using (reader)
      {
        response = reader.ReadToEnd();
        reader.Close();
      }
      stream.Close();
    }

    return ToFetchResult((int)client.GetStatusCode());
  }

  public void SetHeaderEntry(bool toCollection, ref CrashRecord record, HttpResponseBase response, NameValueCollection headers, string key, string value)
  {
    if (!toCollection)
    {
      response.GetHeaders()[key] = value;
      return;
    }

    headers[key] = value;
  }

  public void ApplyHeaders(bool toCollection, ref CrashRecord record, HttpResponseBase response, NameValueCollection headers)
  {
    if (sendHeaders && record.HasHost())
    {
      SetHeaderEntry(toCollection, ref record, response, headers, headerProxyUrl, record.WorkerNumber.ToString());
      SetHeaderEntry(toCollection, ref record, response, headers, headerProxyIndex, record.RequestNumber.ToString());
      if (record.HostKey.Length > 0)
      {
        SetHeaderEntry(toCollection, ref record, response, headers, headerServerName, record.HostKey);
      }

      if (record.FilePath.Length > 0)
      {
        SetHeaderEntry(toCollection, ref record, response, headers, headerAppToken, record.FilePath);
      }

      SetHeaderEntry(toCollection, ref record, response, headers, headerProxyState, record.Mirror.ToString().ToLower());
      if (record.ContextValue.Length > 0)
      {
        SetHeaderEntry(toCollection, ref record, response, headers, headerContext, record.ContextValue);
      }

      if (record.UserValue.Length > 0)
      {
        SetHeaderEntry(toCollection, ref record, response, headers, headerUser, record.UserValue);
      }

      if (record.AuthorizationValue.Length > 0)
      {
        SetHeaderEntry(toCollection, ref record, response, headers, headerAuthorization, record.AuthorizationValue);
      }
    }
  }

  public void WriteText(ref CrashRecord record, string text, FetchResult result, string encoding)
  {
    byte[] data = Encoding.UTF8.GetBytes(text);
    WriteBytesFlagged(ref record, data, data.Length, result, encoding, null, true);
  }

  public void WriteTextDefault(ref CrashRecord record, string text)
  {
    WriteText(ref record, text, FetchResult.Ok, "text");
  }

  public void WriteTextWithEncoding(ref CrashRecord record, string text, FetchResult result, string encoding, string redirect)
  {
    byte[] data = Encoding.UTF8.GetBytes(text);
    WriteBytes(ref record, data, data.Length, result, encoding, redirect);
  }

  /// <summary>
  /// Sends a local file as the response.
  /// </summary>
  public void WriteFile(ref CrashRecord record, string path, string encoding)
  {
    try
    {
      HttpContext context = record.Context;
      HttpResponseBase response = context.GetResponse();
      response.SetStatusCode((int)HttpStatusCode.OK);

      int written = 0;
      FileInfo info = new FileInfo(path);

      string label = "Content/FileData/" + info.Name + "] ";
      Logger.Debug("Sending file NAME:" + info.Name + "' content size = " + info.Length.ToString() + " bytes");

      if (!string.IsNullOrEmpty(encoding))
      {
        response.AddHeader("Content-Transfer-Encoding", encoding);
      }

      ApplyHeaders(false, ref record, response, null);

      response.GetHeaders()["X-Sendfile"] = "TEST-CTRLC(" + info.Name + "/>";

      ContentBuffer buffer = new ContentBuffer(label);

      LogEntry(false, ref record, 0, buffer);

      Stream output = response.GetOutputStream();
      using (FileStream input = File.OpenRead(path))
      {
        byte[] chunk = new byte[65536];

        int read;
        while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
        {
          written += read;
          output.Write(chunk, 0, read);
        }
      }
      output.Close();
      Logger.Debug("File written to response stream (" + written.ToString() + " of " + info.Length + " bytes");
    }
    catch (Exception ex)
    {
      Logger.Error("GetBytesFromFile: Failed");
      Logger.Error(ex.ToString());
    }
  }

  public void WriteBytes(ref CrashRecord record, byte[] data, int length, FetchResult result, string encoding, string redirect)
  {
    WriteBytesFlagged(ref record, data, length, result, encoding, redirect, false);
  }

  public void WriteBytesFlagged(ref CrashRecord record, byte[] data, int length, FetchResult result, string transferEncoding, string redirect, bool forceBinary)
  {
    string prefix = "Thread# " + record.WorkerNumber.ToString() + " [Write] ";

    try
    {
      HttpContext context = record.Context;
      HttpResponseBase response = context.GetResponse();

      string encoding = string.Empty;
      bool binary = false;
      bool packed = false;

      response.SetStatusCode((int)ToHttpStatus(result));

      string contentType = "application/octet-stream";

      ApplyHeaders(false, ref record, response, null);

      if (!string.IsNullOrEmpty(transferEncoding))
      {
        response.AddHeader("Content-Transfer-Encoding", transferEncoding);
        encoding = transferEncoding;
      }
      else if (response.GetHeaders()["Content-Transfer-Encoding"] != null)
      {
        encoding = response.GetHeaders()["Content-Transfer-Encoding"];
      }

      if (forceBinary || encoding.Contains("base64") || encoding.Contains("B64") || encoding.Contains("base64_to_multipart") || encoding.ToLower().Contains("base64"))
      {
        binary = true;

        if (encoding.ToLower().Contains("base64"))
        {
          packed = true;
        }
        else if (encoding.ToLower().Contains("text"))
        {
          packed = true;
        }
      }

      if (!string.IsNullOrEmpty(redirect))
      {
        binary = false;
        if (!redirect.StartsWith("file:///"))
        {
          Logger.Debug(prefix + " VIA MAPPING PATH");
          response.GetHeaders()["X-Sendfile"] = "TEST-CTRLC(" + redirect + "/>";
        }
        else
        {
          Logger.Debug(prefix + " VIA REDIRECT");
          response.GetHeaders()["Location"] = "http://" + redirect.Substring(8);
        }
      }

      response.SetContentLength64(length);

      if (Logger.IsEnabled(Logger.Level.Debug))
      {
        if (!binary)
        {
          ContentBuffer buffer = new ContentBuffer(contentType);
          LogEntry(false, ref record, length, buffer);
        }
        else
        {
          ContentBuffer buffer = new ContentBuffer(data);
          buffer.IsBase64 = packed;
          LogEntry(false, ref record, length, buffer);
        }
      }

      Stream output = response.GetOutputStream();

      Logger.Debug(prefix + " writing " + length.ToString());
      output.Write(data, 0, length);
      Logger.Debug(prefix + " written");
      output.Close();
    }
    catch (Exception ex)
    {
      Logger.Error(prefix + " failed to write response");
      Logger.Debug(prefix + ex.ToString());
    }
  }

  public delegate bool RequestFilterDelegate(ref CrashRecord record, ContentBuffer body, string text);
  public delegate void ResponseActionDelegate(bool initiate, ref CrashRecord record, ContentBuffer body, string url, string data, ref string result);
}
