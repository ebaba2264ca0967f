/*
 * Implements a folder picker made of a text box holding the path and a browse button whose handler
 * runs the whole selection round trip. The click resolves a file-system accessor and an optional
 * path transformer by resource key, then maps the current text through the transformer and
 * MapPath. It then picks a start folder, shows the dialog through the accessor, records the chosen
 * folder in a label store, and maps the result a second time before writing it to Text. Both
 * mapping passes share one PathTransformArgs instance, told apart by its Mode.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Data;
using Dravidor.GUI.WPF.SmartTextEditors;
using System;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    /// <summary>
    /// Interaction logic for FolderSelector.xaml
    /// </summary>
    public partial class FolderSelector : System.Windows.Controls.UserControl, CompletionContext
    {
        /// <summary>
        /// Passed to DialogOwner as the dialog title on every browse.
        /// </summary>
        public string BrowseDialogTitle { get; set; } = "Browse";

        public FolderSelector()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
                        "Text", typeof(string), typeof(FolderSelector), new FrameworkPropertyMetadata() { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty InitialPathProperty = DependencyProperty.Register(
                        "InitialPath", typeof(string), typeof(FolderSelector), new PropertyMetadata(null));
        public string InitialPath
        {
            get { return (string)GetValue(InitialPathProperty); }
            set { SetValue(InitialPathProperty, value); }
        }

        /// <summary>
        /// Subscribers are attached directly to the inner text box, so the sender they receive is
        /// that box, not this control.
        /// </summary>
        public event TextChangedEventHandler TextChanged
        {
            add { this.txt.TextChanged += value; }
            remove { this.txt.TextChanged -= value; }
        }

        public static readonly DependencyProperty FSAccessorKeyProperty = DependencyProperty.Register(
                "FSAccessorKey", typeof(string), typeof(FolderSelector), new PropertyMetadata(DefaultKeys.FSAccessorKey));

        public string FSAccessorKey
        {
            get { return (string)GetValue(FSAccessorKeyProperty); }
            set { SetValue(FSAccessorKeyProperty, value); }
        }

        /// <summary>
        /// Copied into PathTransformArgs.RelatedVariables on each browse, for the transformer and
        /// MapPath handlers.
        /// </summary>
        public string RelatedVariableNames { get; set; }

        public static readonly DependencyProperty RequestRelativePathsProperty = DependencyProperty.Register(
                "RequestRelativePaths", typeof(bool), typeof(FolderSelector), new PropertyMetadata(false));

        public bool RequestRelativePaths
        {
            get { return (bool)GetValue(RequestRelativePathsProperty); }
            set { SetValue(RequestRelativePathsProperty, value); }
        }

        public static readonly DependencyProperty AllowedPathTransformationsProperty = DependencyProperty.Register(
                "AllowedPathTransformations", typeof(AutoPathTransformationTypes), typeof(FolderSelector), new PropertyMetadata(AutoPathTransformationTypes.SubstituteVariables));

        public AutoPathTransformationTypes AllowedPathTransformations
        {
            get { return (AutoPathTransformationTypes)GetValue(AllowedPathTransformationsProperty); }
            set { SetValue(AllowedPathTransformationsProperty, value); }
        }

        public static readonly DependencyProperty PathTransformerKeyProperty = DependencyProperty.Register(
                "PathTransformerKey", typeof(string), typeof(FolderSelector), new PropertyMetadata(DefaultKeys.PathTransformerKey));

        public string PathTransformerKey
        {
            get { return (string)GetValue(PathTransformerKeyProperty); }
            set { SetValue(PathTransformerKeyProperty, value); }
        }

        public static readonly DependencyProperty PersistentDirectoryManagerKeyProperty = DependencyProperty.Register(
                "PersistentDirectoryManagerKey", typeof(string), typeof(FolderSelector), new PropertyMetadata(DefaultKeys.PersistentDirectoryManagerKey));

        public string PersistentDirectoryManagerKey
        {
            get { return (string)GetValue(PersistentDirectoryManagerKeyProperty); }
            set { SetValue(PersistentDirectoryManagerKeyProperty, value); }
        }

        public static readonly DependencyProperty CompletionProviderKeyProperty = DependencyProperty.Register(
                        "CompletionProviderKey", typeof(string), typeof(FolderSelector), new PropertyMetadata(DefaultKeys.CompletionProviderKey));

        public string CompletionProviderKey
        {
            get => (string)GetValue(CompletionProviderKeyProperty);
            set => SetValue(CompletionProviderKeyProperty, value);
        }

        /// <summary>
        /// Nullable, so the unset default (null) can be told apart from an explicit true or false.
        /// </summary>
        public static readonly DependencyProperty EnableCompletionPopupsProperty = DependencyProperty.Register(
                "EnableCompletionPopups", typeof(bool?), typeof(FolderSelector), new PropertyMetadata(null));

        public bool? EnableCompletionPopups
        {
            get { return (bool?)GetValue(EnableCompletionPopupsProperty); }
            set { SetValue(EnableCompletionPopupsProperty, value); }
        }

        /// <summary>
        /// Falls back to DefaultFSAccessor.Default in three cases: a missing resource, a resource
        /// of another type, or an exception thrown by the lookup. Button_Click therefore calls
        /// Render on the result without a null check.
        /// </summary>
        public IFormatter LookupFSAccessor()
        {
            IFormatter result = null;
            try
            {
                result = TryFindResource(FSAccessorKey) as IFormatter;
            }
            catch
            {
            }
            if (result == null)
                result = DefaultFSAccessor.Default;
            return result;
        }

        /// <summary>
        /// Unlike LookupFSAccessor, this has no fallback. It returns null when the key is absent,
        /// names a non-IVisitor resource, or the lookup throws, so callers must check for null.
        /// </summary>
        public IVisitor LookupPathTransformer()
        {
            try
            {
                return TryFindResource(PathTransformerKey) as IVisitor;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The whole sequence sits inside one catch-all, so an exception at any step silently
        /// abandons the browse. Text is assigned only as the last step, so it keeps its old value
        /// in that case.
        /// </summary>
        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            IFormatter pathProvider = LookupFSAccessor();
            IVisitor pathTransformer = LookupPathTransformer();


            try
            {
                // Mode Visible marks the pre-dialog pass. The same object is reused after the
                // dialog with Mode Hidden, so fields a handler sets in the first pass are still
                // present in the second.
                var mapPathArgs = new PathTransformArgs() { Mode = Visibility2.Visible, Path = Text, RelatedVariables = this.RelatedVariableNames, RelativePaths = this.RequestRelativePaths, AllowedTransformations = this.AllowedPathTransformations, FsAccessor = pathProvider };
                // With empty Text, both the transformer and MapPath are skipped, and the start
                // folder comes from the fallbacks below.
                if (!string.IsNullOrEmpty(mapPathArgs.Path))
                {
                    if (pathTransformer != null)
                        pathTransformer.Visit(mapPathArgs);
                    MapPath?.Invoke(this, mapPathArgs);
                }

                // The start folder is chosen in order: mapped Text, then InitialPath, then the
                // label store. For example, empty Text with InitialPath set never consults the
                // store.
                var defaultValue = mapPathArgs.Path;

                if (string.IsNullOrEmpty(defaultValue) && !string.IsNullOrEmpty(InitialPath))
                    defaultValue = InitialPath;

                if (string.IsNullOrEmpty(defaultValue))
                {
                    // Failures of the store lookup are swallowed here, so the dialog still opens,
                    // just without a start folder.
                    try
                    {
                        var tracker = TryFindResource(PersistentDirectoryManagerKey) as ILabelStore;
                        if (tracker != null)
                            defaultValue = tracker.GetLabel(this);
                    }
                    catch
                    {
                    }
                }

                // ShowNewFolderButton is passed as IsSaveMode. Render's return value replaces
                // Path.
                mapPathArgs.Path = pathProvider.Render(new DialogOwner(this, this.BrowseDialogTitle) { FullPath = defaultValue, IsSaveMode = ShowNewFolderButton });

                // Only a non-empty choice is remembered. This lookup has no inner catch, so if it
                // throws, control jumps to the outer catch and Text is not updated.
                if (!string.IsNullOrEmpty(mapPathArgs.Path))
                {
                    var tracker = TryFindResource(PersistentDirectoryManagerKey) as ILabelStore;
                    if (tracker != null)
                        tracker.SetLabel(this, mapPathArgs.Path);
                }

                // Tests for null, not for empty. An empty string from Render still runs the second
                // pass and can clear Text, while null leaves Text unchanged.
                if (mapPathArgs.Path != null)
                {
                    // Hidden marks the post-dialog pass, so the transformer and MapPath handlers
                    // can treat the chosen path differently from the typed one.
                    mapPathArgs.Mode = Visibility2.Hidden;

                    if (pathTransformer != null)
                        pathTransformer.Visit(mapPathArgs);
                    MapPath?.Invoke(this, mapPathArgs);
                    this.Text = mapPathArgs.Path;
                }
            }
            catch 
            {
            }
        }

        public static readonly DependencyProperty ShowNewFolderButtonProperty = DependencyProperty.Register(
                        "ShowNewFolderButton", typeof(bool), typeof(FolderSelector), new PropertyMetadata(false));

        public bool ShowNewFolderButton
        {
            get { return (bool)GetValue(ShowNewFolderButtonProperty); }
            set { SetValue(ShowNewFolderButtonProperty, value); }
        }

        public static readonly DependencyProperty InitialDirectoryProperty = DependencyProperty.Register(
                        "InitialDirectory", typeof(string), typeof(FolderSelector), new PropertyMetadata(null));
        public string InitialDirectory
        {
            get { return (string)GetValue(InitialDirectoryProperty); }
            set { SetValue(InitialDirectoryProperty, value); }
        }

        public FileDialogType BrowseDialogType { get; set; }

        public event EventHandler<PathTransformArgs> MapPath;

        /// <summary>
        /// Focuses the inner edit box and selects its whole content, so typing replaces the full
        /// path.
        /// </summary>
        public void FocusTextBox()
        {
            txt.FocusOnEditBox(SmartTextBox.CaretAction.SelectAll);
        }

        /// <summary>
        /// Every text change of the inner box is passed to FileSelector.TrimSpaces. Senders that
        /// are not a TextBox are ignored.
        /// </summary>
        private void txt_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
                FileSelector.TrimSpaces(textBox, e);
        }

        public event EventHandler<SmartTextBox.PreviewEditKeyEventArgs> PreviewEditKeyDown;
        /// <summary>
        /// Re-raises the inner box's key event with the same args, but with this control as sender.
        /// </summary>
        void txt_PreviewEditKeyDown(object sender, SmartTextBox.PreviewEditKeyEventArgs e)
        {
            PreviewEditKeyDown?.Invoke(this, e);
        }
    }
}
