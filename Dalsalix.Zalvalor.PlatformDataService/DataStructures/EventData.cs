/*
 * Carries an event's type name and its payload, both as plain strings.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public class EventData
    {
        public string EventType { get; set; }
        public string EventPayload { get; set; }
    }
}
