/*
 * Runs a query written as text in Text against EntityName.
 * GetFilteredComplexQuery.ToGetBySqlFilterQuery produces one of these with Text, EntityName and
 * IsRoot filled and FromGetFilteredComplex set to true.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{

    public class GetBySqlFilterQuery
    {
        public string Text { get; set; }
        public bool IsRoot { get; set; }

        public string EntityName { get; set; }

        public string OrderBy { get; set; }
        public int? PageLimit { get; set; }
        public int? PageNumber { get; set; }
        public SortOrder? SortOrder { get; set; }

        public bool FromGetFilteredComplex { get; set; }
        public bool ExcludeCount { get; set; }
    }
}
