/*
 * Looks up an entity by EntityID, with paging and ordering that default to the first 20 records
 * sorted by _id ascending.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetByIDQuery
    {
        public string EntityID { get; set; }
        public string EntityName { get; set; }

        public string OrderBy { get; set; }
        public int? PageLimit { get; set; }
        public int? PageNumber { get; set; }
        public SortOrder? SortOrder { get; set; }

        /// <summary>
        /// The constructor supplies defaults, so callers only set the values they want to change.
        /// Page numbering starts at 0.
        /// </summary>
        public GetByIDQuery()
        {
            OrderBy = "_id";
            SortOrder = DataStructures.SortOrder.Ascending;
            PageLimit = 20;
            PageNumber = 0;
        }
    }
}
