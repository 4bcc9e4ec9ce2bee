/*
 * Checks the analysis and the word simplification against the ExampleProject folder in the test
 * assembly's base folder. It also checks rule building, difference pairing, change-table reading,
 * markup splitting and the command handling with small inputs. The tests run one at a time across
 * the assembly; one of them replaces the process-wide Console.Error while it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpellingFixer30
{
	public class AnalysisTests
	{
		internal static readonly string ExampleFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExampleProject");

		[Fact]
		public void AnalyzingTheExampleProjectSuggestsEachKindOfChange()
		{
			// No progress callback is passed, so Analyze has to run without a reporter.
			var result = CscRuleAnalyzer.CreateForFolder(ExampleFolder, null).Analyze(null, CancellationToken.None);

			Assert.Equal(12, result.NumCorrections);
			Assert.Equal(3, result.NumCorrectionsBundledNow);
			// The kinds are compared in order, so any change in how the analysis orders its
			// suggestions fails here.
			Assert.Equal("MoveRule TurnOffRule TurnOnRule AddRule CleanUpWordLists",
				string.Join(" ", result.Suggestions.Select(s => s.Kind)));
			var move = result.Suggestions[0];
			Assert.Equal(("Retroflex n and l", true, 4, 0),
				(move.DistinctionName, move.Recommended, move.CorrectionsGained, move.CorrectionsLost));
			Assert.Equal("Vocalic l", result.Suggestions[1].DistinctionName);
			Assert.Equal(("Long and short u", 2), (result.Suggestions[2].DistinctionName, result.Suggestions[2].CorrectionsGained));
			var add = result.Suggestions[3];
			var rule = add.NewDistinction.NormalizeRules.Single();
			Assert.Equal(("ī", "i", false, 3), (rule.CharactersToNormalize.CharacterToNormalize.Single().Value,
				rule.NormalizedForm, rule.IsBeforeTransliteration, add.CorrectionsGained));
			// Each fix pairs a word with the pieces it becomes. Trailing punctuation is trimmed,
			// and a leading \f marker is split off.
			Assert.Equal(new[] { "किताब, → किताब", "\\fघर → घर" },
				result.Suggestions[4].WordListFixes.Select(f => f.Word + " → " + string.Join("+", f.Replacements)));
			Assert.Contains("[x] Move 'Retroflex n and l' to the top", result.ToReport());
		}

		[Fact]
		public void TheSimplifiedValueIsTheFormTheAnalysisComparesWordsIn()
		{
			var project = new CscProject(ExampleFolder);
			var result = CscRuleAnalyzer.Create(project, project.ScriptSystem, project.EnabledDistinctionNames,
				project.CompareDoubleChars, project.CompareCase, null).Analyze(null, CancellationToken.None);
			var words = project.m_mapS2SfwKnownGoodWords.Concat(project.m_mapS2SfwWordsToCheck).ToDictionary(w => w.Key, w => w.Value);

			// The corrections whose two words share a SimplifiedValue are those that the analysis finds bundled.
			Assert.Equal(new[] { "हँस", "चाँद", "पक्का" }, project.m_mapS2SBad2GoodWords
				.Where(c => words[c.Key].SimplifiedValue == words[c.Value].SimplifiedValue).Select(c => c.Key));
			Assert.Equal(3, result.NumCorrectionsBundledNow);
			Assert.Equal("hansa", words["हँस"].SimplifiedValue);

			// Each step is written as its After text and its distinction name. Steps that come
			// from no distinction leave the name empty, which gives the trailing slash.
			string Trace(string word) => string.Join(" ", project.TraceSimplification(word).Select(s => s.After + "/" + s.DistinctionName));
			// Only steps that change the word appear: first a before-transliteration rule from the
			// Chandrabindu distinction, then the transliteration.
			Assert.Equal("हंस/Chandrabindu hansa/", Trace("हँस"));
			// The second step has no distinction, and only collapsing double letters turns kk into
			// k, so the example project has CompareDoubleChars on.
			Assert.Equal("pakkā/ pakā/", Trace("पक्का"));
			// Here the after-transliteration rule acts on the transliterated text, and its step
			// carries the distinction's name.
			Assert.Equal("kaṇā/ kanā/Retroflex n", Trace("कणा"));
		}

		[Fact]
		public void RulesAreBuiltByStageInTheDistinctionsOrder()
		{
			NormalizeRule Rule(string stage, string normalizedForm, params string[] forms) => new NormalizeRule
			{
				Stage = stage,
				NormalizedForm = normalizedForm,
				CharactersToNormalize = new CharactersToNormalize
				{
					CharacterToNormalize = forms.Select(f => new CharacterToNormalize { Value = f }).ToList()
				}
			};
			var vss = new VernScriptSystem
			{
				Distinctions = new Distinctions
				{
					DistinctionList = new List<Distinction>
					{
						new Distinction { Name = "First", NormalizeRules = new List<NormalizeRule> { Rule(null, "x", "a", "ab") } },
						new Distinction { Name = "Second", NormalizeRules = new List<NormalizeRule> { Rule("BeforeTransliteration", "y", "e\u0301") } },
						new Distinction { Name = "Third", NormalizeRules = new List<NormalizeRule> { Rule(null, "z", "x") } },
						new Distinction { Name = "Formless", NormalizeRules = new List<NormalizeRule> { Rule(null, "q") } },
						new Distinction { Name = "Off", NormalizeRules = new List<NormalizeRule> { Rule(null, "w", "c") } },
					}
				}
			};

			// The enabled names are out of the script system's order and include one it lacks. The
			// assertions show that rules follow the Distinctions list order (First before Third).
			// Off is not enabled and gives no rule, and Formless, which has no forms, gives none
			// either.
			var rules = AmbiguityRules.Build(vss, new[] { "Third", "Missing", "Second", "First", "Formless" }, out var missing);

			Assert.Equal(new[] { "Missing" }, missing);
			Assert.Equal(new[] { "Second" }, rules.BeforeTransliteration.Select(r => r.DistinctionName));
			Assert.Equal(new[] { "First", "Third" }, rules.AfterTransliteration.Select(r => r.DistinctionName));
			// A before-transliteration form is compared in its composed form.
			Assert.Equal("yx", rules.ApplyBeforeTransliteration("\u00E9x"));
			// "ab" is replaced before "a" can split it, and Third sees what First made.
			Assert.Equal("zzc", rules.ApplyAfterTransliteration("abac"));
		}

		[Fact]
		public void DifferencesPairEachRunWhereTwoWordsDiffer()
		{
			// The common prefix ab is set aside, leaving the differing runs c and xyz. In the next
			// case, b pairs with x, and d pairs with the empty string after the shared c.
			Assert.Equal(new[] { new[] { "c", "xyz" } }, CscRuleAnalyzer.Differences("abc", "abxyz", false));
			Assert.Equal(new[] { new[] { "b", "x" }, new[] { "d", "" } }, CscRuleAnalyzer.Differences("abcd", "axc", false));
			// With false, only the combining accents differ. With true, the run takes in the base
			// letter e, keeping each letter together with its marks.
			Assert.Equal(new[] { new[] { "\u0301", "\u0300" } }, CscRuleAnalyzer.Differences("ke\u0301", "ke\u0300", false));
			Assert.Equal(new[] { new[] { "e\u0301", "e\u0300" } }, CscRuleAnalyzer.Differences("ke\u0301", "ke\u0300", true));
			Assert.Empty(CscRuleAnalyzer.Differences("same", "same", true));
		}

		[Fact]
		public void TheChangeTableIsReadFromItsQuotedLines()
		{
			string path = Path.GetTempFileName();
			File.WriteAllLines(path, new[]
			{
				"c 'not' > 'this'", "begin > use(main)", "'a b' > 'ab'", "\"it's\" > \"its\"  c note", "'x' > \"y\"",
				"'no arrow' 'here'", "'a b' > 'a-b'"
			});

			// Lines without a quoted form on both sides of > are skipped, and each side may use
			// its own kind of quote. Text after the second form is ignored, and a repeated bad
			// word keeps the last line's good word.
			Assert.Equal(new Dictionary<string, string> { { "a b", "a-b" }, { "it's", "its" }, { "x", "y" } },
				Bad2GoodMap.LoadTable(path));
			File.Delete(path);
		}

		[Fact]
		public void MarkupIsSplitOffAndPunctuationTrimmed()
		{
			Assert.False(CscProject.ContainsMarkup("घर"));
			Assert.True(CscProject.ContainsMarkup("\\fघर"));
			Assert.Equal(new[] { "घर", "पानी" }, CscProject.SplitOutMarkup("\\qt2-s\\*घर\\qt2-e\\*पानी"));
			// Between the two attributes the space is left as a piece; \fig* matches as a marker
			// with its star.
			Assert.Equal(new[] { "caption", " " }, CscProject.SplitOutMarkup("caption|src=\"x.jpg\" ref=\"9:6\"\\fig*"));
			// Trimming stops at the first kept character from each end, so the inner comma stays.
			// The | is trimmed only because it is in the extra list.
			Assert.Equal("घ,र", CscProject.TrimWhiteSpaceAndPunctuation(" «|घ,र।|", new List<char> { '|' }));
		}

		[Fact]
		public void TheStartReportsAFolderWithNoProjectAndAnUnknownCommand()
		{
			var error = new StringWriter();
			var standardError = Console.Error;
			Console.SetError(error);
			try
			{
				// The base folder holds no .csf, so the constructor's ApplicationException becomes
				// exit code 1 and its message.
				Assert.Equal(1, Program.Main(new[] { "analyze", AppDomain.CurrentDomain.BaseDirectory }));
				Assert.StartsWith("No project (.csf) file in", error.ToString());
				// An unknown command gets the usage text and exit code 2.
				Assert.Equal(2, Program.Main(new[] { "fix", ExampleFolder }));
				Assert.Contains("Usage:", error.ToString());
			}
			finally
			{
				// Restored in finally, so standard error comes back even when an assertion fails.
				Console.SetError(standardError);
			}
		}
	}
}
