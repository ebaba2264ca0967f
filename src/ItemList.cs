/*
 * XML-serializable holder of an item array, with Note excluded from the XML.
 */
using System.Xml.Serialization;

public class ItemList
{
    public Item[] Items;

    [XmlIgnore]
    public string Note;
}
