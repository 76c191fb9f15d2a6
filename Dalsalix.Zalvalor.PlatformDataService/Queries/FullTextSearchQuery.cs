/*
 * Holds the parameters of a full-text search over one entity. AddRowLevelSecurityParameters fills
 * RowLevelSecurityDataFilters with read-permission filters built from a user id and role list.
 */
using System.Collections.Generic;
using System.Linq;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class FullTextSearchQuery
    {
        public string EntityName { get; set; }
        public string SearchText { get; set; }
        public bool FromGetFilteredComplex { get; set; }
        public bool ExcludeCount { get; set; }
        public DataFilter[] RowLevelSecurityDataFilters { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// Roles are de-duplicated before the filters are built. Example: user "u1" with roles
        /// ["a","a","b"] yields three filters: IdsAllowedToRead=u1, RolesAllowedToRead=a and
        /// RolesAllowedToRead=b. A null roles array throws from Distinct.
        /// </summary>
        public void AddRowLevelSecurityParameters(string userId, string[] roles)
        {
            RowLevelSecurityDataFilters = AddRowLevelSecurityDataFilter(userId, roles.Distinct().ToArray())
                .AsEnumerable()?.ToArray();
        }

        /// <summary>
        /// The user-id filter always comes first, followed by one filter per role in input order.
        /// An empty roles array leaves only the user-id filter.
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
    }
}
