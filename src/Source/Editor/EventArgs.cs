/*
 * Event-argument types for the editor: a bare change notification with an empty detailed subtype,
 * a mutable pair of highlight source and analysis mode, and a FindOptions carrier.
 * BoolFlagsEventArgs builds its flags from fixed bits, while ExplicitFlagsEventArgs passes the
 * given flags through unchanged.
 */
using System;

public class ChangeEventArgs : EventArgs
{
    public class DetailedChangeEventArgs : ChangeEventArgs
    {
    }
}

public class SelectionChangedEventArgs3 : EventArgs
{
    private IHighlightable _source;
    private AnalysisMode _target;

    public IHighlightable Source
    {
        get { return _source; }
        set { _source = value; }
    }

    public AnalysisMode Target
    {
        get { return _target; }
        set { _target = value; }
    }

    public SelectionChangedEventArgs3(IHighlightable source, AnalysisMode target)
    {
        Source = source;
        Target = target;
    }
}

public class FlagsEventArgs : EventArgs
{
    private readonly FindOptions _flags;

    public FindOptions Flags
    {
        get { return _flags; }
    }

    public FlagsEventArgs(FindOptions flags = FindOptions.None)
    {
        _flags = flags;
    }

    /// <summary>
    /// True when any bit of flag is set in Flags, so a multi-bit mask matches even if only part of
    /// it is present.
    /// </summary>
    public bool HasFlag(FindOptions flag)
    {
        return (Flags & flag) != 0;
    }

    public class BoolFlagsEventArgs : FlagsEventArgs
    {
        /// <summary>
        /// Bit 1 is always set and bit 4 is added only when extended is true, giving 1 or 5.
        /// </summary>
        public BoolFlagsEventArgs(bool extended)
            : base((FindOptions)(1 | (extended ? 4 : 0)))
        {
        }
    }

    public class ExplicitFlagsEventArgs : FlagsEventArgs
    {
        public ExplicitFlagsEventArgs(FindOptions flags)
            : base(flags)
        {
        }
    }
}
