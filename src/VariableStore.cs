using System;
using System.Collections.Generic;

/// <summary>
/// Environment variables with the values a command will see: CommandSuggestionProvider starts from the process
/// environment and applies an environment set's NAME=value changes, expanding references to earlier values
/// (%NAME% on Windows, ${NAME} elsewhere).
/// </summary>
public class VariableStore
{
	readonly Dictionary<string, string> _Values;

	public VariableStore(StringComparer comparer)
	{
		_Values = new Dictionary<string, string>(comparer);
	}

	public void Set(string name, string value, Substitution.Delimiters? syntax)
	{
		if (string.IsNullOrEmpty(name))
			return;
		if (syntax.HasValue && value != null)
			value = Substitution.Substitute(value, syntax.Value, n => Get(n) ?? "");
		if (value == null)
			_Values.Remove(name);
		else
			_Values[name] = value;
	}

	public string Get(string name)
	{
		return _Values.TryGetValue(name, out var value) ? value : null;
	}
}
