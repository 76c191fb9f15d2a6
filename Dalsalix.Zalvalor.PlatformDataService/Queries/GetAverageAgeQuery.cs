/*
 * Parameters for an average-age calculation on PropertyName of an entity as of ForDate, with
 * optional paging, ordering and a filter string.
 */
using System;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetAverageAgeQuery
    {
        public string EntityName { get; set; }

        public string OrderBy { get; set; }
        public int? PageLimit { get; set; }
        public int? PageNumber { get; set; }
        /// <summary>
        /// Nullable, so leaving it unset is distinguishable from choosing an order.
        /// </summary>
        public SortOrder? SortOrder { get; set; }
        public string PropertyName { get; set; }
        public DateTime ForDate { get; set; }
        public string FilterQuery { get; set; }
    }
}
