using Dravidor.GUI.Portable;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dravidor.GUI;
using Dravidor.GUI.Portable.Dialogs;
using MeldeTia.Tools;
using Microsoft.Win32;
using System.Drawing.Design;

/// <summary>
/// Model of the wizard.
/// </summary>
public class WizardModel : NotifyingModel
{
	/// <summary>
	/// Title of the wizard
	/// </summary>
	public string Title { get; private set; }
	/// <summary>
	/// Whether to show the logo banner
	/// </summary>
	public bool ShowBanner { get { return _ShowBanner; } set { _ShowBanner = value; RaisePropertyChanged("ShowBanner"); } }
	/// <summary>
	/// Banner image
	/// </summary>
	public ImageSource LargeImage { get; private set; }
	/// <summary>
	/// Error message on the page 
	/// </summary>
	public string ErrorMessage { get { return _ErrorMessage; } set { _ErrorMessage = value; RaisePropertyChanged("ErrorMessage"); } }
	/// <summary>
	/// Pages of the wizard
	/// </summary>
	public WizardPage[] Pages { get { return _Pages; } }

	/// <summary>
	/// Currently displayed page
	/// </summary>
	public WizardPage CurrentPage { get { if (SelectedPageIndex < 0 || SelectedPageIndex >= Pages.Length) return null; return Pages[SelectedPageIndex]; } }

	/// <summary>
	/// Index of the currently displayed page
	/// </summary>
	public int SelectedPageIndex { get { return _SelectedPageIndex; } set { _SelectedPageIndex = value; RaisePropertyChanged("SelectedPageIndex"); RaisePropertyChanged("CurrentPage"); UpdateGui(); } }

	/// <summary>
	/// Whether the user can go back to the previous page
	/// </summary>
	public bool PrevEnabled { get { return _PrevEnabled; } set { _PrevEnabled = value; RaisePropertyChanged("PrevEnabled"); } }
	/// <summary>
	/// Whether the user can go to the next page
	/// </summary>
	public bool NextEnabled { get { return _NextEnabled; } set { _NextEnabled = value; RaisePropertyChanged("NextEnabled"); RaisePropertyChanged("FinishIsDefault"); } }
	/// <summary>
	/// Whether the 'Finish' button is the default one
	/// </summary>
	public bool FinishIsDefault { get { return FinishEnabled && !NextEnabled; } }
	/// <summary>
	/// Whether the 'Finish' button is enabled
	/// </summary>
	public bool FinishEnabled { get { return _FinishEnabled; } set { _FinishEnabled = value; RaisePropertyChanged("FinishEnabled"); RaisePropertyChanged("FinishIsDefault"); } }
	/// <summary>
	/// Whether the 'Cancel' button is enabled
	/// </summary>
	public bool CancelEnabled { get { return true; } }
	/// <summary>
	/// Occurs when the user selects 'Finish' and all pages are validated 
	/// </summary>
	public event EventHandler Completed;
	/// <summary>
	/// Occurs when the content of one of the pages changes
	/// </summary>
	public event EventHandler WizardChanged;

	internal readonly AppHost Host;
	internal readonly int DialogWidth;
	internal readonly int DialogHeight;

	public WizardModel(string title, WizardPage[] pages, AppHost host, int dialogWidth, int dialogHeight)
	{
		Title = title;
		// pages is replaced before indices are assigned, so each Index matches the page's position
		// in Pages.
		pages = pages.WhereNotNullArray();
		_Pages = pages;
		Host = host;
		DialogWidth = dialogWidth;
		DialogHeight = dialogHeight;

		// Channel is used as the banner image URI. Null leaves no banner image.
		if(host.Channel!=null)
			LargeImage = new BitmapImage(new Uri(host.Channel));

		for (int i = 0; i < pages.Length; i++)
		{
			pages[i].Index = i;
			var page = pages[i];
			page.RunLifecycleStage(BuildStage.Pending);
			page.DataRefreshed += page_DataRefreshed;
			page.PageEnabledChanged += page_PageEnabledChanged;
			page.NavigationRequested += page_NavigationRequested;
			page.ContentChanged += RaiseWizardChanged;
			page.PageControl.Visibility = Visibility.Collapsed;
		}
		// SelectedPageIndex starts at -1, so this first call runs page 0's Running stage without
		// any validation. An empty page array shows nothing.
		NavigateToPage(0);
	}

	public void RaiseWizardChanged()
	{
		WizardChanged?.Invoke(this, EventArgs.Empty);
	}

	void page_DataRefreshed(WizardPage obj)
	{
		// Only a refresh from the page being shown updates the buttons.
		if (_PagesToValidate == -1 || obj != _Pages[_PagesToValidate])
			return;
		UpdateGui();
	}

	internal void MoveByDirection(bool forward)
	{
		// When no enabled page lies that way, the current page is re-entered, and its Succeeded
		// stage and OnEnter run again.
		NavigateToPage(forward ? GetNextPage(SelectedPageIndex) : GetPrevPage(SelectedPageIndex));
	}

	public void NavigateToPage(int index)
	{
		// Moving back or staying runs the Succeeded stage without validation; errors there are
		// reported and navigation still proceeds. Moving forward validates every enabled page in
		// between.
		if (index < 0 || index >= Pages.Length)
			return;

		if (_PagesToValidate == -1)
		{
			Pages[index].RunLifecycleStage(BuildStage.Running);
		}
		else if (index <= _PagesToValidate)
		{
			try
			{
				Pages[index].RunLifecycleStage(BuildStage.Succeeded);
			}
			catch (Exception ex)
			{
				Host.Report(ex);
			}

		}
		else if (!RequestValidation(ref index))
			return;

		// RequestValidation may have moved index past a disabled target.
		ChangeCurrentPage(index);
		// Not reached when forward validation stops on an earlier page.
		CurrentPage?.OnEnter();
	}

	/// <summary>
	/// Walks from the current page to the target. Each enabled page before the target must be valid
	/// and gets RunValidationStage(Choice.No). The first invalid or throwing page becomes current
	/// and false is returned. Pages that are skipped over still run their Running stage, although
	/// they are never shown.
	/// </summary>
	bool RequestValidation(ref int requestedPageIndex)
	{
		for (int i = _PagesToValidate; i <= requestedPageIndex; i++)
		{
            // A disabled target moves on to the next index, and the loop bound moves with it. The
            // last page stays the target even when disabled.
            if (i == requestedPageIndex && requestedPageIndex < Pages.Length - 1 && !Pages[requestedPageIndex].PageEnabled)
            {
                // Skipping disabled pages
                requestedPageIndex++;
            }
			else if (i < Pages.Length && Pages[i].PageEnabled)
			{
				try
				{
					if (i != _PagesToValidate)
						Pages[i].RunLifecycleStage(BuildStage.Running);
					if (i != requestedPageIndex)
					{
						if (!Pages[i].IsValid)
						{
							ChangeCurrentPage(i);
							return false;
						}
						else
							Pages[i].RunValidationStage(Choice.No);
					}
				}
				catch (Exception ex)
				{
					ChangeCurrentPage(i);
					Host.Report(ex);
					return false;
				}
			}
		}
		return true;
	}

	private void ChangeCurrentPage(int index)
	{
		// The SelectedPageIndex setter runs UpdateGui before visibility flips. UpdateGui runs
		// again below, even when the index is unchanged.
		if (SelectedPageIndex != index)
		{
			var oldPage = CurrentPage;
			SelectedPageIndex = index;
			if (oldPage != null)
			{
				oldPage.PageControl.Visibility = Visibility.Collapsed;
				oldPage.IsActive = false;
			}

			if (CurrentPage != null)
			{
				CurrentPage.PageControl.Visibility = Visibility.Visible;
				CurrentPage.IsActive = true;
			}
		}
		UpdateGui();
	}

	void page_NavigationRequested()
	{
		// Any page may raise this, but only the current page's validity counts. When no enabled
		// page follows, the wizard tries to finish instead.
		if(_PagesToValidate!=-1 && _Pages[_PagesToValidate].IsValid)
		{
			int nextIndex = GetNextPage(_PagesToValidate);
			if (nextIndex == _PagesToValidate)
				TryFinish();
			else
				NavigateToPage(nextIndex);
		}
	}

	public bool TryFinish()
	{
		try
		{
			// With Pages.Length as the target, no real page equals it, so every enabled page from
			// the current one to the last is checked. Pages before the current one are not
			// rechecked here.
			int firstIncompletePage = _Pages.Length;
			if(!RequestValidation(ref firstIncompletePage))
				return false;

			// Completing runs for each enabled page in order. An exception shows the failing page
			// and stops before Completed.
			for(int i=0; i<_Pages.Length; i++)
			{
				try
				{
					if (!_Pages[i].PageEnabled)
						continue;
					_Pages[i].RunValidationStage(Choice.Yes);
				}
				catch (Exception ex)
				{
					ChangeCurrentPage(i);
					Host.Report(ex);
					return false;
				}
			}

			Completed?.Invoke(this, EventArgs.Empty);
			return true;
		}
		catch (Exception ex)
		{
			// A cancellation from a handler returns false without a report.
			if(!(ex is OperationCanceledException))
				Host.Report(ex);
			return false;
		}
	}

	/// <summary>
	/// Validation always starts from the page being shown.
	/// </summary>
	private int _PagesToValidate { get { return SelectedPageIndex; } }

	private void UpdateGui()
	{
		// GetPrevPage and GetNextPage return their argument when no enabled page lies that way;
		// this is how the first and last pages are detected.
		bool isFirstPage = GetPrevPage(SelectedPageIndex) == SelectedPageIndex;
		bool isLastPage = GetNextPage(SelectedPageIndex) == SelectedPageIndex;

		ErrorMessage = CurrentPage?.ValidationError;
		bool hasError = ErrorMessage != null;
		bool thereAreIncompletePages = false;

		if (!hasError)
		{
			// Only pages after the current one are checked, and disabled pages never block Finish.
			for (int i = _PagesToValidate + 1; i < Pages.Length; i++)
			{
				if (Pages[i].PageEnabled && !Pages[i].IsValid)
				{
					thereAreIncompletePages = true;
					break;
				}
			}
		}

		var disableNext = hasError || thereAreIncompletePages;
		// A finish override lifts the later-page check, but an error on the current page still
		// disables Finish.
		if(CurrentPage.IsFinishOverridden())
			disableNext = false;

		PrevEnabled = !isFirstPage;
		NextEnabled = FinishEnabled = false;
		NextEnabled = !isLastPage && !hasError;
		FinishEnabled = !hasError && !disableNext;
	}

	private int GetNextPage(int index)
	{
		for (int i = index + 1; i < Pages.Length; i++)
			if (Pages[i].PageEnabled)
				return i;
		return index;
	}

	private int GetPrevPage(int index)
	{
		for (int i = index - 1; i >= 0; i--)
			if (Pages[i].PageEnabled)
				return i;
		return index;
	}

	public bool? ShowWizard()
	{
		var wnd = new WizardWindow(this);
		return Host.ShowWindow(wnd);
	}

	void page_PageEnabledChanged(WizardPage obj)
	{
		UpdateGui();
	}

	private bool _ShowBanner = true;
	private int _SelectedPageIndex = -1;
	private string _ErrorMessage;
	private bool _PrevEnabled, _NextEnabled, _FinishEnabled;
	private WizardPage[] _Pages;
}


/// <summary>
/// Handles the view model for individual pages
/// </summary>
public class WizardPage : INotifyPropertyChanged
{
	public UIElement PageControl { get; }
	public string Title { get; }
	internal int Index;

	/// <summary>
	/// Called from the title-only constructor before the derived constructor body runs, so an
	/// override cannot rely on fields that the derived constructor sets.
	/// </summary>
	protected virtual UIElement CreateControl() { return null; }

	/// <summary>
	/// Constructs the view model based on a custom control
	/// </summary>
	protected WizardPage(UIElement control, string title)
	{
		PageControl = control;
		Title = title;
	}

	/// <summary>
	/// Constructs the view model based on the default control 
	/// </summary>
	protected WizardPage(string title)
	{
		PageControl = CreateControl();
		Title = title;
	}

	public override string ToString()
	{
		string val = Title;
		if (!PageEnabled)
			val += " [disabled]";
		if (IsActive)
			val += " [active]";
		return val;
	}

	/// <summary>
	/// Only Running (raises Entering) and Pending (raises Executing) act here. Other stages, such
	/// as the Succeeded sent when a page is revisited, do nothing unless overridden.
	/// </summary>
	public virtual void RunLifecycleStage(BuildStage stage)
	{
		switch (stage)
		{
			case BuildStage.Running:
                Entering?.Invoke(this);
				break;
			case BuildStage.Pending:
				Executing?.Invoke(this);
				break;
		}
	}

	/// <summary>
	/// Only Choice.Yes, sent by TryFinish, raises Completing. The Choice.No sent while moving
	/// forward does nothing here.
	/// </summary>
	public virtual void RunValidationStage(Choice choice)
	{
		if (Completing != null && choice == Choice.Yes)
			Completing(this);
	}

	protected virtual void OnPropertyChanged(string propName)
	{
		if (PropertyChanged != null)
			PropertyChanged(this, new PropertyChangedEventArgs(propName));
	}

	public event Action<WizardPage> PageEnabledChanged;

	/// <summary>
	/// Occurs when the page asks the wizard to proceed to the next page
	/// </summary>
	public event Action NavigationRequested;

	/// <summary>
	/// Whether the page should be displayed at all 
	/// </summary>
	public bool PageEnabled
	{
		get
		{
			return _PageEnabled;
		}
		set 
		{
			// Assigning the same value raises nothing, so the wizard recalculates its buttons only
			// on a real change.
			if (_PageEnabled == value)
				return;
			_PageEnabled = value;

			if (PageEnabledChanged != null)
				PageEnabledChanged(this);

			OnPropertyChanged("PageEnabled");
		}
	}

	/// <summary>
	/// Asks the wizard to proceed to the next page
	/// </summary>
	protected void RaiseNavigationRequested()
	{
		NavigationRequested?.Invoke();
	}

	/// <summary>
	/// Whether the page is highlighted in the left list
	/// </summary>
	public bool IsActive
	{
		get
		{
			return _IsActive;
		}
		set
		{
			_IsActive = value;
			OnPropertyChanged("IsActive");
		}
	}

	private string _ErrorMessage;
	private bool _ErrorMessageValid;

	/// <summary>
	/// This message is being displayed in the bottom area when the page is being shown.
	/// The value is cached until ScheduleRefresh() is called.
	/// </summary>
	public string ValidationError
	{
		get
		{
			// The result, including an exception message, stays cached until ScheduleRefresh
			// clears it. Data changes must call ScheduleRefresh to show up here.
			if(!_ErrorMessageValid)
			{
				try
				{
					_ErrorMessage = Validate();
				}
				catch (Exception ex)
				{
					// A throwing Validate makes the page invalid, and its message is shown as the
					// error.
					_ErrorMessage = ex.Message;
				}
				_ErrorMessageValid = true;
			}
			return _ErrorMessage;
		}
	}

	/// <summary>
	/// Whether the page is valid and contains all the necessary information.
	/// </summary>
	public bool IsValid
	{
		get
		{
			return ValidationError == null;
		}
	}

	public event PageEventHandler Entering;

	/// <summary>
	/// Returns an error message for the page or null if the page is valid
	/// </summary>
	public virtual string Validate()
	{
		return null;
	}

	public virtual bool IsFinishOverridden()
	{
		return false;
	}

	public event PageEventHandler Executing;

	/// <summary>
	/// Occurs when the wizard is being finished and the page is valid
	/// </summary>
	public event PageEventHandler Completing;

	public event Action<WizardPage> DataRefreshed;

	public event Action ContentChanged;

	/// <summary>
	/// Occurs when something on the page changes so that the validity of the page may also change
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged;

	private bool _PageEnabled = true;
	private bool _IsActive;

	/// <summary>
	/// Should be called after the data affecting the validation error has changed
	/// </summary>
	protected void ScheduleRefresh()
	{
		// The cache is cleared at once so that reads in the same pass re-validate. DataRefreshed
		// is queued on the dispatcher, so the wizard updates its buttons after the current handler
		// returns.
		_ErrorMessageValid = false;
		PageControl.Dispatcher.BeginInvoke(new Action(InvalidatePageAsync));
	}

	protected void RaiseContentChanged()
	{
		ContentChanged?.Invoke();
	}

	public event Action Changed;

	/// <summary>
	/// The wizard calls this each time the page becomes current through navigation, including
	/// revisits.
	/// </summary>
	public virtual void OnEnter()
	{
		Changed?.Invoke();
	}

	private void InvalidatePageAsync()
	{
		// Cleared again in case the cache was refilled after ScheduleRefresh. Handler exceptions
		// are swallowed so they cannot escape from the dispatcher callback.
		_ErrorMessageValid = false;

		try
		{
			if (DataRefreshed != null)
				DataRefreshed(this);
		}
		catch { }

	}

	public delegate void PageEventHandler(WizardPage page);
}

public class ComboItemTemplateSelector : DataTemplateSelector
{
	public DataTemplate NormalTemplate { get; set; }
	public DataTemplate ComboItemTemplate { get; set; }

	/// <summary>
	/// Walks up the visual tree. Inside a ComboBoxItem (the drop-down list) ComboItemTemplate is
	/// used; anywhere else, such as the combo's selection box, NormalTemplate is used.
	/// </summary>
	public override DataTemplate SelectTemplate(object item, DependencyObject container)
	{
		bool selected = false;
		for(var ob = container; ob!=null; ob=VisualTreeHelper.GetParent(ob))
		{
			if(ob is ComboBoxItem)
			{
				selected = true;
				break;
			}
		}
		
		if(!selected)
			return NormalTemplate;
		else
			return ComboItemTemplate;
	}
}
