/*
 * A UserControl that holds two dependency properties: Role, defaulting to BorderRole.None, and
 * Flag, defaulting to false. Each has a CLR wrapper that only reads or writes the registered
 * value. The class adds no behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class BorderWithRole : UserControl
    {
        public readonly static TypedDependencyProperty<BorderRole> RoleProperty = PropertyRegistrar<BorderRole>.Register2<BorderWithRole>(nameof(Role), BorderRole.None, RenderOptions2.None2);
        public readonly static TypedDependencyProperty<bool> FlagProperty = PropertyRegistrar<bool>.Register2<BorderWithRole>(nameof(Flag), false, RenderOptions2.None2);
        public BorderRole Role
        {
            get => RoleProperty.Get(this);
            set => RoleProperty.Set(this, value);
        }

        public bool Flag
        {
            get => FlagProperty.Get(this);
            set => FlagProperty.Set(this, value);
        }

        public BorderWithRole()
        {
        }
    }
}
