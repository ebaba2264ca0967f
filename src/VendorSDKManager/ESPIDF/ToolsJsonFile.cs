/*
 * Reads an ESP-IDF tools.json into plain objects: Parse walks the JSON once, and ParseTool turns
 * each element of "tools" into a ToolEntry with its VersionEntry list, each version holding one
 * Download per platform key. Before a tool is read, the platform_overrides entry that names
 * CurrentPlatform is laid over it, so the returned objects already hold this computer's values.
 * GetDownload then picks a version's archive for a platform, falling back to "any".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ESPFetcher
{
    // tools/tools.json of an ESP-IDF checkout: the tools it needs, their versions and, per platform
    // (win64, linux-amd64, macos-arm64, ... or "any"), the archive's URL, size and SHA-256.
    public class ToolsJsonFile
    {
        /// <summary>
        /// The file's "version" number, or 0 when it is missing or not a number.
        /// </summary>
        public int Version;
        public ToolEntry[] Tools;

        public class ToolEntry
        {
            public string Name;
            public string Description;
            public string Install;                  // always, on_request or never
            public string[][] ExportPaths;          // relative to the version directory
            public KeyValuePair<string, string>[] ExportVars;   // values may hold ${TOOL_PATH}
            public VersionEntry[] Versions;

            /// <summary>
            /// Example: "on_request" counts only when includeOptional is true; "never" or any
            /// unknown value never counts.
            /// </summary>
            public bool IsRequired(bool includeOptional) => Install == "always" || (includeOptional && Install == "on_request");
        }

        public class VersionEntry
        {
            public string Name;
            public string Status;                   // recommended, supported, deprecated
            /// <summary>
            /// Keyed by the property names of the version object that hold an object with a "url",
            /// e.g. win64 or any.
            /// </summary>
            public Dictionary<string, Download> Platforms = new Dictionary<string, Download>();

            /// <summary>
            /// Exact key first, then "any"; null when the version has neither, so a caller must
            /// handle a tool with no archive for this platform.
            /// </summary>
            public Download GetDownload(string platform)
            {
                Download d;
                if (Platforms.TryGetValue(platform, out d) || Platforms.TryGetValue("any", out d))
                    return d;
                return null;
            }
        }

        public class Download
        {
            public string Url;
            public long Size;
            public string Sha256;
        }

        // The key of this computer in tools.json.
        public static string CurrentPlatform
        {
            get
            {
                var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;
                bool arm64 = arch == System.Runtime.InteropServices.Architecture.Arm64;
                // Windows is told apart by operating-system bitness only, so Arm64 Windows gives
                // win64; macOS by Arm64 or not; everything else counts as Linux, and an
                // architecture not listed (such as X64) maps to linux-amd64.
                if (OperatingSystem.IsWindows())
                    return Environment.Is64BitOperatingSystem ? "win64" : "win32";
                if (OperatingSystem.IsMacOS())
                    return arm64 ? "macos-arm64" : "macos";
                switch (arch)
                {
                    case System.Runtime.InteropServices.Architecture.Arm64: return "linux-arm64";
                    case System.Runtime.InteropServices.Architecture.Arm: return "linux-armhf";
                    case System.Runtime.InteropServices.Architecture.X86: return "linux-i686";
                    default: return "linux-amd64";
                }
            }
        }

        public static ToolsJsonFile Load(string path) => Parse(File.ReadAllText(path));

        public static ToolsJsonFile Parse(string json)
        {
            // The document can be disposed at the end because ParseTool copies every value it
            // needs into strings, arrays and numbers.
            using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
            {
                var root = doc.RootElement;
                var file = new ToolsJsonFile { Version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0 };
                var tools = new List<ToolEntry>();
                // A file without "tools" yields an empty Tools array, not null.
                if (root.TryGetProperty("tools", out var arr))
                    foreach (var t in arr.EnumerateArray())
                        tools.Add(ParseTool(t));
                file.Tools = tools.ToArray();
                return file;
            }
        }

        /// <summary>
        /// Null when the property is absent or not a JSON string, e.g. a numeric "name".
        /// </summary>
        static string GetString(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

        static ToolEntry ParseTool(JsonElement t)
        {
            // the platform_overrides entry whose platforms hold this computer's replaces the fields it sets
            var o = t.TryGetProperty("platform_overrides", out var po) ? po.EnumerateArray().FirstOrDefault(e => e.TryGetProperty("platforms", out var ps) && ps.EnumerateArray().Any(p => p.GetString() == CurrentPlatform)) : default;
            // default(JsonElement) has ValueKind Undefined, so with no matching entry, or no
            // platform_overrides at all, the merge is skipped.
            if (o.ValueKind == JsonValueKind.Object)
            {
                // Each top-level property of the override replaces the tool's property of the same
                // name as a whole (nested objects are not merged), and the result is turned back
                // into an element so the code below reads it like any tool.
                var merged = System.Text.Json.Nodes.JsonNode.Parse(t.GetRawText()).AsObject();
                foreach (var p in o.EnumerateObject())
                    merged[p.Name] = System.Text.Json.Nodes.JsonNode.Parse(p.Value.GetRawText());
                t = System.Text.Json.JsonSerializer.SerializeToElement(merged);
            }
            // A tool without "install" counts as "always", so IsRequired keeps it.
            var tool = new ToolEntry
            {
                Name = GetString(t, "name"),
                Description = GetString(t, "description"),
                Install = GetString(t, "install") ?? "always",
            };
            tool.ExportPaths = t.TryGetProperty("export_paths", out var ep)
                ? ep.EnumerateArray().Select(p => p.EnumerateArray().Select(c => c.GetString()).ToArray()).ToArray()
                : new string[0][];
            tool.ExportVars = t.TryGetProperty("export_vars", out var ev)
                ? ev.EnumerateObject().Select(p => new KeyValuePair<string, string>(p.Name, p.Value.GetString())).ToArray()
                : new KeyValuePair<string, string>[0];
            var versions = new List<VersionEntry>();
            if (t.TryGetProperty("versions", out var va))
                foreach (var ve in va.EnumerateArray())
                {
                    var version = new VersionEntry { Name = GetString(ve, "name"), Status = GetString(ve, "status") };
                    // Name and status are strings, so only object properties carrying a "url"
                    // become platform downloads; a missing or non-numeric "size" becomes 0.
                    foreach (var p in ve.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("url", out _))
                            version.Platforms[p.Name] = new Download
                            {
                                Url = GetString(p.Value, "url"),
                                Size = p.Value.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0,
                                Sha256 = GetString(p.Value, "sha256"),
                            };
                    versions.Add(version);
                }
            tool.Versions = versions.ToArray();
            return tool;
        }
    }
}
