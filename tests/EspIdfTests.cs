using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ESPFetcher;
using VendorSDKManager;
using VendorSDKManager.ESPIDF;
using Xunit;

// The ESP-IDF SDK and tool manager: checkouts, tools.json requirements, tool and SDK downloads from the
// GitHub stand-in (stubs/GitHubStandIn.cs, on 127.0.0.1), deletion, examples.
public class EspIdfTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance per test, so every test gets its own directory and server.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory("idf-").FullName;
	readonly string served, toolDir, checkouts;
	readonly GitHubStandIn server;
	readonly ESPIDFManager mgr;

	public EspIdfTests()
	{
		served = Directory.CreateDirectory(Path.Combine(dir, "served")).FullName;
		toolDir = Path.Combine(dir, ".espressif");
		checkouts = Path.Combine(dir, "esp");
		server = new GitHubStandIn(served);
		// The tool and checkout directories point into the temporary directory, so nothing in the
		// user's home is touched.
		var context = new ESPIDFContext(new SynchronousContext(null), null, toolDir, checkouts);
		context.Rules.IDFTagListURL = server.Url + "esp-idf/tags";
		context.Rules.VersionListURL = server.Url + "esp-idf/versions.txt";
		// {VERSION} is replaced with the tag, as InstallTag does.
		context.Rules.IDFTagArchiveURL = server.Url + "releases/download/{VERSION}/esp-idf-{VERSION}.zip";
		mgr = new ESPIDFManager(context);
	}

	public void Dispose()
	{
		server.Dispose();
		// Read-only files would make the recursive delete fail on Windows.
		foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
			File.SetAttributes(f, FileAttributes.Normal);
		Directory.Delete(dir, true);
	}

	// The real AppHost can't be had here: its field initializers make WPF objects, and DialogService.RunWithProgress
	// and MessageBoxService.Show (which DeletionService and Deploy go through) name WPF windows, so they can't even be
	// compiled by the runtime without WPF. The jobs they run are run here as RunWithProgress runs them (on a
	// SynchronousContext, waiting for the outcome).
	static Outcome<T> Run<T>(StagedTask progress, Func<IRecord, T> work)
	{
		var task = new SynchronousContext(null).StartAsyncTask(work, progress);
		// -1 waits with no timeout.
		task.TryWait(-1);
		return task.Result().Value;
	}

	// The download job Deploy runs for a requirement's recommended version (download, size and SHA-256 check, unpack).
	static bool Install(IOutlineSource requirement)
	{
		// Items[0] is the recommended version; locally found versions follow it.
		var job = ((ESPIDFManager.ToolVersion)requirement.Items[0]).CreateDownloadJobTask();
		return Run(StagedTask.Create("Installing", job.Chunks), job.Run).Value;
	}

	static byte[] Zip(params (string path, string text)[] entries)
	{
		var ms = new MemoryStream();
		using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
			foreach (var (path, text) in entries)
				using (var w = new StreamWriter(zip.CreateEntry(path).Open()))
					w.Write(text);
		return ms.ToArray();
	}

	// Over 128 KB (random, so it stays that big zipped): FileDownloader fetches it in ranges on several threads.
	static readonly string Padding = Convert.ToBase64String(RandomNumberGenerator.GetBytes(150000));

	// A tool archive on the server and its tools.json version entry for this computer.
	string ServeTool(string name, string version, string sha256 = null, long? size = null, bool big = false, byte[] data = null)
	{
		var file = name + "-" + version + ".zip";
		data ??= big ? Zip((name + "/bin/" + name, "tool " + version), (name + "/share/data", Padding)) : Zip((name + "/bin/" + name, "tool " + version));
		File.WriteAllBytes(Path.Combine(served, file), data);
		// Size and hash default to the real ones; callers pass wrong values to test rejection.
		return $"{{\"name\":\"{version}\",\"status\":\"recommended\",\"{ToolsJsonFile.CurrentPlatform}\":{{\"url\":\"{server.Url}dl/{file}\",\"size\":{size ?? data.Length},\"sha256\":\"{sha256 ?? Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant()}\"}}}}";
	}

	static string Tool(string name, string install, string version, string exportVars = "{}", string overrides = "[]") =>
		$"{{\"name\":\"{name}\",\"install\":\"{install}\",\"export_paths\":[[\"{name}\",\"bin\"]],\"export_vars\":{exportVars},\"versions\":[{version}],\"platform_overrides\":{overrides}}}";

	// tools.json: the compiler (always), openocd (always, with an export variable), qemu (on request) and a tool
	// with no download for this computer. The qemu archive is the big one.
	string ToolsJson(string compilerVersion = null) => "{\"version\":1,\"tools\":[" + string.Join(",",
		Tool("xtensa-esp32-elf", "always", compilerVersion ?? ServeTool("xtensa-esp32-elf", "12.2.0")),
		Tool("openocd-esp32", "always", ServeTool("openocd-esp32", "v0.12.0"), "{\"OPENOCD_SCRIPTS\":\"${TOOL_PATH}/openocd-esp32/share\"}"),
		Tool("qemu-xtensa", "on_request", ServeTool("qemu-xtensa", "8.0.0", big: true)),
		Tool("elsewhere", "always", "{\"name\":\"1.0\",\"status\":\"recommended\",\"no-such-platform\":{\"url\":\"http://127.0.0.1:9/x.zip\",\"size\":1,\"sha256\":\"00\"}}")) + "]}";

	// A minimal checkout: version file, tools/tools.json, two examples (blink with its main component and a readme).
	static void MakeCheckout(string idf, string version, string toolsJson)
	{
		void Write(string rel, string text) { var p = Path.Combine(idf, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); }
		Write("version.txt", "v" + version + "\n");
		Write("tools/tools.json", toolsJson);
		Write("examples/get-started/blink/CMakeLists.txt", "project(blink)");
		Write("examples/get-started/blink/main/CMakeLists.txt", "idf_component_register(SRCS blink.c)");
		Write("examples/get-started/blink/readme.md", "# Blink");	// the name Describe reads (Windows ignores the case)
		Write("examples/protocols/http_server/simple/CMakeLists.txt", "project(simple)");
	}

	/// <summary>
	/// This path follows export_paths, with the tool name and bin inside the version directory.
	/// </summary>
	void Unpacked(string tool, string version) => Directory.CreateDirectory(Path.Combine(toolDir, "tools", tool, version, tool, "bin"));

	string[] Names(IOutlineSource[] reqs) => reqs.Select(r => r.Root.Name).OrderBy(n => n).ToArray();

	[Fact]
	public void FindsTheCheckoutItsToolsAndWhatIsMissing()
	{
		var idf = Path.Combine(checkouts, "v5.1.2", "esp-idf");
		MakeCheckout(idf, "5.1.2", ToolsJson());
		Unpacked("xtensa-esp32-elf", "12.2.0");
		// The compiler is at the recommended version. openocd is at an older one, so it is found
		// but still unsatisfied.
		Unpacked("openocd-esp32", "v0.11.0");

		var sdk = Assert.Single(mgr.FindInstalledSDKs());
		Assert.Equal(("5.1.2", idf, Path.Combine(checkouts, "v5.1.2"), false), (sdk.Version, sdk.Directory, sdk.RootDirectory, sdk.IsADF));

		var (vars, python) = sdk.GetEnvironment();
		var env = vars.Records.ToDictionary(r => r.VariableName, r => r.Value);
		Assert.Equal(idf, env["IDF_PATH"]);
		Assert.Equal(toolDir, env["IDF_TOOLS_PATH"]);
		Assert.Equal(Path.Combine(toolDir, "python_env", "idf5.1_py_env"), python);
		var path = env["PATH"].Split(Path.PathSeparator);
		Assert.Equal(Path.Combine(toolDir, "tools", "xtensa-esp32-elf", "12.2.0", "xtensa-esp32-elf", "bin"), path[0]);
		// %PATH% is left unexpanded at the end, so the existing PATH follows the tool directories.
		Assert.Equal("%PATH%", path.Last());
		// ${TOOL_PATH} becomes the version directory; the rest keeps the forward slash as written.
		Assert.Equal(Path.Combine(toolDir, "tools", "openocd-esp32", "v0.11.0") + "/openocd-esp32/share", env["OPENOCD_SCRIPTS"]);

		Assert.Equal(new[] { "openocd-esp32 v0.11.0", "xtensa-esp32-elf 12.2.0" }, mgr.FindLocalToolVersions().Select(t => t.ToString()));
		Assert.Equal(Path.Combine(toolDir, "tools", "openocd-esp32", "v0.11.0"), mgr.FindLocalToolVersions()[0].ExtractionPath);

		var required = mgr.DetectRequirements(sdk.Directory, false);
		Assert.Equal(new[] { "openocd-esp32", "xtensa-esp32-elf" }, Names(required));
		// ToolKind equality ignores case.
		var openocd = required.Single(r => r.Root.Equals(new ToolKind("OPENOCD-esp32")));
		Assert.Equal(new[] { "v0.12.0", "v0.11.0" }, openocd.Items.Select(i => i.Name));
		// The recommended version isn't installed, so it has no description; the local one carries
		// its path.
		Assert.Equal(new string[] { null, Path.Combine(toolDir, "tools", "openocd-esp32", "v0.11.0") }, openocd.Items.Select(i => i.Description));

		Assert.Equal(new[] { "openocd-esp32" }, Names(ESPIDFManager.SelectUnsatisfied(required)));
		// With true, the on_request qemu counts as well.
		Assert.Equal(new[] { "openocd-esp32", "qemu-xtensa" }, Names(ESPIDFManager.SelectUnsatisfied(mgr.DetectRequirements(sdk.Directory, true))));
	}

	// The platform_overrides entry that lists this computer's platform replaces the fields it sets; the others don't apply.
	[Fact]
	public void AppliesThePlatformOverrideOfThisComputer()
	{
		var idf = Path.Combine(checkouts, "v5.1.2", "esp-idf");
		MakeCheckout(idf, "5.1.2", "{\"tools\":[" + Tool("qemu-xtensa", "on_request", ServeTool("qemu-xtensa", "8.0.0"), overrides:
			$"[{{\"install\":\"never\",\"platforms\":[\"no-such-platform\"]}},{{\"install\":\"always\",\"export_paths\":[[\"qemu-xtensa\",\"bin2\"]],\"platforms\":[\"win32\",\"{ToolsJsonFile.CurrentPlatform}\"]}}]") + "]}");
		Unpacked("qemu-xtensa", "8.0.0");

		Assert.Equal(new[] { "qemu-xtensa" }, Names(mgr.DetectRequirements(idf, false)));
		var env = mgr.FindInstalledSDKs()[0].GetEnvironment().vars.Records.ToDictionary(r => r.VariableName, r => r.Value);
		// bin2 comes from the override.
		Assert.StartsWith(Path.Combine(toolDir, "tools", "qemu-xtensa", "8.0.0", "qemu-xtensa", "bin2") + Path.PathSeparator, env["PATH"]);
	}

	[Fact]
	public void FindsCheckoutsByVersionCmakeAdfAndRegistration()
	{
		var cmakeOnly = Path.Combine(checkouts, "master");
		MakeCheckout(cmakeOnly, "0", "{\"tools\":[]}");
		File.Delete(Path.Combine(cmakeOnly, "version.txt"));
		Directory.CreateDirectory(Path.Combine(cmakeOnly, "tools", "cmake"));
		// With no version.txt the version is read from version.cmake: 6.0.1.
		File.WriteAllText(Path.Combine(cmakeOnly, "tools", "cmake", "version.cmake"), "set(IDF_VERSION_MAJOR 6)\nset(IDF_VERSION_MINOR 0)\nset(IDF_VERSION_PATCH 1)\n");
		var adf = Path.Combine(checkouts, "esp-adf", "v2.6");
		MakeCheckout(Path.Combine(adf, "esp-idf"), "5.0", "{\"tools\":[]}");
		// components/audio_pipeline marks the ADF root. The SDK directory is that root, and
		// IDF_PATH is its inner esp-idf.
		Directory.CreateDirectory(Path.Combine(adf, "components", "audio_pipeline"));
		var outside = Path.Combine(dir, "elsewhere", "idf");
		MakeCheckout(outside, "4.4", "{\"tools\":[]}");
		Directory.CreateDirectory(Path.Combine(checkouts, "not-a-checkout"));

		// Registers a checkout outside the checkouts directory.
		mgr.SelectESP_IDFCheckout("esp-idf-", outside);

		var sdks = mgr.FindInstalledSDKs();
		Assert.Equal(new[] { ("6.0.1", cmakeOnly, false), ("5.0", adf, true), ("4.4", outside, false) }, sdks.Select(s => (s.Version, s.Directory, s.IsADF)));
		var env = sdks[1].GetEnvironment().vars.Records.ToDictionary(r => r.VariableName, r => r.Value);
		Assert.Equal((Path.Combine(adf, "esp-idf"), adf), (env["IDF_PATH"], env["ADF_PATH"]));
		// A directory with no checkout in it can't be registered.
		Assert.Throws<Exception>(() => mgr.SelectESP_IDFCheckout("esp-idf-", Path.Combine(checkouts, "not-a-checkout")));
	}

	// git from ESP-IDF's idf-git tool, in a tool directory whose path has a space (as in C:\Users\John Doe\.espressif).
	[Fact]
	public void FetchesTheSubmodulesWithAGitInAFolderWithASpace()
	{
		mgr.PreferredLocalDirectory = Path.Combine(dir, "John Doe", ".espressif");
		// The file is named git.exe even here; it is a shell script placed where the idf-git tool
		// would be.
		var git = Path.Combine(mgr.ToolsDirectory, "idf-git", "2.39.2", "cmd", "git.exe");
		Directory.CreateDirectory(Path.GetDirectoryName(git));
		// The script writes git.log into its working directory, so the log appears in the checkout
		// only if git runs there.
		File.WriteAllText(git, "#!/bin/sh\necho \"$@\" > git.log\n");
		// SetUnixFileMode throws on Windows, so this test runs only on Unix-like systems.
		File.SetUnixFileMode(git, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		var idf = Path.Combine(checkouts, "master", "esp-idf");
		MakeCheckout(idf, "6.0", "{\"tools\":[]}");
		Directory.CreateDirectory(Path.Combine(idf, ".git"));

		mgr.UpdateGitSubmodules("esp-idf-", idf);

		Assert.Equal("submodule update --init --recursive\n", File.ReadAllText(Path.Combine(idf, "git.log")));
	}

	[Fact]
	public void DownloadJobsDownloadCheckAndUnpackTheMissingTools()
	{
		MakeCheckout(Path.Combine(checkouts, "v5.1.2", "esp-idf"), "5.1.2", ToolsJson());
		Unpacked("xtensa-esp32-elf", "12.2.0");
		var sdk = mgr.FindInstalledSDKs()[0];

		Assert.All(ESPIDFManager.SelectUnsatisfied(mgr.DetectRequirements(sdk.Directory, true)), r => Assert.True(Install(r)));

		Assert.Equal(new[] { "openocd-esp32 v0.12.0", "qemu-xtensa 8.0.0", "xtensa-esp32-elf 12.2.0" }, mgr.FindLocalToolVersions().Select(t => t.ToString()));
		Assert.Equal("tool 8.0.0", File.ReadAllText(Path.Combine(toolDir, "tools", "qemu-xtensa", "8.0.0", "qemu-xtensa", "bin", "qemu-xtensa")));
		Assert.Equal(Padding, File.ReadAllText(Path.Combine(toolDir, "tools", "qemu-xtensa", "8.0.0", "qemu-xtensa", "share", "data")));
		// Once every download has succeeded, nothing remains unsatisfied.
		Assert.Empty(ESPIDFManager.SelectUnsatisfied(mgr.DetectRequirements(sdk.Directory, true)));
		Assert.Empty(mgr.FindLocalPackageRepositories());	// the downloaded archives are gone
	}

	[Theory]
	[InlineData("sha256")]
	[InlineData("size")]
	public void ADownloadJobRefusesAnArchiveOfTheWrongHashOrSize(string wrong)
	{
		// 64 zeros is a well-formed but wrong SHA-256; 5 is smaller than any of these archives.
		var compiler = wrong == "sha256" ? ServeTool("xtensa-esp32-elf", "12.2.0", sha256: new string('0', 64)) : ServeTool("xtensa-esp32-elf", "12.2.0", size: 5);
		MakeCheckout(Path.Combine(checkouts, "v5.1.2", "esp-idf"), "5.1.2", ToolsJson(compiler));

		Assert.False(Install(Compiler()));
		Assert.Empty(mgr.FindLocalToolVersions());
		// A failed check leaves neither an unpacked tool nor the archive behind.
		Assert.Empty(mgr.FindLocalPackageRepositories());
	}

	[Fact]
	public void AnArchiveThatDoesNotUnpackLeavesNoToolVersion()
	{
		MakeCheckout(Path.Combine(checkouts, "v5.1.2", "esp-idf"), "5.1.2", ToolsJson(ServeTool("xtensa-esp32-elf", "12.2.0", data: Encoding.ASCII.GetBytes("not an archive"))));

		Assert.False(Install(Compiler()));
		Assert.Empty(mgr.FindLocalToolVersions());
	}

	[Fact]
	public void ADownloadJobUsesAnArchiveAlreadyDownloadedWithTheRightHash()
	{
		MakeCheckout(Path.Combine(checkouts, "v5.1.2", "esp-idf"), "5.1.2", ToolsJson());
		Directory.CreateDirectory(Path.Combine(toolDir, "dist"));
		// The server no longer has the archive, so success means the copy in dist was used.
		File.Move(Path.Combine(served, "xtensa-esp32-elf-12.2.0.zip"), Path.Combine(toolDir, "dist", "xtensa-esp32-elf-12.2.0.zip"));

		Assert.True(Install(Compiler()));
		Assert.Equal("xtensa-esp32-elf 12.2.0", Assert.Single(mgr.FindLocalToolVersions()).ToString());
	}

	IOutlineSource Compiler() => mgr.DetectRequirements(mgr.FindInstalledSDKs()[0].Directory, false).Single(r => r.Root.Name == "xtensa-esp32-elf");

	// The job ESPIDFSelectionDialog's model sets up for a tag (the model itself is nested in a WPF control).
	Outcome<bool> InstallTag(string tag, string destination)
	{
		var job = new ArchiveDownloadJob(mgr.Downloader, tag)
		{
			TargetDirectory = destination,
			ArchiveTemporaryOutputPath = destination + @".zip",
			ArchiveURL = mgr.Context.Rules.IDFTagArchiveURL.Replace("{VERSION}", tag),
			PathRenamerForZipFiles = ESPIDFManager.RenameFirstComponent,
			SimplifiedProgressMapping = true
		};
		return Run(StagedTask.Create("Installing ESP-IDF", job.Chunks), ctx => job.Run(ctx));
	}

	[Fact]
	public void ArchiveDownloadJobInstallsATagsZipUnderEspIdf()
	{
		File.WriteAllBytes(Path.Combine(served, "esp-idf-v5.2.zip"), Zip(("esp-idf-v5.2/version.txt", "v5.2"), ("esp-idf-v5.2/tools/tools.json", "{\"tools\":[]}")));
		var destination = Path.Combine(mgr.InstallationDir, "v5.2");

		Assert.True(InstallTag("v5.2", destination).Value);

		Assert.Equal("v5.2", File.ReadAllText(Path.Combine(destination, "esp-idf", "version.txt")));
		Assert.False(File.Exists(destination + ".zip"));
		var sdk = Assert.Single(mgr.FindInstalledSDKs());
		Assert.Equal(("5.2", Path.Combine(destination, "esp-idf")), (sdk.Version, sdk.Directory));

		// A missing tag makes the job return false rather than throw.
		Assert.False(InstallTag("v9.9", Path.Combine(mgr.InstallationDir, "v9.9")).Value);	// no such tag on the server
	}

	[Fact]
	public void ResetsTheDirectories()
	{
		Environment.SetEnvironmentVariable("IDF_TOOLS_PATH", null);	// only these tests read it
		mgr.ResetToDefaultDirectories();
		var home = Environment.GetEnvironmentVariable("HOME");
		// The defaults are derived from HOME, so this holds on Unix-like systems only.
		Assert.Equal((home + "/.espressif", home + "/esp"), (mgr.PreferredLocalDirectory, mgr.PreferredGlobalDirectory));
	}

	[Fact]
	public void ListsTheExamplesOfACheckout()
	{
		var idf = Path.Combine(checkouts, "v5.1.2", "esp-idf");
		MakeCheckout(idf, "5.1.2", "{\"tools\":[]}");

		var samples = new EspIdfSampleFinder(idf, true).GetItems();

		Assert.Equal(new[] { Path.Combine("get-started", "blink"), Path.Combine("protocols", "http_server", "simple") }, samples.Select(s => s.DisplayName));
		Assert.Equal(Path.Combine(idf, "examples", "get-started", "blink"), samples[0].Identifier);
		Assert.Equal("# Blink", samples[0].Describe());
		// http_server/simple has no readme.
		Assert.EndsWith("doesn't exist.", samples[1].Describe());
		Assert.Empty(new EspIdfSampleFinder(idf, false).GetItems());	// no Makefile projects
	}
}
