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
