/*
 * Shows an analysis's suggestions one at a time, storing each answer under the suggestion's Key.
 * After every answer it recomputes the analyzer's estimate for the suggestions answered Yes. Run
 * analyzes the project, returns early when there is nothing to show, and otherwise opens the form.
 * When the form closes, Run writes each suggestion's choice and title. The constructor reads the
 * first suggestion at once, so the result must hold at least one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SpellingFixer30
{
	/// <summary>
	/// Steps through an analysis's suggestions one at a time, recording the user's answer to each, with an
	/// estimate of what the changes answered Yes would do together. Nothing is applied.
	/// </summary>
	internal class SuggestionReviewForm : Form
	{
		public SuggestionReviewForm(Font vernacularFont, CscRuleAnalyzer analyzer, RuleAnalysisResult result)
		{
			_analyzer = analyzer;
			_result = result;
			Text = "Inconsistency Settings suggestions";
			Size = new Size(920, 720);

			View = new SuggestionView(vernacularFont, result.Summary) { Dock = DockStyle.Fill };
			View.ChoiceChanged += (s, choice) =>
			{
				// Answers are keyed by Key, not by position, so they stay put when the user moves
				// Back and Next. The answer always belongs to the suggestion the view is showing.
				_choices[View.Suggestion.Key] = choice;
				UpdateEstimate();
			};
			_labelEstimate.Dock = DockStyle.Bottom;
			_labelEstimate.AutoSize = true;
			_labelEstimate.Padding = new Padding(8);
			var buttonBack = new Button { Text = "< &Back", AutoSize = true };
			var buttonNext = new Button { Text = "&Next >", AutoSize = true };
			buttonBack.Click += (s, e) => ShowSuggestion(_index - 1);
			buttonNext.Click += (s, e) => ShowSuggestion(_index + 1);
			var panelButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
			panelButtons.Controls.Add(buttonNext);
			panelButtons.Controls.Add(buttonBack);
			Controls.Add(View);
			Controls.Add(_labelEstimate);
			Controls.Add(panelButtons);

			ShowSuggestion(0);
			// Computed once before any answer, so the label opens with an empty Yes set.
			UpdateEstimate();
		}

		internal SuggestionView View { get; }

		internal string Estimate => _labelEstimate.Text;

		/// <summary>The choice recorded for a suggestion: Undecided until it's answered.</summary>
		internal SuggestionChoice ChoiceOf(RuleSuggestion suggestion)
		{
			return _choices.TryGetValue(suggestion.Key, out var choice) ? choice : SuggestionChoice.Undecided;
		}

		private void ShowSuggestion(int index)
		{
			// The index is clamped, so Back on the first or Next on the last suggestion shows the
			// same one again. For example, with 5 suggestions, index 5 becomes 4 and index -1
			// becomes 0.
			_index = Math.Max(0, Math.Min(_result.Suggestions.Count - 1, index));
			var suggestion = _result.Suggestions[_index];
			View.Show(suggestion, ChoiceOf(suggestion), string.Format("{0} of {1}", _index + 1, _result.Suggestions.Count));
		}

		private void UpdateEstimate()
		{
			// Only suggestions answered Yes are passed in; Undecided and any other choice are left
			// out of the estimate.
			int found = _analyzer.EstimateCombined(
				_result.Suggestions.Where(s => ChoiceOf(s) == SuggestionChoice.Yes), out int wordsNewlyBundled);
			_labelEstimate.Text = string.Format("With the changes you've said Yes to, {0} of your {1} corrections " +
				"would be found (now {2}), and {3} more words would be put into bundles.",
				found, _result.NumCorrections, _result.NumCorrectionsBundledNow, wordsNewlyBundled);
		}

		/// <summary>Analyzes the project and shows its suggestions; when the window closes, prints each one's
		/// title with the choice made.</summary>
		public static int Run(CscProject project)
		{
			var analyzer = CscRuleAnalyzer.Create(project, project.ScriptSystem, project.EnabledDistinctionNames,
				project.CompareDoubleChars, project.CompareCase, null);
			var result = analyzer.Analyze(Program.ReportProgress, CancellationToken.None);
			// An empty result returns before the form is built.
			if (result.Suggestions.Count == 0)
			{
				Console.WriteLine("The analysis has no suggestions.");
				return 0;
			}
			using (var form = new SuggestionReviewForm(project.Font, analyzer, result))
			{
				DialogOwner.ShowDialog(form);
				foreach (var suggestion in result.Suggestions)
					Console.WriteLine(form.ChoiceOf(suggestion) + ": " + suggestion.Title);
			}
			return 0;
		}

		private readonly CscRuleAnalyzer _analyzer;
		private readonly RuleAnalysisResult _result;
		/// <summary>
		/// Holds only suggestions that have been answered; ChoiceOf treats a missing Key as
		/// Undecided.
		/// </summary>
		private readonly Dictionary<string, SuggestionChoice> _choices = new Dictionary<string, SuggestionChoice>();
		private readonly Label _labelEstimate = new Label();
		private int _index;
	}
}
