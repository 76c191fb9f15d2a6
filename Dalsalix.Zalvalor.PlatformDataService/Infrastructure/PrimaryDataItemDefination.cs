/*
 * Names one property of an entity and the short name of its type.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class PrimaryDataItemDefination
    {
        public string DataType { get; set; }

        public string DataItemName { get; set; }
    }
}
