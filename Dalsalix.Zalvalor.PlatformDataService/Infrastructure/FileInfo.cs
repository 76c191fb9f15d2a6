/*
 * Holds a file's URL, name and item id.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class FileInfo
    {
        public string Url { get; set; }
        public string Name { get; set; }
        public string ItemId { get; set; }
    }
}
