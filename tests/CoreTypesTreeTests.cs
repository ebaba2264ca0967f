// Tree models, status and progress.
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia;
using Xunit;

public class CoreTypesTreeTests
{
    enum Mark { None, Hit }

    class Owner : IHasSetting
    {
        public TreeNode Setting { get; set; }
    }

    static string Labels(IEnumerable<TreeNode> nodes) => string.Join(",", nodes.Select(n => n.Label));

    // NodeTree flattens the enabled, expanded nodes; predicates and rules filter; HideMatching expands and restores.
    [Fact]
    public void NodeTreeFlattensFiltersAndRestores()
    {
        TreeNode a = new TreeNode("a"), a1 = new TreeNode("a1"), a2 = new TreeNode("a2"), a21 = new TreeNode("a21"), b = new TreeNode("b");
        a.Children.Add(a1);
        a.Children.Add(a2);
        a2.Children.Add(a21);
        a2.IsCollapsed = true;
        var owner = new Owner();
        var tree = new NodeTree(owner);
        tree.SetRoots(new[] { a, b });
        // a21 is left out because a2 is collapsed, even though it is enabled.
        Assert.Equal("a,a1,a2,b", Labels(tree.LinearNodeCollection));

        tree.ApplyPredicate(n => n.Label == "a21");
        // Only a21 matches. a and a2 stay as its ancestors, a1 and b are disabled, and a21 is
        // still hidden under the collapsed a2.
        Assert.Equal("a,a2", Labels(tree.LinearNodeCollection));
        Assert.False(tree.AreAllEnabled());
        // While the scope is open, the parents of matching nodes are expanded.
        using (tree.HideMatching(n => n.Label == "a21"))
            Assert.Equal("a,a2,a21", Labels(tree.LinearNodeCollection));
        // Disposing the scope restores the collapsed state it changed.
        Assert.True(a2.IsCollapsed);
        Assert.Equal("a,a2", Labels(tree.LinearNodeCollection));

        // None and High show a node. Medium shows it only if something below it shows, so a stays
        // for a1 while a2 and a21 drop out.
        tree.ApplyRules(n => n.Label == "b" ? LogLevel2.None : n.Label == "a1" ? LogLevel2.High : LogLevel2.Medium);
        Assert.Equal("a,a1,b", Labels(tree.LinearNodeCollection));
        tree.ApplyPredicate(null);
        Assert.Equal("a,a1,a2,b", Labels(tree.LinearNodeCollection));
        Assert.True(tree.AreAllEnabled());

        tree.SetSelection(a1);
        // Selection is written through to the owner's Setting.
        Assert.Same(a1, owner.Setting);
    }

    class Node : FilterableNode<Node, Mark>
    {
        public Node(string name, params Node[] children) : base(Mark.Hit, name)
        {
            foreach (var c in children)
                ChildNodes.Add(c);
        }
    }

    static string Names(IEnumerable<INamedNode> nodes) => string.Join(",", nodes.Select(n => n.Name));

    [Fact]
    public void FilteredNodeTreeFiltersByTextAndMovesSelection()
    {
        var tree = new FilteredNodeTree<Node>();
        var gamma = new Node("gamma");
        tree.Nodes.Add(new Node("alpha", new Node("beta"), gamma));
        tree.Nodes.Add(new Node("delta"));
        Assert.Equal("alpha,beta,gamma,delta", Names(tree.LinearNodeCollection));

        tree.TextFilter.Text = "amm";
        // Only gamma contains "amm". alpha stays as its parent, and beta and delta are hidden.
        Assert.Equal("alpha,gamma", Names(tree.LinearNodeCollection));
        Assert.Equal("g|[amm]|a", string.Join("|", gamma.HighlightBlocks.Blocks.Select(b => b.Type == 0 ? b.Text : "[" + b.Text + "]")));

        tree.TextFilter.Text = null;
        var changes = new List<string>();
        tree.SelectionChanged += (s, e) => changes.Add(e.Key.Name);
        tree.SelectedNode = gamma;
        tree.MoveSelection(1);
        Assert.Equal("delta", tree.SelectedNode.Name);
        // Moving past the last node keeps delta selected and raises no further SelectionChanged.
        tree.MoveSelection(5);
        Assert.Equal(new[] { "gamma", "delta" }, changes);

        gamma.SetIsExpandedFromGUIThread(false, ExpandReason.Manual);
        tree.Nodes[0].SetIsExpandedFromGUIThread(false, ExpandReason.Manual);
        // Collapsing alpha takes its children out of the linear view.
        Assert.Equal("alpha,delta", Names(tree.LinearNodeCollection));
    }

    class ViewNode : ITreeViewNode
    {
        public bool Expanded;
        public string PersistentID { get; set; }
        public bool IsDefaultExpanded { get; set; }
        public event EventCallback<ITreeViewNode, EventArgs> NodeExpandedChangedByUser;
        public ITreeViewNode Parent2 => null;
        public bool IsExpanded => Expanded;
        public IHasState Owner => null;
        public NodeInfo GetChildren(ExpandState state = ExpandState.Default) => default;
        public void SetIsExpandedFromGUIThread(bool expanded, ExpandReason reason) => Expanded = expanded;
        public void UserToggles() { Expanded = !Expanded; NodeExpandedChangedByUser?.Invoke(this, EventArgs.Empty); }
    }

    [Fact]
    public void ExpansionStateStoreRemembersUserChoicesAndFilterScopes()
    {
        var store = new ExpansionStateStore();
        var n = new ViewNode { PersistentID = "n" };
        // With nothing stored and IsDefaultExpanded false, the node stays collapsed.
        store.RestoreExpansion(n);
        Assert.False(n.Expanded);
        n.UserToggles();
        // A user toggle is recorded under the node's PersistentID.
        Assert.Equal("n", store.ExpandedNodes.Single().Name);

        var again = new ViewNode { PersistentID = "n" };
        store.RestoreExpansion(again);
        // A new node with the same ID gets the stored expanded state.
        Assert.True(again.Expanded);

        var m = new ViewNode { PersistentID = "m" };
        var scope = store.CreateFilterScope("filters");
        scope.Track(m);
        Assert.True(m.Expanded);
        Assert.True(scope.IsTracking(m));
        // Disposing the scope collapses the nodes it expanded and records nothing for them.
        scope.Dispose();
        Assert.False(m.Expanded);
        Assert.Single(store.ExpandedNodes);

        store.RestoreExpansion(m);
        scope = store.CreateFilterScope("filters");
        scope.Track(m);
        // Two user toggles inside the scope leave m expanded by the user's choice.
        m.UserToggles();
        m.UserToggles();
        scope.Dispose();
        Assert.True(m.Expanded);
        // The user's choice outlives the scope, so m stays expanded and is now stored next to n.
        Assert.Equal(2, store.ExpandedNodes.Length);
    }

    class Checkable : CheckableTreeNode<Checkable, Mark>
    {
        public Checkable(string name, Checkable parent = null) : base(Mark.Hit, name, parent)
        {
            parent?.ChildNodes.Add(this);
        }
        public override void Delete() { }
    }

    [Fact]
    public void CheckableTreeNodePropagatesTriState()
    {
        var root = new Checkable("root");
        var x = new Checkable("x", root);
        var y = new Checkable("y", root);
        var y1 = new Checkable("y1", y);

        root.VisibleCheckState = true;
        Assert.True(y1.VisibleCheckState);
        y1.VisibleCheckState = false;
        Assert.False(y.VisibleCheckState);
        // Mixed children make the parent indeterminate (null).
        Assert.Null(root.VisibleCheckState);
        x.VisibleCheckState = false;
        // Once every child is unchecked, the parent is unchecked too.
        Assert.False(root.VisibleCheckState);
        Assert.True(root.IsUnsaved);
        // Propagation pushes the root's state down to its children.
        root.PropagateCheckState();
        Assert.False(root.VisibleCheckState);
        Assert.False(x.VisibleCheckState);

        x.HandleRenameAction(SearchScope.All);
        x.RenameLabel = "x2";
        x.HandleRenameAction(SearchScope.Selection);
        Assert.Equal("x2", x.Name);
    }

    // Status reports and the operation status reporter.
    [Fact]
    public void StatusReportFromException()
    {
        Exception ex;
        try { throw new InvalidOperationException("outer", new ArgumentException("inner")); }
        catch (Exception e) { ex = e; }
        var report = new StatusReport(ex);
        Assert.Equal(StatusReportType.Error, report.MessageType);
        Assert.Equal("outer", report.Text);
        Assert.True(report.HasDetails);
        Assert.Contains("System.ArgumentException", report.Details);
        Assert.Contains("Inner exception", report.Details);
        // A total of 0 makes progress indeterminate.
        Assert.True(new StatusReport("copying", 1, 0).IsIndeterminate);
        // 1 of 4 gives 0.25.
        Assert.Equal(0.25, new StatusReport("copying", 1, 4).Progress);
    }

    [Fact]
    public void OperationStatusReporterNestsKeepsStickyErrorsAndCancels()
    {
        var reporter = new OperationStatusReporter();
        var outer = reporter.BeginTrackingProgress("outer", "k");
        var inner = reporter.BeginTrackingProgress("inner");
        Assert.Equal("inner", ((OperationStatusReporter.StatusBase.Progress)reporter.Status).Message);
        // The third argument raises this operation above the others, so it shows while it runs.
        var urgent = reporter.BeginTrackingProgress("urgent", null, 5);
        inner.ReportProgress("inner 50%", 0.5);
        // inner's later report does not displace the higher-ranked operation.
        Assert.Equal("urgent", ((OperationStatusReporter.StatusBase.Progress)reporter.Status).Message);
        urgent.Dispose();
        // Once urgent ends, inner's last reported value shows.
        Assert.Equal(0.5, ((OperationStatusReporter.StatusBase.Progress)reporter.Status).Value);
        inner.Dispose();

        var failure = new Exception("failed");
        outer.AttachException(failure, null);
        outer.Dispose();
        // An exception attached to an operation becomes the error status when the operation ends.
        Assert.Same(failure, ((OperationStatusReporter.StatusBase.Error)reporter.Status).Exception);

        // A new operation under the same key "k" replaces that error.
        var running = reporter.BeginTrackingProgress("retry", "k");
        Assert.Equal("retry", ((OperationStatusReporter.StatusBase.Progress)reporter.Status).Message);
        reporter.CancelOperationsOrDismissErrors();
        Assert.True(running.AbortRequested);
        // Cancelling only requests an abort. The status clears when the operation is disposed.
        running.Dispose();
        Assert.Null(reporter.Status);

        reporter.AttachStickyError("x", failure);
        Assert.NotNull(reporter.Status);
        // With nothing running, the same call dismisses sticky errors.
        reporter.CancelOperationsOrDismissErrors();
        Assert.Null(reporter.Status);
    }

    class Sink : StagedTask.ILogSink
    {
        public readonly List<StagedTask.LogEntry> Entries = new List<StagedTask.LogEntry>();
        public void WriteEntries(StagedTask.LogEntry[] entries) => Entries.AddRange(entries);
    }

    [Fact]
    public void StagedTaskTracksStagesAndMessages()
    {
        Stage3 download = new Stage3("download"), unpack = new Stage3("unpack"), check = new Stage3("check");
        var task = StagedTask.Create("Installing", download, unpack, check);
        Assert.Equal(3, task.ObservableStages.Length);
        Assert.True(task.HasNoProgress);

        download.Begin();
        task.SetProgress(0.5, "half");
        Assert.Equal(0.5, task.Progress);
        task.AddWarning("slow mirror");
        // RunSafely returns true when the action does not throw. A warning added during the stage
        // turns its status into HasWarnings.
        Assert.True(download.RunSafely(() => { }) == true);
        Assert.Equal(Stage3.StageStatus.HasWarnings, download.Status);

        // A throwing action is caught. RunSafely returns false, and the stage is marked Failed.
        Assert.False(unpack.RunSafely(() => throw new InvalidOperationException("broken archive")));
        Assert.Equal(Stage3.StageStatus.Failed, unpack.Status);
        using (check.BeginScope())
            Assert.Equal(Stage3.StageStatus.Running, check.Status);
        Assert.Equal(Stage3.StageStatus.Succeeded, check.Status);

        task.AddMessage("done", LogLevel.Warning);
        var sink = new Sink();
        // Attaching a listener replays the entries written so far. The failure text arrives at
        // Info level.
        task.AttachListener(sink);
        Assert.Contains(sink.Entries, e => e.Text.Contains("broken archive") && e.Level == LogLevel.Info);
        // The message added last arrives last and keeps its Warning level.
        Assert.Equal(LogLevel.Warning, sink.Entries.Last().Level);
        Assert.Equal("Cancel", task.CloseButtonText);

        // The replacement stages take the replaced stage's place in the order.
        task.ReplaceStage(check, new[] { new Stage3("check a"), new Stage3("check b") });
        Assert.Equal(new[] { "download", "unpack", "check a", "check b" }, task.ObservableStages.Select(st => st.Name));
    }
}
