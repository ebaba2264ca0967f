/*
 * Describes a font as a family name plus an integer size, and converts it to and from text of the
 * form {Font Family, Size=N}. ToString writes that text and TryParse reads it back; IsValid
 * requires both a non-empty family and a positive size.
 */
using System;

namespace Dravidor.GUI.Portable.Theming
{
	public struct PortableFontSpecifier
	{
		public string FontFamily;
		public int Size;

		public bool IsValid => !string.IsNullOrEmpty(FontFamily) && Size > 0;

		public string AsStringIfDefined
		{
			get
			{
				if (!IsValid)
					return null;
				return ToString();
			}
		}

		/// <summary>
		/// Returns the empty default when both fields equal other's, so a font identical to a
		/// reference font can be stored as unset.
		/// </summary>
		public PortableFontSpecifier DefaultIfMatches(PortableFontSpecifier other)
		{
			if (FontFamily == other.FontFamily && Size == other.Size)
				return default(PortableFontSpecifier);
			return this;
		}

		public static PortableFontSpecifier? TryParse(string text)
		{
			if (text?.StartsWith("{Font") == true && text.EndsWith("}"))
			{
				// Drops the leading "{Font" and the trailing "}": "{Font Arial, Size=12}" becomes
				// "Arial, Size=12", which gives family Arial and size 12. A bare token later in
				// the list replaces an earlier family.
				text = text.Substring(5, text.Length - 6).Trim();
				PortableFontSpecifier result = default(PortableFontSpecifier);
				foreach (string part in text.Split(','))
				{
					string token = part.Trim();
					if (token.Contains("="))
					{
						string[] pair = token.Split('=');
						if (pair.Length == 2)
						{
							string key = pair[0].Trim();
							string value = pair[1].Trim();
							if (key.Equals("Size", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int size))
								result.Size = size;
						}
					}
					else
						result.FontFamily = token;
				}

				// A missing or unparsable Size leaves 0, but text without a family is rejected.
				if (!string.IsNullOrEmpty(result.FontFamily))
					return result;
			}
			return null;
		}

		public override string ToString()
		{
			if (FontFamily == null)
				return null;
			return string.Format("{{Font {0}, Size={1}}}", FontFamily, Size);
		}
	}
}
