/*
 * Maps plain C# settings objects onto a path-keyed settings tree using reflection. ReflectedObject
 * wraps an instance and exposes its writable int, bool, string and enum fields, its writable int
 * and bool properties, marked nested objects and marked dictionary fields as named children.
 * ChunkHostBase registers one wrapper per type under a subtree path. SubtreeSync copies values
 * between those wrappers and a SettingsDocument, using an IValueStore to convert values to and
 * from text. ApplyTree pushes a document into every registered node and notifies each
 * registration, while CreateSnapshot builds a fresh document from current values. FileSettings2
 * binds the host to a file and saves on Clear only after an Acquire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using MeldeTia.Tools;
using MeldeTia.Settings;

public class ReflectedObject : NodeBase2
{
	public readonly object Target;
	readonly string _Key;
	/// <summary>
	/// Set only for nested non-enum struct fields; the default value has a null Owner, so edits
	/// stay in Target and are not propagated upward.
	/// </summary>
	public readonly FieldContext Origin;
	public ReflectedObject(object instance, string key = null, FieldContext origin = default(FieldContext))
	{
		Target = instance;
		_Key = key;
		Origin = origin;
	}
	public override string Name { get { return _Key ?? base.Name; } }

	/// <summary>
	/// A nested struct is held as a boxed copy, so after an edit the copy must be stored back into
	/// the owner's field and then up the chain. For example, class A with struct field B holding
	/// int X: setting X updates the boxed B, then A.B is assigned from it. The walk stops at the
	/// first wrapper without an Owner.
	/// </summary>
	private void WriteBack()
	{
		if (Origin.Owner == null)
			return;
		Origin.Field.SetValue(Origin.Owner.Target, Target);
		Origin.Owner.WriteBack();
	}


	/// <summary>
	/// Returns null for readonly or const fields and for any type other than int, bool, string or
	/// an enum, so GetChildren skips those fields.
	/// </summary>
	protected virtual INamedItem CreateFieldEntry(FieldInfo field)
	{
		if (field.IsInitOnly || field.IsLiteral)
			return null;
		var fieldType = field.FieldType;
		if (fieldType == typeof(int))
			return new FieldEntry<int>(this, field);
		if (fieldType == typeof(bool))
			return new FieldEntry<bool>(this, field);
		if (fieldType == typeof(string))
			return new FieldEntry<string>(this, field);

		if (fieldType.IsEnum)
			return new EnumFieldEntry(this, field);
		return null;
	}

	/// <summary>
	/// Only properties with a setter and of type int or bool are exposed; every other property
	/// yields null and is skipped.
	/// </summary>
	protected virtual INamedItem CreatePropertyEntry(PropertyInfo field)
	{
		if (!field.CanWrite)
			return null;
		var fieldType = field.PropertyType;
		if (fieldType == typeof(int))
			return new PropertyEntry<int>(this, field);
		if (fieldType == typeof(bool))
			return new PropertyEntry<bool>(this, field);
		return null;
	}

	/// <summary>
	/// Virtual so a derived wrapper can substitute its own child type; DictionaryNode also builds
	/// its entries through this method.
	/// </summary>
	protected virtual INodeContainer CreateChild(string key, object subChunk, FieldContext origin)
	{
		return new ReflectedObject(subChunk, key, origin);
	}

	public struct FieldContext
	{
		public readonly ReflectedObject Owner;
		public readonly FieldInfo Field;

		public FieldContext(ReflectedObject owner, FieldInfo field)
		{
			this.Owner = owner;
			this.Field = field;
		}
	}

	/// <summary>
	/// Provides settings with the storage in the given instance field
	/// </summary>
	/// <typeparam name="T"></typeparam>
	protected class FieldEntry<T> : IValueHolder2<T>, IValueEntry, INamedItem
	{
		readonly ReflectedObject _Container;
		readonly FieldInfo _Field;

		public FieldEntry(ReflectedObject container, FieldInfo field)
		{
			_Container = container;
			_Field = field;
		}

		/// <summary>
		/// The setter calls WriteBack after storing, so struct owners further up receive the
		/// change.
		/// </summary>
		public T Value { get { return (T)_Field.GetValue(_Container.Target); } set { _Field.SetValue(_Container.Target, value); _Container.WriteBack(); } }
		public string Name { get { return _Field.Name; } }
	}

	/// <summary>
	/// Provides settings with the get/set property pair
	/// </summary>
	/// <typeparam name="T"></typeparam>
	protected class PropertyEntry<T> : IValueHolder2<T>, IValueEntry, INamedItem
	{
		readonly PropertyInfo _Field;
		readonly ReflectedObject _Container;

		public PropertyEntry(ReflectedObject container, PropertyInfo field)
		{
			this._Field = field;
			this._Container = container;
		}

		public T Value
		{
			get { return (T)_Field.GetValue(_Container.Target, new object[0]); }
			set { _Field.SetValue(_Container.Target, value, new object[0]); _Container.WriteBack(); }
		}

		public string Name { get { return _Field.Name; } }
	}

	/// <summary>
	/// Exposes the value as an untyped object plus its declared Type, so the serializer can format
	/// it with ToString and parse it back with Enum.Parse.
	/// </summary>
	public class EnumFieldEntry : IScriptContext, IValueEntry, INamedItem
	{
		ReflectedObject _Container;
		FieldInfo _Field;
		public EnumFieldEntry(ReflectedObject chunk, FieldInfo field)
		{
			_Container = chunk;
			_Field = field;
		}
		public string Name { get { return _Field.Name; } }
		public Type Type { get { return _Field.FieldType; } }
		public object Value
		{
			get
			{
				return _Field.GetValue(_Container.Target);
			}
			set
			{
				_Field.SetValue(_Container.Target, value);
				_Container.WriteBack();
			}
		}
	}

	/// <summary>
	/// Provides child settings chunks stored in a dictionary field
	/// </summary>
	private class DictionaryNode<T> : IResolver2, INodeContainer, INamedItem where T : new()
	{
		readonly ReflectedObject _Container;
		Dictionary<string, T> _Value;
		readonly string _Name;

		public DictionaryNode(ReflectedObject container, string name, Dictionary<string, T> dictionary)
		{
			_Container = container;
			_Name = name;
			_Value = dictionary;
		}

		public string Name { get { return _Name; } }

		public IEnumerable<INamedItem> GetChildren()
		{
			foreach (var kv in _Value)
				yield return _Container.CreateChild(kv.Key, kv.Value, default(FieldContext));
		}

		public INamedItem Resolve(string key)
		{
			var value = _Value.GetOrInsertNew(key);
			return _Container.CreateChild(key, value, default(FieldContext));
		}
	}

	/// <summary>
	/// Public fields are listed first, then public properties. A field carrying FieldMarker yields
	/// a child only if it is a readonly class (shared reference, so no write-back is needed) or a
	/// non-enum struct (given a FieldContext so edits flow back). Any other marked field yields
	/// nothing.
	/// </summary>
	public override IEnumerable<INamedItem> GetChildren()
	{
		var type = Target.GetType();

		foreach (var f in type.GetFields())
		{
			if (f.GetCustomAttributes(typeof(FieldMarkerAttribute), true).Any())	//Nested chunk
			{
				if (f.IsInitOnly && f.FieldType.IsClass)
				{
					var cf = CreateChild(f.Name, f.GetValue(Target), default(FieldContext));
					if (cf != null)
						yield return cf;
				}
				else if (f.FieldType.IsValueType && !f.FieldType.IsEnum)	//We need a special wrapper around struct get()/set() methods to update the owner instance's field
				{
					var cf = CreateChild(f.Name, f.GetValue(Target), new FieldContext(this, f));
					if (cf != null)
						yield return cf;
				}
			}
			else if (f.GetCustomAttributes(typeof(FieldFlagAttribute), true).Any())
			{
				var dictionary = f.GetValue(Target) as IDictionary;
				if (dictionary == null)
					continue;
				// The dictionary's value type is read from the runtime generic arguments. For
				// example, Dictionary<string, Foo> gives Foo, and DictionaryNode<Foo> is then
				// constructed by reflection because T is only known at run time.
				var vt = dictionary.GetType().GetGenericArguments()[1];
				var cf = typeof(DictionaryNode<>).MakeGenericType(vt).GetConstructors()[0].Invoke(new object[] { this, f.Name, dictionary });
				yield return (INamedItem)cf;
			}
			else if (CreateFieldEntry(f) is INamedItem vs)
				yield return vs;
		}

		foreach (var p in type.GetProperties())
		{
			if (CreatePropertyEntry(p) is INamedItem vs)
				yield return vs;
		}
	}

}


/// <summary>
/// Dynamic settings group mapped to strongly-typed classes
/// </summary>
public abstract class ChunkHostBase : IPoolProvider
{
	int _Version;
	/// <summary>
	/// Holds the last applied document. RegisterNode uses it to load late registrations, and
	/// CreateSnapshot uses it to keep reference settings.
	/// </summary>
	SettingsDocument _CurrentNode;

	protected virtual void OnRead() { }
	protected virtual void OnFlush() { }

	public int Version { get { return _Version; } set { _Version = value; } }

	/// <summary>
	/// Can be called before or after ApplyTree. A node registered after a document was applied is
	/// loaded from that document straight away.
	/// </summary>
	public void RegisterNode(string subtreePath, NodeBase2 mappedSetting)
	{
		if (string.IsNullOrEmpty(subtreePath))
			throw new Exception("Subtree path should not be empty");
		_RegisteredNodes.RegisterVirtualEntry<NodeBase2>(subtreePath, mappedSetting, VirtualFolder.ConflictPolicy.Strict);
		if (_CurrentNode != null)
		{
			var sn = _CurrentNode.Root.FindItemByPath<VirtualFolder>(subtreePath, out var length);
			// The reported match length must cover the whole path, so a folder that matches only a
			// prefix of the path is not loaded into the node.
			if (sn != null && length == subtreePath.Length)
				SubtreeSync.LoadNode(_CurrentNode, mappedSetting, sn, new SettingsDocument.SettingLinkResolver(_CurrentNode), Serializer);
		}

	}


	protected virtual ReflectedObject WrapChunk<TChunk>(TChunk chunk)
	{
		var tmp = chunk;
		if (tmp == null)
			throw new ArgumentNullException("chunk");
		return new ReflectedObject(tmp, null, default(ReflectedObject.FieldContext));
	}



	/// <summary>
	/// Keeps one registration per type. If the type is already registered with the same generic
	/// type and no new instance is supplied, the existing registration is returned; otherwise it
	/// throws. A new registration with no path and no Named attribute is still returned but is
	/// never added to the tree, so it is neither loaded nor saved.
	/// </summary>
	ChunkRegistration<T> RegisterClassInternal<T>(string subtreePath, T value) where T : class, new()
	{
		RegistrationBase e;
		if (_RegisteredObjects.TryGetValue(typeof(T), out e))
		{
			if (!(e is ChunkRegistration<T>))
				throw new InvalidOperationException("Incompatible chunk registered");
			if (value != null)
				throw new Exception(string.Format("The object for {0} has already been registered", typeof(T)));
			return (ChunkRegistration<T>)e;
		}

		var obj = value ?? new T();
		var ch = WrapChunk(obj);
		if (subtreePath == null)
		{
			var ta = typeof(T).GetCustomAttributes(typeof(NamedAttribute), true).OfType<NamedAttribute>().FirstOrDefault();
			if (ta != null)
				subtreePath = ta.Label;
		}
		if (subtreePath != null)
			RegisterNode(subtreePath, ch);


		var gs = new ChunkRegistration<T>(this, ch, subtreePath);
		_RegisteredObjects[typeof(T)] = gs;
		return gs;
	}

	/// <summary>
	/// Register chunk using default settings group name based on the Named attribute of the corresponding class
	/// </summary>
	/// <typeparam name="T"></typeparam>
	[MethodTag]
	public void RegisterReflectableChunk<T>(string name, T instance) where T : class, new()
	{
		RegisterClassInternal(name, instance);
	}


	/// <summary>
	/// Get registered singleton object by type
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <returns></returns>
	public IPool<T> Rent<T>() where T : class, new()
	{
		// Passes no path and no instance, so the first call creates a new T under its Named label
		// and later calls return the same registration.
		return RegisterClassInternal<T>(null, null);
	}

	public void RegisterChunkByType(string subtreePath, Type type)
	{
		// Goes through reflection because the type is only known at run time. The null instance
		// means an existing registration of that type is returned instead of throwing.
		typeof(ChunkHostBase).GetMethod("RegisterReflectableChunk").MakeGenericMethod(type).Invoke(this, new object[] { subtreePath, null });
	}

	/// <summary>
	/// Replicate settings
	/// </summary>
	/// <returns></returns>
	public SettingsDocument CreateSnapshot()
	{
		var root = new SettingsDocument(false);
		// The current document's root is passed along so that settings stored there as references
		// are written out as references again, not as resolved values.
		SubtreeSync.SaveTree(root.Root, _RegisteredNodes, _CurrentNode?.Root, Serializer);
		return root;
	}

	/// <summary>
	/// The document is stored first so that nodes registered later load from it. After loading,
	/// Version is incremented and every registration is notified, which raises its Moved event.
	/// </summary>
	public void ApplyTree(SettingsDocument document)
	{
		_CurrentNode = document;
		SubtreeSync.LoadTree(document, _RegisteredNodes, document.Root, new SettingsDocument.SettingLinkResolver(document), Serializer);
		Version++;
		foreach (var registration in _RegisteredObjects.Values)
			registration.Notify();
	}

	public IValueStore Serializer
	{
		get { return _DefaultValueConverter; }
		protected set { _DefaultValueConverter = value; }
	}

	public static IValueStore CreateDefaultSerializer()
	{
		return new DefaultChunkSerializer();
	}

	VirtualFolder _RegisteredNodes = new VirtualFolder(null);
	Dictionary<Type, RegistrationBase> _RegisteredObjects = new Dictionary<Type, RegistrationBase>();
	IValueStore _DefaultValueConverter = new DefaultChunkSerializer();

	private abstract class RegistrationBase
	{
		public abstract void Notify();
	}

	/// <summary>
	/// Serves as the pool handle for one type. Acquire calls OnRead and returns the live instance,
	/// Release raises Moved, and Clear calls OnFlush. Index counts notifications.
	/// </summary>
	private class ChunkRegistration<T> : RegistrationBase, IPool<T>, IEnumerator2<T> where T : class, new()
	{
		readonly ChunkHostBase _Owner;
		ReflectedObject _Node;
		int _Index;
		readonly string _Key;

		public ChunkRegistration(ChunkHostBase owner, ReflectedObject node, string key)
		{
			_Owner = owner;
			_Node = node;
			_Key = key;
		}

		public override void Notify()
		{
			Index++;
			var value = _Node?.Target as T;
			if (value != null)
				Moved?.Invoke(this, new IndexedValueEventArgs<T>(value, Index));
		}

		public T Current { get { return _Node?.Target as T; } }

		public int Index
		{
			get { return _Index; }
			private set { _Index = value; }
		}

		public string Key { get { return _Key; } }

		public event EventCallback<IEnumerator2<T>, IndexedValueEventArgs<T>> Moved;

		public void SetNode(ReflectedObject node)
		{
			_Node = node;
			Notify();
		}

		public T Acquire()
		{
			_Owner.OnRead();
			return Current;
		}

		public void Release()
		{
			Notify();
		}

		public void Clear()
		{
			_Owner.OnFlush();
		}
	}

	public static class SubtreeSync
	{
		/// <summary>
		/// Entries with no matching folder in the document are skipped, leaving their objects'
		/// current values untouched.
		/// </summary>
		public static void LoadTree(SettingsDocument document, ISymbolSet nodes, VirtualFolder folder, SettingsDocument.SettingLinkResolver resolver, IValueStore serializer)
		{
			foreach (IPathHolder entry in nodes.Entries)
			{
				if (folder.GetItem(entry.Path) is VirtualFolder subfolder)
				{
					if (entry is INodeContainer node)
						LoadNode(document, node, subfolder, resolver, serializer);
					else if (entry is ISymbolSet set)
						LoadTree(document, set, subfolder, resolver, serializer);
				}
			}
		}

		/// <summary>
		/// Map nodes are driven by the stored subfolders, creating entries as needed. Other nodes
		/// are driven by their own children, and only the children found in the folder are loaded.
		/// References are resolved before conversion, and IResettable nodes are reset after
		/// loading.
		/// </summary>
		public static void LoadNode(SettingsDocument document, INodeContainer node, VirtualFolder folder, SettingsDocument.SettingLinkResolver resolver, IValueStore serializer)
		{
			if (node is IResolver2 mapNode)
			{
				foreach (IPathHolder entry in folder.Entries)
				{
					if (entry is VirtualFolder subfolder && mapNode.Resolve(entry.Path) is INodeContainer child)
						LoadNode(document, child, subfolder, resolver, serializer);
				}
			}
			else
			{
				foreach (var item in node.GetChildren())
				{
					var stored = folder.GetItem(item.Name);
					if (stored == null)
						continue;
					if (item is INodeContainer child && stored is VirtualFolder subfolder)
					{
						LoadNode(document, child, subfolder, resolver, serializer);
						continue;
					}
					if (stored is SettingsDocument.ISetting setting && item is IValueEntry)
					{
						if (setting.IsReference)
							serializer.SetValue(item, resolver.ResolveValue(setting.Value));
						else
							serializer.SetValue(item, setting.Value);
					}
				}
			}
			(node as IResettable)?.Reset();
		}

		/// <summary>
		/// Creates a folder for every registered entry, even if nothing ends up inside it. The
		/// existing tree is walked alongside so that references can be kept.
		/// </summary>
		public static void SaveTree(VirtualFolder target, ISymbolSet nodes, VirtualFolder existing, IValueStore serializer)
		{
			foreach (IPathHolder entry in nodes.Entries)
			{
				var folder = target.GetOrCreateFolder(entry.Path);
				var existingFolder = existing?.GetItem(entry.Path) as VirtualFolder;
				if (entry is INodeContainer node)
					SaveNode(folder, node, existingFolder, serializer);
				else if (entry is ISymbolSet set)
					SaveTree(folder, set, existingFolder, serializer);
			}
		}

		static void SaveNode(VirtualFolder target, INodeContainer node, VirtualFolder existing, IValueStore serializer)
		{
			foreach (var item in node.GetChildren())
			{
				if (item is INodeContainer child)
					SaveNode(target.GetOrCreateFolder(child.Name), child, existing?.GetItem(child.Name) as VirtualFolder, serializer);
				else if (item is IValueEntry valueEntry)
				{
					PathNode setting;
					// A reference stored in the previous document is copied as a reference,
					// whatever the current value is. Items whose serializer text is null are left
					// out entirely.
					var stored = existing?.GetItem(valueEntry.Name) as SettingsDocument.ISetting;
					if (stored != null && stored.IsReference)
						setting = SettingsDocument.CreateSetting(stored.Value, true);
					else
					{
						var text = serializer.GetValue(item);
						if (text == null)
							continue;
						setting = SettingsDocument.CreateSetting(text, false);
					}
					target.RegisterVirtualEntry<PathNode>(valueEntry.Name, setting, VirtualFolder.ConflictPolicy.Strict);
				}
			}
		}
	}

	protected class DefaultChunkSerializer : IValueStore
	{
		/// <summary>
		/// bool.ToString gives "True" or "False", which bool.TryParse accepts again when loading.
		/// </summary>
		public virtual string GetValue(INamedItem setting)
		{
			if (setting is IValueHolder2<int> intSetting)
				return intSetting.Value.ToString();
			if (setting is IValueHolder2<bool> boolSetting)
				return boolSetting.Value.ToString();
			if (setting is IValueHolder2<string> stringSetting)
				return stringSetting.Value;
			if (setting is IScriptContext enumSetting)
				return enumSetting.Value.ToString();
			return null;
		}

		public virtual void SetValue(INamedItem setting, string value)
		{
			// String is checked first, so the text is stored verbatim. For other types,
			// unparseable text leaves the value unchanged: "abc" for an int fails TryParse and
			// falls through every other branch.
			if (setting is IValueHolder2<string> stringSetting)
			{
				stringSetting.Value = value;
				return;
			}
			if (setting is IValueHolder2<int> intSetting && int.TryParse(value, out var intValue))
			{
				intSetting.Value = intValue;
				return;
			}
			if (setting is IValueHolder2<bool> boolSetting && bool.TryParse(value, out var boolValue))
			{
				boolSetting.Value = boolValue;
				return;
			}
			if (setting is IScriptContext enumSetting)
			{
				try
				{
					// A name that does not match a member of the enum is ignored, and the old
					// value is kept.
					enumSetting.Value = Enum.Parse(enumSetting.Type, value);
				}
				catch { }
			}
		}
	}
}

public class FileSettings2 : ChunkHostBase, ISettingsFile, IPoolProvider
{
	/// <summary>
	/// Set by Acquire through OnRead and cleared by SaveIfDirty, so a save happens only if the
	/// settings were acquired since the last save.
	/// </summary>
	bool _WasRead;
	/// <summary>
	/// Holds the document loaded from disk. SaveIfDirty copies the snapshot into it before writing,
	/// instead of writing the bare snapshot.
	/// </summary>
	SettingsDocument _Before;
	public readonly string FilePath;
	public FileSettings2(string path, bool autoLoad)
	{
		FilePath = path;
		if (autoLoad)
			LoadFromFile();
	}
	protected override void OnRead()
	{
		_WasRead = true;
	}
	/// <summary>
	/// Exceptions from saving are swallowed, so Clear does not throw. Because _WasRead is cleared
	/// before writing, a failed save is not retried until the next Acquire.
	/// </summary>
	protected override void OnFlush()
	{
		try
		{
			SaveIfDirty();
		}
		catch { }
	}

	public void SaveIfDirty()
	{
		if (_WasRead && FilePath != null)
		{
			_WasRead = false;
			var snapshot = CreateSnapshot();
			if (_Before != null)
			{
				_Before.CopyFrom(snapshot);
				_Before.SaveToFile(FilePath, ScanOptions.None, null);
				return;
			}
			snapshot.SaveToFile(FilePath, ScanOptions.None, null);
		}
	}
	public void LoadFromFile()
	{
		// A missing file or a null path leaves the registered objects at their current values.
		if (FilePath != null && File.Exists(FilePath))
		{
			ApplyTree(_Before = SettingsDocument.LoadFile(FilePath, false));
		}
	}
}

public abstract class NodeBase2 : PathNode, INodeContainer, INamedItem
{
	public abstract IEnumerable<INamedItem> GetChildren();
	/// <summary>
	/// Defaults to the PathNode path; ReflectedObject replaces it with its key when one is given.
	/// </summary>
	public virtual string Name { get { return Path; } }
	protected NodeBase2() : base(null)
	{
	}
}

public static class YesNoAskExtensions
{
	/// <summary>
	/// Ask maps to null, Yes to true and No to false. Any other value throws.
	/// </summary>
	public static bool? ToNullableBool(this YesNoAsk value)
	{
		switch (value)
		{
			case YesNoAsk.Ask:
				return null;
			case YesNoAsk.Yes:
				return true;
			case YesNoAsk.No:
				return false;
			default:
				throw new ArgumentOutOfRangeException("value", value, "Unexpected value: " + value.ToString());
		}
	}
}

[NotPersisted]
public class SettingAttribute : Attribute
{
	public string Label;
	public int Priority;
	public SettingAttribute(string label = null, int priority = 0)
	{
		Label = label;
		Priority = priority;
	}
}
