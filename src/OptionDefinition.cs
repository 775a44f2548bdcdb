using System.Collections.Generic;

/// <summary>
/// Describes a command-line option.
/// </summary>
public sealed class OptionDefinition
{
    #region Constructors/Destructors

    /// <summary>
    /// Create a description of an argument for our argument parsing system.
    /// </summary>
    /// <param name="longName">Long-hand name of the argument. May be anything, but
    /// typically specified as POSIX long argument name (e.g. help)</param>
    /// <param name="shortName">Quick name of the argument. A single character</param>
    /// <param name="required">Whether this argument is required to be specified on the command line</param>
    /// <param name="validValues">A List of valid strings the user can specify as the value of this argument.
    /// Null is used to specify the user can specify anything.
    /// </param>
    /// <param name="defaultValue">Default value shown in the help</param>
    /// <param name="description">Description shown in the help</param>
    public OptionDefinition(string longName, string shortName, bool required, List<string> validValues, string defaultValue, string description)
    {
        // isHidden has no constructor parameter, so it stays false unless the field is set.
        this.canonicalName = longName;
        // RegisterOption rejects an alias longer than one character or one already in use.
        this.aliasName = shortName;
        this.isRequired = required;
        // This is shown in help and returned by FindOptionValue. Parsing does not apply it to
        // missing values.
        this.defaultValue = defaultValue;
        this.description = description;
        // Null allows any value. An empty given value is never checked against the list.
        this.allowedValues = validValues;
    }

    #endregion

    #region Public Fields

    /// <summary>
    /// The long name of a command line argument.
    /// </summary>
    public string canonicalName;
    /// <summary>
    /// The single character version of the argument
    /// </summary>
    public string aliasName;
    /// <summary>
    /// The default value displayed for this argument
    /// </summary>
    public string defaultValue;
    /// <summary>
    /// True if this argument is absolutely required for the command line client to continue execution,
    /// false otherwise
    /// </summary>
    public bool isRequired;
    /// <summary>
    /// The text shown to the user describing how to use this argument
    /// </summary>
    public string description;
    /// <summary>
    /// The set of strings accepted as values for this argument. If null, then any string is accepted.
    /// </summary>
    public List<string> allowedValues;
    /// <summary>
    /// Flag indicating whether argument should not appear in normal help/usage screens. false by default.
    /// </summary>
    public bool isHidden;

    #endregion
}
