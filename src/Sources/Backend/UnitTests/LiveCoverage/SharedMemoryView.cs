using System;
using System.IO.MemoryMappedFiles;

//A named shared-memory block mapped into this process (the coverage server maps the same name).
//Named memory maps exist on Windows only; elsewhere .NET throws PlatformNotSupportedException.
public class SharedMemoryView : IDisposable
{
	private readonly MemoryMappedFile _File;
	private readonly MemoryMappedViewAccessor _View;
	private unsafe byte* _Pointer;

	public unsafe IntPtr ViewAddress => (IntPtr)_Pointer;

	public unsafe SharedMemoryView(string name, int size, bool create)
	{
		_File = create ? MemoryMappedFile.CreateNew(name, size) : MemoryMappedFile.OpenExisting(name);
		_View = _File.CreateViewAccessor(0, size);
		_View.SafeMemoryMappedViewHandle.AcquirePointer(ref _Pointer);
		_Pointer += _View.PointerOffset;
	}

	public IntPtr OffsetAddress(int offset)
	{
		return ViewAddress + offset;
	}

	public unsafe void Dispose()
	{
		if (_Pointer != null)
		{
			_Pointer = null;
			_View.SafeMemoryMappedViewHandle.ReleasePointer();
		}
		_View.Dispose();
		_File.Dispose();
	}
}
