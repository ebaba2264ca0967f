/*
 * Describes a schema by ID, title and description, with an array of named fields that are each
 * typed as a string or an integer and display as their name.
 */
using System;

namespace ZalmeZa.RegularExpressions
{
    public class RegularExpressionSchema
    {
        public string ID;
        public string Title;
        public string Description;
        public Field[] Fields;

        public enum FieldType
        {
            String,
            Integer,
        }

        public struct Field
        {
            public FieldType Type;
            public string Name;
            public string Description;
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
