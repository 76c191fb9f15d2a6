/*
 * Runs MongoDB aggregations over one collection of the current tenant's database, grouping the
 * records by one field and summing or averaging per group. Callers configure it through the
 * setters for collection, group and aggregate fields, filter and pagination, which only store
 * values in fields. Execute and ExecuteForAverage then read that shared state to build their
 * pipelines. Execute returns one key-sorted page of groups plus a separate total, while
 * ExecuteForAverage returns every group unpaged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.QueryHandlers;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    public class AggregatePipeline : IAggregatePipeline
    {
        private int pageSize;
        private int pageNumber;
        private string collectionName;
        private string groupByFieldName;
        private string distinctFieldName;
        private string aggregateFieldName;
        private FilterDefinition<BsonDocument> filter;
        private readonly MongodbDataContextProvider mongodbDataContextProvider;

        public AggregatePipeline(MongodbDataContextProvider mongodbDataContextProvider)
        {
            this.mongodbDataContextProvider = mongodbDataContextProvider;
        }

        public void SetCollectionName(string collectionName)
        {
            this.collectionName = collectionName;
        }

        /// <summary>
        /// The group field is kept twice: raw in distinctFieldName for the Distinct count in
        /// Execute, and with a "$" prefix as the field-path expression for the group key. A blank
        /// group field falls back to "$default". A blank aggregate field becomes the empty string,
        /// which both execute methods read as "no field given".
        /// </summary>
        public void SetAggregateParameters(string groupByFieldName, string aggregateFieldName = "")
        {
            distinctFieldName = groupByFieldName;
            this.groupByFieldName = string.IsNullOrWhiteSpace(groupByFieldName)
                ? "$default" : $"${groupByFieldName}";
            this.aggregateFieldName = string.IsNullOrWhiteSpace(aggregateFieldName)
                ? string.Empty : $"${aggregateFieldName}";
        }

        public void SetFilters(FilterDefinition<BsonDocument> filter)
        {
            // The filter given is ANDed with FilterBuilder.IsMarkedToDeleteFilter, and this
            // combined filter drives both the match stage and the totals. SetFilters must run
            // before either execute method, since both match on this field.
            this.filter = filter & FilterBuilder.IsMarkedToDeleteFilter;
        }

        public void SetPagination(int pageSize, int pageNumber)
        {
            this.pageSize = pageSize;
            this.pageNumber = pageNumber;
        }

        public IEnumerable<BsonDocument> Execute(out long totalRecordCount)
        {
            var groupclause = new BsonElement("_id", groupByFieldName);
            // With no aggregate field, each group's Count adds 1 per document, which is its
            // document count. Otherwise it sums that field: three documents in a group with
            // amounts 2, 5 and 3 give 10 rather than 3.
            var aggregateclause = string.IsNullOrWhiteSpace(aggregateFieldName)
                ? new BsonElement(
                    "Count",
                    new BsonDocument(new BsonElement("$sum", 1)))
                : new BsonElement(
                    "Count",
                    new BsonDocument(new BsonElement("$sum", aggregateFieldName)));

            var bsonElements = new List<BsonElement> { groupclause, aggregateclause };
            var projection = new BsonDocument(bsonElements);

            // pageNumber is zero-based: pageSize 20 and pageNumber 2 skip 40 groups. The groups
            // are sorted by their key first, so consecutive pages neither repeat nor skip one.
            var skip = pageSize * pageNumber;

            var pipelines = mongodbDataContextProvider.GetTenantDataContext()
                .GetCollection<BsonDocument>(collectionName).Aggregate()
                .Match(filter)
                .Group(projection).Sort(new BsonDocument("_id", 1)).Skip(skip).Limit(pageSize);

            // The total is the number of distinct group-field values under the same filter,
            // counted separately from the paged groups. With no group field there is one group
            // when any record matches.
            var collection = mongodbDataContextProvider.GetTenantDataContext()
                .GetCollection<BsonDocument>(collectionName);
            totalRecordCount = string.IsNullOrWhiteSpace(distinctFieldName)
                ? Math.Min(1, collection.CountDocuments(filter))
                : collection.Distinct<BsonValue>(distinctFieldName, filter).ToEnumerable().Count();

            return pipelines.ToEnumerable();
        }

        public IEnumerable<BsonDocument> ExecuteForAverage()
        {
            var groupclause = new BsonElement("_id", groupByFieldName);
            // The result key is still named Count, though it holds an average. With no aggregate
            // field, the average of the constant 1 is 1 for every group.
            var aggregateclause = string.IsNullOrWhiteSpace(aggregateFieldName)
                ? new BsonElement(
                    "Count",
                    new BsonDocument(new BsonElement("$avg", 1)))
                : new BsonElement(
                    "Count",
                    new BsonDocument(new BsonElement("$avg", aggregateFieldName)));

            var bsonElements = new List<BsonElement> { groupclause, aggregateclause };
            var projection = new BsonDocument(bsonElements);

            // There are no sort, skip or limit stages here, so any pagination set earlier is
            // ignored. The groups come back in server order and are collected into a list before
            // returning.
            return mongodbDataContextProvider.GetTenantDataContext()
                .GetCollection<BsonDocument>(collectionName).Aggregate()
                .Match(filter)
                .Group(projection).ToList();
        }
    }
}
