using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Xml;

/// <summary>
/// Command-line arguments merged with values read from XML configuration files and their parent files.
/// </summary>
public sealed class ArgumentSet
{
    #region Member Vars
    /// <summary>
    /// These two flags are only ever set to true. Reloading never clears them.
    /// </summary>
    private bool helpOverride;
    private bool versionOverride;
    /// <summary>
    /// args_cli holds the raw source, and args_merged is rebuilt from it and its parents on each
    /// merge. args_def maps each key to the source it came from.
    /// </summary>
    private NameValueCollection args_cli;
    private NameValueCollection args_merged;
    private NameValueCollection args_def;
    /// <summary>
    /// False forces the next read to merge again. Setters that change the merge inputs clear it.
    /// </summary>
    private bool merged;
    private string args_source = string.Empty;
    private bool overwriteExisting = true;
    private string args_path = string.Empty;
    private source_kind args_kind = source_kind.src_kind_config;
    /// <summary>
    /// This is the path of the last file loaded. Include and parent chains stop when they point
    /// back to it.
    /// </summary>
    private string configParentSect = string.Empty;
    /// <summary>
    /// Parent collections are kept in load order, nearest first. conf_list_def holds their sources
    /// at matching indexes.
    /// </summary>
    private List<NameValueCollection> conf_list = new List<NameValueCollection>(3);
    private List<NameValueCollection> conf_list_def = new List<NameValueCollection>(3);
    private XmlMapping section = new XmlMapping();

    /// <summary>
    /// Token and replacement id pairs are applied in row order, so a later token can match text
    /// inserted by an earlier replacement.
    /// </summary>
    private static readonly int[,] placeholderIds =
    {
        { 779164905, 779189392 }, { 779164924, 779189392 }, { 779164878, 779189392 },
        { 779164894, 779188326 }, { 779164834, 779188326 }, { 779164851, 779188326 },
        { 779164803, 779187363 }, { 779164822, 779187363 }, { 779164518, 779187363 },
        { 779164533, 779181751 }, { 779164487, 779171795 }, { 779164489, 779164507 },
        { 779164451, 779164507 }, { 779164469, 779165144 }, { 779164472, 779164426 },
        { 779164434, 779164645 }, { 779164653, 779189991 }, { 779164656, 779186662 },
        { 779164609, 779186669 }, { 779164628, 779164583 }, { 779164589, 779164592 },
        { 779164549, 779165124 }, { 779164553, 779165124 }, { 779164571, 779165124 },
        { 779164268, 779165124 }, { 779164287, 779165136 }, { 779164226, 779165136 },
        { 779164244, 779165136 }, { 779164248, 779165136 }, { 779164214, 779165124 },
        { 779164221, 779165136 }, { 779164164, 779165062 }, { 779164182, 779164391 },
        { 779164399, 779164402 }, { 779164410, 779164364 }, { 779164372, 779164326 }
    };

    #endregion

    #region Constructors/Destructors

    /// <summary>
    /// Constructor.
    /// </summary>
    public ArgumentSet()
    {
    }

    /// <summary>
    /// Constructor. Loads the default configuration file if asked to.
    /// </summary>
    public ArgumentSet(bool autoDetectDefault)
    {
        // An empty path makes LoadFile fall back to args_source, then to the default configuration
        // file.
        if (autoDetectDefault)
        {
            this.LoadPath(string.Empty);
        }
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    public ArgumentSet(string configFilePath)
    {
        this.args_source = configFilePath;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Filename for configuration parameters.
    /// </summary>
    public string GetDefaultPath()
    {
        return this.args_source;
    }

    /// <summary>
    /// Filename for configuration parameters.
    /// </summary>
    public void SetDefaultPath(string value)
    {
        this.args_source = value;
    }

    /// <summary>
    /// True if values already present are kept when parent configurations are merged.
    /// </summary>
    public bool GetOverwriteExisting()
    {
        return this.overwriteExisting;
    }

    /// <summary>
    /// True if values already present are kept when parent configurations are merged.
    /// </summary>
    public void SetOverwriteExisting(bool value)
    {
        // merged is cleared only on a real change, which avoids a needless re-merge.
        if (value != this.overwriteExisting)
        {
            this.overwriteExisting = value;
            this.merged = false;
        }
    }

    /// <summary>
    /// Configuration section options.
    /// </summary>
    public XmlMapping GetMapping()
    {
        return this.section;
    }

    /// <summary>
    /// Configuration section options.
    /// </summary>
    public void SetMapping(XmlMapping value)
    {
        this.section = value;
        this.merged = false;
    }

    /// <summary>
    /// Merged argument values.
    /// </summary>
    public NameValueCollection GetValues()
    {
        // This returns a copy, so changes to it do not reach this set.
        NameValueCollection nvc = new NameValueCollection();
        if (this.args_merged != null)
        {
            nvc.Add(this.args_merged);
        }
        return nvc;
    }

    /// <summary>
    /// Source of each merged argument value.
    /// </summary>
    public NameValueCollection GetRawValues()
    {
        NameValueCollection nvc = new NameValueCollection();
        if (this.args_def != null)
        {
            nvc.Add(this.args_def);
        }
        return nvc;
    }

    /// <summary>
    /// True if help was requested.
    /// </summary>
    public bool HasHelpRequested()
    {
        return this.helpOverride;
    }

    /// <summary>
    /// True if the version was requested.
    /// </summary>
    public bool HasVersionRequested()
    {
        return this.versionOverride;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Loads arguments from a collection and merges them with configuration.
    /// </summary>
    public void LoadFromCollection(NameValueCollection args, XmlMapping mapping, bool keepExisting)
    {
        // The collection is kept by reference, so later changes to args show up on the next merge.
        this.overwriteExisting = keepExisting;
        this.section = mapping;
        this.args_kind = source_kind.src_kind_cliargs;
        this.args_cli = args;
        this.args_def = new NameValueCollection();
        foreach (string key in args.AllKeys)
        {
            if (key == StringTable.Get(779165249))
            {
                this.helpOverride = true;
            }
            if (key == StringTable.Get(779165224))
            {
                this.versionOverride = true;
            }
            // Every command-line key is recorded with the same fixed source label, which
            // MergeSources also uses as the parent marker.
            this.args_def.Add(key, StringTable.Get(779164899));
        }
        this.MergeSources();
    }

    /// <summary>
    /// Loads arguments from a collection and merges them with configuration.
    /// </summary>
    public void LoadFromCollectionWithFlag(NameValueCollection args, bool keepExisting)
    {
        this.LoadFromCollection(args, this.section, keepExisting);
    }

    /// <summary>
    /// Loads arguments from a collection and merges them with configuration.
    /// </summary>
    public void LoadFromCollectionWithMapping(NameValueCollection args, XmlMapping mapping)
    {
        this.LoadFromCollection(args, mapping, this.overwriteExisting);
    }

    /// <summary>
    /// Loads arguments from a collection and merges them with configuration.
    /// </summary>
    public void LoadCollection(NameValueCollection args)
    {
        this.LoadFromCollection(args, this.section, this.overwriteExisting);
    }

    /// <summary>
    /// Loads arguments from a configuration file.
    /// </summary>
    public void LoadFile(string path, XmlMapping mapping, bool keepExisting)
    {
        this.overwriteExisting = keepExisting;
        this.section = mapping;
        this.args_path = path;
        this.args_kind = source_kind.src_kind_config;
        // A missing file gives a null collection, and MergeSources then leaves args_merged null.
        this.args_cli = this.MergeFileConfig(mapping, path, out this.args_def);
        this.MergeSources();
    }

    /// <summary>
    /// Loads arguments from a configuration file.
    /// </summary>
    public void LoadFileWithFlag(string path, bool keepExisting)
    {
        this.LoadFile(path, this.section, keepExisting);
    }

    /// <summary>
    /// Loads arguments from a configuration file.
    /// </summary>
    public void LoadFileWithMapping(string path, XmlMapping mapping)
    {
        this.LoadFile(path, mapping, this.overwriteExisting);
    }

    /// <summary>
    /// Loads arguments from a configuration file.
    /// </summary>
    public void LoadPath(string path)
    {
        this.LoadFile(path, this.section, this.overwriteExisting);
    }

    /// <summary>
    /// True if the argument has a value.
    /// </summary>
    public bool HasValue(string key)
    {
        return this.ContainsKey(key);
    }

    /// <summary>
    /// True if the argument has a value.
    /// </summary>
    public bool ContainsKey(string key)
    {
        // Only an unmerged set reloads here. A set loaded from a file rereads that file from disk.
        if (!this.merged)
        {
            this.EnsureLoaded();
        }
        if (this.args_merged != null && this.args_merged[key] != null)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces placeholder tokens and folder names in a value.
    /// </summary>
    public string ExpandPlaceholders(string str)
    {
        // Table pairs are replaced first, then folder tokens. This order decides which token sees
        // which replaced text.
        for (int i = 0; i < placeholderIds.GetLength(0); i++)
        {
            str = str.Replace(StringTable.Get(placeholderIds[i, 0]), StringTable.Get(placeholderIds[i, 1]));
        }

        // A failure in this block leaves the rest of its tokens unreplaced, but the
        // application-data step below still runs.
        try
        {
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string commonFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            str = str.Replace(StringTable.Get(779164334), commonFiles);
            str = str.Replace(StringTable.Get(779164291), commonFiles);
            str = str.Replace(StringTable.Get(779164312), commonData);
            str = str.Replace(StringTable.Get(779164020), commonData);
            str = str.Replace(StringTable.Get(779163968), programFiles);
            str = str.Replace(StringTable.Get(779163995), programFiles);

            if (str.IndexOf(StringTable.Get(779163958)) >= 0)
            {
                // The token stays in place when the key has no value. The value is used as given,
                // without expansion.
                string value = this.GetValueOr(StringTable.Get(779187641), string.Empty);
                if (value.Length > 0)
                {
                    str = str.Replace(StringTable.Get(779163958), value);
                }
            }

            if (str.IndexOf(StringTable.Get(779163906)) >= 0)
            {
                string exeDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                exeDir = Path.Combine(string.Empty, exeDir);
                if (exeDir.Length > 0)
                {
                    str = str.Replace(StringTable.Get(779163906), exeDir);
                }
            }

            // The root comes from the first key, then the second key, then the current directory.
            // The whole result is then normalized to the host slash.
            if (str.IndexOf(StringTable.Get(779163923)) >= 0)
            {
                string root = this.GetTextOr(StringTable.Get(779187261), string.Empty);
                if (root.Length == 0)
                {
                    root = this.GetTextOr(StringTable.Get(779187203), string.Empty);
                }
                root = EnvironmentInfo.NormalizeSlashes(root);
                if (root.Length == 0)
                {
                    root = Directory.GetCurrentDirectory();
                }
                if (root.Length > 0)
                {
                    str = str.Replace(StringTable.Get(779163923), root);
                    str = EnvironmentInfo.NormalizeSlashes(str);
                }
            }
        }
        catch (Exception)
        {
        }

        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            str = str.Replace(StringTable.Get(779164135), appData);
        }
        catch (Exception)
        {
        }

        return str;
    }

    /// <summary>
    /// Set an argument.
    /// </summary>
    public bool SetText(string key, string value)
    {
        return SetValueChecked(key, value);
    }

    /// <summary>
    /// Set an argument.
    /// </summary>
    public bool SetValueChecked(string key, string value)
    {
        // This returns false before any load. Values set here live only in args_merged and have no
        // recorded source, so a re-merge after SetMapping or SetOverwriteExisting drops them.
        if (this.args_merged != null)
        {
            // The help and version flags are set only when the value, lowercased, equals the fixed
            // flag value.
            if (key == StringTable.Get(779165249) && value.ToLower() == StringTable.Get(779175223)) { this.helpOverride = true; }
            if (key == StringTable.Get(779165224) && value.ToLower() == StringTable.Get(779175223)) { this.versionOverride = true; }

            if (!HasValue(key))
            {
                this.args_merged.Add(key, value);
            }
            else
            {
                this.args_merged[key] = value;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Get an argument's value as it was given.
    /// </summary>
    public string GetValueOr(string key, string defaultValue)
    {
        return ReadValueOr(key, defaultValue);
    }

    /// <summary>
    /// Get an argument's value as it was given.
    /// </summary>
    public string ReadValueOr(string key, string defaultValue)
    {
        if (ContainsKey(key) && this.args_merged != null)
        {
            return this.args_merged[key];
        }

        return defaultValue;
    }

    /// <summary>
    /// Get an argument's value with placeholders replaced.
    /// </summary>
    public string GetTextOr(string key, string defaultValue)
    {
        return ResolveText(key, defaultValue);
    }

    /// <summary>
    /// Get an argument's value with placeholders replaced.
    /// </summary>
    public string ResolveText(string key, string defaultValue)
    {
        string val;
        string delim = key;

        if (!merged)
        {
            this.EnsureLoaded();
        }

        // Alternative names (e.g. args1|args2): the first one that has a value is used.
        if (delim.IndexOf(StringTable.Get(779165144)) >= 0)
        {
            // If no name has a value, the whole key, separators included, is used as the lookup
            // name.
            bool found = false;
            string[] names = delim.Split('|');
            for (int i = 0; i < names.Length && !found; i++)
            {
                if (HasValue(names[i]))
                {
                    found = true;
                    delim = names[i];
                }
            }
        }

        val = defaultValue;
        if (args_merged != null)
        {
            string arg = args_merged[delim];
            if (arg != null)
            {
                val = arg;
            }
        }
        // The value, or else the default, passes through expansion once.
        val = ExpandPlaceholders(val);
        // A value with this prefix is replaced by the contents of the file named after its first
        // two characters. Read errors propagate.
        if (val.IndexOf(StringTable.Get(779164151)) == 0)
        {
            val = File.ReadAllText(val.Substring(2));
        }

        return (val);
    }

    /// <summary>
    /// Get an argument's value, or null if it has none.
    /// </summary>
    public string GetTextOrNull(string key)
    {
        if (!HasValue(key))
            return null;

        return GetTextOr(key, String.Empty);
    }

    /// <summary>
    /// Get all argument names.
    /// </summary>
    public List<string> ListKeys()
    {
        List<string> list = new List<string>();
        // A prior load is required. This does not trigger one, and args_merged is null until then.
        foreach (string key in this.args_merged)
        {
            list.Add(key);
        }
        return list;
    }

    /// <summary>
    /// Get an argument's boolean value.
    /// </summary>
    public bool GetBoolFlag(string key, bool defaultValue)
    {
        return ReadBool(key, defaultValue);
    }

    /// <summary>
    /// Get an argument's boolean value.
    /// </summary>
    public bool ReadBool(string key, bool defaultValue)
    {
        bool val = defaultValue;
        // A missing key resolves to the default's own text. Unparsable text also returns
        // defaultValue.
        string str = ResolveText(key, defaultValue.ToString());

        if (ValueParser.TryParseBool(str, out val))
        {
            return val;
        }

        return defaultValue;
    }

    /// <summary>
    /// Returns trueValStr if the argument is true, falseValStr otherwise.
    /// </summary>
    public string ChooseText(string key, string falseValStr, string trueValStr)
    {
        if (ReadBool(key, false))
            return trueValStr;

        return falseValStr;
    }

    /// <summary>
    /// Get an argument's int value.
    /// </summary>
    public int GetInt(string key, int defaultValue)
    {
        return ReadInt(key, defaultValue);
    }

    /// <summary>
    /// Get an argument's int value.
    /// </summary>
    public int ReadInt(string key, int defaultValue)
    {
        int val = defaultValue;
        string str = ResolveText(key, defaultValue.ToString());

        if (ValueParser.TryParseInt(str, out val))
        {
            return val;
        }

        return defaultValue;
    }

    /// <summary>
    /// Get the source an argument's value came from.
    /// </summary>
    public string GetRawValue(string key)
    {
        if (!this.merged)
        {
            this.EnsureLoaded();
        }
        string source = string.Empty;
        // A null args_def is caught and yields an empty string. An unknown key yields null.
        try
        {
            source = this.args_def[key];
        }
        catch (Exception)
        {
        }
        return source;
    }

    /// <summary>
    /// Loads the arguments again.
    /// </summary>
    public void EnsureLoaded()
    {
        Refresh();
    }

    /// <summary>
    /// Loads the arguments again from their source.
    /// </summary>
    public void Refresh()
    {
        // EnsureLoaded always lands here, so callers check merged first to avoid rereading.
        switch (args_kind)
        {
            case source_kind.src_kind_config:
                LoadPath(this.args_path);
                return;

            case source_kind.src_kind_cliargs:
                MergeSources();
                return;

            default:
                return;
        }
    }

    #endregion

    #region Private Methods

    private void MergeSources()
    {
        // Parents are read anew on each merge.
        this.conf_list.Clear();
        this.conf_list_def.Clear();
        // Includes are resolved first, so the flag and parent keys come from the included file.
        this.args_merged = this.ResolveIncludes(this.args_cli, ref this.args_def);
        if (this.args_merged != null)
        {
            // This may change overwriteExisting. The value in force when the loop below runs comes
            // from the last source validated, parents included.
            this.Validate(ref this.args_merged);

            // Parent configuration
            string parent = string.Empty;
            if (!string.IsNullOrEmpty(this.args_merged[StringTable.Get(779164158)]))
            {
                parent = this.args_merged[StringTable.Get(779164158)];
                // The parent key is removed so it is not exposed as a value.
                this.args_merged.Remove(StringTable.Get(779164158));
                this.LoadParents(parent);
            }
            else if (this.args_kind == source_kind.src_kind_cliargs)
            {
                // With no parent key, a command-line set loads the empty path as its parent, which
                // resolves to args_source or the default configuration file.
                this.configParentSect = StringTable.Get(779164899);
                this.LoadParents(parent);
            }

            int index = 0;
            foreach (NameValueCollection values in this.conf_list)
            {
                foreach (string key in values.AllKeys)
                {
                    // When overwriteExisting is true, the nearest value is kept; when false, each
                    // later parent replaces it. For example, k=1 here, 2 in the parent and 3 in
                    // its parent gives 1 or 3.
                    if (this.args_merged[key] != null)
                    {
                        if (!this.overwriteExisting)
                        {
                            this.args_merged.Set(key, values[key]);
                            this.args_def.Set(key, this.conf_list_def[index][key]);
                        }
                    }
                    else
                    {
                        this.args_merged.Add(key, values[key]);
                        this.args_def.Add(key, this.conf_list_def[index][key]);
                    }
                }
                index++;
            }
        }

        this.merged = true;
    }

    private static bool IsSkippedSource(string path)
    {
        bool skipped = false;
        // Paths with this prefix are not read. An include naming one discards the whole source.
        if (path.StartsWith(StringTable.Get(779185341)))
        {
            skipped = true;
        }
        return skipped;
    }

    private NameValueCollection ResolveIncludes(NameValueCollection source, ref NameValueCollection def)
    {
        NameValueCollection nvc = null;
        if (source != null)
        {
            nvc = new NameValueCollection(source);

            // Limit loop time to prevent a loop
            int level = 3;
            string path = string.Empty;
            // There are at most three hops. Each hop replaces the collection and def with the
            // included file instead of merging it.
            while (nvc != null && !string.IsNullOrEmpty(nvc[StringTable.Get(779164125)]) && level > 0)
            {
                level--;
                path = nvc[StringTable.Get(779164125)];
                // An include pointing back to the last loaded file is dropped, which ends the
                // chain.
                if (string.Compare(path, this.configParentSect) != 0)
                {
                    if (IsSkippedSource(path))
                    {
                        return null;
                    }
                    nvc = this.MergeFileConfig(this.section, path, out def);
                }
                else
                {
                    nvc.Remove(StringTable.Get(779164125));
                }
            }
        }
        return nvc;
    }

    private void LoadParents(string targetSect)
    {
        NameValueCollection nvc = new NameValueCollection();

        // Limit loop time to prevent a loop
        int level = 3;
        // At most three parents are loaded. The loop stops on a null target or one equal to the
        // last loaded path.
        while (level > 0 && (targetSect != null && string.Compare(targetSect, this.configParentSect) != 0))
        {
            level--;
            NameValueCollection def;
            if (IsSkippedSource(targetSect))
            {
                def = null;
                nvc = null;
            }
            else
            {
                nvc = this.MergeFileConfig(this.section, targetSect, out def);
            }

            if (nvc != null)
            {
                // Includes are resolved before the parent key is read, so an included file can
                // name the next parent.
                nvc = this.ResolveIncludes(nvc, ref def);

                // Take parent identifier and run another iteration/loop.
                if (nvc != null && !string.IsNullOrEmpty(nvc[StringTable.Get(779164158)]))
                {
                    targetSect = nvc[StringTable.Get(779164158)];
                    nvc.Remove(StringTable.Get(779164158));
                }
                else
                {
                    targetSect = null;
                }
                // A parent whose include was skipped or missing is discarded.
                if (nvc != null)
                {
                    Validate(ref nvc);
                    conf_list.Add(nvc);
                    this.conf_list_def.Add(def);
                }
            }
            else
            {
                targetSect = null;
            }
        }
    }

    private void Validate(ref NameValueCollection nvc)
    {
        bool val = overwriteExisting;

        try
        {
            // Convert.ToBoolean accepts only true or false text, case-insensitively. On any
            // failure the key stays and the flag is unchanged.
            if (!string.IsNullOrEmpty(nvc[StringTable.Get(779164080)]))
            {
                // Convert to bool
                val = Convert.ToBoolean(nvc[StringTable.Get(779164080)]);

                if (val != overwriteExisting)
                {
                    overwriteExisting = val;
                }

                nvc.Remove(StringTable.Get(779164080));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Read configuration file.
    /// </summary>
    /// <param name="sect">Configuration section.</param>
    /// <param name="path">Configuration file; the default file if empty.</param>
    /// <param name="def">Source of each value read.</param>
    private NameValueCollection MergeFileConfig(XmlMapping sect, string path, out NameValueCollection def)
    {
        NameValueCollection nvc = null;
        def = null;
        // The path is recorded before the fallbacks below, so it is the path asked for, not
        // args_source. The recursive default call records the default path.
        this.configParentSect = path;

        bool Empty = string.IsNullOrEmpty(path);
        if (Empty && !string.IsNullOrEmpty(this.args_source))
        {
            Empty = false;
            path = this.args_source;
        }

        if (Empty)
        {
            nvc = MergeFileConfig(sect, EnvironmentInfo.GetConfigFilePath(), out def);
        }
        else
        {
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // A null resolver keeps XmlDocument from fetching external resources such as DTDs.
                xmldoc.XmlResolver = null;
                // A missing file returns null without an exception.
                if (File.Exists(path))
                {
                    xmldoc.Load(path);
                    nvc = parseXMLDoc(xmldoc, sect);
                    def = new NameValueCollection();
                    foreach (string key in nvc.AllKeys)
                    {
                        // Every key is attributed to this file, including keys inherited from its
                        // parent document.
                        def.Add(key, path);
                    }
                }
            }
            catch (Exception)
            {
                nvc = null;
                def = null;
            }
        }

        return (nvc);
    }

    /// <param name="chain">The documents read before this one in its parent chain, one per line.</param>
    private static NameValueCollection parseXMLDoc(XmlDocument xmldoc, XmlMapping sect, string chain = "")
    {
        NameValueCollection ret = new NameValueCollection();
        try
        {
            XmlNode section = xmldoc.SelectSingleNode(StringTable.Get(779171788) + sect.elementName);
            // The parent attribute is removed first so it is not copied as a value with the other
            // section attributes.
            XmlAttribute attrib = (XmlAttribute)section.Attributes.RemoveNamedItem(StringTable.Get(779175708));
            NameValueCollection parent_nvc = null;
            XmlDocument parent_xmldoc;
            String parent_filename;

            // Get any parent documents
            if (attrib != null && attrib.Value != null && attrib.Value.Length != 0)
            {
                parent_filename = attrib.Value;

                parent_xmldoc = new XmlDocument();
                parent_xmldoc.XmlResolver = null;
                try
                {
                    // If loading the parent fails, the message is printed and this file is read
                    // without its parent.
                    parent_xmldoc.Load(parent_filename);
                    // A parent already in the chain is not read again, which ends a cycle.
                    chain += xmldoc.BaseURI + "\n";
                    if (chain.IndexOf(parent_xmldoc.BaseURI + "\n") < 0)
                    {
                        parent_nvc = parseXMLDoc(parent_xmldoc, sect, chain);
                    }
                    if (parent_nvc != null)
                    {
                        // Parent values go in first. A key repeated below keeps both values,
                        // comma-separated, with the parent's value first.
                        ret.Add(parent_nvc);
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.Message);
                }
            }

            // find app specific parms.
            XmlNodeList childs = xmldoc.GetElementsByTagName(sect.elementName);
            // GetElementsByTagName finds every element of this name in the document, not only the
            // selected section.
            foreach (XmlNode item in childs)
            {
                foreach (XmlNode parms in item.ChildNodes)
                {
                    // Text and comment nodes have null Attributes and are skipped. An element
                    // missing either attribute makes the whole read return null.
                    if (parms.Attributes != null)
                    {
                        ret.Add(parms.Attributes[sect.keyAttribute].Value, parms.Attributes[sect.valueAttribute].Value);
                    }
                }
            }

            // overwrite any existing values
            XmlAttributeCollection attribs = section.Attributes;
            // The remaining section attributes are added last.
            foreach (XmlAttribute attr in attribs)
            {
                ret.Add(attr.Name, attr.Value);
            }
        }
        catch (Exception)
        {
            // A missing section element also ends here with null.
            ret = null;
        }

        return ret;
    }

    #endregion

    #region Static Methods

    public static ushort ParseUShort(string str, ushort defaultVal)
    {
        ushort val = defaultVal;

        try
        {
            // Non-numeric or out-of-range text keeps defaultVal.
            val = Convert.ToUInt16(str);
        }
        catch (Exception) { }

        return val;
    }

    /// <summary>
    /// True if the dictionary holds the key.
    /// </summary>
    /// <param name="args">Dictionary.</param>
    /// <param name="key">Arg key.</param>
    public static bool TryGetKey(Dictionary<string, string> args, string key)
    {
        string outValue;
        return args.TryGetValue(key, out outValue);
    }

    /// <summary>
    /// Get an argument's value.
    /// </summary>
    /// <param name="args">Dictionary.</param>
    /// <param name="key">Arg key.</param>
    /// <param name="defaultValue">Default return value.</param>
    public static string GetStringOr(Dictionary<string, string> args, string key, string defaultValue)
    {
        string value;
        bool bRet = args.TryGetValue(key, out value);

        if (!bRet)
            return defaultValue;

        return value;
    }

    /// <summary>
    /// Get an argument's value.
    /// </summary>
    /// <param name="args">Dictionary.</param>
    /// <param name="key">Arg key.</param>
    /// <param name="defaultValue">Default return value.</param>
    public static bool GetBoolOr(Dictionary<string, string> args, string key, bool defaultValue)
    {
        string outValue;
        bool bRet = args.TryGetValue(key, out outValue);

        if (bRet)
            return ValueParser.ParseBool(outValue);

        return defaultValue;
    }

    /// <summary>
    /// Get an argument's value.
    /// </summary>
    /// <param name="args">Dictionary.</param>
    /// <param name="key">Arg key.</param>
    /// <param name="defaultValue">Default return value.</param>
    public static int GetIntFromMap(Dictionary<string, string> args, string key, int defaultValue)
    {
        int val = defaultValue;
        string outValue;
        bool bRet = args.TryGetValue(key, out outValue);

        if (bRet)
            ValueParser.TryParseInt(outValue.Trim(), out val);

        return val;
    }

    /// <summary>
    /// Get an argument's value; throws if it is missing.
    /// </summary>
    /// <param name="args">Dictionary.</param>
    /// <param name="key">Arg key.</param>
    public static string GetRequired(Dictionary<string, string> args, string key)
    {
        string value;
        bool bRet = args.TryGetValue(key, out value);
        if (!bRet)
        {
            // This throws a plain Exception whose message is built around the key.
            throw new Exception(StringTable.Get(779164056) + key + StringTable.Get(779181860));
        }
        return value;
    }

    #endregion

    #region Config Classes

    /// <summary>
    /// Element and attribute names used to read values from a configuration file.
    /// </summary>
    public sealed class XmlMapping
    {
        public string elementName;
        public string keyAttribute;
        public string valueAttribute;

        /// <summary>
        /// Standard section information.
        /// </summary>
        public XmlMapping()
        {
            // keyAttribute uses the same table entry as the named group in the option patterns.
            elementName = StringTable.Get(779164673);
            keyAttribute = StringTable.Get(779164770);
            valueAttribute = StringTable.Get(779164703);
        }

        /// <summary>
        /// Provide non-standard section information.
        /// </summary>
        public XmlMapping(string section, string key, string value)
        {
            elementName = section;
            keyAttribute = key;
            valueAttribute = value;
        }

        public XmlMapping(string section)
        {
            elementName = section;
            keyAttribute = StringTable.Get(779164770);
            valueAttribute = StringTable.Get(779164703);
        }
    }

    #endregion

    /// <summary>
    /// This decides what Refresh reloads: the file from disk or the kept argument collection.
    /// </summary>
    private enum source_kind
    {
        src_kind_cliargs,     // Argument collection.
        src_kind_config       // Configuration file.
    }
}
