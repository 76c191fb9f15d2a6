/*
 * Counts how many documents share each value of one field of an entity and returns those counts as
 * a JSON string. Handle validates the query, points the aggregate pipeline at the entity's
 * collection and group-by field, and builds a read-access filter. That filter comes either from
 * the user's id and roles or from a parsed SQL-like filter query. It then applies paging and
 * executes, turning each resulting document's _id and Count into an AggregateCountResult. The rows
 * are wrapped with the total record count and serialized with Json.NET, while validation and parse
 * problems come back as a StringResult holding a ValidationResult. Only the synchronous Handle is
 * supported.
 */
using FluentValidation.Results;
using MongoDB.Driver;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{

    public class GetDistinctCountQueryHandler : IQueryHandler<GetDistinctCountQuery, StringResult>
    {

        #region Dependency

        private readonly IAggregatePipeline aggregatePipeline;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;

        #endregion

        #region Constructor

        public GetDistinctCountQueryHandler(IAggregatePipeline aggregatePipeline, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider)
        {
            this.aggregatePipeline = aggregatePipeline;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
        }

        #endregion

        #region Methods

        public StringResult Handle(GetDistinctCountQuery query)
        {
            // ValidateQuery is a lazy iterator: Any stops at the first message, and Select
            // enumerates it again to build one ValidationFailure per message, each keyed "Query".
            var validationErrors = this.ValidateQuery(query);

            if (validationErrors.Any())
            {
                return new StringResult(new ValidationResult(validationErrors.Select(ve => new ValidationFailure("Query", ve))));
            }

            // The collection name is the entity name with an s appended, e.g. Order gives Orders.
            var collectionName = string.Format("{0}s", query.EntityName);
            aggregatePipeline.SetCollectionName(collectionName);

            // Only the group-by field is passed, so the aggregate field keeps its default empty
            // string.
            aggregatePipeline.SetAggregateParameters(query.GroupByFieldName);

            // Stays null until one of the branches below assigns it; the parsed-query branch fills
            // it through the out argument.
            FilterDefinition<MongoDB.Bson.BsonDocument> filters = null;

            var securityContext = this.securityContextProvider.GetSecurityContext();

            // With no filter query, a document matches if IdsAllowedToRead holds the user's id or
            // RolesAllowedToRead holds any of the user's roles.
            if (string.IsNullOrWhiteSpace(query.FilterQuery))
            {
                filters =
                    Builders<MongoDB.Bson.BsonDocument>.Filter.In("IdsAllowedToRead", new[] { securityContext.UserId }) |
                    Builders<MongoDB.Bson.BsonDocument>.Filter.In("RolesAllowedToRead", securityContext.Roles);
            }
            else
            {
                var parseQueryErrorMessage = string.Empty;
                var parsedSqlQuery = SqlQueryParser.GetParsedSQLQuery(query.FilterQuery, primaryEntityCache, securityContext);

                // The parsed query's own entity name selects the type used to build the filter; on
                // failure the method returns the parser's message early and nothing is executed.
                if (!FilterBuilder.TrySQLParsedFilterBuild(primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName), parsedSqlQuery, out parseQueryErrorMessage, out filters))
                {
                    return new StringResult(new ValidationResult(new ValidationFailure[1] { new ValidationFailure("Query Persing Error", parseQueryErrorMessage) }));
                }
            }

            // The pipeline is configured through setters, so filters and paging are set before
            // Execute runs.
            aggregatePipeline.SetFilters(filters);
            aggregatePipeline.SetPagination(query.PageLimit, query.PageNumber);

            long countTotalRecords;

            // countTotalRecords receives the overall total, separately from the page of rows
            // returned.
            var queryResult = aggregatePipeline.Execute(out countTotalRecords);

            // Select is lazy, so the rows are only read while JsonConvert serializes data. AsInt32
            // throws if Count is stored as another BSON type, and a null _id becomes an empty
            // string.
            var result = queryResult.Select(r => new AggregateCountResult
            {
                Count = r["Count"].AsInt32,
                Value = r["_id"].IsBsonNull ? string.Empty : r["_id"].ToString()
            });

            // pageNumber is always 0 and pagePath always empty here, whatever page was requested.
            var outcome = new
            {
                pageNumber = 0,
                pagePath = new string[] { },
                totalRecordCount = countTotalRecords,
                data = result
            };
            var serializedData = JsonConvert.SerializeObject(outcome);

            return new StringResult(serializedData);
        }

        /// <summary>
        /// Yields every problem found rather than stopping at the first; an empty sequence means
        /// the query is valid.
        /// </summary>
        private IEnumerable<string> ValidateQuery(GetDistinctCountQuery query)
        {
            if (string.IsNullOrWhiteSpace(query.EntityName))
                yield return "EntityName is require";

            var entityDef = this.primaryEntityCache.GetPrimaryEntityDefination(query.EntityName);

            if (entityDef == null)
                yield return string.Format("No entity found for {0}", query.EntityName);

            if (string.IsNullOrWhiteSpace(query.GroupByFieldName))
                yield return "GroupByFieldName is require";

            // The match is case-sensitive, and SingleOrDefault throws InvalidOperationException if
            // two data items share the name. The check is skipped when the entity lookup failed,
            // since that error is already reported.
            if (entityDef != null && entityDef.DataItems.SingleOrDefault(di => di.DataItemName.Equals(query.GroupByFieldName)) == null)
                yield return string.Format("No field named {0} found for entity {1}.", query.GroupByFieldName, query.EntityName);
        }

        #endregion

        public Task<StringResult> HandleAsync(GetDistinctCountQuery query)
        {
            // Callers must use the synchronous Handle.
            throw new System.NotSupportedException();
        }
    }
}
