/*
 * Loads the change-tracking settings of every registered tenant once, when constructed, and
 * answers which child entities and properties follow a given parent entity. Parent-to-child
 * connections are read, and child updates written, in the current tenant's database taken from
 * MongodbDataContextProvider. The settings are a snapshot, so rows added later are not seen until
 * a new instance is built.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.EventHandlers;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    public class EventRepository : IEventRepository
    {
        private readonly MongodbDataContextProvider mongodbDataContextProvider;
        private readonly IEnumerable<EntityChangeTrackingSetting> entityChangeTrackingSettings;

        public EventRepository(ITenants tenants, IAppSettings appSettings, MongodbDataContextProvider mongodbDataContextProvider)
        {
            this.mongodbDataContextProvider = mongodbDataContextProvider;
            // ToArray runs the lazy iterator once here; without it, every lookup would query each
            // tenant's database again.
            entityChangeTrackingSettings = LoadChangeTrackingSettings(tenants, appSettings, mongodbDataContextProvider).ToArray();
        }

        private IEnumerable<EntityChangeTrackingSetting> LoadChangeTrackingSettings(ITenants tenants, IAppSettings appSettings, MongodbDataContextProvider mongodbDataContextProvider)
        {
            foreach (var tenant in tenants.GetAllRegisteredTenants())
            {
                // The database is chosen by tenant.ItemId, but the settings are tagged with
                // tenant.TenantId below.
                var entityChangeTrackingSettings = mongodbDataContextProvider
                    .GetTenantDataContext(tenant.ItemId)
                    .GetCollection<EntityChangeTrackingSetting>("EntityChangeTrackingSettings")
                    .Find(_ => true)
                    .ToEnumerable();

                foreach (var entityChangeTrackingSetting in entityChangeTrackingSettings)
                {
                    entityChangeTrackingSetting.TenantId = tenant.TenantId;
                    yield return entityChangeTrackingSetting;
                }
            }
        }


        /// <summary>
        /// For each Update, folds all its Changes into one $set and sends it to the collection
        /// named EntityName plus "s", matching on the single UpdateFilter field. For example,
        /// Changes {Name: "A", Code: 7} on entity "Order" becomes {$set: {Name: "A", Code: 7}}
        /// against "Orders". Updates run one after another, each awaited. The sum uses
        /// ModifiedCount, so a write that leaves a document unchanged adds 0.
        /// </summary>
        public async Task<long> ApplyUpdatesToChildEntitiesAsync(IEnumerable<Update> childEntityUpdates)
        {
            long numberOfRecordsModified = 0;

            foreach (var update in childEntityUpdates)
            {
                // All changes go into one "$set" document; a later change of the same field wins.
                var toSet = new BsonDocument("$set", new BsonDocument());

                foreach (var keyValuePair in update.Changes)
                {
                    BsonDocument newBsonElement = new BsonDocument()
                    {
                        {
                            keyValuePair.Key, BsonValue.Create(keyValuePair.Value)
                        }
                    };
                    toSet["$set"].AsBsonDocument.Merge(newBsonElement, true);
                }

                var filter = Builders<BsonDocument>.Filter.Eq(update.UpdateFilter.Key, update.UpdateFilter.Value);

                // UpdateOneAsync changes at most the first matching document, even if the filter
                // field matches several.
                var updateResult = await mongodbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>($"{update.EntityName}s")
                    .UpdateOneAsync(filter, toSet);

                numberOfRecordsModified += updateResult.ModifiedCount;
            }

            return numberOfRecordsModified;
        }

        /// <summary>
        /// Distinct is needed because one parent and child pair can have several settings, one per
        /// mapped property.
        /// </summary>
        public IEnumerable<string> GetChildEntityNamesForParentEntity(string tenantId, string parentEntityName)
        {
            return entityChangeTrackingSettings
                .Where(setting => setting.TenantId == tenantId && setting.ParentEntityName == parentEntityName)
                .Select(setting => setting.ChildEntityName).Distinct();
        }

        /// <summary>
        /// Returns connections whose parent name and id both match and whose child name is in the
        /// given list. An empty list makes the $in clause match nothing, so the result is empty.
        /// The result is lazy: the query runs when it is enumerated.
        /// </summary>
        public IEnumerable<BriefConnection> GetDistinctParentAndChildEntityConnections(string sourceEntityName, string sourceEntityId,
            IEnumerable<string> nameOfChildEntitiesToBeUpdated)
        {
            var mongoCollection = mongodbDataContextProvider.GetTenantDataContext()
                .GetCollection<BriefConnection>("Connections");

            var filter =
                Builders<BriefConnection>.Filter.Eq(c => c.ParentEntityName, sourceEntityName) &
                Builders<BriefConnection>.Filter.Eq(c => c.ParentEntityID, sourceEntityId) &
                Builders<BriefConnection>.Filter.In(c => c.ChildEntityName, nameOfChildEntitiesToBeUpdated);

            return mongoCollection.Find(filter).ToEnumerable();
        }

        /// <summary>
        /// Projects each matching setting into a ChangeTrackingSetting; the Filters array is passed
        /// on by reference, not copied.
        /// </summary>
        public IEnumerable<ChangeTrackingSetting> GetEntityChangeTrackingSettings(string tenantId, string parentEntityName,
            string childEntityName)
        {
            return entityChangeTrackingSettings
                .Where(setting => setting.TenantId == tenantId &&
                               setting.ParentEntityName == parentEntityName &&
                               setting.ChildEntityName == childEntityName)
                .Select(setting => new ChangeTrackingSetting
                {
                    ChildEntityPropertyName = setting.ChildPropertyName,
                    ParentEntityPropertyName = setting.ParentPropertyName,
                    Filters = setting.Filters
                });
        }
    }
}
