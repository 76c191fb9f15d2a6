/*
 * Paged connection results with a separate total count and an error-derived status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetConnectionsQueryResult<T>
    {
        public long TotalRecordCount { get; set; }
        public IEnumerable<string> ErrorMessages { get; set; }
        public IEnumerable<T> Results { get; set; }

        /// <summary>
        /// 0 when ErrorMessages is null or empty, 1 when it holds any message.
        /// </summary>
        public int StatusCode => (ErrorMessages == null || ErrorMessages.Count() <= 0) ? 0 : 1;
    }
}
