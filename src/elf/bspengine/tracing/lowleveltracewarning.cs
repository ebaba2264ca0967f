/*
 * Holds a trace warning message and help link; ToString returns the message.
 */
namespace BSPEngine.Tracing
{
	public class LowLevelTraceWarning
	{
		public string Message;

		public string HelpURL;

		public override string ToString()
		{
			return Message;
		}
	}
}
