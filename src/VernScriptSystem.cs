using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SpellingFixer30
{
	/// <summary>
	/// A Vernacular Script System (.xml file): its transliterator, its Inconsistency Settings (distinctions), and
	/// the characters it ignores, trims or changes before words are compared.
	/// </summary>
	public class VernScriptSystem
	{
		public VernScriptSystemProperties Properties { get; set; }
		public Distinctions Distinctions { get; set; }
		public IgnoreCharacters IgnoreCharactersBeforeTransliteration { get; set; }
		public IgnoreCharacters IgnoreCharactersAfterTransliteration { get; set; }
		public ExtraPunctuation ExtraPunctuation { get; set; }
		public PreprocessDataViaRegex PreprocessDataViaRegex { get; set; }

		public static VernScriptSystem LoadFromXml(string path)
		{
			using (var stream = File.OpenRead(path))
				return (VernScriptSystem)new XmlSerializer(typeof(VernScriptSystem)).Deserialize(stream);
		}
	}

	public class VernScriptSystemProperties
	{
		[XmlAttribute] public string Name { get; set; }
		/// <summary>The name of the converter that transliterates the words (none: they're compared as they are).</summary>
		[XmlAttribute] public string TransliteratorName { get; set; }
		[XmlAttribute] public bool TransliteratorDirectionForward { get; set; } = true;
	}

	public class Distinctions
	{
		[XmlElement("Distinction")] public List<Distinction> DistinctionList { get; set; }
	}

	/// <summary>
	/// An Inconsistency Setting: the normalize rules that make words differing only in some characters compare alike.
	/// </summary>
	public class Distinction
	{
		[XmlAttribute] public string Name { get; set; }
		public string Description { get; set; }
		[XmlElement("NormalizeRule")] public List<NormalizeRule> NormalizeRules { get; set; }
	}

	public class NormalizeRule
	{
		/// <summary>"BeforeTransliteration", or none for after transliteration.</summary>
		[XmlAttribute] public string Stage { get; set; }
		public bool IsBeforeTransliteration => Stage == "BeforeTransliteration";
		[XmlAttribute] public string NormalizedForm { get; set; }
		public CharactersToNormalize CharactersToNormalize { get; set; }
	}

	public class CharactersToNormalize
	{
		[XmlElement] public List<CharacterToNormalize> CharacterToNormalize { get; set; }
	}

	public class CharacterToNormalize
	{
		[XmlAttribute] public string Value { get; set; }
	}

	public class IgnoreCharacters
	{
		[XmlElement("Character")] public List<IgnoreCharacter> Characters { get; set; }
	}

	public class IgnoreCharacter
	{
		[XmlAttribute] public string Value { get; set; }
	}

	public class ExtraPunctuation
	{
		[XmlElement("IgnorePunctuation")] public List<IgnorePunctuation> IgnorePunctuations { get; set; }
	}

	public class IgnorePunctuation
	{
		[XmlAttribute] public string Value { get; set; }
	}

	public class PreprocessDataViaRegex
	{
		[XmlElement("RegexChange")] public List<RegexChange> RegexChangeList { get; set; }
	}

	public class RegexChange
	{
		[XmlAttribute] public string Description { get; set; }
		[XmlAttribute] public string Pattern { get; set; }
		[XmlAttribute] public string ReplaceWith { get; set; }
	}
}
