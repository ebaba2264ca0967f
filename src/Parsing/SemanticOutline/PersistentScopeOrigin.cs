namespace ZalmeZa.Parsing.SemanticOutline
{
	// Where a persistent scope was taken from; DocumentScopeSource passes it on to the scopes it creates.
	public enum PersistentScopeOrigin
	{
		None,
	}
}
