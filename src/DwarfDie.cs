using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// A lightweight handle to a debug entry stored in a debug symbol file.
/// </summary>
public struct DebugEntry {

    /// <summary>
	/// The debug symbol file holding this entry.
	/// </summary>
	public readonly DebugSymbolFile Container;

    /// <summary>
	/// Gets whether the handle refers to a debug symbol file.
	/// </summary>
	public bool IsValid {

        get { return Container != null; }
	}

    /// <summary>
	/// Gets the record of this entry, or an empty record when the handle is not valid.
	/// </summary>
	public DebugSymbolFile.DebugRecord Data {

        // An invalid handle yields an empty record, so Type, Location and ToString still work
        // without a container.
        get { return Container?.GetRecord(index) ?? DebugSymbolFile.DebugRecord.Create(0); }
	}

    /// <summary>
	/// Gets the type of this entry as resolved by the module, or null.
	/// </summary>
	public DebugType Type {

		// This is null when there is no container or no module.
		get { return Container?.Module?.Create(Data.Type); }
	}

    /// <summary>
    /// The index of this entry within the debug symbol file.
    /// </summary>
	private readonly int index;

    /// <summary>
    /// Enumerates the child entries of this entry.
    /// </summary>
	public System.Collections.Generic.IEnumerable<DebugEntry> Children() {

        // State -2 marks an enumerable that has not started. Origin becomes the parent once
        // GetEnumerator is called.
        var enumerator = new ChildEnumerator(-2);
        enumerator.Origin = this;
        return enumerator;

	}

    /// <summary>
	/// Initializes a new instance of the <see cref="DebugEntry"/> struct.
	/// </summary>
	/// <param name="container">The debug symbol file.</param>
	/// <param name="index">The index of the entry within the file.</param>
    public DebugEntry(DebugSymbolFile container, int index) {

        Container = container; // assign to r/o field.
        this.index = index; // assign to r/o field.
	}

    /// <summary>
	/// Gets the file reference of this entry.
	/// </summary>
	public MemberRef FileRef {
        get { return Container?.GetFileRef(index) ?? MemberRef.Invalid; }
	}

	/// <summary>
	/// Gets the file name of this entry.
	/// </summary>
	public string FileName {
        get {
            // An invalid handle gives a null file name.
            var fileRef = Container?.GetFileRef(index) ?? MemberRef.Invalid;
            return Container?.GetFileName(fileRef);
        }
	}

    /// <summary>
	/// Gets the source location of this entry.
	/// </summary>
	public SourceLocation Location {
		get {
            var record = Data;
            return new SourceLocation(Container?.GetFileName(record.File), record.Line);
        }
	}

	/// <summary>
	/// Converts a record to its source location.
	/// </summary>
	/// <param name="record">The record to convert.</param>
	public SourceLocation LocationOf(DebugSymbolFile.DebugRecord record) {
		return new SourceLocation(Container?.GetFileName(record.File), record.Line);
	}

	/// <summary>
	/// Gets the address ranges of this entry.
	/// </summary>
	public System.Collections.Generic.IEnumerable<DebugRange> Ranges {
        get {
            // Unlike the other members, this needs a valid handle, because Container is
            // dereferenced directly.
            return Container.AddressRanges.GetSequencePoints(Container, index);
        }
	}

	public override string ToString() {
        return Data.Name ?? "???";
    }

    // Enumerator over the child entries of an entry.
    private sealed class ChildEnumerator: System.Collections.Generic.IEnumerable<DebugEntry>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<DebugEntry>, System.IDisposable, System.Collections.IEnumerator {

		/// <summary>
		/// States: -2 not yet enumerated, 0 ready to start, 1 after yielding an entry, -1 running
		/// or finished.
		/// </summary>
		private int state;

		private DebugEntry current;

		private int initialThreadId;

		public DebugEntry Parent;

		public DebugEntry Origin;

		private int firstIndex;

		private int count;

		private int position;

		[DebuggerHidden]
		public ChildEnumerator(int initialState)
		{
            state = initialState;
            initialThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			// After Dispose, MoveNext always returns false.
			state = -2;
		}

		bool IEnumerator.MoveNext()
		{
			int currentState = state;

			if (currentState != 0) {
				if (currentState != 1) {
					return false;
				}
				state = -1;
				int next = position;
				position = next + 1;
			} else {
				state = -1;
				// Children are listed only when the container reports HasWideEntries; otherwise
				// the sequence is empty.
				if (Parent.Container == null || !Parent.Container.HasWideEntries) {
					return false;
				}
				// The children form a contiguous run: firstIndex 10 with count 3 gives entries 10,
				// 11 and 12.
				Parent.Container.GetRange(Parent.index, out firstIndex, out count);
				position = 0;
            }

			// A count of 0 yields nothing.
			if (position >= count) {
				return false;
			}

			current = new DebugEntry(Parent.Container, firstIndex + position);
			state = 1;
			return true;
		}

		DebugEntry IEnumerator<DebugEntry>.Current {
			[DebuggerHidden]
			get {
				return current;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			// To enumerate again, call Children again.
			throw new NotSupportedException();
		}

		object IEnumerator.Current {
			[DebuggerHidden]
			get {
				return current;
			}
		}

		[DebuggerHidden]
		IEnumerator<DebugEntry> IEnumerable<DebugEntry>.GetEnumerator()
		{
            DebugEntry.ChildEnumerator enumerator;
			// Only the first GetEnumerator on the creating thread reuses this object. Every other
			// call gets a fresh enumerator, so two loops never share a position.
			if (state == -2 && initialThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId) {
				state = 0;
				enumerator = this;
			} else {
				enumerator = new DebugEntry.ChildEnumerator(0);
			}
			enumerator.Parent = Origin;
			return enumerator;
		}

		[DebuggerHidden]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<DebugEntry>)this).GetEnumerator();
		}
	}
}
