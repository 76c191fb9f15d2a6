/*
 * Checks a request for the average age of an entity property and passes it to the query
 * repository. HandleAsync confirms in turn that the entity is registered, has a definition, has
 * the property, and that the user may read that property. It then turns the optional SQL-style
 * filter into a MongoDB filter. A failed check returns a result holding one error message;
 * otherwise the repository's result is returned as it is.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GetAverageAgeQueryHandler : IQueryHandler<GetAverageAgeQuery, GetAverageAgeQueryResult>
    {
        private readonly IQueryRepository queryRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;

        public GetAverageAgeQueryHandler(IQueryRepository queryRepository, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider, IRowLevelSecurityHandler rowLevelSecurityHandler)
        {
            this.queryRepository = queryRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
        }

        public async Task<GetAverageAgeQueryResult> HandleAsync(GetAverageAgeQuery query)
        {
            // Fetched before any check, but only used when the filter text is parsed.
            var securityContext = securityContextProvider.GetSecurityContext();

            if (!queryRepository.IsEntityRegistered(query.EntityName))
                return new GetAverageAgeQueryResult { ErrorMessages = new string[] { "Invalid entity name specified" } };

            var primaryEntityDefination = primaryEntityCache.GetPrimaryEntityDefination(query.EntityName);

            if (primaryEntityDefination == null)
                return new GetAverageAgeQueryResult { ErrorMessages = new string[] { $"Primary entity {query.EntityName} does not exist" } };

            // This match ignores case, but the readable-field check below uses exact Contains, so
            // "created" passes here yet fails there when only "Created" is readable.
            if (!primaryEntityDefination.DataItems.Any(di => di.DataItemName.Equals(query.PropertyName, StringComparison.InvariantCultureIgnoreCase)))
                return new GetAverageAgeQueryResult { ErrorMessages = new string[] { $"Data property {query.PropertyName} does not exist" } };

            var readableFields = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(query.EntityName);
            if (!readableFields.Contains(query.PropertyName))
                return new GetAverageAgeQueryResult { ErrorMessages = new string[] { $"Reading provided property {query.PropertyName} is not allowed" } };

            MongoDB.Driver.FilterDefinition<MongoDB.Bson.BsonDocument> sqlFilter;
            if (string.IsNullOrWhiteSpace(query.FilterQuery))
            {
                // With no filter text, the empty filter matches every document.
                sqlFilter = MongoDB.Driver.Builders<MongoDB.Bson.BsonDocument>.Filter.Empty;
            }
            else
            {
                var parseErrorMessage = string.Empty;
                // The filter's entity comes from the parsed text, and its type is looked up in the
                // cache to build the filter.
                var parsedSqlQuery = SqlQueryParser.GetParsedSQLQuery(query.FilterQuery, primaryEntityCache, securityContext);

                var parseResult = FilterBuilder.TrySQLParsedFilterBuild(primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName), parsedSqlQuery, out parseErrorMessage, out sqlFilter);

                // On a build failure the builder's message is the only error returned.
                if (!parseResult)
                {
                    var queryResult = new GetAverageAgeQueryResult
                    {
                        ErrorMessages = new[] { parseErrorMessage }
                    };
                    return queryResult;
                }
            }

            // Hands over the whole query along with the property name, date and filter; the
            // repository produces the result.
            return await queryRepository.GetAverageAge(query.PropertyName, query.ForDate, query, sqlFilter);
        }
    }
}
