/*
 * Finds occurrences of a symbol by re-tokenizing a token's whole text line by line, using a
 * tokenizer and filter supplied by a subclass. Lookup returns a collector of ranges whose text
 * exactly equals the symbol. Query returns a finder that gathers the other distinct matching token
 * texts as completion items. Get answers with an empty definition that reports itself available.
 * IsMatch both gates requests and filters tokens during the scans, and each Lookup or Query
 * creates a fresh tokenizer.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public abstract class ReferenceProviderBase : SymbolProviderBase
{
    /// <summary>
    /// Decides from a token kind and its text whether this provider handles the symbol.
    /// </summary>
    protected abstract bool IsMatch(IEditorHost2 kind, string symbol);

    protected abstract ITokenizer CreateTokenizer();

    public override IConverter<FilterableItems> Lookup(ReferenceModel.ReferenceRequest request)
    {
        SourceToken token = request.Secondary;
        // Tokens that are not handled get null, meaning no result.
        if (!IsMatch(token.Token.Kind, token.Identifier))
            return null;
        ITokenizer tokenizer = CreateTokenizer();
        return new LineMatchCollector(this, tokenizer, token.Text, token.Identifier);
    }

    public override SemanticContracts.IDefinitionResult Get(SemanticContracts.DefinitionRequest request)
    {
        if (!IsMatch(request.Secondary.Token.Kind, request.Secondary.Identifier))
            return null;
        // Only the match is checked; the result carries an empty definition and reports itself
        // available.
        return new PresentResult(new EmptyDefinition());
    }

    public override IConverter<ITokenSizer> Query(RuleHolder.IRuleSource source)
    {
        ITokenizer tokenizer = CreateTokenizer();
        IEditorHost2 kind = source.Secondary.Token.Kind;
        // A null token kind is treated as Transparent for the Excluded check.
        LayoutFlags flags = kind == null ? LayoutFlags.Transparent : kind.Flags;
        if ((flags & LayoutFlags.Excluded) != 0)
            return null;
        return new OtherOccurrencesFinder(this, source, tokenizer);
    }

    private class LineMatchCollector : IConverter<FilterableItems>
    {
        private readonly ITokenizer tokenizer;
        private readonly string text;
        private readonly string symbol;
        private readonly ReferenceProviderBase owner;

        public LineMatchCollector(ReferenceProviderBase owner, ITokenizer tokenizer, string text, string symbol)
        {
            this.tokenizer = tokenizer;
            this.text = text;
            this.symbol = symbol;
            this.owner = owner;
        }

        public FilterableItems Convert(ICommandHost host)
        {
            var refs = new List<TextRange2>();
            int line = 0;
            IComparable2 state = null;
            // Splitting only on '\n' leaves any '\r' at the end of each line given to the
            // tokenizer; line numbers start at zero.
            foreach (var str in text.Split('\n'))
            {
                var parsed = new FlaggedToken(str, line++, null, null, TextFlags.None, default(DocumentPath));
                // state is passed by reference, so the tokenizer's state carries from one line to
                // the next.
                foreach (var r in tokenizer.TokenizeLine(parsed, ref state))
                {
                    var sym = r.GetText(str);
                    // A token counts only if the provider accepts its kind and text and the text
                    // equals the symbol exactly, by case-sensitive ordinal comparison.
                    if (owner.IsMatch(r.Kind, sym))
                        if (sym == symbol)
                            refs.Add(TextRange2.FromLine(parsed.Offset, r.Start, r.End));
                }
            }

            // The result uses message kind Unknown and carries the symbol text with the ranges.
            var result = new FilterableItems(MessageKind.Unknown, symbol, refs.ToArray());
            return result;
        }
    }

    private class PresentResult : SymbolProviderBase.ConstantResult<SemanticContracts.IDefinition>, SemanticContracts.IDefinitionResult, IConverter<SemanticContracts.IDefinition>
    {
        /// <summary>
        /// Reports itself available regardless of content; Convert from ConstantResult returns the
        /// stored definition.
        /// </summary>
        public bool IsAvailable { get { return true; } }

        public PresentResult(SemanticContracts.IDefinition definition) : base(definition)
        {
        }
    }

    /// <summary>
    /// A marker definition with no members, used as the value of every Get result.
    /// </summary>
    private class EmptyDefinition : SemanticContracts.IDefinitionMarker, SemanticContracts.IDefinition
    {
    }

        
    private class OtherOccurrencesFinder : IConverter<ITokenSizer>
        {
            private string text;
            private readonly ReferenceProviderBase owner;
            private ITokenizer tokenizer;
            private SourceCoordinates excludedPosition;

            public OtherOccurrencesFinder(ReferenceProviderBase owner, RuleHolder.IRuleSource source, ITokenizer tokenizer)
            {
                text = source.Secondary.Text;
                this.owner = owner;
                this.tokenizer = tokenizer;
                var kind = source.Secondary.Token.Kind;
                // For a null or Transparent kind, the excluded spot is the token's start column on
                // its line. Otherwise it is the request position itself, which must equal a token
                // start to be skipped.
                if(kind == null || (kind.Flags & LayoutFlags.Transparent) != 0)
                    excludedPosition = new SourceCoordinates(source.Secondary.Position.Line, source.Secondary.Token.Start);
                else
                    excludedPosition = source.Secondary.Position;
            }

            public ITokenSizer Convert(ICommandHost host)
            {
                // The set keeps each symbol text once, compared case-sensitively.
                var collectedSymbols = new HashSet<string>();
                int line = 0;
                IComparable2 state = null;
                var lines = text.Split('\n');
                for(int i = 0; i < lines.Length; i++)
                {
                    var str = lines[i];
                    var parsed = new FlaggedToken(str, line++, null, null, TextFlags.None, default(DocumentPath));
                    foreach (var r in tokenizer.TokenizeLine(parsed, ref state))
                    {
                        if (owner.IsMatch(r.Kind, r.GetText(str)))
                        {
                            if(i != excludedPosition.Line || r.Start != excludedPosition.CharOffset)
                                collectedSymbols.Add(r.GetText(str));

                        }
                    }
                }

                return new OccurrenceList(collectedSymbols, excludedPosition);
            }
                
        private class OccurrenceList: ITokenSizer
            {
                private readonly SourceCoordinates position;
                private List<IDescriptor> items = new List<IDescriptor>() ;

                /// <summary>
                /// Items are sorted by caption, ignoring case under ordinal rules, so "a" and "B"
                /// sort as a, B.
                /// </summary>
                public OccurrenceList(HashSet<string> collectedSymbols, SourceCoordinates position)
                {
                    foreach (var sym in collectedSymbols)
                        items.Add(new SimpleCompletionItem(sym, null));
                    items.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Caption, b.Caption));
                    this.position = position;
                }

                /// <summary>
                /// Ignores both arguments and anchors the completion list at the position stored by
                /// the finder.
                /// </summary>
                public CompletionServices Measure(ILineIndex lineIndex, SourceCoordinates at)
                {
                    return new CompletionServices(new StringCompletionSource(items), position, null, null, null, default(RenderOptions3));
                }
            }

        }
}
