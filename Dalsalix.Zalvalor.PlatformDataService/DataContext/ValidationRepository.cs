/*
 * Reads a tenant's MongoDB data to answer validation questions: it loads an item by id or by one
 * property, checks for parent-child records in the "Connection" collection by entity names, ids
 * and tags, and checks whether a user id or role may update or delete an entity. Each method
 * fetches the tenant data context at call time, builds a BsonDocument filter, and then either
 * tests for a match with Any or deserializes the first match into a type. All filters except the
 * two id lookups and GetItems also include FilterBuilder.IsMarkedToDeleteFilter. The class keeps
 * no state beyond its two injected dependencies.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    public class ValidationRepository : IValidationRepository
    {
        /// <summary>
        /// Maps an entity (collection) name to the CLR type used when GetItemById deserializes a
        /// document.
        /// </summary>
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly MongodbDataContextProvider mongodbDataContextProvider;

        public ValidationRepository(IPrimaryEntityCache primaryEntityCache, MongodbDataContextProvider mongodbDataContextProvider)
        {
            this.primaryEntityCache = primaryEntityCache;
            this.mongodbDataContextProvider = mongodbDataContextProvider;
        }

        /// <summary>
        /// The deserialized object is cast to EntityBase, so the type cached for entityName must
        /// derive from it or the cast throws. SingleOrDefault throws if the id filter matches more
        /// than one document; a missing document returns null before the cache is consulted.
        /// </summary>
        public EntityBase GetItemById(string itemId, string entityName)
        {
            var documentIDFilter = DataHelpers.CreateDocumentIDFilter(itemId);
            var bsonDocument = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName).Find(documentIDFilter).SingleOrDefault();

            if (bsonDocument == null) return null;

            var primaryEntityType = primaryEntityCache.GetPrimaryEntityType(entityName);
            var item = BsonSerializer.Deserialize(bsonDocument, primaryEntityType);

            return (EntityBase)item;
        }
        /// <summary>
        /// Compares propertyName to itemId as a string, so a field stored as another BSON type will
        /// not match. If several documents match, the first one the server returns wins. It
        /// deserializes into the caller's type instead of a cached one.
        /// </summary>
        public object GetFullItemByPropertyName(string itemId, string entityName, Type type, string propertyName)
        {
            var itemfilter = Builders<BsonDocument>.Filter.Eq(propertyName, itemId) & FilterBuilder.IsMarkedToDeleteFilter;
            var bsonDocument = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName).Find(itemfilter).FirstOrDefault();

            if (bsonDocument == null) return null;

            return BsonSerializer.Deserialize(bsonDocument, type);
        }
        /// <summary>
        /// Uses the same id filter as GetItemById but returns the first match as the caller's type,
        /// not a cached EntityBase type. Unlike GetItemById, it does not throw when more than one
        /// document matches.
        /// </summary>
        public object GetFullItemById(string itemId, string entityName, Type type)
        {
            var documentIDFilter = DataHelpers.CreateDocumentIDFilter(itemId);
            var bsonDocument = mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityName).Find(documentIDFilter).FirstOrDefault();

            if (bsonDocument == null) return null;

            return BsonSerializer.Deserialize(bsonDocument, type);
        }

        /// <summary>
        /// In on Tags matches when the stored Tags array shares at least one value with tag. For
        /// example, tag ["a","b"] matches Tags ["b","c"]. An empty tag array matches nothing, so
        /// the result is false.
        /// </summary>
        public bool IsConnectionWithTagsExists(string parentEntityName, string parentEntityId, string childEntityName, string childEntityId, string[] tag)
        {
            var itemfilter =
                Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityID), parentEntityId)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityName), parentEntityName)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityID), childEntityId)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityName), childEntityName)
                & Builders<BsonDocument>.Filter.In(nameof(ConnectionBase.Tags), tag)
                & FilterBuilder.IsMarkedToDeleteFilter;

            var result = mongodbDataContextProvider.GetTenantDataContext().GetCollection("Connection").Find(itemfilter).Any();

            return result;
        }

        /// <summary>
        /// Same four-field match as IsConnectionWithTagsExists, with no tag condition, so any tag
        /// or none is accepted.
        /// </summary>
        public bool IsConnectionExists(string parentEntityName, string parentEntityId, string childEntityName, string childEntityId)
        {
            var itemfilter =
                Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityID), parentEntityId)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityName), parentEntityName)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityID), childEntityId)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityName), childEntityName)
                & FilterBuilder.IsMarkedToDeleteFilter;

            var result = mongodbDataContextProvider.GetTenantDataContext().GetCollection("Connection").Find(itemfilter).Any();

            return result;
        }

        /// <summary>
        /// Ignores ChildEntityID, so this is true if the parent has at least one child of
        /// childEntityName that shares a tag with tag.
        /// </summary>
        public bool HasAChild(string parentEntityName, string parentEntityId, string childEntityName, string[] tag)
        {
            var itemfilter =
                Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityID), parentEntityId)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityName), parentEntityName)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityName), childEntityName)
                & Builders<BsonDocument>.Filter.In(nameof(ConnectionBase.Tags), tag)
                & FilterBuilder.IsMarkedToDeleteFilter;

            var result = mongodbDataContextProvider.GetTenantDataContext().GetCollection("Connection").Find(itemfilter).Any();

            return result;
        }

        /// <summary>
        /// Returns the first matching Connection record deserialized into type, not the parent
        /// entity itself. ParentEntityID is left open, so with several parents the server's order
        /// decides which one is returned.
        /// </summary>
        public object GetParent(string childEntityName, string childEntityId, string parentEntityName, string[] tag, Type type)
        {
            var itemfilter =
                Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityName), parentEntityName)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityID), childEntityId)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityName), childEntityName)
                & Builders<BsonDocument>.Filter.In(nameof(ConnectionBase.Tags), tag)
                & FilterBuilder.IsMarkedToDeleteFilter;

            var bsonDocument = mongodbDataContextProvider.GetTenantDataContext().GetCollection("Connection").Find(itemfilter).FirstOrDefault();

            if (bsonDocument == null) return null;

            return BsonSerializer.Deserialize(bsonDocument, type);
        }

        /// <summary>
        /// Same filter as GetParent, but it only tests for existence and deserializes nothing.
        /// </summary>
        public bool HasAParent(string childEntityName, string childEntityId, string parentEntityName, string[] tag)
        {
            var itemfilter =
                Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityName), parentEntityName)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityID), childEntityId)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityName), childEntityName)
                & Builders<BsonDocument>.Filter.In(nameof(ConnectionBase.Tags), tag)
                & FilterBuilder.IsMarkedToDeleteFilter;

            var result = mongodbDataContextProvider.GetTenantDataContext().GetCollection("Connection").Find(itemfilter).Any();

            return result;
        }

        /// <summary>
        /// This is an iterator, so no query runs until the result is enumerated, and each new
        /// enumeration queries again. ToEnumerable streams the cursor, and every Connection
        /// document is deserialized into type and cast to EntityBase.
        /// </summary>
        public IEnumerable<EntityBase> GetChildren(string parentEntityName, string parentEntityId, string childEntityName, string[] tag, Type type)
        {
            var itemfilter =
                Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityName), parentEntityName)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ParentEntityID), parentEntityId)
                & Builders<BsonDocument>.Filter.Eq(nameof(ConnectionBase.ChildEntityName), childEntityName)
                & Builders<BsonDocument>.Filter.In(nameof(ConnectionBase.Tags), tag)
                & FilterBuilder.IsMarkedToDeleteFilter;

            var bsonDocuments = mongodbDataContextProvider.GetTenantDataContext().GetCollection("Connection").Find(itemfilter).ToEnumerable();

            foreach (var bsonDocument in bsonDocuments)
            {
                var item = BsonSerializer.Deserialize(bsonDocument, type);
                yield return (EntityBase)item;
            }
        }

        /// <summary>
        /// The id is matched against "_id" as the given string, without the id helper the lookups
        /// use.
        /// </summary>
        public bool EntityExistsWithUpdatePermission(string entityname, string id, string userId, string[] roles)
        {
            var itemfilter = Builders<BsonDocument>.Filter.Eq("_id", id) & FilterBuilder.IsMarkedToDeleteFilter;


            // Access is granted if either list matches. For example, with userId "u1" and roles
            // ["editor"], a document whose IdsAllowedToUpdate lacks "u1" still matches when
            // RolesAllowedToUpdate contains "editor". An empty roles array adds no match, so only
            // the id check remains.
            itemfilter = itemfilter & (Builders<BsonDocument>.Filter.In(nameof(EntityBase.IdsAllowedToUpdate), new[] { userId })
                                     | Builders<BsonDocument>.Filter.In(nameof(EntityBase.RolesAllowedToUpdate), roles));
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityname).Find(itemfilter).Any();
        }

        /// <summary>
        /// Same as EntityExistsWithUpdatePermission but checks the delete lists.
        /// </summary>
        public bool EntityExistsWithDeletePermission(string entityname, string id, string userId, string[] roles)
        {
            var itemfilter = Builders<BsonDocument>.Filter.Eq("_id", id) & FilterBuilder.IsMarkedToDeleteFilter;

            itemfilter = itemfilter & (Builders<BsonDocument>.Filter.In(nameof(EntityBase.IdsAllowedToDelete), new[] { userId }) |
                         Builders<BsonDocument>.Filter.In(nameof(EntityBase.RolesAllowedToDelete), roles));
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityname).Find(itemfilter).Any();
        }
        /// <summary>
        /// Builds the same query as EntityExistsWithDeletePermission but takes roles as any
        /// IEnumerable&lt;string&gt;.
        /// </summary>
        public bool IsExistsAndAllowedToDelete(string entityname, string id, string userId, IEnumerable<string> roles)
        {
            var itemfilter = Builders<BsonDocument>.Filter.Eq("_id", id) & FilterBuilder.IsMarkedToDeleteFilter;

            itemfilter=itemfilter & (Builders<BsonDocument>.Filter.In(nameof(EntityBase.IdsAllowedToDelete), new[] { userId }) | 
                         Builders<BsonDocument>.Filter.In(nameof(EntityBase.RolesAllowedToDelete), roles));
            return mongodbDataContextProvider.GetTenantDataContext().GetCollection(entityname).Find(itemfilter).Any();
        }


        /// <summary>
        /// The provider picks the collection for T. The expression is translated by the driver and
        /// runs only when the IQueryable is enumerated. No filter from FilterBuilder is added, so
        /// callers must put any such condition in dataFilters.
        /// </summary>
        public IQueryable<T> GetItems<T>(Expression<Func<T, bool>> dataFilters)
        {
            return mongodbDataContextProvider.GetQueryableCollection<T>().Where(dataFilters);
        }
    }
}
