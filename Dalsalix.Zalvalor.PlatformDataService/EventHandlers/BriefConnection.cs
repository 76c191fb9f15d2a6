/*
 * Holds one stored parent-to-child record link; unknown stored fields are ignored, and its Tags
 * are matched against tracking-setting filters.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.PlatformDataService.EventHandlers{
    [BsonIgnoreExtraElements]
    public class BriefConnection
    {
        public string[] Tags { get; set; }
        public string ChildEntityName { get; set; }
        public string ChildEntityID { get; set; }
        public string ParentEntityID { get; set; }
        public string ParentEntityName { get; set; }
    }
}
