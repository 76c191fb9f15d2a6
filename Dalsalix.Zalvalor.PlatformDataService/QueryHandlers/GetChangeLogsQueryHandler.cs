/*
 * Returns paged change-log entries for one entity instance, filtered by change types, for the
 * calling user. Handle checks EntityName, EntityId and ChangeTypes in that order and returns on
 * the first one that is missing. The async path is not supported.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GetChangeLogsQueryHandler : IQueryHandler<GetChangeLogsQuery, IEnumerable<IDictionary<string, object>>>
    {
        #region Constructor

        private readonly IQueryRepository queryRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public GetChangeLogsQueryHandler(IQueryRepository queryRepository, ISecurityContextProvider securityContextProvider)
        {
            this.queryRepository = queryRepository;
            this.securityContextProvider = securityContextProvider;
        }

        #endregion Constructor

        #region Query Handler

        public IEnumerable<IDictionary<string, object>> Handle(GetChangeLogsQuery query)
        {
            if (string.IsNullOrWhiteSpace(query.EntityName))
            {
                // A failed check comes back in the same shape as data: a one-element sequence
                // holding one dictionary keyed by the missing input's name.
                var message = new Dictionary<string, object>
                {
                    { "EntityName", "EntityName require" }
                };
                return new[] { message };
            }

            if (string.IsNullOrWhiteSpace(query.EntityId))
            {
                var message = new Dictionary<string, object>
                {
                    { "EntityId", "EntityId require" }
                };
                return new[] { message };
            }

            // A null array and an empty array are both rejected.
            if (query.ChangeTypes == null || query.ChangeTypes.Length.Equals(0))
            {
                var message = new Dictionary<string, object>
                {
                    { "ChangeTypes", "ChangeTypes require" }
                };
                return new[] { message };
            }

            var securityContext = securityContextProvider.GetSecurityContext();

            // PageSize and PageNumber are passed through unchecked, together with the user id and
            // roles from the security context.
            return queryRepository.GetChangeLogs(query.EntityName, query.ChangeTypes, query.EntityId, securityContext.UserId, securityContext.Roles.ToArray(), query.PageSize, query.PageNumber);
        }

        /// <summary>
        /// Throws, so callers must use Handle.
        /// </summary>
        public Task<IEnumerable<IDictionary<string, object>>> HandleAsync(GetChangeLogsQuery query)
        {
            throw new NotSupportedException();
        }

        #endregion Query Handler
    }
}
