using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SpellingFixer30
{
	/// <summary>
	/// The project's spelling corrections, bad word → good word, kept in a change table (.cct) as lines of the
	/// form 'bad' > 'good' (in single or double quotes).
	/// </summary>
	internal class Bad2GoodMap : Dictionary<string, string>
	{
		private static readonly Regex s_correctionLine = new Regex(@"^\s*(['""])(.*?)\1\s*>\s*(['""])(.*?)\3");

		public static Bad2GoodMap LoadTable(string path)
		{
			var map = new Bad2GoodMap();
			// Any other line (comments, begin, group and so on) is passed over.
			foreach (var line in File.ReadAllLines(path))
			{
				var match = s_correctionLine.Match(line);
				if (match.Success)
					map[match.Groups[2].Value] = match.Groups[4].Value;
			}
			return map;
		}
	}
}
