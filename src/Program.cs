/*
 * Reads the command from the first argument, loads the named project folder and hands it to the
 * analysis report, the suggestion review or the bundle window. It returns 0 when the command
 * finishes, 1 when a command reports a problem or an ApplicationException is thrown, and 2 for an
 * unknown command or a wrong argument count.
 */
using System;
using System.Threading;

namespace SpellingFixer30
{
	/// <summary>
	/// The start: each command runs one job on a project folder.
	/// </summary>
	internal static class Program
	{
		private const string Usage = "Usage: mono SpellingFixer30.exe analyze <projectFolder> [<scriptSystemFile>]\n" +
			"       mono SpellingFixer30.exe review <projectFolder>\n" +
			"       mono SpellingFixer30.exe bundle <projectFolder> <word>";

		[STAThread]
		internal static int Main(string[] args)
		{
			try
			{
				// With a single argument this gives null, so even a known command word falls
				// through to the usage message. The when clauses then reject too few or too many
				// arguments; for example, "bundle folder" has only two.
				switch (args.Length > 1 ? args[0] : null)
				{
					case "analyze" when args.Length <= 3:
						var analyzer = CscRuleAnalyzer.CreateForFolder(args[1], args.Length > 2 ? args[2] : null);
						Console.Write(analyzer.Analyze(ReportProgress, CancellationToken.None).ToReport());
						return 0;
					case "review" when args.Length == 2:
						return SuggestionReviewForm.Run(LoadProject(args[1]));
					case "bundle" when args.Length == 3:
						return BundleForm.Run(LoadProject(args[1]), args[2]);
				}
				Console.Error.WriteLine(Usage);
				return 2;
			}
			catch (ApplicationException e)
			{
				// Only ApplicationException becomes a message and exit code 1, such as the missing
				// .csf error from the project constructor. Other exceptions pass out of Main.
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}

		/// <summary>
		/// This is the progress callback for the analysis. It writes to standard error, so standard
		/// output holds only the report.
		/// </summary>
		internal static void ReportProgress(string message, int percent)
		{
			Console.Error.WriteLine("{0,3}% {1}", percent, message);
		}

		private static CscProject LoadProject(string projectFolder)
		{
			var project = new CscProject(projectFolder);
			// Enabled setting names that the script system lacks are warned about, but loading
			// still goes on.
			foreach (var name in project.MissingDistinctionNames)
				Console.Error.WriteLine("The Vernacular Script System has no setting named '" + name + "'.");
			return project;
		}
	}
}
