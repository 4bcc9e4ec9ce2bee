namespace SpellingFixer30
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// A word from the corrections log plus the replacement words seen for it.
	/// </summary>
	internal class WordListFix
	{
		public string Word { get; set; }
		public List<string> Replacements { get; set; } = new List<string>();
		public bool InKnownGoodList { get; set; }
	}

	/// <summary>
	/// One suggested change in an analysis.
	/// </summary>
	internal class RuleSuggestion
	{
		public SuggestionKind Kind { get; set; }
		/// <summary>Short one-line summary, e.g. "Consider allowing 'ız' to repeat several times".</summary>
		public string Title { get; set; }
		/// <summary>Longer paragraph to show when the team member focuses the item.</summary>
		public string Explanation { get; set; }
		/// <summary>True if we believe this is a good suggestion, so it should start checked.</summary>
		public bool Recommended { get; set; }
		/// <summary>Statistics shown on the checklist.</summary>
		public int CorrectionsGained { get; set; } = -1;
		public int CorrectionsLost { get; set; } = -1;
		public int WordsNewlyBundled { get; set; } = -1;
		/// <summary>Fraction (0..1) of newly-bundled words that are actually corrections you've made.</summary>
		public double FractionCorrected { get; set; } = -1;

		/// <summary>
		/// What the correction corpus shows this setting accomplishing: the targeted corrections it headed off and any possible false-alarm groups. These are suggestions for review - a correction alone doesn't prove the words were different.
		/// </summary>
		public List<string> ExampleCorrections { get; set; } = new List<string>();
		public List<string> PossibleInconsistencies { get; set; } = new List<string>();
		public List<string> ExampleWords { get; set; } = new List<string>();
		internal HashSet<int> CaughtCorrections { get; set; } = new HashSet<int>();
		/// <summary>For rule changes, the examples should be real corrections from the project rather than made-up words.</summary>
		public bool IsRuleChange
		{
			get { return this.Kind == SuggestionKind.AddRule || this.Kind == SuggestionKind.TurnOnRule || this.Kind == SuggestionKind.TurnOffRule || this.Kind == SuggestionKind.MoveRule; }
		}

		public string Heading { get; set; }
		public string Question { get; set; }
		public string Note { get; set; }
		public string Action { get; set; }
		public string VernacularDifference { get; set; }

		/// <summary>Stable identifier for the item.</summary>
		public string Key
		{
			get
			{
				switch (this.Kind)
				{
					case SuggestionKind.AddRule:
						{
							// Only the first normalize rule of the new distinction goes into the
							// key; any further rules don't affect it, so two additions differing
							// only there share a key.
							var rule = this.NewDistinction?.NormalizeRules?.FirstOrDefault();
							string chars = string.Join("|", rule?.CharactersToNormalize?.CharacterToNormalize?.Select(c => c.Value) ?? Enumerable.Empty<string>());
							// Missing rule parts fall back rather than throw: no rule gives
							// "after" and an empty character list, e.g. "AddRule:after:>".
							return string.Format("{0}:{1}:{2}>{3}", this.Kind, rule?.IsBeforeTransliteration == true ? "before" : "after", chars, rule?.NormalizedForm);
						}
					case SuggestionKind.TurnOnRule:
					case SuggestionKind.TurnOffRule:
					case SuggestionKind.MoveRule:
						return string.Format("{0}:{1}", this.Kind, this.DistinctionName);
					case SuggestionKind.PreprocessRegex:
						return string.Format("{0}:{1}", this.Kind, this.Regex?.Pattern);
					case SuggestionKind.IgnoreCharacter:
					case SuggestionKind.PunctuationCharacter:
						// A null Character is keyed as a space, and only the first UTF-16 code
						// unit is used, so a surrogate pair is keyed by its high surrogate alone;
						// an empty string throws here.
						return string.Format("{0}:U+{1:X4}", this.Kind, (int)(this.Character ?? " ")[0]);
					default:
						return this.Kind.ToString();
				}
			}
		}
		public string ExamplesCaption
		{
			get
			{
				switch (this.Kind)
				{
					case SuggestionKind.TurnOffRule:
						return "Corrections you've made that this setting found (they wouldn't be found without it):";
					case SuggestionKind.AddRule:
					case SuggestionKind.TurnOnRule:
					case SuggestionKind.MoveRule:
						return "Corrections you've made that this would have found:";
					default:
						return "For example:";
				}
			}
		}
		public string GroupsCaption
		{
			get
			{
				return this.Kind == SuggestionKind.TurnOffRule
					? "Groups of words this setting puts together in which nothing has been corrected (if these really are different words, they're false alarms):"
					: "It would also put these words together, though none of them have been corrected (some may be real inconsistencies you haven't found yet; others will be false alarms):";
			}
		}
		public List<string> Examples
		{
			// Rule changes show real corrections; other kinds show ExampleWords, so filling the
			// wrong list leaves Details without examples.
			get { return this.IsRuleChange ? this.ExampleCorrections : this.ExampleWords; }
		}

		/// <summary>Text shown in the details window: the heading, the examples and groups, then the title and full explanation.</summary>
		public string Details
		{
			get
			{
				var sb = new StringBuilder();
				// The first line must stay the heading: ToReport drops it with Skip(1) because it
				// prints Heading itself.
				sb.AppendLine(this.Heading ?? this.Title);
				if (this.Examples.Any())
				{
					sb.AppendLine();
					sb.AppendLine(this.ExamplesCaption);
					foreach (var example in this.Examples)
						sb.AppendLine("    " + example);
				}
				if (this.PossibleInconsistencies.Any())
				{
					sb.AppendLine();
					sb.AppendLine(this.GroupsCaption);
					foreach (var group in this.PossibleInconsistencies)
						sb.AppendLine("    " + group);
				}

				sb.AppendLine();
				// The title appears again here, after the examples, so the details read heading,
				// evidence, then the suggestion.
				sb.AppendLine(this.Title);
				if (!String.IsNullOrEmpty(this.Explanation))
					sb.AppendLine(this.Explanation);
				return sb.ToString();
			}
		}

		/// <summary>For regex suggestions: the normalization regex to apply.</summary>
		public RegexChange Regex { get; set; }
		/// <summary>For ignore-character suggestions when the character appears in the analyzed data.</summary>
		public string Character { get; set; }
		/// <summary>For rule suggestions: the Distinction the suggestion is about.</summary>
		public string DistinctionName { get; set; }
		public Distinction NewDistinction { get; set; }
		/// <summary>For changes to the Known Good / Words to Check lists.</summary>
		public List<WordListFix> WordListFixes { get; set; }
	}

	/// <summary>
	/// Everything an analysis produced, plus a plain-text version for the clipboard.
	/// </summary>
	internal class RuleAnalysisResult
	{
		public string ProjectName { get; set; }
		public string ScriptSystemName { get; set; }

		public int NumCorrections { get; set; }
		public int NumCorrectionsBundledNow { get; set; }
		public int NumCorpusWords { get; set; }
		public double TypicalFractionCorrected { get; set; }
		public double TypicalYield { get; set; }
		public bool TooFewCorrections { get; set; }

		public List<RuleSuggestion> Suggestions { get; } = new List<RuleSuggestion>();
		/// <summary>Candidate suggestions that didn't make the checklist (too many corrections lost or too many words shown for each mistake found).</summary>
		public List<RuleSuggestion> LeftOut { get; } = new List<RuleSuggestion>();
		/// <summary>Current distinctions and their effect on corrections/words, for the report.</summary>
		public List<RuleSuggestion> RuleAudit { get; } = new List<RuleSuggestion>();

		public string Summary
		{
			get
			{
				var sb = new StringBuilder();
				sb.Append(String.Format("Of the {0} spelling corrections you've made in the '{1}' project, the current Inconsistency Settings ", this.NumCorrections, this.ProjectName)
					+ String.Format("would have bundled {0} ({1}) together with their correct spelling. ",
						this.NumCorrectionsBundledNow, Percent(this.NumCorrectionsBundledNow, this.NumCorrections)));
				if (this.TooFewCorrections)
					sb.Append("There are too few corrections yet to tell whether a setting is unhelpful, so none are suggested to be turned off (but they'll be re-checked each time you analyze). ");
				// TypicalFractionCorrected is taken as 0..1; P0 multiplies by 100, so 0.25 prints
				// as "25 %" or "25%" depending on culture.
				sb.Append(String.Format("Typically, {0:P0} of the words a setting adds to bundles are ones you've ended up correcting.",
					this.TypicalFractionCorrected));
				return sb.ToString();
			}
		}

		internal static string Percent(int n, int d)
		{
			// A zero denominator gives "0%" rather than NaN or infinity; the result follows the
			// current culture, so the report text varies by locale.
			return d == 0 ? "0%" : ((double)n / d).ToString("P1", CultureInfo.CurrentCulture);
		}

		/// <summary>Plain-text report for the clipboard.</summary>
		public string ToReport()
		{
			var sb = new StringBuilder();
			// DateTime.Now is local time, so the date in the report is the machine's local date.
			sb.AppendLine(String.Format("Inconsistency Settings analysis of '{0}' (Vernacular Script System: '{1}') on {2:yyyy-MM-dd}",
				this.ProjectName, this.ScriptSystemName, DateTime.Now));
			sb.AppendLine(this.Summary);
			sb.AppendLine(String.Format("(Words in the Known Good and Words to Check lists: {0})", this.NumCorpusWords));

			sb.AppendLine();
			sb.AppendLine("Current settings (corrections that need it / words it adds to bundles / % of those corrected):");
			foreach (var a in this.RuleAudit)
				sb.AppendLine(String.Format("    {0,-30} {1,6} {2,7} {3,6}", a.DistinctionName, a.CorrectionsLost, a.WordsNewlyBundled, FormatFraction(a.FractionCorrected)));

			// GroupBy keeps the order in which each kind first appears in Suggestions, and items
			// stay in list order within a group.
			foreach (var group in this.Suggestions.GroupBy(s => s.Kind))
			{
				sb.AppendLine();
				sb.AppendLine(String.Format("=== {0} ===", group.Key));
				foreach (var s in group)
				{
					sb.AppendLine((s.Recommended ? "[x] " : "[ ] ") + s.Title);
					if (s.IsRuleChange)
						sb.AppendLine(String.Format("      corrections: +{0} / -{1}; words newly bundled: {2}; corrected: {3}",
							Math.Max(0, s.CorrectionsGained), Math.Max(0, s.CorrectionsLost), s.WordsNewlyBundled, FormatFraction(s.FractionCorrected)));
					sb.AppendLine("      " + s.Heading);
					// Splitting on Environment.NewLine matches what AppendLine wrote; blank
					// separator lines are dropped and the rest re-indented under the item.
					foreach (var line in s.Details.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Skip(1))
						if (!String.IsNullOrWhiteSpace(line))
							sb.AppendLine("      " + line.Trim());
				}
			}

			if (this.LeftOut.Count > 0)
			{
				sb.AppendLine();
				sb.AppendLine("=== Not suggested (too many words shown for each mistake found, or too many corrections lost) ===");
				foreach (var s in this.LeftOut)
					sb.AppendLine(String.Format("    {0}: corrections +{1} / -{2}; words newly bundled: {3}", s.Title,
						Math.Max(0, s.CorrectionsGained), Math.Max(0, s.CorrectionsLost), s.WordsNewlyBundled));
			}
			return sb.ToString();
		}

		internal static string FormatFraction(double f)
		{
			// Negative means "not computed" and prints as "-"; otherwise 0.5 prints as "50%" in
			// the current culture.
			return f < 0 ? "-" : f.ToString("P0", CultureInfo.CurrentCulture);
		}
	}
}
