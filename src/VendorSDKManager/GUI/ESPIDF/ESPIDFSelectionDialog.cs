/*
 * Lets the user pick an ESP-IDF or ESP-ADF release and installs it into a destination folder. Tag
 * lists are fetched in the background into two FilteredTagCollection instances. Picking a tag
 * recomputes the default destination, and switching SDK or toggling ShowAllIDFTags refetches tags.
 * On OK, CompleteOrThrow may delete a non-empty destination, then downloads an archive or clones
 * the git repository, and finally swaps a placeholder progress stage for tool downloads listed in
 * the SDK's package description. ConfigureWindowAndCreateControl must run first, because it sets
 * the AppHost that tag fetching and completion use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.IO;
using Dravidor;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Dialogs;
using System.Windows;
using Dravidor.GUI.Portable;
using MeldeTia;
using MeldeTia.Tools;
using VendorSDKManager.ESPIDF;
using Dravidor.GUI.Portable.Controls.Basic;

namespace VendorSDKManager.GUI.ESPIDF
{
    /// <summary>
    /// Interaction logic for ESPIDFSelectionDialog.xaml
    /// </summary>
    public partial class ESPIDFSelectionDialog : UserControl
    {
        public ModelImpl Model { get; }
        readonly AppHost _Service;
        /// <summary>
        /// The constructor is private, so a view is created only through
        /// ModelImpl.ConfigureWindowAndCreateControl, which passes itself in as Model.
        /// </summary>
        private ESPIDFSelectionDialog(AppHost service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }

        /// <summary>
        /// Dialog content whose result is the installed SDK directory, or null when a button other
        /// than OK is pressed or the progress run returns false.
        /// </summary>
        public class ModelImpl : NotifyingModel, IDialogContentProvider<string>
        {
            readonly ESPIDFManager _Mgr;
            readonly string _VersionHint;
            /// <summary>
            /// Null until ConfigureWindowAndCreateControl assigns it; RefetchTags and
            /// CompleteOrThrow both dereference it.
            /// </summary>
            private AppHost _Service;

            /// <summary>
            /// versionHint is passed to SetTags on every fetch to preselect the first tag
            /// containing it.
            /// </summary>
            public ModelImpl(ESPIDFManager mgr, string versionHint = null)
            {
                _Mgr = mgr;
                _VersionHint = versionHint;
                // Both collections keep a reference to this model, so changing SelectedTag calls
                // UpdateDefaultDirectory.
                IDFCollection = new FilteredTagCollection(this);
                ADFCollection = new FilteredTagCollection(this);
            }


            public string DestinationDir { get => _DestinationDir; set { _DestinationDir = value; RaisePropertyChanged(nameof(DestinationDir)); } }

            public FilteredTagCollection IDFCollection { get; }
            public FilteredTagCollection ADFCollection { get; }

            /// <summary>
            /// Switches the IDF source between the JSON tag list and the plain version list and
            /// refetches at once; see RefetchTags.
            /// </summary>
            public bool ShowAllIDFTags { get => _ShowAllIDFTags; set { _ShowAllIDFTags = value; RaisePropertyChanged(nameof(ShowAllIDFTags)); RefetchTags(); } }
            public bool UseIDF
            {
                get { return _UseIDF; }
                // UseADF is derived from _UseIDF, so both notifications are raised. The directory
                // is recomputed from the newly active collection's selection before that SDK's
                // tags are fetched.
                set { _UseIDF = value; RaisePropertyChanged(nameof(UseIDF)); RaisePropertyChanged(nameof(UseADF)); UpdateDefaultDirectory(); RefetchTags(); }
            }
            public bool UseADF { get => !UseIDF; set => UseIDF = !value; }

            /// <summary>
            /// Throws on an empty destination or a missing selection. Throws
            /// OperationCanceledException if the user declines to wipe a non-empty destination. The
            /// wipe is only decided here and runs later inside the progress job.
            /// </summary>
            public string CompleteOrThrow(ButtonClickEventArgs result)
            {
                if (result.ClickedButton != CommonBarButton.OK)
                    return null;
                if (string.IsNullOrEmpty(DestinationDir))
                    throw new Exception("Please specify the destination directory");
                bool deleteDir = false;
                // An existing but empty directory is reused without asking.
                if (FileUtilities.DirectoryHasEntries(DestinationDir))
                {
                    if (_Service.Messages.AskYesNoQuestion(DestinationDir + " already exists and is not empty. Do you want to delete it and re-download the SDK from scratch?", CommonMessageBoxImageType.Question))
                        deleteDir = true;
                    else
                        throw new OperationCanceledException();
                }

                var rules = _Mgr.Context.Rules;
                if (UseIDF)
                {
                    string tag = IDFCollection.SelectedTag;
                    if (tag != null)
                    {
                        Directory.CreateDirectory(DestinationDir);
                        string url = null;
                        // master uses a dedicated archive URL. Other tags without a slash fill
                        // {VERSION} in the tag template, so v4.4 replaces {VERSION} with v4.4.
                        // Tags with a slash, or a null template, leave url null and fall back to a
                        // git clone.
                        if (tag == @"master")
                            url = rules.IDFMasterArchiveURL;
                        else if (!tag.Contains(@"/"))  //Not a branch
                            url = rules.IDFTagArchiveURL?.Replace("{VERSION}", tag);

                        ArchiveDownloadJob job = null;
                        GitCloneRunner.CloneOperation gitCmd = null;

                        // All stages are built before running so the progress UI lists them up
                        // front. InstallDependencies later replaces the placeholder with the real
                        // tool download chunks.
                        var placeholder = new Stage3(@"Installing dependencies...");
                        var deletionStage = new Stage3(@"Deleting " + DestinationDir + @"...");
                        var gitStage = new Stage3(@"Cloning repository...");
                        var stages = new List<Stage3>();
                        if (deleteDir)
                            stages.Add(deletionStage);
                        StagedTask installJob;
                        // Archive path: the zip is written beside the destination as
                        // DestinationDir plus .zip, and ESPIDFManager.RenameFirstComponent is
                        // applied to the paths inside it.
                        if (!string.IsNullOrEmpty(url))
                        {
                            job = new ArchiveDownloadJob(_Mgr.Downloader, tag)
                            {
                                TargetDirectory = DestinationDir,
                                ArchiveTemporaryOutputPath = DestinationDir + @".zip",
                                ArchiveURL = url,
                                PathRenamerForZipFiles = ESPIDFManager.RenameFirstComponent,
                                SimplifiedProgressMapping = true
                            };
                            stages.AddRange(job.Chunks);
                        }
                        else
                        {
                            // Git path: Python is prompted for and the git module prepared before
                            // cloning into DestinationDir\esp-idf. NullIfEquals passes master as
                            // null.
                            _Mgr.PromptForPythonIfNeeded(_Service, null);
                            var git = _Mgr.UpdateGitModuleForIDFOrThrow();
                            url = @"https://github.com/espressif/esp-idf";
                            gitCmd = git.StartClone(url, Path.Combine(DestinationDir, @"esp-idf"), tag.NullIfEquals(@"master"), true);
                            stages.Add(gitStage);
                        }
                        // The placeholder is always the last stage, after deletion and fetching.
                        stages.Add(placeholder);
                        installJob = StagedTask.Create("Installing ESP-IDF", stages);

                        // RunWithProgress runs the lambda with a progress context. A false Value
                        // makes CompleteOrThrow return null, and failing stages are reported by
                        // throwing.
                        if (!_Service.Windows.RunWithProgress<bool>(installJob, (ctx) =>
                        {
                            if (deleteDir)
                            {
                                bool deleteRes;
                                // A false result from RunSafely is treated as a cancellation
                                // rather than an error.
                                deleteRes = deletionStage.RunSafely(() => FileUtilities.DeleteWithBackup(DestinationDir, null, false));

                                if (!deleteRes)
                                    throw new OperationCanceledException();
                            }
                            if (job != null)
                            {
                                if (!job.Run(ctx))
                                    throw new Exception("Failed to download " + tag);
                            }
                            else if (gitCmd != null)
                            {
                                bool cloneRes = gitStage.RunSafely(() => gitCmd.Execute(ctx));

                                if (!cloneRes)
                                    throw new Exception("Failed to clone " + tag);
                            }

                            // Both the archive and clone paths expect the SDK root at
                            // DestinationDir\esp-idf, whose package description drives tool
                            // installation.
                            InstallDependencies(Path.Combine(DestinationDir, @"esp-idf"), ctx, placeholder);
                            return true;
                        }, 100)
                        .Value)
                            return null;
                        var espIDFDir = Path.Combine(DestinationDir, @"esp-idf");
                        // Runs only after the progress job succeeds. The returned path is the
                        // esp-idf subfolder, not DestinationDir.
                        _Mgr.UpdateGitSubmodules(@"esp-idf-", espIDFDir);
                        return espIDFDir;
                    }
                }
                // UseADF is the negation of UseIDF, so only one branch can run. A null selection
                // in either one falls through to the final throw.
                if (UseADF)
                {
                    string tag = ADFCollection.SelectedTag;
                    if (tag != null)
                    {
                        Directory.CreateDirectory(DestinationDir);
                        string url = @"https://github.com/espressif/esp-adf";
                        _Mgr.PromptForPythonIfNeeded(_Service, null);
                        var git = _Mgr.UpdateGitModuleForIDFOrThrow();
                        // ADF clones straight into DestinationDir, and master is passed as null.
                        // The clone operation is prepared here but executed inside the progress
                        // job.
                        var cmd = git.StartClone(url, DestinationDir, tag == "master" ? null : tag, true);
                        var fetchStage = new Stage3(@"Cloning ESP-ADF...");
                        var deletionStage = new Stage3(@"Deleting " + DestinationDir + @"...");
                        var placeholder = new Stage3(@"Installing dependencies...");
                        // When needed, the deletion stage is inserted at index 0 so the stage
                        // order matches the order in which the steps run.
                        var stages = new List<Stage3>(2) { fetchStage, placeholder };
                        if (deleteDir)
                            stages.Insert(0, deletionStage);
                        var installJob = StagedTask.Create("Installing ESP-ADF", stages);

                        if (!_Service.Windows.RunWithProgress<bool>(installJob, (ctx) =>
                        {
                            if (deleteDir)
                            {
                                bool deleteRes;
                                deleteRes = deletionStage.RunSafely(() => FileUtilities.DeleteWithBackup(DestinationDir, null, false));

                                if (!deleteRes)
                                    throw new OperationCanceledException();
                            }

                            bool cloneRes = fetchStage.RunSafely(() => cmd.Execute(ctx));

                            if (!cloneRes)
                                throw new Exception("Failed to clone repository");

                            InstallDependencies(Path.Combine(DestinationDir, @"esp-idf"), ctx, placeholder);
                            return true;
                        }, 100)
                        .Value)
                            return null;
                        // Unlike IDF, the ADF result is the destination root itself.
                        return DestinationDir;

                    }
                }
                throw new Exception(@"Please select a valid SDK");
            }

            /// <summary>
            /// Parses the package description under idfDir and creates one download task from the
            /// first item of each package. The placeholder stage is replaced by all their chunks so
            /// progress reflects the real work. A failed tool records an error for review without
            /// stopping the remaining tools or failing the install.
            /// </summary>
            private void InstallDependencies(string idfDir, IRecord ctx, Stage3 placeholder)
            {
                var spd = _Mgr.ParsePackageDescriptionFileFromESPIDFRootPath(idfDir, false);
                var toolDownloadingJobs = ESPIDFManager.GetPackages(spd).ArraySelect((d) => d.Items[0].CreateDownloadJobTask());
                ctx.Progress.ReplaceStage(placeholder, toolDownloadingJobs.SelectMany((e) => e.Chunks).ToArray());
                foreach (var tool in toolDownloadingJobs)
                {
                    if (!tool.Run(ctx))
                        ctx.Progress.SetPendingReview(new StatusReport(StatusReportType.Error, @"Could not install all packages", null));
                }
            }

            public MeldeTia.Tasks.IRunningTask IDFFetchFTask
            {
                get { return _IDFFetchFTask; }
                private set { _IDFFetchFTask = value; RaisePropertyChanged(@"IDFFetchFTask"); }
            }
            public MeldeTia.Tasks.IRunningTask ADFFetchFTask
            {
                get { return _ADFFetchFTask; }
                private set { _ADFFetchFTask = value; RaisePropertyChanged(@"ADFFetchFTask"); }
            }

            /// <summary>
            /// Stores the AppHost, starts a tag fetch for the current mode and returns a new view
            /// bound to this model.
            /// </summary>
            public UserControl ConfigureWindowAndCreateControl(AppHost service, ModalContentWindow window, BottomButtonBar bar)
            {
                _Service = service;
                RefetchTags();
                return new ESPIDFSelectionDialog(service, this);
            }

            /// <summary>
            /// Fetches only the active SDK's tags, and the completer stores them in the matching
            /// collection. The short IDF list is split on newlines with empty lines dropped, so
            /// "v5.0\nv4.4\n" gives [v5.0, v4.4]. The exception argument is not inspected, and a
            /// null result becomes an empty list in SetTags.
            /// </summary>
            void RefetchTags()
            {
                var rules = _Mgr.Context.Rules;
                var client = _Mgr.Downloader.Downloader.CreateWebClient();
                if (UseIDF)
                {
                    IDFFetchFTask = _Service.Kind.RunBackgroundTaskWithInvokedCompleter<string[]>((status) =>
                        {
                            if (ShowAllIDFTags)
                                return FetchTags(rules.IDFTagListURL, client);
                            else
                                return client.DownloadString(rules.VersionListURL).Split('\n').ArrayWhere(a => a != "");
                        }, (status, res, ex) =>
                        {
                            IDFCollection.SetTags(res, _VersionHint);
                            status.Execute(null);
                            return;
                        }, new StatusReport(@"Loading tags...", -1));
                }
                else
                {
                    ADFFetchFTask = _Service.Kind.RunBackgroundTaskWithInvokedCompleter<string[]>((status) => FetchTags(rules.ADFTagListURL, client),
                        (status, res, ex) =>
                        {
                            ADFCollection.SetTags(res, _VersionHint);
                            status.Execute(null);
                            return;

                        }, new StatusReport(@"Loading tags...", -1));
                }
            }

            /// <summary>
            /// Expects a JSON array of objects whose string name field becomes a tag; entries
            /// without a string name are dropped and master is prepended. For example,
            /// [{"name":"v1"},{"name":2}] yields [master, v1]. A body that is not an array throws.
            /// The User-Agent header is added to the shared client on each call.
            /// </summary>
            static string[] FetchTags(string url, System.Net.WebClient client)
            {
                client.Headers.Add(System.Net.HttpRequestHeader.UserAgent, @"IDFFetcher");
                var tagList = JsonText.Parse(client.DownloadString(url)) as JsonNode.JsonArray ?? throw new Exception("Failed to parse JSON");
                return tagList.Items.OfType<JsonNode.JsonObject>().Select(item => (item.GetValue("name") as JsonNode.JsonString)?.Value).WhereNotNullArray().PrependSlow("master").ToArray();
            }

            /// <summary>
            /// Changes DestinationDir only when the active SDK has a selection. IDF tag v5.0 gives
            /// InstallationDir\v5.0. ADF master goes to SiblingToolDir\esp-adf, and other ADF tags
            /// go to InstallationDir\esp-adf\&lt;last segment&gt;.
            /// </summary>
            private void UpdateDefaultDirectory()
            {
                if (UseIDF)
                {
                    var tag = IDFCollection.SelectedTag;
                    if (tag != null)
                        DestinationDir = Path.Combine(_Mgr.InstallationDir, TagToSubdir(tag));
                }
                if (UseADF)
                {
                    var tag = ADFCollection.SelectedTag;
                    if (tag != null)
                    {
                        if (tag == "master")
                            DestinationDir = Path.Combine(_Mgr.SiblingToolDir, "esp-adf");
                        else
                            DestinationDir = Path.Combine(_Mgr.InstallationDir, Path.Combine("esp-adf", TagToSubdir(tag)));
                    }
                }
            }

            /// <summary>
            /// Keeps the text after the last slash, so release/v5.1 becomes v5.1; tags without a
            /// slash are returned unchanged.
            /// </summary>
            private string TagToSubdir(string tag)
            {
                if (tag == null)
                    return null;
                int slash = tag.LastIndexOf('/');
                if (slash >= 0)
                    return tag.Substring(slash + 1);
                return tag;
            }

            private string _DestinationDir;
            MeldeTia.Tasks.IRunningTask _IDFFetchFTask;
            MeldeTia.Tasks.IRunningTask _ADFFetchFTask;
            private bool _ShowAllIDFTags;
            /// <summary>
            /// IDF mode is active until the user switches.
            /// </summary>
            private bool _UseIDF = true;


            /// <summary>
            /// Holds one SDK's full tag list, a case-insensitive substring filter over it and the
            /// selected tag; selecting a tag notifies the owning model.
            /// </summary>
            public class FilteredTagCollection : NotifyingModel
            {
                private readonly ModelImpl _Model;
                private string[] _Tags;
                private string _Filter;
                private string[] _FilteredTags;
                private string _SelectedTag;

                public string[] Tags
                {
                    get { return _Tags; }
                }

                public string Filter
                {
                    get { return _Filter; }
                    set { _Filter = value; RaisePropertyChanged(nameof(Filter)); ApplyFilter(); }
                }

                public string[] FilteredTags
                {
                    get { return _FilteredTags; }
                    private set { _FilteredTags = value; RaisePropertyChanged(nameof(FilteredTags)); }
                }

                public string SelectedTag
                {
                    get { return _SelectedTag; }
                    set { _SelectedTag = value; RaisePropertyChanged(nameof(SelectedTag)); _Model?.UpdateDefaultDirectory(); }
                }

                public FilteredTagCollection(ModelImpl model) { _Model = model; }

                /// <summary>
                /// Null tags become an empty list. With a hint, the first tag containing it
                /// case-insensitively is selected after the filter is cleared so it stays visible;
                /// hint 4.4 matches v4.4.1. With no match the selection is left unchanged, and the
                /// filter is reapplied in every case.
                /// </summary>
                public void SetTags(string[] tags, string versionHint = null)
                {
                    _Tags = tags ?? new string[0];
                    if (versionHint != null)
                    {
                        var selected = _Tags.FirstOrDefault(p => p.IndexOf(versionHint, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (selected != null)
                        {
                            Filter = null;
                            SelectedTag = selected;
                        }
                    }
                    ApplyFilter();
                }

                private void ApplyFilter()
                {
                    // A null filter acts as empty and matches every tag; tags stays null only
                    // before the first SetTags.
                    FilteredTags = _Tags?.ArrayWhere(a => a.IndexOf(_Filter ?? "", StringComparison.OrdinalIgnoreCase) != -1);
                }
            }

        }
    }
}
