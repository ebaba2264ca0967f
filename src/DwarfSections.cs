/*
 * Reads a DWARF abbreviation table and maps abbreviation codes to entries. For each entry, Parse
 * reads a code, a tag, a children flag and attribute/form pairs, and stops at a zero code; each
 * attribute list ends with a zero pair. While codes run 1, 2, 3 in order, entries are found by
 * position alone. From the first code that breaks this run, a dictionary records the position of
 * that code and of each later one. GetAbbrev indexes the sequential prefix directly and looks up
 * the rest in that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.ELFParser.DwarfConstants;

/// <summary>
/// A table of DWARF abbreviations.
/// </summary>
public class AbbreviationTable {

    private readonly System.Collections.Generic.List<AbbreviationTable.Abbreviation> abbreviations;
	private readonly System.Collections.Generic.Dictionary<uint, int> indexMap;
	private readonly uint sequentialCount;

    /// <summary>
	/// Initializes a new instance of the <see cref="AbbreviationTable"/>
    /// class.
	/// </summary>
	/// <param name="abbreviations">The abbreviations in table order.</param>
	/// <param name="indexMap">Map from abbreviation codes to list positions, or null.</param>
	/// <param name="sequentialCount">Number of leading abbreviations numbered sequentially.</param>
	public AbbreviationTable(System.Collections.Generic.List<AbbreviationTable.Abbreviation> abbreviations,
    System.Collections.Generic.Dictionary<uint, int> indexMap, uint sequentialCount) {

        this.abbreviations = abbreviations;
        this.indexMap = indexMap;
        this.sequentialCount = sequentialCount;
	}

    /// <summary>
	/// Gets the abbreviation with the given code.
	/// </summary>
	public AbbreviationTable.Abbreviation GetAbbrev(uint code) {

		// Codes 1 to sequentialCount still index directly; any other code must be in the map, or
		// an exception is thrown.
		if (indexMap != null) {
			if (code != 0 && code <= sequentialCount)
				return abbreviations[(int)code - 1];
			int index;
			if (!indexMap.TryGetValue(code, out index))
				throw new Exception("Invalid DWARF abbreviation index: " + code);
            return abbreviations[index];
		}
		// Without a map every code equals its position plus one, so a code of 0 or one past the
		// end is rejected.
		if (code == 0 || code > abbreviations.Count)
			throw new Exception("Invalid DWARF abbreviation index: " + code);
		return abbreviations[(int)code - 1];
	}

	/// <summary>
	/// Parses an abbreviation table.
	/// </summary>
	/// <param name="reader">The reader over the abbreviation section.</param>
	/// <param name="offset">The offset of the table.</param>
	public static AbbreviationTable Parse(DecodingHelpers.DwarfStreamReader reader, ulong offset) {
        var abbreviations = new System.Collections.Generic.List<AbbreviationTable.Abbreviation>();
        System.Collections.Generic.Dictionary<uint, int> indexMap = null;
        var sequentialCount = 0u;
        // Reading starts at the table offset and leaves the reader just past the terminating zero
        // code.
        reader.Seek((long)offset, System.IO.SeekOrigin.Begin);
        // One list is reused for every entry: it is cleared before the entry's pairs are read and
        // copied with ToArray, so entries keep separate arrays.
        var attributes = new System.Collections.Generic.List<AbbreviationTable.AttributeSpec>();

        while (true) {
            var code = reader.ReadLEB128U32();
            if (code == 0)
                break;

            var abbreviation = new AbbreviationTable.Abbreviation();
            abbreviation.Tag = (dwarf_tag)(ushort)reader.ReadLEB128U32();
			abbreviation.HasChildren = reader.ReadByte() != 0;
			attributes.Clear();
			while (true) {
                var attribute = (dwarf_attribute)(ushort)reader.ReadLEB128U32();
				var form = (dwarf_form)(ushort)reader.ReadLEB128U32();
				var implicitConst = 0L;
				if (attribute == 0 && form == 0)
					break;
				// Only implicit_const carries a signed LEB128 value inside the abbreviation; other
				// forms keep 0.
				if (form == dwarf_form.DW_FORM_implicit_const)
					implicitConst = reader.NextSLEB128();
                attributes.Add(new AbbreviationTable.AttributeSpec {Attribute = attribute, Form = form, ImplicitConst = implicitConst});
            }
			// Example: codes 1, 2, 5 give sequentialCount 2 and map code 5 to position 2, so
			// GetAbbrev(2) reads position 1 and GetAbbrev(5) uses the map.
			if (code != abbreviations.Count + 1 && indexMap == null) {
				sequentialCount = (uint)abbreviations.Count;
                indexMap = new System.Collections.Generic.Dictionary<uint, int>();
			}
			if (indexMap != null)
				indexMap[code] = abbreviations.Count;
            abbreviation.Attributes = attributes.ToArray();
            abbreviations.Add(abbreviation);
        }
        return new AbbreviationTable(abbreviations, indexMap, sequentialCount);
	}

	public struct AttributeSpec {
        public dwarf_attribute Attribute;
		public dwarf_form Form;
        public long ImplicitConst;

        public override string ToString() {
			return string.Format("{0}: {1}", Attribute, Form);
		}
	}

	public struct Abbreviation {

        public dwarf_tag Tag;
        public bool HasChildren;
        public AbbreviationTable.AttributeSpec[] Attributes;

        /// <summary>
        /// A default Abbreviation has tag 0 and reports itself invalid.
        /// </summary>
        public bool IsValid {

            get { return Tag != 0; }
		}

        public override string ToString() {
            return string.Format("{0}: {1} attributes", Tag, Attributes.Length);
        }
	}
}
