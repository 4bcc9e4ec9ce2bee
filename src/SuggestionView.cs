/*
 * Lays out one suggestion in an 11-row, two-column table: intro and counter, heading, note,
 * examples, groups, question, three radio buttons and a collapsible details box. The constructor
 * sets up the controls and rows once. Show then fills them from a RuleSuggestion, hides empty
 * sections and resizes their rows, sets the radios to the recorded choice, and collapses the
 * details. A user's pick is reported through ChoiceChanged, while the changes Show makes to the
 * radios are suppressed by _settingChoice. The row constants and the literal row numbers in the
 * constructor must agree.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SpellingFixer30
{
	/// <summary>
	/// Presents one suggested rule change so that the user can accept, decline, or decline
	/// permanently, with technical details shown on request.
	/// </summary>
	internal class SuggestionView : UserControl
	{
		public SuggestionView(Font vernacularFont, string introduction)
		{
			_layout.Dock = DockStyle.Fill;
			_layout.ColumnCount = 2;
			_layout.Padding = new Padding(8);
			_layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			// Column 0 takes the width. Column 1 holds only the counter in row 0, because every
			// later row spans both columns.
			_layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			Controls.Add(_layout);

			_labelIntro.AutoSize = true;
			_labelIntro.MaximumSize = new Size(760, 0);
			_labelIntro.ForeColor = SystemColors.GrayText;
			_labelIntro.Text = introduction;

			_labelCounter.AutoSize = true;
			_labelCounter.ForeColor = SystemColors.GrayText;
			_labelCounter.Anchor = AnchorStyles.Right;

			_labelHeading.AutoSize = true;
			_labelHeading.MaximumSize = new Size(860, 0);
			_labelHeading.Font = new Font(vernacularFont.FontFamily, 14, FontStyle.Bold);
			_labelHeading.Margin = new Padding(3, 10, 3, 6);

			_labelNote.AutoSize = true;
			_labelNote.MaximumSize = new Size(860, 0);
			_labelNote.Margin = new Padding(3, 0, 3, 4);

			foreach (var label in new[] { _labelExamples, _labelGroups })
			{
				label.AutoSize = true;
				label.MaximumSize = new Size(860, 0);
				label.Margin = new Padding(3, 8, 3, 3);
			}
			foreach (var box in new[] { _textExamples, _textGroups })
			{
				box.Dock = DockStyle.Fill;
				box.ReadOnly = true;
				box.BackColor = SystemColors.Window;
				box.Font = vernacularFont;
				box.DetectUrls = false;
				box.BorderStyle = BorderStyle.FixedSingle;
			}

			_labelQuestion.AutoSize = true;
			_labelQuestion.MaximumSize = new Size(860, 0);
			// Uses a bold version of the control's Font as it is when the constructor runs.
			_labelQuestion.Font = new Font(Font, FontStyle.Bold);
			_labelQuestion.Margin = new Padding(3, 12, 3, 3);

			var panelChoices = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
			_radioYes.Text = "&Yes";
			_radioNo.Text = "N&o";
			_radioNever.Text = "No, and &don't suggest this again";
			foreach (var radio in new[] { _radioYes, _radioNo, _radioNever })
			{
				radio.AutoSize = true;
				radio.Margin = new Padding(3, 3, 24, 3);
				// CheckedChanged fires on the radio losing its check as well as on the one gaining
				// it, so only the newly checked radio raises ChoiceChanged, once per change. The
				// three radios share panelChoices, so checking one unchecks the others.
				radio.CheckedChanged += (s, e) => { if (!_settingChoice && ((RadioButton)s).Checked) ChoiceChanged?.Invoke(this, CurrentChoice); };
				panelChoices.Controls.Add(radio);
			}

			_linkDetails.AutoSize = true;
			_linkDetails.Text = "Show the details";
			_linkDetails.Margin = new Padding(3, 8, 3, 3);
			// The link uses the details box's visibility as its toggle state.
			_linkDetails.LinkClicked += (s, e) => ShowDetails(!_textDetails.Visible);

			_textDetails.Dock = DockStyle.Fill;
			_textDetails.ReadOnly = true;
			_textDetails.BackColor = SystemColors.Control;
			_textDetails.BorderStyle = BorderStyle.None;
			_textDetails.Visible = false;

			// RowDetails is the last row, so the table has 11 rows (0 to 10).
			const int count = RowDetails + 1;
			_layout.RowCount = count;
			for (var i = 0; i < count; i++)
				_layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			// This initial split lasts until Show recomputes it, and the details row stays at
			// height 0 until it is shown.
			_layout.RowStyles[RowExamples] = new RowStyle(SizeType.Percent, 55);
			_layout.RowStyles[RowGroups] = new RowStyle(SizeType.Percent, 45);
			_layout.RowStyles[RowDetails] = new RowStyle(SizeType.Absolute, 0);

			_layout.Controls.Add(_labelIntro, 0, 0);
			_layout.Controls.Add(_labelCounter, 1, 0);
			// Rows 1 to 10 span both columns through AddRow. These numbers must match RowExamples,
			// RowGroups and RowDetails, which Show and ShowDetails use to resize rows.
			AddRow(_labelHeading, 1);
			AddRow(_labelNote, 2);
			AddRow(_labelExamples, 3);
			AddRow(_textExamples, RowExamples);
			AddRow(_labelGroups, 5);
			AddRow(_textGroups, RowGroups);
			AddRow(_labelQuestion, 7);
			AddRow(panelChoices, 8);
			AddRow(_linkDetails, 9);
			AddRow(_textDetails, RowDetails);
		}

		private void AddRow(Control control, int row)
		{
			_layout.Controls.Add(control, 0, row);
			_layout.SetColumnSpan(control, 2);
		}

		public RuleSuggestion Suggestion { get; private set; }

		public event EventHandler<SuggestionChoice> ChoiceChanged;

		/// <summary>
		/// Falls back to No whenever neither Yes nor Never is checked, including when no radio is
		/// checked at all.
		/// </summary>
		private SuggestionChoice CurrentChoice =>
			_radioYes.Checked ? SuggestionChoice.Yes
				: _radioNever.Checked ? SuggestionChoice.NoAndDontSuggestAgain
				: SuggestionChoice.No;

		/// <summary>Shows the suggestion, with the choice already recorded for it (if any).
		/// <paramref name="counter"/> says where this suggestion is in the sequence.</summary>
		public void Show(RuleSuggestion suggestion, SuggestionChoice choice, string counter)
		{
			Suggestion = suggestion;
			_labelCounter.Text = counter;
			// The heading falls back to Title when it is null, and the note label is hidden when
			// the note is null or empty.
			_labelHeading.Text = suggestion.Heading ?? suggestion.Title;
			_labelNote.Text = suggestion.Note;
			_labelNote.Visible = !string.IsNullOrEmpty(suggestion.Note);

			_labelExamples.Text = suggestion.ExamplesCaption;
			// Shows one example per line; an empty sequence hides both the caption and the box.
			_textExamples.Text = string.Join(Environment.NewLine, suggestion.Examples);
			var hasExamples = suggestion.Examples.Any();
			_labelExamples.Visible = _textExamples.Visible = hasExamples;

			var hasGroups = suggestion.PossibleInconsistencies.Any();
			_labelGroups.Text = suggestion.GroupsCaption;
			_textGroups.Text = string.Join(Environment.NewLine, suggestion.PossibleInconsistencies);
			_labelGroups.Visible = _textGroups.Visible = hasGroups;

			// Rows of hidden sections collapse to height 0, and the remaining section takes all
			// the percentage space: with both shown the split is 55/45, and with only one shown it
			// gets 100.
			_layout.RowStyles[RowExamples] = hasExamples
				? new RowStyle(SizeType.Percent, hasGroups ? 55 : 100)
				: new RowStyle(SizeType.Absolute, 0);
			_layout.RowStyles[RowGroups] = hasGroups
				? new RowStyle(SizeType.Percent, hasExamples ? 45 : 100)
				: new RowStyle(SizeType.Absolute, 0);

			_labelQuestion.Text = suggestion.Question ?? "Make this change?";

			// The flag stops ChoiceChanged while the radios are set from the recorded choice, so
			// displaying a suggestion is not reported as a user's pick.
			_settingChoice = true;
			_radioYes.Checked = choice == SuggestionChoice.Yes;
			_radioNo.Checked = choice == SuggestionChoice.No;
			_radioNever.Checked = choice == SuggestionChoice.NoAndDontSuggestAgain;
			_settingChoice = false;

			var details = new StringBuilder();
			details.AppendLine(suggestion.Title);
			// The counts line is written only for rule changes. For example, 5 gained, 2 lost and
			// 7 newly bundled gives "Corrections found: +5 / −2;  words newly put into groups: 7;
			// of those, corrected: ", followed by the formatted fraction and the recommendation
			// note.
			if (suggestion.IsRuleChange)
			{
				details.AppendLine(string.Format("Corrections found: +{0} / −{1};  words newly put into groups: {2};  ",
					suggestion.CorrectionsGained, suggestion.CorrectionsLost, suggestion.WordsNewlyBundled)
					+ "of those, corrected: " + RuleAnalysisResult.FormatFraction(suggestion.FractionCorrected)
					+ (suggestion.Recommended ? "  (recommended)" : "  (not recommended)"));
			}
			details.AppendLine(suggestion.Explanation);
			_textDetails.Text = details.ToString();
			// Every suggestion shown starts with the details hidden and the link reset to "Show
			// the details".
			ShowDetails(false);
		}

		private void ShowDetails(bool show)
		{
			_textDetails.Visible = show;
			// The row has a fixed height, so the row itself is switched between 110 pixels and 0;
			// hiding the box alone would leave an empty gap.
			_layout.RowStyles[RowDetails] = show ? new RowStyle(SizeType.Absolute, 110) : new RowStyle(SizeType.Absolute, 0);
			_linkDetails.Text = show ? "Hide the details" : "Show the details";
		}

		/// <summary>
		/// True only while Show is setting the radios.
		/// </summary>
		private bool _settingChoice;
	    /// <summary>
	    /// These row indexes are used to resize rows and must match the rows passed to AddRow in
	    /// the constructor.
	    /// </summary>
	    private const int RowExamples = 4;
	    private const int RowGroups = 6;

	    private const int RowDetails = 10;

		private readonly Label _labelIntro = new Label();
		private readonly Label _labelCounter = new Label();
		private readonly Label _labelHeading = new Label();
		private readonly Label _labelNote = new Label();
		private readonly Label _labelExamples = new Label();
		private readonly RichTextBox _textExamples = new RichTextBox();
		private readonly Label _labelGroups = new Label();
		private readonly RichTextBox _textGroups = new RichTextBox();
		private readonly Label _labelQuestion = new Label();
		private readonly RadioButton _radioYes = new RadioButton();
		private readonly RadioButton _radioNo = new RadioButton();
		private readonly RadioButton _radioNever = new RadioButton();
		private readonly LinkLabel _linkDetails = new LinkLabel();
		private readonly RichTextBox _textDetails = new RichTextBox();
		private readonly TableLayoutPanel _layout = new TableLayoutPanel();
	}
}
