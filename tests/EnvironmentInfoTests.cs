/*
 * Checks EnvironmentInfo's answers on a Unix host: the platform name and separators, slash
 * normalization, relative path resolution, and the configuration file path beside the assembly.
 * The last test passes only when the assembly directory ends in net48.
 */
using System;
using System.IO;
using Xunit;

/// <summary>
/// EnvironmentInfo on this Unix machine, with the hidden strings as the stand-in gives them.
/// </summary>
public class EnvironmentInfoTests
{
    [Fact]
    public void UnixPlatformHasItsNameAndSeparators()
    {
        Assert.True(EnvironmentInfo.IsUnixPlatform());
        Assert.Equal(StringTable.Get(779163451), EnvironmentInfo.GetPlatformName());
        Assert.Equal(StringTable.Get(779181751), EnvironmentInfo.GetDirectorySeparator());
        Assert.Equal('/', EnvironmentInfo.GetPathSeparatorChar());
    }

    [Fact]
    public void PathsAreNormalizedAndResolvedAgainstTheCurrentDirectory()
    {
        string slash = StringTable.Get(779181751);

        // NormalizeSlashes replaces each directory separator with the other separator string, so
        // "a/b" gives "a", that string, and "b".
        Assert.Equal("a" + StringTable.Get(779171795) + "b", EnvironmentInfo.NormalizeSlashes("a" + slash + "b"));
        Assert.Equal(Environment.CurrentDirectory + slash + "x", EnvironmentInfo.ResolveRelativePath("x"));
    }

    [Fact]
    public void ConfigFileIsNamedAfterTheProgramInItsDirectory()
    {
        string path = EnvironmentInfo.GetConfigFilePath();

        // The configuration path is the assembly directory joined with the domain's friendly name
        // and the same two suffixes the default file uses.
        Assert.Equal(Path.Combine(EnvironmentInfo.GetAssemblyDirectory(), AppDomain.CurrentDomain.FriendlyName + StringTable.Get(779163627) + StringTable.Get(779163632)), path);
        Assert.EndsWith("net48", EnvironmentInfo.GetAssemblyDirectory());
    }
}
