/*
 * Resolves a WPF binding to the object and CLR property at the end of its path, so a value can be
 * written to the bound source. The constructor walks the dotted path from the binding's DataItem,
 * or from a fallback object. WriteValue applies this to an element's dependency property and falls
 * back to setting the property directly when the flags allow it. SetValue recurses through
 * WriteValue when the resolved target is itself a FrameworkElement with a matching dependency
 * property. Otherwise it converts through a TypeConverter if needed and assigns by reflection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.ComponentModel;
using System.Reflection;

public class DependencyValueHelper
{
    public readonly object target;
    public readonly PropertyInfo boundProperty;
    public readonly BindingExpression binding;

    public DependencyValueHelper(BindingExpression expr, object additionalTarget = null)
    {
        binding = expr;
        if(expr != null)
        {
            try
            {
                // For a path such as "Settings.Font.Size", reads Settings and then Font from the
                // source, and binds to Size on the resulting object.
                string[] pathParts = expr.ParentBinding.Path.Path.Split('.');

                if (pathParts.Length == 1)
                {
                    // The fallback object is used only when the binding has no data item.
                    target = expr.DataItem ?? additionalTarget;
                    boundProperty = target?.GetType().GetProperty(pathParts[0]);
                }
                else
                {
                    var owner = expr.DataItem ?? additionalTarget;
                    foreach (var part in pathParts.Take(pathParts.Length - 1))
                    {
                        var p = owner.GetType().GetProperty(part);
                        owner = p.GetValue(owner, new object[0]);
                        if(owner==null)
                            throw new Exception("No target for " + p.Name);
                    }

                    boundProperty = owner.GetType().GetProperty(pathParts.Last());
                    target = owner;
                }

            }
            catch
            {
            }
        }
    }

    public static void WriteValue(FrameworkElement element, DependencyProperty targetProperty, object value, AccessKind propagation = AccessKind.WriteIfUnbound)
    {
        // The element's DataContext serves as the fallback source only when UseDataContext is in
        // the flags.
        DependencyValueHelper binding = new DependencyValueHelper(element.GetBindingExpression(targetProperty), (propagation & AccessKind.UseDataContext) != 0 ? element.DataContext : null);
        // Writes directly to the element only when write-through failed and WriteIfUnbound is set.
        if (!binding.SetValue(value) && (propagation & AccessKind.WriteIfUnbound)!=0)
            element.SetValue(targetProperty, value);
    }


    public bool IsBound => boundProperty != null && target != null;

    /// <summary>True if the property had a binding when this helper was made.</summary>
    public bool WasBound => binding != null;

    public bool SetValue(object value)
    {
        if (!IsBound)
            return false;
        if(target is FrameworkElement fe)
        {
            // PropertyFilterOptions.All includes attached properties. A name match that is a
            // dependency property is written through WriteValue, so that element's own binding is
            // followed in turn.
            foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(fe, new[]{new PropertyFilterAttribute(PropertyFilterOptions.All)}))
            {
                if (p.Name == boundProperty.Name)
                {
                    var dp = DependencyPropertyDescriptor.FromProperty(p);
                    if (dp != null)
                    {
                        WriteValue(fe, dp.DependencyProperty, value, AccessKind.WriteIfUnbound);
                        return true;
                    }
                }
            }
        }
        // Looks for a TypeConverterAttribute on the value's own type and uses it only when the
        // value does not already fit the property type. A converter that cannot be created throws.
        var tca = value?.GetType().GetCustomAttributes(typeof(TypeConverterAttribute), false).FirstOrDefault() as TypeConverterAttribute;
        if(tca!=null && !boundProperty.PropertyType.IsInstanceOfType(value))
            value = (Activator.CreateInstance(Type.GetType(tca.ConverterTypeName)) as TypeConverter
                    ?? throw new Exception("Failed to create a type converter for " + tca.ConverterTypeName))
                .ConvertTo(value, boundProperty.PropertyType);

        boundProperty.SetValue(target, value, new object[0]);
        return true;
    }

}
