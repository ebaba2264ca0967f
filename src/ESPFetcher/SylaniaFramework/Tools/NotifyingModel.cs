/*
 * Base class that raises PropertyChanged for a given property name, doing nothing when there are
 * no subscribers.
 */
using System.ComponentModel;

public class NotifyingModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void RaisePropertyChanged(string sPropertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(sPropertyName));
    }
}
