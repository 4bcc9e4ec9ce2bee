using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SpellingFixer30
{
	/// <summary>
	/// A word in one of the project's word lists, with how often it occurs and the saved examples of it.
	/// </summary>
	internal class SpellFixerWord
	{
		public string Value { get; set; }
		public int Count { get; set; }
		public List<string> ContextStrings { get; set; }
		/// <summary>The form the word is compared in: words with the same one are shown together.</summary>
		public string SimplifiedValue { get; set; }
	}

	/// <summary>
	/// A word list: each word, by its value.
	/// </summary>
	internal class HashtableStore : Dictionary<string, SpellFixerWord>
	{
	}

	internal class KnownGoodWordList : HashtableStore
	{
		public const string MyFilename = "KnownGoodWords.xml";
	}

	internal class WordsToCheck : HashtableStore
	{
		public const string MyFilename = "WordsToCheck.xml";
	}

	/// <summary>
	/// A word list's file, as it is kept in the project folder.
	/// </summary>
	public class SpellFixerHashtableStore
	{
		[XmlElement("Item")] public List<SpellFixerHashtableItem> Items { get; set; }

		public static SpellFixerHashtableStore LoadFromXml(string path)
		{
			using (var stream = File.OpenRead(path))
				return (SpellFixerHashtableStore)new XmlSerializer(typeof(SpellFixerHashtableStore)).Deserialize(stream);
		}
	}

	public class SpellFixerHashtableItem
	{
		[XmlAttribute] public string Key { get; set; }
		[XmlAttribute] public int Count { get; set; }
		public ContextList ContextList { get; set; }
	}

	public class ContextList
	{
		[XmlElement("Context")] public List<string> Contexts { get; set; }
	}
}
