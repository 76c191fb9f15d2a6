/*
 * Carries an entity name, a JSON string and event data for an upsert request.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class UpsertCommand
    {
        public string EntityName { get; set; }
        public string JsonString { get; set; }
        public EventData EventData { get; set; }
    }
    
}
