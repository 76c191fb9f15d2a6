/*
 * Returns a page of connections for the caller. HandleAsync records the caller's user id and roles
 * on the query, loads the cached "Connection" entity definition and caps the page size. It then
 * hands the definition, the query's data filters, the query itself and its row-level security
 * filters to the repository.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GetConnectionsQueryHandler : IQueryHandler<GetConnectionsQuery, StringResult>
    {
        #region Constructor

        private readonly IQueryRepository queryRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;

        public GetConnectionsQueryHandler(IQueryRepository queryRepository, IPrimaryEntityCache primaryEntityCache,
            ISecurityContextProvider securityContextProvider)
        {
            this.queryRepository = queryRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
        }

        #endregion Constructor

        #region Query Handler

        public async Task<StringResult> HandleAsync(GetConnectionsQuery query)
        {
            var securityContext = securityContextProvider.GetSecurityContext();

            // Runs before RowLevelSecurityDataFilters is read in the repository call below.
            query.AddRowLevelSecurityParameters(securityContext.UserId, securityContext.Roles.ToArray());

            var connectionEntityDefination = this.primaryEntityCache.GetPrimaryEntityDefination("Connection");

            // Any PageLimit above 100 becomes 100, e.g. 150 becomes 100.
            query.PageLimit = query.PageLimit > 100 ? 100 : query.PageLimit;

            return new StringResult(await this.queryRepository.GetConnections(connectionEntityDefination,
                query.DataFilters, query, query.RowLevelSecurityDataFilters));
        }

        /// <summary>
        /// Throws, because only the asynchronous path is implemented.
        /// </summary>
        public StringResult Handle(GetConnectionsQuery query)
        {
            throw new NotSupportedException();
        }

        #endregion Query Handler
    }
}
