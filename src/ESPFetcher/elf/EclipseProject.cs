/*
 * Reads an Eclipse CDT project's .project and .cproject XML files and turns them into build
 * configurations, toolchain option values and lists of source files. The constructor loads both
 * documents and builds one ConfigurationInfo per cconfiguration element. Each ConfigurationInfo
 * wraps its toolchain and tools as ToolBase objects, whose options are keyed by superClass. Option
 * values and linked paths pass through ResolveLocation, which expands Eclipse path macros against
 * ProjectPath and lets LocationUnresolved handlers supply a path for anything not found on disk.
 * GetSourceFiles collects source entries and exclusions from a configuration, then
 * GetLinkedSources and ExpandDirectories turn linked resources and entries into individual source
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

public class EclipseProject
{
    /// <summary>
    /// A directory counts as a project only when both the .project and .cproject files exist in it.
    /// </summary>
    public static bool IsProjectDirectory(string directory)
    {
        return File.Exists(Path.Combine(directory, ".project")) && File.Exists(Path.Combine(directory, ".cproject"));
    }

    /// <summary>
    /// Project directory; every relative location is resolved against it.
    /// </summary>
    public readonly string ProjectPath;
    /// <summary>
    /// One entry per cconfiguration element that parsed, in document order.
    /// </summary>
    public readonly ConfigurationInfo[] Configurations;
    /// <summary>
    /// Configurations other than Release builds, falling back to all configurations when every one
    /// is Release.
    /// </summary>
    public readonly ConfigurationInfo[] ValidConfigurations;

    private readonly ILogSink logSink;
    private readonly XmlDocument projectDocument;
    private readonly XmlDocument cprojectDocument;
    /// <summary>
    /// Matches parent-relative locations such as PARENT-2-PROJECT_LOC/src/main.c, optionally
    /// wrapped in a URI-encoded brace form; group 2 is the number of levels to climb and group 4
    /// the remaining path.
    /// </summary>
    private Regex parentLocationRegex = new Regex(@"(\$%7B|)PARENT-([0-9]+)-PROJECT_LOC(|\}|%7D)/(.*)");

    public string CProjectPath
    {
        get
        {
            return Path.Combine(this.ProjectPath, ".cproject");
        }
    }

    /// <summary>
    /// Loads both XML files from projectPath and parses every configuration; logSink may be null,
    /// in which case parse errors are dropped without a trace.
    /// </summary>
    public EclipseProject(string projectPath, ILogSink logSink = null)
    {
        this.ProjectPath = projectPath;
        this.logSink = logSink;
        this.projectDocument = new XmlDocument();
        this.cprojectDocument = new XmlDocument();
        // With no resolver, loading does not fetch external DTDs or entities referenced by the
        // XML.
        this.projectDocument.XmlResolver = null;
        this.cprojectDocument.XmlResolver = null;
        // Load throws if either file is missing or malformed, and the constructor lets that
        // exception escape.
        this.projectDocument.Load(Path.Combine(this.ProjectPath, ".project"));
        this.cprojectDocument.Load(this.CProjectPath);
        List<ConfigurationInfo> configurations = new List<ConfigurationInfo>();
        ConfigurationInfo configuration;
        foreach (XmlElement element in this.cprojectDocument.SelectNodes("cproject/storageModule[@moduleId='org.eclipse.cdt.core.settings']/cconfiguration").OfType<XmlElement>())
        {
            // A configuration that fails to parse is reported and skipped, so one bad entry does
            // not stop the others from loading.
            try
            {
                configuration = new ConfigurationInfo(this, element);
                configurations.Add(configuration);
            }
            catch (Exception ex)
            {
                this.ReportError(ex, "failed to parse a configuration in " + this.CProjectPath);
            }
        }

        Configurations = configurations.ToArray();
        // Example: with Debug and Release configurations only Debug is valid; with only a Release
        // configuration, the fallback below makes it valid anyway.
        ValidConfigurations = ((IEnumerable<ConfigurationInfo>)Configurations).Where((System.Func<ConfigurationInfo, bool>)delegate (ConfigurationInfo candidate)
        {
            return !(candidate.Kind == BuildKind.Release);
        }).ToArray();

        if (ValidConfigurations.Length == 0)
        {
            ValidConfigurations = Configurations;
        }
    }
    internal void ReportError(Exception exception, string message)
    {
        this.logSink?.WriteError(exception, message);
    }

    public string ProjectName
    {
        get
        {
            // Null when .project has no projectDescription/name element.
            return (this.projectDocument.SelectSingleNode("projectDescription/name") as XmlElement)?.InnerText;
        }
    }
    /// <summary>
    /// Turns an Eclipse location string into a full path. It returns null when the path does not
    /// exist and flags lacks MarkerKind.Warning. MarkerKind.Error makes plain relative paths
    /// resolve under the project's Build folder. Workspace locations into other projects take an
    /// early return that yields a relative path rather than null when nothing is found.
    /// </summary>
    public string ResolveLocation(string location, MarkerKind flags)
    {
        if (location == null)
        {
            return null;
        }
        else
        {
            // Quotes around the value are stripped first so the macro prefixes below are
            // recognized.
            location = location.Trim(new char[] {
                    '"'
                });
            Match match;
            string fullPath;
            bool missing;
            // A workspace path into this same project becomes project-relative; clearing Error
            // means it is taken from the project directory, not from Build.
            if (location.StartsWith("${workspace_loc:/${ProjName}/"))
            {
                location = location.Substring("${workspace_loc:/${ProjName}/".Length).TrimEnd(new char[] {
                        '}'
                    });
                flags &= ~MarkerKind.Error;
            }
            else if (location.StartsWith("${workspace_loc:/"))
            {
                // Other workspace paths name another project; ${ProjName} is replaced by the
                // project name, or by the directory name when .project has none.
                string relativePath = location.Substring("${workspace_loc:/".Length).Replace("${ProjName}", this.ProjectName ?? Path.GetFileName(this.ProjectPath)).TrimEnd(new char[] {
                        '}'
                    });
                try
                {
                    string baseDirectory = this.ProjectPath;
                    // Searches upward from the project directory for the first ancestor that
                    // contains the path. Example: for ProjectPath /ws/proj and lib/x it tries
                    // /ws/proj/lib/x, then /ws/lib/x. The next parent, /, is shorter than two
                    // characters, so the loop stops and returns lib/x unchanged without trying the
                    // root.
                    while (true)
                    {
                        string candidate = Path.Combine(baseDirectory, relativePath);
                        if (File.Exists(candidate) || Directory.Exists(candidate))
                        {
                            return Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
                        }
                        else
                        {
                            string parentDirectory = Path.GetDirectoryName(baseDirectory);
                            if (parentDirectory == null || parentDirectory.Length < 2 || parentDirectory == baseDirectory)
                            {
                                return relativePath;
                            }
                            else
                            {
                                baseDirectory = parentDirectory;
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Errors here also fall back to the relative path, so this branch never
                    // returns null.
                    this.ReportError(ex, "failed to parse '" + location + "' in " + this.CProjectPath);
                    return relativePath;
                }
            }

            // Parent-relative locations are rewritten into .. segments. Example:
            // PARENT-2-PROJECT_LOC/src/main.c has group 2 = 2 and group 4 = src/main.c, giving
            // ../../src/main.c, which the steps below combine with ProjectPath.
            match = this.parentLocationRegex.Match(location);
            if (match.Success)
            {
                System.Collections.Generic.IEnumerable<string> parentSegments = System.Linq.Enumerable.Range(0, int.Parse(match.Groups[2].Value)).Select((Func<int, string>)
                    delegate (int index)
                    {
                        return "..";
                    });
                location = string.Join("/", parentSegments.ToArray()) + "/" + match.Groups[4].Value.TrimStart(new char[] {
                        '/'
                    });
            }

            // Order matters: ${ProjDirPath} and the empty string are handled before the Error
            // rule, so neither is redirected into Build.
            if (location.StartsWith("${ProjDirPath}/"))
            {
                fullPath = Path.GetFullPath(Path.Combine(this.ProjectPath, location.Substring("${ProjDirPath}/".Length)));
            }
            else if (location == "")
            {
                fullPath = this.ProjectPath;
            }
            else if ((flags & MarkerKind.Error) != 0)
            {
                // Example: with Error set, inc resolves to ProjectPath/Build/inc rather than
                // ProjectPath/inc.
                fullPath = Path.GetFullPath(Path.Combine(this.ProjectPath, Path.Combine("Build", location)));
            }
            else
            {
                fullPath = Path.GetFullPath(Path.Combine(this.ProjectPath, location));
            }

            // When nothing exists at the computed path, LocationUnresolved handlers get a chance
            // to supply one. A handler's ResolvedPath is accepted only if that file or directory
            // exists.
            missing = !File.Exists(fullPath) && !Directory.Exists(fullPath);
            if (missing)
            {
                LocationResolveArgs args = new LocationResolveArgs();
                args.RequestedPath = location;
                args.FullPath = fullPath;
                this.LocationUnresolved?.Invoke(this, args);
                if (args.ResolvedPath != null)
                {
                    if (File.Exists(args.ResolvedPath) || Directory.Exists(args.ResolvedPath))
                    {
                        missing = false;
                        fullPath = args.ResolvedPath;
                    }
                }
            }

            // A path that is still missing is dropped as null unless Warning asks for it to be
            // kept.
            if (missing && (flags & MarkerKind.Warning) == 0)
            {
                return null;
            }
            else
            {
                return fullPath;
            }
        }
    }

    /// <summary>
    /// Raised from ResolveLocation for each missing path; handlers answer by setting ResolvedPath
    /// on the args.
    /// </summary>
    public event EventHandler<LocationResolveArgs> LocationUnresolved;
    /// <summary>
    /// True when the link's name starts with any exclusion pattern; links without a name are never
    /// excluded.
    /// </summary>
    private bool IsExcluded(XmlElement link, SourceExclusion[] exclusions)
    {
        string name = link.SelectSingleNode("name")?.InnerText;
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        foreach (SourceExclusion exclusion in exclusions)
        {
            if (exclusion.Matches(name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the source list from linked resources in .project, then adds any named source entry
    /// that no link claimed, and finally expands directories into files. An entry whose name equals
    /// a link name gets ResolvedLocation set, and that is what stops it from being added a second
    /// time in the second pass.
    /// </summary>
    private List<ResolvedSource> GetLinkedSources(SourceExclusion[] exclusions, Dictionary<string, SourceEntry> entries, LinkFilter filter)
    {
        List<ResolvedSource> result = new List<ResolvedSource>();
        foreach (XmlElement link in this.projectDocument.SelectNodes("projectDescription/linkedResources/link").OfType<XmlElement>())
        {
            string locationValue = link.SelectSingleNode("locationURI")?.InnerText;
            if (locationValue == null)
            {
                // A link with neither locationURI nor location throws, and the exception
                // propagates out of GetSourceFiles.
                locationValue = link.SelectSingleNode("location")?.InnerText ?? throw new Exception("Resource name unspecified");
            }

            string location = locationValue;
            // Links with an empty or virtual: location are skipped entirely.
            if (!(location == "") && !location.StartsWith("virtual:"))
            {
                string typeText = link.SelectSingleNode("type")?.InnerText;
                if (typeText == null)
                {
                    throw new Exception("Resource type unspecified");
                }
                else
                {
                    // int.Parse throws on a non-numeric type, which also ends the whole scan.
                    int type = int.Parse(typeText);
                    // With MarkerKind.None, a link whose target does not exist comes back null and
                    // is left out.
                    string resolvedPath = this.ResolveLocation(location, MarkerKind.None);
                    if (resolvedPath != null)
                    {
                        // The filter sees the resolved path and the link type; returning false
                        // drops the link.
                        if (filter == null || filter(resolvedPath, type))
                        {
                            if (exclusions == null || !this.IsExcluded(link, exclusions))
                            {
                                string name = link.SelectSingleNode("name")?.InnerText;
                                SourceEntry matchingEntry;
                                if (name != null && entries != null && entries.TryGetValue(name, out matchingEntry))
                                {
                                    matchingEntry.ResolvedLocation = location;
                                }

                                // The link name becomes the label; only a link without a name
                                // falls back to the file name.
                                string label = name ?? Path.GetFileName(resolvedPath);
                                ResolvedSource source = new ResolvedSource();
                                source.Path = Path.GetFullPath(resolvedPath);
                                source.Label = label;
                                result.Add(source);
                            }
                        }
                    }
                }
            }
        }

        if (entries != null)
        {
            foreach (SourceEntry entry in entries.Values)
            {
                // Entries not matched by a link are resolved directly from their name. They keep a
                // reference to the entry so its excluding patterns can be applied during
                // expansion.
                if (entry.ResolvedLocation == null)
                {
                    string entryPath = this.ResolveLocation(entry.Name, MarkerKind.None);
                    if (entryPath != null)
                    {
                        ResolvedSource source = new ResolvedSource();
                        source.Path = Path.GetFullPath(entryPath);
                        source.Label = entry.Name;
                        source.SourceEntry = entry;
                        result.Add(source);
                    }
                }
            }
        }

        return this.ExpandDirectories(result);
    }

    /// <summary>
    /// Replaces each directory source with the C, C++, assembler and header files found beneath it
    /// at any depth. File sources pass through, and paths that are neither file nor directory are
    /// dropped. Only a source carrying a SourceEntry gets exclusions, since linked resources are
    /// created without one.
    /// </summary>
    private List<ResolvedSource> ExpandDirectories(List<ResolvedSource> sources)
    {
        List<ResolvedSource> result = new List<ResolvedSource>();
        foreach (ResolvedSource source in sources)
        {
            try
            {
                if (File.Exists(source.Path))
                {
                    result.Add(source);
                }
                else if (Directory.Exists(source.Path))
                {
                    string directory = Path.GetFullPath(source.Path);
                    // Excluding patterns are directory-relative, use forward slashes and are
                    // compared ignoring case. Example: excluding test|docs\old gives {test,
                    // docs/old}, so test/a.c and docs/old/b.h are skipped. testing/a.c is kept
                    // because a prefix only matches when followed by /.
                    HashSet<string> excludedPaths = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                    string excluding = source.SourceEntry?.Excluding;
                    if (excluding != null && !string.IsNullOrEmpty(excluding))
                    {
                        foreach (string pattern in excluding.Split(new char[] {
                                '|'
                            }))
                        {
                            excludedPaths.Add(pattern.Replace('\\', '/'));
                        }
                    }

                    foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                    {
                        // ToLower makes the extension check case-insensitive, so .S and .C files
                        // are included as well.
                        string extension = Path.GetExtension(file).ToLower();
                        if (extension == ".c" || extension == ".cpp" || extension == ".cc" || extension == ".s" || extension == ".h" || extension == ".hpp")
                        {
                            // The relative path is taken after the full directory prefix and uses
                            // forward slashes so it can be compared with the patterns.
                            string relativePath = file.Substring(directory.Length).TrimStart(new char[] {
                                    '\\', '/'
                                }).Replace('\\', '/');
                            if (!excludedPaths.Contains(relativePath))
                            {
                                bool isExcluded = false;
                                foreach (string prefix in excludedPaths)
                                {
                                    if (relativePath.StartsWith(prefix + "/", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        isExcluded = true;
                                        break;
                                    }
                                }

                                if (!isExcluded)
                                {
                                    ResolvedSource expanded = new ResolvedSource();
                                    expanded.Path = file;
                                    // Labels nest under the parent source's label. Example: label
                                    // main and file util/x.c give main/util/x.c.
                                    expanded.Label = source.Label + "/" + relativePath;
                                    result.Add(expanded);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure on one source is reported and the loop moves on to the next.
                this.ReportError(ex, "failed to expand '" + source.Path + "' in " + this.CProjectPath);
            }
        }

        return result;
    }

    /// <summary>
    /// Wraps one cconfiguration element. The constructor throws when the inner cdtBuildSystem
    /// configuration node is missing, which the EclipseProject constructor reports and skips.
    /// </summary>
    public class ConfigurationInfo
    {
        public readonly BuildKind Kind;
        public readonly ToolChain2 ToolChain;
        public readonly EclipseProject Project;
        private XmlElement configurationElement;
        private XmlElement innerConfigurationElement;
        public readonly string Id;
        public readonly string Name;
        public ConfigurationInfo(EclipseProject project, XmlElement element)
        {
            this.Project = project;
            this.configurationElement = element;
            this.Id = element.GetAttribute("id");
            // A trailing dot lets an id that ends in .debug or .release match too. Example:
            // cdt.managedbuild.config.gnu.debug becomes ...gnu.debug., which contains .debug.; ids
            // with neither marker keep Kind Unknown.
            string lowerId = this.Id.ToLower() + ".";
            if (lowerId.Contains(".debug."))
            {
                this.Kind = BuildKind.Debug;
            }
            else if (lowerId.Contains(".release."))
            {
                this.Kind = BuildKind.Release;
            }

            this.innerConfigurationElement = (this.configurationElement.SelectSingleNode("storageModule[@moduleId='cdtBuildSystem']/configuration") as XmlElement) ?? throw new Exception("Failed to locate the inner configuration node for the '" + this.Id + "' configuration in " + project.CProjectPath + ".");
            // A configuration without folderInfo/toolChain still loads, with a null ToolChain that
            // GetToolChain rejects.
            XmlElement toolChainElement = this.innerConfigurationElement.SelectSingleNode("folderInfo/toolChain") as XmlElement;
            if (toolChainElement != null)
            {
                this.ToolChain = new ToolChain2(this, toolChainElement);
            }

            this.Name = this.innerConfigurationElement.GetAttribute("name");
            // An absent or empty name attribute becomes null so that ToString falls back to Id.
            if (this.Name == "")
            {
                this.Name = null;
            }
        }

        public string ArtifactName
        {
            get
            {
                return this.innerConfigurationElement.GetAttribute("artifactName");
            }
        }

        public override string ToString()
        {
            return this.Name ?? this.Id;
        }

        /// <summary>
        /// Returns the toolchain after checking that each tool selected by requirements exists:
        /// Read needs the C compiler, Write the C++ compiler, Execute the C linker and Delete the
        /// C++ linker. It throws on the first missing one, and also when there is no toolchain at
        /// all.
        /// </summary>
        public ToolChain2 GetToolChain(Permissions2 requirements)
        {
            if (this.ToolChain == null)
            {
                throw new Exception("The '" + this.Id + "' configuration in " + this.Project.CProjectPath + " does not contain toolchain information");
            }
            else if ((requirements & Permissions2.Read) != 0 && this.ToolChain.CCompiler == null)
            {
                throw new Exception("The '" + this.Id + "' configuration in " + this.Project.CProjectPath + " does not contain C compiler settings");
            }
            else if ((requirements & Permissions2.Write) != 0 && this.ToolChain.CppCompiler == null)
            {
                throw new Exception("The '" + this.Id + "' configuration in " + this.Project.CProjectPath + " does not contain C++ compiler settings");
            }
            else if ((requirements & Permissions2.Execute) != 0 && this.ToolChain.CLinker == null)
            {
                throw new Exception("The '" + this.Id + "' configuration in " + this.Project.CProjectPath + " does not contain C linker settings");
            }
            else if ((requirements & Permissions2.Delete) != 0 && this.ToolChain.CppLinker == null)
            {
                throw new Exception("The '" + this.Id + "' configuration in " + this.Project.CProjectPath + " does not contain C++ linker settings");
            }

            return this.ToolChain;
        }
        /// <summary>
        /// Gathers this configuration's source entries and exclusions, then lets EclipseProject
        /// resolve linked resources and entries into file paths. Entries with a name become
        /// SourceEntry objects keyed by name, and a later duplicate replaces an earlier one.
        /// Nameless entries with excluding patterns become exclusions for link names. Either
        /// constructor throws for an entry kind it cannot handle, and that exception is not caught
        /// here.
        /// </summary>
        public List<ResolvedSource> GetSourceFiles(LinkFilter filter = null, bool renameAssemblerFiles = false)
        {
            List<SourceExclusion> exclusions = new List<SourceExclusion>();
            Dictionary<string, SourceEntry> entries = new Dictionary<string, SourceEntry>();
            foreach (XmlElement element in this.innerConfigurationElement.SelectNodes("sourceEntries/entry").OfType<XmlElement>())
            {
                if (!string.IsNullOrEmpty(element.GetAttribute("name")))
                {
                    SourceEntry entry = new SourceEntry(element);
                    if (entry.IsNamed)
                    {
                        entries[entry.Name] = entry;
                    }
                }
                else if (!string.IsNullOrEmpty(element.GetAttribute("excluding")))
                {
                    SourceExclusion exclusion = new SourceExclusion(element);
                    if (exclusion.HasPatterns)
                    {
                        exclusions.Add(exclusion);
                    }
                }
            }

            List<ResolvedSource> sources = this.Project.GetLinkedSources(exclusions.ToArray(), entries, filter);
            // Renaming moves the files on disk, turning x.s into x.S. ResolvedSource is a struct,
            // so the changed copy has to be stored back into the list.
            if (renameAssemblerFiles)
            {
                for (int index = 0; index < sources.Count; index++)
                {
                    ResolvedSource source = sources[index];
                    if (source.Path.EndsWith(".s"))
                    {
                        string newPath = source.Path.Substring(0, source.Path.Length - 2) + ".S";
                        System.IO.File.Move(source.Path, newPath);
                        source.Path = newPath;
                        sources[index] = source;
                    }
                }
            }

            return sources;
        }
        /// <summary>
        /// Wraps one option element of a tool and reads either its value attribute or its
        /// listOptionValue children.
        /// </summary>
        public class OptionSetting
        {
            private ToolBase tool;
            private XmlElement optionElement;
            public string Value
            {
                get
                {
                    return this.optionElement.GetAttribute("value");
                }
            }

            public EclipseProject Project
            {
                get
                {
                    return this.tool.Configuration.Project;
                }
            }

            public OptionSetting(ToolBase tool, XmlElement optionElement)
            {
                this.tool = tool;
                this.optionElement = optionElement;
            }

            /// <summary>
            /// Removes whitespace on both sides of the first '='. Example: FOO = 1 has '=' at index
            /// 4 with one space on each side, so the result is FOO plus = plus 1, giving FOO=1. A
            /// value without '=', or a null value, comes back unchanged.
            /// </summary>
            private static string NormalizeAssignment(string value)
            {
                int equalsIndex = value?.IndexOf('=') ?? -1;
                if (equalsIndex != -1)
                {
                    int spacesBefore = 0;
                    for (; equalsIndex - spacesBefore - 1 >= 0 && char.IsWhiteSpace(value[equalsIndex - spacesBefore - 1]); spacesBefore++)
                    {
                    }

                    int spacesAfter = 0;
                    for (; equalsIndex + spacesAfter + 1 < value.Length && char.IsWhiteSpace(value[equalsIndex + spacesAfter + 1]); spacesAfter++)
                    {
                    }

                    if (spacesBefore + spacesAfter > 0)
                    {
                        return value.Substring(0, equalsIndex - spacesBefore) + "=" + value.Substring(equalsIndex + spacesAfter + 1);
                    }
                }

                return value;
            }
            /// <summary>
            /// Returns the trimmed listOptionValue entries in document order, dropping empty ones.
            /// With a kind, each value is passed through ResolveLocation, and values it turns into
            /// null are dropped too. MarkerKind.Info additionally removes spaces around '='. A
            /// value that throws while being resolved is reported and skipped.
            /// </summary>
            public string[] GetValues(MarkerKind? kind = default)
            {
                List<string> values = new List<string>();
                bool normalize = (kind.GetValueOrDefault() & MarkerKind.Info) != 0;
                foreach (XmlElement child in this.optionElement.ChildNodes.OfType<XmlElement>())
                {
                    if (child.Name == "listOptionValue")
                    {
                        string value = child.GetAttribute("value");
                        if (value != null)
                        {
                            try
                            {
                                value = value.Trim();
                                if (kind.HasValue)
                                {
                                    value = this.Project.ResolveLocation(value, kind.Value);
                                }

                                if (!string.IsNullOrEmpty(value))
                                {
                                    if (normalize)
                                    {
                                        value = NormalizeAssignment(value);
                                    }

                                    values.Add(value);
                                }
                            }
                            catch (Exception ex)
                            {
                                this.Project.ReportError(ex, "failed to translate '" + value + "' in " + this.Project.CProjectPath);
                            }
                        }
                    }
                }

                return values.ToArray();
            }

        }

        /// <summary>
        /// Common base for the toolchain and its tools. The constructor indexes the element's
        /// option children by their superClass attribute, so options are looked up by that id.
        /// Options without one are ignored, and a later duplicate replaces an earlier one.
        /// </summary>
        public class ToolBase
        {
            protected readonly XmlElement toolElement;
            private Dictionary<string, OptionSetting> options = new Dictionary<string, OptionSetting>();
            public readonly ConfigurationInfo Configuration;
            public readonly string SuperClass;
            protected ToolBase(ConfigurationInfo configuration, XmlElement toolElement)
            {
                this.Configuration = configuration;
                this.toolElement = toolElement;
                this.SuperClass = this.toolElement.GetAttribute("superClass");
                foreach (XmlElement option in this.toolElement.SelectNodes("option").OfType<XmlElement>())
                {
                    string optionId = option.GetAttribute("superClass");
                    if (!string.IsNullOrEmpty(optionId))
                    {
                        this.options[optionId] = new OptionSetting(this, option);
                    }
                }
            }
            /// <summary>
            /// Throws when the option is absent unless optional is true, in which case an empty
            /// array comes back.
            /// </summary>
            public string[] GetOptionValues(string optionId, MarkerKind? kind = default, bool optional = false)
            {
                OptionSetting setting;
                if (!this.options.TryGetValue(optionId, out setting))
                {
                    if (!optional)
                    {
                        throw new Exception(string.Format("Failed to locate the '{0}' option for '{1}' in {2}", optionId, this.Configuration.Id, this.Configuration.Project.CProjectPath));
                    }

                    return new string[0];
                }

                return setting.GetValues(kind);
            }

            /// <summary>
            /// Throws when the option is absent. Except also removes duplicates, so each remaining
            /// value appears once.
            /// </summary>
            public string[] GetOptionValues(string optionId, params string[] excludedValues)
            {
                return this.GetOptionValues(optionId, default(MarkerKind?), false).Except<string>((IEnumerable<string>)excludedValues).ToArray();
            }

            /// <summary>
            /// Passes optional as true, so an absent option yields an empty array instead of an
            /// exception.
            /// </summary>
            public string[] GetRequiredValues(string optionId, MarkerKind? kind = default)
            {
                return this.GetOptionValues(optionId, kind, true);
            }

            /// <summary>
            /// Null when the option is absent, or when ResolveLocation drops a missing path.
            /// </summary>
            public string GetOptionValue(string optionId, MarkerKind? kind = default)
            {
                OptionSetting setting;
                if (!this.options.TryGetValue(optionId, out setting))
                {
                    return null;
                }

                string value = setting.Value;
                if (kind.HasValue)
                {
                    value = this.Configuration.Project.ResolveLocation(value, kind.Value);
                }

                return value;
            }

            /// <summary>
            /// Throws when the option is absent, or when resolution with a kind yields null.
            /// </summary>
            public string GetRequiredValue(string optionId, MarkerKind? kind = default)
            {
                OptionSetting setting;
                if (!this.options.TryGetValue(optionId, out setting))
                {
                    throw new Exception(string.Format("Failed to locate the '{0}' option for '{1}' in {2}", optionId, this.Configuration.Id, this.Configuration.Project.CProjectPath));
                }

                string value = setting.Value ?? throw new Exception(string.Format("Missing value forthe '{0}' option for '{1}' in {2}", optionId, this.Configuration.Id, this.Configuration.Project.CProjectPath));
                if (kind.HasValue)
                {
                    value = this.Configuration.Project.ResolveLocation(value, kind.Value) ?? throw new Exception(string.Format("Invalid value for the '{0}' option for '{1}' in {2}", optionId, this.Configuration.Id, this.Configuration.Project.CProjectPath));
                }

                return value;
            }
            /// <summary>
            /// Without a cache, each lookup checks the file system directly. With a cache, the
            /// first lookup in a directory lists its *.a files once and later lookups use that
            /// case-insensitive set, so only .a names can be found that way. Listing a directory
            /// that does not exist throws.
            /// </summary>
            private static string FindLibrary(string directory, string fileName, Dictionary<string, HashSet<string>> cache = null)
            {
                if (cache == null)
                {
                    string candidate = Path.Combine(directory, fileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                else
                {
                    HashSet<string> files;
                    if (!cache.TryGetValue(directory, out files))
                    {
                        cache[directory] = files = CollectionExtensions.ToHashSet(from file in Directory.GetFiles(directory, "*.a")
                                                                                  select Path.GetFileName(file), StringComparer.InvariantCultureIgnoreCase);
                    }

                    if (files.Contains(fileName))
                    {
                        return Path.Combine(directory, fileName);
                    }
                }

                return null;
            }
            /// <summary>
            /// Resolves each library named in librariesOption to the full path of its archive in
            /// the first directory from directoriesOption that has it. Names starting with ':' are
            /// used as file names, e.g. :foo.a gives foo.a, and other names gain lib and .a, e.g. m
            /// gives libm.a. Libraries found in no directory are left out without an error.
            /// </summary>
            public List<string> ResolveLibraries(string librariesOption, string directoriesOption, Dictionary<string, HashSet<string>> cache = null)
            {
                List<string> result = new List<string>();
                // Directories resolve with MarkerKind.Error, so plain relative ones are looked up
                // under the project's Build folder and missing ones are dropped.
                string[] directories = this.GetRequiredValues(directoriesOption, MarkerKind.Error);
                foreach (string library in this.GetRequiredValues(librariesOption))
                {
                    string fileName;
                    if (library.StartsWith(":"))
                    {
                        fileName = library.Substring(1);
                    }
                    else
                    {
                        fileName = "lib" + library + ".a";
                    }

                    foreach (string directory in directories)
                    {
                        string found = FindLibrary(directory, fileName, cache);
                        if (found != null)
                        {
                            result.Add(Path.GetFullPath(found));
                            // Stops at the first match, so earlier directories take precedence.
                            break;
                        }
                    }
                }

                return result;
            }

            public override string ToString()
            {
                return this.SuperClass ?? base.ToString();
            }
        }

        /// <summary>
        /// Wraps the toolchain element itself, with its own options, plus one Tool per child tool
        /// element. Each compiler and linker role goes to the first tool whose superClass ends in
        /// the matching suffix, and stays null when no tool has it.
        /// </summary>
        public class ToolChain2 : ToolBase
        {
            private readonly ConfigurationInfo configuration;
            public readonly Tool CCompiler;
            public readonly Tool CppCompiler;
            public readonly Tool CLinker;
            public readonly Tool CppLinker;
            public readonly Tool[] Tools;

            public ToolChain2(ConfigurationInfo configuration, XmlElement element) : base(configuration, element)
            {
                this.configuration = configuration;
                this.Tools = element.SelectNodes("tool").OfType<XmlElement>().Select(this.CreateTool).ToArray();
                this.CCompiler = this.Tools.FirstOrDefault(tool => tool.SuperClass.EndsWith(".c.compiler"));
                this.CppCompiler = this.Tools.FirstOrDefault(tool => tool.SuperClass.EndsWith(".cpp.compiler"));
                this.CLinker = this.Tools.FirstOrDefault(tool => tool.SuperClass.EndsWith(".c.linker"));
                this.CppLinker = this.Tools.FirstOrDefault(tool => tool.SuperClass.EndsWith(".cpp.linker"));
            }
            private Tool CreateTool(XmlElement element)
            {
                return new Tool(this, element);
            }
        }

        public class Tool : ToolBase
        {
            private ToolChain2 toolChain;
            public Tool(ToolChain2 toolChain, XmlElement element) : base(toolChain.Configuration, element)
            {
                this.toolChain = toolChain;
            }
        }
    }

    /// <summary>
    /// Carries a missing location to LocationUnresolved handlers: RequestedPath is the location
    /// after macro rewriting, FullPath is the absolute path that was tried, and ResolvedPath is the
    /// handler's answer.
    /// </summary>
    public class LocationResolveArgs : EventArgs
    {
        public string RequestedPath;
        public string FullPath;
        public string ResolvedPath;
    }
    /// <summary>
    /// Prefix patterns from a nameless excluding source entry, tested against link names.
    /// </summary>
    private struct SourceExclusion
    {
        public string[] Patterns;
        public bool HasPatterns
        {
            get
            {
                return this.Patterns != null && this.Patterns.Length != 0;
            }
        }

        public SourceExclusion(XmlElement entry)
        {
            string excluding = entry.GetAttribute("excluding");
            // Only workspace-path source entries are understood; anything else throws.
            if (!entry.GetAttribute("flags").Contains("VALUE_WORKSPACE_PATH") || entry.GetAttribute("kind") != "sourcePath")
            {
                throw new Exception("Don't know how to handle a source entry");
            }
            else
            {
                // Empty pieces from doubled or trailing separators are dropped. Example: a|b|
                // gives a and b.
                this.Patterns = excluding.Split(new char[] {
                        '|'
                    }).Where((System.Func<string, bool>)delegate (string pattern)
                    {
                        return pattern != "";
                    }).ToArray();
            }
        }

        /// <summary>
        /// Plain prefix match: pattern src excludes both src and srcgen.
        /// </summary>
        public bool Matches(string name)
        {
            string[] patterns = this.Patterns;
            for (int index = 0; index < patterns.Length; index++)
            {
                string pattern = patterns[index];
                if (name.StartsWith(pattern))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// A named source entry from the configuration. ResolvedLocation is set when a linked resource
    /// with the same name is found, which marks the entry as already covered.
    /// </summary>
    public class SourceEntry
    {
        public string Name;
        public string Excluding;
        public string ResolvedLocation;
        public bool IsNamed
        {
            get
            {
                return !string.IsNullOrEmpty(this.Name);
            }
        }

        public SourceEntry(XmlElement entry)
        {
            this.Name = entry.GetAttribute("name");
            this.Excluding = entry.GetAttribute("excluding");
            if (!entry.GetAttribute("flags").Contains("VALUE_WORKSPACE_PATH") || entry.GetAttribute("kind") != "sourcePath")
            {
                throw new Exception("Don't know how to handle a source entry");
            }
        }
    }

    /// <summary>
    /// One source file or directory. SourceEntry is set only for entries resolved from their own
    /// name, which is how directory expansion finds their exclusions.
    /// </summary>
    public struct ResolvedSource
    {
        public string Path;
        public string Label;
        public SourceEntry SourceEntry;

        public override string ToString()
        {
            return this.Path;
        }
    }

    /// <summary>
    /// Unknown is kept when a configuration id, with a dot appended, contains neither .debug. nor
    /// .release.
    /// </summary>
    public enum BuildKind
    {
        Unknown,
        Debug,
        Release
    }

    public delegate void PathRewriter(ref string path);

    /// <summary>
    /// Receives the resolved path and the numeric link type from .project; returning false leaves
    /// the link out.
    /// </summary>
    public delegate bool LinkFilter(string path, int type);
}

internal static class CollectionExtensions
{
    /// <summary>
    /// Null items give an empty set, and a null comparer means the default equality.
    /// </summary>
    public static HashSet<T1> ToHashSet<T1>(this IEnumerable<T1> items, IEqualityComparer<T1> comparer = null)
    {
        HashSet<T1> result = comparer == null ? new HashSet<T1>() : new HashSet<T1>(comparer);
        if (items != null)
        {
            foreach (T1 item in items)
            {
                result.Add(item);
            }
        }

        return result;
    }
}
