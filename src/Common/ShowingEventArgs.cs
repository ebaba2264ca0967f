/*
 * Lets Showing handlers inspect a request and set Result to answer it without a dialog.
 */
using System;
using MeldeTia.Tools;

public class ShowingEventArgs : EventArgs
{
    public readonly MessageBoxRequest Request;
    public Nullable<LogLevel3> Result;
    public ShowingEventArgs(MessageBoxRequest request)
    {
        Request = request;
    }
}
