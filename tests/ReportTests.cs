/*
 * Checks the text HttpDownloader builds for its status report, using a downloader made with port
 * 80, a name and empty settings. The four builders are compared against fixed tag sequences. In
 * the full report, the two times are checked by their format and by StartTime.
 */
using System;
using Xunit;

/// <summary>
/// HttpDownloader's status report, from a downloader built as the service builds it.
/// </summary>
public class ReportTests
{
    [Fact]
    public void ReportCarriesTrialLicenceCountsAndTimes()
    {
        // With no settings, the report is expected to show the failed install licence code, an
        // invalid trial licence and zero errors.
        HttpDownloader downloader = new HttpDownloader(80, "report", TestHost.Arguments());

        string report = downloader.BuildLogLineFull(false, "path", "limit", "desc");

        Assert.StartsWith("<xxl><description desc/><C#!><OPTION_o_input_method>GET</OPTION_o_input_method><value>limit</value><OPTION_h_path>path</OPTION_h_path><start_last_session_month>", report);
        Assert.Contains("<license_code>--FAILURE-INSTALL-LIC--</license_code>", report);
        Assert.Contains("<valid_license>false</valid_license>", report);
        Assert.Contains("<trial_license>true</trial_license>", report);
        Assert.Contains("<error_count>0</error_count>", report);
        // The request time is StartTime in UTC written as year-month-day_hour-minute-second behind
        // "o_".
        Assert.Contains("<request_time>o_" + downloader.StartTime.ToUniversalTime().ToString("yyyy-MM-dd_HH-mm-ss") + "</request_time>", report);
        // The end time is only checked for its shape: two digits, two digits, four digits, then a
        // time.
        Assert.Matches(@"<end_last_session_month>\d\d:\d\d:\d{4}_\d\d:\d\d:\d\d</end_last_session_month>", report);
        Assert.EndsWith("<status>", report);
    }

    [Fact]
    public void PostReportsDropTheLimit()
    {
        HttpDownloader downloader = new HttpDownloader(80, "report", TestHost.Arguments());

        // For a POST the value element stays empty even though a limit is passed.
        Assert.StartsWith("<xxl><OPTION_o_input_method>POST</OPTION_o_input_method><value></value><OPTION_h_path>p</OPTION_h_path>", downloader.BuildLogLineTagged(true, "p", "limit"));
        Assert.StartsWith("<xxl><OPTION_o_input_method>GET</OPTION_o_input_method><value></value>", downloader.BuildLogLine(false, "p"));
        // A non-empty path adds a second value element holding the path.
        Assert.Equal("<xxl><OPTION_o_input_method>POST</OPTION_o_input_method><value></value><value>p</value></xxl><status>", downloader.BuildSummary(true, "p", "limit"));
        // For a GET the limit fills the value element, and an empty path adds no second value
        // element.
        Assert.Equal("<xxl><OPTION_o_input_method>GET</OPTION_o_input_method><value>limit</value></xxl><status>", downloader.BuildSummary(false, string.Empty, "limit"));
    }
}
