/*
 * Lets the user choose an example project from a template source, along with a target folder and a
 * target device. Samples load in the background into a FilteredNodeTree, built by splitting each
 * display name on slashes into directory nodes, and the sample named blink is preselected.
 * Selecting an example sets the target folder under a fixed base path from the example's name plus
 * a suffix. On OK, CompleteOrThrow checks the selection and offers to delete an existing target
 * folder before returning the spec. ConfigureWindowAndCreateControl must run first, as it supplies
 * the AppHost used for loading and prompts.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.IO;
using Dravidor;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Dialogs;
using System.Windows;
using System.Windows.Input;
using Dravidor.GUI.Portable;
using MeldeTia;
using MeldeTia.Tools;
using VendorSDKManager.ESPIDF;
using Dravidor.GUI.Portable.Controls.Basic;
using MeldeTia.Tasks;

namespace VendorSDKManager.GUI
{
    public partial class TestProjectSelectionDialog : UserControl
    {
        public ModelImpl Model { get; } 
        readonly AppHost _Service;
        private TestProjectSelectionDialog(AppHost service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }
        
        public class ModelImpl : NotifyingModel, IDialogContentProvider<SampleProjectSpec>
        {
            private FilteredNodeTree<ExampleNodeBase> _ExampleTree = new FilteredNodeTree<ExampleNodeBase>(true);
            private IRunningTask _SampleLocationTask;
            private string _TargetFolder;
            /// <summary>
            /// Used unless the user picks another device.
            /// </summary>
            private string _TargetDevice = @"esp32";
            readonly ITemplateSource _Locator;            
            readonly string _BasePath, _Suffix;
            public ModelImpl(ITemplateSource locator, string suffix)
            {
                _Locator = locator;
                // Every suggested target folder is placed directly under this fixed base path.
                _BasePath = @"c:\projects\idftest";
                _Suffix = suffix;
                _ExampleTree = new FilteredNodeTree<ExampleNodeBase>(true);
                _ExampleTree.SelectionChanged += _ExampleTree_SelectionChanged;
            }

            /// <summary>
            /// Only example nodes update TargetFolder; identifier .../get-started/blink with suffix
            /// _test gives &lt;base&gt;\blink_test. Directory nodes are ignored, and path errors
            /// are swallowed, keeping the previous folder.
            /// </summary>
            void _ExampleTree_SelectionChanged(object sender, KeyedEventArgs<ExampleNodeBase, ISemanticTreeModel> e)
            {
                var node = e.Key as ExampleNode;
                if (node != null)
                    try
                    {
                        var exampleName = Path.GetFileName(node.Sample.Identifier);
                        TargetFolder = Path.Combine(_BasePath, exampleName + _Suffix);
                    }
                    catch { }
            }

            public FilteredNodeTree<ExampleNodeBase> ExampleTree
            {
                get { return _ExampleTree; }
            }


            

            public IRunningTask SampleLocationTask
            {
                get { return _SampleLocationTask; }
                private set { _SampleLocationTask = value; RaisePropertyChanged("SampleLocationTask"); }
            }
            public string TargetFolder
            {
                get { return _TargetFolder; }
                set { _TargetFolder = value; RaisePropertyChanged("TargetFolder"); }
            }
            public string TargetDevice { get => _TargetDevice; set { _TargetDevice = value; RaisePropertyChanged(nameof(TargetDevice)); } }

            void LoadSamples()
            {
                // The locator runs in the background, and the completer rebuilds the tree inside a
                // Begin(false) scope. An error is reported and leaves the tree as it was. An empty
                // result clears the tree and reports a warning, using the locator's name when it
                // has one.
                SampleLocationTask = _Service.Kind.RunBackgroundTaskWithInvokedCompleter<IIdentity[]>((ICommandHost reporter) => _Locator.GetItems(), (reporter, samples, error) =>
                {
                    if (error != null)
                    {
                        reporter.Execute(new StatusReport(error));
                        return;
                    }

                    ExampleNode best = null;
                    using (ExampleTree.Begin(false))
                    {
                        ExampleTree.Nodes.Clear();
                        if (samples.IsNullOrEmpty())
                        {
                            reporter.Execute(new StatusReport(StatusReportType.Warning, _Locator.Name ?? "No examples found", null));
                            return;
                        }
                        var root = new DirectoryNode(this, "ALL");
                        foreach (var s in samples)
                        {
                            // Display name a/b/c creates directory nodes a and b under the
                            // synthetic ALL root and places example c in b; empty segments from
                            // doubled or leading separators are skipped.
                            var parts = s.DisplayName.Split('/', '\\');
                            bool branchAlreadyPresent = false;
                            ExampleNodeBase prev = root;
                            for (int i = 0; i < parts.Length - 1; i++)
                            {
                                if (!string.IsNullOrEmpty(parts[i]))
                                {
                                    prev = prev.ProvideNodeByName(parts[i]);
                                    // If a path segment already names an example, the new sample
                                    // would nest inside it, so that sample is skipped.
                                    if (prev is ExampleNode)
                                    {
                                        branchAlreadyPresent = true;
                                        break;
                                    }
                                }
                            }
                            if (branchAlreadyPresent)
                                continue;
                            var node = new ExampleNode(this, s);
                            // When several samples are named blink, the last one added is
                            // preselected.
                            if (node.Name == "blink")
                                best = node;
                            prev.AddChild(node);
                        }

                        // The ALL root is never shown; its children become the top-level nodes.
                        foreach (var nd in root.ChildNodes)
                            ExampleTree.Nodes.Add(nd);
                    }

                    if (best != null)
                        ExampleTree.SelectedNode = best;
                    reporter.Execute(null);
                }, new StatusReport("Loading examples...", -1));

            }

            public UserControl ConfiguredControl
            {
                get { return _ConfiguredControl; }
                private set { _ConfiguredControl = value; RaisePropertyChanged("ConfiguredControl"); }
            }
            UserControl _ConfiguredControl;
            private AppHost _Service;
            public class ExampleNodeBase : NodeContainer<ExampleNodeBase>
            {
                protected ModelImpl _ModelImpl;
                public ExampleNodeBase(ModelImpl modelImpl, string name) : base(name)
                {
                    _ModelImpl = modelImpl;
                }

                public virtual ExampleNodeIcon NodeIcon { get { return ExampleNodeIcon.Folder; } }

                Dictionary<string, ExampleNodeBase> _NodesByName = new Dictionary<string, ExampleNodeBase>();
                /// <summary>
                /// Returns the existing child with that name, which may be an ExampleNode, or else
                /// creates, registers and appends a DirectoryNode.
                /// </summary>
                public ExampleNodeBase ProvideNodeByName(string name)
                {
                    ExampleNodeBase ret;
                    if (_NodesByName.TryGetValue(name, out ret))
                        return ret;
                    var node = new DirectoryNode(_ModelImpl, name);
                    _NodesByName[name] = node;
                    ChildNodes.Add(node);
                    return node;
                }

                /// <summary>
                /// A same-named directory node is removed from ChildNodes, and the name map then
                /// points to the example.
                /// </summary>
                public void AddChild(ExampleNode node)
                {
                    ExampleNodeBase prev; 
                    if (_NodesByName.TryGetValue(node.Name, out prev) && prev is DirectoryNode)
                    {
                        ChildNodes.Remove(prev);
                    }


                    _NodesByName[node.Name] = node;
                    ChildNodes.Add(node);
                }
            }

            public class DirectoryNode : ExampleNodeBase
            {
                public override ExampleNodeIcon NodeIcon => ExampleNodeIcon.Folder;
                public DirectoryNode(ModelImpl modelImpl, string name) : base(modelImpl, name)
                {

                }
            }

            public class ExampleNode : ExampleNodeBase
            {
                public readonly IIdentity Sample;

                public string Description { get; private set; }

                /// <summary>
                /// The name is the last path component of the identifier, which is what AddChild
                /// and the blink check compare.
                /// </summary>
                public ExampleNode(ModelImpl modelImpl, IIdentity sample) : base(modelImpl, Path.GetFileName(sample.Identifier))
                {
                    Sample = sample;
                    Description = sample.Describe();
                }

                public override ExampleNodeIcon NodeIcon => ExampleNodeIcon.Example;
            }


            public UserControl ConfigureWindowAndCreateControl(AppHost service, ModalContentWindow window, BottomButtonBar bar)
            {
                _Service = service;
                LoadSamples();
                ConfiguredControl = new TestProjectSelectionDialog(service, this);
                return ConfiguredControl;
            }

            /// <summary>
            /// Cancel returns a default spec with all fields null rather than throwing. OK requires
            /// a selected example and a target folder. If the target exists the user may delete it,
            /// and a failed deletion throws; declining keeps the folder and still returns the spec.
            /// </summary>
            public SampleProjectSpec CompleteOrThrow(ButtonClickEventArgs result)
            {
                if (result.ClickedButton != CommonBarButton.OK)
                    return new SampleProjectSpec();
                var node = ExampleTree.SelectedNode as ExampleNode;
                var path = node?.Sample?.Identifier;
                if (path == null) throw new Exception("Please select a sample");
                var ret = new SampleProjectSpec(path, TargetFolder ?? throw new Exception("Please select a target folder"), TargetDevice);

                if (Directory.Exists(ret.TargetPath) && _Service.Messages.AskYesNoQuestion(ret.TargetPath + " already exists. Do you want to delete it?", CommonMessageBoxImageType.Question))
                    DeletionService.TryDelete(_Service, "Deleting previous version", new string[] { ret.TargetPath }).ThrowIfFailed();
                return ret;
            }
        }

        /// <summary>
        /// Dialog result; the default value returned on cancel has all three fields null.
        /// </summary>
        public struct SampleProjectSpec
        {
            public readonly string OriginalPath;
            public readonly string TargetPath;
            public readonly string TargetDevice;
            public SampleProjectSpec(string origPath, string targetPath, string targetDevice)
            {
                OriginalPath = origPath;
                TargetPath = targetPath;
                TargetDevice = targetDevice;
            }
        }

        public enum ExampleNodeIcon
        {
            Folder,
            Example
        }
    }
}
