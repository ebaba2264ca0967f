/// <summary>
/// The navigation keys a completion popup intercepts (OnCompletionKeyIntercepted): None = up one item,
/// Enter = down one item, Tab = up one page, Escape = down one page.
/// </summary>
public enum KeyCode
{
    None,
    Enter,
    Tab,
    Escape,
}
