/*
 * Explains why two words were grouped by listing, for each word, the simplification steps that the
 * project's TraceSimplification reports. It also offers the Inconsistency Settings named in those
 * steps as a checked list. Every listed setting starts checked, and unchecking one enables the
 * re-analyze button through a deferred UpdateButtons call. The form ends with OK from that button,
 * or Cancel from Close or Escape. The caller then reads UncheckedDistinctionNames, which maps
 * unchecked rows back to names through the parallel _distinctionNames list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SpellingFixer30
{
	/// <summary>
	/// Shows, word by word, the steps that changed two words before they were compared (and so put
	/// them together into a group of possible inconsistencies), and lets the user turn off an
	/// Inconsistency Setting that is causing a false inconsistency and re-analyze.
	/// </summary>
	internal class RuleTraceForm : Form
	{
		public RuleTraceForm(CscProject project, string wordLhs, string wordRhs)
		{
			Text = "Why are these words shown together?";
			Size = new Size(760, 560);
			MinimumSize = new Size(520, 400);
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			MinimizeBox = false;
			MaximizeBox = false;
			Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10);

			var stepsLhs = project.TraceSimplification(wordLhs);
			// A null or empty second word gets no steps and no trace, so the form then explains a
			// single word.
			var stepsRhs = string.IsNullOrEmpty(wordRhs) ? new List<CscProject.SimplificationStep>() : project.TraceSimplification(wordRhs);

			// The rows are: intro, trace (70% of the leftover height), settings label, settings
			// list (30%) and buttons.
			var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(10) };
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			Controls.Add(layout);

			var labelIntro = new Label
			{
				AutoSize = true,
				MaximumSize = new Size(720, 0),
				Text = "Before comparing words, the Spelling Fixer changes them in these steps. Words that end up the same are shown together as possible inconsistencies:"
			};
			layout.Controls.Add(labelIntro, 0, 0);

			// The trace uses the project's font family at 80% of its size but never below 11
			// points: 18 gives 14.4, while 12 gives 9.6 and is raised to 11. WordWrap is off, so
			// each step stays on one line.
			var traceText = new RichTextBox
			{
				Dock = DockStyle.Fill,
				ReadOnly = true,
				BackColor = SystemColors.Window,
				DetectUrls = false,
				WordWrap = false,
				Font = new Font(project.Font.FontFamily, Math.Max(11, project.Font.Size * .8f))
			};
			AppendTrace(traceText, wordLhs, stepsLhs);
			if (!string.IsNullOrEmpty(wordRhs))
			{
				traceText.AppendText(Environment.NewLine);
				AppendTrace(traceText, wordRhs, stepsRhs);
			}
			traceText.Select(0, 0);
			layout.Controls.Add(traceText, 0, 1);

			var labelSettings = new Label
			{
				AutoSize = true,
				MaximumSize = new Size(720, 0),
				Margin = new Padding(3, 12, 3, 3),
				Text = "These Inconsistency Settings changed these words. If one of them is causing words to be "
					+ "shown together that aren't really inconsistent, uncheck it and the project will stop using it. "
					+ "(It stays in the Vernacular Script System, so you can turn it back on in the project settings, "
					+ "and the next analysis will check it again.)"
			};
			layout.Controls.Add(labelSettings, 0, 2);

			// Names come from both words' steps, left word first, in order of first appearance and
			// each only once. Steps without a DistinctionName are left out.
			var involved = stepsLhs.Concat(stepsRhs)
				.Where(s => s.DistinctionName != null).Select(s => s.DistinctionName).Distinct().ToList();
			foreach (var name in involved)
			{
				// Each row lists every step made by that setting together with the word it applied
				// to, for example "X:   d1 in w1;  d2 in w2".
				var uses = new List<string>();
				foreach (var step in stepsLhs.Where(s => s.DistinctionName == name))
					uses.Add(step.Description + " in " + wordLhs);
				foreach (var step in stepsRhs.Where(s => s.DistinctionName == name))
					uses.Add(step.Description + " in " + wordRhs);
				// _distinctionNames is kept in the same order as the list items, so item i's check
				// state belongs to name i. Adding or removing items must keep both lists in step.
				_distinctionNames.Add(name);
				// Every setting starts checked, meaning it is still in use.
				_listSettings.Items.Add(name + ":   " + string.Join(";  ", uses), true);
			}
			_listSettings.Dock = DockStyle.Fill;
			_listSettings.CheckOnClick = true;
			_listSettings.HorizontalScrollbar = true;
			_listSettings.IntegralHeight = false;
			_listSettings.Font = traceText.Font;
			// ItemCheck fires before the item's check state actually changes. The button update is
			// therefore posted with BeginInvoke, so it runs after the new state is in place.
			_listSettings.ItemCheck += (s, e) => BeginInvoke(new Action(UpdateButtons));
			// With no named settings, the list is hidden and the re-analyze button can never be
			// enabled.
			if (involved.Count == 0)
			{
				labelSettings.Text = "None of the Inconsistency Settings changed these words: they look alike "
					+ "just because of the steps above (e.g. the transliteration, or characters that are ignored).";
				_listSettings.Visible = false;
			}
			layout.Controls.Add(_listSettings, 0, 3);

			// The right-to-left flow puts the first button added, Close, at the right edge, with
			// re-analyze to its left.
			var panelButtons = new FlowLayoutPanel
			{
				AutoSize = true,
				Dock = DockStyle.Fill,
				FlowDirection = FlowDirection.RightToLeft,
				WrapContents = false
			};
			_buttonClose.Text = "Close";
			_buttonClose.AutoSize = true;
			_buttonClose.DialogResult = DialogResult.Cancel;
			_buttonReanalyze.Text = "&Save changes and Re-analyze data from scratch";
			_buttonReanalyze.AutoSize = true;
			_buttonReanalyze.Enabled = false;
			// These DialogResults close the form when it is shown modally and tell the caller
			// which button ended it.
			_buttonReanalyze.DialogResult = DialogResult.OK;
			panelButtons.Controls.Add(_buttonClose);
			panelButtons.Controls.Add(_buttonReanalyze);
			layout.Controls.Add(panelButtons, 0, 4);

			CancelButton = _buttonClose;
		}

		/// <summary>The distinctions (groups of Inconsistency Settings) that the user chose to turn
		/// off.</summary>
		public List<string> UncheckedDistinctionNames =>
			_distinctionNames.Where((name, i) => !_listSettings.GetItemChecked(i)).ToList();

		private void UpdateButtons()
		{
			// Re-analyze is enabled only while at least one setting is unchecked; checking them
			// all again disables it.
			_buttonReanalyze.Enabled = UncheckedDistinctionNames.Count > 0;
		}

		/// <summary>
		/// Writes the word in bold, or "(unchanged)" if there are no steps. Each step then gets an
		/// indented arrow line with its result in normal text, followed by its description: dark
		/// blue with the setting name when a setting caused the step, and grey otherwise.
		/// </summary>
		private static void AppendTrace(RichTextBox box, string word, List<CscProject.SimplificationStep> steps)
		{
			var bold = new Font(box.Font, FontStyle.Bold);
			box.SelectionFont = bold;
			box.AppendText(word + Environment.NewLine);
			// Switches back to the box's regular font so the lines after the word are not bold.
			box.SelectionFont = box.Font;
			if (steps.Count == 0)
				box.AppendText("    (unchanged)" + Environment.NewLine);
			foreach (var step in steps)
			{
				box.SelectionFont = box.Font;
				box.SelectionColor = SystemColors.WindowText;
				box.AppendText("    → " + step.After);
				box.SelectionColor = step.DistinctionName != null ? Color.DarkBlue : SystemColors.GrayText;
				box.AppendText(step.DistinctionName != null ? "      (" + step.DistinctionName + ": " + step.Description + ")" : "      (" + step.Description + ")");
				box.AppendText(Environment.NewLine);
			}
			// Leaves the colour at the default, so text the caller appends next is drawn normally.
			box.SelectionColor = SystemColors.WindowText;
		}

		private readonly CheckedListBox _listSettings = new CheckedListBox();
		private readonly Button _buttonReanalyze = new Button();
		private readonly Button _buttonClose = new Button();
		private readonly List<string> _distinctionNames = new List<string>();
	}
}
