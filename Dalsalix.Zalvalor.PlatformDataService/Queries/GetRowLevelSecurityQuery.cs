/*
 * Identifies the single item of an entity whose permission lists are requested.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetRowLevelSecurityQuery
    {
        public string ItemId { get; set; }
        public string EntityName { get; set; }
    }
}
