using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace SpellingFixer30
{
	/// <summary>
	/// The project file (.csf): the project's name, its Vernacular Script System and the Inconsistency Settings it
	/// uses from it, how words are compared, and its vernacular font.
	/// </summary>
	public class CscProjectStore
	{
		public string ProjectName { get; set; }
		public string ScriptSystemName { get; set; }
		/// <summary>The enabled distinctions' names, in order.</summary>
		public RuleNameList RuleNames { get; set; }
		public bool CompareDoubleChars { get; set; }
		public bool CompareCase { get; set; }
		/// <summary>The name of the locale the words are lower-cased in (e.g. "hi-IN").</summary>
		[XmlElement("Locale")] public string LocaleName { get; set; }
		[XmlIgnore] public CultureInfo Locale => string.IsNullOrEmpty(LocaleName) ? null : CultureInfo.GetCultureInfo(LocaleName);
		public string VernacularFontName { get; set; }
		public float VernacularFontSize { get; set; }

		public static CscProjectStore LoadFromXml(string path)
		{
			using (var stream = File.OpenRead(path))
				return (CscProjectStore)new XmlSerializer(typeof(CscProjectStore)).Deserialize(stream);
		}

		public void SaveToXml(string path)
		{
			using (var stream = File.Create(path))
				new XmlSerializer(typeof(CscProjectStore)).Serialize(stream, this);
		}
	}

	public class RuleNameList
	{
		[XmlElement("RuleName")] public List<string> RuleNames { get; set; }
	}
}
