// Copies from Interop.cs (out of the build until H3 brings it in): the code model that parses a file into outline items.
public interface ISchemaProvider
{
    ISyntaxTree Resolve(SourceDocument document, IActivatable2 context);
    string Name { get; }
}

public interface ISyntaxTree
{
    ISyntaxItem[] Nodes { get; }
    ISchemaProvider Schema { get; }
    string Name { get; }
}
