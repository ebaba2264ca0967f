/*
 * A ListBox that displays a flattened tree. ItemsSource and SelectedItem are bound to the Tree's
 * LinearNodeCollection and SelectedNode through self-relative bindings, so assigning Tree is all a
 * caller needs to do. On top of this it adds Space to toggle checks on the selection, optional
 * drag starts, and double-click or Left/Right to expand and collapse. Scrolling and focus changes
 * that depend on regenerated item containers are queued on the dispatcher rather than run at once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using MeldeTia;
using MeldeTia.Tools;
using MeldeTia.Trees;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	[ContentProperty("NodeTemplate")]
	public class TreeListBox : ListBox
	{
		public static readonly TypedDependencyProperty<ILinearTree> TreeProperty = PropertyRegistrar<ILinearTree>.Register2<TreeListBox>(nameof(Tree), null, RenderOptions2.None);

		DragStartDetector _DragController;
		DataTemplate _NodeTemplate;

		public TreeListBox()
		{
			this.SetBinding(ItemsSourceProperty, new Binding("Tree.LinearNodeCollection") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			this.SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			VirtualizingStackPanel.SetIsVirtualizing(this, true);
			ElementHelper.AddPreviewKeyDown(this, DoPreviewKeyDown);
		}

		/// <summary>
		/// Enabled state is tracked by whether a DragStartDetector exists. Disabling disposes it;
		/// enabling creates one and forwards its requests as LocateDraggedItem.
		/// </summary>
		public bool AllowDraggingItems
		{
			get { return _DragController != null; }
			set
			{
				if (value == AllowDraggingItems)
					return;
				ActionDisposable.Dispose(ref _DragController);
				if (value)
				{
					_DragController = new DragStartDetector(this);
					_DragController.DragRequested += _DragController_LocateDraggedItem;
				}
			}
		}

		public event EventHandler<ItemsToggleEventArgs> ToggleItemsChecked;

		private void _DragController_LocateDraggedItem(object sender, DragRequestEventArgs e)
		{
			LocateDraggedItem?.Invoke(this, e);
		}

		public event EventHandler<DragRequestEventArgs> LocateDraggedItem;

		/// <summary>
		/// Space sends the selected INamedNode items to ToggleItemsChecked, but only when someone
		/// is subscribed. Inside a TextBox the key is left alone so it types a space. Marking it
		/// handled keeps it from reaching the list's own key handling.
		/// </summary>
		void DoPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (ToggleItemsChecked != null && SelectedItems != null && e.Key == Key.Space)
			{
				if (e.OriginalSource is TextBox)
					return;	//The user is editing the text of the item
				var items = SelectedItems.OfType<INamedNode>().ToArray();
				ToggleItemsChecked(this, new ItemsToggleEventArgs(items));
				e.Handled = true;
			}
		}

		public DataTemplate NodeTemplate
		{
			get { return _NodeTemplate; }
			set
			{
				_NodeTemplate = value;

				// Wraps the node template in the expander grid, so every row gets an expander
				// column.
				ItemTemplate = new DataTemplate() { VisualTree = TreeGridColumn.CreatePrimaryColumnGridTemplate(value) };
			}
		}

		public ILinearTree Tree
		{
			get { return TreeProperty.GetValue(this); }
			set { TreeProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Scrolling is deferred because the container for a newly selected node may not exist yet.
		/// </summary>
		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			if (e.AddedItems.Count > 0)
			{
				InvokeWhenContainersUpdated(() =>
				{
					this.ScrollIntoView(e.AddedItems[0]);
				});
			}
		}

		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			base.OnMouseDoubleClick(e);

			if (!e.Handled)
			{
				// Finds the node under the pointer through the DataContext of the clicked element.
				// Only nodes with children toggle.
				var node = (e.OriginalSource as FrameworkElement)?.DataContext as INamedNode;
				if (node != null)
				{
					if (node.HasChildren)
						node.SetIsExpandedFromGUIThread(!node.IsExpanded, ExpandReason.Automatic);
				}
			}
		}

		/// <summary>
		/// After an expand or collapse, moves keyboard focus to the container of the selected node,
		/// if that container has been generated.
		/// </summary>
		void FixKeyboardFocus()
		{
			if (SelectedItem is INamedNode node)
			{
				if (ItemContainerGenerator.ContainerFromItem(node) is IInputElement elt)
				{
					Keyboard.Focus(elt);
				}
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			if (SelectedItem is INamedNode node)
			{
				// Right expands and Left collapses a node with children. Focus is restored after
				// the containers update.
				if (node.HasChildren && (e.Key == Key.Right || e.Key == Key.Left))
				{
					node.SetIsExpandedFromGUIThread(e.Key == Key.Right, ExpandReason.Automatic);
					InvokeWhenContainersUpdated(FixKeyboardFocus);
				}
			}
		}

		/// <summary>
		/// Queues the action at Input priority, after pending layout work. Any exception it throws
		/// is swallowed.
		/// </summary>
		void InvokeWhenContainersUpdated(Action action)
		{
			Action cb = () =>
			{
				try { action(); }
				catch { }
			};

			Dispatcher.BeginInvoke(cb, System.Windows.Threading.DispatcherPriority.Input);
		}

		//http://msdn.microsoft.com/en-us/library/ms752097(VS.85).aspx
		public object ItemFromPosition(Point p)
		{
			 // Takes the DataContext of the first FrameworkElement that GetVisualAncestors yields
			 // for the hit visual, or null if there is none.
			 var ht = VisualTreeHelper.HitTest(this, p);

			foreach (DependencyObject item in TreeHelpers.GetVisualAncestors(ht.VisualHit))
			{
				if (item is FrameworkElement fe)
					return fe.DataContext;
			}

			return null;
		}
	}
}
