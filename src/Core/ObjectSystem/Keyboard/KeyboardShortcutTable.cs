using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dravidor.ObjectSystem
{
	/// <summary>
	/// The keyboard shortcuts of a node (IDocumentRegistry.KeyboardShortcuts): the command targets registered on it and
	/// the key chords bound to their commands. A command is named "&lt;set&gt;.&lt;item&gt;": the set is the [PropertyName] of the
	/// target class or of the command-set interface declaring the method, the item is the [VisibleCommand] menu item
	/// name (or the method name). [ConstValue]/[StateValue] items pass their value after the IMessageSender.
	/// </summary>
	public class KeyboardShortcutTable
	{
		readonly Dictionary<string, (ISystematicCommandTarget Target, MethodInfo Method, object[] Extra)> _Commands = new Dictionary<string, (ISystematicCommandTarget, MethodInfo, object[])>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<KeyChord, string> _Bindings = new Dictionary<KeyChord, string>();

		public IEnumerable<string> Commands => _Commands.Keys;

		public void RegisterCommandTarget(INode2 node, ISystematicCommandTarget target, DispatchMode mode)
		{
			var type = target.GetType();
			var maps = type.GetInterfaces().Where(i => typeof(ISystematicCommandTarget).IsAssignableFrom(i)).Select(i => type.GetInterfaceMap(i)).ToArray();
			foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
			{
				string set = type.GetCustomAttribute<PropertyNameAttribute>()?.Name;
				var attributes = method.GetCustomAttributes<VisibleCommandAttribute>().ToList();
				foreach (var map in maps)
				{
					int i = Array.IndexOf(map.TargetMethods, method);
					if (i >= 0 && map.InterfaceType.GetCustomAttribute<PropertyNameAttribute>() is PropertyNameAttribute name)
					{
						set = name.Name;
						attributes.AddRange(map.InterfaceMethods[i].GetCustomAttributes<VisibleCommandAttribute>());
					}
				}
				if (set == null)
					continue;
				foreach (var attr in attributes)
					_Commands[set + "." + (attr.MenuItemName ?? method.Name)] = (target, method, attr is ValueAttributeBase v ? new[] { v.Value } : new object[0]);
			}
		}

		public void Bind(KeyChord chord, string command) => _Bindings[chord] = command;

		// Runs the command bound to the chord; false if none is bound or its target is not registered.
		public bool Invoke(KeyChord chord)
		{
			return _Bindings.TryGetValue(chord, out var name) && Invoke(name, null, null);
		}

		// Runs the named command with the sender and the message's arguments; false if no target registered it.
		public bool Invoke(string name, IMessageSender sender, object[] args)
		{
			if (!_Commands.TryGetValue(name, out var command))
				return false;
			command.Method.Invoke(command.Target, new object[] { sender }.Concat(command.Extra).Concat(args ?? new object[0]).ToArray());
			return true;
		}

		// The shortcuts of a visible view: it passes its keys to Match until it is hidden (Dispose).
		public IKeyboardShortcutSink BeginKeyboardShortcutSession(object view) => new Session(this);

		class Session : IKeyboardShortcutSink
		{
			KeyboardShortcutTable _Table;
			public Session(KeyboardShortcutTable table) { _Table = table; }
			public bool Match(KeyChord chord) => _Table?.Invoke(chord) ?? false;
			public void Dispose() => _Table = null;
		}
	}

	public interface IKeyboardShortcutSink : IDisposable
	{
		bool Match(KeyChord chord);
	}
}
