/*
 * Shows a StagedTask's progress and, when details are switched on, streams that task's log into an
 * editor document whose lines are coloured by log level. The Progress dependency property is
 * forwarded to ModelImpl. ModelImpl registers itself as the task's log sink only while ShowDetails
 * is true. Each batch of log entries is appended to the end of the document, and one level per
 * entry is recorded in _LineKinds, which the tokenizer reads to pick a colour. When the detail
 * level flips, the control binds the document, queues a caret move to its end and re-raises the
 * change with a height estimate.
 */
using System;
using MeldeTia;
using MeldeTia.Tools;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

/// <summary>
/// Carries the new detail state and a height the listener can size against. The control sets Height
/// to the actual heights of topGrid and bottomGrid plus 200.
/// </summary>
public class DetailLevelChangedEventArgs : System.EventArgs
{
	public bool ShowDetails;
	public double Height;

	public DetailLevelChangedEventArgs(bool showDetails, double height)
	{
		ShowDetails = showDetails;
		Height = height;
	}
}

namespace Dravidor.GUI.Portable.Controls.Status
{
	/// <summary>
	/// Interaction logic for ItemizedProgressControl.xaml
	/// </summary>
	public partial class ItemizedProgressControl : UserControl
	{
		public static readonly TypedDependencyProperty<StagedTask> ProgressProperty = PropertyRegistrar<StagedTask>.Register2<ItemizedProgressControl>(nameof(Progress), null, RenderOptions2.None);

		public ItemizedProgressControl()
		{
			// The model is built before InitializeComponent so it already exists while the XAML
			// loads. logEditor is only set once InitializeComponent has run, which is why the
			// TokenColors line follows it.
			Model = new ModelImpl();
			InitializeComponent();
			logEditor.TokenColors = Model.TokenColors;
			Model.DetailLevelChanged += Model_DetailLevelChanged;
		}

		/// <summary>
		/// Runs after ModelImpl has stored the new ShowDetails value. The editor gets the document
		/// only when details turn on, and the event below is raised in both directions.
		/// </summary>
		private void Model_DetailLevelChanged(object sender, EventArgs e)
		{
			if (Model.ShowDetails)
			{
				logEditor.Document = Model.LogDocument;
				// If no host is found, the caret is not moved, but the document is still shown.
				var host = AppHost.FindHost(this, false);
				if (host != null)
				{
					// Captured in a local so the queued lambda acts on the document current at
					// this moment.
					var doc = Model.LogDocument;

					host.InvokeOnUi(() =>
					{
						// A row of int.MaxValue asks for a position past any real line, aiming the
						// caret at the newest appended text.
						doc.MoveCaret(new ZalmeZa.Editor.Coordinates.SourceCoordinates(int.MaxValue, 0), SyncFlags.Append);
					});
				}
			}

			// Example: topGrid 40 and bottomGrid 30 give a Height of 270.
			DetailLevelChanged?.Invoke(this, new DetailLevelChangedEventArgs(Model.ShowDetails, ElementHelper.GetActualHeight(topGrid) + ElementHelper.GetActualHeight(bottomGrid) + 200));
		}

		public event EventHandler<DetailLevelChangedEventArgs> DetailLevelChanged;

		public StagedTask Progress { get { return ProgressProperty.GetValue(this); } set { ProgressProperty.SetValue(this, value); } }

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (ProgressProperty.IsMatch(e.Property))
			{
				// The `as` cast turns a null or foreign value into null, which detaches the model
				// from the previous task.
				Model.Progress = e.NewValue as StagedTask;
			}
		}

		public ModelImpl Model { get; }

		public event EventHandler CancelClicked;

		void Cancel_Click(object sender, RoutedEventArgs e)
		{
			CancelClicked?.Invoke(this, System.EventArgs.Empty);
		}

		public class ModelImpl : NotifyingModel, StagedTask.ILogSink
		{
			private EditorDocument _LogDocument;
			private StagedTask _Progress;
			private bool _ShowDetails;

			public ITokenColorSource TokenColors { get; } = new SimpleTokenColors();
			public ModelImpl()
			{
				_LineKinds = new List<LogLevel>();
			}

			public EditorDocument LogDocument
			{
				get { return _LogDocument; }
				private set
				{
					_LogDocument = value;
					RaisePropertyChanged(nameof(LogDocument));
				}
			}

			/// <summary>
			/// Detaches the sink from the old task before replacing it, and attaches to the new one
			/// only while details are shown. Only the current task writes into the log, and nothing
			/// is collected while details are hidden.
			/// </summary>
			public StagedTask Progress
			{ get { return _Progress; }
				set
				{
					if (_ShowDetails)
						_Progress?.AttachListener(null);
					_Progress = value;
					if (_ShowDetails)
						_Progress?.AttachListener(this);
					RaisePropertyChanged(nameof(Progress));
				}
			}

			public bool ShowDetails
			{
				get { return _ShowDetails; }
				// The document is created once, on the first show, and kept afterwards, so log
				// text builds up across toggles. There is no equality check, so assigning the same
				// value reattaches the sink and raises every event again.
				set
				{
					if (value)
					{
						if (LogDocument == null)
						{
							var doc = new EditorDocument(null, new TextBuffer(null), false, null, null) { TrackingEnabled = true, Language = new SimpleBackend(this) };

							LogDocument = doc;
						}
						Progress?.AttachListener(this);
					}
					else
					{
						Progress?.AttachListener(null);
					}
					// Stored after attaching but before DetailLevelChanged, so handlers such as
					// Model_DetailLevelChanged read the new value.
					_ShowDetails = value;
					DetailLevelChanged?.Invoke(this, EventArgs.Empty);

					RaisePropertyChanged(nameof(ShowDetails));
					RaisePropertyChanged(nameof(ProgressRowHeight));
					RaisePropertyChanged(nameof(LogRowHeight));
				}
			}

			public event EventHandler DetailLevelChanged;

			/// <summary>
			/// Always the opposite of LogRowHeight. With details hidden the progress row takes the
			/// star space and the log row is Auto; with details shown they swap.
			/// </summary>
			public GridLength ProgressRowHeight
			{
				get
				{
					if (!ShowDetails)
						return new GridLength(1, GridUnitType.Star);
					return GridLength.Auto;
				}
			}

			public GridLength LogRowHeight
			{
				get
				{
					if (ShowDetails)
						return new GridLength(1, GridUnitType.Star);
					return GridLength.Auto;
				}
			}

			/// <summary>
			/// Minimal editor language for the log document. Most editor hooks return null or
			/// default, and tokenizing colours a whole line by its recorded level.
			/// </summary>
			class SimpleBackend : IEditorBehavior, ITokenizer
			{
				ModelImpl _ModelImpl;

				IEditorHost2[] _TokenTypes;

				public SimpleBackend(ModelImpl modelImpl)
				{
					_ModelImpl = modelImpl;

					// One token type per LogLevel value 0 to 2, indexed by the enum's numeric
					// value.
					_TokenTypes = new IEditorHost2[3];

					for (int i = 0; i < _TokenTypes.Length; i++)
						_TokenTypes[i] = PresenterFactory.Wrap<LogLevel>((LogLevel)i);
				}

				public ITokenizer Tokenizer => this;

				public FlaggedToken CreateTokenizationRequestTemplate() => null;

				public TextRange2 GetWordExtents(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates, ConnectionState trimming) => default;

				public ValueOrMessage<ParametersEditHandler> HandleSmartIndentation(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates, string text, ZalmeZa.Editor.Interfaces.EditingParameters p) => default;

				/// <summary>
				/// Looks up the level stored at template.Offset. The default level (value 0) yields
				/// null, so no token is produced. Any other level yields one token spanning the
				/// full text; for example, level 2 maps to _TokenTypes[2] covering 0 to
				/// Text.Length.
				/// </summary>
				public IEnumerable<LexToken> TokenizeLine(FlaggedToken template, ref IComparable2 initialResult)
				{
					var t = _ModelImpl._LineKinds.TryGet(template.Offset);
					if (t != default(LogLevel))
						return new LexToken[] { new LexToken(_TokenTypes.TryGet((int)t), 0, template.Text.Length, template.Text) };

					return null;
				}
			}

			/// <summary>
			/// Info maps to red and Warning to DarkGoldenrod; every other type returns null.
			/// Generation stays 0.
			/// </summary>
			class SimpleTokenColors : ITokenColorSource
			{
				public int Generation => 0;

				public System.Windows.Media.Color? GetTokenColor(object tokenType)
				{
					if (tokenType is LogLevel lt)
					{
						switch (lt)
						{
							case LogLevel.Info:
								return System.Windows.Media.Colors.Red;
							case LogLevel.Warning:
								return System.Windows.Media.Colors.DarkGoldenrod;
						}
					}

					return default;
				}
			}

			/// <summary>
			/// One LogLevel per received entry, in arrival order. Entries are only ever appended.
			/// </summary>
			readonly List<LogLevel> _LineKinds;

			/// <summary>
			/// Example: entries "a" (Info) and "b" (Warning) insert "a\nb\n" at the document end
			/// and append Info and Warning to _LineKinds. LogDocument is non-null here because the
			/// sink is attached only after ShowDetails has created it.
			/// </summary>
			void StagedTask.ILogSink.WriteEntries(StagedTask.LogEntry[] items)
			{
				string text = string.Join("\n", items.ArraySelect(l => l.Text));
				_LineKinds.AddRange(items.ArraySelect(l => l.Level));
				LogDocument.TextSource.ResolveCoordinates(null,
					new[] { new TextEdit2(TextRange2.Empty(new ZalmeZa.Editor.Coordinates.SourceCoordinates(int.MaxValue, int.MaxValue)), text + "\n", ComparisonKind.Less) });

			}
		}
	}

}
