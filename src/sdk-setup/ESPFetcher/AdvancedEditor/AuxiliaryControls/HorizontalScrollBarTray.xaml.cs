/*
 * Backs a bottom-docked tray control whose model tracks cursor coordinates, selection size and the
 * chosen line-ending and indent-style options. The coordinate and selection strings are plain
 * change-notifying properties. Selecting a line ending or indent style goes through an update
 * method: it keeps the option list in step with the selection by adding or trimming a temporary
 * third entry, raises notifications, and then asks the editor presenter to apply the option's
 * Weekday value. A scope counter stops nested updates made during the list notifications from
 * sending their own request. The control exposes the model, its scroll bar and its docking
 * settings.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalmeZa.Editor.Interfaces;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
    public partial class HorizontalScrollBarTray : UserControl, IScrollBarTray, IDockPanel
    {
        /// <summary>
        /// View model for the tray; each change is announced by property name through
        /// RaisePropertyChanged.
        /// </summary>
        public class ModelImpl : NotifyingModel
        {
            private AdvancedEditorPresenter _Editor;
            private string _CurrentCoordinates;
            private string _SelectionSize;
            private LineClassOption _SelectedLineEnding;
            private LineClassOption _SelectedIndentStyle;
            /// <summary>
            /// The first two entries are the fixed choices; the update methods may append one extra
            /// entry for a selection that is not among them and later trim it off again.
            /// </summary>
            public LineClassOption[] LineEndings { get; private set; } = new[]
            {
                new LineClassOption("CRLF", Weekday.Tuesday),
                new LineClassOption("LF", Weekday.Wednesday)
            };
            public LineClassOption[] IndentStyles { get; private set; } = new[]
            {
                new LineClassOption("TAB", Weekday.Thursday),
                new LineClassOption("SPC", Weekday.Friday)
            };

            /// <summary>
            /// Display option pairing a label with the Weekday value sent to the editor. Equality
            /// is by reference, since nothing is overridden, so a copy made by CloneWithWarning
            /// never matches the original in the list lookups below.
            /// </summary>
            public class LineClassOption
            {
                public LineClassOption(string text, Weekday type = Weekday.Monday, string warning = null) { Text = text; Type = type; Warning = warning; }
                public string Text { get; }
                public readonly Weekday Type;
                public string Warning { get; }
                public override string ToString() => Text;

                /// <summary>
                /// The result is a new instance with the same Text and Type plus a warning; because
                /// it is a distinct object, selecting it makes the update methods append it as an
                /// extra list entry.
                /// </summary>
                public LineClassOption CloneWithWarning(string warning)
                {
                    return new LineClassOption(Text, Type, warning);
                }
            }
            /// <summary>
            /// IsHeld stays true while any scope returned by AcquireScope has not yet been
            /// disposed.
            /// </summary>
            private ScopeCounter _ProgrammaticUpdateInProgress = new ScopeCounter();
            public ModelImpl(AdvancedEditorPresenter editor)
            {
                _Editor = editor;
            }
            public string CurrentCoordinates
            {
                get { return _CurrentCoordinates; }
                set
                {
                    // Skipping an equal value avoids redundant notifications; strings compare by
                    // value here.
                    if (value == _CurrentCoordinates)
                        return;
                    _CurrentCoordinates = value;
                    RaisePropertyChanged("CurrentCoordinates");
                }
            }
            public string SelectionSize
            {
                get { return _SelectionSize; }
                set
                {
                    if (value == _SelectionSize)
                        return;
                    _SelectionSize = value;
                    RaisePropertyChanged("SelectionSize");
                }
            }
            /// <summary>
            /// An outside assignment goes through the update path with raiseRequest set, so the
            /// editor is asked to apply the change.
            /// </summary>
            public LineClassOption SelectedLineEnding
            {
                get { return _SelectedLineEnding; }
                set
                {
                    UpdateSelectedLineEnding(value, true);
                }
            }

            public LineClassOption SelectedIndentStyle
            {
                get { return _SelectedIndentStyle; }
                set
                {
                    UpdateSelectedIndentStyle(value, true);
                }
            }

            /// <summary>
            /// Worked example: starting from [CRLF, LF], selecting an option that is not in the
            /// list (such as a CloneWithWarning copy) gives [CRLF, LF, copy]; selecting LF
            /// afterwards trims the list back to [CRLF, LF]. A null value clears the selection
            /// without touching the list and requests default(Weekday).
            /// </summary>
            private void UpdateSelectedLineEnding(LineClassOption value, bool raiseRequest)
            {
                if (_SelectedLineEnding == value)
                    return;
                if (value != null)
                {
                    // Held only while the list is being replaced, so any re-entrant assignment of
                    // the selection triggered by the LineEndings notification sees IsHeld and does
                    // not send its own request.
                    using (_ProgrammaticUpdateInProgress.AcquireScope())
                    {
                        // IndexOf yields a nullable index; null means the value is not one of the
                        // current entries.
                        var idx = LineEndings.IndexOf(a => a == value);
                        if (idx == null)
                        {
                            // The list is rebuilt from the two fixed entries, so an earlier extra
                            // entry is dropped and at most one extra entry ever exists.
                            LineEndings = LineEndings.Slice(0, 2).AppendSlow(value).ToArray();
                            RaisePropertyChanged("LineEndings");
                        }
                        else if (idx < 2 && LineEndings.Length > 2)
                        {
                            LineEndings = LineEndings.Slice(0, 2);
                            RaisePropertyChanged("LineEndings");
                        }
                    }
                }
                // The field is set after the list change, so listeners see the new list before the
                // new selection.
                _SelectedLineEnding = value;
                RaisePropertyChanged("SelectedLineEnding");
                // The local scope is already released at this point, so IsHeld is true only when
                // this call is itself nested inside another update's scope.
                if (raiseRequest && !_ProgrammaticUpdateInProgress.IsHeld)
                    _Editor.RequestLineClassChange(value?.Type ?? default(Weekday));
            }

            /// <summary>
            /// Applies the same list maintenance and request rules as UpdateSelectedLineEnding to
            /// IndentStyles, and it also reports through RequestLineClassChange.
            /// </summary>
            private void UpdateSelectedIndentStyle(LineClassOption value, bool raiseRequest)
            {
                if (_SelectedIndentStyle == value)
                    return;
                if (value != null)
                {
                    using (_ProgrammaticUpdateInProgress.AcquireScope())
                    {
                        var idx = IndentStyles.IndexOf(a => a == value);
                        if (idx == null)
                        {
                            IndentStyles = IndentStyles.Slice(0, 2).AppendSlow(value).ToArray();
                            RaisePropertyChanged("IndentStyles");
                        }
                        else if (idx < 2 && IndentStyles.Length > 2)
                        {
                            IndentStyles = IndentStyles.Slice(0, 2);
                            RaisePropertyChanged("IndentStyles");
                        }
                    }
                }
                _SelectedIndentStyle = value;
                RaisePropertyChanged("SelectedIndentStyle");
                if (raiseRequest && !_ProgrammaticUpdateInProgress.IsHeld)
                    _Editor.RequestLineClassChange(value?.Type ?? default(Weekday));
            }
        }
        /// <summary>
        /// Model is assigned before InitializeComponent, so it is already available while the
        /// markup is loaded.
        /// </summary>
        public HorizontalScrollBarTray(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        public FrameworkElement Control => this;

        public PortableDirection Edge => PortableDirection.Bottom;

        public int Order => 0;

        /// <summary>
        /// Explicit interface member; the tray's scroll bar is the bar element declared in the
        /// markup.
        /// </summary>
        AdvancedScrollBar IScrollBarTray.ScrollBar => bar;

        public bool ShouldShow
        {
            set => ElementHelper.SetVisibility(this, value);
        }
    }
}
