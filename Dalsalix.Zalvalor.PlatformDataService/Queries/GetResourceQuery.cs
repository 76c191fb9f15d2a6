/*
 * Parameters for looking up resources of an entity by Tag or ItemId, with paging and ordering.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetResourceQuery
    {
        /// <summary>
        /// Defaults are page 0 of 20 records ordered by CreateDate ascending. SearchType and Secure
        /// are not set here, so they keep their type defaults.
        /// </summary>
        public GetResourceQuery()
        {
            PageNumber = 0;
            PageLimit = 20;
            SortOrder = DataStructures.SortOrder.Ascending;
            OrderBy = "CreateDate";
        }

        public string Tag { get; set; }
        public string ItemId { get; set; }
        public string EntityName { get; set; }

        public string OrderBy { get; set; }
        public int? PageLimit { get; set; }
        public int? PageNumber { get; set; }
        public SortOrder? SortOrder { get; set; }

        public SearchType SearchType { get; set; }
        public bool Secure { get; set; }
    }
}
