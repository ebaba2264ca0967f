/// <summary>
/// Base for symbol providers in which each of the four lookups (Find, Query, Lookup and Get)
/// returns null unless a subclass overrides it. The nested ConstantResult wraps a fixed value, and
/// its Convert ignores the host and returns that value. ReferenceProviderBase's PresentResult uses
/// it this way for definitions.
/// </summary>
public abstract class SymbolProviderBase: IServiceRegistry
{
    protected class ConstantResult<T1>: IConverter<T1>
        {
            private readonly T1 storedValue;
            public ConstantResult(T1 value)
            {
                storedValue = value;
            }

            public T1 Convert(ICommandHost host)
            {
                return storedValue;
            }
        }

        public virtual IConverter<Contracts.IEditorContext> Find(Contracts.IContextSource source)
        {
            return null;
        }

        public virtual IConverter<ITokenSizer> Query(RuleHolder.IRuleSource source)
        {
            return null;
        }

        public virtual IConverter<FilterableItems> Lookup(ReferenceModel.ReferenceRequest request)
        {
            return null;
        }

        public virtual SemanticContracts.IDefinitionResult Get(SemanticContracts.DefinitionRequest request)
        {
            return null;
        }
}
