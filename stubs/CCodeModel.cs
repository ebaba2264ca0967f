// STAND-IN for the IDE's C/C++ code model (the parser behind ISchemaProvider/ISyntaxItem that the real program
// gets from its host IDE). It is compiled into the tests and into app/, where the code outline tab uses it. It reads
// a small C file with the project's own Tokenizer (src/Tokenizer.cs) and reports its top-level items: functions
// (with their bodies), prototypes, variables, struct/union/enum definitions and preprocessor lines. Nothing is nested
// and no types are resolved.
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

public class CCodeModel : ISchemaProvider
{
	public string Name => "C (stand-in)";

	public ISyntaxTree Resolve(SourceDocument document, IActivatable2 context)
	{
		return new Tree(this, "", Parse(document.Text));
	}

	public CCodeModel.Tree Resolve(string text, string name, int version = 0)
	{
		return new Tree(this, name, Parse(text), version);
	}

	struct Tok
	{
		public int Line, Start, End;
		public Tokenizer.TokenKind Kind;
		public string Text;
		public SourceCoordinates StartPos => new SourceCoordinates(Line, Start);
		public SourceCoordinates EndPos => new SourceCoordinates(Line, End);
	}

	static ISyntaxItem[] Parse(string text)
	{
		var lines = (text ?? "").Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
		var tokenizer = new Tokenizer();
		var state = Tokenizer.TokenKind.Whitespace;
		var items = new List<ISyntaxItem>();
		var pending = new List<Tok>();
		int depth = 0;
		for (int line = 0; line < lines.Length; line++)
		{
			var tokens = tokenizer.Tokenize(lines[line], ref state, 0)
				.Where(t => t.Kind != Tokenizer.TokenKind.Whitespace && t.Kind != Tokenizer.TokenKind.Comment && t.End > t.Start)
				.Select(t => new Tok { Line = line, Start = t.Start, End = t.End, Kind = t.Kind, Text = t.GetText(lines[line]) })
				.ToArray();
			if (depth == 0 && pending.Count == 0 && tokens.Length > 0 && tokens[0].Text.StartsWith("#"))
			{
				var directive = lines[line].Trim();
				items.Add(new Item("directive", directive, EditorFeatures.Search,
					new TextRange2(tokens[0].StartPos, tokens.Last().EndPos), tokens[0].StartPos));
				continue;
			}
			foreach (var tok in tokens)
			{
				pending.Add(tok);
				foreach (char c in tok.Text)
				{
					if (c == '{')
						depth++;
					else if (c == '}')
						depth--;
				}
				if (depth > 0)
					continue;
				bool closesBody = tok.Text.EndsWith("}") && !IsTypeDefinition(pending);
				if (tok.Text.EndsWith(";") || closesBody)
				{
					var item = MakeItem(pending);
					if (item != null)
						items.Add(item);
					pending.Clear();
				}
			}
		}
		return items.ToArray();
	}

	static bool IsTypeDefinition(List<Tok> toks)
	{
		return toks.TakeWhile(t => !t.Text.Contains("{")).Any(t => t.Text == "struct" || t.Text == "union" || t.Text == "enum")
			&& !toks.TakeWhile(t => !t.Text.Contains("{")).Any(t => t.Text.Contains("("));
	}

	static Item MakeItem(List<Tok> toks)
	{
		var head = toks.TakeWhile(t => !t.Text.Contains("{") && !t.Text.Contains("=")).ToList();
		var range = new TextRange2(toks[0].StartPos, toks.Last().EndPos);
		int paren = head.FindIndex(t => t.Text.StartsWith("("));
		if (paren > 0 && head[paren - 1].Kind == Tokenizer.TokenKind.Identifier)
		{
			var name = head[paren - 1];
			bool hasBody = toks.Any(t => t.Text.Contains("{"));
			return new Item(hasBody ? "function" : "prototype", name.Text, hasBody ? EditorFeatures.Basic | EditorFeatures.Overlays : EditorFeatures.Basic, range, name.StartPos);
		}
		int keyword = head.FindIndex(t => t.Text == "struct" || t.Text == "union" || t.Text == "enum");
		bool hasBlock = toks.Any(t => t.Text.Contains("{"));
		if (keyword >= 0 && hasBlock && keyword + 1 < head.Count && head[keyword + 1].Kind == Tokenizer.TokenKind.Identifier)
		{
			var name = head[keyword + 1];
			return new Item(head[keyword].Text, name.Text, EditorFeatures.Basic | EditorFeatures.Overlays | EditorFeatures.Folding, range, name.StartPos);
		}
		var last = head.LastOrDefault(t => t.Kind == Tokenizer.TokenKind.Identifier);
		if (last.Text == null)
			return null;
		return new Item("variable", last.Text, EditorFeatures.Basic, range, last.StartPos);
	}

	public class Tree : IIndexed
	{
		public Tree(ISchemaProvider schema, string name, ISyntaxItem[] nodes, int version = 0)
		{
			Schema = schema;
			Name = name;
			Nodes = nodes;
			Index = version;
		}

		public ISyntaxItem[] Nodes { get; }
		public ISchemaProvider Schema { get; }
		public string Name { get; }
		public int Index { get; }
	}

	public class Item : ISyntaxItem
	{
		public Item(string kind, string name, EditorFeatures flags, TextRange2 range, SourceCoordinates position)
		{
			Scope = new SymbolDisplay(kind, name, null, null);
			Kind = flags;
			Owner = range;
			Position = position;
		}

		public object Value => Scope.name;
		public EditorFeatures Kind { get; }
		public SymbolDisplay Scope { get; }
		public TextRange2 Owner { get; }
		public SourceCoordinates Position { get; }
		public ISyntaxItem[] Children => null;
		public TextEditRange Lookup(TokenKind kind) => TextEditRange.CreateForExport(this, kind);
		public IReferenceResolver Copy() => null;
		public bool TryMatch(ref FileKey key) => false;
		public ZalmeZa.SymbolIndexes.IndexableNameSubtype NameSubtype => default;

		public override string ToString() => Scope.QualifiedText + " " + Owner;
	}
}
