using System;

/// <summary>
/// Stand-in for the vendor's licensing library. It always refuses a licence file, so
/// HttpDownloader.CheckLicense falls back to its trial period.
/// </summary>
public sealed class LicenseClient
{
    public string LicenseKey = string.Empty;
    public string LicenseHolder = string.Empty;
    public string LicenseType = string.Empty;
    public DateTime TrialEndsAt = DateTime.MinValue;
    public DateTime ExpiresAt = DateTime.MinValue;

    public void SetBasePath(string path)
    {
    }

    public void SetStoredSetting(string value)
    {
    }

    /// <summary>
    /// Returns non-zero: no licence file is ever accepted.
    /// </summary>
    public int LoadLicenseFile(string fileName, string extension)
    {
        return 1;
    }
}
