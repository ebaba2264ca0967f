using System;
using System.IO;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
public class DwarfExplore
{
	readonly ITestOutputHelper output;
	public DwarfExplore(ITestOutputHelper output) => this.output = output;
	[Fact]
	public void Explore()
	{
		var path = Path.Combine(Path.GetDirectoryName(new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName()), "data", "dwarf", "arm-dwarf5.elf");
		using (var context = new ElfContext(path, null, null, false))
		using (var builder = new SymbolCollection.SymbolCollectionBuilder(context, FileAccess2.Hidden | FileAccess2.Nested | FileAccess2.Archive | FileAccess2.Temporary | FileAccess2.Read | FileAccess2.Compressed))
		{
			var file = DebugSymbolFile.Create(builder, context.GetUnits()[0], null, 0);
			output.WriteLine(file.FileName + " " + file.EntryCount + " lines:" + file.LineInfo?.Rows.Length);
			for (int i = 0; i < file.EntryCount; i++)
			{
				var r = file.GetDocument(i);
				var t = file.Module?.Create(r.Type);
				output.WriteLine($"{i}: {r.Name} fn={r.IsFunction} flags={r.Flags} addr={r.StartAddress:x} size={r.Size} file={file.GetFileName(r.File)}:{r.Line} kids={r.ChildStart}+{r.ChildCount} type={t?.GetName(ParseOptions.Multiline | ParseOptions.IgnoreCase)} size={t?.GetSize()} frame={r.FrameOffset:x}");
			}
			foreach (var t in ((TypeTable)file.Module).Types)
				output.WriteLine($"type {t.GetType().Name} {t.Name} {t.GetName(ParseOptions.Multiline | ParseOptions.IgnoreCase)} {t.GetSize()}");
			var b2 = new SymbolCollection.SymbolCollectionBuilder(context, FileAccess2.Delete);
			var f1 = DebugSymbolFile.Create(b2, context.GetUnits()[0], null, 0);
			var f2 = DebugSymbolFile.Create(b2, context.GetUnits()[0], null, 1);
			var tt = b2.typeMerger.ToTypeTable();
			output.WriteLine("merged: " + string.Join(", ", tt.Types.Select(x => x.GetName(ParseOptions.Multiline | ParseOptions.IgnoreCase) + "/" + x.GetSize())));
			f1.SetModule(tt); f2.SetModule(tt);
			output.WriteLine("refs: " + string.Join(", ", Enumerable.Range(0, f2.EntryCount).Select(i => f1.GetTypeReference(i).Value + "=" + f2.GetTypeReference(i).Value)));
			foreach (var m in file.Methods.Where(m => m.Data.IsFunction))
				output.WriteLine($"{m.Name} ranges: " + string.Join(",", m.Ranges.Select(x => x.ToString())) + " children: " + string.Join(",", m.Children().Select(c => c.ToString())));
		}
	}
}
