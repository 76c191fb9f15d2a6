/*
 * Stores and reads tenant data in MongoDB: entity documents, connection records linking a parent
 * entity to a child under tags, dictionary collections, denormalized view documents and change
 * logs. Every method asks the provider for the tenant data context on each call and picks a
 * collection by name, so no state is kept beyond the two injected dependencies. Many reads and
 * updates skip soft-deleted records, either by requiring IsMarkedToDelete to be false or absent or
 * by adding FilterBuilder's shared filter. Others, such as GetEntity and UpdateRowLevelSecurity,
 * add no such condition. Collection names are built in several ways: the raw entity name, the name
 * with "s" appended, or a fixed name such as "Connections".
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.PlatformDataService.CommandHandlers;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    /// <summary>
    /// Repository for tenant-scoped writes and lookups. Each call resolves its own collection, so
    /// instances keep no per-request data.
    /// </summary>
    public class CommandRepository : ICommandRepository
    {
        /// <summary>
        /// Used only by GetEntity, to map an entity name to the CLR type its documents are
        /// deserialized into.
        /// </summary>
        private readonly IPrimaryEntityCache primaryEntityCache;
        /// <summary>
        /// Supplies the tenant data context. It is queried again on every call rather than cached
        /// here.
        /// </summary>
        private readonly MongodbDataContextProvider mongodbDataContextProvider;

        public CommandRepository(IPrimaryEntityCache primaryEntityCache, MongodbDataContextProvider mongodbDataContextProvider)
        {
            this.primaryEntityCache = primaryEntityCache;
            this.mongodbDataContextProvider = mongodbDataContextProvider;
        }

        /// <summary>
        /// Delete only entity document from entity collection 
        /// </summary>
        public async Task Delete(string entityname, object entity)
        {
            // The collection is named exactly entityname, with no "s" suffix. DeleteOneAsync
            // removes at most one document even if the ID filter matches several.
            IMongoCollection<BsonDocument> entityCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityname);
            FilterDefinition<BsonDocument> filter = DataHelpers.CreateDocumentIDFilter(entity);
            await entityCollection.DeleteOneAsync(filter);
        }

        public async Task DeleteConnection(Connection connection)
        {
            IMongoCollection<Connection> connectionCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Connection>();
            // A connection is matched by ItemId and only while IsMarkedToDelete is false, null or
            // missing. A connection already flagged for deletion is left in place.
            FilterDefinition<Connection> idFilter = Builders<Connection>.Filter.Eq(e => e.ItemId, connection.ItemId);
            FilterDefinition<Connection> filter = idFilter &
                Builders<Connection>.Filter.In("IsMarkedToDelete", new object[] { false, null });
            await connectionCollection.DeleteOneAsync(filter);
        }

        public bool EntityRegistered(string entityName)
        {
            // typeof(Entity).Name is "Entity", so the registry collection read here is "Entitys".
            // GetEntityByName reads the same collection.
            string entityCollection = string.Format("{0}s", typeof(Entity).Name);
            IMongoCollection<Entity> collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Entity>(entityCollection);
            // Returns true as soon as at least one registry entry carries this EntityName.
            return collection.Find(e => e.EntityName == entityName).Any();
        }

        /// <summary>
        /// Insert and don't check duplicate entity
        /// </summary>
        public Task Insert(string entityName, object primaryEntity)
        {
            // ToBsonDocument serializes the object's runtime type. The target collection is named
            // exactly entityName.
            IMongoCollection<BsonDocument> entityCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName);
            return entityCollection.InsertOneAsync(primaryEntity.ToBsonDocument());
        }

        public bool DictionaryItemIdExists(string dictionaryName, string itemId)
        {
            // Items of a dictionary live in the dictionary name plus "s". For example, "Country"
            // is read from "Countrys", and the item is matched on its _id.
            IFindFluent<Dictionary<string, string>, Dictionary<string, string>> data =
                mongodbDataContextProvider.GetTenantDataContext().GetCollection<Dictionary<string, string>>(dictionaryName + "s").Find(
                    new BsonDocument { { "_id", itemId } });
            return data.Any();
        }

        public bool DictionaryNameExists(string name)
        {
            // Dictionary names are looked up in a collection called "Dictionary", which has no "s"
            // suffix, unlike the item collections.
            FilterDefinition<BsonDocument> filter = Builders<BsonDocument>.Filter.Eq("Name", name);
            IFindFluent<BsonDocument, BsonDocument> data =
                mongodbDataContextProvider.GetTenantDataContext().GetCollection("Dictionary").Find(filter);
            return data.Any();
        }

        /// <summary>
        /// insert and don't check duplicate entity
        /// </summary>
        public Task InsertAsDictionary(Dictionary<string, string> data, string dictionaryName)
        {
            // Writes to the same "s"-suffixed collection that DictionaryItemIdExists reads, so an
            // inserted item is visible to that check by its _id.
            IMongoCollection<Dictionary<string, string>> mongoCollection =
                mongodbDataContextProvider.GetTenantDataContext().GetCollection<Dictionary<string, string>>(dictionaryName + "s");
            return mongoCollection.InsertOneAsync(data);
        }

        public Task Update(string entityName, string itemId, Dictionary<string, object> updates)
        {
            // Every field goes into the one "$set" document.
            var bsonDocument = new BsonDocument("$set", new BsonDocument());
            foreach (KeyValuePair<string, object> item in updates)
            {
                var document = new BsonDocument(item.Key, BsonValue.Create(item.Value));
                // Each value is typed through BsonValue.Create.
                bsonDocument["$set"].AsBsonDocument.Merge(document, true);
            }

            // Only one document is changed, and only if it also passes the shared soft-delete
            // filter. For example, updates {Name:"A", Count:3} become { $set: { Name: "A", Count:
            // 3 } }, and fields not named keep their stored values.
            FilterDefinition<BsonDocument> searchFilter = Builders<BsonDocument>.Filter.Eq("_id", itemId) &
                FilterBuilder.IsMarkedToDeleteFilter;

            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName).UpdateOneAsync(searchFilter, bsonDocument);
        }

        public Task SaveConnection(Connection connection)
        {
            // Uses the typed collection without an explicit name, as DeleteConnection does. The
            // connection readers below name "Connections" explicitly.
            IMongoCollection<Connection> connectionCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Connection>();
            return connectionCollection.InsertOneAsync(connection);
        }

        public Task Update(string entityName, object primaryEntity)
        {
            // Replaces the whole stored document, so any field missing from the serialized object
            // is dropped. The $set overload above leaves unnamed fields untouched.
            FilterDefinition<BsonDocument> replaceFilter = DataHelpers.CreateDocumentIDFilter(primaryEntity);
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName)
                .ReplaceOneAsync(replaceFilter, primaryEntity.ToBsonDocument());
        }

        public object GetByFilter(string entityName, PrimaryEntityDefination primaryEntityDefination, DataFilter[] filters, Type type)
        {
            // Returns null both when the filters cannot be built and when nothing matches, so a
            // caller cannot tell the two cases apart.
            if (!FilterBuilder.TryBuildFilter(filters, primaryEntityDefination.DataItems, out _, out FilterDefinition<BsonDocument> filter))
            {
                return null;
            }

            IMongoCollection<BsonDocument> collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName);
            // FirstOrDefault takes one document even if several match, in the order the server
            // returns them.
            BsonDocument document = collection.Find(filter).FirstOrDefault();
            return document == null ? null : BsonSerializer.Deserialize(document, type);
        }

        public async Task DeleteByFilter(string entityName, PrimaryEntityDefination primaryEntityDefination, DataFilter[] filters)
        {
            var errorMessage = string.Empty;
            // If the filters cannot be built, nothing is deleted and the method completes without
            // throwing. Otherwise every matching document is removed.
            if (FilterBuilder.TryBuildFilter(filters, primaryEntityDefination.DataItems, out errorMessage, out FilterDefinition<BsonDocument> filter))
            {
                IMongoCollection<BsonDocument> entityCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName);
                await entityCollection.DeleteManyAsync(filter);
            }
        }

        public Task Vary(string entityName, string itemId, string fieldName, OperationType operation, int? value)
        {
            IMongoCollection<BsonDocument> collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName);

            // The target document must also pass the shared soft-delete filter, or nothing is
            // changed.
            FilterDefinition<BsonDocument> filter = Builders<BsonDocument>.Filter.Eq("_id", itemId) &
                FilterBuilder.IsMarkedToDeleteFilter;

            // The sign comes only from the operation, never from the caller's value: Decrease with
            // 5 or -5 both increment by -5, any other operation with -5 increments by 5. value
            // must not be null or .Value throws.
            if (operation == OperationType.Decrease)
            {
                value = -1 * Math.Abs(value.Value);
            }
            else
            {
                value = Math.Abs(value.Value);
            }

            // Inc adds to the stored number and creates the field with that value if it is
            // missing. For example, Increase by 3 turns 10 into 13. The returned task only signals
            // completion to callers.
            UpdateDefinition<BsonDocument> update = Builders<BsonDocument>.Update.Inc(fieldName, value.Value);
            return collection.FindOneAndUpdateAsync(filter, update);
        }

        public IEnumerable<Connection> GetConnections(string parentEntityName, string parentEntityId, string childEntityName, string tagName)
        {
            IMongoCollection<Connection> connectionCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Connection>("Connections");
            // All five conditions must hold. The In on Tags matches when the stored Tags array
            // contains tagName, and IsMarkedToDelete must be false, null or missing.
            FilterDefinition<Connection> filter =
                Builders<Connection>.Filter.Eq("ParentEntityName", parentEntityName) &
                Builders<Connection>.Filter.Eq("ParentEntityID", parentEntityId) &
                Builders<Connection>.Filter.Eq("ChildEntityName", childEntityName) &
                Builders<Connection>.Filter.In("Tags", new string[] { tagName }) &
                    Builders<Connection>.Filter.In("IsMarkedToDelete", new object[] { false, null });

            ProjectionDefinition<Connection> projection = Builders<Connection>.Projection
                .Include("ChildEntityName")
                .Include("ChildEntityID")
                .Include("ItemId");
            // The query runs when the caller enumerates the result, not when this method returns.
            return connectionCollection.Find(filter).ToEnumerable();
        }

        public IEnumerable<DeletableEntity> GetParentConnectionsExceptTags(string parentEntityName, string parentEntityId, IEnumerable<string> tags)
        {
            IMongoCollection<Connection> connectionCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Connection>("Connections");
            // Matches connections where the entity appears either as parent or as child. Nin drops
            // any connection carrying one of the given tags. For example, with tags ["owner"], a
            // connection tagged ["owner","x"] is excluded and one tagged ["x"] is kept.
            FilterDefinition<Connection> filter =
                ((Builders<Connection>.Filter.Eq("ParentEntityName", parentEntityName) & Builders<Connection>.Filter.Eq("ParentEntityID", parentEntityId)) |
                (Builders<Connection>.Filter.Eq("ChildEntityName", parentEntityName) & Builders<Connection>.Filter.Eq("ChildEntityID", parentEntityId))) &
                Builders<Connection>.Filter.Nin("Tags", tags) &
                Builders<Connection>.Filter.In("IsMarkedToDelete", new object[] { false, null });

            ProjectionDefinition<Connection> projection = Builders<Connection>.Projection.Include("ItemId");
            IEnumerable<Connection> connections = connectionCollection.Find(filter).ToEnumerable();
            // Each match becomes a DeletableEntity named "Connection", which is the shape
            // DeepDelete takes.
            return connections.Select(entity => new DeletableEntity { EntityName = "Connection", ItemId = entity.ItemId });
        }

        public Task DeepDelete(IEnumerable<DeletableEntity> entities)
        {
            // Starts every delete at once. The returned task finishes when all have finished, and
            // it faults if any delete fails.
            return Task.WhenAll(entities.Select(e => DeleteEntity(e.EntityName, e.ItemId)));
        }

        private Task DeleteEntity(string entityName, string itemId)
        {
            IMongoCollection<BsonDocument> collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName);
            // Matches one document by _id, combined with FilterBuilder's shared
            // IsMarkedToDeleteFilter, as in Update and Vary.
            FilterDefinition<BsonDocument> filter = Builders<BsonDocument>.Filter.Eq("_id", itemId) &
                FilterBuilder.IsMarkedToDeleteFilter;
            return collection.DeleteOneAsync(filter);
        }

        public List<Entity> GetAllByIdList(string entityName, List<string> ids)
        {
            IMongoCollection<Entity> entityCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Entity>(entityName);
            // IDs with no stored document are simply absent from the result. The order follows the
            // database, not the ids list.
            FilterDefinition<Entity> filter = new FilterDefinitionBuilder<Entity>()
                        .In(x => x.ItemId, ids) &
                        Builders<Entity>.Filter.In("IsMarkedToDelete", new object[] { false, null });
            return entityCollection.Find(filter).ToList();
        }

        public Task UpsertAsync(string entityName, IEnumerable<object> entities)
        {
            // The sequence is materialized once so each object can be indexed and counted.
            var documents = entities.ToList();
            IMongoCollection<BsonDocument> collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName);
            var models = new WriteModel<BsonDocument>[documents.Count];
            for (var i = 0; i < documents.Count; i++)
            {
                BsonDocument document = documents[i].ToBsonDocument();
                // Every object needs a public ItemId property. Otherwise GetProperty returns null
                // and the call throws. ItemId's value is used as the _id to match.
                FilterDefinition<BsonDocument> filter = Builders<BsonDocument>.Filter.Eq("_id", documents[i].GetType().GetProperty("ItemId").GetValue(documents[i]));
                // With IsUpsert, a missing document is inserted. An existing one has only the
                // serialized fields overwritten by $set, and its other stored fields are kept.
                models[i] = new UpdateOneModel<BsonDocument>(filter, new BsonDocument("$set", document)) { IsUpsert = true };
            }

            return collection.BulkWriteAsync(models);
        }

        public List<object> GetAllEntitiesByIds(Type entityType, IEnumerable<string> entityItemIds)
        {
            FilterDefinition<BsonDocument> filter = Builders<BsonDocument>.Filter.In("_id", entityItemIds);
            // The collection name is the type's Name, so type Order reads collection "Order".
            // ToList runs the query immediately.
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityType.Name).Find(filter)
                .ToEnumerable().Select(document => BsonSerializer.Deserialize(document, entityType)).ToList();
        }

        public Task UpdateWithFilter(string entityName, FilterDefinition<BsonDocument> filter, Dictionary<string, object> updates)
        {
            // The caller's filter is narrowed by the shared soft-delete filter before
            // UpdateManyAsync changes every match.
            filter = filter & FilterBuilder.IsMarkedToDeleteFilter;
            // Every field goes into the one "$set" document, as in Update.
            var bson = new BsonDocument("$set", new BsonDocument());
            foreach (KeyValuePair<string, object> item in updates)
            {
                var doc = new BsonDocument(item.Key, BsonValue.Create(item.Value));
                bson["$set"].AsBsonDocument.Merge(doc, true);
            }
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName).UpdateManyAsync(filter, bson);
        }

        public IEnumerable<EntityBase> GetEntitiesForUpdateFilter(Type entityType, Dictionary<string, object> updates,
            FilterDefinition<BsonDocument> updateFilter)
        {
            // Returns in-memory copies of the matching documents with the updates applied. Nothing
            // is written back. Each document is deserialized only as the result is enumerated.
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityType.Name).Find(updateFilter)
                .ToEnumerable().Select(e => DeserializeAndApplyUpdates(entityType, updates, e));
        }

        private static EntityBase DeserializeAndApplyUpdates(Type entityType, Dictionary<string, object> updates,
            BsonDocument document)
        {
            object entity = BsonSerializer.Deserialize(document, entityType);
            foreach (KeyValuePair<string, object> item in updates)
            {
                // The update key must name a property on the runtime type. Otherwise property is
                // null and the next line throws.
                PropertyInfo property = entity.GetType().GetProperty(item.Key);

                if (property.PropertyType.Equals(typeof(Guid)))
                {
                    // For Guid properties the value's string form is parsed, so it must be in a
                    // Guid format or Guid.Parse throws. Any other value is assigned as-is and must
                    // fit the property type.
                    var guid = Guid.Parse(item.Value.ToString());
                    property.SetValue(entity, guid);
                }
                else
                {
                    property.SetValue(entity, item.Value);
                }
            }

            // The cast needs entityType to derive from EntityBase.
            return (EntityBase)entity;
        }

        public DenormalizedViewConfig GetDenormalizedViewConfigByEntityNames(string[] entityNames)
        {
            // Loads every view config and scans them in server order.
            IEnumerable<DenormalizedViewConfig> denormalizedViewConfigs = mongodbDataContextProvider.GetTenantDataContext().
                    GetCollection<DenormalizedViewConfig>("DenormalizedViewConfigs").
                    Find(_ => true).ToEnumerable();

            foreach (DenormalizedViewConfig denormalizedViewConfig in denormalizedViewConfigs)
            {
                // A config matches when all of its entity names appear in entityNames. Extra names
                // in entityNames are allowed. For example, config [A,B] matches input [A,B,C] but
                // not [A]. A config with no entities matches any input, because allMatch stays
                // true.
                var dvEntityNames = denormalizedViewConfig.DenormalizedViewEntities.Select(viewEntity => viewEntity.EntityName);

                var allMatch = true;
                foreach (string dvEntityName in dvEntityNames)
                {
                    if (!entityNames.Contains(dvEntityName))
                    {
                        allMatch = false;
                        break;
                    }
                }

                if (allMatch)
                {
                    return denormalizedViewConfig;
                }
            }

            // Reached when no config qualifies.
            return null;
        }

        public Task SaveDenormalizedViewDocumentAsync(BsonDocument denormalizedViewDocument, string denormalizedViewCollectionName)
        {
            // Writes to the collection named exactly as given, with no "s" suffix.
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(denormalizedViewCollectionName).InsertOneAsync(denormalizedViewDocument);
        }

        public bool DenormalizedViewIdExists(string denormalizedViewId, string denormalizedViewCollectionName)
        {
            IMongoCollection<BsonDocument> collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(denormalizedViewCollectionName);
            var filter = Builders<BsonDocument>.Filter.Eq("_id", denormalizedViewId);
            // Checks only for a document whose _id equals the id, with no soft-delete condition.
            return collection.Find(filter).Any();
        }

        public Connection GetConnectionById(string connectionId)
        {
            IMongoCollection<Connection> connectionCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Connection>("Connections");
            FilterDefinition<Connection> idFilter = Builders<Connection>.Filter.Eq(c => c.ItemId, connectionId);
            // Returns null when no connection matches. SingleOrDefault throws if more than one
            // shares this ItemId.
            return connectionCollection.Find(idFilter).SingleOrDefault();
        }

        public Task DeleteDenormalizedViewDocumentAsync(string connectionId, string denormalizedViewCollectionName)
        {
            IMongoCollection<BsonDocument> denormalizedViewCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(denormalizedViewCollectionName);

            // Removes at most one view document whose ConnectionId field equals connectionId.
            FilterDefinition<BsonDocument> filter = Builders<BsonDocument>.Filter.Eq("ConnectionId", connectionId);
            return denormalizedViewCollection.DeleteOneAsync(filter);
        }

        public Task DeleteConnectionsForEntitiesWithDenormalizedViewDocumentAsync(string[] parentEntityNames, string[] parentEntityIds, string childEntityName, string childEntityId)
        {
            IMongoCollection<Connection> connectionCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Connection>("Connections");

            // The name and id lists are matched independently, so any listed parent name combined
            // with any listed parent id qualifies. With names [A,B] and ids [1,2], parent B with
            // id 1 also matches. No soft-delete condition applies.
            FilterDefinition<Connection> filter =
                Builders<Connection>.Filter.In("ParentEntityName", parentEntityNames) &
                Builders<Connection>.Filter.In("ParentEntityID", parentEntityIds) &
                Builders<Connection>.Filter.Eq("ChildEntityName", childEntityName) &
                Builders<Connection>.Filter.Eq("ChildEntityID", childEntityId);

            return connectionCollection.DeleteManyAsync(filter);
        }

        public Task<DenormalizedViewBase> GetDenormalizedViewByConnectionId(string connectionId, string denormalizedViewCollectionName)
        {
            // Reads the given collection name plus "s". SingleOrDefaultAsync faults if more than
            // one view document carries the ConnectionId.
            IMongoCollection<DenormalizedViewBase> denormalizedViewCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<DenormalizedViewBase>(denormalizedViewCollectionName + "s");
            var denormalizedViewFilter = Builders<DenormalizedViewBase>.Filter.Eq("ConnectionId", connectionId);
            return denormalizedViewCollection.Find(denormalizedViewFilter).SingleOrDefaultAsync();
        }

        public Task UpdateRowLevelSecurity(string entityName, Dictionary<string, string[]> updates, FilterDefinition<BsonDocument> filter)
        {
            // Every access-control field goes into the one "$set" document; unlike the other
            // updates, no soft-delete filter is added.
            BsonDocument bsonDocument = new BsonDocument("$set", new BsonDocument());
            foreach (KeyValuePair<string, string[]> item in updates)
            {
                // Each string array becomes a BSON array that replaces the stored one outright.
                // For example, { RolesAllowedToRead: ["admin"] } leaves that field holding exactly
                // ["admin"].
                var document = new BsonDocument(item.Key, BsonValue.Create(item.Value));
                bsonDocument["$set"].AsBsonDocument.Merge(document, true);
            }
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName).UpdateManyAsync(filter, bsonDocument);
        }

        public IEnumerable<EntityBase> GetEntities(string entityName, FilterDefinition<BsonDocument> filter)
        {
            // Reads the entity name plus "s" and deserializes as EntityBase. ToArray runs the
            // query before returning.
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(entityName + "s").Find(filter)
                .ToEnumerable().Select(document => BsonSerializer.Deserialize<EntityBase>(document)).ToArray();
        }

        public object GetEntity(string entityName, string itemId)
        {
            // The cache gives the CLR type used to deserialize the document found below.
            Type entityType = primaryEntityCache.GetPrimaryEntityType(entityName);

            IMongoCollection<BsonDocument> collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName);
            FilterDefinition<BsonDocument> filter = Builders<BsonDocument>.Filter.Eq("_id", itemId);
            // No soft-delete condition applies, so a document flagged for deletion is still
            // returned. SingleOrDefault throws if several share the _id.
            BsonDocument document = collection.Find(filter).SingleOrDefault();

            return document == null ? null : BsonSerializer.Deserialize(document, entityType);
        }

        public Task SaveChangeLogsAsync(IEnumerable<ChangeLogs> changeLogs)
        {
            // Inserts every change log in one batch into "ChangeLogs".
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection<ChangeLogs>("ChangeLogs")
                .InsertManyAsync(changeLogs);
        }

        public IEnumerable<Connection> GetOwnedConnections(string parentEntityName, string parentEntityId, string parentToChildTag)
        {
            IMongoCollection<Connection> connectionCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Connection>("Connections");
            // Same matching as GetConnections, but without a child entity name, so every child
            // under the tag qualifies.
            FilterDefinition<Connection> filter =
                Builders<Connection>.Filter.Eq("ParentEntityName", parentEntityName) &
                Builders<Connection>.Filter.Eq("ParentEntityID", parentEntityId) &
                Builders<Connection>.Filter.In("Tags", new string[] { parentToChildTag }) &
                    Builders<Connection>.Filter.In("IsMarkedToDelete", new object[] { false, null });

            ProjectionDefinition<Connection> projection = Builders<Connection>.Projection
                .Include("ChildEntityName")
                .Include("ChildEntityID")
                .Include("ParentEntityName")
                .Include("ParentEntityID")
                .Include("RolesAllowedToRead")
                .Include("IdsAllowedToRead")
                .Include("RolesAllowedToUpdate")
                .Include("IdsAllowedToUpdate")
                .Include("RolesAllowedToDelete")
                .Include("IdsAllowedToDelete")
                .Include("Tags")
                .Include("ItemId");
            // Only the listed fields, plus _id, are filled on each returned Connection. Every
            // other property keeps its default value.
            return connectionCollection.Find(filter).Project<Connection>(projection).ToEnumerable();
        }

        public IEnumerable<string> GetEntityIdsByFilter(string entityName, FilterDefinition<BsonDocument> findFilter)
        {
            // Only _id is returned, which keeps the result small.
            ProjectionDefinition<BsonDocument> projection = Builders<BsonDocument>.Projection
                .Include("_id");
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName).Find(findFilter).Project(projection).ToEnumerable()
                .Select(document => document["_id"].AsString);
        }

        public Entity GetOwnedEntity(string entityName, string itemId)
        {
            IMongoCollection<Entity> entityCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Entity>(entityName + "s");
            // Reads the entity name plus "s", skipping documents flagged for deletion.
            FilterDefinition<Entity> filter = Builders<Entity>.Filter.Eq("ItemId", itemId) &
                Builders<Entity>.Filter.In("IsMarkedToDelete", new object[] { false, null });

            ProjectionDefinition<Entity> projection = Builders<Entity>.Projection
                .Include("RolesAllowedToRead")
                .Include("IdsAllowedToRead")
                .Include("RolesAllowedToUpdate")
                .Include("IdsAllowedToUpdate")
                .Include("RolesAllowedToDelete")
                .Include("IdsAllowedToDelete")
                .Include("Tags")
                .Include("ItemId");
            // Only the access-control fields, Tags and ItemId are filled. Returns null when no
            // document matches.
            return entityCollection.Find(filter).Project<Entity>(projection).FirstOrDefault();
        }

        public Entity GetEntityByName(string entityName)
        {
            IMongoCollection<Entity> entityCollection = mongodbDataContextProvider.GetTenantDataContext().GetCollection<Entity>(string.Format("{0}s", typeof(Entity).Name));
            // SingleOrDefault throws if two registry entries share the name, and returns null if
            // none does.
            return entityCollection.Find(e => e.EntityName == entityName).SingleOrDefault();
        }

        public IEnumerable<BsonDocument> GetEntities(FilterDefinition<BsonDocument> filter, ParsedSQLQuery parsedSQLQuery)
        {
            // A null filter becomes the empty filter, which matches every document.
            filter = filter ?? Builders<BsonDocument>.Filter.Empty;

            // PageNumber is zero-based: page 0 with limit 20 skips 0, and page 2 skips 40. A null
            // PageNumber or PageLimit makes the product null, so .Value throws. Max stops a
            // negative skip.
            var skip = Math.Max(0, (parsedSQLQuery.PageNumber * parsedSQLQuery.PageLimit).Value);

            var projectionBsonDocument = new BsonDocument(parsedSQLQuery.Fields.Select(field =>
            new KeyValuePair<string, object>(field, 1)));

            // Sort keys keep the order of SortBy. Without any, the sort falls back to _id
            // ascending, so pages stay in a fixed order.
            var sortingBsonDocument = parsedSQLQuery.SortBy.Any() ?
                new BsonDocument(parsedSQLQuery.SortBy.Select(sortBy =>
                new KeyValuePair<string, object>(sortBy.PropName, ((sortBy.SortOrder == SortOrder.Ascending) ? 1 : -1)))) :
                new BsonDocument("_id", 1);

            // _id is hidden and any requested ItemId is replaced by a computed one. For example,
            // Fields [Name, ItemId] end as { Name: 1, _id: 0, ItemId: "$_id" }, so results carry
            // the id under ItemId.
            projectionBsonDocument.Add(new BsonElement("_id", 0));
            projectionBsonDocument.Remove("ItemId");

            projectionBsonDocument.Add(new BsonElement("ItemId", "$_id"));

            // The collection is the query's EntityName plus "s". Sorting runs before Skip and
            // Limit, so each page is a slice of one ordering.
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(string.Format("{0}s", parsedSQLQuery.EntityName))
                .Aggregate().Match(filter).Sort(sortingBsonDocument).Skip(skip)
                .Limit(parsedSQLQuery.PageLimit.Value).Project(projectionBsonDocument).ToEnumerable();
        }

        public async Task<DateTime> MarkedToDeleteAsync(MarkedToDeleteCommand command, FilterDefinition<BsonDocument> filter)
        {
            IMongoCollection<BsonDocument> collection = mongodbDataContextProvider.GetTenantDataContext().GetCollection(command.EntityName);

            // One UTC timestamp is taken before the write, stored on every matched document and
            // returned, so the caller gets the exact value that was saved.
            var lastUpdateDate = DateTime.UtcNow;
            var update = Builders<BsonDocument>.Update.Set("IsMarkedToDelete", true).Set("LastUpdateDate", lastUpdateDate);
            // Sets the soft-delete flag on every document matching the caller's filter. No extra
            // condition is added, so documents already flagged also get the new LastUpdateDate.
            await collection.UpdateManyAsync(filter, update);

            return lastUpdateDate;
        }
    }
}
