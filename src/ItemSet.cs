    /// <summary>
    /// Holds an array of section entries as given, exposed through a read-only field.
    /// </summary>
    public class ItemSet
    {
        public readonly SectionEntry[] Items;

        public ItemSet(SectionEntry[] items)
        {
            Items = items;
        }
    }
