/*
 * Holds an editable working copy of named environment-variable sets and tracks whether it has
 * unsaved edits. Each EnvironmentItem wraps one NamedEnvironment and keeps its variables either as
 * EnvironmentVariable objects (list mode) or as raw "Name=Value" text (text mode). Leaving text
 * mode parses that text back into variables. Edits mark the item dirty and set the owner's
 * IsUnsaved, and MarkSaved clears both flags. ToNamedEnvironments writes pending names and
 * variables back into the wrapped NamedEnvironment objects and returns those same instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using ZalmeZa.Commands;

public class EnvironmentSet : NotifyingModel
{
    private bool _IsUnsaved;
    /// <summary>
    /// The setter raises PropertyChanged and Changed only when the value actually flips.
    /// </summary>
    public bool IsUnsaved
    {
        get { return _IsUnsaved; }
        private set
        {
            if(_IsUnsaved != value)
            {
                _IsUnsaved = value;
                RaisePropertyChanged(nameof(IsUnsaved));
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public event EventHandler Changed;


    public enum EnvironmentEditMode
    {
        Text,
        List
    }

    ObservableCollection<EnvironmentItem> _Environments;
    public ObservableCollection<EnvironmentItem> Environments => _Environments;

    EnvironmentItem _SelectedEnvironment;
    public EnvironmentItem SelectedEnvironment
    {
        get => _SelectedEnvironment;
        set
        {
            if (_SelectedEnvironment != value)
            {
                _SelectedEnvironment = value;
                RaisePropertyChanged(nameof(SelectedEnvironment));
            }
        }
    }

    public EnvironmentSet(IEnumerable<NamedEnvironment> envs)
    {
        _Environments = new ObservableCollection<EnvironmentItem>();
        foreach (var e in envs.EnsureNotNull())
            Environments.Add(new EnvironmentItem(this, e));
        _SelectedEnvironment = Environments.FirstOrDefault();
        Environments.CollectionChanged += Environments_CollectionChanged;
    }

    /// <summary>
    /// Only re-announces IsUnsaved; the flag itself is set by the methods that edit the collection.
    /// The handler is attached after the constructor fills the list, so the initial load raises
    /// nothing.
    /// </summary>
    private void Environments_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(IsUnsaved));
    }

    public void AddEnvironment()
    {
        // The default name uses the count after adding, so with two environments the new one is
        // "Env #3"; after removals, names can repeat.
        Environments.Add(new EnvironmentItem(this, new NamedEnvironment() { Name = "Env #" + (Environments.Count + 1) }));
        SelectedEnvironment = Environments.LastOrDefault();
        IsUnsaved = true;
    }

    public void CloneEnvironment(EnvironmentItem other)
    {
        if (other != null)
        {
            // Parses any pending text edit first, so the clone copies what the user currently
            // sees. The clone gets new record objects holding the same strings.
            other.OnLeaveTextMode();
            var newEnv = new EnvironmentItem(this, new NamedEnvironment() { Name = other.Name + " - Clone", Records = other._EnvironmentVariables.Select(v => v.ToRecord()).ToList() });
            Environments.Add(newEnv);
            SelectedEnvironment = newEnv;
            IsUnsaved = true;
        }
    }

    public void RemoveEnvironment(AppHost host, EnvironmentItem preset)
    {
        // The user confirms before the membership check runs. After a removal, the last remaining
        // environment is selected, or null when none is left.
        if (preset != null && host.Messages.Ask("Do you want to delete the '" + preset.Name + "' environment?", CommonMessageBoxImageType.Question) && Environments.Contains(preset))
        {
            Environments.Remove(preset);
            SelectedEnvironment = Environments.LastOrDefault();
            IsUnsaved = true;
        }
    }

    public void MarkSaved()
    {
        foreach (var e in Environments)
            e.ClearDirty();
        IsUnsaved = false;
        // Changed fires here even when IsUnsaved was already false; when the setter above flipped
        // the flag, it fires a second time.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mutates and returns the wrapped NamedEnvironment instances rather than building copies.
    /// </summary>
    public NamedEnvironment[] ToNamedEnvironments() => Environments.ArraySelect(e => e.ApplyChanges());

    public class EnvironmentItem : NotifyingModel
    {
        EnvironmentSet _Parent;
        /// <summary>
        /// The wrapped environment; only ApplyChanges writes to it, so its Name and Records keep
        /// their saved state until then.
        /// </summary>
        NamedEnvironment _EditedEnvironment;
        /// <summary>
        /// Working variables in list form; internal so that CloneEnvironment can copy them.
        /// </summary>
        internal EnvironmentVariable[] _EnvironmentVariables;

        public EnvironmentItem(EnvironmentSet parent, NamedEnvironment env)
        {
            _Parent = parent;
            _EditedEnvironment = env;
            _NameOverwrite = null;
            _EditMode = EnvironmentEditMode.Text;
            _EnvironmentVariables = _EditedEnvironment.Records.Select(r => new EnvironmentVariable(this, r.VariableName, r.Value)).ToArray();
            ApplyNewVariableFilter();
        }

        private void ApplyNewVariableFilter()
        {
            FilteredVariables = _EnvironmentVariables.Where(FilterVariable).ToArray();
        }

        private bool FilterVariable(EnvironmentVariable variable)
        {
            // Matches against "Name = Value" ignoring case, so the filter "usr" also finds PATH =
            // /usr/bin; a null or empty filter keeps every variable.
            return string.IsNullOrEmpty(_VariableFilter) || variable.ToString().IndexOf(_VariableFilter, StringComparison.OrdinalIgnoreCase) != -1;
        }

        /// <summary>
        /// Pending rename; while it is null, the wrapped environment's own name is shown.
        /// </summary>
        private string _NameOverwrite;
        public string Name
        {
            get => _NameOverwrite ?? _EditedEnvironment.Name;
            set
            {
                if (_NameOverwrite != value)
                {
                    _NameOverwrite = value;
                    MarkDirty();
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        private EnvironmentEditMode _EditMode;
        public EnvironmentEditMode EditMode
        {
            get => _EditMode;
            set
            {
                if (_EditMode != value)
                {
                    _EditMode = value;
                    // Entering text mode drops the cached text and any unparsed edit, so
                    // VariablesAsText rebuilds from the current variables.
                    if (value == EnvironmentEditMode.Text)
                    {
                        _SourceEnvironmentVariables = null;
                        _EnvVariablesAsTextOverwrite = false;
                        RaisePropertyChanged(nameof(VariablesAsText));
                    }
                    else
                        OnLeaveTextMode();
                    RaisePropertyChanged(nameof(EditMode));
                }
            }
        }

        internal void OnLeaveTextMode()
        {
            if (_EnvVariablesAsTextOverwrite)
            {
                _EnvVariablesAsTextOverwrite = false;
                // Splits on '\n' and keeps only records with a non-empty name; these new objects
                // replace the previous variable array.
                _EnvironmentVariables = _SourceEnvironmentVariables.Split('\n').Select(s => new EnvironmentVariable(this, ModifiedEnvirionment.Record.FromString(s))).Where(r => !string.IsNullOrEmpty(r.Name)).ToArray();
                ApplyNewVariableFilter();
            }
        }

        private bool _IsDirty;
        public bool IsDirty
        {
            get => _IsDirty;
            // Set without raising PropertyChanged.
            private set
            {
                _IsDirty = value;
            }
        }

        public void MarkDirty()
        {
            // The chained assignment stores true in both this item's flag and the owner's
            // IsUnsaved.
            IsDirty = _Parent.IsUnsaved = true;
        }

        public void ClearDirty()
        {
            // Clears only this item's flag; MarkSaved resets the owner's IsUnsaved.
            IsDirty = false;
        }

        private EnvironmentVariable _SelectedVariable;
        public EnvironmentVariable SelectedVariable
        {
            get => _SelectedVariable;
            set
            {
                _SelectedVariable = value;
                RaisePropertyChanged(nameof(SelectedVariable));
            }
        }

        private EnvironmentVariable[] _FilteredVariables;
        public EnvironmentVariable[] FilteredVariables
        {
            get => _FilteredVariables;
            private set
            {
                _FilteredVariables = value;
                RaisePropertyChanged(nameof(FilteredVariables));
            }
        }

        private string _VariableFilter;
        public string VariableFilter
        {
            get => _VariableFilter;
            // Always rebuilds FilteredVariables, even for an unchanged value; AddVariable and
            // RemoveVariables rely on this to refresh the visible list.
            set
            {
                _VariableFilter = value;
                RaisePropertyChanged(nameof(VariableFilter));
                ApplyNewVariableFilter();
            }
        }

        public void AddVariable()
        {
            // The new variable has a null name and value; clearing the filter afterwards keeps it
            // visible while it is selected.
            _EnvironmentVariables = _EnvironmentVariables.EnsureNotNull().AppendSlow(new EnvironmentVariable(this, null, null)).ToArray();
            SelectedVariable = _EnvironmentVariables.LastOrDefault();
            VariableFilter = null;
            MarkDirty();
        }

        public void RemoveVariables(EnvironmentVariable[] items)
        {
            // Drops the given objects from the working array and keeps the rest in order.
            _EnvironmentVariables = _EnvironmentVariables.Except(items.EnsureNotNull()).ToArray();
            VariableFilter = null;
            MarkDirty();
        }

        private string _SourceEnvironmentVariables;
        private bool _EnvVariablesAsTextOverwrite;
        public string VariablesAsText
        {
            // Builds one "Name=Value" line per variable on first read and caches it. The cache is
            // reset only on entering text mode, so variables added or removed afterwards don't
            // appear in it.
            get
            {
                if (_SourceEnvironmentVariables == null)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var v in _EnvironmentVariables)
                        sb.AppendLine(v.Name + "=" + v.Value);
                    _SourceEnvironmentVariables = sb.ToString();
                }

                return _SourceEnvironmentVariables;
            }
            set
            {
                _SourceEnvironmentVariables = value;
                // Flags the text as user-edited, so the next OnLeaveTextMode or ApplyChanges
                // parses it.
                _EnvVariablesAsTextOverwrite = true;
                MarkDirty();
            }
        }

        /// <summary>
        /// Writes the pending name and the parsed variables into the wrapped environment, replaces
        /// all of its records, and returns that same object. Dirty flags are left for MarkSaved to
        /// clear.
        /// </summary>
        public NamedEnvironment ApplyChanges()
        {
            _EditedEnvironment.Name = _NameOverwrite ?? _EditedEnvironment.Name;

            _NameOverwrite = null;
            OnLeaveTextMode();

            _EditedEnvironment.Records.Clear();
            foreach (var r in _EnvironmentVariables)
                _EditedEnvironment.Records.Add(r.ToRecord());

            return _EditedEnvironment;
        }

        public class EnvironmentVariable : NotifyingModel
        {
            private EnvironmentItem _Parent;
            private string _Name;
            private string _Value;

            public EnvironmentVariable(EnvironmentItem parent, string name, string value)
            {
                _Parent = parent;
                _Name = name;
                _Value = value;
            }

            public EnvironmentVariable(EnvironmentItem parent, ModifiedEnvirionment.Record record) : this(parent, record.VariableName, record.Value)
            {
            }

            public override string ToString()
            {
                return this.Name + " = " + this.Value;
            }

            public string Name
            {
                get => _Name;
                // Every assignment marks the owning item dirty, even when the value is unchanged.
                set
                {
                    _Name = value;
                    _Parent.MarkDirty();
                    RaisePropertyChanged(nameof(Name));
                }
            }

            public string Value
            {
                get => _Value;
                set
                {
                    _Value = value;
                    _Parent.MarkDirty();
                    RaisePropertyChanged(nameof(Value));
                }
            }

            public ModifiedEnvirionment.Record ToRecord()
            {
                return new ModifiedEnvirionment.Record() { VariableName = Name, Value = Value };
            }
        }
    }
}
