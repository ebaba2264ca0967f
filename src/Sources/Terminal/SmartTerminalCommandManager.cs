/*
 * Keeps a terminal's command and directory histories as navigable lists, loaded from and written
 * back to preferences. Each navigator holds its items and a position that may sit one past the
 * last item, a slot standing for the live, unsaved entry. When it needs that live entry it raises
 * CurrentRequested and takes whatever a handler puts into the event args, so Navigate and
 * PushCurrent rely on a subscriber. Flags decide whether the live entry is saved into the list on
 * navigation or only kept aside.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using MeldeTia.Tools;
using GardaTec.Terminal;
using ZalmeZa.Commands;
using ZalmeZa.Core;
using ZalmeZa.Documents;
using ZalmeZa.Tools;

public class HistoryState
{
    public HistoryNavigator<SmartTerminalPreferences.CommandHistoryEntry> CommandHistory { get; }
    public HistoryNavigator<SmartTerminalPreferences.DirectoryHistoryEntry> DirectoryHistory { get; }
    public HistoryState(SmartTerminalPreferences preferences)
    {
        // A null preferences object is replaced by a default one; its null arrays become empty
        // lists in the navigator constructor.
        if(preferences == null)
            preferences = new SmartTerminalPreferences();
        // Directory history starts on its last item and saves the live directory into the list
        // when navigating; command history starts past the end and keeps the live line aside
        // instead.
        DirectoryHistory = new HistoryNavigator<SmartTerminalPreferences.DirectoryHistoryEntry>(preferences.DirectoryHistory, HistoryFlags.StartAtLast | HistoryFlags.AddOnNavigate);
        CommandHistory = new HistoryNavigator<SmartTerminalPreferences.CommandHistoryEntry>(preferences.CommandHistory, HistoryFlags.None);
    }
    public SmartTerminalPreferences ToPreferences(DocumentPath CurrentDirectory)
    {
        // Only the two histories and the given directory are written; SelectedEnvironmentSet stays
        // null in the result.
        return new SmartTerminalPreferences { CommandHistory = CommandHistory.ToArray(), DirectoryHistory = DirectoryHistory.ToArray(), CurrentDirectory = CurrentDirectory };
    }

    public class HistoryNavigator<T1> : NotifyingModel, INavigator where T1 : IMatchable<T1>
    {
        public event EventHandler Changed;
        public event EventHandler<CurrentRequestEventArgs<T1>> CurrentRequested;
        private int _Position;
        private readonly List<T1> _Directories;
        private readonly HistoryFlags _Flags;
        /// <summary>
        /// Live entry remembered by Navigate when leaving the past-end slot without AddOnNavigate;
        /// Current returns it for that slot, and an initial PushCurrent clears it.
        /// </summary>
        T1 _EmptyWorkingDirectory;

        public int Position
        {
            get => _Position;
            private set
            {
                _Position = value;
                RaisePropertyChanged("Position");
                RaisePropertyChanged("CanGoForward");
                RaisePropertyChanged("CanGoBack");
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void GoHome()
        {
            _Directories.Clear();
            if ((_Flags & HistoryFlags.AddOnNavigate) != 0)
                PushCurrent(false);
        }

        /// <summary>
        /// True only while a stored item follows the current one, so on the last item it is false
        /// even though Navigate can still step to the past-end slot.
        /// </summary>
        public bool CanGoForward => _Position < _Directories.Count - 1;
        public bool CanGoBack => _Position > 0;
        public HistoryNavigator(IEnumerable<T1> items, HistoryFlags options)
        {
            _Directories = (items ?? new T1[0]).ToList();
            _Flags = options;
            // Example: three items with StartAtLast start at 2; without the flag, or with an empty
            // list, the position is Count, the past-end slot.
            if ((options & HistoryFlags.StartAtLast) != 0 && _Directories.Count > 0)
                Position = _Directories.Count - 1;
            else
                Position = _Directories.Count;
        }
        public void Navigate(bool backwards)
        {
            int NewIndex = _Position;
            // A position beyond Count is pulled back before stepping, and the result is clamped
            // again to 0..Count at the end.
            if (NewIndex > _Directories.Count)
                NewIndex = _Directories.Count;
            if (backwards)
                --NewIndex;
            else
                ++NewIndex;
            var OldEmpty = GetEmptyElement();
            // The view counts as moved when it is past the end or the live entry no longer matches
            // the stored item, as when a recalled line has been edited.
            bool moved = _Position >= _Directories.Count || !OldEmpty.IsMatch(_Directories[_Position], DefaultKind.Default);
            // NewIndex was taken before this push, so the step is from the old position; e.g.
            // items [A,B] at position 1 with a differing live entry C, going back: C is appended
            // giving [A,B,C] and Position becomes 0.
            if ((_Flags & HistoryFlags.AddOnNavigate) != 0 && moved)
                PushCurrent(false);
            else if (moved)
                _EmptyWorkingDirectory = GetEmptyElement();

            if (NewIndex < 0)
                Position = 0;
            else if (NewIndex > _Directories.Count)
                Position = _Directories.Count;
            else
                Position = NewIndex;
        }
        public T1 Current
        {
            get
            {
                // When TryGet yields null, as for the past-end slot, the remembered live entry is
                // returned instead.
                T1 item = _Directories.TryGet(Position);
                if (item == null)
                    return _EmptyWorkingDirectory;
                return item;
            }
        }
        public T1[] ToArray()
        {
            return _Directories.ToArray();
        }
        public void PushCurrent(bool initial)
        {
            // The live entry replaces every stored entry matching it and inherits any favorite
            // mark; e.g. [A,B,C] with a live entry matching favorite B becomes [A,C,entry] with
            // entry marked favorite.
            T1 entry = GetEmptyElement();
            bool favoriteMerged = false;
            _Directories.RemoveAll(d =>
            {
                if (!d.IsMatch(entry, DefaultKind.Default))
                    return false;
                favoriteMerged |= d.IsFavorite;
                return true;
            });
            if (favoriteMerged)
                entry.IsFavorite = favoriteMerged;
            _Directories.Add(entry);
            // An initial push leaves the position past the end with no remembered live entry;
            // otherwise it lands on the entry just added. _Position is set directly, so no
            // Position notification is raised.
            if (initial)
            {
                _EmptyWorkingDirectory = default(T1);
                _Position = _Directories.Count;
                RaiseChanged();
            }
            else
                _Position = _Directories.Count - 1;
            RaisePropertyChanged("CanGoBack");
            RaisePropertyChanged("CanGoForward");
        }

        T1 GetEmptyElement()
        {
            // Returns the Entry a CurrentRequested handler filled in, or the type's default when
            // no handler sets it.
            CurrentRequestEventArgs<T1> result = new CurrentRequestEventArgs<T1>();
            CurrentRequested?.Invoke(this, result);
            return result.Entry;
        }

        public void RaiseChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Bit values, combined with | and tested with &amp;.
    /// </summary>
    public enum HistoryFlags
    {
        None = 0,
        StartAtLast = 1,
        AddOnNavigate = 2,
    }
}

public class CurrentRequestEventArgs<T1> : EventArgs
{
    private T1 _Item;

    public T1 Entry
    {
        get => _Item;
        set => _Item = value;
    }
}
