/*
 * Holds a COM interface pointer obtained for a managed object and releases that reference once, on
 * Dispose.
 */
using System;
using System.Runtime.InteropServices;

public class ComObjectHandle : IDisposable
{
    public IntPtr Handle = IntPtr.Zero;
    public ComObjectHandle() { }
    public ComObjectHandle(Object obj, Type type)
    {
        this.Handle = Marshal.GetComInterfaceForObject(obj, type);
    }
    public void Dispose()
    {
        if (this.Handle != IntPtr.Zero)
        {
            Marshal.Release(this.Handle);
            // Zeroing the handle makes a second Dispose call do nothing.
            this.Handle = IntPtr.Zero;
        }
    }
}
