/*
 * Declares the data-access operations the query handlers rely on, over entity collections
 * addressed by name, type or primary entity definition. Handlers do their own validation and
 * filter building, then hand a ready FilterDefinition, parsed SQL query or data filters to these
 * methods. Results come back as typed objects, JSON strings or loosely typed objects depending on
 * the member.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public interface IQueryRepository
    {
        /// <summary>
        /// The distinct handler calls this first and rejects the query when it returns false.
        /// </summary>
        bool IsEntityRegistered(string entityName);
        GetRowLevelSecurityQueryResult GetRowLevelSecurity(string entityName, string itemId);

        DenormalizedViewConfig GetDenormalizedViewConfigByViewName(string viewName);

        object GetResultsBySqlFilter(Type type, ParsedSQLQuery query);

        /// <summary>
        /// totalRecordCount reports the count of all matching records, separate from the returned
        /// sequence.
        /// </summary>
        IEnumerable<T> GetResultsBySqlFilter<T>(FilterDefinition<BsonDocument> filter, ParsedSQLQuery query, out long totalRecordCount);

        Task<string> GetFullTextSearched(Type type, PrimaryEntityDefination primaryEntityDefination, FullTextSearchQuery query, ParsedSQLQuery parsedSqlQuery);

        object GetDenormalizedViewResultsBySqlFilter(DenormalizedViewConfig denormalizedViewConfig, ParsedSQLQuery query);

        /// <summary>
        /// The distinct handler passes a filter that already combines access rules and, without a
        /// filter query, the delete-marker filter.
        /// </summary>
        Task<object> GetDistinct(GetDistinctQuery queryRequest, FilterDefinition<BsonDocument> filter);

        /// <summary>
        /// pageSize and pageNumber are nullable, so callers may omit paging; userId and userRoles
        /// carry the caller's identity.
        /// </summary>
        IEnumerable<IDictionary<string, object>> GetChangeLogs(string entityName, int[] changeTypes, string entityId,
            string userId, string[] userRoles, int? pageSize, int? pageNumber);

        Task<GetAverageAgeQueryResult> GetAverageAge(string propertyName, DateTime forDate, GetAverageAgeQuery queryRequest,  FilterDefinition<BsonDocument> filter);

        Task<string> GetFullTextSearchedForDenormalizedView(DenormalizedViewConfig denormalizedViewConfig, Type type, PrimaryEntityDefination primaryEntityDefination, FullTextSearchQuery query, ParsedSQLQuery parsedSqlQuery);


        Task<string> GetFileResolvingConnectionAsync(string entityName, string itemId, string tag, string userId, string[] roles);

        Task<object> GetConnections(PrimaryEntityDefination primaryEntityDefination, DataFilter[] dataFilters,
            GetConnectionsQuery query,
            DataFilter[] securityFilters);

        /// <summary>
        /// The typed connections handler calls this with PageLimit already capped at 100 and the
        /// filter built from the query's data filters.
        /// </summary>
        Task<GetConnectionsQueryResult<T>> GetConnections<T>(PrimaryEntityDefination primaryEntityDefination,
           GetConnectionsQuery query,
           DataFilter[] securityFilters,
           FilterDefinition<BsonDocument> connectionFindFilter);


        Task<object> GetConnectionsBySqlFilter(GetConnectionsBySqlFilterQuery query,
            ParsedSQLQuery parsedSQLQuery,
            FilterDefinition<BsonDocument> connectionFindFilter,
            DataFilter[] securityFilters);
    }
}
