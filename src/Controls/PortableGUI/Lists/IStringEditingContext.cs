/*
 * Editable text that callers can release through IReleasable or dispose through IDisposable.
 */
using Dravidor.ObjectSystem;
using System;

namespace Dravidor.GUI.Portable.Lists
{
    public interface IStringEditingContext : IReleasable, IDisposable
    {
        string Text { get; set; }
    }
}
