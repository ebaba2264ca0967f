/// <summary>
/// Path segments that render as expression text: a property becomes ".name", and an index becomes
/// ["key"] with backslashes and quotes escaped, so a"b gives ["a\"b"].
/// </summary>
public abstract class PathSegment2
{
	public abstract string Expression { get; }

	public override string ToString()
	{
		return Expression;
	}

	public class PropertySegment : PathSegment2
	{
		public readonly string memberName;

		public PropertySegment(string memberName)
		{
			this.memberName = memberName;
		}

		public override string Expression => "." + memberName;
	}

	public class IndexSegment : PathSegment2
	{
		public readonly string key;

		public IndexSegment(string key)
		{
			this.key = key;
		}

		public override string Expression => "[\"" + key.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]";
	}
}
