/*
 * Plain data structs for a configuration file template and its property classes, all public
 * fields. XmlSerializer reads and writes every field except the two marked XmlIgnore.
 */
using System.Xml.Serialization;
using MeldeTia;
using MeldeTia.Collections;
using MeldeTia.ComponentModel;
using MeldeTia.Settings;
using MeldeTia.StringTransformations;
using Dravidor.GUI.WPF;
using Dravidor.GUI.WPF.Overrides;
using MeldeTia.Trees;

namespace BSPEngine
{
	public struct ConfigurationFilePropertyClass
	{
		public SerializableRegularExpression NormalRegex;
		public SerializableRegularExpression UndefRegex;
		public int NameIndex, ValueIndex, IndentIndex;
		public string Template;
		public string UndefTemplate;
		public string[] Properties;
		public string[] Prefix, Suffix;
	}

	public struct ConfigurationFileTemplate
	{
		public string SourcePath;
		public string TargetFileName;
		public bool ExpandMacros;
		public string UserFriendlyName;
		public ConfigurationFilePropertyClass[] PropertyClasses;
		public PropertyList PropertyList;
		public SerializableRegularExpression InsertionPointRegex;
		/// <summary>
		/// The nullable bool adds a third, unset state besides true and false.
		/// </summary>
		[XmlIgnore]
		public bool? AlwaysReplace;

		[XmlIgnore]
		public string Contents;
	}
}
