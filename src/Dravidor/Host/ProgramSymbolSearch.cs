using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Documents;

/// <summary>
/// The program's go-to-symbol operation (<see cref="IItemSource"/>, shown by the symbol results window once it is the
/// annotation model's anchor): <see cref="Refresh"/> indexes the C and header files of a folder through the code
/// model into the program's <see cref="SymbolCache"/> (files unchanged since they were indexed are skipped), then
/// looks the name up there; each symbol found is quoted from the files that have it, at its line.
/// </summary>
public class ProgramSymbolSearch : IItemSource, IItemSession, IPathResolver2
{
	readonly SymbolCache _Cache;
	readonly ISchemaProvider _CodeModel;
	readonly string _Folder;
	readonly string _Name;
	SourceItem[] _Items = new SourceItem[0];

	public ProgramSymbolSearch(SymbolCache cache, ISchemaProvider codeModel, string folder, string name)
	{
		_Cache = cache;
		_CodeModel = codeModel;
		_Folder = folder;
		_Name = name;
	}

	public string Title => string.Format("Go to symbol \"{0}\"", _Name);
	public IItemSession Session => this;
	public IPathResolver2 Provider => this;
	public string Root => _Folder;
	public string Resolve(FileKey key, ExtraFlags flags) => key.GetIndexableName(flags);
	public bool IsBusy => false;
	public event EventHandler Changed;

	public SourceItem[] ReadItems(ref int position)
	{
		var items = _Items.Skip(position).ToArray();
		position = _Items.Length;
		return items;
	}

	public void Refresh()
	{
		using (_Cache.TimeOperation(Stage2.Some, "Symbols of " + _Folder))
		using (var query = _Cache.OpenQuery(new AllFilesChecked()))
		{
			var catalog = query.GetCatalog();
			var watcher = catalog.Load();
			foreach (var file in Directory.GetFiles(_Folder).Where(f => Path.GetExtension(f).ToLowerInvariant() == ".c" || Path.GetExtension(f).ToLowerInvariant() == ".h"))
			{
				var info = new DocumentInfo(new DocumentPath(file), ReadOptions.None, File.GetLastWriteTime(file));
				if (watcher.Contains(info))
					continue;
				using (var session = watcher.Open(info))
				{
					if (session == null)
						continue;
					foreach (var symbol in Symbols(File.ReadAllText(file)))
					{
						var key = default(FileKey);
						key.AddName(symbol.Scope.name, symbol.NameSubtype, null);
						session.Report(key, ReplaceOptions.None);
					}
					session.Finish();
				}
			}
			watcher.Reload();
			_Items = catalog.FindByName(_Name).SelectMany(hit => Quote(hit.Position, catalog.FindDocuments(hit.Position) ?? new DocumentPath[0])).ToArray();
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	// The named items of a file (not its preprocessor lines).
	IEnumerable<ISyntaxItem> Symbols(string text) => _CodeModel.Resolve(new SourceDocument(text, 4), null).Nodes.Where(n => (n.Kind & EditorFeatures.Basic) != 0);

	IEnumerable<SourceItem> Quote(FileKey symbol, DocumentPath[] files)
	{
		foreach (var path in files.Where(p => File.Exists(p.FullPath)))
		{
			var lines = File.ReadAllLines(path.FullPath);
			foreach (var item in Symbols(string.Join("\n", lines)).Where(n => n.Scope.name == symbol.ShortName))
				yield return new SourceItem
				{
					Item = symbol,
					File = new ResultDocument(path, File.GetLastWriteTime(path.FullPath)),
					Position = item.Position,
					Return = new TextFragment { Line = item.Position.Line, StartOffset = item.Position.CharOffset, Length = symbol.ShortName.Length, Text = lines[item.Position.Line] },
				};
		}
	}

	// What changed since the last query isn't tracked: the cache checks every file's time stamp.
	class AllFilesChecked : IChangeSnapshot
	{
		public IToolProvider Begin() => null;
		public DocumentInfo[] Items() => new DocumentInfo[0];
		public void Dispose() { }
	}
}
