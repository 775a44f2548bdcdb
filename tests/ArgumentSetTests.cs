using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>
/// ArgumentSet: merging its sources and reading values (configuration files: ConfigFileTests).
/// </summary>
public class ArgumentSetTests
{
    [Fact]
    public void CommandLineValuesNameTheirSourceAndControlKeysAreTakenOut()
    {
        string parentKey = StringTable.Get(779164158);
        string overwriteKey = StringTable.Get(779164080);

        ArgumentSet set = TestHost.Arguments("k", "v", overwriteKey, "false", parentKey, Path.Combine(TestHost.Folder, "missing.config"));

        Assert.Equal("v", set.GetTextOr("k", "none"));
        Assert.Equal(StringTable.Get(779164899), set.GetRawValue("k"));
        Assert.Null(set.GetRawValue("missing"));
        Assert.False(set.GetOverwriteExisting());
        Assert.Equal("none", set.GetTextOr(overwriteKey, "none"));
        Assert.Equal("none", set.GetTextOr(parentKey, "none"));
    }

    [Fact]
    public void IncludeOfASkippedSourceDiscardsTheWholeSource()
    {
        ArgumentSet set = TestHost.Arguments("k", "v", StringTable.Get(779164125), StringTable.Get(779185341) + "source");

        Assert.Equal("none", set.GetTextOr("k", "none"));
        Assert.False(set.SetText("k", "v"));
        Assert.Empty(TestHost.Arguments("k", "v", StringTable.Get(779164125), Path.Combine(TestHost.Folder, "missing-include.xml")).GetValues());
    }

    [Fact]
    public void TextValuesTakeAlternativeNamesFileContentsAndPlaceholders()
    {
        string content = TestHost.WriteFile("content.txt", "from file");
        ArgumentSet set = TestHost.Arguments("present", "pv", "fromfile", StringTable.Get(779164151) + "-" + content, "token", StringTable.Get(779164905) + StringTable.Get(779164312));

        Assert.Equal("pv", set.GetTextOr("missing" + StringTable.Get(779165144) + "|present", "none"));
        Assert.Equal("from file", set.GetTextOr("fromfile", "none"));
        Assert.Equal(StringTable.Get(779189392) + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), set.GetTextOr("token", "none"));
        Assert.Equal("none", set.GetTextOr("missing", "none"));
        Assert.Null(set.GetTextOrNull("missing"));
        Assert.Equal("pv", set.GetTextOrNull("present"));
    }

    [Fact]
    public void BoolAndIntValuesFallBackToTheDefault()
    {
        ArgumentSet set = TestHost.Arguments("on", "True", "odd", "yes", "number", "12", "word", "twelve");

        Assert.True(set.GetBoolFlag("on", false));
        Assert.True(set.GetBoolFlag("odd", true));
        Assert.False(set.GetBoolFlag("missing", false));
        Assert.Equal("yes", set.ChooseText("on", "no", "yes"));
        Assert.Equal("no", set.ChooseText("odd", "no", "yes"));
        Assert.Equal(12, set.GetInt("number", 3));
        Assert.Equal(3, set.GetInt("word", 3));
        Assert.Equal(3, set.ReadInt("missing", 3));
    }

    [Fact]
    public void SetTextWorksOnlyAfterALoadAndListKeysListsValues()
    {
        ArgumentSet set = TestHost.Arguments("k", "v");

        Assert.False(new ArgumentSet().SetText("k", "v"));
        Assert.True(set.SetText("added", "a"));
        Assert.True(set.SetText("k", "changed"));
        Assert.Equal("a", set.GetTextOr("added", "none"));
        Assert.Equal("changed", set.GetTextOr("k", "none"));
        Assert.Contains("added", set.ListKeys());
    }

    [Fact]
    public void DictionaryHelpersReadOrFallBackAndGetRequiredThrows()
    {
        Dictionary<string, string> values = new Dictionary<string, string> { { "s", "text" }, { "b", "true" }, { "i", " 7 " } };

        Assert.True(ArgumentSet.TryGetKey(values, "s"));
        Assert.Equal("text", ArgumentSet.GetStringOr(values, "s", "d"));
        Assert.Equal("d", ArgumentSet.GetStringOr(values, "missing", "d"));
        Assert.True(ArgumentSet.GetBoolOr(values, "b", false));
        Assert.Equal(7, ArgumentSet.GetIntFromMap(values, "i", 1));
        Assert.Equal(1, ArgumentSet.GetIntFromMap(values, "missing", 1));
        Assert.Equal((ushort)9, ArgumentSet.ParseUShort("70000", 9));
        Assert.Equal("text", ArgumentSet.GetRequired(values, "s"));
        Assert.Throws<Exception>(() => ArgumentSet.GetRequired(values, "missing"));
    }
}
