/*
 * An abstract tree node combining a rename workflow, unsaved-change tracking and a three-state
 * visibility checkbox. Setting VisibleCheckState pushes the value down through every checkable
 * descendant, and each changed node asks its parent to recompute its state from its children, so
 * ancestors show true, false or null for mixed. PropagateCheckState rebuilds the whole subtree's
 * states from the leaves up without marking anything unsaved. HandleRenameAction drives the rename
 * state: a commit goes through the Name setter, which always marks the node unsaved.
 */
using System.Runtime.CompilerServices;

using System.Windows;
using Microsoft.Win32;


using System;
using MeldeTia.Trees.Presentable;

using MeldeTia.Collections;
using MeldeTia.Trees;

public abstract class CheckableTreeNode<TOwner, TEnum> : FilterableNode<TOwner, TEnum>, IEditableTreeNode, INamedNode, IExpandable
    where TOwner : class, INamedNode
    where TEnum : Enum
{
    private TOwner _Parent;
    private string _RenameLabel;
    private bool _IsRenaming;
    private bool _IsUnsaved;
    private readonly object _Icon;
    private readonly LayerFlags _Badge;
    private bool? _Visibility;

    public abstract void Delete();

    public CheckableTreeNode(TEnum type, string name = null, TOwner parent = null)
        : base(type, name)
    {
        _Parent = parent;
    }
    
    public TOwner Parent {
        get {
            return this._Parent;
        }
        protected set {
            this._Parent = value;
        }
    }
    
    public override string Name {
        get {
            return base.Name;
        }
        set {
            base.Name = value;
            // The node is marked unsaved on every assignment, even one that does not change the
            // name.
            IsUnsaved = true;
            RaisePropertyChanged("Name");
            RaisePropertyChanged("HighlightBlocks");
        }
    }
    
    public string RenameLabel {
        get {
            return this._RenameLabel;
        }
        set {
            this._RenameLabel = value;
            RaisePropertyChanged("RenameLabel");
        }
    }
    
    public bool IsRenaming {
        get {
            return this._IsRenaming;
        }
        private set {
            this._IsRenaming = value;
            RaisePropertyChanged("IsRenaming");
        }
    }
    
    public bool IsUnsaved {
        get {
            return this._IsUnsaved;
        }
        private set {
            this._IsUnsaved = value;
            RaisePropertyChanged("IsUnsaved");
        }
    }
    
    protected virtual void MarkUnsaved() {
        // The guard avoids a redundant IsUnsaved property-change notification once the flag is
        // set.
        if (this.IsUnsaved)
            return;
        this.IsUnsaved = true;
    }
    
    public virtual object Icon {
        get {
            return this._Icon;
        }
    }
    
    public virtual LayerFlags Badge {
        get {
            return this._Badge;
        }
    }
    

    #region Visibility

    public bool? VisibleCheckState
    {
        get => _Visibility;
        set => SetVisibleCheckState(value, toggleChildren: true);
    }

    protected virtual void SetVisibleCheckState(bool? value, bool toggleChildren)
    {
        // The early return also ends the recursion, because a descendant already holding the value
        // is not visited again.
        if (_Visibility == value)
            return;

        _Visibility = value;
        RaisePropertyChanged(nameof(VisibleCheckState));

        // While this loop runs, each child's call back to its parent can briefly make this node
        // null (mixed) until the last child matches; once every checkable child holds value, the
        // recomputed state equals value again.
        foreach (var child in ChildNodes)
            if (child is CheckableTreeNode<TOwner, TEnum> childNode)
                childNode.SetVisibleCheckState(value, false);

        // Ancestors are recomputed from their children rather than set directly, so a parent whose
        // siblings differ becomes null.
        if (Parent is CheckableTreeNode<TOwner, TEnum> parentNode )
            parentNode.UpdateParentCheckState();

        MarkUnsaved();
        OnCheckStateChanged(value, toggleChildren);
    }

    protected virtual void UpdateParentCheckState()
    {
        // A leaf has nothing to aggregate, so it keeps its own state.
        if (ChildNodes.Count == 0)
            return;

        var newState = ComputeChildCheckState();
        if (_Visibility != newState) 
        {
            _Visibility = newState;
            RaisePropertyChanged(nameof(VisibleCheckState));

            // Recursion continues upward only while a node's state changes, and it stops at the
            // first ancestor whose state is unaffected.
            if (Parent is CheckableTreeNode<TOwner, TEnum> parentNode)
                parentNode.UpdateParentCheckState();
        }
    }

    protected virtual bool? ComputeChildCheckState()
    {
        // Only checkable children count. For example, children true and true give true; true and
        // false give null; true and null give null; no checkable children give null.
        bool first = true;
        bool? commonValue = null;

        foreach (var child in ChildNodes)
        {
            if (child is CheckableTreeNode<TOwner, TEnum> childNode)
            {
                if (first)
                {
                    commonValue = childNode.VisibleCheckState;
                    first = false;
                }
                else if (commonValue != childNode.VisibleCheckState)
                {
                    commonValue = null;
                    break;
                }
            }
        }

        return commonValue;
    }

    protected virtual bool? ComputeCheckState()
    {
        return ComputeChildCheckState();
    }

    public virtual void PropagateCheckState()
    {
        // Children are settled first, so each parent aggregates states that are already final.
        // Unlike SetVisibleCheckState, this neither marks the node unsaved nor calls
        // OnCheckStateChanged.
        foreach (var child in ChildNodes)
            if (child is CheckableTreeNode<TOwner, TEnum> childNode)
                childNode.PropagateCheckState();

        if (ChildNodes.Count == 0)
            return;

        var newState = ComputeCheckState();
        if (_Visibility != newState)
        {
            _Visibility = newState;
            RaisePropertyChanged(nameof(VisibleCheckState));
        }
    }

    protected virtual void OnCheckStateChanged(bool? value, bool toggleChildren) { }

    #endregion

    #region Renaming

    public void HandleRenameAction(SearchScope action)
    {
        switch (action)
        {
            // Starting a rename seeds the edit label with the current name.
            case SearchScope.All:
                RenameLabel = Name;
                IsRenaming = true;
                break;
            case SearchScope.Project:
                IsRenaming = false;
                break;
            case SearchScope.Selection:
                // A commit applies the label only while a rename is in progress; values not listed
                // are ignored.
                if (IsRenaming)
                    Name = RenameLabel;
                IsRenaming = false;
                break;
        }
    }
    #endregion

    public virtual void Attach(IEditableTreeNode newItem){}
}
