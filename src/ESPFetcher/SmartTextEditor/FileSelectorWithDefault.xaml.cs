/*
 * Implements a control that switches between a default mode and a custom mode, mostly through
 * dependency properties meant for WPF bindings. Three computed Visibility properties derive from
 * CustomModeEnabled and IsReadOnly, and OnPropertyChanged raises INotifyPropertyChanged for them
 * whenever either of those dependency properties changes. The button handler passes
 * CustomModeEnabledProperty and true to DependencyValueHelper. MapPath events arriving at
 * FileSelector_MapPath are re-raised with this control as sender.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    /// <summary>
    /// Interaction logic for FileSelectorWithDefault.xaml
    /// </summary>
    public partial class FileSelectorWithDefault : UserControl, INotifyPropertyChanged
    {
        public FileSelectorWithDefault()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
                "IsReadOnly", typeof(bool), typeof(FileSelectorWithDefault), new PropertyMetadata(false));

        public static readonly DependencyProperty InitialDirectoryProperty = DependencyProperty.Register(
                "InitialDirectory", typeof(string), typeof(FileSelectorWithDefault), new PropertyMetadata(null));

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        public string InitialDirectory
        {
            get { return (string)GetValue(InitialDirectoryProperty); }
            set { SetValue(InitialDirectoryProperty, value); }
        }

        /// <summary>
        /// A plain getter, not a dependency property, so bound views refresh only through the
        /// PropertyChanged events raised in OnPropertyChanged. It is Visible while
        /// CustomModeEnabled is true and Collapsed otherwise.
        /// </summary>
        public Visibility CustomModeVisibility
        {
            get { return CustomModeEnabled ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Exact inverse of CustomModeVisibility, so exactly one of the two is Visible at any time.
        /// </summary>
        public Visibility DefaultModeVisibility
        {
            get { return CustomModeEnabled ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>
        /// Visible only when IsReadOnly and CustomModeEnabled are both false. For example, both
        /// false gives Visible, and turning either one on gives Collapsed.
        /// </summary>
        public Visibility ButtonVisibility
        {
            get { return (IsReadOnly || CustomModeEnabled) ? Visibility.Collapsed : Visibility.Visible; }
        }

        public event EventHandler<PathTransformArgs> MapPath;

        /// <summary>
        /// WPF calls this only when a dependency property's effective value actually changes, so
        /// setting CustomModeEnabled to its current value raises nothing. ButtonVisibility is
        /// raised in both branches because its getter reads both properties. A property added to
        /// any getter must be added to the matching branch here, and the names must match the
        /// getters exactly, or bound views keep stale values.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == CustomModeEnabledProperty)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CustomModeVisibility"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DefaultModeVisibility"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ButtonVisibility"));
            }
            if (e.Property == IsReadOnlyProperty)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ButtonVisibility"));
            }
        }

        /// <summary>
        /// Defaults to the system control brush, so unless overridden it matches the platform's
        /// standard control background.
        /// </summary>
        public static readonly DependencyProperty DefaultTextBoxBackgroundProperty = DependencyProperty.Register(
                        "DefaultTextBoxBackground", typeof(Brush), typeof(FileSelectorWithDefault), new PropertyMetadata(System.Windows.SystemColors.ControlBrush));
        public Brush DefaultTextBoxBackground
        {
            get { return (Brush)GetValue(DefaultTextBoxBackgroundProperty); }
            set { SetValue(DefaultTextBoxBackgroundProperty, value); }
        }

        public static readonly DependencyProperty CustomModeEnabledProperty = DependencyProperty.Register(
                "CustomModeEnabled", typeof(bool), typeof(FileSelectorWithDefault), new PropertyMetadata(false));

        public bool CustomModeEnabled
        {
            get { return (bool)GetValue(CustomModeEnabledProperty); }
            set { SetValue(CustomModeEnabledProperty, value); }
        }

        /// <summary>
        /// Binds two-way by default and pushes every change to its source at once, so a plain
        /// markup binding both reads and writes the source without Mode or UpdateSourceTrigger
        /// being set.
        /// </summary>
        public static readonly DependencyProperty DefaultModeLabelProperty = DependencyProperty.Register(
                "DefaultModeLabel", typeof(string), typeof(FileSelectorWithDefault), new FrameworkPropertyMetadata() { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        public string DefaultModeLabel
        {
            get { return (string)GetValue(DefaultModeLabelProperty); }
            set { SetValue(DefaultModeLabelProperty, value); }
        }

        /// <summary>
        /// Same metadata as DefaultModeLabel: two-way by default, with the source updated on each
        /// change.
        /// </summary>
        public static readonly DependencyProperty EffectiveTextProperty = DependencyProperty.Register(
                "EffectiveText", typeof(string), typeof(FileSelectorWithDefault), new FrameworkPropertyMetadata() { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        public string EffectiveText
        {
            get { return (string)GetValue(EffectiveTextProperty); }
            set { SetValue(EffectiveTextProperty, value); }
        }

        /// <summary>
        /// Re-raises MapPath with the same arguments but with this control as sender, so outer
        /// subscribers see this control as the source. If nobody subscribes, the event is dropped.
        /// </summary>
        void FileSelector_MapPath(object sender, PathTransformArgs e)
        {
            MapPath?.Invoke(this, e);
        }

        /// <summary>
        /// Resource-key setting defaulting to the shared DefaultKeys value. FolderSelector resolves
        /// such keys with TryFindResource, while this class's code only stores them.
        /// </summary>
        public static readonly DependencyProperty FSAccessorKeyProperty = DependencyProperty.Register(
                "FSAccessorKey", typeof(string), typeof(FileSelectorWithDefault), new PropertyMetadata(DefaultKeys.FSAccessorKey));

        public string FSAccessorKey
        {
            get { return (string)GetValue(FSAccessorKeyProperty); }
            set { SetValue(FSAccessorKeyProperty, value); }
        }

        public static readonly DependencyProperty RequestRelativePathsProperty = DependencyProperty.Register(
                "RequestRelativePaths", typeof(bool), typeof(FileSelectorWithDefault), new PropertyMetadata(false));

        public bool RequestRelativePaths
        {
            get { return (bool)GetValue(RequestRelativePathsProperty); }
            set { SetValue(RequestRelativePathsProperty, value); }
        }

        public static readonly DependencyProperty AllowedPathTransformationsProperty = DependencyProperty.Register(
                "AllowedPathTransformations", typeof(AutoPathTransformationTypes), typeof(FileSelectorWithDefault), new PropertyMetadata(AutoPathTransformationTypes.SubstituteVariables));

        public AutoPathTransformationTypes AllowedPathTransformations
        {
            get { return (AutoPathTransformationTypes)GetValue(AllowedPathTransformationsProperty); }
            set { SetValue(AllowedPathTransformationsProperty, value); }
        }

        public static readonly DependencyProperty PathTransformerKeyProperty = DependencyProperty.Register(
                "PathTransformerKey", typeof(string), typeof(FileSelectorWithDefault), new PropertyMetadata(DefaultKeys.PathTransformerKey));

        public string PathTransformerKey
        {
            get { return (string)GetValue(PathTransformerKeyProperty); }
            set { SetValue(PathTransformerKeyProperty, value); }
        }

        public static readonly DependencyProperty PersistentDirectoryManagerKeyProperty = DependencyProperty.Register(
                "PersistentDirectoryManagerKey", typeof(string), typeof(FileSelectorWithDefault), new PropertyMetadata(DefaultKeys.PersistentDirectoryManagerKey));

        public string PersistentDirectoryManagerKey
        {
            get { return (string)GetValue(PersistentDirectoryManagerKeyProperty); }
            set { SetValue(PersistentDirectoryManagerKeyProperty, value); }
        }

        /// <summary>
        /// Raised only from OnPropertyChanged, and only for the three computed Visibility names.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Hands CustomModeEnabledProperty and true to DependencyValueHelper.WriteValue with
        /// AccessKind.Read. Whether OnPropertyChanged then updates the visibilities depends on that
        /// helper changing the property's value.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DependencyValueHelper.WriteValue(this, CustomModeEnabledProperty, true, AccessKind.Read);
        }
    }
}
