/*
 * COM factory that turns a pattern into an INativeRegex; the MatchOptions flags cross as a 4-byte
 * integer.
 */
using System;
using System.Runtime.InteropServices;
namespace MeldeTia
{
    [Guid("B9104CE1-0050-4FBD-AA14-9A46BA36C40C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INativeRegexEngine
    {
        INativeRegex CreateRegexObject([MarshalAs(UnmanagedType.LPWStr)] string regex, [MarshalAs(UnmanagedType.I4)] MatchOptions flags);
    }
}
