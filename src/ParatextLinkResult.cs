/*
 * Three link states: not linked, or linked through local or shared data.
 */
namespace SpellingFixer30
{
	enum ParatextLinkResult
	{
		NotLinked = 0,
		LinkedUsingLocalData = 1,
		LinkedUsingSharedData = 2
	}
}
