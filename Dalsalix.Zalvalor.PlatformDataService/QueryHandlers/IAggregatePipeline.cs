/*
 * Describes a grouping aggregation that is configured through setters and then run. The
 * distinct-count handler sets collection, group-by field, filters and paging before calling
 * Execute, whose out parameter returns the total record count.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public interface IAggregatePipeline
    {
        IEnumerable<BsonDocument> Execute(out long totalRecordCount);

        void SetAggregateParameters(string groupByFieldName, string aggregateFieldName = "");

        void SetCollectionName(string collectionName);

        void SetFilters(FilterDefinition<BsonDocument> filter);

        void SetPagination(int pageSize, int pageNumber);

        IEnumerable<BsonDocument> ExecuteForAverage();
    }
}
