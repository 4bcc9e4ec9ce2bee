/*
 * Enumerates answers to a suggestion, defaulting to Undecided as zero, and the kinds of rule or
 * word changes suggested.
 */
using System.Windows.Forms;

namespace SpellingFixer30
{
	enum SuggestionChoice
	{
		Undecided = 0,
		Yes,
		No,
		NoAndDontSuggestAgain
	}

	enum SuggestionKind
	{
		TurnOffRule,
		TurnOnRule,
		MoveRule,
		AddRule,
		CleanUpWordLists,
		RemoveWords,
		PreprocessRegex,
		IgnoreCharacter,
		PunctuationCharacter
	}
}
