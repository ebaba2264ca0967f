/*
 * Fills in symbol addresses of coverage objects from the procedures of an ELF file. ResolveSymbols
 * loads the procedures keyed by name, passes each coverage object to ApplySymbolAddresses, and
 * keeps those whose result has IsValid set. ApplySymbolAddresses follows each string-kind
 * relocation to a symbol index. When a named, sized symbol matches a procedure name, it writes the
 * procedure's address into that symbol's Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class SymbolResolver
{
    public static ItemBag ResolveSymbols(string fileName, IEnumerable<ObjectCoverage> objects)
    {
        var matches = new List<ObjectCoverage>();
        using (var elf = new ElfContext(fileName, (DecodingHelpers.ElfReaderOptions)null, (SectionEntry[])null, true))
        {
            var procedures = elf.GetProcedures().ToOverridingDictionary(procedure => procedure.Name);
            foreach (var coverage in objects)
            {
                var result = ApplySymbolAddresses(coverage, procedures);
                if (result.IsValid)
                    matches.Add(result);
            }
        }
        return new ItemBag() { Items = matches.ToArray() };
    }

    private static ObjectCoverage ApplySymbolAddresses(ObjectCoverage coverage, Dictionary<string, ProcedureInfo> procedures)
    {
        ObjectCoverage result = coverage;
        int matchCount = 0;
        // Objects without relocations, and objects where no symbol matched, return default.
        if (coverage.Relocations == null)
            return default;

        for (int c = 0; c < coverage.Relocations.Length; c++)
        {
            if (coverage.Relocations[c].Kind == ObjectCoverage.RelocKind.String)
            {
                // A relocation with no value becomes index -1 before the symbol lookup.
                int index = coverage.ReadRelocValue(coverage.Relocations[c]) ?? -1;
                ObjectCoverage.SymbolEntry symbol = (coverage.Symbols == null) ? default(ObjectCoverage.SymbolEntry) : coverage.Symbols.TryGet(index);
                if ((symbol.Name != null) && !symbol.IsUnsized && procedures.TryGetValue(symbol.Name, out var procedure))
                {
                    coverage.Symbols[index].Value = procedure.Address;
                    matchCount++;
                }
            }
        }

        return (matchCount > 0) ? result : default;
    }
}
