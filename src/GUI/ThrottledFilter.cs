using System;

// The rule half of ThrottledFilter<T1> (the other half is in RemoteFilterControl.cs): the per-node rules it
// hands to TreeItemView.ApplyRules, and the predicate selecting the nodes whose parents HideMatching expands.
// Nodes that are not T1 (group nodes) are decided by their children.
public partial class ThrottledFilter<T1>
{
	LogLevel2 EvaluateNode(TreeNode node)
	{
		var matcher = Matcher;
		if (matcher == null || matchFunc == null)
			return LogLevel2.None;
		return EvaluateItem(node, item => matchFunc(item, matcher), DefaultLevel);
	}

	LogLevel2 ModifyNode(TreeNode node) => EvaluateItem(node, keyFunc, DefaultLevel);

	LogLevel2 ReplaceNode(TreeNode node) => EvaluateItem(node, fallbackFunc, DefaultLevel);

	bool ShouldHideNode(TreeNode node)
	{
		var matcher = Matcher;
		return matcher != null && matchFunc != null && node is T1 item && IsOwnMatch(matchFunc(item, matcher));
	}

	/// <summary>Applies <paramref name="rule"/> to a node of type T1; other nodes (and all nodes without a rule) get <paramref name="otherNodes"/>.</summary>
	public static LogLevel2 EvaluateItem(TreeNode node, Func<T1, LogLevel2> rule, LogLevel2 otherNodes)
	{
		if (rule == null)
			return LogLevel2.None;
		if (node is T1 item)
			return rule(item);
		return otherNodes;
	}

	/// <summary>True for the levels that show the node itself (None: with its subtree, High: alone, Critical: with its matching children).</summary>
	public static bool IsOwnMatch(LogLevel2 level) => level == LogLevel2.None || level == LogLevel2.High || level == LogLevel2.Critical;
}
