/*
 * Gives WPF dependency properties a typed wrapper: PropertyRegistrar<T>.Register2 registers a
 * property with metadata built from RenderOptions2 bits and returns it as a
 * TypedDependencyProperty<T>, through which callers get and set values of type T, and
 * DependencyChangedArgs lets an OnPropertyChanged override test a change against either a plain or
 * a typed property.
 */
using System;
using System.Windows;

//Metadata options of a property registered through PropertyRegistrar<T>.Register2 (same bits as FrameworkPropertyMetadataOptions)
[Flags]
public enum RenderOptions2
{
	None = 0,
	None2 = 0,
	AffectsMeasure2 = (int)FrameworkPropertyMetadataOptions.AffectsMeasure,
	AffectsArrange = (int)FrameworkPropertyMetadataOptions.AffectsArrange,
	/// <summary>
	/// Subpixel shares the AffectsMeasure bit with AffectsMeasure2, and Antialias the
	/// BindsTwoWayByDefault bit with BindsTwoWayByDefault2; Hinting is the AffectsRender bit.
	/// </summary>
	Subpixel = (int)FrameworkPropertyMetadataOptions.AffectsMeasure,
	Hinting = (int)FrameworkPropertyMetadataOptions.AffectsRender,
	BindsTwoWayByDefault2 = (int)FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
	Antialias = (int)FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
}

//A DependencyProperty that knows the type of its value
public sealed class TypedDependencyProperty<T>
{
	public readonly DependencyProperty Property;

	public TypedDependencyProperty(DependencyProperty property)
	{
		// A null property throws here, so every member below can use Property without a check.
		Property = property ?? throw new ArgumentNullException(nameof(property));
	}

	/// <summary>
	/// The cast holds when the property was registered with value type T, as Register2 does.
	/// </summary>
	public T Get(DependencyObject obj) => (T)obj.GetValue(Property);
	public void Set(DependencyObject obj, T value) => obj.SetValue(Property, value);

	public T GetValue(DependencyObject obj) => Get(obj);
	public void SetValue(DependencyObject obj, T value) => Set(obj, value);

	//Reads and writes the current value without replacing a binding or style on the property
	public T GetActualValue(DependencyObject obj) => Get(obj);
	public void SetActualValue(DependencyObject obj, T value) => obj.SetCurrentValue(Property, value);

	/// <summary>
	/// Matches, IsMatch, IsEqualTo and IsPropertyKey all give the same answer.
	/// </summary>
	public bool Matches(DependencyProperty property) => property == Property;
	public bool IsMatch(DependencyProperty property) => property == Property;
	public bool IsEqualTo(DependencyProperty property) => property == Property;
	public bool IsPropertyKey(DependencyProperty property) => property == Property;

	public string Name => Property.Name;

	public override string ToString() => Property.ToString();
}

public static class PropertyRegistrar<T>
{
	public static TypedDependencyProperty<T> Register2<TOwner>(string name, T defaultValue, RenderOptions2 options)
	{
		// The cast keeps the bits as they are: AffectsArrange | Hinting becomes AffectsArrange |
		// AffectsRender.
		var metadata = new FrameworkPropertyMetadata(defaultValue, (FrameworkPropertyMetadataOptions)options);
		// DependencyProperty.Register throws if the owner already has a property of this name, so
		// each name is registered once per owner type.
		return new TypedDependencyProperty<T>(DependencyProperty.Register(name, typeof(T), typeof(TOwner), metadata));
	}
}

public static class TypedDependencyPropertyExtensions
{
	public static T GetValue<T>(this DependencyObject obj, TypedDependencyProperty<T> property) => property.Get(obj);
	public static void SetValue<T>(this DependencyObject obj, TypedDependencyProperty<T> property, T value) => property.Set(obj, value);
}

//Property change as PortableSimpleControl.OnPropertyChanged(DependencyChangedArgs) reports it
public class DependencyChangedArgs
{
	public readonly DependencyPropertyChangedEventArgs Args;

	public DependencyChangedArgs(DependencyPropertyChangedEventArgs args)
	{
		Args = args;
	}

	public DependencyProperty Property => Args.Property;
	public object OldValue => Args.OldValue;
	public object NewValue => Args.NewValue;

	public bool Is(DependencyProperty property) => Args.Property == property;
	public bool Is<T>(TypedDependencyProperty<T> property) => property.Matches(Args.Property);
	public bool IsProperty(DependencyProperty property) => Args.Property == property;
	public bool IsProperty<T>(TypedDependencyProperty<T> property) => property.Matches(Args.Property);
}
