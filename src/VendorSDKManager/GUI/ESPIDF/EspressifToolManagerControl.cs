/*
 * Provides a WPF panel for managing ESP-IDF checkouts and the tools they require, with every
 * button forwarding to a nested view model that holds all the logic. The model keeps two trees:
 * installed SDKs and locally extracted tool versions. Both are rebuilt by a queued rescan request,
 * whose Run step fills arrays and whose completion step rebuilds the nodes. Selecting an SDK
 * detects its requirements and overlays matched, missing or upgradable versions onto the tool
 * tree, which yields a summary and the CanInstall flag. Actions that change disk state or
 * directories (install, delete, reset, import, directory changes) end with Rescan, which empties
 * both trees and resubmits the scan.
 */
using ESPFetcher;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VendorSDKManager.GUI.ESPIDF
{
    /// <summary>
    /// Interaction logic for EspressifToolManagerControl.xaml
    /// </summary>
    public partial class EspressifToolManagerControl : UserControl
    {
        /// <summary>
        /// The model creates this control itself and passes itself in, so Model is already set when
        /// InitializeComponent runs.
        /// </summary>
        public EspressifToolManagerControl(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }
        public ModelImpl Model { get; }

        /// <summary>
        /// Each click handler forwards to one ModelImpl method and passes any exception to
        /// AppHost.Report. Failures such as the model's "select an SDK first" exceptions therefore
        /// appear as reports instead of escaping the event.
        /// </summary>
        private void InstallTools_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.InstallTools();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void OpenDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.OpenSelectedToolDirectory();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void DeleteSelectedTools_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selection is filtered to tool nodes and copied to an array before the call,
                // because DeleteSelectedTools ends with a rescan that clears the tool tree.
                Model.DeleteSelectedTools(treeTools.SelectedItems.OfType<ModelImpl.ToolTreeNodeBase>().ToArray());
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        /// <summary>
        /// Pressing Delete in the tool tree does the same as the delete button; other keys are left
        /// unhandled.
        /// </summary>
        private void treeTools_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                try
                {
                    Model.DeleteSelectedTools(treeTools.SelectedItems.OfType<ModelImpl.ToolTreeNodeBase>().ToArray());
                }
                catch (Exception ex)
                {
                    AppHost.Report(this, ex);
                }
            }
        }

        private void InstallAnotherIDF_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog for choosing another checkout is shown on the host found from this
                // control.
                Model.InstallAnotherIDF(AppHost.FindHost(this, false));
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void DeleteIDF_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.DeleteSelectedIDF(AppHost.FindHost(this, false));
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void ResetDependencies_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ResetDependencies();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void ImportIDF_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ImportExistingIDF();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void BuildTestProject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.BuildTestProject();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }

        private void ResetDirectories_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ResetDirectories();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }



        /// <summary>
        /// View model behind the panel; it owns the control it displays and reaches SDK and tool
        /// data through the ESPIDFManager passed in. The build and open actions also make direct
        /// file and process calls.
        /// </summary>
        public class ModelImpl : NotifyingModel
        {
            public readonly EspressifToolManagerControl Control;
            readonly ESPIDFManager _Mgr;
            /// <summary>
            /// Queue for RescanRequest jobs; its error callback dispatches exceptions through the
            /// manager's invoker to whatever host contains Control.
            /// </summary>
            WorkDispatcher _Rescanner;

            public ModelImpl(ESPIDFManager mgr)
            {
                _Mgr = mgr;
                // The control is built here so that Control exists for the rescanner's error
                // callback and for MakeModalModel.
                Control = new EspressifToolManagerControl(this);
                _Rescanner = new WorkDispatcher(mgr.Context.Invoker,
                    ex => _Mgr.Context.Invoker.Dispatch(() => AppHost.FindHost(Control, false)?.Report(ex), Phase.None));
                SDKTree.SelectionChanged += SDKTree_SelectionChanged;
                // Rescan submits to _Rescanner, so it must run after the dispatcher is created
                // above.
                Rescan();
            }

            /// <summary>
            /// Fires when the SDK tree selection changes. A group node or an empty selection casts
            /// to null, which clears the tool overlay without detecting anything. Exceptions are
            /// dropped because LoadSDKDetails already catches its own and shows them through
            /// ToolCheckResult.
            /// </summary>
            private void SDKTree_SelectionChanged(object sender, KeyedEventArgs<SDKTreeNodeBase, ISemanticTreeModel> e)
            {
                try
                {
                    LoadSDKDetails(e.Key as SDKNode);
                }
                catch(Exception)
                {

                }
            }

            /// <summary>
            /// Maps to the manager's preferred local directory; ResetDependencies only deletes
            /// requirement directories located under this path. Changing it triggers a rescan.
            /// </summary>
            public string BaseDirectory
            {
                get => _Mgr.PreferredLocalDirectory;
                set
                {
                    _Mgr.PreferredLocalDirectory = value;
                    RaisePropertyChanged(nameof(BaseDirectory));
                    Rescan();
                }
            }

            /// <summary>
            /// Maps to the manager's preferred global directory; RebuildNodes only searches local
            /// package repositories when both this and BaseDirectory exist.
            /// </summary>
            public string CheckoutRootDirectory
            {
                get => _Mgr.PreferredGlobalDirectory;
                set
                {
                    _Mgr.PreferredGlobalDirectory = value;
                    RaisePropertyChanged(nameof(CheckoutRootDirectory));
                    Rescan();
                }
            }

            bool _CanInstall;
            /// <summary>
            /// True when the last ApplyToolResults call found at least one missing or upgradable
            /// requirement.
            /// </summary>
            public bool CanInstall
            {
                get => _CanInstall;
                set
                {
                    _CanInstall = value;
                    RaisePropertyChanged(nameof(CanInstall));
                }
            }

            StatusReport _ToolCheckResult;
            /// <summary>
            /// Summary line for the selected SDK, set by ApplyToolResults or to the exception
            /// caught in LoadSDKDetails; it stays null when no SDK is selected.
            /// </summary>
            public StatusReport ToolCheckResult
            {
                get => _ToolCheckResult;
                set
                {
                    _ToolCheckResult = value;
                    RaisePropertyChanged(nameof(ToolCheckResult));
                }
            }

            public class SDKTreeNodeBase : NodeContainer<SDKTreeNodeBase>
            {
                protected ModelImpl _ModelImpl;
                public SDKTreeNodeBase(ModelImpl modelImpl, string name) : base(name) => _ModelImpl = modelImpl;
                public string FullPath { get; protected set; }
                public string Version { get; protected set; }
                public StatusReport ValidationStatus { get; protected set; }
            }
            public class SDKNode : SDKTreeNodeBase
            {
                public readonly ESPIDFManager.SdkInfo SDK;

                /// <summary>
                /// The node name is the SDK version, or "(default)" when the version is null. For
                /// an ADF checkout with version 5.1, the Version column reads "ESP-ADF (with IDF
                /// v5.1)".
                /// </summary>
                public SDKNode(ModelImpl modelImpl, ESPIDFManager.SdkInfo sdk) : base(modelImpl, sdk.Version ?? "(default)")
                {
                    SDK = sdk;
                    FullPath = sdk.Directory;
                    if (sdk.IsADF)
                        Version = "ESP-ADF (with IDF v" + sdk.Version + ")";
                    else
                        Version = sdk.Version;

                    // Copied from the SdkInfo, which RescanRequest.Run fills before the nodes are
                    // built.
                    ValidationStatus = sdk.ValidationStatus;
                }
            }

            public class SDKGroupNode : SDKTreeNodeBase
            {
                public SDKGroupNode(ModelImpl modelImpl, string name) : base(modelImpl, name)
                {
                }
            }

            /// <summary>
            /// SDK list shown to the user; RebuildNodes clears and refills it on each rescan.
            /// </summary>
            FilteredNodeTree<SDKTreeNodeBase> _SDKTree = new FilteredNodeTree<SDKTreeNodeBase>(true);
            public FilteredNodeTree<SDKTreeNodeBase> SDKTree => _SDKTree;

            bool _PullOptionalPackages;
            /// <summary>
            /// Controls whether detection includes optional packages for the selected SDK's
            /// overlay, install and reset. The per-SDK status computed during a rescan always
            /// excludes them.
            /// </summary>
            public bool PullOptionalPackages
            {
                get => _PullOptionalPackages;
                set
                {
                    _PullOptionalPackages = value;
                    RaisePropertyChanged(nameof(PullOptionalPackages));
                    Rescan();
                }
            }

            /// <summary>
            /// Strips the previous SDK's detection overlay from the tool tree, detects the new
            /// SDK's requirements, merges them in and then sorts. Type nodes left with no version
            /// children after the reset are removed, so types that only existed as requirements of
            /// the old SDK disappear. A null node only performs the reset and the sort.
            /// </summary>
            private void LoadSDKDetails(SDKNode node)
            {
                try
                {
                    // Cleared first so that, with no SDK selected, no stale summary is shown.
                    ToolCheckResult = null;
                    using (ToolTree.Begin(false))
                    {
                        // Iterates over a copy because nodes are removed from the collection
                        // inside the loop.
                        foreach (var tool in ToolTree.Nodes.ToArray())
                        {
                            tool.ResetDetectionResults();
                            if (tool.ChildNodes.Count == 0)
                                ToolTree.Nodes.Remove(tool);
                        }

                        var sdkPath = node?.SDK.Directory;
                        if (sdkPath != null)
                        {
                            var reqs = _Mgr.DetectRequirements(sdkPath, PullOptionalPackages);
                            ApplyToolResults(reqs);
                        }

                        // Sorts by status, descending, and breaks ties by name ignoring case. With
                        // the enum values, Missing (3) comes first, then RecommendedUpgrade (2),
                        // Matched (1) and None (0), so tools needing attention rise to the top.
                        ToolTree.Nodes.Sort((v1, v2) => v1.Status == v2.Status ? StringComparer.OrdinalIgnoreCase.Compare(v1.Name, v2.Name) : v2.Status - v1.Status);
                    }
                }
                catch (Exception ex)
                {
                    ToolCheckResult = new StatusReport(ex);
                }
            }

            /// <summary>
            /// Overlays detected requirements on the tool tree and builds the summary. For each
            /// requirement, the first item is treated as the recommended version and the first item
            /// with a non-null Description as the one already present. ResetDependencies later uses
            /// that Description as the installed directory.
            /// </summary>
            private void ApplyToolResults(IOutlineSource[] tools)
            {
                int matched = 0, missing = 0, upgrades = 0;
                using (ToolTree.Begin(false))
                {
                    foreach (var tool in tools)
                    {
                        // Matches the type node by key; a new type node is added when this kind
                        // has no local versions in the tree.
                        var toolNode = ToolTree.Nodes.OfType<ToolTypeNode>().FirstOrDefault(h => h.Key.Equals(tool.Root));
                        if (toolNode == null)
                            ToolTree.Nodes.Add(toolNode = new ToolTypeNode(this, tool.Root, tool.Title));

                        var recommended = tool.Items?.FirstOrDefault();
                        var active = tool.Items?.FirstOrDefault(a => a.Description != null);
                        if (active != null)
                            toolNode.DisplayVersion(active, ToolStatus.Matched);
                        // Example: for items [2.0, 1.0] where only 1.0 has a Description, 1.0 is
                        // marked Matched and 2.0 RecommendedUpgrade. If neither had a Description,
                        // 2.0 would be Missing. When the first item is itself present, only
                        // Matched is shown.
                        if (recommended != null && !ReferenceEquals(recommended, active))
                            toolNode.DisplayVersion(recommended, active == null ? ToolStatus.Missing : ToolStatus.RecommendedUpgrade);
                        toolNode.RecomputeStatus();
                    }
                }

                // Counts run over every type node in the tree, so local tools the SDK does not
                // require (status None) fall into no bucket.
                foreach (var toolTypeNode in ToolTree.Nodes.OfType<ToolTypeNode>())
                {
                    if (toolTypeNode.Status == ToolStatus.Matched)
                        matched++;
                    else if (toolTypeNode.Status == ToolStatus.Missing)
                        missing++;
                    else if (toolTypeNode.Status == ToolStatus.RecommendedUpgrade)
                        upgrades++;
                }

                StatusReport result;
                // Missing requirements take priority over upgrades in the summary. The checkmark
                // message appears only when neither occurs, even if matched is zero.
                if (missing > 0)
                    result = new StatusReport(StatusReportType.Warning, "Found " + StringTools.FormatCountWithNoun(missing, "missing requirement", StringTools.CountFormatOptions.None));
                else if (upgrades > 0)
                    result = new StatusReport(StatusReportType.Info, StringTools.FormatCountWithNoun(upgrades, "requirement", StringTools.CountFormatOptions.None) + " can be updated");
                else
                    result = new StatusReport(StatusReportType.Checkmark, "All " + StringTools.FormatCountWithNoun(matched, "requirement", StringTools.CountFormatOptions.None) + " are up-to-date");

                CanInstall = upgrades > 0 || missing > 0;
                ToolCheckResult = result;
            }

            /// <summary>
            /// The declared order matters: RecomputeStatus takes the maximum and the tool sort
            /// subtracts values, so later members rank as more urgent.
            /// </summary>
            public enum ToolStatus
            {
                None,
                Matched,
                RecommendedUpgrade,
                Missing
            }

            public class ToolTreeNodeBase : NodeContainer<ToolTreeNodeBase>
            {
                protected ModelImpl _ModelImpl;
                public ToolTreeNodeBase(ModelImpl modelImpl, string name) : base(name) => _ModelImpl = modelImpl;
                public string FullPath { get; set; }

                /// <summary>
                /// Undoes a previous detection overlay. Version nodes created only to show a
                /// missing or upgradable version are removed. The rest, such as locally extracted
                /// versions, stay in the tree with their status and attached version cleared.
                /// </summary>
                public void ResetDetectionResults()
                {
                    foreach (var version in ChildNodes.OfType<ToolVersionNode>().ToArray())
                    {
                        if (version.Status == ToolStatus.Missing || version.Status == ToolStatus.RecommendedUpgrade)
                            ChildNodes.Remove(version);
                        else
                        {
                            version.Status = ToolStatus.None;
                            version.AttachedVersion = null;
                        }
                    }
                }

                ToolStatus _Status;
                public ToolStatus Status
                {
                    get => _Status;
                    set { _Status = value; RaisePropertyChanged(nameof(Status)); }
                }

                /// <summary>
                /// Directory that is opened or deleted for the node; it is null unless a derived
                /// node overrides it, and OpenDirectory and DeleteSelectedTools skip null.
                /// </summary>
                public virtual string PhysicalDirectory { get; }
            }

            public class ToolTypeNode : ToolTreeNodeBase
            {
                public readonly ToolKind Key;

                public ToolTypeNode(ModelImpl modelImpl, ToolKind key, string physicalDirectory) : base(modelImpl, key.Name) { Key = key; PhysicalDirectory = physicalDirectory; }

                /// <summary>
                /// Finds or creates the version child with a matching Name and then sets its
                /// status. Reusing by name lets a detected version mark an existing local node
                /// instead of adding a duplicate.
                /// </summary>
                internal void DisplayVersion(ITextInfo ver, ToolStatus status)
                {
                    var node = ChildNodes.OfType<ToolVersionNode>().FirstOrDefault(a => a.Name == ver.Name);
                    if (node == null)
                        ChildNodes.Add(node = new ToolVersionNode(_ModelImpl, ver.Name, this));
                    node.AttachedVersion = ver;
                    node.Status = status;
                }

                internal void RecomputeStatus()
                {
                    // Example: children with Matched and Missing give Missing; no version children
                    // give None.
                    Status = ChildNodes.OfType<ToolVersionNode>().Select(a => a.Status).DefaultIfEmpty(ToolStatus.None).Max();
                }

                public override string PhysicalDirectory { get; }
            }

            public class ToolVersionNode : ToolTreeNodeBase
            {
                /// <summary>
                /// Requirement item last shown on this node; null for local versions the current
                /// detection did not match.
                /// </summary>
                public ITextInfo AttachedVersion;
                readonly ToolTypeNode _Parent;

                public ToolVersionNode(ModelImpl modelImpl, string version, ToolTypeNode parent) : base(modelImpl, version) => _Parent = parent;

                /// <summary>
                /// Example: a version named 3.20 under a type directory T resolves to T\3.20.
                /// </summary>
                public override string PhysicalDirectory => Path.Combine(_Parent.PhysicalDirectory, Name);
            }

            /// <summary>
            /// Runs as the completion of RescanRequest. It replaces both trees with the scanned
            /// data, then reapplies detection for whatever SDK node is selected.
            /// </summary>
            private void RebuildNodes(ESPIDFManager.SdkInfo[] sdks, ToolInfo[] localTools)
            {
                using (SDKTree.Begin(false))
                {
                    SDKTree.Nodes.Clear();

                    foreach (var sdk in sdks)
                        SDKTree.Nodes.Add(new SDKNode(this, sdk));
                }

                using (ToolTree.Begin(false))
                {
                    ToolTree.Nodes.Clear();
                    foreach (var group in localTools.GroupBy(j => j.Key))
                    {
                        // All versions of one kind share a type node whose directory is the parent
                        // of the first version's extraction path; for example, extraction path
                        // T\3.20 gives T.
                        var tn = new ToolTypeNode(this, group.Key, Path.GetDirectoryName(group.First().ExtractionPath));
                        ToolTree.Nodes.Add(tn);

                        foreach (var version in group)
                            tn.ChildNodes.Add(new ToolVersionNode(this, version.Version, tn) { FullPath = version.ExtractionPath });
                    }
                    LoadSDKDetails(SDKTree.SelectedNode as SDKNode);
                }

                try
                {
                    // Repositories are searched only when both preferred directories exist. Any
                    // failure here is ignored, so it cannot undo the trees already rebuilt above.
                    if (Directory.Exists(_Mgr.PreferredLocalDirectory) && Directory.Exists(_Mgr.PreferredGlobalDirectory))
                        _Mgr.FindLocalPackageRepositories();
                }
                catch
                {

                }
            }

            public FilteredNodeTree<ToolTreeNodeBase> ToolTree { get; } = new FilteredNodeTree<ToolTreeNodeBase>(true);


            /// <summary>
            /// One rescan job. Run collects SDKs, local tools and per-SDK validation into fields,
            /// and CompleteFromGUIThread, which the flag below requests on the GUI thread, hands
            /// them to RebuildNodes.
            /// </summary>
            private class RescanRequest : IGuiTask, IDisposable
            {
                private ModelImpl _ModelImpl;

                public RescanRequest(ModelImpl modelImpl)
                {
                    _ModelImpl = modelImpl;
                }

                public bool NeedsGUIThreadCompletion => true;

                ESPIDFManager.SdkInfo[] _SDKs;
                ToolInfo[] _Tools;

                public void CompleteFromGUIThread() => _ModelImpl.RebuildNodes(_SDKs, _Tools);

                public void Dispose()
                {
                }

                public void Run(IKeyReceiver progress)
                {
                    _SDKs = _ModelImpl._Mgr.FindInstalledSDKs();
                    _Tools = _ModelImpl._Mgr.FindLocalToolVersions();
                    // Each SDK gets its own try block, so a failing detection marks only that SDK
                    // with its exception instead of aborting the scan. Optional packages are never
                    // included here.
                    foreach (var sdk in _SDKs)
                    {
                        try
                        {
                            var tools = ESPIDFManager.SelectUnsatisfied(_ModelImpl._Mgr.DetectRequirements(sdk.Directory, false));
                            if (tools.IsNullOrEmpty())
                                sdk.ValidationStatus = new StatusReport(StatusReportType.Checkmark, "ready to use");
                            else
                                sdk.ValidationStatus = new StatusReport(StatusReportType.Warning, StringTools.FormatCountWithNoun(tools.Length, "unsatisfied requirement", StringTools.CountFormatOptions.None));
                        }
                        catch(Exception ex)
                        {
                            sdk.ValidationStatus = new StatusReport(ex);
                        }
                    }
                }
            }

            /// <summary>
            /// Installs the recommended (first) version of every unsatisfied requirement of the
            /// selected SDK, then rescans. Requirements whose first item yields no info are
            /// dropped.
            /// </summary>
            public void InstallTools()
            {
                var sdk = (SDKTree.SelectedNode as SDKNode)?.SDK;
                if (sdk == null)
                    throw new Exception("Please select an SDK version first");

                var tools = ESPIDFManager.SelectUnsatisfied(_Mgr.DetectRequirements(sdk.Directory, PullOptionalPackages)).Select(a => a.Items.FirstOrDefault()?.GetInfo()).WhereNotNullArray();

                var dlg = AppHost.FindHost(Control, false);

                // Returning here skips the rescan, since nothing was deployed.
                if (tools.Length == 0)
                {
                    dlg.Messages.Show("All requirements for " + sdk.Directory + " have been satisfied", CommonMessageBoxImageType.Info);
                    return;
                }

                var result = ESPIDFManager.Deploy(tools, dlg);
                // When CancelOnError is set, no message is shown. Otherwise the error is reported,
                // or the installed package count is announced. The rescan follows either way.
                if (!result.CancelOnError)
                {
                    if (result.Error != null)
                        dlg.Report(result.Error);
                    else
                        dlg.Messages.Show("Successfully installed " + StringTools.FormatCountWithNoun(result.Value, "package", StringTools.CountFormatOptions.None), CommonMessageBoxImageType.Info);
                }
                Rescan();
            }

            public void OpenSelectedToolDirectory()
            {
                var path = ToolTree.SelectedNode?.PhysicalDirectory;
                OpenDirectory(path);
            }

            private void OpenDirectory(string path)
            {
                if (path != null && Directory.Exists(path))
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }

            /// <summary>
            /// Collects directories to delete, skipping a path whose parent directory is already
            /// queued and ignoring null directories. A version is therefore dropped only when its
            /// type node came earlier in the selection: selecting type T and then version T\3.20
            /// deletes only T. The tree is rescanned after the deletion service runs.
            /// </summary>
            public void DeleteSelectedTools(ToolTreeNodeBase[] nodes)
            {
                HashSet<string> pathsToDelete = new HashSet<string>();
                foreach (var node in nodes)
                {
                    var path = node.PhysicalDirectory;
                    if (path != null && !pathsToDelete.Contains(Path.GetDirectoryName(path)))
                        pathsToDelete.Add(path);
                }

                var pathArray = pathsToDelete.ToArray();

                DeletionService.Delete(AppHost.FindHost(Control, false), "Deleting tools", pathArray);

                Rescan();
            }

            public void InstallAnotherIDF(AppHost dlg)
            {
                // The second argument is passed as null; the trees are rescanned only when the
                // dialog returns a non-null result.
                var vm = new ESPIDFSelectionDialog.ModelImpl(_Mgr, null);
                if (dlg.ShowModel(vm) != null)
                    Rescan();
            }

            /// <summary>
            /// Deletes the SDK's RootDirectory rather than its Directory, and does nothing when no
            /// SDK node is selected.
            /// </summary>
            public void DeleteSelectedIDF(AppHost dlg)
            {
                var node = SDKTree.SelectedNode as SDKNode;
                if (node != null)
                {
                    DeletionService.Delete(AppHost.FindHost(Control, false), "Deleting ESP-IDF", new string[] { node.SDK.RootDirectory });
                    Rescan();
                }
            }

            /// <summary>
            /// Deletes the installed directories of the selected SDK's requirements, then redeploys
            /// the recommended version of every requirement, not only the unsatisfied ones. The
            /// finally block rescans on every exit, including a declined prompt or a thrown error.
            /// </summary>
            public void ResetDependencies()
            {
                try
                {
                    var sdk = (SDKTree.SelectedNode as SDKNode)?.SDK;
                    if (sdk == null)
                        throw new Exception("Please select an SDK version first");

                    var tools = _Mgr.DetectRequirements(sdk.Directory, PullOptionalPackages);

                    List<string> paths = new List<string>();

                    foreach (var tool in tools)
                    {
                        var path = tool.Items.FirstOrDefault(a => a.Description != null)?.Description;
                        // Only existing directories under BaseDirectory are queued, so paths
                        // outside the managed tool location are never deleted here.
                        if (path != null && Directory.Exists(path) && PathUtility.IsSubPathOf(path, BaseDirectory, Permissions.None))
                            paths.Add(path);
                    }

                    var descriptors = tools.Select(a => a.Items.FirstOrDefault()?.GetInfo()).WhereNotNullArray();

                    var dlg = AppHost.FindHost(Control, false);
                    if (!dlg.Messages.Ask("Thie will PERMANENTLY DELETE the following directories and will attempt to re-download them:\n\n" + string.Join("\n", paths.ArraySelect(a => " * " + a)) + "\n\nDo you want to proceed?", CommonMessageBoxImageType.Warning))
                        return;

                    // A failed deletion throws here, so nothing is redeployed over a partly
                    // deleted set.
                    var delRes = DeletionService.TryDelete(dlg, "Deleting tool directories", paths.ToArray());
                    delRes.ThrowIfFailed();

                    var installRes = ESPIDFManager.Deploy(descriptors, dlg);
                    if (installRes.IsSuccess)
                    {
                        dlg.Messages.Show("Successfully reinstalled " + StringTools.FormatCountWithNoun(installRes.Value, "package", StringTools.CountFormatOptions.None), CommonMessageBoxImageType.Info);
                        return;
                    }
                    // Reached only when deployment did not succeed; the thrown error is left for
                    // the click handler to report.
                    installRes.ThrowIfFailed();
                }
                finally
                {
                    Rescan();
                }
            }

            /// <summary>
            /// Wraps the same Control instance in a dialog provider, so the panel can be shown
            /// modally under the window title set below.
            /// </summary>
            public IDialogContentProvider<bool> MakeModalModel()
            {
                return new ModalModel(this);
            }

            private class ModalModel : IDialogContentProvider<bool>
            {
                ModelImpl _ModelImpl;
                public ModalModel(ModelImpl modelImpl) => _ModelImpl = modelImpl;

                /// <summary>
                /// Closing always succeeds; the panel has nothing to validate or return.
                /// </summary>
                public bool CompleteOrThrow(ButtonClickEventArgs result)
                {
                    return true;
                }

                public System.Windows.Controls.UserControl ConfigureWindowAndCreateControl(AppHost parentDialog, ModalContentWindow window, BottomButtonBar bar)
                {
                    window.Title = "Manage ESP-IDF checkouts";
                    return _ModelImpl.Control;
                }
            }

            /// <summary>
            /// The user picks a CMakeLists.txt file, and its containing directory is registered
            /// through SelectESP_IDFCheckout with the "esp-idf-" prefix, followed by a rescan.
            /// </summary>
            public void ImportExistingIDF()
            {
                var dlg = AppHost.FindHost(Control, false);
                var file = new FileDialogRequest(FileDialogType.Open, "Locate ESP-IDF", "CMakeLists.txt files|CMakeLists.txt");
                string existing = dlg.Windows.ShowFileDialog(file);
                if (existing != null)
                {
                    var espidfDir = Path.GetDirectoryName(existing);
                    _Mgr.SelectESP_IDFCheckout("esp-idf-", espidfDir);
                    Rescan();
                    dlg.Messages.Show("Succesfully registered " + espidfDir, CommonMessageBoxImageType.Info);
                }
            }

            /// <summary>
            /// Copies a chosen sample project, writes a build.bat that sets the SDK environment and
            /// runs idf.py, and then executes it under a progress window. The sample list is
            /// filtered by "-adf" for ADF checkouts, or by "-idf" plus the version otherwise, for
            /// example "-idf5.1".
            /// </summary>
            public void BuildTestProject()
            {
                var dlg = AppHost.FindHost(Control, false);
                var node = (SDKTree.SelectedNode as SDKNode)?.SDK;
                if (node == null)
                    throw new Exception("Please select an ESP-IDF checkout");

                var idf = new EspIdfSampleFinder(node.Directory, true);
                string filter;
                if (node.IsADF)
                    filter = "-adf";
                else
                    filter = "-idf" + node.Version;
                var sampleProjectDialog = new TestProjectSelectionDialog.ModelImpl(idf, filter);

                var spec = dlg.ShowModel(sampleProjectDialog);
                // A null OriginalPath leaves the disk untouched and skips the build.
                if (spec.OriginalPath != null)
                {
                    Directory.CreateDirectory(spec.TargetPath);
                    FileUtilities.CopyDirectoryContents(spec.OriginalPath, spec.TargetPath, null);

                    var env = node.GetEnvironment();

                    StringBuilder build = new StringBuilder();
                    // Each environment record becomes a "set NAME=value" line, so the saved batch
                    // file can be rerun by hand with the same environment.
                    foreach (var ent in env.vars.Records)
                        build.AppendLine("set " + ent.VariableName + "=" + ent.Value);
                    var idfPath = node.Directory;
                    // For ADF checkouts, idf.py is taken from the esp-idf subdirectory of the SDK
                    // directory.
                    if (node.IsADF)
                        idfPath += "/esp-idf";

                    build.AppendLine("cd /d \"" + spec.TargetPath + "\"");
                    // set-target is written only when a device was chosen; the build line always
                    // follows.
                    if (!string.IsNullOrEmpty(spec.TargetDevice))
                        build.AppendLine(env.pythonPath + "/Scripts/python \"" + idfPath + "/tools/idf.py\" set-target " + spec.TargetDevice);
                    build.AppendLine(env.pythonPath + "/Scripts/python \"" + idfPath + "/tools/idf.py\" build");


                    var batFile = Path.Combine(spec.TargetPath, "build.bat");
                    File.WriteAllText(batFile, build.ToString());

                    var stage = new Stage3("Building project");
                    var res = dlg.Windows.RunWithProgress(StagedTask.Create("Building project", new Stage3[] { stage }), writer =>
                    {
                        // The batch file runs through CommandRunner with a process factory based
                        // on the manager's extractor directory, and its output goes to the
                        // progress writer.
                        using (var sw = stage.BeginScope())
                            CommandRunner.Run(new ProcessFactory(_Mgr.Context.ExtractorDirectory), new BatchCommand("\"" + batFile + "\"", new DocumentPath(spec.TargetPath), null), writer, null, false);
                        return true;
                    }, 100);
                    if (res.IsSuccess)
                    {
                        // The offer to open the project directory appears only when the progress
                        // run reports success.
                        if (dlg.Messages.Ask("The project has been built successfully!\nThe build command line got saved into " + batFile + ".\nOpen the project directory now?", CommonMessageBoxImageType.Question))
                            OpenDirectory(spec.TargetPath);
                    }
                }
            }

            /// <summary>
            /// After the manager resets both directories, the two properties are raised here,
            /// because their setters, which would notify, are bypassed.
            /// </summary>
            public void ResetDirectories()
            {
                _Mgr.ResetToDefaultDirectories();
                RaisePropertyChanged(nameof(BaseDirectory));
                RaisePropertyChanged(nameof(CheckoutRootDirectory));
                Rescan();
            }

            /// <summary>
            /// Empties both trees at once so stale entries vanish while the new scan is pending,
            /// then submits a fresh request in Replace mode. RebuildNodes fills the trees again
            /// when that request completes.
            /// </summary>
            private void Rescan()
            {
                ToolTree.Nodes.Clear();
                SDKTree.Nodes.Clear();
                _Rescanner.Submit(new RescanRequest(this), WorkDispatcher.SubmitMode.Replace);
            }
        }
    }
}
