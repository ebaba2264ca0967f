using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dravidor.GUI.Portable.Dialogs;
using ESPFetcher;
using VendorSDKManager.ESPIDF;
using ZalmeZa.Commands;
using ZalmeZa.Documents;

namespace VendorSDKManager
{
    // ESP-IDF checkouts (SDKs) and the tools they ask for. A checkout has tools/tools.json, version.txt or
    // tools/cmake/version.cmake, and examples/. Tools are unpacked to <tool directory>/tools/<name>/<version>,
    // their archives are downloaded to <tool directory>/dist, and checkouts elsewhere are registered in
    // <tool directory>/idf-env.json, as ESP-IDF's own idf_tools.py does.
    public class ESPIDFManager
    {
        public readonly ESPIDFContext Context;

        public ESPIDFManager(ESPIDFContext context)
        {
            Context = context;
        }

        public IRuntimeEnvironment Downloader => Context;

        // The tool directory (IDF_TOOLS_PATH).
        public string PreferredLocalDirectory
        {
            get => Context.BaseDirectory;
            // Each setter passes the other directory through unchanged.
            set => Context.UpdateDirectories(value, Context.CheckoutRootDirectory);
        }

        // The directory holding the checkouts.
        public string PreferredGlobalDirectory
        {
            get => Context.CheckoutRootDirectory;
            set => Context.UpdateDirectories(Context.BaseDirectory, value);
        }

        public string InstallationDir => PreferredGlobalDirectory;
        // The directory holding the tool directory (ESP-ADF's master checkout goes there).
        public string SiblingToolDir => Path.GetDirectoryName(Path.GetFullPath(PreferredLocalDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        public string ToolsDirectory => Path.Combine(PreferredLocalDirectory, "tools");
        public string ArchiveDirectory => Path.Combine(PreferredLocalDirectory, "dist");
        string EnvironmentFile => Path.Combine(PreferredLocalDirectory, "idf-env.json");

        public void ResetToDefaultDirectories()
        {
            Context.UpdateDirectories(Context.DefaultBaseDirectory, Context.DefaultCheckoutRootDirectory);
        }

        #region Checkouts
        public class SdkInfo
        {
            readonly ESPIDFManager _Manager;
            public readonly string Version;         // without the leading v
            public readonly string Directory;       // the ESP-IDF checkout, or the ESP-ADF one holding esp-idf
            public readonly string RootDirectory;   // what to delete
            public readonly bool IsADF;
            public StatusReport ValidationStatus { get; set; }

            public SdkInfo(ESPIDFManager manager, string version, string directory, string rootDirectory, bool isADF)
            {
                _Manager = manager;
                Version = version;
                Directory = directory;
                RootDirectory = rootDirectory;
                IsADF = isADF;
            }

            public string IDFDirectory => IsADF ? Path.Combine(Directory, "esp-idf") : Directory;

            // The variables ESP-IDF's export script sets (IDF_PATH, IDF_TOOLS_PATH, the tools' export_vars,
            // PATH with the installed tools first) and the Python environment directory.
            public (ModifiedEnvirionment vars, string pythonPath) GetEnvironment()
            {
                var records = new List<ModifiedEnvirionment.Record>();
                void Set(string name, string value) => records.Add(new ModifiedEnvirionment.Record { VariableName = name, Value = value });

                Set("IDF_PATH", IDFDirectory);
                if (IsADF)
                    Set("ADF_PATH", Directory);
                Set("IDF_TOOLS_PATH", _Manager.PreferredLocalDirectory);

                var paths = new List<string>();
                foreach (var req in GetPackages(_Manager.ParsePackageDescriptionFileFromESPIDFRootPath(IDFDirectory, true)))
                {
                    // The first unpacked item is used: the recommended version if it is unpacked,
                    // otherwise the first other version in name order. Tools with nothing unpacked
                    // add nothing.
                    var active = req.Items.FirstOrDefault(v => v.Description != null);
                    if (active == null)
                        continue;
                    foreach (var exportPath in req.Tool.ExportPaths)
                        paths.Add(Path.Combine(new[] { active.Description }.Concat(exportPath).ToArray()));
                    foreach (var v in req.Tool.ExportVars)
                        Set(v.Key, v.Value.Replace("${TOOL_PATH}", active.Description));
                }

                var python = _Manager.GetPythonEnvironmentDirectory(Version);
                Set("IDF_PYTHON_ENV_PATH", python);
                paths.Add(Path.Combine(python, OperatingSystem.IsWindows() ? "Scripts" : "bin"));
                // Kept last, so the tool and Python directories come before it in PATH.
                paths.Add("%PATH%");
                Set("PATH", string.Join(Path.PathSeparator.ToString(), paths));
                return (new ModifiedEnvirionment { Records = records.ToList() }, python);
            }

            public override string ToString() => (IsADF ? "ESP-ADF " : "ESP-IDF ") + Version + " at " + Directory;
        }

        // The version of an ESP-IDF checkout (version.txt or tools/cmake/version.cmake), or null if the directory isn't one.
        public static string ReadIDFVersion(string idfDir)
        {
            // tools.json is required, so a directory with only a version file is not treated as a
            // checkout.
            if (!File.Exists(Path.Combine(idfDir, "tools", "tools.json")))
                return null;
            var txt = Path.Combine(idfDir, "version.txt");
            if (File.Exists(txt))
            {
                // The first non-blank line is used, with any leading v dropped: "v5.1.2" gives
                // "5.1.2".
                var line = File.ReadAllLines(txt).FirstOrDefault(l => l.Trim() != "");
                if (line != null)
                    return line.Trim().TrimStart('v');
            }
            var cmake = Path.Combine(idfDir, "tools", "cmake", "version.cmake");
            if (File.Exists(cmake))
            {
                var parts = new Dictionary<string, string>();
                foreach (Match m in Regex.Matches(File.ReadAllText(cmake), @"set\s*\(\s*IDF_VERSION_(MAJOR|MINOR|PATCH)\s+(\d+)\s*\)"))
                    parts[m.Groups[1].Value] = m.Groups[2].Value;
                // MAJOR 5, MINOR 1, PATCH 2 gives "5.1.2", and without PATCH "5.1". Without MAJOR
                // or MINOR the result is null.
                if (parts.ContainsKey("MAJOR") && parts.ContainsKey("MINOR"))
                    return parts["MAJOR"] + "." + parts["MINOR"] + (parts.ContainsKey("PATCH") ? "." + parts["PATCH"] : "");
            }
            return null;
        }

        /// <summary>
        /// Tries dir as a checkout, then dir/esp-idf. The latter is ESP-ADF if
        /// components/audio_pipeline exists, otherwise a wrapper around an ESP-IDF checkout.
        /// </summary>
        SdkInfo TryGetSDK(string dir)
        {
            if (!Directory.Exists(dir))
                return null;
            var version = ReadIDFVersion(dir);
            if (version != null)
                return new SdkInfo(this, version, dir, dir, false);
            var idf = Path.Combine(dir, "esp-idf");
            version = ReadIDFVersion(idf);
            if (version == null)
                return null;
            if (Directory.Exists(Path.Combine(dir, "components", "audio_pipeline")))
                return new SdkInfo(this, version, dir, dir, true);
            // For a wrapper, Directory is the inner esp-idf and RootDirectory the outer directory,
            // so deleting removes both.
            return new SdkInfo(this, version, idf, dir, false);
        }

        // The checkouts under the checkout directory (<dir>/<name> or <dir>/<name>/esp-idf), ESP-ADF ones in
        // <dir>/esp-adf/<tag> and next to the tool directory, and those registered in idf-env.json.
        public SdkInfo[] FindInstalledSDKs()
        {
            var candidates = new List<string>();
            if (Directory.Exists(InstallationDir))
            {
                // Sorted so that the order, and thus which duplicate is kept, is the same on every
                // run.
                candidates.AddRange(Directory.GetDirectories(InstallationDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
                var adf = Path.Combine(InstallationDir, "esp-adf");
                if (Directory.Exists(adf))
                    candidates.AddRange(Directory.GetDirectories(adf).OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
            }
            if (SiblingToolDir != null)
                candidates.Add(Path.Combine(SiblingToolDir, "esp-adf"));
            candidates.AddRange(LoadRegisteredCheckouts().Values);

            var result = new List<SdkInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in candidates)
            {
                var sdk = TryGetSDK(dir);
                // Duplicates are detected by the full path of Directory, ignoring case. The first
                // candidate wins, so an entry in idf-env.json never replaces a checkout found in
                // the checkout directory.
                if (sdk != null && seen.Add(Path.GetFullPath(sdk.Directory)))
                    result.Add(sdk);
            }
            return result.ToArray();
        }

        Dictionary<string, string> LoadRegisteredCheckouts()
        {
            var result = new Dictionary<string, string>();
            // A missing idfInstalled object gives no entries. Entries without a path are skipped.
            var node = LoadEnvironmentFile()["idfInstalled"] as System.Text.Json.Nodes.JsonObject;
            if (node != null)
                foreach (var kv in node)
                {
                    var path = (kv.Value as System.Text.Json.Nodes.JsonObject)?["path"]?.GetValue<string>();
                    if (path != null)
                        result[kv.Key] = path;
                }
            return result;
        }

        System.Text.Json.Nodes.JsonObject LoadEnvironmentFile()
        {
            // A file whose top level is not a JSON object is treated as empty.
            if (File.Exists(EnvironmentFile))
                return System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(EnvironmentFile)) as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            return new System.Text.Json.Nodes.JsonObject();
        }

        // Registers a checkout outside the checkout directory in idf-env.json (key: prefix + a hash of its path) and selects it.
        public void SelectESP_IDFCheckout(string prefix, string idfDir)
        {
            var version = ReadIDFVersion(idfDir) ?? throw new Exception(idfDir + " is not an ESP-IDF checkout (tools/tools.json or the version file is missing)");
            var fullPath = Path.GetFullPath(idfDir);
            // The key depends only on prefix and the full path, so selecting the same checkout
            // again overwrites its entry instead of adding one.
            var key = prefix + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(fullPath))).ToLowerInvariant();
            var env = LoadEnvironmentFile();
            var installed = env["idfInstalled"] as System.Text.Json.Nodes.JsonObject;
            if (installed == null)
                env["idfInstalled"] = installed = new System.Text.Json.Nodes.JsonObject();
            // idf-env.json keeps the leading v that ReadIDFVersion strips.
            installed[key] = new System.Text.Json.Nodes.JsonObject { ["version"] = "v" + version, ["path"] = fullPath };
            env["idfSelectedId"] = key;
            Directory.CreateDirectory(PreferredLocalDirectory);
            // The whole file is rewritten; keys read from it that are not touched here are kept.
            File.WriteAllText(EnvironmentFile, env.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        // A release zip's paths (esp-idf-<tag>/...) as they are unpacked into a checkout's directory: esp-idf/...
        public static void RenameFirstComponent(string zipFilePath, ref string locationInsideZip)
        {
            // "esp-idf-v5.1.2/components/a.c" becomes "esp-idf/components/a.c". An entry without a
            // separator is left as it is.
            int sep = locationInsideZip.IndexOfAny(new char[] { '/', '\\' });
            if (sep < 0)
                return;
            locationInsideZip = @"esp-idf" + locationInsideZip.Substring(sep);
        }

        // The archives downloaded to the dist directory.
        public string[] FindLocalPackageRepositories()
        {
            if (!Directory.Exists(ArchiveDirectory))
                return new string[0];
            return Directory.GetFiles(ArchiveDirectory);
        }
        #endregion

        #region Tools
        // tools/tools.json of a checkout (of the esp-idf inside an ESP-ADF one), with the tools it needs on this computer.
        public class PackageDescription
        {
            public readonly ESPIDFManager Manager;
            public readonly string IDFDirectory;
            public readonly ToolsJsonFile File;
            public readonly bool IncludeOptional;
            public readonly string Platform;

            public PackageDescription(ESPIDFManager manager, string idfDirectory, ToolsJsonFile file, bool includeOptional, string platform)
            {
                Manager = manager;
                IDFDirectory = idfDirectory;
                File = file;
                IncludeOptional = includeOptional;
                Platform = platform;
            }
        }

        public PackageDescription ParsePackageDescriptionFileFromESPIDFRootPath(string idfDir, bool includeOptional)
        {
            var json = Path.Combine(idfDir, "tools", "tools.json");
            // Falling back to <dir>/esp-idf lets an ESP-ADF or wrapper directory be passed
            // directly.
            if (!File.Exists(json) && File.Exists(Path.Combine(idfDir, "esp-idf", "tools", "tools.json")))
                json = Path.Combine(idfDir, "esp-idf", "tools", "tools.json");
            if (!File.Exists(json))
                throw new FileNotFoundException(idfDir + " is not an ESP-IDF checkout: tools/tools.json is missing", json);
            // IDFDirectory is two levels above the tools.json actually found, not necessarily
            // idfDir.
            return new PackageDescription(this, Path.GetDirectoryName(Path.GetDirectoryName(json)), ToolsJsonFile.Load(json), includeOptional, ToolsJsonFile.CurrentPlatform);
        }

        // One tool a checkout needs. Items[0] is the version tools.json recommends; the other items are the
        // versions found unpacked. An item's Description is the directory it is unpacked to, or null.
        public class ToolRequirement
        {
            public readonly ToolsJsonFile.ToolEntry Tool;
            public readonly ToolKind Root;
            public readonly string Title;           // the tool's directory
            public readonly ToolVersion[] Items;

            public ToolRequirement(ToolsJsonFile.ToolEntry tool, string directory, ToolVersion[] items)
            {
                Tool = tool;
                Root = new ToolKind(tool.Name);
                Title = directory;
                Items = items;
            }

            public IOutlineSource AsOutline() => new Outline(this);

            class Outline : IOutlineSource
            {
                readonly ToolRequirement _Requirement;
                public Outline(ToolRequirement requirement) => _Requirement = requirement;
                public ToolKind Root => _Requirement.Root;
                public ITextInfo[] Items => _Requirement.Items;
                public string Title => _Requirement.Title;
                public override string ToString() => _Requirement.ToString();
            }

            public override string ToString() => Root.Name + " " + Items.FirstOrDefault()?.Name;
        }

        public class ToolVersion : ITextInfo, IBufferInfo
        {
            readonly ESPIDFManager _Manager;
            public readonly ToolsJsonFile.ToolEntry Tool;
            public readonly ToolsJsonFile.Download Download;    // null for a version tools.json doesn't list for this computer

            public ToolVersion(ESPIDFManager manager, ToolsJsonFile.ToolEntry tool, string name, ToolsJsonFile.Download download, string installedPath)
            {
                _Manager = manager;
                Tool = tool;
                Name = name;
                Download = download;
                Description = installedPath;
            }

            public string Name { get; }
            public string Description { get; }
            public IBufferInfo GetInfo() => Download == null ? null : this;

            public ArchiveDownloadJob CreateDownloadJobTask()
            {
                if (Download == null)
                    throw new InvalidOperationException("No download of " + Tool.Name + " " + Name + " for this computer");
                // The name comes from the URL path alone, so a query string never ends up in the
                // file name.
                var fileName = Path.GetFileName(new Uri(Download.Url).AbsolutePath);
                return new ArchiveDownloadJob(_Manager.Downloader, Tool.Name + " " + Name)
                {
                    ArchiveURL = Download.Url,
                    ArchiveTemporaryOutputPath = Path.Combine(_Manager.ArchiveDirectory, fileName),
                    TargetDirectory = Path.Combine(_Manager.ToolsDirectory, Tool.Name, Name),
                    ExpectedSize = Download.Size,
                    ExpectedSHA256 = Download.Sha256,
                };
            }

            public override string ToString() => Tool.Name + " " + Name;
        }

        static string InstalledPath(string toolDir, string version)
        {
            var dir = Path.Combine(toolDir, version);
            // An empty version directory counts as not installed, so a failed unpack is downloaded
            // again.
            return Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any() ? dir : null;
        }

        // The tools the description asks for (always; on_request too if optional ones are included) that have a
        // download for this computer.
        public static ToolRequirement[] GetPackages(PackageDescription description)
        {
            var result = new List<ToolRequirement>();
            foreach (var tool in description.File.Tools)
            {
                if (!tool.IsRequired(description.IncludeOptional))
                    continue;
                // The recommended version is preferred only if it has a download for this
                // platform; otherwise the first version that has one is used. A tool with no
                // download here is skipped, even if unpacked.
                var recommended = tool.Versions.FirstOrDefault(v => v.Status == "recommended" && v.GetDownload(description.Platform) != null)
                    ?? tool.Versions.FirstOrDefault(v => v.GetDownload(description.Platform) != null);
                if (recommended == null)
                    continue;

                var toolDir = Path.Combine(description.Manager.ToolsDirectory, tool.Name);
                var items = new List<ToolVersion> { new ToolVersion(description.Manager, tool, recommended.Name, recommended.GetDownload(description.Platform), InstalledPath(toolDir, recommended.Name)) };
                if (Directory.Exists(toolDir))
                    foreach (var dir in Directory.GetDirectories(toolDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    {
                        var name = Path.GetFileName(dir);
                        var path = InstalledPath(toolDir, name);
                        // The recommended version is already Items[0]. Versions unknown to
                        // tools.json, or without a download here, get a null Download, so GetInfo
                        // returns null for them.
                        if (name != recommended.Name && path != null)
                            items.Add(new ToolVersion(description.Manager, tool, name, tool.Versions.FirstOrDefault(v => v.Name == name)?.GetDownload(description.Platform), path));
                    }
                result.Add(new ToolRequirement(tool, toolDir, items.ToArray()));
            }
            return result.ToArray();
        }

        public IOutlineSource[] DetectRequirements(string idfDir, bool includeOptional)
        {
            return GetPackages(ParsePackageDescriptionFileFromESPIDFRootPath(idfDir, includeOptional)).Select(r => r.AsOutline()).ToArray();
        }

        // The requirements whose recommended version isn't unpacked (missing, or another version is there).
        public static IOutlineSource[] SelectUnsatisfied(IOutlineSource[] requirements)
        {
            // Only Items[0], the recommended version, is checked. A requirement with no items at
            // all also counts as unsatisfied.
            return requirements.Where(r => r.Items.FirstOrDefault()?.Description == null).ToArray();
        }

        // The tool versions unpacked under the tool directory (an unpack that failed leaves an empty version directory).
        public ToolInfo[] FindLocalToolVersions()
        {
            var result = new List<ToolInfo>();
            if (Directory.Exists(ToolsDirectory))
                foreach (var toolDir in Directory.GetDirectories(ToolsDirectory).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    foreach (var versionDir in Directory.GetDirectories(toolDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                        if (InstalledPath(toolDir, Path.GetFileName(versionDir)) != null)
                            result.Add(new ToolInfo(new ToolKind(Path.GetFileName(toolDir)), Path.GetFileName(versionDir), versionDir));
            return result.ToArray();
        }

        // Downloads, checks and unpacks the given tool versions (ITextInfo.GetInfo() of DetectRequirements' items) in
        // the host's progress window; the value is the number installed.
        public static Outcome<int> Deploy(IBufferInfo[] tools, AppHost host)
        {
            // Anything other than a ToolVersion, or a version without a download, throws here,
            // before anything is downloaded.
            var jobs = tools.Select(t => (t as ToolVersion ?? throw new ArgumentException("Not a tool version: " + t)).CreateDownloadJobTask()).ToArray();
            // Two stages per job (download, unpack), so three tools show six stages.
            var task = StagedTask.Create("Installing " + jobs.Length + " package(s)", jobs.SelectMany(j => j.Chunks));
            return host.Windows.RunWithProgress(task, record =>
            {
                var failed = new List<string>();
                foreach (var job in jobs)
                {
                    // Checked only between jobs. A job in progress sees cancellation through its
                    // own record.
                    if (record.IsCancellationRequested)
                        throw new OperationCanceledException();
                    // A failed job does not stop the rest. If any failed, the count is not
                    // returned, even though the others were installed.
                    if (!job.Run(record))
                        failed.Add(job.Name);
                }
                if (failed.Count > 0)
                    throw new Exception("Could not install " + string.Join(", ", failed));
                return jobs.Length;
            }, 100);
        }
        #endregion

        #region Python and git
        // <tool directory>/python_env/idf<major.minor>_..._env, the virtual environment idf_tools.py makes for a version.
        public string GetPythonEnvironmentDirectory(string idfVersion)
        {
            // "5.1.2" gives the prefix "idf5.1_". A version not starting with digits.digits is
            // used whole, and null gives "idf_".
            var m = Regex.Match(idfVersion ?? "", @"^(\d+)\.(\d+)");
            var prefix = "idf" + (m.Success ? m.Groups[1].Value + "." + m.Groups[2].Value : idfVersion) + "_";
            var envRoot = Path.Combine(PreferredLocalDirectory, "python_env");
            if (Directory.Exists(envRoot))
            {
                // The last match in case-insensitive ordinal order is chosen; in that order
                // "idf5.1_py3.9_env" comes after "idf5.1_py3.11_env".
                var existing = Directory.GetDirectories(envRoot, prefix + "*").OrderBy(d => d, StringComparer.OrdinalIgnoreCase).LastOrDefault();
                if (existing != null)
                    return existing;
            }
            // If none matches, the returned directory may not exist yet.
            return Path.Combine(envRoot, prefix + "py_env");
        }

        static string FindInPath(string program)
        {
            // On Windows both .exe and .cmd are tried; elsewhere only the bare name. Empty PATH
            // entries are skipped.
            var names = OperatingSystem.IsWindows() ? new[] { program + ".exe", program + ".cmd" } : new[] { program };
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                foreach (var name in names)
                    if (dir != "" && File.Exists(Path.Combine(dir, name)))
                        return Path.Combine(dir, name);
            return null;
        }

        // Python on the PATH or in a Python environment under the tool directory.
        public string FindPython()
        {
            var envRoot = Path.Combine(PreferredLocalDirectory, "python_env");
            if (Directory.Exists(envRoot))
                foreach (var env in Directory.GetDirectories(envRoot))
                    foreach (var candidate in new[] { Path.Combine(env, "Scripts", "python.exe"), Path.Combine(env, "bin", "python") })
                        if (File.Exists(candidate))
                            return candidate;
            return FindInPath("python3") ?? FindInPath("python");
        }

        // ESP-IDF's scripts (and the git path's submodules) need Python: asks whether to go on without it.
        public void PromptForPythonIfNeeded(AppHost host, string pythonPath)
        {
            // A given pythonPath that does not exist falls back to the search instead of failing.
            if ((pythonPath != null && File.Exists(pythonPath)) || FindPython() != null)
                return;
            // Declining throws OperationCanceledException, which aborts the caller.
            if (!host.Messages.Ask("Python 3 was not found on this computer. ESP-IDF needs it to build projects.\nContinue anyway?", CommonMessageBoxImageType.Warning))
                throw new OperationCanceledException();
        }

        // git from ESP-IDF's idf-git tool under the tool directory, or from the PATH.
        public string FindGit()
        {
            var idfGit = Path.Combine(ToolsDirectory, "idf-git");
            if (Directory.Exists(idfGit))
                foreach (var version in Directory.GetDirectories(idfGit).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var git = Path.Combine(version, "cmd", "git.exe");
                    if (File.Exists(git))
                        return git;
                }
            return FindInPath("git");
        }

        public GitCloneRunner UpdateGitModuleForIDFOrThrow()
        {
            var git = FindGit() ?? throw new Exception("git was not found. Please install it or add it to PATH.");
            return new GitCloneRunner(new ProcessFactory(Context.ExtractorDirectory), new BatchCommand("\"" + git + "\"", default, null));
        }

        // Fetches the submodules of a git checkout (a release zip has them already) and registers the checkout.
        public void UpdateGitSubmodules(string prefix, string idfDir)
        {
            // Only a git checkout has .git. The checkout is registered in both cases.
            if (Directory.Exists(Path.Combine(idfDir, ".git")))
            {
                var git = FindGit() ?? throw new Exception("git was not found. Please install it or add it to PATH.");
                // The git path is quoted because it may contain spaces.
                var command = new BatchCommand("\"" + git + "\"", new DocumentPath(idfDir), null).WithArguments("submodule update --init --recursive", true);
                CommandRunner.Run(new ProcessFactory(Context.ExtractorDirectory), command, null);
            }
            SelectESP_IDFCheckout(prefix, idfDir);
        }
        #endregion
    }
}
