using System;
using System.Collections.Specialized;
using System.IO;
using Xunit;

/// <summary>
/// Configuration files, read through ArgumentParser.TryParse and TryParseFor as Main reads the
/// command line. Hidden names are the StringTable stand-in's characters.
/// </summary>
public class ConfigFileTests
{
    private static readonly string ParentKey = StringTable.Get(779164158);
    private static readonly string IncludeKey = StringTable.Get(779164125);

    /// <summary>
    /// Parses name and value pairs given on the command line with the value prefix.
    /// </summary>
    private static ArgumentSet Parse(params string[] settings)
    {
        string[] args = new string[settings.Length];
        for (int i = 0; i < settings.Length; i += 2)
        {
            args[i] = StringTable.Get(779182020) + settings[i];
            args[i + 1] = settings[i + 1];
        }
        ArgumentSet set;
        Assert.True(ArgumentParser.TryParse(args, out set));
        return set;
    }

    [Fact]
    public void FileNamedByTheParentKeyGivesItsItemsAndSectionAttributes()
    {
        string path = TestHost.WriteConfig("read.xml", "mode=\"fast\"", "k", "file", "only", "f");

        ArgumentSet set = Parse(ParentKey, path, "k", "line");

        Assert.Equal("line", set.GetValueOr("k", null));
        Assert.Equal("f", set.GetValueOr("only", null));
        Assert.Equal("fast", set.GetValueOr("mode", null));
        Assert.Equal(path, set.GetRawValue("only"));
        set.LoadCollection(new NameValueCollection());
        Assert.Null(set.GetValueOr("only", null));
    }

    [Fact]
    public void ParentAttributeFileIsReadFirstAndAMissingOneIsPassedOver()
    {
        string parentAttribute = StringTable.Get(779175708);
        string parent = TestHost.WriteConfig("attribute-parent.xml", string.Empty, "k", "parent", "p", "1");
        string child = TestHost.WriteConfig("attribute-child.xml", parentAttribute + "=\"" + parent + "\"", "k", "child");
        string orphan = TestHost.WriteConfig("attribute-orphan.xml", parentAttribute + "=\"" + parent + ".missing\"", "k", "orphan");
        string self = TestHost.WriteConfig("attribute-self.xml", parentAttribute + "=\"" + Path.Combine(TestHost.Folder, "attribute-self.xml") + "\"", "k", "self");

        ArgumentSet set = Parse(ParentKey, child);

        Assert.Equal("parent,child", set.GetValueOr("k", null));
        Assert.Equal("1", set.GetValueOr("p", null));
        Assert.Null(set.GetValueOr(parentAttribute, null));
        Assert.Equal("orphan", Parse(ParentKey, orphan).GetValueOr("k", null));
        Assert.Equal("self", Parse(ParentKey, self).GetValueOr("k", null));
    }

    [Fact]
    public void ParentKeyChainReadsAtMostThreeFiles()
    {
        string fourth = TestHost.WriteConfig("chain4.xml", string.Empty, "k4", "4");
        string third = TestHost.WriteConfig("chain3.xml", string.Empty, "k3", "3", ParentKey, fourth);
        string second = TestHost.WriteConfig("chain2.xml", string.Empty, "k2", "2", ParentKey, third);
        string first = TestHost.WriteConfig("chain1.xml", string.Empty, "k1", "1", ParentKey, second);

        ArgumentSet set = Parse(ParentKey, first);

        Assert.Equal("1", set.GetValueOr("k1", null));
        Assert.Equal("2", set.GetValueOr("k2", null));
        Assert.Equal(third, set.GetRawValue("k3"));
        Assert.Null(set.GetValueOr("k4", null));
    }

    [Fact]
    public void OverwriteFalseInAFileLetsTheFarthestParentWin()
    {
        string third = TestHost.WriteConfig("overwrite3.xml", string.Empty, "k", "3");
        string second = TestHost.WriteConfig("overwrite2.xml", string.Empty, "k", "2", ParentKey, third);
        string nearest = TestHost.WriteConfig("overwrite1.xml", string.Empty, "k", "1", ParentKey, second);
        string farthest = TestHost.WriteConfig("overwrite0.xml", string.Empty, "k", "1", ParentKey, second, StringTable.Get(779164080), "false");

        Assert.Equal("1", Parse(ParentKey, nearest).GetValueOr("k", null));
        Assert.Equal("3", Parse(ParentKey, farthest).GetValueOr("k", null));
    }

    [Fact]
    public void IncludesReplaceTheSourceAndAnIncludeOfTheLastFileEndsTheChain()
    {
        string last = Path.Combine(TestHost.Folder, "include-last.xml");
        TestHost.WriteConfig("include-last.xml", string.Empty, "b", "2", IncludeKey, last);
        string first = TestHost.WriteConfig("include-first.xml", string.Empty, "a", "1", IncludeKey, last);

        ArgumentSet set = Parse(IncludeKey, first, "k", "line");

        Assert.Equal("2", set.GetValueOr("b", null));
        Assert.Equal(last, set.GetRawValue("b"));
        Assert.Null(set.GetValueOr("a", null));
        Assert.Null(set.GetValueOr("k", null));
        Assert.Null(set.GetValueOr(IncludeKey, null));
    }

    [Fact]
    public void PathsWithTheSkippedPrefixAreNotRead()
    {
        string name = StringTable.Get(779185341) + "skipped.xml";
        TestHost.WriteConfig(name, string.Empty, "s", "read");
        string including = TestHost.WriteConfig("skipped-include.xml", string.Empty, "p", "1", IncludeKey, name);
        string previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = TestHost.Folder;
        try
        {
            Assert.Null(Parse(ParentKey, name).GetValueOr("s", null));
            Assert.Equal("read", Parse(ParentKey, "./" + name).GetValueOr("s", null));
            Assert.Equal(new[] { "k" }, Parse(ParentKey, including, "k", "line").GetValues().AllKeys);
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }
    }

    [Fact]
    public void WithoutAParentKeyTheGivenSourceOrTheDefaultFileIsRead()
    {
        string source = TestHost.WriteConfig("source.xml", string.Empty, "s", "source");
        ArgumentSet set;
        Assert.True(ArgumentParser.TryParseFor(source, new string[0], out set));
        Assert.Equal("source", set.GetValueOr("s", null));

        // mono-service names the service's domain after the assembly's path, and the default file
        // is that path with two hidden suffixes.
        TestHost.WriteConfig("Service.exe" + StringTable.Get(779163627) + StringTable.Get(779163632), string.Empty, "s", "default");
        AppDomain domain = AppDomain.CreateDomain(Path.Combine(TestHost.Folder, "Service.exe"), null, AppDomain.CurrentDomain.SetupInformation);
        domain.DoCallBack(ReadDefaultFile);
        Assert.Equal("default default", domain.GetData("s"));
        AppDomain.Unload(domain);
    }

    private static void ReadDefaultFile()
    {
        ArgumentSet set;
        ArgumentParser.TryParse(new string[0], out set);
        AppDomain.CurrentDomain.SetData("s", set.GetValueOr("s", null) + " " + new ArgumentSet(true).GetValueOr("s", null));
    }

    [Fact]
    public void MissingOrMalformedFilesAreReadAsNone()
    {
        string item = StringTable.Get(779164673);
        string missing = Path.Combine(TestHost.Folder, "missing.xml");
        string[] unread =
        {
            missing,
            TestHost.WriteFile("no-section.xml", "<other><" + item + "><add " + StringTable.Get(779164770) + "=\"x\" " + StringTable.Get(779164703) + "=\"1\" /></" + item + "></other>"),
            TestHost.WriteFile("no-value.xml", "<" + StringTable.Get(779171788) + item + "><" + item + "><add " + StringTable.Get(779164770) + "=\"x\" /></" + item + "></" + StringTable.Get(779171788) + item + ">"),
            TestHost.WriteFile("not-xml.xml", "x=1"),
        };

        foreach (string path in unread)
        {
            Assert.Equal(new[] { "k" }, Parse(ParentKey, path, "k", "line").GetValues().AllKeys);
        }
        ArgumentSet set = new ArgumentSet();
        set.LoadPath(missing);
        Assert.Empty(set.GetValues());
    }
}
