/*
 * Tool window kinds numbered from 1, so zero is not a named value. ResultSortMode lists the keys
 * results can be sorted by.
 */
using MeldeTia;

namespace GardaTec.Search
{
    [Setting("Tool Windows/Portable", 16)]
    public enum PortableToolWindowType
    {
        SearchResults = 1,
        SymbolResults,
        Terminal

    }

    public enum ResultSortMode
    { 
        SymbolName,
        SymbolType,
        Timestamp,
        FileName
    }
}
