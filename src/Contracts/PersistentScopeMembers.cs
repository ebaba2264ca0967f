/*
 * Adds a settable origin to PersistentScope, whose other fields are readonly.
 */
namespace ZalmeZa.Parsing.SemanticOutline
{
    // DocumentScopeSource.CreateScope sets it.
    public partial class PersistentScope
    {
        public PersistentScopeOrigin Origin;
    }
}
