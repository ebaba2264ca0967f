/// <summary>An address given for a section by name, overriding the address in the ELF file (e.g. where a relocatable image was loaded)</summary>
public class SectionEntry
{
    public string Name;
    public ulong Address;

    public SectionEntry(string name, ulong address)
    {
        Name = name;
        Address = address;
    }

    public override string ToString() => $"{Name} @ 0x{Address:x}";
}
