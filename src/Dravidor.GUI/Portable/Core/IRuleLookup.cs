using Dravidor.GUI.Portable.Controls.RuleBased;

//Finds the presentation rule (icon, text, animation) of a value
public interface IRuleLookup
{
	PresentationRule LookupRule(object value);
}
