/*
 * Reads tenant-scoped MongoDB collections for the platform's query handlers: distinct values with
 * counts, an average age from a date field, paged queries built from parsed SQL over entities and
 * denormalized views, full-text search, connection lookups that can expand their parent and child
 * entities, change logs and a few metadata lookups. Every method asks the data-context provider
 * for the current tenant's database on each call, so no query state is kept between calls beyond
 * the four injected services. Private helpers turn sort lists and field lists into BSON sort and
 * projection documents. The row-level-security handler supplies the fields a user may read, and
 * these readable fields narrow the projections in the full-text and connection paths. Results come
 * back as anonymous objects with errorCode, errorMessages, totalRecordCount and results, as JSON
 * strings from DynamicQueryResponseBuilder, or as typed result classes, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using Dalsalix.Zalvalor.PlatformDataService.QueryHandlers;
using Connection = Dalsalix.Zalvalor.GraphQL.Entity.Connection;
using Entity = Dalsalix.Zalvalor.PlatformDataService.Infrastructure.Entity;
using SortOrder = Dalsalix.Zalvalor.PlatformDataService.DataStructures.SortOrder;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    /// <summary>
    /// Implements IQueryRepository. It holds no per-request data, so one instance can serve many
    /// queries as long as the injected provider resolves the right tenant at call time.
    /// </summary>
    public class QueryRepository : IQueryRepository
    {
        /// <summary>
        /// Maps an entity name to its CLR type; used to deserialize expanded parents and children
        /// and to build filters for denormalized views.
        /// </summary>
        private readonly IPrimaryEntityCache primaryEntityCache;
        /// <summary>
        /// Supplies, per entity name, the list of fields the current user may read; these lists
        /// become projections in the full-text and connection queries.
        /// </summary>
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;
        /// <summary>
        /// Gives the tenant's MongoDB data context; every query here starts from
        /// GetTenantDataContext().
        /// </summary>
        private readonly MongodbDataContextProvider mongodbDataContextProvider;
        /// <summary>
        /// Called in GetChangeLogs and nowhere else in this class.
        /// </summary>
        private readonly IRowLevelSecurityRepository rowLevelSecurityRepository;

        public QueryRepository(IPrimaryEntityCache primaryEntityCache, IRowLevelSecurityHandler rowLevelSecurityHandler, MongodbDataContextProvider mongodbDataContextProvider, IRowLevelSecurityRepository rowLevelSecurityRepository)
        {
            this.primaryEntityCache = primaryEntityCache;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
            this.mongodbDataContextProvider = mongodbDataContextProvider;
            this.rowLevelSecurityRepository = rowLevelSecurityRepository;
        }

        /// <summary>
        /// Returns the distinct values of one property for documents matching filter. The Tags
        /// property gets a plain distinct list; any other property is grouped so that each value
        /// comes back with the number of documents that hold it, sorted and paged.
        /// </summary>
        public async Task<object> GetDistinct(GetDistinctQuery queryRequest, FilterDefinition<BsonDocument> filter)
        {
            // A missing page number or page limit counts as 0, so the offset is 0 unless both are
            // set. Example: PageNumber 2 and PageLimit 25 skip 50 groups, while PageNumber 2 with
            // no PageLimit skips nothing.
            var skip = (queryRequest.PageNumber ?? 0) * (queryRequest.PageLimit ?? 0);

            // The collection name is taken straight from EntityName.
            var collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(queryRequest.EntityName);
            // DistinctPropertyName must not be null, because Equals is called on it. The match is
            // case-sensitive, so "tags" goes down the grouping path.
            if (queryRequest.DistinctPropertyName.Equals("Tags"))
            {
                // On an array field the driver's Distinct returns each distinct element, so
                // documents tagged ["a","b"] and ["b","c"] give a, b and c. This branch applies no
                // paging and no sort, and the count is the number of distinct tags.
                var distinctTags = await collection.Distinct<string>("Tags", filter).ToListAsync();
                return new
                {
                    errorCode = 0,
                    errorMessages = new string[] { },
                    totalRecordCount = distinctTags.Count,
                    results = distinctTags
                };
            }

            // After grouping, _id holds the distinct property value, so this sorts by that value
            // and not by any document id.
            var sortDef = queryRequest.SortOrder == SortOrder.Descending
                    ? Builders<BsonDocument>.Sort.Descending("_id")
                    : Builders<BsonDocument>.Sort.Ascending("_id");

            // The pipeline filters, groups on the property (missing values group under null),
            // counts each group with $sum 1, sorts, then skips before limiting, so the page holds
            // groups skip+1 to skip+limit. With no PageLimit the page size falls back to 100. Each
            // group document is mapped to .NET values, giving items with _id and count keys.
            var doc = collection.Aggregate()
                .Match(filter)
                .Group(new BsonDocument
                {
                    { "_id",  "$" + queryRequest.DistinctPropertyName },
                    {
                        "count", new BsonDocument("$sum",1)
                    }
                })
                .Sort(sortDef)
                .Skip(skip)
                .Limit(queryRequest.PageLimit ?? 100)
                .ToEnumerable()
                .Select(document => BsonTypeMapper.MapToDotNetValue(document));

            // doc is a lazy sequence taken after Skip and Limit, so totalRecordCount is the number
            // of groups on this page and not the number of groups overall. Count() runs the
            // pipeline, and results is enumerated again when the caller reads it.
            return new
            {
                errorCode = 0,
                errorMessages = new string[] { },
                totalRecordCount = doc.Count(),
                results = doc
            };
        }

        /// <summary>
        /// Averages the age, in whole years, held in the date field propertyName across all
        /// documents matching filter, measured at forDate. All matching documents are loaded into
        /// memory before any work is done.
        /// </summary>
        public async Task<GetAverageAgeQueryResult> GetAverageAge(string propertyName, DateTime forDate, GetAverageAgeQuery queryRequest, FilterDefinition<BsonDocument> filter)
        {
            // Every matching document is fetched in full; no projection trims it to propertyName.
            var results = await mongodbDataContextProvider.GetTenantDataContext()
                .GetCollection(queryRequest.EntityName).Aggregate()
                .Match(filter).ToListAsync();

            // years and months are running totals passed by ref into CalculateAge, which adds each
            // document's whole years and leftover months to them.
            decimal years = default(decimal);
            decimal months = default(decimal);
            // No matching documents gives a result with an empty Results array and no error
            // message.
            if (results != null && !results.Any())
            {
                return new GetAverageAgeQueryResult
                {
                    Results = new AverageAge[] { }
                };
            }

            if (results != null && results.Any())
            {
                // Only the first document is checked for the field's type; GetElement throws if
                // that document has no element named propertyName.
                var groupElement = results.FirstOrDefault().GetElement(propertyName);

                // When the first value is not a BSON date, control falls through to the "property
                // is not date time" error below.
                if (groupElement.Value.IsBsonDateTime)
                {
                    results.ForEach(x =>
                    {
                        // Each stored date is converted from its BSON UTC value to local time
                        // before the age is taken, so every document here is expected to hold a
                        // date in propertyName.
                        CalculateAge(forDate, x.GetElement(propertyName).Value.ToLocalTime(), ref years, ref months);
                    });

                    // Leftover months are turned into fractional years before dividing. Example:
                    // two ages of 30y6m and 41y6m give years 71 and months 12, so years becomes
                    // 72.
                    years += months / 12;

                    // Math.Round on a decimal rounds halves to the even number, so 72 / 2 = 36
                    // stays 36 and 73 / 2 = 36.5 also becomes 36, while 37.5 becomes 38.
                    var average = Math.Round(years / results.Count);

                    return new GetAverageAgeQueryResult
                    {
                        Results = new AverageAge[]
                        {
                            new AverageAge
                            {
                                Average = average
                            }
                        }
                    };
                }
            }

            // Reached only when the first matching document's field is not a BSON date; no Results
            // are set in this case.
            return new GetAverageAgeQueryResult
            {
                ErrorMessages = new[] { "property is not date time" }
            };
        }

        /// <summary>
        /// Adds one person's age to the running totals as whole years plus leftover whole months,
        /// using calendar arithmetic from DateTime.MinValue rather than dividing days by 365.
        /// </summary>
        private void CalculateAge(DateTime forDate, DateTime birthDate, ref decimal years, ref decimal months)
        {
            // forDate must not be earlier than birthDate: a negative span added to
            // DateTime.MinValue below throws ArgumentOutOfRangeException.
            var dayInBetween = forDate.Subtract(birthDate);
            // Adding the span to the first day of year 1 turns it into a calendar position.
            // Example: a 400-day span lands on the 5th of February of year 2, since year 1 has 365
            // days and 35 more days pass January.
            var ageInTicks = DateTime.MinValue + dayInBetween;
            // Year minus 1 is the count of whole years; the 400-day example adds 1.
            years += ageInTicks.Year - 1;
            // Month minus 1 is the count of whole months beyond those years; the 400-day example
            // adds 1. Days left over are dropped.
            months += ageInTicks.Month - 1;
        }

        /// <summary>
        /// Reports whether any document in the Entitys collection has the given EntityName; the
        /// collection name is the Entity type's name plus "s".
        /// </summary>
        public bool IsEntityRegistered(string entityName)
        {
            // Find(...).Any() asks the server for matching documents and returns true as soon as
            // one exists, so the match is exact and case-sensitive.
            return mongodbDataContextProvider
                .GetTenantDataContext()
                .GetCollection<Entity>($"{nameof(Entity)}s")
                .Find(e => e.EntityName == entityName)
                .Any();
        }

        /// <summary>
        /// Runs a parsed SQL query against one entity collection: builds the filter for type,
        /// counts matches, then returns one page of projected documents with _id renamed to ItemId.
        /// A filter build failure returns errorCode 1 with the builder's message instead of
        /// results.
        /// </summary>
        public object GetResultsBySqlFilter(Type type, ParsedSQLQuery query)
        {
            // TrySQLParsedFilterBuild may succeed with a null filter, which is handled below as
            // "match everything".
            if (!FilterBuilder.TrySQLParsedFilterBuild(type, query, out var errorMsg,
                out var filter))
            {
                return new
                {
                    errorCode = 1,
                    errorMessages = new[] { errorMsg }
                };
            }

            const int skip = 0;
            // Math.Max keeps the offset at 0 or more; missing page values count as 0. Example:
            // PageNumber 3 and PageLimit 20 skip 60 documents.
            var skipNumber = Math.Max(skip, (query.PageNumber ?? 0) * (query.PageLimit ?? 0));
            var collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(query.EntityName);
            SortBuilder(query.SortBy);
            // A null filter becomes an empty filter document, which matches every document in the
            // collection.
            var convertedFilter =
                filter ?? new BsonDocumentFilterDefinition<BsonDocument>(new BsonDocument());

            // totalRecordCount counts all matches before paging; ExcludeCount skips that extra
            // round trip and reports 0.
            var totalRecordCount = query.ExcludeCount
                ? 0
                : collection.CountDocuments(convertedFilter);

            // OnlyCount returns just the count response; it runs after the count, so ExcludeCount
            // together with OnlyCount reports 0.
            if (query.OnlyCount)
            {
                return DynamicQueryResponseBuilder.CreateCountResponse(totalRecordCount);
            }

            // Fields must be non-null. BuildProjectDocument throws on a repeated field name
            // because it fills a Dictionary.
            var projectDoc = BuildProjectDocument(query.Fields);
            // _id is hidden in the output; the next two lines put its value under ItemId instead.
            projectDoc.Add(new BsonElement("_id", 0));
            // Removing ItemId first keeps the document from holding that name twice when the
            // caller asked for an ItemId field.
            projectDoc.Remove("ItemId");
            // In an aggregation $project, "$_id" copies the document id into a field named ItemId.
            // Example: {_id: "x1", Name: "A"} projected with Name becomes {Name: "A", ItemId:
            // "x1"}.
            projectDoc.Add(new BsonElement("ItemId", "$_id"));
            // Both branches match, skip, limit and project the same way; only the sort stage
            // differs, and it is left out when SortBy is empty. PageLimit must be set here because
            // .Value is read.
            var dynamicResults =
                query.SortBy.Any()
                    ? collection
                        .Aggregate()
                        .Match(convertedFilter)
                        .Sort(SortBuilder(query.SortBy))
                        .Skip(skipNumber)
                        .Limit(query.PageLimit.Value)
                        .Project(projectDoc)
                        .ToEnumerable()
                        .Select(document => BsonTypeMapper.MapToDotNetValue(document))
                    : collection
                        .Aggregate()
                        .Match(convertedFilter)
                        .Skip(skipNumber)
                        .Limit(query.PageLimit.Value)
                        .Project(projectDoc)
                        .ToEnumerable()
                        .Select(document => BsonTypeMapper.MapToDotNetValue(document));


            // results is a lazy sequence, so the aggregation runs when the caller enumerates it.
            return new
            {
                errorCode = 0,
                errorMessages = new string[] { },
                totalRecordCount = totalRecordCount,
                results = dynamicResults
            };
        }


        /// <summary>
        /// Same flow as GetResultsBySqlFilter, except that the filter is built from the
        /// denormalized view's configuration and the primary entity cache instead of from a CLR
        /// type. The page still comes from the collection named by query.EntityName.
        /// </summary>
        public object GetDenormalizedViewResultsBySqlFilter(DenormalizedViewConfig denormalizedViewConfig, ParsedSQLQuery query)
        {
            // A failed build returns errorCode 1 with the builder's message; a successful build
            // may give a null filter, which matches everything below.
            if (!FilterBuilder.TrySQLParsedFilterBuildForDenormalizedView(denormalizedViewConfig, primaryEntityCache, query, out var errorMsg,
                out var filter))
            {
                return new
                {
                    errorCode = 1,
                    errorMessages = new[] { errorMsg }
                };
            }

            const int skip = 0;
            // Offset is PageNumber times PageLimit with missing values as 0, kept at 0 or more.
            var skipNumber = Math.Max(skip, (query.PageNumber ?? 0) * (query.PageLimit ?? 0));
            var collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(query.EntityName);
            SortBuilder(query.SortBy);
            var convertedFilter =
                filter ?? new BsonDocumentFilterDefinition<BsonDocument>(new BsonDocument());

            // Counts every match before paging unless ExcludeCount is set, in which case 0 is
            // reported.
            var totalRecordCount = query.ExcludeCount
                ? 0
                : collection.CountDocuments(convertedFilter);

            if (query.OnlyCount)
            {
                return DynamicQueryResponseBuilder.CreateCountResponse(totalRecordCount);
            }

            // Same projection as the entity path: requested fields, _id hidden, its value copied
            // into ItemId.
            var projectDoc = BuildProjectDocument(query.Fields);
            projectDoc.Add(new BsonElement("_id", 0));
            projectDoc.Remove("ItemId");
            projectDoc.Add(new BsonElement("ItemId", "$_id"));
            // PageLimit must be set here because .Value is read; the sort stage is included only
            // when SortBy has entries.
            var dynamicResults =
                query.SortBy.Any()
                    ? collection
                        .Aggregate()
                        .Match(convertedFilter)
                        .Sort(SortBuilder(query.SortBy))
                        .Skip(skipNumber)
                        .Limit(query.PageLimit.Value)
                        .Project(projectDoc)
                        .ToEnumerable()
                        .Select(document => BsonTypeMapper.MapToDotNetValue(document))
                    : collection
                        .Aggregate()
                        .Match(convertedFilter)
                        .Skip(skipNumber)
                        .Limit(query.PageLimit.Value)
                        .Project(projectDoc)
                        .ToEnumerable()
                        .Select(document => BsonTypeMapper.MapToDotNetValue(document));


            return new
            {
                errorCode = 0,
                errorMessages = new string[] { },
                totalRecordCount = totalRecordCount,
                results = dynamicResults
            };
        }

        /// <summary>
        /// Chooses the fields a query may return: no requested fields means every readable field;
        /// otherwise only requested fields that are also readable. Example: requested [Name,
        /// Salary] with readable [Name, Email] gives [Name].
        /// </summary>
        private string[] PrepareFields(string[] fields, string[] userReadableData)
        {
            // userReadableData is used for the Intersect below, so it must not be null when fields
            // are given.
            if (fields == null || !fields.Any())
            {
                return userReadableData;
            }

            // Intersect keeps the order of fields and drops duplicates, so requesting Name twice
            // yields Name once, which keeps BuildProjectDocument from throwing on a repeated key.
            return fields.Intersect(userReadableData).ToArray();
        }

        /// <summary>
        /// Full-text search over one entity collection: combines the parsed SQL filter with a $text
        /// search on SearchText, projects only fields the user may read plus the relevance score,
        /// sorts by relevance and returns a JSON response string. MongoDB requires a text index on
        /// the collection for the $text filter.
        /// </summary>
        public async Task<string> GetFullTextSearched(Type type,
            PrimaryEntityDefination primaryEntityDefination,
            FullTextSearchQuery query, ParsedSQLQuery parsedSqlQuery)
        {
            var collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(query.EntityName);

            // Readable fields come from the row-level-security handler for this entity and bound
            // the projection.
            var userReadableData = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(query.EntityName);
            var fields = PrepareFields(parsedSqlQuery.Fields, userReadableData);
            var projection = BuildProjectDocument(fields);
            // Adds score: {$meta: "textScore"} so each returned document carries its relevance
            // score from the $text match.
            projection.AddRange(new BsonDocument("score", new BsonDocument("$meta", "textScore")));

            // The projection is built before the filter; a failed filter build returns an error
            // response string and nothing is queried.
            if (!FilterBuilder.TrySQLParsedFilterBuild(type, parsedSqlQuery, out var errorMsg,
                out var convertedFilter))
            {
                return DynamicQueryResponseBuilder.CreateErrorResponse(errorMsg);
            }

            // With no SQL filter, the search is the $text clause alone; otherwise both must match.
            convertedFilter = convertedFilter == null ?
                Builders<BsonDocument>.Filter.Text(query.SearchText) : convertedFilter & Builders<BsonDocument>.Filter.Text(query.SearchText);

            // Counts every document matching both the filter and the text search, before paging;
            // ExcludeCount reports 0.
            var totalRecordCount = query.ExcludeCount ? 0 : await collection.CountDocumentsAsync(convertedFilter);

            var skip = 0;
            // Multiplying two nullable ints gives null if either is null, and .Value then throws,
            // so both PageNumber and PageLimit must be set here. Example: page 1, limit 10 skips
            // 10.
            var skipNumber = Math.Max(skip, (parsedSqlQuery.PageNumber * parsedSqlQuery.PageLimit).Value);

            // Relevance comes first in the sort, so user sort keys only order documents with equal
            // scores.
            var sortDefinition = BuildSortForFullText(parsedSqlQuery.SortBy);

            // For a find, the server applies skip before limit whatever the call order, so this
            // returns documents skip+1 to skip+limit. Each document becomes an array of key/value
            // pairs for the JSON response.
            var documents = collection.Find(convertedFilter)
                .Sort(sortDefinition)
                .Limit(parsedSqlQuery.PageLimit)
                .Skip(skipNumber)
                .Project(projection)
                .ToEnumerable()
                .Select(bd => bd.ToDictionary().ToArray());
            // documents is lazy; the find runs when the response builder enumerates it.
            return DynamicQueryResponseBuilder.CreateJsonResponse(totalRecordCount, documents);
        }

        /// <summary>
        /// Same as GetFullTextSearched, except the SQL filter is built from the denormalized view's
        /// configuration and the primary entity cache. PageNumber and PageLimit must both be set,
        /// as the offset reads .Value on their product.
        /// </summary>
        public async Task<string> GetFullTextSearchedForDenormalizedView(DenormalizedViewConfig denormalizedViewConfig, Type type,
            PrimaryEntityDefination primaryEntityDefination,
            FullTextSearchQuery query, ParsedSQLQuery parsedSqlQuery)
        {
            var collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(query.EntityName);

            var userReadableData = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(query.EntityName);
            var fields = PrepareFields(parsedSqlQuery.Fields, userReadableData);
            var projection = BuildProjectDocument(fields);
            projection.AddRange(new BsonDocument("score", new BsonDocument("$meta", "textScore")));

            if (!FilterBuilder.TrySQLParsedFilterBuildForDenormalizedView(denormalizedViewConfig, primaryEntityCache, parsedSqlQuery, out var errorMsg,
                out var convertedFilter))
            {
                return DynamicQueryResponseBuilder.CreateErrorResponse(errorMsg);
            }

            convertedFilter = convertedFilter == null ?
                Builders<BsonDocument>.Filter.Text(query.SearchText) : convertedFilter & Builders<BsonDocument>.Filter.Text(query.SearchText);

            var totalRecordCount = query.ExcludeCount ? 0 : await collection.CountDocumentsAsync(convertedFilter);

            var skip = 0;
            var skipNumber = Math.Max(skip, (parsedSqlQuery.PageNumber * parsedSqlQuery.PageLimit).Value);

            var sortDefinition = BuildSortForFullText(parsedSqlQuery.SortBy);

            var documents = collection.Find(convertedFilter)
                .Sort(sortDefinition)
                .Limit(parsedSqlQuery.PageLimit)
                .Skip(skipNumber)
                .Project(projection)
                .ToEnumerable()
                .Select(bd => bd.ToDictionary().ToArray());
            return DynamicQueryResponseBuilder.CreateJsonResponse(totalRecordCount, documents);
        }

        /// <summary>
        /// Builds the full-text sort: relevance score first, then each user sort key in order.
        /// Example: [{Name, Ascending}] gives {score: {$meta: "textScore"}, Name: 1}.
        /// </summary>
        private SortDefinition<BsonDocument> BuildSortForFullText(SortObjects[] sortBy)
        {
            // Starting from the text-score sort puts relevance ahead of every user key.
            SortDefinition<BsonDocument> sortDefinition =
                Builders<BsonDocument>.Sort.MetaTextScore("score");

            // Any SortOrder other than Ascending sorts that property descending.
            foreach (var property in sortBy)
            {
                sortDefinition = property.SortOrder == SortOrder.Ascending
                    ? sortDefinition.Ascending(property.PropName)
                    : sortDefinition.Descending(property.PropName);
            }

            return sortDefinition;
        }

        /// <summary>
        /// Turns sort objects into a BSON sort document of property name to 1 or -1, keeping their
        /// order. Example: [{Age, Descending}, {Name, Ascending}] gives {Age: -1, Name: 1}. An
        /// empty list gives an empty document.
        /// </summary>
        private BsonDocument SortBuilder(SortObjects[] sortBy)
        {
            var sortDocument = new BsonDocument();
            foreach (var prop in sortBy)
            {
                // Any SortOrder other than Ascending maps to -1.
                sortDocument.Add(prop.PropName, prop.SortOrder == SortOrder.Ascending ? 1 : -1);
            }

            return sortDocument;
        }

        /// <summary>
        /// Recursively turns a tree of Select nodes into a nested BSON document. A node whose only
        /// child has no children of its own becomes a leaf value; any other node becomes a
        /// subdocument built from its children.
        /// </summary>
        private BsonDocument BuildSelect(Select[] selects)
        {
            // An empty list gives an empty document, which ends the recursion.
            if (!selects.Any())
                return new BsonDocument();

            var selectDocument = new BsonDocument();

            foreach (var select in selects)
            {
                // Leaf case: exactly one child, and that child has no children (null or empty).
                // Example: {PropName "Age", Value [{PropName "5"}]} becomes Age: 5 in the current
                // document.
                if (select.Value.Count() == 1 &&
                    (select.Value[0].Value == null || !select.Value[0].Value.Any()))
                {
                    var doc = PrepareLeaf(select.PropName, select.Value[0].PropName);
                    selectDocument.AddRange(doc);
                    continue;
                }

                // Non-leaf case: the node's children are built into a subdocument stored under the
                // node's name.
                selectDocument.Add(select.PropName, BuildSelect(select.Value));
            }

            return selectDocument;
        }

        /// <summary>
        /// Same recursive build as BuildSelect, over GroupBy nodes: a single childless child
        /// becomes a leaf value, anything else becomes a nested subdocument.
        /// </summary>
        private BsonDocument BuildGroup(GroupBy[] groups)
        {
            if (!groups.Any())
                return new BsonDocument();

            var selectDocument = new BsonDocument();

            foreach (var select in groups)
            {
                if (select.Value.Count() == 1 &&
                    (select.Value[0].Value == null || !select.Value[0].Value.Any()))
                {
                    var doc = PrepareLeaf(select.PropName, select.Value[0].PropName);
                    selectDocument.AddRange(doc);
                    continue;
                }

                selectDocument.Add(select.PropName, BuildGroup(select.Value));
            }

            return selectDocument;
        }

        /// <summary>
        /// Turns a leaf's text into a BSON value: an integer if the whole text parses as one,
        /// otherwise a comma-separated list. Examples: "42" gives 42, "a,b" gives ["a","b"], "a"
        /// gives "a", and "a," also gives "a" because empty entries are dropped.
        /// </summary>
        private BsonDocument PrepareLeaf(string propName, string value)
        {
            // int.TryParse also accepts a leading sign, so "-3" becomes the number -3.
            var result = int.TryParse(value, out var number);

            // The split is computed before the integer check but only used when the text is not an
            // integer.
            var arr = value.Split(new[] { "," },
                StringSplitOptions.RemoveEmptyEntries);

            if (!result)
            {
                // A single part is stored as a plain string; any other count becomes a BSON array.
                return arr.Count() != 1
                    ? new BsonDocument(propName, new BsonArray(arr))
                    : new BsonDocument(propName, arr[0]);
            }

            // Integer text is stored as a BSON int32, not as a string.
            return new BsonDocument(propName, number);
        }

        /// <summary>
        /// Builds an inclusion projection, field name to 1, for every name in fields. Example:
        /// [Name, Email] gives {Name: 1, Email: 1}.
        /// </summary>
        private BsonDocument BuildProjectDocument(string[] fields)
        {
            var projectDocument = new Dictionary<string, int>();

            foreach (var field in fields)
            {
                // Dictionary.Add throws ArgumentException on a repeated field name, so callers
                // pass distinct names.
                projectDocument.Add(field, 1);
            }

            return new BsonDocument(projectDocument);
        }

        /// <summary>
        /// Builds the same field-to-1 inclusion projection as BuildProjectDocument, but adds
        /// elements to a BsonDocument directly; the connection queries use it for the
        /// readable-field projections.
        /// </summary>
        private BsonDocument PrepareProjection(string[] fields)
        {
            var projection = new BsonDocument();

            foreach (var field in fields)
            {
                projection.Add(new BsonElement(field, 1));
            }

            return projection;
        }

        /// <summary>
        /// Finds the File connected to an entity item under a given tag and returns that file's id,
        /// or an empty string when no such connection or file exists. Two lookups run in turn: the
        /// connection first, then the file.
        /// </summary>
        public async Task<string> GetFileResolvingConnectionAsync(string entityName, string itemId, string tag, string userId, string[] roles)
        {
            var connectionCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection("Connection");

            // All four conditions must hold: the parent is this entity and item, the child is a
            // File, and the connection carries the tag.
            var connectionFilter = Builders<BsonDocument>.Filter.Eq("ParentEntityName", entityName);
            connectionFilter &= Builders<BsonDocument>.Filter.Eq("ParentEntityID", itemId);
            connectionFilter &= Builders<BsonDocument>.Filter.Eq("ChildEntityName", "File");
            // $in on an array field matches connections whose Tags array contains the tag.
            connectionFilter &= Builders<BsonDocument>.Filter.In("Tags", new[] { tag });

            // When several connections match, the first one the server returns is used; no sort is
            // applied.
            var connection = await connectionCollection.Find(connectionFilter).FirstOrDefaultAsync();

            if (connection == null)
            {
                return string.Empty;
            }

            // ChildEntityID must be stored as a BSON string; AsString throws InvalidCastException
            // for any other type.
            var fileId = connection["ChildEntityID"].AsString;

            var fileCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection("File");

            var fileFilter = Builders<BsonDocument>.Filter.Eq("_id", fileId);

            // SingleOrDefaultAsync throws if more than one file has this _id; no match gives null
            // and the empty-string return below.
            var file = await fileCollection.Find(fileFilter).SingleOrDefaultAsync();

            if (file == null)
            {
                return string.Empty;
            }

            // The returned value is the file document's own _id, confirming the file still exists
            // in the File collection.
            return file["_id"].AsString;
        }

        /// <summary>
        /// Returns the row-level-security entries stored for one item, read from the collection
        /// named by the entity name plus "s" and mapped field by field into result objects.
        /// </summary>
        public GetRowLevelSecurityQueryResult GetRowLevelSecurity(string entityName, string itemId)
        {
            // Example: entity name "Order" reads the "Orders" collection.
            var collection = mongodbDataContextProvider
                .GetTenantDataContext()
                .GetCollection<RowLevelSecurity>($"{entityName}s");

            // Matches on the ItemId property of RowLevelSecurity, so several entries for the same
            // item all come back.
            var filter = Builders<RowLevelSecurity>.Filter.Eq(entityBase => entityBase.ItemId, itemId);

            // The query is lazy and runs when Results is enumerated.
            var securityResults = collection.Find(filter).ToEnumerable();

            return new GetRowLevelSecurityQueryResult
            {
                ErrorMessages = new string[0],
                TotalRecordCount = 1,
                Results = securityResults.Select(result => new RowLevelSecurityResult
                {
                    ItemId = result.ItemId,
                    IdsAllowedToDelete = result.IdsAllowedToDelete,
                    IdsAllowedToRead = result.IdsAllowedToRead,
                    IdsAllowedToUpdate = result.IdsAllowedToUpdate,
                    IdsAllowedToWrite = result.IdsAllowedToWrite,
                    RolesAllowedToDelete = result.RolesAllowedToDelete,
                    RolesAllowedToRead = result.RolesAllowedToRead,
                    RolesAllowedToUpdate = result.RolesAllowedToUpdate,
                    RolesAllowedToWrite = result.RolesAllowedToWrite,
                })
            };
        }

        /// <summary>
        /// Pages through Connection documents that match both the data filters and the security
        /// filters, and can expand each connection's parent and child entities into a dictionary
        /// per connection. Security access-list fields are stripped from every connection returned.
        /// </summary>
        public async Task<object> GetConnections(PrimaryEntityDefination primaryEntityDefination, DataFilter[] dataFilters,
            GetConnectionsQuery query, DataFilter[] securityFilters)
        {
            var filterError = string.Empty;
            // The data filters are checked against the entity definition's data items; a failure
            // returns errorCode 1 with the message instead of results.
            if (!FilterBuilder.TryBuildFilter(dataFilters, primaryEntityDefination.DataItems, out filterError,
                out var connectionFindFilter))
            {
                return new
                {
                    errorCode = 1,
                    errorMessages = new[] { filterError }
                };
            }

            // Groups security filters by property name so each property becomes one $in. Example:
            // [Owner=u1, Owner=u2, Role=admin] gives Owner in [u1, u2] and Role in [admin].
            var securityFilterPerField =

               from s in securityFilters
               group s by s.PropertyName into g
               select new
               {
                   PropertyName = g.Key,
                   Values = from dataFilter in g
                            select new
                            {
                                Value = dataFilter.Value
                            }
               };

            var securityFilter = new List<FilterDefinition<BsonDocument>>();

            foreach (var prop in securityFilterPerField)
            {
                var valueList = prop.Values.Select(x => x.Value);
                // Each grouped property becomes one $in clause over its values.
                securityFilter.Add(Builders<BsonDocument>.Filter.In(prop.PropertyName, new BsonArray(valueList)));
            }

            // The per-property clauses are ORed, so a document passes when any one property
            // matches; in the example, Owner in [u1, u2] OR Role in [admin].
            var finalSecurityFilter = Builders<BsonDocument>.Filter.Or(securityFilter);

            // The connection query needs both the data filter and the security filter to match.
            connectionFindFilter &= finalSecurityFilter;

            var collection = mongodbDataContextProvider
                .GetTenantDataContext()
                .GetCollection(nameof(Connection));

            // OrderBy names the single sort field; any SortOrder other than Ascending sorts
            // descending.
            var sortDef = query.SortOrder == SortOrder.Ascending
                ? Builders<BsonDocument>.Sort.Ascending(query.OrderBy)
                : Builders<BsonDocument>.Sort.Descending(query.OrderBy);

            const int skip = 0;
            // PageNumber and PageLimit must both be set, since .Value is read on their product.
            // Example: page 2, limit 10 gives 20.
            var skipNumber = Math.Max(skip, (query.PageNumber * query.PageLimit).Value);

            // Skip adds an extra offset on top of the page offset. Example: page 2, limit 10 and
            // Skip 3 skip 23 connections.
            var processedSkipNumber = query.Skip != null ? skipNumber + query.Skip : skipNumber;
            // Counts every connection matching the data and security filters, before paging.
            var totalRecordCount = collection.CountDocuments(connectionFindFilter);

            // The count-only response reports totalRecordCount 1 because results holds one item,
            // whose count field carries the real number of matches.
            if (query.OnlyCount != null && query.OnlyCount.Value)
            {
                return new
                {
                    errorCode = 0,
                    errorMessages = new string[] { },
                    totalRecordCount = 1,
                    results = new object[] { new { count = totalRecordCount } },
                };
            }

            // Removes the eight access-list fields from each returned connection so the permission
            // lists are not part of the output.
            var excludedField = Builders<BsonDocument>.Projection
                .Exclude("IdsAllowedToDelete")
                .Exclude("IdsAllowedToRead")
                .Exclude("IdsAllowedToUpdate")
                .Exclude("IdsAllowedToWrite")
                .Exclude("RolesAllowedToDelete")
                .Exclude("RolesAllowedToRead")
                .Exclude("RolesAllowedToUpdate")
                .Exclude("RolesAllowedToWrite");
            // Skip is applied before limit by the server whatever the call order. Each page
            // document is deserialized to JustTheConnection; the sequence is lazy.
            var deserializedQueryResult = collection.Find(connectionFindFilter).Sort(sortDef).Limit(query.PageLimit)
                .Skip(processedSkipNumber).Project(excludedField)
                .ToEnumerable().Select(bd => BsonSerializer.Deserialize<JustTheConnection>(bd));

            // With neither expansion requested, the connections alone are returned; no parent or
            // child lookups run.
            if (!query.ExpandParent && !query.ExpandChild)
            {
                return new
                {
                    errorCode = 0,
                    errorMessages = new string[] { },
                    totalRecordCount,
                    results = deserializedQueryResult
                };
            }

            // One dictionary per connection, holding Parent and Child, and Connection when
            // IncludeConnection is set.
            var deserializedResult = new List<Dictionary<string, object>>();

            // Used for a side that is not expanded, so that side comes back with only its _id.
            var idOnlyProjection = Builders<BsonDocument>.Projection.Include("_id");

            // Enumerating runs the connection query; each connection then costs two readable-field
            // lookups and two single-document finds.
            foreach (var deserializedConnection in deserializedQueryResult)
            {
                // Both types come from the cache by entity name and are used to deserialize the
                // parent and child documents below.
                var childEntityType = primaryEntityCache.GetPrimaryEntityType(deserializedConnection.ChildEntityName);

                var parentEntityType = primaryEntityCache.GetPrimaryEntityType(deserializedConnection.ParentEntityName);

                var childCollection = mongodbDataContextProvider.GetTenantDataContext()
                    .GetCollection(deserializedConnection.ChildEntityName);

                var parentCollection = mongodbDataContextProvider.GetTenantDataContext()
                    .GetCollection(deserializedConnection.ParentEntityName);

                // Readable fields are fetched separately for the child and parent entity, as the
                // two may differ.
                var childUserReadableFields = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(deserializedConnection.ChildEntityName);
                var parentUserReadableFields = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(deserializedConnection.ParentEntityName);

                // Projections that include every readable field, used when no specific fields were
                // requested.
                var childProjection = PrepareProjection(childUserReadableFields);
                var parentProjection = PrepareProjection(parentUserReadableFields);


                // Each connection stores the child's and parent's ids, which are matched against
                // _id in their own collections.
                var childFilter = Builders<BsonDocument>.Filter.Eq("_id", deserializedConnection.ChildEntityID);
                var parentFilter = Builders<BsonDocument>.Filter.Eq("_id", deserializedConnection.ParentEntityID);


                IFindFluent<BsonDocument, BsonDocument> parentQueryResult;
                // Expanded parent: readable fields, or the requested fields limited to readable
                // ones; otherwise id only. The security filter applies to the parent lookup too,
                // so a parent the user may not see comes back as null.
                if (query.ExpandParent)
                {
                    // No requested parent fields means all readable fields.
                    if (query.ParentEntityFields == null || !query.ParentEntityFields.Any())
                    {
                        parentQueryResult = parentCollection.Find(parentFilter & finalSecurityFilter).Project(parentProjection);
                    }
                    else
                    {
                        // Requested fields are intersected with readable fields, so fields the
                        // user may not read are dropped.
                        var fields = PrepareFields(query.ParentEntityFields, parentUserReadableFields);
                        // _id is added so the expanded parent always keeps its id; Union also
                        // stops a duplicate if _id was already listed.
                        var projectDoc = BuildProjectDocument(fields.Union(new[] { "_id" }).ToArray());
                        parentQueryResult = parentCollection.Find(parentFilter & finalSecurityFilter).Project(projectDoc);
                    }
                }
                else
                {
                    // Parent not expanded: only its _id is fetched, and only if it passes the
                    // security filter.
                    parentQueryResult = parentCollection.Find(parentFilter & finalSecurityFilter).Project(idOnlyProjection);
                }

                IFindFluent<BsonDocument, BsonDocument> childQueryResult;
                if (query.ExpandChild)
                {
                    if (query.ChildEntityFields == null || !query.ChildEntityFields.Any())
                    {
                        childQueryResult = childCollection.Find(childFilter & finalSecurityFilter).Project(childProjection);
                    }
                    else
                    {
                        var fields = PrepareFields(query.ChildEntityFields, childUserReadableFields);
                        var projectDoc = BuildProjectDocument(fields.Union(new[] { "_id" }).ToArray());
                        childQueryResult = childCollection.Find(childFilter & finalSecurityFilter).Project(projectDoc);
                    }
                }
                else
                {
                    childQueryResult = childCollection.Find(childFilter & finalSecurityFilter).Project(idOnlyProjection);
                }


                // SingleOrDefault returns null when the security filter or a missing document
                // leaves no match, so Child or Parent is null in the output.
                var cResult = childQueryResult.SingleOrDefault();
                var pResult = parentQueryResult.SingleOrDefault();

                // The document is deserialized into the entity type from the cache, so the
                // projection's fields must map onto that type.
                var deserializedchildResult = cResult == null
                    ? null
                    : BsonSerializer.Deserialize(cResult, childEntityType);
                var deserializedparentResult = pResult == null
                    ? null
                    : BsonSerializer.Deserialize(pResult, parentEntityType);

                // IncludeConnection adds the connection itself under a third key next to Parent
                // and Child.
                if (!query.IncludeConnection)
                {
                    deserializedResult.Add(new Dictionary<string, object>
                    {
                        {"Parent",deserializedparentResult },
                        {"Child",deserializedchildResult }
                    });
                }
                else
                {
                    deserializedResult.Add(new Dictionary<string, object>
                    {
                        {"Parent",deserializedparentResult },
                        {"Child",deserializedchildResult },
                        {"Connection",deserializedConnection }
                    });
                }

            }
            // totalRecordCount is the count of all matching connections, not the size of this
            // page.
            return new
            {
                errorCode = 0,
                errorMessages = new string[] { },
                totalRecordCount,
                results = deserializedResult
            };
        }

        /// <summary>
        /// Typed variant of GetConnections: the caller passes an already built connection filter,
        /// and the security filter also includes FilterBuilder.IsMarkedToDeleteFilter. Without
        /// expansion, each connection is deserialized straight into T.
        /// </summary>
        public async Task<GetConnectionsQueryResult<T>> GetConnections<T>(PrimaryEntityDefination primaryEntityDefination,
             GetConnectionsQuery query, DataFilter[] securityFilters, FilterDefinition<BsonDocument> connectionFindFilter)
        {
            var securityFilterPerField =

                from s in securityFilters
                group s by s.PropertyName into g
                select new
                {
                    PropertyName = g.Key,
                    Values = from dataFilter in g
                             select new
                             {
                                 Value = dataFilter.Value
                             }
                };

            var securityFilter = new List<FilterDefinition<BsonDocument>>();

            foreach (var prop in securityFilterPerField)
            {
                var valueList = prop.Values.Select(x => x.Value);
                securityFilter.Add(Builders<BsonDocument>.Filter.In(prop.PropertyName, new BsonArray(valueList)));
            }

            // The ORed per-property security clauses are ANDed with
            // FilterBuilder.IsMarkedToDeleteFilter, and the result is applied to the connection
            // query and to every parent and child lookup.
            var finalSecurityFilter = Builders<BsonDocument>.Filter.Or(securityFilter) & FilterBuilder.IsMarkedToDeleteFilter;

            // The caller's filter and the security filter must both match.
            connectionFindFilter &= finalSecurityFilter;


            var collection = mongodbDataContextProvider
                .GetTenantDataContext()
                .GetCollection(nameof(Connection));

            var sortDef = query.SortOrder == SortOrder.Ascending
                ? Builders<BsonDocument>.Sort.Ascending(query.OrderBy)
                : Builders<BsonDocument>.Sort.Descending(query.OrderBy);

            const int skip = 0;
            var skipNumber = Math.Max(skip, (query.PageNumber * query.PageLimit).Value);

            var processedSkipNumber = query.Skip != null ? skipNumber + query.Skip : skipNumber;
            // Counts all matching connections before paging.
            var totalRecordCount = collection.CountDocuments(connectionFindFilter);

            // Count-only returns the real count in TotalRecordCount and an empty Results sequence.
            if (query.OnlyCount != null && query.OnlyCount.Value)
            {
                return new GetConnectionsQueryResult<T>
                {
                    ErrorMessages = new string[] { },
                    TotalRecordCount = totalRecordCount,
                    Results = Enumerable.Empty<T>(),
                };
            }

            var excludedField = Builders<BsonDocument>.Projection
                .Exclude("IdsAllowedToDelete")
                .Exclude("IdsAllowedToRead")
                .Exclude("IdsAllowedToUpdate")
                .Exclude("IdsAllowedToWrite")
                .Exclude("RolesAllowedToDelete")
                .Exclude("RolesAllowedToRead")
                .Exclude("RolesAllowedToUpdate")
                .Exclude("RolesAllowedToWrite");

            // Shared query for both paths: sorted, paged with the extra Skip offset, and stripped
            // of the eight access-list fields.
            var connectionQuery = collection.Find(connectionFindFilter).Sort(sortDef).Limit(query.PageLimit)
                .Skip(processedSkipNumber).Project(excludedField);

            // Without expansion, each connection document is deserialized directly into T, lazily.
            if (!query.ExpandParent && !query.ExpandChild)
            {
                // T must be deserializable from a connection document with the access-list fields
                // removed.
                var results = connectionQuery.ToEnumerable().Select(bd => BsonSerializer.Deserialize<T>(bd));
                return new GetConnectionsQueryResult<T>
                {
                    Results = results,
                    ErrorMessages = new string[] { },
                    TotalRecordCount = totalRecordCount,
                };
            }

            // For expansion, connections are read as JustTheConnection to get the entity names and
            // ids of both ends.
            var deserializedQueryResult = connectionQuery
                .ToEnumerable().Select(bd => BsonSerializer.Deserialize<JustTheConnection>(bd));

            var deserializedResult = new List<Dictionary<string, object>>();

            var idOnlyProjection = Builders<BsonDocument>.Projection.Include("_id");

            foreach (var deserializedConnection in deserializedQueryResult)
            {
                var childEntityType = primaryEntityCache.GetPrimaryEntityType(deserializedConnection.ChildEntityName);

                var parentEntityType = primaryEntityCache.GetPrimaryEntityType(deserializedConnection.ParentEntityName);

                var childCollection = mongodbDataContextProvider.GetTenantDataContext()
                    .GetCollection(deserializedConnection.ChildEntityName);

                var parentCollection = mongodbDataContextProvider.GetTenantDataContext()
                    .GetCollection(deserializedConnection.ParentEntityName);

                var childUserReadableFields = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(deserializedConnection.ChildEntityName);
                var parentUserReadableFields = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(deserializedConnection.ParentEntityName);

                var childProjection = PrepareProjection(childUserReadableFields);
                var parentProjection = PrepareProjection(parentUserReadableFields);

                var childFilter = Builders<BsonDocument>.Filter.Eq("_id", deserializedConnection.ChildEntityID);
                var parentFilter = Builders<BsonDocument>.Filter.Eq("_id", deserializedConnection.ParentEntityID);


                IFindFluent<BsonDocument, BsonDocument> parentQueryResult;
                if (query.ExpandParent)
                {
                    if (query.ParentEntityFields == null || !query.ParentEntityFields.Any())
                    {
                        parentQueryResult = parentCollection.Find(parentFilter & finalSecurityFilter).Project(parentProjection);
                    }
                    else
                    {
                        var fields = PrepareFields(query.ParentEntityFields, parentUserReadableFields);
                        var projectDoc = BuildProjectDocument(fields.Union(new[] { "_id" }).ToArray());
                        parentQueryResult = parentCollection.Find(parentFilter & finalSecurityFilter).Project(projectDoc);
                    }
                }
                else
                {
                    parentQueryResult = parentCollection.Find(parentFilter & finalSecurityFilter).Project(idOnlyProjection);
                }

                IFindFluent<BsonDocument, BsonDocument> childQueryResult;
                if (query.ExpandChild)
                {
                    if (query.ChildEntityFields == null || !query.ChildEntityFields.Any())
                    {
                        childQueryResult = childCollection.Find(childFilter & finalSecurityFilter).Project(childProjection);
                    }
                    else
                    {
                        var fields = PrepareFields(query.ChildEntityFields, childUserReadableFields);
                        var projectDoc = BuildProjectDocument(fields.Union(new[] { "_id" }).ToArray());
                        childQueryResult = childCollection.Find(childFilter & finalSecurityFilter).Project(projectDoc);
                    }
                }
                else
                {
                    childQueryResult = childCollection.Find(childFilter & finalSecurityFilter).Project(idOnlyProjection);
                }


                var cResult = childQueryResult.SingleOrDefault();
                var pResult = parentQueryResult.SingleOrDefault();

                var deserializedchildResult = cResult == null
                    ? null
                    : BsonSerializer.Deserialize(cResult, childEntityType);
                var deserializedparentResult = pResult == null
                    ? null
                    : BsonSerializer.Deserialize(pResult, parentEntityType);

                if (!query.IncludeConnection)
                {
                    deserializedResult.Add(new Dictionary<string, object>
                    {
                        {"Parent",deserializedparentResult },
                        {"Child",deserializedchildResult }
                    });
                }
                else
                {
                    deserializedResult.Add(new Dictionary<string, object>
                    {
                        {"Parent",deserializedparentResult },
                        {"Child",deserializedchildResult },
                        {"Connection",deserializedConnection }
                    });
                }

            }

            return new GetConnectionsQueryResult<T>
            {
                ErrorMessages = new string[] { },
                TotalRecordCount = totalRecordCount,
                Results = deserializedResult as IEnumerable<T>
            };
        }

        /// <summary>
        /// Pages through connections using the caller's filter and a sort built from the parsed
        /// SQL, optionally expanding parents and children. The count-only and no-expansion paths
        /// return a JSON string, while the expanded path returns the anonymous object itself, so
        /// callers get a string from the first two and an object from the third.
        /// </summary>
        public async Task<object> GetConnectionsBySqlFilter(GetConnectionsBySqlFilterQuery query, ParsedSQLQuery parsedSQLQuery, FilterDefinition<BsonDocument> connectionFindFilter, DataFilter[] securityFilters)
        {
            var collection = mongodbDataContextProvider
                .GetTenantDataContext()
                .GetCollection(nameof(Connection));

            // The sort comes from the parsed query's SortBy list, giving property to 1 or -1 in
            // list order.
            var sortDef = SortBuilder(parsedSQLQuery.SortBy);

            const int skip = 0;
            // query.PageNumber and query.PageLimit must both be set, since .Value is read on their
            // product.
            var skipNumber = Math.Max(skip, (query.PageNumber * query.PageLimit).Value);

            var processedSkipNumber = query.Skip != null ? skipNumber + query.Skip : skipNumber;
            // The connection query uses connectionFindFilter as given; the security filter built
            // below applies only to the parent and child lookups.
            var totalRecordCount = collection.CountDocuments(connectionFindFilter);

            // The count-only response reports totalRecordCount 1 with the real count inside its
            // single result item.
            if (query.OnlyCount)
            {
                return JsonConvert.SerializeObject(new
                {
                    errorCode = 0,
                    errorMessages = new string[] { },
                    totalRecordCount = 1,
                    results = new object[] { new { count = totalRecordCount } },
                });
            }


            var excludedField = Builders<BsonDocument>.Projection
                .Exclude("IdsAllowedToDelete")
                .Exclude("IdsAllowedToRead")
                .Exclude("IdsAllowedToUpdate")
                .Exclude("IdsAllowedToWrite")
                .Exclude("RolesAllowedToDelete")
                .Exclude("RolesAllowedToRead")
                .Exclude("RolesAllowedToUpdate")
                .Exclude("RolesAllowedToWrite");

           
            // Sorted, skipped by the page offset plus Skip, limited and stripped of the
            // access-list fields, then deserialized lazily to JustTheConnection.
            var deserializedQueryResult = collection.Find(connectionFindFilter).Sort(sortDef).Limit(query.PageLimit)
                .Skip(processedSkipNumber).Project(excludedField)
                .ToEnumerable().Select(bd => BsonSerializer.Deserialize<JustTheConnection>(bd));

            // The anonymous object is serialized with Json.NET, which enumerates the lazy
            // connection query at that point.
            if (!query.ExpandParent && !query.ExpandChild)
            {
                return JsonConvert.SerializeObject(new
                {
                    errorCode = 0,
                    errorMessages = new string[] { },
                    totalRecordCount,
                    results = deserializedQueryResult
                });
            }

            var deserializedResult = new List<Dictionary<string, object>>();

            var idOnlyProjection = Builders<BsonDocument>.Projection.Include("_id");

            // Security filters grouped by property name, each group becoming one $in clause, as in
            // GetConnections.
            var securityFilterPerField =

                from s in securityFilters
                group s by s.PropertyName into g
                select new
                {
                    PropertyName = g.Key,
                    Values = from dataFilter in g
                             select new
                             {
                                 Value = dataFilter.Value
                             }
                };

            var securityFilter = new List<FilterDefinition<BsonDocument>>();

            foreach (var prop in securityFilterPerField)
            {
                var valueList = prop.Values.Select(x => x.Value);
                securityFilter.Add(Builders<BsonDocument>.Filter.In(prop.PropertyName, new BsonArray(valueList)));
            }

            // ORed per-property clauses ANDed with FilterBuilder.IsMarkedToDeleteFilter, applied
            // to each parent and child lookup.
            var finalSecurityFilter = Builders<BsonDocument>.Filter.Or(securityFilter) & FilterBuilder.IsMarkedToDeleteFilter;


            // No entity types come from the cache here; parent and child documents are
            // deserialized as plain objects below.
            foreach (var deserializedConnection in deserializedQueryResult)
            {
                var childCollection = mongodbDataContextProvider.GetTenantDataContext()
                    .GetCollection(deserializedConnection.ChildEntityName);

                var parentCollection = mongodbDataContextProvider.GetTenantDataContext()
                    .GetCollection(deserializedConnection.ParentEntityName);

                var childUserReadableFields = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(deserializedConnection.ChildEntityName);
                var parentUserReadableFields = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(deserializedConnection.ParentEntityName);

                var childProjection = PrepareProjection(childUserReadableFields);
                var parentProjection = PrepareProjection(parentUserReadableFields);

                var childFilter = Builders<BsonDocument>.Filter.Eq("_id", deserializedConnection.ChildEntityID);
                var parentFilter = Builders<BsonDocument>.Filter.Eq("_id", deserializedConnection.ParentEntityID);
                    

                IFindFluent<BsonDocument, BsonDocument> parentQueryResult;
                if (query.ExpandParent)
                {
                    if (query.ParentEntityFields == null || !query.ParentEntityFields.Any())
                    {
                        parentQueryResult = parentCollection.Find(parentFilter & finalSecurityFilter).Project(parentProjection);
                    }
                    else
                    {
                        var fields = PrepareFields(query.ParentEntityFields, parentUserReadableFields);
                        var projectDoc = BuildProjectDocument(fields.Union(new[] { "_id" }).ToArray());
                        parentQueryResult = parentCollection.Find(parentFilter & finalSecurityFilter).Project(projectDoc);
                    }
                }
                else
                {
                    parentQueryResult = parentCollection.Find(parentFilter & finalSecurityFilter).Project(idOnlyProjection);
                }


                IFindFluent<BsonDocument, BsonDocument> childQueryResult;
                if (query.ExpandChild)
                {
                    if (query.ChildEntityFields == null || !query.ChildEntityFields.Any())
                    {
                        childQueryResult = childCollection.Find(childFilter & finalSecurityFilter).Project(childProjection);
                    }
                    else
                    {
                        var fields = PrepareFields(query.ChildEntityFields, childUserReadableFields);
                        var projectDoc = BuildProjectDocument(fields.Union(new[] { "_id" }).ToArray());
                        childQueryResult = childCollection.Find(childFilter & finalSecurityFilter).Project(projectDoc);
                    }
                }
                else
                {
                    childQueryResult = childCollection.Find(childFilter & finalSecurityFilter).Project(idOnlyProjection);
                }


                var cResult = childQueryResult.SingleOrDefault();
                var pResult = parentQueryResult.SingleOrDefault();

                // Deserializing as object needs no registered entity type, so any collection named
                // in a connection can be expanded.
                var deserializedchildResult = cResult == null
                    ? null : BsonSerializer.Deserialize<object>(cResult);

                var deserializedparentResult = pResult == null
                    ? null : BsonSerializer.Deserialize<object>(pResult);

                if (!query.IncludeConnection)
                {
                    deserializedResult.Add(new Dictionary<string, object>
                    {
                        {"Parent",deserializedparentResult },
                        {"Child",deserializedchildResult }
                    });
                }
                else
                {
                    deserializedResult.Add(new Dictionary<string, object>
                    {
                        {"Parent",deserializedparentResult },
                        {"Child",deserializedchildResult },
                        {"Connection",deserializedConnection }
                    });
                }

            }
            // Unlike the two early returns, this result is not serialized to JSON here.
            return new
            {
                errorCode = 0,
                errorMessages = new string[] { },
                totalRecordCount,
                results = deserializedResult
            };
        }

        /// <summary>
        /// Looks up the denormalized view configuration with the given name from the
        /// DenormalizedViewConfigs collection.
        /// </summary>
        public DenormalizedViewConfig GetDenormalizedViewConfigByViewName(string viewName)
        {
            var collection =
                mongodbDataContextProvider.GetTenantDataContext().GetCollection<DenormalizedViewConfig>(
                    $"{nameof(DenormalizedViewConfig)}s");

            // Returns null when no configuration has the name, and throws if more than one does.
            return collection.Find(dvc => dvc.ViewName == viewName).SingleOrDefault();
        }

        /// <summary>
        /// Returns the change-log entries for one entity item that the user may read, newest first,
        /// optionally paged. An entry is readable when its IdsAllowedToRead contains userId or its
        /// RolesAllowedToRead shares any role with userRoles.
        /// </summary>
        public IEnumerable<IDictionary<string, object>> GetChangeLogs(string entityName, int[] changeTypes, string entityId, string userId,
            string[] userRoles,
            int? pageSize, int? pageNumber)
        {
            // Blocks the calling thread until the asynchronous row-level-security lookup for the
            // entity completes.
            rowLevelSecurityRepository.GetRowLevelSecurityAsync(entityName).GetAwaiter().GetResult();

            // Entity name and id must match exactly and ChangeType must be one of changeTypes; the
            // read-access test is an OR between the user id and the roles.
            var filter = Builders<BsonDocument>.Filter.Eq("EntityName", entityName) & Builders<BsonDocument>.Filter.In("ChangeType", changeTypes) & Builders<BsonDocument>.Filter.Eq("EntityId", entityId) &
                         (Builders<BsonDocument>.Filter.AnyEq("IdsAllowedToRead", userId) |
                          Builders<BsonDocument>.Filter.AnyIn("RolesAllowedToRead", userRoles));

            // Newest entries first, by CreateDate.
            var sortDef =
                Builders<BsonDocument>.Sort.Descending("CreateDate");
            // Only these eight fields are returned, along with _id, which a projection includes
            // unless excluded.
            var projectDoc = Builders<BsonDocument>.Projection.Include("CreateDate").Include("CreatedBy")
                .Include("Language").Include("Data")
                .Include("Command").Include("EntityId").Include("EntityName").Include("ChangeType");

            var collection = mongodbDataContextProvider.GetTenantDataContext()
                .GetCollection<BsonDocument>("ChangeLogs");

            // Paging applies only when both pageSize and pageNumber are given; otherwise every
            // readable entry is returned.
            if (!(pageSize != null && pageNumber != null))
            {
                return collection.Find(filter).Sort(sortDef).Project(projectDoc).ToEnumerable().Select(bsonDocument => bsonDocument.ToDictionary());
            }

            // pageNumber counts from 0. Example: pageNumber 3 and pageSize 20 skip 60 entries and
            // return up to 20.
            var count = pageNumber * pageSize;

            // Each entry is returned as a dictionary of its projected fields, built lazily as the
            // caller enumerates.
            return collection.Find(filter).Sort(sortDef).Project(projectDoc).Skip(count).Limit(pageSize).ToEnumerable().Select(bsonDocument => bsonDocument.ToDictionary());
        }


        /// <summary>
        /// Typed variant of GetResultsBySqlFilter: the caller supplies the filter, the total count
        /// is returned through an out parameter, and each projected document is deserialized into
        /// T.
        /// </summary>
        public IEnumerable<T> GetResultsBySqlFilter<T>(FilterDefinition<BsonDocument> filter, ParsedSQLQuery query, out long totalRecordCount)
        {
            const int skip = 0;
            // PageNumber and PageLimit must both be set, since .Value is read on their product.
            // Example: page 0 and limit 50 skip nothing.
            var skipNumber = Math.Max(skip, (query.PageNumber * query.PageLimit).Value);
            var collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(query.EntityName);
            SortBuilder(query.SortBy);
            // A null filter matches every document in the collection.
            var convertedFilter = filter ?? Builders<BsonDocument>.Filter.Empty;

            // The out count is assigned on every path, before the OnlyCount return; ExcludeCount
            // sets it to 0 without querying.
            totalRecordCount = query.ExcludeCount
                ? 0
                : collection.CountDocuments(convertedFilter);

            // Count-only callers read totalRecordCount and get an empty sequence.
            if (query.OnlyCount)
            {
                return Enumerable.Empty<T>();
            }

            // Requested fields, _id hidden, and its value copied into ItemId, so T must have an
            // ItemId member to receive the id.
            var projectDoc = BuildProjectDocument(query.Fields);
            projectDoc.Add(new BsonElement("_id", 0));
            projectDoc.Remove("ItemId");
            projectDoc.Add(new BsonElement("ItemId", "$_id"));
            // The sort stage is included only when SortBy has entries; otherwise the pipeline just
            // matches, skips, limits and projects.
            var dynamicResults =
                query.SortBy.Any()
                    ? collection
                        .Aggregate()
                        .Match(convertedFilter)
                        .Sort(SortBuilder(query.SortBy))
                        .Skip(skipNumber)
                        .Limit(query.PageLimit.Value)
                        .Project(projectDoc)
                        .ToEnumerable()
                        .Select(document => BsonSerializer.Deserialize<T>(document))
                    : collection
                        .Aggregate()
                        .Match(convertedFilter)
                        .Skip(skipNumber)
                        .Limit(query.PageLimit.Value)
                        .Project(projectDoc)
                        .ToEnumerable()
                        .Select(document => BsonSerializer.Deserialize<T>(document));

            // The sequence is lazy; the aggregation runs each time the caller enumerates it.
            return dynamicResults;
        }
    }
}
