/*
 * Configuration of automatic fixes: named fixes with variable sets, text patches, and lists of
 * variable regions, added and deleted text spans, and line markers. The lists start empty and the
 * arrays start null.
 */
using BSPEngine;
using System.Collections.Generic;

public class AutoFixConfig
{
    /// <summary>
    /// Name of the XML file this configuration is stored under.
    /// </summary>
    public const string AutoFixesFileName = "AutoFixes.xml";
    public FixEntry[] Fixes;
    public PatchEntry[] Patches;

    /// <summary>
    /// The lists are created up front so callers can add to them directly. Fixes and Patches stay
    /// null until assigned.
    /// </summary>
    public List<VariableRegion> Regions = new List<VariableRegion>();
    public List<TextSpan> Additions = new List<TextSpan>();
    public List<TextSpan> Deletions = new List<TextSpan>();

    public List<LineMarker> Markers = new List<LineMarker>();
    public List<LineMarker> Lines = new List<LineMarker>();

    public class FixEntry
    {
        public string Name;
        public SysVarEntry[] Variables;
    }

    public struct PatchEntry
    {
        public string Pattern;
        public string Replacement;
        public string Description;
        public string[] Tags;
    }

    public struct LineMarker
    {
        public string Text;
        public int Offset;
    }

    public struct TextSpan
    {
        public string Text;
        public int Start;
        public int Length;
    }

    public struct VariableRegion
    {
        public SysVarEntry[] Variables;
    }
}
