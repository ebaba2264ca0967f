/*
 * Code-behind for an editable tree. It handles keys for inline rename boxes and for the list,
 * confirms deletes, and moves nodes by drag-and-drop. Return, Escape, lost focus and F2 all call
 * the node's HandleRenameAction, each with a particular SearchScope. Exceptions from the key and
 * focus handlers go to AppHost.Report instead of propagating.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MeldeTia;
using MeldeTia.Trees.Presentable;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	    /// <summary>
	    /// Interaction logic for EditableTreePresenter.xaml
	    /// </summary>
	 public partial class EditableTreePresenter : UserControl
	    {
		        public static readonly TypedDependencyProperty<ILinearTree> TreeProperty = PropertyRegistrar<ILinearTree>.Register2<EditableTreePresenter>(nameof(Tree), null, RenderOptions2.None);
		        public EditableTreePresenter()
		        {
			            InitializeComponent();
		        }
		        public ILinearTree Tree
			        {
			            get { return TreeProperty.GetValue(this); }
			            set { TreeProperty.SetValue(this, value); }
		}
		        /// <summary>
		        /// Acts only when the TextBox's DataContext is an editable node. Return passes
		        /// SearchScope.Selection and Escape passes SearchScope.Project; other keys are
		        /// ignored.
		        /// </summary>
		        private void TextBox_KeyDown(object sender, KeyEventArgs e)
			        {
			            try
				                {
				                    if (sender is TextBox tb && tb.DataContext is IEditableTreeNode node)
				                        switch (e.Key)
				                        {
				                            case Key.Return:
					                                node.HandleRenameAction(SearchScope.Selection);
					                                break;
				                            case Key.Escape:
					                                node.HandleRenameAction(SearchScope.Project);
					                                break;
				                        }
				}
				catch (Exception ex)
				{
					AppHost.Report(this, ex);
				}
		}
		        /// <summary>
		        /// Acts on whatever Tree.Flatten() returns, provided it is an editable node. Delete
		        /// asks for confirmation naming the node before deleting it, and F2 calls
		        /// HandleRenameAction with SearchScope.All.
		        /// </summary>
		        private void TreeListBox_KeyDown(object sender, KeyEventArgs e)
			        {
			            try
				                {
				                    if (Tree.Flatten() is IEditableTreeNode node)
				                        switch (e.Key)
				                        {
				                            case Key.Delete:
					                                if (AppHost.FindHost(this, false).Messages.Ask("Are you sure you want to delete '" + node.Name + "'?", CommonMessageBoxImageType.Question))
					                                    node.Delete();
					                                break;
				                            case Key.F2:
					                                node.HandleRenameAction(SearchScope.All);
					                                break;
				                        }
				                }
				catch (Exception ex)
				{
					AppHost.Report(this, ex);
				}
		}

		/// <summary>
		/// Offers only editable nodes as drag data, always as a Move.
		/// </summary>
		private void TreeListBox_LocateDraggedItem(object sender, DragRequestEventArgs e)
		{
			if (e.Source is IEditableTreeNode node)
				e.SetData(node, DragDropEffects.Move);
		}

		/// <summary>
		/// Shows the Move cursor only when the dragged data holds an editable node; anything else
		/// gets None.
		/// </summary>
		private void TreeListBox_DragEnter(object sender, DragEventArgs e)
		{
			if (DragDropHelper.GetDataOfType<IEditableTreeNode>(e) != null)
				DragDropHelper.SetEffects(e, DragDropEffects.Move);
			else
				DragDropHelper.SetEffects(e, DragDropEffects.None);
		}

		private void TreeListBox_Drop(object sender, DragEventArgs e)
		{
			if (sender is TreeListBox tl)
			{
				var sourceNode = DragDropHelper.GetDataOfType<IEditableTreeNode>(e);
				if (sourceNode != null)
				{
					// Resolves the node under the drop point; this is null when that item is not
					// an editable node, and Attach then receives null.
					var targetNode = tl.ItemFromPosition(e.GetPosition(tl)) as IEditableTreeNode;
					sourceNode.Attach(targetNode);
				}
			}
		}

		/// <summary>
		/// Losing focus calls HandleRenameAction with the same SearchScope.Selection as Return.
		/// </summary>
		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is TextBox tb && tb.DataContext is IEditableTreeNode node)
					node.HandleRenameAction(SearchScope.Selection);
			}
			catch (Exception ex)
			{
				AppHost.Report(this, ex);
			}
		}
	}
	}
