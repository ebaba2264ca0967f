/*
 * Search commands in which each method's bool argument picks between two labeled variants, such as
 * "Find..." for false and "Replace..." for true.
 */
using Dravidor.ObjectSystem;

namespace ZalmeZa.Parsing
{
	[PropertyName("Search", Description = "_Edit/Search")]
	public interface ISearchCommandTarget : ISystematicCommandTarget
	{
		[ConstValue("Find...", false)]
		[StateValue("Replace...", true)]
		void Find(IMessageSender context, bool replaceMode);

		[ConstValue("Next Match", false)]
		[StateValue("Previous Match", true)]
		void GoToNextMatch(IMessageSender context, bool goesBackwards);
	}
}
