using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SpellingFixer30
{
	/// <summary>
	/// Analyzes a project's spelling corrections and word lists against its inconsistency settings: what each
	/// setting in use contributes (how many of the user's corrections it helps find and how many words it puts
	/// into bundles), unused settings that would help, settings that would work better if applied first, new
	/// settings suggested by the differences in the corrections the current settings don't find, and ways to
	/// clean up the word lists or preprocess the text.  The analysis itself changes nothing.
	/// </summary>
	internal class CscRuleAnalyzer
	{
		private const char Zwj = '\u200D';
		private const char Zwnj = '\u200C';
		private const char SoftHyphen = '\u00AD';
		private static readonly Dictionary<char, string> s_invisibleCharacterNames = new Dictionary<char, string>
		{
			{ '\u00AD', "soft hyphen" },
			{ '\u200B', "zero width space" },
			{ '\u200C', "zero width non-joiner" },
			{ '\u200D', "zero width joiner" },
			{ '\u2060', "word joiner" },
			{ '\uFEFF', "zero width no-break space" },
		};

		private readonly VernScriptSystem _vss;
		private readonly List<Distinction> _distinctions;
		private readonly HashSet<string> _enabled;
		private readonly bool _compareDoubleChars;
		private readonly bool _ignoreCase;
		private readonly CultureInfo _locale;
		private readonly string[] _ignoreBefore;
		private readonly string[] _ignoreAfter;
		private readonly Func<IList<string>, IList<string>> _transliterateBatch;
		private readonly Func<string, string> _trim;
		private readonly string _projectName;

		private readonly List<string[]> _corrections = new List<string[]>(); // bad word -> good word
		private readonly Dictionary<string, int> _corpus = new Dictionary<string, int>(StringComparer.Ordinal);
		private readonly HashSet<string> _knownGood = new HashSet<string>(StringComparer.Ordinal);
		private readonly Dictionary<string, List<string>> _contexts = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		private readonly HashSet<string> _correctedWords = new HashSet<string>(StringComparer.Ordinal);
		private readonly List<string> _allWords;

		// Transliterations keyed by the prepared word, and the base strings per set of before-transliteration
		// rules, so re-evaluating many subsets of the same rules is cheap.
		private readonly Dictionary<string, string> _transliterations = new Dictionary<string, string>(StringComparer.Ordinal);
		private readonly Dictionary<string, Dictionary<string, string>> _baseStringsByPreRules =
			new Dictionary<string, Dictionary<string, string>>();

		internal CscRuleAnalyzer(string projectName, VernScriptSystem vss,
			IEnumerable<string> enabledDistinctionNames, bool compareDoubleChars, bool ignoreCase,
			CultureInfo locale, Func<IList<string>, IList<string>> transliterateBatch,
			Func<string, string> trim, IEnumerable<KeyValuePair<string, string>> corrections,
			IEnumerable<SpellFixerWord> knownGoodWords, IEnumerable<SpellFixerWord> wordsToCheck)
		{
			_projectName = projectName;
			_vss = vss;
			_distinctions = vss?.Distinctions?.DistinctionList ?? new List<Distinction>();
			_enabled = new HashSet<string>(enabledDistinctionNames ?? Enumerable.Empty<string>());
			_compareDoubleChars = compareDoubleChars;
			_ignoreCase = ignoreCase;
			_locale = locale;
			_ignoreBefore = CscProject.GetIgnoreStrings(vss?.IgnoreCharactersBeforeTransliteration?.Characters);
			_ignoreAfter = CscProject.GetIgnoreStrings(vss?.IgnoreCharactersAfterTransliteration?.Characters);
			_transliterateBatch = transliterateBatch;
			_trim = trim;
			foreach (var kvp in corrections ?? Enumerable.Empty<KeyValuePair<string, string>>())
			{
				if (string.IsNullOrEmpty(kvp.Key) || string.IsNullOrEmpty(kvp.Value) || kvp.Key == kvp.Value)
					continue;
				_corrections.Add(new[] { kvp.Key, kvp.Value });
				_correctedWords.Add(kvp.Key);
				_correctedWords.Add(kvp.Value);
			}
			void AddWords(IEnumerable<SpellFixerWord> words, bool isKnownGood)
			{
				foreach (SpellFixerWord w in words ?? Enumerable.Empty<SpellFixerWord>())
				{
					if (string.IsNullOrEmpty(w?.Value))
						continue;
					int count;
					_corpus[w.Value] = (_corpus.TryGetValue(w.Value, out count) ? count : 0) + Math.Max(1, w.Count);
					if (isKnownGood)
						_knownGood.Add(w.Value);
					if (w.ContextStrings != null && !_contexts.ContainsKey(w.Value))
						_contexts[w.Value] = w.ContextStrings;
				}
			}
			AddWords(knownGoodWords, true);
			AddWords(wordsToCheck, false);
			_allWords = _corpus.Keys.Union(_correctedWords).ToList();
		}

		/// <summary>
		/// Build an analyzer from a loaded project.  transliterator can be a different copy of the project's
		/// transliterator, so that analyzing in the background doesn't interfere with transliterating in the
		/// main application.  If it's null, this project's transliterator is used.
		/// </summary>
		internal static CscRuleAnalyzer Create(CscProject project, VernScriptSystem vss,
			IEnumerable<string> enabledDistinctionNames, bool compareDoubleChars, bool ignoreCase,
			SilEncConverters40.DirectableEncConverter transliterator)
		{
			if (project.m_mapS2SBad2GoodWords == null || project.m_mapS2SfwKnownGoodWords == null ||
				project.m_mapS2SfwWordsToCheck == null)
			{
				throw new ApplicationException("The project's data hasn't been loaded");
			}
			return new CscRuleAnalyzer(project.Name, vss, enabledDistinctionNames, compareDoubleChars, ignoreCase,
				project.Locale, CreateBatchTransliterator(transliterator ?? project.Transliterator),
				project.TrimWhiteSpaceAndPunctuation, project.m_mapS2SBad2GoodWords.ToList(),
				project.m_mapS2SfwKnownGoodWords.Values.ToList(), project.m_mapS2SfwWordsToCheck.Values.ToList());
		}

		/// <summary>
		/// Load a project's data (chosen spell-fixing options, the .cct bad/good pairs, and the knownGood and
		/// wordsToCheck hashtables) from a project folder.
		/// </summary>
		internal static CscRuleAnalyzer CreateForFolder(string projectFolder, string vssFilePath)
		{
			var projectFile = Directory.GetFiles(projectFolder, "*.csf").FirstOrDefault() ??
				throw new ApplicationException("No project (.csf) file in " + projectFolder);
			CscProjectStore store = CscProjectStore.LoadFromXml(projectFile);
			if (vssFilePath == null)
			{
				string tentative = Path.Combine(projectFolder, store.ScriptSystemName + ".xml");
				vssFilePath = CscProject.IsVernScriptSystemFile(tentative)
					? tentative
					: CscProject.CreateVernacularScriptSystemFileSpec(store.ScriptSystemName);
			}
			var vss = VernScriptSystem.LoadFromXml(vssFilePath);
			var cctFile = Directory.GetFiles(projectFolder, "*.cct").FirstOrDefault();
			var corrections = cctFile != null ? Bad2GoodMap.LoadTable(cctFile).ToList() : new List<KeyValuePair<string, string>>();
			Func<string, List<SpellFixerWord>> loadList = filename =>
			{
				string path = Path.Combine(projectFolder, filename);
				if (!File.Exists(path))
					return new List<SpellFixerWord>();
				return SpellFixerHashtableStore.LoadFromXml(path).Items.Select(i => new SpellFixerWord
				{
					Value = i.Key,
					Count = i.Count,
					ContextStrings = i.ContextList?.Contexts
				}).ToList();
			};
			List<char> trimChars = (vss.ExtraPunctuation?.IgnorePunctuations ?? new List<IgnorePunctuation>())
				.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => p.Value[0]).ToList();
			return new CscRuleAnalyzer(store.ProjectName, vss, store.RuleNames?.RuleNames,
				store.CompareDoubleChars, store.CompareCase, store.Locale,
				CreateBatchTransliterator(CscProject.GetTransliterator(vss)),
				w => CscProject.TrimWhiteSpaceAndPunctuation(w, trimChars),
				corrections, loadList(KnownGoodWordList.MyFilename), loadList(WordsToCheck.MyFilename));
		}

		/// <summary>Wrap a transliterator so that words are sent in batches joined by newlines, which is much
		/// faster than transliterating them one at a time; if any batch fails, the words are transliterated
		/// one at a time.</summary>
		internal static Func<IList<string>, IList<string>> CreateBatchTransliterator(
			SilEncConverters40.DirectableEncConverter transliterator)
		{
			if (transliterator == null)
				return words => words.ToList();
			return words =>
			{
				var result = new List<string>(words.Count);
				const int kBatchSize = 500;
				for (int start = 0; start < words.Count; start += kBatchSize)
				{
					var batch = words.Skip(start).Take(kBatchSize).ToList();
					string[] converted = null;
					// A word that contains a newline would split into extra lines and shift every
					// result after it. Such a batch goes one word at a time instead.
					if (!batch.Any(w => w.Contains("\n")))
					{
						try
						{
							converted = (transliterator.Convert(string.Join("\n", batch)) ??
								string.Empty).Split('\n');
						}
						catch
						{
						}
					}
					// If the line count doesn't match the batch, the words can't be paired with
					// their results. The whole batch is then redone one word at a time, and
					// SafeConvert returns the unchanged word for any word that throws.
					if (converted == null || converted.Length != batch.Count)
						converted = batch.Select(w => SafeConvert(transliterator, w)).ToArray();
					// Converters that write CRLF leave a '\r' at the end of each line after the
					// split on '\n', so it is trimmed here.
					result.AddRange(converted.Select(c => c?.TrimEnd('\r')));
				}
				return result;
			};
		}

		private static string SafeConvert(SilEncConverters40.DirectableEncConverter transliterator, string word)
		{
			try
			{
				return transliterator.Convert(word);
			}
			catch
			{
				return word;
			}
		}

		private List<Distinction> CurrentDistinctions
		{
			get { return _distinctions.Where(d => _enabled.Contains(d.Name)).ToList(); }
		}

		private AmbiguityRules Rules(IEnumerable<Distinction> distinctionsInOrder)
		{
			return AmbiguityRules.Build(distinctionsInOrder);
		}

		private static string Signature(IEnumerable<AmbiguityRule> rules)
		{
			return string.Join("\x01", rules.Select(r => r.ToString()));
		}

		/// <summary>For every word: the transliteration with the settings that only normalize characters
		/// (the "before" stage) applied, the ignored characters removed, then lower-cased and with its
		/// double letters collapsed if those settings are on.  Cached per set of before-stage actions.</summary>
		private Dictionary<string, string> BaseStrings(AmbiguityRules rules)
		{
			string key = Signature(rules.BeforeTransliteration);
			Dictionary<string, string> cached;
			if (_baseStringsByPreRules.TryGetValue(key, out cached))
				return cached;
			// The word is prepared by applying the before-stage rules and then removing the
			// before-ignore strings, in that order. Several words can end up with the same
			// prepared form, and each distinct form is transliterated only once.
			var prepared = _allWords.ToDictionary(w => w, w => CscProject.RemoveStrings(
				rules.ApplyBeforeTransliteration(w), _ignoreBefore), StringComparer.Ordinal);
			// Every prepared form has to be in _transliterations before the loop below looks it
			// up, or the lookup throws.
			EnsureTransliterated(prepared.Values);
			cached = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (var kvp in prepared)
				cached[kvp.Key] = Simplify(CscProject.RemoveStrings(_transliterations[kvp.Value], _ignoreAfter));
			_baseStringsByPreRules[key] = cached;
			return cached;
		}

		private void EnsureTransliterated(IEnumerable<string> preparedWords)
		{
			List<string> missing = preparedWords.Where(w => !_transliterations.ContainsKey(w)).Distinct().ToList();
			if (missing.Count == 0)
				return;
			IList<string> results = _transliterateBatch(missing);
			for (int i = 0; i < missing.Count; i++)
				_transliterations[missing[i]] = results[i] ?? string.Empty;
		}

		private string Simplify(string transliterated)
		{
			string result = transliterated ?? string.Empty;
			if (_ignoreCase)
				result = _locale != null ? result.ToLower(_locale) : result.ToLowerInvariant();
			if (_compareDoubleChars)
				result = CscProject.CollapseDoubleCharacters(result);
			return result;
		}

		/// <summary>What the corpus looks like with a given set of enabled settings (in the user's order).</summary>
		private class Evaluation
		{
			public Dictionary<string, string> Keys;        // word -> key (final comparison string)
			public Dictionary<string, int> GroupSizes;     // key -> number of words on that key
			public bool[] Bundled;                         // per correction: is its bad/good pair in one bundle?
			public int NumBundled;
		}

		/// <summary>How often one difference between the bad and good spellings occurs among the corrections.</summary>
		private class DifferenceStats
		{
			public string From;
			public string To;
			public int FromOnGoodSide;
			public int ToOnGoodSide;
			public HashSet<int> Corrections = new HashSet<int>();
		}

		private Evaluation Evaluate(IEnumerable<Distinction> distinctionsInOrder)
		{
			AmbiguityRules rules = Rules(distinctionsInOrder);
			Dictionary<string, string> bases = BaseStrings(rules);
			var keys = new Dictionary<string, string>(bases.Count, StringComparer.Ordinal);
			foreach (var kvp in bases)
				keys[kvp.Key] = rules.ApplyAfterTransliteration(kvp.Value);
			var groupSizes = new Dictionary<string, int>(StringComparer.Ordinal);
			foreach (string w in _corpus.Keys)
			{
				string key = keys[w];
				// An empty key means the word has nothing left to compare, for example when
				// everything in it is ignored. It is left out of every bundle.
				if (string.IsNullOrEmpty(key))
					continue;
				int n;
				groupSizes[key] = (groupSizes.TryGetValue(key, out n) ? n : 0) + 1;
			}
			var eval = new Evaluation { Keys = keys, GroupSizes = groupSizes, Bundled = new bool[_corrections.Count] };
			for (int i = 0; i < _corrections.Count; i++)
			{
				string key = keys[_corrections[i][0]];
				// A correction counts as found only when both spellings land on the same non-empty
				// key. Two words that both become empty don't count.
				if (!string.IsNullOrEmpty(key) && key == keys[_corrections[i][1]])
				{
					eval.Bundled[i] = true;
					eval.NumBundled++;
				}
			}
			return eval;
		}

		private int GroupSize(Evaluation eval, string word)
		{
			string key = eval.Keys[word];
			int size;
			return string.IsNullOrEmpty(key) || !eval.GroupSizes.TryGetValue(key, out size) ? 0 : size;
		}

		/// <summary>
		/// Work out how a candidate change affects the current situation: how many of the user's corrections it
		/// finds that the current settings don't (and vice versa), and how many words it puts into bundles they
		/// weren't in, with what fraction of those having been part of one of the user's corrections.
		/// </summary>
		private void Measure(RuleSuggestion suggestion, Evaluation with, Evaluation without)
		{
			var gained = new List<int>();
			var lost = new List<int>();
			for (int i = 0; i < _corrections.Count; i++)
			{
				// Corrections found by both or by neither evaluation cancel out. Only the ones
				// whose state changes between the two are counted.
				if (with.Bundled[i] && !without.Bundled[i])
					gained.Add(i);
				else if (!with.Bundled[i] && without.Bundled[i])
					lost.Add(i);
			}
			// Turning a setting off reverses this: corrections found only because it's on are the ones that
			// would no longer be found without it.
			bool turnOff = suggestion.Kind == SuggestionKind.TurnOffRule;
			suggestion.CorrectionsGained = turnOff ? lost.Count : gained.Count;
			suggestion.CorrectionsLost = turnOff ? gained.Count : lost.Count;
			// These are always the indices found by "with" and not by "without", even for turn-off
			// suggestions. For a turn-off, that means the corrections the setting is needed for.
			suggestion.CaughtCorrections = new HashSet<int>(gained);
			suggestion.ExampleCorrections = gained
				.Select(i => _corrections[i][0] + "  →  " + _corrections[i][1]).Take(8).ToList();

			// Words that are in a bundle with the change but not without it, and how many of them have been
			// part of one of the user's corrections.
			var newlyBundled = _corpus.Keys.Where(w => GroupSize(with, w) > 1 && GroupSize(without, w) <= 1).ToList();
			suggestion.WordsNewlyBundled = newlyBundled.Count;
			// -1 means there were no newly bundled words. The callers test for a value below 0 and
			// treat it as "no evidence" rather than as a low fraction.
			suggestion.FractionCorrected = newlyBundled.Count == 0 ? -1 :
				(double)newlyBundled.Count(w => _correctedWords.Contains(w)) / newlyBundled.Count;

			// The new bundles that contain none of the corrected words, as examples of possible false alarms.
			var newKeys = new HashSet<string>(newlyBundled.Select(w => with.Keys[w]), StringComparer.Ordinal);
			var wordsByKey = new Dictionary<string, List<string>>(StringComparer.Ordinal);
			foreach (string w in _corpus.Keys)
			{
				string key = with.Keys[w];
				if (!string.IsNullOrEmpty(key) && newKeys.Contains(key))
				{
					List<string> words;
					if (!wordsByKey.TryGetValue(key, out words))
						wordsByKey[key] = words = new List<string>();
					words.Add(w);
				}
			}
			// Only bundles that none of the user's corrections touched are listed. They are
			// ordered by total corpus frequency, with up to 8 bundles and 4 words from each.
			suggestion.PossibleInconsistencies = wordsByKey.Values
				.Where(list => !list.Any(w => _correctedWords.Contains(w)))
				.OrderByDescending(list => list.Sum(w => _corpus[w]))
				.Take(8)
				.Select(list => string.Join("  ~  ", list.OrderByDescending(w => _corpus[w]).Take(4)))
				.ToList();
		}

		/// <summary>
		/// Align two strings (longest common subsequence) and return each run where they differ as a pair of
		/// substrings.  If keepCombiningMarksWithBase is true, a difference that starts with a combining mark
		/// also includes the character before it on both sides.
		/// </summary>
		internal static List<string[]> Differences(string a, string b, bool keepCombiningMarksWithBase)
		{
			// Longest-common-subsequence alignment; these words are short, so the table is small.
			int la = a.Length, lb = b.Length;
			var lcs = new int[la + 1, lb + 1];
			// lcs[i, j] holds the length of the longest common subsequence of a[i..] and b[j..].
			// It is filled from the ends so the walk below can look ahead. The row and column at
			// index la and lb stay 0.
			for (int i = la - 1; i >= 0; i--)
			{
				for (int j = lb - 1; j >= 0; j--)
					lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
			}
			var result = new List<string[]>();
			int ia = 0, ib = 0, startA = 0, startB = 0;
			bool inDiff = false;
			void Flush(int endA, int endB)
			{
				if (!inDiff)
					return;
				// Keep a combining mark together with the character it sits on.
				if (keepCombiningMarksWithBase && startA > 0 && startB > 0 &&
					(IsCombining(a, startA, endA) || IsCombining(b, startB, endB)))
				{
					startA--;
					startB--;
				}
				result.Add(new[] { a.Substring(startA, endA - startA), b.Substring(startB, endB - startB) });
				inDiff = false;
			}
			while (ia < la && ib < lb)
			{
				if (a[ia] == b[ib])
				{
					Flush(ia, ib);
					ia++;
					ib++;
				}
				else
				{
					if (!inDiff)
					{
						inDiff = true;
						startA = ia;
						startB = ib;
					}
					// On a tie, the character in a is skipped first, so deletions from a come
					// before insertions from b within a run. This keeps the pairs the same from
					// one run to the next.
					if (lcs[ia + 1, ib] >= lcs[ia, ib + 1])
						ia++;
					else
						ib++;
				}
			}
			// When one string runs out first, the rest of the other one is a single difference,
			// and it merges with any difference that was still open. For example, "abc" vs "abxyz"
			// gives one pair, "c" / "xyz".
			if (ia < la || ib < lb)
			{
				if (!inDiff)
				{
					inDiff = true;
					startA = ia;
					startB = ib;
				}
				ia = la;
				ib = lb;
			}
			Flush(ia, ib);
			return result;
		}

		private static bool IsCombining(string s, int start, int end)
		{
			if (start >= end)
				return false;
			var category = CharUnicodeInfo.GetUnicodeCategory(s[start]);
			return category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark;
		}

		/// <summary>The word in compatibility-composed form without zero-width joiners and non-joiners.</summary>
		private static string VernacularForDiff(string word)
		{
			return word.Normalize(NormalizationForm.FormKC)
				.Replace(Zwj.ToString(), null).Replace(Zwnj.ToString(), null);
		}

		/// <summary>Count how often each difference between the bad and good spellings appears among the
		/// corrections at the indices given, for some view of the words (e.g. vernacular words, or the
		/// transliterated words minus the characters that end up ignored).  Differences containing whitespace
		/// are skipped, and isAlreadyEquivalent drops differences that the existing settings already make
		/// equivalent.</summary>
		private List<DifferenceStats> CollectDifferences(IEnumerable<int> correctionIndices,
			Func<string, string> view, bool keepCombiningMarksWithBase, Func<string, string, bool> isAlreadyEquivalent)
		{
			var stats = new Dictionary<string, DifferenceStats>(StringComparer.Ordinal);
			foreach (int i in correctionIndices)
			{
				string viewedBad = view(_corrections[i][0]);
				string viewedGood = view(_corrections[i][1]);
				if (viewedBad == null || viewedGood == null || viewedBad == viewedGood)
					continue;
				List<string[]> diffs = Differences(viewedBad, viewedGood, keepCombiningMarksWithBase);
				// Only corrections that differ in one or two places are counted.
				if (diffs.Count == 0 || diffs.Count > 2)
					continue;
				foreach (string[] pair in diffs)
				{
					if (pair[0].Any(char.IsWhiteSpace) || pair[1].Any(char.IsWhiteSpace))
						continue;
					if (isAlreadyEquivalent(pair[0], pair[1]))
						continue;
					// Order the two sides so that a difference and its reverse are counted together.
					bool swap = string.CompareOrdinal(pair[0], pair[1]) > 0;
					string from = swap ? pair[1] : pair[0];
					string to = swap ? pair[0] : pair[1];
					string key = from + "\x01" + to;
					DifferenceStats s;
					if (!stats.TryGetValue(key, out s))
						stats[key] = s = new DifferenceStats { From = from, To = to };
					s.Corrections.Add(i);
					// Count which of the two forms was on the good side of the correction.
					if (pair[1] == from)
						s.FromOnGoodSide++;
					else
						s.ToOnGoodSide++;
				}
			}
			return stats.Values.OrderByDescending(s => s.Corrections.Count).ToList();
		}

		/// <summary>A normalize rule (optionally applied before transliteration) suggested from a difference
		/// in the corrections' words.</summary>
		private Distinction CreateDistinction(DifferenceStats stat, bool beforeTransliteration, int support,
			int numCorrections)
		{
			// Normalize towards the form that was more often on the good side of the corrections.
			string normalized, ignored;
			// When one side is empty, the rule removes the other string. Its NormalizedForm is
			// then empty, which the titles and explanations later read as "with or without".
			if (string.IsNullOrEmpty(stat.From) || string.IsNullOrEmpty(stat.To))
			{
				// A string that's missing on one side: it's normalized to nothing.
				normalized = string.IsNullOrEmpty(stat.From) ? stat.To : stat.From;
				ignored = string.Empty;
			}
			else if (stat.FromOnGoodSide >= stat.ToOnGoodSide)
			{
				normalized = stat.To;
				ignored = stat.From;
			}
			else
			{
				normalized = stat.From;
				ignored = stat.To;
			}
			string title = string.IsNullOrEmpty(ignored)
				? "with or without '" + normalized + "'"
				: "'" + normalized + "' ~ '" + ignored + "'";
			if (beforeTransliteration)
				title += " (vernacular)";
			return new Distinction
			{
				Name = title,
				Description = string.Format(
					"Suggested by the Inconsistency Settings analysis on {0:yyyy-MM-dd}: this difference was in {1} of the ",
					DateTime.Today, support) +
					string.Format("{0} spelling corrections that the other settings didn't find. ", numCorrections),
				NormalizeRules = new List<NormalizeRule>
				{
					new NormalizeRule
					{
						// A null Stage leaves the rule at the default stage, after
						// transliteration.
						Stage = beforeTransliteration ? "BeforeTransliteration" : null,
						NormalizedForm = ignored,
						CharactersToNormalize = new CharactersToNormalize
						{
							CharacterToNormalize = new List<CharacterToNormalize>
							{
								new CharacterToNormalize { Value = normalized }
							}
						}
					}
				}
			};
		}

		/// <summary>Analyze.  Safe (it doesn't change any data).  Throws OperationCanceledException if
		/// cancelled.</summary>
		public RuleAnalysisResult Analyze(Action<string, int> progress, CancellationToken cancel)
		{
			if (progress == null)
				progress = (s, n) => { };
			var result = new RuleAnalysisResult
			{
				ProjectName = _projectName,
				ScriptSystemName = _vss?.Properties?.Name,
				NumCorrections = _corrections.Count,
				NumCorpusWords = _corpus.Count,
				TooFewCorrections = _corrections.Count < 200,
			};
			progress("Transliterating the words...", 2);
			List<Distinction> enabled = CurrentDistinctions;

			// --- How well the current settings do ---
			Evaluation current = Evaluate(enabled);
			result.NumCorrectionsBundledNow = current.NumBundled;
			cancel.ThrowIfCancellationRequested();

			var ruleSuggestions = new List<RuleSuggestion>();
			int i = 0;

			// --- What each setting in use contributes ---
			foreach (Distinction distinction in enabled)
			{
				progress("Checking the '" + distinction.Name + "' setting...",
					5 + 25 * i++ / Math.Max(1, enabled.Count));
				Evaluation without = Evaluate(enabled.Where(d => d != distinction));
				var suggestion = new RuleSuggestion
				{
					Kind = SuggestionKind.TurnOffRule,
					DistinctionName = distinction.Name,
					Title = "Turn off '" + distinction.Name + "'"
				};
				Measure(suggestion, current, without);
				suggestion.Explanation =
					string.Format("Without this setting, {0} of your corrections wouldn't have been found ", suggestion.CorrectionsLost) +
					string.Format("(and {0} would be found that currently aren't). ", Math.Max(0, suggestion.CorrectionsGained)) +
					string.Format("It puts {0} words into bundles that they wouldn't otherwise be in, ", suggestion.WordsNewlyBundled) +
					"of which " + RuleAnalysisResult.FormatFraction(suggestion.FractionCorrected) + " have been part of a correction.";
				ruleSuggestions.Add(suggestion);
				result.RuleAudit.Add(suggestion);
				cancel.ThrowIfCancellationRequested();
			}

			// Calibrate against the project's own settings: the median fraction corrected and the median yield
			// of the settings in use that put at least 10 words into bundles.
			var measured = ruleSuggestions.Where(r => r.WordsNewlyBundled >= 10).ToList();
			var typicalPrecisions = measured.Select(r => r.FractionCorrected).OrderBy(p => p).ToList();
			var typicalYields = measured.Select(r => (double)r.CorrectionsLost / r.WordsNewlyBundled)
				.OrderBy(p => p).ToList();
			// The value at index Count/2 is the upper median. For example, the sorted list [0.1,
			// 0.3, 0.5, 0.9] gives 0.5. With no setting that bundles at least 10 words, both
			// values fall back to 0.2.
			double typical = typicalPrecisions.Count > 0 ? typicalPrecisions[typicalPrecisions.Count / 2] : 0.2;
			double typicalYield = typicalYields.Count > 0 ? typicalYields[typicalYields.Count / 2] : 0.2;
			result.TypicalFractionCorrected = typical;
			result.TypicalYield = typicalYield;
			// A suggestion needs a net gain of at least 5 corrections, or 0.5% of them, whichever
			// is larger. With 3000 corrections that is max(5, 15) = 15. worthSomething for the
			// same project is max(2, 6) = 6.
			int minUsefulGain = Math.Max(5, (int)Math.Ceiling(0.005 * _corrections.Count));
			int worthSomething = Math.Max(2, (int)(0.002 * _corrections.Count));
			bool IsWorthIt(RuleSuggestion s) => IsWorthItCriteria(s, minUsefulGain, typical, typicalYield);

			// Settings that are suggested to be moved aren't also suggested to be turned off.
			var moved = new HashSet<string>();

			// --- Move a setting to the top: settings are applied in order, so a setting listed earlier that
			// changes the same characters first can keep a later one from working.
			foreach (Distinction distinction in enabled.Skip(1))
			{
				// Only the order changes here. The same set of settings is used, with this one
				// moved to the front.
				Evaluation alone = Evaluate(new[] { distinction }.Concat(enabled.Where(d => d != distinction)));
				// A cheap first check on the net count. Measure below checks gained minus lost
				// again, because the net count can hide corrections that are lost.
				if (alone.NumBundled - current.NumBundled < 3)
					continue;
				var suggestion = new RuleSuggestion
				{
					Kind = SuggestionKind.MoveRule,
					DistinctionName = distinction.Name,
					Title = "Move '" + distinction.Name + "' to the top (so it's applied before the other settings)"
				};
				Measure(suggestion, alone, current);
				if (suggestion.CorrectionsGained - suggestion.CorrectionsLost >= 3)
				{
					suggestion.Recommended = suggestion.CorrectionsLost <= 0.1 * suggestion.CorrectionsGained &&
						(suggestion.FractionCorrected < 0 || suggestion.FractionCorrected >= 0.75 * typical);
					suggestion.Explanation =
						"Settings are applied in the order they're listed, so a setting can be prevented from working by one listed before it that changes the same characters first. " +
						string.Format("If '{0}' were applied first, {1} more of your corrections would have been found",
							distinction.Name, suggestion.CorrectionsGained) +
						(suggestion.CorrectionsLost > 0 ? string.Format(" (and {0} fewer)", suggestion.CorrectionsLost) : null) +
						string.Format(", and {0} more words would be put into bundles, of which ", suggestion.WordsNewlyBundled) +
						RuleAnalysisResult.FormatFraction(suggestion.FractionCorrected) + " have been part of a correction.";
					result.Suggestions.Add(suggestion);
					moved.Add(distinction.Name);
				}
			}

			// A setting that is already suggested for moving is kept out of the turn-off
			// suggestions, because the two suggestions would contradict each other.
			foreach (RuleSuggestion a in ruleSuggestions.Where(r => !moved.Contains(r.DistinctionName)))
			{
				// CorrectionsGained here is the count of corrections found only without the
				// setting, so a value of 0 or less together with no lost corrections and no
				// bundles means the setting has no effect at all.
				if (a.CorrectionsLost == 0 && a.CorrectionsGained <= 0 && a.WordsNewlyBundled == 0)
				{
					// The setting doesn't change any actual words in this project at all, so turning it off
					// can't change any results or bundles; the suggestion is just about keeping the list of
					// settings tidy.
					a.Recommended = true;
					a.Explanation = "This setting makes no difference to how any of the words in your data are compared " +
						"(e.g. because the characters it changes never occur at the point it's applied). " + a.Explanation;
				}
				else if (!result.TooFewCorrections && a.CorrectionsLost <= worthSomething)
				{
					a.Recommended = true;
					a.Explanation = "This setting rarely helps find the kinds of inconsistencies you've been correcting. " +
						a.Explanation;
				}
				else if (!result.TooFewCorrections && a.CorrectionsLost < 0.01 * _corrections.Count &&
					((a.FractionCorrected >= 0 && a.FractionCorrected < typical / 2) || (a.WordsNewlyBundled >= 10 &&
					(double)a.CorrectionsLost / a.WordsNewlyBundled < typicalYield / 4)))
				{
					// This branch still shows the suggestion, but as not recommended. The settings
					// that fall through to the else are not shown at all.
					a.Recommended = false;
					a.Explanation = "This setting mostly creates bundles of words you haven't needed to correct " +
						"(false alarms). " + a.Explanation;
				}
				else
					continue;
				a.Explanation += " Turning it off doesn't remove it from the Vernacular Script System file, " +
					"so later analyses will re-check whether newer data shows that it's worth turning back on.";
				result.Suggestions.Add(a);
			}
			// A change that is not recommended is left out when it loses more than a quarter as
			// many corrections as it gains, or when it finds fewer than 30% of the typical
			// corrections per bundled word.
			bool ShouldLeaveOut(RuleSuggestion s) => !s.Recommended &&
				(s.CorrectionsLost > 0.25 * s.CorrectionsGained ||
				(s.WordsNewlyBundled > 0 && (double)s.CorrectionsGained / s.WordsNewlyBundled < 0.3 * typicalYield));

			// --- Settings in the script system that this project doesn't use ---
			var unused = _distinctions.Where(d => !_enabled.Contains(d.Name)).ToList();
			i = 0;
			foreach (Distinction distinction in unused)
			{
				progress("Checking the (unused) '" + distinction.Name + "' setting...",
					30 + 10 * i++ / Math.Max(1, unused.Count));
				// Filtering _distinctions keeps the user's order, so the unused setting is tried
				// at its place in the script system's list rather than first.
				Evaluation added = Evaluate(_distinctions.Where(d => _enabled.Contains(d.Name) || d == distinction));
				var suggestion = new RuleSuggestion
				{
					Kind = SuggestionKind.TurnOnRule,
					DistinctionName = distinction.Name,
					Title = "Turn on '" + distinction.Name + "'"
				};
				Measure(suggestion, added, current);
				if (suggestion.CorrectionsGained - suggestion.CorrectionsLost >= 1)
				{
					suggestion.Recommended = IsWorthIt(suggestion);
					if (ShouldLeaveOut(suggestion))
						result.LeftOut.Add(suggestion);
					else
					{
						suggestion.Explanation = "This setting is in the '" + result.ScriptSystemName +
							"' Vernacular Script System, but this project doesn't use it. " +
							string.Format("With it, {0} more of your corrections would have been found",
								suggestion.CorrectionsGained) +
							(suggestion.CorrectionsLost > 0 ? string.Format(" (and {0} fewer)", suggestion.CorrectionsLost) : null) +
							string.Format(". It would put {0} more words into bundles, of which ", suggestion.WordsNewlyBundled) +
							RuleAnalysisResult.FormatFraction(suggestion.FractionCorrected) + " have been part of a correction.";
						result.Suggestions.Add(suggestion);
						cancel.ThrowIfCancellationRequested();
					}
				}
			}

			// --- Find what other settings might help ---
			progress("Looking for patterns in the corrections the current settings don't find...", 40);
			var missed = Enumerable.Range(0, _corrections.Count).Where(k => !current.Bundled[k]).ToList();
			AmbiguityRules currentRules = Rules(enabled);
			Dictionary<string, string> currentBases = BaseStrings(currentRules);
			// At least 3 of the missed corrections must share a difference, or 0.2% of them for
			// larger sets. For example, 2000 missed corrections gives max(3, 4) = 4.
			int minSupport = Math.Max(3, (int)(0.002 * missed.Count));
			// Differences are collected both in the form the words are compared in now and in the vernacular
			// form (for settings applied before transliteration).
			List<DifferenceStats> asSeenDiffs = CollectDifferences(missed, w => currentBases[w], true,
				(x, y) => currentRules.ApplyAfterTransliteration(x) == currentRules.ApplyAfterTransliteration(y))
				.Where(s => s.Corrections.Count >= minSupport).Take(30).ToList();
			List<DifferenceStats> wordDiffs = CollectDifferences(missed, VernacularForDiff, false,
				(x, y) => CscProject.RemoveStrings(x, _ignoreBefore) == CscProject.RemoveStrings(y, _ignoreBefore))
				.Where(s => s.Corrections.Count >= minSupport).Take(20).ToList();
			var candidates = new List<RuleSuggestion>();
			var candidateSources = new List<(DifferenceStats Diff, bool BeforeTransliteration)>();
			candidateSources.AddRange(asSeenDiffs.Select(d => (d, false)));
			candidateSources.AddRange(wordDiffs.Select(d => (d, true)));
			int j = 0;
			foreach ((DifferenceStats diff, bool beforeTransliteration) in candidateSources)
			{
				progress("Trying out possible new settings...",
					45 + 45 * j++ / Math.Max(1, candidateSources.Count));
				Distinction toTry = CreateDistinction(diff, beforeTransliteration, diff.Corrections.Count, missed.Count);
				// The new setting is tried ahead of all the settings in use, so none of them can
				// change its characters first.
				Evaluation added = Evaluate(new[] { toTry }.Concat(enabled));
				var suggestion = new RuleSuggestion
				{
					Kind = SuggestionKind.AddRule,
					NewDistinction = toTry
				};
				Measure(suggestion, added, current);
				if (suggestion.CorrectionsGained - suggestion.CorrectionsLost >= 3)
				{
					// Index 0 is always there: CreateDistinction makes exactly one normalize rule
					// with one character entry.
					NormalizeRule rule = toTry.NormalizeRules[0];
					string ignored = rule.CharactersToNormalize.CharacterToNormalize[0].Value;
					string whichWords = string.IsNullOrEmpty(rule.NormalizedForm)
						? "words with and without '" + ignored + "'"
						: "words that differ only by '" + ignored + "' vs. '" + rule.NormalizedForm + "'";
					string example = suggestion.ExampleCorrections.Count > 0
						? " (e.g. " + suggestion.ExampleCorrections[0] + ")" : null;
					suggestion.Title = "Add '" + toTry.Name + "'" + example;
					suggestion.Explanation = "A new setting to compare " + whichWords +
						(beforeTransliteration ? ", in the vernacular form of the word (i.e. before it's transliterated)"
							: ", in the transliterated form of the word") +
						string.Format(". With it, {0} more of your corrections would have been found",
							suggestion.CorrectionsGained) +
						(suggestion.CorrectionsLost > 0 ? string.Format(" (but {0} that are found now wouldn't be)", suggestion.CorrectionsLost) : null) +
						string.Format(". It would put {0} more words into bundles, of which ", suggestion.WordsNewlyBundled) +
						RuleAnalysisResult.FormatFraction(suggestion.FractionCorrected) + " have been part of a correction " +
						string.Format("(the current settings typically have {0:P0}).", typical);
					// The date and count that CreateDistinction put in the description are
					// completed here with the measured gain.
					toTry.Description += string.Format("With it, {0} more corrections would have been found.",
						suggestion.CorrectionsGained);
					candidates.Add(suggestion);
					cancel.ThrowIfCancellationRequested();
				}
			}
			var shown = new List<RuleSuggestion>();
			// This starts from the corrections caught by recommended turn-on and move suggestions.
			// Turn-off suggestions are left out because their caught set holds the corrections
			// they would lose.
			var findsAlready = new HashSet<int>(result.Suggestions
				.Where(s => s.Recommended && s.Kind != SuggestionKind.TurnOffRule)
				.SelectMany(s => s.CaughtCorrections));
			// The Select sets Recommended as it goes. It must run before the ordering loop below,
			// which sorts on Recommended.
			foreach (RuleSuggestion s in candidates.Select(c =>
			{
				c.Recommended = IsWorthIt(c);
				return c;
			}))
			{
				if (ShouldLeaveOut(s))
					result.LeftOut.Add(s);
			}
			foreach (RuleSuggestion s in candidates.Where(c => !result.LeftOut.Contains(c))
				.OrderByDescending(c => c.Recommended).ThenByDescending(c => c.CorrectionsGained - c.CorrectionsLost)
				.ThenByDescending(c => c.FractionCorrected))
			{
				// Skip a setting if most of the corrections it finds are already found by the settings
				// suggested before it.
				if (s.CaughtCorrections.Count(findsAlready.Contains) >= 0.7 * s.CaughtCorrections.Count)
					continue;
				shown.Add(s);
				// Only candidates that are recommended or lose little add to the caught set. A
				// weak candidate doesn't cause a stronger one after it to be skipped.
				if (s.Recommended || s.CorrectionsLost <= 0.1 * s.CorrectionsGained)
					findsAlready.UnionWith(s.CaughtCorrections);
				if (shown.Count >= 20)
					break;
			}
			result.Suggestions.AddRange(shown);

			// --- Look for problems in the data rather than the settings ---
			progress("Checking the word lists for things to clean up...", 92);
			AddDataSuggestions(result);

			foreach (RuleSuggestion s in result.Suggestions)
				DescribeInPlainLanguage(s, typicalYield);
			progress("Done", 100);
			return result;
		}

		/// <summary>Show a part of a difference: "(nothing)" if it's empty, and a combining mark on a dotted
		/// circle.</summary>
		private static string ShowPart(string part)
		{
			if (string.IsNullOrEmpty(part))
				return "(nothing)";
			var category = CharUnicodeInfo.GetUnicodeCategory(part[0]);
			return category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark ||
				category == UnicodeCategory.EnclosingMark ? "◌" + part : part;
		}

		/// <summary>What the differences among a hypothetical change's example words are in the words' actual
		/// vernacular (e.g. "ṇ / ṟ", or "pə / pe"), up to two different ways of writing it.</summary>
		private string DescribeVernacularDifference(IEnumerable<int> correctionIndices)
		{
			var counts = new Dictionary<string, int>(StringComparer.Ordinal);
			foreach (int i in correctionIndices)
			{
				List<string[]> diffs = Differences(VernacularForDiff(_corrections[i][0]),
					VernacularForDiff(_corrections[i][1]), false);
				if (diffs.Count != 1)
					continue;
				string[] pair = diffs[0].OrderBy(p => p.Length).ThenBy(p => p, StringComparer.Ordinal).ToArray();
				string key = ShowPart(pair[0]) + " / " + ShowPart(pair[1]);
				int c;
				counts[key] = counts.TryGetValue(key, out c) ? c + 1 : 1;
			}
			var top = counts.OrderByDescending(kvp => kvp.Value).Take(2).ToList();
			if (top.Count == 0)
				return null;
			// The second pattern is shown only if it occurs at least half as often as the first.
			// The division is integer division, so with a top count of 3 a count of 1 is enough.
			return top.Count > 1 && top[1].Value >= top[0].Value / 2
				? top[0].Key + "  or  " + top[1].Key : top[0].Key;
		}

		private static string DescribeYield(int found, int words, double typicalYield, string verb)
		{
			if (found <= 0 || words <= 0)
				return null;
			// For example, 4 corrections over 50 words gives round(12.5) = 12, "1 in 12". The .NET
			// Math.Round default rounds to even, so 12.5 becomes 12. A typical yield of 0.08 gives
			// a scale of round(12.5) = 12.
			int one = Math.Max(1, (int)Math.Round((double)words / found));
			int scale = typicalYield > 0 ? Math.Max(1, (int)Math.Round(1 / typicalYield)) : 0;
			return string.Format(" That's about 1 real mistake for every {0} words it {1}", one, verb) +
				(scale > 0 ? string.Format(" (your settings typically: about 1 in {0}).", scale) : ".");
		}

		/// <summary>Fill in the wording the non-experts see for a suggestion (the existing English text stays in
		/// Title/Explanation), including which part of the words a new setting is really about.</summary>
		private void DescribeInPlainLanguage(RuleSuggestion s, double typicalYield)
		{
			if (s.IsRuleChange)
				s.VernacularDifference = DescribeVernacularDifference(s.CaughtCorrections);
			string part = s.VernacularDifference != null ? " (mostly: " + s.VernacularDifference + ")" : null;
			string lost = s.CorrectionsLost > 0 ? string.Format(" (but {0} that are found now wouldn't be)", s.CorrectionsLost) : null;
			int dataCount = s.WordListFixes?.Count ?? 0;
			string yield = DescribeYield(s.CorrectionsGained, s.WordsNewlyBundled, typicalYield, "would show you");
			string lostYield = DescribeYield(s.CorrectionsLost, s.WordsNewlyBundled, typicalYield, "shows you");
			switch (s.Kind)
			{
				case SuggestionKind.AddRule:
					s.Heading = s.VernacularDifference != null
						? "Spellings that differ by  " + s.VernacularDifference
						: "Spellings that differ like this: " + s.NewDistinction.Name;
					s.Question = "Should the Spelling Fixer show you words that differ only like this, " +
						"as possible inconsistencies?";
					s.Note = string.Format("Of your {0} corrections, this would have found {1} more{2}. ",
						_corrections.Count, s.CorrectionsGained, lost) +
						string.Format("It would also show you {0} more words to check.{1}", s.WordsNewlyBundled, yield);
					s.Action = s.VernacularDifference != null
						? "Look for spellings that differ by  " + s.VernacularDifference
						: "Add the setting " + s.NewDistinction.Name;
					break;
				case SuggestionKind.TurnOffRule:
					s.Heading = s.CorrectionsLost == 0 && s.WordsNewlyBundled == 0
						? "The '" + s.DistinctionName + "' setting makes no difference for your data"
						: "The '" + s.DistinctionName + "' setting finds few of the kinds of mistakes you correct" + part;
					s.Question = "Turn off the '" + s.DistinctionName + "' setting? " +
						"(You can turn it back on at any time, and the next analysis will check it again.)";
					s.Note = s.CorrectionsLost == 0 && s.WordsNewlyBundled == 0
						? "None of your corrections needed it, and it doesn't put any words together, so " +
							"turning it off changes nothing (it just makes the list of settings shorter)."
						: string.Format("It found only {0} of your {1} corrections, but it shows you {2} words to check " +
							"that you wouldn't otherwise have to.{3}",
							s.CorrectionsLost, _corrections.Count, s.WordsNewlyBundled, lostYield);
					s.Action = "Turn off the '" + s.DistinctionName + "' setting";
					break;
				case SuggestionKind.TurnOnRule:
					s.Heading = "The '" + s.DistinctionName + "' setting (which you aren't using) would find more of your mistakes" + part;
					s.Question = "Turn on the '" + s.DistinctionName + "' setting?";
					s.Note = string.Format("It would have found {0} more of your {1} corrections{2}, and would show you " +
						"{3} more words to check.{4}", s.CorrectionsGained, _corrections.Count, lost, s.WordsNewlyBundled, yield);
					s.Action = "Turn on the '" + s.DistinctionName + "' setting";
					break;
				case SuggestionKind.MoveRule:
					s.Heading = "The '" + s.DistinctionName + "' setting isn't getting a chance to work" + part;
					s.Question = "Apply the '" + s.DistinctionName + "' setting before the other settings, " +
						"so it can work?";
					s.Note = "The settings are applied in order, and one before it changes the same letters first. " +
						string.Format("Applied first, it would have found {0} more of your corrections{1}.",
							s.CorrectionsGained, lost);
					s.Action = "Apply the '" + s.DistinctionName + "' setting first";
					break;
				case SuggestionKind.CleanUpWordLists:
					s.Heading = "Words with formatting codes or punctuation stuck to them";
					s.Question = "Clean up these words (in the Known Good and Words to Check lists)?";
					s.Note = string.Format("{0} words in your lists have things like '\\f' or '\\qt2-e' stuck to them, " +
						"so they aren't compared with the same words without them.", dataCount);
					s.Action = string.Format("Clean up {0} words with formatting codes or punctuation stuck to them", dataCount);
					break;
				case SuggestionKind.RemoveWords:
					s.Heading = "Words written in a different script (e.g. English)";
					s.Question = "Remove these words from the Words to Check list?";
					s.Note = string.Format("{0} words in the Words to Check list aren't in the script the rest of your " +
						"words are in (they probably come from formatting codes).", dataCount);
					s.Action = string.Format("Remove {0} words written in a different script", dataCount);
					break;
				case SuggestionKind.PreprocessRegex:
					s.Heading = s.Title;
					s.Question = "Add this step, so this doesn't get into the word lists again?";
					s.Note = "This is a step that's done to the text before it's split into words. " +
						"The examples are from your text.";
					s.Action = s.Title;
					break;
				case SuggestionKind.IgnoreCharacter:
					s.Heading = "Words with " + Describe(s.Character[0]) + " inside them";
					s.Question = "Ignore the " + Describe(s.Character[0]) + " when comparing words?";
					s.Note = "These words have " + Describe(s.Character[0]) + " in them, " +
						"so they aren't compared with the same words without it.";
					s.Action = "Ignore the " + Describe(s.Character[0]) + " inside words";
					break;
				case SuggestionKind.PunctuationCharacter:
					s.Heading = "Words that begin or end with " + Describe(s.Character[0]);
					s.Question = "Treat " + Describe(s.Character[0]) + " as punctuation (i.e. not part of words)?";
					s.Action = "Treat " + Describe(s.Character[0]) + " as punctuation";
					break;
			}
		}

		/// <summary>Whether a setting change is worth recommending: it finds enough more corrections while
		/// losing few, the words it bundles have been corrected about as often as with the current settings,
		/// and it finds enough corrections for the words it bundles.</summary>
		private static bool IsWorthItCriteria(RuleSuggestion suggestion, int minUsefulGain, double typicalPrecision,
			double typicalYield)
		{
			bool enough = suggestion.CorrectionsGained - suggestion.CorrectionsLost >= minUsefulGain &&
				suggestion.CorrectionsLost <= 0.1 * suggestion.CorrectionsGained;
			bool relevant = suggestion.FractionCorrected < 0 || suggestion.FractionCorrected >= 0.9 * typicalPrecision;
			bool efficient = suggestion.WordsNewlyBundled <= 0 ||
				(double)suggestion.CorrectionsGained / suggestion.WordsNewlyBundled >= 0.5 * typicalYield;
			return enough && relevant && efficient;
		}

		/// <summary>For the dialog: the number of the user's corrections that would be found if the given
		/// setting changes were all applied together, and (in wordsNewlyBundled) the number of words that would
		/// be put into bundles they aren't in now.</summary>
		public int EstimateCombined(IEnumerable<RuleSuggestion> suggestions, out int wordsNewlyBundled)
		{
			var chosen = suggestions.Where(s => s.IsRuleChange).ToList();
			var turnOff = new HashSet<string>(chosen.Where(s => s.Kind == SuggestionKind.TurnOffRule)
				.Select(s => s.DistinctionName));
			var turnOn = new HashSet<string>(chosen.Where(s => s.Kind == SuggestionKind.TurnOnRule)
				.Select(s => s.DistinctionName));
			var moveFirst = new HashSet<string>(chosen.Where(s => s.Kind == SuggestionKind.MoveRule)
				.Select(s => s.DistinctionName));
			IEnumerable<Distinction> newSettings = chosen.Where(s => s.Kind == SuggestionKind.AddRule)
				.Select(s => s.NewDistinction);
			// Filtering _distinctions keeps the script system's order, so settings turned on fall
			// into their list position instead of going to the end.
			List<Distinction> kept = _distinctions.Where(d => (_enabled.Contains(d.Name) && !turnOff.Contains(d.Name)) ||
				turnOn.Contains(d.Name)).ToList();
			// New settings come first, then the moved settings, then the rest in their current order.
			IEnumerable<Distinction> inOrder = newSettings.Concat(kept.Where(d => moveFirst.Contains(d.Name)))
				.Concat(kept.Where(d => !moveFirst.Contains(d.Name)));
			Evaluation currentEval = Evaluate(CurrentDistinctions);
			Evaluation with = Evaluate(inOrder);
			wordsNewlyBundled = _corpus.Keys.Count(w => GroupSize(with, w) > 1 && GroupSize(currentEval, w) <= 1);
			return with.NumBundled;
		}

		/// <summary>Letters, combining marks, ZWJ and ZWNJ count as word-forming.</summary>
		private static bool IsWordForming(char ch)
		{
			if (ch == Zwj || ch == Zwnj)
				return true;
			var category = CharUnicodeInfo.GetUnicodeCategory(ch);
			return char.IsLetter(ch) ||
				category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark ||
				category == UnicodeCategory.EnclosingMark;
		}

		private static bool IsLatinLetter(char ch)
		{
			// Latin here covers U+0000–U+024F and Latin Extended Additional, U+1E00–U+1EFF.
			return char.IsLetter(ch) && (ch <= '\u024F' || (ch >= '\u1E00' && ch <= '\u1EFF'));
		}

		/// <summary>Name an invisible character (or any other character) so the user knows what it is.</summary>
		private static string Describe(char ch)
		{
			string name;
			if (s_invisibleCharacterNames.TryGetValue(ch, out name) ||
				CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.Format)
			{
				return string.Format("{0} (U+{1:X4})", name ?? "invisible character", (int)ch);
			}
			return string.Format("'{0}' (U+{1:X4})", ch, (int)ch);
		}

		/// <summary>
		/// Suggest changes to the word lists and the preprocessing: cleaning up words that have SFM markers or
		/// punctuation attached, removing words that are in a different script, preprocessing regular
		/// expressions for USFM markup, ignoring an invisible character found inside words, treating punctuation
		/// between two words as a word break, and adding characters at the ends of words to the punctuation list.
		/// </summary>
		private void AddDataSuggestions(RuleAnalysisResult result)
		{
			var fixes = new List<WordListFix>();
			foreach (string w in _corpus.Keys)
			{
				var split = CscProject.ContainsMarkup(w) ? CscProject.SplitOutMarkup(w)
					: new List<string> { w };
				var replacement = split.Select(_trim).Where(p => !string.IsNullOrEmpty(p)).ToList();
				// A fix is made when the word splits into more than one piece, trims down to
				// nothing, or changes when trimmed. An empty list of replacements means the word
				// is removed.
				if (replacement.Count != 1 || replacement[0] != w)
				{
					fixes.Add(new WordListFix
					{
						Word = w,
						InKnownGoodList = _knownGood.Contains(w),
						Replacements = replacement
					});
				}
			}
			if (fixes.Count > 0)
			{
				result.Suggestions.Add(new RuleSuggestion
				{
					Kind = SuggestionKind.CleanUpWordLists,
					Recommended = true,
					Title = string.Format("Clean up {0} word list entries that have SFM markers or punctuation attached", fixes.Count),
					Explanation = "These entries have SFM markers (e.g. '\\f', '\\qt2-e'), USFM attributes (e.g. src=\"...\"), " +
						"or punctuation still attached to them, so they can't be bundled with the same word without them. " +
						"Each will be replaced by the word(s) without the markup " +
						"(markers are now split off automatically as words are added, so this shouldn't happen again). " +
						"This is saved as soon as you apply it.",
					WordListFixes = fixes,
					ExampleWords = fixes.Take(12)
						.Select(f => f.Word + "  →  " + (f.Replacements.Any() ? string.Join(" + ", f.Replacements) : "(removed)")).ToList()
				});
			}

			// Words already being fixed here are left out of the checks below.
			var fixedWords = new HashSet<string>(fixes.Select(f => f.Word));
			var allWords = _corpus.Keys.Where(w => !fixedWords.Contains(w)).ToList();

			// Words written entirely in Latin script in a project whose words are mostly in another script;
			// known-good words are left alone.
			var otherScript = allWords.Where(w => !_knownGood.Contains(w) &&
				w.Any(char.IsLetter) && w.Where(char.IsLetter).All(IsLatinLetter)).ToList();
			// Latin-only words are suggested for removal only when more than 80% of the other
			// words contain a non-Latin letter.
			if (allWords.Count(w => w.Any(ch => char.IsLetter(ch) && !IsLatinLetter(ch))) > 0.8 * allWords.Count &&
				otherScript.Count > 0)
			{
				result.Suggestions.Add(new RuleSuggestion
				{
					Kind = SuggestionKind.RemoveWords,
					Recommended = true,
					Title = string.Format("Remove {0} words written in Latin script from the Words to Check list", otherScript.Count),
					Explanation = "Most of the words in this project aren't written in Latin script, but these are " +
						"(e.g. English words from figure or milestone attributes, or footnote markers). " +
						"Removing them keeps them out of the bundles. " +
						"(If they come back, a preprocessing regular expression to remove the text they come from may be suggested below.)",
					WordListFixes = otherScript.Select(w => new WordListFix { Word = w }).ToList(),
					ExampleWords = otherScript.OrderByDescending(w => _corpus[w]).Take(20).ToList()
				});
			}

			// Preprocessing regular expressions for USFM markup found in the words' contexts, unless the
			// project already has the same pattern.
			var existingPatterns = new HashSet<string>(_vss?.PreprocessDataViaRegex?.RegexChangeList
				?.Select(r => r.Pattern) ?? new List<string>());
			var allContexts = _contexts.Values.SelectMany(c => c ?? new List<string>()).ToList();
			void SuggestRegexFor(string pattern, string replaceWith, string description, string title)
			{
				if (existingPatterns.Contains(pattern))
					return; // something already does this
				var rx = new Regex(pattern);
				var examples = allContexts.Where(c => rx.IsMatch(c)).Distinct().Take(6).ToList();
				if (examples.Count == 0)
					return;
				result.Suggestions.Add(new RuleSuggestion
				{
					Kind = SuggestionKind.PreprocessRegex,
					Recommended = true,
					Title = title,
					Explanation = description + " (pattern: " + pattern + ", replaced with: '" + replaceWith + "')",
					Regex = new RegexChange { Description = description, Pattern = pattern, ReplaceWith = replaceWith },
					ExampleWords = examples
				});
			}
			SuggestRegexFor(@"\\qt\d*-[se]\b[^\\]*\\\*", " ",
				"Remove USFM quotation milestones, including their attributes (e.g. '\\qt2-s |Lamech\\*' and '\\qt2-e\\*')",
				"Add a preprocessing step to remove quotation milestones (\\qt-s ... \\*)");
			SuggestRegexFor(@"\\fig\s+([^|\\]*)(\|[^\\]*)?\\fig\*", " $1 ",
				"Remove USFM figure markup and attributes (keeping the caption of USFM 3 style figures, e.g. '\\fig caption|src=\"x.jpg\" ref=\"9:6\"\\fig*')",
				"Add a preprocessing step to remove figure attributes (\\fig caption|src=... \\fig*)");

			var alreadyIgnored = new HashSet<string>((_ignoreBefore ?? new string[0]).Concat(_ignoreAfter ?? new string[0]));
			// This is one string of apostrophe-like characters. They are looked for inside words
			// (for the ignore suggestion) and are excluded from the word-break check.
			var alreadyPunctuation = new List<string> { "’‘ʼʻ´`" };

			// Format characters, soft hyphens and apostrophe-like characters inside words that aren't ignored yet.
			var invisibleCandidates = new Dictionary<char, List<string>>();
			foreach (string w in allWords)
			{
				// Characters at the ends of words are skipped here. Words shorter than 3
				// characters are never checked.
				for (int i = 1; i < w.Length - 1; i++) // only characters inside the word
				{
					char ch = w[i];
					if ((CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.Format && ch != SoftHyphen &&
						!alreadyPunctuation.Any(p => p.IndexOf(ch) >= 0)) ||
						alreadyIgnored.Contains(ch.ToString()))
					{
						continue;
					}
					List<string> words;
					if (!invisibleCandidates.TryGetValue(ch, out words))
						invisibleCandidates[ch] = words = new List<string>();
					if (!words.Contains(w))
						words.Add(w);
				}
			}
			foreach (var kvp in invisibleCandidates.Where(k => k.Value.Count >= 2))
			{
				// Only suggested if the character survives transliteration.
				string prepared = CscProject.RemoveStrings(kvp.Value.First(), _ignoreBefore);
				EnsureTransliterated(new[] { prepared });
				// A character that transliteration removes or changes has no effect on comparison
				// anyway, so no suggestion is made. Only the first example word is checked.
				if (_transliterations[prepared].IndexOf(kvp.Key) < 0)
					continue;
				result.Suggestions.Add(new RuleSuggestion
				{
					Kind = SuggestionKind.IgnoreCharacter,
					Recommended = true,
					Character = kvp.Key.ToString(),
					Title = string.Format("Ignore {0} inside words ({1} words have it)", Describe(kvp.Key), kvp.Value.Count),
					Explanation = string.Format("The character {0} occurs inside {1} words, so they aren't compared with the same words ", Describe(kvp.Key), kvp.Value.Count) +
						"without it. This adds it to the 'Ignore Characters After Transliteration' list.",
					ExampleWords = kvp.Value.Take(12).ToList()
				});
			}

			// Punctuation between two letters that joins two words that are each already in the lists.
			var puncCandidates = new Dictionary<char, List<string>>();
			foreach (string word in allWords)
			{
				for (int i = 1; i < word.Length - 1; i++)
				{
					char ch = word[i];
					if (!char.IsPunctuation(ch) || ch == '-' || ch == '\\' || ch == SoftHyphen ||
						alreadyPunctuation.Any(p => p.IndexOf(ch) >= 0) || ch == '\'' ||
						CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.DashPunctuation ||
						!IsWordForming(word[i - 1]) || !IsWordForming(word[i + 1]))
					{
						continue;
					}
					// Every part of the split must already be a corpus word. An empty part, from
					// two of the same character in a row, is never a key, so the check fails and
					// the word is skipped.
					if (!word.Split(ch).All(_corpus.ContainsKey))
						continue; // only where each part is already a word
					List<string> found;
					if (!puncCandidates.TryGetValue(ch, out found))
						puncCandidates[ch] = found = new List<string>();
					if (!found.Contains(word))
						found.Add(word);
				}
			}
			foreach (var kvp in puncCandidates.Where(k => k.Value.Count >= 2))
			{
				// The lookbehind allows a letter or a mark before the character, and the lookahead
				// requires a letter after it. This matches the IsWordForming test closely but not
				// exactly, since ZWJ and ZWNJ count there and not here.
				string pattern = @"(?<=[\p{L}\p{M}])" + Regex.Escape(kvp.Key.ToString()) + @"(?=\p{L})";
				if (existingPatterns.Contains(pattern))
					continue;
				result.Suggestions.Add(new RuleSuggestion
				{
					Kind = SuggestionKind.PreprocessRegex,
					Recommended = true,
					Title = string.Format("Treat {0} between two words as a word break ({1} words)", Describe(kvp.Key), kvp.Value.Count),
					Explanation = "These entries are two words joined by " + Describe(kvp.Key) + " with no space, " +
						"and each part is already a word in your lists. This adds a preprocessing step to replace it with " +
						"a space when it's between letters (punctuation is otherwise only trimmed from the ends of words). " +
						"After applying it, clean up or re-check the existing entries.",
					Regex = new RegexChange
					{
						Description = "Treat " + Describe(kvp.Key) + " between letters as a word break",
						Pattern = pattern,
						ReplaceWith = " "
					},
					ExampleWords = kvp.Value.Take(12).ToList()
				});
			}

			// Characters at the start or end of words that aren't letters, digits, whitespace or punctuation.
			var punctuationCandidates = new Dictionary<char, List<string>>();
			foreach (string w in allWords)
			{
				// w is never empty, because empty words are never added to _corpus. For a
				// one-character word, the same character is checked twice, but the Contains check
				// adds the word only once.
				foreach (char ch in new[] { w[0], w[w.Length - 1] })
				{
					if (IsWordForming(ch) || char.IsDigit(ch) || char.IsWhiteSpace(ch) || char.IsPunctuation(ch) ||
						ch == '\\')
					{
						continue;
					}
					List<string> words;
					if (!punctuationCandidates.TryGetValue(ch, out words))
						punctuationCandidates[ch] = words = new List<string>();
					if (!words.Contains(w))
						words.Add(w);
				}
			}
			foreach (var kvp in punctuationCandidates.Where(k => k.Value.Count >= 3))
			{
				result.Suggestions.Add(new RuleSuggestion
				{
					Kind = SuggestionKind.PunctuationCharacter,
					Recommended = true,
					Character = kvp.Key.ToString(),
					Title = string.Format("Add {0} to the punctuation list ({1} words begin or end with it)", Describe(kvp.Key), kvp.Value.Count),
					Explanation = string.Format("{0} words begin or end with {1}, which isn't being trimmed off as punctuation. ", kvp.Value.Count, Describe(kvp.Key)) +
						"This adds it to the extra punctuation list (after which, the existing entries can be cleaned up by analyzing again).",
					ExampleWords = kvp.Value.Take(12).ToList()
				});
			}
		}
	}
}
