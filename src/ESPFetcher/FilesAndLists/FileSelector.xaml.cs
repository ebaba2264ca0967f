using MeldeTia;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF.FilesAndLists;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    /// <summary>
    /// A generic file control box with custom path transformation and completion support.
    /// </summary>
    public partial class FileSelector : UserControl, CompletionContext
    {
        /// <summary>
        /// The dependency property for the <see cref="Text"/> property.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(FileSelector), new FrameworkPropertyMetadata { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// The dependency property for the <see cref="AllowedPathTransformations"/> property.
        /// </summary>
        public static readonly DependencyProperty AllowedPathTransformationsProperty = DependencyProperty.Register(nameof(AllowedPathTransformations), typeof(AutoPathTransformationTypes), typeof(FileSelector), new PropertyMetadata(AutoPathTransformationTypes.SubstituteVariables));

        /// <summary>
        /// The dependency property for the <see cref="FSAccessorKey"/> property
        /// </summary>
        public static readonly DependencyProperty FSAccessorKeyProperty = DependencyProperty.Register(nameof(FSAccessorKey), typeof(string), typeof(FileSelector), new PropertyMetadata(DefaultKeys.FSAccessorKey));

        /// <summary>
        /// The dependency property for the <see cref="PersistentDirectoryManagerKey"/> property
        /// </summary>
        public static readonly DependencyProperty PersistentDirectoryManagerKeyProperty = DependencyProperty.Register(nameof(PersistentDirectoryManagerKey), typeof(string), typeof(FileSelector), new PropertyMetadata(DefaultKeys.PersistentDirectoryManagerKey));

        /// <summary>
        /// The dependency property for the <see cref="PathTransformerKey"/> property.
        /// </summary>
        public static readonly DependencyProperty PathTransformerKeyProperty = DependencyProperty.Register(nameof(PathTransformerKey), typeof(string), typeof(FileSelector), new PropertyMetadata(DefaultKeys.PathTransformerKey));

        /// <summary>
        /// The dependency property for the <see cref="RequestRelativePaths"/> property
        /// </summary>
        public static readonly DependencyProperty RequestRelativePathsProperty = DependencyProperty.Register(nameof(RequestRelativePaths), typeof(bool), typeof(FileSelector), new PropertyMetadata(false));

        /// <summary>
        /// The dependency property for the <see cref="CompletionProviderKey"/> property.
        /// </summary>
        public static readonly DependencyProperty CompletionProviderKeyProperty = DependencyProperty.Register(nameof(CompletionProviderKey), typeof(string), typeof(FileSelector), new PropertyMetadata(DefaultKeys.CompletionProviderKey));

        /// <summary>
        /// The dependency property for the <see cref="EnableCompletionPopups"/> property.
        /// </summary>
        public static readonly DependencyProperty EnableCompletionPopupsProperty = DependencyProperty.Register(nameof(EnableCompletionPopups), typeof(bool?), typeof(FileSelector));

        /// <summary>
        /// The dependency property for the <see cref="Filter"/> property.
        /// </summary>
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register(nameof(Filter), typeof(string), typeof(FileSelector), new PropertyMetadata("All Files|*.*"));

        /// <summary>
        /// The dependency property for the <see cref="InitialDirectory"/> property.
        /// </summary>
        public static readonly DependencyProperty InitialDirectoryProperty = DependencyProperty.Register(nameof(InitialDirectory), typeof(string), typeof(FileSelector));

        /// <summary>
        /// The string to show the text browse dialog as its title.
        /// </summary>
        public string BrowseDialogTitle { get; set; } = "Browse";

        /// <summary>
        /// Raised to let the caller replace the file system accessor found by <see cref="LookupFSAccessor"/>.
        /// </summary>
        public event EventHandler<FsAccessorEventArgs> FilterRemoteFSAccessor;

        /// <summary>
        /// Creates the <see cref="FileSelector"/> control.
        /// </summary>
        public FileSelector()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the value of the current text box.
        /// </summary>
        public string Text
        {
            // Text binds two-way and updates on every change by default, so bound sources follow
            // each keystroke.
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the allowed path transformations.
        /// </summary>
        public AutoPathTransformationTypes AllowedPathTransformations
        {
            get { return (AutoPathTransformationTypes)GetValue(AllowedPathTransformationsProperty); }
            set { SetValue(AllowedPathTransformationsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the file system accessor key.
        /// </summary>
        public string FSAccessorKey
        {
            get { return (string)GetValue(FSAccessorKeyProperty); }
            set { SetValue(FSAccessorKeyProperty, value); }
        }

        /// <summary>
        /// Gets or sets the persistent directory manager key.
        /// </summary>
        public string PersistentDirectoryManagerKey
        {
            get { return (string)GetValue(PersistentDirectoryManagerKeyProperty); }
            set { SetValue(PersistentDirectoryManagerKeyProperty, value); }
        }

        /// <summary>
        /// Gets or sets the path transformer key.
        /// </summary>
        public string PathTransformerKey
        {
            get { return (string)GetValue(PathTransformerKeyProperty); }
            set { SetValue(PathTransformerKeyProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether to reqest relative paths from the path transformer.
        /// </summary>
        public bool RequestRelativePaths
        {
            get { return (bool)GetValue(RequestRelativePathsProperty); }
            set { SetValue(RequestRelativePathsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the completion provider key
        /// </summary>
        public string CompletionProviderKey
        {
            get { return (string)GetValue(CompletionProviderKeyProperty); }
            set { SetValue(CompletionProviderKeyProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether to provide popups when inserting variables or completion candidates.
        /// </summary>
        public bool? EnableCompletionPopups
        {
            get { return (bool?)GetValue(EnableCompletionPopupsProperty); }
            set { SetValue(EnableCompletionPopupsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the variable names to be highlighted when the user is typing values.
        /// </summary>
        public string RelatedVariableNames { get; set; }

        /// <summary>
        /// Locates the file system accessor specified in <see cref="FSAccessorKey"/>. Falls back to the default accessor if none is found.
        /// </summary>
        /// <returns></returns>
        public IFormatter LookupFSAccessor()
        {
            IFormatter fsAccessor = null;
            try
            {
                // A missing key or a lookup error leaves the accessor null. The event and the
                // default fallback below still apply.
                fsAccessor = TryFindResource(FSAccessorKey) as IFormatter;
            }
            catch
            {
            }
            // Handlers receive the accessor found as a resource, possibly null, and may replace
            // it. Handlers share one args object, so the last assignment wins.
            if (FilterRemoteFSAccessor != null)
            {
                FsAccessorEventArgs args = new FsAccessorEventArgs() { FsAccessor = fsAccessor };
                FilterRemoteFSAccessor(this, args);
                fsAccessor = args.FsAccessor;
            }
            // Guarantees a non-null result even if no resource was found or a handler cleared it.
            if (fsAccessor == null)
                fsAccessor = DefaultFSAccessor.Default;
            return fsAccessor;
        }

        /// <summary>
        /// Tries to find the path transformer or returns null if none found.
        /// </summary>
        public IVisitor LookupPathTransformer()
        {
            try
            {
                // A resource of another type also yields null, as does any lookup error.
                return TryFindResource(PathTransformerKey) as IVisitor;
            }
            catch
            {
                return null;
            }
        }

        //Passes the current path to the file dialog service and gets back the new selection
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Both are resolved once per click, and the same instances serve the transforms before
            // and after the dialog.
            IFormatter accessor = LookupFSAccessor();
            IVisitor transformer = LookupPathTransformer();
            // Any exception in this block, including from the accessor, the transformer or MapPath
            // handlers, is swallowed and Text is left as it was.
            try
            {
                // Mode starts as Visible for the transform applied to the typed text. It is set to
                // Hidden before the transform applied to the dialog's result.
                PathTransformArgs remap = new PathTransformArgs { Mode = Visibility2.Visible, Path = Text, RelatedVariables = RelatedVariableNames, FsAccessor = accessor , RelativePaths = RequestRelativePaths, AllowedTransformations = AllowedPathTransformations};

                // Empty text skips the transform and MapPath, so the dialog opens with no file
                // name.
                if (!string.IsNullOrEmpty(remap.Path))
                {
                    if (transformer != null)
                        transformer.Visit(remap);
                    MapPath?.Invoke(this, remap);
                }

                // An explicit InitialDirectory wins. The stored directory is consulted only when
                // it is empty.
                string dir = InitialDirectory;
                if (string.IsNullOrEmpty(dir))
                {
                    try
                    {
                        // A missing manager or a lookup failure leaves dir null.
                        dir = (TryFindResource(PersistentDirectoryManagerKey) as ILabelStore)?.GetLabel(this);
                    }
                    catch
                    {
                    }
                }

                // Path is overwritten with the dialog result. Null means cancelled, and nothing
                // below runs.
                remap.Path = accessor.Format(new FileDialogRequest
                {
                    Filter = Filter,
                    Title = BrowseDialogTitle,
                    InitialDirectory = dir,
                    FileName = remap.Path,
                    DialogType = BrowseDialogType
                });

                if (remap.Path != null)
                {
                    // Stores the directory part for the next browse: "C:\data\a.txt" stores
                    // "C:\data", while a bare "a.txt" has no separator and stores nothing.
                    int idx = remap.Path.LastIndexOfAny(new char[] { '/', '\\' });
                    if (idx != -1)
                    {
                        try
                        {
                            (TryFindResource(PersistentDirectoryManagerKey) as ILabelStore)?.SetLabel(this, remap.Path.Substring(0, idx));
                        }
                        catch
                        {
                        }
                    }

                    // Order matters: the transformer runs first, MapPath handlers see its output,
                    // and Text receives the final value.
                    remap.Mode = Visibility2.Hidden;
                    if (transformer != null)
                        transformer.Visit(remap);
                    MapPath?.Invoke(this, remap);
                    Text = remap.Path;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets or sets the dialog filters.
        /// </summary>
        public string Filter
        {
            get { return (string)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }

        /// <summary>
        /// Gets or sets the initial browse directory. This overrides any persistent directory management settings.
        /// </summary>
        public string InitialDirectory
        {
            get { return (string)GetValue(InitialDirectoryProperty); }
            set { SetValue(InitialDirectoryProperty, value); }
        }

        /// <summary>
        /// Sets the browse dialog type.
        /// </summary>
        public FileDialogType BrowseDialogType { get; set; }

        /// <summary>
        /// Fired after the path has been transformed using auto path transformer.
        /// </summary>
        public event EventHandler<PathTransformArgs> MapPath;

        /// <summary>
        /// Called when the text in the textbox has been changed. Trims leading and trailing spaces when appropriate.
        /// </summary>
        private void txt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only changes raised by a TextBox are trimmed.
            TextBox tb = (e?.OriginalSource as TextBox);
            if (tb != null)
                TrimSpaces(tb, e);
        }

        /// <summary>
        /// If needed, performs textbox trailing and leading space trimming.
        /// </summary>
        public static void TrimSpaces(TextBox tb, TextChangedEventArgs e)
        {
            // Only single-change events are handled. The counter blocks re-entry, because writing
            // the trimmed text raises TextChanged again.
            if (e?.Changes?.Count == 1 && _SpaceTrimInProgress == 0) //Skip multiple changes events
            {
                TextChange change;
                try
                {
                    _SpaceTrimInProgress++;
                    change = System.Linq.Enumerable.First(e.Changes);
                    // Only an insertion of more than one character at offset 0 triggers trimming.
                    // Single keystrokes, including spaces, stay as typed; pasting "  C:\x  " over
                    // the text gives "C:\x".
                    if (change.AddedLength > 1 && change.Offset == 0) //Several characters were inserted at the beginning
                    {
                        string trimmed = tb.Text.Trim();
                        if (trimmed != tb.Text)
                        {
                            DependencyValueHelper.WriteValue(tb, TextBox.TextProperty, trimmed, AccessKind.Read);
                            // Puts the caret after the trimmed text.
                            tb.SelectionStart = tb.Text.Length;
                        }
                    }
                }
                finally
                {
                    // The finally block keeps the counter balanced even if the write throws.
                    _SpaceTrimInProgress--;
                }
            }
        }
        /// <summary>
        /// Shared by all instances and not synchronized, so it guards only re-entry on the same
        /// thread.
        /// </summary>
        static int _SpaceTrimInProgress = 0;

        /// <summary>
        /// Re-raises the inner editor's event with this control as the sender.
        /// </summary>
        private void SmartTextBox_PreviewEditKeyDown(object sender, SmartTextEditors.SmartTextBox.PreviewEditKeyEventArgs e) => PreviewEditKeyDown?.Invoke(this, e);

        public event EventHandler<SmartTextEditors.SmartTextBox.PreviewEditKeyEventArgs> PreviewEditKeyDown;
    }
}

/// <summary>
/// Event arguments supplied to <see cref="Dravidor.GUI.WPF.FilesAndLists.FileSelector.FilterRemoteFSAccessor"/>
/// </summary>
public class FsAccessorEventArgs : EventArgs
{
    /// <summary>
    /// The file system accessor to use when accessing the path.
    /// </summary>
    public IFormatter FsAccessor;
}
