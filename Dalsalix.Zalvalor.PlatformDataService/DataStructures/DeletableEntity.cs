/*
 * Value-type pair of item id and entity name, copied on assignment.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public struct DeletableEntity
    {
        public string ItemId { get; set; }
        public string EntityName { get; set; }
    }
}
