using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SilEncConverters40;

namespace SpellingFixer30
{
	/// <summary>
	/// A project, loaded from its folder: its settings (.csf), its Vernacular Script System, its spelling
	/// corrections (.cct) and its Known Good and Words to Check lists, each word with the form it is compared in.
	/// </summary>
	internal class CscProject
	{
		/// <summary>One of the steps that change a word before it is compared.</summary>
		internal class SimplificationStep
		{
			public string After { get; set; }
			public string Description { get; set; }
			/// <summary>The distinction whose rule made the step; none for the other steps.</summary>
			public string DistinctionName { get; set; }
		}

		// SFM markers (e.g. \f, \qt2-e, \*) and USFM attributes (e.g. |src="x.jpg").
		private static readonly Regex s_markup = new Regex(@"\\[A-Za-z0-9-]*\*?|\|?[A-Za-z-]+=""[^""]*""");

		private readonly string _projectFile;
		private readonly CscProjectStore _store;
		private readonly Func<IList<string>, IList<string>> _transliterate;
		private readonly string[] _ignoreBefore;
		private readonly string[] _ignoreAfter;
		private readonly List<char> _extraPunctuation;
		private AmbiguityRules _rules;

		public Bad2GoodMap m_mapS2SBad2GoodWords;
		public KnownGoodWordList m_mapS2SfwKnownGoodWords;
		public WordsToCheck m_mapS2SfwWordsToCheck;

		public CscProject(string projectFolder)
		{
			_projectFile = Directory.GetFiles(projectFolder, "*.csf").FirstOrDefault() ??
				throw new ApplicationException("No project (.csf) file in " + projectFolder);
			_store = CscProjectStore.LoadFromXml(_projectFile);
			string vssFile = Path.Combine(projectFolder, _store.ScriptSystemName + ".xml");
			ScriptSystem = VernScriptSystem.LoadFromXml(IsVernScriptSystemFile(vssFile)
				? vssFile : CreateVernacularScriptSystemFileSpec(_store.ScriptSystemName));
			Transliterator = GetTransliterator(ScriptSystem);
			_transliterate = CscRuleAnalyzer.CreateBatchTransliterator(Transliterator);
			_ignoreBefore = GetIgnoreStrings(ScriptSystem.IgnoreCharactersBeforeTransliteration?.Characters);
			_ignoreAfter = GetIgnoreStrings(ScriptSystem.IgnoreCharactersAfterTransliteration?.Characters);
			_extraPunctuation = (ScriptSystem.ExtraPunctuation?.IgnorePunctuations ?? new List<IgnorePunctuation>())
				.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => p.Value[0]).ToList();
			Font = new Font(_store.VernacularFontName, _store.VernacularFontSize);

			string cctFile = Directory.GetFiles(projectFolder, "*.cct").FirstOrDefault();
			m_mapS2SBad2GoodWords = cctFile != null ? Bad2GoodMap.LoadTable(cctFile) : new Bad2GoodMap();
			m_mapS2SfwKnownGoodWords = LoadWordList<KnownGoodWordList>(Path.Combine(projectFolder, KnownGoodWordList.MyFilename));
			m_mapS2SfwWordsToCheck = LoadWordList<WordsToCheck>(Path.Combine(projectFolder, WordsToCheck.MyFilename));
			SimplifyWords();
		}

		public string Name => _store.ProjectName;
		public System.Globalization.CultureInfo Locale => _store.Locale;
		public Font Font { get; }
		public DirectableEncConverter Transliterator { get; }
		public VernScriptSystem ScriptSystem { get; }
		/// <summary>The names of the distinctions (Inconsistency Settings) the project uses, in order.</summary>
		public List<string> EnabledDistinctionNames => _store.RuleNames?.RuleNames;
		/// <summary>The enabled names that the Vernacular Script System has no distinction for.</summary>
		public List<string> MissingDistinctionNames { get; private set; }
		public bool CompareDoubleChars => _store.CompareDoubleChars;
		public bool CompareCase => _store.CompareCase;

		private static T LoadWordList<T>(string path) where T : HashtableStore, new()
		{
			var words = new T();
			if (File.Exists(path))
			{
				foreach (var item in SpellFixerHashtableStore.LoadFromXml(path).Items)
					words[item.Key] = new SpellFixerWord { Value = item.Key, Count = item.Count, ContextStrings = item.ContextList?.Contexts };
			}
			return words;
		}

		/// <summary>Builds the enabled distinctions' rules and computes every word's SimplifiedValue with them.</summary>
		private void SimplifyWords()
		{
			_rules = AmbiguityRules.Build(ScriptSystem, EnabledDistinctionNames, out var missing);
			MissingDistinctionNames = missing;
			foreach (var word in m_mapS2SfwKnownGoodWords.Values.Concat(m_mapS2SfwWordsToCheck.Values))
				word.SimplifiedValue = Simplify(word.Value);
		}

		/// <summary>The form a word is compared in: the last of its simplification steps.</summary>
		public string Simplify(string word)
		{
			var steps = TraceSimplification(word);
			return steps.Count == 0 ? word : steps[steps.Count - 1].After;
		}

		/// <summary>
		/// Stops using the given distinctions: they are taken out of the enabled settings (they stay in the
		/// Vernacular Script System), the project file is saved, and every word's SimplifiedValue is computed again.
		/// </summary>
		public void TurnOffDistinctions(IEnumerable<string> distinctionNames)
		{
			EnabledDistinctionNames.RemoveAll(distinctionNames.Contains);
			_store.SaveToXml(_projectFile);
			SimplifyWords();
		}

		/// <summary>
		/// The steps that change a word before it is compared, each that changes it: the enabled distinctions'
		/// before-transliteration rules, removing the ignored characters, the transliteration, removing the
		/// characters ignored after it, lower-casing, collapsing double letters and the after-transliteration rules.
		/// </summary>
		public List<SimplificationStep> TraceSimplification(string word)
		{
			var steps = new List<SimplificationStep>();
			void Step(string after, string description, string distinctionName = null)
			{
				if (after != word)
					steps.Add(new SimplificationStep { After = after, Description = description, DistinctionName = distinctionName });
				word = after;
			}
			foreach (var rule in _rules.BeforeTransliteration)
				Step(rule.Apply(word), Describe(rule), rule.DistinctionName);
			Step(RemoveStrings(word, _ignoreBefore), "ignored characters removed");
			Step(_transliterate(new[] { word })[0] ?? string.Empty, "transliterated");
			Step(RemoveStrings(word, _ignoreAfter), "characters ignored after transliteration removed");
			if (CompareCase)
				Step(Locale != null ? word.ToLower(Locale) : word.ToLowerInvariant(), "lower-cased");
			if (CompareDoubleChars)
				Step(CollapseDoubleCharacters(word), "double letters made single");
			foreach (var rule in _rules.AfterTransliteration)
				Step(rule.Apply(word), Describe(rule), rule.DistinctionName);
			return steps;
		}

		private static string Describe(AmbiguityRule rule)
		{
			return "'" + string.Join("', '", rule.Forms) + "' → '" + rule.NormalizedForm + "'";
		}

		public string TrimWhiteSpaceAndPunctuation(string word)
		{
			return TrimWhiteSpaceAndPunctuation(word, _extraPunctuation);
		}

		/// <summary>The word without white space, punctuation or the extra punctuation characters at either end.</summary>
		public static string TrimWhiteSpaceAndPunctuation(string word, List<char> extraPunctuation)
		{
			bool IsTrimmed(char ch) => char.IsWhiteSpace(ch) || char.IsPunctuation(ch) || extraPunctuation.Contains(ch);
			return new string(word.SkipWhile(IsTrimmed).Reverse().SkipWhile(IsTrimmed).Reverse().ToArray());
		}

		public static bool ContainsMarkup(string word)
		{
			return s_markup.IsMatch(word);
		}

		/// <summary>The pieces of text left when the SFM markers and USFM attributes are split off.</summary>
		public static List<string> SplitOutMarkup(string word)
		{
			return s_markup.Split(word).Where(p => p.Length > 0).ToList();
		}

		public static string[] GetIgnoreStrings(List<IgnoreCharacter> characters)
		{
			return (characters ?? new List<IgnoreCharacter>()).Select(c => c.Value)
				.Where(v => !string.IsNullOrEmpty(v)).ToArray();
		}

		public static string RemoveStrings(string str, string[] strings)
		{
			foreach (var s in strings)
				str = str.Replace(s, string.Empty);
			return str;
		}

		/// <summary>The word with each run of one character made a single character.</summary>
		public static string CollapseDoubleCharacters(string word)
		{
			var sb = new StringBuilder();
			foreach (char ch in word)
			{
				if (sb.Length == 0 || sb[sb.Length - 1] != ch)
					sb.Append(ch);
			}
			return sb.ToString();
		}

		public static bool IsVernScriptSystemFile(string path)
		{
			if (!File.Exists(path))
				return false;
			using (var reader = XmlReader.Create(path))
				return reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == nameof(VernScriptSystem);
		}

		/// <summary>Where a named Vernacular Script System is kept when the project folder has none.</summary>
		public static string CreateVernacularScriptSystemFileSpec(string scriptSystemName)
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"SpellingFixer30", scriptSystemName + ".xml");
		}

		/// <summary>The script system's transliterator; none when it names none.</summary>
		public static DirectableEncConverter GetTransliterator(VernScriptSystem vss)
		{
			var properties = vss.Properties;
			return string.IsNullOrEmpty(properties?.TransliteratorName) ? null
				: new DirectableEncConverter(properties.TransliteratorName, properties.TransliteratorDirectionForward);
		}
	}
}
