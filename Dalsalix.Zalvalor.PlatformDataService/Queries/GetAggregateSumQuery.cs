/*
 * Parameters for summing AggregateFieldName per GroupByFieldName value within one entity, paged
 * and narrowed by a filter string.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetAggregateSumQuery
    {
        public string EntityName { get; set; }
        
        public string GroupByFieldName { get; set; }
        public string AggregateFieldName { get; set; }
        public int PageLimit { get; set; }
        public int PageNumber { get; set; }
        public string FilterQuery { get; set; }
    }
}
