/*
 * Reference-type pair of item id and entity name, unlike the DeletableEntity struct.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public class RootEntity
    {
        public string ItemId { get; set; }
        public string EntityName { get; set; }
    }
}
