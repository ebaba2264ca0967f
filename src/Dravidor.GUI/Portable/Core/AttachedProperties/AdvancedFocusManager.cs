/*
 * Attaches two focus behaviors to elements through attached properties, and each behavior stores a
 * disposable helper in the shared FocusingContext property. AutoFocusMode installs a helper that
 * focuses its element when the element loads or becomes visible. AdvancedFocusRole marks elements
 * as focus targets or initiators. Each visible target walks up the visual tree and registers with
 * the nearest initiator ancestor, and FocusOnPrimaryTarget later focuses one registered target.
 * Both properties write the same FocusingContext slot, so on one element whichever changed last
 * replaces the other's helper and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.AttachedProperties
{
	public partial class AdvancedFocusManager
	{
		public static readonly DependencyProperty AutoFocusModeProperty = DependencyProperty.RegisterAttached("AutoFocusMode", typeof(AutoFocusMode), typeof(AdvancedFocusManager), new PropertyMetadata(AutoFocusMode.None, OnFocusOnLoadChanged));
		public static AutoFocusMode GetAutoFocusMode(DependencyObject source)
		{
			return (AutoFocusMode)source.GetValue(AutoFocusModeProperty);
		}

		public static void SetAutoFocusMode(DependencyObject source, AutoFocusMode value)
		{
			source.SetValue(AutoFocusModeProperty, value);
		}

		/// <summary>
		/// Holds Loaded and IsVisibleChanged subscriptions on its element until Dispose removes
		/// them.
		/// </summary>
		private class FocuserImpl : IFocusingContext, IDisposable
		{
			private FrameworkElement _Element;
			private AutoFocusMode _Mode;

			public FocuserImpl(FrameworkElement element, AutoFocusMode mode)
			{
				_Mode = mode;
				_Element = element;
				_Element.Loaded += _Element_Loaded;
				_Element.IsVisibleChanged += _Element_IsVisibleChanged;
			}

			private void _Element_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				if (_Element.IsLoaded && _Element.IsVisible)
				{
					// Focusing is deferred to ContextIdle so that it happens after pending layout
					// and rendering. DoFocusDelayed rechecks IsLoaded and IsVisible because either
					// can change before the callback runs.
					_Element.Dispatcher.BeginInvoke(new Action(DoFocusDelayed), DispatcherPriority.ContextIdle);
				}
			}

			private void DoFocus()
			{
				var iFocusable = _Element as IElementWithFocusHook;
				if (iFocusable != null)
				{
					iFocusable.FocusProgrammatically();
				}
				else
					_Element.Focus();
				// Select-all runs after either focus path, but only when the element is a TextBox.
				if (_Mode == AutoFocusMode.FocusAndSelectAllOnLoad)
				{
					if (_Element is TextBox txt)
						txt.SelectAll();
				}
			}
			private void DoFocusDelayed()
			{
				try
				{
					// Any exception thrown while focusing here is swallowed.
					if (_Element.IsLoaded && _Element.IsVisible)
						DoFocus();
				}
				catch (Exception)
				{
				}
			}
			private void _Element_Loaded(object sender, RoutedEventArgs e)
			{
				// If the element loads while hidden, the visibility handler focuses it later
				// instead.
				if (_Element.IsLoaded && _Element.IsVisible)
					DoFocus();
			}

			public void Dispose()
			{
				_Element.Loaded -= _Element_Loaded;
				_Element.IsVisibleChanged -= _Element_IsVisibleChanged;
			}
		}
		public static readonly DependencyProperty FocusingContextProperty = DependencyProperty.RegisterAttached("FocusingContext", typeof(IFocusingContext), typeof(AdvancedFocusManager), new PropertyMetadata(null));
		public static readonly DependencyProperty AdvancedFocusRoleProperty = DependencyProperty.RegisterAttached("AdvancedFocusRole", typeof(AdvancedFocusRole), typeof(AdvancedFocusManager), new PropertyMetadata(AdvancedFocusRole.None, OnAdvancedFocusRoleChanged));

		private class FocusReceiverContext :IFocusingContext, IDisposable
		{
			private readonly FrameworkElement _Element;
			private readonly AdvancedFocusRole _Role;
			private FocusInitiatorContext _Initiator;
			public FocusReceiverContext(FrameworkElement element, AdvancedFocusRole role)
			{
				_Role = role;
				_Element = element;
				_Element.IsVisibleChanged += _Element_IsVisibleChanged;
				// IsVisibleChanged does not fire for the current state, so an element that is
				// already visible registers now. The handler ignores its arguments.
				if(_Element.IsVisible)
					_Element_IsVisibleChanged(_Element, new DependencyPropertyChangedEventArgs());
			}

			/// <summary>
			/// Unlike FocuserImpl, select-all happens only on the plain Focus path and not after a
			/// focus hook.
			/// </summary>
			public void Focus()
			{
				var iFocusable = _Element as IElementWithFocusHook;
				if (iFocusable != null)
					iFocusable.FocusProgrammatically();
				else
				{
					_Element.Focus();
					if (_Element is TextBox txt && _Role == AdvancedFocusRole.FocusTargetWithSelectAll)
						txt.SelectAll();
				}
			}

			public bool IsVisible => _Element.IsVisible;

			private void _Element_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				// Every visibility change first detaches the target from its old initiator, so
				// hidden targets never sit in any initiator's set. Registration is recomputed only
				// here.
				_Initiator?.RemoveReceiver(this);
				_Initiator = null;
				if (_Element.IsVisible)
				{
					try
					{
						DependencyObject parent = VisualTreeHelper.GetParent(_Element);
						while (parent != null)
						{
							var role = GetAdvancedFocusRole(parent);
							// A nearer target ends the walk, so an outer initiator does not claim
							// targets nested inside another target. Example: a TextBox (target)
							// inside a Border (None) inside a Grid (initiator) registers with the
							// Grid.
							if (role == AdvancedFocusRole.FocusTarget || role == AdvancedFocusRole.FocusTargetWithSelectAll)
								break;
							else if (role == AdvancedFocusRole.FocusInitiator)
							{
								// The cast gives null when the ancestor's FocusingContext holds
								// another kind of helper, and then nothing is registered.
								_Initiator = parent.GetValue(FocusingContextProperty) as FocusInitiatorContext;
								_Initiator?.AddReceiver(this);
								break;
							}
							parent = VisualTreeHelper.GetParent(parent);
						}
					}
					catch (Exception)
					{
					}
				}
			}

			public void Dispose()
			{
				_Element.IsVisibleChanged -= _Element_IsVisibleChanged;
				_Initiator?.RemoveReceiver(this);
				_Initiator = null;
			}

			/// <summary>
			/// Compares the wrapped elements, not the context instances.
			/// </summary>
			public bool IsSameElement(FocusReceiverContext element) => _Element == element?._Element;
		}
		private class FocusInitiatorContext : IFocusingContext, IDisposable
		{
			/// <summary>
			/// Which receiver FocusOnPrimaryTarget picks follows HashSet enumeration order, not
			/// registration order. With an empty set it does nothing.
			/// </summary>
			HashSet<FocusReceiverContext> _ActiveReceivers = new HashSet<FocusReceiverContext>();

			public void Dispose()
			{
			}
			internal void AddReceiver(FocusReceiverContext context)
			{
				_ActiveReceivers.Add(context);
			}
			internal void RemoveReceiver(FocusReceiverContext context)
			{
				_ActiveReceivers.Remove(context);
			}
			public void FocusOnPrimaryTarget() => _ActiveReceivers.FirstOrDefault()?.Focus();
		}
		private static void OnFocusOnLoadChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs ea)
		{
			// Targets that are not FrameworkElements are ignored. The old helper is disposed first
			// so its event handlers are unhooked before None clears the slot or a new FocuserImpl
			// takes it.
			if (ea.NewValue is AutoFocusMode mode && depObj is FrameworkElement element)
			{
				(depObj.GetValue(FocusingContextProperty) as IDisposable)?.Dispose();
				if (mode == AutoFocusMode.None)
					depObj.SetValue(FocusingContextProperty, null);
				else
					depObj.SetValue(FocusingContextProperty, new FocuserImpl(element, mode));
			}
		}

		public static AdvancedFocusRole GetAdvancedFocusRole(DependencyObject source)
		{
			return (AdvancedFocusRole)source.GetValue(AdvancedFocusRoleProperty);
		}

		public static void SetAdvancedFocusRole(DependencyObject source, AdvancedFocusRole value)
		{
			source.SetValue(AdvancedFocusRoleProperty, value);
		}

		private static void OnAdvancedFocusRoleChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs ea)
		{
			// Uses the same replace-and-dispose pattern as OnFocusOnLoadChanged; None or any other
			// role clears the slot.
			if (ea.NewValue is AdvancedFocusRole role && depObj is FrameworkElement element)
			{
				(depObj.GetValue(FocusingContextProperty) as IDisposable)?.Dispose();
				if (role == AdvancedFocusRole.FocusTarget || role == AdvancedFocusRole.FocusTargetWithSelectAll)
					depObj.SetValue(FocusingContextProperty, new FocusReceiverContext(element, role));
				else if (role == AdvancedFocusRole.FocusInitiator)
					depObj.SetValue(FocusingContextProperty, new FocusInitiatorContext());
				else
					depObj.SetValue(FocusingContextProperty, null);
			}
		}
		/// <summary>
		/// Does nothing unless the node's FocusingContext is an initiator context.
		/// </summary>
		public static void FocusOnPrimaryTarget(DependencyObject node)
		{
			(node.GetValue(FocusingContextProperty) as FocusInitiatorContext)?.FocusOnPrimaryTarget();
			return;
		}
	}
}
