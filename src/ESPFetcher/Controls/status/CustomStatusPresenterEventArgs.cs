/*
 * Carries a status to CreateCustomStatusPresenter handlers. A handler may set CustomPresenter to
 * use it instead of the default; leaving it null keeps the default.
 */
using MeldeTia;
using System;

public class CustomStatusPresenterEventArgs : EventArgs
{
	public readonly OperationStatusReporter.StatusBase Status;
	private object _CustomPresenter;

	public CustomStatusPresenterEventArgs(OperationStatusReporter.StatusBase status)
	{
		Status = status;
	}

	public object CustomPresenter
	{
		get { return _CustomPresenter; }
		set { _CustomPresenter = value; }
	}
}
