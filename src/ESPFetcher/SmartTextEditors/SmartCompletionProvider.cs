/*
 * Plain data for one completion entry: the text shown in the list, a separate raw value string and
 * an untyped icon.
 */
namespace Dravidor.GUI.WPF.SmartTextEditors
{
	public class BasicCompletionSuggestion
	{
		string _DisplayText;
		string _RawValue;
		object _Icon;

		public string DisplayText { get => _DisplayText; set => _DisplayText = value; }
		public string RawValue { get => _RawValue; set => _RawValue = value; }
		public object Icon { get => _Icon; set => _Icon = value; }
	}
}
