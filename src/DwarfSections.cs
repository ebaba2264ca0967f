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

		if (indexMap != null) {
			if (code != 0 && code <= sequentialCount)
				return abbreviations[(int)code - 1];
			int lvalue;
			if (!indexMap.TryGetValue(code, out lvalue))
				throw new Exception("Invalid DWARF abbreviation index: " + code);
            return abbreviations[lvalue];
		}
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
        var lvalue = new System.Collections.Generic.List<AbbreviationTable.Abbreviation>();
        System.Collections.Generic.Dictionary<uint, int> lvalue2 = null;
        var lvalue3 = 0u;
        reader.Seek((long)offset, System.IO.SeekOrigin.Begin);
        var lvalue4 = new System.Collections.Generic.List<AbbreviationTable.AttributeSpec>();

        while (true) {
            var lvalue5 = reader.r97();
            if (lvalue5 == 0)
                break;

            var lvalue6 = new AbbreviationTable.Abbreviation();
            lvalue6.Tag = (dwarf_tag)(ushort)reader.r97();
			lvalue6.HasChildren = reader.ReadByte() != 0;
			lvalue4.Clear();
			while (true) {
                var lvalue7 = (dwarf_attribute)(ushort)reader.r97();
				var lvalue8 = (dwarf_form)(ushort)reader.r97();
				var lvalue9 = 0L;
				if (lvalue7 == 0 && lvalue8 == 0)
					break;
				if (lvalue8 == dwarf_form.DW_FORM_implicit_const)
					lvalue9 = reader.vu2();
                lvalue4.Add(new AbbreviationTable.AttributeSpec {Attribute = lvalue7, Form = lvalue8, ImplicitConst = lvalue9});
            }
			if (lvalue5 != lvalue.Count + 1 && lvalue2 == null) {
				lvalue3 = (uint)lvalue.Count;
                lvalue2 = new System.Collections.Generic.Dictionary<uint, int>();
			}
			if (lvalue2 != null)
				lvalue2[lvalue5] = lvalue.Count;
            lvalue6.Attributes = lvalue4.ToArray();
            lvalue.Add(lvalue6);
        }
        return new AbbreviationTable(lvalue, lvalue2, lvalue3);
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

        public bool IsValid {

            get { return Tag != 0; }
		}

        public override string ToString() {
            return string.Format("{0}: {1} attributes", Tag, Attributes.Length);
        }
	}
}
