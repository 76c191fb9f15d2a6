/*
 * Carries an entity name, a JSON string and event data for a delete request.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

    public class DeleteCommand
    {
        public string EntityName { get; set; }
        public string JsonString { get; set; }
        public EventData EventData { get; set; }
    }
}
