/*
 * Runs a free-text search written in a SQL-like text form and returns the repository's JSON text.
 * HandleAsync adds the caller's user id and roles to the query, parses and validates the text,
 * then caps the page size. It then picks a plain entity search or a denormalized-view search.
 * Handle is a blocking wrapper over HandleAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class FullTextSearchQueryHandler : IQueryHandler<FullTextSearchQuery, StringResult>
    {
        private readonly IQueryRepository queryRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;

        public FullTextSearchQueryHandler(IQueryRepository queryRepository, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider)
        {
            this.queryRepository = queryRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<StringResult> HandleAsync(FullTextSearchQuery query)
        {
            var securityContext = this.securityContextProvider.GetSecurityContext();
            // Row-level security values are put on the query before parsing, so both repository
            // searches below get the caller's user id and roles through the query object itself.
            query.AddRowLevelSecurityParameters(securityContext.UserId, securityContext.Roles.ToArray());
            var parsedSqlQuery = SqlQueryParser.GetParsedSQLQuery(query.Text, primaryEntityCache, securityContext);
            // An empty projection is rejected unless the query only counts or comes from the
            // complex filtered path; the message goes back as a two-argument StringResult and the
            // repository is never called.
            if (parsedSqlQuery.Fields.Length.Equals(0) && !parsedSqlQuery.OnlyCount && !query.FromGetFilteredComplex)
                return new StringResult("Sql Query", "\"<*>\" in the GetBySQLFilter is no longer supported. Please specify the projection fields. Eg: Select<Genre,InstrumentType>from<BusinessFile>where<SharingOption=__eql(Marketplace)> instead of Select <*>from<BusinessFile>where<SharingOption=__eql(Marketplace)>");

            // Clamps the page size to at most 100: a requested 250 becomes 100, while 40 is kept.
            parsedSqlQuery.PageLimit = parsedSqlQuery.PageLimit > 100 ? 100 : parsedSqlQuery.PageLimit;
            var primaryEntityType = primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName);
            var denormalizedViewConfig = queryRepository.GetDenormalizedViewConfigByViewName(parsedSqlQuery.EntityName);
            var jsonResult = string.Empty;
            // A null view configuration means the name is a plain entity, searched by its primary
            // entity type; otherwise the view search gets both the view configuration and the
            // type.
            if (denormalizedViewConfig is null)
            {
                primaryEntityType = primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName);
                jsonResult = await this.queryRepository.GetFullTextSearched(primaryEntityType, null, query, parsedSqlQuery);
            }
            else
            {
                jsonResult = await this.queryRepository.GetFullTextSearchedForDenormalizedView(denormalizedViewConfig, primaryEntityType, null, query, parsedSqlQuery);
            }
            return new StringResult(jsonResult);
        }

        public StringResult Handle(FullTextSearchQuery query)
        {
            // Blocks the calling thread until the search ends; GetAwaiter().GetResult() rethrows
            // the original exception rather than an AggregateException.
            return HandleAsync(query).GetAwaiter().GetResult();
        }
    }
}
