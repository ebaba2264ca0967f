using System;
using System.IO;
using System.Linq;
using Dravidor.GUI.WPF.SmartTextEditors;
using Xunit;

public class DialogModelTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance per test, so each test gets its own folder; Dispose deletes it
	/// with everything in it.
	/// </summary>
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "dravidor-paths-" + Guid.NewGuid().ToString("N"));

	public DialogModelTests()
	{
		Directory.CreateDirectory(Path.Combine(_Dir, "Alder"));
		File.WriteAllText(Path.Combine(_Dir, "alpha.c"), "");
		File.WriteAllText(Path.Combine(_Dir, "beta.txt"), "");
	}

	public void Dispose() => Directory.Delete(_Dir, true);

	/// <summary>
	/// Parses as if the separator at the end of text had just been typed. The anchor starts at the
	/// end, and the cast holds only when the parser starts a session.
	/// </summary>
	PathCompletionSession StartAfterSeparator(string text, out int anchor)
	{
		anchor = text.Length;
		return (PathCompletionSession)new PathCompletionParser().Parse(null, text, ref anchor, '/');
	}

	[Fact]
	public void TypedSeparatorListsTheFolderAndTypingFiltersAndCommits()
	{
		// Only the text after the ';' is taken as the path, and Apply must leave "-I;" in front.
		string text = "-I" + ";" + _Dir + "/";
		var session = StartAfterSeparator(text, out int anchor);
		Assert.Equal(text.Length, anchor);
		Assert.Equal(new[] { "Alder", "alpha.c", "beta.txt" }, session.FilteredSuggestions.Select(s => s.DisplayText));

		// Filtering ignores case, so "AL" keeps both "Alder" and "alpha.c".
		text += "AL";
		var state = session.Complete(text, text.Length, null);
		Assert.Equal(JobState.Pending, state.Handle);
		Assert.True(state.IsOpen);
		Assert.Equal(0, state.Count);
		Assert.Equal(new[] { "Alder", "alpha.c" }, session.FilteredSuggestions.Select(s => s.RawValue));

		int caret = text.Length;
		session.Apply(ref text, ref caret, session.FilteredSuggestions[1], '\t');
		Assert.Equal("-I;" + _Dir + "/alpha.c", text);
		Assert.Equal(text.Length, caret);
	}

	[Fact]
	public void ParserStartsOnlyOnSeparatorsOrCtrlSpaceInExistingRootedFolders()
	{
		var parser = new PathCompletionParser();
		int pos = _Dir.Length + 1;
		Assert.Null(parser.Parse(null, _Dir + "/", ref pos, 'x'));
		pos = 4;
		Assert.Null(parser.Parse(null, "rel/", ref pos, '/'));
		// "/missing/" is 9 characters, so pos is the end of the text.
		pos = _Dir.Length + 9;
		Assert.Null(parser.Parse(null, _Dir + "/missing/", ref pos, '/'));

		string text = _Dir + "/be";
		pos = text.Length;
		// With '\0', the Ctrl+Space start, the anchor moves back to just after the last '/', at
		// _Dir.Length + 1.
		var session = parser.Parse(null, text, ref pos, '\0');
		Assert.Equal(_Dir.Length + 1, pos);
		Assert.Equal(JobState.Pending, session.Complete(text, text.Length, null).Handle);
		Assert.Equal("beta.txt", Assert.Single(session.FilteredSuggestions).RawValue);
	}

	[Fact]
	public void SeparatorsCommitTheSolidMatchAndOtherEndsCloseTheSession()
	{
		string start = _Dir + "/";
		var session = StartAfterSeparator(start, out int anchor);

		string text = start + "ald/";
		var state = session.Complete(text, text.Length, null);
		Assert.Equal(JobState.Failed, state.Handle);
		Assert.Equal(0, state.Count);
		int caret = text.Length;
		session.Apply(ref text, ref caret, session.FilteredSuggestions[state.Count], '/');
		Assert.Equal(start + "Alder/", text);
		Assert.Equal(text.Length, caret);

		text = start + "alpha.c;";
		Assert.Equal(JobState.Running, session.Complete(text, text.Length, null).Handle);
		// A separator with nothing typed before it has no match, so Count is -1.
		text = start + "/";
		state = session.Complete(text, text.Length, null);
		Assert.Equal(JobState.Failed, state.Handle);
		Assert.Equal(-1, state.Count);

		text = start + "zz";
		state = session.Complete(text, text.Length, null);
		Assert.Equal(JobState.Done, state.Handle);
		Assert.Equal(-1, state.Count);
		// A caret before the anchor also ends the session.
		Assert.Equal(JobState.Done, session.Complete(start, anchor - 1, null).Handle);

		session.Reset();
		Assert.Equal(3, session.FilteredSuggestions.Length);
	}

	class VariableContext : CompletionContext, IVisitor
	{
		public string Dir;
		public IFormatter LookupFSAccessor() => null;
		public IVisitor LookupPathTransformer() => this;
		public void Visit(PathTransformArgs args) { }
		public void VisitTail(FsAccessorRequestArgs args)
		{
			// Only RelativeToAbsolute requests have "$(SRC)" replaced with the test folder.
			if (args.Provider == Flag.RelativeToAbsolute)
				args.Query = args.Query.Replace("$(SRC)", Dir);
		}
	}

	[Fact]
	public void ParserMapsTheFolderThroughThePathTransformerOfTheContext()
	{
		string text = "$(SRC)/";
		int pos = text.Length;
		var session = new PathCompletionParser().Parse(new VariableContext { Dir = _Dir }, text, ref pos, '/');
		Assert.Equal(3, session.FilteredSuggestions.Length);
	}
}
