/*
 * Pairs a property name with a string value and has no operator field.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public class DataFilter
    {
        public string Value { get; set; }
        public string PropertyName { get; set; }
    }
}
