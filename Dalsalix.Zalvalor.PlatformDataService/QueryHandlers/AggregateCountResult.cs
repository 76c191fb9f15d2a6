/*
 * Holds one group's key as text and how many documents fell into it.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class AggregateCountResult
    {
        public string Value { get; set; }
        public int Count { get; set; }
    }
}
