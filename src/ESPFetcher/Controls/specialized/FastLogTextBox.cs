/*
 * Displays a TextLog in a RichTextBox, appending only entries it has not shown yet instead of
 * rebuilding the document. The log is taken from DataContext only while the control is visible,
 * and a change to either rebinds the Changed handler and creates a fresh reader. Log changes only
 * call Step on a stepper made by CreateThrottle, and that stepper is given AppendPendingLines as
 * its callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Controls.Specialized
{
	public partial class FastLogTextBox : RichTextBox
	{
		private readonly IStepper _Updater;

		private TextLog _Log;

		private TextLog.LogReader _Reader;

		public FastLogTextBox()
		{
			InitializeComponent();
			_Updater = new DispatcherScheduler().CreateThrottle(300, 10, AppendPendingLines);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			if (e.Property == FrameworkElement.DataContextProperty || e.Property == UIElement.IsVisibleProperty)
			{
				// Hiding the control resolves to a null log, which detaches it and clears the
				// text. Showing it again creates a new reader, so the document is refilled from
				// whatever that reader returns first.
				TextLog log = (IsVisible ? (DataContext as TextLog) : null);
				if (log != _Log)
				{
					if (_Log != null)
					{
						_Log.Changed -= _Log_ContentsChanged;
					}
					_Log = log;
					Document.Blocks.Clear();
					_Reader = log?.CreateReader();
					if (_Log != null)
					{
						_Log.Changed += _Log_ContentsChanged;
					}
					if (IsVisible)
					{
						AppendPendingLines();
					}
				}
			}
			base.OnPropertyChanged(e);
		}

		private void _Log_ContentsChanged(object sender, EventArgs e)
		{
			_Updater.Step(false);
		}

		private void AppendPendingLines()
		{
			try
			{
				TextLog.LogEntry[] entries = _Reader?.ReadNew();
				// An empty read still clears the document when the log reports itself empty, so
				// clearing the log is reflected on screen.
				if (entries == null || entries.Length == 0)
				{
					if (_Log?.IsEmpty() == true)
					{
						Document.Blocks.Clear();
					}
					return;
				}
				// Entries go into the last paragraph, each as a Run followed by a LineBreak, and
				// the view then scrolls to the end; any exception is swallowed.
				Paragraph paragraph = Document.Blocks.LastOrDefault() as Paragraph;
				if (paragraph == null)
				{
					paragraph = new Paragraph();
					Document.Blocks.Add(paragraph);
				}
				paragraph.Inlines.AddRange(entries.SelectMany((TextLog.LogEntry entry) => new Inline[2]
				{
				new Run
				{
					Text = entry.Text,
					Foreground = (entry.Brush ?? ColorToBrush(entry.Color))
				},
				new LineBreak()
				}));
				this.ScrollToEnd();
			}
			catch
			{
			}
		}

		private Brush ColorToBrush(Color color)
		{
			// default(Color) is treated as "no colour given", so the control's own Foreground is
			// used.
			if (color == default(Color))
			{
				return Foreground;
			}
			return new SolidColorBrush(color);
		}
	}
}
