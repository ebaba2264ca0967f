/*
 * Holds a tally of file validation results and a composite key built from a subtype, an identifier
 * and an optional qualifier. The key can be written into a StringBuilder in a form chosen by
 * access flags, compared field by field, and turned into pipe-separated text and back with
 * Serialize and Parse. Parse returns a default key on malformed input instead of throwing.
 */
using Microsoft.Win32;
using MeldeTia.Tools;
using ZalmeZa.SymbolIndexes;
using System;
using System.Linq;
using System.Text;

public struct FileValidationSummary
{
    public ConnectionStatus Details;
    public int TotalFiles;
    public int ValidFiles;
    public int MissingFiles;
    public int SkippedFiles;
    public int ErrorCount;
    /// <summary>
    /// Only ValidFiles and TotalFiles are compared, so the missing, skipped and error counts do not
    /// affect this, and zero files counts as all valid.
    /// </summary>
    public bool AllValid { get { return ValidFiles == TotalFiles; } }
    public override string ToString()
    {
        return string.Format("{0}/{1} valid files", ValidFiles, TotalFiles);
    }
}

public struct SymbolIndexKey
{
    public IndexableNameSubtype Subtype;
    public string Identifier;
    public string Qualifier;

    public override string ToString()
    {
        return Identifier ?? "(null)";
    }
    public void AppendTo(StringBuilder builder, AccessFlags flags)
    {
        // Without Read only the identifier is written; with Read the numeric subtype and "@" come
        // first, e.g. subtype 3 and "Foo" give "3@Foo".
        if ((flags & AccessFlags.Read) == 0)
            builder.Append(Identifier);
        else
        {
            builder.Append((int)Subtype);
            builder.Append("@");
            builder.Append(Identifier);
        }
        // The qualifier is appended with no separator.
        if ((flags & AccessFlags.Write) != 0 && Qualifier != null)
            builder.Append(Qualifier);
    }

    public bool Matches(SymbolIndexKey other)
    {
        return Identifier == other.Identifier && Subtype == other.Subtype && Qualifier == other.Qualifier;
    }
    public string Serialize()
    {
        // A null identifier or qualifier formats as empty, e.g. subtype 2, "A", null gives "2|A|".
        return string.Format("{0}|{1}|{2}", (int)Subtype, Identifier, Qualifier);
    }

    public static SymbolIndexKey Parse(string text)
    {
        if (string.IsNullOrEmpty(text))
            return new SymbolIndexKey();
        var parts = text.Split('|');
        if (parts.Length != 3)
            return new SymbolIndexKey();
        byte subtype;
        // The subtype part must be a decimal number from 0 to 255.
        if (!byte.TryParse(parts[0], out subtype))
            return new SymbolIndexKey();
        return new SymbolIndexKey { Subtype = (IndexableNameSubtype)subtype, Identifier = parts[1].NullIfEmpty(), Qualifier = parts[2].NullIfEmpty() };
    }
}
