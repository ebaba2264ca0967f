/*
 * Names a type together with its header and member outline. XmlSerializer writes only Name,
 * because the other two fields are marked XmlIgnore.
 */
using System.Xml.Serialization;

public struct TypeDescriptor2
{
    [XmlIgnore]
    public IUndoState Header;
    [XmlIgnore]
    public OutlineNode[] Members;
    public string Name;

    public TypeDescriptor2(IUndoState header, string name, OutlineNode[] members)
    {
        Header = header;
        Name = name;
        Members = members;
    }
}
