/*
 * Calls each subscriber in priority order from a snapshot, copied and iterated while holding the
 * subscriber list's lock.
 */
using System;

public class EventRaiser<T1, T2, T3>:PriorityEventSource<T1, T2, T3>
    where T2:EventArgs
    where T3:struct, Enum

{
    public void Raise(T1 sender, T2 args)
    { 
        lock(subscribers)
        { 
            Subscription[] arr = subscribers.ToArray();
            for(int i=0; i<arr.Length; i++)
                arr[i].Handler?.Invoke(sender, args);
        }
    }
}
