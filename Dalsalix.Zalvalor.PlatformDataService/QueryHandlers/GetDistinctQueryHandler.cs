/*
 * Returns the distinct values of one property of an entity, limited to what the current user may
 * read. HandleAsync checks, in order, that the entity is registered, has a primary definition, has
 * the property (ignoring case) and that the user may read it. It returns a StringResult on the
 * first failure. It then builds a Mongo filter, either from the user's id and roles plus the
 * delete-marker filter or from a parsed SQL-like filter query, and hands query and filter to the
 * repository's GetDistinct. The returned object is either that repository result or a
 * StringResult, and only the asynchronous path is supported.
 */
using FluentValidation.Results;
using MongoDB.Driver;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GetDistinctQueryHandler : IQueryHandler<GetDistinctQuery, object>
    {

        #region Dependency

        private readonly IQueryRepository queryRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;
        private readonly ISecurityContextProvider securityContextProvider;

        #endregion

        #region Constructor

        public GetDistinctQueryHandler(IQueryRepository queryRepository, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider, IRowLevelSecurityHandler rowLevelSecurityHandler)
        {
            this.queryRepository = queryRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
        }

        #endregion

        #region Methods
        public async Task<object> HandleAsync(GetDistinctQuery query)
        {
            var securityContext = this.securityContextProvider.GetSecurityContext();

            if (!this.queryRepository.IsEntityRegistered(query.EntityName))
                return new StringResult("EntityName", "Invalid entity name specified");

            var primaryEntityDefinition = this.primaryEntityCache.GetPrimaryEntityDefination(query.EntityName);

            if (primaryEntityDefinition == null)
                return new StringResult("EntityName", "Primary entity does not exist");

            // Case-insensitive here, whereas the readability check below uses Contains on whatever
            // collection the security handler returns.
            if (!primaryEntityDefinition.DataItems.Any(di => di.DataItemName.Equals(query.DistinctPropertyName, System.StringComparison.InvariantCultureIgnoreCase)))
                return new StringResult(query.DistinctPropertyName, "Data property does not exist");

            var userReadableDataProperties = await this.rowLevelSecurityHandler.GetUserReadableFieldsAsync(query.EntityName);

            // A property the user cannot read yields an empty JSON response with a total of 0
            // rather than an error.
            if(!userReadableDataProperties.Contains(query.DistinctPropertyName))
                return new StringResult(DynamicQueryResponseBuilder.CreateJsonResponse(0L, new string[] {}));

            object finalResult = null;

            FilterDefinition<MongoDB.Bson.BsonDocument> filters = null;

            if (string.IsNullOrWhiteSpace(query.FilterQuery))
            {
                // Access by user id or any role is ANDed with
                // FilterBuilder.IsMarkedToDeleteFilter, so both conditions must match.
                filters = 
                (Builders<MongoDB.Bson.BsonDocument>.Filter.In("IdsAllowedToRead", new[] { securityContext.UserId }) |
                    Builders<MongoDB.Bson.BsonDocument>.Filter.In("RolesAllowedToRead", securityContext.Roles)) &
                    FilterBuilder.IsMarkedToDeleteFilter;
            }
            else
            {
                var sqlQuery = SqlQueryParser.GetParsedSQLQuery(query.FilterQuery, this.primaryEntityCache, securityContext);
               
                if (!userReadableDataProperties.Any())
                    return new StringResult("RLS settings error", "There is no row-level security configuration for entity " + sqlQuery.EntityName + " in UserReadableDatas collection");

                var parseErrorMessage = string.Empty;

                // The parsed query's own entity name selects the type used to build the filter; a
                // parse failure returns its message inside a ValidationResult.
                if (!FilterBuilder.TrySQLParsedFilterBuild(primaryEntityCache.GetPrimaryEntityType(sqlQuery.EntityName), sqlQuery, out parseErrorMessage, out filters))
                {
                    return new StringResult(new ValidationResult(new ValidationFailure[] { new ValidationFailure("Query Persing Error", parseErrorMessage) }));
                }
            }

            // filters is set at this point, either by the default branch or by a successful parse.
            finalResult = await this.queryRepository.GetDistinct(query, filters);

            return finalResult;
        }
        #endregion

        public object Handle(GetDistinctQuery query)
        {
            // Callers must use HandleAsync.
            throw new System.NotSupportedException();
        }
    }
}
