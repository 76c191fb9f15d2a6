/*
 * Parameters for fetching connections matching DataFilters, with optional parent and child
 * expansion and paging. AddRowLevelSecurityParameters adds read-permission filters for a user and
 * roles in RowLevelSecurityDataFilters, kept apart from the caller's DataFilters. Defaults request
 * the first 10 connections ordered by _id ascending.
 */
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    using DataStructures;

    public class GetConnectionsQuery
    {
        /// <summary>
        /// DataFilters starts as an empty array, so code that enumerates it never meets null unless
        /// a caller sets null. Defaults are page 0 of 10 records sorted by _id ascending, skip 0,
        /// and OnlyCount false even though that property is nullable.
        /// </summary>
        public GetConnectionsQuery()
        {
            DataFilters = new DataFilter[0];
            SortOrder = DataStructures.SortOrder.Ascending;
            OrderBy = "_id";
            PageLimit = 10;
            PageNumber = 0;
            OnlyCount = false;
            Skip = 0;
        }

        public DataFilter[] DataFilters { get; set; }
        public DataFilter[] RowLevelSecurityDataFilters { get; set; }

        public bool ExpandParent { get; set; }
        public string[] ParentEntityFields { get; set; }
        public string[] ChildEntityFields { get; set; }
        public bool ExpandChild { get; set; }

        /// <summary>
        /// Replaces earlier filters instead of appending. Duplicate roles collapse to one filter
        /// each, and a null roles array throws from Distinct.
        /// </summary>
        public void AddRowLevelSecurityParameters(string userId, string[] roles)
        {
            RowLevelSecurityDataFilters = AddRowLevelSecurityDataFilter(userId, roles.Distinct().ToArray()).AsEnumerable()?.ToArray();
        }

        /// <summary>
        /// Produces the user's IdsAllowedToRead filter first, then a RolesAllowedToRead filter for
        /// each role in order.
        /// </summary>
        private DataFilter[] AddRowLevelSecurityDataFilter(string userId, string[] roles)
        {
            var dataFilters = new System.Collections.Generic.List<DataFilter>()
            {
                new DataFilter
                {
                    PropertyName = "IdsAllowedToRead",
                    Value = userId
                }
            };

            dataFilters.AddRange(roles.Select(role => new DataFilter
            {
                PropertyName = "RolesAllowedToRead",
                Value = role
            }));

            return dataFilters.ToArray();
        }

        public string EntityName { get; set; }
        public string OrderBy { get; set; }
        public int? PageLimit { get; set; }
        public int? PageNumber { get; set; }
        public SortOrder? SortOrder { get; set; }
        public int? Skip { get; set; }
        public bool? OnlyCount { get; set; }
        public bool IncludeConnection { get; set; }
    }
}
