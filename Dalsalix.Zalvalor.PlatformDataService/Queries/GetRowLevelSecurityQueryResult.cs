/*
 * Result of a row-level security lookup: per item, the user ids and roles allowed to update,
 * write, read and delete it, plus an error-derived status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetRowLevelSecurityQueryResult
    {
        public long TotalRecordCount { get; set; }
        public IEnumerable<string> ErrorMessages { get; set; }
        public IEnumerable<RowLevelSecurityResult> Results { get; set; }

        /// <summary>
        /// 0 when ErrorMessages is null or empty, 1 otherwise.
        /// </summary>
        public int StatusCode => (ErrorMessages == null || ErrorMessages.Count() <= 0) ? 0 : 1;
    }

    public class RowLevelSecurityResult
    {
        public string ItemId { get; set; }

        public string[] IdsAllowedToUpdate { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }

        public string[] IdsAllowedToWrite { get; set; }
        public string[] RolesAllowedToWrite { get; set; }

        /// <summary>
        /// The read lists use the same names as the IdsAllowedToRead and RolesAllowedToRead filters
        /// built by the query classes' AddRowLevelSecurityParameters.
        /// </summary>
        public string[] IdsAllowedToRead { get; set; }
        public string[] RolesAllowedToRead { get; set; }

        public string[] IdsAllowedToDelete { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
    }
}
