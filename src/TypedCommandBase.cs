/*
 * GetTarget throws unless the sender is a CommandMessageSender whose target is a T.
 */
using System;

public class TypedCommandBase<T> where T : class
{
	protected static T GetTarget(IMessageSender sender)
	{
		T target = (sender as CommandMessageSender)?.Target as T;
		if (target == null)
			throw new InvalidOperationException("This command requires an instance of " + typeof(T));
		return target;
	}
}
