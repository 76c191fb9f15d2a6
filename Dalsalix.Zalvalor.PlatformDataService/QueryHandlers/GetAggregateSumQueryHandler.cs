/*
 * Computes grouped sums over an entity's collection and returns them as a JSON string inside a
 * StringResult. HandleAsync first checks the query against the entity definition. It then checks
 * the group-by and aggregate fields, and any fields named in the optional SQL-style filter,
 * against the fields the user may read. Only after every check passes does it configure the
 * injected aggregate pipeline in a fixed order (collection, group and sum fields, filter,
 * pagination) and execute it. A failing check returns an error result at once, so no later step
 * runs.
 */
using FluentValidation.Results;
using MongoDB.Driver;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GetAggregateSumQueryHandler : IQueryHandler<GetAggregateSumQuery, StringResult>
    {
        /// <summary>
        /// Configured through its setters in HandleAsync, all of which are called before Execute.
        /// </summary>
        private readonly IAggregatePipeline aggregatePipeline;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;

        public GetAggregateSumQueryHandler(IAggregatePipeline aggregatePipeline, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider, IRowLevelSecurityHandler rowLevelSecurityHandler)
        {
            this.aggregatePipeline = aggregatePipeline;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
        }

        public async Task<StringResult> HandleAsync(GetAggregateSumQuery query)
        {
            var queryValidationErrors = ValidateQuery(query);

            // ValidateQuery is a lazy iterator: Any stops at the first message, and Select runs
            // the checks again from the start to collect every message.
            if (queryValidationErrors.Any())
                return new StringResult(new ValidationResult(queryValidationErrors.Select(ve => new ValidationFailure("Query", ve))));

            // An empty list means the entity has no row-level security configuration, and that is
            // returned as an error rather than read as permission for every field.
            var readableFields = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(query.EntityName);
            if (!readableFields.Any())
                return new StringResult("RLS settings error", $"There is no row-level security configuration for entity {query.EntityName} in UserReadableDatas collection");

            // Blank names are dropped so an absent group-by field is not reported as unreadable;
            // e.g. group-by "" with aggregate "Amount" checks only "Amount".
            var requestedFields = new[] { query.GroupByFieldName, query.AggregateFieldName }
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToArray();
            var unreadableFields = GetInvalidFields(requestedFields, readableFields).ToArray();
            if (unreadableFields.Any())
                return new StringResult("Invalid query fields", $"Fields [{string.Join(", ", unreadableFields)}] used for aggregation are invalid");

            // The collection name is the entity name plus "s", e.g. entity "Order" reads
            // collection "Orders".
            var collectionName = $"{query.EntityName}s";
            aggregatePipeline.SetCollectionName(collectionName);
            aggregatePipeline.SetAggregateParameters(query.GroupByFieldName, query.AggregateFieldName);

            FilterDefinition<MongoDB.Bson.BsonDocument> sqlFilter;

            // With no filter text, the empty filter matches every document in the collection.
            if (string.IsNullOrWhiteSpace(query.FilterQuery))
            {
                sqlFilter = MongoDB.Driver.Builders<MongoDB.Bson.BsonDocument>.Filter.Empty;
            }
            else
            {
                var parseErrorMessage = string.Empty;
                var securityContext = securityContextProvider.GetSecurityContext();
                // The parsed query names its own entity, and that name, not query.EntityName,
                // drives the readable-field check and the filter type below.
                var parsedSqlQuery = SqlQueryParser.GetParsedSQLQuery(query.FilterQuery, primaryEntityCache, securityContext);
                // Only the first parse error is returned.
                if (parsedSqlQuery.ParseErrors.Any())
                    return new StringResult("Sql Query", parsedSqlQuery.ParseErrors.First());

                var userReadableFields = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(parsedSqlQuery.EntityName);
                if (!userReadableFields.Any())
                    return new StringResult("RLS settings error", $"There is no row-level security configuration for entity {parsedSqlQuery.EntityName} in UserReadableDatas collection");

                var invalidFields = GetInvalidFields(parsedSqlQuery.Fields, userReadableFields);
                if (invalidFields.Any())
                    return new StringResult("Invalid query fields", $"Fields [{string.Join(", ", invalidFields)}] in the select list are invalid");

                // Builds the MongoDB filter using the type registered for the parsed entity; on
                // failure the method returns the message before sqlFilter is used.
                var parseResult = FilterBuilder.TrySQLParsedFilterBuild(primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName), parsedSqlQuery, out parseErrorMessage, out sqlFilter);

                if (!parseResult)
                    return new StringResult(new ValidationResult(new ValidationFailure[] { new ValidationFailure("Query Persing Error", parseErrorMessage) }));
            }

            aggregatePipeline.SetFilters(sqlFilter);

            aggregatePipeline.SetPagination(query.PageLimit, query.PageNumber);
             
            long totalCount;
            // Each row's value under "Count" becomes Sum and "_id" becomes the group Value, with a
            // BSON null key turned into an empty string. Sum is parsed from its string form with
            // the invariant culture, so "12.5" gives 12.5 on any server locale. The Select is
            // deferred, so rows are mapped while the JSON is serialized.
            var results = aggregatePipeline.Execute(out totalCount).Select(r =>
                new AggregateSumResult
                {
                    Sum = double.Parse($"{r["Count"]}", System.Globalization.CultureInfo.InvariantCulture),
                    Value = r["_id"].IsBsonNull ? string.Empty : r["_id"].ToString()
                });

            // Success is 0 and Errors is empty on this path; the error paths return StringResults
            // built from messages instead of this JSON shape.
            return new StringResult(JsonConvert.SerializeObject(new
            {
                Success = 0,
                Errors = new string[0],
                TotalCount = totalCount,
                Results = results
            })); 
        }

        /// <summary>
        /// Yields each requested field missing from the readable list, in input order; the match is
        /// exact and case-sensitive, so "amount" is invalid when only "Amount" is readable.
        /// </summary>
        IEnumerable<string> GetInvalidFields(string[] fields, string[] userReadableData)
        {
            foreach (var field in fields)
            {
                if (!userReadableData.Any(urd => urd.Equals(field)))
                    yield return field;
            }
        }

        /// <summary>
        /// Yields one message per failed check. A blank EntityName still goes on to the entity
        /// lookup, and a missing definition ends the checks, because the field checks below need
        /// it.
        /// </summary>
        IEnumerable<string> ValidateQuery(GetAggregateSumQuery query)
        {
            if (string.IsNullOrWhiteSpace(query.EntityName))
                yield return "EntityName is require";

            var primaryEntityDefination = primaryEntityCache.GetPrimaryEntityDefination(query.EntityName);
            if (primaryEntityDefination == null)
            {
                yield return $"No entity found for {query.EntityName}";
                yield break;
            }

            // SingleOrDefault throws if the definition holds two data items with that name; the
            // name match is case-sensitive.
            if (!string.IsNullOrWhiteSpace(query.GroupByFieldName) && primaryEntityDefination.DataItems.SingleOrDefault(di => di.DataItemName.Equals(query.GroupByFieldName)) == null)
                yield return $"No field named {query.GroupByFieldName} found for entity {query.EntityName}.";

            if (string.IsNullOrWhiteSpace(query.AggregateFieldName))
                yield return "AggregateFieldName is require";
            else
            {
                var primaryDataItemDefinition = primaryEntityDefination.DataItems.SingleOrDefault(di => di.DataItemName.Equals(query.AggregateFieldName));

                // DataType is compared exactly against the nine listed strings, so "Int32" passes
                // and "System.Int32" does not.
                if (primaryDataItemDefinition == null)
                    yield return $"No field named {query.AggregateFieldName} found for entity {query.EntityName}.";
                else
                    if (!(primaryDataItemDefinition.DataType.Equals("System.Decimal")
                    || primaryDataItemDefinition.DataType.Equals("Double")
                    || primaryDataItemDefinition.DataType.Equals("Single")

                    || primaryDataItemDefinition.DataType.Equals("Int32")
                    || primaryDataItemDefinition.DataType.Equals("UInt32")
                    || primaryDataItemDefinition.DataType.Equals("Int64")
                    || primaryDataItemDefinition.DataType.Equals("UInt64")
                    || primaryDataItemDefinition.DataType.Equals("Int16")
                    || primaryDataItemDefinition.DataType.Equals("UInt16"))
                    )
                    yield return $"Aggregate field named {query.AggregateFieldName} must be a numeric type";
            }
        }
    }
}
