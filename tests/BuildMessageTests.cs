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
	static string DataDir(string area, [CallerFilePath] string source = null) => Path.Combine(Path.GetDirectoryName(source), "data", area);

	class FolderResolver : IPathResolver3
	{
		readonly string _Dir;
		public FolderResolver(string dir) { _Dir = dir; }
		public DocumentPath Resolve(string path) => new DocumentPath(Path.Combine(_Dir, path));
	}

	static List<RangedMessage> ParseLog(string[] lines, IPathResolver3 resolver, List<LexicalToken> tokens = null)
	{
		var set = GccOutputParsers.CreateExtensionSet();
		var pipeline = new ParserPipeline(set.Providers, set.Finders, resolver);
		var messages = new List<RangedMessage>();
		pipeline.ResultProduced += messages.Add;
		for (int i = 0; i < lines.Length; i++)
			tokens?.Add(pipeline.ResolveToken(i, lines[i]));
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
		Assert.Equal(SortOrder.Ascending, error.Severity);
		Assert.Equal("too many arguments to function 'set_led'", error.Message);
		Assert.Equal((6, 4), (error.Location.Position.Line, error.Location.Position.CharOffset));
		Assert.Equal(new[] { "in main", "declared here" }, error.Notes.Select(n => n.ToString()));
		Assert.Equal((2, 5), (error.Notes[1].Location.Position.Line, error.Notes[1].Location.Position.CharOffset));
		Assert.Equal((6, 12), (messages[1].Range.Start, messages[1].Range.End));

		// The token of a message line covers "file:line:col" (what the terminal turns into a link).
		Assert.Equal((0, "inc/board.h:5:9".Length), (tokens[3].Start, tokens[3].Length));
		Assert.Equal(0, tokens[4].Length);

		var sb = new StringBuilder();
		error.AppendTo(sb);
		var text = sb.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
		Assert.Equal($"[Error error  {Path.Combine(dir, "src", "main.c")}:6:4] too many arguments to function 'set_led'", text[0]);
		Assert.Equal(new[] { "\tNone " + Path.Combine(dir, "src", "main.c") + ":2:5 note declared here" }, text.Where(l => l.StartsWith("\tNone")));

		var span = new TextRange2(error.Location.Position, new ZalmeZa.Editor.Coordinates.SourceCoordinates(6, 11));
		var fragment = TextFragment.CreateFragments(File.ReadAllText(error.Location.File.FullPath), new[] { span }, 200).Single();
		Assert.Equal("set_led", fragment.SpanText);
	}
}

public class EclipseProjectTests : System.IDisposable
{
	readonly string _Workspace = Path.Combine(Path.GetTempPath(), "h8eclipse" + System.Guid.NewGuid().ToString("N"));
	readonly List<string> _Errors = new List<string>();

	class Sink : ILogSink
	{
		readonly List<string> _Errors;
		public Sink(List<string> errors) { _Errors = errors; }
		public void WriteError(System.Exception exception, string message) => _Errors.Add(message + ": " + exception.Message);
	}

	public void Dispose() => Directory.Delete(_Workspace, true);

	string Touch(string relativePath)
	{
		string path = Path.Combine(_Workspace, relativePath);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, "");
		return path;
	}

	const string Mcu = "com.st.stm32cube.ide.mcu.gnu.managedbuild";

	static string Configuration(string id, string name) => $@"
		<cconfiguration id=""{id}"">
			<storageModule moduleId=""cdtBuildSystem"" version=""4.0.0"">
				<configuration artifactName=""${{ProjName}}"" id=""{id}"" name=""{name}"">
					<folderInfo id=""{id}."">
						<toolChain id=""tc"" superClass=""{Mcu}.toolchain.exe.debug"">
							<tool id=""cc"" superClass=""{Mcu}.tool.c.compiler"">
								<option id=""d1"" superClass=""{Mcu}.tool.c.compiler.option.definedsymbols""><listOptionValue value=""DEBUG""/><listOptionValue value=""USE_HAL_DRIVER""/><listOptionValue value="" STM32F407xx ""/></option>
								<option id=""i1"" superClass=""{Mcu}.tool.c.compiler.option.includepaths""><listOptionValue value=""../Core/Inc""/><listOptionValue value=""&quot;${{workspace_loc:/Shared/inc}}&quot;""/></option>
							</tool>
							<tool id=""ld"" superClass=""{Mcu}.tool.c.linker"">
								<option id=""l1"" superClass=""{Mcu}.tool.c.linker.option.libraries""><listOptionValue value=""motor""/><listOptionValue value="":libcustom.a""/><listOptionValue value=""absent""/></option>
								<option id=""l2"" superClass=""{Mcu}.tool.c.linker.option.directories""><listOptionValue value=""../Lib""/><listOptionValue value=""${{ProjDirPath}}/Lib2""/></option>
							</tool>
						</toolChain>
					</folderInfo>
					<sourceEntries>
						<entry excluding=""Middlewares"" flags=""VALUE_WORKSPACE_PATH|RESOLVED"" kind=""sourcePath"" name=""""/>
						<entry flags=""VALUE_WORKSPACE_PATH|RESOLVED"" kind=""sourcePath"" name=""Core""/>
					</sourceEntries>
				</configuration>
			</storageModule>
		</cconfiguration>";

	[Fact]
	public void Stm32CubeIdeProjectGivesConfigurationsOptionsLibrariesAndSources()
	{
		string proj = Path.Combine(_Workspace, "Blinky");
		string main = Touch("Blinky/Core/Src/main.c"), hal = Touch("Drivers/STM32F4xx_HAL_Driver/Src/stm32f4xx_hal.c");
		Touch("Blinky/Core/Inc/main.h"); Touch("Blinky/Core/readme.txt"); Touch("Middlewares/FreeRTOS/tasks.c"); Touch("Shared/inc/common.h");
		string motor = Touch("Blinky/Lib/libmotor.a"), custom = Touch("Blinky/Lib2/libcustom.a");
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
		Assert.Contains("broken", Assert.Single(_Errors));
		var debug = Assert.Single(project.ValidConfigurations);
		Assert.Equal(EclipseProject.BuildKind.Debug, debug.Kind);

		var toolChain = debug.GetToolChain(Permissions2.Read | Permissions2.Execute);
		Assert.Throws<System.Exception>(() => debug.GetToolChain(Permissions2.Write));
		Assert.Equal(new[] { "DEBUG", "STM32F407xx" }, toolChain.CCompiler.GetOptionValues($"{Mcu}.tool.c.compiler.option.definedsymbols", "USE_HAL_DRIVER"));
		Assert.Equal(new[] { Path.Combine(proj, "Core", "Inc"), Path.Combine(_Workspace, "Shared", "inc") },
			toolChain.CCompiler.GetOptionValues($"{Mcu}.tool.c.compiler.option.includepaths", MarkerKind.Error));
		Assert.Throws<System.Exception>(() => toolChain.CCompiler.GetOptionValues("no.such.option"));
		Assert.Equal(new[] { motor, custom }, toolChain.CLinker.ResolveLibraries($"{Mcu}.tool.c.linker.option.libraries", $"{Mcu}.tool.c.linker.option.directories"));

		Assert.Equal(Path.Combine(proj, "Lib"), project.ResolveLocation("\"${workspace_loc:/${ProjName}/Lib}\"", MarkerKind.None));
		Assert.Equal(Path.Combine(_Workspace, "Middlewares", "FreeRTOS"), project.ResolveLocation("$%7BPARENT-1-PROJECT_LOC%7D/Middlewares/FreeRTOS", MarkerKind.None));
		Assert.Null(project.ResolveLocation("Missing/dir", MarkerKind.None));
		Assert.Equal(Path.Combine(proj, "Missing", "dir"), project.ResolveLocation("Missing/dir", MarkerKind.Warning));
		project.LocationUnresolved += (s, e) => e.ResolvedPath = e.RequestedPath == "Moved" ? Path.Combine(proj, "Lib") : null;
		Assert.Equal(Path.Combine(proj, "Lib"), project.ResolveLocation("Moved", MarkerKind.None));

		var sources = debug.GetSourceFiles().Select(s => s.Path).OrderBy(p => p).ToArray();
		Assert.Equal(new[] { Path.Combine(proj, "Core", "Inc", "main.h"), main, hal }.OrderBy(p => p), sources);
	}
}
