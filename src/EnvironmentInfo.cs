using System;
using System.Reflection;

/// <summary>
/// Defines methods that handle environment functions.
/// </summary>
public static class EnvironmentInfo
{
    #region platform names

    /// <summary>
    /// Each entry is read as a name and a pattern separated by one comma. MatchOsName ignores
    /// entries of any other shape.
    /// </summary>
    private static readonly string[] sPlatformMap =
    {
        StringTable.Get(779163735), StringTable.Get(779163691), StringTable.Get(779163649), StringTable.Get(779163879),
        StringTable.Get(779163898), StringTable.Get(779163871), StringTable.Get(779163826), StringTable.Get(779163789),
        StringTable.Get(779163492), StringTable.Get(779163515), StringTable.Get(779163479), StringTable.Get(779163425)
    };
    #endregion

    /// <summary>
    /// Returns host platform version string.
    /// </summary>
    public static string GetOsVersionString()
    {
        return (Environment.OSVersion.ToString());
    }

    /// <summary>
    /// Returns host platform version.
    /// </summary>
    public static string GetOsVersionShort()
    {
        int major = Environment.OSVersion.Version.Major;
        return (major.ToString() + StringTable.Get(779171803) + Environment.OSVersion.Version.Minor.ToString());
    }

    /// <summary>
    /// Major, minor version.
    /// </summary>
    public static string GetMajorMinorVersion()
    {
        int major = Environment.OSVersion.Version.Major;
        return (major.ToString() + StringTable.Get(779171803) + Environment.OSVersion.Version.Minor.ToString());
    }

    /// <summary>
    /// True if the host is a Unix platform.
    /// </summary>
    public static bool IsUnixPlatform()
    {
        PlatformID os = Environment.OSVersion.Platform;
        // Platform id 128 is treated like PlatformID.Unix.
        if ((int)os == 128 || os == PlatformID.Unix)
        {
            // Unix
            return (true);
        }
        return (false);
    }

    /// <summary>
    /// Returns host platform name.
    /// </summary>
    public static string GetPlatformName()
    {
        PlatformID os = Environment.OSVersion.Platform;
        // This is tested before MacOSX, so a host reporting either Unix id gets the Unix name.
        if ((int)os == 128 || os == PlatformID.Unix)
        {
            return (StringTable.Get(779163451));
        }
        if (os == PlatformID.MacOSX)
        {
            return (StringTable.Get(779163407));
        }
        return (StringTable.Get(779163413));
    }

    /// <summary>
    /// Return forward or back slash, depending on the Platform.
    /// </summary>
    public static string GetDirectorySeparator()
    {
        if (IsUnixPlatform())
        {
            return (StringTable.Get(779181751));
        }
        return (StringTable.Get(779171795));
    }

    /// <summary>
    /// Return forward or back slash, depending on the Platform.
    /// </summary>
    public static char GetPathSeparatorChar()
    {
        if (IsUnixPlatform())
        {
            return ('/');
        }
        return ('\\');
    }

    /// <summary>
    /// Replace back/forward slashes with the host slash in a path string.
    /// </summary>
    public static string NormalizeSlashes(string str)
    {
        string seek = StringTable.Get(779181751);
        string repl = StringTable.Get(779171795);

        // The direction depends only on whether the lowercased platform name contains this text.
        if (GetPlatformName().ToLower().Contains(StringTable.Get(779163623)))
        {
            seek = StringTable.Get(779171795);
            repl = StringTable.Get(779181751);
        }

        return str.Replace(seek, repl);
    }

    /// <summary>
    /// Resolve a path relative to the current directory, including parent directory tokens.
    /// </summary>
    public static string ResolveRelativePath(string str)
    {
        string work = System.Environment.CurrentDirectory;
        string path = NormalizeSlashes(str);
        string seek = StringTable.Get(779182890) + GetDirectorySeparator();

        // Each leading parent token drops one trailing directory from the current directory. With
        // two tokens, the last two directories go before the remainder is appended. When no
        // separator is left, work stays as it is.
        while (path.StartsWith(seek))
        {
            // trim final dir
            int at = work.LastIndexOf(GetDirectorySeparator());
            if (at >= 0)
            {
                work = work.Substring(0, at);
            }

            // get remainder after dir token
            path = path.Substring(seek.Length);
        }

        // append remainder
        if (path.Length > 0)
        {
            work = work + GetDirectorySeparator() + path;
        }

        return work;
    }

    /// <summary>
    /// Returns OS name from a platform string.
    /// </summary>
    public static string MatchOsName(string platform)
    {
        string ret = string.Empty;
        string map = string.Empty;
        string val = string.Empty;
        string[] pair;

        foreach (string platKey in sPlatformMap)
        {
            pair = platKey.Split(',');
            if (pair.Length == 2)
            {
                val = pair[0];
                map = pair[1];

                // Compare Platform
                if (platform.IndexOf(map.Trim()) == 0)
                {
                    ret = val;
                }
                if (map.Trim().IndexOf(platform.Trim()) == 0)
                {
                    ret = val;
                }
            }
        }

        return ret;
    }

    /// <summary>
    /// Build a valid configuration filename for this environment.
    /// </summary>
    public static string GetConfigFilePath()
    {
        // Initialize Configuration Filename.
        string filename = AppDomain.CurrentDomain.FriendlyName;
        // A suffix is added only to names without the separator text. A second suffix is always
        // appended below.
        if (!filename.Contains(StringTable.Get(779171803)))
        {
            filename = filename + StringTable.Get(779163627);
        }

        // Grab directory for executable and add filename to get complete path/filename
        string directory = GetAssemblyDirectory();
        return (System.IO.Path.Combine(directory, filename + StringTable.Get(779163632)));
    }

    /// <summary>
    /// Returns the directory of the executing assembly. Used for finding the default configuration file.
    /// </summary>
    public static string GetAssemblyDirectory()
    {
        string strPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);

        // The two prefix checks run in sequence, so a path that starts with both in turn loses
        // both.
        if (strPath.StartsWith(StringTable.Get(779163586)))
        {
            strPath = strPath.Remove(0, 6);
        }

        if (strPath.StartsWith(StringTable.Get(779163605)))
        {
            strPath = strPath.Remove(0, 5);
        }

        return (strPath);
    }
}
