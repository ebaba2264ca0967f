/*
 * Edits an integer Value (an int, uint or ulong wrapped in NumberWrapper) as text in decimal,
 * 0x-prefixed hex, or K/M/G-suffixed form. Optional up/down buttons step the value by ClickDelta
 * within MinValue and MaxValue. Dependency-property changes push the value into
 * ControllerImpl.UpdateText, which formats Text. Text edits run PropagateValue, which parses the
 * text using the type of the last known value and raises ValueChanged; the control handles that
 * event by writing the result to Value. Parsing cannot succeed until a non-null Value has reached
 * UpdateText, because that value fixes the target type.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for SimpleNumberEditor.xaml
	/// </summary>
	public partial class SimpleNumberEditor : UserControl
	{
		public ControllerImpl Controller { get; }
		public SimpleNumberEditor()
		{
			this.Controller = new ControllerImpl();
			// Subscribed before InitializeComponent, so values parsed from text set during loading
			// already reach the handler.
			Controller.ValueChanged += Controller_ValueChanged;
			InitializeComponent();
		}

		private void Controller_ValueChanged(object sender, ControllerImpl.ValueChangedEventArgs e)
		{
			DependencyValueHelper.WriteValue(this, ValueProperty, e.NewValue, AccessKind.Read);
		}

		public bool ShowUpDownButtons { get => (bool)GetValue(ShowUpDownButtonsProperty); set => SetValue(ShowUpDownButtonsProperty, value); }

		public static readonly DependencyProperty ShowUpDownButtonsProperty = DependencyProperty.Register(nameof(ShowUpDownButtons), typeof(bool), typeof(SimpleNumberEditor), 
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

		public NumberWrapper Value
		{
			get { return (NumberWrapper)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		/// <summary>
		/// A plain CLR property over the controller's field, not a dependency property, so it
		/// cannot be bound or styled.
		/// </summary>
		public int ClickDelta { get => Controller.ClickDelta; set => Controller.ClickDelta = value; }

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(NumberWrapper), typeof(SimpleNumberEditor),
				new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
				);

		public NumberWrapper MaxValue { get => (NumberWrapper)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
		public NumberWrapper MinValue { get => (NumberWrapper)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }

		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(NumberWrapper), typeof(SimpleNumberEditor), new PropertyMetadata(null));
		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(NumberWrapper), typeof(SimpleNumberEditor), new PropertyMetadata(null));

		public SimpleNumberEditorFormat NumberFormat { get => (SimpleNumberEditorFormat)GetValue(NumberFormatProperty); set => SetValue(NumberFormatProperty, value); }
		public static readonly DependencyProperty NumberFormatProperty = DependencyProperty.Register(nameof(NumberFormat), typeof(SimpleNumberEditorFormat), typeof(SimpleNumberEditor), new PropertyMetadata(SimpleNumberEditorFormat.Decimal));

		public int MinHexCharacters { get => (int)GetValue(MinHexCharactersProperty); set => SetValue(MinHexCharactersProperty, value); }

		public static readonly DependencyProperty MinHexCharactersProperty = DependencyProperty.Register(nameof(MinHexCharacters), typeof(int), typeof(SimpleNumberEditor), new PropertyMetadata(0));

		/// <summary>
		/// Pairs a boxed integer with its TargetType; the type decides how later text is parsed and
		/// how stepped values are cast back. The attached converter accepts int, uint and ulong.
		/// </summary>
		[TypeConverter(typeof(NumberWrapperConverter))]
		public class NumberWrapper
		{
			public readonly object RawValue;

			public NumberWrapper(object rawValue)
			{
				// A numeric string is stored as an int: "42" becomes int 42 with Type Int. Any
				// other string stays a string and classifies as Unknown.
				if (rawValue is string s && int.TryParse(s, out var i32))
					rawValue = i32;
				RawValue = rawValue;
				Type = ClassifyType(rawValue?.GetType());
				
			}
			/// <summary>
			/// Text must be non-null. In hex mode the caller has already stripped the 0x prefix.
			/// </summary>
			public NumberWrapper(string text, bool hex, TargetType type)
			{
				NumberStyles styles = NumberStyles.Integer;
				if (hex)
					styles = NumberStyles.HexNumber;
				Type = type;

				int factor = 1;

				// One trailing K, M or G, in any case, is removed and multiplies the parsed number
				// by a power of 1024. For example, "4K" gives 4 * 1024 = 4096 and "2M" gives
				// 2097152.
				if (text.EndsWith("K", StringComparison.InvariantCultureIgnoreCase))
				{
					factor = 1024;
					text = text.Substring(0, text.Length - 1);
				}
				else if (text.EndsWith("M", StringComparison.InvariantCultureIgnoreCase))
				{
					factor = 1 * 1024 * 1024;
					text = text.Substring(0, text.Length - 1);
				}
				else if (text.EndsWith("G", StringComparison.InvariantCultureIgnoreCase))
				{
					factor = 1 * 1024 * 1024 * 1024;
					text = text.Substring(0, text.Length - 1);
				}

				switch (type)
				{
					// Unknown falls through to int parsing.
					default:
					case TargetType.Int:
						// checked makes an int overflow throw. For example, "3G" means 3 *
						// 1073741824, which is above int.MaxValue, so it raises OverflowException
						// and its message becomes the error text.
						RawValue = checked(int.Parse(text, styles) * factor);
						break;
					case TargetType.UInt:
						RawValue = uint.Parse(text, styles) * (uint)factor;
						break;
					case TargetType.Ulong:
						RawValue = ulong.Parse(text, styles) * (uint)factor;
						break;
				}
			}

			/// <summary>
			/// Casts a stepped long back to the width named by type; Unknown is stored as int.
			/// </summary>
			public NumberWrapper(long numberValue, TargetType type)
			{
				Type = type;
				switch (type)
				{
					default:
					case TargetType.Int:
						RawValue = (int)numberValue;
						break;
					case TargetType.UInt:
						RawValue = (uint)numberValue;
						break;
					case TargetType.Ulong:
						RawValue = (ulong)numberValue;
						break;
				}
			}

			public enum TargetType
			{
				Unknown,
				Int,
				UInt,
				Ulong
			}

			public readonly TargetType Type;

			public override string ToString()
			{
				return RawValue?.ToString();
			}

			public long ToLong()
			{
				// Throws OverflowException for a ulong above long.MaxValue, and throws for a raw
				// value that is not numeric.
				return Convert.ToInt64(RawValue);
			}

			/// <summary>
			/// Picks the largest unit that divides the value exactly. For example, 3145728 gives
			/// "3M", 5120 gives "5K" and 1000 gives "1000". Zero stays "0" rather than "0M", and no
			/// G is produced, so 1073741824 shows as "1024M".
			/// </summary>
			public string ToSuffixedString()
			{
				var value = ToLong();
				if (value != 0)
				{
					if ((value % (1 * 1024 * 1024)) == 0)
						return (value / 1024 / 1024).ToString() + "M";
					else if ((value % (1 * 1024)) == 0)
						return (value / 1024).ToString() + "K";
				}
				return value.ToString();
			}

			public static TargetType ClassifyType(Type t)
			{
				if (t == typeof(int))
					return TargetType.Int;
				else if (t == typeof(uint))
					return TargetType.UInt;
				else if (t == typeof(ulong))
					return TargetType.Ulong;
				else
					return TargetType.Unknown;
			}
		}

		public class NumberWrapperConverter : TypeConverter
		{
			static bool IsSupportedIntType(Type t) => NumberWrapper.ClassifyType(t) != NumberWrapper.TargetType.Unknown;
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => IsSupportedIntType(sourceType);
			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => IsSupportedIntType(destinationType);
			/// <summary>
			/// Returns null instead of throwing when the value classifies as Unknown.
			/// </summary>
			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				var w = new NumberWrapper(value);
				if (w.Type == NumberWrapper.TargetType.Unknown)
					return null;
				return w;
			}

			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				var w = value as NumberWrapper;
				if (w == null)
					return null;

				// When the types match, the raw value is returned as it is. Otherwise
				// Convert.ChangeType converts it, and that call throws when the value does not fit
				// the destination type.
				if (w.RawValue?.GetType() == destinationType)
					return w.RawValue;

				return Convert.ChangeType(w.RawValue, destinationType);
			}
		}

		public class ControllerImpl : INotifyPropertyChanged
		{
			/// <summary>
			/// A re-entrancy counter. While it is above zero, Text changes neither parse nor raise
			/// ValueChanged, and UpdateText does not reformat.
			/// </summary>
			int _Updating;
			string _Text;
			string _ErrorText;
			/// <summary>
			/// The most recent value received from the control or produced by a step. Its Type is
			/// the parse target, and it stays null until UpdateText first runs.
			/// </summary>
			NumberWrapper _LastKnownValue;
			SimpleNumberEditorFormat _Format;
			NumberWrapper _MinValue, _MaxValue;
			public event PropertyChangedEventHandler PropertyChanged;
			private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

			public string Text
			{
				get => _Text;
				set
				{
					_Text = value;
					OnPropertyChanged(nameof(Text));
					// Every Text set goes through PropagateValue, including sets made by
					// UpdateText, which the _Updating guard then ignores.
					PropagateValue();
				}
			}

			Visibility _NumberButtonVisibility = Visibility.Collapsed;
			public Visibility NumberButtonVisibility
			{
				get => _NumberButtonVisibility;
				set { _NumberButtonVisibility = value; OnPropertyChanged(nameof(NumberButtonVisibility)); }
			}

			public event EventHandler<ValueChangedEventArgs> ValueChanged;

			public class ValueChangedEventArgs : EventArgs
			{
				public NumberWrapper NewValue;
			}

			private void PropagateValue()
			{
				if (_Updating > 0)
					return;
				try
				{
					_Updating++;
					string errorText;
					NumberWrapper value;
					try
					{
						// A parse failure sets ErrorText and raises nothing, so Value keeps its
						// last good content while the user's text stays on screen.
						value = ParseValue();
						errorText = null;
					}
					catch (Exception ex)
					{
						errorText = ex.Message;
						value = null;
					}
					ErrorText = errorText;
					if (value != null)
					{
						this.ValueChanged?.Invoke(this, new ValueChangedEventArgs { NewValue = value });
					}
				}
				finally
				{
					_Updating--;
				}
			}

			internal int ClickDelta = 1;

			private NumberWrapper ParseValue()
			{
				string text;
				bool hex = false;
				// Only a lower-case 0x prefix switches to hex, so "0X10" reaches the integer
				// parser unchanged and fails.
				if (Text?.StartsWith("0x") ?? false)
				{
					text = Text.Substring(2);
					hex = true;
				}
				else
				{
					text = Text;
				}
				// Before any Value has reached UpdateText there is no target type, so this throws
				// and the message appears as the error. A null Text throws from inside the
				// NumberWrapper constructor.
				return new NumberWrapper(text, hex, (_LastKnownValue ?? throw new Exception("Unknown target type")).Type);
			}

			public string ErrorText
			{
				get => _ErrorText;
				private set
				{
					_ErrorText = value;
					OnPropertyChanged(nameof(ErrorText));
				}
			}

			public void UpdateText(NumberWrapper value, int MinHexCharacters, SimpleNumberEditorFormat format)
			{
				// The value and format are recorded before the guard, so a re-entrant call still
				// updates the target type even though Text is left as typed.
				_LastKnownValue = value ?? throw new ArgumentNullException(nameof(value));
				_Format = format;
				if (_Updating > 0)
					return;
				try
				{
					_Updating++;
					switch (format)
					{
						case SimpleNumberEditorFormat.HexWithPrefix:
							// MinHexCharacters pads with zeros: 255 with a padding of 4 gives
							// "0x00ff". The lower-case x format gives lower-case digits, matching
							// the lower-case prefix that ParseValue accepts.
							Text = string.Format("0x{0:x" + MinHexCharacters + "}", value.RawValue);
							break;
						case SimpleNumberEditorFormat.Suffixed:
							Text = value.ToSuffixedString();
							break;
						default:
							Text = string.Format("{0}", value);
							break;
					}
				}
				finally
				{
					_Updating--;
				}
			}

			public void ApplyDelta(int delta, int MinHexCharacters, SimpleNumberEditorFormat format)
			{
				// Steps from the current text, not from Value, so a valid unsaved edit becomes the
				// base: text "10" with a delta of 1 gives 11.
				NumberWrapper parsedValue;
				try
				{
					parsedValue = ParseValue();
				}
				catch (Exception ex)
				{
					ErrorText = ex.Message;
					return;
				}
				var currentValue = parsedValue.ToLong();
				currentValue += delta;
				// Bounds are applied in long space. For example, with MinValue 0, pressing Down on
				// "0" gives -1, which is clamped to 0. A bound that cannot convert to long is
				// skipped.
				if (_MinValue != null)
				{
					try
					{
						var minValue = Convert.ToInt64(_MinValue.RawValue);
						if (currentValue < minValue)
							currentValue = minValue;
					}
					catch
					{

					}
				}
				if (_MaxValue != null)
				{
					try
					{
						var maxValue = Convert.ToInt64(_MaxValue.RawValue);
						if (currentValue > maxValue)
							currentValue = maxValue;
					}
					catch
					{

					}
				}

				// UpdateText runs here outside any guard, so Text is reformatted. The Text set
				// inside UpdateText is suppressed by UpdateText's own guard, so ValueChanged has
				// to be raised explicitly.
				UpdateText(_LastKnownValue = new NumberWrapper(currentValue, _LastKnownValue.Type), MinHexCharacters, format);
				ValueChanged?.Invoke(this, new ValueChangedEventArgs { NewValue = _LastKnownValue });
			}

			public void SetRange(NumberWrapper minValue, NumberWrapper maxValue)
			{
				_MinValue = minValue;
				_MaxValue = maxValue;
			}
		}

		private void Up_Click(object sender, RoutedEventArgs e)
		{
			// Buttons step using the control's current format and hex padding, so the stepped text
			// keeps the displayed form.
			Controller.ApplyDelta((int)Controller.ClickDelta, MinHexCharacters, this.NumberFormat);
		}

		private void Down_Click(object sender, RoutedEventArgs e)
		{
			Controller.ApplyDelta((int)-Controller.ClickDelta, MinHexCharacters, this.NumberFormat);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == NumberFormatProperty || e.Property == ValueProperty || e.Property == MinHexCharactersProperty)
			{
				// A null Value is ignored, which leaves the old text and the old target type in
				// place.
				if (Value != null)
					Controller.UpdateText(Value, MinHexCharacters, NumberFormat);
			}

			if(e.Property == ShowUpDownButtonsProperty)
			{
				if (e.NewValue is bool show)
					Controller.NumberButtonVisibility = show ? Visibility.Visible : Visibility.Collapsed;
			}
			if (e.Property == MaxValueProperty || e.Property == MinValueProperty)
			{
				// Both bounds are sent again together; either may be null, meaning no limit on
				// that side.
				Controller.SetRange(this.MinValue, this.MaxValue);
			}
		}
	}
}
