/*
 * Four directions; Top is zero and the default.
 */
namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public enum PortableDirection
    {
        Top,
        Bottom,
        Left,
        Right
    }
}
