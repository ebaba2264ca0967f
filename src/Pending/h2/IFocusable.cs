// Pending (by H2): the members of H1's IFocusable that TextFilter2 (src/Controls/ComboBoxes/AdvancedComboboxes.cs) uses.
// Focus = "item matches the filter", Blur = clear, HasFocus = "filter is empty", FocusChanged = filter changed.
public interface IFocusable
{
    bool Focus(object target);
    void Blur();
    bool HasFocus { get; }
    event System.EventHandler FocusChanged;
}
