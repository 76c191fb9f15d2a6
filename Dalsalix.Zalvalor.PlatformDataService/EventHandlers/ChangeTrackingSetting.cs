/*
 * One tenant's rule for copying a parent property into a child property, optionally limited to
 * connections whose tags match a filter.
 */
using MongoDB.Bson.Serialization.Attributes;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.EventHandlers{
    [BsonIgnoreExtraElements]
    public class ChangeTrackingSetting
    {
        public string TenantId { get; set; }
        public string ParentEntityPropertyName { get; set; }
        public string ChildEntityPropertyName { get; set; }
        public IEnumerable<string> Filters { get; set; }
    }
}
