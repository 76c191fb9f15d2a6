/*
 * Search modes with explicit values 0 to 2, fixing each member's underlying number.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public enum SearchType
    {
        WordSearch = 0,
        PhraseSearch = 1,
        RegexSearch = 2
    }
}
