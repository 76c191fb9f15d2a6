/*
 * Maps an entity definition document: its name, a primary entity name, its data items and the
 * names of entities it can connect to. These sit on top of the ItemId and TenantId from
 * EntityBase.
 */
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    [BsonIgnoreExtraElements]
    public class Entity : EntityBase
    {

        public string[] ConnectableEntities { get; set; }
        public DataItem[] DataItems { get; set; }
        public string EntityName { get; set; }
        public string PrimaryEntityName { get; set; }

        /// <summary>
        /// A null connectableEntities becomes an empty array, but dataItems is stored as given, so
        /// DataItems can be null.
        /// </summary>
        public static Entity Create(string entityName, string primaryEntityName, DataItem[] dataItems,
            string[] connectableEntities, string itemId, string tenantId)
        {
            var entity = new Entity
            {
                ConnectableEntities = connectableEntities ?? new string[] { },
                DataItems = dataItems,
                EntityName = entityName,
                PrimaryEntityName = primaryEntityName,
                ItemId = itemId,
                TenantId = tenantId
            };

            return entity;
        }
    }
}
