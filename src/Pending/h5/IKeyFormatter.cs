// Pending (H5): IKeyFormatter from the contract file Interop.cs (owner H3). Its only caller, PageCache.SendKey,
// passes (key, keypad application mode, cursor-key application mode, shift) in these slots.
public interface IKeyFormatter
{
    string Format(Dravidor.ObjectSystem.Keyboard.PortableKeyCode key, bool control, bool shift, bool alt);
}
