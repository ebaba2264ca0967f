namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	/// <summary>
	/// The entry of an <see cref="AdvancedEditableComboBox"/> list that stands for a new item: while it is selected, the
	/// combo box shows it through its EditorTemplate, and on commit inserts what <see cref="GetValue"/> makes into the list.
	/// </summary>
	public abstract class NewItemCreator : NotifyingModel
	{
		/// <summary>Makes the new item from what was entered, or returns null if nothing valid was entered.</summary>
		public abstract object GetValue();
	}
}
