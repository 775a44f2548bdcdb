using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// The service's jobs, through its OnStart and HTTP on loopback.
/// </summary>
public class ServiceTests
{
    private const string Service = "http://127.0.0.1:8080/";

    private static string FileUrl(string path)
    {
        return Service + "?file_relpath=" + Uri.EscapeDataString(path);
    }

    private static string ForwardUrl(string target)
    {
        return Service + "?" + TestHost.ProxyUrlName + "=" + Uri.EscapeDataString(target);
    }

    [Fact]
    public void StartedServiceAnswersLocalTextFileWithTimeFilledIn()
    {
        HttpDownloader service = TestHost.Service;
        string path = TestHost.WriteFile("start.txt", "at --cline-time--");

        Answer answer = TestHost.Send("GET", FileUrl(path));

        Assert.Equal(200, answer.Status);
        Assert.Matches(@"^at \d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", answer.Text);
    }

    [Fact]
    public void LocalFilesOfOtherTypesAreSentWholeAndMissingOnesAnswer404()
    {
        HttpDownloader service = TestHost.Service;
        string path = TestHost.WriteFile("data.bin", "raw --cline-time--");
        int errors = service.GetErrorCount();

        Answer file = TestHost.Send("GET", FileUrl(path));
        Answer missing = TestHost.Send("GET", FileUrl(path + ".txt"));

        Assert.Equal("raw --cline-time--", file.Text);
        Assert.Equal("TEST-CTRLC(data.bin/>", file.Headers["X-Sendfile"]);
        Assert.Equal(404, missing.Status);
        Assert.Contains("File not found", missing.Text);
        Assert.Equal(errors + 1, service.GetErrorCount());
    }

    [Fact]
    public void ForwardedRequestAnswersTargetsBody()
    {
        HttpDownloader service = TestHost.Service;

        Answer answer = TestHost.Send("GET", ForwardUrl(TestHost.TargetUrl + "page"));

        Assert.Equal(200, answer.Status);
        Assert.Equal("target:/page", answer.Text);
    }

    [Fact]
    public void ForwardingFollowsRulesModesAndCountsUnreachableTargets()
    {
        HttpDownloader service = TestHost.Service;
        int errors = service.GetErrorCount();

        Answer binary = TestHost.Send("GET", ForwardUrl(TestHost.TargetUrl + "song.mp3?x=1"));
        Answer text = TestHost.Send("GET", ForwardUrl(TestHost.TargetUrl + "note.txt"));
        Answer posted = TestHost.Send("--URI-FULL--", ForwardUrl(TestHost.TargetUrl + "in"), "the body", "Content-Transfer-Encoding: text\r\n");
        Answer unreachable = TestHost.Send("GET", ForwardUrl(TestHost.ClosedUrl + "note.txt"));

        Assert.Equal(new byte[] { 0, 1, 2, 255 }, binary.Bytes);
        Assert.Equal("AUDIO/MPXX", binary.Headers["Content-Transfer-Encoding"]);
        Assert.Equal("target:/note.txt", text.Text);
        Assert.Equal("echo:the body", posted.Text);
        Assert.Equal(200, unreachable.Status);
        Assert.Equal(string.Empty, unreachable.Text);
        Assert.Equal(errors + 1, service.GetErrorCount());
    }

    [Fact]
    public void FormFetchReadsAndPostsTheFormUrlAndAnswersItsStatus()
    {
        HttpDownloader service = TestHost.Service;

        Answer read = TestHost.Send("--get--", Service + "?px_APPAUTHORITY=h1&file_relpath=&query=q%201");
        Answer posted = TestHost.Send("--post--", Service + "?px_APPAUTHORITY=h1", "a=1&b=2");
        Answer refused = TestHost.Send("--post--", Service + "?px_APPAUTHORITY=forbidden", "a=1");
        Answer refusedRead = TestHost.Send("--get--", Service + "?px_APPAUTHORITY=forbidden");

        Assert.Matches(@"^form:/post_www_form_url_encoded\?px_APPAUTHORITY=h1&file_relpath=&class_overwrite_nb2_db___history=\d+&mirror_request_number=false&query=q%201$", read.Text);
        Assert.Equal("echo:a=1&b=2", posted.Text);
        Assert.Equal(403, refused.Status);
        Assert.Equal(500, refusedRead.Status);

        ContentBuffer body = new ContentBuffer();
        CrashRecord record = new CrashRecord("form", "/", null, (state, key, fallback) => key == "--uri-full--" ? "--get--" : fallback, 1, false, ref body);
        string formData = string.Empty;
        string response = string.Empty;
        service.FetchFrom(ref record, TestHost.TargetUrl + "elsewhere/", ref formData, ref response);
        Assert.StartsWith("form:/elsewhere/post_www_form_url_encoded?", response);
    }

    [Fact]
    public void BufferedResponseStreamHandsItsBodyOnOnceWhenAWriterClosesIt()
    {
        List<string> received = new List<string>();
        using (BufferedResponseStream stream = new BufferedResponseStream("state", (state, buffer) =>
        {
            buffer.Position = 0;
            received.Add(state + ":" + new StreamReader(buffer).ReadToEnd());
        }))
        using (StreamWriter writer = new StreamWriter(stream))
        {
            writer.Write("body");
        }

        Assert.Equal(new[] { "state:body" }, received);
    }

    [Fact]
    public void AfterTheTrialOnlyListedMediaPass()
    {
        HttpDownloader service = TestHost.StartService("redirect_to_this_hosts_by_http_protocol", "127.0.0.2", "forward_proxy_try_to_set_all_remote_hosts", "false");
        string path = TestHost.WriteFile("gate.txt", "gate");
        Assert.True(service.IsLicensed());
        Assert.Equal("gate", TestHost.Send("GET", "http://127.0.0.2:8080/?file_relpath=" + Uri.EscapeDataString(path)).Text);

        service.ExpireTrial();

        Assert.False(service.IsLicensed());
        Assert.Equal(400, TestHost.Send("GET", "http://127.0.0.2:8080/?file_relpath=" + Uri.EscapeDataString(path)).Status);
        Assert.Equal(404, TestHost.Send("GET", "http://127.0.0.2:8080/?file_relpath=.mp3").Status);
    }

    [Fact]
    public void MessagesAreKeptAndRecordValuesReadWithFallback()
    {
        HttpDownloader service = TestHost.Service;
        string host = null;
        string missing = null;
        service.SetRequestFilter((ref CrashRecord record, ContentBuffer body, string text) =>
        {
            host = service.GetCachedValue(ref record, "px_APPAUTHORITY", "none");
            missing = service.GetCachedValue(ref record, "no_such_value", "none");
            return true;
        });

        TestHost.Send("GET", ForwardUrl(TestHost.TargetUrl + "page") + "&px_APPAUTHORITY=h7");
        service.SetRequestFilter(null);
        service.WriteMessage("first", "source");
        service.PostMessage("second");
        List<LogEntry> entries = new List<LogEntry>(service.GetCacheEntries().Values);

        Assert.Equal("h7", host);
        Assert.Equal("none", missing);
        Assert.Contains(entries, e => e.Subject == "source" && e.Body == "first");
        Assert.Contains(entries, e => e.Body == "second");
    }

    [Fact]
    public void RequestsWithDifferentHostKeysAtOnceGetTheirOwnAnswers()
    {
        HttpDownloader service = TestHost.Service;
        string[] answers = new string[5];
        List<Thread> threads = new List<Thread>();
        for (int i = 0; i < answers.Length; i++)
        {
            int index = i;
            string path = TestHost.WriteFile("host" + i + ".txt", "file " + i);
            Thread thread = new Thread(() => answers[index] = TestHost.Send("GET", FileUrl(path) + "&px_APPAUTHORITY=host" + index).Text);
            threads.Add(thread);
            thread.Start();
        }
        threads.ForEach(thread => thread.Join());

        for (int i = 0; i < answers.Length; i++)
        {
            Assert.Equal("file " + i, answers[i]);
        }
    }
}
