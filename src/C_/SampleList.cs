/*
 * Lists the example projects under an ESP-IDF checkout's examples folder as template items. The
 * constructor fixes the examples root and whether CMakeLists.txt or Makefile marks a project.
 * GetItems scans that root recursively, keeps top-level project folders, sorts them
 * case-insensitively and wraps each in a SampleItem, whose Describe reads that folder's readme.md.
 */
using System;
using System.IO;
using System.Linq;

public class EspIdfSampleFinder : ITemplateSource
{
    private readonly bool isCMake;

    private readonly string _examplesPath;

    public EspIdfSampleFinder(string idfPath, bool isCMake) { 
        this.isCMake = isCMake;
        this._examplesPath = Path.Combine(idfPath, "examples");
    }

    public string ExamplesDirectory { get { return _examplesPath; } }

    public string Name { get { return "Could not find any samples in the selected ESP-IDF checkout. Please try repairing it or select a different checkout."; } }

    public IIdentity[] GetItems() {
        
        var searchPattern = isCMake ? "CMakeLists.txt" : "Makefile";

        // A build file is kept only if the folder above its own has no CMakeLists.txt: with no
        // such file in examples/a, examples/a/blink/CMakeLists.txt is kept, while
        // examples/a/blink/main/CMakeLists.txt is dropped because blink has one. The kept file's
        // path is then cut to the part after the root, giving a/blink.
        var projects = Directory.GetFiles(ExamplesDirectory, searchPattern, SearchOption.AllDirectories)
            // filter only for projects - the term project in here is not well-defined
            .Where(file => !File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(file)), "CMakeLists.txt")))
            // extract the project name + dir
            .Select(subdn => subdn.Substring(ExamplesDirectory.Length).TrimStart(Path.DirectorySeparatorChar))
            .Select(project => Path.GetDirectoryName(project))
            // stable-sort them in a case-insensitive manner
            .OrderBy(subdn => subdn.ToLower())
            // finally, package them up in the nice wrapper
            .Select(subdn => new SampleItem(ExamplesDirectory, subdn))
            .ToArray();

        // An empty Makefile scan returns an empty array; only an empty CMake scan throws.
        if (projects.Length == 0 && isCMake) {
            throw new Exception("The currently selected ESP-IDF does not contain any CMake-based samples. Please consider updating your toolchain/IDF checkout.");
        }

        return projects;
    }
    
    class SampleItem : IIdentity
    {
        public readonly string RootPath;
        private readonly string _projectPath;

        public string DisplayName
        {
            get { return _projectPath; }
        }

        public string Identifier
        {
            // Joins the examples root with the relative folder, e.g. examples plus a/blink.
            get { return Path.Combine(RootPath, DisplayName); }
        }

        public SampleItem(string rootPath, string projectPath) {
            this.RootPath = rootPath;
            this._projectPath = projectPath;
        }

        public string Describe()
        {
            // If readme.md is missing, the path that was looked for is returned instead of text.
            var rmPath = Path.Combine(this.Identifier, "readme.md");
            if (File.Exists(rmPath))
            {
                return File.ReadAllText(rmPath);
            }
            return rmPath + " doesn't exist.";
        }
    }
}
