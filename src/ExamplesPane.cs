/*
 * Shows a word's saved example contexts in a read-only rich text box, under a header with a title,
 * a Pin toggle and a close button. The constructor builds the controls and draws a placeholder
 * through ShowExamples. Later calls to ShowExamples replace the text, writing each context through
 * AppendHighlighted so that matches of the word are bold on a pale yellow background. The pin
 * state is the checkbox itself: ShowExamples checks it to ignore ordinary requests, and both its
 * change handler and ShowExamples refresh the title from Word and IsPinned. The close button only
 * raises CloseRequested, and hiding the pane is left to whoever subscribes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SpellingFixer30
{
	/// <summary>
	/// The "Examples" pane: shows the saved examples of a word, with that word highlighted, and can
	/// be pinned to keep showing them.
	/// </summary>
	internal class ExamplesPane : UserControl
	{
		public ExamplesPane(Font vernacularFont)
		{
			_vernacularFont = vernacularFont;
			// The pane creates this bold copy once and owns it, disposing it in Dispose. The font
			// passed in is only referenced and is not disposed here.
			_highlightFont = new Font(vernacularFont, FontStyle.Bold);

			var header = new TableLayoutPanel
			{
				Dock = DockStyle.Top,
				AutoSize = true,
				ColumnCount = 3,
				RowCount = 1,
				BackColor = SystemColors.ControlLight
			};
			// The title column takes all leftover width, which pushes the auto-sized Pin and close
			// buttons to the right edge.
			header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

			_labelTitle.AutoSize = true;
			_labelTitle.Anchor = AnchorStyles.Left;
			_labelTitle.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
			_labelTitle.Text = "Examples";
			_checkPin.Appearance = Appearance.Button;
			_checkPin.AutoSize = true;
			_checkPin.Text = "Pin";
			_checkPin.FlatStyle = FlatStyle.System;
			// Toggling the pin only changes the title and does not redraw the examples.
			_checkPin.CheckedChanged += (s, e) => UpdateTitle();
			_toolTip.SetToolTip(_checkPin, "Keep showing these examples (instead of the examples of whatever word the mouse is over)");
			_buttonClose.Text = "×";
			_buttonClose.AutoSize = true;
			_buttonClose.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			_buttonClose.FlatStyle = FlatStyle.Flat;
			_buttonClose.FlatAppearance.BorderSize = 0;
			_buttonClose.Click += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);
			_toolTip.SetToolTip(_buttonClose, "Hide the examples (View menu, 'Show Examples Pane', shows them again)");
			header.Controls.Add(_labelTitle, 0, 0);
			header.Controls.Add(_checkPin, 1, 0);
			header.Controls.Add(_buttonClose, 2, 0);

			_textExamples.Dock = DockStyle.Fill;
			_textExamples.ReadOnly = true;
			_textExamples.BackColor = SystemColors.Window;
			_textExamples.BorderStyle = BorderStyle.None;
			_textExamples.DetectUrls = false;
			_textExamples.Font = vernacularFont;
			var border = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(4) };
			border.Controls.Add(_textExamples);
			// The Fill-docked border panel is added before the Top-docked header. That lets the
			// header be laid out first, so the text box fills only the space below it; reversing
			// these two adds would let the text run under the header.
			Controls.Add(border);
			Controls.Add(header);

			// Word is still null here, so this draws the "move the mouse" placeholder. The early
			// return for an unchanged word applies only to non-null words.
			ShowExamples(null, null);
		}

		/// <summary>Raised when the user clicks the pane's close button.</summary>
		public event EventHandler CloseRequested;
		public string Word { get; private set; }
		public bool IsPinned => _checkPin.Checked;

		/// <summary>Shows the examples of <paramref name="word"/>, with the word itself highlighted where
		/// it occurs in them.  Does nothing (for a non-explicit request) while the pane is pinned; pass
		/// <paramref name="force"/> to show them regardless.</summary>
		public void ShowExamples(string word, IEnumerable<string> contexts, bool force = false)
		{
			// Ordinary requests are ignored while the pane is pinned. A forced call unpins first,
			// so the pin is released even when the same word is passed again.
			if (IsPinned && !force) return;
			if (force) _checkPin.Checked = false;
			// When the same non-null word comes in again, the existing text is kept, so moving
			// within one word does not redraw. A forced call for the word already shown returns
			// here after unpinning, without reloading the contexts; a null word always redraws the
			// placeholder.
			if (word == Word && word != null) return;
			Word = word;
			UpdateTitle();

			_textExamples.SuspendLayout();
			_textExamples.Clear();
			// Null contexts become an empty list, and blank or whitespace-only contexts are
			// dropped. A word whose contexts are all blank therefore gets the "no examples"
			// message.
			var examples = contexts?.Where(c => !string.IsNullOrWhiteSpace(c)).ToList() ?? new List<string>();
			if (word == null)
			{
				// Selection formatting set before AppendText applies to the appended text, so the
				// message appears in the system font in grey.
				_textExamples.SelectionFont = SystemFonts.MessageBoxFont;
				_textExamples.SelectionColor = SystemColors.GrayText;
				_textExamples.AppendText("Move the mouse over a word to see where it occurs in the text.");
			}
			else if (examples.Count == 0)
			{
				_textExamples.SelectionFont = SystemFonts.MessageBoxFont;
				_textExamples.SelectionColor = SystemColors.GrayText;
				_textExamples.AppendText("(No examples were saved for this word.)");
			}
			else
			{
				foreach (var context in examples)
				{
					AppendHighlighted(context.Trim(), word);
					_textExamples.AppendText(Environment.NewLine + Environment.NewLine);
				}
			}
			// Moves the caret to the start so the box shows the first example rather than the end.
			_textExamples.Select(0, 0);
			_textExamples.ResumeLayout();
		}

		private void UpdateTitle()
		{
			// The "(pinned)" suffix appears only when there is a word; for example, Word "kata"
			// while pinned gives Examples of “kata” (pinned).
			_labelTitle.Text = Word == null ? "Examples" : "Examples of “" + Word + "”" + (IsPinned ? " (pinned)" : null);
		}

		/// <summary>Appends text, with each occurrence of <paramref name="word"/> in it highlighted
		/// (bold, on the highlight colour).</summary>
		private void AppendHighlighted(string context, string word)
		{
			// Walks the context from index, appending plain text up to each ordinal
			// (case-sensitive) match, then the highlighted match, and resumes after it, so matches
			// never overlap. For context "a cat sat" and word "at", it appends "a c" plain and
			// "at" highlighted (index 5), then " s" plain and "at" highlighted, and index 9 ends
			// the loop. An empty word gives one plain append of the whole context.
			var index = 0;
			while (index < context.Length)
			{
				var found = string.IsNullOrEmpty(word) ? -1 : context.IndexOf(word, index, StringComparison.Ordinal);
				var end = found < 0 ? context.Length : found;
				_textExamples.SelectionFont = _vernacularFont;
				_textExamples.SelectionBackColor = SystemColors.Window;
				// When a match starts exactly at index, this appends an empty string.
				_textExamples.AppendText(context.Substring(index, end - index));
				if (found < 0) break;
				_textExamples.SelectionFont = _highlightFont;
				_textExamples.SelectionBackColor = Color.LightGoldenrodYellow;
				_textExamples.AppendText(word);
				index = found + word.Length;
			}
			// Resets the background so the blank lines appended after each context are not
			// highlighted.
			_textExamples.SelectionBackColor = SystemColors.Window;
		}

		private readonly Label _labelTitle = new Label();
		private readonly CheckBox _checkPin = new CheckBox();
		private readonly Button _buttonClose = new Button();
		private readonly RichTextBox _textExamples = new RichTextBox();
		private readonly ToolTip _toolTip = new ToolTip();
		private readonly Font _vernacularFont;
		private Font _highlightFont;

		/// <summary>
		/// Disposes the bold font and the tooltip created by the pane; the base class disposes the
		/// child controls.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_highlightFont?.Dispose();
				_highlightFont = null;
				_toolTip.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
