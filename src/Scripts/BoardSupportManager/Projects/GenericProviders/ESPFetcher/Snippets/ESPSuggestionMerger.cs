/*
 * Merges suggested text into existing outgoing files by parsing each suggestion with the target
 * file's own scanner and matching its outline nodes against the target's outline. BuildMergeResult
 * merges suggestions that share a base name and may split one combined suggestion into per-file
 * pieces. For each piece it then either plans structural changes through ApproximatelyMergeTrees
 * and the NodeLookup subclasses, or falls back to replacing the whole file. Planned Change objects
 * become line-based TextEdit3 edits only at the end, in collection order, sharing one scopes list.
 * A suggestion that fails to match or merge is recorded as a FileReference error and the loop
 * moves on.
 */
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using MeldeTia.Text;

/// <summary>
/// Public entry is BuildMergeResult; StripInvalidChars is also used to compare file names against
/// header lines in combined snippets.
/// </summary>
public class SnippetMerger
{
    /// <summary>
    /// Sanitizes a name by removing invalid characters.
    /// </summary>
    /// <param name="rawName">Raw identifier string.</param>
    /// <returns>Sanitized name.</returns>
    public static string StripInvalidChars(string rawName)
    {
        // Copies runs of allowed characters (letters, digits, '.', '-', '_') and drops every other
        // character, so "main (copy).c" becomes "maincopy.c". rawName must not be null; an empty
        // string yields an empty result.
        System.Text.StringBuilder resultBuilder = new System.Text.StringBuilder();
        int segmentStart = 0;
        for (int i = 0; i < rawName.Length; i++)
        {
            char ch = rawName[i];
            if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '-' && ch != '_')
            {
                if (i > segmentStart)
                {
                    resultBuilder.Append(rawName.Substring(segmentStart, i - segmentStart));
                }
                // The next kept run starts after the dropped character, so consecutive invalid
                // characters add nothing.
                segmentStart = i + 1;
            }
        }
        // Flushes the final run, which the loop only appends when it meets an invalid character.
        if (segmentStart < rawName.Length)
        {
            resultBuilder.Append(rawName.Substring(segmentStart));
        }
        return resultBuilder.ToString();
    }
    /// <summary>
    /// Candidate target files; only entries whose Info is null or marked optional are offered for
    /// matching in BuildMergeResult.
    /// </summary>
    private readonly ResourceInfo[] _outgoingSnippets;
    /// <summary>
    /// Passed to each Change.Apply to read per-document indentation settings.
    /// </summary>
    private readonly IParameterProvider _fileResolver;

    public SnippetMerger(ResourceInfo[] outgoingSnippets, IParameterProvider fileResolver)
    {
        _outgoingSnippets = outgoingSnippets ?? throw new ArgumentNullException(nameof(outgoingSnippets));
        _fileResolver = fileResolver;
    }

    /// <summary>
    /// Deduplicates a set of snippets by merging their line arrays when their
    /// names (without the parenthesized suffix) are identical.
    /// </summary>
    /// <param name="snippets">Original snippets array.</param>
    /// <returns>Deduplicated snippets array.</returns>
    private static ResourceInfo[] DedupeSnippetsByName(ResourceInfo[] snippets)
    {
        // Sized for the worst case of no duplicates and trimmed to uniqueCount at the end.
        ResourceInfo[] deduped = new ResourceInfo[snippets.Length];
        Dictionary<string, int> nameToIndex = new Dictionary<string, int>();
        int uniqueCount = 0;

        for (int i = 0; i < snippets.Length; i++)
        {
            ResourceInfo snippet = snippets[i];
            // A null name is treated as empty, so all nameless snippets merge into one entry.
            string raw = snippet.Name ?? "";
            // Only the part before the first '(' counts, trimmed, so "Config (2)" and "Config"
            // share the key "Config".
            int parenIndex = raw.IndexOf('(');
            if (parenIndex != -1)
            {
                raw = raw.Substring(0, parenIndex);
            }
            raw = raw.Trim();

            int existingIndex;
            if (nameToIndex.TryGetValue(raw, out existingIndex))
            {
                // A later duplicate is not kept on its own; its Tags are appended after those
                // already gathered for the first snippet with that key.
                deduped[existingIndex].Tags = deduped[existingIndex].Tags.Concat(snippet.Tags).ToArray();
            }
            else
            {
                nameToIndex.Add(raw, uniqueCount);
                // The first occurrence keeps its slot, so the output preserves the order in which
                // each base name first appears.
                deduped[uniqueCount] = snippet;
                uniqueCount++;
            }
        }

        Array.Resize(ref deduped, uniqueCount);
        return deduped;
    }

    /// <summary>
    /// Processes incoming suggestions and attempts to graft them into matching outgoing files.
    /// </summary>
    /// <param name="scopeIndex">Base index for the scopes created for inserted nodes.</param>
    /// <param name="incomingSuggestions">Incoming snippets to merge.</param>
    /// <returns>Merge results.</returns>
    public MergeResult BuildMergeResult(int scopeIndex, ResourceInfo[] incomingSuggestions)
    {
        List<FileReference> mergeErrors = new List<FileReference>();

        // Deduping first means each base name maps to at most one incoming suggestion below.
        incomingSuggestions = DedupeSnippetsByName(incomingSuggestions);
        // Targets are keyed by name, with "???" standing in for a null name so it cannot match a
        // real suggestion name.
        Dictionary<string, ResourceInfo> outgoingFilesLookup = _outgoingSnippets.Where(s => s.Info?.IsOptional ?? true).ToOverridingDictionary(s => s.Name ?? "???");

        // A single incoming suggestion may hold the contents of several outgoing files.
        if (incomingSuggestions.Length == 1 && outgoingFilesLookup.Count > 1)
        {
            // Returns null when no line names a known file, in which case the original single
            // suggestion is kept.
            var split = SplitConcatenatedSnippet(incomingSuggestions[0], outgoingFilesLookup);
            if (split != null)
            {
                incomingSuggestions = split;
            }
        }

        var changes = new List<Change>();

        foreach (var suggestion in incomingSuggestions)
        {
            ResourceInfo outgoingFile = outgoingFilesLookup.GetOrDefault(suggestion.Name ?? "");
            // A lookup miss is recognized by a null Tags on the returned value.
            if (outgoingFile.Tags == null)
            {
                // With exactly one suggestion and exactly one outgoing file, the names need not
                // agree and that file is used directly, even if the optional filter above excluded
                // it.
                if (incomingSuggestions.Length == 1 && _outgoingSnippets.Length == 1)
                {
                    outgoingFile = _outgoingSnippets[0];
                }
                else
                {
                    mergeErrors.Add(new FileReference { Position = suggestion, Path = "Could not match '" + suggestion.Name + "' to any existing files" });
                    continue;
                }
            }

            // A structural merge needs both a scanner and parsed rules for the target; without
            // either, the suggestion replaces the whole file at the end of the loop.
            ISchemaProvider outgoingParser = outgoingFile.Info?.Scanner;
            if (outgoingParser != null && outgoingFile.Info?.Rules != null)
            {
                try
                {
                    // The suggestion lines are joined with "\n" so the node line numbers index
                    // straight back into suggestion.Tags, which the Apply methods rely on when
                    // slicing.
                    ISyntaxTree incomingTree = outgoingParser.Resolve(new SourceDocument(string.Join("\n", suggestion.Tags), -1), null);
                    var incomingSnippet = new SnippetMatch(suggestion, OutlineDocument.Create(incomingTree));

                    var newTree = new SingleFileLookup(outgoingFile.Info);
                    Dictionary<OutlineNode, NodeEntry[]> scopeCache = null;
                    RecursiveNodeLookup scopeTree = null;
                    // Precomputes fallback anchors for top-level incoming nodes that have no
                    // top-level match in the target.
                    int nestingDepth = SemanticOutlineBuilder.CountDuplicateRounds(incomingSnippet.parsedSource.root.Nodes);
                    foreach (var node in incomingSnippet.parsedSource.root.Nodes)
                    {
                        // Search-flagged nodes are ignored throughout, matching AddNode and
                        // ApproximatelyMergeTrees.
                        if ((node.Flags & EditorFeatures.Search) == 0 && newTree.FindNodes(node, nestingDepth).IsNullOrEmpty())
                        {
                            // The recursive index over all nested target nodes is built only once
                            // some node actually needs it.
                            if (scopeTree == null)
                                scopeTree = new RecursiveNodeLookup(outgoingFile.Info, true);

                            var scopeLookup = scopeTree.FindNodes(node, nestingDepth);
                            // Only an unambiguous single hit among nested nodes is cached; several
                            // hits give no fallback and the node stays unmatched.
                            if (scopeLookup != null && scopeLookup.Length == 1)
                            {
                                if (scopeCache == null)
                                    scopeCache = new Dictionary<OutlineNode, NodeEntry[]>();
                                scopeCache[node] = scopeLookup;
                            }
                        }
                    }
                    // Adds this suggestion's changes to the shared list; an exception from the
                    // merge drops only this suggestion's remaining work, while changes it already
                    // added stay.
                    ApproximatelyMergeTrees(incomingSnippet, incomingSnippet.parsedSource.root, newTree, changes, scopeCache);
                }
                catch (Exception e)
                {
                    mergeErrors.Add(new FileReference { Position = suggestion, Path = e.Message });
                }
                // Skips the whole-file fallback whether the structural merge succeeded or failed.
                continue;
            }

            // Without a parser the suggestion lines become the full new content of the target.
            changes.Add(new Change.WholeFileModification(outgoingFile.Info?.Path ?? default(DocumentPath), suggestion.Tags));
        }
        var scopes = new List<PersistentScope>();

        // Changes are applied in the order collected, all sharing one scopes list. With scopeIndex
        // 10, the first inserted node gets scope 11, the next 12, and so on.
        var result = new MergeResult(
            changes.Select(m => m.Apply(_fileResolver, scopeIndex, scopes).Validate()).ToArray(),
            mergeErrors.ToArray(),
            scopes);
        return result;
    }

    /// <summary>
    /// Splits a snippet into per-file snippets at lines that name one of the outgoing files.
    /// </summary>
    private ResourceInfo[] SplitConcatenatedSnippet(ResourceInfo snippet, Dictionary<string, ResourceInfo> outgoingFiles)
    {
        // Only outgoing names whose stripped form is unique are kept, compared ignoring case; two
        // files that both strip to "main.c" are dropped so neither can be chosen by mistake.
        Dictionary<string, IGrouping<string, KeyValuePair<string, ResourceInfo>>> filesByBaseName = outgoingFiles
            .GroupBy(kv => StripInvalidChars(kv.Key))
            .ToArray()
            .Where(g => g.Count() == 1)
            .ToOverridingDictionary(g => g.Key, StringComparer.OrdinalIgnoreCase);

        List<ResourceInfo> result = new List<ResourceInfo>();
        ResourceInfo current = default(ResourceInfo);
        List<string> currentLines = new List<string>();
        // A line whose stripped text equals a file name starts that file's section. The header
        // line itself is not kept, and the lines after it belong to that file until the next
        // header.
        foreach (string line in snippet.Tags)
        {
            string key = StripInvalidChars(line);
            IGrouping<string, KeyValuePair<string, ResourceInfo>> group;
            if (filesByBaseName.TryGetValue(key, out group))
            {
                // A header that directly follows another header leaves no lines, so that empty
                // section is not emitted.
                if (currentLines.Count > 0)
                {
                    current.Tags = currentLines.ToArray();
                    result.Add(current);
                }
                current = group.First().Value;
                current.Tags = null;
                currentLines.Clear();
            }
            else
            {
                currentLines.Add(line);
            }
        }

        // The final section is emitted only if some header has been seen and lines followed it.
        if (currentLines.Count > 0 && current.Name != null)
        {
            current.Tags = currentLines.ToArray();
            result.Add(current);
        }

        if (result.Count > 0)
            return result.ToArray();
        return null;
    }

    private void ApproximatelyMergeTrees(SnippetMatch match, NodeCollection nodes, NodeLookup lookup, List<Change> changes,
        Dictionary<OutlineNode, NodeEntry[]> mostRelevantNodesForComplexNodes)
    {
        // Incoming nodes with no match wait here until the next match gives them a place.
        List<OutlineNode> unmatchedNodes = new List<OutlineNode>();
        OutlineNode lastMatchedNode = null;
        NodeEntry lastMatch = default(NodeEntry);
        // The duplicate-round count of this level's incoming nodes is passed to the lookup, which
        // combines it with its own when it builds its name index.
        int nestingDepth = SemanticOutlineBuilder.CountDuplicateRounds(nodes.Nodes);
        foreach (OutlineNode node in nodes.Nodes)
        {
            if ((node.Flags & EditorFeatures.Search) != 0) continue;
            NodeEntry[] candidates = lookup.FindNodes(node, nestingDepth);
            // The scope cache is consulted only at the top level; recursive calls pass null.
            if (candidates.IsNullOrEmpty() && mostRelevantNodesForComplexNodes != null)
                candidates = mostRelevantNodesForComplexNodes.GetOrDefault(node);
            if (candidates.IsNullOrEmpty())
            {
                unmatchedNodes.Add(node);
                continue;
            }
            // Pending nodes after an earlier match go after that match, with the earlier incoming
            // node as reference. For incoming A, X, B where A and B exist, X is inserted after A.
            if (unmatchedNodes.Count > 0 && lastMatch.document != null)
            {
                changes.Add(new Change.SnippetInsertionModification(match, unmatchedNodes.ToArray(), lastMatch, lastMatchedNode, true));
                unmatchedNodes.Clear();
            }
            var bestMatch = candidates[0];
            lastMatch = bestMatch;
            lastMatchedNode = node;
            // Still pending here only when nothing matched earlier at this level, so these leading
            // nodes go before the current match instead.
            if (unmatchedNodes.Count > 0)
            {
                changes.Add(new Change.SnippetInsertionModification(match, unmatchedNodes.ToArray(), lastMatch, lastMatchedNode, false));
                unmatchedNodes.Clear();
            }
            // A Critical match replaces the whole existing node and must be unambiguous.
            if (bestMatch.node.Kind == Priority2.Critical)
            {
                if (candidates.Length != 1)
                    throw new ProcessingException($@"Could not merge {node.Identity}. Found multiple nodes with the same name.");
                changes.Add(new Change.ExistingNodeReplacementModification(match, node, bestMatch));
            }
            else if (bestMatch.node.Kind == Priority2.High && node.Children.HasNodes)
            {
                if (candidates.Length != 1)
                    throw new ProcessingException($@"Could not merge {node.Identity}. Found multiple nodes with the same name.");
                var childLookup = new ChildNodeLookup(node, bestMatch);
                ApproximatelyMergeTrees(match, node.Children, childLookup, changes, null);
            }
        }
        // Trailing unmatched nodes go after the last match. If nothing at this level matched, the
        // lookup decides where they go.
        if (unmatchedNodes.Count > 0)
        {
            if (lastMatch.document != null)
            {
                changes.Add(new Change.SnippetInsertionModification(match, unmatchedNodes.ToArray(), lastMatch, lastMatchedNode, true));
            }
            else
            {
                var change = lookup.CreateInsertOrReplace(match, unmatchedNodes.ToArray(), true);
                if (change != null)
                    changes.Add(change);
            }
        }
    }

    /// <summary>
    /// Pairs an outline entry with the document it came from; a default entry has a null document,
    /// which ApproximatelyMergeTrees reads as no match yet.
    /// </summary>
    private struct NodeEntry
    {
        public OutlineEntry node;
        public ScanRequest document;
        public override string ToString()
        {
            return node.ToString();
        }
    }

    /// <summary>
    /// Indexes a fixed set of existing nodes by normalized display name. The index is built on the
    /// first FindNodes call, and any AddNode after that throws.
    /// </summary>
    private abstract class NodeLookup
    {
        private Dictionary<string, NodeEntry[]> _bindingsByName;
        private Dictionary<string, NodeEntry[]> _bindingsByMacroName;
        private int _depthToCompareNames;
        private int _depthToCompareMacros;
        protected abstract Change CreateChange(SnippetMatch match, OutlineNode[] nodes, bool after);
        private readonly List<NodeEntry> _entries = new List<NodeEntry>();

        public NodeEntry[] FindNodes(OutlineNode node, int nestingDepth)
        {
            if (_bindingsByName == null)
            {
                // The comparison depth is fixed on the first call, as the larger of the caller's
                // depth and the depth needed to tell the stored entries apart; later calls with
                // another nestingDepth reuse it.
                _depthToCompareNames = Math.Max(nestingDepth, SemanticOutlineBuilder.CountDuplicateRounds(_entries.Select(e => e.node.Node)));
                _bindingsByName = _entries.GroupBy(e => GetNormalizedName(e)).ToDictionary(g => g.Key, g => g.ToArray());
            }
            // A node without a display name at this depth skips the name lookup and can match only
            // through its children below.
            string name = SegmentExtensions.GetDisplayName(node.Identity, _depthToCompareNames);
            NodeEntry[] result = null;
            if (name != null)
                result = _bindingsByName.GetOrDefault(name);

            if (result == null && (node.Flags & EditorFeatures.Snippets) != 0)
            {
                //If no name lookup node succeeded, try with the macro constraints
                if (_bindingsByMacroName == null)
                {
                    // Flattens every Snippets-flagged entry into (entry, child) pairs so an entry
                    // can be found by any of its children's names.
                    var children = _entries
                        .Where(e => (e.node.Node.Flags & EditorFeatures.Snippets) != 0)
                        .SelectMany(e => e.node.Node.Children.Nodes.Select(c => new ParentChildPair<NodeEntry, OutlineNode>(e, c)))
                        .ToArray();
                    _depthToCompareMacros = SemanticOutlineBuilder.CountDuplicateRounds(children.Select(p => p.Child));
                    _bindingsByMacroName = children.GroupBy(p => GetNormalizedChildName(p)).ToOverridingDictionary(g => g.Key, g => g.Select(p => p.Parent).ToArray());
                }
                //Count hits for all top-level macros of a given node and pick the candidate with the most matches
                var hitCounts = new Dictionary<NodeEntry, int>();
                // Each incoming child whose name matches counts one vote for every entry owning a
                // child of that name. With incoming children m1 and m2, an entry P holding m1 and
                // m2 scores 2 and an entry Q holding only m2 scores 1, so P is chosen.
                foreach (var child in node.Children.Nodes)
                {
                    string childName = SegmentExtensions.GetDisplayName(child.Identity, _depthToCompareMacros);
                    if (childName != null && _bindingsByMacroName.TryGetValue(childName, out var candidates))
                    {
                        foreach (var candidate in candidates)
                        {
                            int count;
                            hitCounts.TryGetValue(candidate, out count);
                            hitCounts[candidate] = count + 1;
                        }
                    }
                }

                if (hitCounts.Count > 0)
                {
                    var bestMatch = hitCounts.MaxOrDefaultBy(kv => kv.Value).Key;
                    // The macro fallback always returns a single entry, so the uniqueness checks
                    // in ApproximatelyMergeTrees pass for it.
                    result = new[] { bestMatch };
                }
            }
            return result;
        }

        protected void AddNode(NodeEntry entry)
        {
            if (_bindingsByName != null)
                throw new Exception("Cannot add new nodes after the lookup dictionary has been already computed");
            // Search-flagged entries are never indexed, so they cannot serve as anchors.
            if ((entry.node.Node.Flags & EditorFeatures.Search) != 0)
                return;
            _entries.Add(entry);
        }

        public Change CreateInsertOrReplace(SnippetMatch match, OutlineNode[] nodes, bool after)
        {
            // With nothing to anchor on, the subclass decides the change.
            if (_entries.Count == 0)
                return CreateChange(match, nodes, after);

            // Entries are grouped by source. When there are several groups, the one whose source
            // equals the snippet name is preferred, and otherwise the first group is used.
            var groups = _entries.GroupBy(e => e.document.Source).ToArray();
            var group = groups[0];
            if (groups.Length > 1)
            {
                var sameFileGroup = groups.FirstOrDefault(g => g.Key == match.snippet.Name);
                if (sameFileGroup != null)
                    group = sameFileGroup;
            }
            // Inserts after the group's last entry or before its first; no reference node is
            // given, so Apply slices exactly the nodes' own lines.
            if (after)
                return new Change.SnippetInsertionModification(match, nodes, group.Last(), null, true);
            else
                return new Change.SnippetInsertionModification(match, nodes, group.First(), null, false);
        }

        private string GetNormalizedName(NodeEntry entry)
        {
            return SegmentExtensions.GetDisplayName(entry.node.Node.Identity, _depthToCompareNames);
        }

        private string GetNormalizedChildName(ParentChildPair<NodeEntry, OutlineNode> pair)
        {
            return SegmentExtensions.GetDisplayName(pair.Child.Identity, _depthToCompareMacros);
        }
    }

    /// <summary>
    /// Lookup over all nodes of the outgoing file, including nested ones
    /// </summary>
    private class RecursiveNodeLookup : NodeLookup
    {
        private readonly bool _recursive;
        public RecursiveNodeLookup(ScanRequest outgoingFile, bool recursive = true)
        {
            _recursive = recursive;
            // Indexes every rule and its nested nodes, so the scope cache in BuildMergeResult can
            // find a node at any depth.
            foreach (var node in outgoingFile.Rules)
            {
                ProcessNodeRecursively(outgoingFile, node);
            }
        }

        protected override Change CreateChange(SnippetMatch match, OutlineNode[] nodes, bool after)
        {
            // Used only through FindNodes for the scope cache, never as a lookup that must place
            // unmatched nodes.
            throw new NotSupportedException("Recursive node lookup cannot be used to place unmatched entities");
        }

        void ProcessNodeRecursively(ScanRequest outgoingFile, OutlineEntry node)
        {
            AddNode(new NodeEntry { document = outgoingFile, node = node });
            // Rulers-flagged nodes are indexed but their descendants are not.
            if ((node.Node.Flags & EditorFeatures.Rulers) == 0)
            {
                // A Critical entry without an entry child list exposes its raw outline children
                // instead, each wrapped as Critical with no child list, so the descent continues
                // down the outline.
                if (node.Children == null && node.Kind == Priority2.Critical && _recursive)
                {
                    //Allow nested menu items
                    foreach (var item in node.Node.Children.Nodes)
                        ProcessNodeRecursively(outgoingFile, new OutlineEntry(item, Priority2.Critical, null));
                    return;
                }
                foreach (var child in node.Children.EnsureNotNull())
                    ProcessNodeRecursively(outgoingFile, child);
            }
        }
    }

    /// <summary>
    /// Lookup over the top-level nodes of a single outgoing file
    /// </summary>
    private class SingleFileLookup : NodeLookup
    {
        readonly ScanRequest _outgoingFile;
        public SingleFileLookup(ScanRequest outgoingFile)
        {
            // Only top-level rules are indexed, so nested matches have to come through the scope
            // cache or ChildNodeLookup.
            foreach (var node in outgoingFile.Rules)
            {
                AddNode(new NodeEntry { document = outgoingFile, node = node });
            }
            _outgoingFile = outgoingFile;
        }

        protected override Change CreateChange(SnippetMatch match, OutlineNode[] nodes, bool after)
        {
            // Reached only when the file has no indexable top-level nodes; the suggestion then
            // replaces the whole file.
            return new Change.WholeFileModification(_outgoingFile.Path, match.snippet.Tags);
        }
    }

    private class ChildNodeLookup : NodeLookup
    {
        readonly NodeEntry _parent;
        readonly OutlineNode _originalNode;
        bool _used;
        public ChildNodeLookup(OutlineNode originalNode, NodeEntry parent)
        {
            _parent = parent;
            _originalNode = originalNode;
            // Children inherit the parent's document so any change targets the same file.
            foreach (var child in parent.node.Children.EnsureNotNull())
                AddNode(new NodeEntry { node = child, document = parent.document });
        }

        protected override Change CreateChange(SnippetMatch match, OutlineNode[] nodes, bool after)
        {
            // When the existing node has no children to anchor on, the whole existing node is
            // replaced by the incoming one; the flag allows this only once per lookup.
            if (_used)
                throw new Exception($"The {_parent} node has already been replaced");
            _used = true;
            return new Change.ExistingNodeReplacementModification(match, _originalNode, _parent);
        }
    }

    private abstract class Change
    {
        public abstract TextEdit3 Apply(IParameterProvider parameterProvider, int scopeIndex, List<PersistentScope> scopes);

        /// <summary>
        /// Ranges are half-open: end is exclusive and must be past start.
        /// </summary>
        private static bool IsValidRange(int start, int end) => start >= 0 && end >= 0 && end > start;

        /// <summary>
        /// Returns the leading whitespace of the node's first line, taken from Coordinates when
        /// valid and from the location start otherwise; it sets the source and target sides of an
        /// IndentMapping.
        /// </summary>
        protected static string GetNodeText(OutlineNode node, string[] lines)
        {
            SourceCoordinates coordinates = node.Coordinates;
            if (!coordinates.Valid)
                coordinates = node.Location.Start;

            return IndentUtils.GetLeadingWhitespace(lines.TryGet(coordinates.Line));
        }

        public class ExistingNodeReplacementModification : Change
        {
            public readonly SnippetMatch Match;
            public readonly OutlineNode IncomingNode;
            public readonly NodeEntry ExistingNode;
            public ExistingNodeReplacementModification(SnippetMatch match, OutlineNode incomingNode, NodeEntry existingNode)
            {
                Match = match;
                IncomingNode = incomingNode;
                ExistingNode = existingNode;
            }

            public override TextEdit3 Apply(IParameterProvider parameterProvider, int scopeIndex, List<PersistentScope> scopes)
            {
                int incomingStart = IncomingNode.Location.Start.Line, incomingEnd = IncomingNode.Location.End.Line + 1;
                if (!IsValidRange(incomingStart, incomingEnd))
                    throw new Exception($"Failed to replace {IncomingNode}. Invalid incoming node range.");
                int outgoingStart = ExistingNode.node.Node.Location.Start.Line, outgoingEnd = ExistingNode.node.Node.Location.End.Line + 1;
                if (!IsValidRange(outgoingStart, outgoingEnd))
                    throw new Exception($"Failed to replace {ExistingNode.node.Node}. Invalid outgoing node location.");

                // Slices from Tags because the incoming tree was parsed from exactly these lines
                // joined by "\n".
                var newSnippet = Match.snippet.Tags.Slice(incomingStart, incomingEnd - incomingStart);

                var mapping = new IndentMapping(GetNodeText(IncomingNode, Match.snippet.Tags), GetNodeText(ExistingNode.node.Node, ExistingNode.document.Lines));
                var indentation = parameterProvider.GetEditingParameters(ExistingNode.document.Path).Indentation;
                // The existing lines are replaced by the incoming text, re-indented from the
                // incoming node's indent to the existing node's indent using the target file's
                // settings.
                return new TextEdit3(ExistingNode.document.Path, outgoingStart, outgoingEnd, mapping.ConvertLines(newSnippet, indentation));
            }
        }

        public class SnippetInsertionModification : Change
        {
            public readonly SnippetMatch Match;
            public readonly OutlineNode[] NodesToInsert;
            public readonly NodeEntry Anchor;
            public readonly OutlineNode ReferenceNode;
            public readonly bool InsertAfter;

            public SnippetInsertionModification(SnippetMatch match, OutlineNode[] nodesToInsert, NodeEntry anchor, OutlineNode referenceNode, bool insertAfter)
            {
                Match = match;
                NodesToInsert = nodesToInsert;
                Anchor = anchor;
                ReferenceNode = referenceNode;
                InsertAfter = insertAfter;
            }

            public override string ToString()
            {
                return $"Insert {NodesToInsert?.Length} nodes " + (InsertAfter ? "after" : "before") + $" {Anchor}";
            }

            public override TextEdit3 Apply(IParameterProvider parameterProvider, int scopeIndex, List<PersistentScope> scopes)
            {
                int sourceStart, sourceEnd, targetLine;
                // After: the copied text starts right after the reference node, so blank lines or
                // comments between it and the new nodes come along, and lands just past the
                // anchor's end.
                if (InsertAfter)
                {
                    if (ReferenceNode != null)
                        sourceStart = ReferenceNode.Location.End.Line + 1;
                    else
                        sourceStart = NodesToInsert.First().Location.Start.Line;

                    sourceEnd = NodesToInsert.Last().Location.End.Line + 1;
                    targetLine = Anchor.node.Node.Location.End.Line + 1;
                }
                else
                {
                    // Before: the copied text runs from the first new node up to the reference
                    // node's start and lands at the anchor's first line.
                    sourceStart = NodesToInsert[0].Location.Start.Line;

                    if (ReferenceNode != null)
                        sourceEnd = ReferenceNode.Location.Start.Line;
                    else
                        sourceEnd = NodesToInsert.Last().Location.End.Line + 1;
                    targetLine = Anchor.node.Node.Location.Start.Line;
                }

                if (sourceStart < 0 || sourceEnd < 0 || sourceEnd <= sourceStart)
                    throw new Exception($"Failed to insert {NodesToInsert[0]} near {Anchor}. Invalid node ranges.");

                if (targetLine < 0)
                    throw new Exception($"Failed to insert nodes near {Anchor.node.Node}. Invalid node location.");

                var mapping = new IndentMapping(GetNodeText(ReferenceNode ?? NodesToInsert.FirstOrDefault(), Match.snippet.Tags), GetNodeText(Anchor.node.Node, Anchor.document.Lines));
                var insertedLines = Match.snippet.Tags.Slice(sourceStart, sourceEnd - sourceStart);
                SimpleIndentationSettings indentation;
                // Each inserted node gets its own scope, numbered on from scopeIndex by how many
                // scopes already exist in the shared list.
                foreach (var node in NodesToInsert)
                {
                    var scopeSource = new DocumentScopeSource(Anchor.document.Path, node);
                    int scopeNumber = scopeIndex + scopes.Count + 1;
                    PersistentScope scope = scopeSource.CreateScope(new ReferencedNodeQuotingMode.Full(), scopeNumber);
                    scopes.Add(scope);
                }
                indentation = parameterProvider.GetEditingParameters(Anchor.document.Path).Indentation;
                // An empty target range from targetLine to targetLine inserts without removing any
                // existing line.
                return new TextEdit3(Anchor.document.Path, targetLine, targetLine, mapping.ConvertLines(insertedLines, indentation));
            }
        }

        public class WholeFileModification : Change
        {
            public readonly DocumentPath FilePath;
            public readonly string[] Lines;

            public WholeFileModification(DocumentPath filePath, string[] lines)
            {
                FilePath = filePath;
                // The path is checked when the change is created, so an invalid target fails
                // before any change is applied.
                if (!filePath.IsValid)
                    throw new ArgumentException("Missing file path");
                Lines = lines;
            }

            public override TextEdit3 Apply(IParameterProvider parameterProvider, int scopeIndex, List<PersistentScope> scopes)
            {
                return TextEdit3.ForWholeDocument(FilePath, Lines);
            }
        }
    }

    /// <summary>
    /// Holds an incoming snippet with its parsed outline; node line numbers in the outline index
    /// into snippet.Tags.
    /// </summary>
    public class SnippetMatch
    {
        public readonly ResourceInfo snippet;
        public readonly OutlineDocument parsedSource;

        public SnippetMatch(ResourceInfo snippet, OutlineDocument parsedSource)
        {
            this.snippet = snippet;
            this.parsedSource = parsedSource;
        }
    }

    /// <summary>
    /// Bundles the applied edits, the per-suggestion errors and the scopes created for inserted
    /// nodes.
    /// </summary>
    public struct MergeResult
    {
        public TextEdit3[] changes;
        public FileReference[] errors;
        public readonly PersistentScope[] scopes;

        public MergeResult(TextEdit3[] changes, FileReference[] errors, List<PersistentScope> scopes)
        {
            this.changes = changes;
            this.errors = errors;
            // The scopes are copied into an array when the result is built.
            this.scopes = scopes.ToArray();
        }
    }
}
