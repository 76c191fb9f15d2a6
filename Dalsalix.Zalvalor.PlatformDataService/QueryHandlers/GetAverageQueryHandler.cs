/*
 * Computes an average over a numeric property of a registered entity and returns it as a JSON
 * string. HandleAsync checks the entity and the property against the primary entity cache. If
 * filter text is given, it checks the text's fields against the caller's row-level readable fields
 * and turns it into a MongoDB filter. It then configures the injected aggregate pipeline and runs
 * it. Each failed check returns early as a StringResult carrying a key and a message instead of
 * throwing, and only the asynchronous path is implemented.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using MongoDB.Bson;
using FluentValidation.Results;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GetAverageQueryHandler : IQueryHandler<GetAverageQuery, StringResult>
    {
        #region Constructor

        private readonly IQueryRepository queryRepository;
        private readonly IAggregatePipeline aggregatePipeline;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;

        public GetAverageQueryHandler(IQueryRepository queryRepository, IAggregatePipeline aggregatePipeline,
            IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider, IRowLevelSecurityHandler rowLevelSecurityHandler)
        {
            this.queryRepository = queryRepository;
            this.aggregatePipeline = aggregatePipeline;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
        }

        #endregion Constructor

        #region Query Handler

        public async Task<StringResult> HandleAsync(GetAverageQuery query)
        {
            var securityContext = securityContextProvider.GetSecurityContext();

            // Records the caller's user id and roles on the query before any validation runs.
            query.AddRowLevelSecurityParameters(securityContext.UserId, securityContext.Roles.ToArray());

            if (!queryRepository.IsEntityRegistered(query.EntityName))
            {
                return new StringResult("EntityName", "Invalid entity name specified");
            }

            if (string.IsNullOrEmpty(query.DistinctPropertyName))
            {
                return new StringResult(query.DistinctPropertyName, "Invalid property name specified");
            }

            var entityDefination =
                this.primaryEntityCache.GetPrimaryEntityDefination(query.EntityName);

            if (entityDefination == null)
            {
                return new StringResult("EntityName", "Primary entity does not exist");
            }
            // This check ignores case, but the lookup below uses string.Equals, which is ordinal
            // and case-sensitive. A name that matches only when case is ignored therefore passes
            // here and then returns "property is not exist".
            if (
                !entityDefination.DataItems.Any(
                    di => di.DataItemName.Equals(query.DistinctPropertyName, StringComparison.InvariantCultureIgnoreCase)))
            {
                return new StringResult(query.DistinctPropertyName, "Data property does not exist");
            }
            // SingleOrDefault throws if more than one data item has exactly this name.
            var dataItem = entityDefination.DataItems.SingleOrDefault(x => x.DataItemName.Equals(query.DistinctPropertyName));
            if (dataItem==null)
            {
                return new StringResult(query.DistinctPropertyName, "property is not exist");
            }
            // Any data type name outside the list in IsNumeric returns an error here, so only
            // numeric properties reach the pipeline.
            if (!IsNumeric(dataItem.DataType))
            {
                return new StringResult(query.DistinctPropertyName, "property is invalid type");
            }


            // The collection name is the entity name with "s" appended, e.g. entity "Order" reads
            // collection "Orders".
            var collectionName = $"{query.EntityName}s";
            // The pipeline is an injected instance configured through setters, so the collection,
            // the aggregate parameters and the filter are all set before ExecuteForAverage runs
            // below.
            this.aggregatePipeline.SetCollectionName(collectionName);
            this.aggregatePipeline.SetAggregateParameters(query.GroupByFieldName, query.DistinctPropertyName);

            FilterDefinition<BsonDocument> filter;

            if (string.IsNullOrWhiteSpace(query.FilterQuery))
            {
                // With no filter text, the empty filter matches every document in the collection.
                filter = Builders<BsonDocument>.Filter.Empty;
            }
            else
            {
                // TrySQLParsedFilterBuild overwrites this through its out parameter.
                var parseError = string.Empty;

                // The readable-field and entity-type lookups below use the entity name parsed from
                // the filter text, not query.EntityName.
                var parsedSqlQuery =
                    SqlQueryParser.GetParsedSQLQuery(query.FilterQuery, this.primaryEntityCache, securityContext);

                if (parsedSqlQuery.ParseErrors.Any())
                {
                    return new StringResult("Sql Query", parsedSqlQuery.ParseErrors.First());
                }
                var userReadableData =
                    await this.rowLevelSecurityHandler.GetUserReadableFieldsAsync(parsedSqlQuery.EntityName);
                // An entity with no readable-field configuration is rejected outright rather than
                // treated as allowing no fields.
                if (!userReadableData.Any())
                {
                    return new StringResult("RLS settings error",
                        $"There is no row-level security configuration for entity {parsedSqlQuery.EntityName} in UserReadableDatas collection");
                }
                // GetInvalidFields is lazy, so Any() and string.Join each run it, and both get the
                // same list.
                var invalidFields = GetInvalidFields(parsedSqlQuery.Fields, userReadableData);
                if (invalidFields.Any())
                {
                    return new StringResult("Invalid query fields",
                        $"Fields [{string.Join(", ", invalidFields)}] in the select list are invalid");
                }

                // The filter is built against the primary entity type of the parsed entity. On
                // failure the parser message is wrapped in a ValidationResult instead of the
                // key/message form used above.
                if (!FilterBuilder.TrySQLParsedFilterBuild(
                    this.primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName),
                    parsedSqlQuery, out parseError, out filter))
                {
                    return new StringResult(new ValidationResult(new[] {
                        new ValidationFailure("Query Persing Error", parseError)}));
                }
                
            }

            this.aggregatePipeline.SetFilters(filter);
            // TotalCount below counts the rows the pipeline returns.
            var data = this.aggregatePipeline.ExecuteForAverage();
            // Each result row must carry a "Count" value that parses as a double. double.Parse
            // reads it with the invariant culture and throws on anything else.
            var bucketData = data.Select(r => new
            {
                Count = double.Parse(r["Count"].ToString(), System.Globalization.CultureInfo.InvariantCulture)
            });
            // For example, two rows with Count "2.5" and "4" serialize as
            // {"Facets":0,"FacetColumns":[],"TotalCount":2,"Data":[{"Count":2.5},{"Count":4.0}]}.
            // bucketData is evaluated only during serialization, so a Count that fails to parse
            // throws here.
            return new StringResult(JsonConvert.SerializeObject(new
            {
                Facets = 0,
                FacetColumns = new string[] { },
                TotalCount = data.Count(),
                Data= bucketData
            }));
        }

        /// <summary>
        /// Yields, in order, each field with no exact, case-sensitive match in userReadableData,
        /// e.g. fields ["Name","Price"] with readable ["Name"] yield "Price". A field listed twice
        /// is yielded twice, and an empty field list yields nothing.
        /// </summary>
        private IEnumerable<string> GetInvalidFields(string[] fields, string[] userReadableData)
        {
            foreach (string field in fields)
            {
                if (!userReadableData.Any(urd => urd.Equals(field)))
                {
                    yield return field;
                }
            }
        }


        /// <summary>
        /// The match is exact and case-sensitive, and dataType must not be null.
        /// </summary>
        private bool IsNumeric(string dataType)
        {
            return dataType.Equals("System.Decimal") || dataType.Equals("Double") || dataType.Equals("Single") ||
                   dataType.Equals("Int32") || dataType.Equals("UInt32") || dataType.Equals("Int64") ||
                   dataType.Equals("UInt64") || dataType.Equals("Int16") || dataType.Equals("UInt16");
        }

        /// <summary>
        /// The synchronous entry point is not supported, so callers must use HandleAsync.
        /// </summary>
        public StringResult Handle(GetAverageQuery query)
        {
            throw new NotSupportedException();
        }

        #endregion Query Handler
    }
}
