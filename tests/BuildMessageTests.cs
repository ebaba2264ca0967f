using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.BuildLog;

public class BuildMessageTests
{
	/// <summary>
	/// CallerFilePath is filled in at compile time, so the data folder is found beside this source
	/// file rather than beside the test binaries.
	/// </summary>
	static string DataDir(string area, [CallerFilePath] string source = null) => Path.Combine(Path.GetDirectoryName(source), "data", area);

	/// <summary>
	/// Resolves every reported path against one fixed folder. Path.Combine returns a rooted path
	/// unchanged, so absolute paths in a log skip the folder.
	/// </summary>
	class FolderResolver : IPathResolver3
	{
		readonly string _Dir;
		public FolderResolver(string dir) { _Dir = dir; }
		public DocumentPath Resolve(string path) => new DocumentPath(Path.Combine(_Dir, path));
	}

	/// <summary>
	/// Collects every message the pipeline emits. When tokens is given, it also gets one token per
	/// input line, in line order.
	/// </summary>
	static List<RangedMessage> ParseLog(string[] lines, IPathResolver3 resolver, List<LexicalToken> tokens = null)
	{
		var set = GccOutputParsers.CreateExtensionSet();
		var pipeline = new ParserPipeline(set.Providers, set.Finders, resolver);
		var messages = new List<RangedMessage>();
		// Subscribe before feeding lines, or messages completed during the loop are lost.
		pipeline.ResultProduced += messages.Add;
		for (int i = 0; i < lines.Length; i++)
		{
			var token = pipeline.ResolveToken(i, lines[i]);
			tokens?.Add(token);
		}
		// A message is only emitted once a later line ends it. Without this call the last message
		// of the log is never produced.
		pipeline.FinishActiveMatch();
		return messages;
	}

	[Fact]
	public void ArmGccBuildLogGivesWarningAndErrorWithContextAndNote()
	{
		string dir = DataDir("buildlog");
		var tokens = new List<LexicalToken>();
		var messages = ParseLog(File.ReadAllLines(Path.Combine(dir, "build.log")), new FolderResolver(dir), tokens);

		Assert.Equal(2, messages.Count);
		var warning = messages[0].Message;
		Assert.Equal(ParsedBuildMessageType.Warning, warning.Type);
		Assert.Equal("unused variable 'unused'", warning.Message);
		Assert.Equal("-Wunused-variable", warning.Code);
		Assert.Equal(Path.Combine(dir, "inc", "board.h"), warning.Location.File.FullPath);
		Assert.Equal((4, 8), (warning.Location.Position.Line, warning.Location.Position.CharOffset));
		Assert.Equal(Path.Combine(dir, "src", "main.c"), warning.Locations.Single().File.FullPath);
		Assert.Equal("in board_led_state", warning.Notes.Single().ToString());
		Assert.Equal((1, 5), (messages[0].Range.Start, messages[0].Range.End));

		var error = messages[1].Message;
		Assert.Equal(ParsedBuildMessageType.Error, error.Type);
		Assert.Equal(SortOrder2.Ascending, error.Severity);
		Assert.Equal("too many arguments to function 'set_led'", error.Message);
		Assert.Equal((6, 4), (error.Location.Position.Line, error.Location.Position.CharOffset));
		Assert.Equal(new[] { "in main", "declared here" }, error.Notes.Select(n => n.ToString()));
		Assert.Equal((2, 5), (error.Notes[1].Location.Position.Line, error.Notes[1].Location.Position.CharOffset));
		Assert.Equal((6, 12), (messages[1].Range.Start, messages[1].Range.End));

		// The token of a message line covers "file:line:col" (what the terminal turns into a link).
		Assert.Equal((0, "inc/board.h:5:9".Length), (tokens[3].Start, tokens[3].Length));
		// A line that is not a message line still gets a token, but an empty one.
		Assert.Equal(0, tokens[4].Length);

		var sb = new StringBuilder();
		error.AppendTo(sb);
		var text = sb.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
		// With no code, the category and the location are separated by two spaces.
		Assert.Equal($"[Error error  {Path.Combine(dir, "src", "main.c")}:6:4] too many arguments to function 'set_led'", text[0]);
		Assert.Equal(new[] { "\tNone " + Path.Combine(dir, "src", "main.c") + ":2:5 note declared here" }, text.Where(l => l.StartsWith("\tNone")));

		var span = new TextRange2(error.Location.Position, new ZalmeZa.Editor.Coordinates.SourceCoordinates(6, 11));
		var fragment = TextFragment.CreateFragments(File.ReadAllText(error.Location.File.FullPath), new[] { span }, 200).Single();
		Assert.Equal("set_led", fragment.SpanText);
		// This range runs past the two-line text, so it yields no fragment. Only the line-1 range,
		// giving "c", remains.
		var stale = new TextRange2(new ZalmeZa.Editor.Coordinates.SourceCoordinates(0, 1), new ZalmeZa.Editor.Coordinates.SourceCoordinates(5, 0));
		Assert.Equal("c", TextFragment.CreateFragments("ab\ncd", new[] { stale, TextRange2.FromLine(1, 0, 1) }, 200).Single().SpanText);
	}

	[Fact]
	public void MakeDirectoryAndCommandLinesGiveWorkingFolderAndTemplateContext()
	{
		string dir = DataDir("buildlog");
		var messages = ParseLog(File.ReadAllLines(Path.Combine(dir, "build2.log")), new FolderResolver(dir));

		Assert.Equal(2, messages.Count);
		var error = messages[0].Message;
		// The make directory lines override the resolver folder, so the file resolves under
		// /home/user/fw/src.
		Assert.Equal(Path.GetFullPath("/home/user/fw/src/tmpl.cpp"), error.Location.File.FullPath);
		Assert.Equal("request for member 'size' in 'value', which is of non-class type 'int'", error.Message);
		Assert.Equal(new[] { "in int twice(T) [with T = int]", "required from here" }, error.Notes.Select(n => n.ToString()));
		Assert.Equal((7, 16), (error.Notes[1].Location.Position.Line, error.Notes[1].Location.Position.CharOffset));
		Assert.Equal((2, 6), (messages[0].Range.Start, messages[0].Range.End));

		var fatal = messages[1].Message;
		// "fatal error" keeps its own category but is typed as an Error.
		Assert.Equal((ParsedBuildMessageType.Error, "fatal error", "missing.h: No such file or directory"), (fatal.Type, fatal.Category, fatal.Message));
		Assert.Equal((8, 10), (messages[1].Range.Start, messages[1].Range.End));

		// "make -w" with a sub-make in lib/, gcc in a UTF-8 locale ("In function ‘main’:").
		var sub = ParseLog(File.ReadAllLines(Path.Combine(dir, "build3.log")), new FolderResolver(dir));
		Assert.Equal(3, sub.Count);
		// Inside the sub-make, the file resolves under lib/. After it leaves, paths fall back to
		// the outer folder. The UTF-8 quotes are stripped from the function name.
		Assert.Equal((Path.GetFullPath("/home/user/fw/lib/util.c"), "in util"), (sub[0].Message.Location.File.FullPath, sub[0].Message.Notes.Single().ToString()));
		Assert.Equal((Path.GetFullPath("/home/user/fw/main.c"), "in board_init"), (sub[1].Message.Locations.Single().File.FullPath, sub[1].Message.Notes.Single().ToString()));
		Assert.Equal((Path.GetFullPath("/home/user/fw/main.c"), "in main"), (sub[2].Message.Location.File.FullPath, sub[2].Message.Notes.Single().ToString()));
	}

	[Fact]
	public void MatcherRulesForColorsWindowsPathsMissingColumnsAndLoneNotes()
	{
		var messages = ParseLog(new[]
		{
			"\x1b[01m\x1b[Ksrc/a.c:4:2: \x1b[01;35m\x1b[Kwarning: \x1b[m\x1b[Kunused [\x1b[01;35m\x1b[K-Wunused\x1b[m\x1b[K]",
			"C:\\fw\\main.c:12: error: old style",
			"random output",
			"src/b.c:3:1: note: standalone",
			"      |     ^",
			"src/c.c: In function 'f':",
			"Linking...",
		}, new FolderResolver("/fw"));

		// "random output" and "Linking..." produce nothing. The lone note and the trailing context
		// line each become a Note of their own.
		Assert.Equal(new[] { ParsedBuildMessageType.Warning, ParsedBuildMessageType.Error, ParsedBuildMessageType.Note, ParsedBuildMessageType.Note }, messages.Select(m => m.Message.Type));
		// Color escape codes are stripped before matching, and the code comes from the bracketed
		// "[-Wunused]".
		Assert.Equal(("unused", "-Wunused", 3, 1), (messages[0].Message.Message, messages[0].Message.Code, messages[0].Message.Location.Position.Line, messages[0].Message.Location.Position.CharOffset));
		Assert.EndsWith("main.c", messages[1].Message.Location.File.FullPath);
		// The drive-letter colon is not taken as a separator. A missing column gives offset 0, and
		// a one-line message has Start equal to End.
		Assert.Equal((11, 0, 1, 1), (messages[1].Message.Location.Position.Line, messages[1].Message.Location.Position.CharOffset, messages[1].Range.Start, messages[1].Range.End));
		Assert.Equal(("standalone", 3, 4), (messages[2].Message.Message, messages[2].Range.Start, messages[2].Range.End));
		// A context line that no message follows gives a note, never an error.
		Assert.Equal((null, "in f"), (messages[3].Message.Message, messages[3].Message.Notes.Single().ToString()));
	}
}

public class EclipseProjectTests : System.IDisposable
{
	/// <summary>
	/// xUnit creates a fresh instance per test, so each test gets its own uniquely named workspace,
	/// and Dispose removes it.
	/// </summary>
	readonly string _Workspace = Path.Combine(Path.GetTempPath(), "h8eclipse" + System.Guid.NewGuid().ToString("N"));
	readonly List<string> _Errors = new List<string>();

	class Sink : ILogSink
	{
		readonly List<string> _Errors;
		public Sink(List<string> errors) { _Errors = errors; }
		public void WriteError(System.Exception exception, string message) => _Errors.Add(message + ": " + exception.Message);
	}

	public void Dispose() => Directory.Delete(_Workspace, true);

	/// <summary>
	/// Creates an empty file, with any missing folders, and returns its full path.
	/// </summary>
	string Touch(string relativePath)
	{
		string path = Path.Combine(_Workspace, relativePath);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, "");
		return path;
	}

	const string Mcu = "com.st.stm32cube.ide.mcu.gnu.managedbuild";

	/// <summary>
	/// "${{" in this interpolated string yields a literal "${", so the XML holds ${ProjName} and
	/// ${workspace_loc:...} for the project to expand.
	/// </summary>
	static string Configuration(string id, string name) => $@"
		<cconfiguration id=""{id}"">
			<storageModule moduleId=""cdtBuildSystem"" version=""4.0.0"">
				<configuration artifactName=""${{ProjName}}"" id=""{id}"" name=""{name}"">
					<folderInfo id=""{id}."">
						<toolChain id=""tc"" superClass=""{Mcu}.toolchain.exe.debug"">
							<tool id=""cc"" superClass=""{Mcu}.tool.c.compiler"">
								<option id=""d1"" superClass=""{Mcu}.tool.c.compiler.option.definedsymbols""><listOptionValue value=""DEBUG""/><listOptionValue value=""USE_HAL_DRIVER""/><listOptionValue value="" STM32F407xx ""/></option>
								<option id=""i1"" superClass=""{Mcu}.tool.c.compiler.option.includepaths""><listOptionValue value=""../Core/Inc""/><listOptionValue value=""&quot;${{workspace_loc:/Shared/inc}}&quot;""/><listOptionValue value=""&quot;${{workspace_loc:/${{ProjName}}/Drivers/CMSIS/Include}}&quot;""/></option>
							</tool>
							<tool id=""ld"" superClass=""{Mcu}.tool.c.linker"">
								<option id=""l1"" superClass=""{Mcu}.tool.c.linker.option.libraries""><listOptionValue value=""motor""/><listOptionValue value="":libcustom.a""/><listOptionValue value=""absent""/></option>
								<option id=""l2"" superClass=""{Mcu}.tool.c.linker.option.directories""><listOptionValue value=""../Lib""/><listOptionValue value=""${{ProjDirPath}}/Lib2""/></option>
							</tool>
						</toolChain>
					</folderInfo>
					<sourceEntries>
						<entry excluding=""Middlewares"" flags=""VALUE_WORKSPACE_PATH|RESOLVED"" kind=""sourcePath"" name=""""/>
						<entry excluding=""Tests"" flags=""VALUE_WORKSPACE_PATH|RESOLVED"" kind=""sourcePath"" name=""Core""/>
					</sourceEntries>
				</configuration>
			</storageModule>
		</cconfiguration>";

	[Fact]
	public void Stm32CubeIdeProjectGivesConfigurationsOptionsLibrariesAndSources()
	{
		string proj = Path.Combine(_Workspace, "Blinky");
		string main = Touch("Blinky/Core/Src/main.c"), hal = Touch("Drivers/STM32F4xx_HAL_Driver/Src/stm32f4xx_hal.c");
		// These are decoys: readme.txt, the excluded Middlewares and Core/Tests files, and headers
		// outside the project, none of which may show up as sources.
		Touch("Blinky/Core/Inc/main.h"); Touch("Blinky/Core/readme.txt"); Touch("Middlewares/FreeRTOS/tasks.c"); Touch("Shared/inc/common.h");
		Touch("Blinky/Drivers/CMSIS/Include/core_cm4.h"); Touch("Blinky/Core/Tests/test_motor.c");
		string motor = Touch("Blinky/Lib/libmotor.a"), custom = Touch("Blinky/Lib2/libcustom.a");
		// Without .project and .cproject, the folder is not a project.
		Assert.False(EclipseProject.IsProjectDirectory(proj));
		File.WriteAllText(Path.Combine(proj, ".project"), @"<?xml version=""1.0"" encoding=""UTF-8""?>
<projectDescription><name>Blinky</name><linkedResources>
	<link><name>Drivers/HAL</name><type>2</type><locationURI>PARENT-1-PROJECT_LOC/Drivers/STM32F4xx_HAL_Driver</locationURI></link>
	<link><name>Middlewares/FreeRTOS</name><type>2</type><locationURI>PARENT-1-PROJECT_LOC/Middlewares/FreeRTOS</locationURI></link>
	<link><name>Drivers</name><type>2</type><locationURI>virtual:/virtual</locationURI></link>
</linkedResources></projectDescription>");
		File.WriteAllText(Path.Combine(proj, ".cproject"), @"<?xml version=""1.0"" encoding=""UTF-8""?>
<cproject><storageModule moduleId=""org.eclipse.cdt.core.settings"">"
			+ Configuration($"{Mcu}.config.exe.debug.1", "Debug") + Configuration($"{Mcu}.config.exe.release.2", "Release")
			+ @"<cconfiguration id=""broken""/></storageModule></cproject>");
		Assert.True(EclipseProject.IsProjectDirectory(proj));

		var project = new EclipseProject(proj, new Sink(_Errors));
		Assert.Equal("Blinky", project.ProjectName);
		Assert.Equal(new[] { "Debug", "Release" }, project.Configurations.Select(c => c.ToString()));
		// The broken configuration is logged once and skipped. Release is listed but is not among
		// the valid configurations.
		Assert.Contains("broken", Assert.Single(_Errors));
		var debug = Assert.Single(project.ValidConfigurations);
		Assert.Equal(EclipseProject.BuildKind.Debug, debug.Kind);

		var toolChain = debug.GetToolChain(Permissions2.Read | Permissions2.Execute);
		// Asking for write access to the tool chain throws.
		Assert.Throws<System.Exception>(() => debug.GetToolChain(Permissions2.Write));
		// The second argument drops USE_HAL_DRIVER, and " STM32F407xx " comes back trimmed.
		Assert.Equal(new[] { "DEBUG", "STM32F407xx" }, toolChain.CCompiler.GetOptionValues($"{Mcu}.tool.c.compiler.option.definedsymbols", "USE_HAL_DRIVER"));
		// "../Core/Inc" lands in proj/Core/Inc. The quoted workspace_loc entries lose their
		// quotes, and ${ProjName} expands to Blinky.
		Assert.Equal(new[] { Path.Combine(proj, "Core", "Inc"), Path.Combine(_Workspace, "Shared", "inc"), Path.Combine(proj, "Drivers", "CMSIS", "Include") },
			toolChain.CCompiler.GetOptionValues($"{Mcu}.tool.c.compiler.option.includepaths", MarkerKind.Error));
		Assert.Throws<System.Exception>(() => toolChain.CCompiler.GetOptionValues("no.such.option"));
		// "motor" is found as libmotor.a in ../Lib, while ":libcustom.a" names the file exactly
		// and is found via ${ProjDirPath}/Lib2. "absent" matches no file and is dropped.
		Assert.Equal(new[] { motor, custom }, toolChain.CLinker.ResolveLibraries($"{Mcu}.tool.c.linker.option.libraries", $"{Mcu}.tool.c.linker.option.directories"));

		Assert.Equal(Path.Combine(proj, "Lib"), project.ResolveLocation("\"${workspace_loc:/${ProjName}/Lib}\"", MarkerKind.None));
		// URL-encoded braces (%7B, %7D) are decoded before PARENT-1-PROJECT_LOC resolves to the
		// workspace.
		Assert.Equal(Path.Combine(_Workspace, "Middlewares", "FreeRTOS"), project.ResolveLocation("$%7BPARENT-1-PROJECT_LOC%7D/Middlewares/FreeRTOS", MarkerKind.None));
		Assert.Null(project.ResolveLocation("Missing/dir", MarkerKind.None));
		// A missing location gives null with MarkerKind.None, but with Warning it still returns
		// the combined path.
		Assert.Equal(Path.Combine(proj, "Missing", "dir"), project.ResolveLocation("Missing/dir", MarkerKind.Warning));
		// The handler is asked only for unresolved locations and supplies the path through
		// ResolvedPath.
		project.LocationUnresolved += (s, e) => e.ResolvedPath = e.RequestedPath == "Moved" ? Path.Combine(proj, "Lib") : null;
		Assert.Equal(Path.Combine(proj, "Lib"), project.ResolveLocation("Moved", MarkerKind.None));

		var sources = debug.GetSourceFiles().Select(s => s.Path).OrderBy(p => p).ToArray();
		// Drivers is a virtual folder, so only the linked HAL source appears, not the files on
		// disk under Blinky/Drivers. The Middlewares link is excluded, and so is Core/Tests.
		Assert.Equal(new[] { Path.Combine(proj, "Core", "Inc", "main.h"), main, hal }.OrderBy(p => p), sources);
	}
}

public class BspDataTests
{
	/// <summary>
	/// Lines this filter accepts are left out of matching, which is why configCPU_CLOCK_HZ is never
	/// matched.
	/// </summary>
	class PrefixFilter : IFilter
	{
		public bool Accepts(string text) => text.StartsWith("#define configCPU");
	}

	static BSPEngine.ConfigurationFileTemplate FreeRtosTemplate() => new BSPEngine.ConfigurationFileTemplate
	{
		TargetFileName = "FreeRTOSConfig.h",
		PropertyClasses = new[]
		{
			new BSPEngine.ConfigurationFilePropertyClass
			{
				// Group 2 captures the padding so the rewrite can reuse it through {1} in
				// Template.
				NormalRegex = new BSPEngine.SerializableRegularExpression(@"^#define[ \t]+([A-Za-z0-9_]+)([ \t]+)(.*)$"),
				UndefRegex = new BSPEngine.SerializableRegularExpression(@"^#undef[ \t]+([A-Za-z0-9_]+)"),
				NameIndex = 1, IndentIndex = 2, ValueIndex = 3,
				Template = "#define {name}{1}{value}", UndefTemplate = "#undef {0}",
				Properties = new[] { "configUSE_PREEMPTION", "configCPU_CLOCK_HZ", "configTICK_RATE_HZ", "configMAX_PRIORITIES", "configUSE_IDLE_HOOK", "configUSE_TRACE_FACILITY" },
			}
		}
	};

	[Fact]
	public void FreeRtosConfigTickRateIsMatchedAndRewrittenAlone()
	{
		string[] lines =
		{
			"#ifndef FREERTOS_CONFIG_H",
			"#define FREERTOS_CONFIG_H",
			"#define configUSE_PREEMPTION                     1",
			"#define configCPU_CLOCK_HZ                       ( SystemCoreClock )",
			"#define configTICK_RATE_HZ                       1000",
			"#define configMAX_PRIORITIES                     ( 7 )",
			"#ifdef USE_HOOKS",
			"#define configUSE_IDLE_HOOK                      1",
			"#else",
			"#define configUSE_IDLE_HOOK                      0",
			"#endif",
			"#undef configUSE_TRACE_FACILITY",
			"#endif /* FREERTOS_CONFIG_H */",
		};
		var matched = PropertyFileProcessor.MatchProperties(lines, FreeRtosTemplate(), new PrefixFilter());
		// Not in the list, filtered out, or defined twice: not matched. #undef: empty value.
		Assert.Equal(new[] { "configUSE_PREEMPTION = 1", "configTICK_RATE_HZ = 1000", "configMAX_PRIORITIES = ( 7 )", "configUSE_TRACE_FACILITY = " }, matched.Select(m => m.ToString()));

		var values = matched.ToDictionary(m => m.Key, m => m.Value);
		values["configTICK_RATE_HZ"] = "500";
		var changes = PropertyFileProcessor.GenerateChanges(matched, values);
		// Only properties whose value changed produce a change.
		var change = Assert.Single(changes);
		var rewritten = (string[])lines.Clone();
		rewritten[change.LineNumber] = change.Text;
		Assert.Equal(lines.Select((l, i) => i == 4 ? "#define configTICK_RATE_HZ                       500" : l), rewritten);

		values["configMAX_PRIORITIES"] = "";
		// An empty value turns the definition into an #undef.
		Assert.Equal("#undef configMAX_PRIORITIES", PropertyFileProcessor.GenerateChanges(matched, values).Single(c => c.LineNumber == 5).Text);
		values["configUSE_TRACE_FACILITY"] = "1";
		// An #undef line has no captured padding, so the new #define gets a single space.
		Assert.Equal("#define configUSE_TRACE_FACILITY 1", PropertyFileProcessor.GenerateChanges(matched, values).Single(c => c.LineNumber == 11).Text);
	}

	static BSPEngine.PropertyList Options() => new BSPEngine.PropertyList
	{
		PropertyGroups = new[]
		{
			new BSPEngine.PropertyGroup
			{
				// This ID is prepended to each property ID, so values are looked up as
				// "com.sysprogs.bspoptions.fpu". The second group has no ID, so its key is just
				// "specs".
				UniqueID = "com.sysprogs.bspoptions.",
				Properties = new[]
				{
					new BSPEngine.PropertyEntry { UniqueID = "fpu", GNUPrefix = "-mfpu=" },
					new BSPEngine.PropertyEntry { UniqueID = "lto", GNUPrefix = "-flto", OmitPrefixIfEmpty = true },
					new BSPEngine.PropertyEntry { UniqueID = "opt", GNUPrefix = "-O", OmitPrefixIfEmpty = true },
					new BSPEngine.PropertyEntry { UniqueID = "unset", GNUPrefix = "-x" },
				}
			},
			new BSPEngine.PropertyGroup { Properties = new[] { new BSPEngine.PropertyEntry { UniqueID = "specs" } } },
		}
	};

	[Fact]
	public void CommandComposerBuildsFlagsAndSplitsArguments()
	{
		var values = new Dictionary<string, string> { ["com.sysprogs.bspoptions.fpu"] = "fpv4-sp-d16", ["com.sysprogs.bspoptions.lto"] = "", ["com.sysprogs.bspoptions.opt"] = "s", ["specs"] = "--specs=$$SPECS$$" };
		var ideVars = new Dictionary<string, string> { ["SPECS"] = "nano.specs" };
		// lto is empty with OmitPrefixIfEmpty, so no -flto appears, and "unset" has no value, so
		// it adds nothing. $$SPECS$$ is expanded from ideVars. The flags keep property order
		// between the prefix and the suffix.
		Assert.Equal("-mthumb -mfpu=fpv4-sp-d16 -Os --specs=nano.specs -g", CommandComposer.BuildFlags("-mthumb", "-g", Options(), values, ideVars));

		var binding = new BSPEngine.VariableBinding { ToolchainOptionsDefinitions = "-T$$LDSCRIPT$$ -mcpu=$$CPU$$", InitialToolchainOptions = Options(), ShowMdbsMetadata = true };
		var vars = new Dictionary<string, string> { ["LDSCRIPT"] = "STM32F407VG_flash.ld", ["SPECS"] = "nosys.specs" };
		// LDSCRIPT and SPECS come from the second dictionary and CPU only from the third; all of
		// them expand.
		Assert.Equal("-TSTM32F407VG_flash.ld -mcpu=cortex-m4 -mfpu=fpv4-sp-d16 -Os --specs=nosys.specs", CommandComposer.ComposeCommand(binding, vars, new Dictionary<string, string>(values) { ["CPU"] = "cortex-m4" }));
		// A binding with no definitions gives null, not an empty string.
		Assert.Null(CommandComposer.ComposeCommand(new BSPEngine.VariableBinding(), vars, values));
		Assert.Equal("-TSTM32F407VG_flash.ld", CommandComposer.ComposeCommand(new BSPEngine.VariableBinding { ToolchainOptionsDefinitions = "-T$$LDSCRIPT$$", ShowMdbsMetadata = true }, vars, values));

		// Quotes are kept in the argument, and runs of spaces or a trailing space give no empty
		// arguments.
		Assert.Equal(new[] { "arm-none-eabi-gcc", "-c", "\"My Src/main.c\"", "-o", "main.o" }, CommandComposer.SplitArguments("arm-none-eabi-gcc -c \"My Src/main.c\"  -o main.o "));
	}

	[Fact]
	public void ProjectModelFoldersCollectEntriesAndRulesSubstitute()
	{
		var root = new ProjectModel.FolderNode();
		var hal = root.GetOrAddChild("Drivers/STM32F4xx_HAL\\Src");
		// Child lookup accepts both slash kinds and ignores case. The stored name keeps the casing
		// of first creation.
		Assert.Same(hal, root.GetOrAddChild("drivers").GetOrAddChild("stm32f4xx_hal/SRC"));
		Assert.Same(root, root.GetOrAddChild(""));
		hal.AddEntry("stm32f4xx_hal.c", false);
		root.AddEntry("main.c", true);
		// A folder's own entries come before its children's, whatever the order they were added
		// in.
		Assert.Equal(new[] { "main.c", "stm32f4xx_hal.c" }, root.AllEntries.Select(e => e.ToString()));
		Assert.Equal("Drivers", Assert.Single(root.Children).Name);

		var builder = new ProjectModel.RuleBuilder { Name = "HAL", Negated = true };
		builder.Files.Add("$$HAL$$/a.c");
		builder.Include.Add("$$HAL$$/Inc");
		builder.Paths.Add("hal");
		// Apply maps Files and Include through the function and returns a new item. The builder's
		// lists stay untouched, as checked below.
		var rule = new ProjectModel.RuleItem { Text = "hal", Criteria = builder.Build() }.Apply(s => s.Replace("$$HAL$$", "Drivers/HAL"));
		Assert.Equal(new[] { "Drivers/HAL/a.c" }, rule.Criteria.Files);
		Assert.Equal(new[] { "Drivers/HAL/Inc" }, rule.Criteria.Include);
		Assert.Equal(new[] { "hal" }, rule.Criteria.Tags);
		// An empty exclusion list comes back as null.
		Assert.Equal((true, null), (rule.Criteria.IsNegated, rule.Criteria.Exclude));
		Assert.Equal("$$HAL$$/a.c", builder.Files[0]);
	}

	[Fact]
	public void BspDocumentSheetAndTemplateRoundTripThroughXml()
	{
		var doc = new BspDocument
		{
			Name = "STM32F4",
			Boards = new[] { new BspConfig { Identifier = "disco", Variables = new BSPEngine.VariableBinding { Prefix = "-mthumb", InitialToolchainOptions = Options() }, Filters = new[] { new ProjectFilter.FilterEntry { Pattern = "*.c" } }, Debug = new DebugSetup { OnReset = new[] { new BSPEngine.SysVarEntry { Key = "RESET", Value = "1" } } }, Mode = Verbosity.High } }
		};
		var xml = SerializationHelper.SerializeToString(doc);
		var board = SerializationHelper.DeserializeFromString<BspDocument>(xml).Boards.Single();
		Assert.Equal(("disco", "-mthumb", "-mfpu=", "*.c", "RESET", Verbosity.High), (board.Identifier, board.Variables.Prefix, board.Variables.InitialToolchainOptions.PropertyGroups[0].Properties[0].GNUPrefix, board.Filters[0].Pattern, board.Debug.OnReset[0].Key, board.Mode));

		var legacy = SerializationHelper.DeserializeFromString<BspConfig>("<BspConfig><Identifier>old</Identifier><GDBServerAdditionalPath>C:\\tools\\bin</GDBServerAdditionalPath></BspConfig>");
		// The legacy GDBServerAdditionalPath element is turned into a PATH assignment, and
		// ResetCommand falls back to "mon reset".
		Assert.Equal(("old", "PATH=%PATH%;C:\\tools\\bin", "mon reset"), (legacy.Identifier, legacy.AdditionalPath, legacy.ResetCommand));

		var template = SerializationHelper.DeserializeFromString<BSPEngine.ConfigurationFileTemplate>(SerializationHelper.SerializeToString(FreeRtosTemplate()));
		Assert.Equal("configTICK_RATE_HZ", template.PropertyClasses[0].NormalRegex.Match("#define configTICK_RATE_HZ 1000").Groups[1].Value);

		var sheet = new ZalmeZa.RegularExpressions.RegularExpressionSheet
		{
			Items = new ZalmeZa.RegularExpressions.RegularExpressionSheet.Item[]
			{
				new ZalmeZa.RegularExpressions.RegularExpressionSheet.RuleGroup { Name = "gcc", Children = new ZalmeZa.RegularExpressions.RegularExpressionSheet.Item[] {
					new ZalmeZa.RegularExpressions.RegularExpressionSheet.Rule { Name = "message", RegularExpression = @"^(.*):([0-9]+):([0-9]+): (error|warning): (.*)$", Mappings = new[] { new ZalmeZa.RegularExpressions.RegularExpressionSheet.FieldMapping { Field = "File", GroupIndex = 1 } } } } },
				new ZalmeZa.RegularExpressions.RegularExpressionSheet.Rule { Name = "empty", IsEnabled = false },
			}
		};
		var loaded = SerializationHelper.DeserializeFromString<ZalmeZa.RegularExpressions.RegularExpressionSheet>(SerializationHelper.SerializeToString(sheet));
		// Items are stored as base Item, so the derived rule types must survive serialization.
		var group = Assert.IsType<ZalmeZa.RegularExpressions.RegularExpressionSheet.RuleGroup>(loaded.Items[0]);
		var rule = Assert.IsType<ZalmeZa.RegularExpressions.RegularExpressionSheet.Rule>(group.Children[0]);
		Assert.Equal("main.c", rule.CreateRegex().Match("main.c:7:5: error: x").Groups[rule.Mappings[0].GroupIndex].Value);
		Assert.Equal("1 => File", rule.Mappings[0].ToString());
		var disabled = (ZalmeZa.RegularExpressions.RegularExpressionSheet.Rule)loaded.Items[1];
		// A disabled rule with no expression gives no regex.
		Assert.Equal((false, null), (disabled.IsEnabled, disabled.CreateRegex()));
		Assert.NotSame(rule, rule.ShallowClone());
	}
}
