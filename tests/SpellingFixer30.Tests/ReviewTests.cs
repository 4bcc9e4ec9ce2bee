/*
 * Helpers for UI tests: a recursive control walk, lookup of a control by its exact text, and a
 * runner that calls Program.Main with a timer polling a test callback. The runner captures console
 * output and carries exceptions thrown on the UI thread back to the test. The review tests use
 * these helpers to click a choice and read the estimate and printed choices. They also check that
 * a suggestion view raises events only on clicks and resizes its layout rows to fit the content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SpellingFixer30
{
	internal static class Ui
	{
		public static IEnumerable<Control> All(Control parent)
		{
			// Pre-order walk: each control comes before its own children, to any depth.
			return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
		}

		public static T Find<T>(Control parent, string text) where T : Control
		{
			// Single throws if no control, or more than one, has exactly this text, including any
			// & mnemonic.
			return All(parent).OfType<T>().Single(c => c.Text == text);
		}

		/// <summary>Runs the start with these arguments, with <paramref name="act"/> called while its windows are
		/// open (until it returns true), and returns what it printed.</summary>
		public static string RunStart(Func<bool> act, params string[] args)
		{
			var output = new StringWriter();
			var standardOutput = Console.Out;
			Exception failure = null;
			// A Windows Forms timer ticks on the UI thread only while Main's message loop is
			// running, every 100 ms until act returns true.
			using (var timer = new Timer { Interval = 100 })
			{
				timer.Tick += (s, e) =>
				{
					try
					{
						if (act())
							timer.Stop();
					}
					catch (Exception ex)
					{
						// Closing every open form lets Main's message loop end, so the test fails
						// with this exception rather than waiting on a window.
						failure = ex;
						timer.Stop();
						// The list is copied first because closing forms changes OpenForms while
						// it is being enumerated.
						foreach (var form in Application.OpenForms.Cast<Form>().ToList())
							form.Close();
					}
				};
				Console.SetOut(output);
				timer.Start();
				try
				{
					Assert.Equal(0, Program.Main(args));
				}
				finally
				{
					// The console is restored even when Main throws or returns a nonzero code.
					Console.SetOut(standardOutput);
				}
			}
			// The failure is rethrown only after Main has returned, wrapped so the original
			// exception and its stack stay as the inner exception.
			if (failure != null)
				throw new Exception("While the window was open", failure);
			return output.ToString();
		}
	}

	public class ReviewTests
	{
		private static readonly Font s_font = new Font(FontFamily.GenericSansSerif, 12);

		[Fact]
		public void SayingYesToASuggestionChangesTheEstimate()
		{
			string before = null, after = null;
			string output = Ui.RunStart(() =>
			{
				// Keeps polling until the review window exists. Returning true then stops the
				// timer.
				var form = Application.OpenForms.OfType<SuggestionReviewForm>().SingleOrDefault();
				if (form == null)
					return false;
				before = form.Estimate;
				Ui.Find<RadioButton>(form.View, "&Yes").PerformClick();
				after = form.Estimate;
				form.Close();
				return true;
			}, "review", AnalysisTests.ExampleFolder);

			Assert.StartsWith("With the changes you've said Yes to, 3 of your 12 corrections would be found (now 3), and 0 more", before);
			// Saying Yes to the first suggestion raises the estimate from 3 to 7 of 12 corrections
			// found, with 8 more.
			Assert.StartsWith("With the changes you've said Yes to, 7 of your 12 corrections would be found (now 3), and 8 more", after);
			// The printed summary starts with the first suggestion's choice, and the untouched one
			// is reported as Undecided.
			Assert.StartsWith("Yes: Move 'Retroflex n and l' to the top", output);
			Assert.Contains("Undecided: Turn off 'Vocalic l'", output);
		}

		private static RuleSuggestion Suggestion(List<string> examples, List<string> groups)
		{
			return new RuleSuggestion
			{
				Kind = SuggestionKind.TurnOnRule,
				Title = "Turn on 'X'",
				ExampleCorrections = examples,
				PossibleInconsistencies = groups
			};
		}

		[Fact]
		public void ARestoredChoiceRaisesNothingAndAClickRaisesItOnce()
		{
			var view = new SuggestionView(s_font, "Introduction");
			var raised = new List<SuggestionChoice>();
			view.ChoiceChanged += (s, choice) => raised.Add(choice);

			// Restoring a saved choice checks its radio button without raising ChoiceChanged.
			view.Show(Suggestion(new List<string> { "a → b" }, new List<string>()), SuggestionChoice.NoAndDontSuggestAgain, "1 of 2");
			Assert.Empty(raised);
			Assert.True(Ui.Find<RadioButton>(view, "No, and &don't suggest this again").Checked);

			Ui.Find<RadioButton>(view, "&Yes").PerformClick();
			Assert.Equal("Yes", string.Join(" ", raised));
		}

		[Fact]
		public void AnEmptySectionGetsNoHeightAndTheDetailsStartCollapsed()
		{
			var view = new SuggestionView(s_font, "Introduction");
			var layout = view.Controls.OfType<TableLayoutPanel>().Single();
			var link = Ui.Find<LinkLabel>(view, "Show the details");
			// Reads the size of layout rows 4, 6 and 10. Rows 4 and 6 take the remaining space
			// depending on whether there are examples or inconsistency groups, and row 10 stays at
			// zero in both cases.
			string Heights() => string.Join(" ", new[] { 4, 6, 10 }.Select(row => layout.RowStyles[row].SizeType + ":" + layout.RowStyles[row].Height));

			view.Show(Suggestion(new List<string> { "a → b" }, new List<string>()), SuggestionChoice.Undecided, "1 of 2");
			Assert.Equal("Percent:100 Absolute:0 Absolute:0", Heights());

			// OnLinkClicked is protected, so reflection stands in for a user's click on the link.
			typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
			Assert.Equal("Hide the details", link.Text);

			// Showing another suggestion switches the filled row and collapses the details again.
			view.Show(Suggestion(new List<string>(), new List<string> { "c ~ d" }), SuggestionChoice.Undecided, "2 of 2");
			Assert.Equal("Absolute:0 Percent:100 Absolute:0", Heights());
			Assert.Equal("Show the details", link.Text);
		}
	}
}
