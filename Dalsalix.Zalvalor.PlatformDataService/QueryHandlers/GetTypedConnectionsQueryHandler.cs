/*
 * Fetches connections as results of a caller-chosen type T, with paging capped and the current
 * user's id and roles attached. HandleAsync adds row-level security parameters to the query and
 * loads the Connection entity definition. It builds a Mongo filter from the query's data filters,
 * checked against that definition's data items, and passes everything to the repository's generic
 * GetConnections. A filter build failure returns a result carrying only that error message.
 */
using System.Linq;
using System.Threading.Tasks;

using MongoDB.Driver;

using Dalsalix.Zalvalor.Infrastructure;

using Dalsalix.Zalvalor.PlatformDataService.Queries;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;


namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    /// <summary>
    /// Defines the <see cref="GetTypedConnectionsQueryHandler" />
    /// </summary>
    public class GetTypedConnectionsQueryHandler
    {
        private readonly IQueryRepository queryRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;

        public GetTypedConnectionsQueryHandler(IQueryRepository queryRepository,
            IPrimaryEntityCache primaryEntityCache,
            ISecurityContextProvider securityContextProvider)
        {
            this.queryRepository = queryRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<GetConnectionsQueryResult<T>> HandleAsync<T>(GetConnectionsQuery query)
        {
            var securityContext = this.securityContextProvider.GetSecurityContext();
            // The query object itself is changed, so the caller sees the added security parameters
            // and any capped PageLimit.
            query.AddRowLevelSecurityParameters(securityContext.UserId, securityContext.Roles.ToArray());

            var primaryEntityDefination = this.primaryEntityCache.GetPrimaryEntityDefination("Connection");
            // For example, 250 becomes 100, while 40 stays 40.
            query.PageLimit = query.PageLimit > 100 ? 100 : query.PageLimit;
            FilterDefinition<MongoDB.Bson.BsonDocument> filters = null;
            var errorMessage = string.Empty;
            

            // Data filters are checked against the Connection definition's data items, not against
            // the entity being connected.
            if (!FilterBuilder.TryBuildFilter(query.DataFilters, primaryEntityDefination.DataItems, out errorMessage, out filters))
                return new GetConnectionsQueryResult<T> { ErrorMessages = new [] {errorMessage}};
            
            var result = await this.queryRepository.GetConnections<T>(primaryEntityDefination, query,  query.RowLevelSecurityDataFilters, filters);

            return result;
        }
    }
}
