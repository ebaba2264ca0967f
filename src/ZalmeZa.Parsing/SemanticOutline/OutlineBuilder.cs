using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeZa.Parsing.SemanticOutline
{
    /// <summary>A parsed document to quote parts of (<see cref="ScopedTreeBuilder"/>): its outline and its scan (path, parser, name, lines).</summary>
    public class MergeRequest
    {
        public readonly OutlineDocument Outline;
        public readonly ScanRequest File;

        public MergeRequest(OutlineDocument outline, ScanRequest file)
        {
            Outline = outline;
            File = file;
        }
    }

    /// <summary>How quoted code is merged back; ScopedTreeBuilder only hands it to the <see cref="OutlineBuilder"/>.</summary>
    public class CodeMergingStrategy
    {
    }

    /// <summary>
    /// Collects the outline nodes of a scoped tree with their kinds (<see cref="Priority2.Critical"/>: quoted in full,
    /// <see cref="Priority2.High"/>: an enclosing scope, <see cref="Priority2.Normal"/>: a sibling quoted briefly) and writes
    /// them out as a snippet whose <see cref="ScanRequest.Rules"/> are the kept nodes, as SnippetMerger reads outgoing snippets.
    /// </summary>
    public class OutlineBuilder
    {
        public readonly OutlineDocument Outline;
        public readonly CodeMergingStrategy Strategy;
        readonly Dictionary<OutlineNode, Priority2> _Kinds = new Dictionary<OutlineNode, Priority2>();
        bool _BriefOnly;

        public OutlineBuilder(OutlineDocument outline, CodeMergingStrategy strategy)
        {
            Outline = outline;
            Strategy = strategy;
        }

        /// <summary>A node keeps the highest kind it was recorded with.</summary>
        public void RecordKind(OutlineNode node, Priority2 kind)
        {
            if (!_Kinds.TryGetValue(node, out var old) || old < kind)
                _Kinds[node] = kind;
        }

        /// <summary>Also quotes briefly the top-level nodes that no scope picked (the import statements).</summary>
        public void EnableBriefOnly() => _BriefOnly = true;

        OutlineEntry[] CreateEntries(IEnumerable<OutlineNode> nodes, bool topLevel)
        {
            var result = new List<OutlineEntry>();
            foreach (var node in nodes)
            {
                if (_Kinds.TryGetValue(node, out var kind))
                    result.Add(new OutlineEntry(node, kind, kind == Priority2.Critical ? null : CreateEntries(node.Children.Nodes, false)));
                else if (topLevel && _BriefOnly)
                    result.Add(new OutlineEntry(node, Priority2.Normal, new OutlineEntry[0]));
            }
            return result.ToArray();
        }

        static void AddLines(List<string> lines, OutlineEntry entry, string[] source, int commentLength)
        {
            var range = entry.Node.Location;
            int start = range.Start.Line, end = entry.Kind == Priority2.Critical ? range.End.Line : start;
            if (entry.Kind == Priority2.Critical)
                start = Math.Max(0, start - commentLength);
            for (int i = start; i <= end && i < source.Length; i++)
                lines.Add(source[i]);
            // Children's lines follow their parent's lines. Lines shared by two entries are not
            // removed.
            foreach (var child in entry.Children ?? new OutlineEntry[0])
                AddLines(lines, child, source, commentLength);
        }

        /// <summary>The snippet of the kept nodes: Critical nodes with up to <paramref name="commentLength"/> lines above them (their comment), the others by their first line.</summary>
        public ResourceInfo CreateMergeResult(OutlineDocument outline, MergeRequest request, int commentLength)
        {
            var file = request.File;
            var rules = CreateEntries(outline.root.Nodes, true);
            var lines = new List<string>();
            foreach (var entry in rules)
                AddLines(lines, entry, file.Lines, commentLength);
            return new ResourceInfo
            {
                Name = file.Source,
                Tags = lines.ToArray(),
                Info = new ScanRequest(file.Path, rules, file.Scanner, file.Source, file.Lines, file.IsOptional, file.Index),
            };
        }
    }
}
