/*
 * Builds a rule that rewrites every listed form of a character sequence into one normalized form.
 * Create collects the forms, applies NFKC only when the rule runs before transliteration, drops
 * empty and duplicate forms, and sorts them longest first; Apply then replaces them in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using SilEncConverters40;

namespace SpellingFixer30
{
	[Serializable]
	internal class AmbiguityRule
	{
		public string DistinctionName { get; set; }
		public bool BeforeTransliteration { get; set; }
		public string NormalizedForm { get; set; }
		public string[] Forms { get; set; }

		public string Apply(string str)
		{
			if (string.IsNullOrEmpty(str))
				return str;

			// Longest-first order makes a longer form win over a shorter form inside it, e.g. with
			// forms "ab" and "a", "ab" is replaced whole.
			foreach (var form in Forms)
				str = str.Replace(form, NormalizedForm);

			return str;
		}

		public override string ToString()
		{
			return DistinctionName + ": [" + string.Join(", ", Forms) + "] -> '" + NormalizedForm + "'"
				+ (BeforeTransliteration ? " (before transliteration)" : null);
		}

		public static AmbiguityRule Create(string distinctionName, NormalizeRule normalizeRule)
		{
			var isBefore = normalizeRule.IsBeforeTransliteration;

			string Normalize(string s)
			{
				if (!isBefore || string.IsNullOrEmpty(s))
					return s;
				return s.Normalize(NormalizationForm.FormKC);
			}

			// A missing character list gives an empty Forms array, so Apply returns input
			// unchanged.
			var forms = (normalizeRule.CharactersToNormalize?.CharacterToNormalize ?? new List<CharacterToNormalize>())
				.Select(c => Normalize(c.Value))
				.Where(f => !string.IsNullOrEmpty(f))
				.Distinct()
				.OrderByDescending(f => f.Length)
				.ToArray();

			// A null normalized form becomes empty, so matched forms are deleted.
			return new AmbiguityRule
			{
				DistinctionName = distinctionName,
				BeforeTransliteration = isBefore,
				NormalizedForm = Normalize(normalizeRule.NormalizedForm) ?? string.Empty,
				Forms = forms
			};
		}
	}
}
