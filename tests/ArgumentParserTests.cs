using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Xunit;

/// <summary>
/// ArgumentParser. Its option registry is process-wide, so each test uses options of its own, and
/// the required option is registered in a domain of its own.
/// </summary>
public class ArgumentParserTests
{
    private static readonly string Flag = StringTable.Get(779164799) + "-";
    private static readonly string Value = StringTable.Get(779164730) + "-";
    private static readonly string Appended = StringTable.Get(779164724) + "--";
    private static readonly string FlagValue = StringTable.Get(779175223);

    private static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return writer.ToString();
    }

    [Fact]
    public void RegisterOptionRefusesLongOrTakenShortNamesAndKeepsTheRegistry()
    {
        ArgumentParser.RegisterOption(new OptionDefinition("reg_ok", "\u4E00", false, null, "dflt", "d"));

        Assert.Throws<ArgumentException>(() => ArgumentParser.RegisterOption(new OptionDefinition("reg_long", "ab", false, null, "x", "d")));
        Assert.Throws<ArgumentException>(() => ArgumentParser.RegisterOption(new OptionDefinition("reg_taken", "\u4E00", false, null, "y", "d")));
        Assert.Equal("dflt", ArgumentParser.FindOptionValue("reg_ok"));
        Assert.Equal(string.Empty, ArgumentParser.FindOptionValue("reg_long"));
        Assert.Equal(string.Empty, ArgumentParser.FindOptionValue("reg_taken"));
    }

    [Fact]
    public void HelpShowsHiddenOptionsOnlyWhenAskedAndVersionIsPrinted()
    {
        OptionDefinition hidden = new OptionDefinition("help_hidden", "\u4E01", false, null, string.Empty, "hidden-description");
        hidden.isHidden = true;
        ArgumentParser.RegisterOption(hidden);
        ArgumentParser.RegisterOption(new OptionDefinition("help_shown", "\u4E02", false, new List<string> { "one" }, "d1", "shown-description"));

        string help = Printed(() => ArgumentParser.PrintHelp(false));

        Assert.Contains("shown-description", help);
        Assert.DoesNotContain("hidden-description", help);
        Assert.Contains("hidden-description", Printed(() => ArgumentParser.PrintHelp(true)));
        Assert.Contains("1.0.0.0", Printed(ArgumentParser.PrintVersion));
    }

    [Fact]
    public void CommandLineGivesFlagsValuesAndAppendedValues()
    {
        NameValueCollection values = ArgumentParser.ToCollection(new[] { Flag + "Switch", Value + "Name", "text", Appended + "list", "a", Appended + "list", "b", StringTable.Get(779182890) + "-Kept", "case" });

        Assert.Equal(FlagValue, values["Switch"]);
        Assert.Equal("text", values["name"]);
        Assert.Equal("a" + StringTable.Get(779180751) + "b", values["list"]);
        Assert.Equal("case", values["Kept"]);
        Assert.Equal(4, values.Count);
        Assert.Equal(FlagValue, ArgumentParser.ToCollection(new[] { StringTable.Get(779164761) + "x", Flag + "Switch", StringTable.Get(779164761) + "y" })["Switch"]);
    }

    [Fact]
    public void SetEntryReplacesAndAppendEntryJoins()
    {
        NameValueCollection values = new NameValueCollection();
        ArgumentParser.SetEntry(values, "k", "1");
        ArgumentParser.SetEntry(values, "k", "2");
        ArgumentParser.AppendEntry(values, string.Empty, "j", "1");
        ArgumentParser.AppendEntry(values, string.Empty, "j", "2");

        Assert.Equal("2", values["k"]);
        Assert.Equal("1" + StringTable.Get(779180751) + "2", values["j"]);
    }

    [Fact]
    public void CreateKeepsShortNamesAsGiven()
    {
        ArgumentParser.RegisterOption(new OptionDefinition("create_long", "\u4E03", false, null, string.Empty, "d"));

        ArgumentSet created = ArgumentParser.Create(new[] { Value + "\u4E03", "given" });

        Assert.Equal("given", created.GetTextOr("\u4E03", "none"));
        Assert.Equal("none", created.GetTextOr("create_long", "none"));
        Assert.Equal("none", ArgumentParser.CreateEmpty().GetTextOr("\u4E03", "none"));
    }

    [Fact]
    public void TryParseEndsOnHelpVersionOrHandlerInOrderAndChecksOptions()
    {
        string help = StringTable.Get(779165249);
        string hiddenHelp = StringTable.Get(779165034);
        string version = StringTable.Get(779165224);
        string handlerOption = StringTable.Get(779164999);
        string handled = null;
        ArgumentSet set;
        ArgumentParser.SetValueHandler(value => handled = value);
        ArgumentParser.RegisterOption(new OptionDefinition("parse_mode", "\u4E04", false, new List<string> { "one", "two" }, string.Empty, "parse-mode-description"));

        string helpFirst = Printed(() => Assert.False(ArgumentParser.TryParse(new[] { Flag + version, Flag + help }, out set), "help"));
        string hiddenHelpPrinted = Printed(() => Assert.False(ArgumentParser.TryParse(new[] { Flag + hiddenHelp, Flag + version }, out set), "hidden help"));
        string versionFirst = Printed(() => Assert.False(ArgumentParser.TryParse(new[] { Value + handlerOption, "handled", Flag + version }, out set), "version"));
        Assert.False(ArgumentParser.TryParse(new[] { Value + handlerOption, "handled" }, out set), "handler");

        Assert.Contains("parse-mode-description", helpFirst);
        Assert.DoesNotContain("1.0.0.0", helpFirst);
        Assert.Contains("parse-mode-description", hiddenHelpPrinted);
        Assert.DoesNotContain("1.0.0.0", hiddenHelpPrinted);
        Assert.Contains("1.0.0.0", versionFirst);
        Assert.Equal("handled", handled);
        Assert.Throws<ArgumentException>(() => ArgumentParser.TryParse(new[] { Value + "\u4E04", "three" }, out set));
        Assert.True(ArgumentParser.TryParse(new[] { Value + "\u4E04", "two" }, out set));
        Assert.Equal("two", set.GetTextOr("parse_mode", string.Empty));

        AppDomain domain = AppDomain.CreateDomain("required", null, AppDomain.CurrentDomain.SetupInformation);
        domain.DoCallBack(ParseWithARequiredOption);
        Assert.Equal("refused given", domain.GetData("parsed"));
        AppDomain.Unload(domain);
    }

    /// <summary>
    /// Registers a required option in a domain of its own, so that the other tests' TryParse calls
    /// do not need it.
    /// </summary>
    private static void ParseWithARequiredOption()
    {
        ArgumentSet set;
        ArgumentParser.RegisterOption(new OptionDefinition("parse_needed", "\u4E05", true, null, string.Empty, "d"));
        string parsed = "accepted";
        try
        {
            ArgumentParser.TryParse(new string[0], out set);
        }
        catch (ArgumentException)
        {
            parsed = "refused";
        }
        ArgumentParser.TryParse(new[] { Value + "parse_needed", "given" }, out set);
        AppDomain.CurrentDomain.SetData("parsed", parsed + " " + set.GetValueOr("parse_needed", null));
    }
}
