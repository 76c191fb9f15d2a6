using System.Collections.Generic;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    /// <summary>
    /// A query text taken apart: what to select, from where, under which conditions, in which
    /// order and page. Fields, SortBy and ParseErrors are never null.
    /// </summary>
    public class ParsedSQLQuery
    {
        public string EntityName { get; set; }
        public string[] Fields { get; set; } = new string[0];
        public bool OnlyCount { get; set; }
        public SortObjects[] SortBy { get; set; } = new SortObjects[0];
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public List<string> ParseErrors { get; set; } = new List<string>();
        public bool ExcludeCount { get; set; }
        public bool IsRoot { get; set; }
        public DataFilter[] RowLevelSecurityDataFilters { get; set; } = new DataFilter[0];

        /// <summary>
        /// The where conditions in the order they are written.
        /// </summary>
        public ParsedSQLFilter[] DataFilters { get; set; } = new ParsedSQLFilter[0];

        /// <summary>
        /// The where clause's boolean skeleton, such as (Age__orAge)__andName: one property name per
        /// condition, joined by __and / __or and grouped by brackets.
        /// </summary>
        public string WhereSkeleton { get; set; } = string.Empty;
    }
}
