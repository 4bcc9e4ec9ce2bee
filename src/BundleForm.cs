using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SpellingFixer30
{
	/// <summary>
	/// The words shown together with a word (those with the same simplified form in the Known Good and Words to
	/// Check lists), beside the examples of the word the mouse is over. Double-clicking a word shows why it is
	/// shown together with the word.
	/// </summary>
	internal class BundleForm : Form
	{
		public BundleForm(CscProject project, string word)
		{
			_project = project;
			_word = word;
			Text = "Words shown together with " + word;
			Size = new Size(820, 520);

			_listWords.Dock = DockStyle.Left;
			_listWords.Width = 260;
			_listWords.IntegralHeight = false;
			_listWords.Font = project.Font;
			_listWords.MouseMove += (s, e) =>
			{
				int index = _listWords.IndexFromPoint(e.Location);
				if (index >= 0)
					Pane.ShowExamples(Words[index].Word.Value, Words[index].Word.ContextStrings);
			};
			_listWords.DoubleClick += (s, e) =>
			{
				if (_listWords.SelectedIndex >= 0)
					ShowWhyTogether(Words[_listWords.SelectedIndex].Word.Value);
			};
			Pane = new ExamplesPane(project.Font) { Dock = DockStyle.Fill };
			Pane.CloseRequested += (s, e) => Pane.Visible = false;
			Controls.Add(Pane);
			Controls.Add(_listWords);
			FindWords();
		}

		internal ExamplesPane Pane { get; }

		/// <summary>The words shown together with the word, each with the list it is in.</summary>
		internal List<(SpellFixerWord Word, string ListName)> Words { get; private set; }

		/// <summary>Finds the words from new indexes of the two lists, and lists them.</summary>
		private void FindWords()
		{
			string simplified = _project.Simplify(_word);
			Words = new SimplifiedFormIndex(_project.m_mapS2SfwKnownGoodWords).Matches(simplified)
				.Select(m => (m.Value, "Known Good"))
				.Concat(new SimplifiedFormIndex(_project.m_mapS2SfwWordsToCheck).Matches(simplified)
				.Select(m => (m.Value, "Words to Check"))).ToList();
			_listWords.Items.Clear();
			_listWords.Items.AddRange(Words.Select(w => (object)(w.Word.Value + "   (" + w.ListName + ")")).ToArray());
		}

		/// <summary>Shows why the word and another are shown together; when the user turns settings off there, the
		/// project stops using them and the words are found again.</summary>
		internal void ShowWhyTogether(string otherWord)
		{
			using (var trace = new RuleTraceForm(_project, _word, otherWord == _word ? null : otherWord))
			{
				if (DialogOwner.ShowDialog(trace) != DialogResult.OK)
					return;
				_project.TurnOffDistinctions(trace.UncheckedDistinctionNames);
			}
			FindWords();
		}

		/// <summary>Prints the words shown together with the word, and shows them.</summary>
		public static int Run(CscProject project, string word)
		{
			if (!project.m_mapS2SfwKnownGoodWords.ContainsKey(word) && !project.m_mapS2SfwWordsToCheck.ContainsKey(word))
			{
				Console.Error.WriteLine("'" + word + "' is in neither the Known Good list nor the Words to Check list.");
				return 1;
			}
			using (var form = new BundleForm(project, word))
			{
				foreach (var (found, listName) in form.Words)
					Console.WriteLine(found.Value + "\t" + listName);
				DialogOwner.ShowDialog(form);
			}
			return 0;
		}

		private readonly CscProject _project;
		private readonly string _word;
		private readonly ListBox _listWords = new ListBox();
	}
}
