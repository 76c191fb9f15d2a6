/*
 * Holds an entity name, a JSON string and a text field, with no event data.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class UpdateWithFilterCommand
    {
        public string EntityName { get; set; }
        public string JsonString { get; set; }
        public string Text { get; set; }

    }
}
