/*
 * Describes a child and a parent entity by id and entity name, together with an item id, a tenant
 * id, tag and embedded-info string arrays, event data and a denormalized view id.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class ConnectCommand
    {
        public string ChildEntityID { get; set; }
        public string ChildEntityName { get; set; }
        public string ParentEntityID { get; set; }
        public string ParentEntityName { get; set; }
        public string ItemId { get; set; }
        public string TenantId { get; set; }
        public string[] Tags { get; set; }
        public string[] EmbededInfo { get; set; }
        public EventData EventData { get; set; }
        public string DenormalizedViewId { get; set; }
    }
}
