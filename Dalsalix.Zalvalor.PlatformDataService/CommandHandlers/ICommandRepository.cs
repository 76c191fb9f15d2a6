/*
 * Declares the storage operations that command handlers and validators depend on: inserts,
 * updates, deletes, connections, dictionaries, denormalized view documents, change logs and reads.
 * Several members take a MongoDB FilterDefinition<BsonDocument> or return BsonDocument, so
 * implementations are bound to the MongoDB driver. All writes are asynchronous, while most lookups
 * return their result directly.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public interface ICommandRepository
    {
        Task Delete(string entityName, object entity);
        Task DeleteConnection(Connection connection);
        Task Insert(string entityName, object primaryEntity);
        Task SaveConnection(Connection connection);
        /// <summary>
        /// Takes the whole object; the overload further down takes an item id and a dictionary of
        /// field names to new values instead.
        /// </summary>
        Task Update(string entityName, object primaryEntity);
        /// <summary>
        /// Each key maps to a string array, unlike the object-valued dictionaries taken by the
        /// other update methods.
        /// </summary>
        Task UpdateRowLevelSecurity(string entityName, Dictionary<string, string[]> updates, FilterDefinition<BsonDocument> filter);
        Task DeleteByFilter(string entityName, PrimaryEntityDefination primaryEntityDefination, DataFilter[] filters);
        object GetByFilter(string entityName, PrimaryEntityDefination primaryEntityDefination, DataFilter[] filters, Type type);
        bool DictionaryItemIdExists(string dictionaryName, string itemId);
        bool DictionaryNameExists(string name);
        Task InsertAsDictionary(Dictionary<string, string> data, string dictionaryName);
        IEnumerable<Connection> GetConnections(string parentEntityName, string parentEntityId, string childEntityName, string tagName);
        IEnumerable<DeletableEntity> GetParentConnectionsExceptTags(string parentEntityName, string parentEntityId, IEnumerable<string> tags);
        Connection GetConnectionById(string connectionId);
        Task DeepDelete(IEnumerable<DeletableEntity> entities);
        Task Update(string entityName, string itemId, Dictionary<string, object> updates);
        Task Vary(string entityName, string itemId, string fieldName, OperationType operation, int? value);
        List<object> GetAllEntitiesByIds(Type entityType, IEnumerable<string> entityItemIds);
        Task DeleteDenormalizedViewDocumentAsync(string connectionId, string denormalizedViewCollectionName);
        Task UpsertAsync(string entityName, IEnumerable<object> documents);
        Task UpdateWithFilter(string entityName, FilterDefinition<BsonDocument> filter, Dictionary<string, object> updates);
        /// <summary>
        /// ConnectionValidator calls this for both the parent and the child name, and only then
        /// calls GetEntityByName for the parent.
        /// </summary>
        bool EntityRegistered(string entityName);
        IEnumerable<EntityBase> GetEntitiesForUpdateFilter(Type entityType, Dictionary<string, object> updates, FilterDefinition<BsonDocument> updateFilter);
        DenormalizedViewConfig GetDenormalizedViewConfigByEntityNames(string[] entityNames);
        Task SaveDenormalizedViewDocumentAsync(BsonDocument denormalizedViewDocument, string denormalizedViewCollectionName);
        /// <summary>
        /// ConnectionValidator reads ConnectableEntities from the result without a null check, so
        /// it relies on EntityRegistered having returned true first.
        /// </summary>
        Entity GetEntityByName(string entityName);
        bool DenormalizedViewIdExists(string denormalizedViewId, string denormalizedViewCollectionName);
        Task DeleteConnectionsForEntitiesWithDenormalizedViewDocumentAsync(string[] entityNames, string[] entityIds, string childEntityName, string childEntityId);
        Task<DenormalizedViewBase> GetDenormalizedViewByConnectionId(string connectionId, string denormalizedViewCollectionName);
        Task<DateTime> MarkedToDeleteAsync(MarkedToDeleteCommand command, FilterDefinition<BsonDocument> filter);
        IEnumerable<EntityBase> GetEntities(string entityName, FilterDefinition<BsonDocument> filter);
        /// <summary>
        /// This overload takes no entity name; the parsed query travels with the filter, and raw
        /// BsonDocuments come back instead of EntityBase items.
        /// </summary>
        IEnumerable<BsonDocument> GetEntities(FilterDefinition<BsonDocument> filter, ParsedSQLQuery parsedSQLQuery);
        object GetEntity(string entityName, string itemId);
        Task SaveChangeLogsAsync(IEnumerable<ChangeLogs> changeLogs);
        /// <summary>
        /// OwnedEntityFinder passes an ownership tag as the third argument and follows the
        /// ChildEntityName and ChildEntityID of each result to the next level.
        /// </summary>
        IEnumerable<Connection> GetOwnedConnections(string parentEntityName, string parentEntityId, string parentToChildTag);
        /// <summary>
        /// OwnedEntityFinder skips a child when this returns null.
        /// </summary>
        Entity GetOwnedEntity(string entityName, string itemId);
        IEnumerable<string> GetEntityIdsByFilter(string entityName, FilterDefinition<BsonDocument> findFilter);
    }
}
