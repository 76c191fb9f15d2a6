/*
 * Result of an average-age query; both StatusCode and TotalRecordCount are derived from the stored
 * arrays rather than set directly.
 */
using System;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetAverageAgeQueryResult
    {
        /// <summary>
        /// Returns 1 when at least one error message exists, and 0 when ErrorMessages is null or
        /// empty.
        /// </summary>
        public int StatusCode =>
            (ErrorMessages != null && ErrorMessages.Any())
                ? 1
                : 0;

        public string[] ErrorMessages { get; set; }

        /// <summary>
        /// A null Results array counts as 0 records.
        /// </summary>
        public int TotalRecordCount => Results?.Count() ?? 0;
        public AverageAge[] Results { get; set; }
    }

    public class AverageAge
    {
        public decimal Average { get; set; }
    }
}
