/*
 * Returns connections that match a SQL-like filter text, scoped by the caller's row-level
 * security. HandleAsync records the caller's user id and roles on the query, caps the page size,
 * parses the text and builds a MongoDB filter against the Connection type. It then passes the
 * query, the parsed query, the filter and the query's row-level security filters to the
 * repository.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GetConnectionsBySqlFilterQueryHandler : IQueryHandler<GetConnectionsBySqlFilterQuery, StringResult>
    {
        #region Constructor

        private readonly IQueryRepository queryRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;

        public GetConnectionsBySqlFilterQueryHandler(IQueryRepository queryRepository,
            IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider)
        {
            this.queryRepository = queryRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
        }

        #endregion Constructor

        #region Query Handler

        public async Task<StringResult> HandleAsync(GetConnectionsBySqlFilterQuery query)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            query.AddRowLevelSecurityParameters(securityContext.UserId, securityContext.Roles.ToArray());
            // Caps the page size at 100 on the query object itself, so the repository sees the
            // capped value, e.g. 500 becomes 100.
            query.PageLimit = query.PageLimit > 100 ? 100 : query.PageLimit;
            // TrySQLParsedFilterBuild overwrites this through its out parameter.
            var parseError = string.Empty;

            var parsedSqlQuery = SqlQueryParser.GetParsedSQLQuery(query.Text, this.primaryEntityCache, securityContext);

            // A failed filter build returns an object shaped { Item1 = 1, Item2 = [parseError] }
            // rather than the key/message form used by the other handlers.
            if (!FilterBuilder.TrySQLParsedFilterBuild(typeof(Connection), parsedSqlQuery, out parseError, out var filter))
                return new StringResult(new { Item1 = 1, Item2 = new[] { parseError } });

            return new StringResult(await this.queryRepository.GetConnectionsBySqlFilter(query, parsedSqlQuery, filter,
                    query.RowLevelSecurityDataFilters));
        }

        /// <summary>
        /// Throws, so callers must use HandleAsync.
        /// </summary>
        public StringResult Handle(GetConnectionsBySqlFilterQuery query)
        {
            throw new NotSupportedException();
        }

        #endregion Query Handler
    }
}
