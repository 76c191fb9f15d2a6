/*
 * Names an entity and gives an array of data filters plus event data for deletion.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class DeleteByFilterCommand
    {
        public string EntityName { get; set; }
        public DataFilter[] Filters { get; set; }
        public EventData EventData { get; set; }
    }
}
