/*
 * Runs the bundle command on a scratch copy of the example project and drives its windows from a
 * timer callback. It then checks the printed word list, the bundled words before and after one is
 * explained, and the rule names saved to the project file. Smaller tests cover these pieces
 * directly: the simplified-form index as its store changes, the examples pane's bolding and
 * pinning, and the rule-trace checklist.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SpellingFixer30
{
	public class BundleTests
	{
		[Fact]
		public void TurningOffTheSettingThatBundlesTwoWordsTakesOneOutOfTheList()
		{
			// The run saves changes to Example.csf, so it works on a private temporary copy and
			// leaves the shared example folder untouched.
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			foreach (var file in Directory.GetFiles(AnalysisTests.ExampleFolder))
				File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			string before = null, after = null;

			string output = Ui.RunStart(() =>
			{
				// Once the trace window is open it takes priority on every tick. The first tick
				// unchecks item 0, and a later tick, which finds it unchecked, clicks save.
				var trace = Application.OpenForms.OfType<RuleTraceForm>().SingleOrDefault();
				if (trace != null)
				{
					var list = Ui.All(trace).OfType<CheckedListBox>().Single();
					if (list.GetItemChecked(0))
						list.SetItemChecked(0, false);
					else
						Ui.Find<Button>(trace, "&Save changes and Re-analyze data from scratch").PerformClick();
					return false;
				}
				var form = Application.OpenForms.OfType<BundleForm>().SingleOrDefault();
				// The check on before makes the bundle form be read and acted on only once, even
				// though ticks keep arriving.
				if (form == null || before != null)
					return false;
				before = string.Join(" ", form.Words.Select(w => w.Word.Value));
				// Posted, so that this tick ends and the next ones answer the dialog.
				form.BeginInvoke(new Action(() =>
				{
					form.ShowWhyTogether("हँस");
					after = string.Join(" ", form.Words.Select(w => w.Word.Value));
					form.Close();
				}));
				return false;
			}, "bundle", folder, "हंस");

			// Each printed line is a word, a tab and its category. Removing \r keeps the
			// comparison independent of the newline style.
			Assert.Equal("हंस\tKnown Good\nहँस\tWords to Check\n", output.Replace("\r", ""));
			Assert.Equal("हंस हँस", before);
			Assert.Equal("हंस", after);
			// Reloads the saved project to see which rule names survived the unchecking and
			// re-analysis.
			Assert.Equal(new[] { "Retroflex n", "Retroflex n and l", "Vocalic l" },
				CscProjectStore.LoadFromXml(Path.Combine(folder, "Example.csf")).RuleNames.RuleNames);
			Directory.Delete(folder, true);
		}

		[Fact]
		public void TheIndexFollowsRemovedAddedAndReplacedWords()
		{
			// Every word defaults to the simplified form "k", so all of them should match one
			// another in the index.
			SpellFixerWord Word(string value, string simplified = "k") => new SpellFixerWord { Value = value, SimplifiedValue = simplified };
			var store = new HashtableStore { ["a"] = Word("a"), ["b"] = Word("b") };
			var index = new SimplifiedFormIndex(store);
			// Keys are sorted so that the store's order cannot change the result.
			string Matches(string simplified = "k") => string.Join(" ", index.Matches(simplified).Select(m => m.Key).OrderBy(k => k));
			Assert.Equal("a b", Matches());

			store.Remove("a");
			Assert.Equal("b", Matches());

			// The count stays the same as when the index was built.
			store["c"] = Word("c");
			store["b"] = Word("b", "m");
			// After c is added and b is replaced with simplified "m", "k" matches only c and "m"
			// matches only b.
			Assert.Equal(("c", "b"), (Matches(), Matches("m")));

			store["d"] = Word("d");
			Assert.Equal("c d", Matches());
		}

		[Fact]
		public void ThePaneFollowsTheMouseUnlessPinnedAndHighlightsEachOccurrence()
		{
			var pane = new ExamplesPane(new Font(FontFamily.GenericSansSerif, 12));
			var box = Ui.All(pane).OfType<RichTextBox>().Single();

			// Leading and trailing spaces are trimmed. In "aaa baa" only positions 0–1 and 5–6 are
			// bold, so "aa" is matched left to right without overlap.
			pane.ShowExamples("aa", new[] { " aaa baa " });
			Assert.StartsWith("aaa baa", box.Text);
			string bold = string.Concat(Enumerable.Range(0, 7).Select(i =>
			{
				box.Select(i, 1);
				return box.SelectionFont.Bold ? "B" : "-";
			}));
			Assert.Equal("BB---BB", bold);

			// While pinned, a new word is ignored. Passing force shows it anyway and clears the
			// pin.
			Ui.Find<CheckBox>(pane, "Pin").Checked = true;
			pane.ShowExamples("b", new[] { "b" });
			Assert.Equal(("aa", true), (pane.Word, pane.IsPinned));
			pane.ShowExamples("b", new[] { "b" }, force: true);
			Assert.Equal(("b", false), (pane.Word, pane.IsPinned));
		}

		[Fact]
		public void TheTraceListsEachSettingOnceAndReportsTheUncheckedOnes()
		{
			var project = new CscProject(AnalysisTests.ExampleFolder);
			using (var form = new RuleTraceForm(project, "हँसणा", "हँस"))
			{
				var list = Ui.All(form).OfType<CheckedListBox>().Single();
				// With a handle, unchecking an item can post the button's update.
				Assert.NotEqual(IntPtr.Zero, form.Handle);
				// Items read as "name: …", so only the part before the colon is compared.
				Assert.Equal(new[] { "Chandrabindu", "Retroflex n" },
					list.Items.Cast<string>().Select(item => item.Substring(0, item.IndexOf(':'))));
				Assert.Empty(form.UncheckedDistinctionNames);

				// Unchecking index 1 ("Retroflex n") makes it the only name reported as unchecked.
				list.SetItemChecked(1, false);
				Assert.Equal(new[] { "Retroflex n" }, form.UncheckedDistinctionNames);
			}
		}
	}
}
