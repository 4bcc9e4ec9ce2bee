using System;
using System.Collections.Generic;
using System.Linq;

namespace SpellingFixer30
{
	/// <summary>
	/// A runtime collection of AmbiguityRules: those to apply before transliteration
	/// and those to apply after transliteration, built from the normalize rules of
	/// an ordered list of Distinctions. Build an instance once; apply it per word.
	/// </summary>
	[Serializable]
	internal class AmbiguityRules
	{
		/// <summary>
		/// Adds a rule to the appropriate collection, so the two listed are always
		/// mutually exclusive. A rule with no forms is ignored.
		/// </summary>
		public void Add(AmbiguityRule rule)
		{
			// Skipping formless rules keeps each application loop free of no-op steps.
			if (rule == null || rule.Forms.Length == 0)
				return;
			(rule.BeforeTransliteration ? BeforeTransliteration : AfterTransliteration).Add(rule);
		}

		/// <summary>
		/// Applies the BeforeTransliteration rules, in their order (the distinctions'
		/// order), to a vernacular form, yielding a canonical one.
		/// </summary>
		public string ApplyBeforeTransliteration(string vernacularWord)
		{
			// Each rule sees the output of the one before, so reordering the list can change the
			// result.
			foreach (var rule in BeforeTransliteration)
				vernacularWord = rule.Apply(vernacularWord);
			return vernacularWord;
		}

		/// <summary>
		/// As for ApplyBeforeTransliteration, but applies the AfterTransliteration rules
		/// to normalize a transliterated form.
		/// </summary>
		public string ApplyAfterTransliteration(string transliteratedWord)
		{
			foreach (var rule in AfterTransliteration)
				transliteratedWord = rule.Apply(transliteratedWord);
			return transliteratedWord;
		}

		/// <summary>
		/// True if there are no rules to apply.
		/// </summary>
		public bool IsEmpty => BeforeTransliteration.Count == 0 && AfterTransliteration.Count == 0;

		/// <summary>
		/// Builds the enabled distinctions' ambiguity rules, in the distinctions' order.
		/// missingDistinctionNames receives the names of any that are enabled, but not present.
		/// </summary>
		public static AmbiguityRules Build(
			VernScriptSystem scriptSystem, IEnumerable<string> enabledDistinctionNames,
			out List<string> missingDistinctionNames)
		{
			// A null sequence of names is treated as empty, so nothing is built and nothing is
			// reported missing.
			var enabled = new HashSet<string>(enabledDistinctionNames ?? Enumerable.Empty<string>());
			// A null script system or distinction list yields no rules, and every enabled name is
			// then reported missing.
			var distinctions = scriptSystem?.Distinctions?.DistinctionList ?? new List<Distinction>();
			// A name counts as missing only if no distinction has exactly that name; the HashSet
			// reports each such name once, even if it was given more than once.
			missingDistinctionNames = enabled
				.Where(n => !distinctions.Any(d => d.Name == n))
				.ToList();
			// Only enabled distinctions found in the list are built, in the list's order rather
			// than the enabled names' order; a name matched twice builds that distinction twice.
			return Build(distinctions.Where(d => enabled.Contains(d.Name)));
		}

		/// <summary>
		/// Builds the ambiguity rules from a sequence of distinctions, in that order, as for
		/// Build with enabledDistinctionNames.
		/// </summary>
		public static AmbiguityRules Build(IEnumerable<Distinction> distinctionsInOrder)
		{
			var rules = new AmbiguityRules();
			foreach (var distinction in distinctionsInOrder)
			{
				// A distinction with no normalize rules contributes nothing; each rule keeps the
				// distinction's name.
				foreach (var normalizeRule in distinction.NormalizeRules ?? new List<NormalizeRule>())
					rules.Add(AmbiguityRule.Create(distinction.Name, normalizeRule));
			}
			return rules;
		}

		// The rules to apply to the vernacular word, before transliteration. In order.
		public List<AmbiguityRule> BeforeTransliteration { get; } = new List<AmbiguityRule>();
		// The rules to apply to a transliterated word, after transliteration. In
		// order.
		public List<AmbiguityRule> AfterTransliteration { get; } = new List<AmbiguityRule>();
	}
}
