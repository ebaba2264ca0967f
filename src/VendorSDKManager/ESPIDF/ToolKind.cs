using System;

// Which tool an ESP-IDF checkout asks for (the "name" of a tool in tools/tools.json, e.g. xtensa-esp32-elf);
// tools of one kind compare equal whatever version they are.
public sealed class ToolKind : IEquatable<ToolKind>
{
    public readonly string Name;

    public ToolKind(string name)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
    }

    public bool Equals(ToolKind other) => other != null && StringComparer.OrdinalIgnoreCase.Equals(Name, other.Name);
    public override bool Equals(object obj) => Equals(obj as ToolKind);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
    public override string ToString() => Name;
}
