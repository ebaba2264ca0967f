/*
 * A read-only bundle of one scan's inputs: document path, rules, schema provider, source text and
 * its lines, an optional flag, an index, and an error that defaults to null.
 */
using System;
using ZalmeZa.Documents;

public class ScanRequest
{
    public readonly DocumentPath Path;
    public readonly OutlineEntry[] Rules;
    public readonly ISchemaProvider Scanner;
    public readonly string Source;
    public readonly string[] Lines;
    public readonly bool IsOptional;
    public readonly int Index;
    public readonly Exception Error;
    /// <summary>
    /// Stores every argument as given; the arrays are kept by reference and nothing is checked for
    /// null.
    /// </summary>
    public ScanRequest(DocumentPath path, OutlineEntry[] rules, ISchemaProvider scanner, 
        string source, string[] lines, bool isOptional, int index, Exception error = null)
    {
        Path = path;
        Rules = rules;
        Scanner = scanner;
        Source = source;
        Lines = lines;
        IsOptional = isOptional;
        Index = index;
        Error = error;
    }
}
