/*
 * Pairs a group key, as text, with a summed double total.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class AggregateSumResult
    {
        public string Value { get; set; }
        public double Sum { get; set; }
    }
}
