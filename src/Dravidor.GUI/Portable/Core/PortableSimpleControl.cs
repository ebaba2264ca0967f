using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.Abstractions
{
	//A light FrameworkElement that draws itself (OnRender) with the text font of its parent and reports property changes as DependencyChangedArgs
	public class PortableSimpleControl : FrameworkElement
	{
		public static readonly DependencyProperty FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(typeof(PortableSimpleControl));
		public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(PortableSimpleControl));
		public static readonly DependencyProperty FontStyleProperty = TextElement.FontStyleProperty.AddOwner(typeof(PortableSimpleControl));
		public static readonly DependencyProperty FontWeightProperty = TextElement.FontWeightProperty.AddOwner(typeof(PortableSimpleControl));
		public static readonly DependencyProperty FontStretchProperty = TextElement.FontStretchProperty.AddOwner(typeof(PortableSimpleControl));

		public FontFamily FontFamily
		{
			get => (FontFamily)GetValue(FontFamilyProperty);
			set => SetValue(FontFamilyProperty, value);
		}

		public double FontSize
		{
			get => (double)GetValue(FontSizeProperty);
			set => SetValue(FontSizeProperty, value);
		}

		public FontStyle FontStyle
		{
			get => (FontStyle)GetValue(FontStyleProperty);
			set => SetValue(FontStyleProperty, value);
		}

		public FontWeight FontWeight
		{
			get => (FontWeight)GetValue(FontWeightProperty);
			set => SetValue(FontWeightProperty, value);
		}

		public FontStretch FontStretch
		{
			get => (FontStretch)GetValue(FontStretchProperty);
			set => SetValue(FontStretchProperty, value);
		}

		//The area the control draws into, in its own coordinates
		public Rect Bounds => new Rect(RenderSize);

		public DispatcherTimer CreateDisabledTimer(int intervalMs, EventHandler handler)
		{
			var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = TimeSpan.FromMilliseconds(intervalMs), IsEnabled = false };
			timer.Tick += handler;
			return timer;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			OnPropertyChanged(new DependencyChangedArgs(e));
		}

		protected virtual void OnPropertyChanged(DependencyChangedArgs e)
		{
		}

		//Calls the handler now and whenever the element is shown or hidden
		public static void MonitorVisibility(FrameworkElement element, Action<bool> handler)
		{
			element.IsVisibleChanged += (s, e) => handler((bool)e.NewValue);
			handler(element.IsVisible);
		}

		//The element and its parents up to the root (visual parents, logical ones where there is no visual parent)
		public static IEnumerable<DependencyObject> WalkParentChain(FrameworkElement element, bool skipSelf)
		{
			DependencyObject obj = element;
			if (obj != null && skipSelf)
				obj = GetParent(obj);
			while (obj != null)
			{
				yield return obj;
				obj = GetParent(obj);
			}
		}

		static DependencyObject GetParent(DependencyObject obj)
		{
			if (obj is Visual || obj is System.Windows.Media.Media3D.Visual3D)
				return VisualTreeHelper.GetParent(obj) ?? LogicalTreeHelper.GetParent(obj);
			return LogicalTreeHelper.GetParent(obj);
		}
	}
}
