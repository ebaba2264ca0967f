/*
 * Keeps handlers in a list ordered by the integer value of a priority enum, lowest first, and
 * locks that list for every change. Subscribe inserts before the first strictly higher priority,
 * so equal priorities keep their subscription order. Null handlers are ignored, and Unsubscribe
 * removes every entry for the handler, duplicates included.
 */
using System;
using System.Collections.Generic;

// subscriber list kept in order of priority
public abstract class PriorityEventSource<T1, T2, T3>
    where T2 : EventArgs
    where T3 : struct, Enum
{
    protected struct Subscription
    {
        public EventCallback<T1, T2> Handler;
        public int Priority;

        public Subscription(EventCallback<T1, T2> handler, int iPriority)
        { Handler = handler; Priority = iPriority; }
    }
    protected List<Subscription> subscribers = new List<Subscription>();

    public void Subscribe(EventCallback<T1, T2> handler, T3 ePriority=default(T3))
    {
        if (handler == null)
            return;
        Subscription sub = new Subscription(handler, Convert.ToInt32(ePriority));
        lock (subscribers)
        { 
            for (int i = 0; i < subscribers.Count; i++)
            {
                if (sub.Priority < subscribers[i].Priority)
                {
                    subscribers.Insert(i, sub);
                    return;
                }
            }
            subscribers.Add(sub);
        }
    }

    public void Unsubscribe(EventCallback<T1, T2> handler)
    {
        if (handler==null)
            return;
        lock (subscribers)
            subscribers.RemoveAll(sub=>     (sub.Handler == handler)   );
    }
}
