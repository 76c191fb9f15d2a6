/*
 * Maps one document of a tenant's EntityChangeTrackingSettings collection: for a parent and child
 * entity pair, which parent property feeds which child property, with extra filters.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    [BsonIgnoreExtraElements]
    public class EntityChangeTrackingSetting
    {
        public EntityChangeTrackingSetting()
        {
            // Documents that omit Filters keep this empty array rather than null.
            Filters = new string[] { };
        }

        /// <summary>
        /// Stored documents need not carry this; EventRepository sets it after loading, and its
        /// lookups compare against it.
        /// </summary>
        public string TenantId { get; set; }

        public string ParentEntityName { get; set; }

        public string ChildEntityName { get; set; }
        
        public string ParentPropertyName { get; set; }

        public string ChildPropertyName { get; set; }

        public string[] Filters { get; set; }

    }
}
