/*
 * Describes a named, tagged view, where each DenormalizedViewEntity pairs an entity name with the
 * properties taken from it.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    [BsonIgnoreExtraElements]
    public class DenormalizedViewConfig
    {
        /// <summary>
        /// ItemId is mapped to the document's _id field.
        /// </summary>
        [BsonId]
        public string ItemId { get; set; }
        public string ViewName { get; set; }
        public string[] Tags { get; set; }
        public DenormalizedViewEntity[] DenormalizedViewEntities { get; set; }
    }

    public class DenormalizedViewEntity
    {
        public string EntityName { get; set; }
        public string[] ViewProperties { get; set; }
    }
}
