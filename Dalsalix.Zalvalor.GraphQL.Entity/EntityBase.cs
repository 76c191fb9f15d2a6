using System;
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.GraphQL.Entity
{
    /// <summary>
    /// The fields every stored record shares: its id (stored as _id), tenant, audit fields,
    /// language, tags and row-level security lists. Stored documents may carry more (_t,
    /// IsMarkedToDelete), which are ignored on read.
    /// </summary>
    [BsonIgnoreExtraElements(Inherited = true)]
    public class EntityBase
    {
        [BsonId]
        public string ItemId { get; set; }
        public string TenantId { get; set; }
        public DateTime CreateDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public string LastUpdatedBy { get; set; }
        public string Language { get; set; }
        public string[] Tags { get; set; }

        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToWrite { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }
        public string[] IdsAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToWrite { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
    }
}
