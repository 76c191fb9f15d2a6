/*
 * Parameters for an average grouped by GroupByFieldName over an entity.
 * AddRowLevelSecurityParameters replaces RowLevelSecurityDataFilters with read-permission filters
 * made from a user id and its roles.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    using DataStructures;

    public class GetAverageQuery
    {
        public string DistinctPropertyName { get; set; }
        public DataFilter[] RowLevelSecurityDataFilters { get; set; }

        /// <summary>
        /// Overwrites any earlier filters rather than appending to them. Duplicate roles are
        /// removed first, so ["x","x"] produces a single RolesAllowedToRead filter, and a null
        /// roles array throws from Distinct.
        /// </summary>
        public void AddRowLevelSecurityParameters(string userId, string[] roles)
        {
            RowLevelSecurityDataFilters = AddRowLevelSecurityDataFilter(userId, roles.Distinct().ToArray()).AsEnumerable()?.ToArray();
        }

        /// <summary>
        /// Result order is always the IdsAllowedToRead filter for the user first, then one
        /// RolesAllowedToRead filter per role. With no roles, only the user filter remains.
        /// </summary>
        private DataFilter[] AddRowLevelSecurityDataFilter(string userId, string[] roles)
        {
            var dataFilters = new List<DataFilter>()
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

        public string FilterQuery { get; set; }
        public string GroupByFieldName { get; set; }
    }
}
