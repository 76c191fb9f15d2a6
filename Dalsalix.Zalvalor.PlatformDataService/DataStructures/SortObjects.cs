/*
 * Pairs a property name with the SortOrder to sort it by.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public class SortObjects
    {
        public string PropName { get; set; }

        public SortOrder SortOrder { get; set; }
    }
}
