namespace Dravidor.ObjectSystem.Keyboard
{
    public enum PortableKeyCode
    {
    }
}
