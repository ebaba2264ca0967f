/*
 * IUnknown-based COM regex interface; strings cross as LPWStr and bools as one byte.
 */
using System;
using System.Runtime.InteropServices;

namespace MeldeTia
{
    [Guid("9B79C231-5877-4AF5-87A9-94F487F80CC4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INativeRegex
    {
        int GroupCount { get;}
        [return: MarshalAs(UnmanagedType.I1)]
        bool IsMatch([MarshalAs(UnmanagedType.LPWStr)] string input);

        /// <summary>
        /// groups is an out array whose marshaled length comes from groupCount, the parameter at
        /// index 2.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        bool Match([MarshalAs(UnmanagedType.LPWStr)] string input, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] BasicRegexGroup[] groups, int groupCount);
    }
}
