/*
 * A project template model holding filters, rule items and a tree of item sections. RuleBuilder
 * collects criteria in lists and Build turns empty lists into null arrays. RuleItem.Apply and
 * RuleCriteria.Substitute return copies whose strings are rewritten by a StringTransform.
 * FolderNode builds a case-insensitive folder tree from slash- or backslash-separated paths, and
 * AllEntries flattens every section in it, parents before children.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

public class ProjectModel
{
    public string Path;
    public XmlElement Element;
    public string Title;
    public string Version;
    public string[] Tags;
    public string Description;
    public Regex PatternRegex;
    public string[] Options;
    public ProjectFilter Filter;
    public ProjectFilter ExcludeFilter;
    public NodeTree Root;
    public RuleItem[] Rules;
    public RetryCount[] Reports;

    public class RuleItem
    {
        public string Text;
        public bool IsNegated;
        public RuleCriteria Criteria;

        public RuleItem Apply(StringTransform transform)
        {
            // A shallow copy: only Criteria is replaced, with a transformed copy, or null when
            // Criteria is null.
            RuleItem result = (RuleItem)MemberwiseClone();
            result.Criteria = Criteria?.Substitute(transform);
            return result;
        }
    }

    public class RuleBase
    {
        public string[] Include;
        public string[] Exclude;
        public string Name;
        public string Category;
        public string[] Tags;
        public bool IsNegated;
    }

    public class RuleCriteria : RuleBase
    {
        public string[] Files;
        public string[] Directories;
        public string[] Patterns;
        public string Label;
        public bool Recursive;
        public string[] Extensions;

        public RuleCriteria Substitute(StringTransform transform)
        {
            // Only Files and Include get new, transformed arrays. Exclude, Directories, Patterns,
            // Extensions and Tags stay shared with the original.
            RuleCriteria result = (RuleCriteria)MemberwiseClone();
            if (Files != null)
            {
                result.Files = new string[Files.Length];
                for (int i = 0; i < result.Files.Length; i++)
                    result.Files[i] = transform(Files[i]);
            }
            if (Include != null)
            {
                result.Include = new string[Include.Length];
                for (int i = 0; i < result.Include.Length; i++)
                    result.Include[i] = transform(Include[i]);
            }
            return result;
        }
    }

    public class RuleBuilder
    {
        public string Name;
        public string Category;
        public bool Negated;
        public string Label;
        public bool Recursive;

        static string[] ToArrayOrNull(List<string> list)
        {
            // An empty list becomes null, so built criteria have null instead of zero-length
            // arrays.
            if (list.Count == 0)
                return null;
            return list.ToArray();
        }

        public RuleCriteria Build()
        {
            // Note that the Paths list fills the Tags field.
            return new RuleCriteria
            {
                Include = ToArrayOrNull(Include),
                Exclude = ToArrayOrNull(Exclude),
                Name = Name,
                Category = Category,
                Tags = ToArrayOrNull(Paths),
                IsNegated = Negated,
                Files = ToArrayOrNull(Files),
                Directories = ToArrayOrNull(Directories),
                Patterns = ToArrayOrNull(Patterns),
                Label = Label,
                Recursive = Recursive,
                Extensions = ToArrayOrNull(Extensions)
            };
        }

        public List<string> Include = new List<string>();
        public List<string> Exclude = new List<string>();
        public List<string> Paths = new List<string>();
        public List<string> Files = new List<string>();
        public List<string> Directories = new List<string>();
        public List<string> Patterns = new List<string>();
        public List<string> Extensions = new List<string>();
    }

    public class ConditionItem
    {
        public string Name;
        public bool IsNegated;
        public RuleBase Rule;
    }

    public class ItemSection
    {
        public string Name;
        public bool IsRecursive;
        public string Path;
        public List<ConditionItem> Conditions;

        public override string ToString()
        {
            return Name;
        }
    }

    public class NodeTree
    {
        public string Name;
        public List<NodeTree> Children;
        public List<ItemSection> Entries;

        public override string ToString()
        {
            return Name;
        }
    }

    public class FolderNode : NodeTree
    {
        /// <summary>
        /// Indexes Children by name, ignoring case, so "Src" and "src" resolve to the same child.
        /// </summary>
        Dictionary<string, FolderNode> m_ChildrenByName = new Dictionary<string, FolderNode>(StringComparer.InvariantCultureIgnoreCase);

        public FolderNode()
        {
            Entries = new List<ItemSection>();
        }

        public FolderNode GetOrAddChild(string path)
        {
            // Null or empty returns this node, which also makes empty segments from "a//b" or a
            // trailing slash collapse.
            if (string.IsNullOrEmpty(path))
                return this;
            int idx = path.IndexOfAny(new char[] { '\\', '/' });
            // Splits at the first separator and recurses: "a/b\c" resolves a, then b under it,
            // then c under b, creating any that are missing.
            if (idx != -1)
                return GetOrAddChild(path.Substring(0, idx)).GetOrAddChild(path.Substring(idx + 1));

            FolderNode child;
            if (m_ChildrenByName.TryGetValue(path, out child))
                return child;

            // The child keeps the casing of the first path that created it and is both indexed and
            // appended to Children.
            m_ChildrenByName[path] = child = new FolderNode { Name = path };
            if (Children == null)
                Children = new List<NodeTree>();
            Children.Add(child);
            return child;
        }

        public ItemSection AddEntry(string name, bool isRecursive)
        {
            // Conditions and Path are left null on the new section.
            ItemSection section = new ItemSection { Name = name, IsRecursive = isRecursive };
            Entries.Add(section);
            return section;
        }

        void CollectEntries(List<ItemSection> result)
        {
            // Walks in pre-order, own entries before children's. Children that are not FolderNode
            // are skipped along with their entries.
            if (Entries != null)
                foreach (var entry in Entries)
                    result.Add(entry);
            if (Children != null)
                foreach (var child in Children)
                    (child as FolderNode)?.CollectEntries(result);
        }

        public ItemSection[] AllEntries
        {
            get
            {
                // Builds a new array on every access, so repeated reads walk the whole tree again.
                List<ItemSection> result = new List<ItemSection>();
                CollectEntries(result);
                return result.ToArray();
            }
        }
    }

    public delegate string StringTransform(string input);
}
