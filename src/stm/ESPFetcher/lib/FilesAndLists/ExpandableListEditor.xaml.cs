/*
 * Edits a separator-joined string as a list of typed items and keeps two bindable forms of the
 * same value in step: the Text dependency property holds the joined string and Array holds the
 * split strings. A change to either one, handled in OnPropertyChanged, rewrites the other and,
 * while the list is expanded, rebuilds ListDataContext from it. ListContext owns the item
 * collection, and each edit, add, remove or move joins the items again and pushes the result back
 * through UpdateText, which writes both properties. The _OriginalTextUpdateInProgress flag is held
 * during those writes so the control's own updates neither rebuild the list nor recurse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Dravidor.GUI.WPF.SmartTextEditors;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	public partial class ExpandableListEditor : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Binds two-way with the PropertyChanged trigger by default, so every list edit reaches
		/// the bound source at once rather than on focus loss.
		/// </summary>
		public static readonly DependencyProperty TextProperty
			= DependencyProperty.Register("Text", typeof(string), typeof(ExpandableListEditor),
				new FrameworkPropertyMetadata(null) { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged});

		public static readonly DependencyProperty InitialDirectoryProperty
			= DependencyProperty.Register("InitialDirectory", typeof(string), typeof(ExpandableListEditor),
				new PropertyMetadata(null));

		/// <summary>
		/// Like Text, binds two-way by default; it carries the split form of the same value.
		/// </summary>
		public static readonly DependencyProperty ArrayProperty
			= DependencyProperty.Register("Array", typeof(ArrayWrapper), typeof(ExpandableListEditor),
				new FrameworkPropertyMetadata(null) { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged});

		public static readonly DependencyProperty FSAccessorKeyProperty
			= DependencyProperty.Register("FSAccessorKey", typeof(string), typeof(ExpandableListEditor),
				new PropertyMetadata(DefaultKeys.FSAccessorKey));

		public static readonly DependencyProperty VerticalTextBoxAlignmentProperty
			= DependencyProperty.Register("VerticalTextBoxAlignment", typeof(VerticalAlignment), typeof(ExpandableListEditor),
				new PropertyMetadata(VerticalAlignment.Center));

		public static readonly DependencyProperty AllowedPathTransformationsProperty
			= DependencyProperty.Register("AllowedPathTransformations", typeof(AutoPathTransformationTypes), typeof(ExpandableListEditor),
				new PropertyMetadata(AutoPathTransformationTypes.SubstituteVariables));

		public static readonly DependencyProperty EnableCompletionPopupsProperty
			= DependencyProperty.Register("EnableCompletionPopups", typeof(bool?), typeof(ExpandableListEditor),
				new PropertyMetadata(default(bool?)));

		public static readonly DependencyProperty PathTransformerKeyProperty
			= DependencyProperty.Register("PathTransformerKey", typeof(string), typeof(ExpandableListEditor),
				new PropertyMetadata(DefaultKeys.PathTransformerKey));

		public static readonly DependencyProperty CustomItemTemplateProperty
			= DependencyProperty.Register("CustomItemTemplate", typeof(DataTemplate), typeof(ExpandableListEditor),
				new PropertyMetadata(null));

		/// <summary>
		/// Used when splitting Text and joining items; the default is ';'. Changing it does not
		/// re-split text that is already loaded.
		/// </summary>
		public static readonly DependencyProperty SeparatorProperty
			= DependencyProperty.Register("Separator", typeof(char), typeof(ExpandableListEditor),
				new PropertyMetadata(';'));

		public event EventHandler TextChanged;
		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public string InitialDirectory
		{
			get { return (string)GetValue(InitialDirectoryProperty); }
			set { SetValue(InitialDirectoryProperty, value); }
		}

		public ArrayWrapper Array
		{
			get { return (ArrayWrapper)GetValue(ArrayProperty); }
			set { SetValue(ArrayProperty, value); }
		}

		public string FSAccessorKey
		{
			get { return (string)GetValue(FSAccessorKeyProperty); }
			set { SetValue(FSAccessorKeyProperty, value); }
		}

		/// <summary>
		/// Wraps the string array so it can be the type of a dependency property with its own
		/// converter.
		/// </summary>
		[TypeConverter(typeof(ArrayWrapperConverter))]
		public class ArrayWrapper
		{
			public readonly string[] Data;
			public ArrayWrapper(string[] data)
			{
				Data = data;
			}
		}

		public VerticalAlignment VerticalTextBoxAlignment
		{
			get { return (VerticalAlignment)GetValue(VerticalTextBoxAlignmentProperty); }
			set { SetValue(VerticalTextBoxAlignmentProperty, value); }
		}

		public AutoPathTransformationTypes AllowedPathTransformations
		{
			get { return (AutoPathTransformationTypes)GetValue(AllowedPathTransformationsProperty); }
			set { SetValue(AllowedPathTransformationsProperty, value); }
		}
		public bool? EnableCompletionPopups
		{
			get { return (bool?)GetValue(EnableCompletionPopupsProperty); }
			set { SetValue(EnableCompletionPopupsProperty, value); }
		}

		/// <summary>
		/// Converts any string sequence into an ArrayWrapper by copying it with ToArray, and
		/// converts a wrapper back to string[] by returning its Data array itself; every other
		/// conversion yields null.
		/// </summary>
		public class ArrayWrapperConverter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				if (typeof(IEnumerable<string>).IsAssignableFrom(sourceType))
					return true;
				return false;
			}

			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				if (destinationType == typeof(string[]))
					return true;
				return false;
			}

			public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
			{
				var ie = value as IEnumerable<string>;
				if(ie == null)
					return null;
				return new ArrayWrapper(ie.ToArray());
			}

			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
			{
				var ie = value as ArrayWrapper;
				if (ie == null)
					return null;

				if (destinationType == typeof(string[]))
					return ie.Data;

				return null;
			}
		}


		public ListContext ListDataContext
		{
			get { return _ListDataContext; }
			private set { _ListDataContext = value; OnPropertyChanged("ListDataContext"); }
		}

		private ListContext _ListDataContext;
		private bool _IsExpanded;
		private bool _OriginalTextUpdateInProgress;

		/// <summary>
		/// Setting true builds a fresh ListContext from the current Array each time, so earlier
		/// selection and editing state is dropped; setting false keeps the old context but hides
		/// the list through ListVisibility.
		/// </summary>
		public bool IsExpanded
		{
			get { return _IsExpanded; }
			set
			{
				_IsExpanded = value;
				if (value)
				{
					// A null Array gives an empty list.
					ListDataContext = new ListContext(Array == null ? null : Array.Data, Type, Separator, UpdateText, TransformPath, DoCreateCustomItem);
				}

				OnPropertyChanged("IsExpanded");
				OnPropertyChanged("EditorVisibility");
				OnPropertyChanged("ListVisibility");
				OnPropertyChanged("IsNotExpanded");
			}
		}

		public string PathTransformerKey
		{
			get { return (string)GetValue(PathTransformerKeyProperty);}
			set { SetValue(PathTransformerKeyProperty, value); }
		}

		public event EventHandler<CreateCustomItemEventArgs> CreateCustomItem;

		public DataTemplate CustomItemTemplate
		{
			get { return (DataTemplate)GetValue(CustomItemTemplateProperty); }
			set { SetValue(CustomItemTemplateProperty, value); }
		}

		/// <summary>
		/// A plain CLR property, read only when a ListContext is built, so changing it takes effect
		/// on the next rebuild.
		/// </summary>
		public ListType Type { get; set; }

		public class CreateCustomItemEventArgs : EventArgs
		{
			public string String;
			public ListContext.Item.CustomItemBase CreatedItem;
			public ListContext ListContext;
		}

		/// <summary>
		/// Bridges ListType.Custom to the CreateCustomItem event: handlers read String and set
		/// CreatedItem. If no handler sets it, null is returned and Item.Create passes that null on
		/// to the list.
		/// </summary>
		private ListContext.Item.CustomItemBase DoCreateCustomItem(string s, ListContext context)
		{
			var args = new CreateCustomItemEventArgs
			{
				String = s,
				ListContext = context
			};
			CreateCustomItem?.Invoke(this, args);
			return args.CreatedItem;
		}

		public char Separator
		{
			get { return (char)GetValue(SeparatorProperty); }
			set { SetValue(SeparatorProperty, value); }
		}

		/// <summary>
		/// Holds the items of the expanded list plus the current selection, and reports every
		/// change back to the control through the updateText callback.
		/// </summary>
		public class ListContext : INotifyPropertyChanged
		{
			ListType _Type;
			char _Separator;
			readonly ObservableCollection<Item> _Items = new ObservableCollection<Item>();
			public ObservableCollection<Item> Items => _Items;
			Action<string[]> _UpdateText;
			private readonly Func<string, bool, string> _TransformPath;
			private readonly Func<string, ListContext, Item.CustomItemBase> _CreateCustomItem;
			/// <summary>
			/// False while the constructor adds the initial items; item constructors set Text or
			/// Flag, which calls RebuildOriginalText, and this flag keeps those calls from writing
			/// back to the control before the list is complete.
			/// </summary>
			bool _Initialized;

			public ListContext(string[] strings, ListType type, char separator, Action<string[]> updateText, Func<string, bool, string> transformPath, Func<string, ListContext, Item.CustomItemBase> createCustomItem)
			{
				_Type = type;
				_Separator = separator;
				_UpdateText = updateText;
				_TransformPath = transformPath;
				_CreateCustomItem = createCustomItem;

				if (strings != null)
				{
					foreach (var s in strings)
					{
						_Items.Add(Item.Create(s, this));
					}
				}
				_Initialized = true;
			}

			private string TranslatePath(string path, bool requestRelativePath)
			{
				// Returns null when no transformer callback was given; callers fall back to the
				// original text.
				return _TransformPath?.Invoke(path, requestRelativePath);
			}

			/// <summary>
			/// Appends an empty item already in edit mode and selects it. The joined text gains an
			/// empty entry at once, e.g. "a;b" becomes "a;b;".
			/// </summary>
			internal void Add()
			{
				var item = Item.Create("", this);
				item.IsEditing = true;
				_Items.Add(item);
				SelectedIndex = _Items.Count - 1;

				UpdateText();
			}

			/// <summary>
			/// Only a FolderWithRelFlag list defaults new empty entries to relative paths.
			/// </summary>
			public bool RelativePathsByDefault => _Type == ListType.FolderWithRelFlag;

			void UpdateText()
			{
				if (_Initialized)
					_UpdateText?.Invoke(ToArray());
			}

			public string[] ToArray()
			{
				return Items.Select(a => a.ToString()).ToArray();
			}

			public override string ToString()
			{
				// Joins with the single separator character, e.g. items "a" and "b" with ';' give
				// "a;b".
				return String.Join(new String(_Separator, 1), ToArray());
			}


			/// <summary>
			/// Removes every selected item that is still in the list and then selects the index of
			/// the last one removed, so the next item takes focus. Example: in [a,b,c], removing b
			/// leaves [a,c] and selects index 1 (c); removing c leaves index 2, which is out of
			/// range, so SelectedIndex is left as it was.
			/// </summary>
			internal void RemoveSelection()
			{
				int index = 0;
				if (_SelectedItems != null)
				{
					foreach (var item in _SelectedItems.ToArray())
					{
						var idx = _Items.IndexOf(item);
						if (idx != -1)
						{
							_Items.RemoveAt(idx);
							index = idx;
						}
					}
				}

				UpdateText();

				if (index < _Items.Count)
					SelectedIndex = index;
			}

			/// <summary>
			/// Only the first selected item enters edit mode; the loop breaks after it.
			/// </summary>
			internal void EditSelection()
			{
				if (_SelectedItems != null)
					foreach (var item in _SelectedItems.ToArray())
					{
						item.IsEditing = true;
						break;
					}
			}

			/// <summary>
			/// Shifts each selected item one step toward the top or bottom, unless its neighbour on
			/// that side is also selected, so a block moves together. Upward example: [a,b,c] with
			/// b and c selected; b swaps with a giving [b,a,c], then c swaps with a giving [b,c,a].
			/// Downward scans from the second-to-last index back, e.g. [a,b,c] with a selected
			/// gives [b,a,c].
			/// </summary>
			internal void MoveSelection(bool forTop)
			{
				var items = new HashSet<ListContext.Item>();
				if (_SelectedItems == null)
					return;

				foreach (var item in _SelectedItems)
					items.Add(item);

				if (forTop)
					for (int c = 0; c < _Items.Count; c++)
					{
						var item = _Items[c];
						if (items.Contains(item) && c > 0 && !items.Contains(_Items[c - 1]))
							_Items.Move(c, c - 1);
					}
				else
					for (int c = _Items.Count - 2; c >= 0; c--)
					{
						var item = _Items[c];
						if (items.Contains(item) && c < _Items.Count - 1 && !items.Contains(_Items[c + 1]))
							_Items.Move(c, c + 1);
					}

				UpdateText();
			}

			ListContext.Item[] _SelectedItems;
			private int _SelectedIndex;

			public event PropertyChangedEventHandler PropertyChanged;

			public int SelectedIndex
			{
				get { return _SelectedIndex; }
				set
				{
					_SelectedIndex = value;
					OnPropertyChanged("SelectedIndex");
				}
			}

			private void OnPropertyChanged(string propertyName)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			/// <summary>
			/// Keeps a snapshot of the ListBox selection for the commands above, and takes items
			/// that just left the selection out of edit mode.
			/// </summary>
			internal void UpdateSelection(IList items, IList removedItems)
			{
				_SelectedItems = items.OfType<Item>().ToArray();

				if (removedItems != null)
					foreach (var item in removedItems.OfType<Item>())
						item.IsEditing = false;
			}

			/// <summary>
			/// Removes the dragged items and reinserts them in their order at the drop row. Each
			/// removal above the target lowers the target by one. Example: [a,b,c,d], moving a to
			/// row 3: a is at 0 &lt; 3 so the target becomes 2, the list becomes [b,c,d], and
			/// inserting at 2 gives [b,c,a,d]. The target is then clamped to 0..Count.
			/// </summary>
			public void MoveItems(IList items, int atRowIndex)
			{
				var selection = new List<ListContext.Item>();
				if (_SelectedItems == null)
					return;

				foreach (var item in items.OfType<ListContext.Item>().ToArray())
				{
					var idx = Items.IndexOf(item);
					if (idx != -1)
					{
						if (atRowIndex > idx)
							atRowIndex--;
						Items.RemoveAt(idx);
						selection.Add(item);
					}
				}

				if (atRowIndex < 0)
					atRowIndex = 0;
				if (atRowIndex > Items.Count)
					atRowIndex = Items.Count;

				foreach (var i in selection)
					Items.Insert(atRowIndex++, i);

				UpdateText();
			}

			/// <summary>
			/// Used to block drag and drop while any item is being edited.
			/// </summary>
			internal bool IsEditingAnyElements()
			{
				foreach (var item in _Items)
					if (item.IsEditing)
						return true;
				return false;
			}

			/// <summary>
			/// Base of all list entries: ToString gives the entry's text as it appears in the
			/// joined string, and property setters in subclasses call RebuildOriginalText so each
			/// change reaches the control.
			/// </summary>
			public abstract class Item : IModeVisibility, INotifyPropertyChanged
			{
				bool _IsEditing;
				protected readonly ListContext _Context;
				public abstract override string ToString();
				public event PropertyChangedEventHandler PropertyChanged;
				protected Item(ListContext context)
				{
					_Context = context;
				}

				protected void OnPropertyChanged(string propertyName)
				{
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
				}

				public bool IsEditing
				{
					get { return _IsEditing; }
					set
					{
						_IsEditing = value;
						OnPropertyChanged("IsEditing");
						OnPropertyChanged("EditVisibility");
						OnPropertyChanged("NormalVisibility");
					}
				}

				/// <summary>
				/// Hidden keeps the editor's layout space while not editing; Collapsed removes the
				/// normal view entirely while editing.
				/// </summary>
				public Visibility EditVisibility => IsEditing ? Visibility.Visible : Visibility.Hidden;
				public Visibility NormalVisibility => IsEditing ? Visibility.Collapsed : Visibility.Visible;

				protected void RebuildOriginalText()
				{
					_Context.UpdateText();
				}

				/// <summary>
				/// Picks the item class from the owner's list type; Custom delegates to the
				/// callback, which raises the control's CreateCustomItem event.
				/// </summary>
				public static Item Create(string str, ListContext owner)
				{
					switch (owner._Type)
					{
						case ListType.String:
							return new PlainString(owner, str);
						case ListType.Variable:
							return new KeyValue(owner, str);
						case ListType.File:
							return new File(owner, str);
						case ListType.Folder:
							return new Folder(owner, str);
						case ListType.FolderWithRelFlag:
							return new FolderWithRelFlag(owner, str);
						case ListType.StringWithFlag:
							return new StringWithFlag(owner, str);
						case ListType.StringWithOptionalMinus:
							return new StringWithOptionalMinus(owner, str);
						case ListType.Custom:
							return owner._CreateCustomItem.Invoke(str, owner);
						default:
							throw new Exception("Invalid list type: " + owner._Type);
					}
				}

				public class PlainStringBase : ListContext.Item, IExpandableListEditorTextItem
				{
					string _Text;
					public string Text
					{
						get { return _Text; }
						set
						{
							_Text = value;
							OnPropertyChanged("Text");
							RebuildOriginalText();
						}
					}

					public PlainStringBase(ListContext context, string text) : base(context)
					{
						// Goes through the setter, so construction also calls RebuildOriginalText;
						// the owner's _Initialized flag suppresses it during the initial load.
						Text = text;
					}

					public override string ToString()
					{
						return Text;
					}
				}

				public class PlainString : PlainStringBase
				{
					public PlainString(ListContext context, string text) : base(context, text) { }
				}
				public class File : PlainStringBase
				{
					public File(ListContext context, string text) : base(context, text) { }
				}
				public class Folder : PlainStringBase
				{
					public Folder(ListContext context, string text) : base(context, text) { }
				}

				/// <summary>
				/// A folder path with a relative/absolute toggle; flipping the toggle rewrites the
				/// path through the control's path transformer.
				/// </summary>
				public class FolderWithRelFlag : PlainStringBase, IExpandableListEditorTextItemWithRelPathFlag
				{
					private bool _RequestRelativePaths;

					public FolderWithRelFlag(ListContext context, string text) : base(context, text)
					{
						// A path starting with '/' or '\' or with a drive colon at index 1 counts
						// as absolute: "C:\x" gives false, "sub\dir" gives true. An empty path
						// takes the list default instead.
						if (!String.IsNullOrEmpty(text))
						{
							_RequestRelativePaths = !(
								text.StartsWith("/")
								||
								text.StartsWith("\\")
								||
								(text.Length >= 2 && text[1] == ':'));
						}
						else
							_RequestRelativePaths = context.RelativePathsByDefault;
					}

					public bool RequestRelativePaths
					{
						get { return _RequestRelativePaths; }
						set
						{
							if (value == _RequestRelativePaths)
								return;
							// Text is rewritten before the flag changes; if the transformer
							// returns null the text is kept. The Text setter already pushes the
							// new string to the control.
							var before = Text;
							Text = _Context.TranslatePath(before, value) ?? before;
							_RequestRelativePaths = value;
							OnPropertyChanged("RequestRelativePaths");
						}
					}
				}

				/// <summary>
				/// Stores a leading '+' or '-' as Flag. Text without a prefix keeps Flag false, so
				/// "abc" is written back as "-abc" and "+abc" stays "+abc".
				/// </summary>
				public class StringWithFlag : Item, IExpandableListEditorTextWithFlagItem
				{
					string _Text;
					bool _Flag;

					public StringWithFlag(ListContext context, string text) : base(context)
					{
						if (text.StartsWith("+"))
						{
							Text = text.Substring(1);
							Flag = true;
						}
						else if (text.StartsWith("-"))
						{
							Text = text.Substring(1);
							Flag = false;
						}
						else
							Text = text;
					}

					public string Text
					{
						get { return _Text; }
						set
						{
							_Text = value;
							OnPropertyChanged("Text");
							RebuildOriginalText();
						}
					}
					public bool Flag
					{
						get { return _Flag; }
						set
						{
							_Flag = value;
							OnPropertyChanged("Flag");
							RebuildOriginalText();
						}
					}

					public override string ToString()
					{
						return (Flag ? "+" : "-") + Text;
					}
				}

				/// <summary>
				/// Only a leading '-' is meaningful here: "-abc" gives Flag false and round-trips
				/// unchanged, while "abc" gives Flag true and is written back without any prefix.
				/// </summary>
				public class StringWithOptionalMinus : Item, IExpandableListEditorTextWithFlagItem
				{
					string _Text;
					bool _Flag;

					public StringWithOptionalMinus(ListContext context, string text) : base(context)
					{
						if (text.StartsWith("-"))
						{
							Text = text.Substring(1);
							Flag = false;
						}
						else
						{
							Text = text;
							Flag = true;
						}
					}

					public string Text
					{
						get { return _Text; }
						set
						{
							_Text = value;
							OnPropertyChanged("Text");
							RebuildOriginalText();
						}
					}
					public bool Flag
					{
						get { return _Flag; }
						set
						{
							_Flag = value;
							OnPropertyChanged("Flag");
							RebuildOriginalText();
						}
					}

					public override string ToString()
					{
						return (Flag ? "" : "-") + Text;
					}
				}

				public abstract class CustomItemBase : Item
				{
					public CustomItemBase(ListContext context) : base(context)
					{ }
				}

				public class KeyValue : Item, IExpandableListEditorKeyValueItem
				{
					string _Key;
					string _Value;
					public string Key
					{
						get { return _Key; }
						set
						{
							_Key = value;
							RebuildOriginalText();
							OnPropertyChanged("Key");
						}
					}
					public string Value
					{
						get { return _Value; }
						set
						{
							_Value = value;
							RebuildOriginalText();
							OnPropertyChanged("Value");
						}
					}

					/// <summary>
					/// Splits at the first '=' only, so "A=B=C" gives Key "A" and Value "B=C".
					/// Without '=' the Value stays null.
					/// </summary>
					public KeyValue(ListContext context, string text) : base(context)
					{
						var index = text.IndexOf('=');
						if (index == -1)
							Key = text;
						else
						{
							Key = text.Substring(0, index);
							Value = text.Substring(index + 1);
						}
					}

					public override string ToString()
					{
						// An empty value drops the '=', so "A=" is written back as "A".
						if (string.IsNullOrEmpty(Value))
							return Key;
						return Key + "=" + Value;
					}
				}

				public void OnDoubleClick()
				{
					IsEditing = true;
				}
			}
		}

		/// <summary>
		/// Always Visible; only the list part depends on IsExpanded.
		/// </summary>
		public Visibility EditorVisibility { get { return Visibility.Visible; } }
		public Visibility ListVisibility { get { return IsExpanded ? Visibility.Visible : Visibility.Collapsed; } }

		bool _ShowReorderingButtons = true;

		public bool ShowReorderingButtons
		{
			get { return _ShowReorderingButtons; }
			set { _ShowReorderingButtons = value; OnPropertyChanged("ShowReorderingButtons"); OnPropertyChanged("ReorderingButtonVisibility"); }
		}

		public Visibility ReorderingButtonVisibility { get { return ShowReorderingButtons ? Visibility.Visible : Visibility.Collapsed; } }

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Reacts to changes of Text or Array by rewriting the other one and rebuilding the list if
		/// expanded. The guard flag is skipped when this control made the change itself, which
		/// stops the two properties from updating each other in a loop.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == TextProperty)
			{
				// A null Text becomes "", which gives an empty list and a null Array.
				var newText = (e.NewValue ?? "") as string;
				if (newText != null && !_OriginalTextUpdateInProgress)
				{
					if (IsExpanded)
						ListDataContext = new ListContext(String.IsNullOrEmpty(newText) ? new string[0] : newText.Split(new[] { Separator}), Type, Separator, UpdateText, TransformPath, DoCreateCustomItem);
					try
					{
						_OriginalTextUpdateInProgress = true;
						var array = string.IsNullOrEmpty(newText) ? null : newText.Split(new [] { Separator});
						if (!ArraysEqual(Array == null ? null : Array.Data, array))
						{
							// Tries to write through the Array binding first; if the helper does
							// not report success the property is set locally.
							var be = BindingOperations.GetBindingExpression(this, ArrayProperty);
							if (!new DependencyValueHelper(be, null).SetValue(array))
								Array = new ArrayWrapper(array);
						}
						// Raised whenever an outside Text change is accepted, even if Array did
						// not need to change.
						TextChanged?.Invoke(this, EventArgs.Empty);
					}
					finally
					{
						_OriginalTextUpdateInProgress = false;
					}
				}
			}
			else if (e.Property == ArrayProperty)
			{
				// A null or unrecognised value yields null, so clearing Array leaves Text
				// untouched.
				var newArray = ExtractStringArray(e.NewValue);
				if (newArray != null && !_OriginalTextUpdateInProgress)
				{
					if (IsExpanded)
						ListDataContext = new ListContext(newArray, Type, Separator, UpdateText, TransformPath, DoCreateCustomItem);
					try
					{
						// The join can't tell no entries from one empty entry: both give "".
						var calcText = String.Join(new string(Separator, 1), newArray);
						_OriginalTextUpdateInProgress = true;
						if (Text != calcText)
						{
							var be = BindingOperations.GetBindingExpression(this, TextProperty);
							if (!new DependencyValueHelper(be, null).SetValue(calcText))
								Text = calcText;
						}
						TextChanged?.Invoke(this, EventArgs.Empty);
					}
					finally
					{
						_OriginalTextUpdateInProgress = false;
					}
				}
			}
		}

		/// <summary>
		/// Accepts both the wrapper and a raw string array.
		/// </summary>
		private string[] ExtractStringArray(object value)
		{
			if (value is string[] str)
				return str;
			if (value is ArrayWrapper wrapper)
				return wrapper.Data;
			return null;
		}

		/// <summary>
		/// Looks up two resources by their keys, builds a request whose Query is the input and
		/// whose Provider selects the direction, and lets the transformer rewrite Query. If no
		/// transformer resource is found, the input comes back unchanged.
		/// </summary>
		private string TransformPath(string input, bool requestRelativePath)
		{
			var transformer = TryFindResource(PathTransformerKey) as IVisitor;
			var req = new FsAccessorRequestArgs
			{
				FsAccessor = TryFindResource(FSAccessorKey) as IFormatter,
				Provider = requestRelativePath ? Flag.AbsoluteToRelative : Flag.RelativeToAbsolute,
				Query = input
			};
			transformer?.VisitTail(req);
			return req.Query;
		}

		/// <summary>
		/// Two nulls count as equal; otherwise arrays must match in length and in each element by
		/// string value and order.
		/// </summary>
		private static bool ArraysEqual(string[] a1, string[] a2)
		{
			if (a1 == null && a2 == null)
				return true;
			if (a1 == null || a2 == null)
				return false;
			if (a1.Length != a2.Length)
				return false;
			for (int c = 0; c < a2.Length; c++)
				if ((a1[c] != a2[c]))
					return false;
			return true;
		}

		/// <summary>
		/// Callback that ListContext invokes after each change: it joins the items and writes Text,
		/// then writes Array, each only when it differs. A null or empty array gives "". The guard
		/// flag stops OnPropertyChanged from rebuilding the list from these writes. Exceptions are
		/// caught and dropped here.
		/// </summary>
		private void UpdateText(string[] updated)
		{
			try
			{
				_OriginalTextUpdateInProgress = true;
				string val;
				if (updated == null || updated.Length == 0)
					val = "";
				else
					val = String.Join(new string(Separator, 1), updated);
				if (Text != val)
				{
					var be = BindingOperations.GetBindingExpression(this, TextProperty);
					if (!new DependencyValueHelper(be, null).SetValue(val))
						Text = val;
				}

				if (!ArraysEqual(Array == null ? null : Array.Data, updated))
				{
					var be = BindingOperations.GetBindingExpression(this, ArrayProperty);
					if (!new DependencyValueHelper(be, null).SetValue(updated))
						Array = new ArrayWrapper(updated);
				}
			}
			catch
			{
			}
			finally
			{
				_OriginalTextUpdateInProgress = false;
			}
		}

		/// <summary>
		/// Each button handler does nothing while the list has never been expanded and
		/// ListDataContext is still null.
		/// </summary>
		private void Add_Click(object sender, RoutedEventArgs e)
		{
			List?.Add();
		}

		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			List?.RemoveSelection();
		}

		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			List?.EditSelection();
		}

		private void Up_Click(object sender, RoutedEventArgs e)
		{
			List?.MoveSelection(true);
		}

		private void Down_Click(object sender, RoutedEventArgs e)
		{
			List?.MoveSelection(false);
		}

		private ListContext List => ListDataContext;

		public ExpandableListEditor()
		{
			InitializeComponent();
		}

		private void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Passes the full current selection plus the items that just left it.
			List?.UpdateSelection(list.SelectedItems, e.RemovedItems);
		}

		public bool IsNotExpanded => !IsExpanded;

		private void list_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var element = e.OriginalSource as FrameworkElement;
			var item = element?.DataContext as ListContext.Item;
			item?.OnDoubleClick();
		}

		private void list_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{

		}

		/// <summary>
		/// Return ends editing of the item bound to the text box; the key event is not marked
		/// handled here.
		/// </summary>
		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				var item = (sender as TextBox)?.DataContext as ListContext.Item;
				if (item != null)
					item.IsEditing = false;
			}
		}

		/// <summary>
		/// When an item's editor becomes visible, its text is selected and, if its parent's focus
		/// scope already names it as focused, it takes keyboard focus.
		/// </summary>
		private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue is bool && (bool)e.NewValue)
			{
				if (sender is FrameworkElement te)
				{
					(te as TextBox)?.SelectAll();

					DependencyObject focusScope = VisualTreeHelper.GetParent(te);
					if (focusScope != null && FocusManager.GetFocusedElement(focusScope) == te)
						te.Focus();
				}
			}
		}

		private void list_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
				List?.RemoveSelection();
		}

		/// <summary>
		/// Starts a move drag once the left button is held with a selection and the pointer has
		/// moved past the threshold of 25 from the press point.
		/// </summary>
		private void list_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				var lb = sender as ListBox;
				if (lb != null && lb.SelectedItems.Count > 0)
				{
					if (VisualTreeExtensions.SquaredDistance(_MouseDownPos, e.GetPosition(list)) > 25)
					{
						// Returns when there is no list context or any item is being edited, so a
						// drag never starts from inside an editor.
						if (!(List?.IsEditingAnyElements() == false))
							return;
						DragDrop.DoDragDrop(lb, "", DragDropEffects.Move);
					}
				}
			}
		}

		private static bool IsMouseOverTarget(Visual target, System.Windows.Point point)
		{
			Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
			return bounds.Contains(point);
		}

		/// <summary>
		/// Returns the index of the first generated item container whose bounds contain the drop
		/// point, or null when the drop falls outside every item.
		/// </summary>
		private int? IndexFromPoint(DragEventArgs e)
		{
			for (int c = 0; c < list.Items.Count; c++)
			{
				if (list.ItemContainerGenerator.ContainerFromIndex(c) is ListBoxItem item && IsMouseOverTarget(item, e.GetPosition(item)))
					return c;
			}

			return null;
		}

		/// <summary>
		/// Only drops whose source is this list are handled; a drop below the last item appends the
		/// dragged items at the end.
		/// </summary>
		private void list_Drop(object sender, DragEventArgs e)
		{
			if (e.Source == list)
			{
				var index = IndexFromPoint(e) ?? list.Items.Count;
				List?.MoveItems(list.SelectedItems, index);
			}
		}

		/// <summary>
		/// Records the press point used by list_MouseMove to measure drag distance.
		/// </summary>
		private void list_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
				_MouseDownPos = e.GetPosition(list);
		}

		private Point _MouseDownPos;

		/// <summary>
		/// Marks Return as handled so it ends editing here and goes no further.
		/// </summary>
		private void txtMain_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				var item = (sender as FrameworkElement)?.DataContext as ListContext.Item;
				if (item != null)
					item.IsEditing = false;
			}
		}

		private void Selector_PreviewEditKeyDown(object sender, SmartTextBox.PreviewEditKeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				var item = (sender as FrameworkElement)?.DataContext as ListContext.Item;
				if (item != null)
					item.IsEditing = false;
			}
		}

		/// <summary>
		/// Each value selects an item class in Item.Create; Custom relies on the CreateCustomItem
		/// event.
		/// </summary>
		public enum ListType
		{
			String,
			Variable,
			File,
			Folder,
			FolderWithRelFlag,
			StringWithFlag,
			StringWithOptionalMinus,
			Custom
		}
	}
}
