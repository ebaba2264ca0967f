/*
 * Declares attributes that mark commands and carry their metadata for menus, toolbars, context
 * menus, property names and type references. VisibleCommandAttribute holds the display settings,
 * and ContextMenuAttribute and the value attributes derive from it. PropertyNameAttribute and
 * TypeReferenceAttribute share a base that only subclasses can construct.
 */
using System;
using Dravidor.ObjectSystem;

namespace Dravidor.ObjectSystem
{
	public class VisibleCommandAttribute : Attribute
	{
		public readonly string MenuItemName;
		public string ToolbarItemPath;
		public string CommandStatusPropertyName;
		public bool HideFromMenu;
		public bool ConsumesShift;
		public bool UseOriginalMethodName;
		public string ContextMenuPath;
		public object ReverseLookupTag;

		public VisibleCommandAttribute(string menuItemName = null)
		{
			MenuItemName = menuItemName;
		}

		/// <summary>
		/// Resolves the context menu entry. It is null when no path is set, and the path itself
		/// when the path names an item. When the path ends in "/", MenuItemName is appended, so
		/// "Edit/" with item "Copy" gives "Edit/Copy".
		/// </summary>
		public string EffectiveContextMenuPath
		{
			get
			{
				if (ContextMenuPath == null)
					return null;
				if (!ContextMenuPath.EndsWith("/"))
					return ContextMenuPath;
				return ContextMenuPath + MenuItemName;
			}
		}
	}
}

public class CommandAttributeBase : Attribute
{
	protected CommandAttributeBase()
	{
	}
}

public class PropertyNameAttribute : CommandAttributeBase
{
	private readonly string _name;

	public PropertyNameAttribute(string name)
	{
		_name = name;
	}

	public string Name => _name;

	public string Description { get; set; }
}

public class TypeReferenceAttribute : CommandAttributeBase
{
	private readonly string _name;
	public readonly Type TargetType;

	public TypeReferenceAttribute(Type targetType, string name = null)
	{
		_name = name;
		TargetType = targetType;
	}

	public string Name => _name;
}

public class ContextMenuAttribute : VisibleCommandAttribute
{
	/// <summary>
	/// No MenuItemName is set, so the item name is folded into ContextMenuPath here; "Tools" and
	/// "Run" give "Tools/Run".
	/// </summary>
	public ContextMenuAttribute(string menuPath, string itemName) : base(null)
	{
		ContextMenuPath = menuPath + "/" + itemName;
	}
}

public class ValueAttributeBase : VisibleCommandAttribute
{
	/// <summary>
	/// Holds the boxed int or bool passed by the ConstValue or StateValue constructors, which
	/// accept only those two types.
	/// </summary>
	public readonly object Value;

	protected ValueAttributeBase(string menuItemName, object value) : base(menuItemName)
	{
		Value = value;
	}
}

public class ConstValueAttribute : ValueAttributeBase
{
	public ConstValueAttribute(string menuItemName, int value) : base(menuItemName, value)
	{
	}

	public ConstValueAttribute(string menuItemName, bool value) : base(menuItemName, value)
	{
	}
}

public class StateValueAttribute : ValueAttributeBase
{
	public StateValueAttribute(string menuItemName, int value) : base(menuItemName, value)
	{
	}

	public StateValueAttribute(string menuItemName, bool value) : base(menuItemName, value)
	{
	}
}

public class ReservedAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class)]
[NotPersisted]
public class ClassCommandAttribute : NamedAttribute
{
	public ClassCommandAttribute(string name) : base(name)
	{
	}
}

public class BitFlagsAttribute : FlagsAttribute
{
}

public class ToggleAttribute : Attribute
{
	public bool Enabled { get; set; } = true;
}

public class SimpleMarkerAttribute : Attribute
{
}
