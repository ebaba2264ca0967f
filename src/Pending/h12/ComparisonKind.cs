// Copy from src/ESPFetcher/src/Helpers.cs (out of the build: it needs EditorBase and more), with the members the diff uses.
public enum ComparisonKind
{
	Less,
	Greater,
	Equal,
	Old2New,
	New2Old
}
