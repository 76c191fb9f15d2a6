/*
 * Parameters for reading the change log of one entity instance, narrowed by change type and paged.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetChangeLogsQuery
    {
        public int[] ChangeTypes { get; set; }
        public string EntityName { get; set; }
        public string EntityId { get; set; }
        public int? PageSize { get; set; }
        public int? PageNumber { get; set; }
    }
}
