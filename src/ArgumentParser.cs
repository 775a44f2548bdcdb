/*
 * Turns command-line arguments into name/value pairs, wraps them in an ArgumentSet and checks them
 * against a static list of registered options. The static constructor builds two regexes and
 * registers two options before any caller can register more. ToCollection feeds the arguments to
 * BuildCollection, which reads them by their prefixes; Create, CreateFor and CreateEmpty load the
 * result into a new ArgumentSet. TryParseFor also renames alias keys to canonical names, reads the
 * merged values back from the set, and returns false after printing help or the version or calling
 * the handler. Otherwise it throws ArgumentException for a missing required value or a value that
 * is not allowed. ParseEntries is a separate regex-based parser that ToCollection does not use.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Text.RegularExpressions;

/// <summary>
/// Turns command-line arguments into an ArgumentSet and checks them against the registered options.
/// </summary>
public sealed class ArgumentParser
{
    #region Member Vars
    /// <summary>
    /// Shared by every call and kept in registration order, which is the order help is printed and
    /// the order the required and allowed checks run.
    /// </summary>
    private static List<OptionDefinition> options;
    /// <summary>
    /// Holds the alias of each entry in options; it is used only to reject a duplicate alias.
    /// </summary>
    private static List<string> shortNames;
    /// <summary>
    /// Stays null until SetValueHandler is called, and TryParseFor skips the handler step while it
    /// is null.
    /// </summary>
    private static ValueHandler valueHandler;
    private static Regex optionPattern;
    private static Regex altOptionPattern;
    #endregion

    #region Constructors/Destructors

    static ArgumentParser()
    {
        options = new List<OptionDefinition>();
        shortNames = new List<string>();
        valueHandler = null;
        // Both patterns are built once here and are read only by ParseEntries.
        optionPattern = new Regex(StringTable.Get(779165595));
        altOptionPattern = new Regex(StringTable.Get(779165303));
        // These two options take their aliases first, so a later RegisterOption with either alias
        // throws.
        RegisterOption(new OptionDefinition(StringTable.Get(779165249), StringTable.Get(779165270), false, null, string.Empty, StringTable.Get(779165278)));
        RegisterOption(new OptionDefinition(StringTable.Get(779165224), StringTable.Get(779165242), false, null, string.Empty, StringTable.Get(779165186)));
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Builds an argument set from the command line.
    /// </summary>
    public static ArgumentSet Create(string[] args)
    {
        ArgumentSet set = new ArgumentSet();
        // Keys stay as they were typed; only TryParseFor maps aliases to canonical names.
        NameValueCollection values = ToCollection(args);
        set.LoadCollection(values);
        return set;
    }

    /// <summary>
    /// Builds an argument set from the command line, using the given configuration file.
    /// </summary>
    public static ArgumentSet CreateFor(string configFilePath, string[] args)
    {
        ArgumentSet set = new ArgumentSet(configFilePath);
        NameValueCollection values = ToCollection(args);
        set.LoadCollection(values);
        return set;
    }

    /// <summary>
    /// Builds an argument set without any arguments.
    /// </summary>
    public static ArgumentSet CreateEmpty()
    {
        ArgumentSet set = new ArgumentSet();
        NameValueCollection values = new NameValueCollection();
        set.LoadCollection(values);
        return set;
    }

    /// <summary>
    /// Sets the handler that receives the value of the handler option.
    /// </summary>
    public static void SetValueHandler(ValueHandler handler)
    {
        valueHandler = handler;
    }

    /// <summary>
    /// Adds an option to the set of known options.
    /// </summary>
    public static void RegisterOption(OptionDefinition option)
    {
        // An alias may have at most one character; an empty alias passes this check.
        if (option.aliasName.Length > 1)
        {
            throw new ArgumentException(StringTable.Get(779165412));
        }
        // List.Contains compares strings case-sensitively, so two aliases that differ only in case
        // are both accepted.
        if (shortNames.Contains(option.aliasName))
        {
            throw new ArgumentException(StringTable.Get(779165346) + option.aliasName + StringTable.Get(779165328));
        }
        shortNames.Add(option.aliasName);
        options.Add(option);
    }

    /// <summary>
    /// Returns the default value of a registered option, or an empty string.
    /// </summary>
    public static string FindOptionValue(string name)
    {
        foreach (OptionDefinition option in options)
        {
            // When several options share a canonical name, the first one registered wins.
            if (string.Compare(option.canonicalName, name) == 0)
            {
                return option.defaultValue;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Parses and checks the command line. Returns false if the program should not go on.
    /// </summary>
    public static bool TryParse(string[] args, out ArgumentSet set)
    {
        return TryParseFor(null, args, out set);
    }

    /// <summary>
    /// Parses and checks the command line, using the given configuration file. Returns false if the program should not go on.
    /// </summary>
    public static bool TryParseFor(string configFilePath, string[] args, out ArgumentSet set)
    {
        NameValueCollection values = ToCollection(args);
        // AllKeys is read once before the loop, so adding and removing keys inside it does not
        // disturb the iteration.
        foreach (string key in values.AllKeys)
        {
            foreach (OptionDefinition option in options)
            {
                if (string.Compare(key, option.aliasName) == 0)
                {
                    string value = values[key];
                    // Add appends to any value the canonical key already has, so the indexer then
                    // returns both values joined by a comma, for example "2,1".
                    values.Add(option.canonicalName, value);
                    values.Remove(option.aliasName);
                    break;
                }
            }
        }

        set = new ArgumentSet(configFilePath);
        set.LoadCollection(values);
        // The values are read back from the set because they can now also hold entries merged from
        // configuration files.
        values = set.GetValues();

        // Only the first of these four checks that matches takes effect, and the required and
        // allowed checks are skipped after it.
        if (values[StringTable.Get(779165249)] != null)
        {
            PrintHelp(false);
            return false;
        }
        if (values[StringTable.Get(779165034)] != null)
        {
            PrintHelp(true);
            return false;
        }
        if (values[StringTable.Get(779165224)] != null)
        {
            PrintVersion();
            return false;
        }
        if (values[StringTable.Get(779164999)] != null && valueHandler != null)
        {
            valueHandler(values[StringTable.Get(779164999)]);
            return false;
        }

        // Throws on the first missing required option in registration order, before any later
        // option's allowed values are checked.
        foreach (OptionDefinition option in options)
        {
            if (option.isRequired && values[option.canonicalName] == null)
            {
                throw new ArgumentException(StringTable.Get(779165004) + option.canonicalName + StringTable.Get(779164962));
            }
            string given = string.Empty;
            if (option.allowedValues != null)
            {
                if (values[option.canonicalName] != null)
                {
                    given = values[option.canonicalName];
                }
                // A missing or empty value passes this check; only a non-empty value that is not
                // in the list throws.
                if (!string.IsNullOrEmpty(given) && !option.allowedValues.Contains(given))
                {
                    throw new ArgumentException(StringTable.Get(779164976) + option.canonicalName + StringTable.Get(779164951));
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Prints the program version.
    /// </summary>
    public static void PrintVersion()
    {
        Console.WriteLine(StringTable.Get(779164958) + Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
    }

    /// <summary>
    /// Prints the usage of all options; hidden ones only when asked for.
    /// </summary>
    public static void PrintHelp(bool showHidden)
    {
        Console.WriteLine(StringTable.Get(779165157));
        foreach (OptionDefinition option in options)
        {
            if (showHidden || !option.isHidden)
            {
                Console.Write(StringTable.Get(779165161), option.canonicalName, option.aliasName);
                if (option.allowedValues != null)
                {
                    // count controls what is written around the values: an opener before the first
                    // value, then a separator after each value except the last, which gets a
                    // closer. For values a, b, c the output is opener a sep b sep c closer; an
                    // empty list writes nothing.
                    int count = 0;
                    foreach (string value in option.allowedValues)
                    {
                        if (count == 0)
                        {
                            Console.Write(StringTable.Get(779165124));
                        }
                        Console.Write(StringTable.Get(779165132), value);
                        count++;
                        if (count == option.allowedValues.Count)
                        {
                            Console.Write(StringTable.Get(779165136));
                        }
                        else
                        {
                            Console.Write(StringTable.Get(779165144));
                        }
                    }
                }
                if (option.isRequired)
                {
                    // Ends the current line so that the required marker appears on a line of its
                    // own.
                    Console.WriteLine(string.Empty);
                    Console.Write(StringTable.Get(779165088));
                }
                Console.WriteLine(string.Empty);
                Console.WriteLine(StringTable.Get(779165062) + option.description);
                // The default line is printed only when the default is non-empty.
                if (!string.IsNullOrEmpty(option.defaultValue))
                {
                    Console.WriteLine(StringTable.Get(779165070), option.defaultValue);
                }
                Console.WriteLine(string.Empty);
            }
        }
    }

    /// <summary>
    /// Converts command-line arguments to name/value pairs.
    /// </summary>
    public static NameValueCollection ToCollection(string[] args)
    {
        List<string> list = new List<string>(args);
        return BuildCollection(list);
    }

    /// <summary>
    /// Converts arguments to name/value pairs using the option patterns.
    /// </summary>
    public static NameValueCollection ParseEntries(List<string> args)
    {
        NameValueCollection values = new NameValueCollection();
        // The primary pattern wins when both match. An argument that matches neither pattern and
        // is not taken as a value is ignored.
        for (int i = 0; i < args.Count; i++)
        {
            string key = string.Empty;
            string value = string.Empty;
            Match primary = optionPattern.Match(args[i]);
            Match secondary = altOptionPattern.Match(args[i]);
            if (primary.Success)
            {
                key = primary.Groups[StringTable.Get(779164770)].Value;
            }
            else if (secondary.Success)
            {
                key = secondary.Groups[StringTable.Get(779164770)].Value;
            }
            if (!string.IsNullOrEmpty(key))
            {
                // The next argument becomes the value only if it matches neither pattern; i++ then
                // skips it. So if args[0] matches and args[1] does not, args[0] gets args[1] as
                // its value; otherwise it gets an empty value.
                if (i + 1 < args.Count)
                {
                    primary = optionPattern.Match(args[i + 1]);
                    secondary = altOptionPattern.Match(args[i + 1]);
                    if (!primary.Success && !secondary.Success)
                    {
                        value = args[i + 1];
                        i++;
                    }
                }
                // Add keeps earlier values, so a repeated key collects all of its values, joined
                // by commas.
                values.Add(key, value);
            }
        }
        return values;
    }

    /// <summary>
    /// Sets a value, replacing an existing one.
    /// </summary>
    public static void SetEntry(NameValueCollection values, string key, string value)
    {
        // The indexer returns null both for a missing key and for a stored null value, and in both
        // cases Add is used.
        if (values[key] != null)
        {
            values[key] = value;
            return;
        }
        values.Add(key, value);
    }

    /// <summary>
    /// Appends a value to an existing one, or adds it.
    /// </summary>
    public static void AppendEntry(NameValueCollection values, string argument, string key, string value)
    {
        if (values[key] != null)
        {
            // Joins the old and new values with a separator string instead of replacing the old
            // value.
            values[key] = values[key] + StringTable.Get(779180751) + value;
            return;
        }
        values.Add(key, value);
    }

    /// <summary>
    /// Converts arguments to name/value pairs by their prefixes.
    /// </summary>
    public static NameValueCollection BuildCollection(List<string> args)
    {
        NameValueCollection values = new NameValueCollection();
        // previous holds the argument before this one, so a value-taking prefix on it decides
        // where the current argument is stored.
        string previous = string.Empty;
        string current = string.Empty;
        foreach (string arg in args)
        {
            current = arg;
            // A null argument becomes empty so the StartsWith calls below cannot fail on it.
            if (current == null)
            {
                current = string.Empty;
            }
            if (current == StringTable.Get(779164776))
            {
                current = StringTable.Get(779164799);
            }
            if (current == StringTable.Get(779164738))
            {
                current = StringTable.Get(779164745);
            }

            if (current.StartsWith(StringTable.Get(779164799)) || current.StartsWith(StringTable.Get(779164745)))
            {
                // Stores a fixed value under the text after the first two characters, keeping its
                // case. Clearing current and previous keeps this argument from being taken as any
                // option's value and from acting as a value-taking option itself.
                SetEntry(values, current.Substring(2), StringTable.Get(779175223));
                current = string.Empty;
                previous = string.Empty;
            }
            else if (current.StartsWith(StringTable.Get(779164761)))
            {
                // This adds the flag value to the key named by the previous argument after its
                // first four characters, lowercased; with no such argument before it, nothing.
                if (previous.Length >= 4)
                {
                    AppendEntry(values, previous, previous.Substring(4).ToLower(), StringTable.Get(779175223));
                }
                previous = string.Empty;
            }
            else if (current.StartsWith(StringTable.Get(779164718)))
            {
                // Reads the key from arg rather than current, after its first three characters.
                SetEntry(values, arg.Substring(3), StringTable.Get(779175223));
                current = string.Empty;
                previous = string.Empty;
            }

            // Only the first matching prefix in this order is used, so a previous argument that
            // matches several prefixes is stored once. A previous value cleared by a flag branch
            // matches none of them.
            if (previous.StartsWith(StringTable.Get(779164724)))
            {
                // Unlike the branches below, this one appends to an existing value and stores the
                // raw arg.
                AppendEntry(values, previous, previous.Substring(3).ToLower(), arg);
            }
            else if (previous.StartsWith(StringTable.Get(779164730)))
            {
                SetEntry(values, previous.Substring(2).ToLower(), current);
            }
            else if (previous.StartsWith(StringTable.Get(779182020)))
            {
                SetEntry(values, previous.Substring(1).ToLower(), current);
            }
            else if (previous.StartsWith(StringTable.Get(779182890)))
            {
                SetEntry(values, previous.Substring(2), current);
            }
            // After a flag branch current is empty, so the next argument is not read as a value.
            previous = current;
        }
        return values;
    }

    #endregion
}
