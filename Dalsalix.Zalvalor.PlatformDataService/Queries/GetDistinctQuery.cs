/*
 * Parameters for listing distinct values of DistinctPropertyName in an entity, with optional
 * paging, sort direction and a filter string.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetDistinctQuery
    {
        public string DistinctPropertyName { get; set; }

        public string EntityName { get; set; }
        public int? PageLimit { get; set; }
        public int? PageNumber { get; set; }
        public SortOrder? SortOrder { get; set; }
        public string FilterQuery { get; set; }
    }
}
