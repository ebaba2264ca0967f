/*
 * Gives a WPF control an owned list of Visual children, and its ChildCollection keeps that list in
 * step with the control's visual tree. Adds go into the list and then through DoAddChild into both
 * the visual and logical trees, while removals detach children from the visual tree.
 * GetVisualChild, VisualChildrenCount and LogicalChildren all read that list. The base
 * AddVisualChild and AddLogicalChild are hidden behind compile errors so that callers go through
 * the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PortableSimpleControlWithChildren : PortableSimpleControl
	{
		public class ChildCollection : IEnumerable<System.Windows.Media.Visual>
		{
			private readonly PortableSimpleControlWithChildren _Control;
			private List<System.Windows.Media.Visual> _VisualChildren = new List<System.Windows.Media.Visual>();
			public ChildCollection(PortableSimpleControlWithChildren control)
			{
				_Control = control;
			}
			public int Count => _VisualChildren.Count;
			public System.Windows.Media.Visual this[int index] => _VisualChildren[index];

			public IEnumerator<System.Windows.Media.Visual> GetEnumerator()
			{
				return _VisualChildren.GetEnumerator();
			}

			public void Clear()
			{
				// Detaches every child before the list is emptied.
				foreach (var ch in _VisualChildren)
					_Control.RemoveVisualChild(ch);
				_VisualChildren.Clear();
			}
			public void Remove(System.Windows.Media.Visual visual)
			{
				_VisualChildren.Remove(visual);
				_Control.RemoveVisualChild(visual);
			}
			public void RemoveAll<T>(HashSet<T> children) where T : System.Windows.Media.Visual
			{
				// Drops list entries that are in the set, then detaches each member of the set.
				_VisualChildren.RemoveAll(x => x is T y && children.Contains(y));
				foreach (var item in children)
					_Control.RemoveVisualChild(item);
			}
			public void AddRange(IEnumerable<System.Windows.Media.Visual> visuals)
			{
				// The sequence is materialized once, so a lazy sequence is enumerated only a
				// single time for both steps.
				var list = visuals.ToList();
				_VisualChildren.AddRange(list);
				foreach (var v in list)
					_Control.DoAddChild(v);
			}
			public void Add(System.Windows.Media.Visual visual)
			{
				_VisualChildren.Add(visual);
				_Control.DoAddChild(visual);
			}
			public void Insert(int i, System.Windows.Media.Visual visual)
			{
				// The index sets drawing order: GetVisualChild reads the list, and later children
				// draw on top.
				_VisualChildren.Insert(i, visual);
				_Control.DoAddChild(visual);
			}
			public void RemoveRange(int index, int count)
			{
				// Children are detached before the list shrinks, while index + i still finds them.
				for (int i = 0; i < count; i++)
					_Control.RemoveVisualChild(_VisualChildren[index + i]);
				_VisualChildren.RemoveRange(index, count);
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		}
		protected ChildCollection Children { get; }
		public bool UpdateLogicalChildren { get; protected set; } = true;

		public PortableSimpleControlWithChildren()
		{
			Children = new ChildCollection(this);
		}

		private void DoAddChild(System.Windows.Media.Visual visual)
		{
			base.AddVisualChild(visual);
			base.AddLogicalChild(visual);
		}

		protected override System.Collections.IEnumerator LogicalChildren => Children.GetEnumerator();

		protected sealed override System.Windows.Media.Visual GetVisualChild(int index) => Children[index];

		protected sealed override int VisualChildrenCount => Children.Count;

		/// <summary>
		/// Takes all the space offered. An infinite side, as inside a StackPanel or ScrollViewer,
		/// measures as 0.
		/// </summary>
		protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint) => new System.Windows.Size(
			double.IsInfinity(constraint.Width) ? 0 : constraint.Width,
			double.IsInfinity(constraint.Height) ? 0 : constraint.Height);
		/// <summary>
		/// Obsolete with error set to true turns any call into a compile error.
		/// </summary>
		[Obsolete("Use VisualChildren.Add() instead", true)]
		protected new void AddVisualChild(System.Windows.Media.Visual v) => base.AddVisualChild(v);

		[Obsolete("Use VisualChildren.Add() instead", true)]
		protected new void AddLogicalChild(object v) => base.AddLogicalChild(v);
	}

	
}
