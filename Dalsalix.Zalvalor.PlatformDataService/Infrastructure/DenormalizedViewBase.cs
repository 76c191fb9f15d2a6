/*
 * Base document for denormalized views, adding a connection id and an array of embedded info
 * strings to EntityBase.
 */
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    [BsonIgnoreExtraElements]
    public class DenormalizedViewBase : EntityBase
    {
        public string ConnectionId { get; set; }
        public string[] EmbededInfo { get; set; }
    }
}
