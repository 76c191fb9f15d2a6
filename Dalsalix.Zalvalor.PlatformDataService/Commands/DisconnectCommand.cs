/*
 * Identifies an item and a tenant for a disconnect request, with event data attached.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class DisconnectCommand
    {
        public string ItemId { get; set; }
        public string TenantId { get; set; }
        public EventData EventData { get; set; }
    }
}
